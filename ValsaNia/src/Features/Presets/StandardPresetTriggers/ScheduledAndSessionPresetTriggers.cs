/*
 * Declares metadata for two general triggers: one at a scheduled local time and one on Windows
 * session events. Each allows multiple instances and uses its class name as its Id.
 */
using ValsaNia.Contracts.Features.Presets;

namespace ValsaNia.Features.Presets.StandardPresetTriggers;

internal sealed class ScheduledTimePresetTrigger : IPresetTrigger
{
    public string Id => nameof(ScheduledTimePresetTrigger);
    public string DisplayName => "Scheduled Time";
    public string Description => "Run at a local time on selected days while HiFi Control is running. Missed times are skipped.";
    public string Category => "General";
    public bool AllowMultipleInstances => true;
}

internal sealed class WindowsSessionPresetTrigger : IPresetTrigger
{
    public string Id => nameof(WindowsSessionPresetTrigger);
    public string DisplayName => "PC Locked / Unlocked / Resumed";
    public string Description => "Run when Windows locks, unlocks, or resumes from sleep.";
    public string Category => "General";
    public bool AllowMultipleInstances => true;
}
