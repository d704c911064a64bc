/*
 * Shows a live microphone level meter and raises noise alerts when the level stays above a
 * user-set threshold. Audio level events store a clamped target. A background loop then calls
 * UpdateProgressBar on the UI thread about every 20 ms, easing the bar toward that target and
 * comparing it with the slider. Crossing the threshold starts HandleThresholdExceeded, which waits
 * out the configured buffer and plays any warning sounds before calling TriggerBadSound. A
 * 3-second red alert follows, and then the state resets. Attaching to the visual tree starts the
 * audio and the loop, and detaching cancels every pending wait and clears the alert flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using System;
using System.Threading.Tasks;
using System.Threading;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using MyNamespace;

namespace eldaTor
{
	public partial class NoiseMeterView : UserControl
	{
		/// <summary>
		/// Each token source is cancelled before being replaced, so a restarted loop or sequence
		/// never runs alongside a stale one.
		/// </summary>
		private CancellationTokenSource? _updateTaskCancellationTokenSource;
        private CancellationTokenSource? _warningCancellationTokenSource;
        private CancellationTokenSource? _badSoundCancellationTokenSource;
        /// <summary>
        /// Held for the whole buffered sequence and tried with a zero timeout, so the per-tick
        /// calls made while the level stays high are dropped rather than queued.
        /// </summary>
        private readonly SemaphoreSlim _thresholdSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Multiplied by 5 in UpdateProgressBar, giving a 10-point band: with a threshold of 60,
        /// the state only resets at 50 or below.
        /// </summary>
        private const float Hysteresis = 2.0f;
        private bool _isDetached;
        /// <summary>
        /// While set, UpdateProgressBar skips both the bar movement and the threshold checks.
        /// </summary>
        private bool _freezeProgressBar;
        /// <summary>
        /// Marks that a buffered sequence has already started for the current excursion above the
        /// threshold.
        /// </summary>
        private bool _thresholdExceeded;
        /// <summary>
        /// True during the 3-second bad-sound period; it blocks new sequences and keeps the red
        /// tint from being replaced.
        /// </summary>
        private bool _redAlert;
        /// <summary>
        /// Latest level clamped to the bar's range; the bar moves toward it gradually instead of
        /// jumping.
        /// </summary>
        private float _targetLevelPercent;
        private readonly IBrush _normalTint = new SolidColorBrush(Color.Parse("#66E7EDD5"), 1.0);
        private readonly IBrush _warningTint = new SolidColorBrush(Color.Parse("#AAFFF589"), 1.0);
        private readonly IBrush _redTint = new SolidColorBrush(Color.Parse("#AAFF6B6B"), 1.0);
        private readonly IBrush _meterGreen = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
            new GradientStop(Color.Parse("#93D88E"), 0),
            new GradientStop(Color.Parse("#91D68C"), 0.5),
            new GradientStop(Color.Parse("#8DD187"), 1),
            }
        };
        private readonly IBrush _meterYellow = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
            new GradientStop(Color.Parse("#F5C966"), 0),
            new GradientStop(Color.Parse("#F2C561"), 0.5),
            new GradientStop(Color.Parse("#EFC15D"), 1),
            }
        };
        private bool _audioStarted;

		public NoiseMeterView()
		{
			InitializeComponent();
		}

        public void ClickAction()
        {
            StopAudioInput();
            NavigationManager.NavigateBackAsync(false);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            _isDetached = false;
            BackgroundTint.Background = _normalTint;
            NoiseProgressBar.Foreground = _meterGreen;

            // Subscribes before starting input so levels raised as soon as capture begins reach
            // the handler.
            AudioInputManagerWindows.AudioLevelChanged += OnAudioLevelChanged;
            AudioInputManagerWindows.Start();
            _audioStarted = true;
            StartProgressBarUpdateTask();
            MusicPlayer.StopAllMusic();
            MusicBoxSettings.CurrentPlaying = "";

            // Assigning the slider raises ThresholdSlider_ValueChanged, which writes the same
            // value back to the settings and label.
            ThresholdSlider.Value = NoiseMeterSettings.Threshold;
            ThresholdText.Text = $"Threshold: {NoiseMeterSettings.Threshold:0}%";
        }

        private async void RequestPermissionAndStart()
        {
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);

            // Set first so callbacks already posted, the update loop and pending delays see the
            // view as gone.
            _isDetached = true;
            StopAudioInput();
            StopProgressBarUpdateTask();
            AudioInputManagerWindows.AudioLevelChanged -= OnAudioLevelChanged;
            _updateTaskCancellationTokenSource?.Cancel();
            _warningCancellationTokenSource?.Cancel();
            _badSoundCancellationTokenSource?.Cancel();
            // Clearing these flags lets a later re-attach start without a stale warning or alert
            // state.
            _thresholdExceeded = false;
            _redAlert = false;
            _freezeProgressBar = false;
        }

        private void OnAudioLevelChanged(float levelPercent)
        {
            if (_isDetached)
                return;

            // Marshals to the UI thread so the field and the bar's Minimum and Maximum are only
            // touched there.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _targetLevelPercent = (float)Math.Clamp(
                    levelPercent,
                    NoiseProgressBar.Minimum,
                    NoiseProgressBar.Maximum);
            });
        }

        private void StartProgressBarUpdateTask()
        {
            _updateTaskCancellationTokenSource?.Cancel();
            _updateTaskCancellationTokenSource = new CancellationTokenSource();
            var token = _updateTaskCancellationTokenSource.Token;

            Task.Run(async () =>
            {
                // Cancelling the token makes Task.Delay throw, which ends the loop; the detached
                // flag also stops it between ticks.
                while (!token.IsCancellationRequested && !_isDetached)
                {
                    await Avalonia.Threading.Dispatcher.UIThread
                        .InvokeAsync(UpdateProgressBar);

                    await Task.Delay(20, token);
                }
            }, token);
        }

        private void StopProgressBarUpdateTask()
        {
            _updateTaskCancellationTokenSource?.Cancel();
            _updateTaskCancellationTokenSource = null;
        }

        private void UpdateProgressBar()
        {
            if (_isDetached || _freezeProgressBar)
                return;

            const float minMove = 0.000001f;
            const float maxMove = 0.05f;
            const float curve = 3.0f;

            float diff = (float)Math.Abs(NoiseProgressBar.Value - _targetLevelPercent);

            // Snaps the bar to the target when it is within 0.01 so the easing does not creep
            // toward it forever.
            if (diff < 0.01f)
            {
                NoiseProgressBar.Value = _targetLevelPercent;
            }
            else
            {
                // Step size grows with the gap and levels off near 3 per tick. For a gap of 20,
                // the step is 1e-6 + (1 - e^-1) * 3, about 1.9. For a gap of 1 it is about 0.15.
                float move = (float)(minMove +
                         (1 - Math.Exp(-diff * maxMove)) * curve);

                // Capping the step at the gap keeps the bar from overshooting the target.
                move = Math.Min(move, diff);

                if (NoiseProgressBar.Value < _targetLevelPercent)
                    NoiseProgressBar.Value += move;
                else if (NoiseProgressBar.Value > _targetLevelPercent)
                    NoiseProgressBar.Value -= move;
            }

            if (NoiseProgressBar.Value > ThresholdSlider.Value)
            {
                NoiseProgressBar.Foreground = _meterYellow;
                HandleThresholdExceeded();
            }
            else if (NoiseProgressBar.Value <= ThresholdSlider.Value - (Hysteresis * 5))
            {
                NoiseProgressBar.Foreground = _meterGreen;
                ResetViewBackground();
                ResetThresholdState();
            }
            else
            {
                NoiseProgressBar.Foreground = _meterGreen;
            }
        }
        private void ThresholdSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Guards against the event firing before the text control is available.
            if (ThresholdText != null)
            {
                ThresholdText.Text = $"Threshold: {e.NewValue:0}%";
                // The cast truncates, so a slider value of 42.7 is stored as 42.
                NoiseMeterSettings.Threshold = (int)e.NewValue;
            }
        }
        private async void HandleThresholdExceeded()
        {
            if (_isDetached)
                return;

            if (!await _thresholdSemaphore.WaitAsync(0))
                return;

            try
            {
                // Runs on each acquired call, but the red tint from an active alert is left in
                // place.
                if (!_redAlert)
                    BackgroundTint.Background = _warningTint;

                if (_redAlert || _thresholdExceeded)
                    return;

                _thresholdExceeded = true;

                int bufferTime = 0;
                int warningCount = 0;

                // bufferTime is the total delay in seconds and warningCount is how many of those
                // seconds end in a warning sound. For 2 warnings, the waits are 1 s plus a
                // warning, 1 s plus a warning, then 1 s before the bad sound. An unlisted option
                // leaves both at zero, so the bad sound plays at once.
                switch (NoiseMeterSettings.Buffer)
                {
                    case NoiseMeterSettings.BufferOptions._Off:
                        TriggerBadSound();
                        return;

                    case NoiseMeterSettings.BufferOptions._On:
                        bufferTime = 1;
                        break;

                    case NoiseMeterSettings.BufferOptions._Warning:
                        bufferTime = 2;
                        warningCount = 1;
                        break;

                    case NoiseMeterSettings.BufferOptions._2Warnings:
                        bufferTime = 3;
                        warningCount = 2;
                        break;

                    case NoiseMeterSettings.BufferOptions._3Warnings:
                        bufferTime = 4;
                        warningCount = 3;
                        break;
                }

                _warningCancellationTokenSource?.Cancel();
                _warningCancellationTokenSource = new CancellationTokenSource();
                var token = _warningCancellationTokenSource.Token;

                try
                {
                    for (int i = 1; i <= warningCount; i++)
                    {
                        try
                        {
                            await Task.Delay(1000, token);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }

                        // Compares against the threshold itself, not the hysteresis band, so
                        // dropping back to the threshold during the buffer cancels the alert.
                        if (_isDetached || NoiseProgressBar.Value <= ThresholdSlider.Value)
                        {
                            ResetThresholdState();
                            return;
                        }

                        SoundManager.Instance.PlaySound("noisemeter_warning", 1f);
                        // Holding the bar still briefly means the warning sound itself is not
                        // measured as new noise.
                        FreezeProgressBar(400);
                    }

                    int remaining = bufferTime - warningCount;

                    if (remaining > 0)
                    {
                        try
                        {
                            await Task.Delay(remaining * 1000, token);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }

                        if (_isDetached || NoiseProgressBar.Value <= ThresholdSlider.Value)
                        {
                            ResetThresholdState();
                            return;
                        }
                    }

                    // TriggerBadSound is not awaited, so the semaphore is released as soon as the
                    // red alert starts, while _redAlert keeps new sequences out.
                    if (!_redAlert)
                        TriggerBadSound();
                }
                finally
                {
                    _warningCancellationTokenSource?.Cancel();
                }
            }
            finally
            {
                _thresholdSemaphore.Release();
            }
        }

        private void FreezeProgressBar(int milliseconds)
        {
            _freezeProgressBar = true;
            // The flag is cleared on the UI thread, where UpdateProgressBar reads it.
            Task.Delay(milliseconds).ContinueWith(_ =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _freezeProgressBar = false;
                });
            });
        }
        private async void TriggerBadSound()
        {
            if (_isDetached)
                return;

            _redAlert = true;
            BackgroundTint.Background = _redTint;

            _badSoundCancellationTokenSource?.Cancel();
            _badSoundCancellationTokenSource = new CancellationTokenSource();
            var token = _badSoundCancellationTokenSource.Token;

            SoundManager.Instance.PlaySound(
                NoiseMeterSettings.BadSound.ToString(), 1f);

            // Counts one noise mark for each alert that is actually triggered.
            NoiseMeterSettings.CurrentNoiseMarks++;

            try
            {
                await Task.Delay(3000, token);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // After the 3 seconds, the alert clears and the tint and threshold state return to
            // normal unless the view has been detached.
            if (!_isDetached)
            {
                _redAlert = false;
                ResetThresholdState();
                ResetViewBackground();
            }
        }
        private void ResetViewBackground()
        {
            // Does nothing during a red alert so the red tint stays for its full duration.
            if (!_redAlert && !_isDetached)
                BackgroundTint.Background = _normalTint;
        }

        private void ResetThresholdState()
        {
            if (_thresholdExceeded)
                _thresholdExceeded = false;

            ResetViewBackground();
        }

        private void RightPressed(object sender, RoutedEventArgs e)
        {
            // Keeps the threshold within 0 to 100. Setting the slider afterwards also raises
            // ValueChanged, which rewrites the same label and setting.
            if (NoiseMeterSettings.Threshold >= 100) return;
            NoiseMeterSettings.Threshold++;
            ThresholdText.Text = $"Threshold: {NoiseMeterSettings.Threshold:0}%";
            ThresholdSlider.Value = NoiseMeterSettings.Threshold;
        }

        private void LeftPressed(object sender, RoutedEventArgs e)
        {
            if (NoiseMeterSettings.Threshold <= 0) return;
            NoiseMeterSettings.Threshold--;
            ThresholdText.Text = $"Threshold: {NoiseMeterSettings.Threshold:0}%";
            ThresholdSlider.Value = NoiseMeterSettings.Threshold;
        }

        private void StopAudioInput()
        {
            // Makes stopping idempotent, since both the back button and detaching call this after
            // a single start.
            if (!_audioStarted)
                return;

            _audioStarted = false;
            try
            {
                AudioInputManagerWindows.Stop();
            }
            catch (Exception)
            {
                // Ignore audio shutdown failures.
            }
        }

        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            // Stops capture before leaving; the later detach then finds input already stopped.
            StopAudioInput();
            NavigationManager.NavigateBackAsync(false);
		}
	}
}
