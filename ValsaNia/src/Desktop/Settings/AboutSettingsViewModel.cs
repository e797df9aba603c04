/*
 * Backs the About settings page. It shows the app version and installation ID and saves the
 * extended-logging switch to the user settings store. Opening links and copying text are handed to
 * the open and copy callbacks, so the view model does no platform work of its own.
 */
using System.Reflection;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Presentation;

namespace ValsaNia.Desktop.Settings;

sealed class AboutSettingsViewModel : SettingsViewModel
{
    readonly IUserSettings settings;
    bool extendedLogging;
    FeedbackPanelModel? feedback;
    ICommand? openIssues;
    /// <summary>
    /// Everything after '+' is dropped as build metadata, so "1.2.3+abc" shows as "1.2.3". A
    /// missing attribute shows as "Unknown".
    /// </summary>
    public string Version { get; } = typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "Unknown";
    public AboutSettingsViewModel(IUserSettings settings,IUserIdentityService identity,DesktopPaths paths,Func<string,Task> open,Func<string,Task> copy)
    {
        this.settings=settings;
        InstallationId=identity.GeneratedUserId;
        // The setting is on only when the stored text is exactly "True", which is what
        // bool.ToString writes in the setter. A missing or different value means off.
        extendedLogging=settings.GetValue("ExtendedLogging")=="True";
        OpenLogs=Command(()=>open(paths.LogDirectory));
        OpenWebsite=Command(()=>open("https://www.vendor.example"));
        OpenSupport=Command(()=>open("https://www.vendor.example/contact"));
        CopyInstallationId=Command(async()=>{await copy(InstallationId);Message="Installation ID copied.";});
    }
    public string InstallationId { get; }
    public string UpdateDeadline=>DesktopBuildExpiration.UpdateDeadline;
    public bool ExtendedLogging
    {
        get=>extendedLogging;
        set
        {
            // The field changes only after SetValue succeeds. On failure the notification still
            // fires, so a bound toggle falls back to the stored state.
            try
            {
                settings.SetValue("ExtendedLogging",value.ToString());
                extendedLogging=value;Changed(nameof(ExtendedLogging));Message="Saved. Restart HiFi Control to apply the logging change.";
            }
            catch
            {
                Message="The logging setting could not be saved.";Changed(nameof(ExtendedLogging));
            }
        }
    }
    public ICommand OpenLogs { get; }
    public ICommand OpenWebsite { get; }
    public ICommand OpenSupport { get; }
    public ICommand CopyInstallationId { get; }
    public FeedbackPanelModel? Feedback{get=>feedback;set=>Set(ref feedback,value);}
    public ICommand? OpenIssues{get=>openIssues;set=>Set(ref openIssues,value);}
}
