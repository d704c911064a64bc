using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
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
    private static MainWindow Start()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        RoutinesManager.RoutineList.Clear();
        UserLocalData.ActiveHallPasses = new();
        (HallPassSettings.MaxStudents, HallPassSettings.Queue, HallPassSettings.Bypass) = (2, "Off", "On");
        (HallPassSettings.BathroomDailyLimit, HallPassSettings.First_Warning, HallPassSettings.Second_Warning) = ("Off", "5", "10");
        return window;
    }

    // Runs the UI loop (the views animate with Task.Delay) until the condition holds or time is up.
    private static void Settle(int ms, Func<bool>? until = null)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end && until?.Invoke() != true) { AvaloniaHeadlessPlatform.ForceRenderTimerTick(); Dispatcher.UIThread.RunJobs(); Thread.Sleep(5); }
        Dispatcher.UIThread.RunJobs();
    }

    private static UserControl Current => NavigationManager.GetCurrentView();

    private static T Open<T>(UserControl view, NavigationManager.CurrentRoomBank room) where T : UserControl
    {
        NavigationManager.NavigateViews(view, room, false);
        return Await<T>();
    }

    private static T Await<T>() where T : UserControl
    {
        Settle(5000, () => Current is T { IsLoaded: true });
        Settle(150);
        return Assert.IsType<T>(Current);
    }

    private static void Click(Control root, string name) =>
        root.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // Clicks the visible button that shows this text (settings cells, menu tiles, toggles).
    private static void ClickText(Control root, string text) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible &&
            (Equals(b.Content, text) || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text)))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Tap(Window window, Control c)
    {
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static Control Cell(Control root, string tag, string text) =>
        root.GetVisualDescendants().OfType<Border>()
            .First(b => Equals(b.Tag, tag) && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    private static CreatedClasses NewClass(params string[] students)
    {
        ClassesManager.AddClass("Room " + ClassesManager.ClassesList.Count);
        var cls = ClassesManager.ClassesList.Last();
        foreach (var name in students) cls.AddStudent(name, "");
        ClassesManager.SelectClass(cls.Id);
        return cls;
    }

    // The display's hall-pass button, through the paywall slide's first-use path, to the picker.
    private static DisplayClockRoutinesView OpenPicker(DisplayClockRoutinesView display)
    {
        UserLocalData.SlideViewedFlags.Remove("HallpassSlide");
        Click(display, "HallPassButton");
        var slide = Await<SlideView>();
        for (int i = 0; i < 4; i++) { Click(slide, "NextButton"); Settle(100); }
        Settle(5000, () => (Current as DisplayClockRoutinesView)?.FindControl<Grid>("HallPassOverlay")!.Opacity == 1);
        return Assert.IsType<DisplayClockRoutinesView>(Current);
    }

    private static void TapAndSettle(Window window, DisplayClockRoutinesView display, string tag, string text)
    {
        Tap(window, Cell(display, tag, text));
        Settle(5000, () => display.FindControl<Grid>("MainLayout")!.IsVisible && display.FindControl<Grid>("MainLayout")!.Opacity == 1);
        Settle(200);
    }

    // Moves a running pass (and its history record) back in time, as if minutes had passed.
    private static UserLocalData.ActiveHallPassData Age(CreatedClasses cls, string student, double minutes)
    {
        var pass = UserLocalData.ActiveHallPasses.Single(p => p.StudentName == student);
        pass.StartedUtc = cls.HallPassHistory.Single(r => r.Id == pass.Id).StartedUtc = DateTime.UtcNow.AddMinutes(-minutes);
        return pass;
    }

    private static List<string?> Texts(Control root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    [AvaloniaFact]
    public void Display_shows_todays_routines_and_follows_the_scheduler()
    {
        var window = Start();
        var today = new List<DayOfWeek> { DateTime.Now.DayOfWeek };
        RoutinesManager.CreateRoutine("Math Block", DateTime.Now.TimeOfDay - TimeSpan.FromMinutes(5), today, new(), false, false, null!);
        RoutinesManager.CreateRoutine("Recess", DateTime.Now.TimeOfDay + TimeSpan.FromMinutes(30), today, new(), false, false, null!);
        var tools = Open<SelectToolView>(new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use);

        Click(tools, "RoutineDisplayButton");
        var display = Await<DisplayClockRoutinesView>();
        Assert.Equal(NavigationManager.CurrentRoomBank.displayScreenTool, NavigationManager.CurrentRoomState);
        Assert.Contains(DateTime.Now.ToString("dddd, MMMM d"), Texts(display));
        Assert.Equal(["Math Block", "Recess"], Texts(display).Intersect(["Math Block", "Recess", "Reading"]));
        var bar = display.FindControl<StackPanel>("CurrentRoutinePanel")!.GetVisualDescendants().OfType<Grid>()
            .First(g => g.ColumnDefinitions.Count == 2 && g.ColumnDefinitions.All(c => c.Width.IsStar));
        Assert.InRange(bar.ColumnDefinitions[0].Width.Value, 0.8, 0.9); // 30 of 35 minutes left

        // The scheduler starts a routine: the display moves on to it.
        var reading = RoutinesManager.CreateRoutine("Reading", DateTime.Now.TimeOfDay - TimeSpan.FromMinutes(1), today, new(), false, false, null!);
        var started = (Action<RoutinesManager.CreatedWeeklyRoutine>)typeof(RoutineScheduler)
            .GetField("RoutineStarted", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        started(reading);
        Settle(5000, () => Texts(display).Contains("Reading"));
        Assert.Equal(["Reading", "Recess"], Texts(display).Intersect(["Math Block", "Recess", "Reading"]));

        // A tap on the current routine opens the list of all of today's routines.
        Tap(window, Cell(display, "RoutineCell", "Reading"));
        Settle(3000, () => Texts(display).Contains("Math Block"));
        Assert.Equal(["Math Block", "Reading", "Recess"], Texts(display).Intersect(["Math Block", "Recess", "Reading"]));
    }

    [AvaloniaFact]
    public void Hall_pass_runs_from_start_to_return_and_lands_in_history()
    {
        var window = Start();
        var cls = NewClass("Ava", "Ben");
        var display = OpenPicker(Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool));

        ClickText(display, "Water");
        TapAndSettle(window, display, "StudentPickerCell", "Ava");
        var pass = Assert.Single(UserLocalData.ActiveHallPasses);
        Assert.Equal(("Ava", "Water"), (pass.StudentName, pass.PassType));
        Assert.Contains("(Water)", Texts(display));

        // A return within 10 s counts as a mistaken tap, so three minutes pass first.
        Age(cls, "Ava", 3);
        Tap(window, Cell(display, "ActiveHallPassCell", "Ava"));
        Settle(5000, () => UserLocalData.ActiveHallPasses.Count == 0);
        var record = Assert.Single(cls.HallPassHistory);
        Assert.Equal(("Ava", "Water"), (record.StudentName, record.PassType));
        Assert.InRange(record.ReturnedUtc!.Value - record.StartedUtc, TimeSpan.FromMinutes(2.9), TimeSpan.FromMinutes(3.1));
    }

    [AvaloniaFact]
    public void Queue_holds_a_student_while_the_maximum_is_out_and_calls_them_when_a_pass_returns()
    {
        var window = Start();
        (HallPassSettings.MaxStudents, HallPassSettings.Queue) = (1, "On");
        var cls = NewClass("Ava", "Zed");
        var display = OpenPicker(Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool));
        TapAndSettle(window, display, "StudentPickerCell", "Ava");

        display = OpenPicker(display);
        TapAndSettle(window, display, "StudentPickerCell", "Zed");
        Assert.Equal(["Ava"], UserLocalData.ActiveHallPasses.Select(p => p.StudentName));

        Age(cls, "Ava", 3);
        Tap(window, Cell(display, "ActiveHallPassCell", "Ava"));
        Settle(8000, () => TextToSpeechManager.Instance.HasCachedMp3("Zed"));
        Assert.True(TextToSpeechManager.Instance.HasCachedMp3("Zed")); // the called student's name is spoken
        Assert.Contains("(Hallpass Ready)", Texts(display));

        Tap(window, Cell(display, "HallPassQueueCell", "Zed"));
        Settle(2000, () => UserLocalData.ActiveHallPasses.Any());
        Assert.Equal(["Zed"], UserLocalData.ActiveHallPasses.Select(p => p.StudentName));
    }

    [AvaloniaFact]
    public void Daily_limit_blocks_a_bathroom_pass_until_a_second_tap_confirms_the_bypass()
    {
        var window = Start();
        HallPassSettings.BathroomDailyLimit = "1";
        var cls = NewClass("Ava", "Ben");
        int ava = cls.Students[0].Id;
        var trip = ClassesManager.StartHallPassHistory(Guid.Empty, cls.Id, ava, "Ava", "Bathroom", DateTime.UtcNow.AddHours(-1));
        ClassesManager.CompleteHallPassHistory(cls.Id, trip, DateTime.UtcNow.AddMinutes(-55));
        var display = OpenPicker(Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool));
        Assert.Contains("Ava\nDaily Limit", Texts(display));

        Tap(window, Cell(display, "StudentPickerCell", "Ava\nDaily Limit"));
        Settle(300);
        Assert.Contains("Bypass", Texts(display));
        Assert.Empty(UserLocalData.ActiveHallPasses);

        TapAndSettle(window, display, "StudentPickerCell", "Bypass");
        Assert.Equal("Bypass: Bathroom", Assert.Single(UserLocalData.ActiveHallPasses).PassType);
        Assert.Equal("Bathroom (Bypassed)", cls.HallPassHistory.Last().PassType);
    }

    [AvaloniaFact]
    public void Warnings_come_at_their_set_times_and_the_pass_ends_a_minute_after_the_second()
    {
        var window = Start();
        (HallPassSettings.First_Warning, HallPassSettings.Second_Warning) = ("2 Minutes", "4 Minutes");
        var cls = NewClass("Ava");
        var display = OpenPicker(Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool));
        TapAndSettle(window, display, "StudentPickerCell", "Ava");

        var pass = Age(cls, "Ava", 3);
        Settle(300);
        Assert.Equal((true, false), (pass.FiveMinuteWarningPlayed, pass.TenMinuteSoundPlayed));

        Age(cls, "Ava", 5.5);
        Settle(2000, () => UserLocalData.ActiveHallPasses.Count == 0);
        Assert.Empty(UserLocalData.ActiveHallPasses);
        var record = cls.HallPassHistory.Single();
        Assert.InRange(record.ReturnedUtc!.Value - record.StartedUtc, TimeSpan.FromMinutes(5.4), TimeSpan.FromMinutes(5.6));
    }

    private static BehaviorHallPassDataView OpenLogs(string button)
    {
        var help = Open<HelpView>(new HelpView(), NavigationManager.CurrentRoomBank.Info);
        ClickText(help, "Behavior &\nHall Pass Logs");
        var logs = Await<BehaviorHallPassLogsView>();
        ClickText(logs, button);
        return Await<BehaviorHallPassDataView>();
    }

    [AvaloniaFact]
    public void Hall_pass_logs_sum_the_trips_by_period_and_by_student()
    {
        Start();
        var cls = NewClass("Ava", "Ben");
        var trip = ClassesManager.StartHallPassHistory(Guid.Empty, cls.Id, cls.Students[0].Id, "Ava", "Water", DateTime.UtcNow.AddMinutes(-5));
        ClassesManager.CompleteHallPassHistory(cls.Id, trip, DateTime.UtcNow.AddMinutes(-1));
        var view = OpenLogs("Hall Pass\nData");
        string Amount() => view.FindControl<TextBlock>("HallPassAmountValue")!.Text!;

        Assert.Equal(("1", "4m 0s"), (Amount(), view.FindControl<TextBlock>("HallPassTimeValue")!.Text));
        Assert.Contains("Ava", Texts(view));
        Assert.Contains("Water", Texts(view));

        ClickText(view, "Yesterday");
        Assert.Equal("0", Amount());
        ClickText(view, "7 Days");
        Assert.Equal("1", Amount());
        var students = view.FindControl<ComboBox>("StudentComboBox")!;
        students.SelectedItem = students.Items.Cast<BehaviorHallPassDataView.HallPassStudentOption>().Single(o => o.Name == "Ben");
        Assert.Equal("0", Amount());
    }

    [AvaloniaFact]
    public void Behaviour_logs_show_the_class_tallies_hearts_time_lost_and_noise_marks()
    {
        Start();
        NewClass("Ava");
        ClassesManager.RecordGoodTally(3);
        ClassesManager.RecordBadTally(2);
        ClassesManager.RecordTimeLostSeconds(90);
        ClassesManager.RecordNoiseMark(4);
        var view = OpenLogs("Behavior\nData");
        string Total() => view.FindControl<TextBlock>("BehaviorTotalValue")!.Text!;

        Assert.Equal("3", Total());
        ClickText(view, "X");
        Assert.Equal("2", Total());
        ClickText(view, "Time Lost");
        Assert.Equal("1m 30s", Total());
        ClickText(view, "Noise Meter");
        Assert.Equal("4", Total());
        ClickText(view, "Yesterday");
        Assert.Equal("0", Total());
    }

    [AvaloniaFact]
    public void Lookup_finds_the_passes_of_a_date()
    {
        Start();
        var cls = NewClass("Ava");
        var twoDaysAgo = DateTime.Today.AddDays(-2).AddHours(10);
        var trip = ClassesManager.StartHallPassHistory(Guid.Empty, cls.Id, cls.Students[0].Id, "Ava", "Nurse", twoDaysAgo.ToUniversalTime());
        ClassesManager.CompleteHallPassHistory(cls.Id, trip, twoDaysAgo.AddMinutes(6).ToUniversalTime());
        var logs = Open<BehaviorHallPassLogsView>(new BehaviorHallPassLogsView(), NavigationManager.CurrentRoomBank.BehaviorHallPassLogs);
        // Its tile is hidden in the markup; its handler opens the lookup.
        logs.FindControl<Border>("HallPassLookupButtonShell")!.GetLogicalDescendants().OfType<Button>().First()
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var lookup = Await<HallPassLookupView>();
        Assert.DoesNotContain("Nurse", Texts(lookup));

        lookup.FindControl<DatePicker>("LogDatePicker")!.SelectedDate = new DateTimeOffset(twoDaysAgo.Date);
        Settle(100);
        Assert.Contains("Nurse", Texts(lookup));
        Assert.Contains(twoDaysAgo.ToString("h:mm tt"), Texts(lookup));
        Assert.Contains(twoDaysAgo.AddMinutes(6).ToString("h:mm tt"), Texts(lookup));
    }

    [AvaloniaFact]
    public void Settings_rooms_set_the_hall_pass_and_display_options()
    {
        Start();
        var settings = Open<SettingsView>(new SettingsView(), NavigationManager.CurrentRoomBank.Settings);
        File.WriteAllText("/tmp/r-display-dbg.txt", $"{Current.GetType().Name} loaded={settings.IsLoaded} root={TopLevel.GetTopLevel(settings)} content={NavigationManager.MainViewInstance.ViewContentControl.Content} state={NavigationManager.CurrentRoomState} blocked={NavigationManager.IsNavigationBlocked} " + string.Join("|", settings.GetVisualDescendants().Select(t => t.GetType().Name + ":" + t.IsVisible + ":" + t.Bounds)));
        ClickText(settings, "Hall Pass");
        ClickText(Await<ListView>(), "Max Students");
        Settle(1000, () => NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.hallPassConfig && Current.IsLoaded);
        ClickText(Current, "4");
        Assert.Equal(4, UserLocalData.ScreenDisplaySettings.HallPassMaxStudents);

        settings = Open<SettingsView>(new SettingsView(), NavigationManager.CurrentRoomBank.Settings);
        ClickText(settings, "Classroom\nDisplay");
        ClickText(Await<ListView>(), "Auto Appear");
        Settle(1000, () => NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.screenDisplayConfig && Current.IsLoaded);
        ClickText(Current, "After 30 Seconds");
        Assert.Equal("After 30 Seconds", ScreenDisplaySettings.AutoAppear);

        // The display's gear: every display setting, here the routine times.
        var display = Open<DisplayClockRoutinesView>(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool);
        display.GetVisualDescendants().OfType<Button>().Last(b => b.HorizontalAlignment == Avalonia.Layout.HorizontalAlignment.Right)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Settle(1000, () => NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.screenDisplaySettings && Current.IsLoaded);
        ClickText(Current, "Routine Times");
        Settle(1000, () => NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.screenDisplayConfig && Current.IsLoaded);
        ClickText(Current, "Off");
        Assert.Equal("Off", ScreenDisplaySettings.RoutineTimes);
    }
}
