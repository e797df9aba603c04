namespace ValsaNia.Contracts.Features.Settings;

public interface IAtomicUserSettings : IUserSettings
{
    /// <summary>
    /// Runs <paramref name="update"/> under the same lock the file read/write uses, so a
    /// multiple-key change lands coherently with no window in which a concurrent flush
    /// could persist a half-applied state. <paramref name="update"/> must not raise the
    /// per-key change event.
    /// </summary>
    void UpdateAtomically(System.Action update);
}
