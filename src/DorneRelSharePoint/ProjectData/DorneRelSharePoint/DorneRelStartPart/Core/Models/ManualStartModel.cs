using System;
using System.Collections.Generic;

namespace SharePointOrgChart.DorneRelStartPart.Core.Models {
    internal class ManualStartModel : IStartPartModel {
        public ManualStartModel(string manualDataText) {
            throw new NotImplementedException();
        }

        public void PopulateList(List<StartItem> _itemsList) {
            throw new NotImplementedException();
        }
    }
}
