using System.Runtime.InteropServices;

namespace Dratafen.App.Host;

/// <summary>Brings the already running program's window to the front, so a second start doesn't leave two copies showing.</summary>
internal static class NativeFocus
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string? cls, string title);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
    /// <summary>
    /// The window is matched by its exact title. Command 9 restores a minimized window before it is
    /// brought forward. Nothing happens when no window matches.
    /// </summary>
    public static void BringExisting() { var h = FindWindow(null, "DRATAFEN for PC"); if (h != IntPtr.Zero) { ShowWindow(h, 9); SetForegroundWindow(h); } }
}
