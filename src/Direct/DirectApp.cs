using System.Linq;
using System.Threading;
using System.Windows;
using Deck.Foundation;

namespace Deck.Direct;

public static class DirectApp {
	/// <summary>Named event an installer sets to ask a running copy to quit. When it is set, every open window is
	/// closed.</summary>
	public const string QuitSignal = "BelsaRel Deck.Quit";

	/// <summary>
	/// Shared by update checks and counting. Each request gives up after 20 seconds, and a buffered
	/// response over 1 MB fails.
	/// </summary>
	private static readonly System.Net.Http.HttpClient Http = new() {
		Timeout = System.TimeSpan.FromSeconds(20),
		MaxResponseContentBufferSize = 1024 * 1024,
	};
	/// <summary>
	/// Cancelled by Stop. It ends the update checks, the counting loop and their delays.
	/// </summary>
	private static readonly CancellationTokenSource Stopping = new();
	private static readonly bool CountsInstallations = true;

	/// <summary>Checks for newer builds and keeps checking while the app runs.</summary>
	public static UpdateNotifier Updates { get; private set; } = null!;

	/// <summary>Reports one installation and one active day each day while the app is running.</summary>
	public static InstallCounter Installs { get; private set; } = null!;

	public static void Start(bool installUpdateNow = false) {
		Updates = new UpdateNotifier(new UpdateChecker(Http), () => false) {
			InstallsAtOnce = installUpdateNow
		};
		Installs = new InstallCounter(Http, new InstallCountSettings());
		Updates.Start(Stopping.Token);
		CountInstallationDaily();
		ListenForInstaller();
	}

	public static void Stop() {
		Stopping.Cancel();
		// Disposing the event ends the listener thread's wait with ObjectDisposedException, which
		// that thread treats as a quiet exit.
		s_quit?.Dispose();
	}

	/// <summary>Once an hour, after a minute. Sending is cheap once today is recorded.</summary>
	private static async void CountInstallationDaily() {
		if (!CountsInstallations) return;
		try {
			// The first count waits a minute after start. The hourly loop then notices a new UTC
			// day within an hour.
			await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMinutes(1), Stopping.Token);
			while (!Stopping.IsCancellationRequested) {
				// Any failure other than cancellation is swallowed, so one bad send does not end
				// the loop.
				try { await Installs.SendIfDueAsync(UpdateNotifier.CurrentVersion, ThisPC.WindowsVersion, Stopping.Token); } catch (System.Exception ex) when (ex is not System.OperationCanceledException) { }
				await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromHours(1), Stopping.Token);
			}
		} catch (System.OperationCanceledException) {
		}
	}

	/// <summary>Asks any running copy to close, then waits up to 15 seconds for each other copy in this session that was
	/// started from the same file. Safe when nothing is running.</summary>
	public static void QuitRunningCopies() {
		try {
			// OpenExisting throws when no copy created the event. That means nothing is running,
			// so there is nothing to wait for.
			using var quit = System.Threading.EventWaitHandle.OpenExisting(QuitSignal);
			quit.Set();
		} catch (System.Exception) {
			return;
		}
		var current = System.Diagnostics.Process.GetCurrentProcess();
		foreach (var copy in System.Diagnostics.Process.GetProcessesByName(current.ProcessName)) {
			using (copy) {
				try {
					if (copy.Id == current.Id || copy.SessionId != current.SessionId) continue;
					// MainModule can throw for processes that may not be inspected; the catch
					// below skips those copies.
					if (!string.Equals(copy.MainModule?.FileName, System.Environment.ProcessPath, System.StringComparison.OrdinalIgnoreCase)) continue;
					copy.WaitForExit(15000);
				} catch (System.Exception) {
					continue;
				}
			}
		}
	}

	public static void QuitAll() {
		if (System.Windows.Application.Current is not { } app) return;
		WindowClosing.Quitting = true;
		// Copied first because closing a window removes it from app.Windows.
		foreach (var window in app.Windows.OfType<Window>().ToList())
			WindowClosing.CloseSafely(window);
	}

	private static EventWaitHandle? s_quit;

	private static void ListenForInstaller() {
		// Creates the event, or opens it when another copy already made it. If neither works, this
		// copy does not listen.
		try { s_quit = new EventWaitHandle(false, EventResetMode.ManualReset, QuitSignal); } catch (System.Exception) { return; }
		// Captured here on the UI thread, so the listener thread can run QuitAll through its
		// dispatcher.
		var app = System.Windows.Application.Current;
		var quit = s_quit;
		// A background thread never keeps the process alive. Manual reset keeps the event set for
		// every copy waiting on it.
		new Thread(() => {
			try { if (quit.WaitOne()) app.Dispatcher.BeginInvoke(QuitAll); } catch (System.ObjectDisposedException) { return; }
		}) { IsBackground = true, Name = "BelsaRel Deck installer listener" }.Start();
	}
}
