/*
 * Drives the setup wizard: it tracks the current page, whether the user has access and whether
 * work is in progress, and decides when Next and Back may run. The host pushes access and busy
 * state through Update. Next runs AdvanceAsync, which may first call the licence preparation
 * delegate and then moves forward or finishes, recording completion only in the full flow. Each
 * state change calls Refresh, which raises a change for all properties and asks both commands to
 * be queried again, because almost every displayed property is computed from Page.
 */
using System.Threading.Tasks;

namespace ValsaNia.Presentation.Setup;

public sealed class SetupWizardFlow : ObservableModel
{
    private readonly Action recordCompletion;
    private readonly Func<Task<bool>>? prepareLicence;
    private bool busy, advancing; private bool canActivateLicence;
    public bool AccessOnly { get; } public string LicenceDescription { get; init; } = "Start a free 14-day Essentials trial, or enter a licence key.";
    public IReadOnlyList<Step> Steps { get; } = [
        new(SetupPage.Appearance, "Choose Your Look", "Select the appearance that suits you best. You can always change this later in Settings.", "Choose your preferred appearance (Dark or Light mode)"),
        new(SetupPage.Licence, "Licence", "Start a free 14-day Essentials trial, or enter a licence key.", "Set up your trial or licence"),
        new(SetupPage.Devices, "Connect your devices", "Find and add compatible players and amplifiers on your network.", "Detect and connect your HiFi devices"),
        new(SetupPage.Startup, "Startup preferences", "Choose how HiFi Control opens when you log in.", "Set how HiFi Control starts when you log in"),
        new(SetupPage.Terms, "Terms of Service", "Please read and accept the Terms of Service to continue using HiFi Control.", "Review and accept the Terms of Service")];
    public SetupPage Page { get; private set; }
    public bool HasAccess { get; private set; }
    public bool Busy => busy || advancing;
    public bool Finished { get; private set; }
    public string Error { get; private set; } = "";
    public event Action? PageChanged, Completed;
    public ActionCommand Next { get; }
    public ActionCommand Back { get; }

    public SetupWizardFlow(bool accessOnly, bool hasAccess, Action recordCompletion, Func<Task<bool>>? prepareLicence = null)
    {
        AccessOnly = accessOnly; HasAccess = hasAccess; this.recordCompletion = recordCompletion; this.prepareLicence = prepareLicence;
        // Access-only mode starts at the licence page and never shows other steps; finishing it
        // does not record completion.
        Page = accessOnly ? SetupPage.Licence : SetupPage.Welcome;
        Next = new ActionCommand(async () => await AdvanceAsync(), CanAdvance);
        Back = new ActionCommand(() => Move(Page - 1), () => !Busy && !Finished && !AccessOnly && !Welcome);
    }

    public bool Welcome => Page == SetupPage.Welcome; public bool Appearance => Page == SetupPage.Appearance; public bool Licence => Page == SetupPage.Licence;
    public bool Devices => Page == SetupPage.Devices; public bool Startup => Page == SetupPage.Startup; public bool Terms => Page == SetupPage.Terms;
    public bool ShowBack => !Welcome && !AccessOnly;
    /// <summary>
    /// Steps is indexed at (int)Page - 1, so non-welcome pages must number from 1 in Steps order; a
    /// page with value 3 shows "Step 3 of 5" and the third step's title.
    /// </summary>
    public string ProgressText => AccessOnly ? "Licence required" : $"Step {(int)Page} of {Steps.Count}";
    public string Title => Welcome ? "Welcome to HiFi Control" : Steps[(int)Page - 1].Title;
    public string Description => Welcome ? "Thank you for installing HiFi Control! This setup wizard will help you get started." : Licence ? LicenceDescription : Steps[(int)Page - 1].Description;
    public string NextText => Terms ? "Finish" : AccessOnly ? "Continue" : "Next";
    private bool termsAccepted; public bool TermsAccepted { get => termsAccepted; set { if (Set(ref termsAccepted, value)) Next.Refresh(); } }

    public void Update(bool hasAccess, bool busy, bool canActivateLicence = false)
    {
        HasAccess = hasAccess; this.busy = busy; this.canActivateLicence = canActivateLicence;
        // Losing access while past the licence page sends the user back to it, because later pages
        // need access to advance.
        if (!HasAccess && Page > SetupPage.Licence) Move(SetupPage.Licence); else Refresh();
    }
    /// <summary>
    /// On the licence page with a preparation delegate, only canActivateLicence enables Next,
    /// because access is checked again after preparing; pages before the licence need no access.
    /// </summary>
    private bool CanAdvance() => !Busy && !Finished && (Licence ? (prepareLicence is null ? HasAccess || canActivateLicence : canActivateLicence)
        : Page < SetupPage.Licence || HasAccess) && (!Terms || TermsAccepted);
    public async Task AdvanceAsync()
    {
        if (!CanAdvance()) return;
        advancing = true; Error = ""; Refresh();
        try
        {
            if (Licence && prepareLicence is not null && !await prepareLicence()) return;
            if (Licence && !HasAccess) return;
            if (!Terms && !AccessOnly) Move(Page + 1);
            else { if (!AccessOnly) recordCompletion(); Finished = true; }
        }
        catch (Exception) { Error = "Setup could not be completed. Please try again."; }
        finally { advancing = false; Refresh(); }
        // Raised outside the try block and after the final Refresh, so exceptions from handlers
        // are not turned into the setup error message.
        if (Finished) Completed?.Invoke();
    }
    private void Move(SetupPage page)
    {
        Error = ""; Page = page; PageChanged?.Invoke(); Refresh();
    }
    private void Refresh() { Changed(null); Next.Refresh(); Back.Refresh(); }
    public sealed record Step(SetupPage Page, string Title, string Description, string Overview) { public int Number => (int)Page; }
}
