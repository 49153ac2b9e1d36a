/*
 * Edits one of four numbered conditional formats of the OrgChart web part: a condition (field,
 * operator, value) and the box format used when it matches. CreateChildControls builds the inputs
 * inside a TPPanel made by reflection around ControlPanel, then setFields copies the OrgChart
 * properties chosen by _formatNumber into them. SyncChanges repeats that copy, and ApplyChanges
 * writes the inputs back. List selections go out by index (the enum cast to int) and come back by
 * name (Enum.Parse of SelectedValue). Image height and width use int.MinValue for unset, which
 * saveInt and showInt turn into an empty box.
 */
using System;
using System.Linq;

using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;

using SharePointOrgChart.Common;
using SharePointOrgChart.Rules;
using System.Drawing;
using OrgChart.Core;

using System.Reflection;

namespace SharePointOrgChart.OrgChart
{
    /// <summary>
    /// Each instance is bound to one format number, so it reads and writes only that numbered set
    /// of the OrgChart's properties.
    /// </summary>
    public class ConditionalFormatToolPart : System.Web.UI.WebControls.WebParts.EditorPart
    {
        //we need to be careful to work in SP 2007 and SP 2010, so no direct class referneces.
        Assembly spAssembly = Assembly.Load("Microsoft.SharePoint, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
        /// <summary>
        /// Holds the TPPanel created in CreateChildControls; it wraps ControlPanel and is the one
        /// child this part adds to its own Controls, so all inputs render through it.
        /// </summary>
        private Panel propertyPanel;

        private SPWeb _web;

        /// <summary>
        /// Built in the field initializer, so it exists before CreateChildControls runs; the
        /// constructor gives it this part's ClientID as its HTML id, and it is handed to the
        /// TPPanel as its content.
        /// </summary>
        public Panel ControlPanel = new Panel();                // child control collection

        private TextBox _field;                                 // fld_field
        private DropDownList _operator;                         // lbx_operator
        private TextBox _value;                                 // fld_value
        protected DropDownList _backgroundColor;                // lbx_backgroundColor
        protected DropDownList _backgroundStyle;                // lbx_backgroundStyle
        protected DropDownList _size;                           // lbx_size
        private TextBox _HtmlTemplate;                          // fld_displayTemplate
        private TextBox _imageUrl;                                // fld_Image
        private TextBox _imageHeight;                                // fld_Image
        private TextBox _imageWidth;                                // fld_Image

        /// <summary>
        /// Passed to CreateInstance so that only a public instance constructor of TPPanel taking
        /// (string, Panel, bool) is matched.
        /// </summary>
        System.Reflection.BindingFlags bindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
        /// <summary>
        /// Chooses the property set (1 to 4) that setFields and ApplyChanges use; any other value
        /// makes both leave the web part untouched. The constructor overwrites the -1.
        /// </summary>
        private int _formatNumber = -1;
        /// <summary>
        /// Set to ControlPanel in CreateChildControls; addLabel and dottedLine append to it, so
        /// they must not run before that assignment.
        /// </summary>
        Panel m_editorPanel;
        // Constructor
        public ConditionalFormatToolPart(string PartID, SPWeb Web, string ToolTitle, int formatNo)
            : base()
        {
            this.ID = PartID;

            _web = Web;                                 // SharePoint Site Web
            this.Title = ToolTitle;                     // Creation of TP Add tool button with label ToolTitle
            _formatNumber = formatNo;
            ControlPanel.Attributes["id"] = this.ClientID;
            ControlPanel.Style.Add("padding", "1px");
            // No part chrome is drawn; the title is passed to the TPPanel as its first argument
            // instead.
            this.ChromeType = System.Web.UI.WebControls.WebParts.PartChromeType.None;
        }
        /// <summary>
        /// Joins this part's ClientID and the control's ClientID with an underscore, e.g. "A" and
        /// "B" give "A_B".
        /// </summary>
        private string GetUniqueId(Control ctrl)
        {
            return string.Format("{0}_{1}", this.ClientID, ctrl.ClientID);
        }

        // Create all controls for the TP
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // TPPanel is created by type name from the loaded SharePoint assembly with (Title,
            // ControlPanel, false); CreateInstance returns null when the type is not found there,
            // and the cast throws if the object is not a Panel.
            propertyPanel = (Panel)spAssembly.CreateInstance("Microsoft.SharePoint.WebPartPages.TPPanel", false, bindingFlags, null, new object[] { this.Title, ControlPanel, false }, null, null);
            this.Controls.Add(propertyPanel);

            m_editorPanel = ControlPanel;
            _field = new TextBox();
            _field.Columns = 10;
            _operator = new DropDownList();
            // Items are the operator enum's names, so ApplyChanges can Enum.Parse the selected
            // text. setFields selects by the enum's int value, which matches the list position
            // only while the values run 0, 1, 2 and so on in that order.
            _operator.DataSource = System.Enum.GetNames(typeof(UserRuleEnum));
            _operator.DataBind();
            _value = new TextBox();
            _value.Columns = 10;

            // The Condition fieldset holds a two-row table: the headers Field, Operator and Value
            // above the three inputs, in the same order.
            m_editorPanel.Controls.Add(new LiteralControl("<fieldset>"));
            m_editorPanel.Controls.Add(new LiteralControl("<LEGEND>Condition</LEGEND>"));
            Table filterTable = new Table(); filterTable.Width = new Unit(100, UnitType.Percentage);
            filterTable.Rows.Add(new TableHeaderRow());
            filterTable.Rows[0].Cells.Add(new TableHeaderCell());
            filterTable.Rows[0].Cells.Add(new TableHeaderCell());
            filterTable.Rows[0].Cells.Add(new TableHeaderCell());
            filterTable.Rows[0].Cells[0].Text = "Field";
            filterTable.Rows[0].Cells[1].Text = "Operator";
            filterTable.Rows[0].Cells[2].Text = "Value";
            filterTable.Rows.Add(new TableRow());
            filterTable.Rows[1].Cells.Add(new TableCell());
            filterTable.Rows[1].Cells.Add(new TableCell());
            filterTable.Rows[1].Cells.Add(new TableCell());
            filterTable.Rows[1].Cells[0].Controls.Add(_field);
            filterTable.Rows[1].Cells[1].Controls.Add(_operator);
            filterTable.Rows[1].Cells[2].Controls.Add(_value);
            m_editorPanel.Controls.Add(filterTable);
            m_editorPanel.Controls.Add(new LiteralControl("</fieldset>"));
            m_editorPanel.Controls.Add(new LiteralControl("<br/>"));
            m_editorPanel.Controls.Add(new LiteralControl("<fieldset>"));
            m_editorPanel.Controls.Add(new LiteralControl("<legend>Format</legend>"));

            // Each format input follows the same pattern: addLabel, the control, then dottedLine
            // as a separator, all appended in the order they render.
            addLabel("Background Color", "Color that matching boxes will be set to");
            // The colour names are fixed here, but ApplyChanges parses them as
            // BackgroundImageColour and setFields selects them by the int value of CFnColour. Each
            // name must therefore be an enum member whose value equals its position, e.g. Blue at
            // index 0.
            _backgroundColor = new DropDownList();
            _backgroundColor.Items.Add("Blue");
            _backgroundColor.Items.Add("Brown");
            _backgroundColor.Items.Add("Green");
            _backgroundColor.Items.Add("Grey");
            _backgroundColor.Items.Add("LightBlue");
            _backgroundColor.Items.Add("Lilac");
            _backgroundColor.Items.Add("Olive");
            _backgroundColor.Items.Add("Orange");
            _backgroundColor.Items.Add("Purple");
            _backgroundColor.Items.Add("Red");
            _backgroundColor.Items.Add("Teal");
            _backgroundColor.Items.Add("White");
            _backgroundColor.Items.Add("Yellow");
            m_editorPanel.Controls.Add(_backgroundColor);
            dottedLine();

            _backgroundStyle = new DropDownList();
            // Binding enum values makes each item's text and value the member name, so Enum.Parse
            // in ApplyChanges can read it back.
            _backgroundStyle.DataSource = System.Enum.GetValues(typeof(BackgroundImageStyle));
            _backgroundStyle.DataBind();
            // The label is appended after the list is created but before the list is added, so it
            // still renders above the list; only the order of Controls.Add counts.
            addLabel("Box style", "The style of the background image");
            m_editorPanel.Controls.Add(_backgroundStyle);
            dottedLine();

            addLabel("HTML Template", "The HTML Template used to display the contents of each box");
            _HtmlTemplate = new TextBox();
            _HtmlTemplate.Width = new Unit(100, UnitType.Percentage);
            _HtmlTemplate.TextMode = TextBoxMode.MultiLine;
            _HtmlTemplate.Rows = 5;
            // A fixed ID, unlike the other inputs, which keep generated IDs.
            _HtmlTemplate.ID = "HTML";
            m_editorPanel.Controls.Add(_HtmlTemplate);
            dottedLine();

            addLabel("Size", "Size of chart boxes");
            _size = new DropDownList();
            // Same binding as the style list: the items are BackgroundImageSize member names, and
            // setFields selects one by the member's int value.
            _size.DataSource = System.Enum.GetValues(typeof(BackgroundImageSize));
            _size.DataBind(); m_editorPanel.Controls.Add(_size);
            dottedLine();

            m_editorPanel.Controls.Add(new LiteralControl("<br/><br/>"));
            addLabel("Custom background Url", "Custom background Url");
            _imageUrl = new TextBox();
            m_editorPanel.Controls.Add(_imageUrl);
            dottedLine();
            addLabel("Custom background Height", "Custom background Height");
            _imageHeight = new TextBox();
            m_editorPanel.Controls.Add(_imageHeight);
            dottedLine();
            addLabel("Custom background Width", "Custom background Width");
            _imageWidth = new TextBox();
            m_editorPanel.Controls.Add(_imageWidth);
            dottedLine();
            m_editorPanel.Controls.Add(new LiteralControl("</fieldset>"));

            // Runs last because it writes into every control created above.
            setFields();
        }

        private void dottedLine()
        {
            // An empty full-width div with class UserDottedLine, placed between inputs.
            m_editorPanel.Controls.Add(new LiteralControl("<div style='width:100%' class='UserDottedLine'></div>"));
        }

        private void addLabel(string lab, string tip)
        {
            // Emits a div with class UserSectionHead holding a label whose title attribute is the
            // tip, so hovering over the label shows it; both strings are inserted as given.
            m_editorPanel.Controls.Add(new LiteralControl("<div class=\"UserSectionHead\"><label  title=\"" + tip + "\">" + lab + "</label></div>"));
        }

        private void setFields()
        {
            // Nothing is loaded when the edited part is missing or is not an OrgChart.
            OrgChart editedWebPart = this.WebPartToEdit as OrgChart;
            if (editedWebPart == null)
                return;
            // Makes sure the controls exist when this is reached from SyncChanges before
            // CreateChildControls has run.
            EnsureChildControls();

            // Restore the state from the WebPart to the Editor Tool part controls
            if (_formatNumber == 1)
            {
                // Branches 1 to 4 perform the same copy and differ only in the number in the
                // property names (Field1 and CF1 here, Field2 and CF2 in the next branch, and so
                // on).
                _field.Text = editedWebPart.Field1;
                // The stored enum is cast to its int value and used as the list position; a value
                // outside the list's range makes SelectedIndex throw ArgumentOutOfRangeException.
                _operator.SelectedIndex = (int)editedWebPart.Operator1;
                _value.Text = editedWebPart.Value1;
                _backgroundColor.SelectedIndex = (int)editedWebPart.CF1Colour;
                _backgroundStyle.SelectedIndex = (int)editedWebPart.CF1BackgroundImageStyle;
                _HtmlTemplate.Text = editedWebPart.CF1HtmlTemplate;
                _size.SelectedIndex = (int)editedWebPart.CF1Size;
                _imageUrl.Text = editedWebPart.CF1ImageUrl;
                // showInt turns the unset marker int.MinValue into an empty box and any other
                // number into its digits.
                _imageHeight.Text = showInt(editedWebPart.CF1ImageHeight);
                _imageWidth.Text = showInt(editedWebPart.CF1ImageWidth);
            }
            else if (_formatNumber == 2)
            {
                _field.Text = editedWebPart.Field2;
                _operator.SelectedIndex = (int)editedWebPart.Operator2;
                _value.Text = editedWebPart.Value2;
                _backgroundColor.SelectedIndex = (int)editedWebPart.CF2Colour;
                _backgroundStyle.SelectedIndex = (int)editedWebPart.CF2BackgroundImageStyle;
                _HtmlTemplate.Text = editedWebPart.CF2HtmlTemplate;
                _size.SelectedIndex = (int)editedWebPart.CF2Size;
                _imageUrl.Text = editedWebPart.CF2ImageUrl;
                _imageHeight.Text = showInt(editedWebPart.CF2ImageHeight);
                _imageWidth.Text = showInt(editedWebPart.CF2ImageWidth);
            }
            else if (_formatNumber == 3)
            {
                _field.Text = editedWebPart.Field3;
                _operator.SelectedIndex = (int)editedWebPart.Operator3;
                _value.Text = editedWebPart.Value3;
                _backgroundColor.SelectedIndex = (int)editedWebPart.CF3Colour;
                _backgroundStyle.SelectedIndex = (int)editedWebPart.CF3BackgroundImageStyle;
                _HtmlTemplate.Text = editedWebPart.CF3HtmlTemplate;
                _size.SelectedIndex = (int)editedWebPart.CF3Size;
                _imageUrl.Text = editedWebPart.CF3ImageUrl;
                _imageHeight.Text = showInt(editedWebPart.CF3ImageHeight);
                _imageWidth.Text = showInt(editedWebPart.CF3ImageWidth);
            }
            else if (_formatNumber == 4)
            {
                _field.Text = editedWebPart.Field4;
                _operator.SelectedIndex = (int)editedWebPart.Operator4;
                _value.Text = editedWebPart.Value4;
                _backgroundColor.SelectedIndex = (int)editedWebPart.CF4Colour;
                _backgroundStyle.SelectedIndex = (int)editedWebPart.CF4BackgroundImageStyle;
                _HtmlTemplate.Text = editedWebPart.CF4HtmlTemplate;
                _size.SelectedIndex = (int)editedWebPart.CF4Size;
                _imageUrl.Text = editedWebPart.CF4ImageUrl;
                _imageHeight.Text = showInt(editedWebPart.CF4ImageHeight);
                _imageWidth.Text = showInt(editedWebPart.CF4ImageWidth);
            }
        }

        // Save TP fields to the OrgChart webpart Object
        public override bool ApplyChanges()
        {
            // Only the set named by _formatNumber is written; the other three sets on the web part
            // keep their values.
            OrgChart editedWebPart = this.WebPartToEdit as OrgChart;
            // Discover which Orgchart conditional formatting was used and save from the TP to the webpart object instance
            if (_formatNumber == 1)
            {
                // Save the state from the Editor Tool part controls back to the WebPart
                editedWebPart.Field1 = _field.Text;
                editedWebPart.Value1 = _value.Text;
                // SelectedValue is the item's name, so Enum.Parse turns it back into the enum
                // member; the index set by setFields thus round-trips through the name.
                editedWebPart.Operator1 = (UserRuleEnum)Enum.Parse(typeof(UserRuleEnum), _operator.SelectedValue);
                editedWebPart.CF1Colour = (BackgroundImageColour)Enum.Parse(typeof(BackgroundImageColour), _backgroundColor.SelectedValue);
                editedWebPart.CF1BackgroundImageStyle = (BackgroundImageStyle)Enum.Parse(typeof(BackgroundImageStyle), _backgroundStyle.SelectedValue);
                editedWebPart.CF1HtmlTemplate = _HtmlTemplate.Text;
                editedWebPart.CF1Size = (BackgroundImageSize)Enum.Parse(typeof(BackgroundImageSize), _size.SelectedValue);
                editedWebPart.CF1ImageUrl = _imageUrl.Text;
                // saveInt stores a blank or non-numeric box as int.MinValue; e.g. "120" gives 120,
                // while "abc" gives int.MinValue, which showInt later shows as empty.
                editedWebPart.CF1ImageHeight = saveInt(_imageHeight.Text);
                editedWebPart.CF1ImageWidth = saveInt(_imageWidth.Text);
                return true;
            }
            else if (_formatNumber == 2)
            {
                // Save the state from the Editor Tool part controls back to the WebPart
                editedWebPart.Field2 = _field.Text;
                editedWebPart.Value2 = _value.Text;
                editedWebPart.Operator2 = (UserRuleEnum)Enum.Parse(typeof(UserRuleEnum), _operator.SelectedValue);
                editedWebPart.CF2Colour = (BackgroundImageColour)Enum.Parse(typeof(BackgroundImageColour), _backgroundColor.SelectedValue);
                editedWebPart.CF2BackgroundImageStyle = (BackgroundImageStyle)Enum.Parse(typeof(BackgroundImageStyle), _backgroundStyle.SelectedValue);
                editedWebPart.CF2HtmlTemplate = _HtmlTemplate.Text;
                editedWebPart.CF2Size = (BackgroundImageSize)Enum.Parse(typeof(BackgroundImageSize), _size.SelectedValue);
                editedWebPart.CF2ImageUrl = _imageUrl.Text;
                editedWebPart.CF2ImageHeight = saveInt(_imageHeight.Text);
                editedWebPart.CF2ImageWidth = saveInt(_imageWidth.Text);
                return true;
            }
            else if (_formatNumber == 3)
            {
                // Save the state from the Editor Tool part controls back to the WebPart
                editedWebPart.Field3 = _field.Text;
                editedWebPart.Value3 = _value.Text;
                editedWebPart.Operator3 = (UserRuleEnum)Enum.Parse(typeof(UserRuleEnum), _operator.SelectedValue);
                editedWebPart.CF3Colour = (BackgroundImageColour)Enum.Parse(typeof(BackgroundImageColour), _backgroundColor.SelectedValue);
                editedWebPart.CF3BackgroundImageStyle = (BackgroundImageStyle)Enum.Parse(typeof(BackgroundImageStyle), _backgroundStyle.SelectedValue);
                editedWebPart.CF3HtmlTemplate = _HtmlTemplate.Text;
                editedWebPart.CF3Size = (BackgroundImageSize)Enum.Parse(typeof(BackgroundImageSize), _size.SelectedValue);
                editedWebPart.CF3ImageUrl = _imageUrl.Text;
                editedWebPart.CF3ImageHeight = saveInt(_imageHeight.Text);
                editedWebPart.CF3ImageWidth = saveInt(_imageWidth.Text);
                return true;
            }
            else if (_formatNumber == 4)
            {
                // Save the state from the Editor Tool part controls back to the WebPart
                editedWebPart.Field4 = _field.Text;
                editedWebPart.Value4 = _value.Text;
                editedWebPart.Operator4 = (UserRuleEnum)Enum.Parse(typeof(UserRuleEnum), _operator.SelectedValue);
                editedWebPart.CF4Colour = (BackgroundImageColour)Enum.Parse(typeof(BackgroundImageColour), _backgroundColor.SelectedValue);
                editedWebPart.CF4BackgroundImageStyle = (BackgroundImageStyle)Enum.Parse(typeof(BackgroundImageStyle), _backgroundStyle.SelectedValue);
                editedWebPart.CF4HtmlTemplate = _HtmlTemplate.Text;
                editedWebPart.CF4Size = (BackgroundImageSize)Enum.Parse(typeof(BackgroundImageSize), _size.SelectedValue);
                editedWebPart.CF4ImageUrl = _imageUrl.Text;
                editedWebPart.CF4ImageHeight = saveInt(_imageHeight.Text);
                editedWebPart.CF4ImageWidth = saveInt(_imageWidth.Text);
                return true;
            }
            // A format number outside 1 to 4 writes nothing yet still reports success.
            return true;
        }

        /// <summary>
        /// Loads the web part's values into the inputs; ApplyChanges works in the opposite
        /// direction, and both use _formatNumber to pick the property set.
        /// </summary>
        public override void SyncChanges()
        {
            setFields();
        }

        /// <summary>
        /// return int.MinValue for invalid int
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private int saveInt(string p)
        {
            int i = int.MinValue;
            // Null, empty and all-space text are the unset case, checked before any parsing.
            if (p == null || p.Trim().Length == 0)
            {
                return int.MinValue;
            }
            // TryParse fails on letters, decimals and numbers beyond the int range (e.g.
            // "3000000000"), and all of these fall through to int.MinValue. A typed -2147483648
            // does parse, but it equals the marker, so it later shows as empty.
            if (Int32.TryParse(p, out i))
            {
                return i;
            }
            return int.MinValue;
        }

        /// <summary>
        /// the text of an int saved by saveInt: empty for int.MinValue
        /// </summary>
        private string showInt(int i)
        {
            // Inverse of saveInt: 150 gives "150", and int.MinValue gives an empty string.
            return i == int.MinValue ? string.Empty : Convert.ToString(i);
        }

    }
  
}
