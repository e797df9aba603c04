/*
 * Turns a user-typed host or host:port into an http Uri that uses BluOS port 11000 by default. It
 * also turns such a Uri back into the short form that is saved.
 */
using System;
using System.Text.RegularExpressions;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services
{
   internal static class BluOSAddress
   {
      public static Uri Parse(string address)
      {
         ArgumentException.ThrowIfNullOrWhiteSpace(address);

         var value = address.Trim();
         if (!value.Contains("://", StringComparison.Ordinal))
            value = $"http://{value}";

         // Rejects anything beyond a bare host and optional port: other schemes, credentials,
         // paths, a query or a fragment.
         if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
             || uri.Scheme != Uri.UriSchemeHttp
             || string.IsNullOrWhiteSpace(uri.Host)
             || !string.IsNullOrEmpty(uri.UserInfo)
             || uri.AbsolutePath != "/"
             || !string.IsNullOrEmpty(uri.Query)
             || !string.IsNullOrEmpty(uri.Fragment))
         {
            throw new ArgumentException("Enter a device IP address or hostname, optionally followed by a port.");
         }

         var rest = value[(value.IndexOf("://", StringComparison.Ordinal) + 3)..].TrimEnd('/');
         var hasPort = Regex.IsMatch(rest, @":\d+$");
         return new UriBuilder(uri)
         {
            Port = hasPort ? uri.Port : 11000,
         }.Uri;
      }

      public static string ToSavedAddress(Uri endpoint)
      {
         // The default BluOS port is left out of the saved address;
         // non-default ports are kept so they survive restarts.
         return endpoint.Port == 11000
             ? endpoint.Host
             : endpoint.Authority;
      }
   }
}
