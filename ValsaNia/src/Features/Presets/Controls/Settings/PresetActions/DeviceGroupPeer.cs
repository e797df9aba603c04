/*
 * Pairs an identifier with a display name; records compare by value, so equal fields mean equal
 * peers.
 */
namespace ValsaNia.Features.Presets.Controls.Settings.PresetActions;

internal sealed record DeviceGroupPeer(string Id, string DisplayName);
