/*
 * Connects the feedback prompt service to the desktop UI. Panel models get Like and Improve
 * commands that open one feedback window through DesktopFeedback. Each window takes one
 * interaction from the prompt service. Its dialog model either sends typed feedback with a timeout
 * or opens the review page, depending on whether the user said they like the app. Closing the
 * window disposes the model, which cancels a pending send and disposes the interaction.
 */
using Avalonia.Controls;
using ValsaNia.Contracts.Features;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Settings;
using ValsaNia.Features.UserFeedback.Services;
using ValsaNia.Mac.Controls.Footer;
using ValsaNia.Presentation;
using System.ComponentModel;
using System.Windows.Input;

namespace ValsaNia.Desktop.Presentation;

internal sealed class DesktopFeedback(FeedbackPromptService prompt,
    AppFeedbackClient client, MainWindow owner) : IDisposable
{
    private FeedbackWindow? window;

    public FeedbackPanelModel CreatePanel(bool permanent) => new(prompt, show =>
        Show(show, permanent), permanent, owner.ReportIssue);

    private void Show(bool likes, bool permanent)
    {
        // While a window is open, further requests only focus it and start no new interaction.
        if (window is not null) { window.Activate(); return; }
        FeedbackInteraction? interaction = null;
        FeedbackDialogModel? model = null;
        try
        {
            interaction = prompt.BeginInteraction(likes, permanent);
            var destination = new FeedbackWindow();
            model = new FeedbackDialogModel(interaction, client.SendAsync,
                DesktopLinks.OpenAsync, destination.Close);
            destination.DataContext = model;
            window = destination;
            // Disposing the model on close also disposes its interaction.
            destination.Closed += (_, _) => { model.Dispose(); window = null; };
            destination.Show(owner);
        }
        catch
        {
            interaction?.RecordDialogFailed();
            model?.Dispose();
            interaction?.Dispose();
            window = null;
            owner.ReportIssue("The feedback window could not be opened. Please try again.");
        }
    }

    public void Dispose() => window?.Close();
}

internal sealed class FeedbackPanelModel
{
    public FeedbackPanelModel(FeedbackPromptService prompt, Action<bool> show, bool permanent, Action<string> report)
    {
        // Permanent panels offer no dismiss action.
        CanDismiss = !permanent;
        Like = new ActionCommand(() => show(true));
        Improve = new ActionCommand(() => show(false));
        Dismiss = new ActionCommand(() =>
        {
            // A failure to save the dismissal is reported to the user instead of being thrown from
            // the command.
            try { prompt.DismissPermanently(false); } catch { report("Your feedback preference could not be saved. Please try again."); }
        });
    }
    public bool CanDismiss { get; }
    public ICommand Like { get; }
    public ICommand Improve { get; }
    public ICommand Dismiss { get; }
}

internal sealed class FeedbackDialogModel : SettingsViewModel, IDisposable
{
    internal const string ReviewUrl = "https://apps.microsoft.com/detail/YOUR_STORE_PRODUCT_ID?cid=valsania-app-feedbackcta";
    private readonly FeedbackInteraction interaction;
    private bool sent, disposed;
    private readonly CancellationTokenSource lifetime = new();
    private string text = "";

    public FeedbackDialogModel(FeedbackInteraction interaction,
        Func<string, string, CancellationToken, Task> send,
        Func<string, Task> open, Action close)
    {
        this.interaction = interaction;
        // CanEdit depends on Busy, so it is renotified whenever Busy changes.
        PropertyChanged += (_, args) => { if (args.PropertyName == nameof(Busy)) Changed(nameof(CanEdit)); };
        Close = new ActionCommand(close);
        Submit = Command(async () =>
        {
            try
            {
                if (IsImprovement)
                {
                    // The linked token cancels after 30 seconds or when Dispose cancels the
                    // lifetime.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    var version = typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown";
                    await send(Text.Trim(), version, timeout.Token);
                    // If the window closed during the send, nothing is recorded and no message is
                    // set.
                    if (disposed) return;
                    interaction.RecordFeedbackSubmitted();
                    sent = true;
                    Message = "Thank you! Your feedback has been sent.";
                    Changed(nameof(CanEdit));
                    Changed(nameof(ShowSubmit));
                }
                else
                {
                    await open(ReviewUrl);
                    interaction.RecordStoreOpened(true);
                    // In the like path the window closes once the review page has opened.
                    close();
                }
            }
            catch
            {
                // Cancellation from Dispose ends the command silently, while a timeout still
                // records a failure and shows a message.
                if (lifetime.IsCancellationRequested) return;
                if (IsImprovement) interaction.RecordFeedbackSubmitFailed();
                else interaction.RecordStoreOpenFailed();
                Message = IsImprovement ? "We couldn't send your feedback. Please try again." : "The review page could not be opened. Please try again.";
            }
        }, () => !sent && !lifetime.IsCancellationRequested && (!IsImprovement || !string.IsNullOrWhiteSpace(Text)));
    }

    public bool IsImprovement => !interaction.LikesApp;
    public bool CanEdit => !sent && !Busy;
    public bool ShowSubmit => !sent;
    public string Title => IsImprovement ? "What could we improve?" : "Thank you for your support!";
    public string Description => IsImprovement ? "Tell us how we can make HiFi Control better. Your message is sent when you choose Send feedback."
        : "You can support HiFi Control by leaving a review on its Microsoft Store page. The page opens in your browser.";
    public string ActionText => IsImprovement ? "Send feedback" : "Open review page";
    /// <summary>
    /// RefreshCommands makes Submit re-evaluate its condition as the text changes.
    /// </summary>
    public string Text { get => text; set { if (Set(ref text, value)) RefreshCommands(); } }
    public ICommand Submit { get; }
    public ICommand Close { get; }

    public void Dispose()
    {
        // Repeated calls do nothing, so the lifetime source and the interaction are disposed only
        // once.
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        lifetime.Dispose();
        interaction.Dispose();
    }
}
