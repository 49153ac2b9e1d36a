/*
 * Renders a details panel for one person chosen in a connected org chart web part, as an HTML
 * string placed in a single label. The provider connection hands over an IPanelInfo that names the
 * data source, the key columns and the selected key value. CreateChildControls uses it to pick a
 * path. The user profile path asks UserProfileSource for each field. The other sources build a
 * DataTable through getDataTableFromList, which may come from the ASP.NET cache, and format its
 * columns either by substituting into HtmlTemplate or as table rows from the configurable format
 * strings. The per-render state is kept in instance fields (label, field lists, cache key, error
 * text), and setDisplayField must run before any rendering that reads the field lists.
 */
using System;
using DataSourceOptions = SharePointOrgChart.OrgChart.OrgChart.DataSourceOptions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Permissions;
using System.Text;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using System.Web.UI.WebControls;
using SharePointOrgChart.UserProfileIntegration;
using SharePointOrgChart.Common;
using System.Data;
using System.Xml;
using System.Web.Configuration;
using Microsoft.SharePoint;



namespace SharePointOrgChart.OrgChart.OrgChartPanel
{
    [ToolboxItemAttribute(false)]
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class OrgChartPanel : WebPart
    {
        #region WebPart Customization

        #region HTML Template Properties
        /// <summary>
        /// Opening markup, emitted first and ahead of any photo rows; it should pair with
        /// TableClosureHtml, which is appended last.
        /// </summary>
        private string _TableHeaderHtml = "<br /><br /><table border='0' class='ms-listviewtable' width='100%'>";
        [WebBrowsable(true),
        WebDisplayName("Table Header Html"),
        DefaultValue ("<br /><br /><table border='0' class='ms-listviewtable' width='100%'>"),
        Personalizable(PersonalizationScope.Shared),
        Category( "Panel Html")]
        public string TableHeaderHtml
        {
            get { return _TableHeaderHtml; }
            set { _TableHeaderHtml = value; }
        }
        /// <summary>
        /// Used as a string.Format format: {0} receives the column title after renameColumn and {1}
        /// the value, so any other literal brace here must be doubled or formatting throws
        /// FormatException.
        /// </summary>
        private string _TableRowHtml = "<tr><td class='ms-vb2'><strong>{0}:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>{1}</td></tr>";
        [WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Table Row Html"),
        DefaultValue("<tr><td class='ms-vb2'><strong>{0}:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>{1}</td></tr>"),
        Category("Panel Html")]
        public string TableRowHtml
        {
            get { return _TableRowHtml; }
            set { _TableRowHtml = value; }
        }
        /// <summary>
        /// Format for the ItemLinkField column only; {0} receives the link value after its "[!" and
        /// "!]" markers have been turned into braces.
        /// </summary>
        private string _TableRowItemHtml = "<tr><td colspan=2 style='text-align:center;' width='100%' class='ms-vb2'>{0}</td></tr>";
        [WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Link Column Row Html"),
        DefaultValue("<tr><td colspan=2 style='text-align:center;' width='100%' class='ms-vb2'>{0}</td></tr>"),
        Category("Panel Html")]
        public string TableRowItemHtml
        {
            get { return _TableRowItemHtml; }
            set { _TableRowItemHtml = value; }
        }
        private string _TableClosureHtml = "</table>";
        [WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Table Closure Html"),
        DefaultValue("</table>"),
        Category("Panel Html")]
        public string TableClosureHtml
        {
            get { return _TableClosureHtml; }
            set { _TableClosureHtml = value; }
        }
        /// <summary>
        /// Format for image values; {0} receives the image URL. In the table path these rows are
        /// collected separately and placed directly under the header.
        /// </summary>
        private string _PhotoRowHtml = "<tr><td colspan='2' class='ms-vb'><img src='{0}' /></td><td class='ms-vb'></td></tr>";
        [WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Picture Row HTml"),
        DefaultValue("<tr><td colspan='2' class='ms-vb'><img src='{0}' /></td><td class='ms-vb'></td></tr>"),
        Category("Panel Html")]
        public string PhotoRowHtml
        {
            get { return _PhotoRowHtml; }
            set { _PhotoRowHtml = value; }
        }
        /// <summary>
        /// When non-empty this replaces table rendering entirely. Each "{Column}" is replaced with
        /// that column's value using an ordinal, case-sensitive String.Replace.
        /// </summary>
        protected string htmlTemplate = "";
        [WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("HTML Template (Case Sensitive, overides other options)"),
        WebDescription("Enter HTML and field names within curly brackets.  For Example, <img src='{Person_Photo}' /><br />Employee name: {Person_Name}"),
        Category("Panel Html")]
        public string HtmlTemplate
        {
            get { return htmlTemplate; }
            set { htmlTemplate = value; }
        }

        /// <summary>
        /// Read only in the table rendering of the list, database and directory path; the user
        /// profile path ignores it.
        /// </summary>
        protected bool showPrimaryKey = true;
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Display Primary Key?"),
        WebDescription("Show or hide the primary key in the panel"),
        Category("Panel Options")]
        public bool ShowPrimaryKey { get { return showPrimaryKey; } set { showPrimaryKey = value; } }

        /// <summary>
        /// Comma-separated column names. setDisplayField normalises the spacing around commas and
        /// writes the result back here. When set, the list both filters the rows and fixes their
        /// order. Empty means every column that is not suppressed, in table column order.
        /// </summary>
        protected string _displayFields = string.Empty;
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Fields to Display (Comma Separated, Case Sensitive)"),
        WebDescription("List of fields to show, e.g. PersonName,ManagerName,JobTitle"),
        Category("Panel Options")]
        public string DisplayFields { get { return this._displayFields; } set { this._displayFields = value; } }

        /// <summary>
        /// Parsed by loadColumnTitles into a map keyed by the lower-cased, trimmed text before "=".
        /// </summary>
        private string _columnTitles = String.Empty;
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Column titles ( column1=title1, column2=title2 - for example jobtitle=Job Title )"),
        WebDescription("Allows the renaming of column titles shown in the panel"),
        Category("Panel Options")]
        public string ColumnTitles
        {
            get { return this._columnTitles; }
            set { this._columnTitles = value; }
        }

        /// <summary>
        /// Shown when neither the connection nor StartValue supplies a key value.
        /// </summary>
        protected string _notSelectedMessage = "Click on the organisation chart to see more information";
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Default Message"),
        WebDescription("The text that is shown before an item is selected."),
        Category("Panel Options")]
        public string NotSelectedMessage { get { return _notSelectedMessage; } set { _notSelectedMessage = value; } }

        private bool _suppressLinkToMySite = false;
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Suppress link to MySite"),
        WebDescription("If enabled the Panel will not display a link to the MySite ( UserProfile Data source only )"),
        Category("Panel Options")]
        public bool SuppressLinkToMySite
        {
            get { return this._suppressLinkToMySite; }
            set { this._suppressLinkToMySite = value; }
        }

        /// <summary>
        /// Fallback key used only when the connection supplies no PrimaryKeyValue; OnLoad may
        /// overwrite it from the query string.
        /// </summary>
        private string _startValue = String.Empty;
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Default Starting Value"),
        WebDescription("The primary key that the panel will use to initially load information."),
        Category("Panel Options")]
        public string StartValue
        {
            get { return this._startValue; }
            set { this._startValue = value; }
        }

        private string _queryStringField;
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Query String Field"),
        WebDescription("The name of the parameter in the URL that holds the start value"),
        Category("Panel Options")]
        public string QueryStringField
        {
            get { return this._queryStringField; }
            set { this._queryStringField = value; }
        }

        /// <summary>
        /// Column (or user profile property) whose value feeds the presence indicator. In the user
        /// profile path, leaving it empty also drops PresenceIndicator from the default field list.
        /// </summary>
        private string _presenceEmail = String.Empty;
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Presence Email Column"),
        WebDescription("If set this column will be used to generate the presence indicator."),
        Category("Panel Options")]
        public string PresenceEmail
        {
            get { return this._presenceEmail; }
            set { this._presenceEmail = value; }
        }

        /// <summary>
        /// Caching never applies to the Active Directory source; see getDataTableFromList.
        /// </summary>
        private bool _enableCaching = true;
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Enable Data Cache"),
        WebDescription("Enable Data Cache."),
        DefaultValue(true),
        Category("Panel Options")]
        public bool EnableCaching { get { return _enableCaching; } set { _enableCaching = value; } }

        /// <summary>
        /// Seconds of sliding expiration: the cached table is dropped after this many seconds
        /// without a read.
        /// </summary>
        private int _cacheDuration = 60;
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Cache Duration"),
        WebDescription("Enable Data Cache."),
        DefaultValue(60),
        Category("Panel Options")]
        public int CacheDuration { get { return _cacheDuration; } set { _cacheDuration = value; } }
        #endregion

        #region Database Options
        protected string databaseConnectionString;
        [Personalizable(PersonalizationScope.Shared),WebBrowsable(true), WebDisplayName("Database Connection String"), WebDescription("Database Connection String"),Category("Database Options")]
        public string DatabaseConnectionString { get { return databaseConnectionString; } set { databaseConnectionString = value; } }

        /// <summary>
        /// string.Format format whose {0} receives the selected key with single quotes doubled.
        /// </summary>
        protected string databaseQuery;
        [Personalizable(PersonalizationScope.Shared),WebBrowsable(true), WebDisplayName("SQL Query (must contain {0} for example \"MySearchSproc '{0}'\" )"), WebDescription("SQL Query, e.g. select Person, Person_Name, Person_Title, Person_Photo, Manager from emp;"),Category("Database Options")]
        public string DatabaseQuery { get { return databaseQuery; } set { databaseQuery = value; } }
        #endregion

        /// <summary>
        /// isPhoto treats an exact match with this value as an image. The SharePoint list path
        /// overwrites it with the embedded default photo's resource URL.
        /// </summary>
        private string _defaultPhoto;
        public string DefaultPhoto
        {
            get { return this._defaultPhoto; }
            set { this._defaultPhoto = value; }
        }
        #endregion

        /// <summary>
        /// Reset to ID + "_CACHE" on every CreateChildControls. For the Database source it becomes
        /// ID + "-C-" + key, so each key gets its own entry; for the SharePoint list source one
        /// entry holds the whole table.
        /// </summary>
        private string CacheKey = string.Empty;

        /// <summary>
        /// Error text handed to and read back from SharePointListHelper, then appended under the
        /// panel output.
        /// </summary>
        private string GlobalError;

        //Default constructor
        public OrgChartPanel()
        {
            // Repeats the field initialisers, so a fresh instance starts with caching on for 60
            // seconds.
            this.EnableCaching = true;
            this.CacheDuration = 60;
        }

        #region Display Function
        /// <summary>
        /// Rebuilt by setDisplayField on each CreateChildControls. Splitting an empty DisplayFields
        /// yields a list holding one empty string, which later code skips or appends to.
        /// </summary>
        List<string> displayFieldsList;
        /// <summary>
        /// Built-in columns hidden in table mode unless they are named in DisplayFields.
        /// </summary>
        List<string> _suppressedColumns;

        /// <summary>
        /// Applies only to the Database source. It collects a line for each missing property,
        /// writes the message to the label and returns true so rendering stops. With both
        /// properties missing, the label reads the connection-string line, the query line, then "in
        /// Database Options".
        /// </summary>
        private bool invalidDatabaseOptions()
        {
            if (_panelInfo.DataSource == DataSourceOptions.Database)
            {
                string s = string.Empty;

                if (StringUtils.NotSet(DatabaseConnectionString)) s = "Set <b>Database Connection String</b> property";
                if (StringUtils.NotSet(DatabaseQuery)) s += "<br/>Set <b>Database Query</b> property";
                if (StringUtils.IsSet(s))
                {
                    s += "<br/>in <b>Database Options</b>";
                    _lbl.Text = s;
                    return true;
                }
            }
            return false;
        }

        //the User profile value might be passed in a query string
        protected override void OnLoad(EventArgs e)
        {
            // A non-empty query string parameter replaces the configured StartValue; a missing or
            // empty parameter leaves it unchanged.
            base.OnLoad(e);

            if (StringUtils.IsSet(QueryStringField))
            {
                string temp = this.Page.Request.QueryString[QueryStringField];
                if (StringUtils.IsSet(temp))
                {
                    StartValue = temp;
                }
            }
        }

        protected override void CreateChildControls()
        {
            // Default key; getDataTableFromList replaces it per value for the Database source.
            CacheKey = this.ID + "_CACHE";

            DataTable dt = new DataTable();
            string col = string.Empty;
            string val = string.Empty;
            string rowHtml = string.Empty;
            Dictionary<string, string> htmlHolder = new Dictionary<string, string>();
            string headerVal;
            // Working copy, so placeholder substitution never alters the configured template.
            string scratchHtmlTemplate = htmlTemplate;

            // Clearing first keeps a repeated call, such as the one from the connection callback
            // on postback, from adding a second label.
            base.Controls.Clear();
            base.CreateChildControls();

            displayFieldsList = setDisplayField();
            try
            {
                // Every path except the exception handler writes its output into this one label.
                _lbl = new Label();
                this.Controls.Add(_lbl);

                //Is the Web Part connected to the Org Chart
                if (isConnectedToOrgChart())
                {
                    // The user profile path reads values per field and never builds a DataTable.
                    // Its early return skips the GlobalError append below.
                    if (_panelInfo.DataSource == DataSourceOptions.UserProfile)
                    {
                        createFromUserProfile();
                        return;
                    }

                    // Exits with the configuration message already in the label.
                    if (invalidDatabaseOptions()) return;

                    // The value chosen in the connected chart takes precedence over the configured
                    // or query-string StartValue.
                    string properStartValue = StringUtils.IsSet(_panelInfo.PrimaryKeyValue) ? _panelInfo.PrimaryKeyValue : StartValue;
                    if (StringUtils.IsSet(properStartValue))
                    {
                        dt = getDataTableFromList(properStartValue);

                        StringBuilder sb = new StringBuilder();
                        // Photo rows are gathered apart from the others so they can be emitted
                        // right after the header.
                        StringBuilder photoRowsHtml = new StringBuilder();

                        foreach (DataRow rw in dt.Rows)
                        {
                            //This Prevents multiple records from being displayed however does enable the user to query
                            // users that do not exist with duplicates!
                            if (_panelInfo.DataSource == DataSourceOptions.Database || _panelInfo.DataSource == DataSourceOptions.ActiveDirectory || rw[_panelInfo.PrimaryKey].ToString().Replace("\\", "/").Equals(properStartValue))
                            {
                                // Each column becomes either a template substitution or at most
                                // one table row.
                                foreach (DataColumn c in dt.Columns)
                                {
                                    col = c.ColumnName;
                                    val = rw[c.ColumnName].ToString();
                                    //Values are text, but for the item link and the presence indicator built as Html
                                    if (col != SharePointListHelper.ItemLinkColumn && col != PresenceIndicator.PresenceIndicatorColumn) val = HttpUtility.HtmlEncode(val);

                                    // Any value containing "@" becomes an email link. This runs
                                    // after encoding, so the link markup it adds is left as HTML.
                                    if (val.Contains("@"))
                                    {
                                        val = StringUtils.ConvertToEmailLink(val);
                                    }

                                    // Splits lookup-style values on ";#" and keeps the second
                                    // piece, for example "12;#Jane Smith" becomes "Jane Smith". In
                                    // the primary key column the value is blanked instead, which
                                    // also stops its row below.
                                    if (val.Contains(";#"))
                                    {
                                        //Suppress the primary Key, e.g. located in PictureUrl column
                                        if (!col.Equals(_panelInfo.PrimaryKey))
                                        {
                                            val = val.Split(new[] { ";#" }, StringSplitOptions.None)[1];
                                        }
                                        else
                                        {
                                            val = string.Empty;
                                        }
                                    }

                                    // Swaps small thumbnails for large ones, for example
                                    // "jsmith_SThumb.jpg" becomes "jsmith_LThumb.jpg".
                                    if (isPhoto(val))
                                    {
                                        val = val.Replace("_SThumb.", "_LThumb.");
                                    }
                                    // Decodes XML-escaped column names, for example
                                    // "Job_x0020_Title" becomes "Job Title". Template placeholders
                                    // and DisplayFields therefore use the decoded names.
                                    col = XmlConvert.DecodeName(col);
                                    //In HtmlTemplate mode lets simply build a string
                                    if (StringUtils.IsSet(htmlTemplate))
                                    {
                                        //Based on the HtmlTemplate sub in the value
                                        scratchHtmlTemplate = scratchHtmlTemplate.Replace("{" + col + "}", val);
                                    }
                                    else
                                    {
                                        //Suppress column names!
                                        if (!_suppressedColumns.Contains(col))
                                        {
                                            col = XmlConvert.DecodeName(col);
                                            // An empty DisplayFields shows every non-suppressed
                                            // column; otherwise only the listed names pass.
                                            if(_displayFields == "" || displayFieldsList.Contains(col) )
                                            {
                                                // Builds the header text. With PrimaryKey "Person",
                                                // "Person_Name" becomes "Name", "Person_Title"
                                                // becomes "Job&nbsp;Title", and "Office_Location"
                                                // becomes "Office&nbsp;Location". ColumnTitles keys
                                                // must match this text, including the &nbsp;.
                                                headerVal = col.Replace(_panelInfo.PrimaryKey + "_Name","Name");
                                                headerVal = headerVal.Replace(_panelInfo.PrimaryKey + "_Title", "Job&nbsp;Title");
                                                headerVal = headerVal.Replace("_" , "&nbsp;");

                                                if (isPhoto(val))
                                                {
                                                    // Photo rows skip the empty-value and primary-key
                                                    // checks below.
                                                    photoRowsHtml.Append(string.Format(this.PhotoRowHtml, val));
                                                }
                                                else if (!(col.StartsWith("Created Date") || col.StartsWith(_panelInfo.ManagerId + "_"))) //hide created date information
                                                {
                                                    // Skips empty values and the assistant-flag column.
                                                    // The primary key column is shown only when
                                                    // ShowPrimaryKey is true.
                                                    if (val.Length > 0 && !col.Equals(_panelInfo.IsAssistant) && (!col.Equals(_panelInfo.PrimaryKey) || ShowPrimaryKey))
                                                    {
                                                        if ("ItemLinkField".Equals(col))
                                                        {
                                                            // The markers become braces after formatting has
                                                            // already run on TableRowItemHtml, for example
                                                            // "[!x!]" becomes "{x}". This lets the item link
                                                            // value carry braces without disturbing
                                                            // string.Format.
                                                            rowHtml = string.Format(TableRowItemHtml, val.Replace("[!", "{").Replace("!]","}"));
                                                        }
                                                        else
                                                        {
                                                           rowHtml= string.Format(this.TableRowHtml, renameColumn(headerVal), val);
                                                        }

                                                        // Without a field list, rows are written straight
                                                        // away in column order.
                                                        if (_displayFields == "")
                                                        {
                                                            sb.Append(rowHtml);
                                                        }
                                                        else
                                                        {
                                                            // With a field list, rows are held per column and
                                                            // emitted later in list order. When the Database
                                                            // source returns several rows, the rows for the same
                                                            // column are concatenated.
                                                            htmlHolder[col] = htmlHolder.ContainsKey(col) ? htmlHolder[col] + rowHtml : rowHtml;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }


                                // Only the Database source renders every returned row; the other
                                // sources stop after the first row they render.
                                if (_panelInfo.DataSource != DataSourceOptions.Database) 
                                { 
                                    break;
                                }
                            }

                        }
                        if (htmlTemplate != "")
                        {
                            // Placeholders with no matching column stay in the output as literal
                            // "{Name}" text.
                            _lbl.Text = scratchHtmlTemplate;
                        }
                        else
                        {
                            if (_displayFields != "")
                            {
                                // Emits the held rows in the order given in DisplayFields; listed
                                // names with no row produce nothing.
                                foreach (string showCol in displayFieldsList)
                                {
                                    if (htmlHolder.ContainsKey(showCol))
                                    {
                                        sb.Append(htmlHolder[showCol]);
                                    }
                                }
                            }


                            // Final assembly order: header, then photo rows, then the other rows,
                            // then the closure.
                            sb.Append(TableClosureHtml);

                            _lbl.Text = TableHeaderHtml;
                            _lbl.Text += photoRowsHtml.ToString();
                            _lbl.Text += sb.ToString();
                        }
                    }
                    else
                    {
                        // No key value from either the connection or StartValue.
                        _lbl.Text = NotSelectedMessage;
                    }
                }
                else
                {
                    _lbl.Text = "No Org Chart Web Part Connected." + 
                        "<p>In Edit Page mode, select this Web Part Menu > Connections > Get SharePointOrgChart Panel from > Org Chart." +
                        "<p>You may also need to set the Link Field.  This is the field that will update this panel when clicked.  In the Org Chart web part, go to Look & Feel > Link Field and enter the name of the field to click.  This could be a the field containing person's name.";
                }

                // Also reached when no chart is connected or no value is selected. The early
                // returns above skip it.
                if (GlobalError != null) this._lbl.Text += "<BR />" + GlobalError;
            }
            catch (Exception ex)
            {
                // Clearing removes the label too, so only the error text is shown.
                this.Controls.Clear();
                //If a user is not found via UPA then a custom exception is thrown
                if (ex.GetType().Name.Equals("UserNotFoundException"))
                {
                    // The exception is matched by type name alone. The message shows StartValue,
                    // HTML-encoded, even when the key actually came from the connection.
                    this.Controls.Add(new LiteralControl("Could not retrieve user:" + HttpUtility.HtmlEncode(StartValue)));
                }
                else
                {
                    this.Controls.Add(new LiteralControl(ex.Message));
                }
            }
        }

        //Rename column titles ColumnTitles property
        private System.Collections.Generic.Dictionary<string,string> _AlternativeColumnTitleMap = null;
        /// <summary>
        /// Maps a display header to its configured title. The map is built once per instance, on
        /// first use, and headers without an entry pass through unchanged.
        /// </summary>
        private string renameColumn(string displayColName)
        {
            if (StringUtils.NotSet(ColumnTitles)) 
                return displayColName;

            if(_AlternativeColumnTitleMap == null)
                loadColumnTitles();

            if (_AlternativeColumnTitleMap.ContainsKey(displayColName.ToLower().Trim() ))
            {
                return _AlternativeColumnTitleMap[displayColName.ToLower().Trim()];
            }
            else
            {
                return displayColName;
            }
        }
        
        /// <summary>
        /// For "jobtitle=Job Title, dept= Department" the keys are "jobtitle" and "dept" and the
        /// values are "Job Title" and " Department" (values are not trimmed). Pieces without
        /// exactly one "=" are skipped, and for a repeated key the first entry wins.
        /// </summary>
        private void loadColumnTitles()
        {
            _AlternativeColumnTitleMap = new Dictionary<string, string>();

            foreach (string alternativeColumnTitleValuePait in ColumnTitles.Split(','))
            {
                string[] column_title_pair = alternativeColumnTitleValuePait.Split('=');

                if (column_title_pair.Length != 2) continue;
                if (_AlternativeColumnTitleMap.ContainsKey(column_title_pair[0].ToLower().Trim())) continue;

                _AlternativeColumnTitleMap.Add(column_title_pair[0].ToLower().Trim(), column_title_pair[1]);
            }
        }


        /// <summary>
        /// Resolves the key the same way as the table path: the connection value first, then
        /// StartValue.
        /// </summary>
        private void createFromUserProfile()
        {
            string startingValue = _panelInfo.PrimaryKeyValue;

            if (StringUtils.NotSet(startingValue) && StringUtils.IsSet(StartValue)) startingValue = StartValue;

            if (StringUtils.NotSet(startingValue))
            {
                _lbl.Text = NotSelectedMessage;
                return;
            }
            UserProfileSource ups = new UserProfileSource(Page);

            // An empty DisplayFields yields a list holding one empty string; the defaults are
            // appended after it, and createHtmlFromFieldList skips the blank entry.
            if (DisplayFields.Trim().Length == 0)
            {
                displayFieldsList.Add("PictureURL");
                if (StringUtils.IsSet(PresenceEmail)) displayFieldsList.Add("PresenceIndicator");
                displayFieldsList.Add("FullName");
                displayFieldsList.Add("Title");
                displayFieldsList.Add("WorkPhone");
                displayFieldsList.Add("WorkEmail");
                displayFieldsList.Add("Department");
            }


            // A template overrides the field list here as well.
            if (htmlTemplate != "")
            {
                _lbl.Text = createHtmlFromTemplate(ups, startingValue);
            }
            else
            {
                _lbl.Text = createHtmlFromFieldList(ups, startingValue);
            }
        }

        /// <summary>
        /// Requests each listed field from the user profile source in list order. Photo-like values
        /// go through PhotoRowHtml in place, not at the top as in the table path.
        /// </summary>
        private string createHtmlFromFieldList(UserProfileSource ups, string startingValue)
        {
            StringBuilder s = new StringBuilder(TableHeaderHtml);
            foreach (string field in displayFieldsList)
            {
                if (StringUtils.NotSet(field)) continue;

                string cellValue;

                // The field name is matched case-insensitively. Its value comes from the
                // PresenceEmail property, turned into indicator HTML.
                if (field.ToLower().Equals("presenceindicator"))
                {
                    cellValue = PresenceIndicator.ToHtml(ups.GetUserDetails(startingValue, PresenceEmail, SuppressLinkToMySite));
                }
                else
                {
                    cellValue = ups.GetUserDetails(startingValue, field, SuppressLinkToMySite);
                    // FullName is left unencoded; every other value is HTML-encoded before it is
                    // inserted.
                    if (field != UserProfileSource.FullName) cellValue = HttpUtility.HtmlEncode(cellValue);
                }

                if (isPhoto(cellValue))
                {
                    s.AppendFormat(this.PhotoRowHtml, cellValue);
                }
                else
                {
                    s.AppendFormat(TableRowHtml, renameColumn(field), cellValue);
                }
            }
            s.Append(TableClosureHtml);

            return s.ToString();
        }

        private string createHtmlFromTemplate(UserProfileSource ups, string startingValue)
        {
            // Finds placeholders of word characters only. "{Title}" matches, but "{Work Phone}"
            // does not and stays as literal text.
            System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex("({\\w*})",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            System.Text.RegularExpressions.MatchCollection m = rex.Matches(HtmlTemplate);

            string s = HtmlTemplate;
            string metaField;
            foreach (System.Text.RegularExpressions.Match match in m)
            {
                // Strips the braces, for example "{Title}" becomes "Title". The first match of a
                // repeated placeholder replaces every occurrence, so later matches replace
                // nothing.
                metaField = match.Value.Substring(1,match.Value.Length - 2); //remove {}
                if (metaField.ToLower().Equals("presenceindicator"))
                {
                    s = s.Replace(match.Value, PresenceIndicator.ToHtml(ups.GetUserDetails(startingValue, PresenceEmail, SuppressLinkToMySite)));
                }
                else
                {
                    string value = ups.GetUserDetails(startingValue,metaField,SuppressLinkToMySite);
                    // Same encoding rule as the field list: only FullName is inserted unencoded.
                    s = s.Replace(match.Value, metaField == UserProfileSource.FullName ? value : HttpUtility.HtmlEncode(value));
                }
            }
            return s;
        }

        /// <summary>
        /// Resets the suppressed list and splits DisplayFields. Any name listed there is removed
        /// from the suppressed list, so listing "Title" makes that column visible.
        /// </summary>
        private List<string> setDisplayField()
        {
            //These are Suppressed columns
            string[] suppressed_columns = { "Attachments", "_ModerationStatus", "_Level", "ID", "UniqueId", "owshiddenversion", "FSObjType", "Created", "LinkTitle", "Title", "FileLeafRef", "PermMask", "Modified", "FileRef", "PrimaryKeyJavaScript" };

            _suppressedColumns = new System.Collections.Generic.List<string>(suppressed_columns);

            //The _suppressedColumns variable can be override by displayFieldsList, e.g. if _displayFields contains it
            _displayFields = _displayFields.Replace(", ", ",");
            // After both replacements, "PersonName , Title" becomes "PersonName,Title". Runs of
            // more than one space are not collapsed.
            _displayFields = _displayFields.Replace(" ,", ",");
            List<string> columnsToShow = new List<string>(_displayFields.Split(','));

            foreach (string showCol in columnsToShow)
            {
                if (_suppressedColumns.Contains(showCol)) _suppressedColumns.Remove(showCol);
            }

            return columnsToShow;
        }

        /// <summary>
        /// A value counts as a photo when it is not HTML and either contains ".jpg", ".png",
        /// "webresource.axd" or "adimageserver.aspx" (case-insensitive) or exactly equals
        /// DefaultPhoto. For example, "me.JPG" matches.
        /// </summary>
        private bool isPhoto(string value)
        {
            return !StringUtils.IsHtml(value) && (value.ToLower().Contains(".jpg") ||
                        value.ToLower().Contains(".png") ||
                        value.Equals(DefaultPhoto) ||
                        value.ToLower().Contains("webresource.axd") ||
                        value.ToLower().Contains("adimageserver.aspx"));
        }


        /// <summary>
        /// Returns the cached table when caching is on and the source is not Active Directory.
        /// Otherwise it loads the table from the configured source, adds presence indicators, and
        /// caches any non-empty result under CacheKey.
        /// </summary>
        private DataTable getDataTableFromList( string startingValue)
        {
            DataTable dt = null;

            if (_panelInfo.DataSource == DataSourceOptions.Database) CacheKey = this.ID + "-C-" + startingValue;
            if (this.EnableCaching && _panelInfo.DataSource != DataSourceOptions.ActiveDirectory)
            {
                dt = (DataTable)HttpRuntime.Cache.Get(CacheKey);
                if (dt != null)
                {
                    return dt;
                }
            }

            if (_panelInfo.DataSource == DataSourceOptions.SharePointList)
            {
                SharePointListHelper sph = new SharePointListHelper();
                // Supplies the embedded large default photo, and passes GlobalError in and reads
                // it back, so helper errors reach the panel output.
                sph.DefaultPhoto = Page.ClientScript.GetWebResourceUrl(this.GetType(), "SharePointOrgChart.OrgChart.defaultphoto_large.jpg");
                sph.PrimaryKey = _panelInfo.PrimaryKey;
                sph.ManagerId = _panelInfo.ManagerId;
                sph.PersonLink = SharePointListHelper.PersonLinkOptions.MySite;
                sph.GlobalError = this.GlobalError;
                dt = sph.GetDataTable(_panelInfo.SharePointList, true, "View");
                GlobalError = sph.GlobalError;
                DefaultPhoto = sph.DefaultPhoto;
            }
            else if (_panelInfo.DataSource == DataSourceOptions.Database)
            {
                dt = getDataFromDatabase(startingValue);
            }
            else if (_panelInfo.DataSource == DataSourceOptions.ActiveDirectory)
            {
                // Turns "/," into "\," and cuts the value before any "-CN=". For example, "Smith/,
                // J-CN=x" becomes "Smith\, J".
                string startValue = startingValue.Replace("/,", "\\,");
                if (startingValue.Contains("-CN="))
                {
                    startValue = startingValue.Substring(0, startingValue.IndexOf("-CN=")).Replace("/,", "\\,");
                }

                dt = getDataFromAD( startValue);
            }

            // Indicators are added before caching, so a cached table already contains them.
            PresenceIndicator presenceIndicator = new PresenceIndicator();
            presenceIndicator.AddIndicatorsToTable(PresenceEmail, dt);

            // Empty or null results are not cached, so the next request queries again.
            if (_panelInfo.DataSource != DataSourceOptions.ActiveDirectory && this.EnableCaching && dt != null && dt.Rows.Count > 0)
            {
                HttpRuntime.Cache.Insert(CacheKey, dt, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(this.CacheDuration));
            }

            return dt;
        }

        /// <summary>
        /// Both checks throw, and CreateChildControls shows the exception message in place of the
        /// panel.
        /// </summary>
        private DataTable getDataFromDatabase(string startingValue)
        {
            DatabaseQueryHelper dbq = new DatabaseQueryHelper();

            if (!dbq.IsValidConnection(this.DatabaseConnectionString))
            {
                throw new Exception("Database connection string is invalid or database server is not accessible.");
            }

            if (!dbq.AllowedQuery(this.DatabaseQuery))
            {
                throw new Exception("Database query is not allowed.");
            }

            // Doubling single quotes keeps the value inside a quoted literal such as '{0}'; for
            // example, "O'Neil" becomes "O''Neil".
            string query = string.Format(DatabaseQuery, startingValue.Replace("'", "''"));

            SqlDataSource sqlDataSource = new SqlDataSource(DatabaseConnectionString, query);

            // In its default DataSet mode SqlDataSource.Select returns a DataView, which is copied
            // into a standalone DataTable.
            DataView dv = (DataView)sqlDataSource.Select(new DataSourceSelectArguments());

            return dv.ToTable();
        }


        private DataTable getDataFromAD(string startingValue) 
        {
            DataTable result = new DataTable();

            // The lookup runs under the application pool identity, not the current user's. The
            // defaults "Person" and "ManagerId" apply when the connection leaves the column names
            // unset.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                string primaryKey = StringUtils.IsSet(_panelInfo.PrimaryKey) ? _panelInfo.PrimaryKey : "Person";
                string managerId = StringUtils.IsSet(_panelInfo.ManagerId) ? _panelInfo.ManagerId : "ManagerId";

                ActiveDirectorySource source = new ActiveDirectorySource() { PrimaryKey = primaryKey, ManagerId = managerId }; 

                result = source.GetSingleUser(startingValue);
            });

            return result;
        }

        #endregion


        #region WebPart Connection
        /// <summary>
        /// Stays null until the provider connection calls SetPanelConnectionInterface;
        /// isConnectedToOrgChart reads only this.
        /// </summary>
        private IPanelInfo _panelInfo = null;

        //this method wont run unless the connection has been made!
        [ConnectionConsumer("Org Chart Data", "SPOCPanelID")]
        public void SetPanelConnectionInterface(IPanelInfo providerInterface)
        {
            // Called by the web part connection framework only when a provider is connected.
            _panelInfo = providerInterface;

            // On postback the controls are rebuilt so the panel reflects the value just supplied
            // by the provider.
            if (Page.IsPostBack) CreateChildControls();
        }

        private bool isConnectedToOrgChart()
        {
            return (_panelInfo != null);
        }
        #endregion

        #region Controls

        /// <summary>
        /// The single output control; every rendering path writes its HTML to its Text.
        /// </summary>
        private Label _lbl = null;

        #endregion
    }
}
