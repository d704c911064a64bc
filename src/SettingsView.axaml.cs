using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using eldaTor.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace eldaTor;

/// <summary>
/// Settings dashboard with card-based navigation.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        AdaptButtonGridForMobile();
    }

    private void AdaptButtonGridForMobile()
    {
    }

    /// <summary>
    /// Gives the view keyboard focus once it is attached.
    /// </summary>
    private void FocusOnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Key presses only reach this view while it or a child holds focus.
        Focus();
    }

    /// <summary>
    /// Handles the click event for the back button (top-left).
    /// Exits Settings and navigates back.
    /// </summary>
    private void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        // Not awaited, so the click handler returns at once.
        _ = NavigationManager.NavigateBackAsync();
    }

    /// <summary>
    /// Handles the click event for the Classroom Display Settings button.
    /// Navigates to the list of classroom display settings.
    /// </summary>
    private void Button_Click_Classroom_Display_Settings(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(
            new ListView(),
            NavigationManager.CurrentRoomBank.ClassroomDisplaySettings);
    }

    /// <summary>
    /// Handles the click event for the Hall Pass Settings button.
    /// Navigates to the list of hall pass settings.
    /// </summary>
    private void Button_Click_Hall_Pass_Settings(object sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(
            new ListView(), NavigationManager.CurrentRoomBank.HallPassSettings);
    }

    /// <summary>
    /// Handles the click event for the Tools button.
    /// Navigates to the tool selection view.
    /// </summary>
    private void Button_Click_Tools(object? sender, RoutedEventArgs e)
    {
        // Set before the view is created, so the flag is already false when SelectToolView is
        // constructed.
        NavigationManager.isToolUse = false;
        NavigationManager.NavigateViews(new SelectToolView(), NavigationManager.CurrentRoomBank.ToolSettings);
    }

    /// <summary>
    /// Handles the click event for the Application Settings button.
    /// Navigates to the list of general app settings.
    /// </summary>
    private void Button_Click_App_Settings(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.AppSettings);
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The D and Z checks are independent, and every other key is ignored.
        if (e.Key == Avalonia.Input.Key.D)
        {
            DeleteJsonAndRestart();
        }
        if (e.Key == Avalonia.Input.Key.Z)
        {
            // Places the demo start five days in the past, in UTC.
            UserLocalData.DemoStartLocal = DateTime.UtcNow - TimeSpan.FromDays(5);
        }

    }

    private async Task SeedAccessCodesAsync()
    {
        var allCodes = new System.Collections.Generic.List<(string Code, string Duration, string Role)>();
        // Totals 650 codes, added in the order 1M, 1Y, 3M, AM, with 400 of them carrying the Admin
        // role.
        var list1Month = AccessCodeGenerator.GenerateRandomCodesWithPrefix(50, "1M", 8);
        var list1Year = AccessCodeGenerator.GenerateRandomCodesWithPrefix(100, "1Y", 8);
        var list3Months = AccessCodeGenerator.GenerateRandomCodesWithPrefix(100, "3M", 8);
        var listAdmin1Month = AccessCodeGenerator.GenerateRandomCodesWithPrefix(400, "AM", 8);
        foreach (var c in list1Month) allCodes.Add((c, "1month", "Personal"));
        foreach (var c in list1Year) allCodes.Add((c, "1year", "Personal"));
        foreach (var c in list3Months) allCodes.Add((c, "3months", "Personal"));
        foreach (var c in listAdmin1Month) allCodes.Add((c, "1month", "Admin"));

        await SeedAccessCodesToFirestoreAsync(allCodes);
    }

    /// <summary>
    /// Writes each access code directly to Firestore using a valid ID token.
    /// Uses POST with the code as the document ID.
    /// </summary>
    private async Task SeedAccessCodesToFirestoreAsync(System.Collections.Generic.List<(string Code, string Duration, string Role)> codes)
    {
        var token = await Services.FirebaseAuthService.GetValidIdTokenAsync();
        // Without a token nothing is sent and the method returns quietly.
        if (string.IsNullOrEmpty(token)) return;

        // One client and one bearer token serve every request in the batch.
        using var client = new System.Net.Http.HttpClient();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        foreach (var (code, duration, role) in codes)
        {
            // Firestore's REST API expects each field wrapped in a typed value object, here
            // stringValue for all three.
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                fields = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "code", new { stringValue = code } },
                    { "duration", new { stringValue = duration } },
                    { "role", new { stringValue = role } }
                }
            });

            // The documentId query parameter makes the code itself the document ID, so a code that
            // already exists makes Firestore reject that single create while the loop carries on.
            var url = $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/accessCodes?documentId={code}";
            var response = await client.PostAsync(url, new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json"));
            _ = response.IsSuccessStatusCode;
        }
    }

    /// <summary>
    /// Deletes the saved user data files. A file that is not there is only logged, not treated as
    /// an error.
    /// </summary>
    public static void DeleteJsonAndRestart()
    {
        // Both deletes share one try, so an exception on the new file skips the old one.
        try
        {
            // Define the path to the UserData.json file
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The current data file sits in its own subfolder, while the legacy UserData.json lies
            // directly in the roaming app data folder. Both are removed so neither is loaded
            // again.
            string newJsonFilePath = Path.Combine(appDataPath, "864914998", "ud864914998.json");
            string oldJsonFilePath = Path.Combine(appDataPath, "UserData.json");

            Console.WriteLine($"🔍 Attempting to delete JSON at: {newJsonFilePath}");

            // Delete the new JSON file
            if (File.Exists(newJsonFilePath))
            {
                File.Delete(newJsonFilePath);
                Console.WriteLine("✅ New JSON file deleted successfully.");
            }
            else
            {
                Console.WriteLine("⚠️ New JSON file not found at expected location.");
            }

            Console.WriteLine($"🔍 Attempting to delete old JSON at: {oldJsonFilePath}");

            // Also delete the old JSON file for backward compatibility
            if (File.Exists(oldJsonFilePath))
            {
                File.Delete(oldJsonFilePath);
                Console.WriteLine($"✅ Old JSON file deleted successfully.");
            }
            else
            {
                Console.WriteLine("⚠️ Old JSON file not found at expected location.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Error deleting JSON file(s): {ex.Message}");
        }
    }

    /// <summary>
    /// Starts a fresh copy of the executable, waits a second, then exits this process. Any failure
    /// is swallowed and the current instance keeps running.
    /// </summary>
    private void RestartApplication()
    {
        try
        {
            // Get the current executable path
            string? exePath = Environment.ProcessPath ??
                             System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;

            // When no path is found, nothing is started and the app is not exited.
            if (!string.IsNullOrEmpty(exePath))
            {
                // Start a new instance of the application
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = false
                });

                // Give the new process a moment to start
                System.Threading.Thread.Sleep(1000);

                // Close the current instance
                Environment.Exit(0);
            }
        }
        catch (Exception)
        {
        }
    }

}
