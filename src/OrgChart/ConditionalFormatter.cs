using System;
using System.Text;
using System.Web;
using OrgChart.Core;
using OrgChart.Core.Items;
using System.Data;
using System.Web.UI.WebControls;
using SharePointOrgChart.Rules;

namespace SharePointOrgChart.OrgChart
{
    /// <summary>
    /// Provides methods to work out how the HTML and style should look based on logic added to the organisation chart configuration.
    /// 1. Conditional Formatting (user rules) fields RL1 to RL4 are used to style the page.
    /// 2. QuickFormat rules override 1 above.  
    /// </summary>
    internal class ConditionalFormatter
    {
        private StringBuilder _debugInformation;
        /// <summary>
        /// The DataRow is captured once from orgChartItem. The settings written later live on the
        /// chart rather than on the item, so every evaluation also writes defaults back when
        /// nothing matches.
        /// </summary>
        internal ConditionalFormatter(OrgChart spoc, DataBoundOrganisationChart chart, OrgChartItem orgChartItem, StringBuilder _debugInformation)
        {
            this.Chart = chart;
            this.Data = orgChartItem.DataItem;
            this.SPOC = spoc;

            this.OCI = orgChartItem;
            this._debugInformation = _debugInformation;

        }

        /// <summary>
        /// Gets or Sets the Organisation Chart being formatted.
        /// </summary>
        protected DataBoundOrganisationChart Chart
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets the Datarow belonging to the orgChatItem
        /// </summary>
        protected DataRow Data
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets the SPOC object that holds the styling rules.
        /// </summary>
        protected OrgChart SPOC
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets the OrgChartItem beign formatted.
        /// </summary>
        protected OrgChartItem OCI
        {
            get;
            set;
        }

        private bool _onlyApplyHtmlChanges = false;
        /// <summary>
        /// Applies the user rules stored with the SPOC object (rules based on context)
        /// </summary>
        /// <returns>Returns boolean value indicating if any rules applied to the orgChartitem.</returns>
        internal bool Apply(bool onlyApplyHtmlChanges)
        {
            bool appliedAQuickFormat = false;
            // Quick formats are skipped in the HTML-only pass. When one matches, the user rules
            // are not evaluated at all, so quick formats take precedence.
            if (!onlyApplyHtmlChanges)
            {
                appliedAQuickFormat = this.applyQuickFormatRules();
            }

            // This must be stored before ApplyRule runs, because ApplyRule reads the field rather
            // than a parameter.
            _onlyApplyHtmlChanges = onlyApplyHtmlChanges;

            if (appliedAQuickFormat)
            {
                return true;
            }
            else
            {
                //Create a rule object for each rule (maximum of 4)
                bool retval = ApplyRule(appliedAQuickFormat, new UserRule(SPOC.Field1, SPOC.Operator1, SPOC.Value1), 1);
                // Rules are tried in order 1 to 4 and the first match wins. A rule that fails
                // writes the default size, style and image back to the chart before the next one
                // is tried. appliedAQuickFormat is always false on this path.
                if (!retval)
                    retval = ApplyRule(appliedAQuickFormat, new UserRule(SPOC.Field2, SPOC.Operator2, SPOC.Value2), 2);

                if (!retval)
                    retval = ApplyRule(appliedAQuickFormat, new UserRule(SPOC.Field3, SPOC.Operator3, SPOC.Value3), 3);

                if (!retval)
                    retval = ApplyRule(appliedAQuickFormat, new UserRule(SPOC.Field4, SPOC.Operator4, SPOC.Value4), 4);

                return retval;
            }
        }


        /// <summary>
        /// Applies the quick format rules.
        /// </summary>
        /// <returns>Returns true if a quick format rule applied to the item.</returns>
        private bool applyQuickFormatRules()
        {

            // The first matching quick format wins. It changes only the colour and the CSS
            // background, not size, style or image.
            for (int i = 0; i < OrgChart.NumberOfQuickFormats; i++)
            {
                UserRule ur = new UserRule(this.SPOC.QuickField[i], this.SPOC.QuickOp[i], this.SPOC.QuickValue[i]);
                if (ur.Eval(this.Data))
                {
                    //This item should be changed, determine what colour it should be.
                    if (this.OCI.ItemType == OrganisationItemType.Assistant)
                    {
                        Chart.AssistantItem.Colour = this.SPOC.QuickColor[i];
                    }
                    else
                    {
                        Chart.ChartItem.Colour = this.SPOC.QuickColor[i];
                        Chart.StackItem.Colour = this.SPOC.QuickColor[i];
                    }
                    if (SPOC.DebugMode)
                    {
                        debugRule(ur);
                    }

                    setCssBackGroundColour(this.SPOC.QuickColor[i]);

                    return true;
                }
            }

            // No quick format matched, so colours revert to ChartItemColour and a colour left on
            // the chart settings by an earlier evaluation is not carried over.
            if (this.OCI.ItemType == OrganisationItemType.Assistant)
            {
                Chart.AssistantItem.Colour = getColour(-1);
            }
            else
            {
                Chart.ChartItem.Colour = getColour(-1);
                Chart.StackItem.Colour = getColour(-1);
            }
            return false;
        }

        /// <summary>
        /// Sets the CSS background colour.
        /// </summary>
        /// <param name="backgroundImageColour">A <see cref="BackgroundImageColour"/> object</param>
        private void setCssBackGroundColour(BackgroundImageColour backgroundImageColour)
        {

            // Only CSS backgrounds use the token. Every "SPOCBGCOLOUR" in the template is
            // replaced, so later calls on the same template find nothing to change.
            if (this.SPOC.BackGroundType == OrgChart.BackgroundTypes.CSS)
            {
                this.OCI.HtmlTemplate = OCI.HtmlTemplate.Replace("SPOCBGCOLOUR", backgroundImageColour.ToString());
            }
        }
        /// <summary>
        /// Puts debug informaton into a fieldset
        /// </summary>
        /// <param name="ur">User rule</param>
        private void debugRule(UserRule ur)
        {
            if (SPOC.DebugMode)
            {
                _debugInformation.AppendFormat("<fieldset><legend>User Rules Applied</legend>{0}</fieldset><br/>", ur.ToString());
            }

        }
        /// <summary>
        /// Applies the user rule that acts upon the items HTML and style
        /// </summary>
        /// <param name="rule">The user rule to apply</param>
        /// <param name="ruleNumber">The rule number of the user rule to apply:1,2,3 or 4</param>
        private bool ApplyRule(bool appliedAQuickFormat, UserRule rule, int ruleNumber)
        {
            //BaseChartItemSettings is a base class of BackgroundChartItem and TextChartItem
            //this allows us to set the same settings when dealing with a chart or an assistant.

            BaseChartItemSettings bcs = null;
            // Assistants are styled through AssistantItem and all other item types through
            // ChartItem. StackItem is updated in both cases.
            if (OCI.ItemType == OrganisationItemType.Assistant)
            {
                bcs = Chart.AssistantItem;
            }
            else
            {
                bcs = Chart.ChartItem;
            }

            if (rule.Eval(this.Data))
            {
                //this rule needs to be applied

                if (this._onlyApplyHtmlChanges)
                {
                    // In the HTML-only pass, the rule's template is swapped in and the colour
                    // already on bcs is reused, while size, style and image are left as they are.
                    // The template must be set first so that its colour token is filled.
                    this.setHtmlTemplate(ruleNumber, Chart);
                    this.setCssBackGroundColour(bcs.Colour);
                }
                else
                {
                    if (!appliedAQuickFormat)
                    {
                        bcs.Colour = getColour(ruleNumber);
                        Chart.StackItem.Colour = getColour(ruleNumber);
                    }
                    bcs.Size = getSize(ruleNumber);

                    bcs.BackgroundImageStyle = getStyle(ruleNumber);

                    Chart.StackItem.Size = getSize(ruleNumber);

                    Chart.StackItem.BackgroundImageStyle = getStyle(ruleNumber);


                    // The colour is read back from bcs after it was set above, so the CSS token
                    // receives this rule's colour.
                    setCssBackGroundColour(bcs.Colour);
                    this.setCustomImageSize(ruleNumber);
                }
                return true;

            }
            else
            {
                if (!appliedAQuickFormat)
                {
                    this.Chart.ChartItem.Colour = this.getColour(-1);
                    this.Chart.StackItem.Colour = this.getColour(-1);
                }
                Chart.ChartItem.Size = getSize(-1);
                Chart.ChartItem.BackgroundImageStyle = getStyle(-1);

                Chart.ChartItem.ImageUrl = SPOC.ChartItemImageUrl;
                Chart.StackItem.ImageUrl = SPOC.ChartItemImageUrl;
                Chart.StackItem.Size = getSize(-1);

                Chart.StackItem.BackgroundImageStyle = getStyle(-1);

                this.setCustomImageSize(-1);
                return false;
            }

        }
        /// <summary>
        /// Sets the custom image size instead of using the sizes provided by the OrgChart library
        /// </summary>
        /// <param name="ruleNumber">The rule number of the user rule to apply:1,2,3 or 4</param>
        private void setCustomImageSize(int ruleNumber)
        {
            string url = string.Empty;
            int Height = 60, Width;
            switch (ruleNumber)
            {
                case 1:
                    url = SPOC.CF1ImageUrl;
                    Height = SPOC.CF1ImageHeight;
                    Width = SPOC.CF1ImageWidth;
                    break;
                case 2:
                    url = SPOC.CF2ImageUrl;
                    Height = SPOC.CF2ImageHeight;
                    Width = SPOC.CF2ImageWidth;
                    break;
                case 3:
                    url = SPOC.CF3ImageUrl;
                    Height = SPOC.CF3ImageHeight;
                    Width = SPOC.CF3ImageWidth;
                    break;
                case 4:
                    url = SPOC.CF4ImageUrl;
                    Height = SPOC.CF4ImageHeight;
                    Width = SPOC.CF4ImageWidth;
                    break;
                default:
                    url = SPOC.ChartItemImageUrl;
                    Height = SPOC.ChartItemImageHeight;
                    Width = SPOC.ChartItemImageWidth;
                    break;
            }
            // An empty URL leaves the image and sizes untouched, including in the default case -1.
            // new Unit(int) gives pixel sizes, so a height of 60 becomes 60px.
            if (url.Length > 0)
            {
                //Set the image url
                //Set the height and width
                if (this.OCI.ItemType == OrganisationItemType.Assistant)
                {
                    Chart.AssistantItem.ImageUrl = url;
                    Chart.AssistantItem.ItemStyle.Height = new Unit(Height);
                    Chart.AssistantItem.ItemStyle.Width = new Unit(Width);
                }
                else
                {
                    Chart.ChartItem.ImageUrl = url;
                    Chart.ChartItem.ItemStyle.Height = new Unit(Height);
                    Chart.ChartItem.ItemStyle.Width = new Unit(Width);

                    Chart.StackItem.ImageUrl = url;
                    Chart.StackItem.ItemStyle.Height = new Unit(Height);
                    Chart.StackItem.ItemStyle.Width = new Unit(Width);
                }
            }
        }
        /// <summary>
        /// Sets the custom html template instead of using the template provided by the OrgChart library
        /// </summary>
        /// <param name="ruleNumber">The rule number of the user rule to apply:1,2,3 or 4</param>
        private void setHtmlTemplate(int ruleNumber, DataBoundOrganisationChart Chart)
        {
            string template = string.Empty;
            switch (ruleNumber)
            {
                case 1:
                    template = SPOC.CF1HtmlTemplate;

                    break;
                case 2:
                    template = SPOC.CF2HtmlTemplate;
                    break;
                case 3:
                    template = SPOC.CF3HtmlTemplate;
                    break;
                case 4:
                    template = SPOC.CF4HtmlTemplate;
                    break;

                default:
                    template = SPOC.ChartItemHtmlTemplate;
                    break;
            }

            //Add any textile formatting
            template = SharePointOrgChart.Common.StringUtils.ToHtml(template, SPOC.UseTextile);
            if (template.Length > 0)
            {

                //If the CSS radio button has been selected and we want to use a CSS background we style the background with the CSS class CHARTITEM
                if (this.SPOC.BackGroundType == OrgChart.BackgroundTypes.CSS)
                {
                    this.OCI.HtmlTemplate = this.SPOC.CssDiv + template + "</div>";
                }
                else //Just set the new html template
                {
                    this.OCI.HtmlTemplate = template;
                }
            }
        }

        /// <summary>
        /// Gets the background image style to use after a rule has been successfully evaluated.
        /// This value is an <code>Enum</code> type.
        /// </summary>
        /// <param name="ruleNumber">The rule number of the user rule to apply:1,2,3 or 4</param>
        private BackgroundImageStyle getStyle(int ruleNumber)
        {

            // Rule numbers 1 to 4 map to CF1 to CF4, and any other value, such as -1, returns the
            // ChartItem default. getSize, getColour, setHtmlTemplate and setCustomImageSize use
            // the same mapping.
            switch (ruleNumber)
            {
                case 1:
                    return SPOC.CF1BackgroundImageStyle;

                case 2:
                    return SPOC.CF2BackgroundImageStyle;

                case 3:
                    return SPOC.CF3BackgroundImageStyle;

                case 4:
                    return SPOC.CF4BackgroundImageStyle;

                default:
                    return SPOC.ChartItemBackgroundImageStyle;

            }

        }
        /// <summary>
        ///  Gets the size to use after a rule has been successfully evaluated.
        ///  This value is an <code>Enum</code> type.
        /// </summary>
        /// <param name="ruleNumber">The rule number of the user rule to apply:1,2,3 or 4</param>
        private BackgroundImageSize getSize(int ruleNumber)
        {

            // As in getStyle, 1 to 4 pick CF1Size to CF4Size and any other value returns
            // ChartItemSize.
            switch (ruleNumber)
            {
                case 1:
                    return SPOC.CF1Size;

                case 2:
                    return SPOC.CF2Size;

                case 3:
                    return SPOC.CF3Size;

                case 4:
                    return SPOC.CF4Size;

                default:
                    return SPOC.ChartItemSize;

            }

        }

        /// <summary>
        /// Gets the colour to use after a rule has been successfully evaluated.
        /// This value is an <code>Enum</code> type.
        /// </summary>
        /// <param name="ruleNumber">The rule number of the user rule to apply:1,2,3 or 4</param>
        private BackgroundImageColour getColour(int ruleNumber)
        {

            // As in getStyle, 1 to 4 pick CF1Colour to CF4Colour and any other value, such as -1,
            // returns ChartItemColour.
            switch (ruleNumber)
            {
                case 1:
                    return SPOC.CF1Colour;

                case 2:
                    return SPOC.CF2Colour;

                case 3:
                    return SPOC.CF3Colour;

                case 4:
                    return SPOC.CF4Colour;

                default:
                    return SPOC.ChartItemColour;

            }

        }
    }
}
