/*
 * Runs the app as a single instance. A second launch focuses the running copy and exits. The first
 * starts the log and routes unhandled UI, domain and task exceptions into it, then shows the main
 * window with the command-line arguments.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Dratafen.App.Host;

namespace Dratafen.App;

public partial class App : Application
{
	/// <summary>
	/// Kept static so the named mutex stays held for the whole process.
	/// </summary>
	private static Mutex? _single;

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		_single = new Mutex(true, "DRATAFEN-for-PC-single", out var first);
		if (!first)
		{
			NativeFocus.BringExisting();
			Shutdown(0);
			return;
		}

		AppLog.Start();
		DispatcherUnhandledException += (_, ex) =>
		{
			AppLog.Line("crash(ui): " + ex.Exception);
			ex.Handled = true;
		};
		AppDomain.CurrentDomain.UnhandledException += (_, ex) => AppLog.Line("crash: " + ex.ExceptionObject);
		TaskScheduler.UnobservedTaskException += (_, ex) =>
		{
			AppLog.Line("task: " + ex.Exception.InnerException?.Message);
			ex.SetObserved();
		};

		var w = new MainWindow(e.Args);
		MainWindow = w;
		w.Show();
	}
}
