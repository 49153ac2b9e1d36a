/*
 * Renders an organisation chart as a SharePoint web part, taking its rows from a SharePoint list,
 * a SQL query, the User Profile Service or Active Directory, as chosen by personalised properties.
 * CreateChildControls builds either a quick-configuration wizard step or the chart layout: a menu
 * bar, the chart inside an update panel, and two hidden fields. When the wizard is Done,
 * OnPreRender calls createOrgChart, which fetches rows (reusing cached rows on some postbacks),
 * applies data rules, grafts a second list and picks a start value. That start value can come from
 * the people picker, connected parts, the hidden start node, the query string or the configured
 * StartValue. databindOrgChart then checks the key columns and binds, and Render writes any
 * GlobalError in place of the chart. Cache entries derived from CacheKey and the hidden
 * orgChartStartNode field carry state between requests, and the IPanelInfo and ISearchInfo members
 * expose the same settings to connected web parts.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using OrgChart.Core;
using System.Data;
using SharePointOrgChart.Rules;
using SharePointOrgChart.Common;
using System.Text;
using System.Drawing;
using Microsoft.SharePoint.WebControls;
using Microsoft.Office.Server.UserProfiles;
using SharePointOrgChart.UserProfileIntegration;
using Microsoft.Office.Server.Search.Query;


using Microsoft.SharePoint.Administration.Claims;


using DorneRelConnections.V1;
using SharePointOrgChart.OrgChart.QuickConfig;
using SharePointOrgChart.ControlTemplates.SharePointOrgChart;

namespace SharePointOrgChart.OrgChart
{
    /// <summary>
    /// The web part is also its own IPanelInfo and ISearchInfo provider: SearchInformation and
    /// PanelInformation return this instance, so every interface member below reads the live
    /// properties and hidden fields at the moment a consumer asks.
    /// </summary>
    [ToolboxItemAttribute(false)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class OrgChart : System.Web.UI.WebControls.WebParts.WebPart ,IPanelInfo,ISearchInfo
    {
        #region Connections
        /// <summary>
        /// Current wizard step. Any value other than Done makes CreateChildControls load a wizard
        /// user control instead of the chart, and makes OnPreRender skip createOrgChart entirely;
        /// wizard controls move it forward and raise WizardChangeStep or WizardDone.
        /// </summary>
        [WebDescription("Change the current configuration step.")]
        [WebDisplayName("Current Step")]
        [Category("Configuration Wizard")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        public QuickConfigEnum QuickStartConfiguration
        {
            get { return _quickStartConfiguration; }
            set { _quickStartConfiguration = value; }
        }

        /// <summary>
        /// Reads the hidden field that holds the key of the person whose link was last clicked. The
        /// field is created only in chart mode in CreateChildControls, so in wizard mode or before
        /// child controls exist this returns an empty string instead of failing.
        /// </summary>
        string IPanelInfo.PrimaryKeyValue
        {
            get { return orgChartPanelPrimaryKeyValue == null ? string.Empty : orgChartPanelPrimaryKeyValue.Value; 
            
            }
        }
        string IPanelInfo.PrimaryKey
        {
            get
            {
                return PrimaryKey;
            }
        }

        string IPanelInfo.ManagerId
        {
            get
            {
                return ManagerId;
            }
        }

        /// <summary>
        /// Returns the configured name of the assistant column (AssistantId), not a per-person
        /// yes/no value; a consumer has to look that column up in the row itself.
        /// </summary>
        string IPanelInfo.IsAssistant
        {
            get
            {
                return AssistantId;
            }
        }

        string IPanelInfo.SharePointList
        {
            get
            {
                return UrlForList;
            }
        }

        DataSourceOptions IPanelInfo.DataSource
        {
            get
            {
                return DataSourceType;
            }
        }
        string ISearchInfo.PrimaryKey
        {
            get { return PrimaryKey; }
        }

        string ISearchInfo.ManagerId
        {
            get { return ManagerId; }
        }

        string ISearchInfo.SharePointList
        {
            get { return UrlForList; }
        }

        /// <summary>
        /// Unlike the IPanelInfo key above there is no null check here: this needs
        /// CreateChildControls to have run in chart mode, because the hidden field is null until
        /// then. The start node property below has the same need.
        /// </summary>
        string ISearchInfo.OrgChartPanelClientID
        {
            get { return orgChartPanelPrimaryKeyValue.ClientID; }
        }

        string ISearchInfo.OrgChartStartNodeClientID
        {
            get { return orgChartStartNode.ClientID; }
            
        }

        string ISearchInfo.LinkField
        {
            get { return LinkField; }
        }

        /// <summary>
        /// Every single quote becomes a double quote, so a postback reference such as
        /// __doPostBack('x','SPOC') reaches consumers as __doPostBack("x","SPOC").
        /// </summary>
        string ISearchInfo.JavaScriptPostBackCommand
        {
            get { return PostBackStr.Replace('\'', '"'); }
        }

        DataSourceOptions ISearchInfo.DataSourceType
        {
            get { return DataSourceType; }
        }

        #endregion Connections V2

        # region Property Settings
        /// <summary>
        /// Client script that posts back to this web part with the argument SPOC. It is built in
        /// CreateChildControls only in chart mode, and is handed to the list helper, the user
        /// profile source and LinkFieldGenerator so that clicking a linked field posts back to this
        /// part.
        /// </summary>
        protected string PostBackStr;
        /// <summary>
        /// Collects HTML fragments from every stage of a request. Several stages append even when
        /// DebugMode is off, but createOrgChart writes the text to the page only in DebugMode; the
        /// user profile error in GlobalError also embeds it.
        /// </summary>
        private StringBuilder _debugInformation = new StringBuilder();

        /// <summary>
        /// Edition and VERSION_NUMBER are joined as VERSION_NUMBER_Edition for the chart's
        /// SPOCVersion, and InfoString adds usage pairs after that same prefix.
        /// </summary>
        public string Edition = "2013";
        public string VERSION_NUMBER = "3.7ES";
        private QuickConfigEnum _quickStartConfiguration = QuickConfigEnum.Start;

        #region Data Source
        /// <summary>
        /// When set, createOrgChart appends the template, the available fields with first-row
        /// values, and the general settings to the page below the chart, and the start value paths
        /// log each decision they make.
        /// </summary>
        protected bool debugMode = false;
        [WebDisplayName("Debug Mode - Show Troubleshooting information")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Displays fields found in the datasource"),
        Category("Troubleshooting")]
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

        /// <summary>
        /// When true, createOrgChart binds the fetched rows to a GridView with ID suffix _TV
        /// instead of data-binding the chart, and OnPreRender hides the chart control, so rules and
        /// columns can be inspected as plain rows.
        /// </summary>
        bool _displayAsTable = false;
        [WebBrowsable(true)]
        [Category("Troubleshooting")]
        [Personalizable(PersonalizationScope.User)]
        [WebDisplayName("Display as table")]
        [WebDescription("Display as a table to assist problem sovling")]
        public bool DisplayAsTable
        {
            get { return _displayAsTable; }
            set { _displayAsTable = value; }
        }

        /// <summary>
        /// When true, registerLinkCss returns at once, so neither the link colour stylesheet nor
        /// the people picker stylesheet is registered.
        /// </summary>
        bool _noStyleSheet = false;
        [WebDisplayName("No Style Sheet")]
        [WebDescription("Stops SharePoint Org Chart using a built in style sheet")]
        [Category("Troubleshooting")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool NoStyleSheet
        {
            get { return _noStyleSheet; }
            set { _noStyleSheet = value; }
        }

        bool _noJQuery = false;
        [WebDisplayName("Suppress JQuery")]
        [Category("Troubleshooting")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDescription("Stops SharePoint Org Chart linking to its own JQuery library")]
        public bool NoJQuery
        {
            get { return _noJQuery; }
            set { _noJQuery = value; }
        }

        /// <summary>
        /// Selects the fetch path in fetchOrgChartData, the wording of missing-column errors in
        /// databindOrgChart, and which toolbar controls OnPreRender shows. The default,
        /// UserProfile, ignores PrimaryKey and ManagerId unless FetchMode is on.
        /// </summary>
        protected DataSourceOptions dataSourceType = DataSourceOptions.UserProfile;
        [Category("Data Source"), WebDescription("Select the datasource to use - Database, SharePoint List or UserProfile Service"),
        WebDisplayName("Data Source Type")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public DataSourceOptions DataSourceType
        {
            get
            {
                return dataSourceType;
            }
            set
            {
                dataSourceType = value;
            }
        }

        /// <summary>
        /// Read only for the UserProfile source. When false, the chart keys are fixed to the
        /// columns Person, Manager and IsAssistant; when true, the configured PrimaryKey, ManagerId
        /// and AssistantId are used instead.
        /// </summary>
        bool _fetchMode = false;
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Fetch Mode"), WebBrowsable(true), Category("Data Source - User Profile"), WebDisplayName("Use Enhanced Fetch Mode")]
        public bool FetchMode
        {
            get { return this._fetchMode; }
            set { this._fetchMode = value; }
        }

        bool _iterativeMode = false;
        [WebDescription("Iterative Mode")]
        [WebDisplayName("Enable Iterative Mode")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("Data Source - User Profile")]
        public bool IterativeUPSSearch
        {
            get { return this._iterativeMode; }
            set { this._iterativeMode = value; }
        }

        string _serviceApplicationName;
        [WebDescription("Name of SharePoint Search Service Application to use")]
        [WebBrowsable(true)]
        [Category("Data Source - User Profile")]
        [WebDisplayName("Search Service Name")]
        [Personalizable(PersonalizationScope.Shared)]
        public string SearchServiceName
        {
            get { return this._serviceApplicationName; }
            set { this._serviceApplicationName = value; }
        }

        bool _searchServiceNoDefaults = false;
        [WebDescription("No Default fields"), WebDisplayName("No Default fields")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("Data Source - User Profile")]
        public bool SearchServiceNoDefaults
        {
            get { return this._searchServiceNoDefaults; }
            set { this._searchServiceNoDefaults = value; }
        }

        /// <summary>
        /// Key column for every source except UserProfile without FetchMode. databindOrgChart
        /// rejects a table without this column, and a key equal to the manager column (compared
        /// ignoring case); generatePanelLinksForDataTable builds each row's link from it.
        /// </summary>
        protected string primaryKey = "Person";
        [WebDescription("The column used as the primary key.  This should uniquely identify each person in the chart.")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("Data Source"), WebDisplayName("Primary Key Column")]
        public string PrimaryKey
        {
            get
            {
                return primaryKey;
            }
            set
            {
                primaryKey = value;
            }
        }

        /// <summary>
        /// Parent column: each row's value here must equal another row's primary key for the chart
        /// to connect them. Passed to SharePointListHelper and used as the chart's ParentField for
        /// non-UserProfile sources.
        /// </summary>
        protected string managerId = "Manager";
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("The column that identifies the manager.")]
        [WebBrowsable(true)]
        [Category("Data Source"), WebDisplayName("Manager Column")]
        public string ManagerId
        {
            get
            {
                return managerId;
            }
            set
            {
                managerId = value;
            }
        }

        /// <summary>
        /// Besides locating the list, this value forms CacheKey together with the web part ID, so
        /// changing the list URL also changes which cache entries this part reads and writes.
        /// </summary>
        protected string urlForList;

        [Personalizable(PersonalizationScope.Shared)]
        [WebDisplayName("List Name or a full or partial URL ( for example 'Employee' or 'http://MyServer/Lists/Employee/' or '/MyServer/Lists/Employee')")]
        [WebDescription("Enter either the list name (e.g. 'Employee') or a full URL (e.g. 'http://MyServer/Lists/Employee/AllItems.aspx') ")]
        [WebBrowsable(true)]
        [Category("Data Source - List")]
        public string UrlForList
        {
            get
            {
                return urlForList;
            }
            set
            {
                urlForList = value;
            }
        }
        /// <summary>
        /// Configured start person or key. The special values [me] and {me}, in any case, are
        /// turned into the current user's login by getUserSetStartValue; when blank, the start node
        /// is worked out from the data.
        /// </summary>
        protected string _startValue;
        [WebDescription("The starting point of the organisation chart.")]
        [WebDisplayName("Start Value.  If blank the top of the chart will be calculated.")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("Data Source")]
        public string StartValue
        {
            get
            {
                return _startValue;
            }
            set
            {
                _startValue = value;
            }
        }

        /// <summary>
        /// Get startValue from properties or from query string
        /// </summary>
        private string GetStartValue
        {
            // A query-string parameter named by QueryStringField wins when it is non-blank after
            // URL decoding. Otherwise, or when reading the request throws, the StartValue property
            // is returned. Example: with QueryStringField SPOCSD and ?SPOCSD=jane this returns
            // jane; without that parameter it returns StartValue.
            get
            {
                if (StringUtils.IsSet(QueryStringField))
                {
                    try
                    {
                        string qs = Page.Request.QueryString[QueryStringField];
                        qs = HttpUtility.UrlDecode(qs);
                        if (StringUtils.IsSet(qs))
                        {
                            return qs;
                        }
                        else
                        {
                            return StartValue;
                        }
                    }
                    catch
                    {
                        return StartValue;
                    }
                    
                }
                else
                {
                    return StartValue;
                }
            }
        }


        /// <summary>
        /// Used only for the Database source. CreateChildControls builds a SqlDataSource from it
        /// only when DatabaseQueryHelper.IsValidConnection accepts it, and otherwise shows a
        /// connection error label.
        /// </summary>
        protected string databaseConnectionString;
        [Personalizable(PersonalizationScope.Shared)]
        [WebDisplayName("SQL Server Connection String")]
        [WebDescription("SQL Server Connection String")]
        [WebBrowsable(true)]
        [Category("Data Source - Database")]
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

        /// <summary>
        /// Query run through the SqlDataSource; it is used only when
        /// DatabaseQueryHelper.AllowedQuery accepts it, and the resulting rows are read in
        /// databindOrgChart.
        /// </summary>
        protected string databaseQuery;
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("SQL Query, e.g. select Person, Person_Name, Person_Title, Person_Photo, Manager from emp;")]
        [WebBrowsable(true)]
        [Category("Data Source - Database")]
        [WebDisplayName("SQL Query")]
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


        /// <summary>
        /// Copied to ActiveDirectorySource only when set, so a blank value leaves that source's own
        /// initial path in place.
        /// </summary>
        private string _InitialLDAPPath;
        [WebDescription("Initial LDAP Path")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("Data Source - Active Directory"), WebDisplayName("Initial LDAP Path")]
        public string InitialLDAPPath
        {
            get { return this._InitialLDAPPath; }
            set { this._InitialLDAPPath = value; }
        }

        /// <summary>
        /// This value and ManagerADField are copied to ActiveDirectorySource unchanged, even when
        /// blank.
        /// </summary>
        private string _ManagerFilter;
        [WebDescription("Used to locate the managers in the directory")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("Data Source - Active Directory"), WebDisplayName("Manager Filter")]
        public string ManagerFilter
        {
            get { return this._ManagerFilter; }
            set { this._ManagerFilter = value; }
        }

        private string _ManagerField;
        [WebDescription("Field within AD that holds the manager DN ( default is 'manager' ) ")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [Category("Data Source - Active Directory"), WebDisplayName("Manager Field - default is 'manager'")]
        public string ManagerADField
        {
            get { return this._ManagerField; }
            set { this._ManagerField = value; }
        }

        /// <summary>
        /// Column read from a connected row provider to find the start value; when blank,
        /// databindOrgChart uses PrimaryKey. The name is XML-encoded before lookup, so a column
        /// named 'Employee Id' is looked up as 'Employee_x0020_Id'.
        /// </summary>
        private string rowProviderConnectionField;
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Row Provider Connection Field")]
        [WebBrowsable(true)]
        [Category("Data Source"), WebDisplayName("Row Provider Connection Field")]
        public string RowProviderConnectionField
        {
            get { return this.rowProviderConnectionField; }
            set { this.rowProviderConnectionField = value; }
        }
        
        /// <summary>
        /// Second list handed to ListGrafter; its Graft call, with SecondListJoinField, produces
        /// the table that becomes the chart's data source. A failure in grafting is appended to
        /// GlobalError.
        /// </summary>
        private string _secondListName = string.Empty;
        [WebDescription("The list name (e.g. 'Employee') or a full URL (e.g. 'http://MyServer/Lists/Employee/AllItems.aspx') of list to append to the org chart.")]
        [WebBrowsable(true)]
        [WebDisplayName("SharePoint List (name or full URL)")]
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Data Source - Vacant Positions")]
        public string SecondListUrl
        {
            get { return _secondListName; }
            set { _secondListName = value; }
        }

        /// <summary>
        /// Column name passed to ListGrafter.Graft alongside the chart table; both grafting calls
        /// in this part use it.
        /// </summary>
        private string _joinField = string.Empty;
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Name of column that will join the list to the chart")]
         [WebDescription("Name of column that will join the list to the chart")]
        [Category("Data Source - Vacant Positions")]
        public string SecondListJoinField
        {
            get { return _joinField; }
            set { _joinField = value; }
        }

        #endregion Data Source

        #region Look and Feel

        /// <summary>
        /// Keeps createOrgChart to at most one run per request. iws_WizardDone also sets it, so a
        /// request that finishes the wizard does not build a chart in the same pass.
        /// </summary>
        bool AlreadyRenderedOrgChart = false;
        // AE009 - Included in 3.3
        HtmlInputHidden orgChartPanelPrimaryKeyValue = null;

        /// <summary>
        /// Hidden field that holds the current start node across postbacks. It is written by the
        /// navigation arrows, the home button, the query string handling and each data fetch, and
        /// is read when choosing the start value and when deciding whether cached rows can be
        /// reused. It stays null until CreateChildControls runs in chart mode.
        /// </summary>
        HtmlInputHidden orgChartStartNode = null;

        /// <summary>
        /// May hold HTML; it is passed straight to the chart's NoDataHtml.
        /// </summary>
        string noDataMessage = "No data found!";
        [WebDisplayName("No Data Message")]
        [WebDescription("Enter a message to display when no data is found.  This can contain HTML.")]
        [Category("Look & Feel")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.User)]
        public string NoDataMessage
        { get { return noDataMessage; } set { noDataMessage = value; } }

        /// <summary>
        /// Copied to the chart's EnableSmartDraw; ExcludeFromSmartDrawRules can take individual
        /// people out of this layout.
        /// </summary>
        bool useSmartDraw = true;
        [Category("Look & Feel"), Personalizable(PersonalizationScope.User)]
        [XmlElement(typeof(bool))]
        [WebDescription("Enable if you want charts that are not always layered horizontally but can curl around.")]
        [WebBrowsable(true)]
        [DefaultValue(true)]
        [WebDisplayName("Use Smart Draw (makes best use of space to layout chart)")]

        public bool UseSmartDraw
        { get { return useSmartDraw; } set { useSmartDraw = value; } }

        /// <summary>
        /// When not null, OnPreRender sets it as the web part's BackImageUrl before the chart is
        /// built.
        /// </summary>
        string _OrgChartBackGroundImage = null;
        [Category("Look & Feel"), WebDisplayName("Org Chart Background")]
        [WebDescription("Allows you to set a background image for the organisation chart"), Personalizable(PersonalizationScope.User)]
        [XmlElement(typeof(string))]
        [WebBrowsable(true)]
        public string OrgChartBackGroundImage
        {
            get { return this._OrgChartBackGroundImage; }
            set { this._OrgChartBackGroundImage = value; }
        }
        
        bool renderTopDown = true;
        [Category("Look & Feel"), WebDisplayName("Render Top Down")]
        [WebDescription("Render Top Down or Bottom Up")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        public bool RenderTopDown
        { get { return renderTopDown; } set { renderTopDown = value; } }
        
        /// <summary>
        /// This setting, HideLines and RenderTopDown are copied unchanged onto the chart control in
        /// createOrgChart.
        /// </summary>
        bool _hideFirst = false;
        [WebBrowsable(true)]
        [WebDisplayName("Hide Top Item")]
        [WebDescription("Hides or shows the first item in the chart.")]
        [Category("Look & Feel")]
        [Personalizable(PersonalizationScope.User)]
        public bool HideFirstItem
        {
            get { return _hideFirst; }
            set { _hideFirst = value; }
        }

        bool _hidelines = false;
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.User)]
        [Category("Look & Feel"), WebDisplayName("Hide Lines")]
        [WebDescription("Hides or shows the chart lines.")]
        public bool HideLines
        {
            get { return _hidelines; }
            set { _hidelines = value; }
        }



        /// <summary>
        /// Copied to the chart's ShowPrimaryFieldInAutoTemplate, so the key column can appear in
        /// generated templates.
        /// </summary>
        bool showPrimaryKey = false;

        [WebDisplayName("Show Primary Key"), WebDescription("If the Primary Key contains a name or other useful information, it can be shown on the chart")]
        [Category("Look & Feel")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.User)]
        public bool ShowPrimaryKey
        {
            get { return showPrimaryKey; }
            set { showPrimaryKey = value; }
        }

        /// <summary>
        /// Passed to SharePointListHelper, so it affects only the SharePoint list source.
        /// </summary>
        bool includeIDColumn = false;
        [Personalizable(PersonalizationScope.User)]
        [Category("Look & Feel")]
        [WebBrowsable(true)]
        [WebDisplayName("Show SharePoint ID")]
        [WebDescription("Return the SharePoint row ID for use with custom code")]
        public bool IncludeIDColumn
        {
            get { return includeIDColumn; }
            set { includeIDColumn = value; }
        }



        /// <summary>
        /// Controls the chart's navigation bar, whose arrows raise NavigateUp and NavigateDown,
        /// handled by userNavigated.
        /// </summary>
        bool showNavigationBar = true;
        [Category("Look & Feel")]
        [DefaultValue(true)]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDisplayName("Show Navigation Buttons")]
        [WebDescription("Show the navigation Buttons")]
        public bool ShowNavigationBar
        {
            get { return showNavigationBar; }
            set { showNavigationBar = value; }
        }



        /// <summary>
        /// When on, createOrgChart gives chart, assistant and stack items the CSS class SPOCPS.
        /// </summary>
        bool _ShowPrintLink = false;
        [WebBrowsable(true)]
        [Category("Look & Feel")]
        [WebDescription("Shows or Hides the Print Chart button")]
        [Personalizable(PersonalizationScope.User)]
        [WebDisplayName("Show Print Chart Button")]
        public bool ShowPrintLink
        {
            get { return _ShowPrintLink; }
            set { _ShowPrintLink = value; }
        }

        /// <summary>
        /// The people picker is always created in the menu bar, but OnPreRender shows it only when
        /// this is on and the source is UserProfile, Database or Active Directory. UsedPeoplePicker
        /// also needs this flag before a picked person is used as the start value.
        /// </summary>
        bool _ShowPeoplePicker = false;
        [WebBrowsable(true)]
        [WebDescription("Shows or Hides the People Picker."), Category("Look & Feel")]
        [WebDisplayName("Show People Picker")]
        [Personalizable(PersonalizationScope.User)]
        public bool ShowPeoplePicker
        {
            get { return _ShowPeoplePicker; }
            set { _ShowPeoplePicker = value; }
        }

        /// <summary>
        /// Read in OnPreRender; createOrgChart also hides the home button when neither a start node
        /// nor a query-string parameter name is set.
        /// </summary>
        bool _ShowHomeButton = true;
        [WebBrowsable(true)]
        [WebDescription("Shows or Hides the Home button")]
        [Category("Look & Feel")]
        [Personalizable(PersonalizationScope.User)]
        [WebDisplayName("Show Home Button")]
        public bool ShowHomeButton
        {
            get { return _ShowHomeButton; }
            set { _ShowHomeButton = value; }
        }

        /// <summary>
        /// When on, fetchDataTableFromSharePointListHelper takes the list URL from the drop-down's
        /// selected value instead of UrlForList; the drop-down is visible only for the SharePoint
        /// list source.
        /// </summary>
        bool _ShowViewSelector = false;
        [DefaultValue(true)]
        [Category("Look & Feel")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDisplayName("Show View Selector (SharePoint list only)")]
        [WebDescription("Shows drop down list of views that end user can select from.")]
        public bool ShowViewSelector
        {
            get { return _ShowViewSelector; }
            set { _ShowViewSelector = value; }
        }

        /// <summary>
        /// Created on first access, so CreateChildControls, createMenuBar, OnPreRender and the list
        /// fetch all share one instance. AutoPostBack makes each change post back and raise
        /// ViewSelectorChanged.
        /// </summary>
        private DropDownList _viewSelector = null;
        private DropDownList ViewSelectorDropDown
        {
            get
            {
                if (_viewSelector == null)
                {
                    _viewSelector = new DropDownList();
                    _viewSelector.CssClass = "UserInput";
                    _viewSelector.AutoPostBack = true;
                    // The ID comes from the web part ID, so two charts on one page get distinct
                    // drop-downs.
                    _viewSelector.ID = this.ID + "VS";
                    _viewSelector.SelectedIndexChanged += new EventHandler(ViewSelectorChanged);
                }
                return _viewSelector;
            }
        }

        /// <summary>
        /// Puts an empty cached start value in place. fetchOrgChartData reuses cached rows only
        /// when the cached start value is non-empty, so the fetch later in this postback reloads
        /// the data for the newly chosen view.
        /// </summary>
        void ViewSelectorChanged(object sender, EventArgs e)
        {
            // AE008 - if the user changes the list view either using dropdown or quickstart
            // then the orgchart cache needs to be reset otherwise they wont see changes
            HttpRuntime.Cache.Insert(CacheKey + "_SV", "", null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(CacheDuration * 10));
        }

        /// <summary>
        /// Passed to PredefinedTemplate, so it matters only when the chart uses a generated
        /// template.
        /// </summary>
        bool _ShowItemLink = false;
        [WebBrowsable(true)]
        [WebDisplayName("Show Item Link (SharePoint list only)")]
        [WebDescription("Displays link to the list item.")]
        [DefaultValue(true)]
        [Category("Look & Feel")]
        [Personalizable(PersonalizationScope.User)]
        public bool ShowItemLink
        {
            get { return _ShowItemLink; }
            set { _ShowItemLink = value; }
        }


        /// <summary>
        /// Text passed to SharePointListHelper.GetDataTable for the item link.
        /// </summary>
        string _ShowItemLinkText = "View";
        [WebDisplayName("Item Link Text (SharePoint list only)"), WebDescription("The text that is used for the Show Item Link")]
        [DefaultValue(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Look & Feel")]
        [WebBrowsable(true)]
        public string ShowItemLinkText
        {
            get { return _ShowItemLinkText; }
            set { _ShowItemLinkText = value; }
        }

        /// <summary>
        /// Both navigation tooltips and both image URLs are copied to the navigation bar only when
        /// set, so blank values keep the chart's own defaults.
        /// </summary>
        private string navigateUpToolTip;
        [WebDescription("Tool tip that is displayed on the 'Up' navigation arrow")]
        [DefaultValue(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Navigate Up ToolTip")]
        [Category("Look & Feel")]
        public string NavigateUpToolTip
        {
            get { return navigateUpToolTip; }
            set { navigateUpToolTip = value; }
        }



        private string navigateDownToolTip;
        [WebBrowsable(true)]
        [Category("Look & Feel")]
        [Personalizable(PersonalizationScope.Shared)]
        [DefaultValue(true)]
        [WebDisplayName("Navigate Down ToolTip")]
        [WebDescription("Tool tip that is displayed on the 'Down' navigation arrow")]
        public string NavigateDownToolTip
        {
            get { return navigateDownToolTip; }
            set { navigateDownToolTip = value; }
        }

        private string navigateUpImageUrl;
        [Personalizable(PersonalizationScope.Shared)]
        [DefaultValue("")]
        [WebDisplayName("Navigate Up Image Url")]
        [Category("Look & Feel")]
        [WebBrowsable(true)]
        [WebDescription("Url to image used for the up arrow")]
        public string NavigateUpImageUrl
        {
            get { return navigateUpImageUrl; }
            set { navigateUpImageUrl = value; }
        }
        private string navigateDownImageUrl;
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDisplayName("Navigate Down Image Url")]
        [WebDescription("Url to image used for the down arrow")]
        [Category("Look & Feel")]
        [DefaultValue("")]
        public string NavigateDownImageUrl
        {
            get { return navigateDownImageUrl; }
            set { navigateDownImageUrl = value; }
        }

        /// <summary>
        /// Not shown in the tool pane; createOrgChart copies it to the navigation bar.
        /// </summary>
        private bool showSelectButton = false;

        public bool ShowSelectButton
        {
            get { return showSelectButton; }
            set { showSelectButton = value; }
        }


        bool showFrame = false;
        [Category("Look & Feel")]
        [WebDescription("Draws ablack rectange around the chart")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDisplayName("Show Frame")]
        public bool ShowFrame
        {
            get { return showFrame; }
            set { showFrame = value; }
        }

        /// <summary>
        /// Column turned into a clickable link. When it names the same column as PrimaryKey
        /// (ignoring case and spaces), fetchOrgChartData never reuses cached rows on postback, and
        /// for the list source oc_ItemCreated replaces each key value with the PrimaryKeyJavaScript
        /// column. It must not be null, since ToLower is called on it.
        /// </summary>
        private string linkField = string.Empty;
        [WebDisplayName("Link Field")]
        [Category("Look & Feel")]
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDescription("Indicates which field should be hyperlinked")]
        public string LinkField
        {
            get { return linkField; }
            set
            {
                linkField = value;
            }
        }

        /// <summary>
        /// Passed to SharePointListHelper and UserProfileSource. generatePanelLinksForDataTable
        /// always uses UpdatePanel, whatever is chosen here.
        /// </summary>
        SharePointListHelper.PersonLinkOptions personLink = SharePointListHelper.PersonLinkOptions.UpdatePanel;
        [WebDisplayName("Action when Link field is clicked")]
        [WebDescription("Updates the side panel, sends an email, displays the user's My Site webpage or do nothing")]
        [Category("Look & Feel")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.User)]
        public SharePointListHelper.PersonLinkOptions PersonLink
        {
            get
            {
                return personLink;
            }
            set { personLink = value; }
        }

        #region Query String
        /// <summary>
        /// Name of the query-string parameter that can supply the start value. With a blank name,
        /// every query-string read in this part is skipped.
        /// </summary>
        string _queryStringStartField = "SPOCSD";
        [Personalizable(PersonalizationScope.User)]
        [DefaultValue("SPOCSD")]
        [Category("Look & Feel")]
        [WebBrowsable(true)]
        [WebDisplayName("Query String Field")]
        [WebDescription("If set reads the chart start value from the query string")]
        public string QueryStringField
        {
            get { return _queryStringStartField; }
            set { _queryStringStartField = value; }
        }
        #endregion



        /// <summary>
        /// Text shown by the progress indicator that TIProgressBar sets up in CreateChildControls.
        /// </summary>
        string _updateWaitText = "Please wait.  Organisation chart updating .....";
        [WebBrowsable(true)]
        [DefaultValue("Please wait.  Organisation chart updating .....")]
        [WebDescription("The text displayed whilst the org chart is updating")]
        [Category("Look & Feel")]
        [WebDisplayName("Update Progress Text")]
        [Personalizable(PersonalizationScope.User)]
        public string UpdateWaitText
        {
            get { return _updateWaitText; }
            set { _updateWaitText = value; }
        }

        /// <summary>
        /// Passed to the ToHtml conversion of the chart and assistant templates in createOrgChart.
        /// </summary>
        bool _useTextile = true;

        [WebDescription("Use Textile to within the HTML Templates")]
        [Category("Look & Feel")]
        [DefaultValue(true)]
        [WebBrowsable(true)]
        [WebDisplayName("Use Textile")]
        [Personalizable(PersonalizationScope.Shared)]
        public bool UseTextile
        {
            get { return _useTextile; }
            set { _useTextile = value; }
        }

        /// <summary>
        /// Used by PredefinedTemplate when no custom template is set. None also skips the
        /// assistant's generated template and the copying of the chart template onto stacked items.
        /// </summary>
        TemplateStyleOptions templateStyle = TemplateStyleOptions.PhotoLeft;
        [Personalizable(PersonalizationScope.User)]
        [Category("Look & Feel"), XmlElement(typeof(TemplateStyleOptions)), WebBrowsable(true)]
        [WebDisplayName("Template Style"), WebDescription("Select a predefined template style, showing a photo and details.")]
        public TemplateStyleOptions TemplateStyle
        {
            get
            {
                return templateStyle;
            }
            set
            {
                templateStyle = value;
            }
        }

        /// <summary>
        /// Passed to PredefinedTemplate only.
        /// </summary>
        bool _templateTextOverflow = false;
        [WebDescription("Turn the text overflow on or off")]
        [Category("Look & Feel"), Personalizable(PersonalizationScope.User)]
        [WebBrowsable(true)]
        [WebDisplayName("Template Text Overflow")]
        public bool TemplateTextOverflow
        {
            get { return this._templateTextOverflow; }
            set { this._templateTextOverflow = value; }
        }

        /// <summary>
        /// Stored as a KnownColor so it persists as an enum name; createOrgChart turns it into a
        /// Color with Color.FromKnownColor. TextColour is converted the same way.
        /// </summary>
        KnownColor lineColour = KnownColor.Black;
        [Personalizable(PersonalizationScope.User)]
        [WebDisplayName("Line Colour")]
        [XmlElement(typeof(KnownColor)), WebBrowsable(true)]
        [WebDescription("Select a colour value")]
        [Category("Look & Feel")]
        public KnownColor LineColour
        {
            get
            {
                return lineColour;
            }
            set
            {
                lineColour = value;
            }
        }

        /// <summary>
        /// Chooses which link stylesheet registerLinkCss registers: Black and White get their own
        /// files, and Blue gets the default file.
        /// </summary>
        HyperlinkColour linkColour = HyperlinkColour.Black;
        [Category("Look & Feel"), WebDescription("Select a colour value"), WebDisplayName("Hyperlink Colour")]
        [XmlElement(typeof(HyperlinkColour)), Personalizable(PersonalizationScope.User), WebBrowsable(true)]
        public HyperlinkColour LinkColour
        {
            get
            {
                return linkColour;
            }
            set
            {
                linkColour = value;
            }
        }


        KnownColor textColour = KnownColor.Black;
        [Category("Look & Feel"), WebBrowsable(true), WebDescription("Select a colour value"), WebDisplayName("Text Colour")]
        [Personalizable(PersonalizationScope.User)]
        [XmlElement(typeof(KnownColor))]

        public KnownColor TextColour
        {
            get
            {
                return textColour;
            }
            set
            {
                textColour = value;
            }
        }

        /// <summary>
        /// Levels shown at once. It also becomes the stack depth when stacking is on, and is the
        /// depth requested from the Active Directory and user profile sources.
        /// </summary>
        int maxChartDepth = 4;
        [Category("Look & Feel"), DefaultValue(4)]
        [Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        WebDisplayName("Max Chart Depth"),
        WebDescription("Maximum number of level to be displayed at one time")]

        public int MaxChartDepth
        {
            get
            {
                return maxChartDepth;
            }
            set
            {
                maxChartDepth = value;
            }
        }

        /// <summary>
        /// When on, createOrgChart turns on stacked display for the lowest level, with the chart
        /// template, depth MaxChartDepth and StackThreshold.
        /// </summary>
        bool _stackLowerLevel = true;
        [WebDisplayName("Stack Lower Level"), DefaultValue(true), Personalizable(PersonalizationScope.User), WebBrowsable(true),
        WebDescription("If selected draws the last level in a stack"), Category("Look & Feel")]
        public bool StackLowerLevel
        {
            get
            {
                return _stackLowerLevel;
            }
            set { _stackLowerLevel = value; }
        }

        /// <summary>
        /// Passed as the stack item's StackThreshold; the default is 10.
        /// </summary>
        int _StackThreshold = 10;
        [Personalizable(PersonalizationScope.Shared), WebDescription("The number of children required before stacking is applied"), DefaultValue(10), WebBrowsable(true), WebDisplayName("Stack Threshold")]
        [Category("Look & Feel")]
        public int StackThreshold
        {
            get { return _StackThreshold; }
            set { _StackThreshold = value; }
        }


        /// <summary>
        /// The type of background Settings
        /// </summary>
        public enum BackgroundTypes
        {
            /// <summary>
            /// Graphical turns on background images for chart, assistant and stack items. CSS and
            /// None instead size items from the image height and width settings, and CSS also wraps
            /// templates in CssDiv.
            /// </summary>
            Graphical,
            CSS,
            None
        }

        private BackgroundTypes _BackGround = BackgroundTypes.Graphical;

        [Category("Look & Feel"), WebDisplayName("Background Type"),
        WebDescription("Graphic, CSS, None"), Personalizable(PersonalizationScope.User), WebBrowsable(true)]
        public BackgroundTypes BackGroundType
        {
            get { return _BackGround; }
            set { _BackGround = value; }
        }

        /// <summary>
        /// Wrapper HTML for the CSS background mode. oc_ItemCreated replaces SPOCWIDTH, SPOCHEIGHT
        /// and SPOCBGCOLOUR per item, so with a width of 120 'width:SPOCWIDTHpx' becomes
        /// 'width:120px'; the three placeholders must stay spelled exactly like this.
        /// </summary>
        string _cssDiv = "<div style='text-align:left;border:solid black 1px;width:SPOCWIDTHpx;height:SPOCHEIGHTpx;background-color: SPOCBGCOLOUR;'>";
        [Personalizable(PersonalizationScope.User), WebDescription("Graphic, CSS, None"), WebDisplayName("CSS Background Outer HTML"), WebBrowsable(true)]
        [Category("Look & Feel")]
        public string CssDiv
        {
            get { return _cssDiv; }
            set { _cssDiv = value; }
        }

        #endregion Look & Feel

        #region Data Rules
        private const string section_dataRules = "Data Rules";

        /// <summary>
        /// All eight rule strings in this region are handed together to a new DataRules, whose
        /// Table method processes each fetched table before it reaches the chart: list, Active
        /// Directory, user profile and database rows all pass through it.
        /// </summary>
        string dataFilterExclusionRules = null;
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Data Rules"), WebBrowsable(true), WebDisplayName("Exclusion Rules"), WebDescription("Allows page designers to exclude people from the organisation chart.")]
        public string DataFilterExclusionRules
        {
            get { return dataFilterExclusionRules; }
            set { dataFilterExclusionRules = value; }
        }

        /// <summary>
        /// Like the other rule strings, it can be null; it is always passed to the DataRules
        /// constructor as the last argument.
        /// </summary>
        private string dataFilterBlankFields = null;
        [Personalizable(PersonalizationScope.Shared), Category("Data Rules"), WebBrowsable(true), WebDisplayName("Exclude Blank Fields"), WebDescription("Allows page designers to exclude people from the chart with blank fields")]
        public string DataFilterBlankFields
        {
            get { return this.dataFilterBlankFields; }
            set { this.dataFilterBlankFields = value; }
        }

        string dataFilterInclusionRules = null;
        [Category("Data Rules"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("Inclusion Rules"), WebDescription("Allows page designers to only include people from the organisation chart who meet certain rules.")]
        public string DataFilterInclusionRules
        {
            get { return dataFilterInclusionRules; }
            set { dataFilterInclusionRules = value; }
        }


        /// <summary>
        /// Extended line and smart draw exclusion rules also go to DataRules rather than to the
        /// chart control directly.
        /// </summary>
        private string extendedLineRules = null;
        [Category("Data Rules"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("Extended Line Rules"), WebDescription("Allows page designers to extend the vertical line people who meet certain rules.")]
        public string ExtendedLineRules
        {
            get { return extendedLineRules; }
            set { extendedLineRules = value; }
        }


        private string excludeFromSmartDrawRules = null;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Rules"), WebDisplayName("Exclude From Smart Draw Rules"), WebDescription("Allows page designers to extend specifically exclude certain chart items from the smart draw mode.")]
        public string ExcludeFromSmartDrawRules
        {
            get { return excludeFromSmartDrawRules; }
            set { excludeFromSmartDrawRules = value; }
        }



        string htmlFormatRules = null;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Rules"), WebDisplayName("Html Format Rules"), WebDescription("Allows page designers to apply HTML to data items in chart.")]
        public string HtmlFormatRules
        {
            get { return htmlFormatRules; }
            set { htmlFormatRules = value; }
        }

        string truncateRules = null;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Rules"), WebDisplayName("Truncate Rules"), WebDescription("Allows page designers to truncate a column to a defined length")]
        public string TruncateRules
        {
            get { return truncateRules; }
            set { truncateRules = value; }
        }

        /// <summary>
        /// Copied to the chart only when set. An invalid expression raises an OrgChartException
        /// whose message starts with 'The sort expresion', and createOrgChart then reports the sort
        /// order as invalid.
        /// </summary>
        string _SortOrder;
        [Personalizable(PersonalizationScope.Shared), DefaultValue(""), WebBrowsable(true), WebDescription("Sorts the "), Category("Data Rules"), WebDisplayName("Sort by Column Names")]
        public string SortOrder
        {
            get { return _SortOrder; }
            set { _SortOrder = value; }
        }

        /// <summary>
        /// Not shown in the tool pane; it is passed with the other rule strings to DataRules.
        /// </summary>
        string _substringRules;
        /// <summary>
        /// Shows only the substring following the separator
        /// </summary>
        public string SubstringRules
        {
            get { return this._substringRules; }
            set { this._substringRules = value; }
        }

        #endregion Data Rules

        #region Assistant Item
        /// <summary>
        /// Default assistant column; for the UserProfile source without FetchMode the chart uses
        /// IsAssistant regardless of this value.
        /// </summary>
        private string assistantField = "IsAssistant";
        [WebDisplayName("Assistant Field")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Field to indicate this person is an assistant")]
        [Category("Assistant Items")]
        [WebBrowsable(true)]
        public string AssistantId
        {
            get
            {
                return assistantField;
            }
            set
            {
                assistantField = value;
            }
        }

        /// <summary>
        /// This and AssistantItemFieldsToShow feed PredefinedTemplate when building the assistant
        /// template; the fields list is also passed to UserProfileSource.
        /// </summary>
        private string _AssistantItemPictureField;
        [WebDisplayName("Picture Column")]
        [WebBrowsable(true)]
        [Category("Assistant Items")]
        [Personalizable(PersonalizationScope.User)]
        [WebDescription("Name of column that should be used for the picture")]
        public string AssistantItemPictureField
        {
            get { return this._AssistantItemPictureField; }
            set { this._AssistantItemPictureField = value; }
        }

        string _assItemFieldsToShow;
        [WebDisplayName("Columns to show ( column name1, column name2 ) ")]
        [WebDescription("Comma separated list of columns to display.")]
        [Category("Assistant Items")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.User)]
        public string AssistantItemFieldsToShow
        {
            get { return this._assItemFieldsToShow; }
            set { this._assItemFieldsToShow = value; }
        }

        /// <summary>
        /// Background colour enum; oc_ItemCreated also writes its name into CSS templates when no
        /// CSS colour string is set.
        /// </summary>
        private BackgroundImageColour assistantItemColour = BackgroundImageColour.Blue;
        [Category("Assistant Items"), WebDescription("Colour of the background when in 'Graphics' mode"), Personalizable(PersonalizationScope.Shared), WebBrowsable(true), WebDisplayName("Background Colour (Graphical)")]
        public BackgroundImageColour AssistantItemColour
        {
            get { return assistantItemColour; }
            set { assistantItemColour = value; }
        }


        private BackgroundImageStyle assistantItembackgroundImageStyle = BackgroundImageStyle.ClosedBoth;
        [WebDescription("Select the background image style when in 'Graphics' mode"),
        Category("Assistant Items"), WebBrowsable(true),
        WebDisplayName("Background Image Style (Graphical)"),
        Personalizable(PersonalizationScope.Shared)]

        public BackgroundImageStyle AssistantItemBackgroundImageStyle
        {
            get { return assistantItembackgroundImageStyle; }
            set { assistantItembackgroundImageStyle = value; }
        }

        /// <summary>
        /// Converted with ToHtml. When empty and TemplateStyle is not None, a generated template
        /// replaces it.
        /// </summary>
        private string assistantItemHtmlTemplate = string.Empty;
        [Category("Assistant Items")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), WebDisplayName("HTML Template"),
        WebDescription("Enter HTML to produce a custom template.  Include field names inside curly braces. For example: <center>{JobTitle}<br />{Person_Name}</center>")]
        public string AssistantItemHtmlTemplate
        {
            get { return assistantItemHtmlTemplate; }
            set { assistantItemHtmlTemplate = value; }
        }

        /// <summary>
        /// When set, the assistant item gets an explicit size from AssistantItemImageHeight and
        /// AssistantItemImageWidth, falling back to 60 by 120 if creating those Units throws.
        /// </summary>
        private string assistantItemImageUrl = string.Empty;
        [Personalizable(PersonalizationScope.Shared), WebDisplayName("Image URL"), Category("Assistant Items"), WebBrowsable(true), WebDescription("URL with custom background image")]
        public string AssistantItemImageUrl
        {
            get { return assistantItemImageUrl; }
            set { assistantItemImageUrl = value; }
        }


        /// <summary>
        /// CSS colour string for assistants. When set, oc_ItemCreated fills SPOCBGCOLOUR with it
        /// even if the background type is not CSS.
        /// </summary>
        private string _assistantItemBackgroundColourCSS;
        [WebDescription("Select the background image style when in 'CSS' Mode"),
        Personalizable(PersonalizationScope.User), Category("Assistant Items"), WebBrowsable(true),
        WebDisplayName("Background Colour (CSS)")]
        public string AssistantItemBackgroundColourCSS
        {
            get { return this._assistantItemBackgroundColourCSS; }
            set { this._assistantItemBackgroundColourCSS = value; }
        }

        /// <summary>
        /// Assistant item height in pixels; it also fills SPOCHEIGHT in CSS templates for
        /// assistants.
        /// </summary>
        private int assistantItemImageHeight = 60;
        [WebDisplayName("Image Height"), WebDescription("Height in pixels of custom background"), Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Assistant Items")]
        public int AssistantItemImageHeight
        {
            get
            {
                return assistantItemImageHeight;
            }
            set
            {
                assistantItemImageHeight = value;
            }
        }

        private int assistantItemImageWidth = 120;
        [Category("Assistant Items"), Personalizable(PersonalizationScope.User), WebDescription("Width in pixels of custom background"), WebBrowsable(true), WebDisplayName("Image Width")]
        public int AssistantItemImageWidth
        {
            get
            {
                return assistantItemImageWidth;
            }
            set
            {
                assistantItemImageWidth = value;
            }
        }

        /// <summary>
        /// Converted to its enum name for the assistant's LineStyle, for example Solid.
        /// </summary>
        private BorderStyle assistantItemLineStyle = BorderStyle.Solid;
        [Category("Assistant Items"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("Line Style"), WebDescription("Enter a line style")]
        public BorderStyle AssistantItemLineBorderStyle
        {
            get
            {
                return assistantItemLineStyle;
            }
            set
            {
                assistantItemLineStyle = value;
            }
        }

        /// <summary>
        /// Copied to the assistant item's Size.
        /// </summary>
        private BackgroundImageSize assistantItemSize = BackgroundImageSize.MediumBoth;
        [WebDescription("Select a size"), WebBrowsable(true), Category("Assistant Items"), Personalizable(PersonalizationScope.Shared), WebDisplayName("Size")]
        public BackgroundImageSize AssistantItemSize
        {
            get { return assistantItemSize; }
            set { assistantItemSize = value; }

        }
        #endregion assistant items

        #region Colour Format

        #region VersionOne Format Fields
        /// <summary>
        /// Hidden from the tool pane (WebBrowsable false) and grouped by number 1 to 4, matching
        /// the four numbered ConditionalFormatToolPart editors that CreateEditorParts builds.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("Field(1)"), WebDescription("Field(1)"), SPWebCategoryName("Internal")]
        public string Field1
        {
            get { return _Field1; }
            set { _Field1 = value; }
        }
        private string _Field1;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("Field(2)"), WebDescription("Field(2)"), SPWebCategoryName("Internal")]
        public string Field2
        {
            get { return _Field2; }
            set { _Field2 = value; }
        }
        private string _Field2;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("Field(3)"), WebDescription("Field(3)"), SPWebCategoryName("Internal")]
        public string Field3
        {
            get { return _Field3; }
            set { _Field3 = value; }
        }
        private string _Field3;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("Field(4)"), WebDescription("Field(4)"), SPWebCategoryName("Internal")]
        public string Field4
        {
            get { return _Field4; }
            set { _Field4 = value; }
        }
        private string _Field4;



        /// <summary>
        /// Comparison operators for the four numbered rules, stored as UserRuleEnum values.
        /// </summary>
        private Rules.UserRuleEnum _operator1;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("Operator1"), WebDescription("Operator(1)"), SPWebCategoryName("Internal")]
        public SharePointOrgChart.Rules.UserRuleEnum Operator1
        {
            get { return _operator1; }
            set { _operator1 = value; }
        }

        private Rules.UserRuleEnum _operator2;
        [WebDisplayName("Operator2"), Personalizable(PersonalizationScope.Shared), WebDescription("Operator(2)"), WebBrowsable(false), SPWebCategoryName("Internal")]
        public SharePointOrgChart.Rules.UserRuleEnum Operator2
        {
            get { return _operator2; }
            set { _operator2 = value; }
        }

        private Rules.UserRuleEnum _operator3;
        [WebDisplayName("Operator3"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDescription("Operator(3)"), SPWebCategoryName("Internal")]
        public SharePointOrgChart.Rules.UserRuleEnum Operator3
        {
            get { return _operator3; }
            set { _operator3 = value; }
        }

        private Rules.UserRuleEnum _operator4;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDescription("Operator(4)"), WebDisplayName("Operator4"), SPWebCategoryName("Internal")]
        public SharePointOrgChart.Rules.UserRuleEnum Operator4
        {
            get { return _operator4; }
            set { _operator4 = value; }
        }

        /// <summary>
        /// Comparison values for the four numbered rules, kept as text.
        /// </summary>
        private string _Value1;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("Value(1)"), WebDescription("Value(1)"), SPWebCategoryName("Internal")]
        public string Value1
        {
            get { return _Value1; }
            set { _Value1 = value; }
        }

        private string _Value2;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("Value(2)"), WebDescription("Value(2)"), SPWebCategoryName("Internal")]
        public string Value2
        {
            get { return _Value2; }
            set { _Value2 = value; }
        }

        private string _Value3;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDescription("Value(3)"), WebDisplayName("Value(3)"), SPWebCategoryName("Internal")]
        public string Value3
        {
            get { return _Value3; }
            set { _Value3 = value; }
        }

        private string _Value4;
        [WebDisplayName("Value(4)"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDescription("Value(4)"), SPWebCategoryName("Internal")]
        public string Value4
        {
            get { return _Value4; }
            set { _Value4 = value; }
        }

        /// <summary>
        /// Formatting applied by numbered rule 1: colour, background style, template, image and
        /// size; rules 2 to 4 repeat this set.
        /// </summary>
        private BackgroundImageColour _CF1Colour = BackgroundImageColour.Blue;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("CF1Colour"), WebDescription("CF1Colour"), SPWebCategoryName("Internal")]
        public BackgroundImageColour CF1Colour
        {
            get { return _CF1Colour; }
            set { _CF1Colour = value; }
        }

        private BackgroundImageStyle _CF1BackgroundImageStyle = BackgroundImageStyle.ClosedBoth;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("CF1BackgroundImageStyle"), WebDescription("CF1BackgroundImageStyle"), SPWebCategoryName("Internal")]
        public BackgroundImageStyle CF1BackgroundImageStyle
        {
            get { return _CF1BackgroundImageStyle; }
            set { _CF1BackgroundImageStyle = value; }
        }

        private string _CF1HtmlTemplate = string.Empty;
        [WebDisplayName("CF1HtmlTemplate"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDescription("CF1HtmlTemplate"), SPWebCategoryName("Internal")]
        public string CF1HtmlTemplate
        {
            get { return _CF1HtmlTemplate; }
            set { _CF1HtmlTemplate = value; }
        }

        private string _CF1ImageUrl = string.Empty;
        [WebDisplayName("CF1ImageUrl"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDescription("CF1ImageUrl"), SPWebCategoryName("Internal")]
        public string CF1ImageUrl
        {
            get { return _CF1ImageUrl; }
            set { _CF1ImageUrl = value; }
        }

        private int _CF1ImageHeight = 60;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("CF1ImageHeight"), WebDescription("CF1ImageHeight"), SPWebCategoryName("Internal")]
        public int CF1ImageHeight
        {
            get { return _CF1ImageHeight; }
            set { _CF1ImageHeight = value; }
        }

        private int _CF1ImageWidth = 60;
        [WebDescription("CF1ImageWidth"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("CF1ImageWidth"), SPWebCategoryName("Internal")]
        public int CF1ImageWidth
        {
            get { return _CF1ImageWidth; }
            set { _CF1ImageWidth = value; }
        }

        private BackgroundImageSize _CF1Size = BackgroundImageSize.MediumBoth;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("CF1Size"), WebDescription("CF1Size"), SPWebCategoryName("Internal")]
        public BackgroundImageSize CF1Size
        {
            get { return _CF1Size; }
            set { _CF1Size = value; }
        }


        private BackgroundImageColour _CF2Colour = BackgroundImageColour.Blue;
        [WebDisplayName("CF2Colour"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDescription("CF2Colour"), SPWebCategoryName("Internal")]
        public BackgroundImageColour CF2Colour
        {
            get { return _CF2Colour; }
            set { _CF2Colour = value; }
        }

        /// <summary>
        /// Background style defaults differ by rule number: rule 1 ClosedBoth, rule 2 ClosedTop,
        /// rule 3 ClosedBottom, rule 4 Open.
        /// </summary>
        private BackgroundImageStyle _CF2BackgroundImageStyle = BackgroundImageStyle.ClosedTop;
        [WebDisplayName("CF2BackgroundImageStyle"), Personalizable(PersonalizationScope.Shared), WebDescription("CF2BackgroundImageStyle"), WebBrowsable(false), SPWebCategoryName("Internal")]
        public BackgroundImageStyle CF2BackgroundImageStyle
        {
            get { return _CF2BackgroundImageStyle; }
            set { _CF2BackgroundImageStyle = value; }
        }

        private string _CF2HtmlTemplate = string.Empty;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDescription("CF2HtmlTemplate"), WebDisplayName("CF2HtmlTemplate"), SPWebCategoryName("Internal")]
        public string CF2HtmlTemplate
        {
            get { return _CF2HtmlTemplate; }
            set { _CF2HtmlTemplate = value; }
        }

        private string _CF2ImageUrl = string.Empty;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDescription("CF2ImageUrl"), WebDisplayName("CF2ImageUrl"), SPWebCategoryName("Internal")]
        public string CF2ImageUrl
        {
            get { return _CF2ImageUrl; }
            set { _CF2ImageUrl = value; }
        }

        private int _CF2ImageHeight = 60;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("CF2ImageHeight"), WebDescription("CF2ImageHeight"), SPWebCategoryName("Internal")]
        public int CF2ImageHeight
        {
            get { return _CF2ImageHeight; }
            set { _CF2ImageHeight = value; }
        }

        private int _CF2ImageWidth = 60;
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("CF2ImageWidth"), WebDescription("CF2ImageWidth"), SPWebCategoryName("Internal")]
        public int CF2ImageWidth
        {
            get { return _CF2ImageWidth; }
            set { _CF2ImageWidth = value; }
        }

        private BackgroundImageSize _CF2Size = BackgroundImageSize.MediumBoth;
        [WebBrowsable(false), WebDisplayName("CF2Size"), Personalizable(PersonalizationScope.Shared), SPWebCategoryName("Internal"), WebDescription("CF2Size")]
        public BackgroundImageSize CF2Size
        {
            get { return _CF2Size; }
            set { _CF2Size = value; }
        }


        private BackgroundImageColour _CF3Colour = BackgroundImageColour.Blue;
        [WebDescription("CF3Colour"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("CF3Colour"), SPWebCategoryName("Internal")]
        public BackgroundImageColour CF3Colour
        {
            get { return _CF3Colour; }
            set { _CF3Colour = value; }
        }

        private BackgroundImageStyle _CF3BackgroundImageStyle = BackgroundImageStyle.ClosedBottom;
        [WebDisplayName("CF3BackgroundImageStyle"), WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDescription("CF3BackgroundImageStyle"), SPWebCategoryName("Internal")]
        public BackgroundImageStyle CF3BackgroundImageStyle
        {
            get { return _CF3BackgroundImageStyle; }
            set { _CF3BackgroundImageStyle = value; }
        }

        private string _CF3HtmlTemplate = string.Empty;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDescription("CF3HtmlTemplate"), WebDisplayName("CF3HtmlTemplate"), SPWebCategoryName("Internal")]
        public string CF3HtmlTemplate
        {
            get { return _CF3HtmlTemplate; }
            set { _CF3HtmlTemplate = value; }
        }

        private string _CF3ImageUrl = string.Empty;
        [WebDisplayName("CF3ImageUrl"), WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDescription("CF3ImageUrl"), SPWebCategoryName("Internal")]
        public string CF3ImageUrl
        {
            get { return _CF3ImageUrl; }
            set { _CF3ImageUrl = value; }
        }

        private int _CF3ImageHeight = 60;
        [WebDisplayName("CF3ImageHeight"), WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDescription("CF3ImageHeight"), SPWebCategoryName("Internal")]
        public int CF3ImageHeight
        {
            get { return _CF3ImageHeight; }
            set { _CF3ImageHeight = value; }
        }

        private int _CF3ImageWidth = 60;
        [WebDescription("CF3ImageWidth"), WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDisplayName("CF3ImageWidth"), SPWebCategoryName("Internal")]
        public int CF3ImageWidth
        {
            get { return _CF3ImageWidth; }
            set { _CF3ImageWidth = value; }
        }

        private BackgroundImageSize _CF3Size = BackgroundImageSize.MediumBoth;
        [WebDisplayName("CF3Size"), WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDescription("CF3Size"), SPWebCategoryName("Internal")]
        public BackgroundImageSize CF3Size
        {
            get { return _CF3Size; }
            set { _CF3Size = value; }
        }

        private BackgroundImageColour _CF4Colour = BackgroundImageColour.Blue;
        [WebDescription("CF4Colour"), WebDisplayName("CF4Colour"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), SPWebCategoryName("Internal")]
        public BackgroundImageColour CF4Colour
        {
            get { return _CF4Colour; }
            set { _CF4Colour = value; }
        }

        private BackgroundImageStyle _CF4BackgroundImageStyle = BackgroundImageStyle.Open;
        [WebDisplayName("CF4BackgroundImageStyle"), WebDescription("CF4BackgroundImageStyle"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), SPWebCategoryName("Internal")]
        public BackgroundImageStyle CF4BackgroundImageStyle
        {
            get { return _CF4BackgroundImageStyle; }
            set { _CF4BackgroundImageStyle = value; }
        }

        private string _CF4HtmlTemplate = string.Empty;
        [WebDisplayName("CF4HtmlTemplate"), WebDescription("CF4HtmlTemplate"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), SPWebCategoryName("Internal")]
        public string CF4HtmlTemplate
        {
            get { return _CF4HtmlTemplate; }
            set { _CF4HtmlTemplate = value; }
        }

        private string _CF4ImageUrl = string.Empty;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDisplayName("CF4ImageUrl"), WebDescription("CF4ImageUrl"), SPWebCategoryName("Internal")]
        public string CF4ImageUrl
        {
            get { return _CF4ImageUrl; }
            set { _CF4ImageUrl = value; }
        }

        private int _CF4ImageHeight = 60;
        [WebDisplayName("CF4ImageHeight"), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), SPWebCategoryName("Internal"), WebDescription("CF4ImageHeight")]
        public int CF4ImageHeight
        {
            get { return _CF4ImageHeight; }
            set { _CF4ImageHeight = value; }
        }

        private int _CF4ImageWidth = 60;
        [WebBrowsable(false), WebDisplayName("CF4ImageWidth"), Personalizable(PersonalizationScope.Shared), WebDescription("CF4ImageWidth"), SPWebCategoryName("Internal")]
        public int CF4ImageWidth
        {
            get { return _CF4ImageWidth; }
            set { _CF4ImageWidth = value; }
        }

        private BackgroundImageSize _CF4Size = BackgroundImageSize.MediumBoth;
        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDisplayName("CF4Size"), SPWebCategoryName("Internal"), WebDescription("CF4Size")]
        public BackgroundImageSize CF4Size
        {
            get { return _CF4Size; }
            set { _CF4Size = value; }
        }

        #endregion Version Fields

        /// <summary>
        /// Picture column passed to PredefinedTemplate for chart items.
        /// </summary>
        private string _ChartItemPictureField;
        [WebDisplayName("Picture Column"), WebBrowsable(true), Category("Chart Items"), Personalizable(PersonalizationScope.User), WebDescription("Name of column that should be used for the picture")]
        public string ChartItemPictureField
        {
            get { return this._ChartItemPictureField; }
            set { this._ChartItemPictureField = value; }
        }

        /// <summary>
        /// Comma-separated column list; it goes to PredefinedTemplate and to UserProfileSource.
        /// </summary>
        string _chartItemFieldsVisible;

        [WebDisplayName("Columns to show ( column name1, column name2 ) ")]
        [WebDescription("Comma separated list of columns to display.")]
        [Category("Chart Items")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.User)]
        public string ChartItemFieldsToShow
        {
            get { return this._chartItemFieldsVisible; }
            set { this._chartItemFieldsVisible = value; }
        }

        private BackgroundImageColour chartItemColour = BackgroundImageColour.Blue;
        [Personalizable(PersonalizationScope.User), Category("Chart Items"), WebBrowsable(true), WebDisplayName("Background Colour (Graphical)"), WebDescription("Colour of the background when in 'Graphics' mode")]
        public BackgroundImageColour ChartItemColour
        {
            get { return chartItemColour; }
            set { chartItemColour = value; }
        }


        private BackgroundImageStyle chartItemBackgroundImageStyle = BackgroundImageStyle.ClosedBoth;
        [WebDescription("Select the background image style when in 'Graphics' Mode"), Personalizable(PersonalizationScope.User), Category("Chart Items"), WebBrowsable(true), WebDisplayName("Background Image Style (Graphical)")]
        public BackgroundImageStyle ChartItemBackgroundImageStyle
        {
            get { return chartItemBackgroundImageStyle; }
            set { chartItemBackgroundImageStyle = value; }
        }

        private string _chartItemBackgroundColourCSS;
        [Category("Chart Items"), WebDescription("Select the background image style when in 'CSS' Mode"), WebBrowsable(true), WebDisplayName("Background Colour (CSS)"), Personalizable(PersonalizationScope.User)]
        public string ChartItemBackgroundColourCSS
        {
            get { return this._chartItemBackgroundColourCSS; }
            set { this._chartItemBackgroundColourCSS = value; }
        }




        /// <summary>
        /// When empty, PredefinedTemplate generates the chart template. When set and the background
        /// type is CSS, createOrgChart wraps it in CssDiv and a closing div.
        /// </summary>
        private string chartItemHtmlTemplate = string.Empty;

        [WebBrowsable(true), WebDescription("Enter HTML to produce a custom template.  Include field names inside curly braces. For example: <center>{JobTitle}<br />{Person_Name}</center>"), Category("Chart Items"), WebDisplayName("HTML Template"), Personalizable(PersonalizationScope.User)]
        public string ChartItemHtmlTemplate
        {
            get { return chartItemHtmlTemplate; }
            set { chartItemHtmlTemplate = value; }
        }

        /// <summary>
        /// Setting an image URL makes createOrgChart size chart and stack items from
        /// ChartItemImageHeight and ChartItemImageWidth.
        /// </summary>
        private string chartItemImageUrl = string.Empty;
        [WebDescription("URL with custom background image"), Category("Chart Items"), Personalizable(PersonalizationScope.User), WebBrowsable(true), WebDisplayName("Image URL")]
        public string ChartItemImageUrl
        {
            get { return chartItemImageUrl; }
            set { chartItemImageUrl = value; }
        }

        /// <summary>
        /// Item height in pixels; it also fills SPOCHEIGHT in CSS templates. The width below fills
        /// SPOCWIDTH.
        /// </summary>
        private int chartItemImageHeight = 60;
        [WebDescription("Height in pixels of custom background"), Personalizable(PersonalizationScope.User), Category("Chart Items"), WebBrowsable(true), WebDisplayName("Image Height")]
        public int ChartItemImageHeight
        {
            get { return chartItemImageHeight; }
            set { chartItemImageHeight = value; }
        }

        private int chartItemImageWidth = 120;
        [WebDisplayName("Image Width"), Category("Chart Items"), WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDescription("Width in pixels of custom background")]
        public int ChartItemImageWidth
        {
            get { return chartItemImageWidth; }
            set { chartItemImageWidth = value; }
        }

        /// <summary>
        /// Copied to both the chart item and the stack item.
        /// </summary>
        BackgroundImageSize chartItemSize = BackgroundImageSize.MediumBoth;
        [Personalizable(PersonalizationScope.Shared), Category("Chart Items"), WebBrowsable(true), WebDisplayName("Size"), WebDescription("Select a size")]
        public BackgroundImageSize ChartItemSize
        {
            get { return chartItemSize; }
            set { chartItemSize = value; }
        }
        #endregion Colour Format

        #region Quick Format

        /// <summary>
        /// Starting length of each quick-format array, so index 0 to 4 exists in all four arrays
        /// until personalisation replaces an array.
        /// </summary>
        public const int NumberOfQuickFormats = 5;

        /// <summary>
        /// Stored through StringArrayConverter so the array can be personalised; QuickValue uses
        /// the same converter, and QuickOp and QuickColor have their own.
        /// </summary>
        string[] _quickField = new string[NumberOfQuickFormats];
        [Personalizable(PersonalizationScope.Shared), TypeConverter(typeof(StringArrayConverter)), WebDisplayName("Field(1)"), SPWebCategoryName("Internal")]
        [WebBrowsable(false), WebDescription("Field(1)")]
        public string[] QuickField
        {
            get { return _quickField; }
            set { _quickField = value; }
        }

        string[] _quickValue = new string[NumberOfQuickFormats];
        [SPWebCategoryName("Internal"), WebBrowsable(false), Personalizable(PersonalizationScope.Shared), WebDisplayName("Field(1)"), WebDescription("Field(1)"), TypeConverter(typeof(StringArrayConverter))]
        public string[] QuickValue
        {
            get { return _quickValue; }
            set { _quickValue = value; }
        }

        Rules.UserRuleEnum[] _quickOp = new SharePointOrgChart.Rules.UserRuleEnum[NumberOfQuickFormats];
        [WebBrowsable(false), TypeConverter(typeof(UserRuleEnumConverter)), Personalizable(PersonalizationScope.Shared), WebDisplayName("Field(1)"), WebDescription("Field(1)"), SPWebCategoryName("Internal")]
        public SharePointOrgChart.Rules.UserRuleEnum[] QuickOp
        {
            get { return _quickOp; }
            set { _quickOp = value; }
        }

        /// <summary>
        /// Colours for the quick-format rules, edited through QuickFormatEditorPart.
        /// </summary>
        BackgroundImageColour[] _QuickColour = new BackgroundImageColour[NumberOfQuickFormats];
        [TypeConverter(typeof(BackgroundColourTypeConverter)), Personalizable(PersonalizationScope.Shared), WebBrowsable(false), WebDisplayName("CF1Colour"), WebDescription("CF1Colour"), SPWebCategoryName("Internal")]
        public BackgroundImageColour[] QuickColor
        {
            get { return _QuickColour; }
            set { _QuickColour = value; }
        }

        #endregion Quick Format

        #region Presence Indicator

        /// <summary>
        /// When on, oc_ItemCreated adds a presence indicator from the PresenceEmail column, and
        /// OnPreRender registers a script block that calls ProcessImn().
        /// </summary>
        bool _showPresenceIndicator = false;
        [WebDescription("Shows presence on the organisation chart"), Category("Presence Indicator"), Personalizable(PersonalizationScope.Shared), WebBrowsable(true), WebDisplayName("Show Presence")]
        public bool ShowPresenceIndicator
        {
            get { return _showPresenceIndicator; }
            set { _showPresenceIndicator = value; }
        }

        /// <summary>
        /// If the row has no column with this name, no indicator is added and the missing column is
        /// noted in the debug text.
        /// </summary>
        string _PresenceEmail = "WorkEmail";
        [Category("Presence Indicator"), Personalizable(PersonalizationScope.Shared), WebBrowsable(true), WebDisplayName("Email Field"), WebDescription("The field that contains the users email address.")]
        public string PresenceEmail
        {
            get { return _PresenceEmail; }
            set { _PresenceEmail = value; }
        }
        #endregion Presence

        #region CSV Export

        /// <summary>
        /// When on, dataBindOrgChartComponent caches the chart items under CacheKey_CSV for 600
        /// seconds, and Verbs adds an Export to Excel menu item.
        /// </summary>
        bool _showExport = false;
        [DefaultValue(false), Personalizable(PersonalizationScope.Shared),
        WebDescription("Show Export To Excel"), WebDisplayName("Show Export To Excel"), WebBrowsable(true),
        Category("Export to Excel")]
        public bool ShowExportToExcel
        {
            get { return _showExport; }
            set { _showExport = value; }
        }


        private string _columnsToExport;
        [DefaultValue(""), Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Export to Excel"), WebDisplayName("Columns to export"),
        WebDescription("Columns to export - comma separated list of column names.  Leave blank to export all available information")]
        public string ColumnsToExport
        {
            get { return this._columnsToExport; }
            set { this._columnsToExport = value; }
        }
        #endregion Export

        #region Caching


        /// <summary>
        /// Affects only the SharePoint list path, which reads the cache before fetching, and the
        /// SqlDataSource's own caching. The other cache writes in this part depend on CacheDuration
        /// being positive instead.
        /// </summary>
        bool _EnableCaching = false;
        [Category("Data Source"), XmlElement(typeof(bool)), WebBrowsable(true), Personalizable(PersonalizationScope.User), WebDisplayName("Enable Data Caching"), WebDescription("Enable Data Caching"), DefaultValue(false)]
        public bool EnableCaching
        {
            get { return _EnableCaching; }
            set { _EnableCaching = value; }
        }

        /// <summary>
        /// Seconds. List rows cached in fetchDataFromSharePointList use it as their sliding expiry;
        /// the data and start-value entries written in fetchOrgChartData and
        /// dataBindOrgChartComponent use ten times it, so 20 gives 200 seconds. Zero or less stops
        /// those two writes.
        /// </summary>
        int _CacheDuration = 20;
        [Personalizable(PersonalizationScope.User), Category("Data Source"), XmlElement(typeof(int)), DefaultValue(20), WebBrowsable(true), WebDisplayName("Cache Duration (seconds)"), WebDescription("Cache duration (seconds)")]
        public int CacheDuration
        {
            get { return _CacheDuration; }
            set { _CacheDuration = value; }
        }
        #endregion Caching

        #region Menu HTML

        /// <summary>
        /// createMenuBar puts each toolbar control between ItemOpenTag and ItemCloseTag and the
        /// whole bar between MenuOpenTag and MenuCloseTag, so the four settings have to stay
        /// balanced HTML.
        /// </summary>
        private string _MenuOpenTagS = "<div class='SPOC_ToolBar' style='text-align:right;width:100%;border:none'><ul style='float:right;display:table'>";
        [WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("Menu Opening HTML"), WebDescription("Menu Opening HTML"), Category("Menu Html")]
        [DefaultValue("<div class='SPOC_ToolBar' style='text-align:right;width:100%;border:none'><ul style='float:right;display:table'>")]
        public string MenuOpenTag
        {
            get { return this._MenuOpenTagS; }
            set { this._MenuOpenTagS = value; }
        }

        private string _MenuItemTagS = "<li style='display: inline;vertical-align:top;list-style-type:none;padding-right:5px;float:right'>";
        [WebBrowsable(true), Category("Menu Html"), WebDisplayName("Menu item opening HTML"), WebDescription("Menu item opening HTML"), Personalizable(PersonalizationScope.Shared), DefaultValue("<li style='display: inline;vertical-align:top;list-style-type:none;padding-right:5px;float:right'>")]
        public string ItemOpenTag
        {
            get { return this._MenuItemTagS; }
            set { this._MenuItemTagS = value; }
        }

        private string _ItemCloseTagS = "</li>";
        [Category("Menu Html"), WebBrowsable(true), WebDisplayName("Menu Item closing HTML"), WebDescription("Menu Item closing HTML"), DefaultValue("</li>"), Personalizable(PersonalizationScope.Shared)]
        public string ItemCloseTag
        {
            get { return this._ItemCloseTagS; }
            set { this._ItemCloseTagS = value; }
        }

        private string _MenuCloseTagS = "</ul></div>";
        [WebDescription("Menu Closing HTML"), Category("Menu Html"), DefaultValue("</ul></div>"), Personalizable(PersonalizationScope.Shared), WebBrowsable(true), WebDisplayName("Menu Closing HTML")]
        public string MenuCloseTag
        {
            get { return this._MenuCloseTagS; }
            set { this._MenuCloseTagS = value; }
        }
        #endregion Menu HTML

        #endregion Property Settings

        /// <summary>
        /// Produce the SPOC version label
        /// </summary>
        /// <returns></returns>
        private string InfoString()
        {
            // Builds the version prefix followed by query-string pairs: d is the number of chart
            // items, s the data source name, and i the whole days since the recorded install date.
            // Example: 12 items from UserProfile 30 days after install give
            // VERSION_NUMBER_Edition&d=12&s=UserProfile&i=30.
            int chartRows = 0;
            if (OrgChartComponent != null && OrgChartComponent.ChartItems != null)
            {
                chartRows = OrgChartComponent.ChartItems.Count;
            }

            // Convert.ToInt32 rounds the fractional day count to the nearest whole number, so 29.6
            // days counts as 30.
            int daysSinceInstall = Convert.ToInt32((DateTime.Now - InstalledDate).TotalDays);
            return VERSION_NUMBER + "_" + Edition + "&d=" + chartRows + "&s=" + DataSourceType + "&i=" + daysSinceInstall;
        }
        #region Look and Feel Create OrgChart
        /// <summary>
        /// Created on first use with view state and tooltips off and SPOCVersion set to the bare
        /// version. Every later step configures this one instance, and OnPreRender replaces
        /// SPOCVersion with InfoString after binding.
        /// </summary>
        private DataBoundOrganisationChart _orgChartComponent = null;

        internal DataBoundOrganisationChart OrgChartComponent
        {
            get
            {
                if (_orgChartComponent == null)
                {
                    _orgChartComponent = new DataBoundOrganisationChart();
                    _orgChartComponent.EnableViewState = false;
                    _orgChartComponent.EnableToolTip = false;
                    _orgChartComponent.ChartItem.ToolTip = "";
                    _orgChartComponent.AssistantItem.ToolTip = "";
                    _orgChartComponent.StackItem.ToolTip = "";
                    _orgChartComponent.SPOCVersion = VERSION_NUMBER + "_" + Edition;

                }
                return _orgChartComponent;
            }
        }

        /// <summary>
        /// Web part ID plus list URL. The suffixes _SV (start value) and _CSV (export items) form
        /// sibling entries. HttpRuntime.Cache is application-wide, so every request for a part with
        /// the same ID and list uses the same entries.
        /// </summary>
        internal string CacheKey
        {
            get { return this.ID + UrlForList; }
        }
 
        /// <summary>
        /// HTML error text. Any non-empty value stops createOrgChart from data-binding, and makes
        /// Render hide the chart and write the text with a link to the tool pane.
        /// </summary>
        public string GlobalError = string.Empty;
        /// <summary>
        /// Appends the text followed by a line break to the debug output.
        /// </summary>
        public void DebugInformation(string txt)
        {
            _debugInformation.Append(txt + "<br/>");
        }

        /// <summary>
        /// Configures the chart control from the properties, fetches rows, decides the start value
        /// and binds. Order matters: fetchOrgChartData runs first because it sets the UserProfile
        /// keys and, for user profile and directory sources, sets the hidden start node and chart
        /// start value that the start-value checks further down read.
        /// </summary>
        private void createOrgChart()
        {
            // Ae145 - prevent onprerender being called more than once
            if (AlreadyRenderedOrgChart)
                return;

            DataTable chartData = new DataTable();
            GlobalError = string.Empty;
            bool listContainsPersonType = false;

            // chartData may be replaced by a cached table or a source's table; for the Database
            // source it stays the empty table created here.
            fetchOrgChartData(ref chartData, ref listContainsPersonType);

            OrgChartComponent.LineColour = Color.FromKnownColor(LineColour);

            // Handlers are attached each time this runs; the AlreadyRenderedOrgChart guard keeps
            // that to once per request.
            OrgChartComponent.ItemCreated += new OrganisationChartItemEventHandler(oc_ItemCreated);
            OrgChartComponent.ItemPreRender += new OrganisationChartItemEventHandler(oc_ItemPreRender);

            // UserProfile keys were already set in fetchOrgChartData (fixed names or configured
            // ones, depending on FetchMode), so they are not overwritten here.
            if (DataSourceType != DataSourceOptions.UserProfile)
            {
                OrgChartComponent.PrimaryKey = PrimaryKey;
                OrgChartComponent.ParentField = ManagerId;
            }

            OrgChartComponent.NavigationBarSettings.Visible = ShowNavigationBar;

            if (StringUtils.IsSet(NavigateUpImageUrl))
            {
                OrgChartComponent.NavigationBarSettings.NavUpImageUrl = NavigateUpImageUrl;
            }

            if (StringUtils.IsSet(NavigateDownImageUrl))
            {
                OrgChartComponent.NavigationBarSettings.NavDownImageUrl = NavigateDownImageUrl;
            }

            OrgChartComponent.NavigationBarSettings.ShowSelectButton = ShowSelectButton;
            OrgChartComponent.CommandBarSettings.Visible = false;


            OrgChartComponent.AssistantItem.AssistantField = AssistantId;

            OrgChartComponent.AssistantItem.BackgroundImageStyle = AssistantItemBackgroundImageStyle;
            // Templates go through ToHtml with the UseTextile flag before the chart sees them.
            OrgChartComponent.AssistantItem.HtmlTemplate = AssistantItemHtmlTemplate.ToHtml(UseTextile);
            OrgChartComponent.AssistantItem.ImageUrl = AssistantItemImageUrl;
            OrgChartComponent.AssistantItem.LineStyle = AssistantItemLineBorderStyle.ToString();
            OrgChartComponent.AssistantItem.Size = AssistantItemSize;
            OrgChartComponent.AssistantItem.Colour = AssistantItemColour;


            OrgChartComponent.ChartItem.BackgroundImageStyle = ChartItemBackgroundImageStyle;
            OrgChartComponent.ChartItem.HtmlTemplate = ChartItemHtmlTemplate.ToHtml(UseTextile);
            OrgChartComponent.ChartItem.ImageUrl = ChartItemImageUrl;

            // Stacked items start with the chart item's style and raw template; the generated
            // template is copied onto them later when a template style or stacking is on.
            OrgChartComponent.StackItem.BackgroundImageStyle = ChartItemBackgroundImageStyle;
            OrgChartComponent.StackItem.HtmlTemplate = ChartItemHtmlTemplate;
            OrgChartComponent.StackItem.ImageUrl = ChartItemImageUrl;

            // Explicit item sizes are applied only with a custom background image. If creating a
            // Unit throws, the chart item falls back to 60 high by 120 wide.
            if (StringUtils.IsSet(ChartItemImageUrl))
            {
                try
                {
                    OrgChartComponent.ChartItem.ItemStyle.Height = new Unit(ChartItemImageHeight);
                    OrgChartComponent.ChartItem.ItemStyle.Width = new Unit(ChartItemImageWidth);
                    OrgChartComponent.StackItem.ItemStyle.Height = new Unit(ChartItemImageHeight);
                    OrgChartComponent.StackItem.ItemStyle.Width = new Unit(ChartItemImageWidth);
                }
                catch
                {
                    OrgChartComponent.ChartItem.ItemStyle.Height = new Unit(60);
                    OrgChartComponent.ChartItem.ItemStyle.Width = new Unit(120);
                }
            }


            // Same sizing rule for assistants, with the same 60 by 120 fallback.
            if (StringUtils.IsSet(AssistantItemImageUrl))
            {
                try
                {
                    OrgChartComponent.AssistantItem.ItemStyle.Height = new Unit(AssistantItemImageHeight);
                    OrgChartComponent.AssistantItem.ItemStyle.Width = new Unit(AssistantItemImageWidth);
                }
                catch
                {
                    OrgChartComponent.AssistantItem.ItemStyle.Height = new Unit(60);
                    OrgChartComponent.AssistantItem.ItemStyle.Width = new Unit(120);
                }
            }

            // Background images are shown only in Graphical mode; stacked items follow the chart
            // item's setting.
            OrgChartComponent.ChartItem.ShowBackgroundImage = (BackGroundType == BackgroundTypes.Graphical);
            OrgChartComponent.AssistantItem.ShowBackgroundImage = (BackGroundType == BackgroundTypes.Graphical);
            OrgChartComponent.StackItem.ShowBackgroundImage = OrgChartComponent.ChartItem.ShowBackgroundImage;

            // In CSS and None modes items always get explicit sizes, because oc_ItemCreated reads
            // ItemStyle.Height.Value and Width.Value to fill SPOCHEIGHT and SPOCWIDTH.
            if (BackGroundType == BackgroundTypes.CSS || BackGroundType == BackgroundTypes.None)
            {
                try
                {
                    OrgChartComponent.ChartItem.ItemStyle.Height = new Unit(ChartItemImageHeight);
                    OrgChartComponent.ChartItem.ItemStyle.Width = new Unit(ChartItemImageWidth);
                    OrgChartComponent.StackItem.ItemStyle.Height = new Unit(ChartItemImageHeight);
                    OrgChartComponent.StackItem.ItemStyle.Width = new Unit(ChartItemImageWidth);
                }
                catch
                {
                    OrgChartComponent.ChartItem.ItemStyle.Height = new Unit(60);
                    OrgChartComponent.ChartItem.ItemStyle.Width = new Unit(120);
                }

                try
                {
                    OrgChartComponent.AssistantItem.ItemStyle.Height = new Unit(AssistantItemImageHeight);
                    OrgChartComponent.AssistantItem.ItemStyle.Width = new Unit(AssistantItemImageWidth);
                }
                catch
                {
                    OrgChartComponent.AssistantItem.ItemStyle.Height = new Unit(60);
                    OrgChartComponent.AssistantItem.ItemStyle.Width = new Unit(120);
                }
            }

            // Stacked items share the chart item's size and colour.
            OrgChartComponent.ChartItem.Size = ChartItemSize;
            OrgChartComponent.ChartItem.Colour = ChartItemColour;

            OrgChartComponent.StackItem.Size = ChartItemSize;
            OrgChartComponent.StackItem.Colour = ChartItemColour;



            // Display flags are copied straight onto the chart; tooltips are turned off once more
            // here, after the template settings.
            OrgChartComponent.NoDataHtml = NoDataMessage;
            OrgChartComponent.RenderTopDown = RenderTopDown;
            OrgChartComponent.NavigationBarSettings.ShowSelectButton = ShowSelectButton;
            
             
            OrgChartComponent.ShowFrame = ShowFrame;

            OrgChartComponent.HideFirstItem = HideFirstItem;

            OrgChartComponent.HideLines = HideLines;
            OrgChartComponent.EnableToolTip = false;

            if (StringUtils.IsSet(NavigateDownToolTip))
            {
                OrgChartComponent.NavigationBarSettings.NavigateDownToolTip = NavigateDownToolTip;
            }

            if (StringUtils.IsSet(NavigateUpToolTip))
            {
                OrgChartComponent.NavigationBarSettings.NavigateUpToolTip = NavigateUpToolTip;
            }

            // Only a non-blank sort order is applied, so a blank one leaves the chart's own order.
            if (StringUtils.IsSet(_SortOrder))
            {
                OrgChartComponent.SortOrder = _SortOrder;
            }
            
            OrgChartComponent.EnableSmartDraw = UseSmartDraw;

            // Navigation bar position and icon size are fixed here and have no properties of their
            // own.
            OrgChartComponent.NavigationBarSettings.Position = global::OrgChart.Core.CommandBar.NavigationBarPosition.CenterRight;

            OrgChartComponent.NavigationBarSettings.IconSize = global::OrgChart.Core.CommandBar.CommandBarIconSize.Small;

            OrgChartComponent.ShowPrimaryFieldInAutoTemplate = ShowPrimaryKey;


            // AE092 - Template controls
            // if the chart item and assistant item has no html template default one
            PredefinedTemplate pt;
            // With no custom chart template, PredefinedTemplate writes markup onto the chart item
            // from the picture column, visible columns, presence flag, style, item link,
            // background mode, CssDiv, overflow flag and link column. A custom template in CSS
            // mode is wrapped in CssDiv so the placeholders exist.
            if (StringUtils.NotSet(ChartItemHtmlTemplate))
            {
                pt = new PredefinedTemplate(DataSourceType, ChartItemPictureField, ChartItemFieldsToShow, ShowPresenceIndicator, TemplateStyle, ShowItemLink, BackGroundType, CssDiv, TemplateTextOverflow, LinkField);
                pt.CreateTemplateMarkup(OrgChartComponent.ChartItem);
            }
            else
            {
                // 3.6 CSS fix
                if (BackGroundType == BackgroundTypes.CSS)
                {
                    OrgChartComponent.ChartItem.HtmlTemplate = CssDiv + ChartItemHtmlTemplate + "</div>";
                }
            }


            // The SPOCPS class is added to every item kind only when the print button is shown.
            if (ShowPrintLink)
            {
                OrgChartComponent.ChartItem.CssClass = "SPOCPS";
                OrgChartComponent.AssistantItem.CssClass = "SPOCPS";
                OrgChartComponent.StackItem.CssClass = "SPOCPS";
            }
            // The template is HTML-encoded so it appears as text in the debug panel instead of
            // rendering.
            if (DebugMode)
            {
                _debugInformation.AppendFormat("<fieldset><legend>HTML Template</legend>{0}",
                    SPEncode.HtmlEncode(OrgChartComponent.ChartItem.HtmlTemplate));
                _debugInformation.AppendFormat("<hr/>Template Style: {0}</fieldset><br/>", TemplateStyle);
            }

            // The assistant template is generated only when a style is chosen and no custom
            // assistant template is set; stacked items then copy the final chart template.
            if (TemplateStyle != TemplateStyleOptions.None)
            {
                if (StringUtils.NotSet(AssistantItemHtmlTemplate))
                {
                    pt = new PredefinedTemplate(DataSourceType, AssistantItemPictureField, AssistantItemFieldsToShow, ShowPresenceIndicator, TemplateStyle, ShowItemLink, BackGroundType, CssDiv, TemplateTextOverflow, LinkField);
                    pt.CreateTemplateMarkup(OrgChartComponent.AssistantItem);
                }

                OrgChartComponent.StackItem.HtmlTemplate = OrgChartComponent.ChartItem.HtmlTemplate;
            }

            // Stacking the lowest level uses MaxChartDepth as the depth and StackThreshold
            // (default 10) as the number of children needed before a group is stacked.
            if (StackLowerLevel)
            {
                OrgChartComponent.StackItem.ShowStackItems = true;
                OrgChartComponent.StackItem.HtmlTemplate = OrgChartComponent.ChartItem.HtmlTemplate;
                OrgChartComponent.StackItem.StackDepth = MaxChartDepth;
                OrgChartComponent.StackItem.StackThreshold = StackThreshold;
            }

            // A list source with no URL gets a welcome message with a link to the tool pane; the
            // chart build continues, and the list fetch returns null because there is no URL.
            if (DataSourceType == DataSourceOptions.SharePointList && StringUtils.NotSet(UrlForList))
            {
                Label label = new Label();
                label.Text = string.Format("<p>Welcome to Org Chart v{0}</p><p>This Org Chart has not been connected to a data source.</p><p>Click <a href=\"javascript:MSOTlPn_ShowToolPane2('Edit','{1}');\">here</a>  to configure or visit <a href='http://www.product.example/userguide/' target='_blank'>www.product.example/userguide/</a> for the user guide.</p>", VERSION_NUMBER, this.ID);
                this.Controls.Add(label);
            }

            // Auto-formatting and drag and drop are turned off, so only the templates and
            // conditional formatting style items.
            OrgChartComponent.ChartItem.AutoFormatSettings.EnableAutoFormat = false;
            OrgChartComponent.StackItem.AutoFormatSettings.EnableAutoFormat = false;


            OrgChartComponent.DragDrop.Enabled = false;
            OrgChartComponent.ChartItem.ItemStyle.ForeColor = Color.FromKnownColor(TextColour);
            OrgChartComponent.StackItem.ItemStyle.ForeColor = Color.FromKnownColor(TextColour);
            // Read from the backing field; MaxChartDepth returns the same value.
            OrgChartComponent.MaximumDepth = maxChartDepth;


            // A non-empty hidden start node (from navigation, the home button or an earlier fetch)
            // wins and shows the home button. Otherwise, when a query-string parameter name is
            // set, setStartValueFromQueryString tries it on first load; with neither, the home
            // button is hidden.
            if (orgChartStartNode != null && orgChartStartNode.Value != string.Empty)
            {
                OrgChartComponent.StartValue = orgChartStartNode.Value;
                btnShowAll.Visible = ShowHomeButton;
            }
            else if (StringUtils.IsSet(QueryStringField))
            {
                setStartValueFromQueryString(chartData, listContainsPersonType);
            }
            else
            {
                btnShowAll.Visible = false;
            }


            // check if we are trying to open the previous setting on a postback
            // if so reset to the original setting.
            if (this.ViewState[this.ID + "OrgChartComponentLastStartValue"] != null
                    &&
                   OrgChartComponent.StartValue.ToString() == this.ViewState[this.ID + "OrgChartComponentLastStartValue"].ToString()
                )
            {
                if (OrgChartComponent.StartValue.ToString() != "1")
                {
                    OrgChartComponent.StartValue = OrgChartComponent.StartValue;
                }
            }

            // Remembers the chosen start value in view state; btnShowAll_Click and
            // databindOrgChart also write this entry.
            this.ViewState[this.ID + "OrgChartComponentLastStartValue"] = OrgChartComponent.StartValue;


            // AE034 need to set size of inner org chart to the outer datsheet web part size.
            if (!this.Width.IsEmpty)
            {
                // The chart takes the web part's width only when one is set.
                OrgChartComponent.Width = this.Width;
            }



            // DisplayAsTable shows the raw rows instead of the chart. Otherwise the chart is bound
            // only when fetching left GlobalError empty, so a fetch error is shown by Render
            // instead of a broken chart.
            try
            {
                Label lbl = new Label();

                if (DisplayAsTable)
                {
                    GridView g = new GridView();
                    g.ID = ID + "_TV";
                    g.DataSource = chartData;
                    g.DataBind();
                    Controls.Add(g);
                }
                else
                {
                    if (GlobalError.Length == 0)
                    {
                        databindOrgChart();
                    }
                }


                // Debug details are gathered after binding, so they can list the columns of the
                // table the chart actually bound.
                if (DebugMode)
                {
                    buildUpDebugInformation(chartData);
                    lbl.Text = _debugInformation.ToString();
                    Controls.Add(lbl);
                }

            }
            catch (OrgChartException ex)
            {
                // AE044 - Debug information
                Label lbl = new Label();
                Controls.Add(lbl);

                // A message starting with the sort text is reported as an invalid sort order. Any
                // other OrgChartException is reported as a recursive chart, and the raw rows are
                // shown in a grid so the loop between people can be found.
                if (ex.Message.StartsWith("The sort expresion"))
                {
                    lbl.Text = "The Sort Order [" + SortOrder + "] is invalid.  Please correct it and try again.";
                }
                else
                {

                    lbl.Text = "This organisation chart is recursive.";

                    GridView g = new GridView();
                    g.DataSource = chartData;
                    g.DataBind();
                    Controls.Add(g);
                }
            }
            catch (MissingFieldException err)
            {
                // The missing-column text from databindOrgChart becomes GlobalError, which Render
                // writes in place of the chart.
                GlobalError = err.Message;

            }
            catch (Exception ex)
            {
                // Any other failure is shown as its message in a label, and the run is still
                // marked as done below.
                Label lbl = new Label();
                lbl.Text = ex.Message;
                Controls.Add(lbl);
            }

            // AE145 - prevent onprerender being called more than once
            AlreadyRenderedOrgChart = true;
        }

        /// <summary>
        /// Loads the chart rows into dataTable and into the chart's DataSource. For UserProfile it
        /// first sets the key columns; on a suitable postback it returns cached rows; otherwise it
        /// fetches from the chosen source, grafts the second list (except for Database) and caches
        /// the result. Database rows are read later, in databindOrgChart.
        /// </summary>
        private void fetchOrgChartData(ref DataTable dataTable, ref bool listContainsPersonType)
        {

            if (DataSourceType == DataSourceOptions.UserProfile)
            {

                if (!FetchMode)
                {
                    OrgChartComponent.PrimaryKey = "Person";
                    OrgChartComponent.ParentField = "Manager";
                    OrgChartComponent.AssistantItem.AssistantField = "IsAssistant";
                }
                else
                {
                    OrgChartComponent.PrimaryKey = this.PrimaryKey;
                    OrgChartComponent.ParentField = this.ManagerId;
                    OrgChartComponent.AssistantItem.AssistantField = this.AssistantId;
                }
            }




            // try and get the data from the cache first

            bool linkOnPrimaryKey = PrimaryKey.ToLower().Trim().Equals((LinkField.ToLower().Trim()));

            // Cached rows are reused only on a postback that did not come from a navigation arrow,
            // for sources other than Database, outside edit mode, and when the link column is not
            // the key. userNavigated sets UsedNavigationArrow during postback event handling,
            // which runs before OnPreRender reaches this check.
            if (this.Page.IsPostBack && !UsedNavigationArrow && DataSourceType != DataSourceOptions.Database && !InEditMode && !linkOnPrimaryKey)
            {
                // need to check that the cache start value is the same as the org chart start value
                string cacheStartValue = (string)HttpRuntime.Cache.Get(CacheKey + "_SV");

                // AE062 - Not Set StartValue
                bool transitionOK = false;
                // The cached start value must exist and be non-empty. Reuse is then allowed if the
                // hidden start node is blank, or equal to it ignoring case and slash direction:
                // 'DOM/jane' matches a cached 'dom\jane'.
                if (cacheStartValue != null && cacheStartValue.Length > 0)
                {
                    transitionOK = StringUtils.NotSet(orgChartStartNode.Value)
                                    ||
                                    orgChartStartNode.Value.ToLower().Replace('\\', '/').Equals(cacheStartValue.ToLower().Replace('\\', '/'));
                }

                // A person chosen in the picker or sent by a connected start provider means a
                // different start, so the cache is skipped even when the start values match.
                if (transitionOK && !UsedStartProvider && !UsedPeoplePicker)
                {
                    dataTable = (DataTable)HttpRuntime.Cache.Get(CacheKey);
                    if (dataTable != null)
                    {
                        OrgChartComponent.DataSourceID = string.Empty;
                        OrgChartComponent.DataSource = dataTable;
                        return;
                    }
                }
            }

            // In edit mode both the data and start-value entries are dropped, so changed
            // properties take effect on the next fetch.
            if (InEditMode)
            {
                // need to empty the cache if any of the properties are changed
                HttpRuntime.Cache.Remove(CacheKey);
                HttpRuntime.Cache.Remove(CacheKey + "_SV");
            }

            DataRules dataRules;
            // The list path handles its own caching and rules; the directory path resolves its own
            // start value; the user profile path resolves its start value in
            // bindOrgChartToUserProfiles.
            if (DataSourceType == DataSourceOptions.SharePointList)
            {
                fetchDataFromSharePointList(ref dataTable, ref listContainsPersonType);
            }
            else if (DataSourceType == DataSourceOptions.ActiveDirectory)
            {
                dataTable = fetchDataTableFromActiveDirectory();
            }
            else if (DataSourceType == DataSourceOptions.UserProfile)
            {
                // Rows from the user profile service go through DataRules, and the source is
                // flagged as holding person keys so setStartValueFromQueryString keeps its own
                // start value only when a row key matches.
                dataRules = new DataRules(DataFilterExclusionRules, DataFilterInclusionRules, ExtendedLineRules, ExcludeFromSmartDrawRules, HtmlFormatRules, TruncateRules, SubstringRules, DataFilterBlankFields);
                dataTable = dataRules.Table(bindOrgChartToUserProfiles());
                listContainsPersonType = true;
            }

            // Clears any DataSourceID set for the SqlDataSource in CreateChildControls, because
            // the chart is given a DataSource object directly.
            OrgChartComponent.DataSourceID = string.Empty;

            // graft on another list if specified
            ListGrafter lg = new ListGrafter(SecondListUrl, this);
            // Any exception from grafting is added to GlobalError, which stops the chart being
            // bound in createOrgChart.
            try
            {
                // a database query is read, and grafted, in databindOrgChart
                DataTable modifiedTable = DataSourceType == DataSourceOptions.Database ? dataTable : lg.Graft(dataTable, SecondListJoinField);
                OrgChartComponent.DataSource = modifiedTable;

                // The grafted table is cached with a sliding expiry of ten times CacheDuration; a
                // later postback may reuse it through the check above.
                if (CacheDuration > 0)
                {
                    // AE066 - Cache for ten times as much as need for launchpad effect.
                    HttpRuntime.Cache.Insert(CacheKey, modifiedTable, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(CacheDuration * 10));
                }
            }
            catch (Exception ex)
            {
                GlobalError += "<br/>" + ex.Message;
            }
        }

        /// <summary>
        /// Sets up a SharePointListHelper with the default photo, link and postback details, then
        /// gets the list table either through the CacheKey entry (EnableCaching) or fresh.
        /// GlobalError is passed in and read back so the helper can add to it.
        /// </summary>
        private void fetchDataFromSharePointList(ref DataTable dataTable, ref bool listContainsPersonType)
        {
            // load the site list

            SharePointListHelper splh = new SharePointListHelper();
            splh.DefaultPhoto = this.DefaultPhotoUrl;
            splh.ClassId = orgChartPanelPrimaryKeyValue.ClientID;
            splh.JavaScriptPostBackCommand = PostBackStr;
            splh.PrimaryKey = PrimaryKey;
            splh.ManagerId = managerId;
            splh.LinkField = LinkField;
            splh.PersonLink = PersonLink;
            splh.GlobalError = GlobalError;
            splh.IncludeIDColumn = IncludeIDColumn;

            // AE100 - Perf tune
            // Tune the caching a little.  would expect cache to be very quick.
            // AE120 - Min
            DateTime started = DateTime.Now;
            // Rows are cached only when the result is non-empty, with a sliding expiry of
            // CacheDuration seconds; an empty or null result is fetched again on each request.
            if (EnableCaching)
            {
                _debugInformation.Append("Data from cache (" + CacheKey + ")");
                dataTable = (DataTable)HttpRuntime.Cache.Get(CacheKey);
                if (dataTable == null)
                {
                    _debugInformation.Append("Loaded Cache");
                    dataTable = fetchDataTableFromSharePointListHelper(splh);

                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        HttpRuntime.Cache.Insert(CacheKey, dataTable, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(CacheDuration));
                    }
                }

            }
            else
            {
                // With caching off the entry is removed after a fresh fetch, so a later switch to
                // caching starts from current data.
                dataTable = fetchDataTableFromSharePointListHelper(splh);
                HttpRuntime.Cache.Remove(CacheKey);
            }

            TimeSpan elapsed = DateTime.Now - started;

            // Uses the Seconds and Milliseconds parts of the elapsed time, so 1.25 seconds is
            // logged as 1:250.
            _debugInformation.Append("<hr/>Time : " + elapsed.Seconds + ":" + elapsed.Milliseconds + "<hr/>");
            // The helper reports whether the list holds person-type keys; createOrgChart passes
            // that on to setStartValueFromQueryString.
            listContainsPersonType = splh.ListContainstPersonType;
            GlobalError = splh.GlobalError;
        }

        /// <summary>
        /// Runs the directory query inside SPSecurity.RunWithElevatedPrivileges and resolves the
        /// start value there, then adds panel links to the result outside the elevated block.
        /// Errors from the query go into GlobalError, and an empty table is returned if nothing was
        /// read.
        /// </summary>
        private DataTable fetchDataTableFromActiveDirectory()
        {
            // AE166 We need to elevate privileges before accessing the directory
            DataTable dt = new DataTable();
            SPSecurity.RunWithElevatedPrivileges( () => {

                // Blank key settings default to the column names Person and ManagerId for the
                // directory source.
                string primaryKeyField = StringUtils.IsSet(PrimaryKey) ? PrimaryKey : "Person";
                string managerField = StringUtils.IsSet(ManagerId) ? ManagerId : "ManagerId";

                ActiveDirectorySource ads = new ActiveDirectorySource()
                {
                    PrimaryKey = primaryKeyField,
                    ManagerId = managerField
                };

                ads.ManagerFilter = this.ManagerFilter;
                ads.ManagerADField = this.ManagerADField;
                ads.AssistantId = this.AssistantId;
                if (StringUtils.IsSet(InitialLDAPPath))
                {
                    ads.InitialLDAPPath = InitialLDAPPath;
                }

                // First guess: the configured or query-string value. If blank, the current user's
                // claim login is decoded to its plain value, or the raw login name is used if
                // decoding throws.
                string startValue = GetStartValue;
                if (StringUtils.NotSet(startValue))
                {
                    try
                    {
                        startValue = SPClaimProviderManager.Local.DecodeClaim(SPContext.Current.Web.CurrentUser.LoginName).Value;
                    }
                    catch
                    {
                        startValue = SPContext.Current.Web.CurrentUser.LoginName;
                    }
                }

                // Tracks whether a source of higher priority already supplied the start value. The
                // checks below run in order: people picker, start provider, hidden start node on
                // postback, query string, configured StartValue, then the current user.
                bool startValueNotSet = true;

                # region Get Start Value

                // Every failure in this block, including the 'Not Set Start Value' exception, is
                // caught by the empty catch below, leaving startValue as computed so far and the
                // chart's start value unchanged.
                try
                {
                    SPSite site = SPControl.GetContextSite(HttpContext.Current);
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPUser currentUser = web.CurrentUser;

                        if (DebugMode)
                        {
                            _debugInformation.Append("<br/>Binding to ActiveDirectorySource");                        
                            _debugInformation.Append("<br/>Current User:" + currentUser.LoginName + "[" + currentUser.Name + "]");
                            if (StringUtils.NotSet(currentUser.LoginName))
                            {
                                _debugInformation.Append("<br/>LoginName not set");
                            }
                        }



                        // Extract the hidden field containg the value of the people picker
                        if (UsedPeoplePicker && !UsedNavigationArrow)
                        {
                            // The picker is single-select, so the first resolved entity is the
                            // chosen person.
                            PickerEntity pe = (PickerEntity)_PeopleEditor.ResolvedEntities[0];
                            startValue = pe.Key;
                            startValueNotSet = false;
                        }

                        // Ae121 - Use startable from another web part
                        // Historical 3.5 April 2011
                        if (startValueNotSet && UsedStartProvider && !UsedNavigationArrow)
                        {
                            // Only used when the picker supplied nothing and no navigation arrow
                            // was clicked.
                            startValue = _SPOCStartProvider.StartValue;
                            startValueNotSet = false;
                        }


                        // Extract the hidden field containg the value of the chart tree start point
                        if (startValueNotSet && Page.IsPostBack && StringUtils.IsSet(orgChartStartNode.Value))
                        {
                            // On postback the hidden start node keeps the person the user last
                            // navigated to.
                            startValue = orgChartStartNode.Value;
                            startValueNotSet = false;
                        }

                        // A query-string value is also written to the hidden start node, so later
                        // postbacks keep it without reading the query string again.
                        if (startValueNotSet && !string.IsNullOrEmpty(QueryStringField))
                        {
                            string qs = Page.Request.QueryString[QueryStringField];
                            qs = HttpUtility.UrlDecode(qs);
                            if (qs != null && qs.Trim().Length > 0)
                            {
                                startValueNotSet = false;
                                startValue = qs;
                                orgChartStartNode.Value = qs;
                            }
                        }

                        // getUserSetStartValue turns [me] or {me} into the current user's login.
                        if (startValueNotSet && StringUtils.IsSet(GetStartValue))
                        {
                            startValueNotSet = false;
                            startValue = getUserSetStartValue();
                        }


                        // only the first posting back get the start node from current user
                        // otherwise we will end up in infinte recursion
                        if ((startValueNotSet && !Page.IsPostBack)
                            ||
                            (startValueNotSet && Page.IsPostBack && StringUtils.NotSet(orgChartStartNode.Value) && !UsedNavigationArrow))
                        {
                            startValueNotSet = false;
                            // Keeps the value found before this region; the current user's login
                            // is filled in only when that is still empty.
                            if (string.IsNullOrEmpty(startValue))
                            {
                                try
                                {
                                    startValue = SPClaimProviderManager.Local.DecodeClaim(currentUser.LoginName).Value ?? HttpContext.Current.User.Identity.Name;
                                }
                                catch
                                {
                                    startValue = HttpContext.Current.User.Identity.Name;
                                }
                            }
                        }

                        // The last fallback takes the hidden start node, even when it is blank.
                        if (startValueNotSet)
                        {
                            startValue = orgChartStartNode.Value;
                            startValueNotSet = false;
                        }


                        // In edit or invalid form mode a blank start value falls back to the
                        // current user, so the chart still shows something while the page is being
                        // configured.
                        if (StringUtils.NotSet(startValue))
                        {
                            if (SPContext.Current.FormContext.FormMode == SPControlMode.Edit
                                ||
                                SPContext.Current.FormContext.FormMode == SPControlMode.Invalid)
                            {
                                if (StringUtils.NotSet(startValue))
                                {
                                    try
                                    {
                                        startValue = SPClaimProviderManager.Local.DecodeClaim(currentUser.LoginName).Value ?? HttpContext.Current.User.Identity.Name;
                                    }
                                    catch
                                    {
                                        startValue = HttpContext.Current.User.Identity.Name;
                                    }
                                }

                                startValueNotSet = false;
                            }
                        }
                        # endregion Get Start Value
                        // Cannot be reached with the flag still set, because the fallback above
                        // always clears it; the check guards against a future branch that leaves
                        // it set.
                        if (startValueNotSet)
                        {
                            throw new Exception("Not Set Start Value");
                        }


                        // Slashes become backslashes for the chart, so 'dom/jane' is stored as
                        // 'dom\jane', while the hidden field keeps the value as entered.
                        OrgChartComponent.StartValue = startValue.Replace('/', '\\');
                        orgChartStartNode.Value = startValue;
                    }
                }
                catch
                {
                }

                // The hierarchy is read from startValue down MaxChartDepth levels and then
                // filtered by DataRules; any error is appended to GlobalError rather than thrown.
                DataRules dataRules;

                try
                {

                    dataRules = new DataRules(DataFilterExclusionRules, DataFilterInclusionRules, ExtendedLineRules, ExcludeFromSmartDrawRules, HtmlFormatRules, TruncateRules, SubstringRules, DataFilterBlankFields);
                    dt = dataRules.Table(ads.GetHierarchy(startValue, MaxChartDepth));
                }
                catch (Exception ex)
                {
                    GlobalError += ex.Message;
                }

            });

            // Link columns are rewritten outside the elevated block, using the panel's hidden
            // field ID and PostBackStr.
            generatePanelLinksForDataTable(dt);

            return dt;

        }

        /// <summary>
        /// True only when the picker exists, is enabled in settings and has a resolved entity.
        /// </summary>
        private bool UsedPeoplePicker
        {
            get
            {
                return _PeopleEditor != null && ShowPeoplePicker && _PeopleEditor.ResolvedEntities.Count > 0;
            }
        }

        /// <summary>
        /// True when a start-value provider is connected and has sent something other than the
        /// sentinel string that buildUpDebugInformation reports as 'No Value Sent'.
        /// </summary>
        private bool UsedStartProvider
        {
            get
            {
                return _SPOCStartProvider != null && !_SPOCStartProvider.StartValue.Equals("[[{{-");
            }
        }

        /// <summary>
        /// With the view selector on, the URL is '/' plus the selected value, so a selected value
        /// 'X' becomes '/X'; an empty selection gives '/', which falls back to UrlForList. The
        /// string is therefore never blank in that mode, and null is returned only when the
        /// selector is off and UrlForList is blank.
        /// </summary>
        private DataTable fetchDataTableFromSharePointListHelper(SharePointListHelper splh)
        {
           // Ae147 - Get List URL from the view selector
            string shareListUrl = ShowViewSelector ? "/" + ViewSelectorDropDown.SelectedValue : UrlForList;
            if (StringUtils.NotSet(shareListUrl))
                return null;

            // AE134 - Was a bug - if the Selected value equals "/" then we need to pass the complete URL in
            if (shareListUrl.Equals("/"))
                shareListUrl = UrlForList;

            // The list rows, including the item link text, pass through DataRules before caching
            // or display.
            DataRules dataRules = new DataRules(DataFilterExclusionRules, DataFilterInclusionRules, ExtendedLineRules, ExcludeFromSmartDrawRules, HtmlFormatRules, TruncateRules, SubstringRules, DataFilterBlankFields);
            return dataRules.Table(splh.GetDataTable(shareListUrl, true, ShowItemLinkText));
        }

        /// <summary>
        /// Built anew on each user profile fetch and kept so later stages of the request can reach
        /// it.
        /// </summary>
        UserProfileSource _userProfileSource = null;
        private DataTable bindOrgChartToUserProfiles()
        {
            #region DataSource
            // Uses the same priority as the directory source, except that the configured
            // StartValue is checked before the query string and is used only if
            // UserProfileSource.UserExists confirms it. On first load with nothing else set, the
            // chart starts at the current user's manager. Any exception returns null with a
            // detailed GlobalError.
            bool startValueNotSet = true;
            string startValue = string.Empty;

            // start point will be picked up from here

            try
            {
                SPSite site = SPControl.GetContextSite(HttpContext.Current);
                using (SPWeb web = site.OpenWeb())
                {
                    SPUser currentUser = web.CurrentUser;
                    if (DebugMode)
                    {
                        _debugInformation.Append("<br/>Binding to UserProfileSource");
                        _debugInformation.Append("<br/>Current User:" + currentUser.LoginName + "[" + currentUser.Name + "]");
                        if (string.IsNullOrEmpty(currentUser.LoginName))
                        {
                            _debugInformation.Append("<br/>LoginName not set");
                        }
                    }



                    // Extract the hidden field containg the value of the people picker
                    if (_PeopleEditor != null && ShowPeoplePicker && _PeopleEditor.ResolvedEntities.Count > 0 && !UsedNavigationArrow)
                    {
                        // Same single-select picker rule as the directory path: the first resolved
                        // entity is the start.
                        PickerEntity pe = (PickerEntity)_PeopleEditor.ResolvedEntities[0];
                        startValue = pe.Key;
                        startValueNotSet = false;
                    }

                    // Ae121 - Use startable from another web part
                    // Historical 3.5 April 2011
                    if (startValueNotSet && _SPOCStartProvider != null && !_SPOCStartProvider.StartValue.Equals("[[{{-") && !UsedNavigationArrow)
                    {
                        startValue = _SPOCStartProvider.StartValue;
                        startValueNotSet = false;
                    }


                    // Extract the hidden field containg the value of the chart tree start point
                    if (startValueNotSet && Page.IsPostBack && StringUtils.IsSet(orgChartStartNode.Value))
                    {
                        // On postback the hidden start node keeps the last navigated person.
                        startValue = orgChartStartNode.Value;
                        startValueNotSet = false;
                    }

                    if (startValueNotSet && StringUtils.IsSet(GetStartValue))
                    {
                        startValueNotSet = false;
                        // A configured user who is not in the user profile store is replaced by
                        // the current user's decoded login, or the identity name when decoding
                        // yields null; the debug text notes the swap.
                        if (UserProfileSource.UserExists(getUserSetStartValue()))
                        {
                            startValue = getUserSetStartValue();
                        }
                        else
                        {
                            if (DebugMode)
                            {
                                _debugInformation.AppendFormat("</br>User Start Value [{0}] does not exist.  Using {1}",GetStartValue,currentUser.LoginName);
                            }
                            startValue = SPClaimProviderManager.Local.DecodeClaim(currentUser.LoginName).Value ?? HttpContext.Current.User.Identity.Name;
                        }
                    }

                    if (startValueNotSet && !string.IsNullOrEmpty(QueryStringField))
                    {
                        string qs = Page.Request.QueryString[QueryStringField];
                        qs = HttpUtility.UrlDecode(qs);
                        if (qs != null && qs.Trim().Length > 0)
                        {
                            startValueNotSet = false;
                            startValue = qs;
                            orgChartStartNode.Value = qs;
                        }
                    }

                    // only the first posting back get the start node from current user
                    // otherwise we will end up in infinte recursion
                    if ((startValueNotSet && !Page.IsPostBack)
                        ||
                        (startValueNotSet && Page.IsPostBack && StringUtils.NotSet(orgChartStartNode.Value) && !UsedNavigationArrow))
                    {
                        // Starts at the current user's manager when one is found; otherwise at the
                        // current user.
                        startValueNotSet = false;
                        startValue = UserProfileSource.GetManagersLoginId(this.Page,currentUser.LoginName);
                        if (string.IsNullOrEmpty(startValue))
                        {
                            startValue = SPClaimProviderManager.Local.DecodeClaim(currentUser.LoginName).Value ?? HttpContext.Current.User.Identity.Name;
                        }
                    }

                    // Last fallback: the hidden start node as it stands.
                    if (startValueNotSet)
                    {
                        startValue = orgChartStartNode.Value;
                        startValueNotSet = false;
                    }



                    // In edit or invalid form mode a blank start value falls back to the manager,
                    // then the current user, as on first load.
                    if (string.IsNullOrEmpty(startValue))
                    {
                        if (SPContext.Current.FormContext.FormMode == SPControlMode.Edit ||
                            SPContext.Current.FormContext.FormMode == SPControlMode.Invalid)
                        {
                            startValue = UserProfileSource.GetManagersLoginId(this.Page, currentUser.LoginName);
                            if (string.IsNullOrEmpty(startValue))
                            {
                                startValue = SPClaimProviderManager.Local.DecodeClaim(currentUser.LoginName).Value ?? HttpContext.Current.User.Identity.Name;
                            }
                            startValueNotSet = false;
                        }
                    }

                    // Unlike the directory path, this exception reaches the catch below and
                    // becomes GlobalError, and null is returned.
                    if (startValueNotSet)
                    {
                        throw new Exception("Not Set Start Value");
                    }


                    // Always dynamically calculate the start point.                
                    _userProfileSource = new UserProfileSource(startValue, _debugInformation, this.Page, MaxChartDepth, PersonLink, LinkField, orgChartPanelPrimaryKeyValue.ClientID, PostBackStr, ChartItemFieldsToShow, AssistantItemFieldsToShow, this);
                    // Slashes become backslashes for the chart, so 'dom/jane' becomes 'dom\jane';
                    // the hidden field keeps the original text for the next postback.
                    OrgChartComponent.StartValue = startValue.Replace('/', '\\');
                    orgChartStartNode.Value = startValue;

                    DateTime started = DateTime.Now;
                    // Reading UserProfileTable is what the timing measures, so the debug text
                    // reads, for example, 'returned 35 rows in 1.2s'.
                    DataTable dt = _userProfileSource.UserProfileTable;
                    if (DebugMode)
                    {
                        _debugInformation.Append("<br/>Calculated StartValue as :" + startValue);
                        if (dt != null)
                        {
                            TimeSpan elapsed = DateTime.Now.Subtract(started);
                            _debugInformation.AppendFormat("<br/>UserProfileSource returned {0} rows in {1}s", dt.Rows.Count, elapsed.TotalSeconds);
                        }
                        else
                        {
                            _debugInformation.Append("<br/>UserProfileSource returned no results");
                        }
                    }
                    return dt;

                }
            }
            catch (Exception ex)
            {
                // The error includes the message, the stack trace and all debug text gathered so
                // far; Render writes it in place of the chart.
                GlobalError = "SharePoint Org Chart could not connect to User Profile Service<BR/>"
                        + ex.Message + "<br/>"
                        + ex.StackTrace + "<br/>" +
                        "Debug Information<hr/>" + _debugInformation.ToString() + "<br/>";
                return null;
            }
            #endregion DataSource

        }


        /// <summary>
        /// Uses the chart's own DataTable when it has one, otherwise the passed table. Each column
        /// is listed with the first row's value HTML-encoded, or 'No Value' when the table is empty
        /// or the value is blank, followed by the general settings and version details.
        /// </summary>
        private void buildUpDebugInformation(DataTable table)
        {
            DataTable dt = (OrgChartComponent.DataTable == null) ? table : OrgChartComponent.DataTable;

            if (dt != null)
            {
                _debugInformation.Append("<fieldset><legend>Available Fields</legend>");
                foreach (DataColumn dc in dt.Columns)
                {
                    _debugInformation.Append("<b>" + dc.ColumnName);
                    _debugInformation.Append("</b> : [");
                    string txt = "No Value";
                    if (dt.Rows.Count > 0)
                    {
                        // Only the first row is sampled, so a column can show 'No Value' even when
                        // later rows have data.
                        string data = dt.Rows[0][dc].ToString();
                        txt = HttpUtility.HtmlEncode(StringUtils.IsSet(data) ? data : "No Value");
                    }
                    _debugInformation.Append(txt);
                    _debugInformation.Append("]<br />");
                }
                _debugInformation.Append("</fieldset><br/>");
            }
            else
            {
                _debugInformation.Append("<br/>No Fields Available.");
            }

            // The row count is zero when no table is available.
            int debugrows = (dt == null) ? 0 : dt.Rows.Count;

            _debugInformation.Append("<fieldset><legend>General Information</legend>");
            _debugInformation.Append("Data Source: " + DataSourceType.ToString());
            _debugInformation.Append("<br/>Link Field: " + LinkField);
            _debugInformation.Append("<br/>Assistant Field: " + AssistantId);
            _debugInformation.Append("<br/>Row Count: " + debugrows);
            _debugInformation.Append("<br/>Start Value: " + HttpUtility.HtmlEncode(Convert.ToString(OrgChartComponent.StartValue)));
            _debugInformation.Append("<br/>PrimaryKey Field: " + OrgChartComponent.PrimaryKey);
            _debugInformation.Append("<br/>ParentKey Field: " + OrgChartComponent.ParentField);
            _debugInformation.Append("<br/>Max Depth: " + OrgChartComponent.MaximumDepth);
            // Reports the start provider as not connected, connected without a value (the sentinel
            // string), or connected with the value it sent.
            if (_SPOCStartProvider != null)
            {
                if (_SPOCStartProvider.StartValue.Equals("[[{{-"))
                {
                    _debugInformation.Append("<br/>SPOC Start Provider: No Value Sent");
                }
                else
                {
                    _debugInformation.Append("<br/>SPOC Start Provider:  [" + _SPOCStartProvider.StartValue + "]");
                }
            }
            else
            {
                _debugInformation.Append("<br/>SPOC Start Provider: Not Connected");
            }
            // Rounded whole days since the recorded install date, shown next to that date in the
            // version panel.
            int numberOfDays = Convert.ToInt32((DateTime.Now - InstalledDate).TotalDays);
            _debugInformation.AppendFormat("</fieldset><br/><fieldset><legend>Version {0}</legend>(c) 2008 - {1} DorneRel Ltd", VERSION_NUMBER, DateTime.Now.Year);
            _debugInformation.Append(
                string.Format(
                "<br />Web Part Version: {0} <br/>User Profiles: {1}<br/>SharePoint Version: {4}<br/>.NET Version: {5}<br/>OS Version: {6} </br>Installation Date: {2} ({3} days)</fieldset>",
                Edition, "Yes", InstalledDate, numberOfDays, SPFarm.Local.BuildVersion, System.Environment.Version, System.Environment.OSVersion.Version));
        }

        /// <summary>
        /// Runs only on first load. Sources without person keys take the query-string value as is;
        /// then the rows are scanned, ignoring case and with '/' turned into '\', for a key equal
        /// to the value or ending with '\' plus it. Example: ?SPOCSD=jane matches row key
        /// 'DOM\Jane', and the start value becomes 'dom\jane'.
        /// </summary>
        private void setStartValueFromQueryString(DataTable dt, bool listContainsPersonType)
        {
            // read query string
            if (!Page.IsPostBack)
            {
                string qs = Page.Request.QueryString[QueryStringField];
                qs = HttpUtility.UrlDecode(qs);
                if (StringUtils.IsSet(qs))
                {
                    if (!listContainsPersonType)
                    {
                        OrgChartComponent.StartValue = qs;
                    }
                    // person keys are written domain/user in the chart's links
                    qs = qs.ToLower().Replace('/', '\\');

                    // if only the username is set search (ends with) on the set table
                    foreach (DataRow dr in dt.Rows)
                    {
                        // The first matching row wins; the start value takes the lower-cased key.
                        if (dr[OrgChartComponent.PrimaryKey] != null)
                        {
                            string rowKey = Convert.ToString(dr[OrgChartComponent.PrimaryKey]).ToLower();
                            if (rowKey == qs || rowKey.EndsWith("\\" + qs))
                            {
                                OrgChartComponent.StartValue = rowKey;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies start-value overrides in order, later ones winning: row connection, start
        /// provider, configured or [me] value on first load, then the people picker for UserProfile
        /// and Database. It then turns slashes into backslashes, loads Database rows, checks the
        /// key columns (throwing MissingFieldException) and binds, retrying once with an automatic
        /// top node if nothing was drawn.
        /// </summary>
        private void databindOrgChart()
        {
            if (_rowFromRowProvider != null && !UsedNavigationArrow)
            {
                // Provider columns are looked up by their XML-encoded names, so spaces appear as
                // _x0020_.
                string encodedField = string.IsNullOrEmpty(RowProviderConnectionField) ? System.Xml.XmlConvert.EncodeName(PrimaryKey) : System.Xml.XmlConvert.EncodeName(RowProviderConnectionField);
                // A missing column leaves the start value unchanged; in debug mode the valid
                // provider columns are listed with their names decoded.
                if (_rowFromRowProvider.Row.Table.Columns.Contains(encodedField))
                {
                    OrgChartComponent.StartValue = Convert.ToString(_rowFromRowProvider[encodedField]);
                    DebugInformation(string.Format("Got Start Value <b>[{0}]</b> From Data Row Connection<hr/>{1}<hr/>", OrgChartComponent.StartValue, _rowProvider.ToString()));
                }
                else
                {
                    if (DebugMode)
                    {
                        _debugInformation.Append("Tried to set start point from Data Row Connection.  But provider list does not contain field <b>" + PrimaryKey + "</b><br/>Valid fields are : ");
                        string separator = "";
                        foreach (DataColumn dc in _rowFromRowProvider.Row.Table.Columns)
                        {
                            _debugInformation.AppendFormat("{0}{1} ", separator, System.Xml.XmlConvert.DecodeName(dc.ColumnName));
                            separator = ",";
                        }
                        _debugInformation.Append("<hr/>");
                    }
                }
            }

            // A start provider overrides the row connection unless a navigation arrow was used or
            // it sent nothing or the sentinel string.
            if (_SPOCStartProvider != null && !UsedNavigationArrow && StringUtils.IsSet(_SPOCStartProvider.StartValue) && !_SPOCStartProvider.StartValue.Equals("[[{{-"))
            {
                OrgChartComponent.StartValue = _SPOCStartProvider.StartValue;
            }


            // a start value from the query string was set by setStartValueFromQueryString, unless it is [me]
            if (StringUtils.IsSet(GetStartValue) && (GetStartValue == StartValue || getUserSetStartValue() != GetStartValue) && !UsedNavigationArrow && !Page.IsPostBack)
            {
                // Applies on first load when the value came from the StartValue property, or when
                // [me] or {me} resolves to a different value. Example: StartValue 'dom\boss' with
                // no query string is applied; ?SPOCSD=jane is skipped, being handled by
                // setStartValueFromQueryString; ?SPOCSD=[me] is applied as the current user's
                // login.
                OrgChartComponent.StartValue = getUserSetStartValue();
                this.ViewState[this.ID + "OrgChartComponentLastStartValue"] = GetStartValue;
            }


            // For the list and directory sources the picked person was already handled during the
            // fetch, so only UserProfile and Database override here.
            if (UsedPeoplePicker && !UsedNavigationArrow)
            {
                if (DataSourceType == DataSourceOptions.UserProfile || DataSourceType == DataSourceOptions.Database)
                {
                    PickerEntity pe = (PickerEntity)_PeopleEditor.ResolvedEntities[0];
                    OrgChartComponent.StartValue = pe.Key;
                }
            }

            // Convert.ToString gives an empty string for a null start value, so Contains still
            // works when none is set. 'dom/jane' becomes 'dom\jane'.
            string startVal = Convert.ToString(OrgChartComponent.StartValue);
            if (startVal.Contains("/"))
            {
                OrgChartComponent.StartValue = startVal.Replace("/", "\\");
            }



            DataTable dt;

            // Database rows come from the SqlDataSource built in CreateChildControls, then pass
            // through DataRules, panel link generation and grafting; a grafting error is added to
            // GlobalError.
            if (DataSourceType == DataSourceOptions.Database)
            {
                DataView dv = (DataView)_sqlDataSource.Select(new DataSourceSelectArguments());
                dt = dv.ToTable();

                // Built here because the Database path in fetchOrgChartData skips grafting.
                ListGrafter lg = new ListGrafter(SecondListUrl, this);

                DataRules dataRules = new DataRules(DataFilterExclusionRules, DataFilterInclusionRules, ExtendedLineRules, ExcludeFromSmartDrawRules, HtmlFormatRules, TruncateRules, SubstringRules, DataFilterBlankFields);
                dt = dataRules.Table(dt);
                generatePanelLinksForDataTable(dt);
                try
                {
                    OrgChartComponent.DataSource = lg.Graft(dt, SecondListJoinField);
                }
                catch (Exception ex)
                {
                    GlobalError += "<br/>" + ex.Message;
                }
                OrgChartComponent.DataSourceID = string.Empty;
            }
            else
            {
                dt = OrgChartComponent.DataSource as DataTable;
            }

            string error = string.Empty;
            // Messages use list wording by default and are replaced for the Database and Active
            // Directory sources.
            string primaryKeyError = @"The SharePoint List does not contain the <b>Primary Key</b> field <b>{0}</b>";
            string managerError = @"<br/>The SharePoint List does not contain the <b>Manager</b> field <b>{0}</b>";

            if (DataSourceType == DataSourceOptions.Database)
            {
                primaryKeyError = @"The database query does not return the <b>Primary Key</b> field <b>{0}</b>";
                managerError = @"<br/>The database query does not return the <b>Manager</b> field <b>{0}</b>";
            }
            if (DataSourceType == DataSourceOptions.ActiveDirectory)
            {
                managerError = @"<br/>The selected user does not have a <b>Manager</b> field set in Active Directory.";
            }

            // Errors accumulate, so several can be reported at once: a missing key column plus a
            // manager column equal to the key gives both messages. When the table is null no check
            // runs.
            if (dt != null)
            {
                if (StringUtils.NotSet(OrgChartComponent.PrimaryKey))
                {
                    error = "The <b>Primary Key</b> must be set in the <b>Data Sources</b> configuration section<br/>";
                }
                else if (!dt.Columns.Contains(OrgChartComponent.PrimaryKey))
                {
                    error = string.Format(primaryKeyError, OrgChartComponent.PrimaryKey);
                }

                if (StringUtils.NotSet(OrgChartComponent.ParentField))
                {
                    error += "The <b>Manager Field</b> must be set in the <b>Data Sources</b> configuration section<br/>";
                }
                else if (!dt.Columns.Contains(OrgChartComponent.ParentField))
                {
                    error += string.Format(managerError, OrgChartComponent.ParentField);
                }

                // The key and manager columns are compared ignoring case, so 'Person' and 'person'
                // count as the same column.
                if (OrgChartComponent.ParentField != null && OrgChartComponent.PrimaryKey != null && OrgChartComponent.PrimaryKey.ToLower().Equals(OrgChartComponent.ParentField.ToLower()))
                {
                    error += "<br/>The <b>Manager Field</b> must not be the same as the <b>Primary Key</b>";
                }

                // Apart from Active Directory, the error ends with a hint to fix the column names.
                if (StringUtils.IsSet(error))
                {
                    if (DataSourceType != DataSourceOptions.ActiveDirectory)
                    {
                        error += "<br/><br/>Please correct the fieldname(s) in the <b>Data Sources</b> property section.";
                    }

                    // The data source is cleared before throwing, so the chart keeps no partly
                    // valid data; createOrgChart turns the exception into GlobalError.
                    OrgChartComponent.DataSourceID = string.Empty;
                    OrgChartComponent.DataSource = null;
                    throw new MissingFieldException(error);
                }
            }


            // Calulate start node
            // AE087
            object startValueObject;
            if (dt != null)
            {
                SPOCAutoStart sas = new SPOCAutoStart(OrgChartComponent.PrimaryKey, OrgChartComponent.ParentField, dt);
                startValueObject = sas.StartValue;
            }

            dataBindOrgChartComponent();

            // If binding drew no items although the table has rows, for example because the start
            // value matches no key, AutoStart works out a start node from the key and parent
            // columns, and binding runs a second and final time.
            if (OrgChartComponent.DataTable != null && OrgChartComponent.ChartItems.Count == 0 && OrgChartComponent.DataTable.Rows.Count > 0)
            {
                // Null start node second chance
                // AE090
                AutoStart autoStartSecondChance = new AutoStart(OrgChartComponent.PrimaryKey, OrgChartComponent.ParentField, OrgChartComponent.DataTable);
                DebugInformation("<br/>The StartValue [" + HttpUtility.HtmlEncode(Convert.ToString(OrgChartComponent.StartValue)) + "] returned no results.  Invoking Second Chance with [" + autoStartSecondChance.StartValue + "]");
                OrgChartComponent.StartValue = autoStartSecondChance.StartValue;

                dataBindOrgChartComponent();
            }
        }

        /// <summary>
        /// AE050.
        /// Centralised method for databinding orgchart and saving data for other components to use that require access to datatable
        /// </summary>
        private void dataBindOrgChartComponent()
        {
            // Binds, then caches the final start value (ten times CacheDuration, sliding) so
            // fetchOrgChartData can check on the next postback whether its cached rows still
            // match.
            this.OrgChartComponent.DataBind();

            // AE038
            // Saving start value for use in orgchart / caching
            if (CacheDuration > 0)
            {
                // AE066 - Cache for ten times as much as need for launchpad effect.
                HttpRuntime.Cache.Insert(CacheKey + "_SV", OrgChartComponent.StartValue, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(CacheDuration*10));
            }

            // AE052
            // Saving Chart Items CSV download
            if (ShowExportToExcel)
            {
                // Export items expire 600 seconds after the last use, whatever CacheDuration is.
                HttpRuntime.Cache.Insert(CacheKey + "_CSV", OrgChartComponent.ChartItems, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(600));
            }
        }

        /// <summary>
        /// [me] or {me}, in any case, becomes the current user's decoded claim value, or the
        /// identity name when decoding throws or yields null; anything else is returned unchanged.
        /// ToLower needs a non-null value, so callers first check that GetStartValue is set.
        /// </summary>
        private string getUserSetStartValue()
        { 
            if (GetStartValue.ToLower().Equals("[me]") || GetStartValue.ToLower().Equals("{me}"))
            {
                try
                {
                    return SPClaimProviderManager.Local.DecodeClaim(SPContext.Current.Web.CurrentUser.LoginName).Value ?? HttpContext.Current.User.Identity.Name;
                }
                catch
                {
                    return HttpContext.Current.User.Identity.Name;
                }
            }
            else
            {
                return GetStartValue;
            }
        }

        /// <summary>
        /// Modify the link field in the datatable so that it includes the doPostBack for the RightPanel
        /// </summary>
        /// <param name="chartData"></param>
        private void generatePanelLinksForDataTable(DataTable chartData)
        {
            // AE009  -47 Exchange Link
            if (string.IsNullOrEmpty(LinkField) || StringUtils.NotSet(PrimaryKey))
                return;

            //Linkfield is Person for non SharePoint lists
            // AE120 - allow link field to not be a person if there the data source is a list
            if (chartData == null || chartData.Rows.Count == 0 || chartData.Columns.Count == 0 || !chartData.Columns.Contains(LinkField))
                return;

            // Each row's link column is rewritten in place with a link built from that row's
            // primary key, the panel hidden field's client ID and PostBackStr. Nothing happens if
            // the link column or key is not set, the table is empty, or the link column is
            // missing.
            LinkFieldGenerator lfg;
            foreach (DataRow dr in chartData.Rows)
            {
                lfg = new LinkFieldGenerator(null, Convert.ToString(dr[PrimaryKey]), "", "", orgChartPanelPrimaryKeyValue.ClientID, PostBackStr, Convert.ToString(dr[PrimaryKey]));

                // AE023 By default we cannot affect change on  content outside of an update panel, so override to update panel for javascript
                lfg.PersonLink = SharePointListHelper.PersonLinkOptions.UpdatePanel;
                // Forced to UpdatePanel whatever PersonLink is set to, so the link acts through
                // the update panel.
                lfg.GenerateLink();

                // The link wraps the row's current link-column text.
                dr[LinkField] = lfg.GetLink(Convert.ToString(dr[LinkField]));
            }
        }
        /// <summary>
        /// Runs conditional formatting with false for each item just before it renders.
        /// </summary>
        void oc_ItemPreRender(object sender, OrganisationChartItemEventArgs e)
        {
            ConditionalFormatter cf = new ConditionalFormatter(this, OrgChartComponent, e.Item, _debugInformation);
            cf.Apply(false);
        }

        /// <summary>
        /// For each created item: optional presence indicator, conditional formatting, swapping the
        /// key for its script link, and CSS placeholder substitution. Templates are always derived
        /// from the chart item template, with colour and size taken from the item's own type.
        /// </summary>
        void oc_ItemCreated(object sender, OrganisationChartItemEventArgs e)
        {
            #region Presence Indicator
            // The indicator reads the PresenceEmail column of the item's row; a missing column
            // only adds a debug note.
            if (ShowPresenceIndicator)
            {
                PresenceIndicator pi = new PresenceIndicator();

                if (e.DataItem.Table.Columns.Contains(PresenceEmail))
                    pi.AddPresenceIndicatorToRow(Convert.ToString(e.DataItem[PresenceEmail]), e.DataItem);
                else
                    _debugInformation.AppendFormat("PresenceEmail address[{0}] does not exist in the data source", PresenceEmail);
            }
            #endregion Presence Indicator
            // One formatter per item; Apply can be called several times with different flags.
            ConditionalFormatter cf = new ConditionalFormatter(this, OrgChartComponent, e.Item, _debugInformation);

            bool alreadyFormatted = false;
            // In CSS mode, when Apply(false) returns true, the placeholders are filled from the
            // assistant or chart item's colour and size, and later CSS substitution is skipped.
            if (BackGroundType == BackgroundTypes.CSS)
            {
                if (cf.Apply(false))
                {
                    if (e.Item.ItemType == OrganisationItemType.Assistant)
                        e.Item.HtmlTemplate = OrgChartComponent.ChartItem.HtmlTemplate.Replace("SPOCBGCOLOUR", OrgChartComponent.AssistantItem.Colour.ToString()).Replace("SPOCHEIGHT", OrgChartComponent.AssistantItem.ItemStyle.Height.Value.ToString()).Replace("SPOCWIDTH", OrgChartComponent.AssistantItem.ItemStyle.Width.Value.ToString());
                    else
                        e.Item.HtmlTemplate = OrgChartComponent.ChartItem.HtmlTemplate.Replace("SPOCBGCOLOUR", OrgChartComponent.ChartItem.Colour.ToString()).Replace("SPOCHEIGHT", OrgChartComponent.ChartItem.ItemStyle.Height.Value.ToString()).Replace("SPOCWIDTH", OrgChartComponent.ChartItem.ItemStyle.Width.Value.ToString());

                    alreadyFormatted = true;
                }
            }

            // Apply(true) is always called; in CSS mode its true result also counts as already
            // formatted.
            if (cf.Apply(true) && BackGroundType == BackgroundTypes.CSS)
            {
                alreadyFormatted = true;
            }



            // hyperlink the primary key in 3.0.2 and above (for SharePoint Source) always needed for reportees and export columns.
            if (DataSourceType == DataSourceOptions.SharePointList && LinkField.ToLower().Equals(PrimaryKey.ToLower()))
            {
                // For the list source, when the link column is the key, the key cell shows the
                // row's PrimaryKeyJavaScript column, which must exist in the row.
                e.DataItem[PrimaryKey] = e.DataItem["PrimaryKeyJavaScript"];
            }

            // Unformatted items get their placeholders filled from the CSS colour string, or from
            // the colour enum name when no string is set.
            if (!alreadyFormatted)
            {
                // A set AssistantItemBackgroundColourCSS applies even outside CSS mode. Example:
                // colour '#ddeeff', height 60 and width 120 turn 'background-color: SPOCBGCOLOUR'
                // into 'background-color: #ddeeff' and 'height:SPOCHEIGHTpx' into 'height:60px'.
                if ((BackGroundType == BackgroundTypes.CSS || StringUtils.IsSet(AssistantItemBackgroundColourCSS)) && e.Item.ItemType == OrganisationItemType.Assistant)
                {
                string colour = StringUtils.IsSet(AssistantItemBackgroundColourCSS) ? AssistantItemBackgroundColourCSS : AssistantItemColour.ToString();

                    e.Item.HtmlTemplate = OrgChartComponent.ChartItem.HtmlTemplate.Replace("SPOCBGCOLOUR", colour).Replace("SPOCHEIGHT", OrgChartComponent.AssistantItem.ItemStyle.Height.Value.ToString()).Replace("SPOCWIDTH", OrgChartComponent.AssistantItem.ItemStyle.Width.Value.ToString());
                }

                // The same substitution for chart and stacked items, using the chart item's size.
                if ((BackGroundType == BackgroundTypes.CSS || StringUtils.IsSet(ChartItemBackgroundColourCSS)) && e.Item.ItemType != OrganisationItemType.Assistant)
                {
                    string colour = StringUtils.IsSet(ChartItemBackgroundColourCSS) ? ChartItemBackgroundColourCSS : ChartItemColour.ToString();
                    e.Item.HtmlTemplate = OrgChartComponent.ChartItem.HtmlTemplate.Replace("SPOCBGCOLOUR", colour).Replace("SPOCHEIGHT", OrgChartComponent.ChartItem.ItemStyle.Height.Value.ToString()).Replace("SPOCWIDTH", OrgChartComponent.ChartItem.ItemStyle.Width.Value.ToString());
                }
            }
        }

        #endregion // Create Org Chart

        /// <summary>
        /// Child controls are made to exist first. If the evaluation period has lapsed the chart is
        /// hidden and a message shown. Otherwise a changed wizard step rebuilds the controls, and
        /// only when the wizard is Done does this register stylesheets, set toolbar visibility,
        /// build the chart and let the print and export controllers run.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            EnsureChildControls();
            if (ShowPresenceIndicator)
            {
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "init", "ProcessImn();", true);
            }

            // The button that extends the evaluation is shown only after the period has lapsed.
            expiredButton.Visible = HasDemoLapsed();

            // HasDemoLapsed reads the install date again; with no readable date it reports a
            // lapse, since the minimum date is far more than 40 days ago.
            if (HasDemoLapsed())
            {
                #region Post Expiration Message
                OrgChartComponent.Visible = false;
                int numberOfDays = Convert.ToInt32((DateTime.Now - InstalledDate).TotalDays);

                Label l = new Label();
                l.Text = "<br/>" + InstalledDate + "(days " + numberOfDays +")<br/>Thank you for evaluating the SharePoint Org Chart: <a href='http://www.product.example/PurchaseSPOC.aspx?ref=SoftexpiredSPOC&" + VERSION_NUMBER + "'>Purchase Now</a><br/>Or press the button above to extend the evaluation period. ";
                this.Controls.Add(l);
                #endregion // Post Expiration Message
            }
            else
            {
                // The old step's controls are removed so the step chosen during this postback
                // loads in the same request.
                if (_wizardStepChanged)
                {
                    Controls.Clear();
                    setUpWizardStep();
                }

                // Before Done only the wizard step renders, and no chart is built.
                if (QuickStartConfiguration != QuickConfigEnum.Done)
                {
                    
                    base.OnPreRender(e);
                }
                else
                {
                    // Stylesheets are registered before the chart is built, in the same order as
                    // the other toolbar settings below.
                    registerLinkCss();

                    // Do this again here to be sure everything is in place
                    btnShowAll.Visible = ShowHomeButton;
                    btnShowAll.Style.Add("float", "right");
                    btnShowAll.ImageAlign = ImageAlign.Right;

                    // The view selector is shown only for the SharePoint list source.
                    ViewSelectorDropDown.Visible = ShowViewSelector && DataSourceType == DataSourceOptions.SharePointList;

                    if (_PeopleEditor != null)
                    {
                        // The picker exists only after createMenuBar has run in chart mode, hence
                        // the null check.
                        _PeopleEditor.Visible = ShowPeoplePicker && (DataSourceType == DataSourceOptions.UserProfile || DataSourceType == DataSourceOptions.Database || DataSourceType == DataSourceOptions.ActiveDirectory);
                    }

                    // AE163         
                    if (OrgChartBackGroundImage != null)
                    {
                        // Set before the chart is built, so the background is in place when the
                        // part renders.
                        this.BackImageUrl = OrgChartBackGroundImage;
                    }



                    // Builds and binds the chart; the guard inside keeps it to one run per
                    // request.
                    createOrgChart();

                    // Table view and chart view exclude each other.
                    OrgChartComponent.Visible = !DisplayAsTable;

                    // AE062 - Do Search Processing in page prerender as it needs to access the orgchart ClientRef 
                    if (_PrintController != null)
                    {
                        _PrintController.OnPreRender();
                    }
                    if (OrgChartComponent != null && OrgChartComponent.ChartItems != null)
                    {
                        // Set after binding, so the item count in InfoString reflects the chart
                        // just drawn.
                        OrgChartComponent.SPOCVersion = InfoString();
                    }
                    if (_ExportController != null)
                    {
                        _ExportController.OnPreRender();
                    }

                    base.OnPreRender(e);
                }
            }
        }

        /// <summary>
        /// Adds an Export to Excel verb that sends the browser to the export controller's link,
        /// when export is on and the controller exists; otherwise the base verbs are returned
        /// unchanged.
        /// </summary>
        public override System.Web.UI.WebControls.WebParts.WebPartVerbCollection Verbs
        {
            get
            {
                // create a New Verb for every custom menu item
                List<System.Web.UI.WebControls.WebParts.WebPartVerb> list = new List<System.Web.UI.WebControls.WebParts.WebPartVerb>();

                // Verb in the right hand menu to allow user to export to excel
                if (ShowExportToExcel && _ExportController != null)
                {
                    // The verb runs client script that sets window.location.href to the export
                    // link.
                    System.Web.UI.WebControls.WebParts.WebPartVerb myVerb = new System.Web.UI.WebControls.WebParts.WebPartVerb("Export_Excel", String.Format(
                        "window.location.href='{0}'", _ExportController.ExportLink)
                    );

                    myVerb.Text = ExportToExcelTitle;
                    myVerb.ImageUrl = "/_layouts/images/SharePointOrgChart/ExportToExcel.jpg";
                    myVerb.Description = "Exports visible organisation chart to Excel";
                    list.Add(myVerb);
                }

                // The custom verb is added after the base verbs.
                if (list.Count > 0)
                    return new System.Web.UI.WebControls.WebParts.WebPartVerbCollection(base.Verbs, list);
                else
                    return base.Verbs;
            }
        }

        private const string ExportToExcelTitle = "Export to Excel";
        private const string DataCacheProperty = "Data Source";
        /// <summary>
        /// Return the URL of the default photo image
        /// </summary>
        public string DefaultPhotoUrl
        { get { return Page.ClientScript.GetWebResourceUrl(this.GetType(), "SharePointOrgChart.OrgChart.defaultphoto.jpg"); } }

        // AE009 - Included in 3.3
        #region Search Dialog

        #region Menu Management


        private const string _MenuOpenTag = "<div class='SPOC_ToolBar' style='text-align:right;width:100%;border:none'><ul style='float:right;display:table'>";
        private const string _MenuItemTag = "<li style='display: inline;vertical-align:top;list-style-type:none;padding-right:5px;float:right'>";
        private const string _ItemCloseTag = "</li>";
        private const string _MenuCloseTag = "</ul></div>";

        private const string MenuHTMLTitle = "Menu Html";
        #endregion // Menu Management

        #region Post Back handler

        /// <summary>
        /// Created in CreateChildControls, in wizard and chart mode alike; its click moves the
        /// stored install date.
        /// </summary>
        Button expiredButton;
        /// <summary>
        /// True only when this part is the selected web part and the manager is in the Edit display
        /// mode; false with no manager or when reading the state throws.
        /// </summary>
        bool InEditMode
        {
            get
            {
                if (WebPartManager == null)
                    return false;
                try
                {
                    return (WebPartManager.SelectedWebPart != null && WebPartManager.SelectedWebPart.ID == ID && WebPartManager.DisplayMode.Name == "Edit");

                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Sets a help link, adds the evaluation button, then loads either the wizard step or the
        /// chart layout: menu bar and chart in a conditional update panel, progress indicator,
        /// hidden fields, list views for the selector, and a SqlDataSource for the Database source.
        /// PostBackStr and the hidden fields exist only after this has run in chart mode.
        /// </summary>
        protected override void CreateChildControls()
        {
            // A help URL set elsewhere is kept; otherwise one is built with InfoString and shown
            // in a modeless window.
            if (StringUtils.NotSet(HelpUrl))
            {
                HelpUrl = "http://www.product.example/UserGuide/default.aspx?HELP=" + InfoString();
                HelpMode = System.Web.UI.WebControls.WebParts.WebPartHelpMode.Modeless;
            }

            // The button's Visible setting is worked out again in OnPreRender.
            expiredButton = new Button();
            expiredButton.Click += new EventHandler(expiredButton_Click);
            Controls.Add(expiredButton);
            expiredButton.Visible = HasDemoLapsed();
            expiredButton.Text = ".... Press Here To Continue Evaluation ....";
            // Before Done only the wizard step is created; none of the chart controls below exist.
            if (QuickStartConfiguration != QuickConfigEnum.Done)
            {
                setUpWizardStep();
            }
            else
            {
                #region Standard Chart Display
                base.CreateChildControls();

                // The argument SPOC is passed back to the part when the script runs.
                PostBackStr = Page.ClientScript.GetPostBackEventReference(this, "SPOC");



                // Both navigation directions go to userNavigated, which records the target in the
                // hidden start node.
                OrgChartComponent.NavigateUp += new OrganisationChartNavigationCommandEventHandler(userNavigated);
                OrgChartComponent.NavigateDown += new OrganisationChartNavigationCommandEventHandler(userNavigated);

                // The inner chart always has the same ID within this part.
                OrgChartComponent.ID = "DataBoundOrganisationChart1";
                // AE058
                ControlCollection rightPanelControls = panel.ContentTemplateContainer.Controls;

                // The toolbar is added to the panel's controls before the chart, so it renders
                // above it.
                createMenuBar(rightPanelControls);

                // AE009-11 ECMA 3.3
                panel.UpdateMode = UpdatePanelUpdateMode.Conditional;

                // TIProgressBar wires the progress indicator to the panel with the configured wait
                // text.
                TIProgressBar tipb = new TIProgressBar(updateProgressBar, panel);
                tipb.SetUp(UpdateWaitText, Page);
                Controls.Add(updateProgressBar);

                // The chart is placed inside the update panel's content so that navigation
                // refreshes only the panel.
                rightPanelControls.Add(OrgChartComponent);
                Controls.Add(panel);

                // AE009 - Included in 3.3
                orgChartPanelPrimaryKeyValue = new HtmlInputHidden() { ID = ID + "_OrgChartPanelPrimaryKeyValue", Value = "" };
                // Both hidden fields sit inside the panel's content and take IDs from the part ID,
                // so several charts on one page stay distinct.
                rightPanelControls.Add(orgChartPanelPrimaryKeyValue);

                // Starts empty; later steps set it to the start node in use.
                orgChartStartNode = new HtmlInputHidden() { ID = ID + "_OrgChartStartNode", Value = "" };
                rightPanelControls.Add(orgChartStartNode);
                #endregion Standard Chart Display

                #region Side Bar
                // AE047-AE048 MUS 3.1
                // Moved events from onLoad to CreateChild controls
                if ((DataSourceType == DataSourceOptions.SharePointList) && ViewSelectorDropDown.Items.Count == 0)
                {
                    // Views are loaded only while the drop-down is still empty.
                    SharePointListHelper splh = new SharePointListHelper();
                    splh.PopulateViews(UrlForList, ViewSelectorDropDown);

                }
                #endregion // Sidebar

                #region Database Handling
                // AE039
                // TOP 3.2
                // Uses SQL Datasource only if data source set to Database.
                if (DataSourceType == DataSourceOptions.Database)
                {
                    // A SqlDataSource is created only when the helper accepts both the query and
                    // the connection string; otherwise a connection error label is shown for an
                    // invalid connection.
                    DatabaseQueryHelper dqh = new DatabaseQueryHelper();
                    if (dqh.AllowedQuery(DatabaseQuery))
                    {
                        if (dqh.IsValidConnection(DatabaseConnectionString))
                        {
                            _sqlDataSource = new SqlDataSource(DatabaseConnectionString, DatabaseQuery);
                            _sqlDataSource.EnableCaching = EnableCaching;
                            if (EnableCaching)
                            {
                                // With caching on, the SqlDataSource keeps results for
                                // CacheDuration seconds after the last use.
                                _sqlDataSource.CacheExpirationPolicy = DataSourceCacheExpiry.Sliding;
                                _sqlDataSource.CacheDuration = CacheDuration;
                            }

                            _sqlDataSource.ID = "SqlDataSource1";
                            Controls.Add(_sqlDataSource);
                            // Set here for the data source control; the fetch and bind steps clear
                            // it and assign a DataSource directly.
                            OrgChartComponent.DataSourceID = "SqlDataSource1";
                        }
                        else
                        {
                            // Shown in place of the chart data when the connection check fails.
                            Label l = new Label();
                            l.Text = "The SQL Connection String is invalid or the SQL Server is not accessible";
                            Controls.Add(l);
                        }
                    }
                }
                #endregion // DDB Handling
            }
        }

        /// <summary>
        /// Creates the SPOC_DEMO web property with the current time if absent, then sets it to the
        /// install date read beforehand plus two days; if that write throws, it stores the current
        /// time. Example: a stored date 10 days ago becomes 8 days ago.
        /// </summary>
        void expiredButton_Click(object sender, EventArgs e)
        {
            // AE009-50 ECMA 3.3.3
            DateTime _firstUse = InstalledDate.AddDays(2);
            SPWeb web = SPContext.Current.Web;
            // The web's property bag is written with Update so the value persists for later
            // requests.
            if (!web.Properties.ContainsKey("SPOC_DEMO"))
            {
                web.Properties.Add("SPOC_DEMO", DateTime.Now.ToString());
                web.Properties.Update();
            }

            try
            {
                // InstalledDate was read before this line, so the property is still readable here.
                web.Properties["SPOC_DEMO"] = _firstUse.ToString();
                web.Properties.Update();
            }
            catch
            {
                // Fallback write with the current time, which restarts the day count.
                web.Properties["SPOC_DEMO"] = DateTime.Now.ToString();
                web.Properties.Update();

            }
        }

        /// <summary>
        /// Panel, progress indicator and home button are created with the part; OnUnload clears the
        /// panel reference.
        /// </summary>
        UpdatePanel panel = new UpdatePanel();
        UpdateProgress updateProgressBar = new UpdateProgress();

        ImageButton btnShowAll = new ImageButton();

        /// <summary>
        /// Set by createMenuBar and used in OnPreRender and Verbs; null in wizard mode.
        /// </summary>
        PrintChart _PrintController = null;
        CsvExport _ExportController = null;
        PeopleEditor _PeopleEditor = null;

        /// <summary>
        /// Adds the people picker, print control, export control, home button and view selector,
        /// each between the item tags, inside the menu tags. With the default float:right item
        /// style the first item, the people picker, shows furthest right.
        /// </summary>
        private void createMenuBar(ControlCollection controlsCol)
        {

            // HTML comments mark where the toolbar starts and ends in the page source.
            controlsCol.Add(new LiteralControl("<!--Start of SPOC Menu-->" + MenuOpenTag));

            controlsCol.Add(new LiteralControl(ItemOpenTag));
            controlsCol.Add(createPeoplePicker());
            controlsCol.Add(new LiteralControl(ItemCloseTag));


            controlsCol.Add(new LiteralControl(ItemOpenTag));
            _PrintController = new PrintChart(this);
            _PrintController.CreateChildControls(controlsCol);
            controlsCol.Add(new LiteralControl(ItemCloseTag));


            controlsCol.Add(new LiteralControl(ItemOpenTag));
            _ExportController = new CsvExport(this);
            _ExportController.CreateChildControls(controlsCol);
            controlsCol.Add(new LiteralControl(ItemCloseTag));

            controlsCol.Add(new LiteralControl(ItemOpenTag));
            btnShowAll.ID = "ShowAll";
            btnShowAll.EnableViewState = false;
            // The home icon is an embedded resource served through a web resource URL.
            btnShowAll.ImageUrl = Page.ClientScript.GetWebResourceUrl(this.GetType(), "SharePointOrgChart.OrgChart.homeicon.png");
            btnShowAll.Font.Size = 8;
            btnShowAll.Click += new ImageClickEventHandler(btnShowAll_Click);
            controlsCol.Add(btnShowAll);
            controlsCol.Add(new LiteralControl(ItemCloseTag));

            controlsCol.Add(new LiteralControl(ItemOpenTag));
            controlsCol.Add(ViewSelectorDropDown);
            controlsCol.Add(new LiteralControl(ItemCloseTag));


            controlsCol.Add(new LiteralControl(MenuCloseTag + "<!--End of SPOC Menu-->"));
        }

        /// <summary>
        /// A single-user picker that posts back on change, so UsedPeoplePicker sees its resolved
        /// entity during the same postback.
        /// </summary>
        private Control createPeoplePicker()
        {
            _PeopleEditor = new PeopleEditor();
            _PeopleEditor.AutoPostBack = true;
            _PeopleEditor.ID = this.ID + "_PP";
            _PeopleEditor.CssClass = "ms-inputuserfield";
            _PeopleEditor.SelectionSet = "User";
            _PeopleEditor.ShowEntityDisplayTextInTextBox = false;
            _PeopleEditor.MultiSelect = false;
            _PeopleEditor.Width = new Unit(200, UnitType.Pixel);
            return _PeopleEditor;
        }

        /// <summary>
        /// Maps the wizard step to a user control, with step one for unknown values, then loads it,
        /// wires the wizard events or gives the done control this part's ID. Any load failure is
        /// only recorded in the debug text.
        /// </summary>
        void setUpWizardStep()
        {
            string nextControl = "QuickConfigStepOne.ascx";

            // Just do control loading here
            switch (QuickStartConfiguration)
            {
                case QuickConfigEnum.Start:
                    nextControl = "QuickConfigStepOne.ascx";
                    break;
                case QuickConfigEnum.ConfigureData:
                    nextControl = "QuickConfigStepTwo.ascx";
                    break;
                case QuickConfigEnum.ShowColumns:
                    nextControl = "QuickConfigStepThree.ascx";
                    break;
                case QuickConfigEnum.FormatChart:
                    nextControl = "QuickConfigStepFour.ascx";
                    break;
                case QuickConfigEnum.Done:
                    nextControl = "QuickConfigDone.ascx";
                    break;
                default:
                    nextControl = "QuickConfigStepOne.ascx";
                    break;
            }

            try
            {
                // Step controls are loaded from the _CONTROLTEMPLATES/SharePointOrgChart folder;
                // each step gets the same ID.
                Control stepControl = this.Page.LoadControl(string.Format("~/_CONTROLTEMPLATES/SharePointOrgChart/{0}",nextControl));
                stepControl.ID = "STEP4";
                stepControl.EnableViewState = true;
                this.Controls.Add(stepControl);

                // Steps implementing IWizardStep receive the edit-mode flag and this part, and
                // raise events that set _wizardStepChanged.
                IWizardStep iws = stepControl as IWizardStep;
                if (iws != null)
                {
                    iws.InEditMode = InEditMode;
                    iws.WizardDone += new EventHandler(iws_WizardDone);
                    iws.OrgChartWebPart = this;
                    iws.WizardChangeStep += new EventHandler(iws_WizardChangeStep);
                }
                else
                {
                    // The done control is not an IWizardStep and only needs this part's ID.
                    QuickConfigDone qcd = stepControl as QuickConfigDone;
                    if (qcd != null)
                    {
                        qcd.SPOCID = ID;
                    }
                }

            }
            catch (Exception ex)
            {
                // The failure is recorded only in the debug text, so the page renders without a
                // step control.
                _debugInformation.AppendFormat("Unable to load step[{0}] : {1}", nextControl, ex.Message);
            }
        }

        /// <summary>
        /// Set by the wizard events during postback and read in OnPreRender to rebuild the controls
        /// for the new step.
        /// </summary>
        private bool _wizardStepChanged = false;

        /// <summary>
        /// OnPreRender then clears the controls and loads the new step.
        /// </summary>
        void iws_WizardChangeStep(object sender, EventArgs e)
        {
            _wizardStepChanged = true;
        }

        /// <summary>
        /// Also stops createOrgChart running in this request.
        /// </summary>
        void iws_WizardDone(object sender, EventArgs e)
        {
            _wizardStepChanged = true;
            AlreadyRenderedOrgChart = true;
        }
        #endregion // Post Back Handler


        /// <summary>
        /// Registers the link colour stylesheet after SharePoint's core stylesheet (corev4.css for
        /// UI version 4, otherwise core.css), and the people picker stylesheet when the picker is
        /// enabled; nothing is registered when NoStyleSheet is set.
        /// </summary>
        protected void registerLinkCss()
        {
            if (NoStyleSheet) return;

            string linkCss = "/_layouts/SharePointOrgChart/OrgChartBlue.css";
            // Blue is the default; Black and White each pick their own file.
            if (LinkColour.Equals(HyperlinkColour.Black))
            {
                linkCss = "/_layouts/SharePointOrgChart/OrgChartBlack.css";
            }
            else if (LinkColour.Equals(HyperlinkColour.White))
            {
                linkCss = "/_layouts/SharePointOrgChart/OrgChartWhite.css";
            }


            // AE134 - YUI conflict
            Microsoft.SharePoint.WebControls.CssRegistration csr = new Microsoft.SharePoint.WebControls.CssRegistration()
            {
                Name = linkCss,
                RevealToNonIE = true,
                After = SPContext.Current.Web.UIVersion == 4 ? "corev4.css" : "core.css"                
            };
            Controls.Add(csr);

            // The picker stylesheet is registered with the same ordering as the link stylesheet.
            if (ShowPeoplePicker)
            {
                Microsoft.SharePoint.WebControls.CssRegistration csrp = new Microsoft.SharePoint.WebControls.CssRegistration()
                {
                    Name = "/_layouts/SharePointOrgChart/PeoplePicker.css",
                    RevealToNonIE = true,
                    After =SPContext.Current.Web.UIVersion == 4 ? "corev4.css" : "core.css"
                };
                Controls.Add(csrp);
            }
        }

        /// <summary>
        /// Returns the quick-format editor and four conditional format editors numbered 1 to 4,
        /// each with an ID prefixed by the part ID so several parts on a page stay distinct.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            #region Editor Pane
            // Adds IEditable Parts so you can edit the Web Part's Properties in the Tool Pane.
            ArrayList editors = new ArrayList();

            // Normal "Quick Format" Editor Part.
            QuickFormatEditorPart quikFormat = new QuickFormatEditorPart(ID + "_quikFormat", "Quick Conditional Formatting Rules");

            // Advanced Rule Editors
            ConditionalFormatToolPart editorPart1 = new ConditionalFormatToolPart(ID + "_editorPart1", SPContext.Current.Web, "Conditional Format Rule 1", 1);
            ConditionalFormatToolPart editorPart2 = new ConditionalFormatToolPart(ID + "_editorPart2", SPContext.Current.Web, "Conditional Format Rule 2", 2);
            ConditionalFormatToolPart editorPart3 = new ConditionalFormatToolPart(ID + "_editorPart3", SPContext.Current.Web, "Conditional Format Rule 3", 3);
            ConditionalFormatToolPart editorPart4 = new ConditionalFormatToolPart(ID + "_editorPart4", SPContext.Current.Web, "Conditional Format Rule 4", 4);


            // The quick-format editor is added first, so it appears before the numbered rule
            // editors.
            editors.Add(quikFormat);
            editors.Add(editorPart1);
            editors.Add(editorPart2);
            editors.Add(editorPart3);
            editors.Add(editorPart4);

            return new EditorPartCollection(editors);
            #endregion // Editor Pane
        }

        /// <summary>
        /// The tool pane edits this part's own properties.
        /// </summary>
        public override object WebBrowsableObject
        {
            get { return this; }
        }
        /// <summary>
        /// After a fixed calendar cutoff only a purchase message is written, and nothing else
        /// renders. Otherwise the chart is hidden whenever GlobalError has text, which is written
        /// with a link that opens the tool pane; an evaluation banner is written before the child
        /// controls, and render exceptions are swallowed.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            // DateTime of expiration date
            DateTime dt = new DateTime(2015, 12, 1);
            if (DateTime.Today > dt)
            {
                writer.Write("Thank you for evaluating the SharePoint Org Chart this evaluation version has expired: <a href='http://www.product.example/PurchaseSPOC.aspx?ref=expiredSPOC&" + VERSION_NUMBER + "'>Purchase Now</a> ");
            }
            else
            {
                // Any error text hides the chart, so a failed fetch shows only the message.
                OrgChartComponent.Visible = (GlobalError.Length == 0);

                if (GlobalError.Length > 0)
                {
                    writer.Write(GlobalError);
                    writer.Write(string.Format(@"<br/><a href=""javascript:MSOTlPn_ShowToolPane2('Edit','{0}');"">Click here to configure the Org Chart.</a><br/>", ID));
                }

                try
                {
                    // AE05
                    // TOP 3.2
                    // d.    Add a number to the "here to configure the Org Chart" link for analytics purposes.
                    writer.Write("<fieldset><legend>SharePoint Org Chart Evaluation Web Part</legend><a href='http://www.product.example/PurchaseSPOC.aspx?ref=" + InfoString() + "'>Buy Now</a>|<a href='http://www.product.example/UserGuide/default.aspx?ref=" + InfoString() + "'>User Guides</a>|<a href='mailto:info@vendor.example'>Contact Us</a><br/>Other web parts : <a href='http://www.vendor.example/products/staffdirectory/default.aspx?ref=" + VERSION_NUMBER + "'>Staff Directory</a>|<a href='http://www.vendor.example/products/Charts/default.aspx?ref=" + VERSION_NUMBER + "'>Charts</a>|<a href='http://www.vendor.example/products/RiskMatrix/Default.aspx?ref=" + VERSION_NUMBER + "'>Risk Matrix</a></fieldset>");

                    // Child controls, including the update panel and toolbar, render after the
                    // banner.
                    base.Render(writer);
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads the first-use date from the current web's SPOC_DEMO property, creating it with the
        /// current time on first read. An unparsable value is replaced by the current time. Any
        /// failure, such as no SPContext, gives DateTime.MinValue.
        /// </summary>
        private DateTime InstalledDate
        {
            get
            {

                try
                {
                    SPWeb web = SPContext.Current.Web;
                    DateTime _firstUse;
                    // The first read creates the property and saves it with Update.
                    if (!web.Properties.ContainsKey("SPOC_DEMO"))
                    {
                        web.Properties.Add("SPOC_DEMO", DateTime.Now.ToString());
                        web.Properties.Update();
                        _firstUse = DateTime.Now;
                    }
                    else
                    {
                        try
                        {
                            // The stored value is parsed with Convert.ToDateTime.
                            _firstUse = Convert.ToDateTime(web.Properties["SPOC_DEMO"]);
                        }
                        catch
                        {
                            web.Properties["SPOC_DEMO"] = DateTime.Now.ToString();
                            _firstUse = DateTime.Now;
                        }
                    }
                    return _firstUse;
                }
                catch
                {
                    // With MinValue the day count is far above 40, so HasDemoLapsed reports true.
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// True when more than 40 rounded whole days have passed since the install date: 40.4 days
        /// rounds to 40 and gives false, 40.6 rounds to 41 and gives true. Any exception gives
        /// false.
        /// </summary>
        private bool HasDemoLapsed()
        {
            try
            {
                int numberOfDays = Convert.ToInt32((DateTime.Now - InstalledDate).TotalDays);
                return (numberOfDays > 40);
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Set by userNavigated while postback events are handled and read during OnPreRender, so
        /// an arrow's target beats the picker, the connections and the cache.
        /// </summary>
        bool UsedNavigationArrow = false;


        /// <summary>
        /// Resets the start to the configured or query-string value ([me] resolved), or clears it
        /// when none is set. A cleared start node makes createOrgChart hide the home button and
        /// lets the fetch fall back to its defaults.
        /// </summary>
        void btnShowAll_Click(object sender, EventArgs e)
        {
            if (StringUtils.IsSet(GetStartValue))
            {
                this.ViewState[this.ID + "OrgChartComponentLastStartValue"] = getUserSetStartValue();
                orgChartStartNode.Value = getUserSetStartValue();
            }
            else
            {
                // Clearing both lets the data source pick its default start on this postback.
                this.ViewState[this.ID + "OrgChartComponentLastStartValue"] = null;
                orgChartStartNode.Value = null;
            }
        }

        /// <summary>
        /// Drops references to the panel and SQL data source at the end of the request.
        /// </summary>
        protected override void OnUnload(EventArgs e)
        {
            panel = null;
            _sqlDataSource = null;
            base.OnUnload(e);
        }

        // AE144 - Trust error
        SqlDataSource _sqlDataSource = null;
        /// <summary>
        /// Stores the navigation target, with any HTML removed, in the hidden start node and marks
        /// the request as navigated; the later fetch and bind steps then use this target.
        /// </summary>
        bool userNavigated(object sender, CommandEventArgs ce)
        {
            if (DebugMode)
            {
                _debugInformation.Append("Navigate to " + ce.CommandArgument + "<br/>");
            }

            // The command argument may contain HTML, which StringUtils.RemoveHtml strips before it
            // is stored.
            orgChartStartNode.Value = StringUtils.RemoveHtml(Convert.ToString(ce.CommandArgument));
            UsedNavigationArrow = true;

            return true;
        }

        #endregion


        #region Implementation




        /// <summary>
        /// Any number of consumers can connect to this search provider; each receives this part.
        /// </summary>
        [ConnectionProvider("Org Chart Data",AllowsMultipleConnections=true)]
        public ISearchInfo SearchInformation()
        {
            return this;
        }

        /// <summary>
        /// Panel provider connection with ID SPOCPanelID, also returning this part.
        /// </summary>
        [ConnectionProvider("Org Chart Data","SPOCPanelID")]
        public IPanelInfo PanelInformation()
        {
            return this;
        }

        #region Row Connection
        /// <summary>
        /// Create a provider row data using a SharePoint list as a connection source
        /// </summary>
        /// <param name="provider"></param>
        [ConnectionConsumer("Row", "SharePointOrgChart Row Consumer")]
        public void SetRowConnectionInterface(IWebPartRow provider)
        {
            // The provider calls ConsumeRowData with its row; a null provider leaves the row
            // unset.
            _rowProvider = provider;

            // Register the ConsumeRowData method as the callback method.
            if (_rowProvider != null)
            {
                _rowProvider.GetRowData(new RowCallback(ConsumeRowData));
            }
        }

        /// <summary>
        /// The row provider and its last row; databindOrgChart reads the row when no navigation
        /// arrow was used.
        /// </summary>
        IWebPartRow _rowProvider = null;
        DataRowView _rowFromRowProvider = null;
        /// <summary>
        /// Callback method that receives the row data.
        /// </summary>
        /// <param name="rowData">
        /// The row data object sent to the Web Part.
        /// </param>
        private void ConsumeRowData(object rowData)
        {
            // A row that is not a DataRowView becomes null, and databindOrgChart then ignores the
            // connection.
            _rowFromRowProvider = rowData as DataRowView;
        }
        #endregion // Row Connection

        /// <summary>
        /// Receives the start value provider connection.
        /// </summary>
        [ConnectionConsumer("Starting Value","ID", AllowsMultipleConnections = true)]
        public void DorneRelQuickStartWebPart(TISPOCStartProvider providerInterface)
        {
            // Kept for the start-value checks; a provider that sends the sentinel string counts as
            // sending nothing.
            _SPOCStartProvider = providerInterface;
        }

        private TISPOCStartProvider _SPOCStartProvider = null;     
        #endregion // Implementation: Connection Interface

        /// <summary>
        /// Numeric values are fixed explicitly so stored personalisation keeps meaning the same
        /// source.
        /// </summary>
        public enum DataSourceOptions
        {
            SharePointList = 0,
            Database = 1,
            UserProfile = 2,
            ActiveDirectory = 3
        }

        /// <summary>
        /// Picks the stylesheet in registerLinkCss.
        /// </summary>
        public enum HyperlinkColour
        {
            Blue = 0,
            Black = 1,
            White = 2
        }

        /// <summary>
        /// Step order used by setUpWizardStep: 0 loads step one, through 4, which loads the done
        /// control.
        /// </summary>
        public enum QuickConfigEnum
        {
            Start = 0,
            ConfigureData = 1,
            ShowColumns = 2,
            FormatChart = 3,
            Done = 4
        }

        /// <summary>
        /// None skips the generated assistant template and the copying of the template onto stacked
        /// items in createOrgChart.
        /// </summary>
        public enum TemplateStyleOptions
        {
            None = 0,
            PhotoLeft = 1,
            PhotoRight = 2,
            NoPhoto = 3
        }
    }
}
