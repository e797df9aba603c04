/*
 * Contract for submitting free-text improvement suggestions about the application.
 */
namespace ValsaNia.Features.UserFeedback.Services
{
    internal interface IAppFeedbackReporter
    {
        void ReportImprovement(string feedbackText);
    }
}
