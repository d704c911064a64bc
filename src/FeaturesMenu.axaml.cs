using Avalonia.Controls;
using Avalonia.Interactivity;
using eldaTor.Models;

namespace eldaTor;

/// <summary>
/// The "Set Up" hub: classes, routines, notes, seating, the shortcut screens and voice control.
/// Each entry shows its intro slide the first time, as the other hubs do.
/// </summary>
public partial class FeaturesMenu : UserControl
{
    public FeaturesMenu()
    {
        InitializeComponent();
    }

    private void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        _ = NavigationManager.NavigateBackAsync();
    }

    private void Button_Click_Classes(object? sender, RoutedEventArgs e)
    {
        NavigationManager.ShowOrRun(NavigationManager.CurrentRoomBank.ClassesSlide, new ListView(), NavigationManager.CurrentRoomBank.Classes);
    }

    private void Button_Click_Routines(object? sender, RoutedEventArgs e)
    {
        NavigationManager.ShowOrRun(NavigationManager.CurrentRoomBank.RoutinesSlide, new ListView(), NavigationManager.CurrentRoomBank.RoutinesList);
    }

    /// <summary>
    /// Notes and seating keep the paywall their Tools tiles have.
    /// </summary>
    private void Button_Click_Notes(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.NotesFeatureSlide, new ListView(), NavigationManager.CurrentRoomBank.Notes);
    }

    private void Button_Click_Seating(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.SeatingSlide, new SeatingChartOptions(), NavigationManager.CurrentRoomBank.SeatingChartOptions);
    }

    private void Button_Click_Controller(object? sender, RoutedEventArgs e)
    {
        NavigationManager.ShowOrRun(NavigationManager.CurrentRoomBank.ShortcutSlide, new ShortcutsView(), NavigationManager.CurrentRoomBank.ControllerShortcuts);
    }

    private void Button_Click_Keyboard(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(new KeyboardView(), NavigationManager.CurrentRoomBank.KeyboardShortcuts);
    }

    private void Button_Click_Clap(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(new ClapShortcutsView(), NavigationManager.CurrentRoomBank.ClapShortcuts);
    }

    private void Button_Click_Watch(object? sender, RoutedEventArgs e)
    {
        NavigationManager.ShowOrRun(NavigationManager.CurrentRoomBank.WatchSlide, new WatchView(), NavigationManager.CurrentRoomBank.WatchShortcuts);
    }

    /// <summary>
    /// The phone app pairs over the same relay and PIN as the watch.
    /// </summary>
    private void Button_Click_Phone(object? sender, RoutedEventArgs e)
    {
        NavigationManager.ShowOrRun(NavigationManager.CurrentRoomBank.iPhoneSlide, new WatchView(), NavigationManager.CurrentRoomBank.iPhoneShortcuts);
    }

    private void Button_Click_Shutter(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(new ShutterShortcutsView(), NavigationManager.CurrentRoomBank.ShutterShortcuts);
    }

    private void Button_Click_Voice(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.VoiceControl);
    }
}
