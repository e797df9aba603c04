/*
 * Reads the adjustable sound controls of the controlled amplifier and music player, and applies a
 * group of adjustments to them as commands. ReadControls collects a target per distinct
 * component-and-control pair from each connected device's first enabled matching capability.
 * Per-device failures are gathered as messages instead of aborting. ApplyGroup builds every
 * command first, then executes them in order. It stops at the first device change or failed
 * command, leaving earlier edits applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;

namespace ValsaNia.DiracPlugin.Features.Dirac.Services;

public sealed class SoundControlComparisonService(
	IControlledAudioComponentResolver components,
	IAudioComponentCapabilitiesResolver capabilities,
	ISoundControlCommandFactory commandFactory,
	ICommandService commands)
{
	public async Task<(SoundControlTarget[] Targets, string[] Errors)> ReadControls(CancellationToken token)
	{
		var targets = new List<SoundControlTarget>();
		var errors = new List<string>();
		foreach (var type in new[] { AudioComponentType.Amplifier, AudioComponentType.MusicPlayer })
		{
			var component = components.FindControlledAudioComponent(type);
			// A missing or disconnected component is skipped without adding an error.
			if (component?.Status != AudioComponentStatus.Connected) continue;
			var capability = capabilities.GetCapabilitiesFor(component).OfType<ISoundControlCapability>()
				.FirstOrDefault(candidate => candidate.ComponentType == type && candidate.CapabilityEnabled);
			if (capability is null) continue;
			try
			{
				foreach (var control in await capability.GetSoundControls(token))
				{
					// The check keeps a control listed more than once by the same component from
					// being added twice.
					if (!targets.Any(target => target.Component.Id == component.Id && target.Control.Id == control.Id))
						targets.Add(new SoundControlTarget(component, type, control));
				}
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
			catch (System.Exception ex) { errors.Add($"{component.Brand} {component.Model}: {ex.Message}"); }
		}
		return (targets.ToArray(), errors.ToArray());
	}

	public async Task ApplyGroup(SoundControlComparisonGroupViewModel group, CancellationToken token)
	{
		if (group.ValidationMessage.Length > 0) throw new InvalidOperationException(group.ValidationMessage);
		// Every command is built before any runs, so a value that fails to parse throws before the
		// device is touched. ValueText is parsed in the current culture, so "1,5" is read as 1.5
		// under a comma-decimal culture.
		var edits = group.Adjustments.ToArray().Select(edit =>
		{
			var target = edit.SelectedControl!;
			var command = edit.IsChoice
				? commandFactory.CreateSetChoiceCommand(target.Component, target.ComponentType, target.Control.Id, edit.SelectedOptionId!, token, true)
				: commandFactory.CreateSetValueCommand(target.Component, target.ComponentType, target.Control.Id, double.Parse(edit.ValueText, System.Globalization.CultureInfo.CurrentCulture), token);
			return (target, command);
		}).ToArray();
		foreach (var edit in edits)
		{
			token.ThrowIfCancellationRequested();
			// Each edit checks that its component is still the controlled one of that type, so a
			// device swap mid-group stops the remaining edits.
			if (components.FindControlledAudioComponent(edit.target.ComponentType) != edit.target.Component)
				throw new InvalidOperationException("The selected device changed. Refresh the available sound controls.");
			if (!await commands.ExecuteCommand(edit.command, CommandInvocationSource.UserInterface))
				throw new InvalidOperationException("Could not apply " + edit.target.Control.Name + ". The remaining controls were skipped.");
		}
	}
}
