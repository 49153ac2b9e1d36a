// Part of the SharePoint stand-in: evaluates a query's CAML (Where with And, Or, Eq, Neq, Gt, Geq, Lt, Leq,
// Contains, BeginsWith, IsNull, IsNotNull, In; OrderBy) on in-memory list items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class Caml
    {
        public static IEnumerable<SPListItem> Apply(SPList list, IEnumerable<SPListItem> items, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return items;
            XElement root = XElement.Parse("<Query>" + query + "</Query>");
            XElement where = root.Element("Where");
            if (where != null && where.Elements().Any())
            {
                XElement condition = where.Elements().First();
                items = items.Where(item => Matches(list, item, condition)).ToList();
            }
            XElement orderBy = root.Element("OrderBy");
            if (orderBy != null)
            {
                IOrderedEnumerable<SPListItem> ordered = null;
                foreach (XElement fieldRef in orderBy.Elements("FieldRef"))
                {
                    SPField field = Field(list, fieldRef);
                    bool descending = "FALSE".Equals((string)fieldRef.Attribute("Ascending"), StringComparison.OrdinalIgnoreCase);
                    Func<SPListItem, string> key = item => Text(field, item);
                    // Sort keys are the fields' display text, compared ordinally and without case,
                    // so numbers and dates sort as strings ("10" before "9"). SharePoint instead
                    // orders by the field's type.
                    ordered = ordered == null
                        ? (descending ? items.OrderByDescending(key, StringComparer.OrdinalIgnoreCase) : items.OrderBy(key, StringComparer.OrdinalIgnoreCase))
                        : (descending ? ordered.ThenByDescending(key, StringComparer.OrdinalIgnoreCase) : ordered.ThenBy(key, StringComparer.OrdinalIgnoreCase));
                }
                if (ordered != null) items = ordered.ToList();
            }
            return items;
        }

        private static SPField Field(SPList list, XElement fieldRef)
        {
            return list.Fields.GetField((string)fieldRef.Attribute("Name"));
        }

        private static string Text(SPField field, SPListItem item)
        {
            return field.GetFieldValueAsText(item[field.InternalName]);
        }

        private static bool Matches(SPList list, SPListItem item, XElement condition)
        {
            switch (condition.Name.LocalName)
            {
                case "And": return condition.Elements().All(c => Matches(list, item, c));
                case "Or": return condition.Elements().Any(c => Matches(list, item, c));
            }

            XElement fieldRef = condition.Element("FieldRef");
            SPField field = Field(list, fieldRef);
            object raw = item[field.InternalName];
            string actual = "TRUE".Equals((string)fieldRef.Attribute("LookupId"), StringComparison.OrdinalIgnoreCase) && raw != null
                ? new SPFieldLookupValue(Convert.ToString(raw)).LookupId.ToString(CultureInfo.InvariantCulture)
                : field.GetFieldValueAsText(raw);
            XElement value = condition.Element("Value");
            string type = value == null ? null : (string)value.Attribute("Type");
            string expected = value == null ? null : value.Value;
            if (type == "Boolean" && raw != null) actual = Convert.ToBoolean(raw) ? "1" : "0";

            switch (condition.Name.LocalName)
            {
                case "IsNull": return string.IsNullOrEmpty(actual);
                case "IsNotNull": return !string.IsNullOrEmpty(actual);
                case "Eq": return Compare(actual, expected, type) == 0;
                case "Neq": return Compare(actual, expected, type) != 0;
                case "Gt": return !string.IsNullOrEmpty(actual) && Compare(actual, expected, type) > 0;
                case "Geq": return !string.IsNullOrEmpty(actual) && Compare(actual, expected, type) >= 0;
                case "Lt": return !string.IsNullOrEmpty(actual) && Compare(actual, expected, type) < 0;
                case "Leq": return !string.IsNullOrEmpty(actual) && Compare(actual, expected, type) <= 0;
                case "Contains": return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "In": return condition.Element("Values").Elements("Value").Any(v => Compare(actual, v.Value, (string)v.Attribute("Type")) == 0);
                // Any other element, such as DateRangesOverlap or Membership, throws in this stub,
                // though SharePoint's CAML supports them.
                default: throw new SPException("Unsupported CAML element: " + condition.Name.LocalName);
            }
        }

        private static int Compare(string actual, string expected, string type)
        {
            double a, b;
            DateTime da, db;
            switch (type)
            {
                case "Number":
                case "Integer":
                case "Counter":
                case "Currency":
                    if (double.TryParse(actual, NumberStyles.Any, CultureInfo.InvariantCulture, out a) && double.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out b))
                        return a.CompareTo(b);
                    break;
                case "DateTime":
                    if (DateTime.TryParse(actual, CultureInfo.InvariantCulture, DateTimeStyles.None, out da) && DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.None, out db))
                        return da.CompareTo(db);
                    break;
            }
            return string.Compare(actual ?? string.Empty, expected ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
    }
}
