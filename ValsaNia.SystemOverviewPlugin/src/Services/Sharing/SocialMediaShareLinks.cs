/*
 * Builds share-dialog links that point several social platforms at the product's site with a fixed
 * caption. Create escapes the link and caption once, then places them in each platform's own
 * query-string layout and returns an absolute Uri.
 */
namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Sharing;

internal static class SocialMediaShareLinks
{
    internal const string ValsaNiaUrl = "https://valsania.example";

    private const string ShareText = "My HiFi system overview — created with HiFi Control";

    public static Uri Create(SocialMediaPlatform platform)
    {
        // EscapeDataString encodes spaces as %20 and reserved characters such as & or ? so the
        // values cannot break the queries below.
        var url = Uri.EscapeDataString(ValsaNiaUrl);
        var text = Uri.EscapeDataString(ShareText);

        // WhatsApp takes a single text field, so the caption and link are joined by an escaped
        // space; unhandled enum values throw ArgumentOutOfRangeException.
        return platform switch
        {
            SocialMediaPlatform.Facebook => new Uri(
                "https://www.facebook.com/sharer/sharer.php?u=" + url,
                UriKind.Absolute),

            SocialMediaPlatform.X => new Uri(
                "https://x.com/intent/post?text=" + text + "&url=" + url,
                UriKind.Absolute),

            SocialMediaPlatform.LinkedIn => new Uri(
                "https://www.linkedin.com/sharing/share-offsite/?url=" + url,
                UriKind.Absolute),

            SocialMediaPlatform.WhatsApp => new Uri(
                "https://api.whatsapp.com/send?text=" + text + "%20" + url,
                UriKind.Absolute),

            SocialMediaPlatform.Reddit => new Uri(
                "https://www.reddit.com/submit?url=" + url + "&title=" + text,
                UriKind.Absolute),

            _ => throw new ArgumentOutOfRangeException(nameof(platform), platform, null)
        };
    }
}
