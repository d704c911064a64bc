/*
 * Runs a daily notes reminder on the UI thread. ApplyFromSettings normalizes the alert mode, then
 * either stops everything or arms a DispatcherTimer for the next occurrence of AlertTime. When
 * that timer fires, OnNotesAlertFired checks whether the notes warrant an alert, plays a chime,
 * and may open the Notes list. It then starts a 30-second ping loop that repeats the chime and the
 * navigation check. StopPingLoop ends the loop by bumping a shared token so stale ticks stop
 * themselves, and AttachStopOnAnyInteraction calls it on pointer or key presses in the notes list
 * once a 2-second grace window has passed.
 */
using Avalonia.Input;
using eldaTor;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using System;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Interactivity;

namespace eldaTor.Services
{
    public static class NotesAlertsService
    {
        private const string NotificationId = "notes_daily_alert";

        /// <summary>
        /// Serializes the whole settings-application block, so timer and notification changes from
        /// one call are not interleaved with another.
        /// </summary>
        private static readonly object _lock = new();

        // Diagnostic log hook
        private static void D(string msg)
        {
        }

        public static void ApplyFromSettings()
        {
            D("ApplyFromSettings() called");

            Dispatcher.UIThread.Post(() =>
            {
                D("ApplyFromSettings() on UI thread");
                lock (_lock)
                {
                    // Normalize mode string
                    var mode = NotesSettings.DaileyAlerts?.Trim() ?? "Off";
                    // The value "On" is treated as "Any Notes". For example, " on " trims to "on"
                    // and becomes "Any Notes".
                    if (mode.Equals("On", StringComparison.OrdinalIgnoreCase)) mode = "Any Notes";
                    // Rewrites any casing of "off", such as "OFF", to the exact "Off".
                    if (mode.Equals("Off", StringComparison.OrdinalIgnoreCase)) mode = "Off";

                    // Read alert time
                    var time = NotesSettings.AlertTime;
                    // Any mode other than Off counts as enabled, including unrecognized strings.
                    // For those strings the timer is still armed, but ShouldTriggerAlertNow
                    // returns false when it fires.
                    var alertsEnabled = !mode.Equals("Off", StringComparison.OrdinalIgnoreCase);

                    D($"mode='{mode}', alertsEnabled={alertsEnabled}, AlertTime={time}");

                    // Alerts off: stop everything
                    if (!alertsEnabled)
                    {
                        D("Alerts OFF -> CancelDailyNotification, StopPingLoop, StopDailyTimer");
                        CancelDailyNotification();
                        StopPingLoop("ApplyFromSettings alertsOff");
                        StopDailyTimer();
                        return;
                    }

                    // Schedule the daily in-app timer
                    D("Alerts enabled -> StartOrRescheduleDailyTimer");
                    // The timer is armed even when there are no notes right now, because the note
                    // check is repeated when it fires. Notes added later still produce an alert.
                    StartOrRescheduleDailyTimer(time);

                    // Schedule or cancel the OS notification depending on whether there is something to notify about
                    var shouldSchedule = ShouldTriggerAlertNow(mode);
                    D($"OS notification schedule decision: shouldScheduleOs={shouldSchedule}");

                    if (shouldSchedule)
                    {
                        D("Scheduling OS notification");
                        ScheduleDailyNotification(time);
                    }
                    else
                    {
                        D("Canceling OS notification (nothing to notify about right now)");
                        CancelDailyNotification();
                    }
                }
            });
        }

        private static void ScheduleDailyNotification(TimeSpan time)
        {
            D($"ScheduleDailyNotification({time})");

            // Cancels first so a reschedule replaces any earlier notification. On this path
            // nothing new is scheduled, and the in-app timer is the only alert.
            CancelDailyNotification();
            D("Non-iOS: skipping OS notification schedule (in-app timer still used)");
        }

        private static void CancelDailyNotification()
        {
            D("CancelDailyNotification()");
        }

        // ----------------------------
        // Daily timer (time-of-day loop)
        // ----------------------------
        private static DispatcherTimer? _dailyTimer;

        private static void StartOrRescheduleDailyTimer(TimeSpan time)
        {
            D($"StartOrRescheduleDailyTimer({time})");

            // Discards any previous timer, so repeated ApplyFromSettings calls leave only one
            // daily timer running.
            StopDailyTimer();

            // Created disabled so it cannot tick before ArmNextRun has set a real interval.
            _dailyTimer = new DispatcherTimer { IsEnabled = false };
            _dailyTimer.Tick += (_, __) =>
            {
                D("Daily timer TICK -> OnNotesAlertFired()");
                // Stopped before the alert so it does not tick again at the old interval.
                // ArmNextRun then computes a fresh delay to the next day.
                _dailyTimer!.Stop();

                // Trigger “alert fired”
                OnNotesAlertFired();

                // Schedule next day
                ArmNextRun();
            };

            ArmNextRun();

            void ArmNextRun()
            {
                // Compute next alert time today (or tomorrow if already passed)
                var now = DateTime.Now;
                // Example: AlertTime 09:00 and now 10:30. Today at 09:00 is not after now, so
                // nextRun becomes tomorrow at 09:00 and the delay is 22h30m. An alert time exactly
                // equal to now also rolls to tomorrow.
                var nextRun = DateTime.Today.Add(time);
                if (nextRun <= now) nextRun = nextRun.AddDays(1);

                var delay = nextRun - now;
                // Keeps the interval at 1 second or more, so a tiny remaining delay still gives a
                // usable timer interval.
                if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);

                D($"Daily timer set to fire in {delay.TotalMilliseconds:F0} ms (at {nextRun}).");

                _dailyTimer!.Interval = delay;
                _dailyTimer.Start();
            }
        }

        private static void StopDailyTimer()
        {
            if (_dailyTimer is null)
            {
                D("StopDailyTimer(): already null");
                return;
            }

            D("StopDailyTimer(): stopping");
            _dailyTimer.Stop();
            // Clearing the field lets a later StopDailyTimer call return early and makes
            // StartOrRescheduleDailyTimer build a fresh timer.
            _dailyTimer = null;
        }

        // ----------------------------
        // Alert hook (called by the daily timer)
        // ----------------------------
        public static void OnNotesAlertFired()
        {
            D("OnNotesAlertFired() called");

            Dispatcher.UIThread.Post(() =>
            {
                D($"OnNotesAlertFired() on UI thread. CurrentRoomState={NavigationManager.CurrentRoomState}");

                // Re-reads the current mode and notes at fire time, with no override, so settings
                // or notes changed since scheduling are respected.
                if (!ShouldTriggerAlertNow())
                {
                    D("ShouldTriggerAlertNow() == false -> NO sound, NO nav, NO ping loop");
                    return;
                }

                D("ShouldTriggerAlertNow() == true -> proceed");

                // 1) Immediate sound
                TryPlayNotesPulse("AlertFired immediate");

                // 2) Navigate only if on MainMenu/Tools_Use
                if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.MainMenu
                    || NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Tools_Use)
                {
                    // Navigation happens only from MainMenu or Tools_Use, so other screens are
                    // left as they are.
                    D("On MainMenu/Tools_Use -> navigating to Notes list");
                    TryNavigateToNotesList();
                }

                // 3) Start “bugging” loop AFTER we’re on the right screen
                StartPingLoop();
            });
        }

        /// <summary>
        /// Applies the same MainMenu/Tools_Use rule as OnNotesAlertFired and records why the check
        /// ran. The ping loop calls it on start and on every tick.
        /// </summary>
        private static void MaybeNavigateToNotesList(string why)
        {
            var state = NavigationManager.CurrentRoomState;

            if (state == NavigationManager.CurrentRoomBank.MainMenu
                || state == NavigationManager.CurrentRoomBank.Tools_Use)
            {
                D($"{why}: state={state} -> navigating to Notes list");
                TryNavigateToNotesList();
            }
            else
            {
                D($"{why}: state={state} -> no navigation");
            }
        }

        // ----------------------------
        // Ping loop (plays chime + navigates until user exits)
        // ----------------------------
        private static DispatcherTimer? _pingTimer;
        /// <summary>
        /// Generation counter shared by the loop and StopPingLoop. Each start and each stop
        /// increments it, and a tick whose captured value no longer matches stops itself.
        /// </summary>
        private static int _pingToken;
        /// <summary>
        /// DateTime.MinValue means no grace window is active. Otherwise, input before this instant
        /// is ignored by the handlers.
        /// </summary>
        private static DateTime _stopAllowedAtUtc = DateTime.MinValue;

        private static DateTime _pingStartedAtUtc = DateTime.MinValue;
        private static int _pingTickCount;

        private static void StartPingLoop()
        {
            D("StartPingLoop()");

            // Cancel any existing loop
            StopPingLoop("StartPingLoop restart");

            // Example: a stop raises the token to 5, then this start raises it to 6. Ticks compare
            // against 6, so any later stop (7) or restart makes them mismatch.
            var myToken = Interlocked.Increment(ref _pingToken);
            _pingTickCount = 0;

            // small guard window so the click that triggered alert can't kill the loop
            _pingStartedAtUtc = DateTime.UtcNow;
            // Example: a loop started at 12:00:00.000 UTC ignores presses until 12:00:02.000, so
            // the click that triggered the alert cannot end the loop at once.
            _stopAllowedAtUtc = _pingStartedAtUtc.AddSeconds(2);

            D($"Ping token started. myToken={myToken}, globalToken={_pingToken}");
            D($"Stop will be allowed after (UTC) {_stopAllowedAtUtc:HH:mm:ss.fff}  (ignore early taps)");

            // The first timer tick comes only after 30 seconds. The immediate navigation check and
            // chime below cover the start.
            _pingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };

            D($"Ping timer created Interval={_pingTimer.Interval}");

            // Tick #0 happens immediately (extra nav attempt)
            MaybeNavigateToNotesList("PingLoop immediate nav check");
            TryPlayNotesPulse("PingLoop immediate");

            _pingTimer.Tick += (_, __) =>
            {
                _pingTickCount++;
                D($"Ping timer TICK #{_pingTickCount}. myToken={myToken}, globalToken={_pingToken}");

                // Catches ticks from a loop that has been stopped or replaced, and shuts them
                // down.
                if (myToken != _pingToken)
                {
                    D("Token mismatch -> stopping ping loop");
                    StopPingLoop("Token mismatch");
                    return;
                }

                // Extra nav check each tick while loop is active
                MaybeNavigateToNotesList($"PingLoop tick #{_pingTickCount} nav check");

                TryPlayNotesPulse($"PingLoop tick #{_pingTickCount}");
            };

            _pingTimer.Start();
            D("Ping timer started");
        }

        public static void StopPingLoop(string reason = "Unknown")
        {
            // Holds the incremented value, not the previous one. The increment alone invalidates
            // the running loop's captured token.
            var oldToken = Interlocked.Increment(ref _pingToken);

            D($"StopPingLoop() reason='{reason}' -> globalToken now {oldToken}");

            // reset guard timing
            _stopAllowedAtUtc = DateTime.MinValue;
            _pingStartedAtUtc = DateTime.MinValue;

            // The token is still bumped when no timer exists, so a stop always invalidates any
            // loop that might be running.
            if (_pingTimer is null)
            {
                D("StopPingLoop(): ping timer already null");
                return;
            }

            _pingTimer.Stop();
            _pingTimer = null;

            D("Ping timer stopped + nulled");
        }

        // ----------------------------
        // Helpers
        // ----------------------------
        private static bool ShouldTriggerAlertNow(string? modeOverride = null)
        {
            // Uses the same "On" to "Any Notes" mapping as ApplyFromSettings. Modes other than
            // Off, Any Notes and New Notes Only fall through to false.
            var mode = (modeOverride ?? NotesSettings.DaileyAlerts)?.Trim() ?? "Off";
            if (mode.Equals("On", StringComparison.OrdinalIgnoreCase)) mode = "Any Notes";

            var notes = NotesManager.NotesList;

            if (mode.Equals("Off", StringComparison.OrdinalIgnoreCase))
                return false;

            // A null or empty notes list never alerts, whatever the mode.
            if (notes == null || notes.Count == 0)
                return false;

            if (mode.Equals("Any Notes", StringComparison.OrdinalIgnoreCase))
                return true;

            if (mode.Equals("New Notes Only", StringComparison.OrdinalIgnoreCase))
                return notes.Any(n => n != null && n.IsNew);

            return false;
        }

        /// <summary>
        /// The caller passes the notes list root. Both handlers stop the ping loop on the user's
        /// first pointer or key press after the grace window.
        /// </summary>
        public static void AttachStopOnAnyInteraction(Control notesListRoot)
        {
            D("AttachStopOnAnyInteraction() -> " + notesListRoot?.GetType().Name);

            // handledEventsToo means presses that child controls, such as buttons or list items,
            // have already handled still reach this bubbling handler.
            notesListRoot.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                var now = DateTime.UtcNow;
                var p = e.GetCurrentPoint(notesListRoot);
                D($"PointerPressed: handled={e.Handled}, nowUtc={now:HH:mm:ss.fff}, stopAllowedAtUtc={_stopAllowedAtUtc:HH:mm:ss.fff}, " +
                  $"left={p.Properties.IsLeftButtonPressed}, right={p.Properties.IsRightButtonPressed}, globalToken={_pingToken}");

                // The guard applies only while a window is set and has not yet passed. After
                // StopPingLoop resets it, every press goes straight through.
                if (_stopAllowedAtUtc != DateTime.MinValue && now < _stopAllowedAtUtc)
                {
                    D("PointerPressed ignored (too soon after starting ping loop)");
                    return;
                }

                D("PointerPressed -> stopping ping loop");
                StopPingLoop("PointerPressed in Notes list");
            }, RoutingStrategies.Bubble, handledEventsToo: true);

            // Uses the same grace rule as the pointer handler, so early key presses are ignored
            // too.
            notesListRoot.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                var now = DateTime.UtcNow;
                D($"KeyDown: key={e.Key}, handled={e.Handled}, nowUtc={now:HH:mm:ss.fff}, stopAllowedAtUtc={_stopAllowedAtUtc:HH:mm:ss.fff}, globalToken={_pingToken}");

                if (_stopAllowedAtUtc != DateTime.MinValue && now < _stopAllowedAtUtc)
                {
                    D("KeyDown ignored (too soon after starting ping loop)");
                    return;
                }

                D("KeyDown -> stopping ping loop");
                StopPingLoop("KeyDown in Notes list");
            }, RoutingStrategies.Bubble, handledEventsToo: true);
        }

        /// <summary>
        /// Any exception from playing the sound is caught, so the navigation and ping loop still
        /// run when audio fails.
        /// </summary>
        private static void TryPlayNotesPulse(string why)
        {
            try
            {
                D("TryPlayNotesPulse(" + why + ") -> PlaySound(\"NotesPulse\")");
                SoundManager.Instance.PlaySound("NotesPulse", 1.0f);
                D("TryPlayNotesPulse(" + why + ") done");
            }
            catch (Exception ex)
            {
                D($"TryPlayNotesPulse({why}) EXCEPTION: {ex}");
            }
        }

        /// <summary>
        /// Navigation errors are caught here, so a failed navigation does not stop the chime or the
        /// ping loop.
        /// </summary>
        private static void TryNavigateToNotesList()
        {
            try
            {
                D("TryNavigateToNotesList() -> NavigateViews(new ListView(), Notes)");
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.Notes, true, true);
                D("TryNavigateToNotesList() done");
            }
            catch (Exception ex)
            {
                D($"TryNavigateToNotesList() EXCEPTION: {ex}");
            }
        }
    }
}
