/*
 * Hosts two WebView2 controls that share one browser environment: the local UI page, served from
 * the app's web folder under a virtual host name, and an Xbox web page that is set up on first use
 * with injected scripts. Messages from both pages go through OnMessage. Named UI calls go to the
 * bridge; other messages are tried on the page link, then the PS host, then Xbox-specific
 * handling. The Api's session and payment events are re-emitted to the UI. Closing the window
 * disposes the PS host and stops play.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Dratafen.App.Host;

namespace Dratafen.App;

public partial class MainWindow : Window
{
	public const string UiHost = "dratafen.app";
	public const string XboxPageUrl = "https://play.xbox.com/remoteplay";

	private readonly string[] _args;
	private readonly Api _api;
	private readonly Prefs _prefs = new();
	/// <summary>
	/// Created once in Start and reused for both web views. It stays null if the WebView2 runtime
	/// is missing, and ShowXbox then does nothing.
	/// </summary>
	private CoreWebView2Environment? _env;
	private Bridge? _bridge;
	private PlayHost? _play;
	private PsHost? _ps;
	private bool _xboxReady;
	private WindowState _beforeFull = WindowState.Normal;
	private bool _full;

	public PageLink UiPage { get; private set; } = null!;
	public PageLink XboxPage { get; private set; } = null!;

	public MainWindow(string[] args)
	{
		_args = args;
		_api = new Api(_prefs);
		InitializeComponent();

		Loaded += async (_, _) => await Start();
		PreviewKeyDown += (_, e) =>
		{
			if (e.Key == Key.F11) { SetFullscreen(!_full); e.Handled = true; }
		};
		Closing += (_, _) =>
		{
			_ps?.Dispose();
			_play?.StopNow();
			_play?.Quick.Dispose();
		};
	}

	private async Task Start()
	{
		try
		{
			// Autoplay without a user gesture is allowed. When DRATAFEN_FAKE_MEDIA is 1, flags are
			// added that supply a fake camera and microphone and skip the media prompt.
			var opts = new CoreWebView2EnvironmentOptions
			{
				AdditionalBrowserArguments =
					"--autoplay-policy=no-user-gesture-required" +
					" --disable-features=msSmartScreenProtection" +
					(Environment.GetEnvironmentVariable("DRATAFEN_FAKE_MEDIA") == "1"
						? " --use-fake-device-for-media-stream --use-fake-ui-for-media-stream"
						: ""), // اختبار التقاط الفيديو بلا بث حقيقي
				Language = "ar",
			};
			var feed = Environment.GetEnvironmentVariable("DRATAFEN_FAKE_FEED");
			if (!string.IsNullOrEmpty(feed) && File.Exists(feed))
				opts.AdditionalBrowserArguments += $" \"--use-file-for-fake-video-capture={feed}\"";
			var port = Environment.GetEnvironmentVariable("DRATAFEN_CDP_PORT");
			// The port is only checked to parse as an integer and is then passed as written, so
			// 9222 enables remote debugging on port 9222.
			if (!string.IsNullOrEmpty(port) && int.TryParse(port, out _))
				opts.AdditionalBrowserArguments += $" --remote-debugging-port={port}";
			_env = await CoreWebView2Environment.CreateAsync(null, Paths.Dir("webview"), opts);
		}
		catch (WebView2RuntimeNotFoundException)
		{
			MessageBox.Show("DRATAFEN يحتاج Microsoft Edge WebView2. ثبّته من موقع مايكروسوفت ثم افتح DRATAFEN مرة ثانية.", "DRATAFEN", MessageBoxButton.OK, MessageBoxImage.Warning);
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
				"https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
			Close();
			return;
		}

		await Ui.EnsureCoreWebView2Async(_env);
		var c = Ui.CoreWebView2;
		var web = Path.Combine(Paths.AppDir, "web");
		// Serves the local web folder under the UiHost name, which the permission and navigation
		// checks below compare against.
		c.SetVirtualHostNameToFolderMapping(UiHost, web, CoreWebView2HostResourceAccessKind.Allow);

		c.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("DRATAFEN_DEVTOOLS") == "1";
		c.Settings.AreDefaultContextMenusEnabled = c.Settings.AreDevToolsEnabled;
		c.Settings.IsStatusBarEnabled = false;
		c.Settings.IsZoomControlEnabled = false;
		c.Settings.IsPasswordAutosaveEnabled = false;
		c.Settings.IsGeneralAutofillEnabled = false;

		c.PermissionRequested += (_, e) =>
		{
			// الميكروفون والكاميرا فقط — ولمصدرنا نفسه
			bool trusted = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Host == UiHost;
			// Allows only the microphone or camera, and only when the request URI's host equals
			// UiHost. An unparsable URI or any other permission kind is denied.
			e.State = trusted && e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera
				? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
		};
		// links that ask for a new window open in the default browser instead
		c.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
		c.NavigationStarting += (_, e) =>
		{
			// Navigation to another host is cancelled and handed to OpenExternal. URIs that do not
			// parse as absolute are let through.
			if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Host != UiHost)
			{
				e.Cancel = true;
				OpenExternal(e.Uri);
			}
		};

		UiPage = new PageLink("ui", Dispatcher, _env, () => Ui.CoreWebView2);
		_bridge = new Bridge(Dispatcher, () => Ui.CoreWebView2, _prefs, _api);

		// ---- main-window services ---------------------------------------
		_bridge.On("window.fullscreen", a => { SetFullscreen(a["on"]?.GetValue<bool>() ?? !_full); return Task.FromResult<JsonNode?>(null); });
		// ShowXbox is not awaited here; its own catch logs failures and reports them to the UI.
		_bridge.On("xbox.show", a => { ShowXbox(a["url"]?.GetValue<string>(), a["visible"]?.GetValue<bool>() ?? true); return Task.FromResult<JsonNode?>(null); });
		_bridge.On("xbox.reload", a => { ShowXbox(XboxPageUrl, true, reload: true); return Task.FromResult<JsonNode?>(null); });
		_bridge.On("xbox.back", _ => { HideXbox(); return Task.FromResult<JsonNode?>(null); });

		_play = new PlayHost(this, _bridge, _api, _prefs);
		_ = new Updater(_bridge, quit: () => Dispatcher.Invoke(() => { _play?.StopNow(); Application.Current.Shutdown(); }));
		_ps = new PsHost(this, _bridge, _prefs, _env, Dispatcher, () => Ui.CoreWebView2);

		_api.SessionExpired += elsewhere => _bridge.Emit("session.expired", new JsonObject { ["elsewhere"] = elsewhere });
		_api.PaymentRequired += () => _bridge.Emit("minutes.out");

		c.WebMessageReceived += (_, e) => OnMessage(UiPage, e);
		// Fires on every completed UI navigation, failed ones included, so Attach and PageLoaded
		// run again after each reload.
		c.NavigationCompleted += (_, _) => { UiPage.Attach(); _ps?.PageLoaded(); };
		c.Navigate($"https://{UiHost}/index.html" + (_args.Contains("--uitest") ? "?uitest=1" : ""));
		AppLog.Line("window ready; webview " + _env.BrowserVersionString);
	}

	private void OnMessage(PageLink page, CoreWebView2WebMessageReceivedEventArgs e)
	{
		JsonObject? msg;
		try { msg = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
		catch { return; }
		if (msg == null) return;
		// Messages that carry a name are bridge calls and are accepted only from the UI page. From
		// the Xbox page they fall through to the handlers below.
		if (msg.ContainsKey("name") && page == UiPage)
		{
			_bridge?.Handle(msg);
			return;
		}
		// The page link is tried first, then the PS host for UI messages. Anything left over from
		// the Xbox page is dispatched by its type.
		if (page.Handle(msg)) return;
		if (page == UiPage && (_ps?.OnPageMessage(msg) ?? false)) return;
		if (page == XboxPage)
		{
			var t = msg["type"]?.GetValue<string>();
			if (t == null) return;
			// A back request from the Xbox page stops play before hiding, while the bridge's
			// xbox.back only hides.
			if (t == "xbox.back") { _play?.StopNow(); HideXbox(); return; }
			_play?.OnXboxMessage(t, msg);
		}
	}

	// ---- the official Xbox web page ----------------------------------
	public bool XboxVisible => Xbox.Visibility == Visibility.Visible;

	private async Task ShowXbox(string? url, bool visible, bool reload = false)
	{
		if (_env == null) return;
		try { await ShowXboxCore(url, visible, reload); }
		catch (Exception ex)
		{
			// without a CoreWebView2 the setup is allowed to run again on the next call
			AppLog.Line("xbox: the page could not open: " + ex.Message);
			if (Xbox.CoreWebView2 == null) _xboxReady = false;
			_bridge?.Emit("xbox.state", new JsonObject { ["page"] = "failed" });
		}
	}

	private async Task ShowXboxCore(string? url, bool visible, bool reload)
	{
		if (!_xboxReady)
		{
			// Set before the first await so that an overlapping call skips setup. If setup fails,
			// ShowXbox clears it only when no CoreWebView2 was created.
			_xboxReady = true;
			await Xbox.EnsureCoreWebView2Async(_env);
			var c = Xbox.CoreWebView2;
			c.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("DRATAFEN_DEVTOOLS") == "1";
			c.Settings.IsStatusBarEnabled = false;
			c.Settings.IsPasswordAutosaveEnabled = false;
			XboxPage = new PageLink("xbox", Dispatcher, _env, () => Xbox.CoreWebView2);
			var live = Path.Combine(Paths.AppDir, "web", "live");
			// Each script that exists is injected into every document the Xbox view creates, in
			// this order; missing files are skipped.
			foreach (var f in new[] { "xbox-pc.js", "fonts-inline.js", "source.js", "overlay.js", "probe.js" })
			{
				var p = Path.Combine(live, f);
				if (File.Exists(p)) await c.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(p));
			}
			c.WebMessageReceived += (_, e) => OnMessage(XboxPage, e);
			c.NavigationCompleted += (_, e) =>
			{
				XboxPage.Attach();
				// if the Xbox web page fails to load, tell the UI
				if (!e.IsSuccess)
				{
					AppLog.Line($"xbox: the page did not load ({e.WebErrorStatus}, HTTP {e.HttpStatusCode}) at {Xbox.CoreWebView2?.Source}");
					_play?.ForgetXboxState();
					_bridge?.Emit("xbox.state", new JsonObject { ["page"] = "failed" });
				}
			};
			c.NewWindowRequested += (_, e) =>
			{
				// Sign-in and Microsoft pages requested as new windows stay inside the Xbox view,
				// and any other URI goes to OpenExternal. The match is a substring test on the
				// whole URI.
				if (e.Uri.Contains("login.live.com") || e.Uri.Contains("xbox.com") || e.Uri.Contains("microsoft.com"))
				{
					e.Handled = true;
					c.Navigate(e.Uri);
					return;
				}
				e.Handled = true;
				OpenExternal(e.Uri);
			};
			c.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
		}
		if (reload)
		{
			_play?.ForgetXboxState();
			AppLog.Line("xbox: the page loaded again (حاول مرة ثانية)");
		}
		// An https URL is navigated to. Otherwise the default Xbox page loads only when the view
		// has nothing loaded, so showing it again keeps the current page.
		if (url is { Length: > 0 } && url.StartsWith("https://", StringComparison.Ordinal))
			Xbox.CoreWebView2.Navigate(url);
		else if (Xbox.CoreWebView2.Source is null or "about:blank")
			Xbox.CoreWebView2.Navigate(XboxPageUrl);
		Xbox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		if (visible)
		{
			Xbox.Focus();
			// Skipped after a reload, since ForgetXboxState was called just above.
			if (!reload) _play?.ReEmitXboxState();
		}
	}

	public void HideXbox()
	{
		Xbox.Visibility = Visibility.Collapsed;
		Ui.Focus();
		_bridge?.Emit("xbox.state", new JsonObject { ["page"] = "closed" });
	}

	public void XboxEval(string js)
	{
		// fire-and-forget straight to Core so an async injected function is not awaited
		Dispatcher.InvokeAsync(() => { try { Xbox.CoreWebView2?.ExecuteScriptAsync(js); } catch { } });
	}

	public void SetFullscreen(bool on)
	{
		if (on == _full) return;
		_full = on;
		if (on)
		{
			_beforeFull = WindowState;
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			// Passing through Normal first makes the now borderless window maximize again over the
			// whole screen, even if it was already maximized.
			WindowState = WindowState.Normal;
			WindowState = WindowState.Maximized;
		}
		else
		{
			WindowStyle = WindowStyle.SingleBorderWindow;
			ResizeMode = ResizeMode.CanResize;
			WindowState = _beforeFull;
		}
	}

	private static void OpenExternal(string uri)
	{
		if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
		// لا نمرر طلبات file: ولا بروتوكولات مخصصة للنظام
	}
}
