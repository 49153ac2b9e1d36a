/*
 * Reads the items of one SharePoint list in the current web through a stored view and turns each
 * item into a Text/Value pair added to a list the caller supplies. The caller sets ListId, ViewId,
 * ValueFieldId and TextFieldId before calling PopulateList. Calculated fields are rendered through
 * GetFieldValueAsText and other fields through Convert.ToString.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace SharePointOrgChart.DorneRelStartPart.Core.Models
{
    public class ListStartModel : IStartPartModel
    {
        public Guid ListId { get; set; }

        public Guid ViewId { get; set; }

        public Guid ValueFieldId { get; set; }

        public Guid TextFieldId { get; set; }

        public void PopulateList(List<StartItem> _itemsList)
        {
            try
            {
                SPList list = SPContext.Current.Web.Lists.GetList(ListId, true);

                SPView view = list.Views[ViewId];
                // Building the query from the view makes the returned items follow that view's
                // filter and ordering.
                SPQuery query = new SPQuery(view);
                SPListItemCollection items = list.GetItems(query);

                // The cast gives null when the field is not a calculated field; this is checked
                // once per list and picks the branch used for every item.
                SPFieldCalculated calcValue = list.Fields[ValueFieldId] as SPFieldCalculated;
                SPFieldCalculated calcText = list.Fields[TextFieldId] as SPFieldCalculated;
                foreach (SPListItem Item in items)
                {
                    string itemValue = string.Empty;
                    if (calcValue != null)
                    {
                        SPFieldCalculated result = Item.Fields[ValueFieldId] as SPFieldCalculated;
                        itemValue = result.GetFieldValueAsText(Item[ValueFieldId]);
                    }
                    else
                    {
                        // Convert.ToString turns a null field value into an empty string.
                        itemValue = Convert.ToString(Item[ValueFieldId]);
                    }

                    string itemText = string.Empty;
                    if (calcText != null)
                    {
                         SPFieldCalculated result = Item.Fields[TextFieldId] as SPFieldCalculated;
                         itemText = result.GetFieldValueAsText(Item[TextFieldId]);
                    }
                    else
                    {
                        itemText = Convert.ToString(Item[TextFieldId]);
                    }

                    // Items are appended in query order, and entries already in _itemsList are
                    // kept.
                    _itemsList.Add( new StartItem(){ Text= itemText, Value= itemValue});
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
