// Stand-in for SharePoint's fields and field values (Microsoft.SharePoint.dll): text, number, boolean, URL,
// lookup, person and calculated fields. A calculated field computes its formula ([Field] references, "text"
// and numbers joined with &) from the item; a lookup gives "id;#text" of the looked-up item's field.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace Microsoft.SharePoint
{
    public enum SPUrlFieldFormatType { Hyperlink = 0, Image = 1 }

    public enum SPFieldType { Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, Calculated = 17, User = 20 }

    public class SPFieldCollection : IEnumerable
    {
        private readonly List<SPField> _fields = new List<SPField>();

        internal SPFieldCollection(SPList list) { List = list; }

        public SPList List { get; private set; }

        internal void AddBuiltIn(SPField field) { _fields.Add(field); }

        /// <summary>Adds a field named displayName and returns its internal name.</summary>
        public string Add(string displayName, SPFieldType type, bool required)
        {
            // The required flag is ignored here and in AddLookup, unlike SharePoint, which marks
            // the new field required. The internal name is only XML-encoded (a space becomes
            // _x0020_) and is never shortened, unlike SharePoint, which cuts internal names to 32
            // characters.
            string internalName = XmlConvert.EncodeName(displayName);
            if (_fields.Any(f => f.InternalName.Equals(internalName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A field with the name " + displayName + " already exists.");
            _fields.Add(SPField.Create(this, type, internalName, displayName));
            return internalName;
        }

        public string AddLookup(string displayName, Guid lookupListId, bool required)
        {
            string internalName = Add(displayName, SPFieldType.Lookup, required);
            ((SPFieldLookup)GetFieldByInternalName(internalName)).LookupList = lookupListId.ToString("B");
            return internalName;
        }

        /// <summary>The field with this display name (SharePoint's indexer).</summary>
        public SPField this[string displayName]
        {
            get
            {
                SPField field = _fields.FirstOrDefault(f => f.Title.Equals(displayName, StringComparison.OrdinalIgnoreCase));
                if (field == null) throw new ArgumentException("Value does not fall within the expected range: " + displayName);
                return field;
            }
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = _fields.FirstOrDefault(f => f.Id == id);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
                return field;
            }
        }

        public SPField this[int index] { get { return _fields[index]; } }

        public SPField GetFieldByInternalName(string internalName)
        {
            SPField field = _fields.FirstOrDefault(f => f.InternalName.Equals(internalName, StringComparison.OrdinalIgnoreCase));
            if (field == null) throw new ArgumentException("Value does not fall within the expected range: " + internalName);
            return field;
        }

        /// <summary>The field with this display, internal or static name.</summary>
        public SPField GetField(string name)
        {
            SPField field = _fields.FirstOrDefault(f => f.Title.Equals(name, StringComparison.OrdinalIgnoreCase))
                            ?? _fields.FirstOrDefault(f => f.InternalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (field == null) throw new ArgumentException("Value does not fall within the expected range: " + name);
            return field;
        }

        public int Count { get { return _fields.Count; } }
        public IEnumerator GetEnumerator() { return _fields.GetEnumerator(); }
    }

    public class SPField
    {
        internal SPField(SPFieldCollection fields, SPFieldType type, string internalName, string title)
        {
            ParentList = fields.List;
            Type = type;
            InternalName = internalName;
            Title = title;
            Id = Guid.NewGuid();
        }

        internal static SPField Create(SPFieldCollection fields, SPFieldType type, string internalName, string title)
        {
            switch (type)
            {
                case SPFieldType.Calculated: return new SPFieldCalculated(fields, internalName, title);
                case SPFieldType.Lookup: return new SPFieldLookup(fields, type, internalName, title);
                case SPFieldType.User: return new SPFieldUser(fields, internalName, title);
                case SPFieldType.URL: return new SPFieldUrl(fields, internalName, title);
                case SPFieldType.Boolean: return new SPFieldBoolean(fields, internalName, title);
                default: return new SPField(fields, type, internalName, title);
            }
        }

        public SPList ParentList { get; private set; }
        public Guid Id { get; private set; }
        public string Title { get; set; }
        public string InternalName { get; private set; }
        public SPFieldType Type { get; private set; }
        public bool Hidden { get; set; }
        /// <summary>
        /// Update does nothing in this stub because changes to a field's properties take effect at
        /// once. In SharePoint they are stored only when Update is called.
        /// </summary>
        public void Update() { }

        /// <summary>The value as text, without SharePoint's "id;#" or "type;#" prefixes.</summary>
        public virtual string GetFieldValueAsText(object value)
        {
            if (value is double) return ((double)value).ToString(CultureInfo.InvariantCulture);
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class SPFieldBoolean : SPField
    {
        internal SPFieldBoolean(SPFieldCollection fields, string internalName, string title) : base(fields, SPFieldType.Boolean, internalName, title) { }

        public override string GetFieldValueAsText(object value)
        {
            if (value == null) return string.Empty;
            return Convert.ToBoolean(value) ? "Yes" : "No";
        }
    }

    public class SPFieldUrl : SPField
    {
        internal SPFieldUrl(SPFieldCollection fields, string internalName, string title) : base(fields, SPFieldType.URL, internalName, title) { }

        /// <summary>Whether the URL is shown as a link or as a picture.</summary>
        public SPUrlFieldFormatType DisplayFormat { get; set; }

        public override string GetFieldValueAsText(object value)
        {
            return value == null ? string.Empty : new SPFieldUrlValue(Convert.ToString(value)).Url;
        }
    }

    public class SPFieldLookup : SPField
    {
        internal SPFieldLookup(SPFieldCollection fields, SPFieldType type, string internalName, string title) : base(fields, type, internalName, title) { }

        /// <summary>Id of the looked-up list, as "{guid}".</summary>
        public string LookupList { get; set; }
        /// <summary>Internal name of the looked-up list's field that gives the text.</summary>
        public string LookupField { get; set; }

        /// <summary>The stored value (an SPFieldLookupValue, an id or "id;#text") as "id;#text" of the looked-up item.</summary>
        internal virtual object Resolve(object stored)
        {
            SPFieldLookupValue value = stored as SPFieldLookupValue ?? (stored is int ? new SPFieldLookupValue((int)stored, null) : new SPFieldLookupValue(Convert.ToString(stored)));
            if (value.LookupId <= 0) return null;
            SPList target = ParentList.ParentWeb.Lists[new Guid(LookupList)];
            SPListItem item = target.Items.Cast<SPListItem>().FirstOrDefault(i => i.ID == value.LookupId);
            if (item == null) return null;
            SPField field = target.Fields.GetFieldByInternalName(string.IsNullOrEmpty(LookupField) ? "Title" : LookupField);
            return new SPFieldLookupValue(value.LookupId, field.GetFieldValueAsText(item[field.InternalName])).ToString();
        }

        public override string GetFieldValueAsText(object value)
        {
            return value == null ? string.Empty : new SPFieldLookupValue(Convert.ToString(value)).LookupValue;
        }
    }

    public class SPFieldUser : SPFieldLookup
    {
        internal SPFieldUser(SPFieldCollection fields, string internalName, string title) : base(fields, SPFieldType.User, internalName, title) { }

        internal override object Resolve(object stored)
        {
            SPFieldLookupValue value = stored as SPFieldLookupValue ?? (stored is int ? new SPFieldLookupValue((int)stored, null) : new SPFieldLookupValue(Convert.ToString(stored)));
            SPUser user = ParentList.ParentWeb.SiteUsers.FirstOrDefault(u => u.ID == value.LookupId);
            return user == null ? null : new SPFieldUserValue(ParentList.ParentWeb, user.ID, user.Name).ToString();
        }
    }

    public class SPFieldCalculated : SPField
    {
        internal SPFieldCalculated(SPFieldCollection fields, string internalName, string title) : base(fields, SPFieldType.Calculated, internalName, title) { }

        public string Formula { get; set; }

        /// <summary>"string;#" and the formula's result, as SharePoint stores a calculated text value.</summary>
        internal object Compute(SPListItem item)
        {
            if (string.IsNullOrEmpty(Formula)) return null;
            // Only field references, quoted text, number literals and & are understood, and a
            // function or operator such as IF or + throws, unlike SharePoint's formulas. The
            // result is always stored as text behind "string;#", even where SharePoint would store
            // a numeric result behind "float;#".
            StringBuilder result = new StringBuilder();
            string expression = Formula.Trim().TrimStart('=');
            int i = 0;
            while (i < expression.Length)
            {
                char c = expression[i];
                if (c == '[')
                {
                    int end = expression.IndexOf(']', i);
                    SPField field = item.Fields.GetField(expression.Substring(i + 1, end - i - 1));
                    result.Append(field.GetFieldValueAsText(item[field.InternalName]));
                    i = end + 1;
                }
                else if (c == '"')
                {
                    int end = i + 1;
                    while (end < expression.Length && !(expression[end] == '"' && (end + 1 == expression.Length || expression[end + 1] != '"')))
                        end += expression[end] == '"' ? 2 : 1;
                    result.Append(expression.Substring(i + 1, end - i - 1).Replace("\"\"", "\""));
                    i = end + 1;
                }
                else if (char.IsDigit(c) || c == '.')
                {
                    int end = i;
                    while (end < expression.Length && (char.IsDigit(expression[end]) || expression[end] == '.')) end++;
                    result.Append(expression.Substring(i, end - i));
                    i = end;
                }
                else if (c == '&' || char.IsWhiteSpace(c))
                {
                    i++;
                }
                else
                {
                    throw new SPException("The formula contains a syntax error or is not supported: " + Formula);
                }
            }
            return "string;#" + result;
        }

        public override string GetFieldValueAsText(object value)
        {
            string text = Convert.ToString(value);
            int hash = text.IndexOf(";#", StringComparison.Ordinal);
            return hash >= 0 ? text.Substring(hash + 2) : text;
        }
    }

    public class SPFieldLookupValue
    {
        public SPFieldLookupValue() { }

        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            LookupId = lookupId;
            LookupValue = lookupValue;
        }

        /// <summary>Parses SharePoint's "id;#text".</summary>
        public SPFieldLookupValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            int hash = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            int id;
            if (hash < 0 || !int.TryParse(fieldValue.Substring(0, hash), out id))
                throw new ArgumentException("Invalid lookup value: " + fieldValue);
            LookupId = id;
            LookupValue = fieldValue.Substring(hash + 2);
        }

        public int LookupId { get; set; }
        public string LookupValue { get; protected set; }

        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    public class SPFieldUserValue : SPFieldLookupValue
    {
        /// <summary>
        /// The web is ignored in this stub, which keeps only the id and name. SharePoint uses it to
        /// resolve the user that the value names.
        /// </summary>
        public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue) : base(lookupId, lookupValue) { }
        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { }
    }

    public class SPFieldUrlValue
    {
        public SPFieldUrlValue() { }

        /// <summary>Parses SharePoint's "url, description".</summary>
        public SPFieldUrlValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            int comma = fieldValue.IndexOf(", ", StringComparison.Ordinal);
            Url = comma < 0 ? fieldValue : fieldValue.Substring(0, comma);
            Description = comma < 0 ? fieldValue : fieldValue.Substring(comma + 2);
        }

        public string Url { get; set; }
        public string Description { get; set; }

        public override string ToString() { return Url + ", " + (Description ?? Url); }
    }
}
