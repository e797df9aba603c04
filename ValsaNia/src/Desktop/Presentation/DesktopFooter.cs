/*
 * Exposes the footer's bindable state: the version text, an optional workspace footer, and issue
 * indicators derived from the failure tracker and from whether an issues window is open. The
 * derived properties are computed on each read, and the Workspace setter and RefreshIssues raise
 * their change notifications.
 */
using Avalonia.Controls;
using ValsaNia.Mac.Controls.Footer;
using Avalonia.Threading;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Presentation;
using System.Reflection;
using System.Windows.Input;

namespace ValsaNia.Desktop.Presentation;
internal sealed partial class DesktopFooter : ObservableModel, IDisposable
{
    private readonly MainWindow owner;
    private readonly IOperationFailureTracker failures;
    private OperationIssuesWindow? issuesWindow;
    private WorkspaceFooter? workspace;
    private bool disposed;
    /// <summary>
    /// Keeps the text before any '+': "1.2.3+abc" gives "Version 1.2.3", and a missing attribute
    /// gives "Version Unknown".
    /// </summary>
    public string VersionText { get; } = "Version " + (typeof(App).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "Unknown");
    public WorkspaceFooter? Workspace
    {
        get => workspace;
        set { if (Set(ref workspace, value)) { Changed(nameof(HasWorkspace)); RefreshIssues(); } }
    }
    public bool HasWorkspace => Workspace is not null;
    /// <summary>
    /// True only when there is no workspace and no recent failures to show.
    /// </summary>
    public bool IsPreparing => !HasWorkspace && failures.RecentFailures.Count == 0;
    public bool IssuesVisible => failures.UnseenCount > 0 || issuesWindow is not null || (!HasWorkspace && failures.RecentFailures.Count > 0);
    /// <summary>
    /// UnseenCount 1 gives "1 new issue", 3 gives "3 new issues", and 0 gives "Recent issues".
    /// </summary>
    public string IssuesText => failures.UnseenCount > 0 ? $"{failures.UnseenCount} new {(failures.UnseenCount == 1 ? "issue" : "issues")}" : "Recent issues";
    public ICommand OpenIssues { get; }
}
