/*
 * Checks a remote version file and starts an external updater. CheckAsync reads the beta or stable
 * URL, parses the trimmed text as a Version and compares it with the running version. A failed
 * request or unparseable text reports no update. LaunchUpdater runs Updater.exe from the program
 * folder, passing a beta config file when needed.
 */
using System.Diagnostics;
using System.IO;

namespace LogCastle.Services;

public static class UpdateService
{
    public static async Task<UpdateCheckResult> CheckAsync(AppState state)
    {
        try
        {
            var url = state.IsBetaRelease ? state.BetaVersionFileUrl : state.VersionFileUrl;
            var raw = await App.Http.GetStringAsync(url);
            // For example "1.4.2\n" trims to 1.4.2, which is greater than a current 1.4.1, so an
            // update is reported.
            if (Version.TryParse(raw.Trim(), out var remote))
                return new UpdateCheckResult { RemoteVersion = remote, IsUpdateAvailable = remote > state.CurrentVersion };
        }
        catch { }
        // Reached on unparseable text or any exception; RemoteVersion stays null here.
        return new UpdateCheckResult { IsUpdateAvailable = false };
    }

    /// <summary>False when no Updater.exe sits beside the program, so nothing was started.</summary>
    public static bool LaunchUpdater(AppState state)
    {
        var updater = Path.Combine(state.ProjectPath, "Updater.exe");
        if (!File.Exists(updater)) return false;
        var args = state.IsBetaRelease ? "/CONFIG UpdaterBeta.ini" : "";
        Process.Start(new ProcessStartInfo { FileName = updater, Arguments = args, WorkingDirectory = state.ProjectPath });
        return true;
    }
}

public sealed class UpdateCheckResult
{
    public System.Version? RemoteVersion { get; set; }
    public bool IsUpdateAvailable { get; set; }
}
