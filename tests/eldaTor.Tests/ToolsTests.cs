using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using eldaTor.Views;
using Xunit;

namespace eldaTor.Tests;

/// The Tools menu and its tools, started from the program's main menu and used as a teacher
/// would: tiles, taps, the microphone (a WAV), the cloud stand-in for speech and music.
public class ToolsTests : IClassFixture<CloudStandInFixture>
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the reset runs before each one, ahead of
    /// Start.
    /// </summary>
    public ToolsTests() => ProgramState.Reset();

    /// <summary>
    /// Static, so it outlives a test instance. Tap reads it, and Start closes the window it still
    /// holds.
    /// </summary>
    private static MainWindow _window;

    /// Lets ms pass, and any screen change under way end.
    private static async Task Settle(int ms = 300)
    {
        await Task.Delay(ms);
        while (NavigationManager.IsNavigationBlocked) await Task.Delay(50);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The as cast gives null for any other view, so a wrong screen shows up as a
    /// NullReferenceException at the next member access.
    /// </summary>
    private static T Current<T>() where T : class => NavigationManager.GetCurrentView() as T;

    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// A press and release in the middle of c, as the mouse gives them.
    private static void Tap(Control c, MouseButton button = MouseButton.Left)
    {
        // Uses the window Start created; calling it before Start throws.
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), _window)!.Value;
        _window.MouseDown(p, button);
        _window.MouseUp(p, button);
        Dispatcher.UIThread.RunJobs();
    }

    /// The program started afresh; introSeen false is a brand-new user.
    private static async Task<MainMenuView> Start(bool introSeen = true)
    {
        // Lets a transition from the previous test finish before its window is closed.
        await Settle(0);
        _window?.Close();
        _window = new MainWindow();   // loads the saved data
        _window.Show();
        // Cleared after Show, because showing the window loads the saved flags. With all flags
        // cleared, every tool shows its intro slide on first use.
        UserLocalData.SlideViewedFlags.Clear();
        // Marking the first-time choice as seen makes the Tools button open the tool list
        // directly.
        if (introSeen) UserLocalData.SlideViewedFlags["ComingFromSlide"] = true;
        await Settle(100);
        return Current<MainMenuView>();
    }

    private static async Task<SelectToolView> StartAtToolsMenu()
    {
        Click((await Start()).ToolsButton);
        await Settle();
        return Current<SelectToolView>();
    }

    /// A tile's first use: its intro slide, whose last button runs the tool.
    private static async Task<T> OpenTool<T>(Button tile) where T : class
    {
        Click(tile);
        await Settle();
        // Clicks Next for as long as a slide is current, up to five times, so a slide that never
        // leaves cannot stall the test.
        for (int i = 0; i < 5 && Current<SlideView>() is { } slide; i++)
        {
            Click(slide.NextButton);
            await Settle();
        }
        return Current<T>();
    }

    private static CreatedClasses MakeClass(params string[] names)
    {
        // Six hex digits of a GUID give each class its own name. The new class is taken as the
        // last in the list and made the selected class with nobody absent.
        ClassesManager.AddClass("Class " + Guid.NewGuid().ToString("N")[..6]);
        var cls = ClassesManager.ClassesList.Last();
        foreach (var n in names) cls.AddStudent(n, "");
        ClassesManager.SelectClass(cls.Id);
        ClassesManager.AbsentStudents.Clear();
        return cls;
    }

    /// <summary>
    /// Covers both static and instance fields; pass null as target for statics. A missing field
    /// throws through the null-forgiving operator.
    /// </summary>
    private static T Field<T>(Type type, string name, object? target = null) =>
        (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.GetValue(target)!;

    // ---- the Tools menu ----

    [AvaloniaFact]
    public async Task Tools_menu_opens_after_the_first_time_choice_and_intro()
    {
        var main = await Start(introSeen: false);
        Click(main.ToolsButton);
        await Settle();
        var choice = Current<SlideView>();
        Assert.Equal(NavigationManager.CurrentRoomBank.ComingFromSlide, NavigationManager.CurrentRoomState);
        Click(choice.BackButton);   // "I'm New!" runs the intro, which ends on the main menu
        await Settle();
        // Clicks Next with no limit until no slide remains; the intro ends on the main menu.
        while (Current<SlideView>() is { } intro) { Click(intro.NextButton); await Settle(); }
        Click(Current<MainMenuView>().ToolsButton);
        await Settle();
        Assert.IsType<SelectToolView>(NavigationManager.GetCurrentView());
        Assert.Equal(NavigationManager.CurrentRoomBank.Tools_Use, NavigationManager.CurrentRoomState);
    }

    [AvaloniaFact]
    public async Task Second_use_of_a_paid_tool_without_a_role_asks_to_sign_in()
    {
        var menu = await StartAtToolsMenu();
        UserLocalData.CurrentUserRole = "None";
        // With the intro seen and the role None, this click is a second use, which the gate turns
        // away.
        UserLocalData.SlideViewedFlags["GroupsSlide"] = true;
        Click(menu.GroupsButton);
        await Settle();
        // Signed out it asks to sign in, signed in to pay.
        Assert.Contains(NavigationManager.CurrentRoomState, new[] { NavigationManager.CurrentRoomBank.Login, NavigationManager.CurrentRoomBank.Payments });
    }

    [AvaloniaFact]
    public async Task Badges_show_changed_tools_and_reset_all_clears_them()
    {
        MakeClass("Ada", "Bo");
        TalliesSettings.CurrentGoodTallies = 2;
        // 125 seconds is shown as 2:05 on the tile's label. Tallies show as good | bad: 2 | 0.
        TimeLostSettings.CurrentTimeLost = 125;
        UserLocalData.HasSeenResetMessage = true;
        // Of the two reset messages, only the third is left unseen here, and the test asserts that
        // the reset hint is shown.
        UserLocalData.HasSeenResetMessage3 = false;
        var menu = await StartAtToolsMenu();
        Assert.Equal("2 | 0", menu.TalliesLabel.Text);
        Assert.Equal("2:05", menu.TimeLostLabel.Text);
        Assert.True(menu.ToolResetHintText.IsVisible);

        Click(menu.ResetButton);
        Assert.Equal(0, TalliesSettings.CurrentGoodTallies);
        Assert.Equal(0, TimeLostSettings.CurrentTimeLost);
        Assert.False(menu.TalliesLabelBadge.IsVisible);
        Assert.False(menu.TimeLostLabelBadge.IsVisible);
    }

    [AvaloniaFact]
    public async Task Right_click_or_hold_resets_one_tool_and_retires_the_hint()
    {
        MakeClass("Ada");
        NoiseMeterSettings.CurrentNoiseMarks = 3;
        TalliesSettings.CurrentBadTallies = 1;
        UserLocalData.HasSeenResetMessage3 = false;
        var menu = await StartAtToolsMenu();
        // A right click resets just the noise meter. The unchanged bad tally shows the other tools
        // keep their counts.
        Tap(menu.NoiseMeterButton, MouseButton.Right);
        Assert.Equal(0, NoiseMeterSettings.CurrentNoiseMarks);
        Assert.Equal(1, TalliesSettings.CurrentBadTallies);
        Assert.True(UserLocalData.HasSeenResetMessage3);

        // Holding a tile resets its tool too, and the release does not open it.
        var p = menu.TalliesButton.TranslatePoint(new Point(20, 20), _window)!.Value;
        _window.MouseDown(p, MouseButton.Left);
        await Settle(500);
        _window.MouseUp(p, MouseButton.Left);
        await Settle();
        Assert.Equal(0, TalliesSettings.CurrentBadTallies);
        Assert.Same(menu, NavigationManager.GetCurrentView());
    }

    [AvaloniaFact]
    public async Task Idle_tools_menu_switches_to_the_classroom_display()
    {
        ScreenDisplaySettings.AutoAppear = "After 30 Seconds";
        var menu = await StartAtToolsMenu();
        var timer = Field<DispatcherTimer>(typeof(SelectToolView), "_autoAppearTimer", menu);
        Assert.Equal(TimeSpan.FromSeconds(30), timer.Interval);
        // Only the interval is shortened; reading it first confirms the setting gave 30 seconds.
        timer.Interval = TimeSpan.FromMilliseconds(10);   // the 30 idle seconds pass
        await Settle(1500);   // and the fade ends
        Assert.IsType<DisplayClockRoutinesView>(NavigationManager.GetCurrentView());
        ScreenDisplaySettings.AutoAppear = "Off";
    }

    // ---- the tools ----

    [AvaloniaFact]
    public async Task Timer_counts_down_one_increment_aloud_and_rings_at_the_end()
    {
        TimerSettings.Increment = TimerSettings.IncrementOptions._5Seconds;
        TimerSettings.StopWatch = TimerSettings.StopWatchOptions.Off;
        TimerSettings.VocalCountdown = TimerSettings.VocalCountdownOptions.On;
        TimerSettings.Sound = TimerSettings.SoundOptions.Piano;
        SoundManager.Instance.StopAllSounds();
        var menu = await StartAtToolsMenu();
        var timer = await OpenTool<TimerView>(menu.TimerButton);
        // Opening counts as one tap of 5 s. After the one-second wait for more taps, about 1.3 s
        // of the 5 s have run, hence 0:04 or 0:03.
        await Settle(2300);   // a second's wait for more taps, then it runs
        Assert.True(timer.IsTimeRunning);
        Assert.Contains(timer.TimerLabel.Text, new[] { "0:04", "0:03" });
        // By now the 5 s have run out. The spoken countdown and the Piano alert are still playing,
        // and the timer has gone back to the tool list.
        await Settle(4000);
        Assert.True(SoundManager.Instance.IsSoundPlaying("countdown1"));
        Assert.True(SoundManager.Instance.IsSoundPlaying("Piano"));   // Sounds/Alerts/Piano.mp3
        Assert.IsType<SelectToolView>(NavigationManager.GetCurrentView());
    }

    [AvaloniaFact]
    public async Task Timer_in_stopwatch_mode_counts_up_until_tapped()
    {
        TimerSettings.StopWatch = TimerSettings.StopWatchOptions.On;
        var menu = await StartAtToolsMenu();
        var timer = await OpenTool<TimerView>(menu.TimerButton);
        // About 0.8 s of counting follows the one-second wait. The label may read 0:01 to 0:03
        // depending on timing.
        await Settle(1800);
        timer.ClickAction();   // freezes
        string shown = timer.TimerLabel.Text;
        Assert.Matches("^0:0[1-3]$", shown);
        await Settle(1100);
        Assert.Equal(shown, timer.TimerLabel.Text);
        TimerSettings.StopWatch = TimerSettings.StopWatchOptions.Off;
        // Stopwatch is switched off again first, then a second tap leaves the frozen timer.
        timer.ClickAction();
        await Settle();
    }

    [AvaloniaFact]
    public async Task Sticks_names_a_present_student_of_the_active_class_aloud()
    {
        MakeClass("Ada", "Bo");
        SticksSettings.Voice = SticksSettings.VoiceOptions.On;
        var menu = await StartAtToolsMenu();
        // Opens today's attendance list for the selected class; tapping a name marks that student
        // absent.
        Click(menu.AbsentButton);   // today's attendance: Ada is away
        await Settle();
        Tap(Current<ListView>().CustomCellContainer.Children.First(c => c.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Ada")));
        Assert.Equal("Ada", ClassesManager.AbsentStudents.Single().Name);
        await NavigationManager.NavigateBackAsync();
        await Settle();
        var sticks = await OpenTool<SticksView>(menu.SticksButton);
        await Settle(300);
        // With Ada absent, Bo is the only stick left to draw.
        Assert.Contains("Bo", new[] { sticks.NameA.Text, sticks.NameB.Text });
        Assert.DoesNotContain("Ada", new[] { sticks.NameA.Text, sticks.NameB.Text });
        // The name is spoken from the speech service's clip, kept in the cache.
        Assert.True(TextToSpeechManager.Instance.HasCachedMp3("Bo"));
        // The clip for "Bo" must exist exactly once in the speech cache under the test data
        // folder, and be preloaded for playback.
        var clip = Directory.GetFiles(Path.Combine(TestApp.DataHome, "864914998", "TTSCache"), "tts_Bo_*.mp3").Single();
        Assert.True(SoundManager.Instance.IsSoundPreloaded(clip));
        // After showing the name, Sticks goes back to the tool list by itself.
        await Settle(2000);
        Assert.IsType<SelectToolView>(NavigationManager.GetCurrentView());
    }

    [AvaloniaFact]
    public async Task Sticks_jar_empties_then_refills_unless_always_full()
    {
        MakeClass("Bo");
        SticksSettings.Voice = SticksSettings.VoiceOptions.Off;
        SticksSettings.TrueRandom = SticksSettings.TrueRandomOptions.Off;   // "Jar Always Full": Off
        // Fills the jar. Opening the tool draws one stick, so with one student the jar is empty
        // afterwards.
        SticksSettings.ResetSticks();
        var menu = await StartAtToolsMenu();
        var sticks = await OpenTool<SticksView>(menu.SticksButton);
        await Settle(300);
        Assert.Empty(SticksSettings.CurrentSticks);
        sticks.ClickAction();
        await Settle(300);
        // Tapping with the jar empty shows "Resetting" and refills it with every present student.
        Assert.Contains("Resetting", new[] { sticks.NameA.Text, sticks.NameB.Text });
        Assert.Equal(new[] { "Bo" }, SticksSettings.CurrentSticks);
        SticksSettings.TrueRandom = SticksSettings.TrueRandomOptions.On;
        // With the jar always full, a draw takes nothing out, so Bo stays in.
        sticks.ClickAction();
        Assert.Equal(new[] { "Bo" }, SticksSettings.CurrentSticks);
        await Settle(2200);
    }

    [AvaloniaFact]
    public async Task Groups_avoid_unwanted_pairs_and_leave_out_absentees()
    {
        var cls = MakeClass("Ada", "Bo", "Cy", "Di", "Ed", "Flo", "Gus");
        var s = cls.Students;
        // Gus is absent, which leaves six present students for three pairs.
        ClassesManager.AbsentStudents.Add(s[6]);
        // Only {Ada, Di}, {Bo, Ed}, {Cy, Flo} keeps every listed set apart.
        foreach (var set in new[] { new[] { 0, 1, 2 }, new[] { 3, 4, 5 }, new[] { 0, 4 }, new[] { 0, 5 }, new[] { 1, 5 } })
        {
            var pair = new UnwantedPair("apart");
            foreach (int i in set) pair.Students.Add(s[i]);
            cls.AddUnwantedPair(pair);
        }
        GroupsSettings.Voice = GroupsSettings.VoiceOptions.Off;
        var menu = await StartAtToolsMenu();
        var groups = await OpenTool<GroupsView>(menu.GroupsButton);
        await Settle(1500);   // opening counts as one tap: groups of 2, shown a second later
        Click(groups.ShowAllButton);
        await Settle(200);
        // Each card's names are sorted and joined, empty borders are dropped, and the cards are
        // sorted too, so the check does not depend on layout order.
        var cards = groups.GroupDisplayPanel.GetVisualDescendants().OfType<Border>()
            .Select(b => string.Join(",", b.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Order()))
            .Where(t => t.Length > 0).Order().ToList();
        Assert.Equal(new[] { "Ada,Di", "Bo,Ed", "Cy,Flo" }, cards);
        groups.ClickAction();
        await Settle();
    }

    [AvaloniaFact]
    public async Task Groups_that_cannot_avoid_a_pair_say_so()
    {
        var cls = MakeClass("Ada", "Bo");
        var pair = new UnwantedPair("apart");
        // Ada and Bo must stay apart, yet they are the only two students, so no pairing exists.
        pair.Students.AddRange(cls.Students);
        cls.AddUnwantedPair(pair);
        var menu = await StartAtToolsMenu();
        var groups = await OpenTool<GroupsView>(menu.GroupsButton);
        await Settle(1500);
        Assert.StartsWith("Unable to form groups.", groups.GroupDisplayPanel.Children.OfType<TextBlock>().Single().Text);
        // The first button other than Show All is taken as the view's back button.
        Click(groups.GetLogicalDescendants().OfType<Button>().First(b => b != groups.ShowAllButton));   // back
        await Settle();
    }

    [AvaloniaFact]
    public async Task Tallies_tap_on_the_star_adds_a_good_tally_to_the_class()
    {
        MakeClass("Ada");
        TalliesSettings.Mode = TalliesSettings.ModeOptions.Both;
        var menu = await StartAtToolsMenu();
        var tallies = await OpenTool<TalliesView>(menu.TalliesButton);
        // Taps the first child of the good-tally panel (the star shown in Both mode) through hit
        // testing, as a mouse would.
        Tap(tallies.GoodTallyButton.Children[0]);
        await Settle(100);
        Assert.Equal(1, TalliesSettings.CurrentGoodTallies);
        Assert.Equal("1", tallies.GoodTallyLabel.Text);
        // The view returns to the tool list by itself, and the tile then shows the new count.
        await Settle(1600);
        Assert.Equal("1 | 0", Current<SelectToolView>().TalliesLabel.Text);
    }

    [AvaloniaFact]
    public async Task Time_lost_counts_seconds_until_tapped_again()
    {
        MakeClass("Ada");
        var menu = await StartAtToolsMenu();
        var view = await OpenTool<TimeLostView>(menu.TimeLostButton);
        // About 1.3 s of counting after the one-second wait, so 1 to 3 seconds are recorded.
        await Settle(2300);
        view.ClickAction();
        int lost = TimeLostSettings.CurrentTimeLost;
        Assert.InRange(lost, 1, 3);
        await Settle(1500);
        // The count is fixed once tapped, even though the view is still waiting to leave.
        Assert.Equal(lost, TimeLostSettings.CurrentTimeLost);
        Assert.IsType<SelectToolView>(NavigationManager.GetCurrentView());
    }

    [AvaloniaFact]
    public async Task Hearts_lose_one_on_opening_and_replenish_after_the_interval()
    {
        HeartsSettings.Amount = HeartsSettings.AmountOptions._3;
        HeartsSettings.AutoReplenish = HeartsSettings.AutoReplenishOptions._30Seconds;
        MakeClass("Ada");
        var menu = await StartAtToolsMenu();
        await OpenTool<HeartsView>(menu.HeartsButton);
        // Opening the tool takes one heart: 3 becomes 2.
        Assert.Equal(2, HeartsSettings.CurrentAmountOfHearts);   // of 3
        var timer = Field<System.Timers.Timer>(typeof(HeartsSettings), "_replenishTimer");
        Assert.Equal(30000, timer.Interval);
        // A static System.Timers.Timer read by reflection. A 1 ms interval makes the refill happen
        // almost at once.
        timer.Interval = 1;   // the 30 seconds pass
        await Settle(1600);
        Assert.Equal(3, HeartsSettings.CurrentAmountOfHearts);
        Assert.IsType<SelectToolView>(NavigationManager.GetCurrentView());
    }

    [AvaloniaFact]
    public async Task Noise_meter_reads_the_microphone_and_marks_noise_over_the_threshold()
    {
        string wav = Path.Combine(TestApp.DataHome, "loud.wav");
        using (var w = new BinaryWriter(File.Create(wav)))   // 1 s of a 1 kHz tone, 16 kHz mono
        {
            // The data size is 16000 samples × 2 bytes = 32000, and the RIFF size is 36 + 32000.
            w.Write("RIFF"u8); w.Write(36 + 32000); w.Write("WAVE"u8); w.Write("fmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(32000);
            // A 1 kHz sine at 16 kHz repeats every 16 samples, with a peak of 16000, about half of
            // full scale.
            for (int i = 0; i < 16000; i++) w.Write((short)(16000 * Math.Sin(2 * Math.PI * 1000 * i / 16000)));
        }
        Environment.SetEnvironmentVariable("ELDATOR_BASS_RECORD_WAV", wav);
        try
        {
            MakeClass("Ada");
            NoiseMeterSettings.Threshold = 40;
            NoiseMeterSettings.Buffer = NoiseMeterSettings.BufferOptions._Off;
            var menu = await StartAtToolsMenu();
            var view = await OpenTool<NoiseMeterView>(menu.NoiseMeterButton);
            await Settle(1500);
            // The loud tone must lift the bar over the threshold of 40 and add exactly one noise
            // mark.
            Assert.True(view.NoiseProgressBar.Value > 40);
            Assert.Equal(1, NoiseMeterSettings.CurrentNoiseMarks);
            view.ClickAction();
            await Settle();
        }
        finally { Environment.SetEnvironmentVariable("ELDATOR_BASS_RECORD_WAV", null); }
    }

    [AvaloniaFact]
    public async Task Music_box_plays_a_mood_track_from_cloud_storage()
    {
        var menu = await StartAtToolsMenu();
        var view = await OpenTool<MusicBoxView>(menu.MusicBoxButton);
        // One second earlier than now, so a file written in this same second still counts as new.
        DateTime before = DateTime.UtcNow.AddSeconds(-1);
        Tap(view.FindControl<Image>("FolkIcon"));
        await Settle(1500);
        Assert.Equal("Folk", MusicBoxSettings.CurrentPlaying);
        // The downloaded track lands in the system temp folder under a name containing "_folk_".
        Assert.Contains(Directory.GetFiles(Path.GetTempPath(), "*_folk_*.mp3"), f => File.GetLastWriteTimeUtc(f) > before);
        Assert.False(view.OfflineBanner.IsVisible);
        // While music plays, the tool list's Music Box tile shows a note.
        Assert.Equal("♪", Current<SelectToolView>().MusicBoxLabel.Text);
        Click(Current<SelectToolView>().BackButton);   // leaving the menu stops the music
        await Settle();
        Assert.Equal("", MusicBoxSettings.CurrentPlaying);
    }

    [AvaloniaFact]
    public async Task Music_box_without_network_says_it_needs_internet()
    {
        var menu = await StartAtToolsMenu();
        string cloud = Environment.GetEnvironmentVariable("ELDATOR_CLOUD_URL");
        Environment.SetEnvironmentVariable("ELDATOR_CLOUD_URL", "http://127.0.0.1:9");   // nothing listens there
        try
        {
            var view = await OpenTool<MusicBoxView>(menu.MusicBoxButton);
            await Settle(900);
            Assert.True(view.OfflineBanner.IsVisible);
            Assert.Equal("Internet is needed to play music.", view.OfflineBannerText.Text);
            // The first button in the view's logical tree is taken as its back button.
            Click(view.GetLogicalDescendants().OfType<Button>().First());   // back
            await Settle();
        }
        finally { Environment.SetEnvironmentVariable("ELDATOR_CLOUD_URL", cloud); }
    }

    [AvaloniaTheory]
    [InlineData("Option1Icon", typeof(BrainBreakMindfulnessView))]
    [InlineData("Option2Icon", typeof(BrainBreakMovementView))]
    [InlineData("Option3Icon", typeof(StormView))]
    public async Task Brain_break_icons_open_their_activity(string icon, Type activity)
    {
        var menu = await StartAtToolsMenu();
        var view = await OpenTool<BrainBreakView>(menu.BrainBreaksButton);
        Tap(view.FindControl<Image>(icon));
        await Settle(600);
        var current = NavigationManager.GetCurrentView();
        Assert.IsType(activity, current);
        // Each activity is a different view type, so its ClickAction is found and called by
        // reflection.
        activity.GetMethod("ClickAction")!.Invoke(current, null);   // a tap ends it
        await Settle();
        Assert.IsType<SelectToolView>(NavigationManager.GetCurrentView());
    }

    [AvaloniaFact]
    public async Task Tool_settings_tiles_open_each_tools_settings_and_store_a_choice()
    {
        Click((await Start()).SettingsButton);
        await Settle();
        Click(Current<SettingsView>().GetLogicalDescendants().OfType<Button>()
            .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Tool\nSettings")));
        await Settle();
        var menu = Current<SelectToolView>();
        Assert.Equal(NavigationManager.CurrentRoomBank.ToolSettings, NavigationManager.CurrentRoomState);
        // In tool-settings mode the tool list hides its reset button.
        Assert.False(menu.ResetButtonShell.IsVisible);

        var tools = new (Button Tile, Func<List<(string Setting, string Value)>> Settings)[]
        {
            (menu.TimerButton, TimerSettings.GetAllSettingsWithCurrentValues),
            (menu.SticksButton, SticksSettings.GetAllSettingsWithCurrentValues),
            (menu.GroupsButton, GroupsSettings.GetAllSettingsWithCurrentValues),
            (menu.TalliesButton, TalliesSettings.GetAllSettingsWithCurrentValues),
            (menu.TimeLostButton, TimeLostSettings.GetAllSettingsWithCurrentValues),
            (menu.HeartsButton, HeartsSettings.GetAllSettingsWithCurrentValues),
            (menu.NoiseMeterButton, NoiseMeterSettings.GetAllSettingsWithCurrentValues),
            (menu.MusicBoxButton, MusicBoxSettings.GetAllSettingsWithCurrentValues),
            (menu.BrainBreaksButton, BrainBreakSettings.GetAllSettingsWithCurrentValues),
        };
        foreach (var (tile, settings) in tools)
        {
            var list = await OpenTool<ListView>(tile);
            var cells = list.CustomCellContainer.Children.OfType<Button>().ToList();
            // Each tool's settings list shows one cell per setting returned by that tool's
            // GetAllSettingsWithCurrentValues.
            Assert.Equal(settings().Count, cells.Count);
            Click(cells.Last());   // its last setting's options
            await Settle();
            var option = Current<ListView>().CustomCellContainer.Children.OfType<Button>()
                .Select(b => (Button: b, Text: ((TextBlock)b.Content).Text)).First(o => o.Text != settings().Last().Value);
            Click(option.Button);
            await Settle();
            Assert.Equal(option.Text, settings().Last().Value);
            await NavigationManager.NavigateBackAsync();
            await Settle();
            // Going back returns to the same tool list instance before the next tile is tried.
            Assert.Same(menu, NavigationManager.GetCurrentView());
        }
    }
}
