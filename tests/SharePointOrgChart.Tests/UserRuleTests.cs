/*
 * Checks UserRule.Eval against one-row DataTables. It covers comparisons on numbers, dates and
 * text, operators that take several values, case-insensitive text operators, and state operators
 * for emptiness, truth and rows marked by the graft column. Row and Eval build the row and the
 * rule, so each assertion fits on one line, with the tested cell always in the column "Cell".
 */
using System.Data;
using SharePointOrgChart.OrgChart;
using SharePointOrgChart.Rules;
using Xunit;

namespace SharePointOrgChart.Tests
{
    public class UserRuleTests
    {
        /// <summary>
        /// Builds a two-column table, the tested column plus ListGrafter.GraftColumn as a bool set
        /// to false, and returns its one added row; the graft column lets FromSecondList be read,
        /// and false keeps ordinary rows out of it.
        /// </summary>
        private static DataRow Row(string column, object value)
        {
            DataTable table = new DataTable();
            table.Columns.Add(column);
            table.Columns.Add(ListGrafter.GraftColumn, typeof(bool));
            return table.Rows.Add(value, false);
        }

        /// <summary>
        /// Evaluates one operator against one cell, always under the field name "Cell", so the rule
        /// finds the column Row made.
        /// </summary>
        private static bool Eval(object cell, UserRuleEnum op, string value)
        {
            return new UserRule("Cell", op, value).Eval(Row("Cell", cell));
        }

        [Fact]
        public void ComparesNumbersDatesAndTextOnTheCellsText()
        {
            // as numbers: 9 < 10 although "9" > "10" as text
            Assert.True(Eval("9", UserRuleEnum.LessThan, "10"));
            Assert.False(Eval("9", UserRuleEnum.GreaterThanOrEqual, "10"));
            // 10.0 equals 10 because both sides parse as numbers; as text they would differ.
            Assert.True(Eval("10.0", UserRuleEnum.EqualTo, "10"));
            Assert.True(Eval("11", UserRuleEnum.GreaterThan, "10"));
            Assert.True(Eval("10", UserRuleEnum.LessThanOrEqual, "10"));
            // as dates
            Assert.True(Eval("2014-03-01", UserRuleEnum.GreaterThan, "2013-12-31"));
            // Dates compare by value, so a midnight time on the right still equals the bare date.
            Assert.True(Eval("2014-03-01", UserRuleEnum.EqualTo, "2014-03-01 00:00"));
            // as text, ignoring case, with the markup removed; a number and a text compare as text
            Assert.True(Eval("<b>Manager</b>", UserRuleEnum.EqualTo, "manager"));
            Assert.True(Eval("Manager", UserRuleEnum.NotEqual, "Director"));
            Assert.True(Eval("abc", UserRuleEnum.LessThan, "ABD"));
            // "Room 12" does not parse as a number, so both sides compare as text, and the letter
            // sorts after the digit.
            Assert.True(Eval("Room 12", UserRuleEnum.GreaterThan, "12"));

            // a field name with a space is found under its XML-encoded column name
            DataTable table = new DataTable();
            table.Columns.Add("Job_x0020_Title");
            Assert.True(new UserRule("Job Title", UserRuleEnum.EqualTo, "CEO").Eval(table.Rows.Add("CEO")));

            // no field, a field that is not a column, or a disabled rule never match
            Assert.False(new UserRule(null, UserRuleEnum.IsEmpty, "").Eval(Row("Cell", "")));
            Assert.False(new UserRule("Other", UserRuleEnum.IsEmpty, "").Eval(Row("Cell", "")));
            Assert.False(Eval("x", UserRuleEnum.Disabled, "x"));
        }

        [Fact]
        public void BetweenAndInListTakeSeveralValues()
        {
            Assert.True(Eval("15", UserRuleEnum.Between, "10,20"));
            Assert.True(Eval("20", UserRuleEnum.Between, "10, 20"));
            Assert.False(Eval("9", UserRuleEnum.Between, "10,20"));
            Assert.True(Eval("2014-06-01", UserRuleEnum.Between, "2014-01-01,2014-12-31"));
            Assert.True(Eval("m", UserRuleEnum.Between, "a,z"));
            // With a single value there is no range, so Between does not match.
            Assert.False(Eval("15", UserRuleEnum.Between, "10"));

            Assert.True(Eval("Sales", UserRuleEnum.InList, "IT, sales,HR"));
            // List items are trimmed, as " sales" above shows, and compare as numbers where both
            // sides parse, so 3 finds 3.0.
            Assert.True(Eval("3", UserRuleEnum.InList, "1,3.0,5"));
            Assert.False(Eval("Finance", UserRuleEnum.InList, "IT,Sales,HR"));
        }

        [Fact]
        public void TextOperatorsIgnoreCase()
        {
            Assert.True(Eval("Head of Sales", UserRuleEnum.Contains, "of sa"));
            Assert.False(Eval("Head of Sales", UserRuleEnum.Contains, "Marketing"));
            Assert.True(Eval("Head of Sales", UserRuleEnum.StartsWith, "head"));
            Assert.False(Eval("Head of Sales", UserRuleEnum.StartsWith, "Sales"));
            Assert.True(Eval("<a href='x'>Head of Sales</a>", UserRuleEnum.EndsWith, "SALES"));
            Assert.True(Eval("Head of Sales", UserRuleEnum.MatchesRegexp, "^head.*s$"));
            Assert.False(Eval("Head of Sales", UserRuleEnum.MatchesRegexp, "^Sales"));
            // An invalid pattern gives false rather than an exception out of Eval.
            Assert.False(Eval("Head of Sales", UserRuleEnum.MatchesRegexp, "(unclosed"));
        }

        [Fact]
        public void StateOperatorsReadEmptinessTruthAndTheSecondList()
        {
            Assert.True(Eval("  ", UserRuleEnum.IsEmpty, ""));
            // DBNull counts as empty, just as a cell of spaces does.
            Assert.True(Eval(System.DBNull.Value, UserRuleEnum.IsEmpty, ""));
            Assert.False(Eval("x", UserRuleEnum.IsEmpty, ""));

            foreach (string yes in new[] { "True", "yes", "1" })
            {
                Assert.True(Eval(yes, UserRuleEnum.IsTrue, ""));
                Assert.False(Eval(yes, UserRuleEnum.IsFalse, ""));
            }
            // The empty string reads as false for both operators.
            foreach (string no in new[] { "False", "No", "0", "" })
            {
                Assert.False(Eval(no, UserRuleEnum.IsTrue, ""));
                Assert.True(Eval(no, UserRuleEnum.IsFalse, ""));
            }

            // rows the ListGrafter added carry its column set to true
            DataRow grafted = Row("Cell", "Vacant");
            grafted[ListGrafter.GraftColumn] = true;
            Assert.True(new UserRule("Cell", UserRuleEnum.FromSecondList, "").Eval(grafted));
            Assert.False(new UserRule("Cell", UserRuleEnum.FromSecondList, "").Eval(Row("Cell", "Alice")));
            DataTable plain = new DataTable();
            plain.Columns.Add("Cell");
            // A table without the graft column still evaluates FromSecondList, giving false rather
            // than throwing.
            Assert.False(new UserRule("Cell", UserRuleEnum.FromSecondList, "").Eval(plain.Rows.Add("Alice")));
        }
    }
}
