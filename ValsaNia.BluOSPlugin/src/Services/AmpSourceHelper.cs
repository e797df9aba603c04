/*
 * Maps Blu4Net input sources and music content entries to AmpSource values. The id is taken from a
 * cleaned play URL, and the transport kind comes from keyword matching on the names and URLs. It
 * also hides the internal "Capture" source name from users.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using System;
using System.Linq;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services
{
   internal static class AmpSourceHelper
   {
      /// <summary>
      /// These are checked last in ClassifySource as plain substrings of upper-cased text, so any
      /// text containing one of them, for example "NAS", counts as network.
      /// </summary>
      private static readonly string[] NetworkSourceKeywords =
      [
         "SPOTIFY", "TIDAL", "QOBUZ", "DEEZER",
            "AMAZON", "AIRPLAY", "BLUOS", "NETWORK",
            "INTERNET", "STREAM", "CONNECT", "ROON",
            "TUNEIN", "NET RADIO", "RADIO PARADISE",
            "IHEARTRADIO", "PANDORA", "RHAPSODY",
            "SIRIUSXM", "NAPSTER", "LIBRARY", "SERVER", "NAS"
      ];

      public static AmpSource From(Blu4Net.InputSourceItem inputSourceItem)
      {
         var playUrl = CleanPlayUrl(inputSourceItem.PlayUrl);
         // If cleaning leaves nothing usable, the item's own Id is the identifier.
         if (string.IsNullOrWhiteSpace(playUrl))
            playUrl = inputSourceItem.Id;

         return new AmpSource(
             id: playUrl,
             name: inputSourceItem.Name,
             image: inputSourceItem.Image,
             transport: ClassifySource(inputSourceItem.Name, inputSourceItem.PlayUrl, inputSourceItem.Id)
         );
      }

      public static AmpSource From(Blu4Net.MusicContentEntry entry)
      {
         return new AmpSource(
             id: CleanPlayUrl(entry.PlayURL) ?? entry.Name,
             name: entry.Name,
             image: entry.ImageUri,
             transport: ClassifySource(entry.Name, entry.PlayURL)
         );
      }

      /// <summary>
      /// Checks candidates in order, and the first candidate that matches any group decides the
      /// result. Within one candidate the groups are tried as HDMI, optical, analog, USB, then
      /// network. For example, "COAX" gives Optical, and "HDMI ARC" gives Hdmi even though later
      /// groups are also tried. If no candidate matches, the result is Unknown.
      /// </summary>
      internal static global::ValsaNia.Contracts.Features.AudioComponents.AudioSourceTransport ClassifySource(params string?[] candidates)
      {
         foreach (var candidate in candidates)
         {
            if (string.IsNullOrWhiteSpace(candidate))
               continue;

            // The keywords are upper case and compared ordinally, so upper-casing the input makes
            // matching case-insensitive.
            var value = candidate.ToUpperInvariant();
            if (ContainsAny(value, "HDMI", "EARC", "DISPLAYPORT"))
               return global::ValsaNia.Contracts.Features.AudioComponents.AudioSourceTransport.Hdmi;

            if (ContainsAny(value, "OPTICAL", "TOSLINK", "S/PDIF", "SPDIF", "COAX", "DIGITAL"))
               return global::ValsaNia.Contracts.Features.AudioComponents.AudioSourceTransport.Optical;

            if (ContainsAny(value, "RCA", "ANALOG", "ANALOGUE", "AUX", "LINE IN", "PHONO"))
               return global::ValsaNia.Contracts.Features.AudioComponents.AudioSourceTransport.Analog;

            if (value.Contains("USB", StringComparison.Ordinal))
               return global::ValsaNia.Contracts.Features.AudioComponents.AudioSourceTransport.Usb;

            if (NetworkSourceKeywords.Any(keyword => value.Contains(keyword, StringComparison.Ordinal)))
               return global::ValsaNia.Contracts.Features.AudioComponents.AudioSourceTransport.Network;
         }

         return global::ValsaNia.Contracts.Features.AudioComponents.AudioSourceTransport.Unknown;
      }

      internal static string? GetUserFacingSourceName(string? sourceName)
      {
         // A null, blank or "Capture" name (in any letter case) becomes null.
         if (string.IsNullOrWhiteSpace(sourceName) || sourceName.Equals("Capture", StringComparison.OrdinalIgnoreCase))
            return null;

         return sourceName;
      }

      private static bool ContainsAny(string value, params string[] keywords)
      {
         return keywords.Any(keyword => value.Contains(keyword, StringComparison.Ordinal));
      }

      internal static string? CleanPlayUrl(string? playUrl)
      {
         if (string.IsNullOrEmpty(playUrl))
            return playUrl;

         // Unescapes once, then takes the url parameter and then the id parameter from the result.
         // For example, "a?url=b?id=c" becomes "b?id=c" and then "c". Because unescaping happens
         // first, an encoded '&' also splits parameters.
         var decoded = Uri.UnescapeDataString(playUrl);
         decoded = ExtractQueryParam(decoded, "url") ?? decoded;
         decoded = ExtractQueryParam(decoded, "id") ?? decoded;
         return decoded;
      }

      private static string? ExtractQueryParam(string value, string paramName)
      {
         // Only text after the first '?' is searched.
         var queryStart = value.IndexOf('?');
         if (queryStart < 0)
            return null;

         var query = value[(queryStart + 1)..];
         var prefix = paramName + "=";
         foreach (var part in query.Split('&'))
         {
            // The parameter name matches case-insensitively. The first matching part wins, and its
            // value is returned as-is, even if it is empty.
            if (part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
               return part[prefix.Length..];
         }

         return null;
      }
   }
}
