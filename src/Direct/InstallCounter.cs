using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Deck.Foundation;
using Microsoft.Win32;

namespace Deck.Direct;

/// <summary>Settings needed to count an installation. Persistence stays with the app.</summary>
public interface IInstallCountSettings {
	/// <summary>Whether counting is on.</summary>
	bool Enabled { get; }
	/// <summary>The random ID, created and saved here when it does not exist.</summary>
	string Install { get; set; }
	/// <summary>Empty before it has succeeded once.</summary>
	string? LastSentDay { get; set; }
}

/// <summary>An installation ID derived from the machine, so it stays the same each time it is computed.</summary>
public static class InstallationId {
	/// <summary>The first 16 bytes of a SHA-256 over product and machine ID, formatted as a version 4 style UUID. Null if the system reports no machine ID.</summary>
	public static string? From(string product, string? machine) {
		// Trimmed and lower-cased so the same GUID in any case gives the same ID.
		machine = machine?.Trim().ToLowerInvariant();
		if (string.IsNullOrEmpty(machine)) return null;
		// The product name is part of the hash, so other products on this machine get unrelated
		// IDs, and only the hash is sent.
		var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("belsarel.example installation\n" + product + "\n" + machine));
		hash = hash[..16].ToArray();
		// Sets the version nibble to 4, for example 0xA7 becomes 0x47.
		hash[6] = (byte)((hash[6] & 0x0f) | 0x40);
		// Sets the variant bits to 10, for example 0x5C becomes 0x9C, so the result passes
		// IsInstall.
		hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
		var text = System.Convert.ToHexStringLower(hash);
		// 32 hex digits split 8-4-4-4-12. Character 14 is then the version nibble and character 19
		// the variant nibble.
		return text[..8] + "-" + text[8..12] + "-" + text[12..16] + "-" + text[16..20] + "-" + text[20..];
	}

	/// <summary>The machine GUID Windows keeps in the registry, or null.</summary>
	public static string? MachineId() {
		if (!OperatingSystem.IsWindows()) return null;
		try {
			// The 64-bit view reads the real key even from a 32-bit process.
			using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using var key = root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
			return key?.GetValue("MachineGuid") as string;
		} catch (System.Exception) { return null; }
	}
}

/// <summary>Reports one installation and one day each day. Counts only. No settings, library items, files, screenshots, clipboard, account, license, accessibility value, window content, or per-use event.</summary>
public sealed class InstallCounter {
	/// <summary>Where counts go.</summary>
	public static readonly Uri Address = new("https://belsarel.example/api/v1/installs");

	public const string Product = "deck";
	public const string Platform = "windows";

	private readonly HttpClient _http;
	private readonly IInstallCountSettings _settings;
	private readonly TimeProvider _time;
	private readonly Uri _address;
	private readonly Func<string?> _machine;
	private string? _triedDay;

	public InstallCounter(HttpClient http, IInstallCountSettings settings, TimeProvider? time = null, Uri? address = null, Func<string?>? machine = null) {
		_http = http;
		_settings = settings;
		_time = time ?? TimeProvider.System;
		_address = address ?? Address;
		_machine = machine ?? InstallationId.MachineId;
	}

	/// <summary>Today as YYYY-MM-DD. UTC so every Deck install counts on the same day everywhere.</summary>
	public static string Day(DateTimeOffset now) => now.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>Major, minor and build, without the revision.</summary>
	public static string ThreeParts(System.Version version) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{System.Math.Max(version.Build, 0)}");

	/// <summary>A new ID: lower case, Version 4, nibble Y between 8 and b.</summary>
	public static string NewInstall() {
		// "D" gives lower case with dashes, and NewGuid is version 4, matching IsInstall.
		return System.Guid.NewGuid().ToString("D");
	}

	/// <summary>True for a proper random (version 4) ID in the form the server's spec requires, lowercase with dashes.</summary>
	public static bool IsInstall(string? text) =>
		text is { Length: 36 } &&
		System.Guid.TryParseExact(text, "D", out var id) && id.ToString("D") == text &&  // canonical lower case with dashes
		text[14] == '4' &&                                                               // version 4
		text[19] is '8' or '9' or 'a' or 'b';                                            // variant 8..b

	/// <summary>The ID derived from the machine when there is one; otherwise the saved random ID, created first when missing or invalid. Null when no valid ID is available, so nothing is sent today.</summary>
	public static string? InstallFor(IInstallCountSettings settings, Func<string?> machine) {
		// A machine-derived ID wins, so reinstalling keeps the same ID. The saved random one is
		// only the fallback.
		if (InstallationId.From(Product, machine()) is { } stable) return stable;
		if (!IsInstall(settings.Install)) settings.Install = NewInstall();
		// Rechecked, so a settings store that does not keep the value sends nothing rather than an
		// invalid ID.
		return IsInstall(settings.Install) ? settings.Install : null;
	}

	/// <summary>The JSON request body.</summary>
	public static string Body(string install, System.Version app, System.Version windows) =>
		new JsonObject {
			["install"] = install,
			["product"] = Product,
			["platform"] = Platform,
			["version"] = ThreeParts(app),
			["os"] = ThreeParts(windows),
		}.ToJsonString();

	/// <summary>Whether a count is still needed today and none has been tried yet this session.</summary>
	public bool IsDue() {
		try {
			var today = Day(_time.GetUtcNow());
			// Any failure reading the clock or the settings counts as not due, so nothing is sent.
			return _settings.Enabled && _triedDay != today && _settings.LastSentDay != today;
		} catch (System.Exception) { return false; }
	}

	/// <summary>Sends at most once per day, once per session, and only when counting is enabled. Failures are ignored: counting must never show an error, block the app, or retry against the server.</summary>
	public async Task<bool> SendIfDueAsync(System.Version app, System.Version windows, CancellationToken cancel = default) {
		if (!IsDue()) return false;
		var today = Day(_time.GetUtcNow());
		// Set before sending, so a failed or refused send is not retried until the next UTC day or
		// a restart.
		_triedDay = today; // Once per day in this session, whatever the outcome.
		// Cancellation through cancel propagates. Anything else, including an HttpClient timeout,
		// returns false.
		try {
			var install = InstallFor(_settings, _machine);
			if (install is null) return false;
			using var request = new HttpRequestMessage(HttpMethod.Post, _address) {
				Content = new ByteArrayContent(Encoding.UTF8.GetBytes(Body(install, app, windows))),
			};
			request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			// Only the status matters, so the body is never read.
			using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
			if (!response.IsSuccessStatusCode) return false;
			// Recorded only on a success status. A failure leaves the day open for a later
			// session.
			_settings.LastSentDay = today;
			return true;
		} catch (System.Exception ex) when (ex is not System.OperationCanceledException || !cancel.IsCancellationRequested) { return false; }
	}
}

/// <summary>Counting settings kept in the app's preferences.</summary>
internal sealed class InstallCountSettings : IInstallCountSettings {
	public bool Enabled => Preferences.Shared.CountInstallation;

	public string Install {
		get => Preferences.Shared.InstallId;
		set => Preferences.Shared.InstallId = value;
	}

	public string? LastSentDay {
		// The later of the stored day and the current preference.
		get {
			var pending = Preferences.StoredLastInstallCount();
			// yyyy-MM-dd strings sort ordinally in date order, so the later day wins. A stored day
			// ahead of the preference counts as already sent.
			return pending is not null && string.CompareOrdinal(pending, Preferences.Shared.LastInstallCount) > 0
				? pending
				: Preferences.Shared.LastInstallCount;
		}
		set => Preferences.Shared.LastInstallCount = value!;
	}
}
