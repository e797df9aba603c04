/*
 * Checks, activates, revalidates and deactivates software licenses through the Lemon Squeezy
 * licenses API, keeping one license record in the secret service under a single fixed name.
 * ValidateLicenseKey only inspects a key and returns an unsaved record. ActivateLicenseKey calls
 * it first, then registers a new instance and saves the record only when the activate endpoint
 * reports success. VerifyActivatedLicenseAsync revalidates the saved record: it rewrites the
 * record with fresh data, clears it when the service rejects it, and after an exception falls back
 * to the cached record for seven days from the last good validation. DeactivateLicense releases
 * the stored instance remotely before clearing the record, and every License returned is built
 * from a record through ResolveStoredLicenseType and GetLicenseFrom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Features.LicenseManagement.LicensesTypes;

namespace ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;

/// <summary>
/// Apart from its dependencies, the only state shared between calls is the secret record, which
/// each method that needs it reads from the secret service rather than keeping a copy.
/// </summary>
internal class LemonSqueezy
{
    /// <summary>
    /// Holds the license record under LicenseRecordSecretName; setting null is how the record is
    /// cleared.
    /// </summary>
    private readonly ISecretService _secretService;
    /// <summary>
    /// License types that GetLicenseFrom matches by the string form of their Type; exactly one must
    /// match, or Single throws.
    /// </summary>
    private readonly LicenseType[] _licenseTypes;
    /// <summary>
    /// Used for every API call; the public constructor supplies SharedHttpClient, while the
    /// internal ones let a caller pass its own client.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly LemonSqueezyLicenseCatalogue _catalogue;
    /// <summary>
    /// Passed to every catalogue Resolve call alongside the store, product and variant ids.
    /// </summary>
    private readonly LemonSqueezyCatalogueMode _catalogueMode;
   private const string LemonSqueezyApiBaseUrl = "https://api.lemonsqueezy.com/v1/licenses";
    /// <summary>
    /// Error text compared case-insensitively by IsLicenseKeyNotFound, so such rejections get a
    /// generic "Invalid license key" message or an InvalidLicenseKeyError.
    /// </summary>
    private const string LicenseKeyNotFoundError = "license_key not found.";
    /// <summary>
    /// A single static client shared by every instance built through the public constructor; a
    /// request that runs past the 30 second timeout surfaces as TaskCanceledException, which
    /// ValidateLicenseKey reports as a timeout.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
         Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// The one secret name under which the license record lives, so activating a new key overwrites
    /// any previous record.
    /// </summary>
    private const string LicenseRecordSecretName = "lslr";

    /// <summary>
    /// Uses the shared client, the ValsaNia catalogue and the build catalogue mode.
    /// </summary>
    public LemonSqueezy(ISecretService secretService, IEnumerable<LicenseType> licenseTypes)
        : this(secretService, licenseTypes, SharedHttpClient, LemonSqueezyLicenseCatalogue.ValsaNia, BuildCatalogueMode)
    {
    }

    /// <summary>
    /// Same defaults as the public constructor, except for the supplied HTTP client.
    /// </summary>
    internal LemonSqueezy(ISecretService secretService, IEnumerable<LicenseType> licenseTypes, HttpClient httpClient)
        : this(secretService, licenseTypes, httpClient, LemonSqueezyLicenseCatalogue.ValsaNia, BuildCatalogueMode)
    {
    }

    /// <summary>
    /// Full constructor that both other constructors forward to.
    /// </summary>
    internal LemonSqueezy(
        ISecretService secretService,
        IEnumerable<LicenseType> licenseTypes,
        HttpClient httpClient,
        LemonSqueezyLicenseCatalogue catalogue,
        LemonSqueezyCatalogueMode catalogueMode)
    {
        _secretService = secretService;
        // Copies the sequence into a new array once, so the source is enumerated a single time and
        // later changes to it do not affect lookups.
        _licenseTypes = [.. licenseTypes];
        _httpClient = httpClient;
        _catalogue = catalogue;
        _catalogueMode = catalogueMode;
    }

    /// <summary>
    /// Maps a development build to the Test catalogue and any other build to Live.
    /// </summary>
    internal static LemonSqueezyCatalogueMode SelectCatalogueMode(bool developmentBuild) =>
        developmentBuild ? LemonSqueezyCatalogueMode.Test : LemonSqueezyCatalogueMode.Live;

    /// <summary>
    /// Calls SelectCatalogueMode with false, so both default constructors run in Live mode.
    /// </summary>
    internal static LemonSqueezyCatalogueMode BuildCatalogueMode =>
        SelectCatalogueMode(false);

    /// <summary>
    /// Returns null when no record is stored.
    /// </summary>
    internal DateTime? GetLastValidatedAtUtc() =>
        _secretService.Get<LemonSqueezyLicenseRecord>(LicenseRecordSecretName)?.LastValidatedAtUtc;

    public string? GetStoredLicenseKey() =>
        _secretService.Get<LemonSqueezyLicenseRecord>(LicenseRecordSecretName)?.LicenseKey;

    /// <summary>
    /// Returns a failed result when nothing is stored. Otherwise it revalidates the stored key and
    /// instance and returns a valid result, either with freshly saved data or, after an exception,
    /// in offline mode from the cached record.
    /// </summary>
    public async Task<LemonSqueezyLicenseVerificationResult> VerifyActivatedLicenseAsync()
    {
        LicenseActivationHistory.HasActivatedLicense(_secretService);

        LemonSqueezyLicenseRecord? licenseRecord = _secretService.Get<LemonSqueezyLicenseRecord>(LicenseRecordSecretName);
        if (licenseRecord == null)
        {
            return new LemonSqueezyLicenseVerificationResult
            {
                IsValid = false,
                ErrorMessage = "No license is activated."
            };
        }

        // Request errors, JSON errors, a missing Valid flag and license type failures all land in
        // the catch blocks below. InvalidLicenseKeyError clears the record, while any other
        // exception may fall back to offline mode.
        try
        {
            // Validate the license key using the API
            string normalizedLicenseKey = NormalizeLicenseKey(licenseRecord.LicenseKey);
            var formData = new FormUrlEncodedContent(
            [
                new KeyValuePair<string, string>("license_key", normalizedLicenseKey),
                new KeyValuePair<string, string>("instance_id", licenseRecord.InstanceId ?? string.Empty)
            ]);

            using HttpRequestMessage request = CreateRequest("validate", formData);
            var response = await _httpClient.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();
            // A body that parses to null yields a failed result but leaves the record in place,
            // unlike an explicit rejection.
            var apiResponse = JsonSerializer.Deserialize<LemonSqueezyApiResponse>(responseContent);

            if (apiResponse == null)
            {
                Sentry.SentrySdk.CaptureMessage("License validation failed: unable to parse response",
                    scope =>
                    {
                        scope.Level = Sentry.SentryLevel.Error;
                        scope.SetTag("event_type", "license_validation_failure");
                        scope.SetTag("failure_reason", "parse_error");
                        scope.SetExtra("response_body", responseContent);
                    }, Sentry.SentryLevel.Info);

                return new LemonSqueezyLicenseVerificationResult
                {
                    IsValid = false,
                    ErrorMessage = "Failed to parse license verification response."
                };
            }

            // A response without a Valid flag is thrown as a plain Exception, so it goes to the
            // general catch, which can grant offline access instead of clearing the record.
            if (apiResponse.Valid == null)
            {
                throw new Exception(apiResponse.Message);
            }
            else if (apiResponse.Valid == false)
            {
                // License is no longer valid, clear the record
                _secretService.Set<LemonSqueezyLicenseRecord>(LicenseRecordSecretName, null);

                Sentry.SentrySdk.CaptureMessage($"License validation failed: {apiResponse.Error ?? "license invalid"}",
                    scope =>
                    {
                        scope.Level = Sentry.SentryLevel.Warning;
                        scope.SetTag("event_type", "license_validation_failure");
                        scope.SetTag("failure_reason", "invalid_license");
                        scope.SetExtra("api_error", apiResponse.Error);
                    }, Sentry.SentryLevel.Info);

                return new LemonSqueezyLicenseVerificationResult
                {
                    IsValid = false,
                    ErrorMessage = apiResponse.Error ?? "The license is no longer valid."
                };
            }
            else if (apiResponse.LicenseKey?.Status != "active")
            {
                // License is no longer active, clear the record
                _secretService.Set<LemonSqueezyLicenseRecord>(LicenseRecordSecretName, null);

                // Any status other than "active" clears the record here, including a missing
                // license key object, which is reported as "unknown". ValidateLicenseKey, by
                // contrast, also lets "inactive" through.
                string status = apiResponse.LicenseKey?.Status ?? "unknown";
                Sentry.SentrySdk.CaptureMessage($"License validation failed: license not active (status: {status})",
                    scope =>
                    {
                        scope.Level = Sentry.SentryLevel.Warning;
                        scope.SetTag("event_type", "license_validation_failure");
                        scope.SetTag("failure_reason", "inactive_license");
                        scope.SetTag("license_status", status);
                    }, Sentry.SentryLevel.Info);

                return new LemonSqueezyLicenseVerificationResult
                {
                    IsValid = false,
                    ErrorMessage = $"License is not active. Status: {status}"
                };
            }

            // Update the license record with fresh data from API
            string licenseTypeId = apiResponse.Meta is null
                ? ResolveStoredLicenseType(licenseRecord)
                : _catalogue.Resolve(apiResponse.Meta, _catalogueMode);

            // Fields missing from the response keep the stored values. A null ExpiresAt keeps the
            // saved expiration here, whereas CreateLicenseRecordFromApiResponse turns it into
            // DateTime.MaxValue.
            LemonSqueezyLicenseRecord updatedRecord = new()
            {
                LicenseKey = normalizedLicenseKey,
                ExpirationDateUtc = apiResponse.LicenseKey?.ExpiresAt ?? licenseRecord.ExpirationDateUtc,
                LicenseType = licenseTypeId,
                LicensedTo = licenseRecord.LicensedTo,
                LastValidatedAtUtc = DateTime.UtcNow,
                InstanceId = licenseRecord.InstanceId,
                StoreId = apiResponse.Meta?.StoreId ?? licenseRecord.StoreId,
                ProductId = apiResponse.Meta?.ProductId ?? licenseRecord.ProductId,
                VariantId = apiResponse.Meta?.VariantId ?? licenseRecord.VariantId
            };

            // The refreshed record, with LastValidatedAtUtc set to now, is saved before the
            // License is built. If building then throws InvalidLicenseKeyError, the catch below
            // clears the record again.
            _secretService.Set<LemonSqueezyLicenseRecord>(LicenseRecordSecretName, updatedRecord);

            License license = await GetLicenseFrom(updatedRecord);

            return new LemonSqueezyLicenseVerificationResult
            {
                IsValid = true,
                License = license
            };
        }
        catch (InvalidLicenseKeyError ex)
        {
            // A stored record whose product ids are incomplete or whose type is unsupported cannot
            // become a License, so it is removed rather than kept for offline use.
            _secretService.Set<LemonSqueezyLicenseRecord>(LicenseRecordSecretName, null);

            return new LemonSqueezyLicenseVerificationResult
            {
                IsValid = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            // Reached for network errors, timeouts, JSON errors and a missing Valid flag, and also
            // when Single finds no single matching license type.
            Sentry.SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("event_type", "license_validation_failure");
                scope.SetTag("failure_reason", "exception");
            });

            // If verification fails, allow the user to continue if the license was validated recently (within 7 days)
            if (licenseRecord.LastValidatedAtUtc > DateTime.UtcNow.AddDays(-7))
            {
                // The window is measured against now minus seven days. A record last validated
                // three days ago falls inside it and is served with OfflineMode set; one validated
                // eight days ago does not, and gets the error result below.
                try
                {
                    License license = await GetLicenseFrom(licenseRecord);
                    return new LemonSqueezyLicenseVerificationResult
                    {
                        IsValid = true,
                        License = license,
                        OfflineMode = true
                    };
                }
                catch (InvalidLicenseKeyError)
                {
                    // License record is invalid despite cached validation window; fail closed.
                }
            }

            // The record is kept on this path, so a later call can still succeed once the service
            // answers normally.
            return new LemonSqueezyLicenseVerificationResult
            {
                IsValid = false,
                ErrorMessage = $"Error while verifying license: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Checks a key without activating it or saving anything; the returned record has no instance
    /// id and is left for the caller to use.
    /// </summary>
    public async Task<LemonSqueezyLicenseKeyValidationResult> ValidateLicenseKey(string licenseKey)
    {
        try
        {
            string normalizedLicenseKey = NormalizeLicenseKey(licenseKey);
            // Whitespace-only input trims to an empty string and is rejected before any request is
            // sent.
            if (normalizedLicenseKey.Length == 0)
            {
                return new LemonSqueezyLicenseKeyValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Please enter a license key."
                };
            }

            // Only the key is sent, without an instance id.
            var formData = new FormUrlEncodedContent(
                [new KeyValuePair<string, string>("license_key", normalizedLicenseKey)]);

            using HttpRequestMessage request = CreateRequest("validate", formData);
            var response = await _httpClient.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();
            var apiResponse = JsonSerializer.Deserialize<LemonSqueezyApiResponse>(responseContent);

            if (apiResponse == null)
            {
                Sentry.SentrySdk.CaptureMessage("License key validation failed: unable to parse response",
                    scope =>
                    {
                        scope.Level = Sentry.SentryLevel.Error;
                        scope.SetTag("event_type", "license_key_validation_failure");
                        scope.SetTag("failure_reason", "parse_error");
                        scope.SetExtra("response_body", responseContent);
                    }, Sentry.SentryLevel.Info);

                return new LemonSqueezyLicenseKeyValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Failed to parse license validation response."
                };
            }

            // None of the catch blocks below handles a plain Exception, so this one propagates to
            // the caller, including through ActivateLicenseKey.
            if (apiResponse.Valid == null)
            {
                throw new Exception(apiResponse.Message);
            }
            else if (apiResponse.Valid == false)
            {
                // Records the input lengths and whether trimming changed the input, but not the
                // key text itself.
                AddLicenseRejectionBreadcrumb("validate", licenseKey, normalizedLicenseKey, response, apiResponse.Error);
                return new LemonSqueezyLicenseKeyValidationResult
                {
                    IsValid = false,
                    ErrorMessage = !IsLicenseKeyNotFound(apiResponse.Error)
                        ? (apiResponse.Error ?? "The license key is not valid.")
                        : "Invalid license key."
                };
            }
            else if (apiResponse.LicenseKey?.Status != "active")
            {
                // A status of "inactive" falls through to success together with "active". Any
                // other value is rejected, including a missing license key object, which is
                // reported as "unknown".
                if (apiResponse.LicenseKey?.Status != "inactive")
                {
                    string status = apiResponse.LicenseKey?.Status ?? "unknown";
                    Sentry.SentrySdk.CaptureMessage($"License key validation failed: unexpected status ({status})",
                        scope =>
                        {
                            scope.Level = Sentry.SentryLevel.Warning;
                            scope.SetTag("event_type", "license_key_validation_failure");
                            scope.SetTag("failure_reason", "unexpected_status");
                            scope.SetTag("license_status", status);
                        }, Sentry.SentryLevel.Info);

                    return new LemonSqueezyLicenseKeyValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = $"License is not active. Status: {status}"
                    };
                }
            }

            // License key is valid, create record without instance ID (inactive)
            LemonSqueezyLicenseRecord licenseRecord = CreateLicenseRecordFromApiResponse(normalizedLicenseKey, apiResponse, null);

            // Building the License checks that the resolved type matches one configured license
            // type, and supplies the DisplayName for the result.
            License license = await GetLicenseFrom(licenseRecord);

            return new LemonSqueezyLicenseKeyValidationResult
            {
                IsValid = true,
                LicenseRecord = licenseRecord,
                LicenseDisplayName = license.LicenseType.DisplayName,
                LicensedTo = apiResponse.Meta?.CustomerName,
                ActivationLimit = apiResponse.LicenseKey?.ActivationLimit,
                ActivationUsage = apiResponse.LicenseKey?.ActivationUsage
            };
        }
        catch (InvalidLicenseKeyError ex)
        {
            return new LemonSqueezyLicenseKeyValidationResult
            {
                IsValid = false,
                ErrorMessage = ex.Message
            };
        }
        catch (HttpRequestException ex)
        {
            // Transport failures are returned as a failed result rather than thrown.
            Sentry.SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("event_type", "license_key_validation_failure");
                scope.SetTag("failure_reason", "network_error");
            });

            return new LemonSqueezyLicenseKeyValidationResult
            {
                IsValid = false,
                ErrorMessage = $"Network error while validating license: {ex.Message}"
            };
        }
        catch (TaskCanceledException ex)
        {
            // Also catches the shared client's timeout, since HttpClient reports a timeout as
            // TaskCanceledException.
            Sentry.SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("event_type", "license_key_validation_failure");
                scope.SetTag("failure_reason", "timeout");
            });

            return new LemonSqueezyLicenseKeyValidationResult
            {
                IsValid = false,
                ErrorMessage = "License validation request timed out."
            };
        }
        catch (JsonException ex)
        {
            Sentry.SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("event_type", "license_key_validation_failure");
                scope.SetTag("failure_reason", "json_parse_error");
            });

            return new LemonSqueezyLicenseKeyValidationResult
            {
                IsValid = false,
                ErrorMessage = $"Failed to parse license response: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Validates the key first, then asks the activate endpoint for a new instance and saves the
    /// record with the returned instance id; unlike validation, failures here are thrown rather
    /// than returned.
    /// </summary>
    public async Task<License> ActivateLicenseKey(string licenseKey)
    {
        string normalizedLicenseKey = NormalizeLicenseKey(licenseKey);
        if (normalizedLicenseKey.Length == 0)
        {
            throw new InvalidLicenseKeyError("Invalid license key");
        }

        // ValidateLicenseKey trims the key again, which leaves an already trimmed key unchanged.
        LemonSqueezyLicenseKeyValidationResult validationResult = await ValidateLicenseKey(normalizedLicenseKey);
        if (!validationResult.IsValid)
        {
            throw new InvalidLicenseKeyError(validationResult.ErrorMessage ?? "Unsupported license key.");
        }

        // Validation checks that the key exists and is unused or already active in another instance.
        // Actual activation requires success from Lemon Squeezy's activation endpoint.
        string instanceName = $"{Environment.MachineName}:{Guid.NewGuid():D}";
        // The instance name joins the machine name with a fresh GUID, so each activation call
        // registers a distinct name, such as the machine name, a colon, then a new GUID.
        var formData = new FormUrlEncodedContent(
        [
            new KeyValuePair<string, string>("license_key", normalizedLicenseKey),
            new KeyValuePair<string, string>("instance_name", instanceName),
        ]);

        using HttpRequestMessage request = CreateRequest("activate", formData);
        HttpResponseMessage response = await _httpClient.SendAsync(request);
        string responseContent = await response.Content.ReadAsStringAsync();
        LemonSqueezyApiResponse? apiResponse = JsonSerializer.Deserialize<LemonSqueezyApiResponse>(responseContent)
            ?? throw new InvalidOperationException("Failed to parse license activation response.");

        // A response without an Activated flag is raised as LemonSqueezyError carrying its
        // Message.
        if (apiResponse.Activated == null)
        {
            throw new LemonSqueezyError(apiResponse.Message);
        }

        // A not-found key becomes an InvalidLicenseKeyError with a generic message; any other
        // rejection keeps the API error text in a LemonSqueezyError.
        if (apiResponse.Activated == false)
        {
            string activationError = apiResponse.Error ?? "Failed to activate license.";
            AddLicenseRejectionBreadcrumb("activate", licenseKey, normalizedLicenseKey, response, apiResponse.Error);

            if (IsLicenseKeyNotFound(activationError))
            {
                throw new InvalidLicenseKeyError("Invalid license key");
            }

            throw new LemonSqueezyError(activationError);
        }

        // Null when the response has no instance object. The record is still saved, but
        // GetStoredLicenseAsync treats a record without an instance id as no stored license, and
        // DeactivateLicense only clears it locally.
        string? instanceId = apiResponse.Instance?.Id;

        // Create and save the license record
        LemonSqueezyLicenseRecord licenseRecord = CreateLicenseRecordFromApiResponse(
            normalizedLicenseKey,
            apiResponse,
            instanceId);

        // Overwrites any earlier record, then notes the activation in LicenseActivationHistory.
        _secretService.Set<LemonSqueezyLicenseRecord>(LicenseRecordSecretName, licenseRecord);
        LicenseActivationHistory.Record(_secretService);

        return await GetLicenseFrom(licenseRecord);
    }

    /// <summary>
    /// With no stored instance id there is nothing to release remotely, so only the local record is
    /// cleared; otherwise the record is cleared only after the API confirms deactivation.
    /// </summary>
    public async Task DeactivateLicense()
    {
        LicenseActivationHistory.HasActivatedLicense(_secretService);

        LemonSqueezyLicenseRecord? licenseRecord = _secretService.Get<LemonSqueezyLicenseRecord>(LicenseRecordSecretName);
        if (licenseRecord == null || string.IsNullOrEmpty(licenseRecord.InstanceId))
        {
            // No instance ID means it was already deactivated or never activated, just clear the local record
            _secretService.Set<LemonSqueezyLicenseRecord>(LicenseRecordSecretName, null);
            return;
        }

        var formData = new FormUrlEncodedContent(
        [
            new KeyValuePair<string, string>("license_key", NormalizeLicenseKey(licenseRecord.LicenseKey)),
            new KeyValuePair<string, string>("instance_id", licenseRecord.InstanceId)
        ]);

        using HttpRequestMessage request = CreateRequest("deactivate", formData);
        var response = await _httpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        var apiResponse = JsonSerializer.Deserialize<LemonSqueezyApiResponse>(responseContent)
            ?? throw new InvalidOperationException("Failed to parse license deactivation response.");

        // A null or false Deactivated flag throws and leaves the record in place, so the call can
        // be repeated.
        if (apiResponse.Deactivated == null)
        {
            throw new Exception(apiResponse.Message);
        }
        else if (apiResponse.Deactivated == false)
        {
            throw new InvalidOperationException(apiResponse.Error ?? "Failed to deactivate license.");
        }

        _secretService.Set<LemonSqueezyLicenseRecord>(LicenseRecordSecretName, null);
    }

    /// <summary>
    /// A null key throws ArgumentNullException; otherwise leading and trailing whitespace is
    /// removed, so " ABC-123\n" becomes "ABC-123". An all-whitespace key becomes empty, which
    /// ValidateLicenseKey and ActivateLicenseKey reject.
    /// </summary>
    internal static string NormalizeLicenseKey(string licenseKey)
    {
        ArgumentNullException.ThrowIfNull(licenseKey);

        return licenseKey.Trim();
    }

    /// <summary>
    /// Builds a POST to the validate, activate or deactivate path under the licenses base URL, with
    /// a JSON Accept header; callers dispose the message through using.
    /// </summary>
    private static HttpRequestMessage CreateRequest(string operation, HttpContent content)
    {
        return new HttpRequestMessage(HttpMethod.Post, $"{LemonSqueezyApiBaseUrl}/{operation}")
        {
            Content = content,
            Headers =
            {
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
            }
        };
    }

    /// <summary>
    /// Adds a breadcrumb that later Sentry events carry, describing a rejected key without
    /// including its text.
    /// </summary>
    private static void AddLicenseRejectionBreadcrumb(
        string operation,
        string originalLicenseKey,
        string normalizedLicenseKey,
        HttpResponseMessage response,
        string? apiError)
    {
        // For example, an input of " ABC " gives input_length 5, normalized_input_length 3 and
        // input_was_trimmed "True".
        Dictionary<string, string> breadcrumbData = new()
        {
            ["operation"] = operation,
            ["response_status_code"] = ((int)response.StatusCode).ToString(),
            ["input_length"] = originalLicenseKey.Length.ToString(),
            ["normalized_input_length"] = normalizedLicenseKey.Length.ToString(),
            ["input_was_trimmed"] = (!string.Equals(
                    originalLicenseKey,
                    normalizedLicenseKey,
                    StringComparison.Ordinal))
                .ToString(),
            ["api_error"] = apiError ?? "license key rejected"
        };

        Sentry.SentrySdk.AddBreadcrumb(
            "License key request rejected.",
            "license",
            "http",
            breadcrumbData,
            Sentry.BreadcrumbLevel.Info);
    }

    /// <summary>
    /// A null error never matches, and letter case is ignored.
    /// </summary>
    private static bool IsLicenseKeyNotFound(string? error) =>
        string.Equals(error, LicenseKeyNotFoundError, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null unless the stored record has a non-blank key and a non-blank instance id, so a
    /// record without an instance id never counts as a stored license here.
    /// </summary>
    internal Task<License?> GetStoredLicenseAsync()
    {
        LemonSqueezyLicenseRecord? licenseRecord = _secretService.Get<LemonSqueezyLicenseRecord>(LicenseRecordSecretName);
        if (licenseRecord == null || string.IsNullOrWhiteSpace(licenseRecord.LicenseKey) || string.IsNullOrWhiteSpace(licenseRecord.InstanceId))
        {
            return Task.FromResult<License?>(null);
        }

        return ReadStoredLicense(licenseRecord);
    }

    /// <summary>
    /// Wraps GetLicenseFrom so the result fits the nullable task type; exceptions from type
    /// resolution propagate to the caller.
    /// </summary>
    private async Task<License?> ReadStoredLicense(LemonSqueezyLicenseRecord record)
    {
        return await GetLicenseFrom(record);
    }

    /// <summary>
    /// Completes synchronously despite the Task type. The start date is always DateTime.MinValue,
    /// and the expiration and holder come straight from the record.
    /// </summary>
    private Task<License> GetLicenseFrom(LemonSqueezyLicenseRecord licenseRecord)
    {
        string licenseTypeId = ResolveStoredLicenseType(licenseRecord);
        // Single throws InvalidOperationException if no configured type, or more than one, has a
        // Type whose string form equals the resolved id.
        return Task.FromResult(new License(
            _licenseTypes.Single(l => l.Type.ToString() == licenseTypeId),
            LicenseSource.LemonSqueezy,
            DateTime.MinValue,
            licenseRecord.ExpirationDateUtc,
            licenseRecord.LicensedTo));
    }

    /// <summary>
    /// Prefers the stored store, product and variant ids; only a record with none of them falls
    /// back to the stored LicenseType name.
    /// </summary>
    private string ResolveStoredLicenseType(LemonSqueezyLicenseRecord record)
    {
        if (record.StoreId.HasValue || record.ProductId.HasValue || record.VariantId.HasValue)
        {
            // Partial ids are rejected, so a record with StoreId and ProductId but no VariantId
            // throws InvalidLicenseKeyError instead of resolving.
            if (!record.StoreId.HasValue || !record.ProductId.HasValue || !record.VariantId.HasValue)
            {
                throw new InvalidLicenseKeyError("Stored license product information is incomplete.");
            }

            return _catalogue.Resolve(new LemonSqueezyMeta
            {
                StoreId = record.StoreId.Value,
                ProductId = record.ProductId.Value,
                VariantId = record.VariantId.Value
            }, _catalogueMode);
        }

        // Only these three names are accepted from the stored type field; any other value,
        // including null, throws below.
        if (record.LicenseType is "Standard" or "Premium" or "Perpetual")
        {
            return record.LicenseType;
        }

        throw new InvalidLicenseKeyError("Stored license type is not supported.");
    }

    /// <summary>
    /// Builds an unsaved record from a validate or activate response and stamps LastValidatedAtUtc
    /// with the current time.
    /// </summary>
    private LemonSqueezyLicenseRecord CreateLicenseRecordFromApiResponse(
        string licenseKey, 
        LemonSqueezyApiResponse apiResponse, 
        string? instanceId)
    {
        // Convert null expiration (lifetime license) to DateTime.MaxValue
        string licenseTypeId = _catalogue.Resolve(apiResponse.Meta, _catalogueMode);
        DateTime expirationDateUtc = apiResponse.LicenseKey?.ExpiresAt ?? DateTime.MaxValue;

        // Extract licensed to from customer name
        string licensedTo = apiResponse.Meta?.CustomerName ?? "Unknown";

        // The three ids are copied as nullable values, so a response without Meta leaves all of
        // them null, and ResolveStoredLicenseType later falls back to LicenseType for such a
        // record.
        return new LemonSqueezyLicenseRecord
        {
            LicenseKey = licenseKey,
            ExpirationDateUtc = expirationDateUtc,
            LicenseType = licenseTypeId,
            LicensedTo = licensedTo,
            LastValidatedAtUtc = DateTime.UtcNow,
            InstanceId = instanceId,
            StoreId = apiResponse.Meta?.StoreId,
            ProductId = apiResponse.Meta?.ProductId,
            VariantId = apiResponse.Meta?.VariantId,
        };
    }
}
