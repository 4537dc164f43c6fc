/*
 * Entry point that handles the uninstall and install steps before starting the Avalonia desktop
 * UI. When EnsureInstalled returns true, Main exits without showing any window.
 */
using Avalonia;
using System;
using System.Linq;

namespace MelriVex;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Contains("--uninstall"))
        {
            Installer.Uninstall();
            return;
        }
        if (Installer.EnsureInstalled())
            return;

        Installer.DeleteOldVersions();
        int installedIdx = Array.IndexOf(args, "--installed");
        if (installedIdx >= 0 && installedIdx + 1 < args.Length)
        {
            string orig = args[installedIdx + 1];
            // The path after --installed is cleaned up on a background task that is not awaited,
            // so the UI starts without waiting for it.
            System.Threading.Tasks.Task.Run(() => Installer.CleanupDownloaded(orig));
        }

        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .StartWithClassicDesktopLifetime(args);
    }
}
