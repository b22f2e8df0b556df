using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Deck.Direct;

/// <summary>
/// Announcements read the stored preference rather than fields, so Available, the settings row and
/// the menu all see the same release, across restarts too.
/// </summary>
public sealed class UpdateNotifier
{
  [DllImport("shell32.dll")]
  private static extern int SHQueryUserNotificationState(out int state);

  public UpdateNotifier(UpdateChecker checker, Func<bool> isBusy)
  {
    _checker = checker;
    _isBusy = isBusy;
  }

  public bool InstallsAtOnce
  {
    get; init;
  }

  public UpdateInfo? Available
  {
    get
    {
      // Rebuilt from preferences on every read, so callers see whatever CheckAsync or
      // ForgetInstalled last stored.
      var stored = Deck.Foundation.Preferences.Shared.AvailableUpdate;
      if (stored is null)
      {
        return null;
      }
      var version = UpdateManifest.ParseVersion(stored.Version);
      // An unparseable record, or one no newer than this build, reads as no update at all.
      if (version is null || !UpdateManifest.IsNewer(version, CurrentVersion))
      {
        return null;
      }
      // An installer counts only if the stored record is complete: where the bytes come
      // from, how long they must be, what they hash to, and their signature. Any missing
      // piece, or a file outside the expected download location, leaves the update
      // announced but manual.
      UpdateInstaller? installer = null;
      if (stored.File is { } file && stored.Length > 0 && stored.Sha256 is { } hash &&
          stored.Signature is { } encoded && Uri.TryCreate(file, UriKind.Absolute, out var location) &&
          UpdateManifest.Link(file, UpdateManifest.DefaultDownload) == location)
      {
        // A malformed Base64 signature throws FormatException here. The installer then stays null
        // and the release is offered as a download.
        try
        {
          installer = new UpdateInstaller(location, stored.Length, hash, Convert.FromBase64String(encoded));
        }
        catch (System.FormatException)
        {
        }
      }
      return new UpdateInfo(
        version,
        UpdateManifest.Link(stored.Download, UpdateManifest.DefaultDownload),
        UpdateManifest.Link(stored.Notes, UpdateManifest.DefaultNotes),
        installer,
        stored.Critical);
    }
  }

  public async void Start(CancellationToken stop)
  {
    // A stored update counts only while it is actually newer than what is running, so an
    // installed update can never reannounce the version we are on; drop it here and let
    // the next check find out.
    ForgetInstalled(Deck.Foundation.Preferences.Shared, CurrentVersion);
    try
    {
      // One check per launch, and again at most a day apart. A build that installs at
      // once makes its first check within seconds, every other build after a minute.
      await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
      while (!stop.IsCancellationRequested)
      {
        var now = DateTimeOffset.UtcNow;
        // A check is skipped only when one was answered since launch and the last answer is under
        // a day old. A stored time in the future, as after the clock is set back, forces a check.
        var answeredRecently = _checkedSinceLaunch &&
          Deck.Foundation.Preferences.Shared.LastUpdateCheck is { } last &&
          (now - last < TimeSpan.FromDays(1) && now >= last);
        var due = !answeredRecently;
        // The interval is remembered inside CheckAsync once the server answers: a
        // check that fails must not seem to have happened, or a machine that was
        // offline for a whole day would miss the day's release.
        try
        {
          // A build that installs at once keeps checking even with the setting off.
          if (Deck.Foundation.Preferences.Shared.CheckForUpdates || InstallsAtOnce)
          {
            if (due)
            {
              await CheckAsync(true, stop);
            }
            else if (Available is { Critical: true } critical && ShouldAnnounce(critical, false))
            {
              // A reminder, so a closed dialogue cannot bury a critical release.
              await AnnounceAsync(critical, stop);
            }
          }
        }
        catch (Exception error) when (error is not OperationCanceledException) { }
        // The loop wakes hourly, so a daily check lands up to an hour after it is due. For
        // example, an answer at 09:00 Monday means the first tick at or after 09:00 Tuesday checks
        // again. A failed check is retried on the next tick, since errors other than cancellation
        // are swallowed above.
        await Task.Delay(TimeSpan.FromHours(1), stop);
      }
    }
    catch (OperationCanceledException) { }
  }

  /// <summary>
  /// Drops a stored update that is no longer newer than <paramref name="current"/>, because
  /// the version now running is that update or beyond, and reports whether anything was dropped.
  /// </summary>
  internal static bool ForgetInstalled(Foundation.Preferences preferences, Version current)
  {
    var stored = preferences.AvailableUpdate;
    if (stored is null)
    {
      return false;
    }
    var version = UpdateManifest.ParseVersion(stored.Version);
    // An unparseable stored version is dropped as well, and so is one equal to the current
    // version.
    if (version is not null && UpdateManifest.IsNewer(version, current))
    {
      return false;
    }
    preferences.AvailableUpdate = null;
    return true;
  }

  /// <summary>Asks the server what is newest; <paramref name="announce"/> announces a release found here.</summary>
  public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
  {
    var check = await _checker.CheckAsync(CurrentVersion, ThisPC.WindowsVersion, stop);
    // Failed and Offline return before anything is stored, so the interval clock and the stored
    // release stay as they were.
    if (check.Status is not (UpdateStatus.UpToDate or UpdateStatus.Available))
    {
      return check;
    }
    // The interval clock starts when the server answers, not when the question is asked.
    Deck.Foundation.Preferences.Shared.LastUpdateCheck = DateTimeOffset.UtcNow;
    // Read before the flag is set, so ShouldAnnounce learns whether this is the first answer since
    // launch.
    var firstCheck = !_checkedSinceLaunch;
    _checkedSinceLaunch = true;
    if (check is { Status: UpdateStatus.Available, Update: { } update })
    {
      var installer = update.Installer;
      // Stored field by field so Available can rebuild the installer. Without an installer the
      // length is 0, which Available reads as no installer.
      Deck.Foundation.Preferences.Shared.AvailableUpdate = new Deck.Foundation.StoredUpdate(
        Format(update.Version),
        update.Download.AbsoluteUri,
        update.Notes.AbsoluteUri,
        installer?.File.AbsoluteUri,
        installer?.Length ?? 0,
        installer?.Sha256,
        installer is null ? null : Convert.ToBase64String(installer.Signature),
        update.Critical);
      // A build that installs at once does so as soon as an installer is found, without
      // an announcement.
      if (InstallsAtOnce && installer != null)
      {
        SelfUpdate.Shared.Install(update);
        return check;
      }
      if (announce && ShouldAnnounce(update, firstCheck))
      {
        await AnnounceAsync(update, stop);
      }
    }
    else
    {
      // UpToDate, or Available without a release, clears the stored record, so a withdrawn release
      // stops being offered.
      Deck.Foundation.Preferences.Shared.AvailableUpdate = null;
    }
    return check;
  }

  /// <summary>
  /// Whether this announcement should happen now, decided from what was already announced
  /// and, for a critical release, when it was last shown.
  /// </summary>
  private static bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch)
  {
    var alert = Deck.Foundation.Preferences.Shared.CriticalUpdateAlert;
    return UpdateAnnouncement.ShouldAnnounce(
      Format(update.Version),
      update.Critical,
      Deck.Foundation.Preferences.Shared.AnnouncedUpdate,
      alert is null ? null : (alert.Version, alert.Date),
      firstCheckSinceLaunch,
      DateTimeOffset.UtcNow);
  }

  /// <summary>
  /// Announces a release, but not while the program is busy or the shell does not accept
  /// notices: the announcement waits until it may.
  /// </summary>
  /// <remarks>
  /// Once it may, the release is shown only if it was not answered meanwhile and is still
  /// the newest one stored.
  /// </remarks>
  private async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
  {
    // Taken before waiting. A critical alert dated at or after this moment means the release was
    // shown meanwhile, from the menu or the settings page.
    var decided = DateTimeOffset.UtcNow;
    while (_isBusy() || !UserAcceptsNotices())
    {
      // Polled every 30 seconds; cancelling stop ends the wait with OperationCanceledException.
      await Task.Delay(TimeSpan.FromSeconds(30), stop);
    }
    var version = Format(update.Version);
    var answered = !update.Critical
      ? Deck.Foundation.Preferences.Shared.AnnouncedUpdate == version
      : Deck.Foundation.Preferences.Shared.CriticalUpdateAlert is { } alert && alert.Version == version && alert.Date >= decided;
    // Turning automatic checks off during the wait drops the announcement.
    if (answered || !Deck.Foundation.Preferences.Shared.CheckForUpdates)
    {
      return;
    }
    // The dialogue is for this version only if it is still the newest stored.
    if (Available is { } current && current.Version == update.Version)
    {
      Show();
    }
  }

  public async void Show()
  {
    // Read fresh, so the dialogue shows the newest stored release, not necessarily the one that
    // led here.
    var update = Available;
    if (update is null)
    {
      return;
    }
    var version = Format(update.Version);
    // Remember that this version has been answered, on every path that shows it.
    Deck.Foundation.Preferences.Shared.AnnouncedUpdate = version;
    if (update.Critical)
    {
      // The date spaces reminders for a critical release and lets a waiting AnnounceAsync see that
      // it was shown.
      Deck.Foundation.Preferences.Shared.CriticalUpdateAlert = new Deck.Foundation.UpdateAlert(version, DateTimeOffset.UtcNow);
    }
    // Only one dialogue at a time; the answered state above is still recorded.
    if (_dialog != null)
    {
      _dialog.BringToFront();
      return;
    }
    if (update.Installer is null)
    {
      // A release without an installer: the lighter prompt, which opens the download instead.
      _dialog = new AlertDialog(
        Deck.Resources.Strings.Update_Title,
        string.Format(Deck.Resources.Strings.Update_Text, version, Deck.Foundation.AppInfo.Version),
        new[] { Deck.Resources.Strings.Update_Download, Deck.Resources.Strings.Update_WhatsNew, Deck.Resources.Strings.Update_Later },
        cancel: 2, defaultButton: 0, title: Deck.Resources.Strings.Update_WindowTitle);
    }
    else
    {
      // A critical release says so in its title.
      _dialog = update.Critical
        ? new AlertDialog(
            string.Format(Deck.Resources.Strings.Update_CriticalTitle, version),
            string.Format(Deck.Resources.Strings.Update_CriticalText, Deck.Foundation.AppInfo.Version),
            new[] { Deck.Resources.Strings.Update_Install, Deck.Resources.Strings.Update_WhatsNew, Deck.Resources.Strings.Update_Later },
            cancel: 2, defaultButton: 0, title: Deck.Resources.Strings.Update_WindowTitle)
        : new AlertDialog(
            string.Format(Deck.Resources.Strings.Update_InstallTitle, version),
            string.Format(Deck.Resources.Strings.Update_InstallText, Deck.Foundation.AppInfo.Version),
            new[] { Deck.Resources.Strings.Update_Install, Deck.Resources.Strings.Update_WhatsNew, Deck.Resources.Strings.Update_Later },
            cancel: 2, defaultButton: 0, title: Deck.Resources.Strings.Update_WindowTitle);
    }
    // The index follows the button array: 0 is download or install, 1 the notes, and any other
    // answer does nothing.
    var button = await _dialog.Present();
    // Cleared before acting, so the next Show builds a new dialogue instead of raising a closed
    // one.
    _dialog = null;
    // The update is surfaced but not nagged: dismissing it is answering it.
    if (button == 0)
    {
      if (update.Installer is null)
      {
        Direct.ThisPC.Open(update.Download);
      }
      else
      {
        // "Install" hands the release to the self-updater.
        SelfUpdate.Shared.Install(update);
      }
    }
    else if (button == 1)
    {
      Direct.ThisPC.Open(update.Notes);
    }
  }

  /// <summary>The Help menu's "Check for Updates": always answers, even when there is news.</summary>
  public async void CheckFromMenu()
  {
    if (_menuCheck)
    {
      // A second activation while a check runs must not open a second dialogue.
      return;
    }
    _menuCheck = true;
    try
    {
      UpdateCheck check;
      try
      {
        // The menu's check ignores the once-a-day rule: someone who asked again should
        // hear again. A failure here is as honest an answer as any.
        check = await CheckAsync(announce: false);
      }
      catch (Exception) { check = new UpdateCheck(UpdateStatus.Failed); }
      // Any exception has already become Failed, so the menu always ends in a dialogue.
      if (check is { Status: UpdateStatus.Available, Update: not null })
      {
        Show();
        return;
      }
      var (title, text) = CheckResult(check.Status);
      await new AlertDialog(
        title,
        text,
        new[] { Deck.Resources.Strings.Update_OK }, cancel: 0, defaultButton: 0, title: Deck.Resources.Strings.Update_WindowTitle).Present();
    }
    finally
    {
      // Reset in finally, so a failed check does not lock the menu item.
      _menuCheck = false;
    }
  }

  /// <summary>
  /// The words for an answer that is not "there is an update": current, offline, or
  /// a server that would not serve.
  /// </summary>
  internal static (string Title, string Body) CheckResult(UpdateStatus status) => status switch
  {
    // Available without a release is answered as UpToDate, as CheckAsync stores it.
    UpdateStatus.UpToDate or UpdateStatus.Available => (Deck.Resources.Strings.Update_UpToDateTitle,
      string.Format(Deck.Resources.Strings.Update_UpToDateText, Deck.Foundation.AppInfo.Version)),
    UpdateStatus.Offline => (Deck.Resources.Strings.Update_CheckFailedTitle, Deck.Resources.Strings.Update_ErrorOffline),
    _ => (Deck.Resources.Strings.Update_CheckFailedTitle, Deck.Resources.Strings.Update_ErrorServer),
  };

  /// <summary>
  /// Whether this machine takes a notice right now: the shell says it accepts
  /// notifications, or the shell cannot be asked.
  /// </summary>
  private static bool UserAcceptsNotices()
  {
    try
    {
      // A nonzero HRESULT means the state was not read. Notices are then allowed rather than
      // waiting on an unknown state.
      return SHQueryUserNotificationState(out var state) != 0 || state == AcceptsNotifications;
    }
    catch (Exception)
    {
      // Covers the entry point failing to load.
      return true;
    }
  }

  /// <summary>
  /// <c>SHQueryUserNotificationState</c>'s <c>QUNS_ACCEPTS_NOTIFICATIONS</c>: the only state
  /// this code needs from that enum.
  /// </summary>
  private const int AcceptsNotifications = 5;

  /// <summary>Version in the form stored and shown: three parts, or four with a revision.</summary>
  public static string Format(Version version) =>
    version.Revision > 0 ? version.ToString(4) : version.ToString(3);

  /// <summary>
  /// This build's place in the Settings page's Updates section: the toggle, a row
  /// whose status moves between "there is news" and "checking" and "answer", and the
  /// buttons that ask and update.
  /// </summary>
  public System.Windows.UIElement[] SettingsSection()
  {
    var spinner = new Spinner(16) { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    var checkNow = new Button { Content = Deck.Resources.Strings.Update_CheckNow, MinWidth = 80 };
    var updateNow = new Button { Content = Deck.Resources.Strings.Update_Now, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
    // Without the app's accent style the button keeps the default look.
    if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
    {
      updateNow.Style = accent;
    }
    void ShowUpdateNowButton()
    {
      // Visible only while a stored release counts; called again after each check below.
      updateNow.Visibility = Available is null ? Visibility.Collapsed : Visibility.Visible;
    }
    ShowUpdateNowButton();
    updateNow.Click += (_, _) =>
    {
      if (Available is { } update)
      {
        if (update.Installer is null)
        {
          Direct.ThisPC.Open(update.Download);
        }
        else
        {
          SelfUpdate.Shared.Install(update);
        }
      }
    };
    var block = Deck.Settings.SettingsKit.Row(
      Available is { } news ? string.Format(Deck.Resources.Strings.Update_Available, Format(news.Version)) : "Deck " + Deck.Foundation.AppInfo.Version,
      null,
      Deck.Settings.SettingsKit.Buttons([spinner, checkNow, updateNow]));
    // Relies on Row's layout: its first child is a StackPanel whose first child is the status
    // text. Any other layout throws InvalidCastException here.
    var status = (TextBlock)((StackPanel)block.Children[0]).Children[0];
    // Polite, so screen readers speak each status change without interrupting.
    AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
    checkNow.Click += async (_, _) =>
    {
      // Disabled until the check ends, so clicks cannot start overlapping checks.
      checkNow.IsEnabled = false;
      spinner.Visibility = Visibility.Visible;
      status.Text = Deck.Resources.Strings.Update_Checking;
      UpdateCheck check;
      try
      {
        // No announcement here; the explicit Show below skips AnnounceAsync's wait for an idle
        // user.
        check = await CheckAsync(false);
      }
      catch (Exception) { check = new UpdateCheck(UpdateStatus.Failed); }
      finally
      {
        spinner.Visibility = Visibility.Collapsed;
        checkNow.IsEnabled = true;
      }
      // Failed and any status not named fall to the server error text.
      status.Text = check.Status switch
      {
        UpdateStatus.Available when check.Update is { } update => string.Format(Deck.Resources.Strings.Update_Available, Format(update.Version)),
        UpdateStatus.UpToDate or UpdateStatus.Available => string.Format(Deck.Resources.Strings.Update_UpToDate, Deck.Foundation.AppInfo.Version),
        UpdateStatus.Offline => Deck.Resources.Strings.Update_ErrorOffline,
        _ => Deck.Resources.Strings.Update_ErrorServer,
      };
      ShowUpdateNowButton();
      if (check.Status == UpdateStatus.Available)
      {
        Show();
      }
    };
    return
    [
      Deck.Settings.SettingsKit.Header(Deck.Resources.Strings.Update_Section),
      Deck.Settings.SettingsKit.Card(Deck.Settings.SettingsKit.SwitchRow(Deck.Resources.Strings.Update_CheckAutomatically, "CheckForUpdates"), block),
      Deck.Settings.SettingsKit.Footer(Deck.Resources.Strings.Update_Note),
    ];
  }

  /// <summary>The version of this build, normalized the way the manifest compares versions.</summary>
  public static Version CurrentVersion { get; } =
    UpdateManifest.Normalize(typeof(UpdateNotifier).Assembly.GetName().Version ?? new Version(1, 0));

  private UpdateChecker _checker;
  private Func<bool> _isBusy;
  /// <summary>
  /// Non-null exactly while a dialogue from Show is open.
  /// </summary>
  private AlertDialog? _dialog;
  /// <summary>
  /// Set only once the server answers; until then every hourly tick checks.
  /// </summary>
  private bool _checkedSinceLaunch;
  private bool _menuCheck;
}
