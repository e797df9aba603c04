/*
 * Feature contract exposing a call that shows the feedback prompt when required.
 */
using ValsaNia.Contracts.Features;

namespace ValsaNia.Features.UserFeedback
{
    public interface IUserFeedbackFeature : IFeature
    {
        void ShowFeedbackPromptIfNeeded();
    }
}
