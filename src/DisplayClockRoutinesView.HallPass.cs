/*
 * Builds the hall pass screens of the clock view: the rows of the waiting queue overlay, the
 * "Queue is Off" note on the hall pass button, the fades between the main layout and the hall pass
 * overlay, the rows of pass-type buttons, and the three-column student picker with its sizing
 * curve. The methods share view state: _selectedHallPassType, _hallPassDailyLimitBypassStudentId,
 * _isTransitioning and _isHallPassOverlayOpen. Each Render method clears its panel and rebuilds it
 * from the current data. Clicking a type button stores the type and re-renders both the type and
 * student panels, because the type decides which students are blocked by the daily limit.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using SkiaSharp;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using eldaTor;
using eldaTor.Models;
using Svg.Skia;
using static eldaTor.Models.UserLocalData;
using Border = Avalonia.Controls.Border;
using Button = Avalonia.Controls.Button;
using Control = Avalonia.Controls.Control;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;
using Grid = Avalonia.Controls.Grid;
using Panel = Avalonia.Controls.Panel;
using Point = Avalonia.Point;
using Orientation = Avalonia.Layout.Orientation;
using TextBlock = Avalonia.Controls.TextBlock;
using Colors = Avalonia.Media.Colors;
using Brushes = Avalonia.Media.Brushes;
using Avalonia.Media.Immutable;

namespace eldaTor
{
    public partial class DisplayClockRoutinesView : UserControl
    {
        /// <summary>
        /// Builds one row of the queue overlay from a queue entry: the student name, a status word
        /// and the pass type on the left, and a round "×" button on the right. A tap on the row and
        /// a press on the button lead to different handlers.
        /// </summary>
        private Border CreateHallPassQueueOverlayCell(HallPassQueueEntry entry)
        {
            // Only an entry whose StudentId equals the single stored
            // _hallPassQueueBypassStudentId, and only while bypass is enabled, shows as armed. An
            // armed row gets opacity 0.98 and "(Bypass?)"; any other row gets 0.72 and
            // "(waiting)".
            var bypassArmed =
                IsHallPassBypassEnabled() &&
                _hallPassQueueBypassStudentId == entry.StudentId;

            // The right margin pads the cell out to the overlay width. For example, an overlay of
            // 600 and a cell of 520 give an 80 right margin. Math.Max keeps the margin at zero
            // when the cell is wider than the overlay.
            var cell = new Border
            {
                Width = _responsiveRoutineCellWidth,
                MinHeight = UpcomingRoutineCellHeight,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(22, 10),
                Margin = new Thickness(
                    0,
                    0,
                    Math.Max(0, _responsiveOverlayWidth - _responsiveRoutineCellWidth),
                    6),
                Opacity = bypassArmed ? 0.98 : 0.72,
                BoxShadow = BoxShadows.Parse("0 3 8 0 #11000000"),
                Background = GetHallPassQueueCellBackground(entry),
                HorizontalAlignment = HorizontalAlignment.Left,
                Tag = "HallPassQueueOverlayCell",
                ClipToBounds = false
            };

            // Inner grid: name and status take the star column and the pass type takes the auto
            // column, so the pass type keeps its full width and the name is the part that shrinks.
            var contentGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            // Outer grid: the inner grid takes the star column and the remove button takes the
            // auto column, so the 50-pixel button is never squeezed by long text.
            var leftContentGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var leftContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            // MaxWidth 280 with character ellipsis and no wrapping keeps a long name on one line,
            // so it cannot crowd out the status word.
            var nameText = new TextBlock
            {
                Text = entry.StudentName,
                FontFamily = FredokaMedium(),
                FontSize = 34,
                LineHeight = 42,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                MaxWidth = 280
            };

            var statusText = new TextBlock
            {
                Text = bypassArmed ? "(Bypass?)" : "(waiting)",
                FontFamily = FredokaMedium(),
                FontSize = 20,
                LineHeight = 28,
                Opacity = 0.72,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };

            leftContent.Children.Add(nameText);
            leftContent.Children.Add(statusText);

            // The "Bypass: " prefix comes from the entry's stored WasBypassed flag. This is
            // separate from bypassArmed above, which only reflects the currently selected row.
            var typeText = new TextBlock
            {
                Text = entry.WasBypassed
                    ? "Bypass: " + entry.PassType
                    : entry.PassType,
                FontFamily = FredokaMedium(),
                FontSize = 20,
                LineHeight = 28,
                Opacity = 0.66,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(16, 0, 12, 0)
            };

            Grid.SetColumn(leftContent, 0);
            Grid.SetColumn(typeText, 1);

            contentGrid.Children.Add(leftContent);
            contentGrid.Children.Add(typeText);

            const double acceptButtonSize = 50;

            // The 7-pixel negative top margin shifts the glyph upward inside its 50x50 box.
            var acceptIcon = new TextBlock
            {
                Text = "×",
                FontFamily = FredokaMedium(),
                FontSize = 42,
                Width = acceptButtonSize,
                Height = acceptButtonSize,
                LineHeight = acceptButtonSize,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -7, 0, 0)
            };

            // A corner radius of half the 50-pixel size turns the square border into a circle.
            var acceptButton = new Border
            {
                Width = acceptButtonSize,
                Height = acceptButtonSize,
                CornerRadius = new CornerRadius(acceptButtonSize / 2),
                Background = new SolidColorBrush(Color.Parse("#F4F4F4"), 1),
                BorderBrush = new SolidColorBrush(Color.Parse("#D2D2D2"), 1),
                BorderThickness = new Thickness(1),
                Child = acceptIcon,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            acceptButton.PointerPressed += (sender, e) =>
            {
                // Marking the press handled keeps it from bubbling to the row underneath, so
                // removing an entry does not also count as a tap on the row.
                e.Handled = true;

                // The "×" takes the student out of the queue and redraws the open overlay.
                RemoveHallPassQueueEntryAndRefresh(entry, e);
            };

            Grid.SetColumn(leftContentGrid, 0);
            Grid.SetColumn(acceptButton, 1);

            leftContentGrid.Children.Add(contentGrid);
            leftContentGrid.Children.Add(acceptButton);

            cell.Child = leftContentGrid;

            // A tap anywhere else on the row goes through AttachScrollSafeTap, with 12 as its
            // third argument. The handler receives the entry, the cell and the status text block.
            AttachScrollSafeTap(
                cell,
                () => TryHandleHallPassStudentTapAsync(entry, cell, statusText),
                12);

            return cell;
        }

        /// <summary>
        /// Redraws only when the queue overlay flag is set, so callers can invoke this after any
        /// queue change whether or not the overlay is showing.
        /// </summary>
        private void RefreshHallPassQueueOverlayIfOpen()
        {
            if (_isHallPassQueueOverlayOpen)
                RenderHallPassQueueOverlay();
        }

        /// <summary>
        /// Shows "Queue is Off" under the hall pass button. It returns early if the shell, the
        /// button or the button text is null. On the first successful call it moves the shell's
        /// existing child into a new Grid and overlays the note at the bottom. The grid is then
        /// cached in _hallPassButtonShellContentGrid, so later calls skip the rewrap and only show
        /// the note.
        /// </summary>
        private void AddHallPassWaitlistOffSubtext()
        {
            if (
                HallPassButtonShell == null ||
                HallPassButton == null ||
                HallPassButtonText == null
            )
                return;

            // Add and Remove both set the same horizontal layout with spacing 10, so the wrapper
            // ends up the same whichever one runs.
            if (_hallPassButtonAndQueueCountWrapper is StackPanel wrapperPanel)
            {
                wrapperPanel.Orientation = Orientation.Horizontal;
                wrapperPanel.Spacing = 10;
            }

            if (_hallPassButtonShellContentGrid == null)
            {
                var originalContent = HallPassButtonShell.Child;

                // If the shell has no content there is nothing to wrap, and the method exits
                // without creating the note.
                if (originalContent == null)
                    return;

                // The child is detached before it goes into the grid because an Avalonia control
                // can have only one parent.
                HallPassButtonShell.Child = null;

                var contentGrid = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };

                contentGrid.Children.Add(originalContent);

                // The font is 40% of the button text size with a floor of 12. For example, size 40
                // gives 16, and size 20 gives 8, which is raised to 12. The note ignores hit
                // testing so taps still reach the button, and it is created hidden.
                _hallPassWaitlistOffText = new TextBlock
                {
                    Text = "Queue is Off",
                    FontFamily = FredokaMedium(),
                    FontSize = Math.Max(12, HallPassButtonText.FontSize * 0.40),
                    LineHeight = 18,
                    Foreground = new SolidColorBrush(Color.Parse("#777777"), 1),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 6),
                    IsHitTestVisible = false,
                    IsVisible = false
                };

                contentGrid.Children.Add(_hallPassWaitlistOffText);

                HallPassButtonShell.Child = contentGrid;
                _hallPassButtonShellContentGrid = contentGrid;
            }

            // The text is set and shown on every call, which covers both a freshly created note
            // and one hidden earlier by Remove.
            if (_hallPassWaitlistOffText != null)
            {
                _hallPassWaitlistOffText.Text = "Queue is Off";
                _hallPassWaitlistOffText.IsVisible = true;
            }
        }

        /// <summary>
        /// Only hides the note. The wrapping grid stays in the shell, so a later Add reuses it.
        /// </summary>
        private void RemoveHallPassWaitlistOffSubtext()
        {
            if (_hallPassWaitlistOffText != null)
                _hallPassWaitlistOffText.IsVisible = false;

            if (_hallPassButtonAndQueueCountWrapper is StackPanel wrapperPanel)
            {
                wrapperPanel.Orientation = Orientation.Horizontal;
                wrapperPanel.Spacing = 10;
            }
        }

        /// <summary>
        /// Opens the pass picker. It does nothing while a fade runs or the overlay is already open.
        /// It also does nothing when passes are at their maximum, unless the session is a queue
        /// join or uses bypass.
        /// </summary>
        private async Task OpenHallPassOverlayAsync()
        {
            if (_isTransitioning || _isHallPassOverlayOpen)
                return;

            if (IsHallPassAtMax() && !_hallPassSessionIsQueueJoin && !_hallPassSessionUsesBypass)
                return;

            var types = GetEnabledHallPassTypes();

            // With no enabled types there is nothing to pick, so a message is shown and the
            // overlay stays closed.
            if (types.Count == 0)
            {
                DesktopOnlyMessage.ShowPlatformMessage(
                    "Turn on at least one hall pass option in settings.");
                return;
            }

            // Each open resets the selection: "Bathroom" when it is enabled, otherwise the first
            // enabled type.
            _selectedHallPassType = types.Contains("Bathroom")
                ? "Bathroom"
                : types.First();

            // Both panels are rebuilt before the fade starts, so the overlay already has its
            // content when it becomes visible.
            RenderHallPassTypeButtons();
            RenderHallPassStudentButtons();

            // Both flags are set before the first await, so a second call made during the fade
            // stops at the first guard.
            _isTransitioning = true;
            _isHallPassOverlayOpen = true;

            // The main layout fades out over 200 ms and is hidden, then the overlay is shown at
            // opacity 0 and fades in over 200 ms.
            try
            {
                await AnimateOpacity(
                    MainLayout,
                    MainLayout.Opacity,
                    0,
                    200);

                MainLayout.IsVisible = false;

                HallPassOverlay.IsVisible = true;
                HallPassOverlay.Opacity = 0;

                await AnimateOpacity(
                    HallPassOverlay,
                    0,
                    1,
                    200);
            }
            finally
            {
                // finally clears _isTransitioning even if an animation throws. The open flag stays
                // set either way.
                _isTransitioning = false;
            }

            // The auto-close timer starts only after both fades have finished.
            StartHallPassAutoCloseTimer();
        }

        /// <summary>
        /// Stops both timers and clears any pending daily-limit bypass before fading, so a bypass
        /// choice does not carry over to the next opening.
        /// </summary>
        private async Task CloseHallPassOverlayAndReturnAsync()
        {
            StopHallPassAutoCloseTimer();
            CancelHallPassStudentBypassResetTimer();
            _hallPassDailyLimitBypassStudentId = null;

            _isTransitioning = true;

            await AnimateOpacity(
                HallPassOverlay,
                HallPassOverlay.Opacity,
                0,
                200);

            HallPassOverlay.IsVisible = false;
            _isHallPassOverlayOpen = false;

            // Routines are reloaded while the main layout is still hidden, and only then is the
            // layout faded back in from 0.
            LoadRoutines();

            MainLayout.IsVisible = true;
            MainLayout.Opacity = 0;

            await AnimateOpacity(
                MainLayout,
                0,
                1,
                200);

            _isTransitioning = false;
        }

        /// <summary>
        /// Rebuilds the type buttons. With four or more types, the last two go on a second row and
        /// the rest on the first: 5 types give 3 then 2, and 4 types give 2 then 2. With fewer than
        /// four, all types share one row; with none, that row is empty.
        /// </summary>
        private void RenderHallPassTypeButtons()
        {
            HallPassTypeButtonsPanel.Children.Clear();

            var types = GetEnabledHallPassTypes();

            var allTypesPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            if (types.Count >= 4)
            {
                var firstRowCount = types.Count - 2;

                var firstRow = CreateHallPassTypeButtonRow(types.Take(firstRowCount));
                var secondRow = CreateHallPassTypeButtonRow(types.Skip(firstRowCount));

                allTypesPanel.Children.Add(firstRow);
                allTypesPanel.Children.Add(secondRow);
            }
            else
            {
                var onlyRow = CreateHallPassTypeButtonRow(types);
                allTypesPanel.Children.Add(onlyRow);
            }

            HallPassTypeButtonsPanel.Children.Add(allTypesPanel);
        }

        private StackPanel CreateHallPassTypeButtonRow(IEnumerable<string> types)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            foreach (var type in types)
            {
                row.Children.Add(CreateHallPassTypeButton(type));
            }

            return row;
        }

        /// <summary>
        /// The selected type gets a thicker green border and a light green fill. "Lost and Found",
        /// in any letter case, is shown as "L&amp;F" to fit the 165-pixel button. The click still
        /// stores the full type name.
        /// </summary>
        private Button CreateHallPassTypeButton(string type)
        {
            var selected = type == _selectedHallPassType;
            string buttonDisplayType;
            if (type.Equals("Lost and Found", StringComparison.OrdinalIgnoreCase))
            {
                buttonDisplayType = "L&F";
            }
            else
            {
                buttonDisplayType = type;
            }

            var button = new Button
            {
                Width = 165,
                Height = 66,
                CornerRadius = new CornerRadius(33),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(selected ? 3 : 1),
                BorderBrush = new SolidColorBrush(
                    selected
                        ? Color.Parse("#6BA96B")
                        : Color.Parse("#D8D8D8"),
                    1),
                Background = selected
                    ? new SolidColorBrush(Color.Parse("#EAF6E8"), 1)
                    : new SolidColorBrush(Color.Parse("#FFFFFF"), 1),
                Content = new TextBlock
                {
                    Text = buttonDisplayType,
                    FontFamily = FredokaMedium(),
                    FontSize = 28,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            // Changing the type cancels the bypass reset timer and clears the pending daily-limit
            // bypass, because that bypass was offered under the old type. Both panels are
            // re-rendered to move the selection ring and recompute which students are blocked.
            button.Click += (_, _) =>
            {
                _selectedHallPassType = type;
                CancelHallPassStudentBypassResetTimer();
                _hallPassDailyLimitBypassStudentId = null;

                RenderHallPassTypeButtons();
                RenderHallPassStudentButtons();
            };

            return button;
        }

        /// <summary>
        /// Lays out students with a non-blank name, ordered by name, three to a row, with a back
        /// cell in the next free slot. With no class or no students, a message is added first and
        /// the grid still follows, holding only the back cell at row 0, column 0.
        /// </summary>
        private void RenderHallPassStudentButtons()
        {
            HallPassStudentsPanel.Children.Clear();

            var currentClass = GetSelectedHallPassClassData();

            // With no class, the null-conditional chain yields null and the ?? supplies an empty
            // list.
            var students = currentClass?.Students
                .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                .OrderBy(s => s.Name)
                .ToList()
                ?? new List<CreatedStudentData>();

            if (currentClass == null || students.Count == 0)
            {
                HallPassStudentsPanel.Children.Add(
                    currentClass == null
                        ? CreateOverlayMessage("No current class selected.")
                        : CreateOverlayMessage("No students in the selected class."));
            }

            var grid = new Grid
            {
                Width = _responsiveCellWidth,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            grid.ColumnDefinitions.Add(
                new ColumnDefinition(GridLength.Star));

            grid.ColumnDefinitions.Add(
                new ColumnDefinition(GridLength.Star));

            grid.ColumnDefinitions.Add(
                new ColumnDefinition(GridLength.Star));

            // Index i goes to row i / 3 and column i % 3. For example, the seventh student (i = 6)
            // lands at row 2, column 0. Auto-height rows are added only as they are needed.
            for (int i = 0; i < students.Count; i++)
            {
                var row = i / 3;
                var col = i % 3;

                while (grid.RowDefinitions.Count <= row)
                {
                    grid.RowDefinitions.Add(
                        new RowDefinition(GridLength.Auto));
                }

                var student = students[i];

                // A student is blocked when they already have an active pass in this class, are
                // queued in this class, or have reached the daily limit. The daily limit is
                // checked only while Bathroom is selected.
                var hasActiveHallPass =
                    currentClass != null &&
                    ActiveHallPasses.Any(p =>
                        p.ClassId == currentClass.Id &&
                        p.StudentId == student.Id);

                var hasQueueEntry =
                    currentClass != null &&
                    _hallPassQueue.Any(item =>
                        item.ClassId == currentClass.Id &&
                        item.StudentId == student.Id);

                var isBathroomSelected =
                    _selectedHallPassType.Equals(
                        "Bathroom",
                        StringComparison.OrdinalIgnoreCase);

                var hasDailyLimit =
                    currentClass != null &&
                    isBathroomSelected &&
                    HasReachedHallPassDailyLimit(
                        currentClass.Id,
                        student.Id);

                var isBlocked =
                    hasActiveHallPass ||
                    hasQueueEntry ||
                    hasDailyLimit;

                // The label follows a fixed priority: "In Hall", then "Waiting", then "Daily
                // Limit". A student who is both in the hall and queued shows "In Hall".
                string? blockedLabel = null;

                if (hasActiveHallPass)
                {
                    blockedLabel = "In Hall";
                }
                else if (hasQueueEntry)
                {
                    blockedLabel = "Waiting";
                }
                else if (hasDailyLimit)
                {
                    blockedLabel = "Daily Limit";
                }

                // Bypass is offered only when the daily limit is the sole reason for the block and
                // bypass is enabled.
                var canUseDailyLimitBypass =
                    hasDailyLimit &&
                    !hasActiveHallPass &&
                    !hasQueueEntry &&
                    IsHallPassBypassEnabled();

                // The student count is passed to every cell so all cells can size themselves the
                // same way.
                var studentCell = CreateStudentCell(
                    student,
                    currentClass?.Id ?? -1,
                    isBlocked,
                    blockedLabel,
                    canUseDailyLimitBypass,
                    students.Count);

                Grid.SetRow(studentCell, row);
                Grid.SetColumn(studentCell, col);

                grid.Children.Add(studentCell);
            }

            // The back cell takes the slot right after the last student. Seven students put it at
            // row 2, column 1. Six students put it at row 2, column 0, which adds a new row.
            var studentCount = students.Count;
            var backRow = studentCount / 3;
            var backCol = studentCount % 3;

            while (grid.RowDefinitions.Count <= backRow)
            {
                grid.RowDefinitions.Add(
                    new RowDefinition(GridLength.Auto));
            }

            var backCell = CreateHallPassBackCell(studentCount);

            Grid.SetRow(backCell, backRow);
            Grid.SetColumn(backCell, backCol);

            grid.Children.Add(backCell);

            // Wraps the grid in a light rounded card with a soft shadow. ClipToBounds is off so
            // child content that extends past the card stays visible.
            var studentGridPanel = new Border
            {
                Width = _responsiveCellWidth + 28,
                Background = new SolidColorBrush(Color.Parse("#F7F7F7"), 1),
                BorderBrush = new SolidColorBrush(Color.Parse("#E5E5E5"), 1),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(28),
                Padding = new Thickness(18, 16),
                Margin = new Thickness(0, 0, 0, 20),
                BoxShadow = BoxShadows.Parse("0 4 14 0 #14000000"),
                HorizontalAlignment = HorizontalAlignment.Center,
                ClipToBounds = false,
                Child = grid
            };

            HallPassStudentsPanel.Children.Add(studentGridPanel);
        }

        /// <summary>
        /// Returns cell and text sizes for the student picker from the number of students, so
        /// larger classes fit on the screen.
        /// </summary>
        private (
            double CellHeight,
            double FontSize,
            double SmallFontSize,
            double LineHeight,
            double SmallLineHeight,
            double CellMargin,
            double CellTopMargin,
            double CellPadding
        ) GetStudentPickerSizing(int studentCount)
        {
            // 18 or fewer students, including zero, get the largest sizes. These equal what Lerp
            // gives at progress 0.
            if (studentCount <= 18)
            {
                return (
                CellHeight: 68,
                FontSize: 24,
                SmallFontSize: 20,
                LineHeight: 30,
                SmallLineHeight: 25,
                CellMargin: 5,
                CellTopMargin: 7,
                CellPadding: 10
                    );
            }

            // Past 18 students the picker shrinks linearly over the next 12, reaching its smallest
            // sizes at 30 and staying there. Example: 24 students gives progress 0.5, so
            // CellHeight is 59 and FontSize is 21.
            var progress = Math.Clamp(
                (studentCount - 18) / 12.0,
                0,
                1);

            // Lerp reads the progress captured from the enclosing method. For example, 21 students
            // give progress 0.25, so CellHeight is 63.5 and CellMargin is 4.25. At 30 students or
            // more, progress stays at 1, giving CellHeight 50 and CellPadding 4.
            double Lerp(double start, double end)
            {
                return start + (end - start) * progress;
            }

            return (
                CellHeight: Lerp(68, 50),
                FontSize: Lerp(24, 18),
                SmallFontSize: Lerp(20, 15),
                LineHeight: Lerp(30, 22),
                SmallLineHeight: Lerp(25, 19),
                CellMargin: Lerp(5, 2),
                CellTopMargin: Lerp(7, 3),
                CellPadding: Lerp(10, 4));
        }
    }
}
