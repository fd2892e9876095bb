namespace TalviRen.App.Views.Controls;

public enum DistributionMode
{
    HorizontalCenters,
    VerticalCenters,
    HorizontalGaps,
    VerticalGaps
}
