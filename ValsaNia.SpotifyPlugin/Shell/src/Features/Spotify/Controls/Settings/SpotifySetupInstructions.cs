/*
 * Holds the fixed, ordered setup guide for connecting a Spotify account. It has four sections, and
 * their steps are numbered 1 to 17 in one running sequence across sections. Each step has a title
 * and may add a detail line, a link, or a flag (ShowsRedirectAddress, ShowsClientIdInput,
 * ShowsConnectActions) marking where the return address, the Client ID entry or the connect
 * actions belong.
 */
using System.Collections.Generic;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings
{
    /// <summary>
    /// Static and stateless, so every caller reads the same shared list.
    /// </summary>
    internal static class SpotifySetupInstructions
    {
        /// <summary>
        /// Base for every dashboard link in the guide; the Create app step appends a path segment
        /// to it.
        /// </summary>
        private const string DashboardUrl = "https://developer.spotify.com/dashboard";

        /// <summary>
        /// Built once by the static initializer and exposed read-only. Step numbers are written by
        /// hand, so inserting a step means renumbering every later one, including those in later
        /// sections. Step arguments run number, title, optional detail, link text and link URL, and
        /// steps without detail pass LinkText and LinkUrl by name.
        /// </summary>
        public static IReadOnlyList<SpotifySetupSection> Sections { get; } =
        [
            new SpotifySetupSection(
                "Create your Spotify app",
                [
                    new SpotifySetupStep(1, "Sign in to the Spotify Developer Dashboard", "Use the Spotify Premium account you want to connect.", "Open Spotify dashboard ↗", DashboardUrl),
                    new SpotifySetupStep(2, "Choose Create app", LinkText: "Open Create app ↗", LinkUrl: DashboardUrl + "/create"),
                    new SpotifySetupStep(3, "Enter an app name", "Suggested name: HiFi Control."),
                    new SpotifySetupStep(4, "Enter a short description", "Suggested description: Control Spotify from my computer."),
                    new SpotifySetupStep(5, "Select Web API", "Choose Web API from Spotify's API options.")
                ])
            {
                // Each section's summary is set through an object initializer rather than a
                // constructor argument.
                Description = "Create an app on Spotify's website to link your account to HiFi Control."
            },

            new SpotifySetupSection(
                "Add the return address",
                [
                    new SpotifySetupStep(6, "Copy the return address", "Spotify uses this address to return you to HiFi Control.", ShowsRedirectAddress: true),
                    new SpotifySetupStep(7, "Paste the address into Redirect URIs", "Use the Redirect URIs field in Spotify's app form or settings."),
                    new SpotifySetupStep(8, "Choose Add", "Only needed if Spotify shows an Add button beside the address."),
                    new SpotifySetupStep(9, "Accept Spotify's developer terms"),
                    new SpotifySetupStep(10, "Save your Spotify app")
                ])
            {
                Description = "Tell Spotify where to return after you approve the connection."
            },

            new SpotifySetupSection(
                "Get your Client ID",
                [
                    new SpotifySetupStep(11, "Open your Spotify app", LinkText: "Open my Spotify apps ↗", LinkUrl: DashboardUrl),
                    new SpotifySetupStep(12, "Choose Settings in Spotify"),
                    new SpotifySetupStep(13, "Copy the Client ID", "You do not need the Client Secret.")
                ])
            {
                Description = "Find the identifier HiFi Control needs. The Client Secret is not required."
            },

            new SpotifySetupSection(
                "Connect HiFi Control",
                [
                    new SpotifySetupStep(14, "Paste your Client ID") { ShowsClientIdInput = true },
                    new SpotifySetupStep(15, "Connect to Spotify") { ShowsConnectActions = true },
                    new SpotifySetupStep(16, "Sign in to Spotify in your browser"),
                    new SpotifySetupStep(17, "Approve Spotify's permission request", "Spotify will then be selected as your Music Player.")
                ])
            {
                // This last section holds the steps flagged ShowsClientIdInput and
                // ShowsConnectActions, set through initializers, so the Client ID entry and the
                // connect actions fall at steps 14 and 15, after the return address step in the
                // second section.
                Description = "This final part connects HiFi Control to your Spotify account."
            }
        ];
    }
}
