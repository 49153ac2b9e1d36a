/*
 * Calls SharePointListHelper.GetDataTable directly against the Employees list that Farm.Build
 * creates, with no chart or page involved. It checks the columns and converted values, reading by
 * view URL versus by CAML query, and how failures are added to GlobalError. The second argument is
 * always true, and the third is the text for the item link.
 */
using System.Data;
using System.Linq;
using SharePointOrgChart.OrgChart;
using Xunit;

namespace SharePointOrgChart.Tests
{
    /// <summary>The branches of SharePointListHelper the chart, the panel and the search rest on.</summary>
    public class ListHelperTests
    {
        private static DataRow Row(DataTable table, string person)
        {
            // Single throws unless exactly one row has that Person, so each lookup also checks
            // that keys are unique.
            return table.Rows.Cast<DataRow>().Single(r => (string)r["Person"] == person);
        }

        [Fact]
        public void GivesLookupPersonUrlAndPictureValues()
        {
            Farm.Build();
            SharePointListHelper helper = new SharePointListHelper { ManagerId = "Manager", DefaultPhoto = "/default.jpg" };
            // "Open <item>" becomes the item link's text, HTML-encoded.
            DataTable table = helper.GetDataTable("Employees", true, "Open <item>");

            // The view's fields come in view order, followed by the added ItemLinkField column.
            Assert.Equal(new[] { "Title", "Person", "Manager", "Job_x0020_Title", "Department", "E-mail", "Picture", "IsAssistant", "Account", "ItemLinkField" },
                table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(5, table.Rows.Count);
            Assert.True(helper.ListContainstPersonType);
            Assert.True(string.IsNullOrEmpty(helper.GlobalError));

            DataRow bob = Row(table, "contoso\\bob");
            Assert.Equal("contoso\\alice", bob["Manager"]);
            // The user column keeps SharePoint's "id;#name" form.
            Assert.Equal("2;#Bob Jones", bob["Account"]);
            // Bob has no picture, so the DefaultPhoto is used.
            Assert.Equal("/default.jpg", bob["Picture"]);
            Assert.Equal("http://localhost/pictures/alice.jpg", Row(table, "contoso\\alice")["Picture"]);
            Assert.Equal("True", Row(table, "contoso\\dave")["IsAssistant"]);
            Assert.Equal("<a href='/Lists/Employees/DispForm.aspx?ID=2' onclick='SP.UI.ModalDialog.showModalDialog([!url:this.href!]);return false;'>Open &lt;item&gt;</a>", bob["ItemLinkField"]);

            // a lookup that is not the manager column keeps "id;#text"
            helper = new SharePointListHelper { ManagerId = "Reports To" };
            // With ManagerId naming another column, Manager stays in raw lookup form, where 1 is
            // Alice's item ID.
            Assert.Equal("1;#contoso\\alice", Row(helper.GetDataTable("Employees", true, "View"), "contoso\\bob")["Manager"]);
        }

        [Fact]
        public void ReadsTheNamedViewOrTheCamlQuery()
        {
            Farm.Build();
            ListChartTests.AddView("IT", "<Where><Eq><FieldRef Name='Department'/><Value Type='Text'>IT</Value></Eq></Where><OrderBy><FieldRef Name='Person' Ascending='FALSE'/></OrderBy>", "Person", "Job_x0020_Title");

            SharePointListHelper helper = new SharePointListHelper { IncludeIDColumn = true };
            // A full view URL with its own query string is resolved to the IT view, which gives
            // its fields and its descending Person order.
            DataTable table = helper.GetDataTable("http://localhost/Lists/Employees/IT.aspx?PageView=Shared", true, "View");
            Assert.Equal(new[] { "ID", "Person", "Job_x0020_Title", "ItemLinkField" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "contoso\\erin", "contoso\\carol", "contoso\\bob" }, table.Rows.Cast<DataRow>().Select(r => r["Person"]));
            // Erin's item ID, 5, comes back as text.
            Assert.Equal("5", table.Rows[0]["ID"]);
            // The IT view shows no User column, so the person-type flag stays false.
            Assert.False(helper.ListContainstPersonType);

            // the query replaces the view's, on the default view's fields, and is kept for the debug output
            string caml = "<Where><Contains><FieldRef Name='Job_x0020_Title'/><Value Type='Text'>chief</Value></Contains></Where>";
            helper = new SharePointListHelper { CAMLQuery = caml };
            // A list URL without a view uses the default view's fields, and the CAML "chief"
            // filter matches Alice and Bob.
            table = helper.GetDataTable("/Lists/Employees", true, "View");
            Assert.Equal(new object[] { "contoso\\alice", "contoso\\bob" }, table.Rows.Cast<DataRow>().Select(r => r["Person"]));
            Assert.False(table.Columns.Contains("ID"));
            Assert.Equal(caml, helper.DebugModeCAMLQuery);
        }

        [Fact]
        public void MissingListOrFieldGoesIntoGlobalError()
        {
            Farm.Build();
            SharePointListHelper helper = new SharePointListHelper { GlobalError = "earlier" };
            // "Staff" is only the list's description, not its title, so no list is found and the
            // table is empty.
            DataTable table = helper.GetDataTable("Staff", true, "View");
            Assert.Equal(0, table.Rows.Count);
            // The new message is added after the existing GlobalError with "<br/>".
            Assert.StartsWith("earlier<br/>Unable to read the SharePoint List <b>Staff</b>", helper.GlobalError);

            ListChartTests.AddView("Pay", null, "Person", "Salary");
            helper = new SharePointListHelper();
            // The view asks for a Salary field the list does not have.
            Assert.Equal(0, helper.GetDataTable("/Lists/Employees/Pay.aspx", true, "View").Rows.Count);
            Assert.Contains("Salary", helper.GlobalError);

            helper = new SharePointListHelper { CAMLQuery = "<Where><Eq><FieldRef Name='Grade'/><Value Type='Text'>1</Value></Eq></Where>" };
            Assert.Equal(0, helper.GetDataTable("Employees", true, "View").Rows.Count);
            // The query refers to a Grade field the list does not have.
            Assert.Contains("Grade", helper.GlobalError);
        }
    }
}
