using System.Diagnostics;

namespace LogCastle.Helpers;

/// <summary>
/// Reads what LogCastle needs from the running chat client: the user name shown in its window
/// title and the window that holds its log text.
/// </summary>
public static class PalaceChatInterop
{
    private static string ClientProcessName() =>
        App.Settings?.Config?.PalaceAlpha == true ? "Palace" : "PalaceChat";

    private static nint ClientMainWindow()
    {
        foreach (var p in Process.GetProcessesByName(ClientProcessName()))
        {
            using (p)
            {
                if (p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// The client titles its window with its own name and the signed-in user, joined by " - ".
    /// The part that is not the client's name is the user name; null when the client is not
    /// running or nobody is signed in.
    /// </summary>
    public static string? GetUsername()
    {
        var hwnd = ClientMainWindow();
        if (hwnd == IntPtr.Zero) return null;
        var client = ClientProcessName();
        foreach (var part in Win32Interop.GetTextFromHandle(hwnd).Split(" - "))
        {
            var name = part.Trim();
            if (name.Length > 0 && !name.Equals(client, StringComparison.OrdinalIgnoreCase))
                return name;
        }
        return null;
    }

    /// <summary>
    /// The client shows its log in an edit control; with several, the one holding the most text
    /// is the log. Zero when the client is not running.
    /// </summary>
    public static nint GetLogWindowHandle()
    {
        var main = ClientMainWindow();
        if (main == IntPtr.Zero) return IntPtr.Zero;
        nint best = IntPtr.Zero;
        int bestLength = -1;
        Win32Interop.EnumChildWindows(main, (child, _) =>
        {
            var cls = Win32Interop.GetClassNameOf(child);
            if (cls.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase)
                || cls.Equals("Edit", StringComparison.OrdinalIgnoreCase))
            {
                int length = Win32Interop.GetTextFromHandle(child).Length;
                if (length > bestLength) { bestLength = length; best = child; }
            }
            return true;
        }, IntPtr.Zero);
        return best;
    }
}
