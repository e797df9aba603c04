/*
 * Keeps an ordered list of application modes and tracks which one is active. Register inserts
 * modes sorted by Order, and Unregister removes them by id; both raise ModesChanged. Every change
 * of the active mode goes through SetActiveCore, which raises ActiveModeChanged with the previous
 * and new modes and their list positions. Modes is a read-only view over the live list, so readers
 * see later registrations without asking again.
 */
using System.Collections.ObjectModel;

namespace ValsaNia.Features.ApplicationFeatures.Modes;

internal sealed class ApplicationModeRegistry : IApplicationModeRegistry
{
	private readonly List<IApplicationMode> _modes = [];
	private readonly ReadOnlyCollection<IApplicationMode> _readonly;

	public ApplicationModeRegistry()
	{
		_readonly = new ReadOnlyCollection<IApplicationMode>(_modes);
	}

	public IReadOnlyList<IApplicationMode> Modes => _readonly;

	public IApplicationMode? ActiveMode { get; private set; }

	public event EventHandler<ModeChangedEventArgs>? ActiveModeChanged;

	public event EventHandler? ModesChanged;

	public void Register(IApplicationMode mode)
	{
		if (mode == null)
		{
			throw new ArgumentNullException(nameof(mode));
		}

		// Repeated ids are ignored, so the first registration of an id wins.
		if (_modes.Any(m => m.Id == mode.Id))
		{
			return;
		}

		var insertIndex = _modes.Count;
		// The new mode goes before the first mode with a strictly greater Order, so equal Orders
		// keep registration order; e.g. existing Orders 0, 10, 10 and a new 10 give index 3.
		for (var i = 0; i < _modes.Count; i++)
		{
			if (_modes[i].Order > mode.Order)
			{
				insertIndex = i;
				break;
			}
		}

		_modes.Insert(insertIndex, mode);
		ModesChanged?.Invoke(this, EventArgs.Empty);
	}

	public void Unregister(string id)
	{
		var index = _modes.FindIndex(m => m.Id == id);
		if (index < 0)
		{
			return;
		}

		var wasActive = _modes[index] == ActiveMode;
		_modes.RemoveAt(index);
		ModesChanged?.Invoke(this, EventArgs.Empty);

		if (wasActive)
		{
			// When no modes remain, the fallback is null and the registry is left with no active
			// mode.
			var fallback = _modes.FirstOrDefault();
			SetActiveCore(fallback, payload: null);
		}
	}

	public void Activate(string id, object? payload = null)
	{
		var mode = _modes.FirstOrDefault(m => m.Id == id);
		if (mode != null)
		{
			Activate(mode, payload);
		}
	}

	public void Activate(IApplicationMode mode, object? payload = null)
	{
		if (mode == null)
		{
			throw new ArgumentNullException(nameof(mode));
		}

		if (!_modes.Contains(mode))
		{
			// only registered modes can be activated
			return;
		}

		// Activating the active mode again does nothing unless a payload is given, which lets
		// callers pass new data to a mode that is already open.
		if (mode == ActiveMode && payload == null)
		{
			return;
		}

		SetActiveCore(mode, payload);
	}

	private void SetActiveCore(IApplicationMode? newMode, object? payload)
	{
		var previous = ActiveMode;
		// Positions are looked up after any removal, so a previous mode just removed by Unregister
		// reports -1.
		var previousIndex = previous == null ? -1 : _modes.IndexOf(previous);
		var newIndex = newMode == null ? -1 : _modes.IndexOf(newMode);

		ActiveMode = newMode;
		ActiveModeChanged?.Invoke(this, new ModeChangedEventArgs(previous, previousIndex, newMode, newIndex, payload));
	}
}
