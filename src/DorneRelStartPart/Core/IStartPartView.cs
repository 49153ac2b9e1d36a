/*
 * Read-only settings a start part reads from its view: which of three data source kinds applies,
 * plus manual text, a connection string and query, field names, and list, view and field Guids.
 */
using System;

namespace SharePointOrgChart.DorneRelStartPart.Core {
    public interface IStartPartView {
        DataSourceType DataSource { get; }
        string ManualDataText { get; }
        string ConnectionString { get; }
        string Query { get; }
        string TextField { get; }
        string ValueField { get; }
        Guid ListId { get; }
        Guid ViewId { get; }
        Guid ValueFieldId { get; }
        Guid TextFieldId { get; }
    }

    public enum DataSourceType {
        Database,
        List,
        Manual,
    }

    public enum DisplayType {
        DropDownList,
        RadioBox
    }
}
