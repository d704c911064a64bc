/*
 * Runs a one-shot timer that re-arms itself for the start of each next minute. On each tick it
 * waits a second, raises DayChanged when the date has moved past midnight, and compares every
 * routine in RoutinesManager.RoutineList with the current weekday or rotation day and the current
 * hour and minute. A matching routine plays its sound or spoken name, can reset the classroom tool
 * counters and switch the selected class, and raises RoutineStarted. Nothing ticks until Start is
 * called, and Stop cancels the pending tick. All state lives in static fields that every tick
 * shares.
 */
using Avalonia;
using Avalonia.Threading;
using eldaTor;
using eldaTor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

public static class RoutineScheduler
{
    private static Timer _timer;
    /// <summary>
    /// Holds the key of each routine already fired in the current tick, using Id or Name when Id is
    /// blank. It is cleared at the start of every tick, so it only stops the same key from firing
    /// twice within one pass.
    /// </summary>
    private static HashSet<string> _firedRoutinesThisMinute;
    private static DateTime _lastDate;

    // Events fired during dynamic operation
    public static event Action<RoutinesManager.CreatedWeeklyRoutine> RoutineStarted;
    public static event Action<DateTime> DayChanged;

    static RoutineScheduler()
    {
        _firedRoutinesThisMinute = new HashSet<string>();
        _lastDate = DateTime.Now.Date;

        // AutoReset is off, so the timer elapses once per arming. The handler re-arms it each time
        // so that ticks stay aligned to minute boundaries.
        _timer = new Timer { AutoReset = false };
        _timer.Elapsed += OnTimerElapsed;
    }

    public static void Start()
    {
        SetTimerToNextMinute();
    }

    public static void Stop()
    {
        _timer.Stop();
    }

    private static void SetTimerToNextMinute()
    {
        DateTime now = DateTime.Now;
        // Truncates now to the whole minute and adds one. At 10:15:42.300 the interval is 17.7
        // seconds, so the tick lands at 10:16:00.
        TimeSpan timeUntilNextMinute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0)
            .AddMinutes(1) - now;

        _timer.Interval = timeUntilNextMinute.TotalMilliseconds;
        _timer.Start();
    }

    private static async void OnTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        // When all routines are muted, the tick only re-arms the timer, and the midnight check is
        // skipped as well.
        if (RoutinesManager.RoutineMuteMode == RoutinesManager.RoutineMuteOptions.MuteAll)
        {
            SetTimerToNextMinute();
            return;
        }

        // The clock is read one second after the tick. A timer that elapses a few milliseconds
        // before the boundary therefore still sees the new minute.
        await Task.Delay(1000);

        DateTime now = DateTime.Now;

        // Fire the day changed event on midnight transition
        if (now.Date != _lastDate)
        {
            _lastDate = now.Date;
            DayChanged?.Invoke(now);
        }

        _firedRoutinesThisMinute.Clear();
        int routineIndex = 0;

        foreach (var routine in RoutinesManager.RoutineList)
        {
            // For the roles "None" and "Ads", only the first two routines in the list are
            // considered. With five routines, indices 0 and 1 are checked and 2 to 4 are skipped.
            if (UserLocalData.CurrentUserRole == "None" || UserLocalData.CurrentUserRole == "Ads")
            {
                if (routineIndex >= 2)
                {
                    routineIndex++;
                    continue;
                }
            }

            // The index is counted before the mute check, so a muted routine still uses up one of
            // the two slots for the restricted roles.
            routineIndex++;
            if (RoutinesManager.ShouldMuteRoutine(routine)) continue;

            // A routine matches on either its weekday list or its custom rotation-day list. A null
            // list never matches.
            bool dayMatched = routine.Days != null && routine.Days.Contains(now.DayOfWeek);
            bool customDayMatched = routine.CustomDays != null && routine.CustomDays.Contains(RoutinesManager.CurrentRotationDay);

            if (dayMatched || customDayMatched)
            {
                // Only the hour and minute are compared, so the seconds and the days part of
                // routine.Time are ignored.
                if (now.Hour == routine.Time.Hours && now.Minute == routine.Time.Minutes)
                {
                    string routineKey = string.IsNullOrWhiteSpace(routine.Id) ? routine.Name : routine.Id;

                    if (!_firedRoutinesThisMinute.Contains(routineKey))
                    {
                        _firedRoutinesThisMinute.Add(routineKey);
                        // FireRoutine is not awaited. Its sound, speech and resets continue while
                        // the loop goes on, and RoutineStarted is raised before they finish.
                        FireRoutine(routine);
                        RoutineStarted?.Invoke(routine);
                    }
                }
            }
        }

        SetTimerToNextMinute();
    }
    private static async Task FireRoutine(RoutinesManager.CreatedWeeklyRoutine routine)
    {
        UserLocalData.LastRoutineToFire = routine.Name;

        // Looks in Sounds/Routines under the app directory for an mp3 named after the routine. If
        // the file exists, it is preloaded and played using the routine name as its key. Otherwise
        // a generic alert plays, and after half a second the name is spoken through
        // text-to-speech.
        string soundPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", "Routines", $"{routine.Name}.mp3");
        if (File.Exists(soundPath))
        {
            SoundManager.Instance.PreloadSound(soundPath);
            SoundManager.Instance.PlaySound(routine.Name);
        }
        else
        {
            SoundManager.Instance.PlaySound("routine_alert");

            await Task.Delay(500);
            await TextToSpeechManager.Instance.CheckOrSynthesizeAudioAsync(routine.Name, routine.Name, "en-US-SaraNeural", "cheerful");
        }

        if (routine.ResetTools)
        {
            // Reset class tools
            Tool_Settings.TalliesSettings.CurrentBadTallies = 0;
            Tool_Settings.TalliesSettings.CurrentGoodTallies = 0;

            // Hearts refill to Amount plus one. With Amount 3, the current count becomes 4.
            Tool_Settings.HeartsSettings.CurrentAmountOfHearts = (int)Tool_Settings.HeartsSettings.Amount + 1;
            Tool_Settings.HeartsSettings.ResetReplenishTimer();

            Tool_Settings.NoiseMeterSettings.CurrentNoiseMarks = 0;

            Tool_Settings.TimeLostSettings.CurrentTimeLost = 0;

            Tool_Settings.SticksSettings.CurrentSticks.Clear();

            // Sticks are refilled with the selected class's student names, or with "Student 1"
            // through "Student 25" when no class is selected.
            var activeClass = ClassesManager.GetSelectedClass();
            if (activeClass != null)
            {
                Tool_Settings.SticksSettings.CurrentSticks.AddRange(activeClass.Students.Select(s => s.Name));
            }
            else
            {
                Console.WriteLine("No active class selected! Using default 25 students.");
                Tool_Settings.SticksSettings.CurrentSticks.AddRange(Enumerable.Range(1, 25).Select(i => $"Student {i}"));
            }

            // The view is rebuilt on the UI thread, because the timer callback runs on a pool
            // thread. It only re-navigates when the tools room is currently shown, which is
            // checked by comparing the enum names as strings.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (NavigationManager.CurrentRoomState.ToString() == NavigationManager.CurrentRoomBank.Tools_Use.ToString())
                {
                    NavigationManager.NavigateViews(new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use);
                }
            });
        }

        // The class switch runs after any tool reset, so ResetSticks runs once the new class is
        // selected. If the target id is not found, the current class stays unchanged.
        if (routine.ChangeClassTo != null)
        {
            var classToSwitch = ClassesManager.GetClassById(routine.ChangeClassTo.Id);

            if (classToSwitch != null)
            {
                ClassesManager.SelectClass(classToSwitch.Id);
                Tool_Settings.SticksSettings.ResetSticks();
            }
        }
    }
}
