using System;
using System.Collections.Generic;

namespace SharePointOrgChart.DorneRelStartPart.Core.Models {
    internal class DatabaseStartModel : IStartPartModel {
        public string ConnectionString { get; set; }
        public string Query { get; set; }
        public string TextField { get; set; }
        public string ValueField { get; set; }

        public void PopulateList(List<StartItem> _itemsList) {
            throw new NotImplementedException();
        }
    }
}
