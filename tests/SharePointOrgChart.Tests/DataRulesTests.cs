using System.Data;
using SharePointOrgChart.Rules;
using Xunit;

namespace SharePointOrgChart.Tests
{
    public class DataRulesTests
    {
        private static DataTable People()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Person");
            table.Columns.Add("Job Title");
            table.Rows.Add("alice", "CEO");
            table.Rows.Add("bob", "Contractor");
            table.Rows.Add("carol", "Engineer");
            return table;
        }

        [Fact]
        public void ExclusionRuleRemovesMatchingPeople()
        {
            DataTable table = new DataRules("Job Title=^Contr", null, null, null, null, null, null, null).Table(People());
            table.AcceptChanges();

            Assert.Equal(new[] { "alice", "carol" }, new[] { table.Rows[0]["Person"], table.Rows[1]["Person"] });
            Assert.Equal(2, table.Rows.Count);
        }
    }
}
