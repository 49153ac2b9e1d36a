/*
 * Editor part that shows one row per quick-format rule, each with a field text box, an operator
 * list, a value text box and a colour list, and copies these to and from the edited OrgChart web
 * part. CreateChildControls builds a header row and then NumberOfQuickFormats input rows inside
 * ControlPanel, which sits in a panel created by reflection from the SharePoint assembly.
 * SyncChanges loads the web part's QuickField, QuickOp, QuickValue and QuickColor arrays into the
 * controls, and ApplyChanges writes them back. Both methods call EnsureChildControls first so that
 * the per-rule control arrays are filled before they are read.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Reflection;

namespace SharePointOrgChart.OrgChart
{
    /// <summary>
    /// Provides the editor screen used to edit the quick formatting rules of the org chart web part.
    /// </summary>
    public class QuickFormatEditorPart : EditorPart
    {
        private Panel propertyPanel;
        public string PartID { get; set; }
        /// <summary>
        /// Load the sharepoint assembly. This is needed in order to render the property panel correctly.
        /// </summary>
        private Assembly spAssembly = Assembly.Load("Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
        /// <summary>
        /// Holds the rules table and is passed to the reflected panel as its content.
        /// </summary>
        public Panel ControlPanel = new Panel();
        private BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public;

        private Table _propTable;
        /// <summary>
        /// These four arrays run in parallel and are indexed by rule number; entry i of each one is
        /// a control of rule i, created in addTableRow.
        /// </summary>
        private TextBox[] _field = new TextBox[OrgChart.NumberOfQuickFormats];
        private DropDownList[] _Op = new DropDownList[OrgChart.NumberOfQuickFormats];
        private TextBox[] _value = new TextBox[OrgChart.NumberOfQuickFormats];
        private DropDownList[] _Color = new DropDownList[OrgChart.NumberOfQuickFormats];

        /// <summary>
        /// Constructs a new editor part 
        /// </summary>
        /// <param name="PartID">PartID of the webpart to edit</param>
        /// <param name="Title">Title of the webpart to edit</param>
        public QuickFormatEditorPart(string PartID, string Title)
        {
            this.ID = PartID;
            this.Title = Title;
            // The panel's HTML id is copied from the ClientID produced by the ID set just above.
            ControlPanel.Attributes["id"] = this.ClientID;
            ControlPanel.Style.Add("padding", "1px");

            // No part chrome is drawn around this editor part itself; Title is passed to the panel
            // built in CreateChildControls instead.
            this.ChromeType = PartChromeType.None;

        }

        public override bool ApplyChanges()
        {
            this.EnsureChildControls();
            // The cast throws if the part being edited is not an OrgChart.
            OrgChart editedWebPart = (OrgChart)this.WebPartToEdit;

            for (int i = 0; i < OrgChart.NumberOfQuickFormats; i++)
            {
                // Values are written into the web part's existing arrays, so each array must
                // already hold at least NumberOfQuickFormats entries.
                editedWebPart.QuickField[i] = _field[i].Text;
                editedWebPart.QuickValue[i] = _value[i].Text;
                // Both lists are parsed back by name: the operator items are enum names, and the
                // colour items are enum values, whose text and value are their names.
                editedWebPart.QuickOp[i] = (SharePointOrgChart.Rules.UserRuleEnum)Enum.Parse(typeof(SharePointOrgChart.Rules.UserRuleEnum), _Op[i].SelectedValue);
                editedWebPart.QuickColor[i] = (global::OrgChart.Core.BackgroundImageColour)Enum.Parse(typeof(global::OrgChart.Core.BackgroundImageColour), _Color[i].SelectedValue);
            }
            
            return true;
        }

        public override void SyncChanges()
        {
            this.EnsureChildControls();
            OrgChart editedWebPart = (OrgChart)this.WebPartToEdit;

            for (int i = 0; i < OrgChart.NumberOfQuickFormats; i++)
            {
                _field[i].Text = editedWebPart.QuickField[i];
                _value[i].Text = editedWebPart.QuickValue[i];
                // Colour is selected by name, while the operator is selected by index. The index
                // lookup relies on the operator enum's values running 0, 1, 2 and so on, because
                // Enum.GetNames lists names in value order.
                _Color[i].SelectedValue = Convert.ToString(editedWebPart.QuickColor[i]);
                _Op[i].SelectedIndex = (int)editedWebPart.QuickOp[i];
            }
        }


        /// <summary>
        /// Render the configuration panel
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Builds Microsoft.SharePoint.WebPartPages.TPPanel through a public instance
            // constructor taking (Title, ControlPanel, false); the result is treated as a Panel
            // and added as this part's child.
            propertyPanel = (Panel)spAssembly.CreateInstance("Microsoft.SharePoint.WebPartPages.TPPanel", false, bindingFlags, null, new object[] { Title, ControlPanel, false }, null, null);
            Controls.Add(propertyPanel);

            _propTable = new Table();
            ControlPanel.Controls.Add(_propTable);
            // Row 0 is the header row, so rule i lands in table row i+1.
            _propTable.Rows.Add(new TableHeaderRow());


            TableHeaderCell header = new TableHeaderCell();
            header.Text = "Field";
            _propTable.Rows[0].Cells.Add(header);

            header = new TableHeaderCell();
            header.Text = "Operator";
            _propTable.Rows[0].Cells.Add(header);

            header = new TableHeaderCell();
            header.Text = "Value";
            _propTable.Rows[0].Cells.Add(header);

            header = new TableHeaderCell();
            header.Text = "Color";
            _propTable.Rows[0].Cells.Add(header);

            for (int i = 0; i < OrgChart.NumberOfQuickFormats; i++)
            {
                addTableRow(i);
            }
            
        }

        /// <summary>
        /// Builds row i: creates the four input controls, stores them at index i of the parallel
        /// arrays, puts one in each of four cells and binds the two lists to their enums.
        /// </summary>
        private void addTableRow(int i)
        {
            TableRow row;
            row = new TableRow();
            _propTable.Rows.Add(row);
            _field[i] = new TextBox();
            _field[i].Columns = 10;
            _Op[i] = new DropDownList();
            _value[i] = new TextBox();
            _value[i].Columns = 10;
            _Color[i] = new DropDownList();

            row.Cells.Add(new TableCell());
            row.Cells.Add(new TableCell());
            row.Cells.Add(new TableCell());
            row.Cells.Add(new TableCell());
            row.Cells[0].Controls.Add(_field[i]);
            row.Cells[1].Controls.Add(_Op[i]);
            row.Cells[2].Controls.Add(_value[i]);
            row.Cells[3].Controls.Add(_Color[i]);

            // Each list is filled with one item per enum member, and SyncChanges and ApplyChanges
            // look these items up.
            _Op[i].DataSource = Enum.GetNames(typeof(SharePointOrgChart.Rules.UserRuleEnum));
            _Op[i].DataBind();
            _Color[i].DataSource = Enum.GetValues(typeof(global::OrgChart.Core.BackgroundImageColour));
            _Color[i].DataBind();
        }

        
    }
}
