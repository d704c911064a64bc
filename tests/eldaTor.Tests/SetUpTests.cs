/*
 * Drives the program's Set Up screens headlessly with Avalonia, acting as a user without a role.
 * Each test resets ProgramState, starts a MainWindow, empties the saved classes, routines and
 * notes, then clicks, presses, swipes and answers dialogs. It then checks both the in-memory
 * managers and the data reloaded through UserLocalData. The shared helpers are internal because
 * the Classroom import tests at the end reuse them. Settle paces every step by pumping the
 * dispatcher and the headless render timer, and the asserts assume it has run. A static list
 * collects opened dialogs, and the scheduler tests call the private timer handler by reflection on
 * a pool thread.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using eldaTor.Services;
using eldaTor.Views;
using Xunit;
using Room = eldaTor.Models.NavigationManager.CurrentRoomBank;

namespace eldaTor.Tests;

/// <summary>The "Set Up" screens, run from the started program as a new user (no role) would.</summary>
public class SetUpTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so resetting here clears the static manager state
    /// left behind by the previous test.
    /// </summary>
    public SetUpTests() => ProgramState.Reset();

    /// <summary>
    /// Holds every window other than MainWindow opened since the type loaded, in opening order. It
    /// is never cleared, so Answer depends on the newest dialog being the last entry.
    /// </summary>
    private static readonly List<Window> Dialogs = new();

    /// <summary>
    /// The class handler is registered once, in the static constructor, and sees every Window
    /// opened in the process, including windows from other test classes. MainWindow instances are
    /// skipped so that only dialogs are collected.
    /// </summary>
    static SetUpTests() =>
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => { if (w is not MainWindow) Dialogs.Add(w); });

    internal static MainWindow Start()
    {
        // The window is shown and settled before the lists are cleared, so whatever it loads at
        // start-up is already in the managers and is then emptied.
        var window = new MainWindow();
        window.Show();
        Settle();
        // Each list is cleared and then saved, so the persisted copy is empty too. Saved and
        // LoadData later in a test then see only what that test created.
        ClassesManager.ClassesList.Clear();
        ClassesManager.SaveClasses(false);
        RoutinesManager.RoutineList.Clear();
        RoutinesManager.SaveRoutines();
        NotesManager.NotesList.Clear();
        NotesManager.SaveNotes();
        // A role of "None" is what the limit tests rely on: a third class or routine is refused,
        // and Notes and Seating ask for sign-in.
        UserLocalData.CurrentUserRole = "None";
        return window;
    }

    /// <summary>Runs the UI until the slide animations are over.</summary>
    internal static void Settle(int ms = 300)
    {
        // The loop runs for at least ms milliseconds, and for as long as NavigationManager keeps
        // navigation blocked. Each pass runs queued UI jobs, ticks the headless render timer so
        // animations advance, and sleeps 10 ms; the default 300 gives about thirty passes.
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end || NavigationManager.IsNavigationBlocked) { Dispatcher.UIThread.RunJobs(); AvaloniaHeadlessPlatform.ForceRenderTimerTick(); Thread.Sleep(10); }
        // One more RunJobs after the loop drains any jobs queued during the last sleep.
        Dispatcher.UIThread.RunJobs();
    }

    internal static UserControl Current => NavigationManager.GetCurrentView();

    /// <summary>
    /// Returns the first T in visual-tree order whose string Content equals text, or which contains
    /// a TextBlock with exactly that text. First throws when nothing matches, which fails the test.
    /// Because an ancestor comes before its descendants, a row Button wins over a matching control
    /// nested inside it.
    /// </summary>
    internal static T Find<T>(Control root, string text) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(c => c is ContentControl { Content: string s } && s == text
            || c.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    internal static void Click(Control root, string text)
    {
        // ClickEvent is raised directly rather than through pointer input, so the button's
        // handlers run without hit testing.
        Find<Button>(root, text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Settle();
    }

    /// <summary>Answers the dialog that opened last: types into its box (when text is given) and presses a button.</summary>
    internal static void Answer(string button, string? text = null)
    {
        // Settling first lets a dialog opened asynchronously by the previous step reach Dialogs
        // before Last is read.
        Settle();
        var dialog = Dialogs.Last();
        // Only the dialog's first TextBox receives the text.
        if (text != null) dialog.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        Click(dialog, button);
    }

    private static void Press(Window window, Control c, MouseButton button = MouseButton.Left)
    {
        // Converts the control's centre into window coordinates; the ! assumes the control is
        // inside that window's visual tree.
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;
        // A release within 400 ms of the row's last press counts as a tap on it (SwipeToDelete).
        if (button == MouseButton.Right) Settle(450);
        window.MouseDown(p, button);
        window.MouseUp(p, button);
        Settle();
    }

    private static void Swipe(Window window, Control c)
    {
        // The drag runs leftward at mid height, from 40 px inside the right edge to the left edge.
        var p = c.TranslatePoint(new Point(c.Bounds.Width - 40, c.Bounds.Height / 2), window)!.Value;
        var q = c.TranslatePoint(new Point(0, c.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        Thread.Sleep(100);
        // Moves in ten equal steps, step i landing at p + (q - p)·i/10. For a 300-wide control
        // that is x 260 to 0 in 26 px steps.
        for (int i = 1; i <= 10; i++) window.MouseMove(p + (q - p) * (i / 10.0));
        window.MouseUp(q, MouseButton.Left);
        // Settles for 600 ms instead of the default 300 so the slide-out and the delete that
        // follows can finish.
        Settle(600);
    }

    private static CreatedClassesData? Saved(string className)
    {
        // Reloads from the saved data so the check covers what was persisted. A class that is
        // missing or flagged IsDeleted gives null, so deleted classes count as absent.
        UserLocalData.LoadData();
        return UserLocalData.CreatedClasses.FirstOrDefault(c => c.ClassName == className && !c.IsDeleted);
    }

    private static void OpenSetUp(string entry)
    {
        Click(Current, "Set Up");
        // Confirms the features menu is showing before its entry is clicked.
        Assert.IsType<FeaturesMenu>(Current);
        Click(Current, entry);
    }

    /// <summary>
    /// Marks a slide as viewed so its entry skips the intro. The key is the enum member name, the
    /// same form the nameof removals use.
    /// </summary>
    private static void SeenSlide(Room slide) => UserLocalData.SlideViewedFlags[slide.ToString()] = true;

    // ---------------------------------------------------------------- classes and rosters

    [AvaloniaFact]
    public void Set_Up_Classes_add_cell_makes_a_saved_class_and_opens_its_students()
    {
        Start();
        // Removing the flag makes the Classes entry show its intro slide first, which Skip then
        // passes.
        UserLocalData.SlideViewedFlags.Remove(nameof(Room.ClassesSlide));
        OpenSetUp("Classes");
        Assert.Equal(Room.ClassesSlide, NavigationManager.CurrentRoomState);
        Click(Current, "Skip");
        Assert.Equal(Room.Classes, NavigationManager.CurrentRoomState);

        Click(Current, "+");
        Answer("OK", "Room 7");

        Assert.Equal("Room 7", ClassesManager.ClassesList.Single().ClassName);
        Assert.NotNull(Saved("Room 7"));
        // Adding a class leads straight to that class's student list, and the class becomes the
        // one being edited.
        Assert.Equal(Room.Students, NavigationManager.CurrentRoomState);
        Assert.Equal("Room 7", ClassesManager.GetClassBeingEdited()!.ClassName);
    }

    [AvaloniaFact]
    public void Students_are_added_with_pronunciation_pasted_one_per_line_and_deleted()
    {
        Start();
        ClassesManager.AddClass("Room 8");
        var room = ClassesManager.ClassesList.Single();
        SeenSlide(Room.ClassesSlide);
        OpenSetUp("Classes");
        Click(Current, "Room 8");
        Assert.Equal(Room.Students, NavigationManager.CurrentRoomState);

        Click(Current, "+");
        // The first two boxes belong to the new row: its name, then its pronunciation.
        var boxes = Current.GetVisualDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "Siobhan";
        boxes[1].Text = "shi-vawn";

        Click(Current, "Bulk Add");
        // The pasted text mixes CRLF and LF line ends, a blank line and padded spaces. The
        // expected list shows blank lines dropped and names trimmed, giving three students in
        // order after the one typed.
        Current.GetVisualDescendants().OfType<TextBox>().Single().Text = "Ava\r\n\r\n  Ben \nCal";
        Click(Current, "Add All");
        Assert.Equal(new[] { "Siobhan", "Ava", "Ben", "Cal" }, room.Students.Select(s => s.Name));

        // A student's row is the Grid that holds its name box, and the first Button in that Grid
        // deletes the student.
        var benRow = Current.GetVisualDescendants().OfType<TextBox>().First(t => t.Text == "Ben").GetVisualParent<Grid>()!;
        benRow.Children.OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Settle();

        Assert.Equal(new[] { "Siobhan", "Ava", "Cal" }, room.Students.Select(s => s.Name));
        // Three name boxes remain, showing the view was rebuilt after the delete.
        Assert.Equal(3, Current.GetVisualDescendants().OfType<TextBox>().Count(t => t.Watermark == "Name"));
        var saved = Saved("Room 8")!.Students;
        Assert.Equal("shi-vawn", saved.Single(s => s.Name == "Siobhan").Pronunciation);
        Assert.Equal(3, saved.Count);
    }

    [AvaloniaFact]
    public void A_cleared_name_box_takes_back_the_name_but_a_cleared_pronunciation_stays_empty()
    {
        Start();
        ClassesManager.AddClass("Room 9");
        var room = ClassesManager.ClassesList.Single();
        room.AddStudent("Noor", "nor");
        // Opens the class for editing and navigates straight to Students, without going through
        // Set Up.
        ClassesManager.OpenClassForEditing(room.Id);
        NavigationManager.NavigateViews(new ListView(), Room.Students, false);
        Settle();

        var boxes = Current.GetVisualDescendants().OfType<TextBox>().ToList();
        // Focus is moved between the boxes so each one loses focus after its edit. The asserts
        // show that a whitespace-only name is refused and the old name restored, while an empty
        // pronunciation is kept.
        boxes[0].Focus();
        boxes[0].Text = " ";
        boxes[1].Focus();
        boxes[1].Text = "";
        boxes[0].Focus();
        Settle();

        Assert.Equal("Noor", boxes[0].Text);
        Assert.Equal("Noor", room.Students[0].Name);
        Assert.Equal("", room.Students[0].Pronunciation);
    }

    [AvaloniaFact]
    public void A_class_is_renamed_chosen_and_deleted_from_the_class_list()
    {
        var window = Start();
        ClassesManager.AddClass("Room 1");
        ClassesManager.AddClass("Room 2");
        // Room 1 is selected first so that the later "Set" press visibly moves the selection to
        // the renamed class.
        ClassesManager.SelectClass(ClassesManager.ClassesList[0].Id);
        NavigationManager.NavigateViews(new ListView(), Room.Classes, false);
        Settle();

        // A right-button tap on a class row opens the rename dialog.
        Press(window, Find<Button>(Current, "Room 2"), MouseButton.Right);
        Answer("OK", "Art");
        Assert.Equal("Art", ClassesManager.ClassesList[1].ClassName);

        var artRow = Find<Button>(Current, "Art");
        // Inside the row, the last Border whose child reads "Set" is the control that makes the
        // class current.
        Press(window, artRow.GetVisualDescendants().OfType<Border>().Last(b => b.Child is TextBlock { Text: "Set" }));
        Assert.Equal("Art", ClassesManager.GetSelectedClass()!.ClassName);

        Press(window, Find<Button>(Current, "Room 1"), MouseButton.Right);
        // Confirming an empty name brings up a second dialog, and answering it with Delete removes
        // the class.
        Answer("OK", "");
        Answer("Delete");
        Assert.Equal("Art", ClassesManager.ClassesList.Single().ClassName);
        Assert.NotNull(Saved("Art"));
        Assert.Null(Saved("Room 1"));
        Assert.DoesNotContain(Current.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Room 1");
    }

    [AvaloniaFact]
    public void Without_a_role_a_third_class_is_refused_and_sign_in_is_shown()
    {
        Start();
        ClassesManager.AddClass("Room 1");
        ClassesManager.AddClass("Room 2");
        NavigationManager.NavigateViews(new ListView(), Room.Classes, false);
        Settle();

        Click(Current, "+");
        Answer("OK", "Room 3");

        // The third class is refused: the count stays at two and the sign-in screen is shown.
        Assert.Equal(2, ClassesManager.ClassesList.Count);
        Assert.Equal(Room.Login, NavigationManager.CurrentRoomState);
    }

    [AvaloniaFact]
    public void An_unwanted_pair_picked_for_Groups_is_saved_with_its_two_students()
    {
        var window = Start();
        ClassesManager.AddClass("Room 4");
        var room = ClassesManager.ClassesList.Single();
        foreach (var name in new[] { "Ava", "Ben", "Cal" }) room.AddStudent(name, "");
        NavigationManager.NavigateViews(new ListView(), Room.groupsSettings, false);
        Settle();

        Click(Current, "Unwanted Pairs");
        Click(Current, "Room 4");
        Click(Current, "Add Group");
        Assert.Equal(Room.UnwantedStudentList, NavigationManager.CurrentRoomState);
        // Tapping two students completes the pair and returns to the list of unwanted groups.
        Press(window, Find<Border>(Current, "Ava"));
        Press(window, Find<Border>(Current, "Cal"));

        Assert.Equal(Room.UnwantedGroups, NavigationManager.CurrentRoomState);
        Assert.NotNull(Find<Button>(Current, "Group 1: Ava & Cal"));
        // Reloads the classes from storage, waiting synchronously, so the checks see the saved
        // pair.
        ClassesManager.LoadClassesAsync().Wait();
        var pair = ClassesManager.ClassesList.Single().UnwantedPairs.Single();
        Assert.Equal(new[] { "Ava", "Cal" }, pair.Students.Select(s => s.Name));
        // Each pair member must be found among the loaded class's students.
        Assert.All(pair.Students, s => Assert.Contains(s, ClassesManager.ClassesList.Single().Students));
    }

    // ---------------------------------------------------------------- routines

    private static RoutinesView OpenRoutineEditor(Action open)
    {
        // Runs the action that opens the editor and fails unless a RoutinesView is then showing.
        open();
        return Assert.IsType<RoutinesView>(Current);
    }

    private static void Back(RoutinesView editor)
    {
        // Leaving through BackButton is the step after which these tests find the routine saved.
        editor.FindControl<Button>("BackButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Settle();
    }

    private static void Pick(ComboBox box, string item)
    {
        // Matches a ComboBoxItem whose Content is the string, or a plain string item; First throws
        // when neither exists.
        box.SelectedItem = box.Items.OfType<object>().First(i => (i as ComboBoxItem)?.Content as string == item || i as string == item);
        Settle();
    }

    [AvaloniaFact]
    public void A_routine_is_added_edited_and_deleted_from_Set_Up_Routines()
    {
        var window = Start();
        ClassesManager.AddClass("Room 5");
        UserLocalData.SlideViewedFlags.Remove(nameof(Room.RoutinesSlide));
        OpenSetUp("Routines");
        Click(Current, "Skip");
        Assert.Equal(Room.RoutinesList, NavigationManager.CurrentRoomState);

        var editor = OpenRoutineEditor(() => Click(Current, "+"));
        editor.CustomRoutineNameTextBox.Text = "Line Up";
        // Hour 2, minute 15 and PM give the 14:15 asserted below.
        Pick(editor.HourSelector, "2");
        Pick(editor.MinuteSelector, "15");
        Pick(editor.AmPmSelector, "PM");
        // Only Wednesday is saved after pressing M and W, so a new routine starts with Monday on,
        // and this press turns it off.
        Press(window, editor.FindControl<Border>("CircleToggleM")!);
        Press(window, editor.FindControl<Border>("CircleToggleW")!);
        // Turning on ResetToggle is what makes ResetTools true.
        Press(window, editor.FindControl<Border>("ResetToggle")!);
        // Choosing Room 5 sets the class the routine changes to, checked through ChangeClassToId.
        Pick(editor.FindControl<ComboBox>("ClassSelector")!, "Room 5");
        Back(editor);

        UserLocalData.LoadData();
        var saved = UserLocalData.CreatedRoutines.Single();
        Assert.Equal(("Line Up", new TimeSpan(14, 15, 0), true), (saved.Name, saved.Time, saved.ResetTools));
        Assert.Equal(new[] { DayOfWeek.Wednesday }, saved.Days);
        Assert.Equal(ClassesManager.ClassesList.Single().Id, saved.ChangeClassToId);
        Assert.Equal(Room.RoutinesList, NavigationManager.CurrentRoomState);
        var row = Find<Button>(Current, "Line Up");

        // Tapping the saved row reopens the routine in the editor with its earlier values.
        editor = OpenRoutineEditor(() => Press(window, row));
        Assert.Equal("Line Up", editor.CustomRoutineNameTextBox.Text);
        Assert.Equal("PM", (editor.AmPmSelector.SelectedItem as ComboBoxItem)?.Content);
        Press(window, editor.FindControl<Border>("MuteToggle")!);
        Back(editor);
        Assert.True(RoutinesManager.RoutineList.Single().MuteRoutine);
        // Muting does not disturb the time set earlier.
        Assert.Equal(new TimeSpan(14, 15, 0), RoutinesManager.RoutineList.Single().Time);

        // Swiping the row left deletes the routine, both in memory and in the saved data.
        Swipe(window, Find<Button>(Current, "Line Up"));
        Assert.Empty(RoutinesManager.RoutineList);
        UserLocalData.LoadData();
        Assert.Empty(UserLocalData.CreatedRoutines);
    }

    [AvaloniaFact]
    public void Without_a_role_a_third_routine_is_refused_and_sign_in_is_shown()
    {
        Start();
        NavigationManager.NavigateViews(new ListView(), Room.RoutinesList, false);
        Settle();
        // Opening the editor and backing out saves a "New Routine" each time, so this loop leaves
        // two.
        for (int i = 0; i < 2; i++)
        {
            Click(Current, "+");
            Back((RoutinesView)Current);
        }
        Assert.Equal(2, Current.GetVisualDescendants().OfType<TextBlock>().Count(t => t.Text == "New Routine"));

        // The third "+" does not add a routine; it leads to sign-in instead.
        Click(Current, "+");

        Assert.Equal(2, RoutinesManager.RoutineList.Count);
        Assert.Equal(Room.Login, NavigationManager.CurrentRoomState);
    }

    [AvaloniaFact]
    public void Block_rotations_replace_the_weekdays_and_reopen_as_rotation_days()
    {
        var window = Start();
        // Setting SelectedRoutine before navigating makes the editor open on this Monday routine.
        NavigationManager.SelectedRoutine = RoutinesManager.CreateRoutine("Math", TimeSpan.FromHours(9),
            new List<DayOfWeek> { DayOfWeek.Monday }, new List<int>(), false, false, null!);
        var editor = OpenRoutineEditor(() => { NavigationManager.NavigateViews(new RoutinesView(), Room.RoutinesCreate, false); Settle(); });

        // Switching to Block Rotations and ticking rotation day 3 replaces the weekday choice.
        Pick(editor.DaysTypeSelector, "Block Rotations");
        Press(window, editor.FindControl<Border>("CustomDay3")!);
        Back(editor);

        var routine = RoutinesManager.RoutineList.Single();
        // The weekdays are emptied and CustomDays holds only 3.
        Assert.Empty(routine.Days!);
        Assert.Equal(new[] { 3 }, routine.CustomDays);
        editor = OpenRoutineEditor(() => { NavigationManager.NavigateViews(new RoutinesView(), Room.RoutinesCreate, false); Settle(); });
        // When reopened, the editor shows the rotation panel and hides the weekday panel.
        Assert.Equal("Block Rotations", (editor.DaysTypeSelector.SelectedItem as ComboBoxItem)?.Content);
        Assert.True(editor.DayRotationsStackPanel1.IsVisible);
        Assert.False(editor.DaysOfTheWeekStackPanel1.IsVisible);
    }

    // ---------------------------------------------------------------- the routine scheduler

    /// <summary>The scheduler's minute tick, run now on a pool thread as its timer does (it waits a second, then fires what is due).</summary>
    private static void Tick()
    {
        // Finds the private static handler by name; if it is absent, GetMethod returns null and
        // the ! makes the call fail.
        var onTimer = typeof(RoutineScheduler).GetMethod("OnTimerElapsed", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Invoked with a null sender and null arguments, and not awaited. Settle(2500) gives it
        // time for its one-second wait and for the UI work it posts.
        Task.Run(() => onTimer.Invoke(null, new object?[] { null, null }));
        Settle(2500);
    }

    /// <summary>The current minute, taken early enough in it that the tick still falls in it.</summary>
    private static TimeSpan ThisMinute()
    {
        while (DateTime.Now.Second >= 50) Thread.Sleep(200);
        // Seconds are zeroed. The wait past second 50 keeps the tick, about three seconds later,
        // inside the same minute: called at 09:41:52 it waits until 09:42:00 and returns 09:42.
        return new(DateTime.Now.Hour, DateTime.Now.Minute, 0);
    }

    [AvaloniaFact]
    public void At_a_routine_s_time_the_scheduler_plays_it_resets_the_tools_and_changes_class()
    {
        Start();
        ClassesManager.AddClass("Room A");
        ClassesManager.AddClass("Room B");
        var (a, b) = (ClassesManager.ClassesList[0], ClassesManager.ClassesList[1]);
        ClassesManager.SelectClass(a.Id);
        Settle();
        // Five good tallies give the reset something to clear, and the assert expects class A to
        // end at zero.
        TalliesSettings.CurrentGoodTallies = 5;
        // The running scheduler is stopped so that only the manual Tick fires routines.
        RoutineScheduler.Stop();
        // Stopping all sounds first means a playing alert can only come from the routine.
        SoundManager.Instance.StopAllSounds();
        // The true argument turns on tool reset, and b is the class to switch to.
        RoutinesManager.CreateRoutine("Recess", ThisMinute(), new List<DayOfWeek> { DateTime.Now.DayOfWeek }, new List<int>(), false, true, b);

        Tick();

        Assert.Equal("Recess", UserLocalData.LastRoutineToFire);
        Assert.True(SoundManager.Instance.IsSoundPlaying("routine_alert"));
        Assert.Equal(0, a.BehaviorState.GoodTallies);
        Assert.Equal(b.Id, ClassesManager.GetSelectedClass()!.Id);
    }

    [AvaloniaTheory]
    [InlineData(3, "Off", 0, true)]            // today is rotation day 3
    [InlineData(2, "Off", 0, false)]           // another rotation day
    [InlineData(3, "MuteBlockDays", 0, false)] // rotation-day routines muted
    [InlineData(3, "Off", 2, false)]           // a third routine, beyond the two without a role
    public void A_rotation_day_routine_fires_on_its_day_unless_muted_or_beyond_the_free_two(
        int today, string muteMode, int routinesBefore, bool fires)
    {
        Start();
        RoutineScheduler.Stop();
        var time = ThisMinute();
        // Earlier routines share the same time but have no days, so they only count toward the
        // two-routine limit.
        for (int i = 0; i < routinesBefore; i++)
            RoutinesManager.CreateRoutine($"Earlier {i}", time, new List<DayOfWeek>(), new List<int>(), false, false, null!);
        RoutinesManager.CreateRoutine("Science", time, new List<DayOfWeek>(), new List<int> { 3 }, false, false, null!);
        RoutinesManager.CurrentRotationDay = today;
        RoutinesManager.RoutineMuteMode = Enum.Parse<RoutinesManager.RoutineMuteOptions>(muteMode);
        // Clearing the name first keeps a stale value from satisfying the assert.
        UserLocalData.LastRoutineToFire = "";

        try { Tick(); }
        finally { RoutinesManager.RoutineMuteMode = RoutinesManager.RoutineMuteOptions.Off; }

        // Only the first data row fires: day 3, not muted, and no earlier routines.
        Assert.Equal(fires, UserLocalData.LastRoutineToFire == "Science");
    }

    // ---------------------------------------------------------------- notes

    private static TextBox NoteBox(string? text) =>
        Current.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark == "Add notes..." && (t.Text ?? "") == (text ?? ""));

    [AvaloniaFact]
    public void Notes_are_added_edited_deleted_and_loaded_again_at_start()
    {
        var window = Start();
        UserLocalData.SlideViewedFlags.Remove(nameof(Room.NotesFeatureSlide));
        OpenSetUp("Notes");
        Click(Current, "Try It!");
        Assert.Equal(Room.Notes, NavigationManager.CurrentRoomState);

        // Two empty notes are added to the list.
        Click(Current, "Add Note");
        Click(Current, "Add Note");
        Assert.Equal(2, NotesManager.NotesList.Count);
        var first = Current.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark == "Add notes...");
        // After typing into the first note, focus moves to the remaining empty one so the first
        // loses focus with its text.
        first.Focus();
        first.Text = "Call Ava's mum";
        NoteBox(null).Focus();
        // The second note's Border, tagged with its CreatedNotes, is found from its box, and the
        // swipe is applied to the Border's child.
        var second = NoteBox(null).GetVisualAncestors().OfType<Border>().First(b => b.Tag is CreatedNotes);
        Swipe(window, second.Child!);

        Assert.Equal("Call Ava's mum", NotesManager.NotesList.Single().UserText);
        // A fresh window started on the saved data loads the note again.
        Start2();
        Assert.Equal("Call Ava's mum", NotesManager.NotesList.Single().UserText);
    }

    /// <summary>The program started again, on the data saved so far.</summary>
    private static void Start2()
    {
        // Unlike Start, this clears no lists and leaves the role unchanged.
        new MainWindow().Show();
        Settle();
    }

    [AvaloniaFact]
    public void A_note_saved_while_the_notes_list_is_shown_appears_in_it()
    {
        Start();
        NavigationManager.NavigateViews(new ListView(), Room.Notes, false);
        Settle();

        // The note is saved through NotesManager while the list is on screen, and Settle lets the
        // view pick it up.
        NotesManager.AddCurrentNoteAsync("Book the hall").Wait();
        Settle();

        Assert.NotNull(NoteBox("Book the hall"));
    }

    [AvaloniaFact]
    public void After_its_slide_the_Notes_and_Seating_entries_ask_a_user_without_a_role_to_sign_in()
    {
        Start();
        SeenSlide(Room.NotesFeatureSlide);
        SeenSlide(Room.SeatingSlide);
        OpenSetUp("Notes");
        // With its slide already seen, Notes goes straight to sign-in; Seating does the same after
        // returning to the features menu.
        Assert.Equal(Room.Login, NavigationManager.CurrentRoomState);
        NavigationManager.NavigateViews(new FeaturesMenu(), Room.Features, false);
        Settle();
        Click(Current, "Seating");
        Assert.Equal(Room.Login, NavigationManager.CurrentRoomState);
    }

    [AvaloniaTheory]
    [InlineData(NotesSettings.AlertsAnyNotes, true)]
    [InlineData(NotesSettings.AlertsNewNotesOnly, false)]
    public void The_daily_reminder_chimes_and_opens_the_notes_list_when_there_is_a_note_to_see(string mode, bool alerts)
    {
        Start();
        // The one note is not new: any-notes mode alerts, while new-only mode leaves the main menu
        // as it is.
        NotesManager.NotesList.Add(new CreatedNotes { UserText = "Seen already", IsNew = false });
        NotesSettings.DaileyAlerts = mode;
        SoundManager.Instance.StopAllSounds();
        try
        {
            NotesAlertsService.OnNotesAlertFired();
            Settle();
            Assert.Equal(alerts, SoundManager.Instance.IsSoundPlaying("NotesPulse"));
            Assert.Equal(alerts ? Room.Notes : Room.MainMenu, NavigationManager.CurrentRoomState);
        }
        finally
        {
            // Alerts are switched off and the ping loop stopped even when an assert fails, since
            // both would otherwise carry into later tests.
            NotesSettings.DaileyAlerts = NotesSettings.AlertsOff;
            NotesAlertsService.StopPingLoop("test over");
        }
    }
}

/// <summary>Google Classroom import, against the cloud stand-in's Classroom API.</summary>
public class GoogleClassroomImportTests : IClassFixture<CloudStandInFixture>, IDisposable
{
    public GoogleClassroomImportTests() => ProgramState.Reset();

    /// <summary>
    /// Clears the token variable so later tests do not inherit it.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("ELDATOR_GOOGLE_TOKEN", null);

    [AvaloniaFact]
    public void Ticked_Classroom_courses_become_classes_with_their_students()
    {
        // The token is set before Start so the program can read it for the import.
        Environment.SetEnvironmentVariable("ELDATOR_GOOGLE_TOKEN", "stand-in-token");
        SetUpTests.Start();
        NavigationManager.NavigateViews(new ListView(), Room.Classes, false);
        SetUpTests.Settle();

        SetUpTests.Click(SetUpTests.Current, "Import From Google Classroom");
        // The import is asynchronous, so this polls up to 50 times at 100 ms, about five seconds.
        // If the course list never appears, the Find below fails.
        for (int i = 0; i < 50 && NavigationManager.CurrentRoomState != Room.GoogleClassroomImportClasses; i++) SetUpTests.Settle(100);
        SetUpTests.Find<CheckBox>(SetUpTests.Current, "Grade 4 Homeroom - Room 12").IsChecked = true;
        SetUpTests.Click(SetUpTests.Current, "Import");
        // Again waits up to about five seconds, this time for the return to the class list.
        for (int i = 0; i < 50 && NavigationManager.CurrentRoomState != Room.Classes; i++) SetUpTests.Settle(100);

        var imported = ClassesManager.ClassesList.Single();
        Assert.Equal("Grade 4 Homeroom - Room 12", imported.ClassName);
        // Students arrive in the order the Classroom API lists them.
        Assert.Equal(new[] { "Ada", "Grace", "Alan", "Katherine" }, imported.Students.Select(s => s.Name));
        UserLocalData.LoadData();
        // All four students are also present in the saved class.
        Assert.Equal(4, UserLocalData.CreatedClasses.Single().Students.Count);
        Assert.NotNull(SetUpTests.Find<Button>(SetUpTests.Current, "Grade 4 Homeroom - Room 12"));
    }
}
