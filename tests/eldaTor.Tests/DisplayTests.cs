/*
 * Drives the classroom display, the hall-pass flow, the behaviour and hall-pass log views and the
 * settings rooms in a headless Avalonia window, then checks the visible text and the static state
 * those views write. xUnit builds a new instance for each test, so the constructor resets
 * ProgramState first. Start then opens a fresh MainWindow and puts routines, active passes and
 * hall-pass settings into a known shape. Helpers navigate through NavigationManager and wait by
 * pumping the dispatcher until the expected view is loaded and navigation is unblocked. Hall-pass
 * timing is checked by moving a pass's start time back rather than by waiting.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using eldaTor.Views;
using Xunit;

namespace eldaTor.Tests;

// Classroom display, hall pass, behaviour and hall-pass logs, and their settings rooms.
public class DisplayTests : IClassFixture<CloudStandInFixture>
{
    public DisplayTests() => ProgramState.Reset();

    /// <summary>
    /// Static so the next test's Start can close this window, since the field outlives the test
    /// instance that opened it.
    /// </summary>
    private static MainWindow? _window;

    private static MainWindow Start()
    {
        _window?.Close(); // the last test's window, with the display's timers
        var window = _window = new MainWindow();
        window.Show();
        // The defaults below are written after the window's queued jobs have run, so they replace
        // anything those jobs set.
        Dispatcher.UIThread.RunJobs();
        RoutinesManager.RoutineList.Clear();
        UserLocalData.ActiveHallPasses = new();
        (HallPassSettings.MaxStudents, HallPassSettings.Queue, HallPassSettings.Bypass) = (2, "Off", "On");
        (HallPassSettings.BathroomDailyLimit, HallPassSettings.First_Warning, HallPassSettings.Second_Warning) = ("Off", "5", "10");
        return window;
    }

    // Runs the UI loop (the views animate with Task.Delay) until the condition holds or time is up.
    private static async Task Settle(int ms, Func<bool>? until = null)
    {
        // The condition is checked before each 10 ms wait. With a null condition, `until?.Invoke()
        // != true` is true, so the loop runs for the whole time, which makes Settle(150) a plain
        // 150 ms pump.
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end && until?.Invoke() != true) { await Task.Delay(10); Dispatcher.UIThread.RunJobs(); }
        // One last pump after the loop, even on timeout, so the caller's asserts see any work that
        // was queued during the final wait.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Read fresh on each access, so it follows navigation while a wait is in progress.
    /// </summary>
    private static UserControl Current => NavigationManager.GetCurrentView();

    private static async Task<T> Open<T>(UserControl view, NavigationManager.CurrentRoomBank room) where T : UserControl
    {
        NavigationManager.NavigateViews(view, room, false);
        return await Await<T>();
    }

    private static async Task<T> Await<T>() where T : UserControl
    {
        // Waits up to 5 s for a loaded view of type T with navigation unblocked, then 150 ms more.
        // If the wait timed out on another view, IsType fails the test with the type that was
        // actually found.
        await Settle(5000, () => Current is T { IsLoaded: true } && !NavigationManager.IsNavigationBlocked);
        await Settle(150);
        return Assert.IsType<T>(Current);
    }

    /// <summary>
    /// Raises the routed Click event directly, with no pointer input, so layout and position don't
    /// matter. A missing name throws at the `!`.
    /// </summary>
    private static void Click(Control root, string name) =>
        root.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // Clicks the visible button that shows this text (settings cells, menu tiles, toggles) and
    // lets any navigation it starts finish.
    private static async Task ClickText(Control root, string text)
    {
        // Matches either a button whose Content is the text or one with a descendant TextBlock
        // showing it, such as "Behavior &\nHall Pass Logs". On duplicates the first in logical
        // order wins, and with no match First throws.
        root.GetLogicalDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible &&
            (Equals(b.Content, text) || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text)))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle(150);
        // The first 150 ms lets any navigation the click starts begin and block. The second wait
        // then lasts until it unblocks.
        await Settle(5000, () => !NavigationManager.IsNavigationBlocked);
    }

    private static async Task Tap(Window window, Control c)
    {
        await Settle(100); // lets a re-rendered cell be laid out
        // The control's centre in window coordinates; for a 200×80 cell that is (100, 40) in cell
        // space. The point is null when the control isn't in the window's tree, and .Value then
        // throws.
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;
        // A real press and release at that point goes through hit testing, so it reaches whatever
        // is drawn on top there.
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// List cells are Borders tagged with the list's name, such as "StudentPickerCell" or
    /// "ActiveHallPassCell". The cell is picked by the text inside it, and First throws when none
    /// matches.
    /// </summary>
    private static Control Cell(Control root, string tag, string text) =>
        root.GetVisualDescendants().OfType<Border>()
            .First(b => Equals(b.Tag, tag) && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    private static CreatedClasses NewClass(params string[] students)
    {
        // The name comes from the current count ("Room 0", then "Room 1"), so each call adds a
        // distinct class. The last entry is then taken as the one just added.
        ClassesManager.AddClass("Room " + ClassesManager.ClassesList.Count);
        var cls = ClassesManager.ClassesList.Last();
        foreach (var name in students) cls.AddStudent(name, "");
        ClassesManager.SelectClass(cls.Id);
        return cls;
    }

    // The display's hall-pass button, through the paywall slide's first-use path, to the picker.
    private static async Task<DisplayClockRoutinesView> OpenPicker(DisplayClockRoutinesView display)
    {
        // With the flag removed the paywall slide shows on every call. The four Next clicks step
        // through it, and the wait ends once the picker overlay has fully faded in.
        UserLocalData.SlideViewedFlags.Remove("HallpassSlide");
        Click(display, "HallPassButton");
        var slide = await Await<SlideView>();
        for (int i = 0; i < 4; i++) { Click(slide, "NextButton"); await Settle(100); }
        await Settle(5000, () => (Current as DisplayClockRoutinesView)?.FindControl<Grid>("HallPassOverlay")!.Opacity == 1);
        return Assert.IsType<DisplayClockRoutinesView>(Current);
    }

    private static async Task TapAndSettle(Window window, DisplayClockRoutinesView display, string tag, string text)
    {
        await Tap(window, Cell(display, tag, text));
        // Waits until the main layout is visible and fully opaque again, meaning the picker has
        // closed and the display is back.
        await Settle(5000, () => display.FindControl<Grid>("MainLayout")!.IsVisible && display.FindControl<Grid>("MainLayout")!.Opacity == 1);
        await Settle(200);
    }

    // Moves a running pass (and its history record) back in time, as if minutes had passed.
    private static UserLocalData.ActiveHallPassData Age(CreatedClasses cls, string student, double minutes)
    {
        // Single throws if the student has no pass or more than one. The pass and its history
        // record get the same start, so a later return measures from it; passing 3 gives a pass
        // that reads as three minutes old.
        var pass = UserLocalData.ActiveHallPasses.Single(p => p.StudentName == student);
        pass.StartedUtc = cls.HallPassHistory.Single(r => r.Id == pass.Id).StartedUtc = DateTime.UtcNow.AddMinutes(-minutes);
        return pass;
    }

    /// <summary>
    /// Hidden text blocks are skipped, so the asserts see only what is on screen.
    /// </summary>
    private static List<string?> Texts(Control root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    [AvaloniaFact]
    public async Task Display_shows_todays_routines_and_follows_the_scheduler()
    {
        var window = Start();
        var today = new List<DayOfWeek> { DateTime.Now.DayOfWeek };
        // One routine began five minutes ago and one starts in thirty, both on today's weekday
        // only.
        RoutinesManager.CreateRoutine("Math Block", DateTime.Now.TimeOfDay - TimeSpan.FromMinutes(5), today, new(), false, false, null!);
        RoutinesManager.CreateRoutine("Recess", DateTime.Now.TimeOfDay + TimeSpan.FromMinutes(30), today, new(), false, false, null!);
        var tools = await Open<SelectToolView>(new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use);

        Click(tools, "RoutineDisplayButton");
        var display = await Await<DisplayClockRoutinesView>();
        Assert.Equal(NavigationManager.CurrentRoomBank.displayScreenTool, NavigationManager.CurrentRoomState);
        Assert.Contains(DateTime.Now.ToString("dddd, MMMM d"), Texts(display));
        // Intersect keeps the display's order and drops the other texts, so this checks both which
        // routines show and their order. "Reading" doesn't exist yet, so it must be absent.
        Assert.Equal(["Math Block", "Recess"], Texts(display).Intersect(["Math Block", "Recess", "Reading"]));
        // The progress bar has no name and is found by its shape: a grid with two star columns
        // whose first weight is the share of time left.
        var bar = display.FindControl<StackPanel>("CurrentRoutinePanel")!.GetVisualDescendants().OfType<Grid>()
            .First(g => g.ColumnDefinitions.Count == 2 && g.ColumnDefinitions.All(c => c.Width.IsStar));
        Assert.InRange(bar.ColumnDefinitions[0].Width.Value, 0.8, 0.9); // 30 of 35 minutes left

        // The scheduler starts a routine: the display moves on to it.
        var reading = RoutinesManager.CreateRoutine("Reading", DateTime.Now.TimeOfDay - TimeSpan.FromMinutes(1), today, new(), false, false, null!);
        // Reads the scheduler's private static RoutineStarted delegate by reflection and calls it,
        // just as the scheduler does when a routine starts, without waiting for the clock.
        var started = (Action<RoutinesManager.CreatedWeeklyRoutine>)typeof(RoutineScheduler)
            .GetField("RoutineStarted", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        started(reading);
        await Settle(5000, () => Texts(display).Contains("Reading"));
        await Settle(5000, () => display.FindControl<ScrollViewer>("FutureRoutinesScroll")!.Opacity == 1); // fade-in done
        // Math Block, now past, has dropped off, and the new current routine leads.
        Assert.Equal(["Reading", "Recess"], Texts(display).Intersect(["Math Block", "Recess", "Reading"]));

        // A tap on the current routine opens the list of all of today's routines.
        await Tap(window, Cell(display, "RoutineCell", "Reading"));
        await Settle(3000, () => Texts(display).Contains("Math Block"));
        // After the tap, all three of today's routines show in time order.
        Assert.Equal(["Math Block", "Reading", "Recess"], Texts(display).Intersect(["Math Block", "Recess", "Reading"]));
    }

    [AvaloniaFact]
    public async Task Hall_pass_runs_from_start_to_return_and_lands_in_history()
    {
        var window = Start();
        var cls = NewClass("Ava", "Ben");
        // Opens the display directly, then goes through the slide to the student picker.
        var display = await OpenPicker(await Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool));

        // The pass type is picked before the student; the pass then carries it, as the next
        // asserts check.
        await ClickText(display, "Water");
        await TapAndSettle(window, display, "StudentPickerCell", "Ava");
        var pass = Assert.Single(UserLocalData.ActiveHallPasses);
        Assert.Equal(("Ava", "Water"), (pass.StudentName, pass.PassType));
        Assert.Contains("(Water)", Texts(display));

        // A return within 10 s counts as a mistaken tap, so three minutes pass first.
        Age(cls, "Ava", 3);
        // Tapping the running pass's cell returns it.
        await Tap(window, Cell(display, "ActiveHallPassCell", "Ava"));
        await Settle(5000, () => UserLocalData.ActiveHallPasses.Count == 0);
        var record = Assert.Single(cls.HallPassHistory);
        Assert.Equal(("Ava", "Water"), (record.StudentName, record.PassType));
        // The trip's length is about the three minutes set by Age, within ±0.1 minute.
        Assert.InRange(record.ReturnedUtc!.Value - record.StartedUtc, TimeSpan.FromMinutes(2.9), TimeSpan.FromMinutes(3.1));
    }

    [AvaloniaFact]
    public async Task Queue_holds_a_student_while_the_maximum_is_out_and_calls_them_when_a_pass_returns()
    {
        var window = Start();
        // Speech reads the stand-in's address when first used; an earlier test may have used it without.
        typeof(TextToSpeechManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        (HallPassSettings.MaxStudents, HallPassSettings.Queue) = (1, "On");
        // Max 1 and queue on, so a second student can't go out while Ava is out.
        var cls = NewClass("Ava", "Zed");
        var display = await OpenPicker(await Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool));
        await TapAndSettle(window, display, "StudentPickerCell", "Ava");

        // Reopens the picker for Zed. With one student already out he is queued, so only Ava's
        // pass is active.
        display = await OpenPicker(display);
        await TapAndSettle(window, display, "StudentPickerCell", "Zed");
        Assert.Equal(["Ava"], UserLocalData.ActiveHallPasses.Select(p => p.StudentName));

        Age(cls, "Ava", 3);
        await Tap(window, Cell(display, "ActiveHallPassCell", "Ava"));
        // Ava's return frees the single slot, and the first in the queue is marked as ready.
        await Settle(3000, () => Texts(display).Contains("(Hallpass Ready)"));
        Assert.Contains("(Hallpass Ready)", Texts(display));
        // The called student's name is spoken: its speech clip is fetched and played.
        var clips = Directory.CreateDirectory(Path.Combine(TestApp.DataHome, "864914998", "TTSCache"));
        // Empty when no clip has been written yet, so the wait keeps polling until a file for Zed
        // exists and is preloaded.
        string SpokenClip() => clips.GetFiles("tts_Zed_*").FirstOrDefault()?.FullName ?? "";
        await Settle(8000, () => SoundManager.Instance.IsSoundPreloaded(SpokenClip()));
        Assert.True(SoundManager.Instance.IsSoundPreloaded(SpokenClip()));

        // Tapping the ready student in the queue starts his pass.
        await Tap(window, Cell(display, "HallPassQueueCell", "Zed"));
        await Settle(2000, () => UserLocalData.ActiveHallPasses.Any());
        Assert.Equal(["Zed"], UserLocalData.ActiveHallPasses.Select(p => p.StudentName));
    }

    [AvaloniaFact]
    public async Task Daily_limit_blocks_a_bathroom_pass_until_a_second_tap_confirms_the_bypass()
    {
        var window = Start();
        // At most one bathroom trip a day.
        HallPassSettings.BathroomDailyLimit = "1";
        var cls = NewClass("Ava", "Ben");
        int ava = cls.Students[0].Id;
        // A finished bathroom trip from an hour ago uses up today's limit before the picker opens.
        var trip = ClassesManager.StartHallPassHistory(Guid.Empty, cls.Id, ava, "Ava", "Bathroom", DateTime.UtcNow.AddHours(-1));
        ClassesManager.CompleteHallPassHistory(cls.Id, trip, DateTime.UtcNow.AddMinutes(-55));
        var display = await OpenPicker(await Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool));
        // The picker marks Ava's cell with a second line instead of hiding her.
        Assert.Contains("Ava\nDaily Limit", Texts(display));

        // The first tap only offers a Bypass choice and starts no pass.
        await Tap(window, Cell(display, "StudentPickerCell", "Ava\nDaily Limit"));
        await Settle(300);
        Assert.Contains("Bypass", Texts(display));
        Assert.Empty(UserLocalData.ActiveHallPasses);

        // Confirming starts the pass. The active pass and the history record are labelled
        // differently, as the two asserts show.
        await TapAndSettle(window, display, "StudentPickerCell", "Bypass");
        Assert.Equal("Bypass: Bathroom", Assert.Single(UserLocalData.ActiveHallPasses).PassType);
        Assert.Equal("Bathroom (Bypassed)", cls.HallPassHistory.Last().PassType);
    }

    [AvaloniaFact]
    public async Task Warnings_come_at_their_set_times_and_the_pass_ends_a_minute_after_the_second()
    {
        var window = Start();
        (HallPassSettings.First_Warning, HallPassSettings.Second_Warning) = ("2 Minutes", "4 Minutes");
        var cls = NewClass("Ava");
        var display = await OpenPicker(await Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool));
        await TapAndSettle(window, display, "StudentPickerCell", "Ava");

        // At three minutes the pass is past the first warning (2) and short of the second (4). The
        // flags are named for five and ten minutes but follow whatever times are set.
        var pass = Age(cls, "Ava", 3);
        await Settle(300);
        Assert.Equal((true, false), (pass.FiveMinuteWarningPlayed, pass.TenMinuteSoundPlayed));

        // At 5.5 minutes the pass is past the second warning plus one minute, so it ends by
        // itself. The record's length shows the end is stamped at the moment it was noticed, about
        // 5.5 minutes, not at 5.
        Age(cls, "Ava", 5.5);
        await Settle(2000, () => UserLocalData.ActiveHallPasses.Count == 0);
        Assert.Empty(UserLocalData.ActiveHallPasses);
        var record = cls.HallPassHistory.Single();
        Assert.InRange(record.ReturnedUtc!.Value - record.StartedUtc, TimeSpan.FromMinutes(5.4), TimeSpan.FromMinutes(5.6));
    }

    private static async Task<BehaviorHallPassDataView> OpenLogs(string button)
    {
        // The logs are reached as a user would: Help, then the logs tile, then the data button.
        var help = await Open<HelpView>(new HelpView(), NavigationManager.CurrentRoomBank.Info);
        await ClickText(help, "Behavior &\nHall Pass Logs");
        var logs = await Await<BehaviorHallPassLogsView>();
        await ClickText(logs, button);
        return await Await<BehaviorHallPassDataView>();
    }

    [AvaloniaFact]
    public async Task Hall_pass_logs_sum_the_trips_by_period_and_by_student()
    {
        Start();
        var cls = NewClass("Ava", "Ben");
        // A finished four-minute Water trip, so the totals read one trip and "4m 0s".
        var trip = ClassesManager.StartHallPassHistory(Guid.Empty, cls.Id, cls.Students[0].Id, "Ava", "Water", DateTime.UtcNow.AddMinutes(-5));
        ClassesManager.CompleteHallPassHistory(cls.Id, trip, DateTime.UtcNow.AddMinutes(-1));
        var view = await OpenLogs("Hall Pass\nData");
        string Amount() => view.FindControl<TextBlock>("HallPassAmountValue")!.Text!;

        Assert.Equal(("1", "4m 0s"), (Amount(), view.FindControl<TextBlock>("HallPassTimeValue")!.Text));
        Assert.Contains("Ava", Texts(view));
        Assert.Contains("Water", Texts(view));

        // The trip was today, so the Yesterday range counts none and 7 Days counts it again.
        await ClickText(view, "Yesterday");
        Assert.Equal("0", Amount());
        await ClickText(view, "7 Days");
        Assert.Equal("1", Amount());
        var students = view.FindControl<ComboBox>("StudentComboBox")!;
        // Setting SelectedItem directly filters at once, and Ben has no trips.
        students.SelectedItem = students.Items.Cast<BehaviorHallPassDataView.HallPassStudentOption>().Single(o => o.Name == "Ben");
        Assert.Equal("0", Amount());
    }

    [AvaloniaFact]
    public async Task Behaviour_logs_show_the_class_tallies_hearts_time_lost_and_noise_marks()
    {
        Start();
        NewClass("Ava");
        // One entry of each kind, each with a different amount, so each tab's total can be told
        // apart.
        ClassesManager.RecordGoodTally(3);
        ClassesManager.RecordBadTally(2);
        ClassesManager.RecordTimeLostSeconds(90);
        ClassesManager.RecordNoiseMark(4);
        ClassesManager.RecordHeartLost();
        var view = await OpenLogs("Behavior\nData");
        string Total() => view.FindControl<TextBlock>("BehaviorTotalValue")!.Text!;

        // The view opens on the good tallies. "X" switches to the bad ones, and 90 seconds shows
        // as "1m 30s".
        Assert.Equal("3", Total());
        await ClickText(view, "X");
        Assert.Equal("2", Total());
        await ClickText(view, "Time Lost");
        Assert.Equal("1m 30s", Total());
        await ClickText(view, "Noise Meter");
        Assert.Equal("4", Total());
        await ClickText(view, "Hearts");
        Assert.Equal("1", Total());
        await ClickText(view, "Yesterday");
        Assert.Equal("0", Total());
    }

    [AvaloniaFact]
    public async Task Lookup_finds_the_passes_of_a_date()
    {
        Start();
        var cls = NewClass("Ava");
        // 10:00 local time two days ago, stored as UTC. The lookup shows it back in local time.
        var twoDaysAgo = DateTime.Today.AddDays(-2).AddHours(10);
        var trip = ClassesManager.StartHallPassHistory(Guid.Empty, cls.Id, cls.Students[0].Id, "Ava", "Nurse", twoDaysAgo.ToUniversalTime());
        ClassesManager.CompleteHallPassHistory(cls.Id, trip, twoDaysAgo.AddMinutes(6).ToUniversalTime());
        var logs = await Open<BehaviorHallPassLogsView>(new BehaviorHallPassLogsView(), NavigationManager.CurrentRoomBank.BehaviorHallPassLogs);
        // Its tile is hidden in the markup; its handler opens the lookup.
        logs.FindControl<Border>("HallPassLookupButtonShell")!.GetLogicalDescendants().OfType<Button>().First()
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var lookup = await Await<HallPassLookupView>();
        // Before a date is picked, the older trip isn't listed.
        Assert.DoesNotContain("Nurse", Texts(lookup));

        lookup.FindControl<DatePicker>("LogDatePicker")!.SelectedDate = new DateTimeOffset(twoDaysAgo.Date);
        await Settle(100);
        Assert.Contains("Nurse", Texts(lookup));
        // Both the start and the return time appear, in the local "h:mm tt" form.
        Assert.Contains(twoDaysAgo.ToString("h:mm tt"), Texts(lookup));
        Assert.Contains(twoDaysAgo.AddMinutes(6).ToString("h:mm tt"), Texts(lookup));
    }

    [AvaloniaFact]
    public async Task Settings_rooms_set_the_hall_pass_and_display_options()
    {
        Start();
        var settings = await Open<SettingsView>(new SettingsView(), NavigationManager.CurrentRoomBank.Settings);
        await ClickText(settings, "Hall Pass");
        await ClickText(await Await<ListView>(), "Max Students");
        // Choosing 4 in the Max Students list writes it to the display settings.
        await ClickText(await Await<ListView>(), "4");
        Assert.Equal(4, UserLocalData.ScreenDisplaySettings.HallPassMaxStudents);

        // A fresh Settings view is opened so the second room starts from the top menu.
        settings = await Open<SettingsView>(new SettingsView(), NavigationManager.CurrentRoomBank.Settings);
        await ClickText(settings, "Classroom\nDisplay");
        await ClickText(await Await<ListView>(), "Auto Appear");
        await ClickText(await Await<ListView>(), "After 30 Seconds");
        Assert.Equal("After 30 Seconds", ScreenDisplaySettings.AutoAppear);

        // The display's gear: every display setting, here the routine times.
        var display = await Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool);
        // The gear has no name; it is taken as the last right-aligned button in the display's
        // visual tree.
        display.GetVisualDescendants().OfType<Button>().Last(b => b.HorizontalAlignment == Avalonia.Layout.HorizontalAlignment.Right)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await ClickText(await Await<ListView>(), "Routine Times");
        // Opening a setting from the gear lands in the display-config room, not in the general
        // settings room.
        Assert.Equal(NavigationManager.CurrentRoomBank.screenDisplayConfig, NavigationManager.CurrentRoomState);
        await ClickText(await Await<ListView>(), "Off");
        Assert.Equal("Off", ScreenDisplaySettings.RoutineTimes);
    }
}
