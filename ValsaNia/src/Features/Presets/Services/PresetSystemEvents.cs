/*
 * Turns the operating system's session lock/unlock and suspend/resume notifications into a single
 * Changed event carrying a PresetSystemEvent, between calls to Start and Stop.
 */
using Microsoft.Win32;

namespace ValsaNia.Features.Presets.Services
{
    /// <summary>
    /// Raises a <see cref="PresetSystemEvent"/> when the computer is locked/unlocked or resumed
    /// from / put into sleep.
    /// </summary>
    internal sealed class PresetSystemEvents : IPresetSystemEvents
    {
        /// <summary>
        /// Guards against double subscription. Without it, a second Start would attach the handlers
        /// twice and every system event would raise Changed twice.
        /// </summary>
        private bool _started;

        public event Action<PresetSystemEvent>? Changed;

        public void Start()
        {
            if (_started)
                return;

            // SystemEvents is static, so these subscriptions keep this instance reachable until
            // Stop removes them.
            SystemEvents.SessionSwitch += OnSessionSwitch;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            _started = true;
        }

        public void Stop()
        {
            if (!_started)
                return;

            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _started = false;
        }

        /// <summary>
        /// Only lock and unlock are forwarded. Other switch reasons, such as remote connect or
        /// logoff, raise nothing.
        /// </summary>
        private void OnSessionSwitch(object sender, SessionSwitchEventArgs args)
        {
            if (args.Reason == SessionSwitchReason.SessionLock)
                Changed?.Invoke(PresetSystemEvent.Locked);
            if (args.Reason == SessionSwitchReason.SessionUnlock)
                Changed?.Invoke(PresetSystemEvent.Unlocked);
        }

        /// <summary>
        /// Only resume and suspend are forwarded. Status changes such as battery or power-source
        /// changes are ignored.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs args)
        {
            if (args.Mode == PowerModes.Resume)
                Changed?.Invoke(PresetSystemEvent.Resumed);
            if (args.Mode == PowerModes.Suspend)
                Changed?.Invoke(PresetSystemEvent.Suspended);
        }
    }
}
