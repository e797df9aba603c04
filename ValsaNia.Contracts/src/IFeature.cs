namespace ValsaNia.Contracts.Features;

public interface IFeature
{
    string DisplayName { get; }

    /// <summary>
    /// Initialize the FeatureInstance and bring the system into an operational state.
    /// This method is only called if the FeatureInstance is loaded in both editions (commercial and consumer), OR if is loaded in this edition. 
    /// </summary>
    Task ActivateAsync();

    /// <summary>
    /// Bring the FeatureInstance into a resource-free state. Do not keep any resources, memory, connections, etc. allocated. Wait until they are released, not just no longer-used.
    /// This method is always called for all loaded FeatureInstances on application shut-down, regardless if they are loaded in the current edition or not.
    /// </summary>
    Task DeactivateAsync();

    /// <summary>
    /// report this feature's activation state to the user.
    /// if false the state gets not exported into the help-dialog, or status console log output on startup or results in 'foreground' state being highlighted in the UI.
    /// </summary>
    public bool ReportFeatureInitialization => false;
}
