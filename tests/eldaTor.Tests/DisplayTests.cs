using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using eldaTor.Views;
using Xunit;

namespace eldaTor.Tests;

public class DisplayTests
{
    private static MainWindow Start()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    // Runs the UI loop (the views animate with Task.Delay) until the condition holds or time is up.
    private static void Settle(int ms, Func<bool>? until = null)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end && until?.Invoke() != true) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(5); }
        Dispatcher.UIThread.RunJobs();
    }

    private static UserControl Current => NavigationManager.GetCurrentView();

    private static void Click(Control root, string name) =>
        root.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Display_shows_todays_routine()
    {
        var window = Start();
        RoutinesManager.RoutineList.Clear();
        UserLocalData.ActiveHallPasses = new();
        RoutinesManager.CreateRoutine("Math Block", DateTime.Now.TimeOfDay - TimeSpan.FromMinutes(5),
            new List<DayOfWeek> { DateTime.Now.DayOfWeek }, new List<int>(), false, false, null!);
        RoutinesManager.CreateRoutine("Recess", DateTime.Now.TimeOfDay + TimeSpan.FromMinutes(30),
            new List<DayOfWeek> { DateTime.Now.DayOfWeek }, new List<int>(), false, false, null!);
        NavigationManager.NavigateViews(new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use, false);
        Settle(3000, () => Current is SelectToolView { IsLoaded: true });
        Click(Current, "RoutineDisplayButton");
        Settle(800);
        var display = Assert.IsType<DisplayClockRoutinesView>(Current);
        var texts = display.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Math Block", texts);
        Assert.Contains("Recess", texts);
    }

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

    [AvaloniaFact]
    public void Hall_pass_runs_from_start_to_return_and_lands_in_history()
    {
        var window = Start();
        RoutinesManager.RoutineList.Clear();
        UserLocalData.ActiveHallPasses = new();
        ClassesManager.AddClass("Room 5");
        var cls = ClassesManager.ClassesList.Last();
        cls.AddStudent("Ava", "");
        cls.AddStudent("Ben", "");
        ClassesManager.SelectClass(cls.Id);
        UserLocalData.SlideViewedFlags.Remove("HallpassSlide"); // the paywall's first-use path
        NavigationManager.NavigateViews(new DisplayClockRoutinesView(), NavigationManager.CurrentRoomBank.displayScreenTool, false);
        Settle(300);
        Click(Current, "HallPassButton");
        Settle(300);
        var slide = Assert.IsType<SlideView>(Current);
        for (int i = 0; i < 4; i++) { Click(slide, "NextButton"); Settle(100); }
        Settle(5000, () => (Current as DisplayClockRoutinesView)?.FindControl<Grid>("HallPassOverlay")!.Opacity == 1);
        var display = Assert.IsType<DisplayClockRoutinesView>(Current);
        Tap(window, Cell(display, "StudentPickerCell", "Ava"));
        Settle(5000, () => display.FindControl<Grid>("MainLayout")!.Opacity == 1);
        Settle(200);
        var pass = Assert.Single(UserLocalData.ActiveHallPasses);
        Assert.Equal("Ava", pass.StudentName);

        // Let three minutes pass: a return within 10 s counts as a mistaken tap.
        pass.StartedUtc = cls.HallPassHistory.Single().StartedUtc = DateTime.UtcNow.AddMinutes(-3);
        Tap(window, Cell(display, "ActiveHallPassCell", "Ava"));
        Settle(5000, () => UserLocalData.ActiveHallPasses.Count == 0);
        Assert.Empty(UserLocalData.ActiveHallPasses);
        var record = Assert.Single(cls.HallPassHistory);
        Assert.Equal(("Ava", "Bathroom"), (record.StudentName, record.PassType));
        Assert.InRange(record.ReturnedUtc!.Value - record.StartedUtc, TimeSpan.FromMinutes(2.9), TimeSpan.FromMinutes(3.1));
    }
}
