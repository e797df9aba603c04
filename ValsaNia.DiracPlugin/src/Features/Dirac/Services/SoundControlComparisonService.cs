/*
 * Gathers the sound controls of the connected amplifier and changer, and turns a saved adjustment
 * group into device commands run one by one. ReadControls visits the amplifier, then the changer,
 * and takes the first enabled sound-control capability declared for that component type. It
 * collects the controls and turns each device's read failure into error text. ApplyGroup builds
 * every command first, then runs them in order, checking before each that the same component
 * object is still the controlled one for its type.
 */
using System.Globalization;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;

namespace ValsaNia.DiracPlugin.Features.Dirac.Services;

/// <summary>Discovers the sound controls of every active amplifier and changer.</summary>
public sealed class SoundControlComparisonService(
    IControlledAudioComponentResolver components,
    IAudioComponentCapabilitiesResolver capabilities,
    ISoundControlCommandFactory commandFactory,
    ICommandService commands)
{
    public async Task<(SoundControlTarget[] Targets, string[] Errors)> ReadControls(
        CancellationToken token)
    {
        var targets = new List<SoundControlTarget>();
        var errors = new List<string>();
        // Order decides duplicates: when both types resolve to a component with the same Id, a
        // control already read under the amplifier is skipped under the changer, so the amplifier
        // entry is kept.
        foreach (AudioComponentType type in new[]
        {
            AudioComponentType.Amplifier, AudioComponentType.Changer
        })
        {
            IAudioComponent? component = components.FindControlledAudioComponent(type);
            if (component is not { Status: AudioComponentStatus.Connected })
            {
                continue;
            }
            ISoundControlCapability? capability = capabilities.GetCapabilitiesFor(component)
                .OfType<ISoundControlCapability>().FirstOrDefault(candidate =>
                    candidate.ComponentType == type && candidate.CapabilityEnabled);
            if (capability is null)
            {
                continue;
            }
            try
            {
                foreach (SoundControl control in await capability.GetSoundControls(token))
                {
                    if (!targets.Any(target => target.Component.Id == component.Id &&
                        target.Control.Id == control.Id))
                    {
                        targets.Add(new SoundControlTarget(component, type, control));
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                errors.Add($"{component.Brand} {component.Model}: {ex.Message}");
            }
        }
        return ([.. targets], [.. errors]);
    }

    /// <summary>
    /// Runs the device commands of a group in order. The first failed command stops the
    /// sequence; the commands that already ran stay on the device.
    /// </summary>
    public async Task ApplyGroup(SoundControlComparisonGroupViewModel group, CancellationToken token)
    {
        if (group.ValidationMessage.Length > 0)
        {
            throw new InvalidOperationException(group.ValidationMessage);
        }
        (SoundControlTarget Target, ICommand Command)[] commandsToRun =
            [.. group.Adjustments.ToArray().Select(edit =>
            {
                SoundControlTarget target = edit.SelectedControl;
                ICommand command = edit.IsChoice
                    ? commandFactory.CreateSetChoiceCommand(target.Component, target.ComponentType,
                        target.Control.Id, edit.SelectedOptionId!, token)
                    : commandFactory.CreateSetValueCommand(target.Component, target.ComponentType,
                        target.Control.Id, double.Parse(edit.ValueText, CultureInfo.CurrentCulture), token);
                return (target, command);
            })];
        foreach ((SoundControlTarget target, ICommand command) in commandsToRun)
        {
            token.ThrowIfCancellationRequested();
            // Reference equality, not the Id, is checked. If the controlled component for this
            // type has been replaced by another instance since the controls were read, the run
            // stops before sending further commands.
            if (components.FindControlledAudioComponent(target.ComponentType) is not
                { } currentComponent || !ReferenceEquals(currentComponent, target.Component))
            {
                throw new InvalidOperationException(
                    "The selected device changed. Refresh the available sound controls.");
            }
            // A false result counts as failure, just like an exception thrown by the command.
            if (!await commands.ExecuteCommand(command))
            {
                throw new InvalidOperationException(
                    $"Could not apply {target.Control.Name}. The remaining controls were skipped.");
            }
        }
    }
}
