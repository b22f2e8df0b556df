using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using Deck.Foundation;
using Deck.Resources;

namespace Deck.Direct;

/// <summary>Self-update: download the installer of the new build, run it silently and close the app so it can be
/// replaced. When that fails, the user is offered the download page instead.</summary>
public sealed class SelfUpdate {
	public static SelfUpdate Shared { get; } = new();

	/// <summary>
	/// No overall timeout, because a large download may take long. The window's Cancel stops it.
	/// </summary>
	private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

	/// <summary>Temporary folder the installer is downloaded to.</summary>
	private static string Folder => Path.Combine(Path.GetTempPath(), "BelsaRel Deck Update");

	private UpdateProgressWindow? _window;

	/// <summary>Shows progress, downloads the installer to a temporary folder, then installs. Only one update runs at a
	/// time; a second request brings the progress window to the front.</summary>
	public async void Install(UpdateInfo update) {
		// _window doubles as the flag that an update is in progress.
		if (_window is not null) { _window.BringToFront(); return; }
		var installer = update.Installer;
		// Without an installer the user is offered the download page straight away.
		if (installer is null) { Failed(update); return; }
		var cancel = new System.Threading.CancellationTokenSource();
		var window = new UpdateProgressWindow(cancel.Cancel);
		_window = window;
		// Clears the slot only for this window, so a late Closed from an earlier window cannot
		// clear a newer one.
		window.Closed += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
		window.Show(); window.Activate();
		string file;
		try {
			// Remove any earlier download first; failing to do so is ignored.
			try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); } catch (System.Exception) { }
			file = await new UpdateDownloader(Http, null)
				.DownloadAsync(installer, Folder, new System.Progress<double>(window.ShowDownloading), cancel.Token);
		} catch (System.OperationCanceledException) when (cancel.IsCancellationRequested) {
			Close(); // The user chose Cancel.
			return;
		} catch (System.Exception) {
			// Every other failure, including timeouts and I/O errors, closes the window and offers
			// the download instead.
			Close(); Failed(update); return;
		}

		QuitAndInstall(file, update);
	}

	/// <summary>Starts the installer in silent mode, which starts the app again at the end, then closes the app.</summary>
	private void QuitAndInstall(string path, UpdateInfo update) {
		var window = _window;
		// Null when the window was closed first. Closing counts as Cancel, so nothing is
		// installed.
		if (window is null) return;
		// Must come before QuitAll: it marks the window quiet, so closing it along with the rest
		// does not cancel.
		window.ShowInstalling();
		try {
			Process.Start(new ProcessStartInfo(path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH") { UseShellExecute = true });
		} catch (System.Exception) {
			Close(); Failed(update); return;
		}
		// The app closes only once the installer has started. If starting fails, the app stays
		// open.
		DirectApp.QuitAll();
	}

	private void Close() { _window?.CloseQuietly(); _window = null; }

	private static async void Failed(UpdateInfo update) {
		// Index 1, Cancel, is the default. Only choosing index 0 opens the installer link, or the
		// download page when there is none.
		var alert = new AlertDialog(Strings.Update_FailedTitle, Strings.Update_FailedText,
			new[] { Strings.Update_Download, Strings.Common_Cancel }, cancel: 1, defaultButton: 1, title: Strings.Update_WindowTitle);
		if (await alert.Present() == 0) ThisPC.Open(update.Installer?.File ?? update.Download);
	}
}

/// <summary>The small window shown while the new build downloads.</summary>
internal sealed class UpdateProgressWindow : Window {
	private readonly System.Windows.Controls.TextBlock _status;
	private readonly System.Windows.Controls.ProgressBar _bar;
	private readonly System.Windows.Controls.Button _button;
	private System.Action _action;
	private bool _closingQuietly;

	public UpdateProgressWindow(System.Action cancel) {
		// Implicit styles keyed by Window do not apply to subclasses, so the app's window style is
		// referenced explicitly.
		SetResourceReference(StyleProperty, typeof(Window));
		Title = Strings.Update_WindowTitle;
		Width = 440;
		SizeToContent = System.Windows.SizeToContent.Height;
		ResizeMode = System.Windows.ResizeMode.NoResize;
		WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
		Topmost = true;
		_action = cancel;

		var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(24, 22, 24, 20) };
		var columns = grid.ColumnDefinitions;
		columns.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
		columns.Add(new System.Windows.Controls.ColumnDefinition());
		grid.Children.Add(new System.Windows.Controls.Image {
			Source = AppIcons.Logo, Width = 52, Height = 52, VerticalAlignment = System.Windows.VerticalAlignment.Top,
			Margin = new System.Windows.Thickness(0, 2, 18, 0),
		});

		var text = new System.Windows.Controls.StackPanel();
		text.Children.Add(new System.Windows.Controls.TextBlock {
			Text = Strings.Update_ProgressTitle, FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap,
		});
		// Dynamic status text should be announced by Narrator without moving focus from Cancel.
		_status = new System.Windows.Controls.TextBlock { Text = Strings.Update_Preparing, FontSize = 14, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
		System.Windows.Automation.AutomationProperties.SetLiveSetting(_status, System.Windows.Automation.AutomationLiveSetting.Polite);
		text.Children.Add(_status);
		// The range 0 to 1 matches the fraction given to ShowDownloading, so 0.25 fills a quarter.
		_bar = new System.Windows.Controls.ProgressBar { Minimum = 0, Maximum = 1, IsIndeterminate = true, Margin = new System.Windows.Thickness(0, 14, 0, 0) };
		System.Windows.Automation.AutomationProperties.SetName(_bar, Strings.Update_ProgressTitle);
		text.Children.Add(_bar);
		_button = new System.Windows.Controls.Button { Content = Strings.Common_Cancel, MinWidth = 96, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 18, 0, 0), IsCancel = true };
		// Calls whatever _action holds at click time, so ShowWaitingToQuit can repoint the button.
		_button.Click += (_, _) => _action();
		text.Children.Add(_button);
		System.Windows.Controls.Grid.SetColumn(text, 1);
		grid.Children.Add(text);
		Content = grid;

		Closing += (_, _) => { if (!_closingQuietly) cancel(); }; // Window close button means Cancel too.
	}

	public void ShowDownloading(double fraction) {
		_status.Text = Strings.Update_Downloading;
		_bar.IsIndeterminate = false;
		_bar.Value = fraction;
	}

	/// <summary>No real progress while the installer takes over.</summary>
	public void ShowInstalling() {
		_status.Text = Strings.Update_Installing;
		// Made visible again in case ShowWaitingToQuit collapsed it.
		_bar.Visibility = System.Windows.Visibility.Visible; _bar.IsIndeterminate = true;
		_button.Visibility = System.Windows.Visibility.Collapsed;
		_closingQuietly = true; // Closing from now on no longer cancels.
	}

	/// <summary>Swaps in a "restart" prompt whose button runs <paramref name="retry"/>.</summary>
	public void ShowWaitingToQuit(System.Action retry) {
		_status.Text = Strings.Update_WaitingToQuit;
		_bar.Visibility = System.Windows.Visibility.Collapsed;
		_button.Content = Strings.Update_RestartBelsaRel;
		_button.IsCancel = false;
		_button.IsDefault = true;
		if (System.Windows.Application.Current?.TryFindResource("AccentButtonStyle") is System.Windows.Style accent)
			_button.Style = accent;
		_action = retry;
		BringToFront();
	}

	public void BringToFront() {
		// Showing a window that is closing or closed throws, so such a window is left alone.
		if (WindowClosing.IsClosingOrClosed(this)) return;
		if (WindowState == System.Windows.WindowState.Minimized) WindowState = System.Windows.WindowState.Normal;
		Show(); Activate();
	}

	public void CloseQuietly() {
		_closingQuietly = true;
		WindowClosing.CloseSafely(this);
	}
}
