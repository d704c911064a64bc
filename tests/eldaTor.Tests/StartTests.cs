/*
 * Checks that a freshly shown MainWindow holds exactly one HostView, the same instance
 * NavigationManager keeps, with the main menu as its content and MainMenu as the room state.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using eldaTor.Views;
using Xunit;

namespace eldaTor.Tests;

public class StartTests
{
    public StartTests() => ProgramState.Reset();

    [AvaloniaFact]
    public void Program_starts_into_the_main_menu()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Same(NavigationManager.MainViewInstance, window.GetVisualDescendants().OfType<HostView>().Single());
        Assert.IsType<MainMenuView>(NavigationManager.MainViewInstance.ViewContentControl.Content);
        Assert.Equal(NavigationManager.CurrentRoomBank.MainMenu, NavigationManager.CurrentRoomState);
    }
}
