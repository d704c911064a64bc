/*
 * Turns microphone claps into shortcut actions. Start subscribes OnAudioRawReceived to
 * AudioInputManagerWindows' raw samples. That handler finds claps frame by frame, counts claps
 * that come close together, and calls TriggerDoubleClap or TriggerTripleClap, which pass the
 * slot's chosen ShortcutOptions to NavigateBasedOnShortcut. That method runs on the UI thread and
 * either opens the matching tool view, simulates a key or calls the current view's ClickAction.
 * Detection state is kept in static fields updated by OnAudioRawReceived.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using eldaTor.Views;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace eldaTor.Models;

public static class ClapManager
{
    /// <summary>
    /// The last accepted first press per shortcut, used only when ControllerDoublePress is On; an
    /// entry is removed after a successful second press.
    /// </summary>
    private static Dictionary<ShortcutsManager.ShortcutOptions, DateTime> _lastPressTimes = new();
    private static TimeSpan _doublePressThreshold = TimeSpan.FromMilliseconds(500); // Time window for double press
    /// <summary>
    /// Set to true by every clap trigger and again by several shortcut cases; nothing in this class
    /// sets it back to false.
    /// </summary>
    public static bool IsClapTriggered = false;

    private static CancellationTokenSource? _timerHoldCts;
    private static readonly TimeSpan TimerHoldStep = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Raised on the UI thread just before a clap navigates to a tool or runs a view's ClickAction.
    /// Arrow, space, B and W shortcuts never raise it.
    /// </summary>
    public static event Action? ClapTriggered;

    // Clap detection on the microphone's raw samples (mono float at 16 kHz from
    // AudioInputManagerWindows), cut into 10 ms frames. A clap is a frame far louder than the room
    // that has died away 80 ms later; claps less than _doublePressThreshold apart are counted
    // together, and two or three of them fire once that window has passed with no further clap.
    private const int SampleRate = 16000;
    /// <summary>
    /// 160 samples, one 10 ms frame.
    /// </summary>
    private const int FrameSamples = SampleRate / 100;
    /// <summary>
    /// 1280 samples: how long after a loud frame its decay is checked.
    /// </summary>
    private const int DecaySamples = SampleRate * 80 / 1000;
    /// <summary>
    /// The peak absolute sample a frame needs, on the float scale of -1 to 1.
    /// </summary>
    private const float ClapPeak = 0.25f;
    /// <summary>
    /// The frame's average level must also reach eight times _roomLevel; with the starting room
    /// level of 0.005, that is 0.04.
    /// </summary>
    private const float ClapOverRoom = 8f;
    /// <summary>
    /// The decay frame must fall below 30% of the loud frame's average, e.g. under 0.03 after a
    /// frame averaging 0.1.
    /// </summary>
    private const float DecayRatio = 0.3f;
    private static bool _listening;
    /// <summary>
    /// The running count of samples seen, which is the clock for every position below; at 16 kHz a
    /// long does not overflow in practice.
    /// </summary>
    private static long _samplePos;
    /// <summary>
    /// The position of the loud frame awaiting its decay check, or -1 when there is none.
    /// </summary>
    private static long _candidatePos = -1;
    private static float _candidateLevel;
    /// <summary>
    /// The position of the last confirmed clap; _clapCount claps ending there are pending.
    /// </summary>
    private static long _lastClapPos;
    private static int _clapCount;
    /// <summary>
    /// The average absolute level of quiet frames, starting at 0.005.
    /// </summary>
    private static float _roomLevel = 0.005f;

    /// <summary>
    /// Listens only once a clap slot holds an action, so the microphone stays closed for users who
    /// never set one. Called at start-up and whenever a clap slot is chosen.
    /// </summary>
    public static void Start()
    {
        // A second call while already listening, or a call with both clap slots set to None,
        // returns without touching the microphone.
        if (_listening || (ShortcutsManager.DoubleClapShortcut == ShortcutsManager.ShortcutOptions.None &&
            ShortcutsManager.TripleClapShortcut == ShortcutsManager.ShortcutOptions.None)) return;
        _listening = true;
        AudioInputManagerWindows.AudioRawReceived += OnAudioRawReceived;
        AudioInputManagerWindows.Start();
    }

    public static void Stop()
    {
        // Cancels any timer hold ramp. Only the subscription and _listening are reset here; the
        // capture started through AudioInputManagerWindows.Start keeps its own state.
        StopTimerHoldRamp();
        AudioInputManagerWindows.AudioRawReceived -= OnAudioRawReceived;
        _listening = false;
    }

    internal static void OnAudioRawReceived(float[] samples)
    {
        // The double-press window in samples: 0.5 s × 16000 = 8000.
        long window = (long)(_doublePressThreshold.TotalSeconds * SampleRate);
        for (int i = 0; i < samples.Length; i += FrameSamples)
        {
            // The last frame of a buffer may be shorter than 160 samples, but n is never 0 because
            // i < samples.Length. Positions carry over between buffers, so a clap split across two
            // buffers is still timed.
            int n = Math.Min(FrameSamples, samples.Length - i);
            float peak = 0f, sum = 0f;
            for (int j = i; j < i + n; j++)
            {
                float a = Math.Abs(samples[j]);
                sum += a;
                if (a > peak) peak = a;
            }
            float level = sum / n;
            // From here _samplePos marks the end of this frame.
            _samplePos += n;

            // While a candidate waits, every frame within 1280 samples of it is skipped entirely,
            // so the room level update and the firing check pause for those 80 ms.
            if (_candidatePos >= 0)
            {
                // A sharp sound has died away by now; a voice or music is still loud.
                if (_samplePos - _candidatePos < DecaySamples) continue;
                // A candidate averaging 0.1 is confirmed if the frame 1280 samples later averages
                // under 0.03; otherwise it is dropped and not counted.
                if (level < _candidateLevel * DecayRatio)
                {
                    // A clap within 8000 samples of the previous one adds to the count; otherwise
                    // the count starts again at 1. Claps at 16000, 20000 and 26000 count 1, 2 and
                    // 3.
                    _clapCount = _clapCount > 0 && _candidatePos - _lastClapPos <= window ? _clapCount + 1 : 1;
                    _lastClapPos = _candidatePos;
                }
                // The candidate is cleared either way, and this same frame may then become a new
                // candidate below.
                _candidatePos = -1;
            }

            if (peak >= ClapPeak && level >= _roomLevel * ClapOverRoom)
            {
                // Loud frames never feed _roomLevel, so claps do not raise the bar for later
                // claps.
                _candidatePos = _samplePos;
                _candidateLevel = level;
                continue;
            }

            // The room level follows the quiet frames slowly, so steady noise raises the bar.
            _roomLevel += (level - _roomLevel) * 0.02f;

            // Fires once more than 8000 samples have passed since the last clap. With claps ending
            // at 26000, a count of 3 fires the triple action in the first frame past 34000 that is
            // neither waiting on a candidate nor becoming one. Counts of 1, or above 3, are
            // dropped with no action.
            if (_clapCount > 0 && _samplePos - _lastClapPos > window)
            {
                if (_clapCount == 2) TriggerDoubleClap();
                else if (_clapCount == 3) TriggerTripleClap();
                _clapCount = 0;
            }
        }
    }

    /// <summary>
    /// Can be called directly as well as from detection; either way it sets IsClapTriggered and
    /// hands the double-clap slot to NavigateBasedOnShortcut.
    /// </summary>
    public static void TriggerDoubleClap()
    {
        IsClapTriggered = true;
        NavigateBasedOnShortcut(ShortcutsManager.DoubleClapShortcut);
    }

    public static void TriggerTripleClap()
    {
        IsClapTriggered = true;
        NavigateBasedOnShortcut(ShortcutsManager.TripleClapShortcut);
    }
    /// <summary>
    /// All the work is posted to the UI thread, so it runs after this method returns and the views
    /// are created there. The switch chooses a new view only when the current view is of another
    /// type. Otherwise nextView stays null and the shortcut falls through to the current view's
    /// ClickAction.
    /// </summary>
    public static void NavigateBasedOnShortcut(ShortcutsManager.ShortcutOptions shortcut)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var currentView = NavigationManager.GetCurrentView();
            // Stays MainMenu for key shortcuts and when the tool is already open.
            var currentRoom = NavigationManager.CurrentRoomBank.MainMenu;  // Default room
            UserControl? nextView = null;

            switch (shortcut)
            {
                case ShortcutsManager.ShortcutOptions.Bell:
                    if (currentView is not BellView)
                    {
                        nextView = new BellView();
                        currentRoom = NavigationManager.CurrentRoomBank.bellTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Timer:
                    if (currentView is not TimerView)
                    {
                        nextView = new TimerView();
                        currentRoom = NavigationManager.CurrentRoomBank.timerTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Groups:
                    if (currentView is not GroupsView)
                    {
                        nextView = new GroupsView();
                        currentRoom = NavigationManager.CurrentRoomBank.groupsTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Sticks:
                    if (currentView is not SticksView)
                    {
                        nextView = new SticksView();
                        currentRoom = NavigationManager.CurrentRoomBank.sticksTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Tallies:
                    IsClapTriggered = true;
                    if (currentView is not TalliesView)
                    {
                        nextView = new TalliesView();
                        currentRoom = NavigationManager.CurrentRoomBank.talliesTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Notes:
                    if (currentView is not NotesView)
                    {
                        nextView = new NotesView();
                        currentRoom = NavigationManager.CurrentRoomBank.notesTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Coin:
                    if (currentView is not CoinView)
                    {
                        nextView = new CoinView();
                        currentRoom = NavigationManager.CurrentRoomBank.coinTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.TimeLost:
                    if (currentView is not TimeLostView)
                    {
                        nextView = new TimeLostView();
                        currentRoom = NavigationManager.CurrentRoomBank.timeLostTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Hearts:
                    if (currentView is not HeartsView)
                    {
                        nextView = new HeartsView();
                        currentRoom = NavigationManager.CurrentRoomBank.heartsTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.NoiseMeter:
                    if (currentView is not NoiseMeterView)
                    {
                        nextView = new NoiseMeterView();
                        currentRoom = NavigationManager.CurrentRoomBank.noiseMeterTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.MusicBox:
                    IsClapTriggered = true;
                    if (currentView is not MusicBoxView)
                    {
                        nextView = new MusicBoxView();
                        currentRoom = NavigationManager.CurrentRoomBank.musicBoxTool;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Displays:
                    IsClapTriggered = true;
                    if (currentView is not DisplayView)
                    {
                        nextView = new DisplayView(false);
                        currentRoom = NavigationManager.CurrentRoomBank.displayTool;
                    }
                    break;
                case ShortcutsManager.ShortcutOptions.Transition:
                    IsClapTriggered = true;
                    if (currentView is not TransitionsView)
                    {
                        nextView = new TransitionsView();
                        currentRoom = NavigationManager.CurrentRoomBank.TransitionTool;
                    }
                    break;
                case ShortcutsManager.ShortcutOptions.BrainBreaks:
                    IsClapTriggered = true;
                    if (currentView is not BrainBreakView)
                    {
                        nextView = new BrainBreakView();
                        currentRoom = NavigationManager.CurrentRoomBank.BrainBreaksTool;
                    }
                    break;
                case ShortcutsManager.ShortcutOptions.Clock:
                    IsClapTriggered = true;
                    if (currentView is not DisplayClockRoutinesView)
                    {
                        nextView = new DisplayClockRoutinesView();
                        currentRoom = NavigationManager.CurrentRoomBank.displayScreenTool;
                    }
                    break;
                    
                // Handle other key presses
                case ShortcutsManager.ShortcutOptions.LeftArrowKey:
                    // The key is sent at once, before any room check below, so it is sent
                    // whichever screen is shown.
                    KeyboardSimulator.SimulateKeyPress(KeyboardSimulator.VK_LEFT);
                    break;
                case ShortcutsManager.ShortcutOptions.RightArrowKey:
                    KeyboardSimulator.SimulateKeyPress(KeyboardSimulator.VK_RIGHT);
                    break;
                case ShortcutsManager.ShortcutOptions.SpaceBarKey:
                    KeyboardSimulator.SimulateKeyPress(KeyboardSimulator.VK_SPACE);
                    break;
                case ShortcutsManager.ShortcutOptions.BKey:
                    KeyboardSimulator.SimulateKeyPress(KeyboardSimulator.VK_B);
                    break;
                case ShortcutsManager.ShortcutOptions.WKey:
                    KeyboardSimulator.SimulateKeyPress(KeyboardSimulator.VK_W);
                    break;

                case ShortcutsManager.ShortcutOptions.VolumeUp:
                case ShortcutsManager.ShortcutOptions.VolumeDown:
                // These choose no view and send no key; the volume ones reach ClickAction further
                // down.
                case ShortcutsManager.ShortcutOptions.None:
                    break;

                default:
                    // A shortcut value with no case here only logs and stops.
                    Console.WriteLine("Shortcut not assigned to a view.");
                    return;
            }

            if (shortcut == ShortcutsManager.ShortcutOptions.None)
                return;

            // Volume shortcuts count as key shortcuts, so they never navigate, yet unlike the
            // simulated keys they still reach ClickAction below.
            bool isKeyShortcut = shortcut == ShortcutsManager.ShortcutOptions.SpaceBarKey ||
                shortcut == ShortcutsManager.ShortcutOptions.LeftArrowKey ||
                shortcut == ShortcutsManager.ShortcutOptions.VolumeDown ||
                shortcut == ShortcutsManager.ShortcutOptions.VolumeUp ||
                shortcut == ShortcutsManager.ShortcutOptions.RightArrowKey ||
                shortcut == ShortcutsManager.ShortcutOptions.BKey ||
                shortcut == ShortcutsManager.ShortcutOptions.WKey;

            // A tool shortcut whose tool is already open goes straight to the tool's own action
            if (nextView != null || isKeyShortcut)
            {
                // A second press is asked for only when switching to a new tool with
                // ControllerDoublePress On. Presses at 0 and 300 ms navigate on the second press;
                // presses at 0 and 700 ms make the second one a new first press.
                if (nextView != null && currentView.GetType() != nextView.GetType() &&
                AppSettingsManager.AppSettings.ControllerDoublePress == AppSettingsManager.AppSettings.ControllerPressOptions.On)
                {
                    if (!_lastPressTimes.ContainsKey(shortcut))
                    {
                        _lastPressTimes[shortcut] = DateTime.UtcNow;
                        return; // Wait for second press
                    }
                    else
                    {
                        var lastPressTime = _lastPressTimes[shortcut];
                        if ((DateTime.UtcNow - lastPressTime) <= _doublePressThreshold)
                        {
                            _lastPressTimes.Remove(shortcut); // Successful double press
                        }
                        else
                        {
                            _lastPressTimes[shortcut] = DateTime.UtcNow; // Too late, treat as new first press
                            return;
                        }
                    }

                }


                // Navigation happens only from these rooms. Key shortcuts return here after their
                // key was already sent. From any other room, a chosen tool view is not shown and
                // the current view's ClickAction runs instead.
                if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.MainMenu ||
                    NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Tools_Use ||
                    NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.displayScreenTool ||
                    NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ControllerShortcuts ||
                    NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.timerTool)
                {
                    // Send Clap Sound Effect
                    if (!isKeyShortcut)
                    {
                        ClapTriggered?.Invoke();

                        // Perform navigation based on the shortcut
                        NavigationManager.NavigateViews(nextView!, currentRoom, false, true); // Navigate with transition
                    }
                    return;
                }
            }

            // If in tool view smart-restart the current tool if a shortcut is pressed
            var clickMethod = currentView.GetType().GetMethod("ClickAction");

            // Type.GetMethod by name finds only a public method named ClickAction, which is
            // invoked with no arguments.
            if (clickMethod != null)
            {
                // A simulated key press is the whole action; the tool is not restarted as well.
                if (isKeyShortcut &&
                    shortcut != ShortcutsManager.ShortcutOptions.VolumeUp &&
                    shortcut != ShortcutsManager.ShortcutOptions.VolumeDown)
                    return;

                // Raised before ClickAction runs, so handlers run before the view acts.
                ClapTriggered?.Invoke();

                clickMethod.Invoke(currentView, null);
            }
            else
            {
                // Reached on screens whose view has no public ClickAction, when no navigation took
                // place.
                DesktopOnlyMessage.ShowPlatformMessage("Shortcuts are not availble on this screen, please go to the Main Menu or Tools Menu.");
                return;
            }
        });
    }

    static void StartTimerHoldRamp()
    {
        _timerHoldCts?.Cancel();
        _timerHoldCts = new CancellationTokenSource();
        var token = _timerHoldCts.Token;

        Task.Run(async () =>
        {
            int step = 0;

            try
            {
                while (true)
                {
                    await Task.Delay(TimerHoldStep, token);
                    step++;
                    int seconds = step * 300;

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (NavigationManager.GetCurrentView() is TimerView tv)
                            tv.PresetFromHold(seconds);
                    });
                }
            }
            catch (TaskCanceledException) { /* expected on release */ }
        });
    }

    /// <summary>
    /// Cancels the ramp token if there is one, then always posts StartOneSecondArmedWait to the UI
    /// thread, which acts only when the current view is a TimerView.
    /// </summary>
    private static void StopTimerHoldRamp()
    {
        _timerHoldCts?.Cancel();
        _timerHoldCts = null;

        Dispatcher.UIThread.Post(() =>
        {
            if (NavigationManager.GetCurrentView() is TimerView tv)
                tv.StartOneSecondArmedWait();
        });
    }

}
