namespace OrgChart.Core
{
    /// <summary>Colours of an item's background (the editors select them by index).</summary>
    public enum BackgroundImageColour
    {
        Blue,
        Brown,
        Green,
        Grey,
        LightBlue,
        Lilac,
        Olive,
        Orange,
        Purple,
        Red,
        Teal,
        White,
        Yellow
    }

    /// <summary>Shapes and fills of an item's background.</summary>
    public enum BackgroundImageStyle
    {
        ClosedBoth,
        ClosedTop,
        ClosedBottom,
        Open,
        Gradient,
        OutlineSolid,
        Outlined3d,
        Solid,
        OutlineOnly
    }

    /// <summary>Sizes of an item's background.</summary>
    public enum BackgroundImageSize
    {
        SmallBoth,
        MediumBoth,
        LargeBoth,
        SmallWide,
        MediumWide,
        LargeWide
    }

    public enum OrganisationItemType
    {
        Normal,
        Assistant,
        Stack
    }
}

namespace OrgChart.Core.CommandBar
{
    public enum NavigationBarPosition
    {
        Top,
        Bottom,
        CenterLeft,
        CenterRight
    }

    public enum CommandBarIconSize
    {
        Small,
        Medium,
        Large
    }
}
