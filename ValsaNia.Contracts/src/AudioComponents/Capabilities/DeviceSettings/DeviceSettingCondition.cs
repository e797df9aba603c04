/*
 * Pairs a field id with a required value and optional alternative values.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;

public sealed record DeviceSettingCondition(
    string FieldId,
    string Value,
    IReadOnlyList<string>? AlternativeValues = null);
