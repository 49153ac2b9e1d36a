/*
 * Evaluates one conditional format rule against a DataRow. It finds the column by the field's name
 * or its XML-encoded form, strips HTML from the cell text and applies the operator to the trimmed
 * text. Equality, ordering, Between and InList go through compare, which reads both sides as
 * numbers, then as dates, and otherwise as text, ignoring case in the current culture. A disabled
 * rule, missing row or field, unknown column, malformed Between range or invalid pattern makes
 * Eval return false.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using SharePointOrgChart.Common;
using SharePointOrgChart.OrgChart;

namespace SharePointOrgChart.Rules
{
    /// <summary>
    /// A conditional format rule: a field, an operator and a value, evaluated against a chart row.
    /// </summary>
    public class UserRule
    {
        private string _field;
        private UserRuleEnum _operator;
        private string _value;

        public UserRule(string field, UserRuleEnum ruleOperator, string value)
        {
            _field = field;
            _operator = ruleOperator;
            // A null value becomes empty, so Eval and ToString can trim and encode it directly.
            _value = value ?? string.Empty;
        }

        /// <summary>
        /// Evaluates the rule against a row of the chart.
        /// </summary>
        /// <param name="row">The row of the item being drawn</param>
        /// <returns>True if the row's field satisfies the rule</returns>
        public bool Eval(DataRow row)
        {
            if (_operator == UserRuleEnum.Disabled || row == null || StringUtils.NotSet(_field))
                return false;

            string column = _field.Trim();
            if (!row.Table.Columns.Contains(column))
            {
                // SharePoint list tables name columns by XmlConvert.EncodeName of the title, so
                // "Job Title" is also tried as "Job_x0020_Title".
                column = XmlConvert.EncodeName(column);
                if (!row.Table.Columns.Contains(column))
                    return false;
            }

            // compare the text the user sees, not the markup around it
            string text = (StringUtils.RemoveHtml(Convert.ToString(row[column])) ?? string.Empty).Trim();
            string value = _value.Trim();

            switch (_operator)
            {
                case UserRuleEnum.EqualTo:
                    // Because compare reads numbers first, "10" equals "10.0", and text such as
                    // "abc" equals "ABC".
                    return compare(text, value) == 0;
                case UserRuleEnum.NotEqual:
                    return compare(text, value) != 0;
                case UserRuleEnum.GreaterThan:
                    return compare(text, value) > 0;
                case UserRuleEnum.GreaterThanOrEqual:
                    return compare(text, value) >= 0;
                case UserRuleEnum.LessThan:
                    return compare(text, value) < 0;
                case UserRuleEnum.LessThanOrEqual:
                    return compare(text, value) <= 0;
                case UserRuleEnum.Between:
                    // two values separated by a comma, both ends included
                    string[] range = value.Split(',');
                    // "1,5" splits into two ends. A value with no comma or with three parts is
                    // rejected.
                    if (range.Length != 2)
                        return false;
                    string low = range[0].Trim(), high = range[1].Trim();
                    // Ends of different kinds, such as a number and a word, make the rule false
                    // for every row.
                    if (getDataType(low) != getDataType(high))
                        return false;
                    // Both ends are included: with "1,5", text "5" matches and "6" does not.
                    return compare(text, low) >= 0 && compare(text, high) <= 0;
                case UserRuleEnum.Contains:
                    // An empty value matches every row, since IndexOf of an empty string is 0.
                    return text.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0;
                case UserRuleEnum.StartsWith:
                    return text.StartsWith(value, StringComparison.CurrentCultureIgnoreCase);
                case UserRuleEnum.EndsWith:
                    return text.EndsWith(value, StringComparison.CurrentCultureIgnoreCase);
                case UserRuleEnum.InList:
                    foreach (string item in value.Split(','))
                    {
                        // Each list item is compared as EqualTo does, so "HR, IT" matches "it".
                        if (compare(text, item.Trim()) == 0)
                            return true;
                    }
                    return false;
                case UserRuleEnum.IsEmpty:
                    return StringUtils.NotSet(text);
                case UserRuleEnum.IsTrue:
                    return isTrue(text);
                case UserRuleEnum.IsFalse:
                    // IsFalse is only the negation of isTrue, so empty text or any word other than
                    // true, yes or 1 counts as false.
                    return !isTrue(text);
                case UserRuleEnum.MatchesRegexp:
                    try
                    {
                        return Regex.IsMatch(text, value, RegexOptions.IgnoreCase);
                    }
                    catch (ArgumentException)
                    {
                        // An invalid pattern throws ArgumentException, which is turned into no
                        // match.
                        return false;
                    }
                case UserRuleEnum.FromSecondList:
                    // rows added by the ListGrafter carry the graft column set to true
                    return row.Table.Columns.Contains(ListGrafter.GraftColumn) && isTrue(Convert.ToString(row[ListGrafter.GraftColumn]));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Describes the rule for the debug output.
        /// </summary>
        public override string ToString()
        {
            // Field and value are HTML-encoded; the operator is shown by its enum name.
            return string.Format("Field: <b>{0}</b> Operator: <b>{1}</b> Value: <b>{2}</b>",
                StringUtils.HtmlEncode(_field ?? string.Empty), _operator, StringUtils.HtmlEncode(_value));
        }

        /// <summary>
        /// Compares two texts as numbers or dates when both are such, otherwise as text ignoring case.
        /// </summary>
        private static int compare(string left, string right)
        {
            RuleDataType dataType = getDataType(left);
            // Mixed kinds fall back to text: "5" against "abc" compares as strings, so "10" sorts
            // before "9" only in that case.
            if (dataType != getDataType(right))
                dataType = RuleDataType.isString;

            switch (dataType)
            {
                case RuleDataType.isNumber:
                    // Parse cannot fail here, since getDataType already succeeded with the same
                    // styles and culture.
                    return double.Parse(left, NumberStyles.Any, CultureInfo.CurrentCulture).CompareTo(double.Parse(right, NumberStyles.Any, CultureInfo.CurrentCulture));
                case RuleDataType.isDate:
                    return DateTime.Parse(left, CultureInfo.CurrentCulture).CompareTo(DateTime.Parse(right, CultureInfo.CurrentCulture));
                default:
                    return string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        private static RuleDataType getDataType(string text)
        {
            double number;
            DateTime date;
            // Numbers are tried before dates, so a bare "12" is a number. NumberStyles.Any also
            // accepts the culture's thousands separators and currency symbol.
            if (double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out number))
                return RuleDataType.isNumber;
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                return RuleDataType.isDate;
            return RuleDataType.isString;
        }

        private static bool isTrue(string text)
        {
            string trimmed = text.Trim();
            // "true" and "yes" match in any case, but only the exact text "1" counts.
            return trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("1");
        }
    }
}
