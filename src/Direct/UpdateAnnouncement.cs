namespace Deck.Direct;

/// <summary>When a found release is shown to the user.</summary>
public static class UpdateAnnouncement {
	/// <summary>An ordinary release is announced until <paramref name="announced"/> names it. A critical one is announced
	/// at the first check of each launch, and otherwise once its last alert is a day old, or was for another version.
	/// An alert dated in the future, as after the clock is set back, counts as due.</summary>
	public static bool ShouldAnnounce(string version, bool critical, string? announced, (string Version, DateTimeOffset Date)? alert, bool firstCheckSinceLaunch, DateTimeOffset now) {
		if (!critical) return announced != version;
		if (firstCheckSinceLaunch) return true;
		return alert is not { } last || last.Version != version || now - last.Date >= TimeSpan.FromDays(1) || now < last.Date;
	}
}
