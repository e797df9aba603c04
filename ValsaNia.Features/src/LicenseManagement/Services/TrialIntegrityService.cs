using System;
using ValsaNia.Contracts.Features.Secrets;

namespace ValsaNia.Features.LicenseManagement.Services;

/// <summary>
/// DTO persisted in the secret store; its end date and last-seen time are mirrored to the shadow.
/// </summary>
internal class TrialIntegrityDto
{
    public DateTime TrialStartUtc { get; set; }
    public DateTime TrialEndUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
}

/// <summary>
/// Detects trial-tampering vectors:
///
/// 1. Retry/reset: HasTrialEverBeenStarted checks both the secret store AND the
///    shadow. If either survived without the other, the trial is treated as
///    already used.
///
/// 2. Clock rollback: LastSeenUtc is the high-water mark of observed time. If
///    current time is more than ClockRollbackTolerance behind LastSeenUtc,
///    Tampered is returned. Both the secret store and shadow hold high-water marks;
///    the larger of the two is used.
///
/// 3. Disagreement: the two copies of TrialEndUtc must agree, and a missing copy
///    is treated as tampering.
/// </summary>
internal sealed class TrialIntegrityService : ITrialIntegrityService
{
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromDays(1);

    private readonly string TrialSecretKey;

    internal const int DurationDays = 14;

    private readonly ISecretService _secretService;
    private readonly ITrialShadow _shadow;
    private readonly TimeProvider _clock;

    public TrialIntegrityService(ISecretService secretService, ITrialShadow shadow, TimeProvider clock, string secretKey = "trial" )
    {
        _secretService = secretService;
        _shadow = shadow;
        _clock = clock;
        TrialSecretKey = secretKey;
    }

    /// <summary>
    /// Either copy alone counts as a started trial, so deleting only one store does not allow a new
    /// trial.
    /// </summary>
    public bool HasTrialEverBeenStarted()
    {
        var dto = _secretService.Get<TrialIntegrityDto>(TrialSecretKey);
        if (dto != null) return true;

        var (end, seen) = _shadow.Read();
        return end.HasValue || seen.HasValue;
    }

    public void RecordTrialStarted(DateTime endUtc)
    {
        RecordTrialStarted(_clock.GetUtcNow().UtcDateTime, endUtc);
    }

    internal void RecordTrialStarted(DateTime startUtc, DateTime endUtc)
    {
        // A trial can start only once; a second call throws even if the first trial has expired.
        if (HasTrialEverBeenStarted())
            throw new InvalidOperationException("A trial has already been started.");

        var now = _clock.GetUtcNow().UtcDateTime;
        var dto = new TrialIntegrityDto
        {
            TrialStartUtc = startUtc,
            TrialEndUtc = endUtc,
            LastSeenUtc = now
        };

        // The secret store is written before the shadow; if the shadow write fails, Validate later
        // reports Tampered because only one copy exists.
        _secretService.Set(TrialSecretKey, dto);
        _shadow.Write(endUtc, now);
    }

    public TrialValidationResult Validate()
    {
        var dto = _secretService.Get<TrialIntegrityDto>(TrialSecretKey);
        var (shadowEnd, shadowSeen) = _shadow.Read();

        // No trial record at all
        if (dto is null && shadowEnd is null && shadowSeen is null)
            return TrialValidationResult.NotStarted;

        // One of the two copies is missing
        if (dto is null || shadowEnd is null)
            return TrialValidationResult.Tampered;

        // Cross-check the two copies of TrialEndUtc. They must agree.
        // Allow a small tolerance for round trips.
        if (Math.Abs((dto.TrialEndUtc - shadowEnd.Value).TotalDays) > 1.0)
            return TrialValidationResult.Tampered;

        var now = _clock.GetUtcNow().UtcDateTime;
        // The later of the two high-water marks wins, so rolling back only one copy has no effect.
        var effectiveLastSeen = shadowSeen.HasValue && shadowSeen.Value > dto.LastSeenUtc
            ? shadowSeen.Value
            : dto.LastSeenUtc;

        // Clock rollback: current time is meaningfully behind the high-water mark.
        // Allow ClockRollbackTolerance for NTP drift, DST, VM clock skew.
        if (shadowSeen == DateTime.MinValue || effectiveLastSeen - now > ClockRollbackTolerance)
            return TrialValidationResult.Tampered;

        // Expired: the high-water mark has already reached the end.
        if (effectiveLastSeen >= dto.TrialEndUtc)
            return TrialValidationResult.Expired;

        if (now >= dto.TrialEndUtc)
        {
            // Recording now makes the expiry stick: later checks hit the high-water-mark test even
            // if the clock moves back.
            UpdateLastSeen(dto, now);
            return TrialValidationResult.Expired;
        }

        // The mark only moves forward; a clock up to a day behind leaves it unchanged.
        UpdateLastSeen(dto, now > effectiveLastSeen ? now : effectiveLastSeen);
        return TrialValidationResult.Valid;
    }

    public int GetDaysRemaining()
    {
        var dto = _secretService.Get<TrialIntegrityDto>(TrialSecretKey);
        if (dto is null) return 0;

        var now = _clock.GetUtcNow().UtcDateTime;
        return CalculateDaysRemaining(dto.TrialEndUtc, now);
    }

    /// <summary>
    /// Partial days round up, so 0.2 days left gives 1 and exactly 0 or less gives 0.
    /// </summary>
    internal static int CalculateDaysRemaining(DateTime endUtc, DateTime nowUtc)
    {
        var remainingDays = (endUtc - nowUtc).TotalDays;
        return remainingDays <= 0
            ? 0
            : (int)Math.Ceiling(remainingDays);
    }

    public DateTime? GetTrialEndUtc()
    {
        return _secretService.Get<TrialIntegrityDto>(TrialSecretKey)?.TrialEndUtc;
    }

    public DateTime? GetTrialStartUtc()
    {
        return _secretService.Get<TrialIntegrityDto>(TrialSecretKey)?.TrialStartUtc;
    }

    public void ResetTrialState()
    {
        // Both copies are cleared together, otherwise the surviving one would still mark the trial
        // as started.
        _secretService.Set<TrialIntegrityDto>(TrialSecretKey, null);
        _shadow.Clear();
    }

    /// <summary>
    /// Writes both copies directly without the started check, so it overwrites any existing trial.
    /// </summary>
    public void SetExpiredTrialForTesting(DateTime startUtc, DateTime endUtc)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        var dto = new TrialIntegrityDto
        {
            TrialStartUtc = startUtc,
            TrialEndUtc = endUtc,
            LastSeenUtc = now
        };
        _secretService.Set(TrialSecretKey, dto);
        _shadow.Write(endUtc, now);
    }

    private void UpdateLastSeen(TrialIntegrityDto dto, DateTime now)
    {
        dto.LastSeenUtc = now;
        _secretService.Set(TrialSecretKey, dto);
        _shadow.Write(dto.TrialEndUtc, now);
    }
}
