using System.Net;
using System.Net.NetworkInformation;

namespace ValsaNia.Desktop.Settings;

/// <summary>Normalises editable IP and MAC values for discovery and deduplication.</summary>
internal static class DeviceAddress
{
	/// <summary>Gets whether the value is an IP address or hostname; for example 192.0.2.10.</summary>
	public static bool IsValidHost(string value) => !string.IsNullOrWhiteSpace(value) &&
		(IPAddress.TryParse(value, out _) || Uri.TryCreate("http://" + value, UriKind.Absolute, out var uri) &&
			uri.UserInfo.Length == 0 && uri.PathAndQuery == "/" && uri.Fragment.Length == 0 && uri.HostNameType != UriHostNameType.Unknown);

	/// <summary>Gets whether the value is a six byte MAC address; colon, hyphen, or plain hexadecimal separators are accepted.</summary>
	public static bool IsValidMac(string value) => !string.IsNullOrWhiteSpace(value) &&
		PhysicalAddress.TryParse(value.Trim().Replace(':', '-'), out var address) && address.GetAddressBytes().Length == 6;

	/// <summary>Removes MAC punctuation; for example "AA:BB:CC" becomes "AABBCC".</summary>
	public static string Identity(string mac) => new((mac ?? string.Empty).Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
}
