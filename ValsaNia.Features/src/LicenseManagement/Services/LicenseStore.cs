/*
 * Persists the active license as one secret-store entry and rebuilds it on read. Save flattens a
 * License into LicenseSettingsDto, storing the type as its runtime class name. Read reverses this
 * and returns null when the entry, type name, source or start date is missing. ResolveType maps a
 * stored name back to an injected type instance, renaming two older names first. Clear overwrites
 * the entry with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Features.LicenseManagement.LicensesTypes;

namespace ValsaNia.Features.LicenseManagement.Services;

/// <summary>
/// DTO used by the secret store to persist the active license.
/// </summary>
internal sealed class LicenseSettingsDto
{
    /// <summary>
    /// This holds the runtime class name of the license type, which ResolveType matches
    /// case-insensitively against the injected types.
    /// </summary>
    public string? LicenseTypeName { get; set; }
    public LicenseSource? Source { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public string? LicensedTo { get; set; }
}

/// <summary>
/// Persists the active license using the secret store.
/// </summary>
internal sealed class LicenseStore
{
    private const string LicenseSecretKey = "l";

    private readonly ISecretService _secretService;
    private readonly LicenseType[] _types;

    public LicenseStore(IEnumerable<LicenseType> licenseTypes, ISecretService secrets)
    {
        _secretService = secrets;
        // The types are copied once, so every ResolveType call searches the same set.
        _types = licenseTypes.ToArray();
    }

    public License? Read()
    {
        var dto = _secretService.Get<LicenseSettingsDto>(LicenseSecretKey);

        if (dto is null || string.IsNullOrEmpty(dto.LicenseTypeName))
            return null;

        // End date and licensee are optional: a null end date passes through, and a null licensee
        // becomes an empty string.
        if (dto.Source is null || dto.StartDateUtc is null)
            return null;


        return new License(
            licenseType: ResolveType(dto.LicenseTypeName),
            source: dto.Source.Value,
            startDateUtc: dto.StartDateUtc.Value,
            endDateUtc: dto.EndDateUtc,
            licensedTo: dto.LicensedTo ?? string.Empty);
    }

    public void Save(License license)
    {
        // Activation history is recorded only for this source, before the license entry is
        // written.
        if (license.Source == LicenseSource.LemonSqueezy)
            LicenseActivationHistory.Record(_secretService);

        _secretService.Set(LicenseSecretKey, new LicenseSettingsDto
        {
            LicenseTypeName = license.LicenseType.GetType().Name,
            Source = license.Source,
            StartDateUtc = license.StartDateUtc,
            EndDateUtc = license.EndDateUtc,
            LicensedTo = license.LicensedTo
        });
    }

    public void Clear()
    {
        // The trial secret is owned by TrialIntegrityService and must not be touched here.
        LicenseActivationHistory.HasActivatedLicense(_secretService);
        _secretService.Set<LicenseSettingsDto>(LicenseSecretKey, null);
    }

    public LicenseType ResolveType(string name)
    {
        // Migrate legacy license type names that were persisted before the rename.
        if (name.Equals("FreeLicenseType", StringComparison.InvariantCultureIgnoreCase))
            name = "LegacyFreeLicenseType";
        else if (name.Equals("StandardLicenseType", StringComparison.InvariantCultureIgnoreCase))
            name = "AdvancedLicenseType";
        // Single throws when zero or several types match, so Read throws on an unknown stored name
        // instead of returning null.
        return _types.Single(type =>
            type.GetType().Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
    }
}
