/*
 * Builds the hall pass student picker cells, checks the daily bathroom limit, tracks active passes
 * and runs the waiting queue for the clock-and-routines view. A click on the hall pass button
 * passes through routine, capacity, queue and two-tap bypass checks before it opens a fresh view
 * that shows the picker overlay. A tapped student cell is handed to the choice handler. Active
 * passes live in UserLocalData.ActiveHallPasses, which is always copied, changed and assigned back
 * whole. Each call to UpdateActiveHallPassTimers ages those passes, plays warnings and ends
 * overdue ones. When a pass ends, TryMarkNextHallPassQueueStudentReadyAsync promotes waiting
 * students into the freed slots and can announce them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Firebase.Auth;
using ManagedBass;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using eldaTor.ViewModels;
using eldaTor.Views;
using Svg;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
namespace eldaTor
{
    public partial class DisplayClockRoutinesView : UserControl
    {
        // -------------------------------------------------------------------------
        // Creates the back cell used at the beginning of the student grid.
        // -------------------------------------------------------------------------
        private Border CreateHallPassBackCell(int studentCount)
        {
            // Sizing comes from the same student count as the student cells, so the Back cell
            // lines up with them in the grid.
            var sizing = GetStudentPickerSizing(studentCount);

            var cell = new Border
            {
                Width = _responsiveStudentPickerCellWidth,
                MinHeight = sizing.CellHeight,
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Color.Parse("#F3F3F3")),
                BorderBrush = new SolidColorBrush(Color.Parse("#E5E5EA")),
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 4 10 0 #1A000000"),
                Margin = new Thickness(5, sizing.CellTopMargin, 5, sizing.CellMargin),
                Padding = new Thickness(8, sizing.CellPadding),
                HorizontalAlignment = HorizontalAlignment.Center,
                Tag = "StudentPickerCell"
            };

            AttachScrollSafeTap(cell, async () =>
            {
                // Taps are ignored while a view transition is running, so a second navigation
                // cannot start on top of the first.
                if (_isTransitioning)
                    return;

                await CloseHallPassOverlayAndReturnAsync();
            });

            var text = new TextBlock
            {
                Text = "Back",
                FontFamily = FredokaMedium(),
                FontSize = sizing.FontSize,
                LineHeight = sizing.LineHeight,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            cell.Child = text;

            return cell;
        }

        // -------------------------------------------------------------------------
        // Creates student cells with responsive size and possible daily-limit bypass.
        // -------------------------------------------------------------------------
        private Border CreateStudentCell(
            CreatedStudentData student,
            int classId,
            bool isDisabled = false,
            string? disabledLabel = null,
            bool canBypassDailyLimit = false,
            int studentCount = 0)
        {
            // studentCount defaults to 0 when the caller does not pass it, and that value is still
            // handed to the sizing lookup.
            var sizing = GetStudentPickerSizing(studentCount);

            // Only the one student whose id matches the armed bypass field, in a grid that allows
            // bypassing, is drawn in the bypass style.
            bool isDailyLimitBypass = canBypassDailyLimit
                && _hallPassDailyLimitBypassStudentId == student.Id;

            var cell = new Border
            {
                Width = _responsiveStudentPickerCellWidth,
                MinHeight = sizing.CellHeight,
                CornerRadius = new CornerRadius(18),
                Background = isDailyLimitBypass
                    ? CreateSubtleTint("#E5D8F7", "#D4C1ED")
                    : new SolidColorBrush(Color.Parse(isDisabled ? "#EEEEEE" : "#FFFFFF")),
                BorderBrush = new SolidColorBrush(Color.Parse(
                    isDailyLimitBypass
                        ? "#C4ADE3"
                        : isDisabled
                            ? "#D8D8D8"
                            : "#E5E5EA")),
                BorderThickness = new Thickness(1),
                BoxShadow = isDisabled && !isDailyLimitBypass
                    ? BoxShadows.Parse("0 2 5 0 #10000000")
                    : BoxShadows.Parse("0 4 10 0 #1A000000"),
                Margin = new Thickness(5, sizing.CellTopMargin, 5, sizing.CellMargin),
                Padding = new Thickness(8, sizing.CellPadding),
                HorizontalAlignment = HorizontalAlignment.Center,
                Tag = "StudentPickerCell",
                Opacity = isDailyLimitBypass ? 1 : isDisabled ? 0.45 : 1,
                IsHitTestVisible = !isDisabled || canBypassDailyLimit
            };

            // The tap handler is attached only when the cell can be hit, which matches the
            // IsHitTestVisible rule above.
            if (!isDisabled || canBypassDailyLimit)
            {
                AttachScrollSafeTap(cell, async () =>
                {
                    if (_isTransitioning)
                        return;

                    if (canBypassDailyLimit && !isDailyLimitBypass)
                    {
                        // Tapping a student at the limit arms the bypass on them, moving it from
                        // any other, so at most one student is selected. The list is rebuilt to
                        // redraw every cell; a tap on the armed student confirms it below.
                        _hallPassDailyLimitBypassStudentId =
                            _hallPassDailyLimitBypassStudentId == student.Id
                                ? null
                                : student.Id;

                        RenderHallPassStudentButtons();

                        // The click sound plays only when the setting reads "On", compared without
                        // regard to case.
                        if (eldaTor.Models.Tool_Settings.HallPassSettings.SoundEffectsSelection.Equals(
                                "On",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            eldaTor.Models.SoundManager.Instance.PlaySound(
                                "ButtonClick",
                                volume: 0.15f);
                        }

                        // Arming ends the tap here. No pass starts until the armed cell is tapped
                        // a second time.
                        return;
                    }

                    // The limit is checked again at tap time, because the count may have changed
                    // since the cells were built. An armed bypass goes on past it.
                    if (!isDailyLimitBypass && HasReachedHallPassDailyLimit(classId, student.Id))
                        return;

                    // Only taps that pass the checks above reach the shared choice handler, along
                    // with the class id.
                    await HandleHallPassChoiceAsync(classId, student);
                });
            }

            // The label is chosen in order: an armed cell shows only "Bypass", and a disabled cell
            // with a label shows the name with the label on a second line.
            string displayText = student.Name;

            if (isDailyLimitBypass)
            {
                displayText = "Bypass";
            }
            else if (isDisabled && !string.IsNullOrWhiteSpace(disabledLabel))
            {
                displayText = student.Name + "\n" + disabledLabel;
            }

            var innerText = new TextBlock
            {
                Text = displayText,
                FontFamily = FredokaMedium(),

                FontSize = isDailyLimitBypass
                    ? sizing.FontSize
                    : isDisabled
                        ? sizing.SmallFontSize
                        : sizing.FontSize,

                LineHeight = isDailyLimitBypass
                    ? sizing.LineHeight
                    : isDisabled
                        ? sizing.SmallLineHeight
                        : sizing.LineHeight,

                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,

                Foreground = new SolidColorBrush(Color.Parse(
                    isDailyLimitBypass
                        ? "#000000"
                        : isDisabled
                            ? "#666666"
                            : "#000000"))
            };

            cell.Child = innerText;

            return cell;
        }

        // -------------------------------------------------------------------------
        // Centered message text shown in the overlay.
        // -------------------------------------------------------------------------
        private TextBlock CreateOverlayMessage(string message)
        {
            // The size is a fixed 30 rather than taken from the responsive sizing, because this
            // text is not part of the cell grid.
            return new TextBlock
            {
                Text = message,
                FontFamily = FredokaMedium(),
                FontSize = 30,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.75,
                Margin = new Thickness(0, 30, 0, 0)
            };
        }

        /// <summary>
        /// Returns null, meaning no limit, when the setting is blank, "Off" or has no digits.
        /// Otherwise the digits are clamped to 1–10: "3 per day" gives 3, "15" gives 10 and "0"
        /// gives 1.
        /// </summary>
        private int? GetHallPassDailyLimit()
        {
            var raw = eldaTor.Models.UserLocalData.ScreenDisplaySettings.HallPassDailyLimit;

            if (string.IsNullOrWhiteSpace(raw) || raw.Equals("Off", StringComparison.OrdinalIgnoreCase))
                return null;

            var digitsOnly = new string(raw.Where(char.IsDigit).ToArray());

            if (!int.TryParse(digitsOnly, out int parsedLimit))
                return null;

            return Math.Clamp(parsedLimit, 1, 10);
        }

        private bool HasReachedHallPassDailyLimit(int classId, int studentId)
        {
            var dailyLimit = GetHallPassDailyLimit();

            if (!dailyLimit.HasValue)
                return false;

            // Only "Bathroom" passes are counted, for the local calendar day given by
            // DateTime.Now.
            var usageCount = ClassesManager.GetHallPassCountForLocalDate(
                classId,
                studentId,
                DateTime.Now,
                "Bathroom");

            // The limit counts as reached once usage equals it: with a limit of 3, the third use
            // already blocks a fourth.
            return usageCount >= dailyLimit.Value;
        }

        // Returns true when the control is the time/date wrapper or lies inside it.
        private bool IsInsideTimeDateArea(Control control)
        {
            // Walks up the logical Parent chain, so a tap on any descendant of the wrapper, time
            // or date text counts.
            Control? current = control;

            while (current != null)
            {
                if (current == TimeDateWrapper ||
                    current == TimeText ||
                    current == DateText)
                {
                    return true;
                }

                current = current.Parent as Control;
            }

            return false;
        }

        /// <summary>
        /// Matches an exact tag string on the source or on any ancestor. A non-Control source gives
        /// false.
        /// </summary>
        private static bool IsInsideTaggedControl(object? source, string tag)
        {
            var current = source as Control;

            while (current != null)
            {
                if (current.Tag is string currentTag && currentTag == tag)
                    return true;

                current = current.Parent as Control;
            }

            return false;
        }

        private async Task DismissActiveHallPassAsync(Guid passId, Control cell)
        {
            if (_isTransitioning)
                return;

            // The pass may already have ended, for example by the timer. In that case nothing is
            // animated, played or recorded.
            if (!UserLocalData.ActiveHallPasses.Any(pass => pass.Id == passId))
                return;

            // The cell fades out over 180 ms before the removal rebuilds the routines list through
            // LoadRoutines.
            await AnimateOpacity(cell, cell.Opacity, 0, 180);

            RemoveActiveHallPass(passId);

            if (eldaTor.Models.Tool_Settings.HallPassSettings.ReturnSound
                .Equals("On", StringComparison.OrdinalIgnoreCase))
            {
                eldaTor.Models.SoundManager.Instance.PlaySound("Return", volume: 0.25f);
            }

            // Ending a pass frees a slot, so the queue gets a chance to promote its next student.
            await TryMarkNextHallPassQueueStudentReadyAsync();
        }

        private void AddActiveHallPass(CreatedStudentData student, int classId, string passType, bool wasBypassed = false)
        {
            // The method works on a copy and assigns the whole list back at the end instead of
            // changing the stored list in place.
            var current = UserLocalData.ActiveHallPasses.ToList();

            // Each student can hold only one active pass per class. A second request is ignored
            // before any history is written.
            if (current.Any(pass => pass.ClassId == classId && pass.StudentId == student.Id))
                return;

            var newPassId = Guid.NewGuid();
            var startedUtc = DateTime.UtcNow;
            // The history record is started first. For a bypassed pass its label gets a suffix, so
            // "Bathroom" is saved as "Bathroom (Bypassed)".
            var historyId = ClassesManager.StartHallPassHistory(
                newPassId,
                classId,
                student.Id,
                student.Name,
                wasBypassed
                    ? passType + " (Bypassed)"
                    : passType,
                startedUtc);

            if (historyId == Guid.Empty)
                return;

            bool countsTowardDailyLimit = passType.Equals(
                "Bathroom",
                StringComparison.OrdinalIgnoreCase);

            current.Add(new eldaTor.Models.UserLocalData.ActiveHallPassData
            {
                Id = historyId,
                ClassId = classId,
                StudentId = student.Id,
                StudentName = student.Name,
                PassType = wasBypassed
                    ? "Bypass: " + passType
                    : passType,
                StartedUtc = startedUtc,
                CountedTowardDailyLimit = !wasBypassed && countsTowardDailyLimit,
                FiveMinuteWarningPlayed = false,
                TenMinuteSoundPlayed = false
            });

            UserLocalData.ActiveHallPasses = current;
        }

        private void RemoveActiveHallPass(Guid passId)
        {
            var activePass = UserLocalData.ActiveHallPasses.FirstOrDefault(pass => pass.Id == passId);

            if (activePass == null)
                return;

            var nowUtc = DateTime.UtcNow;

            // A pass ended within 10 seconds of starting is cancelled rather than completed.
            // Started at 9:00:00 and ended at 9:00:08 means cancel; ended at 9:00:11 means
            // complete at the current time.
            if (nowUtc - activePass.StartedUtc <= TimeSpan.FromSeconds(10))
            {
                ClassesManager.CancelHallPassHistory(activePass.ClassId, activePass.Id);
            }
            else
            {
                ClassesManager.CompleteHallPassHistory(
                    activePass.ClassId,
                    activePass.Id,
                    nowUtc);
            }

            UserLocalData.ActiveHallPasses = UserLocalData.ActiveHallPasses
                .Where(pass => pass.Id != passId)
                .ToList();

            // The routines display and the hall pass button are rebuilt after the list shrinks, so
            // the freed slot is shown.
            LoadRoutines();
            UpdateHallPassButtonEnabledState();
        }

        private void UpdateActiveHallPassTimers()
        {
            // Passes are removed from this copy, which is saved only if something changed.
            var current = UserLocalData.ActiveHallPasses.ToList();

            if (current.Count == 0)
                return;

            bool needsSave = false;
            bool needsReload = false;
            bool needsDismissProgressCheck = false;

            // Thresholds are read once per call and shared by every pass in the loop.
            var warning1Time = GetHallPassWarning1Time();
            var warning2Time = GetHallPassWarning2Time();
            var autoDismissOn = IsHallPassAutoDismissOn();
            // Auto-dismiss fires one minute after the second warning. With the second warning at
            // 10 minutes, a pass ends at 11 minutes.
            var warning2PlusOneMinute = warning2Time.Add(TimeSpan.FromMinutes(1));

            // The loop iterates over a second copy, because passes are removed from current while
            // it runs.
            foreach (var pass in current.ToList())
            {
                var nowUtc = DateTime.UtcNow;
                var elapsed = nowUtc - pass.StartedUtc;

                // The maximum-duration check runs first. It records the end as start plus the
                // maximum, not the current time: started 9:00 with a 20-minute maximum and checked
                // at 9:20:30, the pass completes at 9:20.
                if (elapsed >= eldaTor.Models.Tool_Settings.ScreenDisplaySettings.HallPassMaximumDuration)
                {
                    var maximumReachedAtUtc = pass.StartedUtc.Add(
                        eldaTor.Models.Tool_Settings.ScreenDisplaySettings.HallPassMaximumDuration);

                    ClassesManager.CompleteHallPassHistory(
                        pass.ClassId,
                        pass.Id,
                        maximumReachedAtUtc);

                    current.Remove(pass);

                    needsSave = true;
                    needsReload = true;

                    continue;
                }

                // An auto-dismissed pass is completed at the current time, unlike the
                // maximum-duration case above.
                if (autoDismissOn && elapsed >= warning2PlusOneMinute)
                {
                    ClassesManager.CompleteHallPassHistory(
                        pass.ClassId,
                        pass.Id,
                        nowUtc);

                    current.Remove(pass);

                    needsSave = true;
                    needsReload = true;

                    continue;
                }

                // The warning times come from settings, whatever the flag names say. Each flag
                // makes its sound play once per pass, and the flag is saved with the list.
                if (elapsed >= warning1Time && !pass.FiveMinuteWarningPlayed)
                {
                    PlayHallPassWarningSound();
                    pass.FiveMinuteWarningPlayed = true;
                    needsSave = true;
                }

                if (elapsed >= warning2Time && !pass.TenMinuteSoundPlayed)
                {
                    PlayHallPassWarningSound();
                    pass.TenMinuteSoundPlayed = true;
                    needsSave = true;

                    // Crossing the second warning with auto-dismiss on forces a reload, so the
                    // cell is rebuilt with its dismiss progress bar.
                    if (autoDismissOn)
                        needsDismissProgressCheck = true;
                }

                // Text on cells that are already drawn is updated in place through dictionaries
                // keyed by pass id. Passes without a drawn cell are skipped.
                if (_activeHallPassTimerTexts.TryGetValue(pass.Id, out var timerText))
                {
                    timerText.Text = FormatElapsedMinutes(elapsed);
                }

                if (_activeHallPassTotalTexts.TryGetValue(pass.Id, out var totalTimeText))
                {
                    // Any setting value other than the exact text "Off" shows the total time.
                    bool totalEnabled = eldaTor.Models.Tool_Settings.HallPassSettings.DisplayTotalHallTime != "Off";
                    totalTimeText.IsVisible = totalEnabled;
                    totalTimeText.Text = GetHallPassTotalText(pass);
                }

                if (_activeHallPassCellBorders.TryGetValue(pass.Id, out var cellBorder))
                {
                    cellBorder.Background = GetHallPassCellBackground(pass, elapsed);
                }

                if (autoDismissOn && elapsed >= warning2Time)
                {
                    if (_dismissProgressGrids.TryGetValue(pass.Id, out var progressGrid))
                    {
                        double remainingProgress = GetDismissProgressRemaining(elapsed);

                        // Column 0 holds the remaining share and column 1 the used share. Thirty
                        // seconds past the second warning gives 0.5 stars each.
                        progressGrid.ColumnDefinitions[0].Width =
                            new GridLength(remainingProgress, GridUnitType.Star);

                        progressGrid.ColumnDefinitions[1].Width =
                            new GridLength(1 - remainingProgress, GridUnitType.Star);
                    }
                    else
                    {
                        // A pass that needs a progress bar but has none drawn triggers a reload so
                        // the bar gets built.
                        needsDismissProgressCheck = true;
                    }
                }
            }

            // The list is written back only when a pass was removed or a sound flag changed.
            if (needsSave)
                UserLocalData.ActiveHallPasses = current;

            if (needsReload || needsDismissProgressCheck)
            {
                LoadRoutines();
                UpdateHallPassButtonEnabledState();

                // Only removals free slots, so queue promotion runs only then. Its task is started
                // and not awaited.
                if (needsReload)
                    _ = TryMarkNextHallPassQueueStudentReadyAsync();
            }
        }

        /// <summary>
        /// Uses the same condition that the timer uses to drive the progress bar: auto-dismiss is
        /// on and the second warning has passed.
        /// </summary>
        private bool ShouldShowDismissProgressBar(TimeSpan elapsed)
        {
            if (!IsHallPassAutoDismissOn())
                return false;

            return elapsed >= GetHallPassWarning2Time();
        }

        /// <summary>
        /// Returns the unused share of the one minute after the second warning. With the warning at
        /// 10 minutes and 10:45 elapsed, 45/60 = 0.75 is used, so 0.25 remains. Before the warning
        /// the result is 1, and past 11 minutes it is 0.
        /// </summary>
        private double GetDismissProgressRemaining(TimeSpan elapsed)
        {
            var warning2Time = GetHallPassWarning2Time();

            double elapsedAfterWarning2 = elapsed.TotalSeconds - warning2Time.TotalSeconds;
            double oneMinuteSeconds = TimeSpan.FromMinutes(1).TotalSeconds;

            double usedProgress = elapsedAfterWarning2 / oneMinuteSeconds;

            if (usedProgress < 0)
                usedProgress = 0;

            if (usedProgress > 1)
                usedProgress = 1;

            return 1 - usedProgress;
        }

        private string FormatHallPassElapsed(eldaTor.Models.UserLocalData.ActiveHallPassData pass)
        {
            var elapsed = DateTime.UtcNow - pass.StartedUtc;

            return FormatElapsedMinutes(elapsed);
        }

        /// <summary>
        /// Negative spans become zero, and minutes are floored: 1:59 shows "1 minute" and 0:30
        /// shows "0 minutes".
        /// </summary>
        private static string FormatElapsedMinutes(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;

            int totalMinutes = (int)Math.Floor(elapsed.TotalMinutes);

            if (totalMinutes == 1)
                return "1 minute";

            return $"{totalMinutes} minutes";
        }

        private List<string> GetEnabledHallPassTypes()
        {
            // "Bathroom" is always the first candidate. Slots that are blank or "Off" are dropped,
            // and a case-insensitive duplicate such as "bathroom" in Slot2 is removed, keeping the
            // first.
            var candidates = new[]
            {
                "Bathroom",
                eldaTor.Models.Tool_Settings.HallPassSettings.Slot2,
                eldaTor.Models.Tool_Settings.HallPassSettings.Slot3,
                eldaTor.Models.Tool_Settings.HallPassSettings.Slot4,
                eldaTor.Models.Tool_Settings.HallPassSettings.Slot5
            };

            return candidates
                .Where(type =>
                    !string.IsNullOrWhiteSpace(type) &&
                    !type.Equals("Off", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private bool IsHallPassAtMax()
        {
            int maxAllowed = UserLocalData.ScreenDisplaySettings.HallPassMaxStudents;

            // A maximum below 1 is treated as 1, so at least one student can always go.
            if (maxAllowed < 1)
                maxAllowed = 1;

            // Ready queue entries hold a slot as well. With a maximum of 2, one active pass plus
            // one ready entry already counts as full.
            int readyQueueCount = _hallPassQueue.Count(item => item.IsReady);

            return UserLocalData.ActiveHallPasses.Count + readyQueueCount >= maxAllowed;
        }

        private void OnHallPassClick(object? sender, RoutedEventArgs e)
        {
            // Clicks do nothing while the overlay is open, a transition runs or the all-routines
            // panel is shown.
            if (_isTransitioning || _isHallPassOverlayOpen)
                return;

            if (_isAllRoutinesOpen)
                return;

            // The queue is checked first, so a stale queue from another class or a disabled
            // setting does not count toward capacity.
            ValidateHallPassQueue();

            bool hallPassDisabled = IsHallPassDisabledByCurrentRoutine();
            bool hallPassBypassIsEnabled = IsHallPassBypassEnabled();
            bool hallPassMaxed = IsHallPassAtMax();
            bool queueIsEnabled = IsHallPassQueueEnabled();

            if (hallPassDisabled && !hallPassBypassIsEnabled)
                return;

            // Capacity blocks only when no queue can absorb the request. When the routine disables
            // passes, that case takes over instead.
            bool blockedByMax = hallPassMaxed && !queueIsEnabled && !hallPassDisabled;

            // The bypass needs two taps: the first arms it, starts a reset timer and redraws the
            // button; a second tap while armed opens the picker.
            if ((hallPassDisabled || blockedByMax) && hallPassBypassIsEnabled)
            {
                if (!_hallPassBypassArmed)
                {
                    _hallPassBypassArmed = true;
                    StartHallPassBypassResetTimer();
                    UpdateHallPassButtonEnabledState();
                    return;
                }
            }

            // An armed bypass is used up by this open, and its reset timer is cancelled.
            bool bypassThisOpen = hallPassBypassIsEnabled && _hallPassBypassArmed && (hallPassDisabled || blockedByMax);

            if (bypassThisOpen)
            {
                CancelHallPassBypassResetTimer();
                _hallPassBypassArmed = false;
            }

            // When the room is full and the queue is on, this open adds the student to the queue
            // instead of starting a pass.
            bool joinQueueThisOpen = hallPassMaxed && queueIsEnabled && !hallPassDisabled;

            if (hallPassMaxed && !joinQueueThisOpen && !bypassThisOpen)
                return;

            CreatedClassesData? liveHallPassClass = GetSelectedHallPassClassData();

            // The selected class needs at least one student with a non-blank name.
            var hasStudents = liveHallPassClass?.Students != null && liveHallPassClass.Students.Any(s => !string.IsNullOrWhiteSpace(s.Name));

            if (!hasStudents)
            {
                eldaTor.Models.DesktopOnlyMessage.ShowPlatformMessage(
                    "There is no active class with students.\n\nGo to Set-Up > Classes to create a class.");

                return;
            }

            if (GetEnabledHallPassTypes().Count == 0)
            {
                eldaTor.Models.DesktopOnlyMessage.ShowPlatformMessage(
                    "Turn on at least one hall pass option in settings.");

                return;
            }

            NavigationManager.showAdsOption = true;
            GamepadManager.IsGamepadTriggered = false;

            DisplayClockRoutinesView? nextView = null;
            // A new view instance carries this session's bypass and queue flags, and it opens the
            // overlay itself once it has loaded.
            nextView = new DisplayClockRoutinesView
            {
                _hallPassSessionUsesBypass = bypassThisOpen,
                _hallPassSessionIsQueueJoin = joinQueueThisOpen
            };
            nextView.Loaded += async (_, _) => await nextView.OpenHallPassOverlayAsync();

            NavigationManager.ShowOrRunWithPaywall(
                NavigationManager.CurrentRoomBank.HallpassSlide,
                nextView,
                NavigationManager.CurrentRoomState);
        }

        private bool IsHallPassQueueEnabled()
        {
            return eldaTor.Models.Tool_Settings.HallPassSettings.Queue
                .Equals("On", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsHallPassQueueAnnouncementEnabled()
        {
            return eldaTor.Models.Tool_Settings.HallPassSettings.QueueAnnouncement
                .Equals("On", StringComparison.OrdinalIgnoreCase);
        }

        private TimeSpan? GetHallPassQueueReadyDuration()
        {
            // A missing setting defaults to "1 minute". "30 seconds" gives 30 s, "2 minutes" gives
            // 2 min, "Off" gives null, and text without digits gives 1 minute.
            var raw = eldaTor.Models.Tool_Settings.HallPassSettings.QueueReadyTime?.Trim() ?? "1 minute";

            if (raw.Equals("Off", StringComparison.OrdinalIgnoreCase))
                return null;

            var digitsOnly = new string(raw.Where(char.IsDigit).ToArray());

            if (!int.TryParse(digitsOnly, out int value))
                return TimeSpan.FromMinutes(1);

            if (raw.Contains("second", StringComparison.OrdinalIgnoreCase))
                return TimeSpan.FromSeconds(value);

            return TimeSpan.FromMinutes(value);
        }

        private void ValidateHallPassQueue()
        {
            if (!IsHallPassQueueEnabled())
            {
                ClearHallPassQueue();
                return;
            }

            int? currentClassId = GetSelectedHallPassClassData()?.Id;

            // The queue belongs to one class. If the selected class changes, the waiting students
            // are dropped.
            if (_hallPassQueue.Count > 0 && (_hallPassQueueClassId != currentClassId))
            {
                ClearHallPassQueue();
                return;
            }

            // A routine that disables hall passes also empties any waiting queue.
            if (IsHallPassDisabledByCurrentRoutine() && _hallPassQueue.Count > 0)
            {
                ClearHallPassQueue();
            }
        }

        private void ClearHallPassQueue()
        {
            _hallPassQueue.Clear();
            _hallPassQueueClassId = null;
            _hallPassQueueBypassStudentId = null;
            CancelHallPassQueueBypassResetTimer();
        }

        private void EnqueueHallPassStudent(CreatedStudentData student, int classId, string passType, bool wasBypassed)
        {
            if (!IsHallPassQueueEnabled())
                return;

            // Queuing for a different class first resets the queue, so it never mixes classes.
            if (_hallPassQueueClassId.HasValue && _hallPassQueueClassId.Value != classId)
            {
                ClearHallPassQueue();
            }

            _hallPassQueueClassId = classId;

            bool alreadyQueued = _hallPassQueue.Any(item => item.ClassId == classId && item.StudentId == student.Id);

            bool alreadyActive = UserLocalData.ActiveHallPasses.Any(pass => pass.ClassId == classId && pass.StudentId == student.Id);

            // Students already waiting or already out on a pass in this class are not queued
            // twice.
            if (alreadyQueued || alreadyActive)
                return;

            // New entries start out not ready. Only the promotion method marks them ready and
            // stamps when that happened.
            _hallPassQueue.Add(new HallPassQueueEntry
            {
                ClassId = classId,
                StudentId = student.Id,
                StudentName = student.Name,
                Pronunciation = student.Pronunciation ?? "",
                PassType = passType,
                WasBypassed = wasBypassed,
                IsReady = false,
                ReadyStartedUtc = null
            });

            LoadRoutines();
            UpdateHallPassButtonEnabledState();
            RefreshHallPassQueueOverlayIfOpen();
        }

        private async Task TryMarkNextHallPassQueueStudentReadyAsync()
        {
            // A flag stops overlapping runs. It is reset in finally, so an early return or
            // exception cannot leave promotion blocked.
            if (_hallPassQueuePromotionRunning)
                return;

            _hallPassQueuePromotionRunning = true;

            try
            {
                ValidateHallPassQueue();

                // IsHallPassAtMax already counts ready entries, so a full room returns before any
                // slot math is done.
                if (!IsHallPassQueueEnabled() ||
                    _hallPassQueue.Count == 0 ||
                    IsHallPassDisabledByCurrentRoutine() ||
                    IsHallPassAtMax())
                {
                    return;
                }

                int maxAllowed = eldaTor.Models.UserLocalData.ScreenDisplaySettings.HallPassMaxStudents;

                if (maxAllowed < 1)
                    maxAllowed = 1;

                int activeCount = eldaTor.Models.UserLocalData.ActiveHallPasses.Count;

                int readyCount = _hallPassQueue.Count(item => item.IsReady);

                // Open slots are the maximum minus active passes minus ready entries. With a
                // maximum of 3, one active and one ready, one slot opens, and it goes to the first
                // waiting entry in queue order.
                int openSlots = Math.Max(0, maxAllowed - activeCount - readyCount);

                if (openSlots <= 0)
                    return;

                var promotedEntries = _hallPassQueue
                    .Where(item => !item.IsReady)
                    .Take(openSlots)
                    .ToList();

                // All promoted entries are marked ready and the UI is refreshed before any sound,
                // so they appear at once.
                foreach (var entry in promotedEntries)
                {
                    entry.IsReady = true;
                    entry.ReadyStartedUtc = DateTime.UtcNow;
                }

                LoadRoutines();
                UpdateHallPassButtonEnabledState();
                RefreshHallPassQueueOverlayIfOpen();

                foreach (var entry in promotedEntries)
                {
                    // Two seconds pass before each chime. The entry is checked again because it
                    // may have been removed or reset while waiting.
                    await Task.Delay(2000);

                    if (!_hallPassQueue.Contains(entry))
                        continue;

                    if (!entry.IsReady)
                        continue;

                    PlayHallPassStudentUpSound();

                    // A one-second gap separates the chime from the spoken name, and the entry is
                    // checked again after it.
                    await Task.Delay(1000);

                    if (!IsHallPassQueueAnnouncementEnabled())
                        continue;

                    if (!_hallPassQueue.Contains(entry))
                        continue;

                    if (!entry.IsReady)
                        continue;

                    // A stored pronunciation is spoken in place of the written name when one
                    // exists.
                    string speechText = string.IsNullOrWhiteSpace(entry.Pronunciation)
                        ? entry.StudentName
                        : entry.Pronunciation;

                    if (string.IsNullOrWhiteSpace(speechText))
                        continue;

                    speechText = speechText.Trim();

                    // ConfigureAwait(true) resumes on the captured context, so the loop keeps
                    // reading the queue there after each announcement.
                    await eldaTor.Models.TextToSpeechManager.Instance.TryCheckOrSynthesizeAudioAsync(
                        speechText,
                        speechText,
                        "en-US-SaraNeural",
                        "cheerful",
                        null).ConfigureAwait(true);
                }
            }
            finally
            {
                // The flag is cleared whether the method returns early, finishes the loop or
                // throws.
                _hallPassQueuePromotionRunning = false;
            }
        }

    }
}
