/// GroupsView.axaml.cs
/// 
/// Group display screen.
/// - Rotating mode shows one random group at a time in the randomized layout area
/// - Show All displays all randomized groups evenly distributed in the main tool screen area
using Avalonia;
using Avalonia.Controls;
using Avalonia.Animation;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Media;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace eldaTor
{
    public partial class GroupsView : UserControl
    {
        /// <summary>
        /// Timer that ends the tap-to-choose-size phase: each tap restarts it, and when it fires
        /// after a quiet interval, OnInactivityTimeout starts the group display with the current
        /// size.
        /// </summary>
        private DispatcherTimer? _inactivityTimer;

        // PASS 2 timing: how long each group stays on screen
        private const int DisplayOnlyGroupMs = 2000;

        // PASS 1 cadence: small gap between groups while reading/speaking
        private const int BetweenGroupsPass1Ms = 400;

        // PASS 2 cadence: gap between groups
        private const int BetweenGroupsPass2Ms = 350;

        /// <summary>
        /// Fade durations in milliseconds for group transitions; ShowGroupWithQuickFadeAsync swaps
        /// the names in directly and does not read these values.
        /// </summary>
        private const int FadeOutMs = 280;
        private const int FadeInMs = 280;

        /// <summary>
        /// Matches the built-in placeholder names "Student 1" to "Student 25", ignoring case. These
        /// are the same names StartGroupDisplay makes when no class is available, so each
        /// placeholder is sent to the prerecorded-audio path in AnnounceNameAsync.
        /// </summary>
        private static readonly Regex DefaultStudentRegex = new(
            @"^Student\s+(?:[1-9]|1\d|2[0-5])$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Number of students per group. Starts at 1 and goes up by one on each tap in ClickAction,
        /// or is set directly by StartSpeechTimer or StartWatchGroups; grouping code uses
        /// Math.Max(1, _groupSize), so zero or negative values act as 1.
        /// </summary>
        private int _groupSize = 1;
        /// <summary>
        /// Groups built from the selected class's present students. Show All uses these first and
        /// falls back to the default-name groups only when this is null or empty.
        /// </summary>
        private List<List<CreatedStudent>>? _randomizedGroups;
        /// <summary>
        /// Groups of placeholder names, used when no class is selected or the class has no
        /// students.
        /// </summary>
        private List<List<string>>? _randomizedDefaultGroups;
        /// <summary>
        /// Shared stop flag for the background rotation loops. They check it between awaits, so
        /// clearing it stops them at their next check rather than right away.
        /// </summary>
        private bool _isDisplayingGroups;
        /// <summary>
        /// Set to true each time StartGroupDisplay begins a new run.
        /// </summary>
        private bool _isFirstLoop = true;
        /// <summary>
        /// True while the static Show All grid is on screen. ClickAction then only leaves the view,
        /// and a second Show All click is ignored.
        /// </summary>
        private bool _isShowingAll;

        /// <summary>
        /// When true at attach time, the tap-to-size timer waits 2 seconds instead of 1 before
        /// groups start.
        /// </summary>
        public bool ExtraWait;
        /// <summary>
        /// Group size preset by StartSpeechTimer or StartWatchGroups. Zero means no preset, so
        /// OnAttachedToVisualTree enters the tap-to-choose-size mode.
        /// </summary>
        public int _speechGroup;

        // speech pacing (fallback estimate + clamps)
        private const int MinSpeakMs = 700;     // don’t advance too quickly
        /// <summary>
        /// Caps the per-name wait so long names don't hold the rotation for more than 2.8 seconds.
        /// </summary>
        private const int MaxSpeakMs = 2800;    // cap delay for long names
        /// <summary>
        /// Subtracted from the estimate before clamping, so the next name starts slightly before
        /// the estimated end of speech.
        /// </summary>
        private const int TailTrimMs = 120;     // reduce silence at end

        /// <summary>
        /// True only for non-blank names that are a placeholder "Student N" after trimming, for
        /// example " student 7 ".
        /// </summary>
        private static bool IsDefaultStudentName(string? name)
        {
            return !string.IsNullOrWhiteSpace(name) && DefaultStudentRegex.IsMatch(name.Trim());
        }

        /// <summary>
        /// Creates the inactivity timer with a 1-second interval but doesn't start it; ClickAction
        /// starts it, and OnAttachedToVisualTree may change the interval first.
        /// </summary>
        public GroupsView()
        {
            InitializeComponent();

            _inactivityTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _inactivityTimer.Tick += OnInactivityTimeout;
        }

        /// <summary>
        /// The class is refreshed from routines before anything else, so the selection that
        /// StartGroupDisplay reads later is current.
        /// </summary>
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            await ClassesManager.ApplyClassFromRoutinesNow();

            // With no preset size, the first ClickAction call runs the non-displaying branch: size
            // goes from 1 to 2, the "Group Size" label appears, and the timer starts. Stopping the
            // timer before setting the interval makes the new interval take effect from a clean
            // start.
            if (_speechGroup == 0)
            {
                _inactivityTimer.Stop();
                _inactivityTimer.Interval = TimeSpan.FromSeconds(ExtraWait ? 2 : 1);
                ClickAction();
            }
        }

        /// <summary>
        /// Sets the group size and starts rotating groups right away, skipping the tap phase. If
        /// this runs before the view is attached, the nonzero _speechGroup also keeps
        /// OnAttachedToVisualTree from starting the tap phase.
        /// </summary>
        public void StartSpeechTimer(int option)
        {
            _speechGroup = option;
            _groupSize = option;
            StartGroupDisplay();
        }

        /// <summary>
        /// Same effect as StartSpeechTimer: presets the size and starts the display immediately.
        /// </summary>
        public void StartWatchGroups(int groupSize)
        {
            _speechGroup = groupSize;
            _groupSize = groupSize;
            StartGroupDisplay();
        }

        /// <summary>
        /// Presses on any button, or while the pointer is over the Show All button, are ignored, so
        /// those controls' own handlers run without also counting as a tap.
        /// </summary>
        private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.Source is Button || ShowAllButton.IsPointerOver)
                return;

            ClickAction();
        }

        /// <summary>
        /// A tap does one of three things depending on state. While Show All is open, it cleans up
        /// and goes back. While groups rotate, it stops them, cleans up and goes back. Otherwise it
        /// adds one to the group size and restarts the inactivity timer, so groups start only after
        /// taps stop.
        /// </summary>
        public void ClickAction()
        {
            if (_isShowingAll)
            {
                CleanUp();
                _ = NavigationManager.NavigateBackAsync(false);
                return;
            }

            if (_isDisplayingGroups)
            {
                StopGroupDisplay();
                CleanUp();
                _ = NavigationManager.NavigateBackAsync(false);
            }
            else
            {
                // Stop then Start resets the countdown, so the full interval runs again from this
                // tap.
                if (_inactivityTimer == null) return;

                _inactivityTimer.Stop();
                _inactivityTimer.Start();

                _groupSize = _groupSize + 1;
                UpdateGroupSizeLabel();

                SafePlayUi("groups_action");
            }
        }

        /// <summary>
        /// Shows the current group size as one large centered label, replacing whatever the panel
        /// held. This runs on the UI thread because ClickAction can be called from a pointer
        /// handler or from attach.
        /// </summary>
        private void UpdateGroupSizeLabel()
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                GroupDisplayPanel.Opacity = 1.0;
                GroupDisplayPanel.Children.Clear();

                var label = new TextBlock
                {
                    Text = "Group Size\n" + _groupSize,
                    FontFamily = (FontFamily)Application.Current.FindResource("FredokaFontSemiBold"),
                    FontSize = 110,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Center
                };
                // Adds the run-animation style class so styling defined for that class applies to
                // the label.
                label.Classes.Add("run-animation");

                GroupDisplayPanel.Children.Add(label);
            });
        }

        /// <summary>
        /// The tap phase ends here: the one-shot timer is stopped so it doesn't fire again, then
        /// the display starts with whatever size the taps reached.
        /// </summary>
        private void OnInactivityTimeout(object? sender, EventArgs e)
        {
            if (_inactivityTimer == null) return;
            _inactivityTimer.Stop();
            StartGroupDisplay();
        }

        /// <summary>
        /// Resets state and the layout band, then builds random groups. It uses the selected
        /// class's present students when there are any, or 25 placeholder names otherwise. The
        /// chosen rotation loop then runs on a background task.
        /// </summary>
        private void StartGroupDisplay()
        {
            _isDisplayingGroups = true;
            _isShowingAll = false;
            _isFirstLoop = true;
            UseRotatingNamesSafeArea();
            ShowAllButton.IsVisible = true;

            var selectedClass = ClassesManager.GetSelectedClass();
            // A missing class and a class with zero students both fall through to placeholder
            // names.
            if (selectedClass == null || !selectedClass.Students.Any())
            {
                UpdateGroupLabelUI("No class selected. Using default students.");

                var allStudentNames = Enumerable.Range(1, 25)
                    .Select(i => $"Student {i}")
                    .ToList();

                // building default groups
                _randomizedDefaultGroups = BuildGroups(allStudentNames);

                // Runs in the background so the pass-1 and pass-2 delays don't block the UI
                // thread. All drawing inside goes through the dispatcher.
                _ = Task.Run(() => RunGroupsAsyncStrings(_randomizedDefaultGroups, speakFirst: true));
                return;
            }

            // Get validated grouping (simple retry loop to satisfy unwanted pairs)
            var students = selectedClass.Students
                .Where(s => !ClassesManager.AbsentStudents.Any(a => a.Id == s.Id))
                .ToList();

            // Shuffling and chunking are retried up to 500 times until no group holds two or more
            // members of any unwanted pair. Consecutive indexes are cut into groups of _groupSize:
            // 7 students with size 3 give groups of 3, 3 and 1.
            int tries = 0;
            List<List<CreatedStudent>>? groups = null;
            bool valid = false;

            while (!valid && tries < 500)
            {
                tries++;
                groups = students
                    .OrderBy(_ => Guid.NewGuid())
                    .Select((s, i) => (s, i))
                    .GroupBy(x => x.i / Math.Max(1, _groupSize))
                    .Select(g => g.Select(x => x.s).ToList())
                    .ToList();

                valid = ValidateGroups(groups, selectedClass.UnwantedPairs);
            }

            // Fails when no shuffle passed in 500 tries, or when there are no students left. For
            // example, if every student is absent, the list is empty, validation passes trivially,
            // and this message is shown.
            if (!valid || groups == null || !groups.Any())
            {
                UpdateGroupLabelUI("Unable to form groups.\nRemove some unwanted pairs.");
                _isDisplayingGroups = false;
                return;
            }

            // Only non-empty groups are kept, for both the rotation and Show All.
            _randomizedGroups = groups.Where(g => g.Any()).ToList();

            _ = Task.Run(() => RunGroupsAsyncCreated(_randomizedGroups, speakFirst: true));
        }

        /// <summary>
        /// Shuffles by sorting on fresh GUIDs, then chunks by index / group size. It is the same
        /// split as the class path but without unwanted-pair checks, so 25 names with size 4 give
        /// six groups of 4 and one of 1.
        /// </summary>
        private List<List<T>> BuildGroups<T>(List<T> items)
        {
            var groups = items
                .OrderBy(_ => Guid.NewGuid())
                .Select((x, i) => (x, i))
                .GroupBy(p => p.i / Math.Max(1, _groupSize))
                .Select(g => g.Select(p => p.x).ToList())
                .Where(g => g.Count > 0)
                .ToList();

            return groups;
        }

        /// <summary>
        /// Replaces the displayed names with the given group,
        /// shrinking the font so the names fit the available height.
        /// </summary>
        private async Task ShowGroupWithQuickFadeAsync(IEnumerable<string> names, double font)
        {
            // Returns without drawing once the display has been stopped, so a loop that has just
            // been stopped doesn't paint over Show All or cleanup.
            if (!_isDisplayingGroups) return;

            // Blank names are dropped, and a group with none left is skipped without touching the
            // panel.
            var nameList = names.Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
            if (nameList.Count == 0) return;

            // Awaiting the dispatcher call means the caller's delay begins only after the group is
            // actually on screen.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                GroupDisplayPanel.Opacity = 1.0;
                GroupDisplayPanel.Children.Clear();
                GroupDisplayPanel.Margin = new Avalonia.Thickness(0);

                // Keep the string list inside the same dedicated rotating-names band used by the animated groups.
                var displayHeight = GroupNamesSafeArea.Bounds.Height;
                // Before layout has measured the safe area its height is 0. In that case the
                // view's height minus 160 is used, and never less than 220.
                if (displayHeight <= 0)
                    displayHeight = Math.Max(220, Bounds.Height - 160);

                // The font is fitted to the height: the space left after gaps and a 24 margin,
                // divided by 1.18 times the name count. With 476 free pixels, 4 names and no
                // spacing, that is 476 / 4.72, about 100.8, so a requested 110 becomes 100.8, and
                // the result never drops below 20.
                var spacing = Math.Max(0, nameList.Count - 1) * GroupDisplayPanel.Spacing;
                var heightFitFont = Math.Max(80, displayHeight - spacing - 24) / (nameList.Count * 1.18);
                var adjustedFont = Math.Clamp(Math.Min(font, heightFitFont), 20, font);

                foreach (var name in nameList)
                {
                    GroupDisplayPanel.Children.Add(new TextBlock
                    {
                        Text = name,
                        FontFamily = (FontFamily)Application.Current.FindResource("FredokaFontSemiBold"),
                        FontSize = adjustedFont,
                        Foreground = Brushes.Black,
                        TextAlignment = TextAlignment.Center
                    });
                }
            });
        }

        // PASS 1: show group then speak names in that group (faster) using pronunciations
        private async Task RunGroupsAsyncCreated(List<List<CreatedStudent>> groups, bool speakFirst)
        {
            // PASS 1: show + speak
            if (speakFirst && GroupsSettings.Voice == GroupsSettings.VoiceOptions.On)
            {
                // Pass 1, only when voice is on: each group is shown once and every name in it is
                // announced, with 100 ms after each name and BetweenGroupsPass1Ms after each
                // group.
                foreach (var group in groups)
                {
                    if (!_isDisplayingGroups) break;

                    // Prepare sizing
                    double font = (group.Count > 4) ? Math.Max(20, 110 - ((group.Count - 4) * 18)) : 110;

                    await ShowGroupWithQuickFadeAsync(group.Select(s => s.Name), font);

                    foreach (var s in group)
                    {
                        if (!_isDisplayingGroups) break;
                        // Returns only after the clamped per-name delay, which paces the reading.
                        await AnnounceNameAsync(s.Name, s.Pronunciation);

                        await Task.Delay(100);
                    }

                    await Task.Delay(BetweenGroupsPass1Ms);
                }
            }

            // PASS 2: show only
            while (_isDisplayingGroups)
            {
                // Pass 2 repeats until the stop flag clears: each group stays for
                // DisplayOnlyGroupMs plus BetweenGroupsPass2Ms, so 2350 ms per group.
                foreach (var group in groups)
                {
                    if (!_isDisplayingGroups) break;

                    double font = (group.Count > 4) ? Math.Max(20, 110 - ((group.Count - 4) * 18)) : 110;
                    await ShowGroupWithQuickFadeAsync(group.Select(s => s.Name), font);
                    await Task.Delay(DisplayOnlyGroupMs);
                    await Task.Delay(BetweenGroupsPass2Ms);
                }
            }
        }

        /// <summary>
        /// Same two passes as RunGroupsAsyncCreated, for placeholder strings. The name is passed as
        /// its own pronunciation, so AnnounceNameAsync speaks the display text.
        /// </summary>
        private async Task RunGroupsAsyncStrings(List<List<string>> groups, bool speakFirst)
        {
            // PASS 1: show + speak (no pronunciation fields → use displayed string directly)
            if (speakFirst && GroupsSettings.Voice == GroupsSettings.VoiceOptions.On)
            {
                foreach (var group in groups)
                {
                    if (!_isDisplayingGroups) break;

                    double font = (group.Count > 4) ? Math.Max(20, 110 - ((group.Count - 4) * 18)) : 110;
                    await ShowGroupWithQuickFadeAsync(group, font);

                    foreach (var name in group)
                    {
                        if (!_isDisplayingGroups) break;
                        await AnnounceNameAsync(name, name);
                        await Task.Delay(100);
                    }

                    await Task.Delay(BetweenGroupsPass1Ms);
                }
            }

            while (_isDisplayingGroups)
            {
                foreach (var group in groups)
                {
                    if (!_isDisplayingGroups) break;

                    double font = (group.Count > 4) ? Math.Max(20, 110 - ((group.Count - 4) * 18)) : 110;
                    await ShowGroupWithQuickFadeAsync(group, font);
                    await Task.Delay(DisplayOnlyGroupMs);
                    await Task.Delay(BetweenGroupsPass2Ms);
                }
            }
        }

        /// <summary>
        /// Clearing _isDisplayingGroups lets the rotation loop stop at its next check, and the
        /// inactivity timer is stopped so a pending tap phase can't restart rotation behind the
        /// grid. The layout band is widened before the grid is built, so the grid can use the
        /// larger area.
        /// </summary>
        private void OnShowAllButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_isShowingAll) return;

            _isDisplayingGroups = false;
            _isShowingAll = true;
            _inactivityTimer?.Stop();
            ShowAllButton.IsVisible = false;
            UseFullShowAllArea();

            // Class groups take priority; placeholder groups are shown only when no class groups
            // exist.
            if (_randomizedGroups != null && _randomizedGroups.Any())
            {
                ShowAllCreatedGroups(_randomizedGroups);
                return;
            }

            if (_randomizedDefaultGroups != null && _randomizedDefaultGroups.Any())
            {
                ShowAllStringGroups(_randomizedDefaultGroups);
            }
        }

        /// <summary>
        /// Turns students into name lists and drops blank names and groups that end up empty, so
        /// ShowAllGroups gets only non-empty string groups.
        /// </summary>
        private void ShowAllCreatedGroups(IReadOnlyList<List<CreatedStudent>> groups)
        {
            ShowAllGroups(
                groups
                    .Where(group => group != null && group.Count > 0)
                    .Select(group => group
                        .Select(student => student.Name)
                        .Where(name => !string.IsNullOrWhiteSpace(name))
                        .ToList())
                    .Where(group => group.Count > 0)
                    .ToList());
        }

        /// <summary>
        /// Drops null or empty groups and blank names, keeping only groups that still have a name.
        /// </summary>
        private void ShowAllStringGroups(IReadOnlyList<List<string>> groups)
        {
            ShowAllGroups(
                groups
                    .Where(group => group != null && group.Count > 0)
                    .Select(group => group.Where(name => !string.IsNullOrWhiteSpace(name)).ToList())
                    .Where(group => group.Count > 0)
                    .ToList());
        }

        /// <summary>
        /// The rotating display sits in grid row 1 only, with a 20-pixel bottom margin.
        /// </summary>
        private void UseRotatingNamesSafeArea()
        {
            Grid.SetRow(GroupNamesSafeArea, 1);
            Grid.SetRowSpan(GroupNamesSafeArea, 1);
            GroupNamesSafeArea.Margin = new Avalonia.Thickness(0, 0, 0, 20);
        }

        /// <summary>
        /// Show All spans rows 1 and 2 with no margin, giving the grid more height. CleanUp
        /// switches back to the rotating band.
        /// </summary>
        private void UseFullShowAllArea()
        {
            Grid.SetRow(GroupNamesSafeArea, 1);
            Grid.SetRowSpan(GroupNamesSafeArea, 2);
            GroupNamesSafeArea.Margin = new Avalonia.Thickness(0);
        }

        /// <summary>
        /// Rough width of a name in units of font size, counted per character: spaces 0.32, wide
        /// glyphs 0.86, narrow glyphs 0.34, other capitals 0.66, everything else 0.56. "Ann Lee"
        /// comes to 0.66 + 0.56 + 0.56 + 0.32 + 0.66 + 0.56 + 0.56 = 3.88, and no result is below
        /// 1.
        /// </summary>
        private static double EstimateNameWidthUnits(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return 1.0;

            double units = 0;
            var trimmed = name.Trim();

            foreach (var ch in trimmed)
            {
                if (char.IsWhiteSpace(ch))
                    units += 0.32;
                else if ("MW@#%&QO".Contains(ch))
                    units += 0.86;
                else if ("ilIjtfr1".Contains(ch))
                    units += 0.34;
                else if (char.IsUpper(ch))
                    units += 0.66;
                else
                    units += 0.56;
            }

            return Math.Max(1.0, units);
        }

        /// <summary>
        /// Tries every column count from 1 to the number of groups. For each, it fits the font to
        /// both card height and the longest name's width, clamps it to 10 to 64, and keeps the
        /// count with the largest font. With 6 groups of 3 names, a 1000 by 600 grid and a longest
        /// name of 5 units, 1 column gives about 14.5, 2 columns about 41.0, and 3 columns about
        /// 59.5 (2 rows), which is the largest, so 3 is returned.
        /// </summary>
        private static int ChooseShowAllColumns(
            IReadOnlyList<IReadOnlyList<string>> groups,
            double gridWidth,
            double gridHeight)
        {
            int bestColumns = 1;
            double bestFont = double.MinValue;

            double longestNameUnits = Math.Max(1.0, groups
                .SelectMany(group => group)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(EstimateNameWidthUnits)
                .DefaultIfEmpty(1.0)
                .Max());

            // Every card is sized for the largest group, so all cards share one font size. Callers
            // pass only non-empty lists, because Max throws on an empty sequence.
            int maxNamesInGroup = Math.Max(1, groups.Max(group => group.Count));

            for (int columns = 1; columns <= groups.Count; columns++)
            {
                int rows = (int)Math.Ceiling(groups.Count / (double)columns);
                double cellWidth = gridWidth / columns;
                double cellHeight = gridHeight / rows;
                // Takes off the card's margin, padding and border (36 across, 32 plus 9 down) to
                // get the space left for names, never less than 40.
                double cardUsableWidth = Math.Max(40, cellWidth - 36);
                double cardUsableHeight = Math.Max(40, cellHeight - 32 - 9);
                double namesSpacing = Math.Max(0, maxNamesInGroup - 1) * 2;
                // Each name line is counted as 1.26 times the font size, plus 2 pixels of spacing
                // between lines.
                double heightFitFont = (cardUsableHeight - namesSpacing) / Math.Max(1.0, maxNamesInGroup * 1.26);
                double widthFitFont = cardUsableWidth / longestNameUnits;
                // Slightly prefers fewer columns when the font size would otherwise be equal.
                double candidateFont = Math.Clamp(Math.Min(heightFitFont, widthFitFont), 10, 64) - (columns * 0.01);

                if (candidateFont > bestFont)
                {
                    bestFont = candidateFont;
                    bestColumns = columns;
                }
            }

            return bestColumns;
        }

        /// <summary>
        /// Builds the Show All grid on the UI thread. It works out the area size, picks columns
        /// with ChooseShowAllColumns, fills the grid row by row with one card per group, and gives
        /// every name the same font.
        /// </summary>
        private void ShowAllGroups(IReadOnlyList<IReadOnlyList<string>> groups)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                GroupDisplayPanel.Opacity = 1.0;
                GroupDisplayPanel.Children.Clear();
                GroupDisplayPanel.Margin = new Avalonia.Thickness(0);

                if (groups.Count == 0)
                    return;

                // The grid's width is the view's width minus 32, at least 280. Its height is what
                // remains below the safe area's top, minus 34, at least 220.
                var gridWidth = Math.Max(280, Bounds.Width - 32);
                var gridHeight = Math.Max(220, Bounds.Height - GroupNamesSafeArea.Bounds.Y - 34);
                var columns = ChooseShowAllColumns(groups, gridWidth, gridHeight);
                // With 7 groups and 3 columns, rows = ceil(7 / 3) = 3, and the last row has one
                // card.
                var rows = (int)Math.Ceiling(groups.Count / (double)columns);

                var grid = new Grid
                {
                    Width = gridWidth,
                    Height = gridHeight,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 0, 0, 8)
                };

                for (int c = 0; c < columns; c++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

                for (int r = 0; r < rows; r++)
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

                // Repeats the sizing from ChooseShowAllColumns for the chosen column count,
                // without the small per-column tie-break, so the font equals the value that won
                // there.
                var cellWidth = Math.Max(1.0, gridWidth / columns);
                var cellHeight = Math.Max(1.0, gridHeight / rows);
                var cardUsableWidth = Math.Max(40, cellWidth - 36);
                var cardUsableHeight = Math.Max(40, cellHeight - 32 - 9);

                var maxNamesInGroup = Math.Max(1, groups.Max(group => group.Count));
                var longestNameUnits = Math.Max(1.0, groups
                    .SelectMany(group => group)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(EstimateNameWidthUnits)
                    .DefaultIfEmpty(1.0)
                    .Max());
                var namesSpacing = Math.Max(0, maxNamesInGroup - 1) * 2;
                var heightFitFont = (cardUsableHeight - namesSpacing) / Math.Max(1.0, maxNamesInGroup * 1.26);
                var widthFitFont = cardUsableWidth / longestNameUnits;
                var groupFont = Math.Clamp(Math.Min(heightFitFont, widthFitFont), 10, 64);

                for (int i = 0; i < groups.Count; i++)
                {
                    // Cards fill left to right, then top to bottom: with 3 columns, group 4 goes
                    // to row 1, column 1.
                    int row = i / columns;
                    int col = i % columns;

                    var groupNames = groups[i];

                    var namesPanel = new StackPanel
                    {
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Spacing = 2
                    };

                    foreach (var name in groupNames)
                    {
                        // Text doesn't wrap, so a name too wide for its card is clipped by the
                        // card's ClipToBounds instead of taking an extra line.
                        namesPanel.Children.Add(new TextBlock
                        {
                            Text = name,
                            FontFamily = (FontFamily)Application.Current.FindResource("FredokaFontSemiBold"),
                            FontSize = groupFont,
                            Foreground = Brushes.Black,
                            TextAlignment = TextAlignment.Center,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                            TextWrapping = TextWrapping.NoWrap
                        });
                    }

                    var card = new Border
                    {
                        Margin = new Avalonia.Thickness(6),
                        Padding = new Avalonia.Thickness(12, 9, 12, 16),
                        CornerRadius = new Avalonia.CornerRadius(18),
                        Background = new SolidColorBrush(Color.FromArgb(48, 128, 78, 220)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(88, 128, 78, 220)),
                        BorderThickness = new Avalonia.Thickness(1),
                        ClipToBounds = true,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
                        Child = namesPanel
                    };

                    Grid.SetRow(card, row);
                    Grid.SetColumn(card, col);
                    grid.Children.Add(card);
                }

                GroupDisplayPanel.Children.Add(grid);
            });
        }

        /// <summary>
        /// A grouping is rejected as soon as any group holds two or more students from one unwanted
        /// pair. Membership is tested with List.Contains on CreatedStudent values, and an empty
        /// pair list always passes.
        /// </summary>
        private bool ValidateGroups(List<List<CreatedStudent>> groups, List<UnwantedPair> unwantedPairs)
        {
            foreach (var group in groups)
            {
                foreach (var pair in unwantedPairs)
                {
                    if (pair.Students.Count(s => group.Contains(s)) >= 2)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces the panel's contents with a single 40-point message. It is used for the
        /// no-class notice and the failure message.
        /// </summary>
        private void UpdateGroupLabelUI(string message)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                GroupDisplayPanel.Opacity = 1.0;
                GroupDisplayPanel.Children.Clear();
                GroupDisplayPanel.Children.Add(new TextBlock
                {
                    Text = message,
                    FontFamily = (FontFamily)Application.Current.FindResource("FredokaFontSemiBold"),
                    FontSize = 40,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Center
                });
            });
        }

        /// <summary>
        /// Chooses how to voice a name, then always waits the clamped estimate before returning, so
        /// pacing comes from the estimate rather than from when the audio finishes. The order is:
        /// prerecorded placeholder clip, then a local WAV named after the display name, then
        /// text-to-speech. With voice off, it returns at once with no wait.
        /// </summary>
        private async Task AnnounceNameAsync(string displayName, string pronunciation)
        {
            if (GroupsSettings.Voice == GroupsSettings.VoiceOptions.Off)
                return;

            // Speak the pronunciation text if available; otherwise the displayed name
            var speakText = string.IsNullOrWhiteSpace(pronunciation) ? displayName : pronunciation;

            // Estimate delay from the text we're about to speak
            int estimatedMs = EstimateSpeechDelayMs(speakText);
            // For "Olivia Jones" the estimate is 1256 ms; minus 120 gives 1136, which is within
            // the 700 to 2800 range and is used as is.
            int delayMs = Math.Clamp(estimatedMs - TailTrimMs, MinSpeakMs, MaxSpeakMs);
            
            if (IsDefaultStudentName(displayName))
            {
                // Placeholder names are played by a key built from the display name, for example
                // "Sounds/Students/Student 3.wav".
                var prerecordedKey = $"Sounds/Students/{displayName}.wav";
                SafePlayUi(prerecordedKey);
                await Task.Delay(delayMs);
                return;
            }

            if (TryPlayLocalStudentAudio(displayName))
            {
                await Task.Delay(delayMs);
                return;
            }

            try
            {
                // The speak text doubles as the audio key, so the same name reuses the same key on
                // later calls. Any exception it throws is swallowed, and the wait below still
                // runs.
                TextToSpeechManager.Instance.CheckOrSynthesizeAudioAsync(
                    speakText,
                    speakText,                          // key uses the same text we speak
                    "en-US-SaraNeural", "cheerful");
            }
            catch { }

            await Task.Delay(delayMs);
        }

        /// <summary>
        /// The estimate is 350 ms (the BetweenGroupsPass2Ms value), plus 180 per syllable, 60 per
        /// word and 6 per letter, with the letter part capped at 140. For "Olivia Jones": 4
        /// syllables, 2 words and 11 letters give 350 + 720 + 120 + 66 = 1256.
        /// </summary>
        private static int EstimateSpeechDelayMs(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return MinSpeakMs;
            text = text.Trim();

            int syllables = CountSyllablesApprox(text);
            int words = text.Split(new[] { ' ', '\t', '-', '\'', '’' }, StringSplitOptions.RemoveEmptyEntries).Length;
            int letters = text.Count(char.IsLetter);

            int est = BetweenGroupsPass2Ms + (syllables * 180) + (words * 60) + Math.Min(140, letters * 6);
            return est;
        }

        /// <summary>
        /// Counts groups of consecutive vowels (y counts as a vowel) in each word and takes one off
        /// for a final e when the word has more than one group; each word gets 1 to 5. "Olivia"
        /// gives 3 and "Jones" gives 2 minus 1, so 4 in all. All-digit words count as 1 if one
        /// digit and 2 otherwise, and the total is clamped to 1 to 8.
        /// </summary>
        private static int CountSyllablesApprox(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 1;
            var words = text.ToLowerInvariant()
                            .Split(new[] { ' ', '\t', '-', '\'', '’' }, StringSplitOptions.RemoveEmptyEntries);

            int total = 0;
            foreach (var w in words)
            {
                if (w.All(char.IsDigit))
                {
                    total += (w.Length == 1) ? 1 : 2;
                    continue;
                }

                var letters = new string(w.Where(char.IsLetter).ToArray());
                if (letters.Length == 0) { total += 1; continue; }

                int count = 0;
                bool prevVowel = false;
                foreach (var c in letters)
                {
                    bool isVowel = c is 'a' or 'e' or 'i' or 'o' or 'u' or 'y';
                    if (isVowel && !prevVowel) count++;
                    prevVowel = isVowel;
                }
                if (letters.EndsWith("e") && count > 1) count--;
                count = Math.Max(1, Math.Min(5, count));
                total += count;
            }
            return Math.Max(1, Math.Min(8, total));
        }

        /// <summary>
        /// Only clears the flag; the background loop ends at its next check instead of being
        /// cancelled.
        /// </summary>
        private void StopGroupDisplay()
        {
            _isDisplayingGroups = false;
        }

        /// <summary>
        /// Returns the view to its starting layout and clears all flags and content, so the next
        /// visit starts fresh. The timer is stopped first so it can't start a display during
        /// navigation.
        /// </summary>
        private void CleanUp()
        {
            _inactivityTimer?.Stop();
            _isDisplayingGroups = false;
            _isShowingAll = false;
            ShowAllButton.IsVisible = false;
            UseRotatingNamesSafeArea();
            GroupDisplayPanel.Opacity = 1.0;
            GroupDisplayPanel.Margin = new Avalonia.Thickness(0);
            GroupDisplayPanel.Children.Clear();
        }
        private void OnBackButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            CleanUp();
            _ = NavigationManager.NavigateBackAsync(false);
        }

        /// <summary>
        /// Any exception from the sound system is swallowed, so a missing or failing sound never
        /// interrupts the display or navigation.
        /// </summary>
        private void SafePlayUi(string keyOrPath)
        {
            try { SoundManager.Instance.PlaySound(keyOrPath, 1f); } catch { }
        }

        /// <summary>
        /// Looks for a WAV named after the student in the app's Sounds/Students folder. If one
        /// exists, it is preloaded by full path, and then played only when the sound manager
        /// reports the plain name as a preloaded key. It returns true only if it played something,
        /// and false lets AnnounceNameAsync fall back to text-to-speech.
        /// </summary>
        private bool TryPlayLocalStudentAudio(string studentName)
        {
            if (string.IsNullOrWhiteSpace(studentName)) return false;

            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            var fullPath = Path.Combine(basePath, "Sounds", "Students", $"{studentName}.wav");

            if (!File.Exists(fullPath))
                return false;

            // Preload the file so it can be played by key
            try
            {
                SoundManager.Instance.PreloadSound(fullPath);
            }
            catch { }

            if (SoundManager.Instance.IsSoundPreloaded(studentName))
            {
                SafePlayUi(studentName);
                return true;
            }

            return false;
        }

    }
}
