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
    /// ELDATOR_UPDATE_URL, when set, replaces the feed address: a local folder of releases or a URL.
    /// </summary>
    private static string? FeedOverride => Environment.GetEnvironmentVariable("ELDATOR_UPDATE_URL") is { Length: > 0 } feed ? feed : null;

    /// <summary>
    /// Leaves the update screen once its own slide-in has ended: a back request made while a
    /// transition holds the navigation block would be dropped. Nothing happens if the user has
    /// already left it.
    /// </summary>
    private static async System.Threading.Tasks.Task GoBackAsync()
    {
        while (Models.NavigationManager.IsNavigationBlocked) await System.Threading.Tasks.Task.Delay(50);
        if (Models.NavigationManager.CurrentRoomState == Models.NavigationManager.CurrentRoomBank.FetchUpdate)
            await Models.NavigationManager.NavigateBackAsync(true);
    }

    /// <summary>
    /// Never throws. Any error, including being offline or running without an installed package,
    /// sets UpdatesAvailable to false.
    /// </summary>
    public static async System.Threading.Tasks.Task CheckForUpdatesAsyncCall()
    {
        try
        {
            var url = FeedOverride ?? (OperatingSystem.IsMacOS()
                    ? "https://mac-updates.example/updates"
                    : "https://app-updates.example/updates");
            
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
            var updateUrl = FeedOverride ?? (OperatingSystem.IsMacOS() ? "https://mac-updates.example/updates" : "https://app-updates.example/updates");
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
                await GoBackAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including in download or apply, is logged and the app navigates back
            // instead of restarting.
            Console.WriteLine("Update error: " + ex);
            await GoBackAsync();
        }
    }

}
