/*
 * Drives the clock-and-routines display. A 100 ms DispatcherTimer refreshes the time, the date or
 * block day, the progress bar and the hall-pass state. LoadRoutines picks today's current routine
 * and builds its cell, then builds a lower area that shows hall passes or, failing that, upcoming
 * routines. Taps on the clock area go back to the tools menu and retire the tap hint; taps on a
 * routine cell open the all-routines overlay, guarded by the transition and overlay flags. The
 * code relies on LoadRoutines clearing the cached progress-bar references before CreateRoutineCell
 * sets them again, so progress updates always target the newest current cell. Detaching unhooks
 * the scheduler and class events, the pointer handlers and the timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Timers;
using Avalonia.Controls;
using Svg;
using eldaTor.Models;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Input;
using Avalonia.Media.Transformation;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Velopack;
using eldaTor.Models.Tool_Settings;
using Avalonia.Controls.Primitives;
using System.ComponentModel.Design;
using Avalonia.Data;
using Avalonia.Animation.Easings;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.VisualTree;
using Germ;
using static Germ.Extensions;
using NavigationManager = eldaTor.Models.NavigationManager;
using ClassesManager = eldaTor.Models.ClassesManager;
using System.Net.Http;

namespace eldaTor;

public partial class DisplayClockRoutinesView : UserControl
{
    /// <summary>
    /// Records in UserLocalData that the clock has been tapped, so the hint is not shown again. It
    /// then stops and drops the hint timer, clears both hint flags and puts TimeText back to its
    /// normal clock styling.
    /// </summary>
    private void StopClockTapHintForever()
    {
        // Writes the flag only while it is still false, so repeated taps set it once.
        if (!UserLocalData.HasTappedClockToGoBack)
            UserLocalData.HasTappedClockToGoBack = true;

        // The null-conditional stop covers the case where no hint timer was ever started; nulling
        // it afterwards lets other code see that no hint is running.
        _clockHintTimer?.Stop();
        _clockHintTimer = null;
        _showingClockHint = false;
        _clockHintAnimating = false;

        if (TimeText is not null)
        {
            // Writes the time at once rather than waiting for the next tick, so the hint text is
            // not left on screen for up to 100 ms.
            TimeText.Text = DateTime.Now.ToString("h:mm");
            TimeText.FontSize = 220;
            // A NaN LineHeight lets the font decide the line height; the negative margins pull the
            // large 220-size digits up and tighten the space below them.
            TimeText.LineHeight = double.NaN;
            TimeText.Margin = new Thickness(0, -70, 0, -10);
            TimeText.Opacity = 1.0;
        }
    }

    /// <summary>
    /// The checks run in order. A tap inside BlockDayControl is left alone for that control. While
    /// the hall-pass overlay is open, the tap is returned unhandled so it keeps routing. While the
    /// all-routines or queue overlay is open, the tap is swallowed so nothing behind the overlay
    /// reacts. Only otherwise does it navigate back.
    /// </summary>
    private void TimeDateWrapper_Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (IsInsideTaggedControl(e.Source, "BlockDayControl"))
            return;

        if (_isHallPassOverlayOpen)
            return;

        if (_isAllRoutinesOpen || _isHallPassQueueOverlayOpen)
        {
            e.Handled = true;
            return;
        }

        // Marked handled before navigating so controls further along the route do not also act on
        // this tap.
        e.Handled = true;
        StopClockTapHintForever();
        OnBack(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// Teardown mirrors setup: the bypass reset timers, the size handler, the pointer handlers, the
    /// external events and every timer are released.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        CancelHallPassBypassResetTimer();
        CancelHallPassStudentBypassResetTimer();
        CancelHallPassQueueBypassResetTimer();
        this.SizeChanged -= OnDisplaySizeChanged;

        if (TimeDateWrapper is not null)
            TimeDateWrapper.RemoveHandler(InputElement.PointerPressedEvent, TimeDateWrapper_Pressed);

        base.OnDetachedFromVisualTree(e);
        // Unsubscribing stops the scheduler and class manager from calling into, or keeping a
        // reference to, a view that is no longer shown.
        RoutineScheduler.RoutineStarted -= OnRoutineStarted;
        RoutineScheduler.DayChanged -= OnDayChanged;
        ClassesManager.SelectedClassChanged -= OnSelectedClassChanged;
        // Stops the 100 ms clock tick that drives all the per-tick updates.
        _timer?.Stop();

        _clockHintTimer?.Stop();
        _clockHintTimer = null;
        StopHallPassAutoCloseTimer();

        // The named scroller may be null, so its handlers are removed only when it exists.
        if (FutureRoutinesScroll is not null)
        {
            FutureRoutinesScroll.RemoveHandler(InputElement.PointerPressedEvent, BlockScroll_Pressed);
            FutureRoutinesScroll.RemoveHandler(InputElement.PointerReleasedEvent, BlockScroll_Released);
        }
    }

    /// <summary>
    /// Presses on hall-pass cells, the hall-pass scroller or routine cells are left for those
    /// controls to handle. A press anywhere else in the future-routines scroller is marked handled
    /// so it goes no further up the route.
    /// </summary>
    private void BlockScroll_Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (IsInsideTaggedControl(e.Source, "ActiveHallPassCell") ||
            IsInsideTaggedControl(e.Source, "EmptyHallPassCell") ||
            IsInsideTaggedControl(e.Source, "HallPassScroll") ||
            IsInsideTaggedControl(e.Source, "RoutineCell"))
        {
            return;
        }

        e.Handled = true;
    }

    private void ApplyHallPassOverlayLayout()
    {
        // Fixed offsets: 30 above the overlay and 10 below it.
        double topMargin = 30;
        HallPassOverlay.Margin = new Thickness(0, topMargin, 0, 10);
    }

    /// <summary>
    /// Applies the same tag rules as BlockScroll_Pressed, so a press and its release are treated
    /// alike.
    /// </summary>
    private void BlockScroll_Released(object? sender, PointerReleasedEventArgs e)
    {
        if (IsInsideTaggedControl(e.Source, "ActiveHallPassCell") ||
            IsInsideTaggedControl(e.Source, "EmptyHallPassCell") ||
            IsInsideTaggedControl(e.Source, "HallPassScroll") ||
            IsInsideTaggedControl(e.Source, "RoutineCell"))
        {
            return;
        }

        e.Handled = true;
    }
    
    /// <summary>
    /// Navigates first, then minimizes the main window only if a gamepad had maximized it. On macOS
    /// it waits 50 ms before changing WindowState. On any other OS the gamepad flag stays set.
    /// Because the method is async void, callers cannot await it or observe its exceptions.
    /// </summary>
    public async void ClickAction()
    {
        GoToToolsMenu();

        if (GamepadManager.IsWindowMaximizedByGamepad && Views.MainWindow.Instance != null)
        {
            if (OSHelper.IsWindows) // Also check for Windows explicitly
            {
                Views.MainWindow.Instance.WindowState = Avalonia.Controls.WindowState.Minimized;
                GamepadManager.IsWindowMaximizedByGamepad = false;
            }
            else if (OSHelper.IsMacOS)
            {
                await Task.Delay(50);
                Views.MainWindow.Instance.WindowState = Avalonia.Controls.WindowState.Minimized;
                GamepadManager.IsWindowMaximizedByGamepad = false;
            }
        }
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        GoToToolsMenu();
    }

    /// <summary>
    /// Sets the tool-use flag, clears the gamepad-triggered flag and navigates to a fresh
    /// SelectToolView in the Tools_Use room bank with both trailing options false.
    /// </summary>
    private void GoToToolsMenu()
    {
        NavigationManager.isToolUse = true;

        GamepadManager.IsGamepadTriggered = false;

        NavigationManager.NavigateViews(new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use, false, false);
    }

    /// <summary>
    /// Uses the same overlay checks, in the same order, as TimeDateWrapper_Pressed. A press whose
    /// source is a Button is ignored, and only presses inside the time/date area lead back to the
    /// tools menu.
    /// </summary>
    private void OnBackgroundClick(object? sender, PointerPressedEventArgs e)
    {
        if (_isHallPassOverlayOpen)
            return;

        if (_isAllRoutinesOpen || _isHallPassQueueOverlayOpen)
        {
            e.Handled = true;
            return;
        }

        if (e.Source is Avalonia.Controls.Button)
            return;

        if (!IsInsideTimeDateArea(e.Source as Control))
            return;

        StopClockTapHintForever();
        OnBack(sender, new RoutedEventArgs());
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        // Opens a new settings ListView in the screenDisplaySettings room bank with a transition.
        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.screenDisplaySettings, useTransition: true, true);
    }

    private void StartClock()
    {
        // Ticks every 100 ms so the minute change, the progress bar and the hall-pass timers all
        // show promptly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        _timer.Tick += (_, _) =>
        {
            // Each tick runs these five updates in this order, so the time and date are current
            // before the progress and hall-pass state are refreshed.
            UpdateTimeAndDate();
            UpdateProgressBar(false);
            UpdateActiveHallPassTimers();
            UpdateHallPassQueueReadyState();
            UpdateHallPassButtonEnabledState();
        };

        _timer.Start();
        // Called once right away so the clock is filled in before the first tick, which comes 100
        // ms later.
        UpdateTimeAndDate();
    }

    private void UpdateTimeAndDate()
    {
        // Skips writing the time while the clock hint is showing, so the hint text is not
        // overwritten; the date or block-day line is still updated every time.
        if (TimeText is not null && !_showingClockHint)
            TimeText.Text = DateTime.Now.ToString("h:mm");

        UpdateDateOrBlockDayDisplay();
    }

    private void RefreshView()
    {
        // LoadRoutines must run first: it rebuilds the cells and stores the new progress-bar
        // references that UpdateProgressBar(force: true) then fills.
        LoadRoutines();
        UpdateProgressBar(force: true);
        UpdateActiveHallPassTimers();
        UpdateHallPassButtonEnabledState();
    }

    private void LoadRoutines()
    {
        CurrentRoutinePanel.Children.Clear();
        // Clears the cached progress controls so later updates never touch a removed cell;
        // CreateRoutineCell sets them again only if it builds a progress bar.
        _currentProgressGrid = null;
        _currentProgressFill = null;
        _currentFinalMinuteProgressContainer = null;
        _currentFinalMinuteProgressGrid = null;
        _currentFinalMinuteProgressFill = null;
        _displayedRoutineStartTime = null;

        TimeSpan now = DateTime.Now.TimeOfDay;

        // Today's routines are sorted by start time; FindLastIndex below depends on this order.
        List<RoutinesManager.CreatedWeeklyRoutine> todayRoutines =
            RoutinesManager.RoutineList
                .Where(IsRoutineForToday)
                .OrderBy(r => r.Time)
                .ToList();

        // With no routines, a message is shown and the lower area is still rendered with an empty
        // list, so active hall passes keep appearing.
        if (todayRoutines.Count == 0)
        {
            RenderEmptyState("No routines for today.");
            RenderLowerArea(new List<RoutinesManager.CreatedWeeklyRoutine>());
            return;
        }

        // Finds the last routine that has already started. For example, with routines at 8:00,
        // 9:00 and 10:00 and a time of 9:30, the index is 1 (9:00). Before 8:00 the index is -1.
        int currentIndex = todayRoutines.FindLastIndex(r => r.Time <= now);

        RoutinesManager.CreatedWeeklyRoutine current =
            currentIndex >= 0 ? todayRoutines[currentIndex] : todayRoutines.First();

        _displayedRoutineStartTime = current.Time;

        // isLast is true only when the current routine is the final one of the day; in that case
        // initialProgress stays 0 and no progress bar is built.
        bool isLast = currentIndex == todayRoutines.Count - 1;

        double initialProgress = 0;

        if (!isLast && currentIndex + 1 < todayRoutines.Count)
        {
            TimeSpan end = todayRoutines[currentIndex + 1].Time;

            TimeSpan duration = end - current.Time;
            TimeSpan elapsed = now - current.Time;

            // Progress is the fraction of time remaining. For 9:00 to 10:00 at 9:15,
            // elapsed/duration is 15/60 = 0.25, so progress is 0.75. Before the first routine, the
            // index is -1, so end is the first routine's own time and the bar starts full at 1.
            initialProgress = 1 - Math.Clamp(
                elapsed.TotalMinutes / duration.TotalMinutes,
                0,
                1
            );
        }

        Border currentCell = CreateRoutineCell(current, true, isLast, initialProgress, opensFullList: true);
        CurrentRoutinePanel.Children.Add(currentCell);

        // Hides the separate progress container, because the progress bar is drawn inside the
        // current cell.
        if (ProgressBarContainer != null)
            ProgressBarContainer.IsVisible = false;

        // Upcoming routines are those strictly later than the current start time, capped at
        // UpcomingRoutineLimit. Other routines sharing the current start time are left out.
        List<RoutinesManager.CreatedWeeklyRoutine> upcoming =
            todayRoutines
                .Where(r => r.Time > current.Time)
                .Take(UpcomingRoutineLimit)
                .ToList();

        RenderLowerArea(upcoming);
        ApplyUserSettings();
        UpdateHallPassButtonEnabledState();
    }

    /// <summary>
    /// Hall passes take the lower area whenever any pass is active or any queue entry is ready.
    /// Upcoming routines are shown only when there are none and the setting is "On".
    /// </summary>
    private void RenderLowerArea(List<RoutinesManager.CreatedWeeklyRoutine> futureRoutines)
    {
        FutureRoutinesPanel.Children.Clear();
        // These lists point into the cells being replaced, so they are emptied before new cells
        // refill them.
        _activeHallPassTotalTexts.Clear();
        _activeHallPassTimerTexts.Clear();
        _dismissProgressGrids.Clear();
        _activeHallPassCellBorders.Clear();
        _hallPassQueueReadyProgressGrids.Clear();

        // The queue is validated before its ready entries are read.
        ValidateHallPassQueue();

        List<UserLocalData.ActiveHallPassData> activePassesToShow =
            UserLocalData.ActiveHallPasses
                .OrderBy(p => p.StudentName)
                .ToList();

        List<HallPassQueueEntry> readyQueueEntries = _hallPassQueue
            .Where(item => item.IsReady)
            .ToList();

        bool hallPassCurrentlyShowing = activePassesToShow.Count > 0 || readyQueueEntries.Count > 0;

        if (hallPassCurrentlyShowing)
        {
            int maxCells = UserLocalData.ScreenDisplaySettings.HallPassMaxStudents;

            // A setting below 1 is treated as 1, so at least one slot is shown.
            if (maxCells < 1)
                maxCells = 1;

            ScrollViewer scrollViewer = new ScrollViewer
            {
                Width = _responsiveCellWidth + 40,
                Height = LowerAreaTwoRoutineHeight,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalAlignment = HorizontalAlignment.Center,
                Tag = "HallPassScroll"
            };

            StackPanel hallPassStack = new StackPanel
            {
                Spacing = 0,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            foreach (UserLocalData.ActiveHallPassData passData in activePassesToShow)
            {
                hallPassStack.Children.Add(CreateActiveHallPassCell(passData, UpcomingRoutineCellHeight));
            }

            foreach (HallPassQueueEntry entry in readyQueueEntries)
            {
                hallPassStack.Children.Add(CreateHallPassQueueCell(entry, UpcomingRoutineCellHeight));
            }

            // Pads with empty cells up to the maximum. For example, with a maximum of 3, one
            // active pass and one ready entry, one empty cell is added. If the passes exceed the
            // maximum, the count goes negative, no empty cells are added and every pass is still
            // shown.
            int emptyCount = maxCells - (activePassesToShow.Count + readyQueueEntries.Count);

            for (int i = 0; i < emptyCount; i++)
            {
                hallPassStack.Children.Add(CreateEmptyHallPassCell(UpcomingRoutineCellHeight));
            }

            scrollViewer.Content = hallPassStack;
            FutureRoutinesPanel.Children.Add(scrollViewer);
        }
        else
        {
            // This comparison is case-sensitive, unlike the RoutineTimes check in
            // CreateRoutineCell.
            if (UserLocalData.ScreenDisplaySettings.ShowUpcomingRoutines != "On")
                return;

            foreach (RoutinesManager.CreatedWeeklyRoutine upcoming in futureRoutines)
            {
                Border futureCell = CreateRoutineCell(
                    upcoming,
                    isCurrent: false,
                    isLastRoutine: false,
                    initialProgress: 0,
                    opensFullList: true,
                    cellHeight: UpcomingRoutineCellHeight
                );

                FutureRoutinesPanel.Children.Add(futureCell);
            }
        }
    }

    /// <summary>
    /// Builds one routine card: the name, an optional time and, for a current routine that is not
    /// the last, a progress bar and a hidden final-minute strip. The controls of that bar are
    /// stored in fields so the per-tick progress update can resize them.
    /// </summary>
    private Border CreateRoutineCell(
        RoutinesManager.CreatedWeeklyRoutine r,
        bool isCurrent,
        bool isLastRoutine,
        double initialProgress,
        bool opensFullList = true,
        bool forceShowRoutineTime = false,
        double routineTextSize = 50,
        double verticalPadding = 16,
        double verticalSpacing = 8,
        int routineNameMaxLength = 16,
        double horizontalMargin = 20,
        double? cellWidth = null,
        HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center,
        double? cellHeight = null)
    {
        double width = cellWidth ?? _responsiveCellWidth;

        Border cell = new Border
        {
            Width = width,
            Height = cellHeight ?? double.NaN,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22, verticalPadding),
            Margin = new Thickness(horizontalMargin, 0, horizontalMargin, 6),
            Opacity = isCurrent ? (1.0 - UserLocalData.ScreenDisplaySettings.RoutineOpacity) : (1.0 - (UserLocalData.ScreenDisplaySettings.RoutineOpacity + .35)),
            BoxShadow = BoxShadows.Parse("0 4 10 0 #1A000000"),
            Background = CreateWhiteGradient(),
            HorizontalAlignment = horizontalAlignment,
            Tag = opensFullList ? "RoutineCell" : "AllRoutineCell"
        };

        StackPanel outerStack = new StackPanel
        {
            Spacing = verticalSpacing,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The cell shows the time when the caller forces it or when the RoutineTimes setting is
        // "On" in any letter case.
        bool shouldShowRoutineTime = forceShowRoutineTime ||
                                     Tool_Settings.ScreenDisplaySettings.RoutineTimes.Equals(
                                         "On",
                                         StringComparison.OrdinalIgnoreCase);

        Grid nameTimeGrid = new Grid
        {
            Width = width - 44,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        nameTimeGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        if (shouldShowRoutineTime)
            nameTimeGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        TextBlock nameText = new TextBlock
        {
            Text = TruncateRoutineName(r.Name, routineNameMaxLength),
            FontFamily = FredokaMedium(),
            FontSize = routineTextSize,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = double.NaN,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        Grid.SetColumn(nameText, 0);
        nameTimeGrid.Children.Add(nameText);

        if (shouldShowRoutineTime)
        {
            TextBlock timeText = new TextBlock
            {
                Text = $"{Germ.Extensions.ToUserTimeString(DateTime.Today.Add(r.Time))}",
                FontFamily = FredokaMedium(),
                FontSize = routineTextSize,
                LineHeight = routineTextSize + 6,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(20, 0, 0, 0)
            };

            Grid.SetColumn(timeText, 1);
            nameTimeGrid.Children.Add(timeText);
        }

        outerStack.Children.Add(nameTimeGrid);

        // This "On" check is case-sensitive.
        bool showProgressBar =
            isCurrent &&
            !isLastRoutine &&
            Tool_Settings.ScreenDisplaySettings.ProgressBar == "On";

        if (showProgressBar)
        {
            Border progressContainer = new Border
            {
                CornerRadius = new CornerRadius(12),
                Height = 30,
                Width = width - 44,
                Margin = new Thickness(0, 6, 0, 0),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#EFEFEF"), 0.0),
                        new GradientStop(Color.Parse("#DADADA"), 1.0)
                    }
                },
                ClipToBounds = true
            };

            // The two star columns split the width as initialProgress to 1 - initialProgress, and
            // the fill sits in the first column. For example, 0.75 gives a 3:1 split, so the fill
            // covers three quarters of the bar.
            Grid progressGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(initialProgress, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1 - initialProgress, GridUnitType.Star))
                }
            };

            Color progressBarColor = GetProgressBarColor();

            Border fill = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(progressBarColor, 0.0),
                        new GradientStop(AdjustColor(progressBarColor, 0.88), 1.0)
                    }
                }
            };

            Grid.SetColumn(fill, 0);
            progressGrid.Children.Add(fill);
            progressContainer.Child = progressGrid;
            outerStack.Children.Add(progressContainer);

            // A thin strip, hidden at first, tucked 6 units up under the bar by its negative
            // margin. Its grid starts at 1:0, so the strip starts fully filled.
            Border finalMinuteExpansionContainer = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#DADADA")),
                CornerRadius = new CornerRadius(5),
                Height = 8,
                Width = width - 44,
                Margin = new Thickness(0, -6, 0, 0),
                ClipToBounds = true,
                IsVisible = false
            };

            Grid finalMinuteExpansionGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Star))
                }
            };

            Border finalMinuteExpansionFill = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#C8C870")),
                CornerRadius = new CornerRadius(5)
            };

            Grid.SetColumn(finalMinuteExpansionFill, 0);
            finalMinuteExpansionGrid.Children.Add(finalMinuteExpansionFill);
            finalMinuteExpansionContainer.Child = finalMinuteExpansionGrid;
            outerStack.Children.Add(finalMinuteExpansionContainer);

            // Only the current, non-last cell reaches this point, so these fields always describe
            // the single visible progress bar.
            _currentProgressGrid = progressGrid;
            _currentProgressFill = fill;
            _currentFinalMinuteProgressContainer = finalMinuteExpansionContainer;
            _currentFinalMinuteProgressGrid = finalMinuteExpansionGrid;
            _currentFinalMinuteProgressFill = finalMinuteExpansionFill;
        }

        cell.Child = outerStack;

        if (opensFullList)
        {
            // The handler is attached twice: as a direct subscription and as a tunnel handler. The
            // tunnel handler runs first and marks the event handled, so the bubbling subscription
            // does not run a second time.
            cell.PointerPressed += RoutineCell_Pressed;
            cell.AddHandler(InputElement.PointerPressedEvent, RoutineCell_Pressed, RoutingStrategies.Tunnel);
        }

        return cell;
    }

    private async void RoutineCell_Pressed(object? sender, PointerPressedEventArgs e)
    {
        // Marked handled at once, so a tap on a routine cell never reaches the background or
        // scroller handlers, even when it is ignored.
        e.Handled = true;

        if (_isTransitioning || _isHallPassOverlayOpen || _isAllRoutinesOpen || _isHallPassQueueOverlayOpen)
            return;

        // The flag is held for the whole open animation, so repeated taps during the transition
        // are ignored.
        _isTransitioning = true;

        try
        {
            await ShowAllRoutinesOverlayAsync();
        }
        catch (Exception ex)
        {
            // On failure the overlay state is rolled back and the main layout is shown again at
            // full opacity, so the view stays usable.
            _isAllRoutinesOpen = false;

            if (_allRoutinesOverlay != null)
            {
                Root.Children.Remove(_allRoutinesOverlay);
                _allRoutinesOverlay = null;
            }

            MainLayout.IsVisible = true;
            MainLayout.Opacity = 1.0;
        }
        finally
        {
            // Always cleared, so a failed open does not block later taps.
            _isTransitioning = false;
        }
    }
}
