// Stand-in for SharePoint Server's Search service (Microsoft.Office.Server.Search, .Query, .Administration):
// a service of the SharePoint host, not rebuilt here; only the members the project calls.
using System;
using System.Collections.Specialized;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server.Search
{
    public class SearchServiceException : Exception
    {
        public SearchServiceException(string message) : base(message) { }
    }
}

namespace Microsoft.Office.Server.Search.Administration
{
    public class SearchService
    {
        public static SearchService Service { get { throw new NotImplementedException(); } }
        public SearchServiceApplicationCollection SearchApplications { get { throw new NotImplementedException(); } }
    }

    public class SearchServiceApplicationCollection
    {
        public T GetValue<T>(string name) where T : SearchServiceApplication { throw new NotImplementedException(); }
        public T GetValue<T>(Guid id) where T : SearchServiceApplication { throw new NotImplementedException(); }
    }

    public class SearchServiceApplication
    {
    }

    public class SearchServiceApplicationProxy : SPServiceApplicationProxy
    {
        public SearchServiceApplicationInfo GetSearchServiceApplicationInfo() { throw new NotImplementedException(); }
    }

    public class SearchServiceApplicationInfo
    {
        public Guid SearchServiceApplicationId { get; set; }
    }

    public class Schema
    {
        public Schema(SearchServiceApplication application) { throw new NotImplementedException(); }
        public ManagedPropertyCollection AllManagedProperties { get { throw new NotImplementedException(); } }
    }

    public class ManagedPropertyCollection
    {
        public bool Contains(string name) { throw new NotImplementedException(); }
        public ManagedProperty this[string name] { get { throw new NotImplementedException(); } }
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

    public class KeywordQuery
    {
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
        public ResultTableCollection Execute() { throw new NotImplementedException(); }
    }

    public class ResultTableCollection
    {
        public ResultTable this[ResultType type] { get { throw new NotImplementedException(); } }
    }

    public abstract class ResultTable : IDataReader
    {
        public abstract int RowCount { get; }
        public abstract object this[int i] { get; }
        public abstract object this[string name] { get; }
        public abstract int Depth { get; }
        public abstract bool IsClosed { get; }
        public abstract int RecordsAffected { get; }
        public abstract int FieldCount { get; }
        public abstract void Close();
        public abstract DataTable GetSchemaTable();
        public abstract bool NextResult();
        public abstract bool Read();
        public abstract void Dispose();
        public abstract bool GetBoolean(int i);
        public abstract byte GetByte(int i);
        public abstract long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length);
        public abstract char GetChar(int i);
        public abstract long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length);
        public abstract IDataReader GetData(int i);
        public abstract string GetDataTypeName(int i);
        public abstract DateTime GetDateTime(int i);
        public abstract decimal GetDecimal(int i);
        public abstract double GetDouble(int i);
        public abstract Type GetFieldType(int i);
        public abstract float GetFloat(int i);
        public abstract Guid GetGuid(int i);
        public abstract short GetInt16(int i);
        public abstract int GetInt32(int i);
        public abstract long GetInt64(int i);
        public abstract string GetName(int i);
        public abstract int GetOrdinal(string name);
        public abstract string GetString(int i);
        public abstract object GetValue(int i);
        public abstract int GetValues(object[] values);
        public abstract bool IsDBNull(int i);
    }
}
