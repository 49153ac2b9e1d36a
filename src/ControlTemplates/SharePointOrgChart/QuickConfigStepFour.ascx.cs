/*
 * A wizard step lets the user pick how the org chart looks (navigation bar, smart draw, depth,
 * template style, background type, colour, size, image style and CSS box size) and shows a live
 * preview chart built from made-up rows. The host hands in the settings object through the
 * IWizardStep property, and OnPreRender and PreviewData use it without a null check, so it must be
 * set before rendering. OnInit fills the drop-downs and Page_Load wires the footer. OnPreRender
 * loads the controls from the settings, unless the user asked for a preview, then copies the
 * controls back and configures and binds the preview. Footer buttons call savePart, which copies
 * the UI values, persists them through WizardHelper.SaveStep and raises WizardChangeStep or
 * WizardDone.
 */
using System;
using System.Linq;
using System.Data;
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SharePointOrgChart.Common;
using System.Xml.Serialization;

namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{
    public partial  class QuickConfigStepFour : System.Web.UI.UserControl, OrgChart.QuickConfig.IWizardStep, INamingContainer
    {

        /// <summary>
        /// Raised only by the footer's done handler, after the Done step has been saved.
        /// </summary>
        public event EventHandler WizardDone;
        /// <summary>
        /// Raised by savePart after any save whose step is not Done; here that is only the previous
        /// button, which saves as ShowColumns.
        /// </summary>
        public event EventHandler WizardChangeStep;

        /// <summary>
        /// Settings object set through the explicit IWizardStep property; OnPreRender reads it to
        /// fill the controls and writes the UI values back into it.
        /// </summary>
        private OrgChart.OrgChart _oc = null;

        /// <summary>
        /// Starts false on every request and is set true by the preview button or a background type
        /// change; when true, OnPreRender keeps the posted control values instead of reloading them
        /// from the settings object.
        /// </summary>
        private bool _UserPreviewedOC = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public QuickConfigStepFour()
        {
            // The ID is also the prefix of the preview chart's ID, so with "STEP4" the chart
            // becomes "STEP4PREV".
            this.ID = "STEP4";
        }


        // This is required because of the order of events.
        protected override void OnInit(System.EventArgs e)
        {
            this.ID = "STEP4";
            // Bind Background Image Size drop down
            if (drpSize.Items.Count == 0)
            {
                // Each list is bound only while it is empty. Enum.GetNames gives the names in
                // order of their values, and each item's text and value are the name, which is
                // what Enum.Parse later reads back.
                drpSize.DataSource = Enum.GetNames(typeof(global::OrgChart.Core.BackgroundImageSize));
                drpSize.DataBind();
            }
            //Bind Background Image Colour drop down
            if (drpColour.Items.Count == 0)
            {
                drpColour.DataSource = Enum.GetNames(typeof(global::OrgChart.Core.BackgroundImageColour));
                drpColour.DataBind();
            }

            // Bind Template Style drop down
            if (drpTemplateStyle.Items.Count == 0)
            {
                // Because names come in value order, RemoveAt(0) drops whichever template style
                // has the lowest value.
                drpTemplateStyle.DataSource = Enum.GetNames(typeof(OrgChart.OrgChart.TemplateStyleOptions));
                drpTemplateStyle.DataBind();
                // Remove exclusion "None"
                drpTemplateStyle.Items.RemoveAt(0);
            }


            // Bind Background Image Style drop down
            if (drpBackgroundType.Items.Count == 0)
            {
                drpBackgroundType.DataSource = Enum.GetNames(typeof(OrgChart.OrgChart.BackgroundTypes));
                drpBackgroundType.DataBind();
            }


            //Populating Background Image Style
            if (drpBgStyle.Items.Count == 0)
            {
                // The values "1" to "5" are the keys that getImageStyle maps; "Hatched" maps to
                // OutlineSolid, "3D" to Outlined3d and "Outline" to OutlineOnly.
                drpBgStyle.Items.Add(new ListItem("Gradient", "1"));
                drpBgStyle.Items.Add(new ListItem("Hatched", "2"));
                drpBgStyle.Items.Add(new ListItem("3D", "3"));
                drpBgStyle.Items.Add(new ListItem("Solid", "4"));
                drpBgStyle.Items.Add(new ListItem("Outline", "5"));
            }

            base.OnInit(e);
        }
        // On Page Load
        protected void Page_Load(object sender, System.EventArgs e)
        {
            this.ID = "STEP4";
            // Make sure we create all our sub controls on this Post Back
            this.EnsureChildControls();

            // Add Event Handlers
            QuickConfigFooter1.WizardDone += new EventHandler(QuickConfigFooter1_WizardDone);
            // Handlers are attached on every request, because the footer and this control are new
            // instances on each postback.
            QuickConfigFooter1.NextStep += new EventHandler(QuickConfigFooter1_NextStep);
            QuickConfigFooter1.PrevStep += new EventHandler(QuickConfigFooter1_PrevStep);

            // Default settings for buttons omn our foot
            QuickConfigFooter1.NextEnabled = false;
            // Next is turned off on this last step. Its handler still saves as Done, just like the
            // done handler, but raises no event.
            QuickConfigFooter1.PrevEnable = true;

            // Attached so that token replacement runs for each chart item while the preview is
            // data-bound in OnPreRender.
            OrgChartComponent.ItemCreated += new global::OrgChart.Core.OrganisationChartItemEventHandler(OrgChartComponent_ItemCreated);


        }

        /// <summary>
        /// In CSS mode it fills the placeholders in the chart item template. With Colour Blue and a
        /// 60 by 120 item, "SPOCBGCOLOUR" becomes "Blue", "SPOCHEIGHT" becomes "60" and "SPOCWIDTH"
        /// becomes "120". It always starts from ChartItem's template, so assistant items get the
        /// same result.
        /// </summary>
        void OrgChartComponent_ItemCreated(object sender, global::OrgChart.Core.OrganisationChartItemEventArgs e)
        {
            // This is a workaround for a bug in the source control of OrgChart Projetc and depends entirely on hard coded template tokens
            if (drpBackgroundType.SelectedValue == "CSS")
            {
                e.Item.HtmlTemplate = OrgChartComponent.ChartItem.HtmlTemplate.Replace("SPOCBGCOLOUR", OrgChartComponent.ChartItem.Colour.ToString()).Replace("SPOCHEIGHT", OrgChartComponent.ChartItem.ItemStyle.Height.Value.ToString()).Replace("SPOCWIDTH", OrgChartComponent.ChartItem.ItemStyle.Width.Value.ToString());
            }
        
        }


        /// <summary>
        /// This function manages the element of fake data for previews of charts
        /// </summary>
        global::OrgChart.Core.DataBoundOrganisationChart _orgChartComponent = null;
        /// <summary>
        /// Lazily creates the preview chart once per control instance. View state is off, so
        /// OnPreRender sets all of its settings and data on every request.
        /// </summary>
        internal global::OrgChart.Core.DataBoundOrganisationChart OrgChartComponent
        {
            get
            {
                // Make sure we have a OrgChartComponent object
                if (_orgChartComponent == null)
                {
                    _orgChartComponent = new global::OrgChart.Core.DataBoundOrganisationChart();
                    _orgChartComponent.ID = this.ID + "PREV";
                    _orgChartComponent.StartValue = 1;
                    _orgChartComponent.EnableToolTip = false;
                    _orgChartComponent.EnableViewState = false;
                }

                return _orgChartComponent;
            }
        }

        /// <summary>
        /// Builds a new table on each get: four fixed columns plus one string column for each field
        /// named in ChartItemFieldsToShow. Blank entries and repeats are skipped. Names are only
        /// trimmed for the blank check, so "Title, Department" adds "Title" and " Department".
        /// </summary>
        internal DataTable PreviewData
        {
            get
            {
                DataTable _dt = new DataTable();
                _dt.Columns.Add("UniqueId", typeof(int));
                _dt.Columns.Add("ManagerId", typeof(int));
                _dt.Columns.Add("PictureUrl", typeof(string));
                _dt.Columns.Add("IsAssistant", typeof(bool));

                foreach (string column in _oc.ChartItemFieldsToShow.Split(','))
                {
                    if (!String.IsNullOrEmpty(column)
                        && column.Trim().Length > 0
                        && !_dt.Columns.Contains(column))
                            _dt.Columns.Add(column, typeof(string));
                }


                // A fixed tree: 0 is the root, 1 reports to 0, 99 is 1's assistant, 2 and 3 report
                // to 1, the chain 2→4→5→6→7 gives seven levels in all, and 8 to 11 report to 3.
                // This lets depth limits show in the preview.
                addPreviewRow(_dt, 0, -1);
                addPreviewRow(_dt, 1, 0);
                addPreviewRow(_dt, 99, 1, true);
                addPreviewRow(_dt, 2, 1);
                addPreviewRow(_dt, 3, 1);
                addPreviewRow(_dt, 4, 2);
                addPreviewRow(_dt, 5, 4);
                addPreviewRow(_dt, 6, 5);
                addPreviewRow(_dt, 7, 6);
                addPreviewRow(_dt, 8, 3);
                addPreviewRow(_dt, 9, 3);
                addPreviewRow(_dt, 10, 3);
                addPreviewRow(_dt, 11, 3);
                
                return _dt;
            }
        }


        /// <summary>
        /// Adds a row that is not an assistant.
        /// </summary>
        private void addPreviewRow(DataTable previewTable, int primaryKey, int parentKey)
        {
            addPreviewRow(previewTable, primaryKey, parentKey, false);
        }

        /// <summary>
        /// The row is added to the table first and then filled column by column. Any field column
        /// gets its own name as its value, so a "Title" column shows the text "Title".
        /// </summary>
        private void addPreviewRow(DataTable previewTable, int primaryKey, int parentKey, bool isAssistant)
        {
            DataRow row = previewTable.NewRow();
            previewTable.Rows.Add(row);
            foreach (DataColumn col in previewTable.Columns)
            {
                switch (col.ColumnName)
                {
                    case "UniqueId":
                        row[col.ColumnName] = primaryKey;
                        break;

                    case "ManagerId":
                        row[col.ColumnName] = parentKey;
                        break;

                    case "PictureUrl":
                        row[col.ColumnName] = "/_Layouts/Images/SharePointOrgChart/defaultphoto.jpg";
                        break;

                    // Set IsAssistant column
                    // We need this if we are going to output an assistant
                    // Otherwise the chart will throw an exception.
                    case "IsAssistant":
                        row[col.ColumnName] = isAssistant;
                        break;


                    default:
                        row[col.ColumnName] = col.ColumnName;
                        break;
                }
            }
        }


        /// <summary>
        /// Order matters here: load the controls, copy them into the settings, set the visibility,
        /// configure the chart item and the assistant, then bind. Binding comes last, so
        /// ItemCreated sees the final template and colour.
        /// </summary>
        protected override void OnPreRender(System.EventArgs e)
        {
            QuickConfigHeader1.InEditMode = InEditMode;
            OrgChartHolder.Controls.Add(OrgChartComponent);

            // On a normal render, and after footer navigation, the controls show the stored
            // settings. After a preview or background change they keep what the user posted.
            if (!_UserPreviewedOC)
            {
                // Set previewable state

                // Set Controls
                chkNavigation.Checked = _oc.ShowNavigationBar;
                chkSmartDraw.Checked = _oc.UseSmartDraw;
                txtDepth.Text = _oc.MaxChartDepth.ToString();
                // DropDownList.Text selects the item whose value matches, and the enum names match
                // the bound item values.
                drpTemplateStyle.Text = _oc.TemplateStyle.ToString();
                drpBackgroundType.Text = _oc.BackGroundType.ToString();
                drpColour.Text = _oc.ChartItemColour.ToString();
                drpSize.Text = _oc.ChartItemSize.ToString();
                // the styles in the order of drpBgStyle (see getImageStyle); any other style shows the first
                drpBgStyle.SelectedIndex = Array.IndexOf(new[] { global::OrgChart.Core.BackgroundImageStyle.Gradient, global::OrgChart.Core.BackgroundImageStyle.OutlineSolid,
                    global::OrgChart.Core.BackgroundImageStyle.Outlined3d, global::OrgChart.Core.BackgroundImageStyle.Solid, global::OrgChart.Core.BackgroundImageStyle.OutlineOnly }, _oc.ChartItemBackgroundImageStyle);
 
            }

            // Copy values from UI to OC Object
            CopyValuesToSPOCObject();     


            // Manage visibility of controls
            pnlCSSSize.Visible = (_oc.BackGroundType != OrgChart.OrgChart.BackgroundTypes.Graphical);
            drpSize.Visible = !pnlCSSSize.Visible;


            // Get template style
            OrgChart.OrgChart.TemplateStyleOptions templateStyle = (OrgChart.OrgChart.TemplateStyleOptions)Enum.Parse(typeof(OrgChart.OrgChart.TemplateStyleOptions), drpTemplateStyle.SelectedValue);

            

            OrgChartComponent.ChartItem.Colour = (global::OrgChart.Core.BackgroundImageColour)Enum.Parse(typeof(global::OrgChart.Core.BackgroundImageColour), drpColour.SelectedValue);
           OrgChartComponent.ChartItem.Size = (global::OrgChart.Core.BackgroundImageSize)Enum.Parse(typeof(global::OrgChart.Core.BackgroundImageSize), drpSize.SelectedValue);
            OrgChartComponent.ChartItem.BackgroundImageStyle = getImageStyle();

            // Uses the depth after CopyValuesToSPOCObject, so bad or blank input has already
            // fallen back to 3.
            OrgChartComponent.MaximumDepth = _oc.MaxChartDepth;
            OrgChartComponent.LineColour = System.Drawing.Color.Black;
            OrgChartComponent.EnableSmartDraw = chkSmartDraw.Checked;

            // Without background images, the boxes are sized by the stored height and width as
            // pixel units, for both chart and assistant items.
            if (_oc.BackGroundType != OrgChart.OrgChart.BackgroundTypes.Graphical)
            {
                // Turn off graphics
                OrgChartComponent.ChartItem.ShowBackgroundImage = false;
                // Add height and width
                OrgChartComponent.ChartItem.ItemStyle.Height = new Unit(_oc.ChartItemImageHeight);
                OrgChartComponent.ChartItem.ItemStyle.Width = new Unit(_oc.ChartItemImageWidth);

                // and for the assistant tempalte
                OrgChartComponent.AssistantItem.ShowBackgroundImage = false;
                // Add height and width
                OrgChartComponent.AssistantItem.ItemStyle.Height = new Unit(_oc.ChartItemImageHeight);
                OrgChartComponent.AssistantItem.ItemStyle.Width = new Unit(_oc.ChartItemImageWidth);

            }
            // "PictureUrl" matches the picture column of PreviewData. The markup this leaves on
            // ChartItem is then copied to the assistant item.
            OrgChart.PredefinedTemplate template = new OrgChart.PredefinedTemplate(_oc.DataSourceType, "PictureUrl", _oc.ChartItemFieldsToShow, _oc.ShowPresenceIndicator, templateStyle, _oc.ShowItemLink, _oc.BackGroundType, _oc.CssDiv, _oc.TemplateTextOverflow, _oc.LinkField);

            template.CreateTemplateMarkup(OrgChartComponent.ChartItem);


            // Names the bool column that marks row 99 as an assistant.
            OrgChartComponent.AssistantItem.AssistantField = "IsAssistant";
            OrgChartComponent.AssistantItem.HtmlTemplate = OrgChartComponent.ChartItem.HtmlTemplate;
            OrgChartComponent.AssistantItem.Size = OrgChartComponent.ChartItem.Size;
            OrgChartComponent.AssistantItem.BackgroundImageStyle = OrgChartComponent.ChartItem.BackgroundImageStyle;
            OrgChartComponent.AssistantItem.Colour = OrgChartComponent.ChartItem.Colour;
            OrgChartComponent.AssistantItem.BackgroundImageStyle = OrgChartComponent.ChartItem.BackgroundImageStyle;

            // Show the navigation bar only if the option is set.
            if (chkNavigation.Checked)
            {
                OrgChartComponent.NavigationBarSettings.Visible = true;
            }
            else
            {
                OrgChartComponent.NavigationBarSettings.Visible = false;
            }

            OrgChartComponent.NavigationBarSettings.Position = global::OrgChart.Core.CommandBar.NavigationBarPosition.Top;
            OrgChartComponent.NavigationBarSettings.IconSize = global::OrgChart.Core.CommandBar.CommandBarIconSize.Small;

            //Assign fake dataresource
            OrgChartComponent.DataSource = PreviewData;

            // Finds controlts inside organistaion chart and databinds them
            OrgChartComponent.DataBind();



            base.OnPreRender(e);
        }

        /// <summary>
        /// Gets the Image style for the CSS template. 
        /// This has nothing to do with graphics per se but gradient stlye seemed an appopriate name for CSS
        /// </summary>
        /// <returns>The drop down list influences which value is returned</returns>
        private global::OrgChart.Core.BackgroundImageStyle getImageStyle()
        {
            // Maps the drop-down value to a style, for example "3" gives Outlined3d. Any other
            // value, including no selection, gives Gradient.
            switch (drpBgStyle.SelectedValue)
            {
                case "1":
                    return global::OrgChart.Core.BackgroundImageStyle.Gradient;
                case "2":
                    return global::OrgChart.Core.BackgroundImageStyle.OutlineSolid;
                case "3":
                    return global::OrgChart.Core.BackgroundImageStyle.Outlined3d;
                case "4":
                    return global::OrgChart.Core.BackgroundImageStyle.Solid;
                case "5":
                    return global::OrgChart.Core.BackgroundImageStyle.OutlineOnly;
                default:
                    return global::OrgChart.Core.BackgroundImageStyle.Gradient;
            }
        }


        /// <summary>
        /// Enum values come straight from the drop-down values. For the depth, a blank box gives 3,
        /// and input that cannot be parsed, such as "abc" or "99999999999", is caught and also
        /// gives 3.
        /// </summary>
        private void CopyValuesToSPOCObject()
        {
            // Get new values from UI
            _oc.ShowNavigationBar = chkNavigation.Checked;
            _oc.ChartItemSize = (global::OrgChart.Core.BackgroundImageSize)Enum.Parse(typeof(global::OrgChart.Core.BackgroundImageSize), drpSize.SelectedValue);
            _oc.ChartItemColour = (global::OrgChart.Core.BackgroundImageColour)Enum.Parse(typeof(global::OrgChart.Core.BackgroundImageColour), drpColour.SelectedValue);
            _oc.BackGroundType = (OrgChart.OrgChart.BackgroundTypes)Enum.Parse(typeof(OrgChart.OrgChart.BackgroundTypes), drpBackgroundType.SelectedValue);
            _oc.TemplateStyle = (OrgChart.OrgChart.TemplateStyleOptions)Enum.Parse(typeof(OrgChart.OrgChart.TemplateStyleOptions), drpTemplateStyle.SelectedValue);
            _oc.ChartItemBackgroundImageStyle = getImageStyle();
            try
            {
                if (StringUtils.IsSet(txtDepth.Text))
                {
                    _oc.MaxChartDepth = int.Parse(txtDepth.Text);  
                }
                else
                {
                    _oc.MaxChartDepth = 3;
                }
                
            }
            catch
            {
                _oc.MaxChartDepth = 3;
            }

            // Optional if CSS is set
            if (_oc.BackGroundType == OrgChart.OrgChart.BackgroundTypes.CSS)
            {
                // Only in CSS mode; a blank box keeps the stored size. If either parse fails, both
                // are reset, so height "80" with width "x" ends as 60 by 120.
                try
                {
                    if (StringUtils.IsSet(txtHeight.Text))
                    {
                        _oc.ChartItemImageHeight = int.Parse(txtHeight.Text);
                    }

                    if (StringUtils.IsSet(txtWidth.Text))
                    {
                        _oc.ChartItemImageWidth = int.Parse(txtWidth.Text);
                    }
                }
                catch
                {
                    _oc.ChartItemImageHeight = 60;
                    _oc.ChartItemImageWidth = 120;
                }
            }

            _oc.UseSmartDraw = chkSmartDraw.Checked;

        }

        /// <summary>
        /// Saves the values of the OC object for the given step
        /// </summary>
        /// <param name="step"></param>
        private void savePart(OrgChart.OrgChart.QuickConfigEnum step)
        {

            // Does nothing when no settings object was supplied. The step is recorded on the
            // object before it is saved.
            if (_oc != null)
            {
                _oc.QuickStartConfiguration = step;
                CopyValuesToSPOCObject();

               

                OrgChart.QuickConfig.WizardHelper.SaveStep(_oc, step);

                if (step != OrgChart.OrgChart.QuickConfigEnum.Done)
                {
                    if (WizardChangeStep != null)
                    {
                        WizardChangeStep(this, new EventArgs());
                    }

                }
            }


        }

        // Event Handlers

        private void QuickConfigFooter1_PrevStep(object sender, EventArgs e)
        {
            // Saves the step as ShowColumns, which then raises WizardChangeStep.
            savePart(OrgChart.OrgChart.QuickConfigEnum.ShowColumns);
        }
        private void QuickConfigFooter1_NextStep(object sender, EventArgs e)
        {
            // Saves as Done; since the step is Done, no event is raised.
            savePart(OrgChart.OrgChart.QuickConfigEnum.Done);
        }
        private void QuickConfigFooter1_WizardDone(object sender, EventArgs e)
        {
            // Saves first, so listeners to WizardDone see the settings already persisted.
            savePart(OrgChart.OrgChart.QuickConfigEnum.Done);

            //Call OnWizardDone
            if (WizardDone != null)
            {
                WizardDone( this, e);
            }
        }
        #region IWizardStep Members

        /// <summary>
        /// The only way the settings object is set; it is visible only through the interface.
        /// </summary>
        OrgChart.OrgChart OrgChart.QuickConfig.IWizardStep.OrgChartWebPart
        {
            get { return _oc; }
            set { _oc = value; }
        }
        #endregion

        private bool _InEditMode = false;

        /// <summary>
        /// Passed on to the header in OnPreRender.
        /// </summary>
        public bool InEditMode
        {
            get { return _InEditMode; }
            set { _InEditMode = value; }
        }
        /// <summary>
        /// The flag makes OnPreRender keep the posted values; the preview itself is rebuilt in
        /// OnPreRender on every request.
        /// </summary>
        protected void btnPreview_Click(object sender, EventArgs e)
        {
            // User has done a preview button click so don't update from the source OC file. 
            _UserPreviewedOC = true;
            // make sure the OrgChart is created.
            this.EnsureChildControls();
        }
        /// <summary>
        /// Keeps the posted choices for this render. CopyValuesToSPOCObject sets BackGroundType
        /// again from the same drop-down during OnPreRender.
        /// </summary>
        protected void drpBackgroundType_SelectedIndexChanged(object sender, EventArgs e)
        {
            _UserPreviewedOC = true;
            _oc.BackGroundType = (OrgChart.OrgChart.BackgroundTypes)Enum.Parse(typeof(OrgChart.OrgChart.BackgroundTypes), drpBackgroundType.SelectedValue);
        }
    }
}
