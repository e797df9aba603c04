namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>Which editable panel the inspector renders for the current selection.</summary>
public enum SelectionPanelMode
{
    /// <summary>
    /// Empty applies when nothing is selected, so the inspector shows no editing panel.
    /// </summary>
    Empty,
    Room,
    DeviceSelection,
    Connection
}
