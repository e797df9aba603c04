/*
 * Tracks which licence, trial or beta evaluation is active, keeps it in the licence store, and
 * turns that state into status text and flags for the UI. Before the first restore or operation,
 * reads come straight from the store. After that, the cached _current field and a validation
 * deadline decide what counts as current. Every state-changing operation goes through RunAsync,
 * which lets one operation run at a time, maps failures to messages, then refreshes beta
 * availability, entitlements and gated features. A background monitor calls RestoreAsync again
 * when a trial or evaluation is active, when the cached licence has stopped being current, or when
 * an activation was last checked six or more hours ago.
 */
using System.Collections.Generic;
using System.Linq;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Entitlement.Services;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Features.LicenseManagement.LicensesTypes;
using ValsaNia.Features.LicenseManagement.Notifications;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;
using ValsaNia.Features.Telemetry;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.Features.LicenseManagement.Services
{
    internal sealed class LicenseManagementService : ILicenseManagementService, ICurrentLicenseProvider, IDisposable
    {
        private readonly LicenseStore _licenseStore;
        private readonly LicenseManagementOptions _options;
        private readonly TimeProvider _clock;
        private readonly INotificationService _notificationService;
        private readonly LemonSqueezy.LemonSqueezy _lemonSqueezy;
        private readonly ITrialIntegrityService _trialIntegrityService;
        private readonly ILogger<LicenseManagementService> _logger;
        private readonly IUsageTelemetry _usageTelemetry;
        private readonly BetaEvaluationLicenseType? _betaEvaluation;
        private readonly IInternalEntitlementService? _entitlements;
        private readonly IFeatureManager? _features;
        /// <summary>
        /// Allows one operation at a time. RunAsync waits on it with a zero timeout, so an
        /// overlapping call returns at once and is not queued.
        /// </summary>
        private readonly SemaphoreSlim _operations = new(1, 1);
        /// <summary>
        /// Cancelled by Dispose. Once cancelled, RunAsync does nothing and the monitor loop ends.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        /// <summary>
        /// False until RestoreAsync or any RunAsync operation has begun. While false,
        /// GetCurrentLicense reads the store rather than _current.
        /// </summary>
        private bool _hasRestored;
        private License? _current;
        private Task? _monitor;
        /// <summary>
        /// Time of the last online check. The monitor compares it with the clock to decide when an
        /// activation needs a new restore.
        /// </summary>
        private DateTime _lastCheckUtc;
        /// <summary>
        /// MaxValue means no deadline. SetValidationDeadline, RestoreTrial and SetBetaEvaluation
        /// move it, and GetCurrentLicense returns null once the clock reaches it.
        /// </summary>
        private DateTime _validationDeadlineUtc = DateTime.MaxValue;
        /// <summary>
        /// Null until RestoreTrial validates the trial. TrialDisabledReason then falls back to its
        /// generic message.
        /// </summary>
        private TrialValidationResult? _trialState;
        /// <summary>
        /// Placeholder shown until the first refresh replaces it in RestoreTrial or in the finally
        /// block of RunAsync.
        /// </summary>
        private BetaEvaluationAvailability _betaAvailability = new(false, "Checking evaluation availability…");
        public string Status { get; private set; } = "No licence activated";
        public string Message { get; private set; } = "Activate a HiFi Control licence to control your saved devices.";
        public LicenseManagementService(
            IEnumerable<LicenseType> licenses,
            LicenseStore licenseStore,
            LicenseManagementOptions options,
            TimeProvider clock,
            INotificationService notificationService,
            LemonSqueezy.LemonSqueezy lemonSqueezy,
            ITrialIntegrityService trialIntegrityService,
            ILogger<LicenseManagementService> logger,
            IUsageTelemetry usageTelemetry,
            IInternalEntitlementService? entitlements = null,
            IFeatureManager? features = null)
        {
            _licenseStore = licenseStore;
            _options = options;
            _clock = clock;
            _notificationService = notificationService;
            _lemonSqueezy = lemonSqueezy;
            _trialIntegrityService = trialIntegrityService;
            _logger = logger;
            _usageTelemetry = usageTelemetry;
            _entitlements = entitlements;
            _features = features;
            // SingleOrDefault yields null when no beta evaluation type is registered and throws if
            // more than one is. The beta members below all treat null as no evaluation offered.
            _betaEvaluation = licenses.OfType<BetaEvaluationLicenseType>().SingleOrDefault();
        }

        public License? GetCurrentLicense()
        {
            // After restore, the cached licence is returned only while it is neither past its end
            // date nor past the online-validation deadline. A beta evaluation is instead asked for
            // fresh from its type.
            if (_hasRestored)
            {
                if (_current?.Source == LicenseSource.BetaEvaluation)
                    return _betaEvaluation?.GetCurrentLicense();
                // A null EndDateUtc skips the first test, so a licence without an end date can
                // only be cut off by the deadline. For example, a licence last validated on day 0
                // has a deadline of day 7, and this method returns null from day 7 onward.
                if ((_current?.EndDateUtc is not null && _current.EndDateUtc <= _clock.GetUtcNow().UtcDateTime) ||
                    _clock.GetUtcNow().UtcDateTime >= _validationDeadlineUtc)
                    return null;
                return _current;
            }

            var stored = _licenseStore.Read();
            // Before restore, an active beta evaluation overrides an empty store and any free,
            // online-activated or trial licence. A stored evaluation that is no longer active is
            // reported as null rather than returned.
            if (stored?.Source is null or LicenseSource.Free or LicenseSource.LemonSqueezy or LicenseSource.Trial)
            {
                var trial = _betaEvaluation?.GetCurrentLicense();
                if (trial != null) return trial;
            }
            return stored?.Source == LicenseSource.BetaEvaluation ? null : stored;
        }

        public bool HasUnavailableBetaEvaluation =>
            _licenseStore.Read()?.Source == LicenseSource.BetaEvaluation && GetCurrentLicense() == null;

        public bool OffersBetaEvaluation => _betaEvaluation?.IsOffered ?? false;

        public string GetStoredLicenseKey() => _lemonSqueezy.GetStoredLicenseKey();

        public Task<LemonSqueezyLicenseKeyValidationResult> ValidateLicenseKeyAsync(string key) => _lemonSqueezy.ValidateLicenseKey(key);

        public Task<License> ActivateLicenseKeyAsync(string key) => _lemonSqueezy.ActivateLicenseKey(key);

        public Task DeactivateLicenseAsync() => _lemonSqueezy.DeactivateLicense();

        public BetaEvaluationAvailability GetBetaEvaluationAvailability() => _betaEvaluation?.Refresh() ?? new(false, "");

        public License CreateBetaEvaluationLicense() => _betaEvaluation?.Start() ?? throw new InvalidOperationException("An Alpha or Beta build is required.");

        /// <summary>
        /// An empty string means no reason is given, which is the case for any result not listed,
        /// such as a trial that has not started.
        /// </summary>
        public string GetTrialUnavailableReason() => _trialIntegrityService.Validate() switch
        {
            TrialValidationResult.Expired => "The 14-day Essentials trial has already been used on this computer and has expired.",
            TrialValidationResult.Tampered => "The saved trial could not be verified. Check your computer’s date and time, or activate a licence key.",
            TrialValidationResult.Valid => "Your Essentials trial is already active.",
            _ => "",
        };

        public async Task SetCurrentLicense(License license)
        {
            // The licence is saved even before restore. The pre-restore branch of
            // GetCurrentLicense reads it back from the store, so only the cache needs updating
            // after restore.
            _licenseStore.Save(license);
            if (_hasRestored)
            {
                _current = license;
                SetValidationDeadline(license);
            }
            // Activating an online licence can change whether a beta evaluation is offered, so
            // availability is refreshed here.
            if (license.Source == LicenseSource.LemonSqueezy) _betaEvaluation?.Refresh();

            if (license.Source == LicenseSource.LemonSqueezy)
            {
                PricingTelemetry.TrackBaseline(_usageTelemetry, "license_activated", "application", license.LicenseType.Type.ToString());
            }
            _logger.LogInformation($"License activated - LicenseTypeName: '{license.LicenseType.Type}', Source: '{license.Source}', StartDate: '{license.StartDateUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture)},  EndDate: '{license.EndDateUtc?.ToString("o", System.Globalization.CultureInfo.InvariantCulture)} '.");
            await _notificationService.Notify(new LicenseUpdatedNotification(license));
        }

        public void ClearCurrentLicense()
        {
            // Clears only the store and cache. HasActivation and the stored key are left as they
            // are.
            _licenseStore.Clear();
            _current = null;
            _betaEvaluation?.Refresh();
            _logger.LogInformation("Current license removed from this installation");
        }

        public string GetLicenseStatusText()
        {
            var license = GetCurrentLicense();
            if (license?.LicenseType is BetaEvaluationLicenseType evaluation)
                return evaluation.GetStatusText(license);

            // Expiry is checked against the licence's own end date. The remaining day count comes
            // from the trial integrity service, so the two can disagree near the boundary.
            if (license != null && license.Source == LicenseSource.Trial)
            {
                if (license.EndDateUtc != null && license.EndDateUtc < _clock.GetUtcNow().UtcDateTime)
                {
                    return $"{license.LicenseType.DisplayName} Trial, expired";
                }
                else
                {
                    var daysRemaining = GetTrialDaysRemaining();

                    // The count maps to the message: 0 gives "expires today", 1 gives the singular
                    // form, and any other value, such as 5, gives "5 days remaining".
                    return daysRemaining switch
                    {
                        0 => $"{license.LicenseType.DisplayName} Trial, expires today",
                        1 => $"{license.LicenseType.DisplayName} Trial, 1 day remaining",
                        _ => $"{license.LicenseType.DisplayName} Trial, {daysRemaining} days remaining"
                    };
                }
            }
            else if (license != null)
            {
                return license.LicenseType.DisplayName + " License";
            }
            else
            {
                return "No license";
            }
        }

        public License CreateLegacyFreeLicense()
        {
            var now = _clock.GetUtcNow().UtcDateTime;
            // The end date comes from configuration, so every legacy free licence shares the same
            // expiry regardless of when it was created.
            return new License(
                licenseType: GetLicenseTypeByName("LegacyFreeLicenseType"),
                source: LicenseSource.Free,
                startDateUtc: now,
                endDateUtc: _options.LegacyFreeExpirationUtc,
                licensedTo: Environment.UserName);
        }

        public License CreateEssentialsTrialLicense()
        {
            var licenseType = GetLicenseTypeByName("EssentialsLicenseType");
            var start = _clock.GetUtcNow().UtcDateTime;
            // The trial lasts 14 days from now. The end is recorded with the integrity service
            // before the licence is returned, so starting a trial counts as used even if the
            // caller never saves the licence.
            var end = start.AddDays(14);

            _trialIntegrityService.RecordTrialStarted(end);
            PricingTelemetry.TrackBaseline(_usageTelemetry, "trial_started", "application", LicenseTypes.Essentials.ToString());

            return new License(
                licenseType: licenseType,
                source: LicenseSource.Trial,
                startDateUtc: start,
                endDateUtc: end,
                licensedTo: Environment.UserName);
        }
        public bool HasTrialEverBeenStarted()
            => _trialIntegrityService.HasTrialEverBeenStarted();

        public int GetTrialDaysRemaining()
            => _trialIntegrityService.GetDaysRemaining();

        public void ResetTrialStateForTesting()
        {
            _trialIntegrityService.ResetTrialState();
        }

        public async Task<bool> ExpireTrialForTesting()
        {
            var license = GetCurrentLicense();

            if (license?.Source != LicenseSource.Trial)
                return false;

            // The licence ends one minute in the past and starts 14 days before that, so both the
            // integrity service and the saved licence agree the trial is expired.
            var expiredAt = _clock.GetUtcNow().UtcDateTime.AddMinutes(-1);
            var startedAt = expiredAt.AddDays(-14);

            _trialIntegrityService.SetExpiredTrialForTesting(startedAt, expiredAt);

            var expiredLicense = new License(
                license.LicenseType,
                LicenseSource.Trial,
                startedAt,
                expiredAt,
                license.LicensedTo);

            await SetCurrentLicense(expiredLicense);

            return true;
        }
        public async Task<LemonSqueezyLicenseVerificationResult> VerifyActivatedLicenseAsync()
        {
            var storedLicense = _licenseStore.Read();
            var currentLicense = GetCurrentLicense();

            // An evaluation found either in the store or as the current licence is checked only
            // through its availability. Any active evaluation licence is written back to the
            // store.
            if (storedLicense?.Source == LicenseSource.BetaEvaluation ||
                currentLicense?.Source == LicenseSource.BetaEvaluation)
            {
                var evaluation = GetBetaEvaluationAvailability();
                var evaluationLicense = evaluation.ActiveLicense;
                if (evaluationLicense != null) _licenseStore.Save(evaluationLicense);
                return new()
                {
                    IsValid = evaluation.ActiveLicense != null,
                    License = evaluation.ActiveLicense,
                    ErrorMessage = evaluation.ActiveLicense == null ? evaluation.DisabledReason : null,
                };
            }

            // The checks below run in order: no licence or legacy free, online licence whose key
            // is missing, trial, offline-capable licence, and finally online verification.
            if (currentLicense == null || currentLicense.LicenseType is LegacyFreeLicenseType)
            {
                return new()
                {
                    IsValid = true,
                    License = currentLicense,
                    ErrorMessage = "No activated license or Legacy Free license does not require verification.",
                };
            }

            // An online licence with no key behind it is treated as gone, so the store is cleared
            // before reporting failure.
            if (currentLicense.Source == LicenseSource.LemonSqueezy &&
                string.IsNullOrWhiteSpace(_lemonSqueezy.GetStoredLicenseKey()))
            {
                ClearCurrentLicense();
                return new()
                {
                    IsValid = false,
                    License = null,
                    ErrorMessage = "No activated license is stored on this installation.",
                };
            }

            if (currentLicense.Source == LicenseSource.Trial)
            {
                var trialState = _trialIntegrityService.Validate();
                var trialValid = trialState == TrialValidationResult.Valid;

                // Telemetry is recorded only for valid or expired trials. Tampered and not-started
                // results produce just the error message.
                if (trialValid || trialState == TrialValidationResult.Expired)
                {
                    PricingTelemetry.TrackBaseline(
                        _usageTelemetry,
                        trialValid ? "trial_day_active" : "trial_expired",
                        "application",
                        trialState.ToString());
                }

                return new()
                {
                    IsValid = trialValid,
                    License = trialValid ? currentLicense : null,
                    ErrorMessage = trialState switch
                    {
                        TrialValidationResult.Expired => "Trial period has expired.",
                        TrialValidationResult.Tampered => "Trial state could not be verified.",
                        TrialValidationResult.NotStarted => "No active trial found.",
                        _ => null
                    }
                };
            }

            if (!currentLicense.LicenseType.RequiresRegularOnlineValidation)
            {
                return new()
                {
                    IsValid = true,
                    License = currentLicense,
                };
            }

            var result = await _lemonSqueezy.VerifyActivatedLicenseAsync();

            // A failed online verification downgrades the installation to the legacy free licence
            // instead of leaving it with no licence, and the failed result is still returned to
            // the caller.
            if (!result.IsValid)
            {
                var legacyFreeLicense = CreateLegacyFreeLicense();
                await SetCurrentLicense(legacyFreeLicense);
            }

            return result;
        }

        private LicenseType GetLicenseTypeByName(string name) => _licenseStore.ResolveType(name);

        public string KeyHint => LemonSqueezy.LemonSqueezy.BuildCatalogueMode == LemonSqueezyCatalogueMode.Live
            ? "This preview accepts Live licence keys. Test Mode keys need a development build."
            : "This development preview accepts Lemon Squeezy Test Mode keys.";

        public bool Busy { get; private set; }

        public bool CanStartTrial { get; private set; }

        public bool HasActivation { get; private set; }
        public bool CanStartBetaEvaluation => OffersBetaEvaluation && !Busy && _betaAvailability.CanStart;
        public string BetaEvaluationDisabledReason => !OffersBetaEvaluation
            ? ""
            : Busy ? "Please wait until the licence check has finished." : _betaAvailability.DisabledReason;

        /// <summary>
        /// Reasons are chosen in order of priority: busy, then a stored activation, then no reason
        /// when a trial can start, then an active evaluation, and finally the last trial validation
        /// result.
        /// </summary>
        public string TrialDisabledReason => Busy
            ? "Please wait until the licence check has finished."
            : HasActivation
                ? "A licence activation is stored on this computer. Check or release that activation before starting a trial."
                : CanStartTrial
                    ? ""
                    : _current?.Source == LicenseSource.BetaEvaluation
                        ? "Your Advanced beta evaluation is already active. You can continue with it."
                        : _trialState switch
                        {
                            TrialValidationResult.Valid => "Your 14-day Essentials trial is already active. You can continue with it.",
                            TrialValidationResult.Expired => "The 14-day Essentials trial has already been used on this computer and has expired.",
                            TrialValidationResult.Tampered => "The saved trial could not be verified. Check your computer’s date and time, or activate a licence key.",
                            _ => "Trial availability could not be checked. Check access to your local settings, then choose Check licence."
                        };
        public event Action? Changed;

        /// <summary>
        /// RunAsync swallows the rethrown exception after its catch blocks set Status and Message.
        /// Clearing _current here keeps a half-finished restore from leaving a stale licence
        /// cached.
        /// </summary>
        public Task RestoreAsync() => RunAsync(async () =>
            {
                _hasRestored = true;
                try
                {
                    await RestoreCoreAsync();
                }
                catch
                {
                    _current = null;
                    throw;
                }
            });

        private async Task RestoreCoreAsync()
        {
            // All UI state is reset first, so a restore that returns early shows the no-licence
            // defaults, not values left over from an earlier run.
            HasActivation = !string.IsNullOrWhiteSpace(GetStoredLicenseKey());
            Status = "No licence activated";
            Message = "Activate a HiFi Control licence to control your saved devices.";
            CanStartTrial = false;
            _trialState = null;
            if (!HasActivation)
            {
                RestoreTrial();
                return;
            }
            var license = await _lemonSqueezy.GetStoredLicenseAsync();
            // Only licences that need regular online validation are verified during restore.
            // HasActivation is then read again so it matches whatever key is stored after
            // verification.
            if (license?.LicenseType.RequiresRegularOnlineValidation == true)
            {
                var result = await _lemonSqueezy.VerifyActivatedLicenseAsync();
                license = result.IsValid ? result.License : null;
                HasActivation = !string.IsNullOrWhiteSpace(GetStoredLicenseKey());
            }
            _lastCheckUtc = _clock.GetUtcNow().UtcDateTime;
            // A licence with a null end date is not caught by the end-date comparison, because a
            // lifted comparison with null is false.
            if (license == null || license.EndDateUtc <= _clock.GetUtcNow().UtcDateTime)
            {
                _current = null;
                Status = "Licence could not be validated";
                Message = "Check your internet connection and licence, then choose Check licence. Saved devices have been kept.";
                return;
            }
            _licenseStore.Save(license);
            _current = license;
            // The deadline is set from the last successful validation time, so an offline-capable
            // licence gets no deadline and an online one gets seven days.
            SetValidationDeadline(license);
            Status = license.LicenseType.DisplayName + " licence";
            Message = license.LicenseType.RequiresRegularOnlineValidation ? "Active. This licence needs periodic online validation." : "Active. This licence supports offline use.";
        }

        private void RestoreTrial()
        {
            // An active beta evaluation takes precedence over any trial.
            _betaAvailability = _betaEvaluation?.Refresh() ?? new(false, "");
            var evaluation = _betaAvailability.ActiveLicense;
            if (evaluation != null)
            {
                SetBetaEvaluation(evaluation);
                return;
            }
            var validation = _trialIntegrityService.Validate();
            _trialState = validation;
            // A trial can be started only when none has ever started. Expired, tampered and valid
            // trials all block it.
            CanStartTrial = validation == TrialValidationResult.NotStarted;
            if (validation == TrialValidationResult.Valid && _trialIntegrityService.GetTrialEndUtc() is { } end)
            {
                _validationDeadlineUtc = end;
                // The licence is rebuilt from the recorded end date rather than read from the
                // store, with the start derived as 14 days earlier.
                _current = new(licenseType: _licenseStore.ResolveType("EssentialsLicenseType"), source: LicenseSource.Trial, startDateUtc: end.AddDays(-14), endDateUtc: end, licensedTo: Environment.UserName);
                Status = "Essentials trial";
                Message = $"Your trial ends on {end.ToLocalTime():d}.";
                return;
            }
            _current = null;
            Status = validation == TrialValidationResult.Expired ? "Trial expired" : "Licence required";
            // The message favours a startable beta evaluation, then a startable trial, and
            // otherwise asks for a licence key.
            Message = _betaAvailability.CanStart ? "Start the one-month Advanced beta evaluation or activate a licence key." : CanStartTrial ? "Start your 14-day Essentials trial or activate a licence key." : "Activate a licence key to continue using HiFi Control.";
        }

        public Task StartTrialAsync() => RunAsync(() =>
        {
            // The request is ignored silently when a key is stored, a licence is current or a
            // trial was ever recorded. Status and Message stay unchanged apart from the refresh in
            // RunAsync.
            if (HasActivation || GetCurrentLicense() != null || _trialIntegrityService.HasTrialEverBeenStarted()) return Task.CompletedTask;

            // The trial licence is saved first and RestoreTrial then rebuilds _current and status
            // from the integrity service's recorded end.
            _licenseStore.Save(CreateEssentialsTrialLicense());
            RestoreTrial();
            return Task.CompletedTask;
        });
        public Task StartBetaEvaluationAsync() => RunAsync(() =>
        {
            if (_betaEvaluation == null) return Task.CompletedTask;
            // CreateBetaEvaluationLicense throws when none is offered. RunAsync turns that into
            // its generic failure message.
            var evaluation = CreateBetaEvaluationLicense();
            _licenseStore.Save(evaluation);
            SetBetaEvaluation(evaluation);
            return Task.CompletedTask;
        });
        private void SetBetaEvaluation(License evaluation)
        {
            _current = evaluation;
            // Requires an end date. The evaluation's end becomes the deadline after which
            // GetCurrentLicense stops returning it.
            _validationDeadlineUtc = evaluation.EndDateUtc!.Value;
            CanStartTrial = false;
            Status = "Advanced beta evaluation";
            Message = $"Your evaluation ends on {evaluation.EndDateUtc.Value.ToLocalTime():d}.";
        }
        public Task ActivateAsync(string key) => RunAsync(
            async () =>
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    Message = "Enter your licence key.";
                    return;
                }
                // Only one activation may be stored, so a new key is refused until the existing
                // activation is released.
                if (HasActivation)
                {
                    Message = "Release the existing activation before activating a different key.";
                    return;
                }
                var license = await ActivateLicenseKeyAsync(key.Trim());
                HasActivation = true;
                CanStartTrial = false;
                _licenseStore.Save(license);
                // The deadline is set before _current so that GetCurrentLicense, once it sees the
                // new licence, applies the matching cutoff. An already expired licence stays
                // stored while _current is left null.
                SetValidationDeadline(license);
                _current = license.EndDateUtc <= _clock.GetUtcNow().UtcDateTime ? null : license;
                _lastCheckUtc = _clock.GetUtcNow().UtcDateTime;
                Status = _current == null ? "Licence expired" : license.LicenseType.DisplayName + " licence";
                Message = _current == null ? "This licence has expired. Saved devices have been kept." : "Activated. You can now save a device for control.";
            });

        public Task DeactivateAsync() => RunAsync(async () =>
        {
            await DeactivateLicenseAsync();
            _current = null;
            HasActivation = false;
            _licenseStore.Clear();
            // After release, trial and evaluation state are worked out again so the UI offers
            // whatever is still available.
            RestoreTrial();
        });

        private async Task RunAsync(Func<Task> action)
        {
            // Zero-timeout wait: if another operation holds the semaphore, this call returns
            // without running the action or raising Changed.
            if (_lifetime.IsCancellationRequested || !await _operations.WaitAsync(0)) return;
            _hasRestored = true;
            Busy = true;
            // Changed fires twice per operation, once with Busy set here and once after Busy is
            // cleared in the inner finally.
            Changed?.Invoke();
            try
            {
                await action();
            }
            catch (SecretStorageException)
            {
                _current = null;
                CanStartTrial = false;
                // Storage failure is treated as a possible existing activation, which blocks
                // starting a trial until a later check succeeds.
                HasActivation = true;
                Status = "Licence storage unavailable";
                Message = "Check access to the local licence storage, then choose Check licence. An activation may already exist; check before trying again.";
            }
            catch (LemonSqueezy.InvalidLicenseKeyError)
            {
                Message = "Licence validation failed. Check the key type shown below and your internet connection, then try again.";
            }
            catch (Exception)
            {
                Message = "The licence service could not complete the request. Check your internet connection and try again.";
            }
            finally
            {
                // The nested finally ensures Busy is cleared and the semaphore released even when
                // refreshing availability, entitlements or gated features throws, so later
                // operations are not locked out.
                try
                {
                    _betaAvailability = _betaEvaluation?.Refresh() ?? new(false, "");
                    if (_entitlements != null) await _entitlements.RebuildEntitlementsListForCurrentUser();
                    // Gated features are refreshed only when the manager is the concrete
                    // FeatureManager type. Other implementations are left alone.
                    if (_features is FeatureManagement.Services.FeatureManager managedFeatures)
                        await managedFeatures.RefreshGatedFeaturesAsync();
                }
                finally
                {
                    Busy = false;
                    _operations.Release();
                    Changed?.Invoke();
                }
            }

        }

        private void SetValidationDeadline(License license)
        {
            // Offline-capable licences keep MaxValue. For online ones, the deadline is seven days
            // after the last validation, or MinValue when none is recorded, so such a licence is
            // treated as unavailable at once.
            _validationDeadlineUtc = DateTime.MaxValue;
            if (!license.LicenseType.RequiresRegularOnlineValidation) return;
            var validatedAt = _lemonSqueezy.GetLastValidatedAtUtc();
            _validationDeadlineUtc = validatedAt?.AddDays(7) ?? DateTime.MinValue;
        }

        public void StartMonitoring()
        {
            // The null-coalescing assignment makes repeated calls start only one monitor task.
            _monitor ??= Task.Run(async () =>
            {
                try
                {
                    using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
                    while (await timer.WaitForNextTickAsync(_lifetime.Token))
                    {
                        // Checked once a minute. For example, with an activation last checked at
                        // 09:00, the first tick at or after 15:00 triggers a restore. Trials and
                        // evaluations are restored on every tick, and each restore is skipped if
                        // another operation is running.
                        if (_current?.Source is LicenseSource.BetaEvaluation or LicenseSource.Trial ||
                            (_current != null && GetCurrentLicense() == null) ||
                            (HasActivation && _clock.GetUtcNow().UtcDateTime - _lastCheckUtc >= TimeSpan.FromHours(6)))
                            await RestoreAsync();
                    }
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                }
            });
        }

        /// <summary>
        /// Only signals cancellation. The semaphore and token source themselves are not disposed.
        /// </summary>
        public void Dispose() => _lifetime.Cancel();
    }
}
