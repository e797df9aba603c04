/*
 * Serializes volume changes per audio component ID. Each call is checked and turned into a
 * relative or absolute intent. The intent either starts at once or waits as the single pending
 * intent for that device. One background loop per device runs one intent at a time and races it
 * against a deadline. It completes every caller task attached to the intent, then takes whatever
 * became pending meanwhile. Execution resolves the volume-control capability and the
 * favorite-device maximum, caps upward steps at the safety limit and the device maximum, and
 * writes one delta to the device.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.FavoriteDevices;

namespace ValsaNia.Features.AudioComponents.Services;

internal sealed class VolumeAdjustmentCoordinator : IVolumeAdjustmentCoordinator
{
    /// <summary>
    /// Upper bound for each caller's positive relative step and for every positive device write;
    /// negative steps are never capped. A +5 dB request is accepted as +2 dB.
    /// </summary>
    private const double MaximumSafePositiveRequestDb = 2;
    /// <summary>
    /// Successful completions slower than this are logged at Warning instead of Debug.
    /// </summary>
    private static readonly TimeSpan SlowOperationThreshold = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan DefaultOperationTimeout = TimeSpan.FromSeconds(8);

    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly ILogger<VolumeAdjustmentCoordinator> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _operationTimeout;
    /// <summary>
    /// Keys are compared ignoring case, so IDs that differ only in letter case share one queue and
    /// one ordering.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceQueue> _deviceQueues =
        new(StringComparer.OrdinalIgnoreCase);

    public VolumeAdjustmentCoordinator(
        IFavoriteDevicesService favoriteDevicesService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider,
        ILogger<VolumeAdjustmentCoordinator> logger,
        TimeProvider timeProvider,
        TimeSpan? operationTimeout = null)
    {
        _favoriteDevicesService = favoriteDevicesService;
        _capabilitiesProvider = capabilitiesProvider;
        _logger = logger;
        _timeProvider = timeProvider;
        // A null, zero or negative timeout falls back to the 8 second default.
        _operationTimeout = operationTimeout.HasValue && operationTimeout.Value > TimeSpan.Zero
            ? operationTimeout.Value
            : DefaultOperationTimeout;
    }

    /// <summary>
    /// Invalid input returns an already completed Rejected task without touching any queue.
    /// Otherwise the task completes when the intent holding this request finishes, times out or is
    /// superseded.
    /// </summary>
    public Task<VolumeAdjustmentResult> AdjustVolumeDb(
        IAudioComponent audioComponent,
        double deltaDb)
    {
        if (audioComponent is null)
        {
            return Rejected(deltaDb, "The audio component is required.");
        }

        if (!double.IsFinite(deltaDb))
        {
            return Rejected(deltaDb, "Volume delta must be finite.");
        }

        if (string.IsNullOrWhiteSpace(audioComponent.Id))
        {
            return Rejected(deltaDb, "The audio component must have an ID.");
        }

        // Only positive deltas are capped per request: +3.5 becomes 2 with WasSafetyClamped set,
        // while -10 passes unchanged.
        var acceptedDb = deltaDb > 0
            ? Math.Min(deltaDb, MaximumSafePositiveRequestDb)
            : deltaDb;
        // Both the raw and the accepted delta are kept, so the result reports what the caller
        // asked for separately from what it contributed.
        var request = VolumeRequest.Relative(deltaDb, acceptedDb);

        return Enqueue(
            audioComponent,
            VolumeIntent.Relative(audioComponent, request),
            request);
    }

    /// <summary>
    /// The target is not limited here; the device maximum and the safety step are applied when the
    /// intent executes.
    /// </summary>
    public Task<VolumeAdjustmentResult> SetVolumeDb(
        IAudioComponent audioComponent,
        double db)
    {
        if (audioComponent is null)
        {
            return Rejected(db, "The audio component is required.");
        }

        if (!double.IsFinite(db))
        {
            return Rejected(db, "Volume target must be finite.");
        }

        if (string.IsNullOrWhiteSpace(audioComponent.Id))
        {
            return Rejected(db, "The audio component must have an ID.");
        }

        var request = VolumeRequest.Absolute(db);
        return Enqueue(
            audioComponent,
            VolumeIntent.Absolute(audioComponent, request),
            request);
    }

    private Task<VolumeAdjustmentResult> Enqueue(
        IAudioComponent audioComponent,
        VolumeIntent intent,
        VolumeRequest request)
    {
        // Under the queue's lock there are four cases. If the queue is idle, it is marked busy and
        // this intent starts. If it is busy and the intent is absolute, the intent replaces the
        // pending one. If it is busy and relative with nothing pending, it becomes pending.
        // Otherwise the request is merged into the pending intent of either kind. For example, a
        // relative -3 on a pending absolute -20 makes the target -23.
        var queue = _deviceQueues.GetOrAdd(audioComponent.Id, _ => new DeviceQueue());
        VolumeIntent? startedIntent = null;
        VolumeIntent? supersededIntent = null;

        lock (queue.SyncRoot)
        {
            if (!queue.IsProcessing)
            {
                queue.IsProcessing = true;
                startedIntent = intent;
            }
            else if (intent.Kind == VolumeIntentKind.Absolute)
            {
                // Only the pending intent can be replaced; the one already running always
                // finishes.
                supersededIntent = queue.PendingIntent;
                queue.PendingIntent = intent;
            }
            else if (queue.PendingIntent is null)
            {
                queue.PendingIntent = intent;
            }
            else
            {
                queue.PendingIntent.MergeRelative(request);
            }
        }

        // Replaced callers are completed after the lock is released.
        supersededIntent?.CompleteAsSuperseded(intent.Value);

        if (startedIntent is not null)
        {
            // Only the call that switched IsProcessing on starts a loop, so at most one loop
            // drains each queue.
            _ = ProcessQueue(startedIntent, queue);
        }

        // Returned for started, parked and merged requests alike.
        return request.Completion.Task;
    }

    private async Task ProcessQueue(VolumeIntent intent, DeviceQueue queue)
    {
        while (true)
        {
            var startedAt = _timeProvider.GetTimestamp();
            var executionTask = ExecuteSafely(intent);
            // A fresh token source per intent lets the deadline timer be cancelled once the
            // operation finishes first.
            using (var deadlineCancellation = new CancellationTokenSource())
            {
                // The delay runs on the injected TimeProvider, so elapsed time and deadlines
                // follow that clock.
                var delay = Task.Delay(_operationTimeout, _timeProvider, deadlineCancellation.Token);
                var completedTask = await Task.WhenAny(executionTask, delay).ConfigureAwait(false);

                IntentExecutionResult result;
                // If both tasks are done when WhenAny returns, the real result wins over the
                // deadline.
                if (completedTask == executionTask || executionTask.IsCompleted)
                {
                    deadlineCancellation.Cancel();
                    result = await executionTask.ConfigureAwait(false);
                }
                else
                {
                    // On timeout the callers are answered at once with TimedOut. The loop still
                    // waits for the transport below before starting the next intent, so device
                    // writes never overlap.
                    result = IntentExecutionResult.Error(
                        VolumeAdjustmentOutcome.TimedOut,
                        $"Volume operation exceeded the {_operationTimeout.TotalMilliseconds:0} ms deadline.");
                    intent.Complete(result);
                    LogCompletion(intent, result, _timeProvider.GetElapsedTime(startedAt));

                    // ExecuteSafely turns exceptions into results, so awaiting the late task
                    // yields an outcome that is only logged.
                    var abandonedResult = await executionTask.ConfigureAwait(false);
                    _logger.LogDebug(
                        "Timed-out volume transport terminated - ComponentId: {ComponentId}, Intent: {Intent}, LateOutcome: {LateOutcome}",
                        intent.AudioComponent.Id,
                        intent.Kind,
                        abandonedResult.Outcome);

                    if (!TryTakePendingIntent(queue, out intent))
                    {
                        break;
                    }

                    continue;
                }

                intent.Complete(result);
                LogCompletion(intent, result, _timeProvider.GetElapsedTime(startedAt));

                if (!TryTakePendingIntent(queue, out intent))
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Exceptions become results. Timeouts and cancellations map to TimedOut; anything else maps to
    /// Failed while the component is still connected, or Disconnected if not.
    /// </summary>
    private async Task<IntentExecutionResult> ExecuteSafely(VolumeIntent intent)
    {
        try
        {
            return await Execute(intent).ConfigureAwait(false);
        }
        catch (TimeoutException exception)
        {
            return IntentExecutionResult.Error(
                VolumeAdjustmentOutcome.TimedOut,
                exception.Message);
        }
        catch (OperationCanceledException exception)
        {
            return IntentExecutionResult.Error(
                VolumeAdjustmentOutcome.TimedOut,
                exception.Message);
        }
        catch (Exception exception)
        {
            return IntentExecutionResult.Error(
                intent.AudioComponent.Status == AudioComponentStatus.Connected
                    ? VolumeAdjustmentOutcome.Failed
                    : VolumeAdjustmentOutcome.Disconnected,
                exception.Message);
        }
    }

    /// <summary>
    /// Clearing IsProcessing under the same lock Enqueue uses makes the handoff atomic. A
    /// concurrent Enqueue either parks its intent before this check, or sees the queue idle and
    /// starts a new loop.
    /// </summary>
    private static bool TryTakePendingIntent(DeviceQueue queue, out VolumeIntent? intent)
    {
        lock (queue.SyncRoot)
        {
            if (queue.PendingIntent is null)
            {
                queue.IsProcessing = false;
                intent = null;
                return false;
            }

            intent = queue.PendingIntent;
            queue.PendingIntent = null;
            return true;
        }
    }

    private Task<IntentExecutionResult> Execute(VolumeIntent intent)
    {
        // An unknown kind throws, and ExecuteSafely turns that into a Failed or Disconnected
        // result.
        return intent.Kind switch
        {
            VolumeIntentKind.Relative => ExecuteRelativeAdjustment(intent),
            VolumeIntentKind.Absolute => ExecuteAbsoluteAdjustment(intent),
            _ => throw new ArgumentOutOfRangeException(nameof(intent.Kind))
        };
    }

    private async Task<IntentExecutionResult> ExecuteRelativeAdjustment(VolumeIntent intent)
    {
        // For a relative intent, Value is the sum of every merged request's accepted delta.
        var requestedDeltaDb = intent.Value;
        // For example, +2 and -2 merged give 0, which ends as NoOp without contacting the device.
        if (requestedDeltaDb == 0)
        {
            return IntentExecutionResult.NoOp(0, "The signed relative requests cancelled each other.");
        }

        var capabilityResult = ResolveVolumeControl(intent.AudioComponent);
        if (capabilityResult.Error is not null)
        {
            return capabilityResult.Error;
        }

        var volumeControl = capabilityResult.Capability!;
        var maximumVolumeDb = capabilityResult.MaximumVolumeDb;
        var appliedDeltaDb = requestedDeltaDb;
        // Per-request clamps are carried into the outcome even when the merged total is not
        // clamped again.
        var hadSafetyClampedRequest = intent.Requests.Any(request => request.WasSafetyClamped);
        var wasClamped = hadSafetyClampedRequest;
        // Merged positive steps can exceed the cap: three +2 requests sum to +6, but only +2 is
        // written.
        if (appliedDeltaDb > MaximumSafePositiveRequestDb)
        {
            appliedDeltaDb = MaximumSafePositiveRequestDb;
            wasClamped = true;
        }

        // The device maximum only limits upward steps and needs the current reading to find the
        // headroom. With a maximum of -6 and a current level of -7, a +2 step is cut to +1.
        if (maximumVolumeDb.HasValue && appliedDeltaDb > 0)
        {
            var currentVolume = await volumeControl.GetVolume().ConfigureAwait(false);
            if (currentVolume is null)
            {
                return DeviceDidNotRespond(intent.AudioComponent, "Reading current volume returned no value.");
            }

            // No write happens here; the result records the requested delta with 0 applied.
            if (currentVolume.Decibel >= maximumVolumeDb.Value)
            {
                return IntentExecutionResult.NoOp(
                    requestedDeltaDb,
                    $"Volume is already at or above the configured maximum {maximumVolumeDb.Value:0.###} dB.");
            }

            var maximumAllowedDelta = maximumVolumeDb.Value - currentVolume.Decibel;
            if (appliedDeltaDb > maximumAllowedDelta)
            {
                appliedDeltaDb = maximumAllowedDelta;
                wasClamped = true;
            }
        }

        // A null reply counts as no confirmation, even though the capability was reached.
        var resultingVolumeDb = await volumeControl.AdjustVolumeDb(
            appliedDeltaDb,
            maximumVolumeDb).ConfigureAwait(false);

        if (resultingVolumeDb is null)
        {
            return DeviceDidNotRespond(
                intent.AudioComponent,
                "The device did not confirm the volume adjustment.");
        }

        // The reason tells apart a clamp of the merged step (to the safety cap or the device
        // maximum) and clamps made earlier on single requests.
        var reason = appliedDeltaDb != requestedDeltaDb
            ? $"Aggregate relative delta {requestedDeltaDb:0.###} dB was clamped to {appliedDeltaDb:0.###} dB."
            : hadSafetyClampedRequest
                ? $"One or more caller deltas were safety-clamped before applying aggregate delta {appliedDeltaDb:0.###} dB."
                : $"Applied aggregate relative delta {appliedDeltaDb:0.###} dB.";

        // Clamped if any single request, the safety cap or the device maximum limited the step.
        return new IntentExecutionResult(
            wasClamped
                ? VolumeAdjustmentOutcome.Clamped
                : VolumeAdjustmentOutcome.Applied,
            appliedDeltaDb,
            requestedDeltaDb,
            reason);
    }

    /// <summary>
    /// The target is capped to the device maximum and turned into a delta from the current level.
    /// Upward deltas are then capped at the safety step. Current -20 and target -10 give requested
    /// +10 and applied +2, so one call may not reach the target. Downward moves are not capped.
    /// </summary>
    private async Task<IntentExecutionResult> ExecuteAbsoluteAdjustment(VolumeIntent intent)
    {
        var capabilityResult = ResolveVolumeControl(intent.AudioComponent);
        if (capabilityResult.Error is not null)
        {
            return capabilityResult.Error;
        }

        var volumeControl = capabilityResult.Capability!;
        var maximumVolumeDb = capabilityResult.MaximumVolumeDb;
        var targetDb = intent.Value;
        // Absolute requests are never safety-clamped on creation, so this is true only when a
        // merged relative request was.
        var wasClamped = intent.Requests.Any(request => request.WasSafetyClamped);

        if (maximumVolumeDb.HasValue && targetDb > maximumVolumeDb.Value)
        {
            targetDb = maximumVolumeDb.Value;
            wasClamped = true;
        }

        var currentVolume = await volumeControl.GetVolume().ConfigureAwait(false);
        if (currentVolume is null)
        {
            return DeviceDidNotRespond(intent.AudioComponent, "Reading current volume returned no value.");
        }

        // Reported as the aggregate requested delta, so per-request shares and logs use it rather
        // than the target.
        var requestedDeltaDb = targetDb - currentVolume.Decibel;
        var appliedDeltaDb = requestedDeltaDb;
        if (appliedDeltaDb > MaximumSafePositiveRequestDb)
        {
            appliedDeltaDb = MaximumSafePositiveRequestDb;
            wasClamped = true;
        }

        // Only an exact zero skips the write; any floating-point remainder still goes to the
        // device.
        if (appliedDeltaDb == 0)
        {
            return IntentExecutionResult.NoOp(
                requestedDeltaDb,
                $"Volume is already at the requested target {targetDb:0.###} dB.");
        }

        var resultingVolumeDb = await volumeControl.AdjustVolumeDb(
            appliedDeltaDb,
            maximumVolumeDb).ConfigureAwait(false);

        if (resultingVolumeDb is null)
        {
            return DeviceDidNotRespond(
                intent.AudioComponent,
                "The device did not confirm the volume adjustment.");
        }

        return new IntentExecutionResult(
            wasClamped
                ? VolumeAdjustmentOutcome.Clamped
                : VolumeAdjustmentOutcome.Applied,
            appliedDeltaDb,
            requestedDeltaDb,
            wasClamped
                ? $"Absolute target {intent.Value:0.###} dB produced a clamped {appliedDeltaDb:0.###} dB adjustment."
                : $"Absolute target {intent.Value:0.###} dB produced a {appliedDeltaDb:0.###} dB adjustment.");
    }

    /// <summary>
    /// Checks run in this order: connection status, then volume capability, then favorite-device
    /// settings. A disconnected component gives Disconnected; a missing capability or missing
    /// favorite settings give Rejected. Settings are required even when their MaxVolume is null,
    /// and a null maximum turns off the headroom check.
    /// </summary>
    private CapabilityResolution ResolveVolumeControl(IAudioComponent audioComponent)
    {
        if (audioComponent.Status != AudioComponentStatus.Connected)
        {
            return CapabilityResolution.Failed(
                IntentExecutionResult.Error(
                    VolumeAdjustmentOutcome.Disconnected,
                    "The audio component is not connected."));
        }

        var capability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent)
            .FindCapability<IVolumeControlCapability>();

        if (capability is null)
        {
            return CapabilityResolution.Failed(
                IntentExecutionResult.Error(
                    VolumeAdjustmentOutcome.Rejected,
                    "The audio component does not expose volume control."));
        }

        // Looked up by the capability's component ID rather than by the component's own ID.
        var favoriteDevice = _favoriteDevicesService.FindFavoriteDeviceById(capability.AudioComponentId);
        if (favoriteDevice is null)
        {
            return CapabilityResolution.Failed(
                IntentExecutionResult.Error(
                    VolumeAdjustmentOutcome.Rejected,
                    $"No favorite-device settings exist for '{capability.AudioComponentId}'."));
        }

        return CapabilityResolution.Succeeded(capability, favoriteDevice.MaxVolume);
    }

    /// <summary>
    /// A missing device reply is classed by the component's current status, as in the general
    /// exception path.
    /// </summary>
    private static IntentExecutionResult DeviceDidNotRespond(
        IAudioComponent audioComponent,
        string reason)
    {
        return IntentExecutionResult.Error(
            audioComponent.Status == AudioComponentStatus.Connected
                ? VolumeAdjustmentOutcome.Failed
                : VolumeAdjustmentOutcome.Disconnected,
            reason);
    }

    /// <summary>
    /// Logs at Debug only when the outcome is successful and took at most the slow threshold; all
    /// other cases log at Warning. Duration is rounded to three decimals.
    /// </summary>
    private void LogCompletion(
        VolumeIntent intent,
        IntentExecutionResult result,
        TimeSpan elapsed)
    {
        var durationMs = Math.Round(
            elapsed.TotalMilliseconds,
            3,
            MidpointRounding.AwayFromZero);
        var level = IsSuccessful(result.Outcome) && elapsed <= SlowOperationThreshold
            ? LogLevel.Debug
            : LogLevel.Warning;

        _logger.Log(
            level,
            "Volume intent completed - ComponentId: {ComponentId}, Intent: {Intent}, Outcome: {Outcome}, RequestCount: {RequestCount}, IntentValueDb: {IntentValueDb}, AggregateRequestedDeltaDb: {AggregateRequestedDeltaDb}, AggregateAppliedDb: {AggregateAppliedDb}, DurationMs: {DurationMs}, Reason: {Reason}",
            intent.AudioComponent.Id,
            intent.Kind,
            result.Outcome,
            intent.Requests.Count,
            intent.Value,
            result.AggregateRequestedDeltaDb,
            result.AppliedDb,
            durationMs,
            result.Reason);
    }

    /// <summary>
    /// The four listed outcomes count as success; every other outcome counts as failure. This test
    /// decides log levels, request outcomes, applied amounts and reason text.
    /// </summary>
    private static bool IsSuccessful(VolumeAdjustmentOutcome outcome)
    {
        return outcome is
            VolumeAdjustmentOutcome.Applied or
            VolumeAdjustmentOutcome.Coalesced or
            VolumeAdjustmentOutcome.Clamped or
            VolumeAdjustmentOutcome.NoOp;
    }

    /// <summary>
    /// AppliedDb is null because nothing reached the device; RequestedDb carries the caller's raw
    /// value.
    /// </summary>
    private static Task<VolumeAdjustmentResult> Rejected(double requestedDb, string reason)
    {
        return Task.FromResult(
            new VolumeAdjustmentResult(
                VolumeAdjustmentOutcome.Rejected,
                requestedDb,
                null,
                reason));
    }

    /// <summary>
    /// Both mutable properties are read and written only under SyncRoot; a queue holds at most one
    /// pending intent besides the running one.
    /// </summary>
    private sealed class DeviceQueue
    {
        public object SyncRoot { get; } = new();
        public bool IsProcessing { get; set; }
        public VolumeIntent? PendingIntent { get; set; }
    }

    /// <summary>
    /// One device operation shared by one or more caller requests. For relative intents Value is
    /// the summed accepted delta; for absolute intents it is the target, shifted by any relative
    /// requests merged in later.
    /// </summary>
    private sealed class VolumeIntent
    {
        private VolumeIntent(
            IAudioComponent audioComponent,
            VolumeIntentKind kind,
            double value,
            VolumeRequest request)
        {
            AudioComponent = audioComponent;
            Kind = kind;
            Value = value;
            Requests = [request];
        }

        public IAudioComponent AudioComponent { get; }
        public VolumeIntentKind Kind { get; }
        public double Value { get; private set; }
        public List<VolumeRequest> Requests { get; }

        public static VolumeIntent Relative(
            IAudioComponent audioComponent,
            VolumeRequest request)
        {
            return new VolumeIntent(
                audioComponent,
                VolumeIntentKind.Relative,
                request.AcceptedDb,
                request);
        }

        public static VolumeIntent Absolute(
            IAudioComponent audioComponent,
            VolumeRequest request)
        {
            return new VolumeIntent(
                audioComponent,
                VolumeIntentKind.Absolute,
                request.AcceptedDb,
                request);
        }

        /// <summary>
        /// Once a second request joins, every request in the intent is marked coalesced, including
        /// the first.
        /// </summary>
        public void MergeRelative(VolumeRequest request)
        {
            Value += request.AcceptedDb;
            request.WasCoalesced = true;
            foreach (var existingRequest in Requests)
            {
                existingRequest.WasCoalesced = true;
            }
            Requests.Add(request);
        }

        /// <summary>
        /// Replaced callers get NoOp with 0 applied; their requests never reach the device.
        /// </summary>
        public void CompleteAsSuperseded(double replacementTargetDb)
        {
            foreach (var request in Requests)
            {
                request.Completion.TrySetResult(
                    new VolumeAdjustmentResult(
                        VolumeAdjustmentOutcome.NoOp,
                        request.RequestedDb,
                        0,
                        $"Pending intent was superseded by absolute target {replacementTargetDb:0.###} dB."));
            }
        }

        /// <summary>
        /// Each request gets its own outcome, applied share and reason from the shared execution
        /// result. TrySetResult leaves an already completed request unchanged.
        /// </summary>
        public void Complete(IntentExecutionResult executionResult)
        {
            foreach (var request in Requests)
            {
                var requestOutcome = GetRequestOutcome(request, executionResult);
                var appliedDb = GetRequestAppliedDb(request, executionResult);
                var reason = request.WasCoalesced && IsSuccessful(executionResult.Outcome)
                    ? BuildCoalescedReason(request, appliedDb, executionResult)
                    : executionResult.Reason;

                request.Completion.TrySetResult(
                    new VolumeAdjustmentResult(
                        requestOutcome,
                        request.RequestedDb,
                        appliedDb,
                        reason));
            }
        }

        /// <summary>
        /// Failures and NoOp pass through to every request unchanged. Otherwise Coalesced takes
        /// priority over a per-request clamp, which takes priority over the aggregate outcome.
        /// </summary>
        private VolumeAdjustmentOutcome GetRequestOutcome(
            VolumeRequest request,
            IntentExecutionResult executionResult)
        {
            if (!IsSuccessful(executionResult.Outcome) ||
                executionResult.Outcome == VolumeAdjustmentOutcome.NoOp)
            {
                return executionResult.Outcome;
            }

            if (request.WasCoalesced)
            {
                return VolumeAdjustmentOutcome.Coalesced;
            }

            if (request.WasSafetyClamped)
            {
                return VolumeAdjustmentOutcome.Clamped;
            }

            return executionResult.Outcome;
        }

        /// <summary>
        /// Failures report null. Lone requests and absolute requests get the full applied amount.
        /// Coalesced relative requests get a share proportional to their accepted delta. For
        /// accepted +1 and +2 (aggregate 3) with 1.5 dB written, the shares are 0.5 and 1.0.
        /// </summary>
        private double? GetRequestAppliedDb(
            VolumeRequest request,
            IntentExecutionResult executionResult)
        {
            if (!IsSuccessful(executionResult.Outcome))
            {
                return null;
            }

            if (!request.WasCoalesced || request.IsAbsolute)
            {
                return executionResult.AppliedDb;
            }

            // This guard avoids dividing by a zero aggregate, and the request then reports 0
            // applied.
            if (executionResult.AppliedDb is not { } appliedDb ||
                executionResult.AggregateRequestedDeltaDb == 0)
            {
                return 0;
            }

            return request.AcceptedDb * (appliedDb / executionResult.AggregateRequestedDeltaDb);
        }

        private string BuildCoalescedReason(
            VolumeRequest request,
            double? appliedDb,
            IntentExecutionResult executionResult)
        {
            // Shows the caller's share alongside the whole device write, then appends the
            // execution reason.
            return
                $"Caller contribution {appliedDb ?? 0:0.###} dB was coalesced into {Kind.ToString().ToLowerInvariant()} intent {Value:0.###} dB; aggregate device write " +
                $"was {executionResult.AppliedDb ?? 0:0.###} dB. {executionResult.Reason}";
        }
    }

    private enum VolumeIntentKind
    {
        Relative,
        Absolute
    }

    /// <summary>
    /// One caller's request with its own completion; several can share a VolumeIntent.
    /// </summary>
    private sealed class VolumeRequest
    {
        private VolumeRequest(double requestedDb, double acceptedDb, bool isAbsolute)
        {
            RequestedDb = requestedDb;
            AcceptedDb = acceptedDb;
            IsAbsolute = isAbsolute;
        }

        /// <summary>
        /// Continuations run asynchronously, so caller code does not run inline inside the loop
        /// while it is still completing other requests.
        /// </summary>
        public TaskCompletionSource<VolumeAdjustmentResult> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public double RequestedDb { get; }
        public double AcceptedDb { get; }
        public bool IsAbsolute { get; }
        /// <summary>
        /// True only when the positive per-request cap changed the value.
        /// </summary>
        public bool WasSafetyClamped => RequestedDb != AcceptedDb;
        public bool WasCoalesced { get; set; }

        public static VolumeRequest Relative(double requestedDb, double acceptedDb)
        {
            return new VolumeRequest(requestedDb, acceptedDb, false);
        }

        public static VolumeRequest Absolute(double requestedDb)
        {
            return new VolumeRequest(requestedDb, requestedDb, true);
        }
    }

    /// <summary>
    /// AppliedDb is null for errors and 0 for NoOp. AggregateRequestedDeltaDb serves as the divisor
    /// for per-request shares.
    /// </summary>
    private sealed record IntentExecutionResult(
        VolumeAdjustmentOutcome Outcome,
        double? AppliedDb,
        double AggregateRequestedDeltaDb,
        string Reason)
    {
        public static IntentExecutionResult NoOp(double aggregateRequestedDeltaDb, string reason)
        {
            return new IntentExecutionResult(
                VolumeAdjustmentOutcome.NoOp,
                0,
                aggregateRequestedDeltaDb,
                reason);
        }

        public static IntentExecutionResult Error(
            VolumeAdjustmentOutcome outcome,
            string reason)
        {
            return new IntentExecutionResult(outcome, null, 0, reason);
        }
    }

    /// <summary>
    /// Holds either an error or a capability with its optional maximum, never both; callers check
    /// Error first.
    /// </summary>
    private sealed record CapabilityResolution(
        IVolumeControlCapability? Capability,
        double? MaximumVolumeDb,
        IntentExecutionResult? Error)
    {
        public static CapabilityResolution Succeeded(
            IVolumeControlCapability capability,
            double? maximumVolumeDb)
        {
            return new CapabilityResolution(capability, maximumVolumeDb, null);
        }

        public static CapabilityResolution Failed(IntentExecutionResult error)
        {
            return new CapabilityResolution(null, null, error);
        }
    }
}
