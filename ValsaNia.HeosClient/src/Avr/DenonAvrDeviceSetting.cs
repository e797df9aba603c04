namespace ValsaNia.HeosClient.Avr;

/// <summary>
/// A setting of a Denon AVR, identified by <see cref="Id"/>, shown as
/// <see cref="Name"/>, addressed through its command <see cref="Prefix"/>,
/// with the selectable <see cref="Options"/> it offers.
/// </summary>
public sealed record DenonAvrDeviceSetting(
    string Id,
    string Name,
    string Prefix,
    IReadOnlyDictionary<string, string> Options);
