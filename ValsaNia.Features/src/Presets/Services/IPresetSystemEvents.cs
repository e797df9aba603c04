/*
 * Event source for lock, unlock, resume and suspend notifications, with Start and Stop methods.
 */
namespace ValsaNia.Features.Presets.Services;

internal interface IPresetSystemEvents
{
    event Action<PresetSystemEvent> Changed;
    void Start();
    void Stop();
}

internal enum PresetSystemEvent { Locked, Unlocked, Resumed, Suspended }
