using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Dratafen.Remote;

namespace Dratafen.App.Host;

/// <summary>
/// The Sony sign-in: a window over the app with a WebView2 on <see cref="PsnAuth.LoginUrl"/>, in a
/// private profile where WebView2 offers one. The redirect that carries the code ends it, and the
/// code is exchanged for the 8-byte account id.
/// </summary>
public static class PsSignIn
{
    /// <summary>The window was closed before the sign-in finished.</summary>
    public sealed class Cancelled() : Exception("the sign-in window was closed");

    /// <summary>The open sign-in window, if any.</summary>
    public static Window? Current { get; private set; }

    /// <summary>Whether the last sign-in ran in a private profile.</summary>
    public static bool InPrivate { get; private set; }

    public static async Task<byte[]> Run(Window owner, CoreWebView2Environment env)
    {
        var view = new WebView2();
        var win = new Window
        {
            Owner = owner, Title = "تسجيل الدخول في سوني", Width = 520, Height = 720,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = view,
        };
        var code = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool closed = false;
        win.Closed += (_, _) => { closed = true; code.TrySetException(new Cancelled()); };
        Current = win;
        try
        {
            win.Show();
            var options = env.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;
            await view.EnsureCoreWebView2Async(env, options);
            InPrivate = view.CoreWebView2.Profile.IsInPrivateModeEnabled;
            view.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (!PsnAuth.IsRedirect(e.Uri)) return;
                e.Cancel = true;
                if (PsnInput.Code(e.Uri) is { } c) code.TrySetResult(c);
                else code.TrySetException(new PsnAuth.Failure(PsnAuth.FailureKind.Other,
                    "Sony: " + (PsnInput.Error(e.Uri) ?? "no code in the redirect")));
            };
            view.CoreWebView2.Navigate(PsnAuth.LoginUrl);
            var got = await code.Task;
            return await PsnAuth.AccountIdFromCodeAsync(got);
        }
        finally
        {
            Current = null;
            if (!closed) win.Close();
        }
    }
}
