/*
 * Contract for reporting, with free text, a failed connection to a brand and model.
 */
namespace ValsaNia.Features.UserFeedback.Services
{
    internal interface IConnectionFeedbackReporter
    {
        void ReportFailedToConnect(string brand, string model, string feedbackText);
    }
}
