/*
 * Carries an exception's message and full type name, or "UnknownException" when there is none, as
 * a notification.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Notifications
{
    public class SpotifyErrorOccured(Exception ex) : INotification
    {
        public string Message { get; } = ex.Message;
        public string ExceptionType { get; } = ex.GetType().FullName ?? "UnknownException";
    }
}
