using System.Net.Http;
using Velopack;
using Velopack.Sources;

namespace eldaTor.Services;

/// <summary>
/// Velopack update checks; the feed is chosen by operating system.
/// </summary>
public static class UpdateService
{

    public static bool UpdatesAvailable { get; private set; }

    /// <summary>
    /// Never throws. Any error, including being offline or running without an installed package,
    /// sets UpdatesAvailable to false.
    /// </summary>
    public static async System.Threading.Tasks.Task CheckForUpdatesAsyncCall()
    {
        try
        {
            var url = OperatingSystem.IsMacOS()
                    ? "https://mac-updates.example/updates"
                    : "https://app-updates.example/updates";
            
            var mgr = new UpdateManager(url);

            var newVersion = await mgr.CheckForUpdatesAsync();
            UpdatesAvailable = newVersion != null;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Update check error: " + ex);
            UpdatesAvailable = false;
        }
    }

    public static async System.Threading.Tasks.Task CheckAndUpdateAsync()
    {
        try
        {
            var updateUrl = OperatingSystem.IsMacOS() ? "https://mac-updates.example/updates" : "https://app-updates.example/updates";
            var mgr = new UpdateManager(updateUrl);

            // Check if an update is available
            var newVersion = await mgr.CheckForUpdatesAsync();
            if (newVersion != null)
            {
                Console.WriteLine("Update found. Downloading and applying update...");
                await mgr.DownloadUpdatesAsync(newVersion);
                // Restarts the app, so nothing after this line runs on the update path.
                mgr.ApplyUpdatesAndRestart(newVersion);
            }
            else
            {
                Console.WriteLine("No updates available.");
                // The returned task is not awaited, so navigation can run after this method has
                // already returned.
                Models.NavigationManager.NavigateBackAsync(true);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including in download or apply, is logged and the app navigates back
            // instead of restarting.
            Console.WriteLine("Update error: " + ex);
            Models.NavigationManager.NavigateBackAsync(true);
        }
    }

}
