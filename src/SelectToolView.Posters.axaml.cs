/*
 * Opens the Posters tile through the paywall-aware navigation. From tool settings it goes to a
 * list view; from anywhere else it goes to a display view and then takes the main window full
 * screen. For that it first sets the window to normal state at 1920x1080, then switches it after
 * short delays, then resizes and invalidates the host view so layout uses the new client size.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Views;
using global::Avalonia.Input;
using System.Threading.Tasks;
using Svg.Skia;

namespace eldaTor;

public partial class SelectToolView : UserControl
{
    /// <summary>
    /// The Posters tile's click handler. Async void: it returns at the first await, before the
    /// window is resized.
    /// </summary>
    private async void OnPostersButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;
        GamepadManager.IsGamepadTriggered = false;

        // From tool settings, the list view opens with the display-settings target; otherwise the
        // display view opens with the display-tool target.
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
        {
            NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.DisplaysSlide, new ListView(),
        NavigationManager.CurrentRoomBank.displaySettings, true);
        }
        else
        {
            NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.DisplaysSlide, new DisplayView(true),
        NavigationManager.CurrentRoomBank.displayTool, false);
            // Each delay lets the previous navigation or window-state change apply before the next
            // one.
            await Task.Delay(150);
            var window = MainWindow.Instance;
            if (window != null)
            {
                window.WindowState = WindowState.Normal;
                window.Topmost = true;
                window.Width = 1920;
                window.Height = 1080;
                await Task.Delay(50);
                // macOS gets Maximized instead of FullScreen.
                window.WindowState = OperatingSystem.IsMacOS() ? WindowState.Maximized : WindowState.FullScreen;

                // Wait for the surface to transition before resizing
                await Task.Delay(100);

                var hostView = NavigationManager.MainViewInstance;
                hostView?.EnableFullscreenMode();
                // Math.Max keeps both sizes at least 1, so a zero-sized client area mid-transition
                // gives 1x1 rather than 0.
                window.ResizeHostView(Math.Max(1, (int)window.ClientSize.Width), Math.Max(1, (int)window.ClientSize.Height));
                hostView?.InvalidateMeasure();
                hostView?.InvalidateArrange();
                hostView?.InvalidateVisual();
                window.InvalidateMeasure();
                window.InvalidateArrange();
                window.InvalidateVisual();

                // Set only when the window was found and the full-screen sequence got this far.
                GamepadManager.IsWindowMaximizedByGamepad = true;
            }
        }
    }
}
