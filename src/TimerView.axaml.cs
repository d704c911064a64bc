/*
 * Runs a countdown timer that can instead act as a stopwatch, driven by taps and press-and-hold on
 * the view. Attaching the view either resumes a countdown already in progress or enters a short
 * wait mode. Taps during the wait add time and restart the wait, and when the wait ends the
 * countdown or stopwatch starts. Holding the pointer ramps a preset in 5-minute steps, and
 * releasing it arms a one-second wait before the countdown. The methods share _mode, _timeLeft and
 * _initialTotalSeconds, and each async loop or delay has its own CancellationTokenSource, which is
 * cancelled before a new one is made.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Input;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;

namespace eldaTor;

public partial class TimerView : UserControl
{
    /// <summary>
    /// Current state of the view; OnUserClick branches on it, and StopwatchLoop keeps running only
    /// while it is StopwatchRunning.
    /// </summary>
    private TimerMode _mode;
    /// <summary>
    /// Set by presets, raised by AddTimeIncrement and lowered by one each second in TimerLoop.
    /// </summary>
    private int _timeLeft;          // seconds
    /// <summary>
    /// Zero means no total has been captured yet, so StartTimerRunning takes the current _timeLeft
    /// as the full bar; it also picks the mm:ss label format once it reaches 600.
    /// </summary>
    private int _initialTotalSeconds; // Stores max time for the bar
    private CancellationTokenSource? _timerCancel;
    private CancellationTokenSource? _pointerHoldCts;
    /// <summary>
    /// Written on a thread-pool thread after 500 ms of holding; read on release to tell a hold from
    /// a tap.
    /// </summary>
    private bool _pointerRampActive;

    // STOPWATCH DATA
    private int _stopwatchSeconds;
    private CancellationTokenSource? _stopwatchCancel;

    // TIMER WAIT
    private CancellationTokenSource? _waitCancel;
    /// <summary>
    /// Latch so OnBackButtonClick starts navigation at most once; nothing here sets it back to
    /// false.
    /// </summary>
    private bool _hasNavigatedBack;

    /// <summary>
    /// When Off, an attach that does not resume a countdown enters no wait at all.
    /// </summary>
    public SpeechTimerOptions _speechTimer;
    /// <summary>
    /// Stays false for the first 2 s after each attach; while false, milestone and countdown sounds
    /// are skipped.
    /// </summary>
    private bool _canPlayAlerts;

    /// <summary>
    /// When true, the timer wait lasts 2 s instead of 1 s.
    /// </summary>
    public bool ExtraWait;

    private int _timerStartTime;

    /// <summary>
    /// Wait modes and a frozen stopwatch count as not running; a running mode also needs a live,
    /// uncancelled token source.
    /// </summary>
    public bool IsTimeRunning =>
        (_mode == TimerMode.TimerRunning
            && _timeLeft > 0
            && _timerCancel != null
            && !_timerCancel.IsCancellationRequested)
        || (_mode == TimerMode.StopwatchRunning
            && _stopwatchCancel != null
            && !_stopwatchCancel.IsCancellationRequested);

    public TimerView()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Either resumes a countdown that has a captured total, or chooses the timer or stopwatch wait
    /// based on TimerSettings.StopWatch.
    /// </summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        _canPlayAlerts = false;
        _ = EnableAlertsAfterDelay();

        if (_mode == TimerMode.TimerRunning && _timeLeft > 0 && _initialTotalSeconds > 0)
        {
            TimerLabel.Foreground = new SolidColorBrush(Colors.Black);
            TimerLabel.Text = TimeSpan.FromSeconds(_timeLeft)
                .ToString(_initialTotalSeconds >= 600 ? @"mm\:ss" : @"m\:ss");

            // For example, 45 s left of a 60 s total gives a bar value of 75.
            TimerProgressBar.Value = ((double)_timeLeft / _initialTotalSeconds) * 100;

            // Starts a new loop only when none is live, so re-attaching does not run two loops on
            // the same fields.
            if (_timerCancel == null || _timerCancel.IsCancellationRequested)
            {
                _timerCancel = new CancellationTokenSource();
                TimerLoop(_timerCancel.Token);
            }
        }
        else
        {
            if (_speechTimer != SpeechTimerOptions.Off)
            {
                if (TimerSettings.StopWatch == TimerSettings.StopWatchOptions.Off)
                {
                    EnterTimerWait();
                    // EnterTimerWait returns at its first await, so this increment lands during
                    // the wait; on a fresh view with a 30 s increment the label shows 0:30.
                    AddTimeIncrement();
                }
                else
                {
                    EnterStopwatchWait();
                }
            }
        }
    }
    private async Task EnableAlertsAfterDelay()
    {
        await Task.Delay(2000);
        _canPlayAlerts = true;
    }
    /// <summary>
    /// Gives callers the same behaviour as a release that did not reach the hold ramp.
    /// </summary>
    public void ClickAction()
    {
        OnUserClick();
    }
    public void StartSpeechTimer(SpeechTimerOptions option)
    {
        _speechTimer = option;

        // Unlisted options fall back to 30 s; the countdown starts at once, without a wait.
        _timeLeft = option switch
        {
            SpeechTimerOptions.Seconds30 => 30,
            SpeechTimerOptions.Minute1 => 60,
            SpeechTimerOptions.Minutes2 => 120,
            SpeechTimerOptions.Minutes3 => 180,
            SpeechTimerOptions.Minutes4 => 240,
            SpeechTimerOptions.Minutes5 => 300,
            SpeechTimerOptions.Minutes10 => 600,
            _ => 30
        };

        StartTimerRunning();
    }

    public void StartWatchTimer(int seconds)
    {
        // A value of zero or less becomes 30 in StartTimerRunning.
        _timeLeft = seconds;
        StartTimerRunning();
    }

    private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // If the Back button is under the pointer, do not change timer state.
        if (e.Source is Button)
            return;

        // Capturing makes sure the release reaches this view even if the pointer leaves it.
        e.Pointer.Capture(this);
        StartPointerHoldRamp();
    }

    private void OnViewPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Let Back button clicks pass through untouched.
        if (e.Source is Button)
            return;

        if (e.Pointer.Captured == this)
            e.Pointer.Capture(null);

        // Read before clearing, so a hold that reached the ramp arms the one-second wait and is
        // not also handled as a tap.
        var wasRamping = _pointerRampActive;
        _pointerRampActive = false;
        StopPointerHoldRamp();

        if (wasRamping)
            StartOneSecondArmedWait();
        else
            OnUserClick();
    }

    private void OnUserClick()
    {
        // In TimerWait each tap adds one increment and restarts the wait, so fast taps keep adding
        // time; a tap during a running countdown or on a frozen stopwatch leaves the view.
        switch (_mode)
        {
            case TimerMode.TimerWait:
                AddTimeIncrement();
                RestartTimerWait();
                break;

            case TimerMode.TimerRunning:
                OnBackButtonClick(null, null);
                break;

            case TimerMode.StopwatchWait:
                RestartStopwatchWait();
                break;

            case TimerMode.StopwatchRunning:
                FreezeStopwatch();
                break;

            case TimerMode.StopwatchFrozen:
                OnBackButtonClick(null, null);
                break;
        }
    }

    //Timer and Stopwatch Wait

    private async void EnterTimerWait()
    {
        TimerLabel.Foreground = new SolidColorBrush(Color.Parse("#222222"));

        // Cancelling the previous wait means only the newest delay can start the countdown.
        _waitCancel?.Cancel();
        _waitCancel = new CancellationTokenSource();
        var token = _waitCancel.Token;

        _mode = TimerMode.TimerWait;

        SoundManager.Instance.PlaySound("timer_action");

        _ = TriggerBounceAnimation();

        try
        {
            if (!ExtraWait)
            {
                await Task.Delay(1000, token);
            }
            else
            {
                await Task.Delay(2000, token);
            }

            // A cancelled delay normally throws and is caught below; this check covers a cancel
            // that arrives right as the delay completes.
            if (!token.IsCancellationRequested)
                StartTimerRunning();
        }
        catch (TaskCanceledException) { }
    }

    private void RestartTimerWait()
    {
        _waitCancel?.Cancel();
        EnterTimerWait();
    }

    private void StartTimerRunning()
    {
        TimerLabel.Foreground = new SolidColorBrush(Colors.Black);
        _mode = TimerMode.TimerRunning;

        // A countdown is never started from zero; it falls back to 30 s.
        if (_timeLeft <= 0)
            _timeLeft = 30;

        if (_initialTotalSeconds == 0)
            _initialTotalSeconds = _timeLeft;

        // The old TimerLoop sees its cancelled token at its next 16 ms check and returns without
        // playing the end sound.
        _timerCancel?.Cancel();
        _timerCancel = new CancellationTokenSource();
        var token = _timerCancel.Token;

        TimerProgressBar.Maximum = 100;
        TimerProgressBar.Value = ((double)_timeLeft / _initialTotalSeconds) * 100;

        TimerLoop(token);
    }

    /// <summary>
    /// Each outer pass is one second: the label is set, then the bar is moved from the current
    /// percentage toward the next in 16 ms steps (63 delays, about 1 s), then one second is taken
    /// off.
    /// </summary>
    private async Task TimerLoop(CancellationToken token)
    {
        while (_timeLeft > 0)
        {
            // Update Text
            TimerLabel.Text = TimeSpan.FromSeconds(_timeLeft)
                .ToString(_initialTotalSeconds >= 600 ? @"mm\:ss" : @"m\:ss");

            // Example: with a total of 60 and 45 left, currentPct is 75 and nextPct is about
            // 73.33, so the bar slides down by about 1.67 over the second.
            double currentPct = Math.Clamp((double)_timeLeft / _initialTotalSeconds * 100, 0, 100);
            double nextPct = Math.Clamp((double)(_timeLeft - 1) / _initialTotalSeconds * 100, 0, 100);

            // Ensure we start exactly at current tick
            TimerProgressBar.Value = currentPct;

            int ms = 0;
            while (ms < 1000)
            {
                // On cancel the loop returns here or through the exception from Task.Delay,
                // skipping the end sound and navigation.
                if (token.IsCancellationRequested) return;

                double alpha = ms / 1000.0;

                TimerProgressBar.Value = currentPct + (nextPct - currentPct) * alpha;

                await Task.Delay(16, token);
                ms += 16;
            }

            _timeLeft--;

            // Milestone sounds need VoiceAlerts On and at least 2 s since the view was attached.
            // The 10-second cue plays only when VocalCountdown is Off, because when it is On the
            // per-second countdown below covers it.
            if (TimerSettings.VoiceAlerts == TimerSettings.VoiceAlertsOptions.On && _canPlayAlerts)
            {
                if (_timeLeft == 10 && TimerSettings.VocalCountdown != TimerSettings.VocalCountdownOptions.On)
                    SoundManager.Instance.PlaySound("10_sec_r");

                if (_timeLeft == 30)
                    SoundManager.Instance.PlaySound("30_sec_r");

                if (_timeLeft == 60)
                    SoundManager.Instance.PlaySound("1_min_r");

                if (_timeLeft == 300)
                    SoundManager.Instance.PlaySound("5_min_r");
            }

            if (_mode != TimerMode.StopwatchRunning &&
                _mode != TimerMode.StopwatchWait &&
                _mode != TimerMode.StopwatchFrozen &&
                TimerSettings.VocalCountdown == TimerSettings.VocalCountdownOptions.On
                && _canPlayAlerts
                && _timeLeft <= 11 && _timeLeft >= 1)
            {
                // At 11 a silent sound plays, then 10 through 1 map to clips such as countdown3
                // when 3 s are left.
                string soundId = _timeLeft == 11
                    ? "silentsound"
                    : $"countdown{_timeLeft}";

                SoundManager.Instance.PlaySound(soundId);
            }
        }

        // After a normal finish the bar is emptied, the sound named by TimerSettings.Sound plays,
        // the total is cleared, and the view navigates back.
        TimerProgressBar.Value = 0;
        SoundManager.Instance.PlaySound(TimerSettings.Sound.ToString());
        _initialTotalSeconds = 0;
        OnBackButtonClick(null, null);
    }
    /// <summary>
    /// Stops the countdown and any pending wait and shows the preset, but starts no delay, so
    /// nothing runs until the hold is released and a wait is armed.
    /// </summary>
    public void PresetFromHold(int seconds)
    {
        _timerCancel?.Cancel();
        _waitCancel?.Cancel();

        _mode = TimerMode.TimerWait;

        _timeLeft = seconds;
        // Cleared so the next StartTimerRunning treats this preset as a full bar.
        _initialTotalSeconds = 0;

        TimerLabel.Foreground = new SolidColorBrush(Color.Parse("#222222"));
        // Labels at 600 s or more use the wider mm:ss format and a smaller font.
        if (_timeLeft >= 600)
        {
            TimerLabel.FontSize = 200;
            TimerLabel.Text = TimeSpan.FromSeconds(_timeLeft).ToString(@"mm\:ss");
        }
        else
        {
            TimerLabel.FontSize = 220;
            TimerLabel.Text = TimeSpan.FromSeconds(_timeLeft).ToString(@"m\:ss");
        }

        TimerProgressBar.Maximum = 100;
        TimerProgressBar.Value = 100;
    }

    /// <summary>
    /// Used after a hold is released; unlike EnterTimerWait it plays no sound or bounce and always
    /// waits exactly 1 s.
    /// </summary>
    public async void StartOneSecondArmedWait()
    {
        _waitCancel?.Cancel();
        _waitCancel = new CancellationTokenSource();
        var token = _waitCancel.Token;

        _mode = TimerMode.TimerWait;

        try
        {
            await Task.Delay(1000, token);

            if (token.IsCancellationRequested)
                return;

            // Calls StartTimerRunning through the UI dispatcher because it updates controls.
            await Dispatcher.UIThread.InvokeAsync(StartTimerRunning);
        }
        catch (TaskCanceledException) { }
    }

    private async void EnterStopwatchWait()
    {
        TimerLabel.Foreground = new SolidColorBrush(Color.Parse("#333333"));

        _waitCancel?.Cancel();
        _waitCancel = new CancellationTokenSource();
        var token = _waitCancel.Token;

        _mode = TimerMode.StopwatchWait;

        SoundManager.Instance.PlaySound("timer_action");

        _ = TriggerBounceAnimation();

        try
        {
            await Task.Delay(1000, token);
            if (!token.IsCancellationRequested)
                StartStopwatchRunning();
        }
        catch (TaskCanceledException) { }
    }

    private void RestartStopwatchWait()
    {
        _waitCancel?.Cancel();
        EnterStopwatchWait();
    }

    // Stopwatch

    private void StartStopwatchRunning()
    {
        TimerLabel.Foreground = new SolidColorBrush(Colors.Black);
        _mode = TimerMode.StopwatchRunning;
        // Starts at 1, so the first frame after the 1 s wait reads 0:01 and the wait counts as
        // elapsed time.
        _stopwatchSeconds = 1;

        _stopwatchCancel?.Cancel();
        _stopwatchCancel = new CancellationTokenSource();
        var token = _stopwatchCancel.Token;

        StopwatchLoop(token);
    }

    /// <summary>
    /// Adds whole seconds from _stopwatchSeconds to the sub-second time from a Stopwatch and
    /// redraws every 10 ms; e.g. 5 s counted plus 420 ms gives 5420 ms, shown as 0:05.
    /// </summary>
    private async Task StopwatchLoop(CancellationToken token)
    {
        var stopwatch = Stopwatch.StartNew();
        while (_mode == TimerMode.StopwatchRunning)
        {
            long elapsedMs = _stopwatchSeconds * 1000 + stopwatch.ElapsedMilliseconds;
            string text = TimeSpan.FromMilliseconds(elapsedMs).ToString(@"m\:ss");

            TimerLabel.Text = text;

            await Task.Delay(10, token);

            if (token.IsCancellationRequested)
                return;

            // When a full second has passed, it is moved into the counter and the Stopwatch
            // restarts from zero.
            if (stopwatch.ElapsedMilliseconds >= 1000)
            {
                _stopwatchSeconds++;
                stopwatch.Restart();
            }
        }
    }

    /// <summary>
    /// The mode change ends StopwatchLoop and the cancel stops its pending delay; the label keeps
    /// the last time shown.
    /// </summary>
    private void FreezeStopwatch()
    {
        TimerLabel.Foreground = new SolidColorBrush(Color.Parse("#333333"));
        _mode = TimerMode.StopwatchFrozen;
        _stopwatchCancel?.Cancel();
    }

    private void AddTimeIncrement()
    {
        // Settings not listed here add nothing, but the label is still redrawn below.
        switch (TimerSettings.Increment)
        {
            case TimerSettings.IncrementOptions._10Seconds:
                _timeLeft += 10;
                break;
            case TimerSettings.IncrementOptions._30Seconds:
                _timeLeft += 30;
                break;
            case TimerSettings.IncrementOptions._5Seconds:
                _timeLeft += 5;
                break;
            case TimerSettings.IncrementOptions._15Seconds:
                _timeLeft += 15;
                break;
            case TimerSettings.IncrementOptions._1Second:
                _timeLeft += 1;
                break;
            case TimerSettings.IncrementOptions._1Minute:
                _timeLeft += 60;
                break;
            case TimerSettings.IncrementOptions._5Minutes:
                _timeLeft += 300;
                break;
        }

        if (_timeLeft > 0)
        {
            if (_timeLeft >= 600)
            {
                TimerLabel.FontSize = 200;
                TimerLabel.Text = TimeSpan.FromSeconds(_timeLeft).ToString(@"mm\:ss");
            }
            else
            {
                TimerLabel.FontSize = 220;
                TimerLabel.Text = TimeSpan.FromSeconds(_timeLeft).ToString(@"m\:ss");
            }
        }
    }
    private void StartPointerHoldRamp()
    {
        _pointerHoldCts?.Cancel();
        _pointerHoldCts = new CancellationTokenSource();
        var token = _pointerHoldCts.Token;
        _pointerRampActive = false;

        // After 500 ms of holding, the task sets a new preset every 750 ms as step times 300 s:
        // 5:00, 10:00, 15:00, and so on until release cancels it.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, token);

                // Set before the first preset, so a release right after 500 ms still counts as a
                // hold.
                _pointerRampActive = true;

                int step = 0;

                while (true)
                {
                    step++;
                    int seconds = step * 300;

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // PresetFromHold touches controls, so it is called through the UI
                        // dispatcher from this background task.
                        PresetFromHold(seconds);
                    });

                    await Task.Delay(750, token);
                }
            }
            catch (TaskCanceledException) { }
        });
    }

    private void StopPointerHoldRamp()
    {
        _pointerHoldCts?.Cancel();
        // Setting it to null lets the next press create a fresh source.
        _pointerHoldCts = null;
    }

    private async Task TriggerBounceAnimation()
    {
        // If the resource is missing or is not an Animation, the bounce is skipped.
        if (!Resources.TryGetResource("BounceAnimation", null, out var res) ||
            res is not Animation anim)
            return;

        await anim.RunAsync(TimerLabel);
    }

    private void OnBackButtonClick(object? sender, RoutedEventArgs? e)
    {
        // Acts only while the timer tool is the current room; it cancels the wait, countdown and
        // stopwatch loops before navigating.
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.timerTool)
        {
            if (_hasNavigatedBack) return;
            _hasNavigatedBack = true;

            _waitCancel?.Cancel();
            _timerCancel?.Cancel();
            _stopwatchCancel?.Cancel();

            _initialTotalSeconds = 0;

            // Navigation runs without being awaited; the latch above stops repeat calls from the
            // end of TimerLoop or from further taps.
            _ = NavigationManager.NavigateBackAsync();
        }
    }
}
