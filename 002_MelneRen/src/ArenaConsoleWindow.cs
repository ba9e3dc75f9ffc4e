/*
 * Minimizes the process's console window without activating it, touching only a window of class
 * ConsoleWindowClass, and records the outcome in Result. Any exception from the native calls
 * becomes an unavailable result naming the exception type.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>Minimizes the game's own console, leaving it running and recoverable from the taskbar.</summary>
internal static class ArenaConsoleWindow
{
    internal static string Result { get; private set; } = "not run";

    [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder text, int capacity);
    private const int ShowMinNoActive = 7;

    internal static void Minimize()
    {
        try
        {
            var window = GetConsoleWindow();
            if (window == IntPtr.Zero) { Result = "no console window"; return; }
            var kind = new StringBuilder(64);
            GetClassName(window, kind, 64);
            if (kind.ToString() != "ConsoleWindowClass") { Result = "console is hosted elsewhere (" + kind + "); left alone"; return; }
            if (IsIconic(window)) { Result = "already minimized"; return; }
            ShowWindow(window, ShowMinNoActive);
            // IsIconic is read again, so Result reports the window's real state rather than
            // trusting ShowWindow.
            Result = IsIconic(window) ? "minimized" : "minimize was refused";
        }
        catch (Exception error) { Result = "unavailable (" + error.GetType().Name + ")"; }
    }
}
