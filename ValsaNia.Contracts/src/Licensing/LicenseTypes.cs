namespace ValsaNia.Contracts.Features.Licensing;

public enum LicenseTypes
{
    /// <summary>
    /// Only the first two values are pinned, so Standard through Essentials are 2 to 5. Insert new
    /// types at the end to keep those numbers stable.
    /// </summary>
    BetaEvaluation = 0,
    Free = 1,
    Standard,
    Premium,
    Perpetual,
    Essentials,
    /// <summary>
    /// The tier the Tidal plug-in opens its entitlement for. No licence type has it, so that gate
    /// stays closed.
    /// </summary>
    Pro,
    /// <summary>
    /// The tier the Dirac plug-in opens its entitlement for. No licence type has it (PaidLicenseType
    /// is a group of tiers, not a tier), so that gate stays closed.
    /// </summary>
    Paid
}
