/*
 * Builds an on-demand overlay that lists today's routines in time order and swaps it in for the
 * main layout with fade animations. It also holds helpers for the hall pass view: five-second
 * timers that clear a bypass arming flag or a per-student daily-limit bypass, a tap detector that
 * ignores drags so scrolling lists don't trigger actions, and the builder for an active hall pass
 * cell. Opening and closing share the _isAllRoutinesOpen and _isTransitioning flags, so repeated
 * clicks don't start overlapping transitions. The overlay is rebuilt on each open and removed from
 * Root on close. Hall pass cells register their timer, total and progress controls in dictionaries
 * keyed by pass id so other code can update them in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using eldaTor.Models;
using static eldaTor.Models.UserLocalData;
using eldaTor.Services;
using static RoutinesManager;

namespace eldaTor;

public partial class DisplayClockRoutinesView
{
    /// <summary>
    /// Builds a 44×44 round back button that reuses the image source of the page's BackButton; if
    /// that button's content is not an Image, the icon has no source.
    /// </summary>
    private Button CreateSmallOverlayBackButton(Func<Task> onClick)
    {
        Image smallBackIcon = new()
        {
            Source = (BackButton.Content as Image)?.Source,
            Stretch = Stretch.Uniform
        };

        Button smallBackButton = new()
        {
            Width = 44,
            Height = 44,
            Background = new SolidColorBrush(Color.Parse("#F0F0F0")),
            BorderBrush = new SolidColorBrush(Color.Parse("#E2E2E2")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(22),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10),
            Padding = new Thickness(5),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = smallBackIcon,
            ZIndex = 20
        };

        // Hover swaps between two fixed grey brushes, and leaving restores the resting colour.
        smallBackButton.PointerEntered += (_, _) =>
            smallBackButton.Background = new SolidColorBrush(Color.Parse("#E6E6E6"));

        smallBackButton.PointerExited += (_, _) =>
            smallBackButton.Background = new SolidColorBrush(Color.Parse("#F0F0F0"));

        // Marks the click handled so parent handlers don't also react, and darkens the button as
        // pressed feedback. It then awaits the supplied callback, which in the overlay removes the
        // button along with its overlay.
        smallBackButton.Click += async (_, e) =>
        {
            e.Handled = true;
            smallBackButton.Background = new SolidColorBrush(Color.Parse("#D8D8D8"));
            await onClick();
        };

        return smallBackButton;
    }

    private async Task ShowAllRoutinesOverlayAsync()
    {
        // No-op while the hall pass overlay is up or this overlay is already open; the flag is set
        // before any await, so a second call during the fades returns here.
        if (_isHallPassOverlayOpen || _isAllRoutinesOpen)
            return;

        _isAllRoutinesOpen = true;

        RenderAllRoutinesOverlay();

        // If rendering left no overlay, the open flag is cleared so a later call is not blocked
        // forever.
        if (_allRoutinesOverlay is null)
        {
            _isAllRoutinesOpen = false;
            return;
        }

        // The main layout fades out over 200 ms and is then hidden so it stops taking input and
        // layout space. Only then does the overlay fade in from 0.
        await AnimateOpacity(MainLayout, MainLayout.Opacity, 0, 200);

        MainLayout.IsVisible = false;

        _allRoutinesOverlay.IsVisible = true;
        _allRoutinesOverlay.Opacity = 0;

        await AnimateOpacity(_allRoutinesOverlay, 0, 1, 200);
    }

    private async Task CloseAllRoutinesOverlayAsync()
    {
        // A back click during the fade-out is ignored by _isTransitioning. _isAllRoutinesOpen
        // stays true until the main layout has fully faded back in, so an open can't start
        // mid-close.
        if (_isTransitioning || !_isAllRoutinesOpen)
            return;

        _isTransitioning = true;

        if (_allRoutinesOverlay is not null)
        {
            await AnimateOpacity(_allRoutinesOverlay, _allRoutinesOverlay.Opacity, 0, 200);

            _allRoutinesOverlay.IsVisible = false;
            // Removed from Root and nulled so the next open builds a fresh overlay with current
            // times.
            Root.Children.Remove(_allRoutinesOverlay);
            _allRoutinesOverlay = null;
        }

        // LoadRoutines runs before the main layout becomes visible again; the layout is then reset
        // to opacity 0 and faded in.
        LoadRoutines();

        MainLayout.IsVisible = true;
        MainLayout.Opacity = 0;

        await AnimateOpacity(MainLayout, 0, 1, 200);

        _isAllRoutinesOpen = false;
        _isTransitioning = false;
    }

    /// <summary>
    /// Creates the overlay hidden and fully transparent and leaves showing it to the caller. Any
    /// previous overlay is removed first, so Root never holds two.
    /// </summary>
    private void RenderAllRoutinesOverlay()
    {
        if (_allRoutinesOverlay is not null)
        {
            Root.Children.Remove(_allRoutinesOverlay);
            _allRoutinesOverlay = null;
        }

        // Captured once so the current-routine choice and every progress value use the same
        // instant.
        TimeSpan now = DateTime.Now.TimeOfDay;

        // Keeps routines that pass IsRoutineForToday, sorted ascending by Time, which the
        // current-index and next-routine logic below depend on.
        List<CreatedWeeklyRoutine> todaysRoutines = RoutineList
            .Where(IsRoutineForToday)
            .OrderBy(r => r.Time)
            .ToList();

        double topInset = 12;

        Grid overlay = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, topInset, 0, 12),
            Opacity = 0,
            IsVisible = false,
            ClipToBounds = true,
            Background = Brushes.Transparent,
            ZIndex = 6
        };

        // Row 0 is a fixed 54 px bar for the back button, and row 1 takes the remaining height for
        // the scroller.
        overlay.RowDefinitions.Add(new RowDefinition(new GridLength(54)));
        overlay.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        Grid topBarContainer = new()
        {
            Width = _responsiveOverlayWidth,
            Height = 54,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        Button backButton = CreateSmallOverlayBackButton(CloseAllRoutinesOverlayAsync);
        topBarContainer.Children.Add(backButton);

        Grid.SetRow(topBarContainer, 0);
        overlay.Children.Add(topBarContainer);

        // Before layout, Bounds.Height can be 0, NaN or infinite, so 700 is used instead.
        double totalOverlayHeight = Bounds.Height;

        if (totalOverlayHeight <= 0 ||
            double.IsNaN(totalOverlayHeight) ||
            double.IsInfinity(totalOverlayHeight))
        {
            totalOverlayHeight = 700;
        }

        // Subtracts the top inset (12), the bar (54) and 24 for bottom margins, with a floor of
        // 200. For example, 700 gives 700 − 12 − 54 − 24 = 610.
        double availableScrollableHeight = Math.Max(
            200,
            totalOverlayHeight - topInset - 54 - 24);

        ScrollViewer allRoutinesScroller = new()
        {
            Width = _responsiveOverlayWidth,
            MaxHeight = availableScrollableHeight,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = true
        };

        StackPanel routinesList = new()
        {
            Width = _responsiveOverlayWidth,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12)
        };

        // With no routines today, a single message replaces the cells.
        if (todaysRoutines.Count == 0)
        {
            routinesList.Children.Add(new TextBlock
            {
                Text = "No routines for today.",
                FontFamily = FredokaMedium(),
                FontSize = 32,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.8,
                Margin = new Thickness(0, 60, 0, 0)
            });
        }
        else
        {
            // The current routine is the last one whose time is at or before now. For example, at
            // 9:30 with 8:00, 9:00 and 10:00 this gives index 1. If nothing has started yet,
            // FindLastIndex returns -1 and the first routine is marked current.
            int currentIndex = todaysRoutines.FindLastIndex(r => r.Time <= now);

            if (currentIndex < 0)
                currentIndex = 0;

            for (int i = 0; i < todaysRoutines.Count; i++)
            {
                CreatedWeeklyRoutine routine = todaysRoutines[i];

                bool isCurrent = i == currentIndex;
                bool isLastRoutine = i == todaysRoutines.Count - 1;

                double initialProgress = 0;

                // Only a current routine with a successor gets progress: the elapsed share of the
                // gap to the next routine, inverted into a remaining share. For 9:00 → 10:00 at
                // 9:15, that is 15/60 = 0.25 elapsed, so 0.75. Before the first routine, elapsed
                // is negative and clamps to 0, giving 1. Two routines at the same time give a zero
                // interval and leave 0.
                if (isCurrent && !isLastRoutine)
                {
                    CreatedWeeklyRoutine nextRoutine = todaysRoutines[i + 1];
                    TimeSpan intervalLength = nextRoutine.Time - routine.Time;

                    if (intervalLength.TotalMinutes > 0)
                    {
                        TimeSpan elapsed = now - routine.Time;
                        double progress = Math.Clamp(elapsed.TotalMinutes / intervalLength.TotalMinutes, 0, 1);
                        initialProgress = 1 - progress;
                    }
                }

                Border cell = CreateAllRoutinesListCell(
                    routine,
                    isCurrent,
                    isLastRoutine,
                    initialProgress);

                routinesList.Children.Add(cell);
            }
        }

        allRoutinesScroller.Content = routinesList;
        Grid.SetRow(allRoutinesScroller, 1);
        overlay.Children.Add(allRoutinesScroller);

        // Kept in the field and added to Root while still hidden; ShowAllRoutinesOverlayAsync does
        // the fade-in.
        _allRoutinesOverlay = overlay;
        Root.Children.Add(overlay);
    }

    /// <summary>
    /// Wraps CreateRoutineCell with compact list sizes. Non-current cells are fixed at 42 px, and
    /// the list never opens the full list again.
    /// </summary>
    private Border CreateAllRoutinesListCell(
        CreatedWeeklyRoutine routine,
        bool isCurrent,
        bool isLastRoutine,
        double initialProgress)
    {
        double listCellHeight = 42;

        Border cell = CreateRoutineCell(
            routine,
            isCurrent,
            isLastRoutine,
            initialProgress,
            opensFullList: false,
            // The current routine's cell grows to hold its progress bar.
            cellHeight: isCurrent ? null : listCellHeight,
            verticalPadding: 12,
            verticalSpacing: 6,
            routineTextSize: 15,
            cellWidth: _responsiveRoutineCellWidth,
            horizontalAlignment: HorizontalAlignment.Left
        );

        cell.Opacity = 0.95;

        // The right margin absorbs the width difference so left-aligned cells line up with the
        // overlay's left edge. For example, an overlay of 500 and a cell of 440 give 60. It is
        // clamped at 0 if the cell is wider.
        double sideMargin = Math.Max(
            0,
            _responsiveOverlayWidth - _responsiveRoutineCellWidth);

        cell.Margin = new Thickness(0, 0, sideMargin, 6);

        return cell;
    }

    /// <summary>
    /// Stops any pending timer so only one countdown runs, then starts a one-shot 5-second timer.
    /// When it ticks, it disposes of itself, disarms the bypass and refreshes the hall pass button
    /// state.
    /// </summary>
    private void StartHallPassBypassResetTimer()
    {
        _hallPassBypassResetTimer?.Stop();

        _hallPassBypassResetTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };

        _hallPassBypassResetTimer.Tick += (_, _) =>
        {
            _hallPassBypassResetTimer?.Stop();
            _hallPassBypassResetTimer = null;

            _hallPassBypassArmed = false;
            UpdateHallPassButtonEnabledState();
        };

        _hallPassBypassResetTimer.Start();
    }

    private void CancelHallPassBypassResetTimer()
    {
        _hallPassBypassResetTimer?.Stop();
        _hallPassBypassResetTimer = null;
    }

    /// <summary>
    /// The student id is captured per timer, and starting a new one cancels the old one.
    /// </summary>
    private void StartHallPassStudentBypassResetTimer(int studentId)
    {
        CancelHallPassStudentBypassResetTimer();

        _hallPassStudentBypassResetTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };

        _hallPassStudentBypassResetTimer.Tick += (_, _) =>
        {
            CancelHallPassStudentBypassResetTimer();

            // The bypass is cleared only if it still belongs to the student this timer was started
            // for; if other code moved it to another student, that bypass is left alone. Buttons
            // re-render only while the overlay is open.
            if (_hallPassDailyLimitBypassStudentId == studentId)
            {
                _hallPassDailyLimitBypassStudentId = null;

                if (_isHallPassOverlayOpen)
                    RenderHallPassStudentButtons();
            }
        };

        _hallPassStudentBypassResetTimer.Start();
    }

    private void CancelHallPassStudentBypassResetTimer()
    {
        _hallPassStudentBypassResetTimer?.Stop();
        _hallPassStudentBypassResetTimer = null;
    }

    /// <summary>
    /// Case-insensitive, so "On" and "ON" both enable the bypass; any other value disables it.
    /// </summary>
    private bool IsHallPassBypassEnabled()
    {
        return Tool_Settings.HallPassSettings.Bypass.Equals(
            "On",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tells a tap from a drag so cells inside scroll viewers don't fire while the user scrolls.
    /// Press records the position, and any move beyond the threshold sets movedTooFar. A release
    /// counts only if no such move happened and the release point is also within the threshold.
    /// Distances are compared squared: the default 12 gives 144, so a release offset of (9, 9)
    /// gives 162 and is rejected. State lives in closure variables, one set per attached control.
    /// </summary>
    private void AttachScrollSafeTap(
        Control control,
        Func<Task> action,
        double movementThreshold = 12)
    {
        Point? pressPoint = null;
        bool movedTooFar = false;

        control.PointerPressed += (_, e) =>
        {
            pressPoint = e.GetPosition(control);
            movedTooFar = false;
        };

        control.PointerMoved += (_, e) =>
        {
            if (pressPoint is null)
                return;

            Point current = e.GetPosition(control);

            double dx = current.X - pressPoint.Value.X;
            double dy = current.Y - pressPoint.Value.Y;

            if ((dx * dx) + (dy * dy) > movementThreshold * movementThreshold)
                movedTooFar = true;
        };

        control.PointerReleased += async (_, e) =>
        {
            if (pressPoint is null)
                return;

            Point release = e.GetPosition(control);

            double dx = release.X - pressPoint.Value.X;
            double dy = release.Y - pressPoint.Value.Y;

            bool validTap =
                !movedTooFar &&
                ((dx * dx) + (dy * dy) <= movementThreshold * movementThreshold);

            // Reset before the action is awaited, so a new press during a slow action starts
            // clean.
            pressPoint = null;
            movedTooFar = false;

            if (!validTap)
                return;

            e.Handled = true;

            await action();
        };

        // When another element takes the pointer capture, the press is forgotten, so the later
        // release is ignored.
        control.PointerCaptureLost += (_, _) =>
        {
            pressPoint = null;
            movedTooFar = false;
        };
    }

    /// <summary>
    /// Builds a hall pass cell that dismisses the pass when tapped. It switches to the compact
    /// upcoming layout when cellHeight is at most UpcomingRoutineCellHeight. Controls are stored in
    /// dictionaries keyed by pass.Id, overwriting earlier entries, so update code always reaches
    /// the newest cell for that pass.
    /// </summary>
    private Border CreateActiveHallPassCell(
        ActiveHallPassData pass,
        double cellHeight)
    {
        // Elapsed time from the UTC start decides the background colour and whether the dismiss
        // progress bar is shown.
        TimeSpan elapsed = DateTime.UtcNow - pass.StartedUtc;
        bool isUpcoming = cellHeight <= UpcomingRoutineCellHeight;
        bool showDismissProgress = ShouldShowDismissProgressBar(elapsed);

        Border cell = new()
        {
            Width = _responsiveCellWidth,
            Height = cellHeight,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22, isUpcoming ? 8 : 14),
            Margin = new Thickness(20, 0, 20, 6),
            Opacity = 0.97,
            BoxShadow = BoxShadows.Parse("0 3 8 0 #11000000"),
            Background = GetHallPassCellBackground(pass, elapsed),
            HorizontalAlignment = HorizontalAlignment.Center,
            Tag = "ActiveHallPassCell",
            ClipToBounds = false
        };

        AttachScrollSafeTap(cell, async () =>
        {
            await DismissActiveHallPassAsync(pass.Id, cell);
        });

        // The content width is the cell width minus 44, matching the 22 px horizontal padding on
        // each side.
        Grid contentGrid = new()
        {
            Width = _responsiveCellWidth - 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false
        };

        // A second Auto row is added only when a dismiss bar will occupy it.
        contentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        if (showDismissProgress)
            contentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        Grid visualGrid = new()
        {
            Width = _responsiveCellWidth - 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false
        };

        visualGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        visualGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        StackPanel nameAndTypePanel = new()
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipToBounds = false
        };

        TextBlock studentNameText = new()
        {
            Text = pass.StudentName,
            FontFamily = FredokaMedium(),
            FontSize = isUpcoming ? 34 : 42,
            LineHeight = isUpcoming ? 42 : 52,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxWidth = isUpcoming ? 230 : 280,
            ClipToBounds = false
        };

        TextBlock passTypeText = new()
        {
            Text = "(" + GetHallPassDisplayType(pass) + ")",
            FontFamily = FredokaMedium(),
            FontSize = isUpcoming ? 19 : 24,
            LineHeight = isUpcoming ? 28 : 32,
            Opacity = 0.72,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, isUpcoming ? 4 : 7, 0, 0),
            ClipToBounds = false
        };

        nameAndTypePanel.Children.Add(studentNameText);
        nameAndTypePanel.Children.Add(passTypeText);

        TextBlock timerText = new()
        {
            Text = FormatHallPassElapsed(pass),
            FontFamily = FredokaMedium(),
            FontSize = isUpcoming ? 28 : 38,
            LineHeight = isUpcoming ? 36 : 46,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(24, 0, 0, 0),
            ClipToBounds = false
        };

        TextBlock totalTimerText = new()
        {
            Text = GetHallPassTotalText(pass),
            IsVisible = Tool_Settings.HallPassSettings.DisplayTotalHallTime != "Off",
            FontFamily = FredokaMedium(),
            FontSize = isUpcoming ? 23 : 31,
            LineHeight = isUpcoming ? 32 : 40,
            Foreground = new SolidColorBrush(Color.Parse("#757575")),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            ClipToBounds = false
        };

        StackPanel timerAndTotalPanel = new()
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        timerAndTotalPanel.Children.Add(timerText);
        timerAndTotalPanel.Children.Add(totalTimerText);

        _activeHallPassTotalTexts[pass.Id] = totalTimerText;

        Grid.SetColumn(nameAndTypePanel, 0);
        Grid.SetColumn(timerAndTotalPanel, 1);

        visualGrid.Children.Add(nameAndTypePanel);
        visualGrid.Children.Add(timerAndTotalPanel);

        Grid.SetRow(visualGrid, 0);
        contentGrid.Children.Add(visualGrid);

        if (showDismissProgress)
        {
            // The bar starts at the remaining fraction for the current elapsed time, at 14 or 22
            // px high. Its inner grid is stored per pass so the bar can be shrunk later without
            // rebuilding the cell.
            double initialDismissRemaining = GetDismissProgressRemaining(elapsed);

            (Border dismissBar, Grid innerBar) dismissProgress =
                CreateDismissProgressBar(initialDismissRemaining, isUpcoming ? 14 : 22);

            Grid.SetRow(dismissProgress.dismissBar, 1);
            contentGrid.Children.Add(dismissProgress.dismissBar);

            _dismissProgressGrids[pass.Id] = dismissProgress.innerBar;
        }

        _activeHallPassTimerTexts[pass.Id] = timerText;
        _activeHallPassCellBorders[pass.Id] = cell;

        cell.Child = contentGrid;

        return cell;
    }

    /// <summary>
    /// Strips a leading "Bypass:" and a trailing " (Bypassed)" case-insensitively. For example,
    /// "Bypass: Restroom (Bypassed)" becomes "Restroom (Bypassed)" and then "Restroom". A null or
    /// blank result shows "Other".
    /// </summary>
    private static string GetHallPassDisplayType(ActiveHallPassData pass)
    {
        string passType = (pass.PassType ?? string.Empty).Trim();

        if (passType.StartsWith("Bypass:", StringComparison.OrdinalIgnoreCase))
            passType = passType.Substring("Bypass:".Length).Trim();

        if (passType.EndsWith(" (Bypassed)", StringComparison.OrdinalIgnoreCase))
            passType = passType.Substring(0, passType.Length - " (Bypassed)".Length).Trim();

        return string.IsNullOrWhiteSpace(passType)
            ? "Other"
            : passType;
    }

    /// <summary>
    /// The teen exception is checked on the last two digits first, so 11–13 and 111–113 get "th".
    /// Otherwise the last digit picks the suffix: 21 → 21st, 22 → 22nd, 103 → 103rd, 40 → 40th.
    /// </summary>
    private static string ToOrdinal(int number)
    {
        int mod100 = number % 100;

        if (mod100 >= 11 && mod100 <= 13)
            return $"{number}th";

        return (number % 10) switch
        {
            1 => $"{number}st",
            2 => $"{number}nd",
            3 => $"{number}rd",
            _ => $"{number}th"
        };
    }
}
