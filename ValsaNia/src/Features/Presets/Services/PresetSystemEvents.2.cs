/*
 * Defines session events (lock, unlock, resume, suspend) and a source that raises them between
 * Start and Stop.
 */
namespace ValsaNia.Features.Presets.Services
{
	internal enum PresetSystemEvent
	{
		Locked,
		Unlocked,
		Resumed,
		Suspended
	}

	internal interface IPresetSystemEvents
	{
		event Action<PresetSystemEvent>? Changed;
		void Start();
		void Stop();
	}
}
