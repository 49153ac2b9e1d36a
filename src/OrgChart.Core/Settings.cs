using System.Web.UI.WebControls;

namespace OrgChart.Core.Items
{
    /// <summary>The look shared by chart, assistant and stack items.</summary>
    public class BaseChartItemSettings
    {
        /// <summary>
        /// The fields are not readonly so Snapshot can give the copy its own instances.
        /// </summary>
        private Style _itemStyle = new Style();
        private AutoFormatSettings _autoFormat = new AutoFormatSettings();

        public BackgroundImageColour Colour { get; set; }
        public BackgroundImageSize Size { get; set; } = BackgroundImageSize.MediumBoth;
        public BackgroundImageStyle BackgroundImageStyle { get; set; }
        public bool ShowBackgroundImage { get; set; } = true;
        public string ImageUrl { get; set; } = string.Empty;
        public string HtmlTemplate { get; set; } = string.Empty;
        public string CssClass { get; set; } = string.Empty;
        public string ToolTip { get; set; } = string.Empty;
        public Style ItemStyle { get { return _itemStyle; } }
        public AutoFormatSettings AutoFormatSettings { get { return _autoFormat; } }

        /// <summary>A copy of the settings as they stand, kept by an item for its drawing.</summary>
        internal BaseChartItemSettings Snapshot()
        {
            // MemberwiseClone copies the value and string properties but shares reference fields.
            // Style and AutoFormatSettings are therefore replaced with new copies, so later edits
            // here do not reach the snapshot.
            BaseChartItemSettings copy = (BaseChartItemSettings)MemberwiseClone();
            copy._itemStyle = new Style();
            copy._itemStyle.CopyFrom(_itemStyle);
            // EnableAutoFormat is the only property AutoFormatSettings has. A property added there
            // must also be copied here.
            copy._autoFormat = new AutoFormatSettings { EnableAutoFormat = _autoFormat.EnableAutoFormat };
            return copy;
        }
    }

    public class ChartItemSettings : BaseChartItemSettings
    {
    }

    public class AssistantItemSettings : BaseChartItemSettings
    {
        /// <summary>Column whose true value marks a row as an assistant.</summary>
        public string AssistantField { get; set; } = "IsAssistant";
        /// <summary>CSS border style of the assistant's connector.</summary>
        public string LineStyle { get; set; } = "Solid";
    }

    public class StackItemSettings : BaseChartItemSettings
    {
        public bool ShowStackItems { get; set; }
        public int StackDepth { get; set; }
        public int StackThreshold { get; set; }
    }

    public class AutoFormatSettings
    {
        public bool EnableAutoFormat { get; set; }
    }
}

namespace OrgChart.Core.CommandBar
{
    public class NavigationBarSettings
    {
        public bool Visible { get; set; } = true;
        public string NavUpImageUrl { get; set; }
        public string NavDownImageUrl { get; set; }
        public string NavigateUpToolTip { get; set; } = "Navigate up";
        public string NavigateDownToolTip { get; set; } = "Navigate down";
        public bool ShowSelectButton { get; set; }
        public NavigationBarPosition Position { get; set; }
        public CommandBarIconSize IconSize { get; set; }
    }

    /// <summary>Switch for the item command bar; the project only ever turns it off.</summary>
    public class CommandBarSettings
    {
        public bool Visible { get; set; }
    }
}

namespace OrgChart.Core
{
    /// <summary>Switch for drag and drop; the project only ever turns it off.</summary>
    public class DragDropSettings
    {
        public bool Enabled { get; set; }
    }
}
