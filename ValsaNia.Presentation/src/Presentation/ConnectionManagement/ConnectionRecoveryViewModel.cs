/*
 * Maps a connection recovery state to display values for the UI. Every flag, title, description
 * and label is computed from State on each read, mostly from State.Phase, so nothing is cached.
 * Update swaps in a new state and raises one change notification. The three commands are supplied
 * by the caller and are only exposed here.
 */
using ValsaNia.Contracts.Features.ConnectionManagement;
using System.Windows.Input;

namespace ValsaNia.Presentation.ConnectionManagement;

public sealed class ConnectionRecoveryViewModel : BaseViewModel {

	public ConnectionRecoveryViewModel(ConnectionRecoveryState state, ICommand search, ICommand retry, ICommand settings) {
		State = state;
		Search = search;
		Retry = retry;
		Settings = settings;
	}

	public ConnectionRecoveryState State { get; private set; }

	public ICommand Search { get; }
	public ICommand Retry { get; }
	public ICommand Settings { get; }

	public bool IsConnecting => State.Phase == ConnectionRecoveryPhase.Connecting;
	public bool IsReconnecting => State.Phase == ConnectionRecoveryPhase.Reconnecting;
	public bool IsSearching => State.Phase == ConnectionRecoveryPhase.Searching;
	public bool IsFound => State.Phase == ConnectionRecoveryPhase.Found;
	public bool IsNotFound => State.Phase == ConnectionRecoveryPhase.NotFound;
	public bool IsFailed => State.Phase == ConnectionRecoveryPhase.Failed;
	/// <summary>
	/// Unreachable has no Is flag of its own; it shows up only here and in IsError.
	/// </summary>
	public bool CanSearch => State.Phase is ConnectionRecoveryPhase.Unreachable or ConnectionRecoveryPhase.NotFound;

	/// <summary>
	/// NotFound is not counted as an error, though it also allows a search.
	/// </summary>
	public bool IsError => State.Phase is ConnectionRecoveryPhase.Failed or ConnectionRecoveryPhase.Unreachable;

	public bool IsBusy => IsConnecting || IsReconnecting || IsSearching;

	/// <summary>
	/// Pairs with CanSearch: after a search ends in NotFound the same Search command is offered
	/// again as a retry.
	/// </summary>
	public string SearchLabel => IsNotFound ? "Retry" : "Search Network";

	/// <summary>
	/// The default arm covers NotFound and any phase not listed.
	/// </summary>
	public string Title => State.Phase switch {
		ConnectionRecoveryPhase.Connecting => "Connecting",
		ConnectionRecoveryPhase.Reconnecting => "Connection Lost",
		ConnectionRecoveryPhase.Unreachable => "Device Not Reachable",
		ConnectionRecoveryPhase.Failed => "Connection Failed",
		ConnectionRecoveryPhase.Searching => "Searching for device on the network...",
		ConnectionRecoveryPhase.Found => "Device Found!",
		_ => "Device Not Found",
	};

	/// <summary>
	/// Connecting and Found fall to the default arm and get an empty description.
	/// </summary>
	public string Description => State.Phase switch {
		ConnectionRecoveryPhase.Reconnecting => "The connection to your device was lost. Attempting to reconnect...",
		ConnectionRecoveryPhase.Unreachable => "The device's IP address may have changed. Search for it on the network?",
		ConnectionRecoveryPhase.Failed => "Unable to connect to your device",
		ConnectionRecoveryPhase.Searching => $"Looking for {State.DeviceName}...",
		ConnectionRecoveryPhase.NotFound => "The device could not be found on the network. Please ensure it is powered on and connected.",
		_ => "",
	};

	public string DeviceInfo => $"{State.DeviceName} @ {State.CurrentHostname}";

	public void Update(ConnectionRecoveryState value) {
		State = value;
		// Passes null instead of naming properties, because every other property is derived from
		// State and may have changed.
		OnPropertyChanged(null);
	}

}
