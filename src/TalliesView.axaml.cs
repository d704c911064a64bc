/*
 * Counts good and bad tallies kept in TalliesSettings, shows them in two labels and goes back to
 * the previous view 1.5 s after the last tally is recorded. In Both mode, ClickAction uses a
 * two-trigger scheme: the first call starts a 1.5 s timer that records a good tally when it
 * expires, and a second call before then cancels that timer and records a bad tally. On each tally
 * grid, a short left press adds a tally, a 500 ms hold resets the count and a right press takes
 * one away. Two token sources hold the pending tally timer and the pending navigation, and both
 * are cancelled on detach or on back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;

namespace eldaTor;

public partial class TalliesView : UserControl
{
    /// <summary>
    /// Pending Both-mode timer that turns a single trigger into a good tally; a second trigger, any
    /// recorded tally and detaching all cancel it.
    /// </summary>
    private CancellationTokenSource? _tallyActionCancellationTokenSource;
    /// <summary>
    /// Pending automatic navigation back; each new tally replaces it, so the 1.5 s wait restarts.
    /// </summary>
    private CancellationTokenSource? _navigationCancellationTokenSource;
    private bool _canTrigger = true;
    /// <summary>
    /// True when the next ClickAction in Both mode should start the timer rather than record a bad
    /// tally; every recorded tally sets it back to true.
    /// </summary>
    private bool _isFirstClick = true;

    public TalliesView()
    {
        InitializeComponent();
        ApplyModeLayout();
        UpdateTallyLabels();
        // Each grid gets its own hold timer and press state, captured by the handlers' closures.
        SetupHoldToReset(GoodTallyButton, ResetGoodTally);
        SetupHoldToReset(BadTallyButton, ResetBadTally);

        // The press that opened this view counts as the first trigger; clearing the flag keeps it
        // from being replayed when the view is built again.
        if (GamepadManager.IsGamepadTriggered)
        {
            ClickAction();
            GamepadManager.IsGamepadTriggered = false;
        }
    }

    /// <summary>
    /// In the single-kind modes the visible button spans both columns and the hidden one is parked
    /// in a one-column slot; in Both they take a column each.
    /// </summary>
    private void ApplyModeLayout()
    {
        switch (TalliesSettings.Mode)
        {
            case TalliesSettings.ModeOptions.GoodTalliesOnly:
                GoodTallyButton.IsVisible = true;
                BadTallyButton.IsVisible = false;
                Grid.SetColumn(GoodTallyButton, 0);
                Grid.SetColumnSpan(GoodTallyButton, 2);
                Grid.SetColumn(BadTallyButton, 1);
                Grid.SetColumnSpan(BadTallyButton, 1);
                break;
            case TalliesSettings.ModeOptions.BadTalliesOnly:
                GoodTallyButton.IsVisible = false;
                BadTallyButton.IsVisible = true;
                Grid.SetColumn(BadTallyButton, 0);
                Grid.SetColumnSpan(BadTallyButton, 2);
                Grid.SetColumn(GoodTallyButton, 0);
                Grid.SetColumnSpan(GoodTallyButton, 1);
                break;
            case TalliesSettings.ModeOptions.Both:
            default:
                GoodTallyButton.IsVisible = true;
                BadTallyButton.IsVisible = true;
                Grid.SetColumn(GoodTallyButton, 0);
                Grid.SetColumnSpan(GoodTallyButton, 1);
                Grid.SetColumn(BadTallyButton, 1);
                Grid.SetColumnSpan(BadTallyButton, 1);
                break;
        }
    }

    private void ResetGoodTally()
    {
        // A reset for the kind hidden by the current mode is ignored, matching the filter in
        // HandleLeftClick.
        if (TalliesSettings.Mode == TalliesSettings.ModeOptions.BadTalliesOnly) return;
        TalliesSettings.CurrentGoodTallies = 0;
        UpdateTallyLabels(GoodTallyLabel);
    }

    private void ResetBadTally()
    {
        if (TalliesSettings.Mode == TalliesSettings.ModeOptions.GoodTalliesOnly) return;
        TalliesSettings.CurrentBadTallies = 0;
        UpdateTallyLabels(BadTallyLabel);
    }

    private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var source = e.Source as Button;
    }

    /// <summary>
    /// Runs on the UI thread so timer callbacks can call it; both labels are rewritten from the
    /// settings each time, and only the given label, if any, is animated.
    /// </summary>
    private void UpdateTallyLabels(TextBlock? animatedLabel = null) =>
    Dispatcher.UIThread.InvokeAsync(() =>
    {
        GoodTallyLabel.Text =
            TalliesSettings.CurrentGoodTallies.ToString();

        BadTallyLabel.Text =
            TalliesSettings.CurrentBadTallies.ToString();

        if (animatedLabel is not null)
            TriggerAnimation(animatedLabel);
    });

    private void TriggerAnimation(TextBlock label)
    {
        // The "animate" style class stays on for 500 ms and is then removed by a one-shot timer.
        label.Classes.Add("animate");

        DispatcherTimer.RunOnce(() =>
        {
            label.Classes.Remove("animate");
        }, TimeSpan.FromMilliseconds(500));
    }

    public void ClickAction()
    {
        if (!_canTrigger) return;

        switch (TalliesSettings.Mode)
        {
            // In single-kind modes every trigger scores at once; any pending Both-mode timer is
            // cancelled and the first-click state is rearmed so nothing from that mode fires
            // later.
            case TalliesSettings.ModeOptions.GoodTalliesOnly:
                _tallyActionCancellationTokenSource?.Cancel();
                _isFirstClick = true;
                HandleLeftClick(isGoodTally: true);
                break;

            case TalliesSettings.ModeOptions.BadTalliesOnly:
                _tallyActionCancellationTokenSource?.Cancel();
                _isFirstClick = true;
                HandleLeftClick(isGoodTally: false);
                break;

            case TalliesSettings.ModeOptions.Both:
            default:
                // Example: a trigger at 0 s starts the timer; a second at 0.8 s cancels it and
                // records one bad tally; with no second trigger, a good tally is recorded at 1.5
                // s.
                if (_isFirstClick)
                {
                    _isFirstClick = false;
                    StartTallyTimer();
                }
                else
                {
                    _tallyActionCancellationTokenSource?.Cancel();
                    HandleLeftClick(isGoodTally: false);
                }
                break;
        }
    }

    private void StartTallyTimer()
    {
        if (TalliesSettings.Mode != TalliesSettings.ModeOptions.Both) return;

        // The old timer is cancelled before being replaced so only the newest one can record a
        // tally.
        _tallyActionCancellationTokenSource?.Cancel();
        _tallyActionCancellationTokenSource = new CancellationTokenSource();
        CancellationToken token = _tallyActionCancellationTokenSource.Token;

        // The delay runs on the UI thread, and the mode is checked again after it because it may
        // have changed in those 1.5 s.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await Task.Delay(1500, token);
                if (TalliesSettings.Mode == TalliesSettings.ModeOptions.Both)
                {
                    HandleLeftClick(isGoodTally: true);
                }
            }
            catch (TaskCanceledException)
            {
                // Timer was cancelled
            }
        });
    }

    /// <summary>
    /// Cancelling and disposing both delays stops them from scoring or navigating after the view is
    /// gone.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _tallyActionCancellationTokenSource?.Cancel();
        _tallyActionCancellationTokenSource?.Dispose();
        _tallyActionCancellationTokenSource = null;
        _navigationCancellationTokenSource?.Cancel();
        _navigationCancellationTokenSource?.Dispose();
        _navigationCancellationTokenSource = null;
    }

    private void SetupHoldToReset(Grid grid, Action resetAction)
    {
        var holdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        bool holdTriggered = false;
        DateTime pressTime = DateTime.MinValue;

        // Handlers are registered with handledEventsToo set, so they run even when a child has
        // already handled the event; a left press records its time and restarts the 500 ms hold
        // timer.
        grid.AddHandler(PointerPressedEvent, (sender, e) =>
        {
            if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;
            pressTime = DateTime.UtcNow;
            holdTriggered = false;
            holdTimer.Stop();
            holdTimer.Start();
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);

        grid.AddHandler(PointerReleasedEvent, (sender, e) =>
        {
            if (e.GetCurrentPoint(grid).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonReleased)
                return;
            holdTimer.Stop();

            // Example: press at 0 ms and release at 320 ms counts as a tap and adds a tally;
            // release at 600 ms does nothing, because the timer ticked at 500 ms, set
            // holdTriggered and ran the reset.
            if (pressTime != DateTime.MinValue && !holdTriggered && (DateTime.UtcNow - pressTime).TotalMilliseconds < 500)
            {
                if (grid == GoodTallyButton)
                    HandleLeftClick(isGoodTally: true);
                else if (grid == BadTallyButton)
                    HandleLeftClick(isGoodTally: false);
            }

            // Clearing the press state keeps a stray release without a matching press from
            // counting as a tap.
            holdTriggered = false;
            pressTime = DateTime.MinValue;
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);

        // If capture is lost mid-press, the timer is stopped and the state cleared, so neither a
        // reset nor a tap follows.
        grid.AddHandler(PointerCaptureLostEvent, (sender, e) =>
        {
            holdTimer.Stop();
            holdTriggered = false;
            pressTime = DateTime.MinValue;
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);

        holdTimer.Tick += (_, _) =>
        {
            holdTimer.Stop();
            holdTriggered = true;
            resetAction();
        };
    }

    /// <summary>
    /// Shared scoring path for taps, the Both-mode timer and single-kind triggers; the kind hidden
    /// by the current mode is ignored.
    /// </summary>
    private void HandleLeftClick(bool isGoodTally)
    {
        if (!_canTrigger) return;

        if (isGoodTally && TalliesSettings.Mode == TalliesSettings.ModeOptions.BadTalliesOnly)
            return;
        if (!isGoodTally && TalliesSettings.Mode == TalliesSettings.ModeOptions.GoodTalliesOnly)
            return;

        if (isGoodTally)
        {
            TalliesSettings.CurrentGoodTallies++;
            // The sound is looked up by the enum member's name; Off plays nothing.
            if (TalliesSettings.GoodSound != TalliesSettings.GoodSoundOptions.Off)
                SoundManager.Instance.PlaySound(TalliesSettings.GoodSound.ToString());
            UpdateTallyLabels(GoodTallyLabel);
        }
        else
        {
            TalliesSettings.CurrentBadTallies++;
            if (TalliesSettings.BadSound != TalliesSettings.BadSoundOptions.Off)
                SoundManager.Instance.PlaySound(TalliesSettings.BadSound.ToString());
            UpdateTallyLabels(BadTallyLabel);
        }

        // After scoring, the first-click state is rearmed, any pending timer is cancelled and the
        // navigation delay restarts, so quick repeated taps keep the view open.
        _isFirstClick = true;
        _tallyActionCancellationTokenSource?.Cancel();
        StartDelayedNavigation();
    }

    /// <summary>
    /// Only a right press is handled here: it takes one away but never below zero, while left
    /// presses pass on to the hold-to-reset handlers.
    /// </summary>
    private void OnGoodTallyClick(object? sender, PointerPressedEventArgs e)
    {
        if (TalliesSettings.Mode == TalliesSettings.ModeOptions.BadTalliesOnly) return;
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            if (TalliesSettings.CurrentGoodTallies > 0)
            {
                TalliesSettings.CurrentGoodTallies--;
                UpdateTallyLabels(GoodTallyLabel);
            }
            e.Handled = true;
        }
    }

    private void OnBadTallyClick(object? sender, PointerPressedEventArgs e)
    {
        if (TalliesSettings.Mode == TalliesSettings.ModeOptions.GoodTalliesOnly) return;
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            if (TalliesSettings.CurrentBadTallies > 0)
            {
                TalliesSettings.CurrentBadTallies--;
                UpdateTallyLabels(BadTallyLabel);
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Each call replaces the previous delay, so navigation happens 1.5 s after the most recent
    /// tally.
    /// </summary>
    private void StartDelayedNavigation()
    {
        _navigationCancellationTokenSource?.Cancel();
        _navigationCancellationTokenSource = new CancellationTokenSource();
        CancellationToken token = _navigationCancellationTokenSource.Token;

        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await Task.Delay(1500, token);
                NavigationManager.NavigateBackAsync();
            }
            catch (TaskCanceledException) { }
        });
    }

    /// <summary>
    /// Both pending delays are cancelled first so neither records a tally nor navigates again after
    /// this manual back.
    /// </summary>
    private void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        _tallyActionCancellationTokenSource?.Cancel();
        _navigationCancellationTokenSource?.Cancel();
        NavigationManager.NavigateBackAsync();
    }
}
