using System.Globalization;
using System.Text.Json.Nodes;
using Deck.Foundation;

namespace Deck.Direct;

/// <summary>How the update server's answer is read, and how versions are compared.</summary>
public static class UpdateManifest {
	/// <summary>The website's download page, where a release without an installer is fetched by hand.</summary>
	public static Uri DefaultDownload => new(Website.Url(Website.Page.Download, CultureInfo.CurrentUICulture));

	/// <summary>The website's what's-new page.</summary>
	public static Uri DefaultNotes => new(Website.Url(Website.Page.WhatsNew, CultureInfo.CurrentUICulture));

	/// <summary>The form in which versions are compared: all four parts, unset ones 0, so 1.2 equals 1.2.0.0.</summary>
	public static Version Normalize(Version version) =>
		new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

	/// <summary>A version such as "1.4" or "1.4.2", normalized; null for anything else.</summary>
	public static Version? ParseVersion(string? text) =>
		Version.TryParse(text, out var version) ? Normalize(version) : null;

	public static bool IsNewer(Version candidate, Version current) => Normalize(candidate) > Normalize(current);

	/// <summary>The value's address when it is https on the fallback's site (same host and port), else the fallback.
	/// So an answer cannot send the user, or the self-updater, anywhere else.</summary>
	public static Uri Link(string? value, Uri fallback) =>
		Uri.TryCreate(value, UriKind.Absolute, out var link) && link.Scheme == Uri.UriSchemeHttps &&
		Uri.Compare(link, fallback, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
			? link
			: fallback;

	/// <summary>The release an answer names, as
	/// <c>{"version", "download"?, "notes"?, "critical"?, "installer"?: {"file", "length", "sha256", "signature"}}</c>
	/// with the signature in Base64. Throws when the answer is not JSON or names no readable version.</summary>
	public static UpdateInfo Read(string answer) {
		var root = JsonNode.Parse(answer) ?? throw new FormatException("empty answer");
		var version = ParseVersion((string?)root["version"]) ?? throw new FormatException("no version");
		return new UpdateInfo(
			version,
			Link((string?)root["download"], DefaultDownload),
			Link((string?)root["notes"], DefaultNotes),
			Installer(root["installer"]),
			(bool?)root["critical"] ?? false);
	}

	/// <summary>The installer only when every piece is there and the file lies on the download site, as
	/// UpdateNotifier.Available demands of a stored one; otherwise null, and the release stays a manual download.</summary>
	private static UpdateInstaller? Installer(JsonNode? node) {
		if (node is null) return null;
		var file = (string?)node["file"];
		var length = (long?)node["length"] ?? 0;
		var sha256 = (string?)node["sha256"];
		var signature = (string?)node["signature"];
		if (length <= 0 || string.IsNullOrEmpty(sha256) || string.IsNullOrEmpty(signature) ||
			!Uri.TryCreate(file, UriKind.Absolute, out var location) || Link(file, DefaultDownload) != location) return null;
		try {
			return new UpdateInstaller(location, length, sha256, Convert.FromBase64String(signature));
		} catch (FormatException) {
			return null;
		}
	}
}
