/*
 * Immutable event data for a switch of the active mode. It carries the previous and new modes with
 * their positions in the mode list, plus an optional activation payload.
 */
using System;

namespace ValsaNia.Features.ApplicationFeatures.Modes;

public sealed class ModeChangedEventArgs : EventArgs
{
	public ModeChangedEventArgs(IApplicationMode? previousMode, int previousIndex, IApplicationMode? newMode, int newIndex, object? payload)
	{
		PreviousMode = previousMode;
		PreviousIndex = previousIndex;
		NewMode = newMode;
		NewIndex = newIndex;
		Payload = payload;
	}

	public IApplicationMode? PreviousMode { get; }

	public IApplicationMode? NewMode { get; }

	public int PreviousIndex { get; }

	public int NewIndex { get; }

	public object? Payload { get; }
}
