/*
 * Builds the org chart's people table from SharePoint user profiles in one of two ways, and also
 * answers single-person lookups. UserProfileTable builds the table once. It either queries the
 * People scope of a SharePoint search service application, optionally walking the hierarchy query
 * by query from a start person, or walks manager and direct-report links through
 * UserProfileManager down to a maximum depth. It then rewrites one column into person links. The
 * search helpers share one KeywordQuery, the search schema, the collected assistant ids and the
 * pending assistant clones, so GetPeopleDataFromSearchApplication must load the schema before any
 * property is added. The remaining members read one profile's details, run a free-text profile
 * search into a table, copy standard fields into a row, find a manager's login or test whether a
 * user exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using PersonLinkOptions = SharePointOrgChart.OrgChart.SharePointListHelper.PersonLinkOptions;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.Office.Server.UserProfiles;
using SharePointOrgChart.Common;
using Microsoft.Office.Server.Search;
using System.DirectoryServices;
using System.Web.UI;
using OrgChart.Core;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;


namespace SharePointOrgChart.UserProfileIntegration
{
    /// <summary>
    /// One instance serves one chart or one lookup. The result table, the cached profile, the
    /// assistant ids and the queued assistant rows live in fields that are never cleared, so
    /// building for another person needs a new instance.
    /// </summary>
    public class UserProfileSource
    {
        /// <summary>
        /// Name of the display-name column; it is never read from a profile property of that name
        /// but is built from FirstName and LastName wherever rows are filled.
        /// </summary>
        public const string FullName = "FullName";
        public const string MySite = "MySite";
        /// <summary>
        /// The people table. UserProfileTable fills it on first read, and
        /// GetPeopleDataFromSharePointOM also writes to it directly while building.
        /// </summary>
        private DataTable _dataTable = null;
        /// <summary>
        /// These three names are used only by the object-model table: Person holds the row key,
        /// Manager the parent key, and IsAssistant, a bool column, marks assistant rows.
        /// </summary>
        public const string PrimaryKeyField = "Person";
        public const string ParentField = "Manager";
        public const string AssistantField = "IsAssistant";
        /// <summary>
        /// PictureURL is both a profile property and a column; an empty value is replaced by the
        /// default photo resource or by DefaultPhotoUrl, depending on the path.
        /// </summary>
        public const string PictureUrl = "PictureURL";
        /// <summary>
        /// Start person: an account name on the object-model path, where slashes are turned into
        /// backslashes, or the primary-key value searched for in iterative search mode.
        /// </summary>
        private string _StartValue = null;
        private System.Text.StringBuilder _debugInformation = null;

        private System.Web.UI.Page _page = null;

        /// <summary>
        /// Depth limit for the object-model walk; the start user is level 1 and rows are created
        /// down to level _maxDepth + 1.
        /// </summary>
        private int _maxDepth = 0;
        private string _ClassID = null;
        private string _JavaScriptCommand = null;
        /// <summary>
        /// While this stays Nothing, addLinkFields leaves the table unchanged.
        /// </summary>
        private PersonLinkOptions _personLink = PersonLinkOptions.Nothing;
        private string _linkField = "";
        /// <summary>
        /// Comma-separated property names, used untrimmed, that become extra columns and are read
        /// for each row; the assistant list applies only to assistant rows.
        /// </summary>
        private string _ChartItemFieldsToShow = "";
        private string _AssistantItemFieldsToShow = "";
        /// <summary>
        /// Copied from the chart at construction; true selects the search path, false the
        /// object-model path.
        /// </summary>
        private bool _FetchMode = false;

        /// <summary>
        /// Supplies the key, manager and assistant property names, the search options and the debug
        /// sink for the search path; only the full constructor sets it.
        /// </summary>
        private SharePointOrgChart.OrgChart.OrgChart _SPOC = null;

        /// <summary>
        /// Every column the object-model table is given, and the set of fields
        /// CopyStandardProfileFieldsToRow copies.
        /// </summary>
        public readonly string[] ColumnNames = new string[] { FullName, 
                                                        "AboutMe", 
                                                        "AccountName", 
                                                        "ADGuid", 
                                                        "Assistant", 
                                                        "SPS-Birthday",
                                                        "CellPhone",
                                                        "Department",
                                                        "Fax",
                                                        "FirstName", 
                                                        "SPS-HireDate",  
                                                        "HomePhone",
                                                        "SPS-Interests",
                                                        "LastName",
                                                        "Manager",
                                                        "Office",
                                                        "PersonalSpace",
                                                        PictureUrl,
                                                        "PreferredName",
                                                        "SPS-School", 
                                                        "UserName",
                                                        "Title", 
                                                        "WorkEmail",
                                                        "WorkPhone",
                                                        "WebSite",
                                                        "SPS-TimeZone",
                                                        "SPS-DistinguishedName", 
                                                        "SPS-PhoneticDisplayName", 
                                                        "SPS-PhoneticFirstName", 
                                                        "SPS-PhoneticLastName", 
                                                        "SPS-Location", 
                                                        "SPS-JobTitle"

    };


        /// <summary>
        /// Subset of ColumnNames that createTableRow actually reads from each profile; the other
        /// columns of the object-model table stay DBNull unless a custom field list names them.
        /// </summary>
        public readonly string[] RowColumnNames = new string[] { FullName, 
                                                        "AccountName", 
                                                        "Assistant", 
                                                        "FirstName", 
                                                        "LastName", 
                                                        "Manager", 
                                                        PictureUrl,
                                                        "PreferredName",
                                                        "UserName",
                                                        "Title", 
                                                        "WorkEmail",
                                                        "SPS-JobTitle"
    };

        private List<string> _fieldNames = new List<string>();
        /// <summary>
        /// Assistant clones that addAssistantRow builds while the result rows are being enumerated;
        /// they are appended only after that loop ends.
        /// </summary>
        private List<DataRow> _newAssistantRows = new List<DataRow>();

        /// <summary>
        /// Set in GetPeopleDataFromSearchApplication; addKeyword throws if the schema is still
        /// null.
        /// </summary>
        private SearchServiceApplication _searchServiceApp = null;
        private Schema _searchSchema = null;


        // Assistants are not in the initial lists. We need to get them seperately
        private HashSet<string> _assistantIds = new HashSet<string>();

        /// <summary>
        /// Profile cached by the first GetUserDetails call and reused by every later call on this
        /// instance.
        /// </summary>
        private UserProfile _userProfile = null;

        /// <summary>
        /// Lookup-only constructor. The page is kept for the default photo resource URL, but _SPOC
        /// stays null, and the search path reads _SPOC throughout.
        /// </summary>
        public UserProfileSource(System.Web.UI.Page Page)
        {
            _page = Page;
        }



        /// <summary>
        /// Chart constructor. SPOC must be non-null because its FetchMode is read here, and an
        /// empty LinkField falls back to the FullName column.
        /// </summary>
        public UserProfileSource(string StartValue,
                                    StringBuilder DebugInformation,
                                    System.Web.UI.Page Page,
                                    int MaxDepth, 
                                    PersonLinkOptions PersonLink, 
                                    string LinkField, 
                                    string ClassID, 
                                    string JavaScriptCommand, 
                                    string ChartItemFieldsToShow,
                                    string AssistantItemFieldsToShow,
                                    SharePointOrgChart.OrgChart.OrgChart SPOC)
        {
            _AssistantItemFieldsToShow = AssistantItemFieldsToShow;
            _ChartItemFieldsToShow = ChartItemFieldsToShow;
            _StartValue = StartValue;
            _debugInformation = DebugInformation;
            _page = Page;
            _maxDepth = MaxDepth;
            _personLink = PersonLink;   
            _linkField = string.IsNullOrEmpty(LinkField) ? FullName : LinkField;
            _ClassID = ClassID;
            _JavaScriptCommand = JavaScriptCommand;
            _FetchMode = SPOC.FetchMode;
            _SPOC = SPOC;   
        }

        /// <summary>
        /// Leaves every field at its default, including a null page and a null chart.
        /// </summary>
        public UserProfileSource()
        {
        }

        /// <summary>
        /// Gives an empty string both when the column is absent and when the cell is DBNull, so
        /// callers need not test for either.
        /// </summary>
        private  string getField(string fieldName, DataRow r)
        {
            if (r.Table.Columns.Contains(fieldName))
            {
                return Convert.ToString(r[fieldName]);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Normalises a search result row. FullName is rebuilt from FirstName and LastName, so a
        /// row lacking both gets a single space. An empty PictureURL becomes the embedded
        /// defaultphoto.jpg resource URL; otherwise apostrophes become %27, their percent-encoded
        /// form, so the address carries no quote character but points at the same image.
        /// </summary>
        private void cleanRow(DataRow r) 
        {
            r[FullName] = getField("FirstName", r) + " " + getField("LastName", r);

            if (r.Table.Columns.Contains(PictureUrl))
            {
                if (StringUtils.NotSet(Convert.ToString(r[PictureUrl])))
                {
                    r[PictureUrl] = _page.ClientScript.GetWebResourceUrl(this.GetType(), "SharePointOrgChart.OrgChart.defaultphoto.jpg");
                }
                else
                {
                    r[PictureUrl] = Convert.ToString(r[PictureUrl]).Replace("'", "%27");
                }
            }
        }

        /// <summary>
        /// True only when an assistant property is configured, the table has that column and this
        /// row's value in it is non-empty.
        /// </summary>
        private bool assistantPresent(DataRow r)
        {
            if (StringUtils.NotSet(_SPOC.AssistantId) || !r.Table.Columns.Contains(_SPOC.AssistantId))
                return false;

            return StringUtils.IsSet(Convert.ToString(r[_SPOC.AssistantId]));
        }

        /// <summary>
        /// Places the assistant named in personWithAssistant under that person. If the assistant
        /// already reports to that person, the existing row is only flagged. Otherwise a copy is
        /// queued under the person, so one individual can appear both in their own place and as an
        /// assistant. Example: A names B as assistant but B reports to C, so a clone of B with a
        /// new GUID key, flagged true and managed by A, is queued.
        /// </summary>
        private void addAssistantRow(DataRow personWithAssistant, DataTable resultsDataTable)
        {
            string assistantId = Convert.ToString(personWithAssistant[_SPOC.AssistantId]);
            DataView dv = new DataView(resultsDataTable);
            // Quotes in the id are doubled so the value can sit inside the single-quoted RowFilter
            // literal.
            dv.RowFilter = string.Format("[{0}]='{1}'", _SPOC.PrimaryKey, assistantId.Replace("'", "''"));
  
            // If the assistant doesn't exist in our results then we don't care
            if (dv.Count == 0)
                return;

            // We should see the assistant as a direct report to their manager
            if (Convert.ToString(dv[0][_SPOC.ManagerId]).Equals(Convert.ToString(personWithAssistant[_SPOC.PrimaryKey])))
            {  
                // The assistant column of the assistant's own row is overwritten with the text
                // true, which from here on marks that row as an assistant.
                dv[0][_SPOC.AssistantId] = "true";
            }
            else
            {
                // Clone the assistant and put them under the manager
                DataRow r = resultsDataTable.NewRow();
                // Only queued here, because the caller is enumerating resultsDataTable.Rows and
                // adding to the table inside that foreach would make the enumeration fail.
                _newAssistantRows.Add(r);

                // Clone
                foreach(DataColumn c in resultsDataTable.Columns)
                {
                    r[c.ColumnName] = dv[0][c.ColumnName];
                }
                // A new GUID keeps the clone's key distinct from the assistant's real row, so the
                // two remain separate nodes.
                r[_SPOC.PrimaryKey] = System.Guid.NewGuid().ToString();
                r[_SPOC.AssistantId] = "true";
                r[_SPOC.ManagerId] = personWithAssistant[_SPOC.PrimaryKey];
                // Cleaned here because the clone joins the table only after the caller's cleaning
                // loop has finished.
                cleanRow(r);
            }
        }


        /// <summary>
        /// Builds the people table from the search service in this order: find the service
        /// application, load its schema, set up one KeywordQuery over the People scope and choose
        /// the properties to return, then fill the table. It fills either with one broad query or,
        /// in iterative mode, from _StartValue downwards by manager id. After that it flags or
        /// clones assistants under their managers, cleans each row, and derives a Title column from
        /// JobTitle when Title is missing.
        /// </summary>
        public DataTable GetPeopleDataFromSearchApplication()
        {
            // Requires a SharePoint request context; the site also scopes the keyword query built
            // below.
            SPSite site = SPContext.Current.Site;


            // Get Service Proxy and Service Names
            if (StringUtils.IsSet(_SPOC.SearchServiceName))
            {
                _SPOC.DebugInformation("<br/>User Supplied Search Application : Finding : [" + _SPOC.SearchServiceName + "]");

                // A named application is looked up by its trimmed name, and a miss stops the build
                // with an exception naming the setting.
                _searchServiceApp = SearchService.Service.SearchApplications.GetValue<SearchServiceApplication>(_SPOC.SearchServiceName.Trim());
                if (_searchServiceApp == null)
                {
                    throw new Exception(string.Format("Cannot find Search Service [{0}].  Please change the configuration value SearchServiceName", _SPOC.SearchServiceName));
                }
                
                _SPOC.DebugInformation("User Supplied Search Application : Found : " + _SPOC.SearchServiceName);
            }
            else
            {
                try
                {
                    _SPOC.DebugInformation("<br/>UserProfileSource :: Fetching default SearchApplication");

                    // Without a configured name, the application is found through the site's
                    // default search proxy and then resolved by the id that proxy reports.
                    SPServiceContext context = SPServiceContext.GetContext(site);
                    if (context == null)
                    {
                        _SPOC.DebugInformation("UserProfileSource :: Could not create context");
                    }


                    _SPOC.DebugInformation("<br/>UserProfileSource :: Creating SearchServiceApplicationProxy ...");
                    SearchServiceApplicationProxy keywordQueryProxy =
                        context.GetDefaultProxy(typeof(SearchServiceApplicationProxy)) as SearchServiceApplicationProxy;

                    if (keywordQueryProxy == null)
                    {
                        _SPOC.DebugInformation("UserProfileSource :: Could not create search proxy");
                        throw new Exception("Cannot find the default Search Service.  Please set the configuration value SearchServiceName");
                    }
                    else
                    {
                        _SPOC.DebugInformation("UserProfileSource :: Created search proxy:" + keywordQueryProxy.DisplayName);
                    }

                    _SPOC.DebugInformation("<br/>UserProfileSource :: Creating SearchServiceApplicationInfo ...");

                    SearchServiceApplicationInfo keywordServiceInfo =
                        keywordQueryProxy.GetSearchServiceApplicationInfo();

                    if (keywordServiceInfo == null)
                    {
                        _SPOC.DebugInformation("UserProfileSource :: Could not find SearchServiceApplicationInfo");
                    }
                    else
                    {
                        _SPOC.DebugInformation("UserProfileSource :: Found SearchServiceApplicationInfo [" + keywordServiceInfo.SearchServiceApplicationId.ToString()+"]");
                    }


                    _SPOC.DebugInformation("<br/>UserProfileSource :: Creating SearchServiceApplication ...");

                    _searchServiceApp = 
                        SearchService.Service.SearchApplications.GetValue<SearchServiceApplication>(keywordServiceInfo.SearchServiceApplicationId);

                    if (_searchServiceApp == null)
                    {
                        _SPOC.DebugInformation("UserProfileSource : SearchServiceApplication [" + _SPOC.SearchServiceName + "] : NOT Found");
                    }
                    else
                    {
                        _SPOC.DebugInformation("UserProfileSource : SearchServiceApplication [" + _SPOC.SearchServiceName + "] :  Found");

                    }
                }
                catch (Exception ex)
                {
                    _SPOC.DebugInformation("UserProfileSource.GetPeopleDataFromSearchApplication :: Could not create service context" + ex.Message);
                    throw ex;
                }
            }

            try
            {
                 // The schema has to exist before the first addKeyword call, which checks each
                 // name against AllManagedProperties.
                 _searchSchema = new Schema(_searchServiceApp);
            }
            catch(Exception ex)
            {
                _SPOC.DebugInformation("UserProfileSource :: Failed to create schema [" + ex.Message + "]");
                throw ex;
            }


            try
            {
                // Keyword query
                KeywordQuery keywordQuery = new KeywordQuery(site);

                // Every later search reuses this one query object and changes only QueryText, so
                // the properties selected below apply to all of them.
                keywordQuery.QueryText = string.Empty;
                keywordQuery.KeywordInclusion = KeywordInclusion.AllKeywords;
                // Restricts every query run through this object to the People scope.
                keywordQuery.HiddenConstraints = "scope:\"People\"";

                keywordQuery.ResultTypes = ResultType.RelevantResults;

                keywordQuery.RankingModelId = 
                    "D9BFB1A1-9036-4627-83B2-BBD9983AC8A1";

                keywordQuery.EnableFQL = true;
                keywordQuery.ResultsProvider = SearchProvider.SharepointSearch;
                keywordQuery.TrimDuplicates = true;


                _SPOC.DebugInformation("UserProfileSource :: Created query");


                // At most 10000 rows come back per query, which caps the broad, non-iterative mode
                // at that many people.
                keywordQuery.RowLimit = 10000;

                // These default properties are optional, so a name missing from the schema is
                // skipped rather than fatal; SearchServiceNoDefaults turns the whole set off.
                if (!_SPOC.SearchServiceNoDefaults)
                {
                     addKeyword(keywordQuery, "AccountName", true);
                     addKeyword(keywordQuery, "PreferredName", true);  
                     addKeyword(keywordQuery, "FirstName", true);
                     addKeyword(keywordQuery, "LastName", true); 
                     addKeyword(keywordQuery, "AboutMe", true);   
                     addKeyword(keywordQuery, "WorkEmail", true); 
                     addKeyword(keywordQuery, "OfficeNumber", true);
                     addKeyword(keywordQuery, PictureUrl, true);
                     addKeyword(keywordQuery, "JobTitle", true);
                }


                // Manager and key properties are required, so a schema without them stops here
                // with OrgChartException. The assistant property is optional and is silently
                // skipped when it is unset.
                addKeyword(keywordQuery, _SPOC.ManagerId, false);
                addKeyword(keywordQuery, _SPOC.PrimaryKey, false);
                addKeyword(keywordQuery, _SPOC.AssistantId, true); 
                
                // Display fields for chart and assistant items are required as well, except
                // FullName, which addKeyWords expands into FirstName and LastName.
                addKeyWords(keywordQuery, _SPOC.ChartItemFieldsToShow);
                addKeyWords(keywordQuery, _SPOC.AssistantItemFieldsToShow);

                // Setup result table
                DataTable resultsDataTable = new DataTable { TableName = "Results" };
                // FullName is declared before Load so cleanRow can write to it; Load adds the
                // remaining columns from the result table.
                resultsDataTable.Columns.Add(FullName, typeof(string));

                // Cleared when an assistant property is configured but is not returned as a
                // column; all assistant handling is then skipped.
                bool configurationOkay = true;

                if (_SPOC.IterativeUPSSearch)
                {
                    // Iterative mode first fetches only the start person, with a query of the form
                    // Key:"StartValue" on the configured primary-key property.
                    keywordQuery.QueryText = string.Format("{0}:\"{1}\"", _SPOC.PrimaryKey, _StartValue);
                    ResultTableCollection resultTableCollection = keywordQuery.Execute();
                    ResultTable resultTable = resultTableCollection[ResultType.RelevantResults];
                    resultsDataTable.Load(resultTable, LoadOption.OverwriteChanges);

                    // Only an exact single match walks the hierarchy. With zero or several
                    // matches, the count is logged and the loaded rows go straight to the cleaning
                    // loop.
                    if (resultsDataTable.Rows.Count == 1)
                    {
                        // ... Then get the boss.  Just to be helpful, there may not be one
                        string managerProfileKey = Convert.ToString(resultsDataTable.Rows[0][_SPOC.ManagerId]);
                        if (StringUtils.IsSet(managerProfileKey))
                        {
                            // A placeholder row carrying only the manager's key gives the start
                            // person a parent node. Its other columns stay empty, so cleanRow
                            // gives it a FullName of a single space.
                            DataRow r = resultsDataTable.NewRow();
                            resultsDataTable.Rows.Add(r);
                            r[_SPOC.PrimaryKey] = managerProfileKey;
                        }

                        if (StringUtils.IsSet(_SPOC.AssistantId))
                        {
                            if (!resultsDataTable.Columns.Contains(_SPOC.AssistantId))
                            {
                                configurationOkay = false;
                                _SPOC.DebugInformation("UserProfileSource :: Assistant [" + _SPOC.AssistantId + "] Column not set as a managed property");
                            }
                        }

                        if (configurationOkay && StringUtils.IsSet(_SPOC.AssistantId))
                        {
                            // We don't know if the assistant has someone reporting to them yet, so hang onto the ID and add them to our list
                            string assistantId = Convert.ToString(resultsDataTable.Rows[0][_SPOC.AssistantId]);
                            if (StringUtils.IsSet(assistantId))
                            {
                                _assistantIds.Add(assistantId);
                            }
                        }

                        // Walks down from the start person's key. With MaxChartDepth 1 it queries
                        // the start person's directs and then each direct's directs, so two levels
                        // are loaded below the start person.
                        searchHierarchy(_SPOC.MaxChartDepth, keywordQuery, Convert.ToString(resultsDataTable.Rows[0][_SPOC.PrimaryKey]), resultsDataTable);

                        // We've got the hierarchy, next get any missing assistants
                        if (configurationOkay)
                        {
                            // Runs after the walk, so assistants collected at every level are
                            // fetched in one pass.
                            searchAssistants(keywordQuery, resultsDataTable);
                        }
                    }
                    else
                    {
                        _SPOC.DebugInformation("UserProfileSource :: Initial Query Returned [" + resultTable.RowCount + "]");
                    }
                    _SPOC.DebugInformation("UserProfileSource :: Executed Query[" + resultTable.RowCount + "]");
                }
                else
                {
                    // Broad mode runs the query with empty text and the hidden People constraint,
                    // and loads all returned rows in one step.
                    ResultTableCollection resultTableCollection = keywordQuery.Execute();
                    ResultTable resultTable = resultTableCollection[ResultType.RelevantResults];

                    _SPOC.DebugInformation("UserProfileSource :: Executed Query[" + resultTable.RowCount + "]");
                    resultsDataTable.Load(resultTable, LoadOption.OverwriteChanges);

                    if (StringUtils.IsSet(_SPOC.AssistantId))
                    {
                        if (!resultsDataTable.Columns.Contains(_SPOC.AssistantId))
                        {
                            configurationOkay = false;
                            _SPOC.DebugInformation("UserProfileSource :: Assistant [" + _SPOC.AssistantId  + "] Column not set as a managed property");
                        }
                    }
                }



                // Each row, the manager placeholder included, is checked for an assistant and then
                // cleaned; clones built here are cleaned by addAssistantRow itself.
                foreach (DataRow r in resultsDataTable.Rows)
                {
                    if (configurationOkay)
                    {
                        if (assistantPresent(r))
                        {
                            addAssistantRow(r, resultsDataTable);
                        }
                    }

                    cleanRow(r);
                }


                // Queued clones are added only now, once enumeration is over, and only when
                // assistant handling is enabled.
                if (configurationOkay)
                {
                    foreach (DataRow r in _newAssistantRows)
                    {
                        resultsDataTable.Rows.Add(r);
                    }
                }



                // #253: Job title not found #253           
                if (!resultsDataTable.Columns.Contains("Title"))
                {
                    // An expression column keeps Title equal to JobTitle in every row without
                    // copying any values.
                    if (resultsDataTable.Columns.Contains("JobTitle"))
                    {
                        DataColumn newColumn = new DataColumn("Title", typeof(System.String), "[JobTitle]");
                        resultsDataTable.Columns.Add(newColumn);				
                    }
                }
                

                return resultsDataTable;
            }
            catch (Exception ex)
            {
                // Any failure in the query stage, including OrgChartException from addKeyword,
                // reaches the caller as a plain Exception that carries the original message.
                throw new Exception(string.Format("Error Processing Search Request :{0}", ex.Message));
            }
        }


        /// <summary>
        /// Fetches each collected assistant by key and imports each returned row unless a row with
        /// the same key and manager is already present, as when the assistant was loaded as a
        /// direct report. This brings in assistants from outside the walked hierarchy so
        /// addAssistantRow can find them.
        /// </summary>
        private void searchAssistants(KeywordQuery keywordQuery, DataTable resultsDataTable)
        {
            foreach(string assistantId in _assistantIds)
            {
                keywordQuery.QueryText = string.Format("{0}:\"{1}\"", _SPOC.PrimaryKey, assistantId);
                ResultTableCollection resultTableCollection = keywordQuery.Execute();
                ResultTable resultTable = resultTableCollection[ResultType.RelevantResults];

                DataTable t = new DataTable();
                t.Load(resultTable, LoadOption.OverwriteChanges);   

                foreach (DataRow r in t.Rows)
                {
                    string profileKey = Convert.ToString(r[_SPOC.PrimaryKey]);
                    string managerKey = Convert.ToString(r[_SPOC.ManagerId]);
                    DataView dv = new DataView(resultsDataTable);
                    // Both values have their quotes doubled for the single-quoted RowFilter
                    // literals.
                    dv.RowFilter = string.Format("[{0}]='{1}' AND [{2}]='{3}'", _SPOC.PrimaryKey, profileKey.Replace("'", "''"), _SPOC.ManagerId, managerKey.Replace("'", "''"));
                    if (dv.Count != 0)
                    {
                        continue;
                    }

                    resultsDataTable.ImportRow(r);
                }
            }
        }

        /// <summary>
        /// Depth-first walk. Each call runs one query for everyone whose manager property equals
        /// managerId and imports each result. While remainingDepth is above zero, it then searches
        /// that result's own reports with one less depth. Assistant ids met on the way are
        /// collected for searchAssistants.
        /// </summary>
        private void searchHierarchy(int remainingDepth, KeywordQuery keywordQuery, string managerId, DataTable resultsDataTable)
        {
            // A separate table, so the query results can be enumerated while resultsDataTable
            // grows and while recursion reuses the query.
            DataTable subManagers = new DataTable { TableName = "Results" };
            subManagers.Columns.Add(FullName, typeof(string));

            // Overwrites the shared query's text. The recursion below changes it again, which does
            // no harm because this call has already loaded its results.
            keywordQuery.QueryText = string.Format("{0}:\"{1}\"", _SPOC.ManagerId, managerId);
            ResultTableCollection resultTableCollection = keywordQuery.Execute();
            ResultTable resultTable = resultTableCollection[ResultType.RelevantResults];

            subManagers.Load(resultTable, LoadOption.OverwriteChanges);


            string assistantId;
            foreach (DataRow r in subManagers.Rows)
            {
                // Add Manager to Results
                resultsDataTable.ImportRow(r);

                if (StringUtils.IsSet(_SPOC.AssistantId) && r.Table.Columns.Contains(_SPOC.AssistantId))
                {
                    assistantId = Convert.ToString(r[_SPOC.AssistantId]);
                    if (!_assistantIds.Contains(assistantId) && StringUtils.IsSet(assistantId))
                    {
                        _assistantIds.Add(assistantId);
                    }
                }
                    


                // Decrement Depth and Search for Manager's Directs
                if (remainingDepth > 0)
                    searchHierarchy(remainingDepth - 1, keywordQuery, Convert.ToString(r[_SPOC.PrimaryKey]), resultsDataTable);

            }
        }

        /// <summary>
        /// Adds a property to the query's selected properties once, after checking that it exists
        /// in the search schema, and logs that property's schema settings. A missing property is
        /// skipped when ignoreMissingProperties is true and otherwise raises OrgChartException with
        /// guidance markup. A blank name is always ignored.
        /// </summary>
        private void addKeyword(KeywordQuery keywordQuery, string propertyName, bool ignoreMissingProperties)
        {
            if (_searchSchema == null)
                throw new Exception("UserProfileSource.AddKeyword : SearchSchema is null");

            if (StringUtils.NotSet(propertyName))
                return;

            // Trimmed so names taken from comma lists with spaces still match the schema.
            propertyName = propertyName.Trim();

            // A : Add field to keyWordQuery.Select if (and only ifp present in SearchSchema
            if (_searchSchema.AllManagedProperties.Contains(propertyName))
            {
                // Avoids duplicates when the same name arrives from both the defaults and a
                // display-field list.
                if (!keywordQuery.SelectProperties.Contains(propertyName))
                {
                    keywordQuery.SelectProperties.Add(propertyName);
                }

                ManagedProperty p = _searchSchema.AllManagedProperties[propertyName];

                string debugInfo = string.Format("UserProfileSource Property :: Name={0}, Description={1}, EnabledForScoping={2}, Retrievable={3}, RetForResults={4}, FullText={5} ", 
                            p.Name, p.Description, p.EnabledForScoping, p.Retrievable, p.RetrievableForResultsOnly, p.FullTextQueriable);
  
                _SPOC.DebugInformation(debugInfo);
            }
            else
            {
                // B : Unless we are told to ignore the field, if it is not present, throw an exception
                if (!ignoreMissingProperties)
                    throw new OrgChartException("<br/>The Search Application does not contain the managed property<b>" + propertyName + "</b><br/>See the guide <a href='http://docs.example/UserGuide/OrgChartUsingSharePointSearch.aspx'>Advanced User Profile Configuration</a><br/><br/>");
            }
        }

        /// <summary>
        /// Splits a comma-separated list and adds each name as a required property. FullName is
        /// matched case-insensitively after trimming and becomes two optional properties, because
        /// it is computed in cleanRow. Example: "Title, fullname" adds Title as required plus
        /// FirstName and LastName as optional.
        /// </summary>
        private void addKeyWords(KeywordQuery keywordQuery, string columnsToAdd)
        {
            if (StringUtils.NotSet(columnsToAdd))
                return;

           string[] fieldNames = columnsToAdd.Split(new char[] { ',' } );
            string fieldName;
            for(int i=0; i < fieldNames.Length; i++)
            {
                fieldName = fieldNames[i];

                // Special case where we need to make sure we add the base fields
                if (fieldName.ToLower().Trim().Equals(FullName.ToLower()))
                {
                    addKeyword(keywordQuery, "FirstName", true);
                    addKeyword(keywordQuery, "LastName", true);
                }
                else
                {
                    addKeyword(keywordQuery, fieldName, false);
                }


            }
        }
        /// <summary>
        /// Object-model path: creates the table's fixed columns, finds the start user through
        /// UserProfileManager, adds their manager as a root row and walks down with buildHierachy.
        /// Failing to get a manager object or to find the user returns the table with columns and
        /// no rows.
        /// </summary>
        private DataTable GetPeopleDataFromSharePointOM()
        {
            _dataTable = new DataTable();

            _dataTable.Columns.Add(PrimaryKeyField, typeof(string));
            _dataTable.Columns.Add(ParentField, typeof(string));
            _dataTable.Columns.Add(AssistantField, typeof(bool));

            addColumn(ColumnNames);

            UserProfileManager pmManager = null;
            SPServiceContext serviceContext;
            try
            {
                serviceContext = SPServiceContext.GetContext(SPControl.GetContextSite(System.Web.HttpContext.Current));
                pmManager = new UserProfileManager(serviceContext);
            
            }
            catch
            {
                return _dataTable;
            }

            string loginName = this._StartValue.Replace("/", "\\");
            try
            {
                if (!pmManager.UserExists(loginName))
                    return _dataTable;
            }
            catch
            {
                return _dataTable;
            }

            UserProfile userProfile = pmManager.GetUserProfile(loginName);
            string loginId = Convert.ToString(userProfile["AccountName"]).ToLower(); ;
            UserProfile managerProfile = userProfile.GetManager();

            string parentLoginId = "";
            if (managerProfile != null)
            {
                parentLoginId = Convert.ToString(managerProfile["AccountName"]);
                // A user listed as their own manager gets no manager row and becomes the root,
                // with an empty parent.
                if (!parentLoginId.ToLower().Equals(loginId))
                {
                    createTableRow(managerProfile, string.Empty, false);
                }
                else
                {
                    parentLoginId = string.Empty;
                }
            }

            // The start user is level 1 of the depth count used by buildHierachy.
            buildHierachy(userProfile, parentLoginId, 1);
            pmManager = null;
            userProfile = null;
            return _dataTable;

        }


        /// <summary>
        /// Builds the table on first read only: the search path when FetchMode is set, otherwise
        /// the object-model path, followed by the link rewrite. Later reads return the same table.
        /// </summary>
        public DataTable UserProfileTable
        {
            get
            {
                if (_dataTable == null)
                {
                    if (this._FetchMode)
                    {
                        _dataTable = this.GetPeopleDataFromSearchApplication();
                    }
                    else
                    {
                        _dataTable = this.GetPeopleDataFromSharePointOM();
                    }

                    // _dataTable must already be assigned here, because addLinkFields works on the
                    // field and not on a returned value.
                    SPServiceContext serviceContext = SPServiceContext.GetContext(SPControl.GetContextSite(System.Web.HttpContext.Current));
                    UserProfileManager pmManager = new UserProfileManager(serviceContext);
                    addLinkFields(pmManager);
                }
                return _dataTable;
            }
        }



        /// <summary>
        /// Turns one column of every row into a person link through LinkFieldGenerator. The column
        /// is _linkField, or Title when that is empty or absent from the table. The generator
        /// receives the row's AccountName, which also serves as its key, its WorkEmail and an empty
        /// site URL.
        /// </summary>
        private void addLinkFields(UserProfileManager pmManager)
        {
                if (_personLink == PersonLinkOptions.Nothing)
                    return;

                string fieldName = this._linkField;
                if (string.IsNullOrEmpty(this._linkField))
                {
                    fieldName = "Title";
                }
                else
                {
                    if (!_dataTable.Columns.Contains(this._linkField))
                    {
                        fieldName = "Title";
                    }
                }
                _dataTable.Columns.Add(new DataColumn("PrimaryKeyJavaScript"));

                string accountName = null;
                string workEmail = null;
                string siteUrl = "";
                string primaryKey = null;

                SharePointOrgChart.OrgChart.LinkFieldGenerator gen = null;
                foreach (System.Data.DataRow r in _dataTable.Rows)
                {
                    accountName = this.getField("AccountName", r);
                    workEmail = this.getField("WorkEmail", r);
                    siteUrl = "";
                    primaryKey = accountName;
                    gen = new SharePointOrgChart.OrgChart.LinkFieldGenerator(pmManager, accountName, workEmail, siteUrl, _ClassID, _JavaScriptCommand, primaryKey);
                    gen.PersonLink = this._personLink;
                    gen.GenerateLink();
                    // The cell's current text is passed to the generator, and its result replaces
                    // the cell.
                    r[fieldName] = gen.GetLink(Convert.ToString(r[fieldName]));
                }
        }

        /// <summary>
        /// Creates string columns for the chart fields, then the assistant fields, then
        /// propertyConstants, skipping names already present. List entries are used untrimmed,
        /// matching how addPropertyValueToRow later looks them up.
        /// </summary>
        private void addColumn(string[] propertyConstants)
        {
            if (StringUtils.IsSet(this._ChartItemFieldsToShow))
            {
                foreach (string property in this._ChartItemFieldsToShow.Split(','))
                {
                    if (!_dataTable.Columns.Contains(property))
                    {
                        _dataTable.Columns.Add(property, typeof (string));
                    }
                }
            }

            if (StringUtils.IsSet(this._AssistantItemFieldsToShow))
            {
                foreach (string property in this._AssistantItemFieldsToShow.Split(','))
                {
                    if (!_dataTable.Columns.Contains(property))
                    {
                        _dataTable.Columns.Add(property, typeof(string));
                    }
                }
            }


            foreach (string property in propertyConstants)
            {
                if (!_dataTable.Columns.Contains(property))
                {
                    _dataTable.Columns.Add(property, typeof(string));
                }
            }


        }
        /// <summary>
        /// Returns one property of one profile as text. FullName comes from getFullName,
        /// SPS-Birthday is reduced to day and month, and a failed lookup gives "Error with " plus
        /// the property name instead of throwing. The profile is fetched only when none is cached,
        /// so later calls return the first loginId's data whatever id they pass.
        /// </summary>
        public string GetUserDetails(string loginId, string property, bool SuppressLinkToMySite)
        {
            if (_userProfile == null)
            {
                fetchProfile(loginId);
            }

            if (property == FullName)
            {
                return getFullName(SuppressLinkToMySite);
            }
            else
            {
                try
                {
                    string value = (_userProfile[property].Value ?? "").ToString();
                    if (property.Trim().ToLower().Equals("sps-birthday"))
                    {
                        try
                        {
                            // Formatted as a two-digit day followed by the current culture's full
                            // month name; a value that cannot be parsed becomes empty.
                            return Convert.ToDateTime(value).ToString("dd MMMM");
                        }
                        catch
                        {
                            return string.Empty;
                        }
                    }

                    return value;
                }
                catch
                {
                    return "Error with " + property;
                }

            }
        }

        /// <summary>
        /// HTML-encodes first and last name joined by a space and, unless suppressed, wraps the
        /// result in a link to the profile's public URL when it has one.
        /// </summary>
        private string getFullName(bool SuppressLinkToMySite)
        {
            string fn = (_userProfile["FirstName"].Value ?? "").ToString() + " " + (_userProfile["LastName"].Value ?? "").ToString();

            string format = "{0}";

            if (!SuppressLinkToMySite)
            {
                if (_userProfile != null && _userProfile.PublicUrl != null)
                {
                    format = "<a href='" + _userProfile.PublicUrl.AbsoluteUri + "'>{0}</a>";
                }
            }

            return string.Format(format, StringUtils.HtmlEncode(fn));
        }

  


        private void fetchProfile(string loginId)
        {
            if (loginId.Contains("/"))
            {
                loginId = loginId.Replace("/", "\\");
            }

            SPServiceContext serviceContext = SPServiceContext.GetContext(SPControl.GetContextSite(System.Web.HttpContext.Current));
            UserProfileManager pmManager = new UserProfileManager(serviceContext);
            _userProfile = pmManager.GetUserProfile(loginId);
        }


        /// <summary>
        /// Depth-first walk of the profile hierarchy. It adds a row for user under parentId, adds
        /// the user's first assistant as an assistant row, then recurses into direct reports while
        /// currentLevel is below _maxDepth + 1. With _maxDepth 2, the start user is level 1 and
        /// directs are level 2. At level 2 only the first eligible direct report is walked, and
        /// that gives one level-3 row marked NeverExclude and not expanded.
        /// </summary>
        private void buildHierachy(UserProfile user, string parentId, int currentLevel)
        {
            string loginId = Convert.ToString(user["AccountName"]);
            

            // 3 Create ROW
            DataRow dr = createTableRow(user, parentId, false);

            // Rows at the deepest level get a NeverExclude flag, and the column is created the
            // first time it is needed. A null dr means the row already existed, so nothing is
            // flagged.
            if (currentLevel == _maxDepth + 1 && dr != null)
            {
                if (!dr.Table.Columns.Contains("NeverExclude"))
                {
                    dr.Table.Columns.Add("NeverExclude", typeof(bool));
                }
                dr["NeverExclude"] = true;
            }

            // Assistants
            string assistantLoginId = string.Empty;
            try
            {
                // Failures reading the assistant or loading their profile are swallowed, so a bad
                // assistant entry never stops the walk.
                UserProfileValueCollection u = user["Assistant"];
                if (u != null && u[0] != null)
                {
                    SPServiceContext serviceContext = SPServiceContext.GetContext(SPControl.GetContextSite(System.Web.HttpContext.Current));
                    UserProfileManager pmManager = new UserProfileManager(serviceContext);
                    try
                    {
                        assistantLoginId = Convert.ToString(u[0]);
                        UserProfile assistantProfile = pmManager.GetUserProfile(assistantLoginId);
                        // The assistant row's parent is this user, and createTableRow keys it as
                        // parent:login so it does not collide with the assistant's own row.
                        createTableRow(assistantProfile, loginId, true);
                    }
                    catch
                    {
                    }   
                }
            }
            catch
            {
            }

          


            List<string> alreadyDone = new List<string>();
            // Seeding with the assistant's lowercased login skips a direct report who is also this
            // user's assistant, so that person appears once, as the assistant. The entry is an
            // empty string when there is no assistant.
            alreadyDone.Add(assistantLoginId.ToLower());



            if (currentLevel < _maxDepth + 1)
            {
                // 4 Travel down to subordinates           


                foreach (UserProfile subOrdinate in user.GetDirectReports())
                {
                    // Skips a profile listed among its own direct reports, so a user is never
                    // nested under themselves.
                    if (user.Equals(subOrdinate))
                    {
                        continue;
                    }

                    
                    string subordinateLoginId = Convert.ToString(subOrdinate["AccountName"]);

                    if (alreadyDone.Contains(subordinateLoginId.ToLower()))
                    {
                        continue;
                    }
                    alreadyDone.Add(subordinateLoginId);


                   


                    buildHierachy(subOrdinate, loginId, currentLevel + 1);

                    if (currentLevel == _maxDepth)
                    {
                        break;
                    }
                }
            }






        }

    
        /// <summary>
        /// Adds one profile as a row, or returns null when a row with the same lowercased account
        /// name and parent already exists. The selected custom fields and RowColumnNames are filled
        /// first, and key, parent and assistant flag are set afterwards. That order replaces the
        /// profile's own Manager value, written into the Manager column, with parentId.
        /// </summary>
        private DataRow createTableRow(UserProfile user, string parentId, bool isAssistant)
        {
            // 1 Find account name
            string loginId = Convert.ToString(user["AccountName"]).Trim().ToLower();

            // 2 Look for row in table
            DataView dv = new DataView(_dataTable);
            dv.RowFilter = string.Format("[{0}]='{1}' AND [{2}]='{3}'", PrimaryKeyField, loginId.Replace("'", "''"), ParentField,parentId.Trim().ToLower().Replace("'","''"));
            if (dv.Count != 0)
                return null; // Previously added...

            // 3 Create ROW
            DataRow newUserRow = _dataTable.NewRow();


            string selectedColumns = isAssistant ? _AssistantItemFieldsToShow : _ChartItemFieldsToShow;
            addPropertyValueToRow(newUserRow, RowColumnNames, user, selectedColumns);

            if (isAssistant)
            {
                // Example: assistant b under manager a gets the key a:b, which keeps it apart from
                // b's own row keyed b.
                newUserRow[PrimaryKeyField] = parentId + ":" + loginId;
            }
            else
            {
                newUserRow[PrimaryKeyField] = loginId;
            }
            

            newUserRow[ParentField] = parentId;
            newUserRow[AssistantField] = isAssistant;
            _dataTable.Rows.Add(newUserRow);
            return newUserRow;
        }


        /// <summary>
        /// Copies profile values into the row: first the comma-listed custom properties, then the
        /// standard ones, so a standard property overwrites a custom one of the same name. Each
        /// property is tried on its own, and any failure, such as an unknown property or a missing
        /// column, leaves that cell unset.
        /// </summary>
        private void addPropertyValueToRow(DataRow newUserRow, string[] propertyConstants, UserProfile user, string customProperties)
        {
           
            string value = null;

            if (StringUtils.IsSet(customProperties))
            {
                string[] customPropArr = customProperties.Split(',');
                foreach (string property in customPropArr)
                {


                    try
                    {
                        value = Convert.ToString(user[property].Value ?? "");
                        switch (property) 
                        {
                            case "SPS-Birthday":
                                if (StringUtils.IsSet(value))
                                {
                                    // SPS-Birthday keeps only day and month name, while
                                    // SPS-HireDate below uses the culture's long date format.
                                    value = Convert.ToDateTime(value).ToString("dd MMMM");
                                }
                                break;
                            case "SPS-HireDate":
                                if (StringUtils.IsSet(value))
                                {
                                    value = Convert.ToDateTime(value).ToLongDateString();
                                }
                                break;
                         } 

                        newUserRow[property] = value;
                    }
                    catch
                    {

                    }
                }
            }

            foreach (string property in propertyConstants)
            {
                string propertyValue = "";
                try
                {
                    switch (property)
                    {
                        case "SPS-TimeZone":
                            // The stored value is an SPTimeZone object. Its description is kept,
                            // or an empty string when the value is not one.
                            SPTimeZone timeZone = user[property].Value as SPTimeZone;
                            if (timeZone != null)
                            {
                                propertyValue = timeZone.Description;
                            }
                            break;
                        case FullName:
                            propertyValue = (user["FirstName"].Value ?? "").ToString() + " " + (user["LastName"].Value ?? "").ToString();
                            break;

                        case "SPS-HireDate":
                            propertyValue = Convert.ToString(user[property].Value ?? "");
                            if (StringUtils.IsSet(propertyValue))
                            {
                                propertyValue = Convert.ToDateTime(propertyValue).ToLongDateString();
                            }
                            
                            break;
                        case PictureUrl:
                            propertyValue = (user[property].Value ?? "").ToString();
                            if (string.IsNullOrEmpty(propertyValue))
                            {
                                // Empty pictures get the defaultphoto.jpg resource URL, which
                                // needs the page given to the constructor; other URLs get
                                // apostrophes encoded as %27, as in cleanRow.
                                propertyValue = _page.ClientScript.GetWebResourceUrl(this.GetType(), "SharePointOrgChart.OrgChart.defaultphoto.jpg");
                            }
                            else
                            {
                                propertyValue = propertyValue.Replace("'", "%27");
                            }
                            break;
                        default:
                            propertyValue = (user[property].Value ?? "").ToString();
                            break;
                    }

              

                newUserRow[property] = propertyValue;
                }
                catch
                {
                }
            }



        }

        /// <summary>
        /// Returns the manager's account name for loginId. It returns loginId itself when the user
        /// has no manager, and an empty string for a blank id, an unavailable profile service or an
        /// unknown user.
        /// </summary>
        internal static string GetManagersLoginId(System.Web.UI.Page page, string loginId)
        {
            UserProfileManager pmManager = null;

            // A null, empty or whitespace-only id returns an empty string before any service call.
            if (string.IsNullOrEmpty(loginId)) return "";
            if (loginId.Trim().Length == 0) return "";

            SPServiceContext serviceContext;
            try
            {
                serviceContext = SPServiceContext.GetContext(SPControl.GetContextSite(System.Web.HttpContext.Current));
                pmManager = new UserProfileManager(serviceContext);
            }
            catch
            {
                return "";
            }
            try
            {
                if (!pmManager.UserExists(loginId)) return "";
            }
            catch
            {
                return "";
            }
            UserProfile userProfile = pmManager.GetUserProfile(loginId);
            UserProfile managerProfile = userProfile.GetManager();
            pmManager = null;
            userProfile = null;

            if (managerProfile == null)
            {
                // Without a manager the user is the top of the chain, so their own id is returned.
                return loginId;
            }
            else
            {
                return Convert.ToString(managerProfile["AccountName"].Value);
            }


        }

        /// <summary>
        /// Runs a free-text UserProfileManager search and returns one row per user profile found.
        /// Empty searchText or PrimaryKey returns an empty table with no columns. Failures creating
        /// columns, creating the manager or searching are rethrown with the step named, while
        /// failures on individual fields are ignored.
        /// </summary>
        internal DataTable SearchProfileService(string searchText, string PrimaryKey, string DefaultPhotoUrl, string DisplayFields)
        {
           
            if (string.IsNullOrEmpty(PrimaryKey))
                return new DataTable();

            if (string.IsNullOrEmpty(searchText))
                return new DataTable();


            // 1 Create Result DataTable
            DataTable dt = new DataTable();
            try
            {
                addColumnToTable(PrimaryKey, dt);
                addColumnToTable(FullName, dt);
                addColumnToTable("AccountName", dt);
                addColumnToTable("Office", dt);
                addColumnToTable("Title", dt);
                addColumnToTable("Department", dt);
                addColumnToTable(PictureUrl, dt);
                addColumnToTable("WorkEmail", dt);
                addColumnToTable("WorkPhone", dt);
                addColumnToTable(UserProfileSource.MySite, dt);
                
                if (StringUtils.IsSet(DisplayFields))
                {
                    foreach (string fieldName in DisplayFields.Split(','))
                    {
                        // Extra display columns are named in trimmed lower case, and their values
                        // are read further down from the profile property of that name.
                        addColumnToTable(fieldName.Trim().ToLower(), dt);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SearchProfileService: Problem Creating Results Columns [ " + ex.Message + "]");
            }

            // 2 Create UserProfile Manager
            UserProfileManager pmManager = null;
            try
            {
                SPServiceContext serviceContext = SPServiceContext.GetContext(SPControl.GetContextSite(System.Web.HttpContext.Current));
                pmManager = new UserProfileManager(serviceContext);
            }
            catch (Exception ex)
            {
                throw new Exception("SearchProfileService: Problem Creating UserProfileManager [ " + ex.Message + "]");
            }

            // 3 Search UserProfile Manager
            ProfileBase[] profiles = null;
            try
            {
                profiles = pmManager.Search(searchText);
            }
            catch (Exception ex)
            {
                throw new Exception("SearchProfileService: Problem Searching UserProfileManager [ " + ex.Message + "]");
            }



            // 4 Add each user to the Results            
            foreach (ProfileBase pb in profiles)
            {
                // Profiles of non-user types, and anything that is not a UserProfile, are skipped.
                if (pb.ProfileType != ProfileType.User)
                {
                    continue;
                }

                UserProfile user = pb as UserProfile;

                if (user == null)
                {
                    continue;
                }
                DataRow dr = dt.NewRow();

                // Key Field
                try
                {
                    dr[PrimaryKey] = user["AccountName"].Value.ToString().Replace('\\', '/');
                }
                 catch (Exception ex)
                {
                    throw new Exception("SearchProfileService: Error with Account Name  [ " + ex.Message + "]");
                }

                // Other fields
                try
                {
                    // First and Last Name
                    dr[FullName] = (user["FirstName"].Value ?? "") + " " + (user["LastName"].Value ?? "");
                    // When both names are empty the joined value is a single space, which trims to
                    // nothing, so the account name is shown instead.
                    if (string.IsNullOrEmpty(Convert.ToString(dr[FullName]).Trim()))
                    {
                        dr[FullName] = user["AccountName"].Value;
                    }


                    // Photo URL
                    dr[PictureUrl] = Convert.ToString(user[PictureUrl].Value);
                    if (string.IsNullOrEmpty(Convert.ToString(dr[PictureUrl])))
                    {
                        dr[PictureUrl] = (DefaultPhotoUrl == null ? "" : DefaultPhotoUrl);
                    }                    

                    // Public URL (AKA MySite)
                    if (user.PublicUrl != null)
                    {
                        // MySite holds a ready-made anchor to the public profile URL whose link
                        // text is >>.
                        dr[UserProfileSource.MySite] = string.Format("<a href='{0}'>{1}</a>", user.PublicUrl.AbsoluteUri, ">>");
                    }


                    // Remaining fields
                    foreach (DataColumn c in dr.Table.Columns)
                    {
                        // Columns filled above are skipped. Every other column, AccountName and
                        // the extra display fields included, is read from the profile property of
                        // the same name, and the cell is left unset if that fails.
                        if (c.ColumnName.ToLower().Equals(UserProfileSource.FullName.ToLower()) ||
                            c.ColumnName.ToLower().Equals(UserProfileSource.PictureUrl.ToLower()) ||
                            c.ColumnName.ToLower().Equals(UserProfileSource.MySite.ToLower()) ||
                            c.ColumnName.ToLower().Equals(PrimaryKey.ToLower()))
                        {
                            // Already handled
                            continue;
                        }

                        try
                        {
                            dr[c.ColumnName] = user[c.ColumnName].Value ?? "";
                        }
                        catch
                        {
                        }
                    }

                }
                catch
                {
                }
                // The row is added even when filling some of its fields failed.
                dt.Rows.Add(dr);


            }

            return dt;
        }

        /// <summary>
        /// Adds a string column unless one with that name already exists, so repeated names in
        /// DisplayFields cause no error.
        /// </summary>
        private static void addColumnToTable(string ColumnName, DataTable table)
        {
            if (table.Columns.Contains(ColumnName))
                return;

            table.Columns.Add(ColumnName, typeof(string));
        }

        /// <summary>
        /// Copies every ColumnNames property into dr except the primary-key and manager fields,
        /// matched case-insensitively, which leaves the hierarchy keys to the caller. When the
        /// first assignment fails because the row lacks the column, the column is added to the
        /// row's table and the value is written again.
        /// </summary>
        internal void CopyStandardProfileFieldsToRow(UserProfile user, DataRow dr, string primaryKey, string managerField, string DefaultPhotoUrl)
        {
            DataTable resultTable = dr.Table;

            foreach (string fieldName in ColumnNames)
            {
                if (fieldName.ToLower().Equals(primaryKey.ToLower()) || fieldName.ToLower().Equals(managerField.ToLower()))
                    continue;


                string value = "";
                switch (fieldName)
                {
                    case "SPS-TimeZone":
                        SPTimeZone timeZone = user[fieldName].Value as SPTimeZone;
                        if (timeZone != null)
                        {
                            value = timeZone.Description;
                        }
                        break;

                    case FullName:
                        value = (user["FirstName"].Value ?? "").ToString() + " " + (user["LastName"].Value ?? "").ToString();
                        break;

                    case PictureUrl:
                        // A picture with no value takes DefaultPhotoUrl.
                        value = (user[fieldName].Value ?? DefaultPhotoUrl).ToString();
                        break;
                    default:
                        value = (user[fieldName].Value ?? "").ToString();
                        break;
                }

                try
                {
                    dr[fieldName] = value;
                }
                catch
                {
                    if (!resultTable.Columns.Contains(fieldName))
                    {
                        resultTable.Columns.Add(fieldName, typeof (string));
                    }
                    dr[fieldName] = value;
                }
            }
        }
        /// <summary>
        /// Reports whether the profile service knows loginId; any failure, including the lack of a
        /// request context, gives false.
        /// </summary>
        internal static bool UserExists(string loginId)
        {
            UserProfileManager pmManager = null;
            try
            {
                SPServiceContext serviceContext = SPServiceContext.GetContext(SPControl.GetContextSite(System.Web.HttpContext.Current));
                pmManager = new UserProfileManager(serviceContext);
                return pmManager.UserExists(loginId);
            }
            catch
            {
                return false;
            }
            finally
            {
                pmManager = null;
            }
        }
        
    }
}
