/*
 * Reads people from Active Directory into DataTables. Each table has the PrimaryKey, ManagerId and
 * optional AssistantId columns, the fixed attributes, PictureUrl and any requested extra
 * attributes. GetHierarchy finds the start person, adds their manager, then walks reports
 * recursively through addPerson; GetSingleUser, SearchAD and GetPictureBytes each run their own
 * searches. Every search opens a new DirectoryEntry at InitialLDAPPath, or the default directory
 * when that is unset, and is limited to user objects. PrimaryKey and ManagerId name columns in
 * createTable and addRow, so they are set before a table is built. Failures are rethrown as
 * ActiveDirectorySourceException carrying the method name and path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Web;
using SharePointOrgChart.Common;

namespace SharePointOrgChart.UserProfileIntegration
{
    /// <summary>
    /// Reads people and their reporting lines from Active Directory.
    /// Rows are keyed by distinguished name; an assistant also appears under the person they assist,
    /// keyed "assistant DN-manager DN".  Without an InitialLDAPPath the directory is the one named by the
    /// application setting InitialLDAPPath, else the domain of the server.
    /// </summary>
    public class ActiveDirectorySource
    {
        public const string PictureUrl = "PictureUrl";
        /// <summary>
        /// addRow appends the URL-encoded distinguished name, so each row's picture is served by
        /// this page for that person.
        /// </summary>
        public const string ImageServerUrl = "/_layouts/SharePointOrgChart/ADImageServer.aspx?DN=";

        // The attributes shown for each person, in column order
        public static readonly string[] ColumnNames = new string[] { "displayName", "title", "department", "mail", "telephoneNumber", "sAMAccountName" };

        private const string DistinguishedName = "distinguishedName";
        /// <summary>
        /// createSearcher ANDs this with every filter, so only user objects are returned.
        /// </summary>
        private const string PersonFilter = "(objectClass=user)";

        public ActiveDirectorySource()
        {
            // A caller can still overwrite the path read from the application settings.
            InitialLDAPPath = ConfigurationManager.AppSettings["InitialLDAPPath"];
        }

        public string PrimaryKey { get; set; }
        public string ManagerId { get; set; }
        public string AssistantId { get; set; }
        public string ManagerFilter { get; set; }

        private string _managerADField;
        public string ManagerADField
        {
            // A null or empty setting falls back to the standard "manager" attribute.
            get { return StringUtils.IsSet(_managerADField) ? _managerADField : "manager"; }
            set { _managerADField = value; }
        }

        public string InitialLDAPPath { get; set; }

        /// <summary>
        /// The start person (account name, DOMAIN\name or distinguished name), their manager and their reports down to depth levels.
        /// </summary>
        public DataTable GetHierarchy(string startValue, int depth)
        {
            DataTable table = createTable(null);
            try
            {
                SearchResult person = findPerson(startValue);
                if (person == null)
                {
                    // This exception passes the first catch unchanged, so its message is not
                    // wrapped again.
                    throw new ActiveDirectorySourceException(string.Format("Cannot find [{0}] in Active Directory", startValue));
                }

                string managerDN = getValue(person, ManagerADField);
                if (StringUtils.IsSet(managerDN))
                {
                    SearchResult manager = findOne(equalsFilter(DistinguishedName, managerDN));
                    // The manager is added only when found, enabled and passing ManagerFilter. Its
                    // ManagerId is empty, so it has no parent in the table.
                    if (manager != null && !isDisabled(manager) && isManager(managerDN))
                    {
                        addRow(table, manager, managerDN, string.Empty, false);
                    }
                }

                // The start person keeps managerDN as parent even when the manager row was not
                // added. Recursion starts at level 1.
                addPerson(table, person, managerDN, 1, depth);
            }
            catch (ActiveDirectorySourceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw failure("GetHierarchy", ex);
            }
            return table;
        }

        /// <summary>
        /// The row of one person
        /// </summary>
        public DataTable GetSingleUser(string distinguishedName)
        {
            DataTable table = createTable(null);
            try
            {
                SearchResult person = findOne(equalsFilter(DistinguishedName, distinguishedName));
                if (person != null)
                {
                    // Unlike SearchAD and GetHierarchy, this returns a row for a disabled account
                    // too.
                    addRow(table, person, getValue(person, DistinguishedName), getValue(person, ManagerADField), false);
                }
            }
            catch (Exception ex)
            {
                throw failure("GetSingleUser", ex);
            }
            return table;
        }

        /// <summary>
        /// The people whose attributes (comma separated) contain the text
        /// </summary>
        public DataTable SearchAD(string fields, string text)
        {
            DataTable table = createTable(fields);
            if (StringUtils.NotSet(fields) || StringUtils.NotSet(text))
            {
                // With no fields or no text, the caller gets the empty table with its columns.
                return table;
            }

            StringBuilder filter = new StringBuilder("(|");
            foreach (string field in fields.Split(','))
            {
                if (StringUtils.IsSet(field))
                {
                    // Fields "mail,title" and text "ann" give "(|(mail=*ann*)(title=*ann*))". The
                    // text passes through LDAPEscape before it joins the filter.
                    filter.AppendFormat("({0}=*{1}*)", field.Trim(), text.Trim().LDAPEscape());
                }
            }
            filter.Append(")");

            try
            {
                // The requested fields are passed on, so their attributes are loaded and fill the
                // extra columns.
                foreach (SearchResult person in findAll(filter.ToString(), fields))
                {
                    if (!isDisabled(person))
                    {
                        addRow(table, person, getValue(person, DistinguishedName), getValue(person, ManagerADField), false);
                    }
                }
            }
            catch (Exception ex)
            {
                throw failure("SearchAD", ex);
            }
            return table;
        }

        /// <summary>
        /// The thumbnailPhoto of a person, or null
        /// </summary>
        public byte[] GetPictureBytes(string distinguishedName)
        {
            try
            {
                SearchResult person = findOne(equalsFilter(DistinguishedName, distinguishedName), "thumbnailPhoto");
                if (person == null || person.Properties["thumbnailPhoto"].Count == 0)
                {
                    return null;
                }

                // Binary values come as bytes; a directory client that hands every value as text (Mono's) gives UTF-8
                object photo = person.Properties["thumbnailPhoto"][0];
                return photo as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(photo));
            }
            catch (Exception ex)
            {
                throw failure("GetPictureBytes", ex);
            }
        }

        private void addPerson(DataTable table, SearchResult person, string managerDN, int level, int depth)
        {
            if (isDisabled(person))
            {
                // Returning here also skips the disabled person's assistant and reports, so
                // everyone below them is left out.
                return;
            }

            string dn = getValue(person, DistinguishedName);
            addRow(table, person, dn, managerDN, false);

            // The assistant is drawn beside the person they assist, not among the reports
            string assistantDN = getValue(person, "assistant");
            if (StringUtils.IsSet(assistantDN))
            {
                SearchResult assistant = findOne(equalsFilter(DistinguishedName, assistantDN));
                if (assistant != null && !isDisabled(assistant))
                {
                    // The assistant row gets its own key, "assistant DN-person DN", so the same
                    // account can also appear as an ordinary report elsewhere. Its parent is the
                    // person, and the AssistantId column is marked "true".
                    addRow(table, assistant, assistantDN + "-" + dn, dn, true);
                }
            }

            // Depth counts levels of reports below the start person. With depth 1 the start (level
            // 1) loads its reports at level 2, where 2 > 1 stops further loading; depth 0 returns
            // the start person alone.
            if (level > depth || !isManager(dn))
            {
                return;
            }

            foreach (SearchResult report in findAll(equalsFilter(ManagerADField, dn)))
            {
                // The assistant is already placed beside the person, so it is skipped among the
                // reports. With no assistant the empty DN matches no report.
                if (!getValue(report, DistinguishedName).Equals(assistantDN, StringComparison.OrdinalIgnoreCase))
                {
                    addPerson(table, report, dn, level + 1, depth);
                }
            }
        }

        /// <summary>
        /// Is the person one the ManagerFilter treats as a manager
        /// </summary>
        private bool isManager(string distinguishedName)
        {
            if (StringUtils.NotSet(ManagerFilter))
            {
                // With no ManagerFilter, everyone counts as a manager and has their reports
                // loaded.
                return true;
            }

            // A bare filter such as "department=IT" is wrapped to "(department=IT)" so that it can
            // be ANDed.
            string managerFilter = ManagerFilter.Trim().StartsWith("(") ? ManagerFilter.Trim() : "(" + ManagerFilter.Trim() + ")";
            // The search ANDs the DN match, this filter and the user filter added by
            // createSearcher.
            return findOne("(&" + equalsFilter(DistinguishedName, distinguishedName) + managerFilter + ")") != null;
        }

        private SearchResult findPerson(string startValue)
        {
            if (StringUtils.NotSet(startValue))
            {
                return null;
            }

            // Navigation passes distinguished names with '/' for '\' and assistants as "assistant DN-manager DN"
            string value = startValue.Trim().Replace("/,", "\\,");
            if (value.Contains("="))
            {
                if (value.Contains("-CN="))
                {
                    // An assistant key "CN=A,OU=X-CN=B,OU=X" is cut back to the assistant's own
                    // DN, "CN=A,OU=X".
                    value = value.Substring(0, value.IndexOf("-CN="));
                }
                return findOne(equalsFilter(DistinguishedName, value));
            }

            // DOMAIN\name or DOMAIN/name
            string accountName = value.Substring(value.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            return findOne(equalsFilter("sAMAccountName", accountName));
        }

        private DirectorySearcher createSearcher(DirectoryEntry root, string filter, string fields)
        {
            DirectorySearcher searcher = new DirectorySearcher(root, "(&" + PersonFilter + filter + ")");
            searcher.SearchScope = SearchScope.Subtree;
            searcher.PropertiesToLoad.AddRange(ColumnNames);
            // These are always loaded because addRow, addPerson and isDisabled read them whatever
            // columns the table has.
            searcher.PropertiesToLoad.AddRange(new string[] { DistinguishedName, ManagerADField, "assistant", "userAccountControl" });
            if (StringUtils.IsSet(fields))
            {
                foreach (string field in fields.Split(','))
                {
                    if (StringUtils.IsSet(field)) searcher.PropertiesToLoad.Add(field.Trim());
                }
            }
            return searcher;
        }

        private DirectoryEntry createRoot()
        {
            return StringUtils.IsSet(InitialLDAPPath) ? new DirectoryEntry(InitialLDAPPath) : new DirectoryEntry();
        }

        private SearchResult findOne(string filter, string fields = null)
        {
            // Each search opens and disposes its own directory entry, so no connection is shared
            // between calls.
            using (DirectoryEntry root = createRoot())
            using (DirectorySearcher searcher = createSearcher(root, filter, fields))
            {
                return searcher.FindOne();
            }
        }

        private List<SearchResult> findAll(string filter, string fields = null)
        {
            using (DirectoryEntry root = createRoot())
            using (DirectorySearcher searcher = createSearcher(root, filter, fields))
            using (SearchResultCollection results = searcher.FindAll())
            {
                // The results are copied into a list inside the using blocks, so callers can
                // iterate them after the collection is disposed.
                return new List<SearchResult>(results.Cast<SearchResult>());
            }
        }

        private DataTable createTable(string fields)
        {
            DataTable table = new DataTable();
            table.Columns.Add(PrimaryKey, typeof(string));
            table.Columns.Add(ManagerId, typeof(string));
            if (StringUtils.IsSet(AssistantId))
            {
                table.Columns.Add(AssistantId, typeof(string));
            }

            foreach (string column in ColumnNames)
            {
                table.Columns.Add(column, typeof(string));
            }
            table.Columns.Add(PictureUrl, typeof(string));

            if (StringUtils.IsSet(fields))
            {
                foreach (string field in fields.Split(','))
                {
                    // A requested field that is already a column is not added twice.
                    if (StringUtils.IsSet(field) && !table.Columns.Contains(field.Trim()))
                    {
                        table.Columns.Add(field.Trim(), typeof(string));
                    }
                }
            }
            return table;
        }

        private void addRow(DataTable table, SearchResult person, string key, string managerDN, bool isAssistant)
        {
            DataRow row = table.NewRow();
            foreach (DataColumn column in table.Columns)
            {
                // Every column is filled from the attribute of the same name. The key, manager and
                // assistant columns are then overwritten below.
                row[column] = getValue(person, column.ColumnName);
            }

            row[PrimaryKey] = key;
            row[ManagerId] = managerDN;
            if (StringUtils.IsSet(AssistantId))
            {
                row[AssistantId] = isAssistant ? "true" : "false";
            }
            // The picture is built from the person's real DN, not the row key, so an assistant row
            // shows the assistant's own photo.
            row[PictureUrl] = ImageServerUrl + HttpUtility.UrlEncode(getValue(person, DistinguishedName));
            table.Rows.Add(row);
        }

        private static string getValue(SearchResult person, string attribute)
        {
            ResultPropertyValueCollection values = person.Properties[attribute];
            // Multi-valued attributes give only their first value; a missing attribute gives an
            // empty string.
            return values != null && values.Count > 0 ? Convert.ToString(values[0]) : string.Empty;
        }

        private static bool isDisabled(SearchResult person)
        {
            string value = getValue(person, "userAccountControl");
            if (StringUtils.NotSet(value))
            {
                // An account without userAccountControl counts as enabled.
                return false;
            }

            return ((UserAccountControlFlags)Convert.ToInt32(value)).Has(UserAccountControlFlags.AccountDisabled);
        }

        private static string equalsFilter(string attribute, string value)
        {
            return string.Format("({0}={1})", attribute, value.LDAPEscape());
        }

        private ActiveDirectorySourceException failure(string method, Exception ex)
        {
            // The message reads, for example, "ActiveDirectorySource.SearchAD [path] : message".
            return new ActiveDirectorySourceException(string.Format("ActiveDirectorySource.{0} [{1}] : {2}", method, InitialLDAPPath, ex.Message));
        }
    }
}
