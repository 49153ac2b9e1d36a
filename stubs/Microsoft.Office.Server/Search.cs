// Stand-in for SharePoint Server's Search service (Microsoft.Office.Server.Search, .Query, .Administration):
// a service of the SharePoint host, not rebuilt here. People search over the profiles of the in-memory User
// Profile store: its managed properties are the profiles' property names and a keyword query is evaluated
// over the profiles; the host adds search service applications to SearchService.Service and their proxies
// to a site's SPServiceContext. Only the members the project calls, plus the few a host needs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server.Search
{
    // The namespace UserProfileSource imports; it calls nothing of it.
    public class SearchServiceException : Exception
    {
        public SearchServiceException(string message) : base(message) { }
    }
}

namespace Microsoft.Office.Server.Search.Administration
{
    /// <summary>The farm's search service (one per application domain) and its applications.</summary>
    public class SearchService
    {
        private static readonly SearchService _service = new SearchService();

        public static SearchService Service { get { return _service; } }

        private readonly SearchServiceApplicationCollection _applications = new SearchServiceApplicationCollection();

        public SearchServiceApplicationCollection SearchApplications { get { return _applications; } }
    }

    public class SearchServiceApplicationCollection
    {
        private readonly List<SearchServiceApplication> _applications = new List<SearchServiceApplication>();

        /// <summary>Adds an application to the farm (the host does this).</summary>
        public void Add(SearchServiceApplication application)
        {
            lock (_applications) _applications.Add(application);
        }

        /// <summary>The application of that name (any case), or null.</summary>
        public T GetValue<T>(string name) where T : SearchServiceApplication
        {
            lock (_applications) return _applications.OfType<T>().FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The application with that id, or null.</summary>
        public T GetValue<T>(Guid id) where T : SearchServiceApplication
        {
            lock (_applications) return _applications.OfType<T>().FirstOrDefault(a => a.Id == id);
        }
    }

    public class SearchServiceApplication
    {
        public SearchServiceApplication(string name)
        {
            Name = name;
            Id = Guid.NewGuid();
        }

        public string Name { get; private set; }
        public Guid Id { get; private set; }
    }

    /// <summary>A site's connection to a search service application.</summary>
    public class SearchServiceApplicationProxy : SPServiceApplicationProxy
    {
        private readonly SearchServiceApplication _application;

        public SearchServiceApplicationProxy(SearchServiceApplication application)
        {
            _application = application;
            Id = Guid.NewGuid();
            DisplayName = application.Name;
        }

        public SearchServiceApplicationInfo GetSearchServiceApplicationInfo()
        {
            return new SearchServiceApplicationInfo { SearchServiceApplicationId = _application.Id };
        }
    }

    public class SearchServiceApplicationInfo
    {
        public Guid SearchServiceApplicationId { get; set; }
    }

    /// <summary>The managed properties of an application: the properties the profiles have been given.</summary>
    public class Schema
    {
        public Schema(SearchServiceApplication application)
        {
            if (application == null)
                throw new ArgumentNullException("application");
            AllManagedProperties = new ManagedPropertyCollection();
        }

        public ManagedPropertyCollection AllManagedProperties { get; private set; }
    }

    public class ManagedPropertyCollection
    {
        public bool Contains(string name)
        {
            return UserProfileManager.PropertyNames.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        public ManagedProperty this[string name]
        {
            get
            {
                if (!Contains(name))
                    throw new KeyNotFoundException("There is no managed property " + name);
                return new ManagedProperty { Name = name, Retrievable = true, FullTextQueriable = true };
            }
        }
    }

    public class ManagedProperty
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool EnabledForScoping { get; set; }
        public bool Retrievable { get; set; }
        public bool RetrievableForResultsOnly { get; set; }
        public bool FullTextQueriable { get; set; }
    }
}

namespace Microsoft.Office.Server.Search.Query
{
    public enum KeywordInclusion { AllKeywords, AnyKeyword }
    public enum ResultType { None = 0, RelevantResults = 1 }
    public enum SearchProvider { Default, SharepointSearch, FASTSearch }

    /// <summary>
    /// A people query over the profiles. QueryText holds terms separated by spaces: Property:"value" (or
    /// Property:value) keeps the people whose property has that value, any other word the people with a value
    /// containing it; all terms must hold (AnyKeyword: one). "" is every person. SelectProperties are the columns,
    /// RowLimit (when set) the most rows.
    /// </summary>
    public class KeywordQuery
    {
        private static readonly Regex Term = new Regex("(?:([\\w-]+):)?(?:\"([^\"]*)\"|(\\S+))");

        public KeywordQuery(SPSite site) { SelectProperties = new StringCollection(); }
        public string QueryText { get; set; }
        public KeywordInclusion KeywordInclusion { get; set; }
        public string HiddenConstraints { get; set; }
        public ResultType ResultTypes { get; set; }
        public string RankingModelId { get; set; }
        public bool EnableFQL { get; set; }
        public SearchProvider ResultsProvider { get; set; }
        public bool TrimDuplicates { get; set; }
        public int RowLimit { get; set; }
        public StringCollection SelectProperties { get; private set; }

        public ResultTableCollection Execute()
        {
            DataTable table = new DataTable("RelevantResults");
            foreach (string name in SelectProperties)
                table.Columns.Add(name, typeof(string));

            List<Match> terms = Term.Matches(QueryText ?? string.Empty).Cast<Match>().ToList();
            foreach (UserProfile profile in UserProfileManager.Profiles.ToList())
            {
                Func<Match, bool> holds = t => Holds(profile, t.Groups[1].Value, t.Groups[2].Success ? t.Groups[2].Value : t.Groups[3].Value);
                bool found = KeywordInclusion == KeywordInclusion.AnyKeyword && terms.Count > 0 ? terms.Any(holds) : terms.All(holds);
                if (!found || (RowLimit > 0 && table.Rows.Count >= RowLimit))
                    continue;

                DataRow row = table.NewRow();
                foreach (DataColumn column in table.Columns)
                    row[column] = (object)profile.Text(column.ColumnName) ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return new ResultTableCollection(new ResultTable(table));
        }

        private static bool Holds(UserProfile profile, string property, string value)
        {
            if (property.Length > 0)
                return value.Equals(profile.Text(property) ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            return profile.PropertyNames.Any(name => (profile.Text(name) ?? string.Empty).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public class ResultTableCollection
    {
        private readonly ResultTable _relevantResults;

        internal ResultTableCollection(ResultTable relevantResults) { _relevantResults = relevantResults; }

        public ResultTable this[ResultType type] { get { return type == ResultType.RelevantResults ? _relevantResults : null; } }
    }

    /// <summary>The rows of a query's results, read as a data reader (DataTable.Load reads it).</summary>
    public class ResultTable : IDataReader
    {
        private readonly DataTableReader _reader;

        internal ResultTable(DataTable table)
        {
            RowCount = table.Rows.Count;
            _reader = table.CreateDataReader();
        }

        public int RowCount { get; private set; }
        public object this[int i] { get { return _reader[i]; } }
        public object this[string name] { get { return _reader[name]; } }
        public int Depth { get { return _reader.Depth; } }
        public bool IsClosed { get { return _reader.IsClosed; } }
        public int RecordsAffected { get { return _reader.RecordsAffected; } }
        public int FieldCount { get { return _reader.FieldCount; } }
        public void Close() { _reader.Close(); }
        public DataTable GetSchemaTable() { return _reader.GetSchemaTable(); }
        public bool NextResult() { return _reader.NextResult(); }
        public bool Read() { return _reader.Read(); }
        public void Dispose() { _reader.Dispose(); }
        public bool GetBoolean(int i) { return _reader.GetBoolean(i); }
        public byte GetByte(int i) { return _reader.GetByte(i); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return _reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
        public char GetChar(int i) { return _reader.GetChar(i); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return _reader.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
        public IDataReader GetData(int i) { return _reader.GetData(i); }
        public string GetDataTypeName(int i) { return _reader.GetDataTypeName(i); }
        public DateTime GetDateTime(int i) { return _reader.GetDateTime(i); }
        public decimal GetDecimal(int i) { return _reader.GetDecimal(i); }
        public double GetDouble(int i) { return _reader.GetDouble(i); }
        public Type GetFieldType(int i) { return _reader.GetFieldType(i); }
        public float GetFloat(int i) { return _reader.GetFloat(i); }
        public Guid GetGuid(int i) { return _reader.GetGuid(i); }
        public short GetInt16(int i) { return _reader.GetInt16(i); }
        public int GetInt32(int i) { return _reader.GetInt32(i); }
        public long GetInt64(int i) { return _reader.GetInt64(i); }
        public string GetName(int i) { return _reader.GetName(i); }
        public int GetOrdinal(string name) { return _reader.GetOrdinal(name); }
        public string GetString(int i) { return _reader.GetString(i); }
        public object GetValue(int i) { return _reader.GetValue(i); }
        public int GetValues(object[] values) { return _reader.GetValues(values); }
        public bool IsDBNull(int i) { return _reader.IsDBNull(i); }
    }
}
