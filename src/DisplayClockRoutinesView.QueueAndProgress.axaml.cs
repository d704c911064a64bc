/*
 * Keeps the hall pass queue's ready countdown moving, builds the tappable queue cells, and drives
 * the routine progress bars. It also refreshes the routine display with fades when the class,
 * routine or day changes. `_hallPassQueueReadyProgressGrids` links the two queue paths:
 * `CreateHallPassQueueCell` registers a bar grid per student id, and
 * `UpdateHallPassQueueReadyState` later redraws or expires those entries. The armed bypass student
 * and its 5 second reset timer are shared by the cell tap handler and the timer helpers.
 * `FadeOutInAsync` raises `_isTransitioning` so that only forced `UpdateProgressBar` calls redraw
 * during a fade. The routine and day handlers post their work to the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Media.Transformation;
using System;
using System.Linq;
using Avalonia;
using Avalonia.Layout;
using Velopack;
using eldaTor.Models;
using static RoutinesManager;
using System.Collections.Generic;
using static eldaTor.Models.UserLocalData;
using Avalonia.Platform;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using System.Threading.Tasks;


namespace eldaTor
{
    public partial class DisplayClockRoutinesView : UserControl
    {
        /// <summary>
        /// Redraws the drain bar of each ready entry that has a registered bar, removes entries
        /// whose ready time has run out, and then tries to mark the next student ready. With no
        /// timed ready entry it only tries to promote someone, and only while the hall pass limit
        /// is not reached.
        /// </summary>
        private void UpdateHallPassQueueReadyState()
        {
            ValidateHallPassQueue();

            // Validation runs first; if it leaves the queue empty there is nothing to draw, expire
            // or promote.
            if (_hallPassQueue.Count == 0)
                return;

            // Entries flagged ready but lacking a start time are left out, so they neither drain
            // nor time out here.
            var readyEntries = _hallPassQueue
                .Where(item => item.IsReady && item.ReadyStartedUtc.HasValue)
                .ToList();

            if (readyEntries.Count == 0)
            {
                // The promotion task is started without being awaited.
                if (!IsHallPassAtMax())
                    _ = TryMarkNextHallPassQueueStudentReadyAsync();

                return;
            }

            // A null duration means ready entries never time out: no bar is redrawn and nothing is
            // removed.
            var readyDuration = GetHallPassQueueReadyDuration();

            if (readyDuration.HasValue)
            {
                // The 0.1 second floor keeps the division finite when the configured duration is
                // zero.
                var totalSeconds = Math.Max(0.1, readyDuration.Value.TotalSeconds);

                foreach (var item in readyEntries)
                {
                    if (item.ReadyStartedUtc == null) continue;

                    // Only students whose cell was built with a bar have a grid here; the rest are
                    // skipped rather than failing.
                    if (!_hallPassQueueReadyProgressGrids.TryGetValue(item.StudentId, out var queueBar))
                        continue;

                    var elapsed = DateTime.UtcNow - item.ReadyStartedUtc.Value;
                    var elapsedSeconds = elapsed.TotalSeconds;

                    // 1 = full bar, 0 = empty bar (drains over time)
                    var emptyFraction = 1.0 - Math.Clamp(elapsedSeconds / totalSeconds, 0.0, 1.0);

                    // Column 0 gets the remaining fraction and column 1 the rest; e.g. 30 s
                    // elapsed of 120 s gives 0.25 used, so 0.75 and 0.25.
                    if (queueBar.ColumnDefinitions.Count >= 2)
                    {
                        queueBar.ColumnDefinitions[0].Width = new GridLength(emptyFraction, GridUnitType.Star);
                        queueBar.ColumnDefinitions[1].Width = new GridLength(1.0 - emptyFraction, GridUnitType.Star);
                    }
                }
            }

            if (!readyDuration.HasValue)
                return;

            // Timeout compares against the raw duration, not the 0.1 floor: with a 2 minute
            // duration, an entry started 2:03 ago is removed, and a zero duration expires every
            // timed ready entry at once.
            var timedOutReadyEntries = readyEntries
                .Where(item => DateTime.UtcNow - item.ReadyStartedUtc.Value >= readyDuration.Value)
                .ToList();

            if (timedOutReadyEntries.Count == 0)
                return;

            foreach (var item in timedOutReadyEntries)
            {
                _hallPassQueue.Remove(item);
            }

            // Once the last entry leaves, the stored queue class id is cleared as well.
            if (_hallPassQueue.Count == 0)
                _hallPassQueueClassId = null;

            // The routines view, the hall pass button and any open overlay are refreshed before
            // promotion, so removed students disappear first.
            LoadRoutines();
            UpdateHallPassButtonEnabledState();
            RefreshHallPassQueueOverlayIfOpen();

            _ = TryMarkNextHallPassQueueStudentReadyAsync();
        }

        /// <summary>
        /// Builds one queue cell. It is compact when the height is at most
        /// `UpcomingRoutineCellHeight`. Ready entries render nearly opaque (0.98) and waiting ones
        /// faded (0.62).
        /// </summary>
        private Border CreateHallPassQueueCell(HallPassQueueEntry entry, double cellHeight)
        {
            var isCompact = cellHeight <= UpcomingRoutineCellHeight;
            // "(Bypass?)" shows only for a waiting student who is the currently armed bypass
            // student while bypass is enabled.
            var isBypassActive = !entry.IsReady && IsHallPassBypassEnabled() && _hallPassQueueBypassStudentId == entry.StudentId;



            var cell = new Border
            {
                Width = _responsiveCellWidth,
                Height = cellHeight,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(22, isCompact ? 8 : 14),
                Margin = new Thickness(20, 0, 20, 6),
                Opacity = entry.IsReady ? 0.98 : 0.62,
                BoxShadow = BoxShadows.Parse("0 3 8 0 #11000000"),
                Background = CreateSubtleTint("#FFF1B8", "#F4E092"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = "HallPassQueueCell",
                ClipToBounds = false
            };

       



            var contentGrid = new Grid
            {
                Width = _responsiveCellWidth - 44,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Row 0 holds the name and button. A second Auto row is added only for ready entries,
            // to host the drain bar.
            contentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

            if (entry.IsReady)
                contentGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var buttonGrid = new Grid
            {
                Width = _responsiveCellWidth - 44,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The star column takes the name text and the Auto column sizes to the round × button.
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var buttonTextPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Vertical,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var buttonText = new TextBlock
            {
                Text = entry.StudentName,
                FontFamily = FredokaMedium(),
                FontSize = isCompact ? 34 : 42,
                LineHeight = isCompact ? 42 : 52,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                MaxWidth = isCompact ? 220 : 270
            };

            // Status priority: ready first, then an armed bypass, otherwise waiting.
            var status = new TextBlock
            {
                Text = entry.IsReady ? "(Hallpass Ready)" : isBypassActive ? "(Bypass?)" : "(waiting)",
                FontFamily = FredokaMedium(),
                FontSize = isCompact ? 19 : 24,
                LineHeight = isCompact ? 28 : 32,
                Opacity = 0.72,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, isCompact ? 4 : 7, 0, 0)
            };

            buttonTextPanel.Children.Add(buttonText);
            buttonTextPanel.Children.Add(status);

            var buttonSize = isCompact ? 46 : 54;

            var actionButtonText = new TextBlock
            {
                Text = "×",
                FontFamily = FredokaMedium(),
                FontSize = isCompact ? 38 : 46,
                Width = buttonSize,
                Height = buttonSize,
                LineHeight = buttonSize,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -7, 0, 0)
            };

            // A corner radius of half the size makes the button a circle, e.g. 27 for a 54 wide
            // button.
            var actionButton = new Border
            {
                Width = buttonSize,
                Height = buttonSize,
                CornerRadius = new CornerRadius(buttonSize / 2.0),
                Background = entry.IsReady
                    ? CreateSubtleTint("#DDF3D7", "#C8E9BF")
                    : new SolidColorBrush(Color.Parse("#F4F4F4")),
                BorderBrush = new SolidColorBrush(Color.Parse(entry.IsReady ? "#AFCFA7" : "#D2D2D2")),
                BorderThickness = new Thickness(1),
                Child = actionButtonText,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetColumn(buttonTextPanel, 0);
            Grid.SetColumn(actionButton, 1);
            buttonGrid.Children.Add(buttonTextPanel);
            buttonGrid.Children.Add(actionButton);
            Grid.SetRow(buttonGrid, 0);
            contentGrid.Children.Add(buttonGrid);

            if (entry.IsReady)
            {
                // A bar is built only when a ready duration is configured and the entry has a
                // start time; otherwise row 1 stays empty. E.g. 45 s elapsed of 60 s gives an
                // empty fraction of 0.25.
                var readyDuration = GetHallPassQueueReadyDuration();

                if (readyDuration.HasValue)
                {
                    if (entry.ReadyStartedUtc == null)
                    {
                        // no ready timestamp yet — skip
                    }
                    else
                    {
                        var elapsed = DateTime.UtcNow - entry.ReadyStartedUtc.Value;
                        var elapsedSeconds = elapsed.TotalSeconds;

                        var totalSeconds = Math.Max(0.1, readyDuration.Value.TotalSeconds);

                        // 1 = full bar, 0 = empty bar (drains over time)
                        var emptyFraction = 1.0 - Math.Clamp(elapsedSeconds / totalSeconds, 0.0, 1.0);

                        var (queueBarContainer, queueBarGrid) =
                            CreateQueueReadyProgressBar(
                                emptyFraction,
                                isCompact ? 10 : 14);

                        Grid.SetRow(queueBarContainer, 1);
                        contentGrid.Children.Add(queueBarContainer);
                        // The indexer replaces any grid stored for this student by an earlier
                        // render, so the update pass always drives the bar currently shown.
                        _hallPassQueueReadyProgressGrids[entry.StudentId] = queueBarGrid;
                    }
                }
            }

            cell.Child = contentGrid;

            // Presses on the × are marked handled so this routed event stops bubbling up to the
            // cell.
            actionButton.PointerPressed += (_, args) =>
            {
                args.Handled = true;
            };

            // On a waiting student with bypass enabled, the first tap arms the bypass and a second
            // tap on the same student disarms it. Any other tap goes to the queue handler, which
            // starts the pass of a ready student.
            AttachScrollSafeTap(cell, async () =>
            {
                if (!entry.IsReady && IsHallPassBypassEnabled())
                {
                    if (_hallPassQueueBypassStudentId == entry.StudentId)
                    {
                        _hallPassQueueBypassStudentId = null;
                        CancelHallPassQueueBypassResetTimer();
                    }
                    else
                    {
                        _hallPassQueueBypassStudentId = entry.StudentId;
                        StartHallPassQueueBypassResetTimer(entry.StudentId);
                    }

                    RefreshHallPassQueueOverlayIfOpen();
                    await Task.CompletedTask;
                    return;
                }

                await ProcessHallPassQueueAsync(entry, cell, status);
            }, 12);

            return cell;
        }

        /// <summary>
        /// Arms a single 5 second reset for the armed bypass. The tick cancels the timer first, so
        /// it fires once. It clears the bypass only if the same student is still armed.
        /// </summary>
        private void StartHallPassQueueBypassResetTimer(int studentId)
        {
            // Cancelling first leaves at most one reset timer; re-arming restarts the full 5
            // seconds.
            CancelHallPassQueueBypassResetTimer();

            _hallPassQueueBypassResetTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };

            _hallPassQueueBypassResetTimer.Tick += (_, _) =>
            {
                CancelHallPassQueueBypassResetTimer();

                if (_hallPassQueueBypassStudentId == studentId)
                {
                    _hallPassQueueBypassStudentId = null;
                    RefreshHallPassQueueOverlayIfOpen();
                }
            };

            _hallPassQueueBypassResetTimer.Start();
        }

        /// <summary>
        /// Works whether or not a timer is running and leaves the field null afterwards.
        /// </summary>
        private void CancelHallPassQueueBypassResetTimer()
        {
            _hallPassQueueBypassResetTimer?.Stop();
            _hallPassQueueBypassResetTimer = null;
        }

        /// <summary>
        /// On the UI thread, a class change empties the queue and drops the daily-limit bypass and
        /// its timer. It then redraws the student buttons if the overlay is open, or reloads the
        /// routines otherwise.
        /// </summary>
        private void OnSelectedClassChanged(CreatedClasses selectedClass)
        {
            Dispatcher.UIThread.Post(() =>
            {
                ClearHallPassQueue();
                CancelHallPassStudentBypassResetTimer();
                _hallPassDailyLimitBypassStudentId = null;
                UpdateHallPassButtonEnabledState();

                if (_isHallPassOverlayOpen)
                {
                    RenderHallPassStudentButtons();
                }
                else
                {
                    LoadRoutines();
                }
            });
        }

        /// <summary>
        /// The current routine is the last of today's routines starting at or before now. E.g. with
        /// 8:00 and 9:00 routines and the time 8:30, the 8:00 routine's flag decides. Before the
        /// first routine, or with none today, hall pass stays enabled.
        /// </summary>
        private bool IsHallPassDisabledByCurrentRoutine()
        {
            var now = DateTime.Now.TimeOfDay;

            var todayRoutines = RoutinesManager.RoutineList
                .Where(IsRoutineForToday)
                .OrderBy(r => r.Time)
                .ToList();

            if (todayRoutines.Count == 0)
                return false;

            var currentIndex = todayRoutines.FindLastIndex(r => r.Time <= now);
            if (currentIndex < 0)
                return false;

            return todayRoutines[currentIndex].DisableHallPass;
        }

        /// <summary>
        /// Scales R, G and B by the factor, keeps alpha, and clamps to 0–255 before the cast
        /// truncates. E.g. R 200 × 1.5 = 300 becomes 255, and 201 × 0.5 = 100.5 becomes 100.
        /// </summary>
        private static Color AdjustColor(Color color, double factor)
        {
            byte Clamp(double value) => (byte)Math.Max(0, Math.Min(255, value));

            return Color.FromArgb(
                color.A,
                Clamp(color.R * factor),
                Clamp(color.G * factor),
                Clamp(color.B * factor));
        }

        /// <summary>
        /// Draws how much of the displayed routine remains before the next routine of today starts.
        /// It returns without drawing during a fade unless forced, when the bar controls or start
        /// time are missing, or when the displayed routine is the day's last.
        /// </summary>
        private void UpdateProgressBar(bool force)
        {
            if (_isTransitioning && !force) return;
            if (_currentProgressGrid == null || _currentProgressFill == null) return;
            if (!_displayedRoutineStartTime.HasValue) return;

            var now = DateTime.Now.TimeOfDay;


            var todayRoutines = RoutinesManager.RoutineList
                .Where(IsRoutineForToday)
                .OrderBy(r => r.Time)
                .ToList();


            if (todayRoutines.Count == 0) return;

            // The displayed routine is found by start time; if two share a time, the first in
            // order is used.
            var currentRoutine = todayRoutines.FirstOrDefault(r => r.Time == _displayedRoutineStartTime.Value);

            if (currentRoutine == null) return;

            var currentIndex = todayRoutines.IndexOf(currentRoutine);
            if (currentIndex >= todayRoutines.Count - 1) return;

            var nextRoutine = todayRoutines[currentIndex + 1];

            var totalDuration = nextRoutine.Time - currentRoutine.Time;
            var elapsed = now - currentRoutine.Time;

            // Two routines at the same time would give a zero span; this guard avoids dividing by
            // it.
            if (totalDuration.TotalSeconds <= 0) return;

            // E.g. 9:00 to 9:40 with the time 9:30 gives 1800/2400 = 0.75 progress and 0.25
            // remaining. Times outside the span clamp to 0 or 1.
            var progressRatio = elapsed.TotalSeconds / totalDuration.TotalSeconds;
            progressRatio = Math.Clamp(progressRatio, 0.0, 1.0);

            var remainingRatio = 1.0 - progressRatio;

            // Column 0 takes the remaining share and column 1 the elapsed share.
            _currentProgressGrid.ColumnDefinitions[0].Width = new GridLength(remainingRatio, GridUnitType.Star);
            _currentProgressGrid.ColumnDefinitions[1].Width = new GridLength(1.0 - remainingRatio, GridUnitType.Star);

            var mainProgressColor = GetProgressBarColor();
            var quarterMarkerColor = Color.Parse("#C8C870");

            // The fill switches to the quarter colour once 25% or less of the span remains, e.g.
            // at 0.25 in the 9:30 case.
            _currentProgressFill.Background = new SolidColorBrush(
                remainingRatio <= 0.25 ? quarterMarkerColor : mainProgressColor);

            if (_currentFinalMinuteProgressContainer != null &&
                _currentFinalMinuteProgressGrid != null &&
                _currentFinalMinuteProgressFill != null)
            {
                // The final-minute bar shows only when the next start is 1–60 seconds away; it is
                // hidden at exactly zero. E.g. 15 s left gives a ratio of 0.25.
                var totalSecondsUntilNextRoutine = (nextRoutine.Time - now).TotalSeconds;
                var isFinalMinute = totalSecondsUntilNextRoutine > 0 && totalSecondsUntilNextRoutine <= 60;
                _currentFinalMinuteProgressContainer.IsVisible = isFinalMinute;

                if (isFinalMinute)
                {
                    var finalMinuteRatio = Math.Clamp(totalSecondsUntilNextRoutine / 60.0, 0.0, 1.0);

                    _currentFinalMinuteProgressGrid.ColumnDefinitions[0].Width =
                    new GridLength(finalMinuteRatio, GridUnitType.Star);

                    _currentFinalMinuteProgressGrid.ColumnDefinitions[1].Width =
                    new GridLength(1.0 - finalMinuteRatio, GridUnitType.Star);
                }
            }
        }

        /// <summary>
        /// Refreshes the routine display when a routine starts, except while the hall pass overlay
        /// is open. A routine that switches class first ends every active hall pass.
        /// </summary>
        private void OnRoutineStarted(CreatedWeeklyRoutine routine)
        {
            Dispatcher.UIThread.Post(async () =>
            {
                if (_isHallPassOverlayOpen)
                    return;

                if (routine.ChangeClassTo != null && ActiveHallPasses.Count > 0)
                {
                    // Finish the Leave Timer before starting the next class
                    foreach (var pass in ActiveHallPasses.ToList())
                        RemoveActiveHallPass(pass.Id);
                }


                // Don't show routines if it's less than a minute since the last routine ended. A
                // routine ends when the next one of today starts (the end of the day for the last).
                var timeSinceLastEnd = DateTime.Now.TimeOfDay - RoutinesManager.RoutineList
                    .Where(IsRoutineForToday).Select(r => r.Time).Where(t => t > routine.Time)
                    .DefaultIfEmpty(TimeSpan.FromDays(1)).Min();
                // Only a positive gap under one minute skips the refresh; if the end is later than
                // now, the difference is negative and the refresh still runs.
                if (timeSinceLastEnd < TimeSpan.FromMinutes(1) && timeSinceLastEnd.TotalSeconds > 0)
                {
                    // Skip this routine - too recent since previous routine ended
                    return;
                }

                // The progress update is forced because `_isTransitioning` is true while the
                // rebuild callback runs inside the fade.
                await FadeOutInAsync(RoutinesTargets(), () =>
                {
                    LoadRoutines();
                    UpdateProgressBar(true);
                });
            });
        }

        /// <summary>
        /// A new day rebuilds the routines with the same fade and forced progress update, unless
        /// the hall pass overlay is open.
        /// </summary>
        private void OnDayChanged(DateTime dayChanged)
        {
            Dispatcher.UIThread.Post(async () =>
            {
                if (_isHallPassOverlayOpen) return;
                await FadeOutInAsync(RoutinesTargets(), () =>
                {
                    LoadRoutines();
                    UpdateProgressBar(true);
                });
            });
        }

        /// <summary>
        /// Makes the clock text visible and refreshes the date or block-day line before the
        /// background step.
        /// </summary>
        private void ApplyUserSettings()
        {
            if (TimeText != null)
                TimeText.IsVisible = true;

            UpdateDateOrBlockDayDisplay();
            ApplyBackground();
        }

        private void ApplyBackground()
        {
        }

        /// <summary>
        /// Appends the message to the current routine panel and hides the progress bar. It nulls
        /// every progress control reference, so `UpdateProgressBar` returns early until new bars
        /// are built.
        /// </summary>
        private void RenderEmptyState(string message)
        {
            var children = CurrentRoutinePanel.Children;

            var placeholder = new TextBlock
            {
                Text = message,
                FontSize = 28,
                FontFamily = FredokaMedium(),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Opacity = 0.8
            };

            children.Add(placeholder);

            if (ProgressBarContainer != null)
                ProgressBarContainer.IsVisible = false;

            _currentProgressGrid = null;
            _currentProgressFill = null;
            _currentFinalMinuteProgressContainer = null;
            _currentFinalMinuteProgressGrid = null;
            _currentFinalMinuteProgressFill = null;

            ApplyUserSettings();
        }

        /// <summary>
        /// Null or empty names come back unchanged. Longer names are cut to `maxLength` plus "...",
        /// e.g. "Morning Meeting" at 7 becomes "Morning...", which is 10 characters.
        /// </summary>
        private static string TruncateRoutineName(string? name, int maxLength)
        {
            if (string.IsNullOrEmpty(name))
                return name!;

            if (name.Length <= maxLength)
                return name;

            return name.Substring(0, maxLength) + "...";
        }




        private Color GetProgressBarColor()
        {
            return Color.Parse("#9ACB90");
        }

        /// <summary>
        /// Colours an active pass by how far its elapsed time has gone toward warning 2: red from
        /// 66%, yellow from 33%, else purple for bypass passes and blue for the rest. E.g. a 10
        /// minute warning with 4 minutes elapsed gives 0.4, which is yellow.
        /// </summary>
        private IBrush GetHallPassCellBackground(UserLocalData.ActiveHallPassData pass, TimeSpan elapsed)
        {
            var warning2Time = GetHallPassWarning2Time();



            var warning2Seconds = warning2Time.TotalSeconds;

            // `Math.Max(1, ...)` keeps the division finite when warning 2 is set to zero minutes.
            var progress = elapsed.TotalSeconds / Math.Max(1, warning2Seconds);

            if (progress >= 0.66)
                return CreateSubtleTint("#EFAAAA", "#E49898");

            if (progress >= 0.33)
                return CreateSubtleTint("#FFF1B8", "#F4E092");

            // A pass counts as bypass when its type is "Bypass" or starts with "Bypass:", ignoring
            // case; this only matters below 33% progress.
            var isBypassPass =
                pass.PassType.Equals("Bypass", StringComparison.OrdinalIgnoreCase) ||
                pass.PassType.StartsWith("Bypass:", StringComparison.OrdinalIgnoreCase);

            return isBypassPass
                ? CreateSubtleTint("#E5D8F7", "#D4C1ED")
                : CreateSubtleTint("#D8ECFF", "#C6E1F8");
        }

        /// <summary>
        /// Vertical gradient from the top colour at the top edge to the bottom colour at the bottom
        /// edge.
        /// </summary>
        private static LinearGradientBrush CreateSubtleTint(string topHex, string bottomHex)
        {
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
        {
            new GradientStop(Color.Parse(topHex), 0.0),
            new GradientStop(Color.Parse(bottomHex), 1.0)
        }
            };
        }


        private TimeSpan GetHallPassWarning1Time()
        {
            return ParseHallPassMinutes(
                ScreenDisplaySettings.HallPassWarning1Time,
                fallbackMinutes: 5);
        }

        private TimeSpan GetHallPassWarning2Time()
        {
            return ParseHallPassMinutes(
                ScreenDisplaySettings.HallPassWarning2Time,
                fallbackMinutes: 10);
        }

        /// <summary>
        /// Only the exact, case-sensitive string "On" turns auto-dismiss on.
        /// </summary>
        private static bool IsHallPassAutoDismissOn()
        {
            return ScreenDisplaySettings.HallPassAutoDismiss == "On";
        }

        /// <summary>
        /// Keeps only the digit characters, so "15 min" gives 15 minutes and "1.5" gives 15. Blank
        /// input, input with no digits, or digits too large for an int fall back to the default.
        /// </summary>
        private static TimeSpan ParseHallPassMinutes(string? value, int fallbackMinutes)
        {
            if (string.IsNullOrWhiteSpace(value))
                return TimeSpan.FromMinutes(fallbackMinutes);

            var digits = new string(value.Where(char.IsDigit).ToArray());

            return int.TryParse(digits, out var minutes)
                ? TimeSpan.FromMinutes(minutes)
                : TimeSpan.FromMinutes(fallbackMinutes);
        }

        /// <summary>
        /// These three controls are faded on a routine refresh; `FadeOutInAsync` drops any that are
        /// null.
        /// </summary>
        private IEnumerable<Control> RoutinesTargets()
        {
            return new Control[] { CurrentRoutinePanel, ProgressBarContainer, FutureRoutinesScroll };
        }

        /// <summary>
        /// Sets `_isTransitioning` so non-forced progress updates pause, and re-centres the clock
        /// and date lines at full opacity. It fades the targets out one after another, runs
        /// `rebuild`, then fades them back in one after another. With three targets each phase
        /// takes about three times its duration.
        /// </summary>
        private async Task FadeOutInAsync(IEnumerable<Control> targets,
            Action rebuild,
            int outMs = 200,
            int inMs = 200)
        {
            _isTransitioning = true;

            if (TimeText != null)
            {
                TimeText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                TimeText.Opacity = 1;
            }

            if (DateText != null)
            {
                DateText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                DateText.Opacity = 1;
            }

            if (_blockDayDateRow != null)
            {
                _blockDayDateRow.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                _blockDayDateRow.Opacity = 1;
            }

            var list = targets?.Where(t => t != null).ToList() ?? new List<Control>();

            // fade out
            foreach (var c in list)
                await AnimateOpacity(c, c.Opacity, 0.0, outMs);

            // rebuild UI
            rebuild();

            // ensure invisible
            foreach (var c in list)
                c.Opacity = 0;

            // fade in
            foreach (var c in list)
                await AnimateOpacity(c, 0.0, 1.0, inMs);

            _isTransitioning = false;
        }

        /// <summary>
        /// Runs 21 steps (0 to 20 inclusive) on the eased curve 0.5 − 0.5·cos(πt), which gives 0,
        /// 0.5 and 1 at t = 0, 0.5 and 1. Each value is set through the UI dispatcher, followed by
        /// a delay of at least 1 ms; 200 ms gives 10 ms steps.
        /// </summary>
        private static async Task AnimateOpacity(Control c, double from, double to, int durationMs)
        {
            if (c == null) return;

            int steps = 20;
            double stepTime = durationMs / (double)steps;

            for (int i = 0; i <= steps; i++)
            {
                double t = i / (double)steps;

                // ease in/out (sin curve)
                double eased = 0.5 - 0.5 * Math.Cos(Math.PI * t);

                double val = from + (to - from) * eased;

                await Dispatcher.UIThread.InvokeAsync(() => c.Opacity = val);
                await Task.Delay((int)Math.Max(1, stepTime));
            }
        }

        /// <summary>
        /// Creates a new `FontFamily` on each call from the font embedded in the app's assets.
        /// </summary>
        private static FontFamily FredokaMedium() =>
            new FontFamily("avares://eldaTor/Assets/Fonts/Fredoka-Medium.ttf#Fredoka");
    }
}
