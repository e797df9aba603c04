using System.Globalization;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Features.UserFeedback.Services;

/// <summary>
/// Decides when the footer asks for feedback: after ten minutes in which the window was active,
/// counted across sessions, and never again once the user dismissed it or gave feedback.
/// </summary>
internal sealed class FeedbackPromptService(IUserSettings settings, TimeProvider time, ILogger<FeedbackPromptService> logger)
{
    private static readonly TimeSpan PromptAfter = TimeSpan.FromMinutes(10);
    private const string ActiveTimeKey = "FeedbackPromptActiveSeconds";
    private const string DismissedKey = "FeedbackPromptDismissed";
    private DateTimeOffset? activeSince;
    private double savedSeconds = double.TryParse(settings.GetValue(ActiveTimeKey), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : 0;
    private bool visible;

    public event EventHandler? VisibilityChanged;

    public bool IsVisible => visible;

    private bool Dismissed => settings.GetValue(DismissedKey) == "True";

    public void SetActive(bool active)
    {
        if (active) activeSince ??= time.GetUtcNow();
        else if (activeSince is not null) { Accumulate(); activeSince = null; }
    }

    /// <summary>
    /// Called once a second by the footer; saves the active time about once a minute.
    /// </summary>
    public void Update()
    {
        if (activeSince is null || Dismissed) { SetVisible(false); return; }
        var total = savedSeconds + (time.GetUtcNow() - activeSince.Value).TotalSeconds;
        if (total - savedSeconds >= 60) Accumulate();
        SetVisible(total >= PromptAfter.TotalSeconds);
    }

    private void Accumulate()
    {
        var now = time.GetUtcNow();
        savedSeconds += (now - activeSince!.Value).TotalSeconds;
        activeSince = now;
        try { settings.SetValue(ActiveTimeKey, savedSeconds.ToString(CultureInfo.InvariantCulture)); }
        catch (Exception error) { logger.LogWarning(error, "Could not save the feedback prompt time."); }
    }

    /// <summary>
    /// Stops the prompt for good. Throws when the choice cannot be saved.
    /// </summary>
    public void DismissPermanently(bool afterFeedback)
    {
        settings.SetValue(DismissedKey, "True");
        logger.LogInformation("Feedback prompt dismissed. AfterFeedback={AfterFeedback}", afterFeedback);
        SetVisible(false);
    }

    public FeedbackInteraction BeginInteraction(bool likes, bool permanent)
    {
        logger.LogInformation("Feedback dialog opened. Likes={Likes}; Permanent={Permanent}", likes, permanent);
        return new FeedbackInteraction(this, likes, permanent, logger);
    }

    private void SetVisible(bool value)
    {
        if (visible == value) return;
        visible = value;
        VisibilityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Feedback sent, or the review page opened, from the footer prompt ends the prompt.
    /// </summary>
    internal void Completed(FeedbackInteraction interaction)
    {
        if (interaction.Permanent) return;
        try { DismissPermanently(true); }
        catch (Exception error) { logger.LogWarning(error, "Could not save the feedback prompt state."); }
    }
}

/// <summary>
/// One opening of the feedback dialog and what came of it.
/// </summary>
internal sealed class FeedbackInteraction(FeedbackPromptService prompt, bool likesApp, bool permanent, ILogger logger) : IDisposable
{
    private bool disposed;

    public bool LikesApp { get; } = likesApp;
    public bool Permanent { get; } = permanent;

    public void RecordFeedbackSubmitted()
    {
        logger.LogInformation("Feedback sent.");
        prompt.Completed(this);
    }

    public void RecordStoreOpened(bool fromDialog)
    {
        logger.LogInformation("Review page opened. FromDialog={FromDialog}", fromDialog);
        prompt.Completed(this);
    }

    public void RecordFeedbackSubmitFailed() => logger.LogWarning("Feedback could not be sent.");
    public void RecordStoreOpenFailed() => logger.LogWarning("The review page could not be opened.");
    public void RecordDialogFailed() => logger.LogWarning("The feedback dialog could not be opened.");

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        logger.LogInformation("Feedback dialog closed.");
    }
}
