/*
 * Power preset action that switches a device between on and standby. It supplies TogglePower as
 * its ExecutePowerCommand override and passes the capabilities resolver to the PowerPresetAction
 * base.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal sealed class TogglePowerPresetAction : PowerPresetAction
{
  public TogglePowerPresetAction(IAudioComponentCapabilitiesResolver capabilitiesResolver)
    : base(capabilitiesResolver)
  {
  }

  public override string Id => "TogglePowerPresetAction";

  public override string DisplayName => "Toggle Power";

  public override string Description => "Switch the selected device between on and standby, based on its current state.";

  /// <summary>
  /// The OperationResult from the capability is returned as is.
  /// </summary>
  protected override Task<OperationResult> ExecutePowerCommand(IPowerControlCapability power) =>
    power.TogglePower();
}
