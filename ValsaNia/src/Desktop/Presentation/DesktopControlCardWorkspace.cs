/*
 * Keeps two lists of Avalonia control-card views in step with the device browser state: one for
 * the amplifier role and one for the music player role. Update passes each role the component the
 * resolver currently controls, together with that role's card state. Each RoleCards rebuilds its
 * sections only when its matched component changes, then recomputes which sections are enabled.
 * CanInteract is the shared gate used by the per-card command services and by the section view
 * models. After Dispose, updates are ignored and CanInteract returns false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Platform;
using ValsaNia.Mac.Controls.AudioComponents.ControlCard;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Presentation.ControlCards;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ValsaNia.Desktop.Presentation;

internal sealed class DesktopControlCardWorkspace : IDisposable
{
    private readonly IControlledAudioComponentResolver _active;
    private readonly DesktopControlService _controls;
    private readonly DesktopLicenseProvider _license;
    private readonly RoleCards _amplifier;
    private readonly RoleCards _player;
    /// <summary>
    /// Null until the first Update, and CanInteract returns false while it is null.
    /// </summary>
    private DeviceBrowserState? _state;
    private bool _disposed;

    public ObservableCollection<Control> AmplifierControls => _amplifier.Views;
    public ObservableCollection<Control> PlayerControls => _player.Views;
    /// <summary>
    /// Completes once both roles' section collections report idle.
    /// </summary>
    internal Task WhenIdle => Task.WhenAll(_amplifier.WhenIdle, _player.WhenIdle);

    public DesktopControlCardWorkspace(IServiceProvider services)
    {
        _active = services.GetRequiredService<IControlledAudioComponentResolver>();
        _controls = services.GetRequiredService<DesktopControlService>();
        _license = services.GetRequiredService<DesktopLicenseProvider>();
        var commands = services.GetRequiredService<ICommandService>();
        // The command service factory captures CanInteract in a lambda, so commands check the gate
        // each time they are evaluated instead of using a value fixed when the card is built.
        var builder = new ControlCardControlsBuilder(
            (component, role) => new DesktopCardCommandService(component, role, commands, () => CanInteract(component, role)),
            services.GetRequiredService<INotificationService>(),
            services.GetRequiredService<IGlobalExceptionHandler>(),
            services,
            services.GetRequiredService<IFavoriteDevicesService>(),
            services.GetRequiredService<IDispatcherService>(),
            services.GetRequiredService<IAudioComponentCapabilitiesResolver>(),
            services.GetRequiredService<IFeatureManager>());
        var settings = services.GetRequiredService<IUserSettings>();
        var errors = services.GetRequiredService<IGlobalExceptionHandler>();
        // Both roles share one builder, settings object and exception handler, and differ only in
        // role.
        _amplifier = new RoleCards(AudioComponentType.Amplifier, builder, settings, errors, CanInteract);
        _player = new RoleCards(AudioComponentType.MusicPlayer, builder, settings, errors, CanInteract);
    }

    public void Update(DeviceBrowserState state)
    {
        if (_disposed) return;
        // The state must be stored before the roles update, because RoleCards.Update ends in
        // RefreshAvailability, which calls CanInteract, which reads _state.
        _state = state;
        _amplifier.Update(_active.FindControlledAudioComponent(AudioComponentType.Amplifier), state.Amplifier);
        _player.Update(_active.FindControlledAudioComponent(AudioComponentType.MusicPlayer), state.Player);
        // Requeried after both roles update, so command enablement reflects the new state.
        CommandRequery.InvalidateRequerySuggested();
    }

    private bool CanInteract(IAudioComponent component, AudioComponentType role)
    {
        var card = role == AudioComponentType.Amplifier ? _state?.Amplifier : _state?.Player;
        // A null _state makes _state?.Busy null, and null != false is true, so the method returns
        // false. A null card or device gives a null Id, which fails the match whenever the
        // component has an Id.
        if (_disposed || _state?.Busy != false || _license.Busy || card?.Device?.Id != component.Id ||
            card.Controls?.Allowed != true || component.Status != AudioComponentStatus.Connected ||
            !_controls.CanControl(component.Id)) return false;
        // Interface operands compare by reference, so a component instance the resolver no longer
        // returns for this role loses interaction even when every flag above passes.
        return _active.FindControlledAudioComponent(role) == component;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _amplifier.Dispose();
        _player.Dispose();
    }

    /// <summary>
    /// Matched by reference against each role's collection. Any other collection saves nothing.
    /// </summary>
    public void SaveOrder(ObservableCollection<Control> views)
    {
        if (views == AmplifierControls) _amplifier.SaveOrder();
        if (views == PlayerControls) _player.SaveOrder();
    }

    private sealed class RoleCards : IDisposable
    {
        private readonly AudioComponentType _role;
        private readonly IControlCardControlsBuilder<Control> _builder;
        private readonly Func<IAudioComponent, AudioComponentType, bool> _canInteract;
        private readonly ControlCardCollection<Control> _sections;
        private readonly IGlobalExceptionHandler _errors;
        /// <summary>
        /// The component the current sections were built from. Null means no sections.
        /// </summary>
        private IAudioComponent? _component;
        private bool _disposed;

        public ObservableCollection<Control> Views => _sections.Views;
        public Task WhenIdle => _sections.WhenIdle;

        public RoleCards(AudioComponentType role, IControlCardControlsBuilder<Control> builder,
            IUserSettings settings, IGlobalExceptionHandler errors, Func<IAudioComponent, AudioComponentType, bool> canInteract)
        {
            _role = role;
            _builder = builder;
            _canInteract = canInteract;
            _errors = errors;
            // Views come from CreateView. Errors raised by the collection go to the handler with
            // false.
            _sections = new ControlCardCollection<Control>(role, settings, CreateView, error => errors.HandleException(error, false));
            // Section readiness changes rerun RefreshAvailability so the enabled state follows.
            _sections.AvailabilityChanged += RefreshAvailability;
        }

        public void Update(IAudioComponent? component, AudioRoleCard state)
        {
            if (_disposed) return;
            // Keeps the resolved component only if its Id equals the card's device Id. For
            // example, resolver Id A with card device B gives null, which clears the sections.
            var next = component?.Id == state.Device?.Id ? component : null;
            // The same component keeps its existing sections. Only a change clears and rebuilds
            // them.
            if (_component != next)
            {
                _component = next;
                _sections.Clear();
                if (next is not null)
                {
                    try
                    {
                        // If the builder throws partway through, entries added before the
                        // exception stay in the collection and the error is handled as non-fatal.
                        foreach (var entry in _builder.CreateControls(next)) _sections.Add(entry);
                    }
                    catch (Exception error)
                    {
                        _errors.HandleException(error, false);
                    }
                }
            }

            // Runs even when the component is unchanged, because busy, permission or connection
            // flags in the state may have changed.
            RefreshAvailability();
        }

        private Control CreateView(AudioComponentCardControlEntry<Control> entry, IControlCardControlViewModel model)
        {
            var child = entry.ControlFactory();
            child.DataContext = model;
            // Starts disabled. RefreshAvailability decides the real enabled state.
            var border = new Border { Child = child, IsEnabled = false, Tag = entry.ControlKey };
            if (model is ControlCardControlViewModelBase viewModel)
            {
                // Evaluated at call time: the entry must still belong to the current component,
                // its section must be ready, and the shared gate must pass.
                viewModel.InteractionAllowed = () => !_disposed && entry.Component == _component &&
                    _sections.Sections.Any(section => section.Model == model && section.IsReady) &&
                    _canInteract(entry.Component, _role);
                // Border visibility follows the view model's Visibility property.
                border.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("Visibility") { Source = viewModel });
            }

            return border;
        }

        private void RefreshAvailability()
        {
            foreach (var section in _sections.Sections)
            {
                // The cast relies on every view coming from CreateView.
                var border = (Border)section.View;
                var ready = !_disposed && section.IsReady && section.Entry.Component == _component;
                // Sections marked AvailableInStandby skip the interaction gate. When ready is
                // true, _component equals the entry's component.
                var enabled = ready && (section.Entry.AvailableInStandby || _canInteract(_component!, _role));
                ControlCardInteraction.SetDeviceControlsEnabled(border, enabled);
                var hasBody = border.Child is { } child && child.Classes.Contains("ControlCardSection") &&
                    child.GetLogicalDescendants().OfType<ControlCardBody>().Any();
                // Example: a ready section that is not marked standby, with the gate false, gets
                // enabled false. If its child is a ControlCardSection containing a
                // ControlCardBody, the border is still enabled, and only its device controls are
                // switched off by the call above.
                border.IsEnabled = ready && hasBody || enabled;
            }

            CommandRequery.InvalidateRequerySuggested();
        }

        public void Dispose()
        {
            // The flags are set before clearing, so InteractionAllowed and RefreshAvailability
            // report disabled during and after teardown.
            _disposed = true;
            _component = null;
            _sections.Clear();
        }

        public void SaveOrder() => _sections.SaveOrder();
    }
}
