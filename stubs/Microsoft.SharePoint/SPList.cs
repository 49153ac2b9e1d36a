// Stand-in for SharePoint's lists (Microsoft.SharePoint.dll): in-memory lists, items, views and queries whose
// CAML Where is evaluated on the items. Filled by the host or a test through the same members SharePoint has.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPBaseType { UnspecifiedBaseType = -1, GenericList = 0, DocumentLibrary = 1, DiscussionBoard = 3, Survey = 4, Issue = 5 }

    public enum SPListTemplateType { GenericList = 100, Contacts = 105, IssueTracking = 1100 }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly List<SPList> _lists = new List<SPList>();
        private readonly SPWeb _web;

        internal SPListCollection(SPWeb web) { _web = web; }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            if (TryGetList(title) != null)
                throw new SPException("A list, survey, discussion board, or document library with the specified title already exists.");
            SPList list = new SPList(_web, title, description, templateType);
            _lists.Add(list);
            return list.ID;
        }

        public SPList this[Guid id]
        {
            get
            {
                SPList list = _lists.FirstOrDefault(l => l.ID == id);
                if (list == null) throw new SPException("List does not exist.");
                return list;
            }
        }

        public SPList this[string title]
        {
            get
            {
                SPList list = TryGetList(title);
                if (list == null) throw new ArgumentException("List '" + title + "' does not exist.");
                return list;
            }
        }

        /// <summary>
        /// fetchMetadata is ignored in this stub, whereas in SharePoint it decides whether the
        /// list's metadata is fetched with it.
        /// </summary>
        public SPList GetList(Guid id, bool fetchMetadata) { return this[id]; }

        public SPList TryGetList(string title)
        {
            return _lists.FirstOrDefault(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
        }

        public int Count { get { return _lists.Count; } }
        public IEnumerator<SPList> GetEnumerator() { return _lists.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public class SPList
    {
        internal SPList(SPWeb web, string title, string description, SPListTemplateType templateType)
        {
            ParentWeb = web;
            ID = Guid.NewGuid();
            Title = title;
            Description = description;
            BaseType = templateType == SPListTemplateType.IssueTracking ? SPBaseType.Issue : SPBaseType.GenericList;
            RootFolderUrl = "Lists/" + title;
            Fields = new SPFieldCollection(this);
            Items = new SPListItemCollection(this, null);
            Views = new SPViewCollection(this);

            // Only ID and Title (plus FirstName and JobTitle for Contacts) are built in here,
            // whereas SharePoint lists also carry fields such as Created, Modified, Author and
            // Editor, and a Contacts list many more.
            Fields.AddBuiltIn(new SPField(Fields, SPFieldType.Counter, "ID", "ID"));
            bool people = templateType == SPListTemplateType.Contacts;
            Fields.AddBuiltIn(new SPField(Fields, SPFieldType.Text, "Title", people ? "Last Name" : "Title"));
            if (people)
            {
                Fields.AddBuiltIn(new SPField(Fields, SPFieldType.Text, "FirstName", "First Name"));
                Fields.AddBuiltIn(new SPField(Fields, SPFieldType.Text, "JobTitle", "Job Title"));
            }
            SPView all = Views.Add("All Items", null, null, 30, true, true);
            all.ViewFields.Add("Title");
        }

        public SPWeb ParentWeb { get; private set; }
        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Hidden { get; set; }
        public bool OnQuickLaunch { get; set; }
        public SPBaseType BaseType { get; private set; }
        /// <summary>Web-relative URL of the list's folder, e.g. "Lists/Employees".</summary>
        public string RootFolderUrl { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPListItemCollection Items { get; private set; }
        public SPViewCollection Views { get; private set; }
        public SPView DefaultView { get { return Views.FirstOrDefault(v => v.DefaultView) ?? Views.First(); } }
        public string DefaultViewUrl { get { return ParentWeb.ServerRelativeUrl + DefaultView.Url; } }
        public string DefaultDisplayFormUrl { get { return ParentWeb.ServerRelativeUrl + RootFolderUrl + "/DispForm.aspx"; } }

        /// <summary>The items matching the query's CAML Where, ordered by its OrderBy, up to its RowLimit.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            IEnumerable<SPListItem> items = Caml.Apply(this, Items.Cast<SPListItem>(), query.Query);
            if (query.RowLimit > 0) items = items.Take((int)query.RowLimit);
            return new SPListItemCollection(this, items.ToList());
        }

        /// <summary>
        /// This does nothing in this stub, because changes to the list's properties take effect at
        /// once, whereas SharePoint's SPList.Update writes them to the content database.
        /// </summary>
        public void Update() { }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList _list;
        private readonly List<SPListItem> _items;

        internal SPListItemCollection(SPList list, List<SPListItem> items)
        {
            _list = list;
            _items = items ?? new List<SPListItem>();
        }

        /// <summary>A new item of the list; it joins the list when Update is called.</summary>
        public SPListItem Add() { return new SPListItem(_list); }

        internal void Store(SPListItem item) { if (!_items.Contains(item)) _items.Add(item); }

        public SPListItem this[int index] { get { return _items[index]; } }
        public int Count { get { return _items.Count; } }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SPListItem(SPList list) { ParentList = list; }

        public SPList ParentList { get; private set; }
        public SPFieldCollection Fields { get { return ParentList.Fields; } }
        public int ID { get; private set; }

        /// <summary>The field's stored value, as SharePoint gives it (lookups "id;#text", calculated "type;#value").</summary>
        public object this[string fieldName]
        {
            get { return Get(Fields.GetField(fieldName)); }
            set { Set(Fields.GetField(fieldName), value); }
        }

        public object this[Guid fieldId]
        {
            get { return Get(Fields[fieldId]); }
            set { Set(Fields[fieldId], value); }
        }

        private object Get(SPField field)
        {
            if (field.Type == SPFieldType.Counter) return ID;
            SPFieldCalculated calculated = field as SPFieldCalculated;
            if (calculated != null) return calculated.Compute(this);
            object value;
            _values.TryGetValue(field.InternalName, out value);
            SPFieldLookup lookup = field as SPFieldLookup;
            if (lookup != null && value != null) return lookup.Resolve(value);
            return value;
        }

        private void Set(SPField field, object value)
        {
            if (field.Type == SPFieldType.Counter || field is SPFieldCalculated)
                throw new ArgumentException("Field " + field.Title + " is read only.");
            _values[field.InternalName] = value;
        }

        public void Update()
        {
            if (ID == 0)
            {
                ID = ParentList.Items.Cast<SPListItem>().Select(i => i.ID).DefaultIfEmpty(0).Max() + 1;
                ParentList.Items.Store(this);
            }
        }
    }

    public class SPViewCollection : IEnumerable
    {
        private readonly SPList _list;
        private readonly List<SPView> _views = new List<SPView>();

        internal SPViewCollection(SPList list) { _list = list; }

        /// <summary>
        /// paged is ignored in this stub, whereas in SharePoint it sets whether the view shows its
        /// items in pages of RowLimit.
        /// </summary>
        public SPView Add(string title, System.Collections.Specialized.StringCollection viewFields, string query, uint rowLimit, bool paged, bool makeDefault)
        {
            if (makeDefault) _views.ForEach(v => v.DefaultView = false);
            SPView view = new SPView(_list, title, _list.RootFolderUrl + "/" + title.Replace(" ", "") + ".aspx") { Query = query ?? string.Empty, RowLimit = rowLimit, DefaultView = makeDefault };
            if (viewFields != null)
                foreach (string field in viewFields) view.ViewFields.Add(field);
            _views.Add(view);
            return view;
        }

        public SPView this[Guid id]
        {
            get
            {
                SPView view = _views.FirstOrDefault(v => v.ID == id);
                if (view == null) throw new ArgumentException("View does not exist.");
                return view;
            }
        }

        public SPView this[string title]
        {
            get
            {
                SPView view = _views.FirstOrDefault(v => v.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
                if (view == null) throw new ArgumentException("View '" + title + "' does not exist.");
                return view;
            }
        }

        public int Count { get { return _views.Count; } }
        public IEnumerator GetEnumerator() { return _views.GetEnumerator(); }
        internal SPView FirstOrDefault(Func<SPView, bool> match) { return _views.FirstOrDefault(match); }
        internal SPView First() { return _views.First(); }
    }

    public class SPView
    {
        internal SPView(SPList list, string title, string url)
        {
            ParentList = list;
            ID = Guid.NewGuid();
            Title = title;
            Url = url;
            ViewFields = new SPViewFieldCollection();
        }

        public SPList ParentList { get; private set; }
        public Guid ID { get; private set; }
        public string Title { get; set; }
        /// <summary>Web-relative URL of the view page, e.g. "Lists/Employees/AllItems.aspx".</summary>
        public string Url { get; private set; }
        public bool Hidden { get; set; }
        public bool DefaultView { get; set; }
        /// <summary>The view's CAML: a Where and an OrderBy element.</summary>
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public SPViewFieldCollection ViewFields { get; private set; }
        /// <summary>
        /// This does nothing in this stub, because view changes take effect at once, whereas
        /// SharePoint's SPView.Update saves them.
        /// </summary>
        public void Update() { }
    }

    public class SPViewFieldCollection : IEnumerable
    {
        private readonly List<string> _names = new List<string>();

        public void Add(string fieldName) { if (!_names.Contains(fieldName)) _names.Add(fieldName); }
        public void Add(SPField field) { Add(field.InternalName); }
        public int Count { get { return _names.Count; } }
        public string this[int index] { get { return _names[index]; } }
        public IEnumerator GetEnumerator() { return _names.GetEnumerator(); }
    }

    public class SPQuery
    {
        public SPQuery() { Query = string.Empty; }

        /// <summary>
        /// Only the view's Query and RowLimit are copied in this stub, whereas SharePoint's
        /// SPQuery(SPView) also takes the view's fields and other properties.
        /// </summary>
        public SPQuery(SPView view)
        {
            Query = view.Query;
            RowLimit = view.RowLimit;
        }

        /// <summary>CAML: a Where and/or OrderBy element.</summary>
        public string Query { get; set; }
        public uint RowLimit { get; set; }
    }
}
