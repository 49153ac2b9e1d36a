using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using SharePointOrgChart.Common;

namespace SharePointOrgChart.OrgChart
{
    /// <summary>
    /// Reads a SharePoint list into a DataTable for the chart, the panel and the search.
    /// </summary>
    public class SharePointListHelper
    {
        public enum PersonLinkOptions
        {
            UpdatePanel,
            Email,
            MySite,
            Nothing
        }

        public const string ItemLinkColumn = "ItemLinkField";
        /// <summary>
        /// Holds the link made for the item's primary key, which the chart shows in place of the
        /// key.
        /// </summary>
        public const string PrimaryKeyLinkColumn = "PrimaryKeyJavaScript";

        // braces are written [! !] so the chart's templates do not take them for fields
        private const string ItemLinkHtml = "<a href='{0}?ID={1}' onclick='SP.UI.ModalDialog.showModalDialog([!url:this.href!]);return false;'>{2}</a>";

        /// <summary>
        /// This photo is given to image URL fields that are empty.
        /// </summary>
        public string DefaultPhoto { get; set; }
        public string ClassId { get; set; }
        public string JavaScriptPostBackCommand { get; set; }
        public string PrimaryKey { get; set; }
        public string ManagerId { get; set; }
        public string LinkField { get; set; }
        public PersonLinkOptions PersonLink { get; set; }
        /// <summary>
        /// Errors are appended as HTML with their text encoded, so one read can add several
        /// messages.
        /// </summary>
        public string GlobalError { get; set; }
        public bool IncludeIDColumn { get; set; }
        public string CAMLQuery { get; set; }
        public string DebugModeCAMLQuery { get; set; }
        /// <summary>
        /// Set by GetDataTable when any read field is a person field. It is reset only once the
        /// columns are being built.
        /// </summary>
        public bool ListContainstPersonType { get; private set; }

        /// <summary>
        /// The items of the view the URL names (else the list's default view), or of CAMLQuery when set, with a column
        /// per view field named by its encoded title.
        /// </summary>
        /// <param name="listNameOrUrl">List name, or a full or partial URL of the list or one of its views</param>
        /// <param name="addItemLink">Adds the ItemLinkField column, a link to each item's display form</param>
        /// <param name="itemLinkText">The text of that link</param>
        public DataTable GetDataTable(string listNameOrUrl, bool addItemLink, string itemLinkText)
        {
            DataTable table = new DataTable();
            try
            {
                // A plain list name becomes its default view URL, so getView can match a view.
                string url = ResolveListName(listNameOrUrl);
                SPList list = SPContext.Current.Web.GetListFromUrl(url);
                SPView view = getView(list, url);

                List<SPField> fields = new List<SPField>();
                // ID is added first, only when asked for. An ID field in the view is always
                // skipped, so the column never appears twice.
                if (IncludeIDColumn)
                {
                    fields.Add(list.Fields.GetFieldByInternalName("ID"));
                }
                foreach (string fieldName in view.ViewFields)
                {
                    SPField field = list.Fields.GetFieldByInternalName(fieldName);
                    if (field.InternalName != "ID")
                    {
                        fields.Add(field);
                    }
                }

                ListContainstPersonType = false;
                foreach (SPField field in fields)
                {
                    // Columns are named by the encoded title, so "Job Title" becomes
                    // "Job_x0020_Title". Two fields with one title throw and end in GlobalError.
                    table.Columns.Add(XmlConvert.EncodeName(field.Title), typeof(string));
                    ListContainstPersonType |= field.Type == SPFieldType.User;
                }

                if (addItemLink)
                {
                    table.Columns.Add(ItemLinkColumn, typeof(string));
                }

                // LinkField and PrimaryKey are matched by encoded title, not by internal name.
                string linkColumn = XmlConvert.EncodeName(LinkField ?? string.Empty);
                string keyColumn = XmlConvert.EncodeName(PrimaryKey ?? string.Empty);
                // Person links are added only when both the link and key columns were read.
                bool addPersonLinks = PersonLink != PersonLinkOptions.Nothing && StringUtils.IsSet(LinkField) && table.Columns.Contains(linkColumn) && table.Columns.Contains(keyColumn);
                if (addPersonLinks)
                {
                    table.Columns.Add(PrimaryKeyLinkColumn, typeof(string));
                }

                SPQuery query = new SPQuery();
                // CAMLQuery replaces the view's query. The view's fields still decide the columns.
                query.Query = StringUtils.IsSet(CAMLQuery) ? CAMLQuery : view.Query;
                // The query actually used is kept for debug output.
                DebugModeCAMLQuery = query.Query;

                foreach (SPListItem item in list.GetItems(query))
                {
                    DataRow row = table.NewRow();
                    foreach (SPField field in fields)
                    {
                        row[XmlConvert.EncodeName(field.Title)] = getValue(field, item);
                    }

                    if (addItemLink)
                    {
                        row[ItemLinkColumn] = string.Format(ItemLinkHtml, list.DefaultDisplayFormUrl, item.ID, HttpUtility.HtmlEncode(itemLinkText));
                    }

                    if (addPersonLinks)
                    {
                        addLinks(row, linkColumn, keyColumn);
                    }
                    table.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                // On failure the table keeps the columns and whole rows added so far. Each row is
                // added only after it is filled.
                GlobalError += string.Format("<br/>Unable to read the SharePoint List <b>{0}</b> : {1}", HttpUtility.HtmlEncode(listNameOrUrl), HttpUtility.HtmlEncode(ex.Message));
            }
            return table;
        }

        /// <summary>
        /// Fills the drop down with the list's visible views, valued by their URL without the leading "/".
        /// The view the URL names (else the default view) is selected.
        /// </summary>
        public void PopulateViews(string listNameOrUrl, DropDownList viewSelector)
        {
            try
            {
                string url = ResolveListName(listNameOrUrl);
                SPList list = SPContext.Current.Web.GetListFromUrl(url);
                SPView selected = getView(list, url);
                // webUrl always ends in a single "/", so "/sites/hr" and View.Url
                // "Lists/Staff/AllItems.aspx" give "sites/hr/Lists/Staff/AllItems.aspx".
                string webUrl = list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/";

                foreach (SPView view in list.Views)
                {
                    if (view.Hidden)
                        continue;

                    ListItem li = new ListItem(view.Title, (webUrl + view.Url).TrimStart('/'));
                    li.Selected = view.ID == selected.ID;
                    viewSelector.Items.Add(li);
                }
            }
            catch (Exception ex)
            {
                GlobalError += "<br/>" + HttpUtility.HtmlEncode(ex.Message);
            }
        }

        /// <summary>
        /// The URL that SPWeb.GetListFromUrl takes: a list name becomes the URL of the list's default view,
        /// a full or partial URL is kept.
        /// </summary>
        public static string ResolveListName(string listNameOrUrl)
        {
            // Empty values and anything with a "/" are returned as they are. An unknown name is
            // returned unchanged, so GetListFromUrl reports it.
            if (StringUtils.NotSet(listNameOrUrl) || listNameOrUrl.Contains("/"))
                return listNameOrUrl;

            SPList list = SPContext.Current.Web.Lists.TryGetList(listNameOrUrl.Trim());
            return list == null ? listNameOrUrl : list.DefaultViewUrl;
        }

        private static SPView getView(SPList list, string url)
        {
            // The query string is dropped and views are matched by case-insensitive URL suffix.
            // With no match the default view is used.
            string path = url.Split('?')[0];
            foreach (SPView view in list.Views)
            {
                if (path.EndsWith(view.Url, StringComparison.OrdinalIgnoreCase))
                    return view;
            }
            return list.DefaultView;
        }

        private string getValue(SPField field, SPListItem item)
        {
            object value = item[field.InternalName];

            // the manager lookup gives the looked-up text so that it matches the manager's primary key
            if (field.Type == SPFieldType.Lookup && field.Title.Equals(ManagerId, StringComparison.OrdinalIgnoreCase))
                return field.GetFieldValueAsText(value);

            // other lookups and people keep SharePoint's "id;#text"
            if (field is SPFieldLookup)
                return Convert.ToString(value);

            SPFieldUrl urlField = field as SPFieldUrl;
            if (urlField != null)
            {
                string url = urlField.GetFieldValueAsText(value);
                // An empty image URL gets DefaultPhoto. An empty hyperlink stays empty.
                return StringUtils.NotSet(url) && urlField.DisplayFormat == SPUrlFieldFormatType.Image ? DefaultPhoto : url;
            }

            // Booleans come out as "True" or "False" rather than the field's display text.
            if (value is bool)
                return Convert.ToString(value);

            return field.GetFieldValueAsText(value);
        }

        private void addLinks(DataRow row, string linkColumn, string keyColumn)
        {
            string key = Convert.ToString(row[keyColumn]);
            // The address is taken from a column titled "E-mail" when the list has one. Otherwise
            // it is empty.
            string email = row.Table.Columns.Contains("E-mail") ? Convert.ToString(row["E-mail"]) : string.Empty;

            LinkFieldGenerator lfg = new LinkFieldGenerator(null, key, email, SPContext.Current.Site.Url, ClassId, JavaScriptPostBackCommand ?? string.Empty, key);
            lfg.PersonLink = PersonLink;
            lfg.GenerateLink();

            row[PrimaryKeyLinkColumn] = lfg.GetLink(key);

            // the primary key itself stays a key: the chart swaps in PrimaryKeyJavaScript when it draws the item
            if (linkColumn != keyColumn)
            {
                row[linkColumn] = lfg.GetLink(Convert.ToString(row[linkColumn]));
            }
        }
    }
}
