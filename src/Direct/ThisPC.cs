using System.Diagnostics;
using Microsoft.Win32;

namespace Deck.Direct;

/// <summary>This Windows PC.</summary>
public static class ThisPC {
	/// <summary>The Windows version, with the update build revision from the registry as fourth part.</summary>
	public static System.Version WindowsVersion {
		get {
			var os = System.Environment.OSVersion.Version;
			var revision = 0;
			// UBR is stored as a DWORD, which reads as int. When it is missing or unreadable the
			// revision stays 0.
			try { using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"); if (key?.GetValue("UBR") is int ubr) revision = ubr; } catch (System.Exception) { }
			// Build is -1 when unset. It is clamped because the Version constructor rejects
			// negative parts.
			return new System.Version(os.Major, os.Minor, System.Math.Max(os.Build, 0), revision);
		}
	}

	/// <summary>Opens a page in the default browser. Failures are ignored.</summary>
	public static void Open(System.Uri page) {
		try { Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true }); } catch (System.Exception) { /* no default browser */ }
	}
}
