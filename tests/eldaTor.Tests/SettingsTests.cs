/*
 * Drives the headless program through its Settings, Info/Help, guide slides, update check and
 * window pop-up by raising button clicks and pumping the UI dispatcher. It then checks
 * NavigationManager's room state, the view in place and the static data in UserLocalData. The
 * constructor resets ProgramState before each test, so static state left by earlier tests does not
 * carry over. Start builds and shows a MainWindow. Click(string) finds a button in the current
 * view and always settles afterwards, so the next lookup sees the screen the click led to.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Services;
using eldaTor.Views;
using ManagedBass;
using Xunit;
using static eldaTor.Models.AppSettingsManager.AppSettings;

namespace eldaTor.Tests;

// Settings, Info/Help, app guides and slides, app update, the window's pop-up and the background
// parts, each driven from the started program.
public class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so this reset runs once before each one.
    /// </summary>
    public SettingsTests() => ProgramState.Reset();

    /// <summary>
    /// Runs after every test and clears the feed folder the update test points the program at, so
    /// later windows do not read that temporary feed.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("ELDATOR_UPDATE_URL", null);

    static MainWindow Start()
    {
        var window = new MainWindow();
        window.Show();
        // Flushes the queued dispatcher work so the first view is already in place when the test
        // reads Current.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// A property, so it is read again on every access and follows each navigation instead of
    /// holding the first view.
    /// </summary>
    static Control Current => NavigationManager.GetCurrentView();

    // Lets a navigation's slide-in and the posted content swaps finish.
    static async Task Settle()
    {
        // The do-while always waits at least one 50 ms tick, even when nothing is blocked, so
        // posted work gets a turn. It then repeats for as long as a slide transition blocks
        // navigation.
        do { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); } while (NavigationManager.IsNavigationBlocked);
        // An extra pause after the transition for content swaps the dispatcher posts later. Each
        // call therefore takes at least 150 ms.
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Fires the Click handlers without pointer input, so no layout or hit test is involved.
    /// </summary>
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // Clicks the button on the current screen that is named so or shows this text.
    static async Task Click(string nameOrText)
    {
        // Searches the logical tree of the current view; First throws if nothing matches, and the
        // first match in tree order wins when several buttons share a text.
        var button = Current.GetLogicalDescendants().OfType<Button>().First(b => b.Name == nameOrText
            || b.Content as string == nameOrText
            || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == nameOrText));
        Click(button);
        await Settle();
    }

    static bool BrownNoisePlaying()
    {
        // Reads the private static stream handle by reflection; the null-forgiving operators make
        // the test throw if the field is missing. A handle of 0 counts as not playing before BASS
        // is even asked.
        var handle = (int)typeof(BrownNoiseManager).GetField("_streamHandle", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        return handle != 0 && Bass.ChannelIsActive(handle) == PlaybackState.Playing;
    }

    [AvaloniaFact]
    public async Task Prevent_speaker_sleep_in_app_settings_starts_and_stops_the_brown_noise()
    {
        var window = Start();
        await Click("SettingsButton");
        await Click("AppSettingsButton");
        Assert.Equal(NavigationManager.CurrentRoomBank.AppSettings, NavigationManager.CurrentRoomState);

        // Choosing a value on the option list returns to the app-settings screen, which the room
        // check below confirms.
        await Click("Prevent Speaker Sleep");
        await Click("On");
        Assert.Equal("On", UserLocalData.AppSettings.BrownNoise);
        Assert.True(BrownNoisePlaying());
        Assert.Equal(NavigationManager.CurrentRoomBank.AppSettings, NavigationManager.CurrentRoomState);

        await Click("Prevent Speaker Sleep");
        await Click("Off");
        Assert.Equal("Off", UserLocalData.AppSettings.BrownNoise);
        Assert.False(BrownNoisePlaying());
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData(PopUpScreenCornerOptions.TopRight, 1280, 0)]
    [InlineData(PopUpScreenCornerOptions.BottomLeft, 0, 800)]
    [InlineData(PopUpScreenCornerOptions.BottomRight, 1280, 800)]
    public async Task A_shortcut_pops_the_minimised_window_up_in_the_chosen_corner(PopUpScreenCornerOptions corner, int x, int y)
    {
        // The headless screen's working area is 1920x1280; the window pops up at 640x480.
        var window = Start();
        // Set after Start. This static comes from AppSettings through the using static directive,
        // and is read when the window pops up.
        PopUpScreenCorner = corner;
        window.WindowState = WindowState.Minimized;

        // Stands in for a shortcut press while the window is minimised.
        GamepadManager.TriggerGamepadEvent();
        await Settle();

        Assert.Equal(WindowState.Normal, window.WindowState);
        Assert.True(window.Topmost);
        // Worked for the right edge: 1920 − 640 = 1280 for x; for the bottom: 1280 − 480 = 800 for
        // y; top and left stay at 0.
        Assert.Equal(new PixelPoint(x, y), window.Position);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Info_help_shows_the_version_and_the_demo_time_left()
    {
        UserLocalData.CurrentUserRole = "Demo";
        // A demo started 30 hours ago leaves 48 − 30 = 18 hours, which is the text expected below.
        UserLocalData.DemoStartLocal = DateTime.UtcNow - TimeSpan.FromHours(30);
        var window = Start();

        await Click("InfoHelpButton");

        var help = Assert.IsType<HelpView>(Current);
        Assert.Equal("Version 2.0.4", help.FindControl<TextBlock>("VersionText")!.Text);
        Assert.Equal("Demo: 18 Hours Remaining", help.FindControl<TextBlock>("DemoText")!.Text);
        window.Close();
    }

    /// <summary>
    /// Cases: 0 hours used shows two days; 47.5 used (half an hour left) shows "1 Hour" with no
    /// "Remaining"; 49 is past the 48 hours and shows nothing; role None shows a single space;
    /// Lifetime shows nothing.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("Demo", 0, "Demo: 2 Days Remaining")]
    [InlineData("Demo", 47.5, "Demo: 1 Hour")]
    [InlineData("Demo", 49, "")]
    [InlineData("None", 0, " ")]
    [InlineData("Lifetime", 0, "")]
    public void The_demo_time_left_counts_down_48_hours_in_days_then_hours(string role, double hoursUsed, string shown)
    {
        UserLocalData.CurrentUserRole = role;
        UserLocalData.DemoStartLocal = DateTime.UtcNow - TimeSpan.FromHours(hoursUsed);
        // Hosts the view alone in a plain Window, with no MainWindow or navigation, so only the
        // view's own text logic is tested.
        var help = new HelpView();
        var window = new Window { Content = help };
        window.Show();

        Assert.Equal(shown, help.FindControl<TextBlock>("DemoText")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_guide_button_replays_that_tools_slides_with_narration_and_returns_to_the_guides()
    {
        var window = Start();
        await Click("InfoHelpButton");
        await Click("App Guides");
        Assert.IsType<GuidesView>(Current);

        await Click("Classes");
        var slides = Assert.IsType<SlideView>(Current);
        Assert.Equal(NavigationManager.CurrentRoomBank.ClassesSlide, NavigationManager.CurrentRoomState);
        Assert.Equal("1 / 3", slides.FindControl<TextBlock>("SlideFractionText")!.Text);
        // Each slide starts its own narration clip; the clip name follows the slide number, as the
        // check on slide 3 shows.
        Assert.True(SoundManager.Instance.IsSoundPlaying("Classes1A"));

        await Click("Next");
        await Click("Next");
        Assert.Equal("3 / 3", slides.FindControl<TextBlock>("SlideFractionText")!.Text);
        Assert.True(SoundManager.Instance.IsSoundPlaying("Classes3A"));
        await Click("Done");

        Assert.IsType<GuidesView>(Current);
        Assert.Equal(NavigationManager.CurrentRoomBank.Guides, NavigationManager.CurrentRoomState);
        // Viewed flags are keyed by the room's enum name, so finishing the guide marks
        // ClassesSlide as seen.
        Assert.True(UserLocalData.SlideViewedFlags[nameof(NavigationManager.CurrentRoomBank.ClassesSlide)]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task First_tools_visit_asks_where_the_user_comes_from_and_the_intro_runs_once()
    {
        var window = Start();
        // Removed after Start, once the window has loaded the saved data, so the loaded flags
        // cannot put them back.
        UserLocalData.SlideViewedFlags.Remove(nameof(NavigationManager.CurrentRoomBank.ComingFromSlide));
        UserLocalData.SlideViewedFlags.Remove(nameof(NavigationManager.CurrentRoomBank.IntroSlides));

        await Click("ToolsButton");
        Assert.Equal(NavigationManager.CurrentRoomBank.ComingFromSlide, NavigationManager.CurrentRoomState);
        await Click("I'm New!");

        var intro = Assert.IsType<SlideView>(Current);
        Assert.Equal(NavigationManager.CurrentRoomBank.IntroSlides, NavigationManager.CurrentRoomState);
        // The intro's first slide hides Back, since the test asserts it is not visible there.
        Assert.False(intro.FindControl<Button>("BackButton")!.IsVisible);
        await Click("Next");
        await Click("Done");
        Assert.IsType<MainMenuView>(Current);

        // With both flags now set, a second Tools click skips the question and the intro and goes
        // straight to the tool list.
        await Click("ToolsButton");
        Assert.IsType<SelectToolView>(Current);
        Assert.True(UserLocalData.SlideViewedFlags[nameof(NavigationManager.CurrentRoomBank.ComingFromSlide)]);
        Assert.True(UserLocalData.SlideViewedFlags[nameof(NavigationManager.CurrentRoomBank.IntroSlides)]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_sync_choice_shows_how_to_sync_and_its_first_back_returns_to_the_choice()
    {
        var window = Start();
        UserLocalData.SlideViewedFlags.Remove(nameof(NavigationManager.CurrentRoomBank.HowToSyncSlide));
        // Opens the where-do-you-come-from slide directly, with MainMenuView and the MainMenu room
        // as where it leads afterwards, instead of going through the Tools button.
        NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.ComingFromSlide, new MainMenuView(), NavigationManager.CurrentRoomBank.MainMenu), NavigationManager.CurrentRoomBank.ComingFromSlide);
        await Settle();

        await Click("Sync from Mobile!");
        Assert.Equal(NavigationManager.CurrentRoomBank.HowToSyncSlide, NavigationManager.CurrentRoomState);
        await Click("Back");
        Assert.Equal(NavigationManager.CurrentRoomBank.ComingFromSlide, NavigationManager.CurrentRoomState);
        // Going back from the first how-to slide leaves no viewed flag, so the guide still counts
        // as unseen.
        Assert.False(UserLocalData.SlideViewedFlags.ContainsKey(nameof(NavigationManager.CurrentRoomBank.HowToSyncSlide)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Update_check_against_a_local_feed_finds_no_update_and_goes_back()
    {
        // The feed folder holds an empty release list; the stand-in locator makes the app count
        // as installed, as Velopack refuses every check otherwise.
        var feed = Directory.CreateTempSubdirectory().FullName;
        // An empty asset list for the linux channel, so the check finds no release newer than
        // 2.0.4.
        File.WriteAllText(Path.Combine(feed, "releases.linux.json"), "{\"Assets\":[]}");
        Environment.SetEnvironmentVariable("ELDATOR_UPDATE_URL", feed);
        Velopack.VelopackApp.Build().SetLocator(new Velopack.Locators.TestVelopackLocator("eldaTor", "2.0.4", Directory.CreateTempSubdirectory().FullName, null)).Run();
        var window = Start();
        // The outcome of the check shows only in console output, so Console.Out is swapped for a
        // StringWriter here. The finally block puts the console back even when an assertion fails.
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            Click(((MainMenuView)Current).UpdateButton);
            Assert.IsType<FetchingUpdate>(Current);
            Assert.Equal(NavigationManager.CurrentRoomBank.FetchUpdate, NavigationManager.CurrentRoomState);
            // Polls for at most 40 settles while the fetch screen is still shown. At 150 ms or
            // more per settle, that is at least 6 seconds.
            for (int i = 0; i < 40 && NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.FetchUpdate; i++)
                await Settle();
        }
        finally { Console.SetOut(console); }

        Assert.Contains("No updates available.", log.ToString());
        Assert.IsType<MainMenuView>(Current);
        // A direct call afterwards confirms that the service's own flag agrees with what the
        // screen showed.
        await UpdateService.CheckForUpdatesAsyncCall();
        Assert.False(UpdateService.UpdatesAvailable);
        window.Close();
    }

    [AvaloniaFact]
    public void Telemetry_stays_off_without_a_connection_setting()
    {
        // Cleared before Start, so the window is built without a telemetry connection and the
        // private client field stays null.
        Environment.SetEnvironmentVariable("ELDATOR_TELEMETRY_CONNECTION", null);
        var window = Start();

        Assert.Null(typeof(MyApp.Telemetry).GetField("_client", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null));
        window.Close();
    }
}
