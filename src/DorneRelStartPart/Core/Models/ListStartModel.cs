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

                SPView _Views = list.Views[ViewId];
                SPQuery query = new SPQuery(_Views);
                SPListItemCollection items = list.GetItems(query);

                SPFieldCalculated calcValue = list.Fields[ValueFieldId] as SPFieldCalculated;
                SPFieldCalculated calcText = list.Fields[TextFieldId] as SPFieldCalculated;
                foreach (SPListItem Item in items)
                {
                    string itemText = string.Empty;
                    if (calcValue != null)
                    {
                        SPFieldCalculated result = Item.Fields[ValueFieldId] as SPFieldCalculated;
                        itemText = result.GetFieldValueAsText(Item[ValueFieldId]);
                    }
                    else
                    {
                        itemText = Convert.ToString(Item[ValueFieldId]);
                    }

                    string itemValue = string.Empty;
                    if (calcText != null)
                    {
                         SPFieldCalculated result = Item.Fields[TextFieldId] as SPFieldCalculated;
                         itemValue = result.GetFieldValueAsText(Item[TextFieldId]);
                    }
                    else
                    {
                        itemValue = Convert.ToString(Item[TextFieldId]);
                    }

                    _itemsList.Add( new StartItem(){ Text= itemValue, Value= itemText});
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
