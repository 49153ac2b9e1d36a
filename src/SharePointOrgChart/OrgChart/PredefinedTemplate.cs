using System;
using OrgChart.Core.Items;

namespace SharePointOrgChart.OrgChart
{
    /// <summary>
    /// Writes the HTML template of a chart item from the picture column, the columns to show and the template style.
    /// </summary>
    internal class PredefinedTemplate
    {
        internal PredefinedTemplate(OrgChart.DataSourceOptions dataSource, string pictureField, string fieldsToShow, bool showPresence, OrgChart.TemplateStyleOptions templateStyle, bool showItemLink, OrgChart.BackgroundTypes backgroundType, string cssDiv, bool textOverflow, string linkField)
        {
            throw new NotImplementedException();
        }

        internal void CreateTemplateMarkup(BaseChartItemSettings item)
        {
            throw new NotImplementedException();
        }
    }
}
