/*
 * A search web part for an org chart web part it is connected to. It searches whichever source the
 * provider reports (SharePoint list, database, Active Directory or user profile service) and lists
 * the matches as links that move the chart's start node. CreateChildControls builds the prompt,
 * text box, image button and update panel. The button click only sets a flag, and OnPreRender then
 * either runs doSearch or shows setup prompts. doSearch fills _resultsDataTable through one of
 * four search methods, encodes text values, applies the data rules and sort, and turns rows into
 * table cells. The search path reads the provider interface set through the connection, so the web
 * part must be connected before a search runs.
 */
using System;
using DataSourceOptions = SharePointOrgChart.OrgChart.OrgChart.DataSourceOptions;
using System.Linq;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.ComponentModel;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
using System.Security.Permissions;
using SharePointOrgChart.Rules;
using Microsoft.SharePoint;
using System.DirectoryServices;
using Microsoft.SharePoint.Utilities;

using Microsoft.Office.Server.UserProfiles;
using SharePointOrgChart.UserProfileIntegration;
using System.Text;
using Microsoft.SharePoint.Administration;
using SharePointOrgChart.Common;


namespace SharePointOrgChart.OrgChart.OrgChartSearch
{

    [ToolboxItemAttribute(false)]
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class OrgChartSearch : WebPart
    {
        private const string section_dataRules = "Data Rules";

        /// <summary>
        /// One list helper per web part instance, so doSearch can read its DebugModeCAMLQuery for
        /// debug output after searchSharePointList has run the query.
        /// </summary>
        SharePointListHelper splh = new SharePointListHelper();

        /// <summary>
        /// Appended under the found message when the table holds more rows than MaxSearch.
        /// </summary>
        protected string exceededSearchText = "Consider refining your search criteria";
        /// <summary>
        /// Caps the rendered result rows only; the found message still counts every row in the
        /// table.
        /// </summary>
        protected int _maxSearch = 5;
        protected string searchField;
        protected string additionDisplayFields;
        protected string searchLabelText = "Find:";
        /// <summary>
        /// A {0} in this text is replaced with the HTML-encoded search text.
        /// </summary>
        protected string notFoundText = "Nothing matching <b>{0}</b> was found. Try a different search.";
        /// <summary>
        /// A {0} in this text is replaced with the full row count, not the capped count.
        /// </summary>
        protected string foundText = "Found <b>{0}</b> items.";
        /// <summary>
        /// Written as-is into the width attribute of each result image.
        /// </summary>
        string _imageWdith = "64px";
        protected bool debugMode = false;
        string _updateWaitText = "Please wait.  Searching Organisation chart .....";

        /// <summary>
        /// Stays null until the web part framework calls SetSearchConnectionInterface;
        /// displayUnconnectedState checks it before anything else.
        /// </summary>
        ISearchInfo _searchInfo = null;

        protected string databaseConnectionString;
        protected string databaseQuery;

        /// <summary>
        /// The controls are built once per request here, so CreateChildControls, the click handler
        /// and the search code all work on the same instances.
        /// </summary>
        UpdatePanel panel = new UpdatePanel();
        UpdateProgress updateProgressBar = new UpdateProgress();
        Label lblSearchPrompt = new Label();
        TextBox txtSearch = new TextBox();
        ImageButton btnDoSearch = new ImageButton();
        /// <summary>
        /// Each search method replaces this table outright; it starts empty, so a search that
        /// returns early leaves no rows.
        /// </summary>
        DataTable _resultsDataTable = new DataTable();

        /// <summary>
        /// Passed into the list helper and read back after its query; its text only reaches the
        /// page through the debug label.
        /// </summary>
        private string GlobalError;

        /// <summary>
        /// Created in createResultsHtmlTable and filled in doSearch; it is added to the panel only
        /// when the search found rows.
        /// </summary>
        Table _resultHtmlTable;

        /// <summary>
        /// Set by the click handler, which runs before PreRender on a postback, so OnPreRender can
        /// tell a search request from a plain page load.
        /// </summary>
        bool _searchButtonPressed = false;

        [
        WebDisplayName("Field(s) to Search (Case Sensitive).  Use the Internal Name."),
        Category("Search Options"),
        WebDescription("Enter the field or fields to search.  Use commas between field names.  Use identical capitalisation to your list field names.  Use the Internal Name.  This is the original name before it has been renamed or localized."),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string SearchField
        {
            get { return searchField; }
            set { searchField = value; }
        }

        [
        WebDisplayName("Max Search Text"),
        Category("Search Options"),
        WebDescription("Text displayed if search returns more than the maximum amount"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string MaxSearchText
        {
            get { return exceededSearchText; }
            set { exceededSearchText = value; }
        }

        [
        WebDisplayName("Max Search Results"),
        Category("Search Options"),
        WebDescription("Maximum number of search results"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public int MaxSearch
        {
            get { return _maxSearch; }
            set { _maxSearch = value; }
        }

        string resultsHeader;
        [
        WebDisplayName("Result Headers ( Comma Separated List )"),
        Category("Search Options"),
        WebDescription("Enter one or more descriptions to appear as the headers of the search results. Use commas between descriptions."),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string ResultsHeader { get => resultsHeader; set => resultsHeader = value; }

        [
        WebDisplayName("Additional Display Fields (Case Sensitive)"),
        Category("Search Options"),
        WebDescription("Enter one or more fields to display in the search results. Use commas between field names.  Images can also be displayed. Use identical capitalisation to your list field names.  This is the Display Name, the localized name."),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true)
        ]
        public string AdditionDisplayFields
        {
            get { return additionDisplayFields; }
            set { additionDisplayFields = value; }
        }

        [
        WebDisplayName("Search Prompt"),
        Category("Search Options"),
        WebDescription("Enter text to appear next to the search box"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string SearchLabelText
        {
            get { return searchLabelText; }
            set { searchLabelText = value; }
        }

        [
        WebDisplayName("Not Found Message"),
        Category("Search Options"),
        WebDescription("Enter text to appear if user search returns nothing"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string NotFoundText
        {
            get { return notFoundText; }
            set { notFoundText = value; }
        }

        [
        WebDisplayName("Found Message"),
        Category("Search Options"),
        WebDescription("Enter text to appear if user search returns results"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string FoundText
        {
            get { return foundText; }
            set { foundText = value; }
        }

        string tableCssClass;

        [
        WebDisplayName("Results Css Class"),
        Category("Search Options"),
        WebDescription("Css Class to be applied to the results table"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string TableCssClass
        {
            get
            {
                return tableCssClass;
            }

            set
            {
                tableCssClass = value;
            }
        }



        string rowColor;

        [
        WebDisplayName("Row Color"),
        Category("Search Options"),
        WebDescription("Color applied to even rows in result table"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string RowColor
        {
            get
            {
                return rowColor;
            }

            set
            {
                rowColor = value;
            }
        }

        string alternateRowColor;

        [
        WebDisplayName("Alternate Row Color"),
        Category("Search Options"),
        WebDescription("Color applied to odd rows in result table"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string AlternateRowColor
        {
            get
            {
                return alternateRowColor;
            }

            set
            {
                alternateRowColor = value;
            }
        }

        string linkStyle;

        [
        WebDisplayName("Link Style"),
        Category("Search Options"),
        WebDescription("Sets the value of the Style attribute on the hyperlink"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string LinkStyle
        {
            get
            {
                return linkStyle;
            }

            set
            {
                linkStyle = value;
            }
        }

        string linkCssClass;

        [
        WebDisplayName("Link Css Class"),
        Category("Search Options"),
        WebDescription("Sets the name of the Css Class to be applied ot the hyperlink"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string LinkCssClass
        {
            get
            {
                return linkCssClass;
            }

            set
            {
                linkCssClass = value;
            }
        }

        [
        WebDisplayName("Image Width - Default is 64px"),
        Category("Search Options"),
        DefaultValueAttribute("64px"),
        WebDescription("Sets the height of the profile pictures"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string ImageWidth
        {
            get
            {
                return _imageWdith;
            }

            set
            {
                _imageWdith = value;
            }
        }

        [
        WebDisplayName("Debug Mode"),
        Category("Search Options"),
        WebDescription("Enable Debug Mode"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public bool DebugMode
        {
            get
            {
                return debugMode;
            }

            set
            {
                debugMode = value;
            }
        }

        [
        WebDisplayName("Update Progress Text"),
        Category("Search Options"),
        DefaultValueAttribute("Please wait.  Searching Organisation chart ....."),
        WebDescription("The text displayed whilst the org chart is updating"),
        Personalizable(PersonalizationScope.User),
        WebBrowsable(true),
        ]
        public string UpdateWaitText
        {
            get
            {
                return _updateWaitText;
            }

            set
            {
                _updateWaitText = value;
            }
        }

        [
        WebDisplayName("Database Connection String"),
        Category("Database Options"),
        WebDescription("Database Connection String"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string DatabaseConnectionString
        {
            get
            {
                return databaseConnectionString;
            }

            set
            {
                databaseConnectionString = value;
            }
        }

        [
        WebDisplayName("SQL Query (must contain {0} for example \"MySearchSproc '{0}'\" )"),
        Category("Database Options"),
        WebDescription("SQL Query, e.g. select Person, Person_Name, Person_Title, Person_Photo, Manager from emp;"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string DatabaseQuery
        {
            get
            {
                return databaseQuery;
            }

            set
            {
                databaseQuery = value;
            }
        }

        string dataFilterBlankFields;

        [
        WebDisplayName("Exclusion Rules"),
        Category("Data Rules"),
        WebDescription("Allows page designers to exclude people from the organisation chart."),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string DataFilterExclusionRules
        {
            get
            {
                return dataFilterExclusionRules;
            }

            set
            {
                dataFilterExclusionRules = value;
            }
        }

        string dataFilterExclusionRules;

        [
        WebDisplayName("Exclude Blank Fields"),
        Category("Data Rules"),
        WebDescription("Allows page designers to exclude people from the chart with blank fields"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string DataFilterBlankFields
        {
            get
            {
                return dataFilterBlankFields;
            }

            set
            {
                dataFilterBlankFields = value;
            }
        }

        string dataFilterInclusionRules;

        [
        WebDisplayName("Inclusion Rules"),
        Category("Data Rules"),
        WebDescription("Allows page designers to only include people from the organisation chart who meet certain rules."),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string DataFilterInclusionRules
        {
            get
            {
                return dataFilterInclusionRules;
            }

            set
            {
                dataFilterInclusionRules = value;
            }
        }

        string extendedLineRules;

        /// <summary>
        /// Carries no web part attributes, so it is neither personalizable nor shown in the tool
        /// pane; it is only passed on to DataRules.
        /// </summary>
        public string ExtendedLineRules
        {
            get
            {
                return extendedLineRules;
            }

            set
            {
                extendedLineRules = value;
            }
        }

        string excludeFromSmartDrawRules;

        /// <summary>
        /// Like ExtendedLineRules, this has no tool pane or personalization attributes and is only
        /// passed on to DataRules.
        /// </summary>
        public string ExcludeFromSmartDrawRules
        {
            get
            {
                return excludeFromSmartDrawRules;
            }

            set
            {
                excludeFromSmartDrawRules = value;
            }
        }

        [
        WebDisplayName("Html Format Rules"),
        Category("Data Rules"),
        WebDescription("Allows page designers to apply HTML to data items in chart."),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string HtmlFormatRules
        {
            get
            {
                return htmlFormatRules;
            }

            set
            {
                htmlFormatRules = value;
            }
        }

        string htmlFormatRules;

        [
        WebDisplayName("Truncate Rules"),
        Category("Data Rules"),
        WebDescription("Allows page designers to truncate a column to a defined length"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string TruncateRules
        {
            get
            {
                return truncateRules;
            }

            set
            {
                truncateRules = value;
            }
        }

        string truncateRules;

        [
        WebDisplayName("Sort by Column Names"),
        Category("Data Rules"),
        DefaultValue(""),
        WebDescription("Sorts the "),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string SortOrder
        {
            get
            {
                return sortOrder;
            }

            set
            {
                sortOrder = value;
            }
        }

        string sortOrder;

        /// <summary>
        /// No tool pane or personalization attributes; it reaches the search only as one of the
        /// DataRules arguments.
        /// </summary>
        public string SubstringRules
        {
            get
            {
                return substringRules;
            }

            set
            {
                substringRules = value;
            }
        }

        string substringRules;

        [
        WebDisplayName("Initial LDAP Path"),
        Category("Active Directory Data Source"),
        WebDescription("Initial LDAP Path"),
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        ]
        public string InitialLDAPPath
        {
            get
            {
                return initialLDAPPath;
            }

            set
            {
                initialLDAPPath = value;
            }
        }

        string initialLDAPPath;

        protected override void CreateChildControls()
        {
            // Conditional mode makes the panel refresh only when its own triggers post back, such
            // as the search button, rather than on every async postback on the page.
            panel.UpdateMode = UpdatePanelUpdateMode.Conditional;

            // The progress control is tied to the panel so the wait text shows during the panel's
            // async postback. It is added outside the panel's content.
            TIProgressBar tiProgressBar = new TIProgressBar(updateProgressBar, panel);
            tiProgressBar.SetUp(UpdateWaitText, this.Page);

            this.Controls.Add(updateProgressBar);

            lblSearchPrompt.ID = "lblSearchPrompt";
            // The trailing non-breaking space keeps the prompt from touching the text box.
            lblSearchPrompt.Text = searchLabelText + "&nbsp;";

            txtSearch.ID = "txtSearch";

            btnDoSearch.ID = "btnDoSearch";
            // The search icon is an embedded resource of this assembly, served through the web
            // resource handler.
            btnDoSearch.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "SharePointOrgChart.OrgChart.searchicon.png");
            btnDoSearch.ImageAlign = ImageAlign.Middle;
            // The handler only records the click; the search itself waits for OnPreRender so that
            // all postback data is loaded first.
            btnDoSearch.Click += new ImageClickEventHandler(btnDoSearch_Click);

            // The table is created here so its ClientID exists when doSearch builds links; it
            // joins the panel only after a search with results.
            createResultsHtmlTable();

            panel.ContentTemplateContainer.Controls.Add(lblSearchPrompt);
            panel.ContentTemplateContainer.Controls.Add(txtSearch);
            panel.ContentTemplateContainer.Controls.Add(btnDoSearch);
            this.Controls.Add(panel);
        }

        private void btnDoSearch_Click(object sender, EventArgs e)
        {
            _searchButtonPressed = true;
        }

        protected override void OnPreRender(EventArgs e)
        {
            // When a search runs, displayUnconnectedState is skipped, so the prompt keeps the text
            // set in CreateChildControls.
            if (_searchButtonPressed)
            {
                doSearch();
            }
            else
            {
                displayUnconnectedState();
            }

            base.OnPreRender(e);
        }

        private void displayUnconnectedState()
        {
            // The checks run in order and the first match wins. For example, a database source
            // whose query is "select * from emp" fails the {0} check, and its prompt asks for the
            // placeholder.
            if (_searchInfo == null)
            {
                lblSearchPrompt.Text = "Please connect this web part to a SharePoint Org Chart." + "<p>"
                                       + "In Edit Page mode, select this Web Part Menu > Connections > Get Org Chart Data from > Org Chart.";
                txtSearch.Visible = false;
                btnDoSearch.Visible = false;
            }
            else if (_searchInfo.DataSourceType == DataSourceOptions.Database &&
                     (string.IsNullOrEmpty(DatabaseConnectionString) || string.IsNullOrEmpty(DatabaseQuery)))
            {
                lblSearchPrompt.Text = "Please set the <b>Database Properties</b>";
                txtSearch.Visible = false;
                btnDoSearch.Visible = false;
            }
            else if (_searchInfo.DataSourceType == DataSourceOptions.Database && !DatabaseQuery.Contains("{0}"))
            {
                lblSearchPrompt.Text =
                    "SQL Query must contain {0} SELECT * From OrgChart Where [Name]='{0}'<br/>Or<br/> exec MySearchSproc '{0}'  ";
                txtSearch.Visible = false;
                btnDoSearch.Visible = false;
            }
            else if (SearchField == null)
            {
                // For a user profile source a missing search field is allowed, because doSearch
                // defaults it to FullName. The label is hidden and the search box is shown.
                if (!(_searchInfo.DataSourceType == DataSourceOptions.UserProfile))
                {
                    // The link runs the page's tool pane script with this web part's ID, so the
                    // editor opens on this part's settings.
                    lblSearchPrompt.Text = String.Format("Click <a href=\"javascript:MSOTlPn_ShowToolPane2('Edit','{0}');\">here</a> to specify a field to search.",
                                                         this.ID);
                    txtSearch.Visible = false;
                    btnDoSearch.Visible = false;
                }
                else
                {
                    lblSearchPrompt.Visible = false;

                    txtSearch.Visible = true;
                    btnDoSearch.Visible = true;
                }
            }
            else
            {
                lblSearchPrompt.Text = searchLabelText + "&nbsp;";
                txtSearch.Visible = true;
                btnDoSearch.Visible = true;
            }
        }


        /// <summary>
        /// The web part framework calls this when the page connects this consumer to an org chart
        /// provider; the interface gives the data source type, key fields and client IDs used to
        /// drive the chart.
        /// </summary>
        [ConnectionConsumer("Org Chart Data")]
        public void SetSearchConnectionInterface(ISearchInfo providerInterface)
        {
            _searchInfo = providerInterface;
        }

        private void doSearch()
        {
            // Collects error and debug text; it is added to the page only in debug mode.
            Label lblError = new Label();

            // Column names in display order. Search fields and possibly the primary key are
            // inserted at the front below.
            List<string> allDisplayFields = new List<string>();
            bool bolImageField = false;

            string strUserName = string.Empty;

            string mainResultsColumn = string.Empty;

            bool masterColumnRemoved = false;

            // An empty search box does nothing: no message, no table.
            if (txtSearch.Text.Length > 0)
            {
                // Only the user profile search is wrapped in a try; errors from the other sources
                // propagate out of PreRender.
                if (_searchInfo.DataSourceType == DataSourceOptions.SharePointList)
                {
                    searchSharePointList();

                }
                else if (_searchInfo.DataSourceType == DataSourceOptions.Database)
                {
                    searchDatabase();
                }
                else if (_searchInfo.DataSourceType == DataSourceOptions.ActiveDirectory)
                {
                    searchAD();
                }
                else if (_searchInfo.DataSourceType == DataSourceOptions.UserProfile)
                {
                    try
                    {
                        searchUserProfileService();
                    }
                    catch (Exception errorQuerying)
                    {
                        lblError.Text += "<br/>Error in SearchUserProfile : " + errorQuerying.Message + "</br>";
                    }
                    // These defaults are set after searchUserProfileService has already received
                    // the empty AdditionDisplayFields. The headers are defaulted only together
                    // with the fields, so their seven entries line up with the seven default
                    // fields.
                    if (string.IsNullOrEmpty(AdditionDisplayFields) || (AdditionDisplayFields.Trim().Length == 0))
                    {
                        AdditionDisplayFields = "FullName,Title,PictureURL,WorkEmail,WorkPhone,Department,MySite";
                        if (string.IsNullOrEmpty(ResultsHeader) || (ResultsHeader.Trim().Length == 0))
                        {
                            ResultsHeader = "Picture,Name,Title,Email,Phone,Department,MySite";
                        }
                    }
                }


                if (AdditionDisplayFields != null)
                {
                    // Entries are not trimmed here; the membership checks below compare raw
                    // strings, while the column lookups trim.
                    allDisplayFields = new List<string>(AdditionDisplayFields.Split(','));
                }
                // The main column is the one that gets the drill-down link. The provider's
                // LinkField wins, then the first search field. For example, SearchField
                // "Title,Department" with no LinkField gives "Title".
                if ((_searchInfo.LinkField != null) && (_searchInfo.LinkField.Length > 0))
                {
                    mainResultsColumn = _searchInfo.LinkField;
                }
                else
                {
                    if (StringUtils.IsSet(searchField) && (searchField.Contains(",")))
                    {
                        mainResultsColumn = searchField.Split(',')[0];
                    }
                    else
                    {
                        mainResultsColumn = searchField;
                    }
                }

                if (_searchInfo.DataSourceType == DataSourceOptions.UserProfile)
                {
                    if (string.IsNullOrEmpty(mainResultsColumn))
                    {
                        mainResultsColumn = "FullName";
                    }

                    if (string.IsNullOrEmpty(SearchField))
                    {
                        SearchField = "FullName";
                    }
                }

                int columnCount = 0;
                // Missing search fields are inserted at the front in their own order. For example,
                // AdditionDisplayFields "Picture,Email" with SearchField "Name,Title" gives Name,
                // Title, Picture, Email.
                foreach (string strSearchFld in SearchField.Split(','))
                {
                    if (!allDisplayFields.Contains(strSearchFld))
                    {
                        allDisplayFields.Insert(columnCount++, strSearchFld);
                    }
                }

                // The primary key must be present so its value can be captured for the links. When
                // it was added only for that, masterColumnRemoved stops its cell from being
                // rendered.
                if (!(allDisplayFields.Contains(_searchInfo.PrimaryKey)))
                {
                    allDisplayFields.Insert(0, _searchInfo.PrimaryKey);
                    masterColumnRemoved = true;
                }

                // The header row goes in before any data row, so it always sits at the top of the
                // table.
                addHeaders(_resultHtmlTable);

                DataRules dataRules = new DataRules(DataFilterExclusionRules,
                                                    DataFilterInclusionRules,
                                                    ExtendedLineRules,
                                                    ExcludeFromSmartDrawRules,
                                                    HtmlFormatRules,
                                                    TruncateRules,
                                                    SubstringRules,
                                                    DataFilterBlankFields);

                // the values are text: encoded before the rules and the links below add their markup
                foreach (DataRow dataRow in _resultsDataTable.Rows)
                {
                    foreach (DataColumn column in _resultsDataTable.Columns)
                    {
                        // The item link and MySite columns are skipped so their values reach the
                        // output unchanged, and non-string values are left as they are.
                        if (dataRow[column] is string && column.ColumnName != SharePointListHelper.ItemLinkColumn && column.ColumnName != UserProfileSource.MySite)
                        {
                            dataRow[column] = HttpUtility.HtmlEncode((string)dataRow[column]);
                        }
                    }
                }

                // The rules return the table used from here on, so exclusions and inclusions
                // change both the rendered rows and the found count.
                _resultsDataTable = dataRules.Table(_resultsDataTable);

                if (StringUtils.IsSet(SortOrder))
                {
                    // Rows are rendered through DefaultView, so this sort decides which rows fall
                    // inside the MaxSearch cap.
                    _resultsDataTable.DefaultView.Sort = (SortOrder);
                }

                // With MaxSearch 5 and 12 matching rows, five rows are rendered, and the message
                // reads "Found 12 items" followed by MaxSearchText.
                for (int i = 0; i < _resultsDataTable.DefaultView.Count; i++)
                {
                    if (i >= MaxSearch)
                    {
                        break;

                    }

                    TableRow row = new TableRow();

                    if (AlternateRowColor != string.Empty)
                    {
                        if ((i % 2) == 0)
                        {
                            row.Style.Add(HtmlTextWriterStyle.BackgroundColor, AlternateRowColor);
                        }
                    }

                    if (RowColor != string.Empty)
                    {
                        if ((i % 2) == 1)
                        {
                            row.Style.Add(HtmlTextWriterStyle.BackgroundColor, RowColor);
                        }
                    }

                    // Each row gets two passes over the fields. Pass 0 renders image cells and
                    // captures the primary key value, and pass 1 renders every other cell. Images
                    // therefore come first: fields PK, Name, Title, Picture render as Picture,
                    // Name, Title.
                    for (int j = 0; j <= 1; j++)
                    {
                        for (int k = 0; k < allDisplayFields.Count; k++)
                        {
                            DataRowView rowData = _resultsDataTable.DefaultView[i];
                            TableCell cell = new TableCell();
                            Label lblField = new Label();


                            // Fields that are not columns of the table are skipped silently, which
                            // shifts the later cells left under the headers.
                            if (_resultsDataTable.Columns.Contains(allDisplayFields[k].Trim()))
                            {
                                lblField.Text = rowData[allDisplayFields[k].Trim()].ToString();

                                // Whether a cell is an image depends on its value text, not on its
                                // column, so it can differ from row to row.
                                bolImageField = isImage(lblField);

                                if ((j == 0) && (bolImageField))
                                {
                                    lblField.Text = string.Format(
                                        "<img width='{1}' src='{0}' />", lblField.Text, ImageWidth);
                                    cell.Controls.Add(lblField);
                                    row.Cells.Add(cell);
                                }
                                else if ((j == 0) && allDisplayFields[k].Trim() == _searchInfo.PrimaryKey)
                                {
                                    strUserName = lblField.Text.Replace(@"\", @"/");
                                }
                                else if ((j == 1) && (!bolImageField))
                                {
                                    // Any value containing "@" becomes an email link through
                                    // StringUtils.
                                    if (lblField.Text.Contains("@"))
                                    {
                                        lblField.Text = StringUtils.ConvertToEmailLink(lblField.Text);
                                    }

                                    // The marker pairs "[!" and "!]" are turned back into literal
                                    // braces after encoding and rules have run.
                                    lblField.Text = lblField.Text.Replace("[!", "{").Replace("!]", "}");

                                    // Values in the "id;#text" form show only the text after the
                                    // first ";#" as the link. For example, "12;#Jane" shows
                                    // "Jane".
                                    if (lblField.Text.Contains(";#"))
                                    {
                                        string itemValue = lblField.Text.Split(new[] { ";#" }, StringSplitOptions.None)[1];

                                        string drilldown = "var tab=document.getElementById('" + _resultHtmlTable.ClientID + "');tab.visible=\"none\";";
                                        // Values were HTML-encoded earlier, so a double quote in
                                        // the key appears as &quot;. The added backslash means the
                                        // decoded attribute gives JavaScript an escaped quote
                                        // inside its double-quoted string.
                                        string updatePK = string.Format(
                                            "pk = document.getElementById(\"{0}\");if(pk!=null) pk.value=\"{1}\" ",
                                            _searchInfo.OrgChartPanelClientID,
                                            strUserName.Replace("&quot;", @"\&quot;"));

                                        // The click writes the key into the chart's start node
                                        // field and panel field, then runs the provider's postback
                                        // command to redraw the chart.
                                        string urlOnClickForOrgChart = string.Format(
                                            "onclick='var pk = document.getElementById(\"{0}\");pk.value=\"{1}\";{2};{3}'",
                                            _searchInfo.OrgChartStartNodeClientID,
                                            strUserName.Replace("&quot;", @"\&quot;"),
                                            updatePK,
                                            _searchInfo.JavaScriptPostBackCommand
                                            );

                                        lblField.Text = createHyperLink(urlOnClickForOrgChart, itemValue);
                                    }
                                    else if (allDisplayFields[k].Trim().ToLower().Equals(mainResultsColumn.ToLower()))
                                    {
                                        if (_searchInfo.DataSourceType == DataSourceOptions.ActiveDirectory)
                                        {
                                            //Clean up DN to account for Magistrate's (they come back in distinguished name)
                                            //Remove -CN=CN
                                            string sDN = strUserName.Replace(@"/,", @"\\,");
                                            if (strUserName.Contains("-CN="))
                                            {
                                                sDN = strUserName.Substring(0, strUserName.IndexOf("-CN=")).Replace(@"/,", @"\\,");
                                            }

                                            //The value is encoded above: its quotes are entities, else they get lost in Update Panel
                                            strUserName = sDN;

                                        }

                                        // A single quote in the key appears as &#39; after
                                        // encoding. The backslash makes the decoded attribute read
                                        // \' inside the single-quoted JavaScript string.
                                        string updatePK = string.Format(
                                            "pk = document.getElementById('{0}');if(pk!=null) pk.value='{1}' ",
                                            _searchInfo.OrgChartPanelClientID,
                                            strUserName.Replace("&#39;", @"\&#39;")
                                            );

                                        string drilldown = "var taby=document.getElementById('" + _resultHtmlTable.ClientID + "');alert(taby);taby.style.display='none';alert('gone?');";

                                        string urlOnClickForOrgChart = string.Format(

                                            "onclick=\" var pk = document.getElementById('{0}');pk.value='{1}';{2};{3}\" ",

                                            _searchInfo.OrgChartStartNodeClientID,
                                            strUserName.Replace("&#39;", @"\&#39;"),  //bug fix 72287 and 71753, need to escape DN with single quote
                                            updatePK,
                                            _searchInfo.JavaScriptPostBackCommand.Replace("\"", "'")
                                            );

                                        lblField.Text = createHyperLink(urlOnClickForOrgChart, lblField.Text);
                                    }

                                    //if the masterColumnRemoved set to true, this is a workaround to have columns set in PK column.
                                    if (!(allDisplayFields[k].Trim().Equals(_searchInfo.PrimaryKey)) || (!masterColumnRemoved))
                                    {
                                        cell.Controls.Add(lblField);
                                        row.Cells.Add(cell);
                                    }
                                }
                            }
                        }
                    }

                    // The row is added even when no field produced a cell.
                    _resultHtmlTable.Rows.Add(row);
                }

                //add Global Error to page
                if ((GlobalError != null))
                {
                    // The global error is shown only when debug mode adds the label to the panel.
                    lblError.Text += GlobalError;
                }

                //debug mode
                if (DebugMode)
                {
                    // The CAML has its angle brackets escaped so it shows as text instead of being
                    // parsed as markup.
                    lblError.Text += string.Format("<br />Search Field(s): {0}<br />Additional Display Field(s): {1}<br />CAML: {2}",
                        SearchField,
                        AdditionDisplayFields,
                        splh.DebugModeCAMLQuery.Replace("<", "&lt;").Replace(">", "&gt;"));

                    lblError.Text += debugFields();
                }

                //display not found/found text
                panel.ContentTemplateContainer.Controls.Add(new LiteralControl("<br />"));
                // The message uses the row count after the data rules, before the MaxSearch cap.
                panel.ContentTemplateContainer.Controls.Add(getFoundOrNotFoundMessage(_resultsDataTable));

                // A table holding only headers is never shown; with no rows, only the not-found
                // message appears.
                if (_resultsDataTable.Rows.Count > 0)
                {
                    panel.ContentTemplateContainer.Controls.Add(_resultHtmlTable);
                }
                if (DebugMode) panel.ContentTemplateContainer.Controls.Add(lblError);
            }
        }

        /// <summary>
        /// Builds the anchor with optional style and class attributes; href does nothing, so the
        /// onclick script drives the chart. For example, LinkStyle "color:red" gives &lt;a
        /// style='color:red' onclick=... href='javascript:void(0);'&gt;Name&lt;/a&gt;.
        /// </summary>
        private string createHyperLink(string urlOnClickForOrgChart, string name)
        {

            string style = string.Empty;
            if (StringUtils.IsSet(LinkStyle))
            {
                style = string.Format("style='{0}'", LinkStyle);
            }

            string cssClass = string.Empty;
            if (StringUtils.IsSet(LinkCssClass))
            {
                cssClass = "class='" + LinkCssClass + "'";
            }

            return string.Format(@"<a {2} {3} {0} href='javascript:void(0);'>{1}</a>", urlOnClickForOrgChart, name, style, cssClass);

        }

        private void searchAD()
        {
            // Runs with SharePoint elevated privileges, so the directory query uses the
            // application pool account instead of the signed-in user.
            SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    // If the provider gives no key names, "Person" and "ManagerId" are used as the
                    // column names.
                    string primaryKey = StringUtils.IsSet(_searchInfo.PrimaryKey) ? _searchInfo.PrimaryKey : "Person";
                    string managerId = StringUtils.IsSet(_searchInfo.ManagerId) ? _searchInfo.ManagerId : "ManagerId";


                    ActiveDirectorySource ads = new ActiveDirectorySource
                        {
                            PrimaryKey = primaryKey,
                            ManagerId = managerId
                        };

                    if (StringUtils.IsSet(InitialLDAPPath))
                    {
                        ads.InitialLDAPPath = InitialLDAPPath;
                    }

                    // The returned table replaces any earlier results.
                    _resultsDataTable = ads.SearchAD(SearchField, txtSearch.Text);
                }
                );
        }

        private static bool isImage(Label lblField)
        {
            // The match is a lowercase substring anywhere in the value, so "photo.JPG?size=small"
            // counts as an image as well.
            return (lblField.Text.ToLower().Contains(".jpg") ||
                    lblField.Text.ToLower().Contains(".png") ||
                    lblField.Text.ToLower().Contains(".gif") ||
                    lblField.Text.ToLower().Contains(".jpeg") ||
                    lblField.Text.ToLower().Contains("adimageserver.aspx")) ||
                   //user profile service returns no extension
                   (lblField.Text.ToLower().Contains("webresource.axd"));
        }

        void createResultsHtmlTable()
        {
            _resultHtmlTable = new Table();
            _resultHtmlTable.BorderWidth = new Unit(0);
            _resultHtmlTable.CellPadding = 5;
            _resultHtmlTable.CellSpacing = 5;
            // The table takes the web part's own width; the CSS class is applied only when it is
            // set.
            _resultHtmlTable.Width = this.Width;
            if (TableCssClass != string.Empty)
            {
                _resultHtmlTable.CssClass = TableCssClass;
            }
        }

        void searchDatabase()
        {

            var dqh = new DatabaseQueryHelper();
            // On either failed check the prompt shows the reason and the search controls are
            // hidden. The results table stays empty, so the not-found message follows.
            if (!dqh.IsValidConnection(DatabaseConnectionString))
            {
                lblSearchPrompt.Text = @"Database connection string is invalid or database server is not accessible.  ";
                txtSearch.Visible = false;
                btnDoSearch.Visible = false;
                return; //quit
            }
            if (!dqh.AllowedQuery(DatabaseQuery))
            {
                lblSearchPrompt.Text = @"Database query is not allowed.  ";
                txtSearch.Visible = false;
                btnDoSearch.Visible = false;
                return; // quit
            }

            // query database
            var query = string.Format(DatabaseQuery, txtSearch.Text.Replace("\'", "\'\'"));
            SqlDataSource sqlDataSource1 = new SqlDataSource(DatabaseConnectionString, query);
            sqlDataSource1.ID = "SqlDataSource1";
            // The data source is added to the control tree before Select is called on it.
            this.Controls.Add(sqlDataSource1);

            // The cast relies on the data source's default DataSet mode, where Select returns a
            // DataView.
            DataView dataView = (DataView)sqlDataSource1.Select(new DataSourceSelectArguments());

            _resultsDataTable = dataView.ToTable();
        }



        /// <summary>
        /// Lists every column name with its value from the first row, or "No Value" when there are
        /// no rows. This helps find the exact names to type into the field settings.
        /// </summary>
        private string debugFields()
        {
            StringBuilder sb = new StringBuilder("<fieldset><legend>Available Fields</legend>");
            foreach (DataColumn d in _resultsDataTable.Columns)
            {
                sb.Append("<b>" + d.ColumnName);
                sb.Append("</b> : [");
                string item = "No Value";
                if (_resultsDataTable.Rows.Count > 0)
                {
                    item = _resultsDataTable.Rows[0][d].ToString();
                }
                sb.Append(item);
                sb.Append("]<br />");
            }
            sb.Append("</fieldset><br/>");
            return sb.ToString();
        }


        private void searchUserProfileService()
        {

            // The search text, key field, default photo URL and display fields are passed on, and
            // the profile source builds the table.
            UserProfileSource ups = new UserProfileSource(this.Page);
            _resultsDataTable = ups.SearchProfileService(txtSearch.Text,
                _searchInfo.PrimaryKey,
                this.Page.ClientScript.GetWebResourceUrl(GetType(), "SharePointOrgChart.OrgChart.defaultphoto.jpg"),
                AdditionDisplayFields);



        }

        private void searchSharePointList()
        {

            StringBuilder sb = new StringBuilder();
            int fieldNameCounter = 0;
            // The search text is escaped for XML so it can sit inside the CAML Value element.
            string searchText = System.Security.SecurityElement.Escape(txtSearch.Text);

            // create search CAML, so users can search multiple search fields
            foreach (string field in SearchField.Split(','))
            {
                fieldNameCounter++;

                // Each extra field wraps everything built so far in an Or. For Title, Department
                // the result is <Or>Contains(Title) Contains(Department)</Or>, and a third field
                // gives <Or><Or>...</Or>Contains(third)</Or>.
                if (fieldNameCounter == 1)
                {
                    sb.Append(string.Format("<Contains><FieldRef Name='{0}'/><Value Type='Text'>{1}</Value></Contains>",
                                            field.Trim(), searchText));
                }
                else if (fieldNameCounter >= 2)
                {
                    sb.Insert(0, "<Or>");
                    sb.Append(string.Format("<Contains><FieldRef Name='{0}'/><Value Type='Text'>{1}</Value></Contains>",
                                            field.Trim(), searchText));
                    sb.Append("</Or>");
                }
            }

            splh.CAMLQuery = "<Where>" + sb.ToString() + "</Where>";

            splh.DefaultPhoto = this.Page.ClientScript.GetWebResourceUrl(GetType(),
                                                                         "SharePointOrgChart.OrgChart.defaultphoto.jpg");
            splh.PrimaryKey = _searchInfo.PrimaryKey;
            splh.ManagerId = _searchInfo.ManagerId;
            splh.PersonLink = SharePointListHelper.PersonLinkOptions.Nothing;
            // Any earlier error is handed to the helper, and its error text is copied back after
            // the query.
            splh.GlobalError = GlobalError;
            _resultsDataTable = splh.GetDataTable(_searchInfo.SharePointList, true, "View");
            GlobalError = splh.GlobalError;
            // The query is cleared so the shared helper holds no CAML from this search.
            splh.CAMLQuery = null;
        }

        void addHeaders(Table tbl)
        {
            // With no ResultsHeader setting, the table gets no header row.
            if (string.IsNullOrEmpty(ResultsHeader))
                return;

            TableHeaderRow headerRow = new TableHeaderRow();
            headerRow.Style.Add(HtmlTextWriterStyle.BackgroundColor, RowColor);

            tbl.Rows.Add(headerRow);

            string[] headers = (this.ResultsHeader).Split(',');

            foreach (string s in headers)
            {
                TableHeaderCell headerCell = new TableHeaderCell();
                headerCell.Text = s;
                headerCell.Style.Add(HtmlTextWriterStyle.TextAlign, "left");
                headerRow.Cells.Add(headerCell);
            }
        }

        LiteralControl getFoundOrNotFoundMessage(DataTable dt)
        {
            string message;

            // A bad pattern such as "{1}" makes string.Format throw. The fallback text is then
            // shown with its {0} unfilled.
            if (dt.Rows.Count == 0)
            {
                message = NotFoundText;
                try
                {
                    if (NotFoundText.Contains("{0}"))
                    {
                        message = string.Format(NotFoundText, HttpUtility.HtmlEncode(txtSearch.Text));
                    }
                }
                catch
                {
                    message = "Default::Nothing matching <b>{0}</b> was found. Try a different search.";
                }
                return new LiteralControl(message);
            }
            else
            {
                message = FoundText;
                try
                {
                    if (FoundText.Contains("{0}"))
                    {
                        message = string.Format(FoundText, dt.Rows.Count);
                    }
                    // Example: FoundText "Found <b>{0}</b> items." with 8 rows and MaxSearch 5
                    // gives "Found <b>8</b> items." followed by MaxSearchText.
                    if (dt.Rows.Count > MaxSearch)
                    {
                        message += "<br/>" + MaxSearchText + "<br/>";
                    }
                }
                catch
                {
                    message = "Default:Found <b>{0}</b> items.";
                }

                return new LiteralControl(message);
            }
        }
    }
}
