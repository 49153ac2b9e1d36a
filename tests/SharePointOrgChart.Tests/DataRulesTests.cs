/*
 * Runs rule strings over small tables of people through DataRules.Table and
 * DataExclusionRules.Table, then checks which rows remain and how cells were rewritten. The eight
 * rule strings go in a fixed order: exclusion, inclusion, extend, smart draw, HTML format,
 * truncate, substring and blank fields. Each row check calls AcceptChanges first, so any rows the
 * rules marked deleted are gone before names are read by index.
 */
using System.Data;
using System.Linq;
using SharePointOrgChart.OrgChart;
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
            // The pattern '^Contr' matches the start of bob's 'Contractor', so he alone is
            // dropped; the other seven rule strings are null.
            DataTable table = new DataRules("Job Title=^Contr", null, null, null, null, null, null, null).Table(People());
            // Committing the table takes rows marked deleted out of Rows, so indexes 0 and 1 are
            // the two people left.
            table.AcceptChanges();

            Assert.Equal(new[] { "alice", "carol" }, new[] { table.Rows[0]["Person"], table.Rows[1]["Person"] });
            Assert.Equal(2, table.Rows.Count);
        }

        /// <summary>
        /// Named optional arguments let each case set only the rule strings it tests, leaving every
        /// other position null.
        /// </summary>
        private static DataRules Rules(string exclusion = null, string inclusion = null, string extend = null, string smartDraw = null,
            string htmlFormat = null, string truncate = null, string substring = null, string blanks = null)
        {
            return new DataRules(exclusion, inclusion, extend, smartDraw, htmlFormat, truncate, substring, blanks);
        }

        private static string[] Kept(DataTable table)
        {
            table.AcceptChanges();
            return table.Rows.Cast<DataRow>().Select(r => (string)r["Person"]).ToArray();
        }

        [Fact]
        public void InclusionNeverExcludeAndBlankFieldsChooseTheRows()
        {
            // inclusion keeps matching rows only; a rule naming no column is skipped, not the rules after it
            Assert.Equal(new[] { "alice", "carol" }, Kept(Rules(inclusion: "Nope=x,Job Title=CEO|eng").Table(People())));

            DataTable table = People();
            table.Columns.Add("Phone");
            table.Columns.Add("NeverExclude", typeof(bool));
            table.Rows[0]["Phone"] = "123";
            table.Rows[1]["NeverExclude"] = true;
            table.Rows[2]["Phone"] = " ";
            // dave fills all four columns: a contractor with a phone and NeverExclude false.
            table.Rows.Add("dave", "Contractor", "456", false);
            // NeverExclude protects from exclusion and blank fields; blank or white space counts as blank; a field
            // the table lacks is passed over, a space after the comma is not part of the name (both rule classes)
            Assert.Equal(new[] { "alice", "bob", "dave" }, Kept(new DataExclusionRules(null, null, null, null, null, null, null, "Nope, Phone").Table(table.Copy())));
            // Runs on the original table, since the check above used a copy: dave falls to the
            // exclusion, carol's blank Phone to the blank rule, and bob stays through
            // NeverExclude. Kept commits those deletions, so the next check sees only alice and
            // bob.
            Assert.Equal(new[] { "alice", "bob" }, Kept(Rules(exclusion: "Job Title=Contractor", blanks: "Nope, Phone").Table(table)));
            // but not from inclusion
            Assert.Equal(new[] { "alice" }, Kept(Rules(inclusion: "Job Title=CEO").Table(table)));

            // a field with a space is found under its XML-encoded column name
            DataTable encoded = new DataTable();
            encoded.Columns.Add("Person");
            encoded.Columns.Add("Job_x0020_Title");
            encoded.Rows.Add("alice", "CEO");
            encoded.Rows.Add("bob", "<span>Contractor</span>");
            // Only bob is expected to go, so '^contractor$' must match his cell although it is
            // wrapped in a span and differs in case.
            Assert.Equal(new[] { "alice" }, Kept(Rules(exclusion: "Job Title=^contractor$").Table(encoded)));
        }

        [Fact]
        public void ExtendedLineAndSmartDrawRulesMarkTheRows()
        {
            DataTable table = Rules(extend: "Job Title=CEO;50,Person=bob", smartDraw: "Job Title=Engineer").Table(People());

            // alice gets her own 50, bob (named without a height) gets 35, and carol gets 0.
            Assert.Equal(new object[] { "50", "35", "0" }, table.Rows.Cast<DataRow>().Select(r => r["ExtendVertical"]));
            Assert.Equal(new object[] { false, false, true }, table.Rows.Cast<DataRow>().Select(r => r["ExcludeFromSmartDraw"]));
        }

        [Fact]
        public void HtmlFormatTruncateAndSubstringRulesRewriteCells()
        {
            DataTable table = People();
            table.Columns.Add("Department");
            table.Rows[0]["Department"] = "<a href='/d'>Management</a>";
            table.Rows[1]["Department"] = "Operations";
            table.Rows[2]["Department"] = "IT";

            // Department keeps its link around the shortened text; 'IT' and 'bob' fit within four
            // characters and stay as they were.
            Rules(htmlFormat: "Job Title=CEO;<b>{0}</b>", truncate: "Department=4", substring: "Person=4").Table(table);

            Assert.Equal(new object[] { "<b>CEO</b>", "Contractor", "Engineer" }, table.Rows.Cast<DataRow>().Select(r => r["Job Title"]));
            Assert.Equal(new object[] { "<a href='/d'><span title='Management'>Mana...</span></a>", "<span title='Operations'>Oper...</span>", "IT" },
                table.Rows.Cast<DataRow>().Select(r => r["Department"]));
            Assert.Equal(new object[] { "<span title='alice'>alic...</span>", "bob", "<span title='carol'>caro...</span>" },
                table.Rows.Cast<DataRow>().Select(r => r["Person"]));

            // plain text is encoded into the markup the rules write
            table = People();
            table.Rows[0]["Person"] = table.Rows[0]["Job Title"] = "O'Neil & <Sons>";
            Rules(truncate: "Job Title=5", substring: "Person=5").Table(table);
            // Distinct folds both cells into one value, so truncate and substring write the same
            // markup for five characters; the title encodes the apostrophe, ampersand and
            // less-than sign but leaves '>'.
            Assert.Equal(new[] { "<span title='O&#39;Neil &amp; &lt;Sons>'>O&#39;Nei...</span>" }, new[] { table.Rows[0]["Person"], table.Rows[0]["Job Title"] }.Distinct());
        }
    }
}
