/*
 * Counts elapsed seconds into the shared TimeLostSettings.CurrentTimeLost while this view is
 * shown, then navigates back after a second click. Attaching to the visual tree resets the state
 * and calls ClickAction at once, which starts a one-second DispatcherTimer, plays the bad sound
 * and flashes red. The next click or back-button press stops the timer, plays the good sound,
 * flashes green and posts a delayed back navigation. The string _isCounting moves from "starting"
 * to "counting" to "navigatingBack", and further clicks do nothing until the view is attached
 * again.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using System;
using System.Threading.Tasks;

namespace eldaTor
{
    public partial class TimeLostView : UserControl
    {
        private DispatcherTimer? _timer;

        /// <summary>
        /// Only "starting" and "counting" make ClickAction act; "navigatingBack" turns it into a
        /// no-op.
        /// </summary>
        private string _isCounting = "starting";

        /// <summary>
        /// Seconds since the last reminder sound. Only a reminder resets it, so it carries over
        /// when the view is attached again.
        /// </summary>
        private int _warningTimer = 0;

        private readonly IBrush _normalTint = new SolidColorBrush(Color.Parse("#30F1C9C9"));
        private readonly IBrush _redFlashTint = new SolidColorBrush(Color.Parse("#AAE35B5B"));
        private readonly IBrush _greenFlashTint = new SolidColorBrush(Color.Parse("#AA5BE37D"));

        private System.Threading.CancellationTokenSource? _navigationCancellationTokenSource;

        public TimeLostView()
        {
            InitializeComponent();
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            TimeLostLabel.Content = FormatTime(TimeLostSettings.CurrentTimeLost);

            BackgroundTint.Background = _normalTint;

            // Reset state in case view stays alive
            _isCounting = "starting";

            // Counting begins as soon as the view appears, so the user's first click already stops
            // it.
            ClickAction();
        }

        private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Presses that come from a Button are left to OnBackButtonClick, so one press does not
            // advance the state twice.
            if (e.Source is Button) return;
            ClickAction();
        }

        public void ClickAction()
        {
            if (_isCounting == "starting")
            {
                _isCounting = "counting";
                StartTimer();
                _ = TriggerRedAnimationAsync();
            }
            else if (_isCounting == "counting")
            {
                _isCounting = "navigatingBack";
                _ = StopTimerAsync();
                _ = TriggerGreenAnimationAsync();
            }
        }

        private void StartTimer()
        {
            // Detaches any earlier timer first, so two timers never tick into the same counter.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= TimerTick;
                _timer = null;
            }

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

           _timer.Tick += TimerTick;
            _timer.Start();

            SoundManager.Instance.PlaySound(TimeLostSettings.BadSound.ToString(), 1f);
        }

        private void TimerTick(object? sender, EventArgs e)
        {
            // Ignores a tick that arrives after the state has left "counting".
            if (_isCounting != "counting") return;

            TimeLostSettings.CurrentTimeLost++;
            _warningTimer++;

            if(TimeLostSettings.TickingSound == "On")
            {
                SoundManager.Instance.PlaySound("timerClick", 1f);
            }

            // Options without a mapping give -1, which _warningTimer never reaches because it
            // counts up from 0, so no reminder plays.
            int reminderIntervalSeconds = TimeLostSettings.RemindAlert switch
            {
                TimeLostSettings.RemindAlertOptions._1Minute => 60,
                TimeLostSettings.RemindAlertOptions._15Seconds => 15,
                TimeLostSettings.RemindAlertOptions._30Seconds => 30,
                _ => -1
            };

            // With 15 seconds, the warning plays at 15, 30 and 45 elapsed seconds, because the
            // counter resets to 0 after each one.
            if (_warningTimer == reminderIntervalSeconds)
            {
                SoundManager.Instance.PlaySound("timelost_warning", 1f);
                _warningTimer = 0;
            }


            TimeLostLabel.Content = FormatTime(TimeLostSettings.CurrentTimeLost);
        }


        /// <summary>
        /// 59 gives "59", 125 gives "2:05".
        /// </summary>
        private string FormatTime(int totalSeconds)
        {
            if (totalSeconds < 60)
            {
                return $"{totalSeconds}"; // Just seconds
            }
            else
            {
                int minutes = totalSeconds / 60;
                int seconds = totalSeconds % 60;
                return $"{minutes}:{seconds:D2}"; // Add leading zero to seconds
            }
        }

        private async Task StopTimerAsync()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= TimerTick;
                _timer = null;
            }

            SoundManager.Instance.PlaySound(TimeLostSettings.GoodSound.ToString(), 1f);

            // The view stays visible for one more second so the green flash and good sound are
            // seen and heard before leaving.
            StartDelayedNavigation();

            await Task.CompletedTask;
        }

        private void StartDelayedNavigation()
        {
            // Cancels any pending navigation, so only the newest one fires.
            _navigationCancellationTokenSource?.Cancel();
            _navigationCancellationTokenSource = new System.Threading.CancellationTokenSource();
            var token = _navigationCancellationTokenSource.Token;

            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await Task.Delay(1000, token);
                    NavigationManager.NavigateBackAsync(false);
                }
                catch (TaskCanceledException)
                {
                }
            });
        }

        /// <summary>
        /// The red tint lasts 500 ms and the green tint in TriggerGreenAnimationAsync lasts 700 ms,
        /// then each returns to the normal tint.
        /// </summary>
        private async Task TriggerRedAnimationAsync()
        {
            BackgroundTint.Background = _redFlashTint;
            await Task.Delay(500);
            BackgroundTint.Background = _normalTint;

        }

        private async Task TriggerGreenAnimationAsync()
        {
            BackgroundTint.Background = _greenFlashTint;

            await Task.Delay(700);
            BackgroundTint.Background = _normalTint;
        }

        /// <summary>
        /// While counting, this stops the timer and leads back; in other states ClickAction ignores
        /// it.
        /// </summary>
        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            ClickAction();
        }
    }
}
