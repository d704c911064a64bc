/*
 * Part of the ListView control that gets students into the class being edited.
 * BuildImportedStudentNames turns roster entries into short display names, adding a last initial
 * only where first names collide. OnImportClick replaces the cell container with a paste-in form,
 * and Add All adds one student per line to the class from ClassesManager.GetClassBeingEdited
 * before PopulateTestCells rebuilds the cells. OnAddStudentClick adds one empty student and
 * inserts its cell in place, then focuses it once layout has run. The two Google Classroom
 * handlers await async import methods, and the course lists they rely on are static, so every
 * ListView instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using eldaTor.Services;
namespace eldaTor
{
    public partial class ListView : UserControl
    {
		/// <summary>
		/// Builds the list of display-ready names we will feed into the carousel,
		/// and appends the last initial (e.g., "John S.") when there are duplicates of the same first name.
		/// </summary>
		internal static List<string> BuildImportedStudentNames(List<GoogleClassroomStudentItem> students)
        {
            // Prepare entries: original name, firstName, lastInitial
            var prepared = students
                .Select(s =>
                {
                    // A null FullName becomes an empty string, so the split below never sees null.
                    var full = (s.FullName ?? string.Empty).Trim();
                    var parts = full.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                    // After trimming, zero parts only happens when full is empty, so this fallback
                    // yields an empty name that the Where below then filters out.
                    var first = parts.Count > 0 ? parts[0] : full; // fallback
                    // An initial only exists when there are at least two words, and it is taken
                    // from the last word. For example "sara van dyke" gives first "sara" and
                    // initial "D".
                    var lastInitial = parts.Count > 1 && !string.IsNullOrWhiteSpace(parts[^1])
                        ? char.ToUpperInvariant(parts[^1][0]).ToString()
                        : string.Empty;
                    return (Original: full, FirstName: first, LastInitial: lastInitial);
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.FirstName))
                .ToList();

            // Identify duplicate first names (case-insensitive)
            var firstNamesWithDuplicates = prepared
                .GroupBy(x => x.FirstName, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Output keeps input order and each entry's own casing. "John Smith" and "john Doe"
            // become "John S." and "john D." because the duplicate check ignores case.
            var result = new List<string>();

            foreach (var p in prepared)
            {
                // If this is a duplicated first name, append last initial (if available)
                if (firstNamesWithDuplicates.Contains(p.FirstName) && !string.IsNullOrWhiteSpace(p.LastInitial))
                {
                    result.Add($"{p.FirstName} {p.LastInitial}.");
                }
                else
                {
                    // A duplicated first name with no surname stays bare. "John" and "John Smith"
                    // give "John" and "John S.".
                    result.Add(p.FirstName);
                }
            }

            return result;
        }
        /// <summary>
        /// Walks the logical Parent chain upward and returns the nearest enclosing ScrollViewer, or
        /// null if no ancestor is one.
        /// </summary>
        private ScrollViewer FindParentScrollViewer(Control control)
        {
            var parent = control.Parent;
            while (parent != null)
            {
                if (parent is ScrollViewer scrollViewer)
                    return scrollViewer;

                parent = parent.Parent;
            }
            return null;
        }
        /// <summary>
        /// Static, so these course lists are shared by all ListView instances rather than held per
        /// control.
        /// </summary>
        private static List<GoogleClassroomCourseItem> _googleCourses = [];
        private static readonly List<(CheckBox box, GoogleClassroomCourseItem item)> _googleCourseSelections = [];
        private void OnImportClick(object sender, RoutedEventArgs e)
        {
            ImportButton.IsVisible = false;
            var selectedClass = ClassesManager.GetClassBeingEdited();
            if (selectedClass == null)
            {
                Console.WriteLine("No class selected.");
                return;
            }

            // Removes the current student cells so the import form takes their place.
            // PopulateTestCells later restores them.
            CustomCellContainer.Children.Clear();

            var instructionText = new TextBlock
            {
                Text = "Import Students",
                FontFamily = _fontFamily,
                FontSize = 26,
                Margin = new Thickness(10, 0, 10, 8),
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var noteText = new TextBlock
            {
                Text = "Enter one student per line. You can also paste in Sheets/Excel columns:",
                FontFamily = _fontFamilyRegular,
                FontSize = 16,
                Margin = new Thickness(10, 0, 10, 8),
                TextWrapping = TextWrapping.Wrap
            };

            var inputTextBox = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Watermark = "e.g.\nJohn\nSara\n…",
                FontFamily = _fontFamilyRegular,
                FontSize = 22,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.Parse("#CCCCCC")),
                Padding = new Thickness(12, 12, 12, 30),
                Background = new SolidColorBrush(Color.Parse("#EEEEEE")),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Marks the box as multiline for text input methods, alongside AcceptsReturn.
            inputTextBox.SetValue(Avalonia.Input.TextInput.TextInputOptions.MultilineProperty, true);

            // The scroller has a fixed height of 250, so long pasted lists scroll inside it
            // instead of growing the grid row.
            ScrollViewer containerScroll = new ScrollViewer
            {
                Content = inputTextBox,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                BringIntoViewOnFocusChange = true,
                Margin = new Thickness(10, 0, 10, 10),
                Height = 250
            };

            // On Return, scrolling is posted to the dispatcher so it runs after the new line is
            // laid out. It also restores focus if the key press moved it away. Every other key
            // scrolls to the end at once.
            inputTextBox.KeyDown += (_, args) =>
            {
                if (args.Key == Avalonia.Input.Key.Return || args.Key == Avalonia.Input.Key.Enter)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        containerScroll.ScrollToEnd();
                        if (!inputTextBox.IsFocused)
                            inputTextBox.Focus();
                    });
                }
                containerScroll.ScrollToEnd();
            };

            // Cancel discards the typed text.
            var cancelButton = new Button
            {
                Content = "Cancel",
                FontFamily = _fontFamilyRegular,
                FontSize = 20,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.Parse("#eeeeee")),
                MinWidth = 130,
                MinHeight = 40,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            var addAllButton = new Button
            {
                Content = "Add All",
                FontFamily = _fontFamilyRegular,
                FontSize = 20,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.Parse("#a2caa9")),
                MinWidth = 130,
                MinHeight = 40,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10, 4, 10, 10),
                Children = { cancelButton, addAllButton }
            };

            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto")
            };
            Grid.SetRow(instructionText, 0);
            Grid.SetRow(noteText, 1);
            Grid.SetRow(containerScroll, 2);
            Grid.SetRow(buttonRow, 3);

            grid.Children.Add(instructionText);
            grid.Children.Add(noteText);
            grid.Children.Add(containerScroll);
            grid.Children.Add(buttonRow);
            CustomCellContainer.Children.Add(grid);

            // Cancel only rebuilds the cells. Nothing is added, and the typed text is dropped with
            // the form.
            cancelButton.Click += (_, __) => PopulateTestCells();
            addAllButton.Click += (_, __) =>
            {
                // Splitting on both CR and LF with RemoveEmptyEntries handles Windows and Unix
                // line endings and blank lines alike. For example "John\r\n\r\n  Sara \n" yields
                // "John" and "Sara".
                var lines = (inputTextBox.Text ?? string.Empty)
                    .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s));

                // Each line is added as given, so repeated names become separate students.
                foreach (var line in lines)
                    selectedClass.AddStudent(line, "");

                ImportButton.IsVisible = true;
                PopulateTestCells();
                // Switches the navigation room state to the students bank after the import.
                NavigationManager.CurrentRoomState = NavigationManager.CurrentRoomBank.Students;
                // The ScrollViewer property may be null here, hence the null-conditional call.
                ScrollViewer?.ScrollToEnd();
            };

            // Posted at Background priority so focus happens after the new grid is attached. The
            // caret goes to the end, which is 0 for an empty box.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                inputTextBox.Focus();
                inputTextBox.CaretIndex = inputTextBox.Text?.Length ?? 0;
            }, Avalonia.Threading.DispatcherPriority.Background);
        }
        private static bool _scrollToEndAfterAddingRoutine = false;
        /// <summary>
        /// Cells are rebuilt only after the note has been added, so the refresh shows it.
        /// </summary>
        private async void AddCurrentNoteAndRefresh()
        {
            await NotesManager.AddCurrentNoteAsync();
            PopulateTestCells();
        }
        /// <summary>
        /// Async void event handlers that hand the work to the Google Classroom import tasks and
        /// await them.
        /// </summary>
        private async void OnClickGoogleClassroom(object sender, RoutedEventArgs e) => await StartGoogleClassroomImportAsync();
        private async void OnImportSelectedClassesClick(object sender, RoutedEventArgs __) => await ImportSelectedGoogleClassesAsync();
        private void OnAddStudentClick(object sender, RoutedEventArgs e)
        {
            var selectedClass = ClassesManager.GetClassBeingEdited();
            if (selectedClass == null) return;

            // create a new (empty) student entry
            selectedClass.AddStudent("", "");

            // get the newly added student
            var keys = selectedClass.Students;
            // Relies on AddStudent appending, so the last entry in Students is the student just
            // created.
            var newStudent = keys[keys.Count - 1];

            // create a cell control for the new student
            var newCell = CreateStudentCell(newStudent, "avares://eldaTor/Assets/Images/Icons/volume.png");

            // insert before the last element of the container
            int insertIndex = Math.Max(0, CustomCellContainer.Children.Count - 1);
            // Inserting before the last child keeps the container's trailing element at the
            // bottom. Math.Max makes the index 0 when the container is empty.
            CustomCellContainer.Children.Insert(insertIndex, newCell);
            // Deferred to Background priority so the new cell has been laid out and its TextBox
            // exists among its visual descendants. SelectAll lets typing replace the cell's
            // contents.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                ScrollViewer.ScrollToEnd();
                var txt = newCell.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
                if (txt != null)
                {
                    txt.Focus();
                    txt.SelectAll();
                }
                SticksSettings.ResetSticks();
            }, Avalonia.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Passes the reason straight to NotesAlertsService.StopPingLoop.
        /// </summary>
        internal static void StopNotesPingLoop(string reason) => NotesAlertsService.StopPingLoop(reason);
    }
}
