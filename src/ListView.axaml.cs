/*
 * Builds the list view's cells for students and weekly routines, and reacts to class selection
 * changes and to a finished Google Classroom sign-in. A student cell writes each edit straight
 * into its student object, then batches cloud saves through a per-cell 800 ms timer. A routine
 * cell is a button showing title, time and day pills, wrapped so a swipe can delete it.
 * Class-change rebuilds and import navigation are posted to the UI thread. The sign-in method
 * fills the static import fields before it creates the new view. All cells share styling from the
 * class fields _fontFamily, _background and _cornerRadius.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;
using Avalonia.Controls.Templates;
using eldaTor.Models;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Threading.Tasks;
using System.Linq;
using Avalonia.Interactivity;
using static eldaTor.Models.NavigationManager;
using Avalonia.Threading;
using Avalonia.Media.Transformation;
using Avalonia.Media.TextFormatting;
using Avalonia.Input;
using Avalonia.Rendering;
using System.Net.Mail;
using eldaTor.ViewModels;
using static RoutinesManager;
using Avalonia.Animation;
using Avalonia.Styling;
using System.Net.Http;
using System.Text.Json;

namespace eldaTor;

public partial class ListView : UserControl
{
    /// <summary>
    /// Lays out a 2x2 grid: the name and pronunciation boxes sit in the wide column and the delete
    /// and speak buttons in the narrow one (4:1 width ratio). imagePath must be an avares URI for
    /// the speak icon. The returned Border is what the delete handler takes out of the list.
    /// </summary>
    private Control CreateStudentCell(CreatedStudent student, string imagePath)
    {
        Grid row = new()
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("4*,1*"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(10)
        };

        TextBox nameTextBox = new()
        {
            Text = student.Name,
            FontFamily = _fontFamily,
            FontSize = 25,
            CornerRadius = new CornerRadius(7),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10),
            Watermark = "Name",
            Margin = new Thickness(0, 0, 20, 5),
            Background = new SolidColorBrush(Color.Parse("#EEEEEE"))
        };

        // cloudSaveTimer must be declared before any closures capture it
        DispatcherTimer cloudSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
        // Shared by all handlers of this cell. Each edit sets it and restarts the timer, so typing
        // three letters 100 ms apart gives one save about 800 ms after the last key.
        bool pendingCloudSave = false;
        cloudSaveTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the tick run once per burst of edits. The timer only starts
            // again on a later edit.
            cloudSaveTimer.Stop();
            // Guards against a tick that arrives after the pending save was already handled.
            if (!pendingCloudSave) return;
            // Cleared before the await, so an edit made during the save sets the flag again and
            // gets its own save.
            pendingCloudSave = false;

            // For a student that is in no class yet, do a full room save
            // instead of a per-student update
            if (student.ParentClass == null)
            {
                // The per-student save is skipped in this case; the whole room is saved instead.
                await CloudSyncService.FullSaveAsync();
                return;
            }

            // The usual path: only this student's data is pushed.
            await CloudSyncService.SaveStudentAsync(student);
        };

        // Declare studentBorder before the lambdas that reference it.
        // C# definite-assignment rules require it to be known at the point of capture,
        // even though it's only assigned after the lambdas are created.
        Border? studentBorder = null;
        // The last non-blank name, put back when the name box is left empty.
        string savedName = student.Name;

        // Every keystroke updates the model at once. Only the cloud save is delayed. MarkModified
        // is skipped when the student has no parent class.
        nameTextBox.TextChanged += (_, _) =>
        {
            student.Name = nameTextBox.Text ?? string.Empty;
            student.ParentClass?.MarkModified(false);
            pendingCloudSave = true;
            cloudSaveTimer.Stop();
            cloudSaveTimer.Start();
        };

        // When focus leaves the name box, a blank name is replaced with the last non-blank name.
        nameTextBox.LostFocus += (_, _) =>
        {
            // Copies the final text once more, in case no TextChanged came before focus left.
            student.Name = nameTextBox.Text ?? string.Empty;
            // Moves focus onto the cell's border so the box stays unfocused. Before the border is
            // assigned, the null-conditional makes this a no-op.
            studentBorder?.Focus();

            // Whitespace-only names count as blank. For example "   " is replaced by the last
            // saved name.
            if (string.IsNullOrWhiteSpace(nameTextBox.Text))
            {
                // Setting Text here also fires the first TextChanged handler, which copies the
                // restored name into student.Name and schedules a save.
                nameTextBox.Text = savedName;
            }
            else
            {
                // Only non-blank names become the restore value for later blank edits.
                savedName = student.Name;
                pendingCloudSave = true;
                cloudSaveTimer.Stop();
                cloudSaveTimer.Start();
            }
        };

        // Enter commits the name by taking focus away, which runs the LostFocus handler above.
        nameTextBox.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
                studentBorder?.Focus();
        };

        row.Children.Add(nameTextBox);
        // Row 0, column 0: the name box is the first, wide cell.
        Grid.SetRow(nameTextBox, 0);
        Grid.SetColumn(nameTextBox, 0);

        Button deleteButton = new()
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -15, 0, 0),
            Content = new Avalonia.Controls.Image
            {
                Stretch = Avalonia.Media.Stretch.Uniform,
                Source = new Bitmap(AssetLoader.Open(
                    new Uri("avares://eldaTor/Assets/Images/Icons/trash_icon.png")))
            }
        };

        // Delete removes the student from its class through ClassesManager (which saves and
        // pushes the change) and takes the row out of the list.
        deleteButton.Click += (_, _) => RemoveInMemoryStudent(student, studentBorder!);

        row.Children.Add(deleteButton);
        // The delete button shares row 0 with the name box, in the narrow right column.
        Grid.SetRow(deleteButton, 0);
        Grid.SetColumn(deleteButton, 1);

        // Unlike the name box, the pronunciation box may be left blank; no earlier value is put
        // back.
        TextBox pronunciationTextBox = new()
        {
            Text = student.Pronunciation,
            FontFamily = _fontFamily,
            FontSize = 25,
            CornerRadius = new CornerRadius(7),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10),
            Watermark = "Pronunciation",
            Margin = new Thickness(0, 5, 20, 0),
            Background = new SolidColorBrush(Color.Parse("#EEEEEE"))
        };

        // Same debounce pattern as the name box, sharing the same flag and timer, so edits to
        // either box merge into one save.
        pronunciationTextBox.TextChanged += (_, _) =>
        {
            student.Pronunciation = pronunciationTextBox.Text ?? string.Empty;
            student.ParentClass?.MarkModified(false);
            pendingCloudSave = true;
            cloudSaveTimer.Stop();
            cloudSaveTimer.Start();
        };

        // Reschedules a save on every focus loss, even when the text did not change.
        pronunciationTextBox.LostFocus += (_, _) =>
        {
            student.Pronunciation = pronunciationTextBox.Text ?? string.Empty;
            student.ParentClass?.MarkModified(false);
            pendingCloudSave = true;
            cloudSaveTimer.Stop();
            cloudSaveTimer.Start();
        };

        row.Children.Add(pronunciationTextBox);
        // Row 1 places the pronunciation box under the name box.
        Grid.SetRow(pronunciationTextBox, 1);
        Grid.SetColumn(pronunciationTextBox, 0);

        Button speakButton = new()
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 5, 0, 0),
            Content = new Avalonia.Controls.Image
            {
                Stretch = Stretch.Uniform,
                Source = new Bitmap(AssetLoader.Open(new Uri(imagePath)))
            }
        };

        // Hands the pronunciation box to ShowBehaviorModalClass, with the first and third
        // arguments null.
        speakButton.Click += (_, _) =>
        {
            ShowBehaviorModalClass(null, pronunciationTextBox, null);
        };

        row.Children.Add(speakButton);
        Grid.SetRow(speakButton, 1);
        Grid.SetColumn(speakButton, 1);

        // The lambdas above captured this variable, not its value, so from here on they see the
        // border when they run.
        studentBorder = new Border
        {
            Background = _background,
            CornerRadius = _cornerRadius,
            Padding = new Thickness(10),
            Child = row
        };

        // Cleanup cloud save timer when removed from the visual tree, unless a save is still pending
        studentBorder.DetachedFromVisualTree += (_, _) =>
        {
            // When a save is still pending, the timer keeps running, so its tick still clears the
            // flag and saves after the row is gone.
            if (!pendingCloudSave) cloudSaveTimer.Stop();
        };

        return studentBorder;
    }
    
    /// <summary>
    /// Posting defers the rebuild to the UI thread, whatever thread raised the selection change.
    /// </summary>
    private void OnSelectedClassChangedForListView(CreatedClasses selectedClass)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Don't rebuild the view if it is not even visible
            if (VisualRoot == null) return;
            // Rebuilds only while the view is attached and the room state is Classes. In any other
            // state the change is ignored.
            if (eldaTor.Models.NavigationManager.CurrentRoomState != eldaTor.Models.NavigationManager.CurrentRoomBank.Classes)
                return;

            // The old highlighted border belongs to cells that PopulateTestCells replaces, so the
            // reference is dropped first.
            _currentlySelectedToggleBorder = null;
            PopulateTestCells();
        });
    }

    /// <summary>
    /// Stores the import service, loads the courses and shows the import classes view on the UI thread.
    /// </summary>
    public static async Task CompleteGoogleClassroomImportSignInAsync(GoogleClassroomImportService importService)
    {
        try
        {
            // Stored in static fields before navigation, so the state exists when the new ListView
            // is built.
            _googleImportService = importService;
            // Runs off the UI thread's blocking path. If it throws, no navigation happens and the
            // catch shows the error.
            _googleCourses = await importService.GetCoursesAsync();

            // Awaiting InvokeAsync makes this method finish only after the navigation decision has
            // run on the UI thread.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Already showing the right view — just don't navigate/reset
                if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.GoogleClassroomImportClasses)
                    return;

                // Navigate with animation, without resetting animations
                NavigationManager.NavigateViews(
                    new ListView(),
                    NavigationManager.CurrentRoomBank.GoogleClassroomImportClasses,
                    true,
                    false);
            });
        }
        catch (Exception ex)
        {
            // Any failure, whether fetching courses or navigating, becomes a platform message with
            // the exception text. Nothing is rethrown to the caller.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                DesktopOnlyMessage.ShowPlatformMessage("Google Classroom import failed: " + ex.Message));
        }
    }


    
    /// <summary>
    /// Builds one routine row. Column 0 holds the title and an optional "Local" badge; column 1
    /// holds the time above the day badges. The whole row is a button wrapped for swipe-to-delete.
    /// </summary>
    private Button CreateRoutinesCell(
        CreatedWeeklyRoutine routine,
        string mainText,
        string detailText,
        bool[] activeDays)
    {
        // Expect exactly 7 booleans: Sun..Sat
        if (activeDays is null || activeDays.Length != 7)
            throw new ArgumentException("The activeDays array must have exactly 7 elements.");

        // Time string (host local time presumed)
        var dt = DateTime.Today.Add(routine.Time);
        // Formats with the current culture. For example, a Time of 15:26 gives "3:26 PM" on an
        // en-US system.
        string timeText = dt.ToString("h:mm tt"); // e.g., "3:26 PM"

        // Root grid (inside the Button)
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),   // left (title + pills) | right (time over day letters)
            Margin = new Thickness(10, 0, 10, 0),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Tag = routine,
        };

        // ----- LEFT COLUMN: Title + local badge -----
        var leftStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        // Wrap is set together with ellipsis trimming, so long titles take more lines inside the
        // star column.
        var titleText = new TextBlock
        {
            Text = mainText,
            FontFamily = _fontFamily,
            FontSize = 25,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        leftStack.Children.Add(titleText);

        // The badge appears only for routines flagged IsLocal.
        if (routine.IsLocal)
        {
            leftStack.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#e8e8e8")),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "Local",
                    FontFamily = _fontFamily,
                    FontSize = 12,
                    Foreground = Brushes.Black,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            });
        }

        // The left stack fills the star column, so it takes all width the time column does not
        // need.
        root.Children.Add(leftStack);
        Grid.SetColumn(leftStack, 0);

        // ----- RIGHT COLUMN: Time (top) + day letters (bottom) -----
        var rightGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        var timeBlock = new TextBlock
        {
            Text = timeText,
            FontFamily = _fontFamily,
            FontSize = 25,
            Foreground = new SolidColorBrush(Color.Parse("#B0B0B0")),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        rightGrid.Children.Add(timeBlock);
        Grid.SetRow(timeBlock, 0);


        // Bottom: custom day badges and letters for Mon..Fri
        var lettersStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 5
        };

        // Custom days are shown first, sorted ascending, each as a 30x30 circle holding its
        // ToString text.
        foreach (var d in routine.CustomDays.OrderBy(x => x))
            lettersStack.Children.Add(new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Background = new SolidColorBrush(Color.Parse("#b26c88")),
                Margin = new Thickness(0, 6, 0, 0),
                Child = new TextBlock
                {
                    Text = d.ToString(),
                    FontFamily = _fontFamily,
                    FontSize = 10,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            });


        // Build pairs in visual order: Mon..Fri
        string[] letters = { "M", "T", "W", "Th", "F" };
        // Maps each letter to its slot in activeDays (Sun=0 .. Sat=6). Index 0 and 6 are never
        // read, so weekend days never get a pill.
        int[] indices = {  1, 2, 3, 4, 5 };

        // With custom days only the active weekdays are shown; otherwise all weekdays are shown
        if (routine.CustomDays.Count > 0)
        {
            // Only active weekdays are added. For example, with Mon and Wed true this adds just
            // "M" and "W", after the custom-day circles.
            for (int i = 0; i < letters.Length; i++)
                if (activeDays[indices[i]]) lettersStack.Children.Add(CreateDayPill(letters[i], true));
        }
        else
        {
            // All five pills are added, and the active flag sets how each is drawn. For example, a
            // Tue-only routine still shows M T W Th F.
            for (int i = 0; i < letters.Length; i++)
                lettersStack.Children.Add(CreateDayPill(letters[i], activeDays[indices[i]]));
        }
        rightGrid.Children.Add(lettersStack);
        // Row 1 puts the day badges under the time text.
        Grid.SetRow(lettersStack, 1);

        // Assemble
        root.Children.Add(rightGrid);

        Grid.SetColumn(rightGrid, 1);

        // Releases on the grid go to RoutinesEditViewGrid_Click. The routine stored in Tag is
        // reachable from the sender there.
        root.PointerReleased += RoutinesEditViewGrid_Click;

        Button? routineButton = null;

        // The swipe wrapper sits between the grid and the button. A completed swipe calls
        // DeleteCell for this routine with isListView set.
        var wrappedRoot = SwipeToDelete.Wrap(root, () => DeleteCell(routine, isListView: true));

        var button = new Button
        {
            Content = wrappedRoot,
            Background = _background,
            CornerRadius = _cornerRadius,
            Padding = new Thickness(15),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        // The value is kept in a nullable local that the tunnel handler below works with.
        routineButton = button;

        // Tunnel routing: the button itself marks a left press handled before a plain handler
        // would see it.
        routineButton.AddHandler(PointerPressedEvent, (sender, e) =>
        {
            // Records which button was pressed and where, relative to this view, in shared fields.
            // Tunneling runs this before the button's own press handling.
            if (sender is Button btn)
                _pressButton = btn;

            _isPointerPressedOffset = true;
            _startPointerPoint = e.GetPosition(this);
        }, RoutingStrategies.Tunnel);

        // The caller adds this button to the list; the routine remains reachable through the inner
        // grid's Tag.
        return routineButton;
    }
}
