using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using OrgChart.Core.CommandBar;
using OrgChart.Core.Items;

namespace OrgChart.Core
{
    /// <summary>Draws an organisation chart from a table of people keyed by PrimaryKey and ParentField.</summary>
    public class DataBoundOrganisationChart : DataBoundControl, IPostBackEventHandler
    {
        private readonly ChartItemSettings _chartItem = new ChartItemSettings();
        private readonly AssistantItemSettings _assistantItem = new AssistantItemSettings();
        private readonly StackItemSettings _stackItem = new StackItemSettings();
        private readonly NavigationBarSettings _navigationBar = new NavigationBarSettings();
        private readonly CommandBarSettings _commandBar = new CommandBarSettings();
        private readonly DragDropSettings _dragDrop = new DragDropSettings();
        private readonly List<OrgChartItem> _items = new List<OrgChartItem>();

        public event OrganisationChartItemEventHandler ItemCreated;
        public event OrganisationChartItemEventHandler ItemPreRender;
        public event OrganisationChartNavigationCommandEventHandler NavigateUp;
        public event OrganisationChartNavigationCommandEventHandler NavigateDown;

        public string PrimaryKey { get; set; } = "UniqueId";
        public string ParentField { get; set; } = "ManagerId";
        public object StartValue { get; set; } = string.Empty;
        public int MaximumDepth { get; set; } = 4;
        public string SortOrder { get; set; }
        public bool EnableSmartDraw { get; set; }
        public bool EnableToolTip { get; set; }
        public bool HideFirstItem { get; set; }
        public bool HideLines { get; set; }
        public Color LineColour { get; set; } = Color.Black;
        public bool ShowFrame { get; set; }
        public bool RenderTopDown { get; set; } = true;
        public string NoDataHtml { get; set; } = "No data found!";
        public bool ShowPrimaryFieldInAutoTemplate { get; set; }
        public string SPOCVersion { get; set; }

        public ChartItemSettings ChartItem { get { return _chartItem; } }
        public AssistantItemSettings AssistantItem { get { return _assistantItem; } }
        public StackItemSettings StackItem { get { return _stackItem; } }
        public NavigationBarSettings NavigationBarSettings { get { return _navigationBar; } }
        public CommandBarSettings CommandBarSettings { get { return _commandBar; } }
        public DragDropSettings DragDrop { get { return _dragDrop; } }

        /// <summary>The bound table.</summary>
        public DataTable DataTable { get; private set; }

        /// <summary>The items drawn, in drawing order.</summary>
        public List<OrgChartItem> ChartItems { get { return _items; } }

        public void RaisePostBackEvent(string eventArgument)
        {
            throw new NotImplementedException();
        }
    }
}
