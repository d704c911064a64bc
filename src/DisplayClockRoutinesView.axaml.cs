/*
 * Shows a large clock and date, a list of upcoming routines and hall pass controls, and sizes all
 * of them from the control's height. Every size change runs ApplyDisplaySnapLayout. Heights of
 * 1200 or more select a tall, narrow mode and smaller heights a wide one. Cell widths are
 * recomputed on every pass, and routines are reloaded only when the mode flips. On attach the view
 * hooks scheduler, day and class events plus tunnelling pointer handlers, then calls StartClock,
 * RefreshView and ApplyUserSettings. A timer also swaps the clock face with a tap hint until the
 * user has tapped the clock. When block-day routines exist, the date line is replaced by a
 * block-day stepper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Immutable;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace eldaTor
{
    public partial class DisplayClockRoutinesView : UserControl
    {
        /// <summary>
        /// Heights at or above this select the narrow layout. For example, 1080 keeps the wide
        /// layout, while 1200 or 1920 switches to narrow.
        /// </summary>
        private const double SelectToolSnapHeight = 1200.0;

        /// <summary>
        /// These start at the full-size constants and are replaced by ApplyDisplayLayoutValues on
        /// each layout pass.
        /// </summary>
        private double _responsiveCellWidth = FullCellWidth;
        private double _responsiveOverlayWidth = FullRoutineOverlayWidth;
        private double _responsiveRoutineCellWidth = FullRoutineCellWidth;
        private double _responsiveStudentPickerCellWidth = StudentPickerCellWidth;
        /// <summary>
        /// Null until the first positive height is applied, so the first real size always counts as
        /// a mode change.
        /// </summary>
        private bool? _isTallSelectToolLayout;

        private DispatcherTimer? _timer;
        private Grid? _currentProgressGrid;
        private Border? _currentProgressFill;
        private Border? _currentFinalMinuteProgressContainer;
        private Grid? _currentFinalMinuteProgressGrid;
        private Border? _currentFinalMinuteProgressFill;
        /// <summary>
        /// Recreated by StartHallPassAutoCloseTimer and set back to null by
        /// StopHallPassAutoCloseTimer.
        /// </summary>
        private DispatcherTimer? _hallPassAutoCloseTimer;
        /// <summary>
        /// Ticks every 3 seconds while the tap hint is active; each tick toggles between the time
        /// and the hint text.
        /// </summary>
        private DispatcherTimer? _clockHintTimer;
        /// <summary>
        /// True while TimeText shows the hint instead of the time.
        /// </summary>
        private bool _showingClockHint;
        /// <summary>
        /// Set during the fade-out/fade-in so a tick arriving mid-animation is ignored rather than
        /// overlapping it.
        /// </summary>
        private bool _clockHintAnimating;

        private bool _isTransitioning;

        private bool _isHallPassOverlayOpen;
        private bool _isAllRoutinesOpen;
        /// <summary>
        /// Keeps ShowAutoAppearSetupPromptAsync from opening a second prompt while one is still
        /// awaited.
        /// </summary>
        private bool _autoAppearSetupPromptOpen;

        private const double FullCellWidth = 540;
        private const double FullRoutineOverlayWidth = 540;
        private const double FullRoutineScrollbarBreathingRoom = 0;
        private const double FullRoutineCellWidth = 540;
        private const double StudentPickerCellWidth = 166;

        private Grid? _allRoutinesOverlay;

        private TimeSpan? _displayedRoutineStartTime;

        private Grid? _blockDayDateRow;
        private TextBlock? _blockDayNumberText;

        private bool _hallPassBypassArmed = false;
        private bool _hallPassButtonDefaultBackgroundCaptured = false;
        private IBrush? _hallPassButtonDefaultBackground;
        private bool _hallPassSessionUsesBypass = false;
        private int? _hallPassDailyLimitBypassStudentId;
        private DispatcherTimer? _hallPassBypassResetTimer;
        private DispatcherTimer? _hallPassStudentBypassResetTimer;
        /// <summary>
        /// Static, so a single value is shared by every instance of this view.
        /// </summary>
        private static int? _hallPassQueueClassId;
        private bool _hallPassSessionIsQueueJoin = false;
        private int? _hallPassQueueBypassStudentId;
        private DispatcherTimer? _hallPassQueueBypassResetTimer;
        private const double UpcomingRoutineCellHeight = 88;
        private const double LowerCellBottomMargin = 6;
        private const double LowerAreaTwoRoutineHeight = 188;
        private const double EmptyHallPassCellOpacity = 0.28;
        private enum ClockOverlayKind
        {
            ConfirmedWaitlist,
            PleaseWait
        }
        private readonly Dictionary<Control, bool> _hallPassButtonPleaseWaitHiddenControls = new();
        private string _selectedHallPassType = "Bathroom";
        private TextBlock? _hallPassWaitlistOffText;
        private Orientation? _hallPassButtonTextParentOriginalOrientation;
        private Grid? _hallPassButtonShellContentGrid;
        private TextBlock? _hallPassQueueCountText;
        private Button? _hallPassQueueCountButton;
        private Panel? _hallPassButtonOriginalParent;
        private Panel? _hallPassButtonAndQueueCountWrapper;
        private bool _isHallPassQueueOverlayOpen;
        private Grid? _hallPassQueueOverlay;
        private readonly Dictionary<int, Grid> _hallPassQueueReadyProgressGrids = new();
        private bool _hallPassQueuePromotionRunning;
        /// <summary>
        /// Keyed by the pass's Guid so each active pass's on-screen text, borders and progress
        /// grids can be found again and updated in place.
        /// </summary>
        private readonly Dictionary<Guid, TextBlock> _activeHallPassTimerTexts = new();
        private readonly Dictionary<Guid, Grid> _dismissProgressGrids = new();
        private readonly Dictionary<Guid, Border> _activeHallPassCellBorders = new();
        private readonly Dictionary<Guid, TextBlock> _activeHallPassTotalTexts = new();

        public DisplayClockRoutinesView()
        {
            InitializeComponent();
            // Bindings in the markup resolve against the view's own members.
            DataContext = this;
        }

        private void OnDisplaySizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // ApplyDisplayLayoutValues also calls ApplyHallPassOverlayLayout, so the overlay
            // layout runs on this path as well as here.
            ApplyDisplaySnapLayout(e.NewSize.Height);
            ApplyHallPassOverlayLayout();
        }

        private void ApplyDisplaySnapLayout(double height)
        {
            // Before measurement the height can be 0, and deciding the mode from that would lock
            // in the wide layout too early.
            if (height <= 0)
                return;

            // "Narrow" here means the tall display: a taller window gets the narrower padding and
            // the longer routine list.
            bool shouldUseNarrowLayout = height >= SelectToolSnapHeight;
            if (_isTallSelectToolLayout.HasValue &&
                _isTallSelectToolLayout.Value == shouldUseNarrowLayout)
            {
                // Keep the cached mode, but reapply cell sizes and
                // bottom-area limits to the current size.
                ApplyDisplayLayoutValues(shouldUseNarrowLayout);
                return;
            }

            // A real mode change: cache it, resize, then reload routines, because
            // UpcomingRoutineLimit depends on the mode. The reload only happens once the view is
            // in a visual tree.
            _isTallSelectToolLayout = shouldUseNarrowLayout;
            ApplyDisplayLayoutValues(shouldUseNarrowLayout);

            if (VisualRoot != null)
                LoadRoutines();
        }

        private void ApplyDisplayLayoutValues(bool isNarrow)
        {
            // Falls back to 600 when the control has not been measured yet.
            double availableWidth = Bounds.Width > 0 ? Bounds.Width : 600;
            double horizontalPadding = isNarrow ? 12 : 20;
            // Clamped to 300–580. Width 1000 (wide, padding 20) gives 960, capped to 580. Width
            // 400 (narrow, padding 12) gives 376. Width 250 gives −10 or less, raised to 300.
            double maxCellWidth = Math.Min(580, Math.Max(300, availableWidth - (horizontalPadding * 2)));
            MainLayout.Width = maxCellWidth;
            HallPassOverlay.Width = maxCellWidth;
            // Cell width is the main width minus 40, clamped to 280–540. For example, 580 gives
            // 540, and 376 gives 336.
            _responsiveCellWidth = Math.Min(FullCellWidth, Math.Max(280, maxCellWidth - 40));
            _responsiveOverlayWidth = _responsiveCellWidth;
            _responsiveRoutineCellWidth = _responsiveOverlayWidth;
            // In narrow mode three picker cells share the row with 30 px left over. A cell width
            // of 336 gives (336 − 30) / 3 = 102, and the result never drops below 92.
            _responsiveStudentPickerCellWidth = isNarrow
                ? Math.Max(92, (_responsiveCellWidth - 30) / 3)
                : StudentPickerCellWidth;

            TimeText.FontSize = 220;
            DateText.FontSize = 40;
            double topMargin = isNarrow ? 120 : 60;
            TimeDateWrapper.Margin = new Thickness(0, topMargin, 0, 10);
            TimeText.Margin = new Thickness(0, -70, 0, -10);
            DateText.Margin = new Thickness(0, -20, 0, 36);
            // The block-day row stands in for DateText, so it must sit at the same margin.
            if (_blockDayDateRow != null)
                _blockDayDateRow.Margin = DateText.Margin;

            if (isNarrow)
            {
                // On the 9:16 Select Tool display, the row uses all of the
                // open vertical space.
                FutureRoutinesScroll.MaxHeight = double.PositiveInfinity;
                FutureRoutinesScroll.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
                FutureRoutinesScroll.VerticalScrollBarVisibility =
                    Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            }
            else
            {
                // In the wide layout the list is capped at 220 px and scrolls beyond that.
                FutureRoutinesScroll.MaxHeight = 220;
                FutureRoutinesScroll.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                FutureRoutinesScroll.VerticalScrollBarVisibility =
                    Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            }

            ApplyHallPassOverlayLayout();
        }

        /// <summary>
        /// Five upcoming routines in the tall layout; two otherwise, including while the mode is
        /// still unknown (null).
        /// </summary>
        private int UpcomingRoutineLimit => _isTallSelectToolLayout == true ? 5 : 2;

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            if (TimeDateWrapper != null)
            {
                // Tunnel routing with handledEventsToo set to true means a tap anywhere in the
                // time/date area reaches the handler, even if a child control already handled it.
                TimeDateWrapper.AddHandler(
                    InputElement.PointerPressedEvent,
                    TimeDateWrapper_Pressed,
                    RoutingStrategies.Tunnel,
                    true
                );
            }

            // Removing the handler first keeps a detach/reattach cycle from subscribing it twice.
            SizeChanged -= OnDisplaySizeChanged;
            SizeChanged += OnDisplaySizeChanged;
            // Uses the current bounds immediately; a zero height here is skipped and the
            // SizeChanged handler applies the real one later.
            ApplyDisplaySnapLayout(Bounds.Height);
            ApplyHallPassOverlayLayout();

            // These are static events, so the handlers stay attached to the shared scheduler and
            // class manager beyond this call.
            RoutineScheduler.RoutineStarted += OnRoutineStarted;
            RoutineScheduler.DayChanged += OnDayChanged;
            ClassesManager.SelectedClassChanged += OnSelectedClassChanged;

            if (FutureRoutinesScroll != null)
            {
                // Pressed and released are both tunnelled with handledEventsToo, so the scroll
                // viewer's own handling cannot hide the press/release pair from these handlers.
                FutureRoutinesScroll.AddHandler(
                    InputElement.PointerPressedEvent,
                    BlockScroll_Pressed,
                    RoutingStrategies.Tunnel,
                    true);

                FutureRoutinesScroll.AddHandler(
                    InputElement.PointerReleasedEvent,
                    BlockScroll_Released,
                    RoutingStrategies.Tunnel,
                    true);
            }

            StartClock();
            RefreshView();
            ApplyUserSettings();
            StartClockTapHintIfNeeded();
            // Setting the flag on every attach makes ShowAutoAppearSetupPromptAsync return at its
            // first check from then on.
            if (UserLocalData.HasSeenResetMessage2 == false)
                UserLocalData.HasSeenResetMessage2 = true;
        }

        private async Task ShowAutoAppearSetupPromptAsync()
        {
            // Returns early if a prompt is already showing or the flag says it was already seen.
            if (_autoAppearSetupPromptOpen || UserLocalData.HasSeenResetMessage2)
                return;

            _autoAppearSetupPromptOpen = true;
            try
            {
                string? result =
                    await DesktopOnlyMessage.ShowAutoAppearPromptAsync();

                // An empty or whitespace answer counts as dismissed. Nothing is saved and the flag
                // stays unset.
                if (string.IsNullOrWhiteSpace(result))
                    return;

                UserLocalData.ScreenDisplaySettingsData settings =
                    UserLocalData.ScreenDisplaySettings;

                // Only the exact answer "After 1 Minute" is kept; any other non-empty answer
                // stores "Off".
                settings.AutoAppear =
                    result == "After 1 Minute"
                        ? "After 1 Minute"
                        : "Off";

                // The edited settings object is assigned back through the property rather than
                // only mutated in place.
                UserLocalData.ScreenDisplaySettings = settings;
                UserLocalData.HasSeenResetMessage2 = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared in every case so a later call can open the prompt again.
                _autoAppearSetupPromptOpen = false;
            }
        }

        private void StartClockTapHintIfNeeded()
        {
            // Once the user has tapped the clock, the hint never starts.
            if (UserLocalData.HasTappedClockToGoBack)
                return;

            if (TimeText == null)
                return;

            // Stops any earlier hint timer so repeated attaches do not stack several toggling
            // timers.
            _clockHintTimer?.Stop();

            _clockHintTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };

            _clockHintTimer.Tick += async (_, _) =>
            {
                await ToggleClockTapHintAsync();
            };

            _clockHintTimer.Start();
        }

        /// <summary>
        /// True when today's weekday is in Days or the current rotation day is in CustomDays. A
        /// null list counts as no match, and a null routine is never for today.
        /// </summary>
        private static bool IsRoutineForToday(RoutinesManager.CreatedWeeklyRoutine? routine)
        {
            if (routine == null)
                return false;

            bool weekdayMatches =
                routine.Days != null &&
                routine.Days.Contains(DateTime.Now.DayOfWeek);

            bool blockDayMatches =
                routine.CustomDays != null &&
                routine.CustomDays.Contains(RoutinesManager.CurrentRotationDay);

            return weekdayMatches || blockDayMatches;
        }

        /// <summary>
        /// Builds the hall pass total text. "Off" gives an empty string, "Last 7 days" queries 7
        /// days, and any other setting queries 30 days.
        /// </summary>
        private string GetHallPassTotalText(UserLocalData.ActiveHallPassData pass)
        {
            string setting =
                HallPassSettings.DisplayTotalHallTime;

            if (setting == "Off")
                return "";

            DateTime nowUtc = DateTime.UtcNow;

            ClassesManager.HistoryRange range =
                setting == "Last 7 days"
                    ? ClassesManager.HistoryRange.Last7Days
                    : ClassesManager.HistoryRange.Last30Days;

            var summary =
                ClassesManager.GetHallPassHistorySummary(
                    pass.ClassId,
                    pass.StudentId,
                    range,
                    nowUtc.ToLocalTime(),
                    nowUtc);

            // Whole minutes, floored and never negative. For example, 135.7 minutes becomes 135,
            // which is 2 hours and 15 minutes, shown as "2:15".
            long total =
                (long)Math.Max(
                    0,
                    Math.Floor(
                        summary.TotalDuration.TotalMinutes));

            long hours = total / 60;
            long minutes = total % 60;

            return $"{hours}:{minutes:00}";
        }

        /// <summary>
        /// Block-day routines count as configured when at least one routine has a non-empty
        /// CustomDays list.
        /// </summary>
        private static bool HasConfiguredBlockRoutines()
        {
            return RoutinesManager.RoutineList != null &&
                   RoutinesManager.RoutineList.Any(routine =>
                       routine?.CustomDays != null &&
                       routine.CustomDays.Any());
        }

        private void UpdateDateOrBlockDayDisplay()
        {
            if (DateText == null)
                return;

            // Without block routines, or with a rotation length of 0 or less, the plain long
            // weekday-and-month date is shown and any stepper row is hidden.
            if (!HasConfiguredBlockRoutines() || RoutinesManager.LengthOfRotation <= 0)
            {
                DateText.IsVisible = true;
                DateText.Text = DateTime.Now.ToString("dddd, MMMM d");

                if (_blockDayDateRow != null)
                    _blockDayDateRow.IsVisible = false;

                return;
            }

            // Created lazily on first need. The row then copies DateText's opacity and margin, so
            // fades and spacing set on the hidden DateText carry over.
            EnsureBlockDayDateRow();

            DateText.IsVisible = false;
            if (_blockDayDateRow != null)
            {
                _blockDayDateRow.IsVisible = true;
                _blockDayDateRow.Opacity = DateText.Opacity;
                _blockDayDateRow.Margin = DateText.Margin;
            }

            if (_blockDayNumberText != null)
                _blockDayNumberText.Text = RoutinesManager.CurrentRotationDay.ToString();
        }

        private void EnsureBlockDayDateRow()
        {
            // Builds the row only once, and only when DateText sits directly in a Panel to insert
            // beside.
            if (_blockDayDateRow != null || DateText == null)
                return;

            if (DateText.Parent is not Panel parentPanel)
                return;

            var row = new Grid
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = DateText.VerticalAlignment,
                Margin = DateText.Margin,
                IsVisible = false,
                Tag = "BlockDayControl",
            };

            // Four auto-sized columns (label, minus, number, plus) separated by three 8 px spacer
            // columns.
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8)));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8)));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8)));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var label = new TextBlock
            {
                Text = "Current Block Day:",
                FontFamily = FredokaMedium(),
                FontSize = 28,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
            };

            var dayDownButton = CreateBlockDayStepButton("−");

            _blockDayNumberText = new TextBlock
            {
                Text = RoutinesManager.CurrentRotationDay.ToString(),
                FontFamily = FredokaMedium(),
                FontSize = 32,
                MinWidth = 28,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };

            var dayUpButton = CreateBlockDayStepButton("+");

            Grid.SetColumn(label, 0);
            Grid.SetColumn(dayDownButton, 2);
            Grid.SetColumn(_blockDayNumberText, 4);
            Grid.SetColumn(dayUpButton, 6);

            row.Children.Add(label);
            row.Children.Add(dayDownButton);
            row.Children.Add(_blockDayNumberText);
            row.Children.Add(dayUpButton);

            // Marks each click handled before stepping, so it does not travel further up to other
            // handlers.
            dayDownButton.Click += (_, e) => { e.Handled = true; ChangeCurrentBlockDay(-1); };
            dayUpButton.Click += (_, e) => { e.Handled = true; ChangeCurrentBlockDay(1); };

            // Copies DateText's grid cell and spans so the row takes exactly its place when the
            // parent is a Grid.
            Grid.SetRow(row, Grid.GetRow(DateText));
            Grid.SetColumn(row, Grid.GetColumn(DateText));
            Grid.SetRowSpan(row, Grid.GetRowSpan(DateText));
            Grid.SetColumnSpan(row, Grid.GetColumnSpan(DateText));

            // Inserts the row right after DateText. If DateText is the last child or is not found,
            // the row is appended instead.
            int dateIndex = parentPanel.Children.IndexOf(DateText);
            if (dateIndex >= 0 && dateIndex < parentPanel.Children.Count - 1)
                parentPanel.Children.Insert(dateIndex + 1, row);
            else
                parentPanel.Children.Add(row);

            _blockDayDateRow = row;
        }

        private Button CreateBlockDayStepButton(string symbol)
        {
            var button = new Button
            {
                Width = 36,
                Height = 36,
                MinWidth = 36,
                MinHeight = 36,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Color.Parse("#F0F0F0")),
                BorderBrush = new SolidColorBrush(Color.Parse("#D7D7D7")),
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Content = new TextBlock
                {
                    Text = symbol,
                    FontFamily = FredokaMedium(),
                    FontSize = 24,
                    LineHeight = 28,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0),
                },
            };

            return button;
        }

        private void ChangeCurrentBlockDay(int delta)
        {
            // A rotation length of 0 or less means no block days exist, so there is nothing to
            // step.
            int blockDayCount = RoutinesManager.LengthOfRotation;
            if (blockDayCount <= 0)
                return;

            int fromDay = RoutinesManager.CurrentRotationDay;
            // An out-of-range stored day is treated as day 1 before stepping.
            if (fromDay < 1 || fromDay > blockDayCount)
                fromDay = 1;

            // Wraps at both ends. With 4 days, day 4 + 1 gives 1 and day 1 − 1 gives 4. With a
            // single-day rotation the result equals the current day, so nothing is refreshed.
            int nextDay = fromDay + delta;
            if (nextDay < 1)
                nextDay = blockDayCount;
            else if (nextDay > blockDayCount)
                nextDay = 1;

            if (nextDay == RoutinesManager.CurrentRotationDay)
                return;

            // After storing the new day, the date row, routine list, progress bar and hall pass
            // button are all refreshed to match it.
            RoutinesManager.CurrentRotationDay = nextDay;

            UpdateDateOrBlockDayDisplay();
            LoadRoutines();
            UpdateProgressBar(true);
            UpdateHallPassButtonEnabledState();
        }

        private async Task ToggleClockTapHintAsync()
        {
            // Ticks that land during an animation, or after the user has tapped the clock, are
            // dropped.
            if (_clockHintAnimating)
                return;

            if (UserLocalData.HasTappedClockToGoBack)
                return;

            // The hint is skipped while any overlay is open or a transition runs, so the clock
            // face is not swapped behind them.
            if (_isHallPassOverlayOpen ||
                _isAllRoutinesOpen ||
                _isHallPassQueueOverlayOpen ||
                _isTransitioning)
                return;

            if (TimeText == null)
                return;

            _clockHintAnimating = true;

            try
            {
                // Fades out over 300 ms, swaps the content while it is invisible, then fades back
                // in over 300 ms.
                await AnimateOpacity(
                    TimeText,
                    TimeText.Opacity,
                    0,
                    300);

                _showingClockHint = !_showingClockHint;

                if (_showingClockHint)
                {
                    TimeText.Text = "Tap here\nto go back.";
                    TimeText.FontSize = 57;
                    TimeText.LineHeight = 69;
                    TimeText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                    TimeText.Margin = new Thickness(0, 20, 0, 30);
                }
                else
                {
                    TimeText.Text = DateTime.Now.ToString("h:mm");
                    TimeText.FontSize = 220;
                    // NaN restores automatic line height after the hint's fixed 69.
                    TimeText.LineHeight = double.NaN;
                    TimeText.Margin = new Thickness(0, -70, 0, -10);
                }

                await AnimateOpacity(
                    TimeText,
                    0,
                    1,
                    300);
            }
            finally
            {
                // Cleared even if an animation throws, so later ticks can still toggle.
                _clockHintAnimating = false;
            }
        }

        /// <summary>
        /// One-shot: a minute after start the overlay closes, unless it was already closed or a
        /// transition is running.
        /// </summary>
        private void StartHallPassAutoCloseTimer()
        {
            StopHallPassAutoCloseTimer();

            _hallPassAutoCloseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };

            _hallPassAutoCloseTimer.Tick += async (_, _) =>
            {
                // The tick stops and discards its own timer first, so it fires at most once.
                StopHallPassAutoCloseTimer();

                if (!_isHallPassOverlayOpen)
                    return;

                if (_isTransitioning)
                    return;

                await CloseHallPassOverlayAndReturnAsync();
            };

            _hallPassAutoCloseTimer.Start();
        }

        private void StopHallPassAutoCloseTimer()
        {
            // Stops the timer and drops the reference, so the next StartHallPassAutoCloseTimer
            // creates a fresh one.
            _hallPassAutoCloseTimer?.Stop();
            _hallPassAutoCloseTimer = null;
        }
    }
}
