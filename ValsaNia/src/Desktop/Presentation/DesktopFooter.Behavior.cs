/*
 * Handles the footer's issues button by opening a single issues window, or refocusing the one
 * already open. It also reacts to changes in the failure tracker by raising change notifications
 * for the computed issue properties. Tracker events may arrive on any thread, so they are sent to
 * the UI thread first.
 */
using Avalonia.Controls;
using ValsaNia.Mac.Controls.Footer;
using Avalonia.Threading;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Presentation;

namespace ValsaNia.Desktop.Presentation;

internal sealed partial class DesktopFooter
{
    public DesktopFooter(MainWindow owner, IOperationFailureTracker failures)
    {
        this.owner = owner;
        this.failures = failures;
        OpenIssues = new ActionCommand(ShowIssues);
        failures.Changed += FailuresChanged;
    }

    private void ShowIssues()
    {
        // Only one issues window exists at a time; a second request restores it if minimized and
        // brings it forward.
        if (issuesWindow is not null)
        {
            if (issuesWindow.WindowState == WindowState.Minimized) issuesWindow.WindowState = WindowState.Normal;
            issuesWindow.Activate();
            return;
        }
        var model = new OperationIssuesModel(failures);
        issuesWindow = new OperationIssuesWindow { DataContext = model };
        // On close the model is disposed and the field is cleared, and the refresh updates
        // IssuesVisible, which counts an open window as a reason to stay visible.
        issuesWindow.Closed += (_, _) =>
        {
            model.Dispose();
            issuesWindow = null;
            RefreshIssues();
        };
        // Marking failures as seen before showing drops UnseenCount to zero, so IssuesText
        // switches to "Recent issues".
        failures.MarkAllSeen();
        issuesWindow.Show(owner);
        RefreshIssues();
    }

    private void FailuresChanged(object? sender, EventArgs args)
    {
        if (Dispatcher.UIThread.CheckAccess()) RefreshIssues();
        else Dispatcher.UIThread.Post(RefreshIssues);
    }

    private void RefreshIssues()
    {
        // Refreshes posted after Dispose are ignored.
        if (disposed) return;
        Changed(nameof(IsPreparing));
        Changed(nameof(IssuesVisible));
        Changed(nameof(IssuesText));
    }

    public void Dispose()
    {
        disposed = true;
        failures.Changed -= FailuresChanged;
        issuesWindow?.Close();
    }
}
