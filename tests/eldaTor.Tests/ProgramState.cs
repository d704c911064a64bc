using System.Reflection;
using Avalonia.Controls;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor.Tests;

/// <summary>
/// Puts the program back to a fresh device; every test class's constructor calls Reset. The program
/// keeps its state in static classes, and each test runs in a new headless app with a new
/// dispatcher, so a slide or prompt the last test left running never ends on its own.
/// </summary>
internal static class ProgramState
{
    private static readonly List<Window> Open = new();

    static ProgramState()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Open.Add(w));
        Window.WindowClosedEvent.AddClassHandler<Window>((w, _) => Open.Remove(w));
    }

    public static void Reset()
    {
        // The last test's windows and prompts, and the navigation its unfinished slide still holds.
        foreach (var window in Open.ToList())
            try { window.Close(); } catch (Exception) { }
        Open.Clear();
        while (NavigationManager.IsNavigationBlocked) NavigationManager.EndNavBlock();
        ((Stack<(NavigationManager.CurrentRoomBank, UserControl)>)typeof(NavigationManager)
            .GetField("_navigationStack", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        NavigationManager.isToolUse = false;

        if (FirebaseAuthService.IsUserLoggedIn || FirebaseAuthService.GetCurrentUserId() != null)
            _ = FirebaseAuthService.SignOut();

        // A saved file with no values: every setting at its default, no classes, routines, notes,
        // layouts or charts; the managers' lists are loaded from it again.
        var data = Directory.CreateDirectory(Path.Combine(TestApp.DataHome, "864914998"));
        File.WriteAllText(Path.Combine(data.FullName, "ud864914998.json"), "{}");
        UserLocalData.LoadData();
        _ = ClassesManager.LoadClassesAsync();
        _ = RoutinesManager.LoadRoutinesAsync();
        _ = LayoutsManager.LoadLayoutsAsync();
        _ = SeatingChartManager.LoadChartsAsync();
        ClassesManager.AbsentStudents.Clear();

        SoundManager.Instance.StopAllSounds();
        // Speech remembers whether its service answered last time.
        typeof(TextToSpeechManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }
}
