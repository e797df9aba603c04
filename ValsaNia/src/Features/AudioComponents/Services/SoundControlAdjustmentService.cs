/*
 * Applies sound-control changes to audio components one at a time, with a separate queue per
 * component id. The public methods wrap each request in a Change and hand it to Enqueue. Enqueue
 * drops superseded absolute writes, merges back-to-back relative steps, and starts ProcessQueue
 * when that queue is idle. ProcessQueue waits the apply delay before taking each change, then runs
 * Execute, which re-reads the device's controls and works out the final value. Execute then writes
 * through Write or, for a choice, sets the option. Every caller awaits the TaskCompletionSource
 * held in its Change, and that source may be shared with a merged change.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

using System.Collections.Concurrent;

namespace ValsaNia.Features.AudioComponents.Services;

internal sealed class SoundControlAdjustmentService(
    IControlledAudioComponentResolver components,
    IAudioComponentCapabilitiesResolver capabilities,
    Func<CancellationToken, Task>? applyDelay = null)
{
    private IControlledAudioComponentResolver components = components;
    private IAudioComponentCapabilitiesResolver capabilities = capabilities;
    /// <summary>
    /// Component ids are compared case-insensitively, so ids that differ only in case share one
    /// queue and its ordering.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceQueue> _queues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Without a supplied delegate, each queued change waits 150 ms before it is dequeued. That
    /// wait is the window in which later requests can replace or merge with it.
    /// </summary>
    private readonly Func<CancellationToken, Task> _applyDelay = applyDelay ?? (t => Task.Delay(TimeSpan.FromMilliseconds(150), t));

    public Task<IOperationResult> AdjustActiveAmplifier(
        SoundControlCommonType commonType, SoundControlAdjustment adjustment)
    {
        // The amplifier is resolved now and re-checked in Execute, because the active amplifier
        // can change while the request is queued.
        var component = components.FindControlledAudioComponent(AudioComponentType.Amplifier);
        if (component?.Status != AudioComponentStatus.Connected)
            return Task.FromResult<IOperationResult>(OperationResult.Failure("No connected amplifier is selected."));
        if (PlayerHasSoundControls()) return Task.FromResult<IOperationResult>(PlayerConflict());
        // Decrease becomes a step of -1; Increase and Toggle both become +1. Because the token is
        // None, the caller's wait cannot be cancelled.
        return Enqueue(new Change(component, AudioComponentType.Amplifier, null, commonType, adjustment,
            adjustment == SoundControlAdjustment.Decrease ? -1 : 1, CancellationToken.None));
    }

    public Task<IOperationResult> SetValue(IAudioComponent component, AudioComponentType type,
        string controlId, double value, CancellationToken cancellationToken = default)
        => Enqueue(new Change(component, type, controlId, null, null, value, cancellationToken));

    public Task<IOperationResult> SetChoice(IAudioComponent component, AudioComponentType type,
        string controlId, string optionId, CancellationToken cancellationToken = default, bool requireActiveTarget = false)
        => Enqueue(new Change(component, type, controlId, null, null, 0, cancellationToken, requireActiveTarget, optionId));

    /// <summary>
    /// When toggle is set, steps is ignored and one toggle is queued. Otherwise steps is a signed
    /// count of Range steps, so a negative value moves the control down.
    /// </summary>
    public Task<IOperationResult> AdjustValue(IAudioComponent component, AudioComponentType type,
        string controlId, int steps, bool toggle = false, bool requireActiveTarget = false)
        => Enqueue(new Change(component, type, controlId, null, toggle ? SoundControlAdjustment.Toggle : SoundControlAdjustment.Increase,
            toggle ? 1 : steps, CancellationToken.None, requireActiveTarget));

    private Task<IOperationResult> Enqueue(Change change)
    {
        // A token that is already cancelled throws here, before anything is queued.
        change.Token.ThrowIfCancellationRequested();
        var queue = _queues.GetOrAdd(change.Component.Id, _ => new DeviceQueue());
        var shouldProcess = false;
        lock (queue.SyncRoot)
        {
            // An absolute write makes any earlier queued write to the same control pointless. Only
            // the run of absolute changes at the tail is searched, so no write jumps over a
            // relative step that sits between them.
            if (change.Adjustment is null)
            {
                for (var node = queue.Pending.Last; node != null && node.Value.Adjustment is null; node = node.Previous)
                {
                    if (node.Value.Type != change.Type || node.Value.ControlId != change.ControlId) continue;
                    // The replaced write reports success, because the newer value takes its place.
                    node.Value.Complete(OperationResult.Success());
                    queue.Pending.Remove(node);
                    break;
                }
            }
            else if (queue.Pending.Last?.Value is { } previous)
            {
                // Merging needs the last pending change to target the same control in the same
                // way; a Toggle never merges with an Increase or Decrease. For example, +1 queued
                // and then -1 gives a pending Value of 0, and both callers get the same result.
                if (previous.Adjustment is not null && previous.Component == change.Component && previous.Type == change.Type
                    && previous.ControlId == change.ControlId && previous.CommonType == change.CommonType
                    && previous.RequireActiveTarget == change.RequireActiveTarget
                    && (previous.Adjustment == SoundControlAdjustment.Toggle) == (change.Adjustment == SoundControlAdjustment.Toggle))
                {
                    previous.Value += change.Value;
                    previous.Completions.AddRange(change.Completions);
                    // The merged caller awaits the shared outcome without WaitAsync. This is
                    // harmless here because relative changes always carry CancellationToken.None.
                    return change.Completions[0].Task;
                }
            }
            queue.Pending.AddLast(change);
            // The empty check in ProcessQueue clears IsProcessing under this same lock, so a
            // change added here either starts a new processor or is seen by the running one.
            if (!queue.IsProcessing) shouldProcess = queue.IsProcessing = true;
        }
        // The processor runs without being awaited; callers only observe their own completions.
        if (shouldProcess) _ = ProcessQueue(queue);
        // WaitAsync lets the caller's token end the wait, while the queued change checks the same
        // token again before it runs.
        return change.Completions[0].Task.WaitAsync(change.Token);
    }

    private async Task ProcessQueue(DeviceQueue queue)
    {
        while (true)
        {
            // The delay comes before every dequeue, including the first, so requests that arrive
            // close together can merge before any of them runs.
            await _applyDelay(CancellationToken.None).ConfigureAwait(false);
            Change change;
            lock (queue.SyncRoot)
            {
                if (queue.Pending.First is null) { queue.IsProcessing = false; break; }
                change = queue.Pending.First.Value;
                queue.Pending.RemoveFirst();
            }
            try
            {
                change.Token.ThrowIfCancellationRequested();
                change.Complete(await Execute(change).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (change.Token.IsCancellationRequested) { change.Cancel(); }
            catch (Exception exception)
            {
                var result = OperationResult.Failure($"Could not apply the sound setting: {exception.Message}");
                lock (queue.SyncRoot)
                {
                    change.Complete(result);
                    // After an unexpected exception, every change still waiting for this component
                    // fails with the same message. Later requests start from an empty queue.
                    foreach (var pending in queue.Pending) pending.Complete(result);
                    queue.Pending.Clear();
                }
            }
        }
    }

    private async Task<IOperationResult> Execute(Change change)
    {
        var component = change.Component;
        if (change.CommonType is not null || change.RequireActiveTarget)
        {
            // Hotkey-style and active-target changes apply only if the resolver still returns the
            // same component instance for that type.
            if (!ReferenceEquals(component, components.FindControlledAudioComponent(change.Type)))
                return OperationResult.Failure("The active amplifier changed before the adjustment could be applied.");
            if (change.CommonType is not null && PlayerHasSoundControls()) return PlayerConflict();
        }
        var capability = FindCapability(component, change.Type);
        if (component.Status != AudioComponentStatus.Connected || capability is null)
            return OperationResult.Failure("The device's sound controls are not available.");
        var controls = await capability.GetSoundControls(change.Token).ConfigureAwait(false);
        var value = change.Value;
        SoundControl? target;
        if (change.Adjustment is { } mode)
        {
            // When ControlId is null, the control is matched by CommonType. Zero or several
            // matches both fail, so a step is never applied to a guessed control.
            var matching = controls.Where(c => change.ControlId is null ? c.CommonType == change.CommonType : c.Id == change.ControlId).ToArray();
            if (matching.Length != 1)
                return OperationResult.Failure("The selected sound control is no longer available or is ambiguous.");
            var control = matching[0];
            if (!double.IsFinite(control.Value))
                return OperationResult.Failure($"{control.Name} returned an invalid value.");
            if (control.Kind == SoundControlKind.Toggle && mode == SoundControlAdjustment.Toggle)
                value = change.Value % 2 == 0 ? control.Value : (control.Value == 0 ? 1 : 0);
            else if (control.Kind == SoundControlKind.Range && mode != SoundControlAdjustment.Toggle && HasValidRange(control))
            {
                // The small epsilon stops floating-point error from dropping the last step. For
                // example, min 0, max 10 and step 0.5 give 20 steps.
                var steps = Math.Floor((control.Maximum - control.Minimum) / control.Step + 0.0000001);
                // The current value is snapped to its nearest step, moved by the signed count and
                // clamped. Continuing the example, 9.5 is step 19, and +3 gives 22, clamped to 20,
                // which is the value 10.
                var currentStep = Math.Clamp(Math.Round((control.Value - control.Minimum) / control.Step) + change.Value, 0, steps);
                value = Math.Clamp(control.Minimum + currentStep * control.Step, control.Minimum, control.Maximum);
            }
            else return OperationResult.Failure($"{control.Name} does not support this adjustment.");
            // The controls query awaited above, so the active-target and player checks run again
            // before the write.
            if (change.CommonType is not null || change.RequireActiveTarget)
            {
                if (!ReferenceEquals(component, components.FindControlledAudioComponent(change.Type)))
                    return OperationResult.Failure("The active device changed before the adjustment could be applied.");
            }
            if (change.CommonType is not null && PlayerHasSoundControls()) return PlayerConflict();
            target = control;
        }
        else
        {
            // Absolute writes and choices look the control up by id only; a value is validated
            // later in Write.
            target = controls.FirstOrDefault(c => c.Id == change.ControlId);
            if (target is null) return OperationResult.Failure("The saved sound control is no longer available on this device.");
        }
        change.Token.ThrowIfCancellationRequested();
        if (change.RequireActiveTarget && !ReferenceEquals(component, components.FindControlledAudioComponent(change.Type)))
            return OperationResult.Failure("The active device changed before the sound choice could be applied.");
        if (change.OptionId is { } optionId)
        {
            if (component.Status != AudioComponentStatus.Connected || !capability.CapabilityEnabled || !target.IsEnabled || target.Kind != SoundControlKind.Choice
                || target.Options?.Count(o => o.Id == optionId) is not 1)
                return OperationResult.Failure("The selected sound option is no longer available.");
            // The choice is sent only when it differs from the current one, so repeating a
            // selection does not call the device.
            if (target.SelectedOptionId != optionId)
                await capability.SetSoundControlChoice(target.Id, optionId, change.Token).ConfigureAwait(false);
            return OperationResult.Success();
        }
        return await Write(component, capability, target, value, change.Token).ConfigureAwait(false);
    }

    private ISoundControlCapability? FindCapability(IAudioComponent? component, AudioComponentType type)
        => capabilities.GetCapabilitiesFor(component).Where(c => c.ComponentType == type).FindCapability<ISoundControlCapability>();

    /// <summary>
    /// Amplifier common-type adjustments are refused whenever the active music player also exposes
    /// sound controls.
    /// </summary>
    private bool PlayerHasSoundControls() => components.FindControlledAudioComponent(AudioComponentType.MusicPlayer) is { } player
        && FindCapability(player, AudioComponentType.MusicPlayer) is not null;

    private static OperationResult PlayerConflict() => OperationResult.Failure(
        "Amplifier sound hotkeys are unavailable while the active music player also supports sound controls. Use a device-specific preset instead.");

    /// <summary>
    /// A range is valid when the step is positive and fits at least once between a finite minimum
    /// and maximum.
    /// </summary>
    internal static bool HasValidRange(SoundControl control) =>
        double.IsFinite(control.Minimum) && double.IsFinite(control.Maximum) && double.IsFinite(control.Step)
        && control.Minimum < control.Maximum && control.Step > 0 && control.Step <= control.Maximum - control.Minimum;

    internal static bool IsValidValue(SoundControl control, double value)
    {
        if (!double.IsFinite(value)) return false;
        // A Toggle accepts only 0 or 1. Any kind other than Toggle or Range, including Choice, is
        // rejected.
        if (control.Kind == SoundControlKind.Toggle) return value is 0 or 1;
        if (control.Kind != SoundControlKind.Range || !HasValidRange(control) || value < control.Minimum || value > control.Maximum) return false;
        var increments = (value - control.Minimum) / control.Step;
        // The value must lie on the step grid within 1e-7. For example, with min 0 and step 0.5,
        // the value 2.25 is 4.5 steps and is rejected.
        return Math.Abs(increments - Math.Round(increments)) < 0.0000001;
    }

    private static async Task<IOperationResult> Write(IAudioComponent component,
        ISoundControlCapability capability, SoundControl control, double value, CancellationToken cancellationToken)
    {
        // Availability is checked again at write time, because it may have changed since the
        // controls were read.
        if (component.Status != AudioComponentStatus.Connected || !capability.CapabilityEnabled || !control.IsEnabled)
            return OperationResult.Failure($"{control.Name} is currently unavailable. Check the device's tone settings.");
        if (!IsValidValue(control, value))
            return OperationResult.Failure($"The value for {control.Name} is outside the device's range or does not match its step size.");
        // Writing an unchanged value is skipped, and the call still counts as a success.
        if (value != control.Value)
            await capability.SetSoundControlValue(control.Id, value, cancellationToken).ConfigureAwait(false);
        return OperationResult.Success();
    }

    private sealed class DeviceQueue
    {
        /// <summary>
        /// SyncRoot guards Pending and IsProcessing. Each change is completed outside the lock,
        /// except when a failure drains the queue.
        /// </summary>
        public object SyncRoot { get; } = new();
        public LinkedList<Change> Pending { get; } = [];
        public bool IsProcessing { get; set; }
    }

    private sealed class Change(IAudioComponent component, AudioComponentType type, string? controlId,
        SoundControlCommonType? commonType, SoundControlAdjustment? adjustment, double value,
        CancellationToken token, bool requireActiveTarget = false, string? optionId = null)
    {
        public IAudioComponent Component { get; } = component;
        public AudioComponentType Type { get; } = type;
        public string? ControlId { get; } = controlId;
        public SoundControlCommonType? CommonType { get; } = commonType;
        public SoundControlAdjustment? Adjustment { get; } = adjustment;
        /// <summary>
        /// Value can be changed so that Enqueue can add merged relative steps to a pending change.
        /// </summary>
        public double Value { get; set; } = value;
        public string? OptionId { get; } = optionId;
        public CancellationToken Token { get; } = token;
        public bool RequireActiveTarget { get; } = requireActiveTarget;
        public List<TaskCompletionSource<IOperationResult>> Completions { get; } =
            [new(TaskCreationOptions.RunContinuationsAsynchronously)];

        public void Complete(IOperationResult result)
        {
            // TrySetResult makes a second completion harmless, and it has no effect on sources
            // that were already cancelled.
            foreach (var completion in Completions) completion.TrySetResult(result);
        }

        public void Cancel()
        {
            foreach (var completion in Completions) completion.TrySetCanceled(Token);
        }
    }
}
