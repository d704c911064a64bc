/*
 * Builds the list screen's content for the room named by NavigationManager.CurrentRoomState:
 * CustomCellContainer is emptied and then filled with cells, pickers or panels for that room. Most
 * rooms come in pairs. A settings list stores the clicked setting's name in
 * NavigationManager.SelectedSetting and pushes a new ListView in the matching config room. That
 * config room reads the name back, lists its options, and on a click writes the chosen option into
 * a static settings class before navigating back. Other rooms list and create classes, layouts,
 * seating charts, routines and notes, pick a student for a seat, or import Google Classroom
 * courses. After the switch, the phone layout is applied and the outer scroll viewer is moved to
 * the end or to the top, or left alone, depending on the room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System.Reactive;
using ManagedBass;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
namespace eldaTor;
public partial class ListView : UserControl
{
    /// <summary>
    /// Rebuilds the view from scratch on each call, starting from an emptied container, so cells
    /// from an earlier build or room do not remain. The body itself awaits nothing. The
    /// asynchronous work (name prompts, imports) lives inside click handlers, which run after this
    /// method has returned.
    /// </summary>
    private async Task LoadListAsync()
    {
        // This clear runs before any case, so rooms whose case does not clear again still start
        // from an empty container.
        CustomCellContainer.Children.Clear();
        ApplyListBackgroundTint();
        // One case runs for the current room. A room with no case leaves the container empty and
        // goes straight to the phone and scroll handling after the switch.
        switch (NavigationManager.CurrentRoomState)
        {
            // Seat picker: lists an (Empty) choice plus every student of the chart's class who
            // does not already sit in some other seat.
            case NavigationManager.CurrentRoomBank.SeatingChartStudentPicker:
                {
                    // Screens that use the small top border also shift the image 100 units to the
                    // left. The large-border screens set only the image source.
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    CustomCellContainer.Children.Clear();

                    // Get seat context
                    var chart = SeatingChartSeatContext.CurrentChart;
                    int seatIndex = SeatingChartSeatContext.SeatIndex;

                    // The list is built only when the chart has a selected class with a student
                    // list and the seat index is zero or more. Otherwise the screen stays empty,
                    // with no (Empty) cell either.
                    if (chart?.SelectedClass?.Students != null && seatIndex >= 0)
                    {
                        // "(Empty)" button - remove assignment
                        var emptyBtn = CreateSimpleCell("(Empty)");
                        // Choosing (Empty) clears the seat in both the manual and the generated
                        // assignment maps, so neither still puts a student there. A null
                        // GeneratedAssignments is skipped by the null-conditional call.
                        // MarkModified runs before the screen navigates back.
                        emptyBtn.Click += (s, e) =>
                        {
                            chart.ManualAssignments.Remove(seatIndex);
                            chart.GeneratedAssignments?.Remove(seatIndex);
                            chart.MarkModified();
                            NavigationManager.NavigateBackAsync(true);
                        };
                        // (Empty) is added first, so it sits above every student cell.
                        CustomCellContainer.Children.Add(emptyBtn);

                        // Assigned student IDs
                        var assignedStudentIds = chart.ManualAssignments
                            .Where(kvp => kvp.Key != seatIndex)
                            .Select(kvp => kvp.Value)
                            .ToHashSet();
                        // List all students, skip assigned ones
                        foreach (var student in chart.SelectedClass.Students)
                        {
                            // Only allow if student is not assigned to any other seat
                            if (assignedStudentIds.Contains(student.Id)) continue;

                            // The set built above leaves out this seat's own entry, so whoever
                            // sits here now is still listed and can be picked again. Example:
                            // assignments {0→A, 4→B} with seatIndex 4 give the set {A}, so A is
                            // skipped and B stays in the list. The local copy gives each click
                            // handler its own student reference.
                            var currentStudent = student; // Create local copy from the foreach loop variable

                            // Cells are labelled by name only. Two students with the same name
                            // give two identical-looking cells bound to different Ids.
                            var btn = CreateSimpleCell(currentStudent.Name);
                            // A click places the student in the seat, overwriting any manual
                            // assignment already there. Then any unwanted partner of that student
                            // who sits in a seat touching this one is unassigned.
                            btn.Click += (_, __) =>
                            {
                                // Repeats the seat-index test inside the handler. The student
                                // reference is the captured local copy.
                                if (seatIndex >= 0 && currentStudent != null)
                                {
                                    // 1. Assign the student to the clicked seat
                                    chart.ManualAssignments[seatIndex] = currentStudent.Id;

                                    // 2. Find unwanted partners for this student
                                    var unwantedPartners = chart.UnwantedPairsByClass.GetOrAdd(chart.SelectedClass.Id)
                                        .Where(p => p.Students.Any(s => s.Id == currentStudent.Id))
                                        .SelectMany(p => p.Students.Select(s => s.Id).Where(id => id != currentStudent.Id))
                                        .ToHashSet();

                                    // 3. Find and remove all unwanted partners only from their unwanted positions
                                    var keysToRemove = new List<int>();
                                    // Each unwanted partner Id is looked for across every manual
                                    // assignment. The partner set comes from the unwanted pairs of
                                    // the chart's selected class that include the placed student,
                                    // minus the placed student's own Id.
                                    foreach (var partnerId in unwantedPartners)
                                    {
                                        // Every seat is scanned for each partner. Seats that hold
                                        // another student are passed over by the test below.
                                        foreach (var seat in chart.ManualAssignments)
                                        {
                                            // Only a seat holding this partner goes on to the
                                            // adjacency test.
                                            if (seat.Value == partnerId)
                                            {
                                                // Check if this seat is an unwanted position for the partner
                                                bool isUnwantedPosition = false;
                                                // The layout puts each seat (by seat index) on a
                                                // grid cell: X is its column and Y its row. A seat
                                                // index the layout does not have is left alone.
                                                var seats = chart.Layout?.Seats ?? new List<Seat>();
                                                // Both seat indexes must exist in the layout before
                                                // their X and Y can be read. If either is past the
                                                // end of Seats, or the chart has no layout (giving
                                                // an empty list), the partner's seat is left as it
                                                // is.
                                                if (seatIndex >= seats.Count || seat.Key >= seats.Count)
                                                    continue;

                                                // The chosen seat gives the centre row and column,
                                                // and the partner's seat is compared against its
                                                // neighbours. The cast to int drops any fractional
                                                // part of X and Y before comparing.
                                                int unwantedRow = (int)seats[seatIndex].Y;
                                                int unwantedCol = (int)seats[seatIndex].X;
                                                int seatRow = (int)seats[seat.Key].Y;
                                                int seatCol = (int)seats[seat.Key].X;

                                                // The eight offsets are the side and corner
                                                // neighbours of the chosen seat. The seat's own cell
                                                // is not among them.
                                                var offsets = new List<(int row, int col)>
                                        {
                                            (-1, 0), (1, 0), // up/down
                                            (0, -1), (0, 1), // left/right
                                            (-1, -1), (-1, 1), // top corners
                                            (1, -1), (1, 1)    // bottom corners
                                        };
                                                // Example: the chosen seat is at column 3, row 2 and
                                                // the partner sits at column 4, row 3. The offset
                                                // (1, 1) gives row 3, column 4, which matches, so
                                                // that seat is marked for removal. A partner at
                                                // column 5, row 2 matches no offset and keeps the
                                                // seat.
                                                for (int i = 0; i < offsets.Count; i++)
                                                {
                                                    // Row comes from Y and column from X, in the same
                                                    // way as the reads above.
                                                    int row = unwantedRow + offsets[i].row;
                                                    int col = unwantedCol + offsets[i].col;
                                                    // Neighbours that fall outside the grid are skipped.
                                                    if (row < 0 || col < 0)
                                                        continue;

                                                    // The first matching neighbour is enough, so the
                                                    // loop stops there.
                                                    if (seatRow == row && seatCol == col)
                                                    {
                                                        isUnwantedPosition = true;
                                                        break;
                                                    }
                                                }

                                                // Only remove if this is an unwanted position
                                                if (isUnwantedPosition)
                                                {
                                                    // Keys are only collected here. Removal waits until
                                                    // the scans finish, so ManualAssignments is not
                                                    // changed while the inner foreach is still
                                                    // enumerating it.
                                                    keysToRemove.Add(seat.Key);
                                                }
                                            }
                                        }
                                    }
                                    // Each marked seat is emptied. The partner is unassigned, not
                                    // moved to another seat, and GeneratedAssignments is not
                                    // touched here.
                                    foreach (var key in keysToRemove)
                                        chart.ManualAssignments.Remove(key);

                                    // MarkModified runs once, after both the assignment and the
                                    // removals, and then the screen returns to the previous view.
                                    chart.MarkModified();
                                    NavigationManager.NavigateBackAsync(true);
                                    return;
                                }
                            };
                            // Student cells follow the order of the class's Students list, with
                            // students seated elsewhere left out.
                            CustomCellContainer.Children.Add(btn);
                        }
                    }
                    break;
                }
            // Hall pass settings list: one description cell per setting, showing its current
            // value.
            case NavigationManager.CurrentRoomBank.HallPassSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/hallpass_border_big.png")));
                    CustomCellContainer.Children.Clear();
                    // A click stores the setting's name in NavigationManager.SelectedSetting and
                    // pushes a new ListView in the hallPassConfig room, which reads that name back
                    // to list its options.
                    foreach (var setting in HallPassSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            // SelectedSetting is set before NavigateViews, since the new view
                            // builds its option list from it.
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.hallPassConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            // Hall pass option list for the setting chosen on the previous screen.
            case NavigationManager.CurrentRoomBank.hallPassConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    CustomCellContainer.Children.Clear();
                    // Options come from GetOptionsForSetting for the stored setting name, one
                    // simple cell each.
                    foreach (var option in HallPassSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            // The stored name and each known name both pass through
                            // NormalizeSettingName, so the match depends on that normalization
                            // rather than on the exact display text. The first matching branch
                            // takes the clicked option. A name that matches no branch throws
                            // ArgumentException from the click handler, and no navigation happens.
                            var normalized = HallPassSettings.NormalizeSettingName(NavigationManager.SelectedSetting);
                            if (normalized == HallPassSettings.NormalizeSettingName("Bypass"))
                                HallPassSettings.Bypass = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Voice"))
                                HallPassSettings.Voice = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Display Total Hall Time"))
                                HallPassSettings.DisplayTotalHallTime = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Warning Sound"))
                                HallPassSettings.WarningSound = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Initial Alert Sound"))
                                HallPassSettings.HallPassVolume = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("MaxStudents"))
                            {
                                // A MaxStudents option that does not parse as an integer leaves
                                // MaxStudents unchanged, and the screen still navigates back.
                                // Example: "4" sets 4; a non-numeric text changes nothing.
                                if (int.TryParse(option, out int num))
                                    HallPassSettings.MaxStudents = num;
                            }
                            else if (normalized == HallPassSettings.NormalizeSettingName("Queue Student Annoucement"))
                                HallPassSettings.QueueAnnouncement = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Queue Confirm Auto-Dismiss"))
                                HallPassSettings.QueueReadyTime = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Queue"))
                                HallPassSettings.Queue = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("First_Warning"))
                                HallPassSettings.First_Warning = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Second_Warning"))
                                HallPassSettings.Second_Warning = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Auto Remove After 2nd Warning"))
                                HallPassSettings.AutoDismiss = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Bathroom Daily Limit"))
                                HallPassSettings.BathroomDailyLimit = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("ReturnSound"))
                                HallPassSettings.ReturnSound = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Choice 2"))
                                HallPassSettings.Slot2 = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Choice 3"))
                                HallPassSettings.Slot3 = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Choice 4"))
                                HallPassSettings.Slot4 = option;
                            else if (normalized == HallPassSettings.NormalizeSettingName("Choice 5"))
                                HallPassSettings.Slot5 = option;
                            else
                                throw new ArgumentException($"Invalid setting: {NavigationManager.SelectedSetting}");
                            // Reached only after a branch ran. The throw above skips it.
                            NavigationManager.NavigateBackAsync(true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            // Routine list: a settings panel with four combo boxes above a scrollable, filtered
            // list of routines that ends with an add cell.
            case NavigationManager.CurrentRoomBank.RoutinesList:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/routines_border_big.png")));
                    CustomCellContainer.Children.Clear();

                    // Root grid: [0]=filter area, [1]=scrollable list
                    var routinesPanelGrid = new Grid();
                    // Row 0 sizes to the settings panel and row 1 takes the remaining height for
                    // the routine list.
                    routinesPanelGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // Row 0: Filter + Settings
                    routinesPanelGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star))); // Row 1: Routine list

                    var routinesPanelGridBorder = new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 1),
                        BorderThickness = new Thickness(0),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(10),
                        Margin = new Thickness(10),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Top
                    };
                    var filterRowPanel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6, Margin = new Thickness(0, 0, 0, 6) };
                    // settingsButton, dropdownGrid and the four combo boxes are assigned to fields
                    // that are replaced on every build. showSettings is a field too, so whether
                    // the settings are shown carries over when this view rebuilds the list.
                    settingsButton = new Button
                    {
                        Content = showSettings ? "Hide Settings" : "Show Settings",
                        HorizontalAlignment = HorizontalAlignment.Right,
                        FontFamily = _fontFamilyRegular,
                        Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 1),
                        CornerRadius = new CornerRadius(10),
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(12, 6, 12, 6)
                    };
                    // The four settings sections share one stretched column and sit in rows 0 to 3
                    // in the order filter, mute, block length, current day. Their visibility
                    // follows showSettings.
                    dropdownGrid = new Grid
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Margin = new Thickness(0, 6, 0, 6),
                        IsVisible = showSettings
                    };
                    dropdownGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                    // Rows: filter, mute, block length, current day
                    dropdownGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    dropdownGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    dropdownGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    dropdownGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                    // Filter
                    var filterSection = new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#EEEEEE"), 1),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(10),
                        Margin = new Thickness(5)
                    };
                    var filterPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                    var filterText = new TextBlock { Text = "Filter List:", FontFamily = _fontFamilyRegular, FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
                    var filterOptions = new List<string> { "All", "M", "T", "W", "Th", "F", "Sa", "Su" };
                    // The filter values are "All", seven weekday abbreviations, and the custom day
                    // numbers "1" to "9": Enumerable.Range(1, 9) yields 1 through 9.
                    filterOptions.AddRange(Enumerable.Range(1, 9).Select(i => $"{i}")); // Add custom day options
                    comboFilter = new ComboBox
                    {
                        ItemsSource = filterOptions,
                        Width = 100,
                        BorderThickness = new Thickness(0),
                        FontFamily = _fontFamilyRegular,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        FontSize = 18
                    };
                    // IndexOf returns -1 when the stored filter is not one of the options, and
                    // that falls back to index 0, "All". Example: a stored filter of "Th" is index
                    // 4, and "3" is index 10 (after "All", the seven days, "1" and "2").
                    int filterIndex = filterOptions.IndexOf(RoutinesManager.Filter);
                    comboFilter.SelectedIndex = filterIndex < 0 ? 0 : filterIndex;
                    // The handler is attached after SelectedIndex is set, so the initial selection
                    // does not reach OnRoutinesFilterOrMuteChanged. The same order is kept for the
                    // other three combo boxes, and all four share that handler.
                    comboFilter.SelectionChanged += OnRoutinesFilterOrMuteChanged;

                    filterPanel.Children.Add(filterText);
                    filterPanel.Children.Add(comboFilter);
                    filterSection.Child = filterPanel;
                    Grid.SetRow(filterSection, 0);
                    dropdownGrid.Children.Add(filterSection);

                    // Mute routines
                    var muteSection = new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#EEEEEE"), 1),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(10),
                        Margin = new Thickness(5)
                    };
                    var mutePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                    var muteText = new TextBlock { Text = "Mute Routines:", FontFamily = _fontFamilyRegular, FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
                    var muteOptions = new List<string> { "Off", "Mute All", "Mute Weekly", "Mute Block Days" };
                    comboMute = new ComboBox
                    {
                        ItemsSource = muteOptions,
                        Width = 180,
                        BorderThickness = new Thickness(0),
                        FontFamily = _fontFamilyRegular,
                        FontSize = 18
                    };
                    // Mute modes are mapped to list positions by hand, so the order of muteOptions
                    // must stay in step with these indexes. Any other mode value shows "Off".
                    comboMute.SelectedIndex = RoutinesManager.RoutineMuteMode switch
                    {
                        RoutinesManager.RoutineMuteOptions.Off => 0,
                        RoutinesManager.RoutineMuteOptions.MuteAll => 1,
                        RoutinesManager.RoutineMuteOptions.MuteWeekly => 2,
                        RoutinesManager.RoutineMuteOptions.MuteBlockDays => 3,
                        _ => 0
                    };
                    comboMute.SelectionChanged += OnRoutinesFilterOrMuteChanged;

                    mutePanel.Children.Add(muteText);
                    mutePanel.Children.Add(comboMute);
                    muteSection.Child = mutePanel;
                    Grid.SetRow(muteSection, 1);
                    dropdownGrid.Children.Add(muteSection);

                    // Block length
                    var blockLengthSection = new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#EEEEEE"), 1),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(10),
                        Margin = new Thickness(5)
                    };
                    var blockLengthPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                    var blockLengthText = new TextBlock { Text = "Block Length:", FontFamily = _fontFamilyRegular, FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
                    // Block lengths run from "2 Days" to "10 Days": Range(2, 9) yields nine values
                    // starting at 2.
                    var rotationLengthOptions = Enumerable.Range(2, 9).Select(i => $"{i} Days").ToList();
                    comboRotationLength = new ComboBox
                    {
                        ItemsSource = rotationLengthOptions,
                        Width = 100,
                        BorderThickness = new Thickness(0),
                        FontFamily = _fontFamilyRegular,
                        FontSize = 18
                    };
                    // A rotation of N days sits at index N - 2, clamped to the list. Example: 5
                    // gives index 3, "5 Days". 1 gives -1, clamped to 0, "2 Days". 12 gives 10,
                    // clamped to 8, "10 Days".
                    comboRotationLength.SelectedIndex = Math.Clamp(RoutinesManager.LengthOfRotation - 2, 0, rotationLengthOptions.Count - 1);
                    comboRotationLength.SelectionChanged += OnRoutinesFilterOrMuteChanged;

                    blockLengthPanel.Children.Add(blockLengthText);
                    blockLengthPanel.Children.Add(comboRotationLength);
                    blockLengthSection.Child = blockLengthPanel;
                    Grid.SetRow(blockLengthSection, 2);
                    dropdownGrid.Children.Add(blockLengthSection);

                    // Current day
                    var currentDaySection = new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#EEEEEE"), 1),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(10),
                        Margin = new Thickness(5)
                    };
                    var currentDayPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                    var currentDayText = new TextBlock { Text = "Current Day:", FontFamily = _fontFamilyRegular, FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
                    // The day list has one entry per day of the stored rotation length. Math.Max
                    // keeps a length of 0 or less from producing an empty list. The list is built
                    // from RoutinesManager.LengthOfRotation at build time, not from the
                    // block-length combo box.
                    var currentDayOptions = Enumerable.Range(1, Math.Max(1, RoutinesManager.LengthOfRotation))
                        .Select(i => $"{i}")
                        .ToList();
                    comboCurrentDay = new ComboBox
                    {
                        ItemsSource = currentDayOptions,
                        Width = 100,
                        BorderThickness = new Thickness(0),
                        FontFamily = _fontFamilyRegular,
                        FontSize = 18
                    };
                    // Example: a 4-day rotation on day 6 gives index 5, clamped to 3, so "4" is
                    // shown. Day 0 gives -1, clamped to index 0, "1".
                    comboCurrentDay.SelectedIndex = Math.Clamp(RoutinesManager.CurrentRotationDay - 1, 0, currentDayOptions.Count - 1);
                    comboCurrentDay.SelectionChanged += OnRoutinesFilterOrMuteChanged;

                    currentDayPanel.Children.Add(currentDayText);
                    currentDayPanel.Children.Add(comboCurrentDay);
                    currentDaySection.Child = currentDayPanel;
                    Grid.SetRow(currentDaySection, 3);
                    dropdownGrid.Children.Add(currentDaySection);

                    // A click flips the shared showSettings flag and updates the grid's visibility
                    // and the button text together, so the three stay in agreement.
                    settingsButton.Click += (_, _) =>
                    {
                        showSettings = !showSettings;
                        dropdownGrid.IsVisible = showSettings;
                        settingsButton.Content = showSettings ? "Hide Settings" : "Show Settings";
                    };

                    // The button sits above the dropdown grid in one vertical panel, which becomes
                    // row 0 of the routines grid.
                    filterRowPanel.Children.Add(settingsButton);
                    filterRowPanel.Children.Add(dropdownGrid);
                    routinesPanelGridBorder.Child = filterRowPanel;
                    Grid.SetRow(routinesPanelGridBorder, 0);
                    routinesPanelGrid.Children.Add(routinesPanelGridBorder);

                    // Display routines, filtered and sorted by time
                    var stackPanel = new StackPanel { Spacing = 5 };
                    // Only routines that pass PassesFilter are shown, ordered by time of day.
                    // OrderBy keeps the original list order for routines at equal times.
                    var sortedRoutines = RoutinesManager.RoutineList
                        .Where(PassesFilter)
                        .OrderBy(routine => routine.Time)
                        .ToList();

                    int rowCount = 0;
                    foreach (var routine in sortedRoutines)
                    {
                        // dayNums is indexed by the DayOfWeek value, Sunday at 0 through Saturday
                        // at 6, so every DayOfWeek fits the seven slots. Example: Monday and
                        // Wednesday set slots 1 and 3.
                        var dayNums = new bool[7];
                        foreach (var day in routine.Days)
                            dayNums[(int)day] = true;
                        // The time is shown as two-digit hours and minutes. The backslash escapes
                        // the colon in the custom TimeSpan format. Example: 8 hours 5 minutes
                        // shows as 08:05.
                        var button = CreateRoutinesCell(routine, routine.Name, routine.Time.ToString(@"hh\:mm"), dayNums);
                        // For the "None" and "Ads" roles, only the first two routines in display
                        // order stay clickable. Later rows are disabled but kept at full opacity,
                        // so they still look like normal rows.
                        if (UserLocalData.CurrentUserRole == "None" || UserLocalData.CurrentUserRole == "Ads")
                        {
                            if (rowCount >= 2)
                            {
                                button.IsEnabled = false;
                                button.Opacity = 1;
                            }
                        }
                        stackPanel.Children.Add(button);
                        rowCount++;
                    }
                    // The add handler first clears showAdsOption. It then returns without creating
                    // anything when two or more routines exist and IsRoleActiveOrTransition
                    // returns false.
                    Button addButton = CreateAddCell((s, e) =>
                    {
                        NavigationManager.showAdsOption = false;
                        if (RoutinesManager.RoutineList.Count >= 2 && !NavigationManager.IsRoleActiveOrTransition())
                            return;
                        var existingRoutines = RoutinesManager.RoutineList.OrderBy(r => r.Time).ToList();

                        RoutinesManager.CreatedWeeklyRoutine newRoutine;

                        // A new routine copies the settings of the latest routine by time. Its day
                        // and custom-day lists are new lists, so editing the new routine's days
                        // does not change the routine it was copied from. With no routines yet, it
                        // starts at 8:00 on Monday with no custom days, no mute, no tool reset and
                        // no class change.
                        if (existingRoutines.Any())
                        {
                            var last = existingRoutines.Last();

                            newRoutine = RoutinesManager.CreateRoutine(
                                "New Routine",
                                last.Time,
                                new List<DayOfWeek>(last.Days),
                                new List<int>(last.CustomDays),
                                last.MuteRoutine,
                                last.ResetTools,
                                last.ChangeClassTo
                            );
                        }
                        else
                        {
                            newRoutine = RoutinesManager.CreateRoutine(
                                "New Routine",
                                TimeSpan.FromHours(8),  // 8 AM
                                new List<DayOfWeek> { DayOfWeek.Monday },
                                new List<int> { },
                                false,
                                false,
                                null
                            );
                        }
                        // Both scroll fields are updated before the navigation call below.
                        _scrollToEndAfterAddingRoutine = true;
                        _savedRoutineListScrollOffset = null;

                        // SelectedRoutine is set before NavigateViews, since the navigation call
                        // receives only the view and the room.
                        NavigationManager.SelectedRoutine = newRoutine;
                        NavigationManager.NavigateViews(
                            new RoutinesView(),
                            NavigationManager.CurrentRoomBank.RoutinesCreate,
                            useTransition: true,
                            addToBackStack: true
                        );
                    });
                    Control addButtonContent = addButton;
                    // The lock icon appears only for the "None" role with two or more routines;
                    // the "Ads" role gets the plain add cell. The icon shares the button's grid
                    // cell at its top-right corner and is not hit-testable, so clicks on it reach
                    // the button underneath.
                    if (RoutinesManager.RoutineList.Count >= 2 && UserLocalData.CurrentUserRole == "None")
                    {
                        var addButtonLockWrap = new Grid();
                        addButtonLockWrap.Children.Add(addButton);
                        var lockIcon = new Image
                        {
                            Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/Icons/crown_icon.png"))),
                            Width = 24,
                            Height = 24,
                            Stretch = Stretch.Uniform,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(4),
                            IsHitTestVisible = false
                        };
                        addButtonLockWrap.Children.Add(lockIcon);
                        addButtonContent = addButtonLockWrap;
                    }
                    // The add cell is the last item in the scrollable list, after all routine
                    // rows.
                    stackPanel.Children.Add(addButtonContent);
                    var scrollViewer = new ScrollViewer
                    {
                        Content = stackPanel,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Background = Brushes.Transparent,
                        Margin = new Thickness(10, 0, 10, 10),
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                    };
                    // The inner scroll viewer is kept in a field. This room is also left out of
                    // the outer scroll adjustment at the end of the method.
                    _routineListScrollViewer = scrollViewer;
                    Grid.SetRow(scrollViewer, 1);
                    routinesPanelGrid.Children.Add(scrollViewer);
                    CustomCellContainer.Children.Add(routinesPanelGrid);
                    break;
                }
            // Notes room: each note as a card, followed by an add and record row, all in one
            // scrolling stack.
            case NavigationManager.CurrentRoomBank.Notes:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/notes_border_big.png")));
                    CustomCellContainer.Children.Clear();

                    // Notes cards + bottom action row (+ / Record) stay scrollable as one list
                    var notesStack = new StackPanel { Spacing = 10 };
                    // The stack is handed to AttachStopOnAnyInteraction before any card is added.
                    // The cards and the action row added later all become its children.
                    Services.NotesAlertsService.AttachStopOnAnyInteraction(notesStack);
                    // Records how many notes this build shows, read from NotesList before the loop
                    // runs.
                    _shownNotesCount = NotesManager.NotesList.Count;
                    foreach (var note in NotesManager.NotesList)
                    {
                        // Each note's cell is wrapped in a rounded shell with a shadow and a
                        // two-stop gradient. The cell itself comes from CreateNotesCell.
                        Control notesCell = CreateNotesCell(note);
                        var notesCardShell = new Border
                        {
                            CornerRadius = new CornerRadius(18),
                            Margin = new Thickness(4, 0),
                            Padding = new Thickness(0)
                        };

                        // The shadow string follows Avalonia's box-shadow syntax: x offset 0, y
                        // offset 3, blur 10, spread 0, then the colour.
                        notesCardShell.BoxShadow = BoxShadows.Parse("0 3 10 0 #16000000");
                        // Relative points (0,0) to (0,1) run the gradient from the top to the
                        // bottom of the shell's own bounds.
                        notesCardShell.Background = new LinearGradientBrush
                        {
                            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                            GradientStops =
                            {
                                new GradientStop(Color.Parse("#FFFFFAF0"), 0),
                                new GradientStop(Color.Parse("#FFF3E8D2"), 1)
                            }
                        };

                        notesCardShell.Child = notesCell;
                        notesStack.Children.Add(notesCardShell);
                    }

                    // Two star columns of equal weight split the row evenly between the add and
                    // record buttons, with 10 units between them.
                    var notesAddRecordGrid = new Grid
                    {
                        Margin = new Thickness(4, 8, 4, 0),
                        ColumnSpacing = 10,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                            new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                        }
                    };

                    // Adding a note adds an empty note stamped with the current routine and
                    // rebuilds the list, where it is typed into.
                    var addNoteButton = CreateNotesActionCell("+", "Add Note", AddCurrentNoteAndRefresh);

                    // Record Note calls ShowOrRunWithPaywall with the NotesSlide room, a new
                    // NotesView and the notesTool room, and that call decides what is shown.
                    var recordNoteButton = CreateNotesActionCell(
                        "●",
                        "Record Note",
                        () => NavigationManager.ShowOrRunWithPaywall(
                            NavigationManager.CurrentRoomBank.NotesSlide,
                            new NotesView(),
                            NavigationManager.CurrentRoomBank.notesTool));

                    Grid.SetColumn(addNoteButton, 0);
                    Grid.SetColumn(recordNoteButton, 1);

                    notesAddRecordGrid.Children.Add(addNoteButton);
                    notesAddRecordGrid.Children.Add(recordNoteButton);

                    notesStack.Children.Add(notesAddRecordGrid);

                    // The bottom margin of 14 leaves space below the action row at the end of the
                    // list.
                    notesStack.Margin = new Thickness(10, 0, 10, 14);

                    CustomCellContainer.Children.Add(notesStack);
                    break;
                }
            // App settings list, using the same list-then-config pattern as the hall pass
            // settings.
            case NavigationManager.CurrentRoomBank.AppSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/app_settings_border_big.png")));
                    CustomCellContainer.Children.Clear();
                    // A click stores the setting name and pushes the appConfig room, which lists
                    // the options for that setting.
                    foreach (var setting in AppSettingsManager.AppSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.appConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            // Classroom display settings: a reduced view of the screen display settings.
            case NavigationManager.CurrentRoomBank.ClassroomDisplaySettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    CustomCellContainer.Children.Clear();

                    // Only show these allowed settings
                    var allowedSettings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "Auto Appear",
                        "Progress Bar",
                        "Routine Times"
                    };
                    // Only the three listed settings are shown, matched case-insensitively through
                    // the set's comparer and kept in the order GetAllSettingsWithCurrentValues
                    // returns them. Clicks open screenDisplayConfig, the same config room used by
                    // the full screen display list.
                    var filteredSettings = ScreenDisplaySettings.GetAllSettingsWithCurrentValues()
                        .Where(setting => allowedSettings.Contains(setting.Setting));

                    foreach (var setting in filteredSettings)
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.screenDisplayConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            // App setting options, with an explanation placed above them for Volume Override.
            case NavigationManager.CurrentRoomBank.appConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    CustomCellContainer.Children.Clear();

                    // Spaces are removed and case is ignored, so "Volume Override" and
                    // "volumeoverride" both show the explanation above the options.
                    if (NavigationManager.SelectedSetting.Replace(" ", "").Equals("VolumeOverride", StringComparison.OrdinalIgnoreCase))
                    {
                        var infoBlock = new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 18,
                            Margin = new Thickness(10, 0, 10, 10),
                            FontFamily = _fontFamily 
                        };

                        // The explanation is two runs in one wrapping text block; only the second
                        // run gets the dark red foreground.
                        infoBlock.Inlines.Add(new Avalonia.Controls.Documents.Run
                        {
                            Text = "Volume Override will snap your computer's main volume to the selected amount whenever eldaTor makes a sound. " +
                               "This assures that tools and routines are always at the same level when they are triggered. " +
                               "Muting your computer will ignore this setting. "
                        });

                        infoBlock.Inlines.Add(new Avalonia.Controls.Documents.Run
                        {
                            Text = "Be careful during meetings! Simply turning down your computer will not stop routines from playing at your set volume. You need to mute your computer, turn this setting to off, or close the app.",
                            Foreground = new SolidColorBrush(Colors.DarkRed, 1)
                        });

                        CustomCellContainer.Children.Add(infoBlock);
                    }
                    // One simple cell per option of the stored setting, added after the
                    // explanation when there is one.
                    foreach (var option in AppSettingsManager.AppSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            // Setting names are matched with their spaces removed and with case
                            // counting. "PreventSpeakerSleep" and "BrownNoise" both write
                            // BrownNoise. Any other name throws ArgumentException from the click
                            // handler before navigation.
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "PreventSpeakerSleep":
                                case "BrownNoise":
                                    AppSettingsManager.AppSettings.BrownNoise = option;
                                    break;
                                case "ControllerDoublePress":
                                    // Enum.Parse needs the option text, spaces removed, to equal a
                                    // member name exactly with case counting. Text that matches no
                                    // member throws ArgumentException.
                                    AppSettingsManager.AppSettings.ControllerDoublePress = Enum.Parse<AppSettingsManager.AppSettings.ControllerPressOptions>(option.Replace(" ", ""));
                                    break;
                                case "PopUpScreenMonitor":
                                    AppSettingsManager.AppSettings.PopUpScreenMonitor = Enum.Parse<AppSettingsManager.AppSettings.PopUpScreenMonitorOptions>(option.Replace(" ", ""));
                                    break;
                                case "VolumeOverride":
                                    // The option, spaces removed, gets an underscore prefix before
                                    // parsing, so the matching enum member must carry that prefix.
                                    // C# identifiers cannot begin with a digit, and the prefix
                                    // allows member names for option texts that do.
                                    AppSettingsManager.AppSettings.VolumeOverride = Enum.Parse<AppSettingsManager.AppSettings.VolumeOverrideOptions>("_" + option.Replace(" ", ""));
                                    break;
                                case "PopUpScreenCorner":
                                    AppSettingsManager.AppSettings.PopUpScreenCorner = Enum.Parse<AppSettingsManager.AppSettings.PopUpScreenCornerOptions>(option.Replace(" ", ""));
                                    break;
                                default:
                                    throw new ArgumentException($"Unknown setting: {NavigationManager.SelectedSetting}");
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            // Class list: one cell per class, then an add cell and a Google Classroom import cell.
            case NavigationManager.CurrentRoomBank.Classes:
                {
                    // Entering the class list closes any class open for editing and resets the
                    // sticks before the list is drawn.
                    ClassesManager.CloseClassForEditing();
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/classes_border_big.png")));
                    Tool_Settings.SticksSettings.ResetSticks();
                    CustomCellContainer.Children.Clear();
                    // Class cells follow ClassesList order. Each one is passed its class object,
                    // along with the "Edit" and ">" labels.
                    foreach (var createdClass in ClassesManager.ClassesList)
                    {
                        var button = CreateClassesCell(createdClass.ClassName, "Edit", ">", createdClass);
                        CustomCellContainer.Children.Add(button);
                    }
                    // Example: with 3 classes the prompt proposes "Class 4". The handler awaits
                    // the prompt, so it finishes after the click event has returned. The count
                    // taken at the start is compared again after RequestClassCreation, which may
                    // or may not add the class.
                    var addButton = CreateAddCell(async (s, e) =>
                    {
                        // Remember how many classes exist so we can detect if the new one was created
                        int beforeCount = ClassesManager.ClassesList.Count;

                        // Propose a simple name based on current count
                        string proposedName = $"Class {beforeCount + 1}";

                        // Show a centered prompt
                        var newName = await DesktopOnlyMessage.ShowTextInputPromptAsync(
                            "New Class",
                            "Enter a class name:",
                            proposedName);

                        // User cancelled
                        if (string.IsNullOrWhiteSpace(newName))
                            return;

                        // Create the class with the chosen name (the free plan's class limit applies)
                        SubscriptionManager.RequestClassCreation(() => ClassesManager.AddClass(newName.Trim()));

                        // If count didn't increase, something failed silently
                        if (ClassesManager.ClassesList.Count <= beforeCount)
                            return;

                        // The class that was just added is the last one in the list
                        var newClass = ClassesManager.ClassesList[ClassesManager.ClassesList.Count - 1];

                        // Open it for editing (so Students page knows which class to show)
                        ClassesManager.OpenClassForEditing(newClass.Id);

                        // Navigate to the Students page for that class
                        NavigationManager.NavigateViews(
                            new ListView(),
                            NavigationManager.CurrentRoomBank.Students,
                            useTransition: true,
                            addToBackStack: true);
                    });
                    CustomCellContainer.Children.Add(addButton);
                    // The import reports its messages through ShowPlatformMessage. On success the
                    // Classes room is rebuilt with no transition and without a back-stack entry.
                    var googleImportButton = CreateGoogleImportCell("Import From Google Classroom", async (_, _) =>
                    {
                        var success = await GoogleClassroomImportService.ImportFromGoogleAsync(message =>
                        {
                            DesktopOnlyMessage.ShowPlatformMessage(message);
                        });

                        if (success)
                        {
                            NavigationManager.NavigateViews(
                                new ListView(),
                                NavigationManager.CurrentRoomBank.Classes,
                                useTransition: false,
                                addToBackStack: false);
                        }
                    });
                    CustomCellContainer.Children.Add(googleImportButton);
                    break;
                }
            // Google course picker: a title, one checkbox row per course, and Cancel and Import
            // buttons.
            case NavigationManager.CurrentRoomBank.GoogleClassroomImportClasses:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/classes_border_big.png")));
                    CustomCellContainer.Children.Clear();

                    // IMPORTANT:
                    // This must clear BEFORE the new list is created.
                    // If it clears inside CreateListAsync() after LoadListAsync(), it wipes the picker instead.
                    _googleCourseSelections.Clear();

                    var titleBlock = new TextBlock
                    {
                        Text = "Import from Google Classroom",
                        FontFamily = _fontFamily,
                        FontSize = 26,
                        Margin = new Thickness(10, 0, 10, 10),
                        HorizontalAlignment = HorizontalAlignment.Left
                    };

                    var subtitleBlock = new TextBlock
                    {
                        Text = "Select the Google Classroom classes you want to import.",
                        FontFamily = _fontFamilyRegular,
                        FontSize = 16,
                        Margin = new Thickness(10, 0, 10, 10),
                        TextWrapping = TextWrapping.Wrap
                    };

                    CustomCellContainer.Children.Add(titleBlock);
                    CustomCellContainer.Children.Add(subtitleBlock);

                    // One row per entry of _googleCourses, each checkbox starting unchecked.
                    foreach (var googleCourse in _googleCourses)
                    {
                        var rowBorder = new Border
                        {
                            Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 1),
                            CornerRadius = new CornerRadius(10),
                            Padding = new Thickness(15),
                            Margin = new Thickness(10, 4, 10, 4),
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        };

                        // The label adds the section after a dash only when the section is not
                        // blank. Example: name "Math" with section "P2" gives "Math - P2"; an
                        // empty section gives "Math".
                        var checkBox = new CheckBox
                        {
                            IsChecked = false,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Content = new TextBlock
                            {
                                Text = string.IsNullOrWhiteSpace(googleCourse.Section)
                                    ? googleCourse.Name
                                    : $"{googleCourse.Name} - {googleCourse.Section}",
                                FontFamily = _fontFamily,
                                FontSize = 22,
                                TextWrapping = TextWrapping.Wrap
                            }
                        };

                        rowBorder.Child = checkBox;

                        CustomCellContainer.Children.Add(rowBorder);
                        // Each checkbox is stored with its course, so the import can read which
                        // courses are checked when Import is pressed.
                        _googleCourseSelections.Add((checkBox, googleCourse));
                    }

                    var buttonRow = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(10, 10, 10, 10),
                        Spacing = 10
                    };

                    // Cancel and Import are right-aligned in one horizontal row below the course
                    // list, Cancel first.
                    var cancelButton = new Button
                    {
                        Content = "Cancel",
                        FontFamily = _fontFamilyRegular,
                        FontSize = 20,
                        CornerRadius = new CornerRadius(10),
                        Background = new SolidColorBrush(Color.Parse("#eeeeee"), 1),
                        MinWidth = 130,
                        MinHeight = 40,
                        HorizontalContentAlignment = HorizontalAlignment.Center
                    };

                    var importButton = new Button
                    {
                        Content = "Import",
                        FontFamily = _fontFamilyRegular,
                        FontSize = 20,
                        CornerRadius = new CornerRadius(10),
                        Background = new SolidColorBrush(Color.Parse("#BFE8B8"), 1),
                        MinWidth = 130,
                        MinHeight = 40,
                        HorizontalContentAlignment = HorizontalAlignment.Center
                    };
                    // Cancel returns to the class list with no transition and without adding to
                    // the back stack.
                    cancelButton.Click += (_, _) =>
                    {
                        NavigationManager.NavigateViews(
                            new ListView(),
                            NavigationManager.CurrentRoomBank.Classes,
                            useTransition: false,
                            addToBackStack: false);
                    };

                    importButton.Click += async (_, _) =>
                    {
                        // The service receives new lists copied from both fields, so later changes
                        // to those fields do not alter the lists it holds. The checkboxes in the
                        // copied pairs are the same objects shown on screen.
                        await GoogleClassroomImportService.ImportSelectedCoursesAsync(
                            new List<GoogleClassroomCourseItem>(_googleCourses),
                            new List<(CheckBox CheckBox, GoogleClassroomCourseItem Course)>(_googleCourseSelections),
                            message =>
                            {
                                DesktopOnlyMessage.ShowPlatformMessage(message);
                            });
                    };

                    buttonRow.Children.Add(cancelButton);
                    buttonRow.Children.Add(importButton);
                    CustomCellContainer.Children.Add(buttonRow);
                    break;
                }
            // Student list for the class currently open for editing, ending with an add cell.
            case NavigationManager.CurrentRoomBank.Students:
                {
                    // The Import button is made visible in this room.
                    ImportButton.IsVisible = true;
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    CustomCellContainer.Children.Clear();
                    var classBeingEdited = ClassesManager.GetClassBeingEdited();
                    // With no class open for editing, a message goes to the console and the
                    // container stays empty, with no add cell.
                    if (classBeingEdited == null)
                    {
                        Console.WriteLine("No class selected.");
                        break;
                    }
                    foreach (var student in classBeingEdited.Students)
                    {
                        // Student cells follow the class's Students order, and all of them get the
                        // same volume icon path.
                        Control studentCell = CreateStudentCell(student,
                            "avares://eldaTor/Assets/Images/Icons/volume.png");
                        CustomCellContainer.Children.Add(studentCell);
                    }
                    // The add cell's click is handled by OnAddStudentClick.
                    Button addButton = CreateAddCell(OnAddStudentClick);
                    CustomCellContainer.Children.Add(addButton);
                    break;
                }
            case NavigationManager.CurrentRoomBank.UnwantedStudentList:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    // The unwanted and wanted pair, group, seating and zone rooms each set the
                    // small border and hand the whole list to their own Populate method.
                    PopulateUnwantedStudents();
                    break;
                }
            case NavigationManager.CurrentRoomBank.UnwantedClasses:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    PopulateUnwantedClasses();
                    break;
                }
            case NavigationManager.CurrentRoomBank.UnwantedGroups:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    PopulateUnwantedGroups();
                    break;
                }
            case NavigationManager.CurrentRoomBank.UnwantedSeatingGroups:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    PopulateUnwantedSeatingGroups();
                    break;
                }
            case NavigationManager.CurrentRoomBank.UnwantedSeatingStudents:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    PopulateUnwantedSeatingStudents();
                    break;
                }
            case NavigationManager.CurrentRoomBank.WantedSeatingGroups:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    PopulateWantedSeatingGroups();
                    break;
                }
            case NavigationManager.CurrentRoomBank.WantedSeatingStudents:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    PopulateWantedSeatingStudents();
                    break;
                }
            case NavigationManager.CurrentRoomBank.StudentZonePreferences:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    PopulateStudentZonePreferences();
                    break;
                }

            // Layout list: one cell per layout, then an add cell that names, creates and opens a
            // new layout.
            case NavigationManager.CurrentRoomBank.Layouts:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    CustomCellContainer.Children.Clear();
                    foreach (var layout in LayoutsManager.LayoutsList)
                    {
                        var button = CreateLayoutCell(layout.Name, ">", layout);
                        CustomCellContainer.Children.Add(button);
                    }
                    // Example: with 2 layouts the prompt proposes "Layout 3". A blank or
                    // whitespace answer stops here.
                    var addButton = CreateAddCell(async (s, e) =>
                    {
                        int beforeCount = LayoutsManager.LayoutsList.Count;
                        string proposedName = $"Layout {beforeCount + 1}";
                        
                        var newName = await DesktopOnlyMessage.ShowTextInputPromptAsync(
                            "New Layout",
                            "Enter a layout name:",
                            proposedName);

                        if (string.IsNullOrWhiteSpace(newName))
                            return;

                        LayoutsManager.AddLayout(newName.Trim());                        
                        // The editor opens only when AddLayout grew the list, and the new layout
                        // is taken as the last entry.
                        if (LayoutsManager.LayoutsList.Count <= beforeCount)
                            return;
                        
                        var newLayout = LayoutsManager.LayoutsList[LayoutsManager.LayoutsList.Count - 1];
                        
                        // The editor view is pushed with the Layouts room, not with a separate
                        // editor room as the seating charts use.
                        NavigationManager.NavigateViews(
                            new LayoutEditorView(newLayout),
                            NavigationManager.CurrentRoomBank.Layouts,
                            useTransition: true,
                            addToBackStack: true);
                    });
                    CustomCellContainer.Children.Add(addButton);
                    break;
                }
            // Seating chart list: one cell per chart, then an add cell that names, creates and
            // opens a new chart.
            case NavigationManager.CurrentRoomBank.SeatingChartsList:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    CustomCellContainer.Children.Clear();
                    foreach (var chart in SeatingChartManager.ChartsList)
                    {
                        var button = CreateSeatingChartCell(chart.Name, ">", chart);
                        CustomCellContainer.Children.Add(button);
                    }
                    var addButton = CreateAddCell(async (s, e) =>
                    {
                        var beforeCount = SeatingChartManager.ChartsList.Count;
                        // Example: with 4 charts the prompt proposes "Chart 5".
                        var proposedName = $"Chart {beforeCount + 1}";
                        var newName = await DesktopOnlyMessage.ShowTextInputPromptAsync(
                            "New Seating Chart",
                            "Enter a seating chart name:",
                            proposedName);
                        if (string.IsNullOrWhiteSpace(newName))
                            return;

                        // The chart is created with only its trimmed name set. Its other members
                        // keep whatever defaults CreatedSeatingChart gives them.
                        SeatingChartManager.AddChart(new CreatedSeatingChart { Name = newName.Trim() });
                        if (SeatingChartManager.ChartsList.Count <= beforeCount)
                            return;

                        // As with classes and layouts, the chart just added is assumed to be the
                        // last entry, and the editor opens in the SeatingChartsEditor room.
                        var newChart = SeatingChartManager.ChartsList[SeatingChartManager.ChartsList.Count - 1];

                        NavigationManager.NavigateViews(
                            new SeatingChartEditorView(newChart),
                            NavigationManager.CurrentRoomBank.SeatingChartsEditor,
                            useTransition: true,
                            addToBackStack: true);
                    });
                    CustomCellContainer.Children.Add(addButton);
                    break;
                }
            case NavigationManager.CurrentRoomBank.BrainBreakSettings:
            {
                TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/brainbreakreal_border_big.png")));
                // The brain break list and the tool settings lists below follow the same
                // list-then-config pattern, each pushing its own config room.
                foreach (var setting in BrainBreakSettings.GetAllSettingsWithCurrentValues())
                {
                    var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                    cell.Click += (_, _) =>
                    {
                        NavigationManager.SelectedSetting = setting.Setting;
                        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.brainBreakConfig, useTransition: true, addToBackStack: true);
                    };
                    CustomCellContainer.Children.Add(cell);
                }
                break;
            }
            case NavigationManager.CurrentRoomBank.TransitionsSettings:
            {
                TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/transitions_border_big.png")));
                // Transition settings open transitionsConfig.
                foreach (var setting in TransitionsSettings.GetAllSettingsWithCurrentValues())
                {
                    var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                    cell.Click += (_, _) =>
                    {
                        NavigationManager.SelectedSetting = setting.Setting;
                        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.transitionsConfig, useTransition: true, addToBackStack: true);
                    };
                    CustomCellContainer.Children.Add(cell);
                }
                break;
            }
            case NavigationManager.CurrentRoomBank.timerSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/timer_border_big.png")));
                    // Timer settings open timerConfig.
                    foreach (var setting in TimerSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.timerConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.AISettings:
            {
                TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                TopImage.Margin = new Thickness(-100, 0, 0, 0);
                // AI settings use the small border and open aiConfig.
                CustomCellContainer.Children.Clear();
                foreach (var setting in AISettings.GetAllSettingsWithCurrentValues())
                {
                    var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                    cell.Click += (_, _) =>
                    {
                        NavigationManager.SelectedSetting = setting.Setting;
                        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.aiConfig, useTransition: true, addToBackStack: true);
                    };
                    CustomCellContainer.Children.Add(cell);
                }
                break;
            }
            case NavigationManager.CurrentRoomBank.bellSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/bell_border_big.png")));
                    // Bell settings open the bellConifg room, spelled as it is in the room enum.
                    foreach (var setting in BellSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.bellConifg, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.sticksSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/sticks_border_big.png")));
                    // Sticks settings open sticksConfig.
                    foreach (var setting in SticksSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.sticksConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.coinSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/coin_border_big.png")));
                    // Coin settings open coinConfig.
                    foreach (var setting in CoinSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.coinConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.notesSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/notes_border_big.png")));

                    // Notes settings open notesConfig, which handles only the exact names "Dailey
                    // Alert" and "Alert Time".
                    foreach (var setting in NotesSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.notesConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.groupsSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/groups_border_big.png")));
                    // Groups settings show every setting, but only two of them lead to another
                    // screen.
                    foreach (var setting in GroupsSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            // With spaces removed, UnwantedPairs opens the UnwantedClasses room
                            // and Voice opens groupsConfig. Any other groups setting only updates
                            // SelectedSetting, and the click shows nothing new.
                            if (setting.Setting.Replace(" ", "") == "UnwantedPairs")
                            {
                                NavigationManager.NavigateViews(
                                    new ListView(),
                                    NavigationManager.CurrentRoomBank.UnwantedClasses,
                                    useTransition: true,
                                    addToBackStack: true);
                            }
                            else if (setting.Setting.Replace(" ", "") == "Voice")
                            {
                                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.groupsConfig, useTransition: true, addToBackStack: true);
                            }
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.talliesSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/tallies_border_big.png")));
                    // Tallies settings open talliesConfig.
                    foreach (var setting in TalliesSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.talliesConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.heartsSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/hearts_border_big.png")));
                    // Hearts settings open heartsConfig.
                    foreach (var setting in HeartsSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.heartsConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.noiseMeterSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/noisemeter_border_big.png")));
                    // Noise meter settings open noiseMeterConfig.
                    foreach (var setting in NoiseMeterSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.noiseMeterConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.musicBoxSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/musicbox_border_big.png")));
                    // Music box settings open musicBoxConfig.
                    foreach (var setting in MusicBoxSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.musicBoxConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.timeLostSettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderBig/timelost_border_big.png")));
                    // Time lost settings open timeLostConfig.
                    foreach (var setting in TimeLostSettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.timeLostConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.displaySettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    // The display images room is filled by PopulateDisplayImages.
                    PopulateDisplayImages();
                    break;
                }

            case NavigationManager.CurrentRoomBank.screenDisplaySettings:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    // Unlike ClassroomDisplaySettings, this room lists every screen display
                    // setting.
                    foreach (var setting in ScreenDisplaySettings.GetAllSettingsWithCurrentValues())
                    {
                        var cell = CreateDescriptionCell(setting.Setting, setting.Value, ">");
                        cell.Click += (_, _) =>
                        {
                            NavigationManager.SelectedSetting = setting.Setting;
                            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.screenDisplayConfig, useTransition: true, addToBackStack: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.screenDisplayConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in ScreenDisplaySettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            // Names are matched with spaces removed. A name that matches no case
                            // changes nothing, and the screen still navigates back.
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "AutoAppear":
                                    ScreenDisplaySettings.AutoAppear = option;
                                    break;
                                case "Background":
                                    ScreenDisplaySettings.Background = option;
                                    break;                               
                                case "Time":
                                    ScreenDisplaySettings.Time = option;
                                    break;
                                case "Date":
                                    ScreenDisplaySettings.Date = option;
                                    break;
                                case "Routines":
                                    ScreenDisplaySettings.Routines = option;
                                    break;
                                case "ProgressBar":
                                    ScreenDisplaySettings.ProgressBar = option;
                                    break;
                                case "RoutineTimes":
                                    ScreenDisplaySettings.RoutineTimes = option;
                                    break;
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.brainBreakConfig:
            {
                // Any sounds still playing are stopped when this room is built. The bell and
                // transitions config rooms do the same.
                SoundManager.Instance.StopAllSounds();
                TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                TopImage.Margin = new Thickness(-100, 0, 0, 0);
                foreach (var option in BrainBreakSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                {
                    var cell = CreateSimpleCell(option);
                    cell.Click += (_, _) =>
                    {
                        // Only MindfulnessVoice is written. Any other brain break setting
                        // navigates back unchanged.
                        if (NavigationManager.SelectedSetting.Replace(" ", "") == "MindfulnessVoice")
                            BrainBreakSettings.MindfulnessVoice = option;
                        NavigationManager.NavigateBackAsync(useTransition: true);
                    };
                    CustomCellContainer.Children.Add(cell);
                }
                break;
            }
            case NavigationManager.CurrentRoomBank.timerConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in TimerSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "Sound":
                                    // The chosen sound is parsed, preloaded from Sounds\Alerts
                                    // under the application base directory, and played at once as
                                    // a preview. The file is named after the enum member and
                                    // PlaySound is given that same member name. Example: a member
                                    // Chime gives Sounds\Alerts\Chime.mp3.
                                    TimerSettings.Sound = Enum.Parse<TimerSettings.SoundOptions>(option.Replace(" ", ""));
                                    SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + $"Sounds\\Alerts\\{TimerSettings.Sound}.mp3");
                                    SoundManager.Instance.PlaySound(TimerSettings.Sound.ToString());
                                    break;
                                case "Increment":
                                    // Same underscore-prefix rule as VolumeOverride: the enum
                                    // member carries a leading underscore before the option text.
                                    TimerSettings.Increment = Enum.Parse<TimerSettings.IncrementOptions>("_" + option.Replace(" ", ""));
                                    break;
                                case "StopWatch":
                                    TimerSettings.StopWatch = Enum.Parse<TimerSettings.StopWatchOptions>(option.Replace(" ", ""));
                                    break;
                                case "VoiceAlerts":
                                    TimerSettings.VoiceAlerts = Enum.Parse<TimerSettings.VoiceAlertsOptions>(option.Replace(" ", ""));
                                    break;
                                case "VocalCountdown":
                                    TimerSettings.VocalCountdown = Enum.Parse<TimerSettings.VocalCountdownOptions>(option.Replace(" ", ""));
                                    break;
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.sticksConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in SticksSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "AutoReset":
                                    SticksSettings.AutoReset = Enum.Parse<SticksSettings.AutoResetOptions>("_" + option.Replace(" ", ""));
                                    break;
                                case "TrueRandom":
                                // TrueRandom and JarAlwaysFull both write
                                // SticksSettings.TrueRandom. AutoReset uses the underscore prefix.
                                case "JarAlwaysFull":
                                    SticksSettings.TrueRandom = Enum.Parse<SticksSettings.TrueRandomOptions>(option.Replace(" ", ""));
                                    break;
                                case "Voice":
                                    SticksSettings.Voice = Enum.Parse<SticksSettings.VoiceOptions>(option.Replace(" ", ""));
                                    break;
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.coinConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in CoinSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "DefaultRange":
                                    // DefaultRange is parsed with the underscore prefix;
                                    // Anticipation is parsed without it.
                                    CoinSettings.DefaultRange = Enum.Parse<CoinSettings.DefaultRangeOptions>("_" + option.Replace(" ", ""));
                                    break;
                                case "Anticipation":
                                    CoinSettings.Anticipation = Enum.Parse<CoinSettings.AnticipationOptions>(option.Replace(" ", ""));
                                    break;
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.aiConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    CustomCellContainer.Children.Clear();
                    foreach (var option in AISettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "GradeLevel":
                                    // Grade-level texts contain spaces, a slash and parentheses,
                                    // so they are mapped by hand rather than by Enum.Parse. Any
                                    // other text throws ArgumentException from the click handler.
                                    AISettings.GradeLevel = option switch
                                    {
                                        "Off (Normal)" => AISettings.GradeLevelOptions.OffNormal,
                                        "Upper Elementary/Middle School" => AISettings.GradeLevelOptions.UpperElementaryMiddleSchool,
                                        "Lower Elementary" => AISettings.GradeLevelOptions.LowerElementary,
                                        _ => throw new ArgumentException($"Unknown grade-level option: {option}")
                                    };
                                    break;
                                case "SpokenResponse":
                                    AISettings.SpokenResponse = Enum.Parse<AISettings.SpokenResponseOptions>(option.Replace(" ", ""));
                                    break;
                                default:
                                    // Any setting other than GradeLevel and SpokenResponse throws
                                    // before navigation.
                                    throw new ArgumentException($"Unknown AI setting: {NavigationManager.SelectedSetting}");
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.bellConifg:
            {
                SoundManager.Instance.StopAllSounds();
                TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                TopImage.Margin = new Thickness(-100, 0, 0, 0);
                foreach (var option in BellSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                {
                    var cell = CreateSimpleCell(option);
                    cell.Click += (_, _) =>
                    {
                        switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                        {
                            case "Sound":
                                // Sound and Sound2 share SoundOptions and the Sounds\Alerts
                                // folder. Here the path is joined with Path.Combine, and the
                                // choice is previewed the same way as the timer sound.
                                BellSettings.Sound = Enum.Parse<BellSettings.SoundOptions>(option.Replace(" ", ""));
                                SoundManager.Instance.PreloadSound(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", "Alerts", $"{BellSettings.Sound}.mp3"));
                                SoundManager.Instance.PlaySound(BellSettings.Sound.ToString());
                                break;
                            case "Sound2":
                                BellSettings.Sound2 = Enum.Parse<BellSettings.SoundOptions>(option.Replace(" ", ""));
                                SoundManager.Instance.PreloadSound(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", "Alerts", $"{BellSettings.Sound2}.mp3"));
                                SoundManager.Instance.PlaySound(BellSettings.Sound2.ToString());
                                break;
                        }
                        NavigationManager.NavigateBackAsync(useTransition: true);
                    };
                    CustomCellContainer.Children.Add(cell);
                }
                break;
            }
            case NavigationManager.CurrentRoomBank.notesConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    CustomCellContainer.Children.Clear();
                    string setting = NavigationManager.SelectedSetting;

                    // This switch compares the full setting name, spaces and case included, so
                    // only the exact texts "Dailey Alert" and "Alert Time" are handled. Any other
                    // name navigates straight back while the room is being built.
                    switch (setting)
                    {
                        case "Dailey Alert":
                            {
                                foreach (var option in NotesSettings.GetOptionsForSetting("Dailey Alert"))
                                {
                                    var cell = CreateSimpleCell(option);
                                    cell.Click += (_, _) =>
                                    {
                                        // DaileyAlerts stores the option text as it is.
                                        NotesSettings.DaileyAlerts = option;
                                        NavigationManager.NavigateBackAsync(useTransition: true);
                                    };
                                    CustomCellContainer.Children.Add(cell);
                                }
                            }
                            break;
                        case "Alert Time":
                            {
                                // --- Picker UI ---
                                var pickerPanel = CustomCellContainer.Children;

                                // pickerPanel is the container's own child collection, so adding
                                // to it adds straight to the screen.
                                var label = new TextBlock
                                {
                                    Text = "Select Alert Time",
                                    FontFamily = _fontFamily,
                                    FontSize = 26,
                                    Margin = new Thickness(12, 10, 0, 10)
                                };
                                pickerPanel.Add(label);

                                var timePicker = new Border
                                {
                                    Background = new SolidColorBrush(Color.Parse("#EEE"), 1),
                                    CornerRadius = new CornerRadius(10),
                                    Padding = new Thickness(10),
                                    HorizontalAlignment = HorizontalAlignment.Center
                                };

                                var timePanel = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 10,
                                    HorizontalAlignment = HorizontalAlignment.Center
                                };

                                // Hours run 1 to 12 and minutes 00 to 59 with two digits, matching
                                // the 12-hour text produced below.
                                var hourOptions = Enumerable.Range(1, 12).Select(h => h.ToString()).ToList();
                                var minOptions = Enumerable.Range(0, 60).Select(m => m.ToString("D2")).ToList();
                                var ampmOptions = new List<string> { "AM", "PM" };

                                hourSelector = new ComboBox
                                {
                                    MinWidth = 80,
                                    BorderThickness = new Thickness(0),
                                    FontFamily = _fontFamilyRegular,
                                    FontSize = 20,
                                    ItemsSource = hourOptions,
                                    HorizontalContentAlignment = HorizontalAlignment.Center
                                };

                                minuteSelector = new ComboBox
                                {
                                    MinWidth = 80,
                                    BorderThickness = new Thickness(0),
                                    FontFamily = _fontFamilyRegular,
                                    FontSize = 20,
                                    ItemsSource = minOptions,
                                    HorizontalContentAlignment = HorizontalAlignment.Center
                                };

                                ampmSelector = new ComboBox
                                {
                                    MinWidth = 80,
                                    BorderThickness = new Thickness(0),
                                    FontFamily = _fontFamilyRegular,
                                    FontSize = 20,
                                    ItemsSource = ampmOptions,
                                    HorizontalContentAlignment = HorizontalAlignment.Center
                                };

                                // Load current value from settings
                                TimeSpan current = eldaTor.Models.Tool_Settings.NotesSettings.AlertTime;
                                // TimeSpan.Hours is the hour component, 0 to 23, so any whole days
                                // in the stored value are ignored.
                                int hour24 = current.Hours;
                                int currentMinute = current.Minutes;

                                // Convert 24-hour to 12-hour for UI
                                bool isPm = hour24 >= 12;
                                // Conversion to 12-hour time: hours 13 to 23 lose 12, hour 0
                                // becomes 12 AM, and hour 12 stays 12 PM. Example: 13:30 gives
                                // "1", "30", "PM"; 0:05 gives "12", "05", "AM".
                                int hour12 = hour24;
                                if (isPm && hour12 > 12) hour12 -= 12;
                                if (!isPm && hour12 == 0) hour12 = 12;

                                // SelectedItem is set to strings equal to list entries, which
                                // selects the matching entries. Minutes use the same "D2" format
                                // as the list, so 5 matches "05". These selections are made before
                                // AttachAlertTimeHandlers runs.
                                hourSelector.SelectedItem = hour12.ToString();
                                minuteSelector.SelectedItem = currentMinute.ToString("D2");
                                ampmSelector.SelectedItem = isPm ? "PM" : "AM";

                                // --- Event handling---
                                AttachAlertTimeHandlers(hourSelector, minuteSelector, ampmSelector);

                                timePanel.Children.Add(hourSelector);
                                timePanel.Children.Add(new TextBlock { Text = ":", VerticalAlignment = VerticalAlignment.Center, FontSize = 20, FontFamily = _fontFamilyRegular });
                                timePanel.Children.Add(minuteSelector);
                                timePanel.Children.Add(ampmSelector);

                                timePicker.Child = timePanel;
                                pickerPanel.Add(timePicker);
                            }
                            break;
                        default:
                            // Any setting other than the two handled above returns to the previous
                            // screen.
                            NavigationManager.NavigateBackAsync(useTransition: true);
                            break;
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.groupsConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in GroupsSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            if (NavigationManager.SelectedSetting.Replace(" ", "") == "Voice")
                            {
                                // Voice is the only groups setting handled here; any other name
                                // throws ArgumentException from the click handler.
                                GroupsSettings.Voice = Enum.Parse<GroupsSettings.VoiceOptions>(option.Replace(" ", ""));
                            }
                            else
                            {
                                throw new ArgumentException($"Invalid Groups setting: {NavigationManager.SelectedSetting}");
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.talliesConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in TalliesSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "Mode":
                                    TalliesSettings.Mode = Enum.Parse<TalliesSettings.ModeOptions>(option.Replace(" ", ""));
                                    break;
                                case "GoodSound":
                                    TalliesSettings.GoodSound = Enum.Parse<TalliesSettings.GoodSoundOptions>(option.Replace(" ", ""));
                                    // Off is stored but not previewed. Any other good sound is
                                    // preloaded from Sounds\Alerts\Good Sounds and played.
                                    if (TalliesSettings.GoodSound != TalliesSettings.GoodSoundOptions.Off)
                                    {
                                        SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + $"Sounds\\Alerts\\Good Sounds\\{TalliesSettings.GoodSound}.mp3");
                                        SoundManager.Instance.PlaySound(TalliesSettings.GoodSound.ToString());
                                    }
                                    break;
                                case "BadSound":
                                    TalliesSettings.BadSound = Enum.Parse<TalliesSettings.BadSoundOptions>(option.Replace(" ", ""));
                                    // The bad sound follows the same rule, using the Bad Sounds
                                    // folder.
                                    if (TalliesSettings.BadSound != TalliesSettings.BadSoundOptions.Off)
                                    {
                                        SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + $"Sounds\\Alerts\\Bad Sounds\\{TalliesSettings.BadSound}.mp3");
                                        SoundManager.Instance.PlaySound(TalliesSettings.BadSound.ToString());
                                    }
                                    break;
                                default:
                                    // Any setting other than Mode, GoodSound and BadSound throws
                                    // before navigation.
                                    throw new ArgumentException($"Invalid Tallies setting: {NavigationManager.SelectedSetting}");
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.heartsConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in HeartsSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "BadSound":
                                    // The hearts bad sound is always previewed after it is stored,
                                    // with no Off check.
                                    HeartsSettings.BadSound = Enum.Parse<HeartsSettings.BadSoundOptions>(option.Replace(" ", ""));
                                    SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + $"Sounds\\Alerts\\Bad Sounds\\{HeartsSettings.BadSound}.mp3");
                                    SoundManager.Instance.PlaySound(HeartsSettings.BadSound.ToString());
                                    break;
                                case "Amount":
                                    HeartsSettings.Amount = Enum.Parse<HeartsSettings.AmountOptions>("_" + option.Replace(" ", ""));
                                    // Changing Amount resets the hearts right after the new amount
                                    // is stored.
                                    HeartsSettings.ResetHearts();
                                    break;
                                case "AutoReplenish":
                                    // AutoReplenish uses the underscore prefix; ReplenishSound
                                    // does not.
                                    HeartsSettings.AutoReplenish = Enum.Parse<HeartsSettings.AutoReplenishOptions>("_" + option.Replace(" ", ""));
                                    break;
                                case "ReplenishSound":
                                    HeartsSettings.ReplenishSound = Enum.Parse<HeartsSettings.ReplenishSoundOptions>(option.Replace(" ", ""));
                                    break;
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.noiseMeterConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in NoiseMeterSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "BadSound":
                                    NoiseMeterSettings.BadSound = Enum.Parse<NoiseMeterSettings.BadSoundOptions>(option.Replace(" ", ""));
                                    SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + $"Sounds\\Alerts\\Bad Sounds\\{NoiseMeterSettings.BadSound}.mp3");
                                    SoundManager.Instance.PlaySound(NoiseMeterSettings.BadSound.ToString());
                                    break;
                                case "Buffer":
                                    // Buffer uses the underscore prefix. Any other noise meter
                                    // setting navigates back unchanged.
                                    NoiseMeterSettings.Buffer = Enum.Parse<NoiseMeterSettings.BufferOptions>("_" + option.Replace(" ", ""));
                                    break;
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.musicBoxConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in MusicBoxSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            if (NavigationManager.SelectedSetting.Replace(" ", "") == "Volume")
                            {
                                // Only Volume is handled. Any other music box setting navigates
                                // back unchanged.
                                MusicBoxSettings.Volume = Enum.Parse<MusicBoxSettings.VolumeOptions>("_" + option.Replace(" ", ""));
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.timeLostConfig:
                {
                    TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                    TopImage.Margin = new Thickness(-100, 0, 0, 0);
                    foreach (var option in TimeLostSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                    {
                        var cell = CreateSimpleCell(option);
                        cell.Click += (_, _) =>
                        {
                            switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                            {
                                case "GoodSound":
                                    // Good and bad sounds are previewed from their folders as they
                                    // are chosen. RemindAlert uses the underscore prefix.
                                    TimeLostSettings.GoodSound = Enum.Parse<TimeLostSettings.GoodSoundOptions>(option.Replace(" ", ""));
                                    SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + $"Sounds\\Alerts\\Good Sounds\\{TimeLostSettings.GoodSound}.mp3");
                                    SoundManager.Instance.PlaySound(TimeLostSettings.GoodSound.ToString());
                                    break;
                                case "BadSound":
                                    TimeLostSettings.BadSound = Enum.Parse<TimeLostSettings.BadSoundOptions>(option.Replace(" ", ""));
                                    SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + $"Sounds\\Alerts\\Bad Sounds\\{TimeLostSettings.BadSound}.mp3");
                                    SoundManager.Instance.PlaySound(TimeLostSettings.BadSound.ToString());
                                    break;
                                case "RemindAlert":
                                    TimeLostSettings.RemindAlert = Enum.Parse<TimeLostSettings.RemindAlertOptions>("_" + option.Replace(" ", ""));
                                    break;
                                case "TickingSound":
                                    // TickingSound stores the option text itself rather than an
                                    // enum value.
                                    TimeLostSettings.TickingSound = option;
                                    break;
                            }
                            NavigationManager.NavigateBackAsync(useTransition: true);
                        };
                        CustomCellContainer.Children.Add(cell);
                    }
                    break;
                }
            case NavigationManager.CurrentRoomBank.transitionsConfig:
            {
                SoundManager.Instance.StopAllSounds();
                TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                TopImage.Margin = new Thickness(-100, 0, 0, 0);
                foreach (var option in TransitionsSettings.GetOptionsForSetting(NavigationManager.SelectedSetting))
                {
                    var cell = CreateSimpleCell(option);
                    cell.Click += (_, _) =>
                    {
                        switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                        {
                            case "TransitionSong":
                                // The song is parsed by TransitionsSettings.ParseOption rather
                                // than Enum.Parse, then preloaded from Sounds\Transitions and
                                // played as a preview.
                                TransitionsSettings.TransitionSong = TransitionsSettings.ParseOption(option);
                                string songPath = System.IO.Path.Combine(
                                    AppDomain.CurrentDomain.BaseDirectory,
                                    "Sounds",
                                    "Transitions",
                                    $"{TransitionsSettings.TransitionSong}.mp3");
                                SoundManager.Instance.PreloadSound(songPath);
                                SoundManager.Instance.PlaySound(TransitionsSettings.TransitionSong.ToString());
                                break;
                            case "VocalCountdown":
                                TransitionsSettings.VocalCountdown = Enum.Parse<TransitionsSettings.VocalCountdownOptions>(option.Replace(" ", "") ?? "");
                                break;
                        }
                        NavigationManager.NavigateBackAsync(useTransition: true);
                    };
                    CustomCellContainer.Children.Add(cell);
                }
                break;
            }
            case NavigationManager.CurrentRoomBank.VoiceControl:
            {
                // Each command turns on or off in place; listening runs while any is on.
                TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                TopImage.Margin = new Thickness(-100, 0, 0, 0);
                // Three tools are listed, each with the key used in VoiceCommandsEnabled and the
                // name shown on its cell.
                foreach (var (tool, name) in new[] { ("Timer", "Timer"), ("Groups", "Groups"), ("BrainBreaks", "Brain Breaks") })
                {
                    // A tool counts as on only when it has an entry whose value is true. A missing
                    // entry shows Off.
                    bool on = UserLocalData.VoiceCommandsEnabled.TryGetValue(tool, out var enabled) && enabled;
                    var cell = CreateDescriptionCell(name, on ? "On" : "Off", ">");
                    cell.Click += (_, _) =>
                    {
                        // The dictionary is copied with this tool's value set to the opposite of
                        // the state read when the cell was built. The copy is assigned back to
                        // VoiceCommandsEnabled rather than changing the old dictionary in place.
                        UserLocalData.VoiceCommandsEnabled = new(UserLocalData.VoiceCommandsEnabled) { [tool] = !on };
                        if (UserLocalData.VoiceCommandsEnabled.ContainsValue(true))
                            SpeechToTextManager.StartVoiceCommands();
                        else
                            SpeechToTextManager.Stop();
                        // PopulateTestCells runs after every toggle, once listening has been
                        // started or stopped.
                        PopulateTestCells();
                    };
                    CustomCellContainer.Children.Add(cell);
                }
                break;
            }
            case NavigationManager.CurrentRoomBank.attendanceList:
            {
                TopImage.Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png")));
                TopImage.Margin = new Thickness(-100, 0, 0, 0);
                // The attendance list is filled by PopulateAttendanceList, and the sticks are
                // reset afterwards.
                PopulateAttendanceList();
                Tool_Settings.SticksSettings.ResetSticks();
                break;
            }
        }
        // Phone adjustments run after the content of any room is in place.
        ChangeScreenForPhone();
        // Students, Classes, Notes, Layouts and SeatingChartsList end with add, import or action
        // cells, so the outer viewer scrolls to the end. Every other room except RoutinesList
        // scrolls to the top. RoutinesList scrolls inside its own viewer, so the outer position is
        // left as it is.
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Students || NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Classes || NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Notes || NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Layouts || NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.SeatingChartsList)
        {
            // With no ScrollViewer, the null-conditional call does nothing.
            ScrollViewer?.ScrollToEnd();
        }
        else if (NavigationManager.CurrentRoomState != NavigationManager.CurrentRoomBank.RoutinesList)
        {
            ScrollViewer?.ScrollToHome();
        }
    }
}
