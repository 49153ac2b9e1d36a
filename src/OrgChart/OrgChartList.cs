/*
 * Creates a SharePoint contacts list in the current web and adds calculated key and full-name
 * columns, a Manager lookup into the same list, and picture and assistant columns. It then fills
 * the list with seven sample people forming a three-level hierarchy. CreateList must run before
 * GetFieldName, because only CreateList sets the list that GetFieldName reads. All work goes
 * through SPContext.Current.Web, so it needs a SharePoint request context.
 */
using System;
using Microsoft.SharePoint;
using SharePointOrgChart.Common;

namespace SharePointOrgChart.OrgChart {
    public class OrgChartList {
        /// <summary>
        /// Because the Manager lookup displays the Person key, a manager is shown as "LastName,
        /// FirstName (JobTitle)".
        /// </summary>
        public const string PrimaryKeyField = "Person";
        public const string FullNameField = "PersonFullName";
        public const string ManagerField = "Manager";
        public const string PictureField = "Picture";
        public const string IsAssistantField = "IsAssistant";

        private string _listName;
        private SPList _newList = null;

        public OrgChartList(string listName) {
            // A blank or missing name falls back to "OrgChart".
            if (StringUtils.NotSet(listName)) {
                _listName = "OrgChart";
            } else {
                _listName = listName;
            }
        }

        /// <summary>
        /// Columns are added before the data because addItem writes the Manager lookup, which must
        /// already exist; the final Update saves the quick launch setting. The returned title may
        /// carry a numeric suffix from getUniqueListName.
        /// </summary>
        internal string CreateList() {
            var listId = createList();
            if (listId == Guid.Empty) {
                throw new Exception("Could not create list " + _listName);
            }

            _newList = SPContext.Current.Web.Lists[listId];
            addColumns(_newList);
            addData(_newList);
            _newList.OnQuickLaunch = true;
            _newList.Update();

            return _newList.Title;
        }

        private void addData(SPList newList) {
            // The CEO is added first with no manager, and Items[0] to Items[2] are then used as
            // managers, relying on items coming back in the order they were added. Two directors
            // report to item 0, and each director has two managers under them.
            addItem(newList.Items.Add(), "Number", "One", "CEO", null);

            addItem(newList.Items.Add(), "Numero", "Deux", "Director-1", newList.Items[0]);
            addItem(newList.Items.Add(), "Nombre", "Trois", "Director-2", newList.Items[0]);

            addItem(newList.Items.Add(), "Numero", "Quattro", "Manager-1", newList.Items[1]);
            addItem(newList.Items.Add(), "Nummer", "Vijf", "Manager-2", newList.Items[1]);
            addItem(newList.Items.Add(), "Nummer", "Sechs", "Manager-3", newList.Items[2]);
            addItem(newList.Items.Add(), "Nomor", "Tujuh", "Manager-4", newList.Items[2]);
        }

        private void addItem(SPListItem item, string firstName, string lastName, string jobTitle, SPListItem managerItem) {
            item["First Name"] = firstName;
            item["Last Name"] = lastName;
            item["Job Title"] = jobTitle;
            if (managerItem != null) {
                var fieldValue = new SPFieldLookupValue();
                // The manager item was already saved by its own addItem call, so its ID is set and
                // can be stored as the lookup target.
                fieldValue.LookupId = managerItem.ID;

                item[ManagerField] = fieldValue;
            }
            item.Update();
        }

        private void addColumns(SPList newList) {
            // The key column must exist before the Manager lookup below names it as its
            // LookupField.
            newList.Fields.Add(PrimaryKeyField, SPFieldType.Calculated, false);
            var fieldPK = ((SPFieldCalculated)newList.Fields[PrimaryKeyField]);
            // With First Name "Number", Last Name "One" and Job Title "CEO", the formula yields
            // "One, Number (CEO)". The display titles are read from the fields because calculated
            // formulas refer to columns by display name.
            fieldPK.Formula = createPKFormula(newList);
            fieldPK.Update();

            newList.Fields.Add(FullNameField, SPFieldType.Calculated, false);
            var fieldFullName = ((SPFieldCalculated)newList.Fields[FullNameField]);
            // Yields the first name followed by the last name, so the same person becomes "Number
            // One"; in a contacts list the Title field holds the last name.
            fieldFullName.Formula = createFullNameFormula(newList);
            fieldFullName.Update();

            // The lookup points at this same list, which is what links each person to another row
            // as their manager.
            newList.Fields.AddLookup(ManagerField, newList.ID, false);
            var fieldManager = ((SPFieldLookup)newList.Fields[ManagerField]);
            fieldManager.LookupField = PrimaryKeyField;
            fieldManager.Update();

            newList.Fields.Add(PictureField, SPFieldType.URL, false);
            var fieldPicture = ((SPFieldUrl)newList.Fields[PictureField]);
            fieldPicture.Update();

            newList.Fields.Add(IsAssistantField, SPFieldType.Boolean, false);
            var fieldIsAssistant = ((SPFieldBoolean)newList.Fields[IsAssistantField]);
            fieldIsAssistant.Update();

            var defaultView = newList.DefaultView;
            defaultView.ViewFields.Add(PrimaryKeyField);
            defaultView.ViewFields.Add(ManagerField);
            defaultView.ViewFields.Add(PictureField);
            defaultView.ViewFields.Add(FullNameField);
            defaultView.ViewFields.Add(IsAssistantField);
            // JobTitle is added by its internal name because that column comes from the contacts
            // template rather than from this method.
            defaultView.ViewFields.Add(newList.Fields.GetFieldByInternalName("JobTitle").InternalName);
            defaultView.Update();
        }

        private string createFullNameFormula(SPList newList) {
            var titleField = newList.Fields.GetFieldByInternalName("Title");
            var firstNameField = newList.Fields.GetFieldByInternalName("FirstName");
            return string.Format("=[{1}] &\" \" & [{0}] ", titleField.Title, firstNameField.Title);
        }

        private string createPKFormula(SPList newList) {
            var titleField = newList.Fields.GetFieldByInternalName("Title");
            var firstNameField = newList.Fields.GetFieldByInternalName("FirstName");
            var jobTitle = newList.Fields.GetFieldByInternalName("JobTitle");

            return string.Format("=[{0}] &\", \" & [{1}] &\" (\"&[{2}]&\")\"", titleField.Title, firstNameField.Title, jobTitle.Title);
        }

        private Guid createList() {
            try {
                // Any failure here becomes Guid.Empty, including the exception getUniqueListName
                // throws after too many tries, and CreateList turns Guid.Empty into its own
                // exception.
                return SPContext.Current.Web.Lists.Add(getUniqueListName(), "Org chart list", SPListTemplateType.Contacts);
            } catch (Exception) {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Returns the configured name when no list has it, otherwise the first free name among
        /// name_1, name_2 and so on. Because count is incremented after each use, the throw happens
        /// once name_1000 has also been found taken.
        /// </summary>
        private string getUniqueListName() {
            string uniqueName = _listName;
            var count = 1;
            if (SPContext.Current.Web.Lists.TryGetList(uniqueName) == null) {
                return uniqueName;
            }

            while (true) {
                var name = uniqueName + "_" + count++;
                if (SPContext.Current.Web.Lists.TryGetList(name) == null) {
                    return name;
                }

                if (count > 1000) throw new Exception("I give up ...");
            }
        }

        /// <summary>
        /// Throws when called before CreateList, because _newList is only set there.
        /// </summary>
        internal string GetFieldName(string columnName) {
            return _newList.Fields.GetFieldByInternalName(columnName).Title;
        }
    }
}
