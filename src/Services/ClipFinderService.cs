using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ScreenOcr.Services;

public sealed class ClipFinderService
{
    private const int SwRestore = 9;

    /// <summary>
    /// Returns the Localization key that tells the user what happened.
    /// </summary>
    public string LaunchOrActivate(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "PathNotSet";
        if (!File.Exists(path)) return "ClipFinderPathInvalid";

        try
        {
            // A running ClipFinder is brought forward instead of starting a second one.
            var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)).FirstOrDefault(process => process.MainWindowHandle != IntPtr.Zero);
            if (running is not null)
            {
                // Only a minimized window is restored, so a maximized one stays maximized.
                if (IsIconic(running.MainWindowHandle)) ShowWindow(running.MainWindowHandle, SwRestore);
                SetForegroundWindow(running.MainWindowHandle);
            }
            else
            {
                Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path) ?? "" });
            }
            return "ClipFinderActivated";
        }
        catch (Exception)
        {
            return "ClipFinderLaunchFailed";
        }
    }

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
