/*
 * Contract for filling a caller-supplied list of StartItem entries.
 */
using System.Collections.Generic;

namespace SharePointOrgChart.DorneRelStartPart.Core.Models {
    internal interface IStartPartModel {
        void PopulateList(List<StartItem> _itemsList);
    }
}
