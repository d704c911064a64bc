/*
 * Seating tests come in two kinds. Screen tests show a MainWindow, click or press real controls,
 * run the dispatcher with Pump until slides end, and then check NavigationManager's room, the
 * managers' lists and the records saved in UserLocalData. Generator tests build a chart and layout
 * in memory and call SeatingChartGenerator directly, checking its assignments, seat labels and
 * failure messages. Two statics are shared: _window holds the current main window and _dialog the
 * last other window opened, which Answer fills in and clicks. Calling Start again closes the
 * window and builds a new one, which reloads the saved data, so a change that survives a restart
 * was really saved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Services;
using eldaTor.Views;
using Xunit;
using Room = eldaTor.Models.NavigationManager.CurrentRoomBank;

namespace eldaTor.Tests;

// Seating: the Seating tile, layouts, charts, the seat picker, the rule screens and the
// generator, driven through the program's own screens and managers.
public class SeatingTests
{
    /// <summary>
    /// xUnit builds one instance per test, so every test starts from the reset state.
    /// </summary>
    public SeatingTests() => ProgramState.Reset();

    /// <summary>
    /// Set by the class handler for each opened window other than MainWindow; Answer takes it and
    /// clears it.
    /// </summary>
    private static Window? _dialog;
    /// <summary>
    /// A static constructor, so the handler is registered once for every test in the class.
    /// </summary>
    static SeatingTests() =>
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => { if (s is not MainWindow) _dialog = (Window)s!; });

    /// <summary>
    /// Assigned by Start; Press translates points into it, so screen tests must call Start first,
    /// while the generator tests never use it.
    /// </summary>
    private static MainWindow _window = null!;

    // Starts (or restarts) the program: HostView loads the saved file and the managers' lists.
    private static void Start()
    {
        // On the first call there is no window yet, and the null-conditional skips the Close.
        _window?.Close();
        _window = new MainWindow();
        _window.Show();
        Pump();
    }

    // Runs the UI thread's work, until any slide between screens has finished.
    private static void Pump(int ms = 100)
    {
        // Runs for at least ms, then keeps going while navigation is blocked, but only until 10 s
        // after the call; past that it returns without failing. Example: Pump() runs at least 100
        // ms in 5 ms sleeps between job runs.
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        var limit = DateTime.UtcNow.AddSeconds(10);
        do { Dispatcher.UIThread.RunJobs(); Thread.Sleep(5); }
        while (DateTime.UtcNow < end || (NavigationManager.IsNavigationBlocked && DateTime.UtcNow < limit));
    }

    /// <summary>
    /// IsType needs the exact type, so a subclass or a different screen fails the test here.
    /// </summary>
    private static T Current<T>() where T : Control => Assert.IsType<T>(NavigationManager.GetCurrentView());

    private static void Click(Button b)
    {
        // Pump rather than a single RunJobs, so a slide started by the click has finished before
        // the caller looks at the screen.
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump();
    }

    // The screen's own back button, the first button in it.
    private static void Back() => Click(((Control)NavigationManager.GetCurrentView()).GetLogicalDescendants().OfType<Button>().First());

    // A real pointer press (and release) in the middle of a control, as the user's mouse does.
    private static void Press(Control c, MouseButton button = MouseButton.Left)
    {
        // Scrolls the control into view and lets layout settle, so its centre can be hit-tested
        // inside the window.
        c.BringIntoView();
        Pump(50);
        // Maps the control's centre into window coordinates; Value throws if the control is not in
        // the window's visual tree.
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), _window)!.Value;
        // The headless MouseDown and MouseUp go through the window's input and hit testing, so
        // pointer handlers run, including right-button ones that RaiseEvent(Click) would never
        // reach.
        _window.MouseDown(p, button);
        _window.MouseUp(p, button);
        Pump();
    }

    // Answers the program's text prompt (or confirmation) window.
    private static void Answer(string? text, string button = "OK")
    {
        // Pumps first so the prompt opened by the previous click is shown and _dialog is set.
        Pump();
        var dlg = Assert.IsAssignableFrom<Window>(_dialog);
        // With text null the text box is left as it is; otherwise exactly one TextBox must exist.
        if (text != null) dlg.GetLogicalDescendants().OfType<TextBox>().Single().Text = text;
        // Cleared before the click, so a window the click opens, such as a delete confirmation,
        // becomes the next _dialog.
        _dialog = null;
        Click(dlg.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == button));
    }

    /// <summary>
    /// Reads cells straight from the current ListView's CustomCellContainer, so the current screen
    /// must be a ListView.
    /// </summary>
    private static List<T> Cells<T>() where T : Control =>
        Current<ListView>().CustomCellContainer.Children.OfType<T>().ToList();

    private static CreatedClasses MakeClass(params string[] students)
    {
        // Six hex characters of a GUID keep class names distinct when one test makes several; [^1]
        // takes the class AddClass just appended.
        ClassesManager.AddClass("Class " + Guid.NewGuid().ToString("N")[..6]);
        var cls = ClassesManager.ClassesList[^1];
        foreach (var s in students) cls.AddStudent(s, "");
        return cls;
    }

    private static CreatedLayout MakeLayout(params (int X, int Y, SeatType Type, RelativePosition Zone)[] seats)
    {
        var layout = new CreatedLayout { Name = "Test" };
        // Seat Ids are 0..n-1 in the given order, so each Id equals its index in Seats, which
        // SeatOf depends on.
        layout.Seats = seats.Select((s, i) => new Seat { Id = i, X = s.X, Y = s.Y, Type = s.Type, RelativePosition = s.Zone }).ToList();
        return layout;
    }

    /// <summary>
    /// S makes a Single seat, Front unless a zone is given.
    /// </summary>
    private static (int X, int Y, SeatType, RelativePosition) S(int x, int y, RelativePosition zone = RelativePosition.Front) => (x, y, SeatType.Single, zone);

    /// <summary>
    /// Single also fails the test if two students share the name.
    /// </summary>
    private static CreatedStudent Student(CreatedClasses cls, string name) => cls.Students.Single(s => s.Name == name);

    /// <summary>
    /// Finds the one assignment whose value is the student's Id and uses its key as an index into
    /// the layout's seats.
    /// </summary>
    private static Seat SeatOf(CreatedSeatingChart chart, Dictionary<int, int> seating, CreatedStudent student) =>
        chart.Layout.Seats[seating.Single(kv => kv.Value == student.Id).Key];

    /// <summary>
    /// True for the same cell and all eight cells around it, going only by X and Y. Example: (0, 0)
    /// and (1, 1) are beside each other; (0, 0) and (3, 1) are not.
    /// </summary>
    private static bool Beside(Seat a, Seat b) => Math.Abs(a.X - b.X) <= 1 && Math.Abs(a.Y - b.Y) <= 1;

    // ------------------------------------------------------------------ jobs, from the screens

    [AvaloniaFact]
    public void Seating_tile_shows_the_first_use_slides_then_opens_layouts_and_charts()
    {
        Start();
        // The earlier slide is marked seen and the seating flag removed, so the Seating tile shows
        // its intro slides.
        UserLocalData.SlideViewedFlags[Room.ComingFromSlide.ToString()] = true;
        UserLocalData.SlideViewedFlags.Remove(Room.SeatingSlide.ToString());
        // Starts from the main menu, as a user would, instead of navigating to the Tools menu
        // directly.
        Click(Current<MainMenuView>().ToolsButton);

        Click(Current<SelectToolView>().SeatingButton);
        var slide = Current<SlideView>();
        Click(slide.BackButton); // "Skip" on the first slide
        var options = Current<SeatingChartOptions>();
        // Skipping the slides lands on the options screen in its own room.
        Assert.Equal(Room.SeatingChartOptions, NavigationManager.CurrentRoomState);

        Click(options.LayoutsButton);
        Current<ListView>();
        Assert.Equal(Room.Layouts, NavigationManager.CurrentRoomState);
        // Back returns to the options screen before the charts list is opened.
        Back();
        Click(Current<SeatingChartOptions>().SeatingChartsButton);
        Current<ListView>();
        Assert.Equal(Room.SeatingChartsList, NavigationManager.CurrentRoomState);
    }

    private static void OpenList(Room room)
    {
        // Marking the seating slide seen sends the tile straight to the options screen, with no
        // slides.
        UserLocalData.SlideViewedFlags[Room.SeatingSlide.ToString()] = true;
        NavigationManager.NavigateViews(new SeatingChartOptions(), Room.SeatingChartOptions);
        Pump();
        var options = Current<SeatingChartOptions>();
        // Any room other than Layouts opens the charts list.
        Click(room == Room.Layouts ? options.LayoutsButton : options.SeatingChartsButton);
    }

    [AvaloniaFact]
    public void Layout_made_in_the_editor_is_saved_and_found_after_a_restart()
    {
        Start();
        OpenList(Room.Layouts);
        Click(Cells<Button>()[^1]); // the add cell
        // The add cell asks for the new layout's name first and then opens the editor.
        Answer("Room 12");
        var editor = Current<LayoutEditorView>();
        Button Find(string name) => editor.FindControl<Button>(name)!;

        Click(Find("AddButton"));                                 // Single at row 0, column 0
        Click(Find("RightButton")); Click(Find("RightButton"));
        // Each TypeButton press moves the seat type one step for the next add: Single, then Wide,
        // then Tall, as the saved seats show.
        Click(Find("TypeButton"));  Click(Find("AddButton"));     // Wide at row 0, columns 2-3
        Click(Find("DownButton"));  Click(Find("DownButton")); Click(Find("DownButton"));
        Click(Find("TypeButton"));  Click(Find("AddButton"));     // Tall at rows 3-4, column 2
        // Leaving the editor saves the layout and returns to the layouts list.
        Back();
        Assert.Equal(Room.Layouts, NavigationManager.CurrentRoomState);

        // The restart reloads the managers' lists from the saved file, so the checks below only
        // pass if the layout was written.
        Start();
        var layout = LayoutsManager.LayoutsList.Single(l => l.Name == "Room 12");
        // X and Y come back as doubles, so the expected tuples start with 0.0 to make their type
        // match.
        Assert.Equal(new[] { (0.0, 0.0, SeatType.Single), (2, 0, SeatType.Wide), (2, 3, SeatType.Tall) },
            layout.Seats.Select(s => (s.X, s.Y, s.Type)));
        // Zones are set without being chosen: both row-0 seats get Front and the row-3 seat gets
        // Middle.
        Assert.Equal(new[] { RelativePosition.Front, RelativePosition.Front, RelativePosition.Middle }, layout.Seats.Select(s => s.RelativePosition));
        OpenList(Room.Layouts);
        Click(Cells<Button>().Single(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Room 12")));
        Assert.Equal(5, Current<LayoutEditorView>().Cells.Count(c => c.HasSeat)); // 1 + 2 + 2 cells
    }

    [AvaloniaFact]
    public void A_wide_seat_in_the_first_cell_stays_wide_when_its_layout_is_opened_and_saved()
    {
        Start();
        LayoutsManager.AddLayout("Corner");
        var layout = LayoutsManager.LayoutsList[^1];
        layout.Seats = MakeLayout((0, 0, SeatType.Wide, RelativePosition.Front)).Seats;
        // MarkModified registers the replaced seats as a change to the layout.
        layout.MarkModified();
        OpenList(Room.Layouts);
        Click(Cells<Button>().Single(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Corner")));
        Back();
        // Opening the layout and going back saves it, and the saved record must still hold a Wide
        // seat at (0, 0).
        Assert.Equal(new[] { (0.0, 0.0, SeatType.Wide) }, UserLocalData.CreatedLayouts.Single(l => l.Id == layout.Id).Seats.Select(s => (s.X, s.Y, s.Type)));
    }

    // A saved chart on a new layout, opened in the chart editor from the charts list.
    private static (CreatedSeatingChart Chart, CreatedClasses Class, SeatingChartEditorView Editor) OpenChart(
        string[] students, params (int X, int Y, SeatType Type, RelativePosition Zone)[] seats)
    {
        // Each chart gets a fresh class and a layout named after it, so names stay distinct when a
        // test opens more than one.
        var cls = MakeClass(students);
        LayoutsManager.AddLayout("Room " + cls.ClassName);
        var layout = LayoutsManager.LayoutsList[^1];
        layout.Seats = MakeLayout(seats).Seats;
        layout.MarkModified();
        var chart = new CreatedSeatingChart("Chart " + cls.ClassName, layout, cls);
        SeatingChartManager.AddChart(chart);
        OpenList(Room.SeatingChartsList);
        // The chart is found in the list by its name, then opened in the editor whose instance is
        // returned.
        Click(Cells<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == chart.Name)));
        return (chart, cls, Current<SeatingChartEditorView>());
    }

    /// <summary>
    /// One name per seat button in grid order, with "" for an empty seat.
    /// </summary>
    private static List<string> SeatNames(SeatingChartEditorView editor) =>
        editor.SeatGrid.Children.OfType<Button>().Select(b => ((TextBlock)b.Content!).Text ?? "").ToList();

    [AvaloniaFact]
    public void Chart_made_on_a_layout_for_a_class_is_saved_and_found_after_a_restart()
    {
        Start();
        var cls = MakeClass("Ann", "Ben");
        LayoutsManager.AddLayout("Hall");
        var layout = LayoutsManager.LayoutsList[^1];
        layout.Seats = MakeLayout(S(0, 0), S(1, 0), S(2, 0)).Seats;
        layout.MarkModified();
        OpenList(Room.SeatingChartsList);
        Click(Cells<Button>()[^1]); // the add cell
        Answer("Period 1");

        var editor = Current<SeatingChartEditorView>();
        Assert.Equal(Room.SeatingChartsEditor, NavigationManager.CurrentRoomState);
        // The selectors are set by each item's position in the managers' lists, so those indexes
        // must match the selectors' items.
        editor.LayoutSelector.SelectedIndex = LayoutsManager.LayoutsList.IndexOf(layout);
        editor.ClassSelector.SelectedIndex = ClassesManager.ClassesList.IndexOf(cls);
        Pump();
        // Choosing the layout and class fills the grid with one button per seat.
        Assert.Equal(3, editor.SeatGrid.Children.Count);

        Start();
        var chart = SeatingChartManager.ChartsList.Single(c => c.Name == "Period 1");
        Assert.Equal(layout.Id, chart.Layout.Id);
        Assert.Equal(cls.Id, chart.SelectedClass.Id);
        // The saved chart keeps its layout and class, with one student rule per student, in class
        // order.
        Assert.Equal(new[] { "Ann", "Ben" }, chart.StudentRules.Select(r => r.Student.Name));
    }

    [AvaloniaFact]
    public void Student_picked_for_a_seat_sits_there_and_is_saved()
    {
        Start();
        var (chart, cls, editor) = OpenChart(new[] { "Ann", "Ben" }, S(0, 0), S(1, 0));

        // Clicking the second seat opens the student picker for that seat.
        Click(editor.SeatGrid.Children.OfType<Button>().ElementAt(1));
        Assert.Equal(Room.SeatingChartStudentPicker, NavigationManager.CurrentRoomState);
        // The picker lists "(Empty)" first and then the class's students, so index 2 is Ben.
        Assert.Equal(new[] { "(Empty)", "Ann", "Ben" }, Cells<Button>().Select(b => b.GetLogicalDescendants().OfType<TextBlock>().First().Text));
        Click(Cells<Button>()[2]);

        // After a pick the same editor instance is current again, with Ben on the second seat.
        Assert.Same(editor, Current<SeatingChartEditorView>());
        Assert.Equal(new[] { "", "Ben" }, SeatNames(editor));
        // Manual choices are stored by seat index, here 1, holding the student's Id.
        Assert.Equal(Student(cls, "Ben").Id, UserLocalData.CreatedSeatingCharts.Single(c => c.Id == chart.Id).ManualAssignments[1]);
    }

    [AvaloniaFact]
    public void Generate_keeps_the_rules_set_in_the_rule_screens()
    {
        Start();
        // Six seats for five students: three Front in row 0, two Middle in row 4 and one Back in
        // row 8.
        var (chart, cls, editor) = OpenChart(new[] { "Ann", "Ben", "Cat", "Dan", "Eve" },
            S(0, 0), S(1, 0), S(2, 0), S(0, 4, RelativePosition.Middle), S(1, 4, RelativePosition.Middle), S(0, 8, RelativePosition.Back));
        // Presses each named cell in turn; after the second the screen is back on the pairs list,
        // so Back returns to the editor.
        void Pick(params string[] names)
        {
            foreach (var name in names)
                Press(Cells<Border>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == name)));
            Back(); // the second pick went back to the pairs list
            Assert.Same(editor, Current<SeatingChartEditorView>());
        }

        // The rule screens are reached from buttons inside the editor, found by their exact text.
        Click(editor.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Unwanted Pairs"));
        Assert.Equal(Room.UnwantedSeatingGroups, NavigationManager.CurrentRoomState);
        // The "+" cell starts a new unwanted pair and opens the student choice.
        Click(Cells<Button>().Single(b => b.Content as string == "+"));
        Pick("Ann", "Ben");
        Click(editor.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Wanted Pairs"));
        Click(Cells<Button>()[0]); // "Add Pair"
        Pick("Cat", "Dan");
        Click(editor.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Seat Zones"));
        var eveRow = Cells<Control>().FindIndex(c => c.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Eve"));
        Press(Cells<Control>()[eveRow + 4]); // Eve's "Front" zone: off
        Back();

        // The rule screens store pairs by class Id on the chart and zones on the student's rule.
        Assert.Equal(new[] { "Ann", "Ben" }, chart.UnwantedPairsByClass[cls.Id].Single().Students.Select(s => s.Name));
        Assert.Equal(new[] { "Cat", "Dan" }, chart.WantedPairsByClass[cls.Id].Single().Students.Select(s => s.Name));
        Assert.DoesNotContain(RelativePosition.Front, chart.StudentRules.Single(r => r.Student.Name == "Eve").AllowedZones);

        Click(editor.GenerateButton);
        // Pumps 500 ms so generation finishes before the status and saved chart are read.
        Pump(500);
        Assert.Equal("Seating generated.", editor.StatusText.Text);
        var saved = UserLocalData.CreatedSeatingCharts.Single(c => c.Id == chart.Id);
        var seating = saved.GeneratedAssignments;
        // Ann and Ben end up apart and Cat and Dan together, Eve is off the Front row, and all
        // five names appear exactly once in the grid.
        Assert.False(Beside(SeatOf(chart, seating, Student(cls, "Ann")), SeatOf(chart, seating, Student(cls, "Ben"))));
        Assert.True(Beside(SeatOf(chart, seating, Student(cls, "Cat")), SeatOf(chart, seating, Student(cls, "Dan"))));
        Assert.NotEqual(RelativePosition.Front, SeatOf(chart, seating, Student(cls, "Eve")).RelativePosition);
        Assert.Equal(cls.Students.Select(s => s.Name).Order(), SeatNames(editor).Where(n => n != "").Order());
    }

    [AvaloniaFact]
    public void Generate_shows_the_generators_message_when_the_rules_cannot_all_hold()
    {
        Start();
        // The only two seats are five columns apart, so the wanted pair can never sit together.
        var (chart, cls, editor) = OpenChart(new[] { "Ann", "Ben" }, S(0, 0), S(5, 0));
        // The wanted list holds UnwantedPair objects too; only the dictionary it goes in makes it
        // a wanted pair.
        chart.WantedPairsByClass[cls.Id] = new() { new UnwantedPair("Pair") { Students = { cls.Students[0], cls.Students[1] } } };

        Click(editor.GenerateButton);
        Pump(500);
        Assert.Equal("A valid seat combination could not be found for the given rules. Remove some rules.", editor.StatusText.Text);
        // A failed generation leaves the chart with no assignments.
        Assert.Empty(chart.GeneratedAssignments);
    }

    [AvaloniaFact]
    public void Layout_is_renamed_and_chart_deleted_from_their_list_cells()
    {
        Start();
        var (chart, _, _) = OpenChart(new[] { "Ann" }, S(0, 0));
        var layout = chart.Layout;

        OpenList(Room.Layouts);
        // A right press on a list cell opens the rename prompt.
        Press(Cells<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == layout.Name)), MouseButton.Right);
        Answer("Library");
        Assert.Equal("Library", UserLocalData.CreatedLayouts.Single(l => l.Id == layout.Id).Name);
        Assert.Contains(Cells<Button>(), b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Library"));

        OpenList(Room.SeatingChartsList);
        Press(Cells<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == chart.Name)), MouseButton.Right);
        // An empty name is answered first; the confirmation that follows is then answered with
        // Delete.
        Answer("");
        Answer(null, "Delete");
        Assert.DoesNotContain(chart, SeatingChartManager.ChartsList);
        // The saved record must be gone or marked deleted.
        Assert.DoesNotContain(UserLocalData.CreatedSeatingCharts, c => c.Id == chart.Id && !c.IsDeleted);
    }

    // ------------------------------------------------------------------ the generator's rules

    private static CreatedSeatingChart Chart(CreatedClasses cls, params (int X, int Y, SeatType Type, RelativePosition Zone)[] seats) =>
        new("Rules", MakeLayout(seats), cls);

    /// <summary>
    /// A new generator for each call; the default token is never cancelled.
    /// </summary>
    private static GenerationResult Generate(CreatedSeatingChart chart, CancellationToken token = default) =>
        new SeatingChartGenerator().Generate(chart, token);

    [AvaloniaFact]
    public void Unwanted_students_are_kept_out_of_the_eight_seats_around_each_other()
    {
        var cls = MakeClass("Ann", "Ben");
        // Seats 0 and 1 are diagonal neighbours, so one of the two students must take seat 2 at
        // (3, 1).
        var chart = Chart(cls, S(0, 0), S(1, 1), S(3, 1));
        // The rule is added only on Ann's side and still keeps both apart.
        chart.StudentRules[0].UnwantedPairs.Add(Student(cls, "Ben"));

        var result = Generate(chart);

        Assert.True(result.Success);
        Assert.Contains(2, result.SeatAssignments.Keys); // (3, 1): the diagonal pair (0, 0)-(1, 1) is out
        Assert.False(Beside(SeatOf(chart, result.SeatAssignments, cls.Students[0]), SeatOf(chart, result.SeatAssignments, cls.Students[1])));
    }

    [AvaloniaFact]
    public void Wanted_students_sit_next_to_each_other()
    {
        var cls = MakeClass("Ann", "Ben", "Cat");
        // Only seats 2 and 3, at X 8 and 9, touch each other, so the pair must take those two and
        // Cat sits elsewhere.
        var chart = Chart(cls, S(0, 0), S(4, 0), S(8, 0), S(9, 0));
        chart.StudentRules[0].WantedPairs.Add(Student(cls, "Ben"));

        var result = Generate(chart);

        Assert.True(result.Success);
        Assert.Equal(new[] { 2, 3 }, new[] { Student(cls, "Ann"), Student(cls, "Ben") }.Select(s => result.SeatAssignments.Single(kv => kv.Value == s.Id).Key).Order());
    }

    [AvaloniaFact]
    public void Zone_rule_seats_the_student_in_an_allowed_zone_and_hand_placed_seats_stay()
    {
        var cls = MakeClass("Ann", "Ben", "Cat");
        // Seats 0 and 1 are Front, seat 2 is Middle and seat 3 is Back; Ann is limited to seat 2
        // and Cat is placed on seat 3 by hand.
        var chart = Chart(cls, S(0, 0), S(2, 0), S(0, 4, RelativePosition.Middle), S(0, 8, RelativePosition.Back));
        chart.StudentRules.Single(r => r.Student.Name == "Ann").AllowedZones = new() { RelativePosition.Middle };
        chart.ManualAssignments[3] = Student(cls, "Cat").Id;

        var result = Generate(chart);

        Assert.True(result.Success);
        Assert.Equal(RelativePosition.Middle, SeatOf(chart, result.SeatAssignments, Student(cls, "Ann")).RelativePosition);
        Assert.Equal(Student(cls, "Cat").Id, result.SeatAssignments[3]);
        // The chart's seat labels are filled with names by seat index, the hand-placed seat
        // included.
        Assert.Equal("Cat", chart.AssignedSeatLabels[3]);
    }

    [AvaloniaFact]
    public void Hand_placed_students_count_for_the_pair_rules()
    {
        var cls = MakeClass("Ann", "Ben");
        // Ben is placed on seat 0 at (0, 0), so the wanted pair forces Ann onto seat 2 at (1, 0),
        // next to him.
        var wanted = Chart(cls, S(0, 0), S(5, 0), S(1, 0));
        wanted.StudentRules[0].WantedPairs.Add(Student(cls, "Ben"));
        wanted.ManualAssignments[0] = Student(cls, "Ben").Id;
        var result = Generate(wanted);
        Assert.True(result.Success);
        Assert.Equal(Student(cls, "Ann").Id, result.SeatAssignments[2]);

        // Here seat 1 at (1, 0) is next to Ben, so the unwanted pair forces Ann onto seat 2 at (5,
        // 0).
        var unwanted = Chart(cls, S(0, 0), S(1, 0), S(5, 0));
        unwanted.StudentRules[0].UnwantedPairs.Add(Student(cls, "Ben"));
        unwanted.ManualAssignments[0] = Student(cls, "Ben").Id;
        result = Generate(unwanted);
        Assert.True(result.Success);
        Assert.Equal(Student(cls, "Ann").Id, result.SeatAssignments[2]);
    }

    /// <summary>
    /// A Wide seat at (0, 0) also covers (1, 0), so a seat at (2, 0) touches it; a Tall one covers
    /// (0, 1), so (0, 2) touches it; at (3, 0) there is a gap, and only then can the pair be split.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(SeatType.Wide, 2, 0, false)] // a Wide seat covers the next column too
    [InlineData(SeatType.Tall, 0, 2, false)] // a Tall seat covers the next row too
    [InlineData(SeatType.Wide, 3, 0, true)]  // one empty cell between them
    public void Wide_and_tall_seats_neighbour_the_seats_beside_their_second_cell(SeatType type, int x, int y, bool apart)
    {
        var cls = MakeClass("Ann", "Ben");
        var chart = Chart(cls, (0, 0, type, RelativePosition.Front), S(x, y));
        // Two students on exactly two seats, so generation succeeds only when those seats are not
        // neighbours.
        chart.UnwantedPairsByClass[cls.Id] = new() { new UnwantedPair("Group") { Students = { cls.Students[0], cls.Students[1] } } };

        Assert.Equal(apart, Generate(chart).Success);
    }

    [AvaloniaFact]
    public void Generator_says_why_no_seating_was_made()
    {
        var cls = MakeClass("Ann", "Ben");
        // A chart whose layout has no seats gives the not-selected message; one seat for two
        // students gives the count message.
        Assert.Equal("Layout or Class not selected.", Generate(Chart(cls)).FailureReason);
        Assert.Equal("There are more students than available seats.", Generate(Chart(cls, S(0, 0))).FailureReason);

        var middleOnly = Chart(cls, S(0, 0), S(2, 0));
        middleOnly.StudentRules[0].AllowedZones = new() { RelativePosition.Middle };
        // Both seats are Front while Ann allows only Middle, so the message names her.
        Assert.Equal("No seats are available for Ann(front, middle, back)", Generate(middleOnly).FailureReason);

        var backOnly = Chart(cls, S(0, 0), S(2, 0), S(0, 8, RelativePosition.Back));
        backOnly.StudentRules[0].AllowedZones = new() { RelativePosition.Back };
        // A Back seat exists, yet with two students on three seats the generator gives the
        // middle/back message.
        Assert.Equal("A student is set to 'middle/back' only but there aren't enough students to fill desks to the middle/back.", Generate(backOnly).FailureReason);

        var cancelled = Chart(cls, S(0, 0), S(2, 0));
        // An already cancelled token gives the general failure, no assignments and an empty label
        // for every seat.
        var result = Generate(cancelled, new CancellationToken(true));
        Assert.Equal("A valid seat combination could not be found for the given rules. Remove some rules.", result.FailureReason);
        Assert.Empty(result.SeatAssignments);
        Assert.All(cancelled.AssignedSeatLabels, l => Assert.Equal("", l));
    }
}
