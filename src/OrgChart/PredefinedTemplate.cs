/*
 * Builds the HTML template of a chart item from the settings passed to the constructor. The comma
 * list of columns becomes brace placeholders, and presence and item-link placeholders are added
 * around them. Everything is wrapped in a one-row table with an optional 48-pixel picture cell on
 * either side, and that table goes inside the CSS div when the background type is CSS. The
 * constructor only stores values, so one instance can write the template of many items.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OrgChart.Core.Items;
using SharePointOrgChart.Common;
using SharePointOrgChart.UserProfileIntegration;

namespace SharePointOrgChart.OrgChart
{
    /// <summary>
    /// Writes the HTML template of a chart item from the picture column, the columns to show and the template style.
    /// </summary>
    internal class PredefinedTemplate
    {
        private readonly OrgChart.DataSourceOptions _dataSource;
        private readonly string _pictureField;
        private readonly string _fieldsToShow;
        private readonly bool _showPresence;
        private readonly OrgChart.TemplateStyleOptions _templateStyle;
        private readonly bool _showItemLink;
        private readonly OrgChart.BackgroundTypes _backgroundType;
        /// <summary>
        /// This is an opening div tag: CreateTemplateMarkup puts the markup after it and closes it
        /// with its own "&lt;/div&gt;".
        /// </summary>
        private readonly string _cssDiv;
        private readonly bool _textOverflow;
        private readonly string _linkField;

        internal PredefinedTemplate(OrgChart.DataSourceOptions dataSource, string pictureField, string fieldsToShow, bool showPresence, OrgChart.TemplateStyleOptions templateStyle, bool showItemLink, OrgChart.BackgroundTypes backgroundType, string cssDiv, bool textOverflow, string linkField)
        {
            _dataSource = dataSource;
            _pictureField = pictureField;
            _fieldsToShow = fieldsToShow;
            _showPresence = showPresence;
            _templateStyle = templateStyle;
            _showItemLink = showItemLink;
            _backgroundType = backgroundType;
            _cssDiv = cssDiv;
            _textOverflow = textOverflow;
            _linkField = linkField;
        }

        /// <summary>
        /// Sets the item's HtmlTemplate: the picture beside (or without) the fields, the link field first.
        /// With no fields to show the chart shows every column the data source gives ({AutoTemplate}).
        /// </summary>
        internal void CreateTemplateMarkup(BaseChartItemSettings item)
        {
            // With style None the item's existing HtmlTemplate is left untouched.
            if (_templateStyle == OrgChart.TemplateStyleOptions.None)
                return;

            List<string> fields = new List<string>();
            // Entries are trimmed and kept once, so " Name, Title,Name" gives Name then Title. A
            // null list is read as an empty one.
            foreach (string field in (_fieldsToShow ?? string.Empty).Split(','))
            {
                if (StringUtils.IsSet(field) && !fields.Contains(field.Trim()))
                    fields.Add(field.Trim());
            }
            // The link field is put first only when other fields are listed. With none,
            // {AutoTemplate} stands alone and the link field is not added.
            if (fields.Count > 0 && StringUtils.IsSet(_linkField) && !fields.Contains(_linkField.Trim()))
                fields.Insert(0, _linkField.Trim());

            // The same inline style goes on every field line, so long text is cut with an ellipsis
            // instead of wrapping.
            string lineStyle = _textOverflow ? " style='white-space:nowrap;overflow:hidden;text-overflow:ellipsis'" : string.Empty;
            StringBuilder text = new StringBuilder();
            if (_showPresence)
                text.Append("{PresenceIndicator}");
            if (fields.Count == 0)
                text.Append("{AutoTemplate}");
            for (int i = 0; i < fields.Count; i++)
                text.AppendFormat(i == 0 ? "<div{0}><b>{{{1}}}</b></div>" : "<div{0}>{{{1}}}</div>", lineStyle, fields[i]);
            // The ItemLinkField placeholder is added only for SharePoint list sources.
            if (_showItemLink && _dataSource == OrgChart.DataSourceOptions.SharePointList)
                text.Append("<div>{ItemLinkField}</div>");

            // An explicit picture column wins. A user profile source falls back to its PictureUrl
            // column, and any other source without a column gets no picture cell.
            string picture = StringUtils.IsSet(_pictureField) ? _pictureField : _dataSource == OrgChart.DataSourceOptions.UserProfile ? UserProfileSource.PictureUrl : null;
            string photo = picture == null || _templateStyle == OrgChart.TemplateStyleOptions.NoPhoto
                ? string.Empty
                : "<td valign='top'><img src='{" + picture + "}' alt='' style='width:48px;height:48px;border:0' /></td>";
            string details = "<td valign='top' style='text-align:left'>" + text + "</td>";

            // PhotoRight puts the details cell before the picture; every other style puts the
            // picture first.
            string markup = "<table class='SPOCTemplate' cellpadding='2' cellspacing='0'><tr>"
                + (_templateStyle == OrgChart.TemplateStyleOptions.PhotoRight ? details + photo : photo + details)
                + "</tr></table>";

            item.HtmlTemplate = _backgroundType == OrgChart.BackgroundTypes.CSS ? _cssDiv + markup + "</div>" : markup;
        }
    }
}
