using System.Linq;
using Microsoft.SharePoint;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// The in-memory farm tests run on: site http://localhost, signed in as contoso\alice, with an "Employees" list
    /// (Person as primary key, Manager looking up Person, Job Title, Department, E-mail, Picture, IsAssistant and the
    /// person field Account) in its default view. Build() also sets SPContext.Current; call it in the domain that
    /// uses it (inside an AspNetHost case for pages).
    /// </summary>
    public static class Farm
    {
        /// <summary>
        /// The claim form of the login. Build adds the same "i:0#.w|" prefix when it registers each
        /// user.
        /// </summary>
        public const string CurrentLogin = "i:0#.w|contoso\\alice";

        /// <summary>Person, name, job title, department, manager, picture, is assistant.</summary>
        public static readonly string[][] People =
        {
            new[] { "contoso\\alice", "Alice Smith", "Chief Executive", "Board", null, "http://localhost/pictures/alice.jpg", "False" },
            new[] { "contoso\\bob", "Bob Jones", "Chief Technology Officer", "IT", "contoso\\alice", null, "False" },
            new[] { "contoso\\carol", "Carol White", "Engineer", "IT", "contoso\\bob", "http://localhost/pictures/carol.png", "False" },
            new[] { "contoso\\dave", "Dave Brown", "Personal Assistant", "Board", "contoso\\alice", null, "True" },
            new[] { "contoso\\erin", "Erin Black", "Engineer", "IT", "contoso\\bob", null, "False" },
        };

        public static SPList Employees { get { return SPContext.Current.Web.Lists["Employees"]; } }

        public static SPWeb Build()
        {
            SPWeb web = new SPSite("http://localhost").RootWeb;
            // Users are added before any item, because each item's Account holds its user's ID.
            foreach (string[] p in People)
                web.SiteUsers.Add("i:0#.w|" + p[0], Email(p[0]), p[1], null);
            web.CurrentUser = web.SiteUsers[CurrentLogin];
            SPContext.Current = new SPContext(web);

            SPList list = web.Lists[web.Lists.Add("Employees", "Staff", SPListTemplateType.GenericList)];
            SPViewFieldCollection view = list.DefaultView.ViewFields;
            view.Add(list.Fields.Add("Person", SPFieldType.Text, true));
            // The lookup points at the Employees list itself. Its LookupField is set on the next
            // line, after the field exists.
            view.Add(list.Fields.AddLookup("Manager", list.ID, false));
            ((SPFieldLookup)list.Fields["Manager"]).LookupField = "Person";
            view.Add(list.Fields.Add("Job Title", SPFieldType.Text, false));
            view.Add(list.Fields.Add("Department", SPFieldType.Text, false));
            view.Add(list.Fields.Add("E-mail", SPFieldType.Text, false));
            view.Add(list.Fields.Add("Picture", SPFieldType.URL, false));
            ((SPFieldUrl)list.Fields["Picture"]).DisplayFormat = SPUrlFieldFormatType.Image;
            view.Add(list.Fields.Add("IsAssistant", SPFieldType.Boolean, false));
            view.Add(list.Fields.Add("Account", SPFieldType.User, false));

            // People order matters: a manager must come before anyone reporting to them. First
            // only searches items already added, and would throw for a manager listed later.
            foreach (string[] p in People)
            {
                SPListItem item = list.Items.Add();
                item["Title"] = p[1];
                item["Person"] = p[0];
                item["Job Title"] = p[2];
                item["Department"] = p[3];
                item["E-mail"] = Email(p[0]);
                item["Picture"] = p[5];
                // p[6] is always "True" or "False", so bool.Parse does not fail here.
                item["IsAssistant"] = bool.Parse(p[6]);
                item["Account"] = web.SiteUsers["i:0#.w|" + p[0]].ID;
                if (p[4] != null)
                    item["Manager"] = list.Items.Cast<SPListItem>().First(i => (string)i["Person"] == p[4]).ID;
                item.Update();
            }
            return web;
        }

        public static string Email(string person)
        {
            return person.Substring(person.IndexOf('\\') + 1) + "@contoso.com";
        }
    }
}
