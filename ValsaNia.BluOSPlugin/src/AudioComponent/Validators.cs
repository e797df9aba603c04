/*
 * Blocks volume adjustments with an InvalidOperationException unless the caller reports that the
 * maximum volume was already checked.
 */
namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

using System;

internal static class Validators {
	/// <summary>
	/// Returns silently on true, so callers need no result check before adjusting.
	/// </summary>
	public static void EnsureMaximumVolumeHasBeenChecked(bool maximumVolumeHasBeenChecked) {
		if (!maximumVolumeHasBeenChecked) {
			throw new System.InvalidOperationException("Maximum volume has not been checked. Adjusting volume without checking maximum volume may cause the volume to be set above the maximum level, which can potentially damage the speakers. Please check the maximum volume before adjusting the volume.");
		}
	}
}
