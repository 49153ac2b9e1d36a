/*
 * Builds the start-item data source that the view selects and returns its items. The first call to
 * GetStartItems creates one model from the view's settings, and later calls reuse that model and
 * the same list.
 */
using System;
using System.Collections.Generic;
using SharePointOrgChart.DorneRelStartPart.Core.Models;

namespace SharePointOrgChart.DorneRelStartPart.Core {
    internal class Presenter {
        private readonly IStartPartView View;
        private IStartPartModel _model;
        /// <summary>
        /// One list instance is kept for the presenter's lifetime; every call to GetStartItems
        /// passes this same instance to the model and returns it.
        /// </summary>
        private List<StartItem> _itemsList = new List<StartItem>();

        public Presenter(IStartPartView view) {
            View = view;
        }

        internal IEnumerable<StartItem> GetStartItems() {
            createModel().PopulateList(_itemsList);

            return _itemsList;
        }

        private IStartPartModel createModel() {
            // The model is created only once, so view settings changed after the first call are
            // not read again.
            if (_model != null) return _model;

            switch (View.DataSource) {
                case DataSourceType.Manual:
                    _model = new ManualStartModel(View.ManualDataText);
                    break;
                case DataSourceType.Database:
                    _model = new DatabaseStartModel {
                        ConnectionString = View.ConnectionString,
                        Query = View.Query,
                        TextField = View.TextField,
                        ValueField = View.ValueField
                    };
                    break;
                case DataSourceType.List:
                    _model = new ListStartModel {
                        ListId = View.ListId,
                        ViewId = View.ViewId,
                        TextFieldId = View.TextFieldId,
                        ValueFieldId = View.ValueFieldId
                    };
                    break;
                // A DataSource value outside the three handled cases throws an exception that
                // names the value.
                default:
                    throw new Exception("Not implemented Mode " + View.DataSource);

            }

            return (_model);
        }
    }
}
