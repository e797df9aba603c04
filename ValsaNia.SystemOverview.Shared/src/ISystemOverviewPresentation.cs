namespace ValsaNia.SystemOverviewPlugin;

/// <summary>
/// The UI side of the System Overview: registers its view with the host and brings it forward.
/// </summary>
public interface ISystemOverviewPresentation
{
    void Register();
    void Unregister();
    void Show();
}
