/*
 * Plays a storm audio track and runs a timed on-screen sequence against the song's position: four
 * blocks of ten random numbers that pop and flash, a fade of the storm background to black, one
 * final large number, a calm background faded in, and a return navigation. OnLoaded starts the
 * sound and waits until playback is seen, then starts _songClock, which every scheduled time is
 * measured against. Each cue goes through ScheduleAt and Schedule, which run a cancellable delay
 * off the UI thread and post the action back to it. All these delays are linked to _lifetimeCts,
 * so OnUnloaded cancels every pending cue and stops the background bob.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using eldaTor.Models;

namespace eldaTor.Views
{   
    public partial class StormView : UserControl
    {
        /// <summary>
        /// Parent of every scheduled delay; cancelling it on unload stops all cues that have not
        /// fired yet.
        /// </summary>
        private CancellationTokenSource? _lifetimeCts;
        private DispatcherTimer? _bobTimer;
        private Stopwatch? _bobClock;
        /// <summary>
        /// Created on load and cancelled in NavigateBack; nothing else in this class reads it.
        /// </summary>
        private CancellationTokenSource? _navigationCancellationTokenSource;
        /// <summary>
        /// Song-time reference, null until playback is detected; ScheduleAt turns absolute song
        /// seconds into delays from it.
        /// </summary>
        private Stopwatch? _songClock;
        /// <summary>
        /// Shared by the block shuffles and the final number pick.
        /// </summary>
        private readonly Random _rng = new();

        /// <summary>
        /// Key used both to start playback and to poll whether it is playing.
        /// </summary>
        private const string StormKey = "The Storm";
        /// <summary>
        /// Added to every cue time by WithSyncOffset; at zero the times are used as written.
        /// </summary>
        private const double SyncOffsetSeconds = 0.000;

        /// <summary>
        /// Times of the first and tenth numbers in block one; their gap sets the number spacing
        /// used by all four blocks.
        /// </summary>
        private const double FirstBlockFirst = 36.8560;
        private const double FirstBlockTenth = 46.3740;

        private const double Block2Start = 69.6400;

        private const double Block3Start = 101.2390;

        private const double Block4Start = 132.4620;

        /// <summary>
        /// Background fade to black runs from 162.046 s to 165 s, lasting 2.954 s.
        /// </summary>
        private const double Fade20Start = 162.046;
        private const double Fade20Done  = 165d;

        /// <summary>
        /// The final large number appears at this time, and the storm bob stops at the same moment.
        /// </summary>
        private const double LastSingle = 164.746;

        private const double Fade0Start  = 166d;

        /// <summary>
        /// Calm background fades in from 166.244 s to 167.521 s, lasting 1.277 s.
        /// </summary>
        private const double CalmInStart = 166.244;
        private const double CalmInDone  = 167.521;

        private const double NavigateBackAt = 175.406;

        /// <summary>
        /// Holds every linked source created by Schedule so OnUnloaded can cancel each one.
        /// </summary>
        private readonly List<CancellationTokenSource> _ctsBag = new();

        public StormView()
        {
            InitializeComponent();
        }

        // ---------- Lifecycle
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _navigationCancellationTokenSource = new CancellationTokenSource();
            _lifetimeCts = new CancellationTokenSource();
            
            // Hides the number panel and blanks the text before the first block fades the panel
            // in.
            NumberPanel.Opacity = 0;
            CenterText.Text = " ";

            // Start audio 
            string soundPath = AppDomain.CurrentDomain.BaseDirectory + @"Sounds\Mindfullness\The Storm.mp3";
            SoundManager.Instance.PreloadSound(soundPath);
            SoundManager.Instance.PlaySound(StormKey, 1f);
            
            // Runs without being awaited; OnLoaded returns while the wait for audio continues.
            _ = ArmTimelineWhenAudioStartsAsync(_lifetimeCts.Token);
        }
        
        private async Task ArmTimelineWhenAudioStartsAsync(CancellationToken token)
        {
            var wait = Stopwatch.StartNew();
            // Polls every 25 ms for up to 3 s; if playback is never detected, the sequence still
            // starts after the timeout unless cancelled.
            while (!token.IsCancellationRequested && wait.Elapsed < TimeSpan.FromSeconds(3))
            {
                if (SoundManager.Instance.IsSoundPlaying(StormKey))
                    break;
                await Task.Delay(25, token);
            }

            // Start storm sequence
            await Task.Delay(50, token); 
            // Checked again after the extra 50 ms so an unload during that delay starts nothing.
            if (token.IsCancellationRequested) return;

            // The clock starts just before the cues are scheduled, so each cue's delay is roughly
            // its absolute time.
            _songClock = Stopwatch.StartNew();
            StartBackgroundBob(amplitude: 6.0, secondsPerCycle: 9.0);
            StartStormSequence();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Exceptions from Cancel are swallowed so the remaining teardown still runs.
            foreach (var t in _ctsBag) { try { t.Cancel(); } catch { } }
            _ctsBag.Clear();

            _lifetimeCts?.Cancel();

            _bobTimer?.Stop();
            _bobClock = null;
        }

        // ---------- UI
        private void OnBackButtonClick(object sender, RoutedEventArgs e)
        {
            NavigateBack();
        }

        private void NavigateBack()
        {
            try
            {
                // Sounds are stopped before navigating, so leaving early by the button also
                // silences the track.
                _navigationCancellationTokenSource?.Cancel();
                SoundManager.Instance.StopAllSounds();

                _ = NavigationManager.NavigateBackAsync(false);
                _ = NavigationManager.NavigateBackAsync(false);
            }
            catch { /* ignore */ }
        }

        // ---------- Storm sequence
        private void StartStormSequence()
        {
            // Singles group 1 (indices 1..99)
            ScheduleBlockOfTenSingles(startSeconds: FirstBlockFirst, minInclusive: 1,  maxInclusive: 99);

            // Group 2 (max 79)
            ScheduleBlockOfTenSingles(startSeconds: Block2Start,     minInclusive: 21, maxInclusive: 79);

            // Group 3 (max 69)
            ScheduleBlockOfTenSingles(startSeconds: Block3Start,     minInclusive: 31, maxInclusive: 69);

            // Group 4  (max 59)
            ScheduleBlockOfTenSingles(startSeconds: Block4Start,     minInclusive: 41, maxInclusive: 59);

            // Storm background to black
            ScheduleAt(WithSyncOffset(Fade20Start), () => FadeBackground(1.0, 0.0, durationSec: (Fade20Done - Fade20Start)));

            // Last single AND fade text-box in
            ScheduleAt(WithSyncOffset(Math.Max(0.0, LastSingle - 0.5)), () => _ = FadeNumberPanelTo(1.0, 0.30));

            // Big number pop
            ScheduleAt(WithSyncOffset(LastSingle), () =>
            {
                // Next's upper bound is exclusive, so the final number is 51, 52, 53 or 54.
                int finalNum = _rng.Next(51, 55);
                ShowStormNumber(finalNum);
            });

            // Between last number and the next phase fade text-box out
            ScheduleAt(WithSyncOffset(LastSingle + 1.4),  () => _ = FadeOutAndClearNumberAsync(2.0));

            // Stop storm bob
            ScheduleAt(WithSyncOffset(LastSingle), () =>
            {
                _bobTimer?.Stop();
                _bobClock = null;
            });

            // Calm background in
            ScheduleAt(WithSyncOffset(CalmInStart), () => FadeInCalmBackground(durationSec: CalmInDone - CalmInStart));

            // Navigate back
            ScheduleAt(WithSyncOffset(NavigateBackAt), NavigateBack);
        }

        /// <summary>
        /// Schedules 10 singles within [startSeconds, startSeconds+9*interval],
        /// picks 10 unique ints in range, then fades out and clears.
        /// </summary>
        private void ScheduleBlockOfTenSingles(double startSeconds, int minInclusive, int maxInclusive)
        {
            // The panel starts fading in 0.6 s before the first number, clamped so the time is
            // never negative.
            double prepStart = Math.Max(0.0, startSeconds - 0.6d);
            ScheduleAt(WithSyncOffset(prepStart), () => _ = FadeNumberPanelTo(1.0, 0.45));

            // Range sizes used here are 99, 59, 39 and 19, so every block meets the ten-number
            // minimum.
            if (maxInclusive - minInclusive + 1 < 10)
                throw new InvalidOperationException($"Range [{minInclusive}, {maxInclusive}] too small for 10 unique numbers.");

            var pool = Enumerable.Range(minInclusive, maxInclusive - minInclusive + 1).ToList();
            // Fisher–Yates shuffle; taking the first ten afterwards gives ten distinct values in
            // random order.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (pool[i], pool[j]) = (pool[j], pool[i]);
            }
            var picks = pool.Take(10).ToList();

            // (46.374 − 36.856) / 9 ≈ 1.0576 s, so block one's tenth number lands exactly on
            // FirstBlockTenth.
            const double interval = (FirstBlockTenth - FirstBlockFirst) / 9.0;

            for (int k = 0; k < 10; k++)
            {
                // For block two, k = 9 gives 69.64 + 9 × 1.0576 ≈ 79.158 s.
                double t = startSeconds + k * interval;
                // Copied to a local so each scheduled lambda captures its own value.
                int val = picks[k];
                ScheduleAt(WithSyncOffset(t), () => ShowStormNumber(val));
            }

            double after = startSeconds + 9 * interval;
            // Fade-out starts 0.6 s after the tenth number, e.g. 46.974 s for block one.
            ScheduleAt(WithSyncOffset(after + 0.6), () => _ = FadeOutAndClearNumberAsync(0.80));
        }
        
        private async Task FadeNumberPanelTo(double to, double durationSec)
        {
            if (NumberPanel == null) return;
            double from = NumberPanel.Opacity;

            const int steps = 32;
            for (int i = 0; i <= steps; i++)
            {
                double frac = (double)i / steps;
                // Cosine ease: frac 0 gives 0, 0.5 gives 0.5 and 1 gives 1, with slow starts and
                // ends.
                double e = 0.5 - 0.5 * Math.Cos(Math.PI * frac);
                double v = from + (to - from) * e;

                await Dispatcher.UIThread.InvokeAsync(() => NumberPanel.Opacity = v);
                // For a 0.45 s fade, each of the 33 updates waits (int)(450 / 32) = 14 ms.
                await Task.Delay((int)(durationSec * 1000 / steps));
            }
        }
        
        private async Task FadeOutAndClearNumberAsync(double durationSec)
        {
            await FadeNumberPanelTo(0.0, durationSec);
            // Blanks the text only after the panel is fully transparent, so the change is not
            // visible.
            await Dispatcher.UIThread.InvokeAsync(() => CenterText.Text = " ");
        }

        private void ShowStormNumber(int value)
        {
            Dispatcher.UIThread.Post(() =>
            {
                CenterText.Text = value.ToString();

                // enable RTT
                if (CenterText.RenderTransform is TransformGroup)
                {
                    // Scales around the text's centre so the pop grows evenly in all directions.
                    CenterText.RenderTransformOrigin = new Avalonia.RelativePoint(0.5, 0.5, Avalonia.RelativeUnit.Relative);
                }

                _ = AnimateTextPopAsync();
                _ = FlashLightingEffectAsync();

            });
        }

        // Quick pop: 1.00 -> 1.12 -> 1.00 over ~280 ms (12% scale-up)
        private async Task AnimateTextPopAsync()
        {
            // Requires the text's RenderTransform to be a TransformGroup that contains a
            // ScaleTransform.
            var group = (TransformGroup)CenterText.RenderTransform!;
            var scale = group.Children.OfType<ScaleTransform>().First();

            const double from = 1.0, to = 1.12;
            const int upMs = 120, downMs = 160;

            await AnimateScale(scale, from, to, upMs);
            await AnimateScale(scale, to, from, downMs);
        }

        private static async Task AnimateScale(ScaleTransform transform, double from, double to, int durationMs)
        {
            // At least 18 steps; for the 120 ms rise, 120 / 16 = 7, so 18 steps of max(1, 120 /
            // 18) = 6 ms each are used.
            int steps = Math.Max(18, durationMs / 16);
            for (int i = 0; i <= steps; i++)
            {
                double frac = (double)i / steps;
                double e = 0.5 - 0.5 * Math.Cos(Math.PI * frac); // cosine ease
                double v = from + (to - from) * e;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    transform.ScaleX = v;
                    transform.ScaleY = v;
                });

                await Task.Delay(Math.Max(1, durationMs / steps));
            }
        }

        private async Task FlashLightingEffectAsync()
        {
            if (LightingOverlay == null) return;
            
            // A quick rise to 8% opacity over 220 ms and a slower 700 ms fade back give a
            // lightning-like flash.
            await AnimateOpacity(LightingOverlay, 0.00, 0.08, 220);
            await AnimateOpacity(LightingOverlay, 0.08, 0.00, 700);
        }

        private static async Task AnimateOpacity(Control c, double from, double to, int durationMs)
        {
            const int steps = 20;
            for (int i = 0; i <= steps; i++)
            {
                double frac = (double)i / steps;
                double e = 0.5 - 0.5 * Math.Cos(Math.PI * frac);
                double v = from + (to - from) * e;

                await Dispatcher.UIThread.InvokeAsync(() => c.Opacity = v);
                // The delay is 11 ms per step for the 220 ms rise and 35 ms for the 700 ms fall.
                await Task.Delay(durationMs / steps);
            }
        }

        private async void FadeBackground(double from, double to, double durationSec)
        {
            if (BackgroundImage == null) return;

            // Targets about 60 updates per second: the 2.954 s fade uses 177 steps of (int)(2954 /
            // 177) = 16 ms.
            int steps = Math.Max(8, (int)(durationSec * 60));
            for (int i = 0; i <= steps; i++)
            {
                double frac = (double)i / steps;
                double e = 0.5 - 0.5 * Math.Cos(Math.PI * frac);
                double v = from + (to - from) * e;

                await Dispatcher.UIThread.InvokeAsync(() => BackgroundImage.Opacity = v);
                await Task.Delay(Math.Max(1, (int)(durationSec * 1000 / Math.Max(1, steps))));
            }
        }

        private void FadeInCalmBackground(double durationSec)
        {
            if (BackgroundImage == null) return;

            Dispatcher.UIThread.Post(() =>
            {
                // The image is swapped after the fade to black is scheduled to finish at 165 s, so
                // the change happens while the background is invisible.
                var src = new Bitmap(
                    AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/Main_Menu/stormcalm_background.png"))
                );
                BackgroundImage.Source = src;

                FadeBackground(0.0, 1.0, durationSec);
            });
        }
        
        private void StartBackgroundBob(double amplitude = 5.0, double secondsPerCycle = 6.0)
        {
            // Bobbing runs only if the background's RenderTransform is a TransformGroup holding a
            // TranslateTransform; otherwise it does nothing.
            if (BackgroundImage?.RenderTransform is not TransformGroup group) return;

            var translate = group.Children.OfType<TranslateTransform>().FirstOrDefault();
            if (translate == null) return;

            // Stops any earlier timer so a repeated start does not leave two timers driving the
            // same transform.
            _bobTimer?.Stop();
            _bobTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _bobClock = Stopwatch.StartNew();

            _bobTimer.Tick += (_, __) =>
            {
                double t = _bobClock!.Elapsed.TotalSeconds;
                // With amplitude 6 and a 9 s cycle, t = 2.25 s gives sin(π/2) = 1, so y = −6, the
                // highest point.
                double y = -amplitude * Math.Sin((2 * Math.PI / secondsPerCycle) * t);
                translate.Y = y;
            };

            _bobTimer.Start();
        }
        
        // ---------- Scheduling/Timer Helpers ----------
        
        private CancellationTokenSource Schedule(Action action, double delaySeconds)
        {
            // Linking to the lifetime token lets one cancel on unload stop every pending cue; if
            // no lifetime source exists, the delay cannot be cancelled that way.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(
                _lifetimeCts?.Token ?? CancellationToken.None);
            _ctsBag.Add(linked);

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds), linked.Token);
                    // Cancellation during the delay throws TaskCanceledException, which is caught
                    // below; this check covers cancellation arriving right after the delay ends.
                    if (!linked.Token.IsCancellationRequested)
                        Dispatcher.UIThread.Post(action);
                }
                catch (TaskCanceledException) { }
            });

            return linked;
        }

        /// <summary>
        /// Public entry to the same exit path as the back button.
        /// </summary>
        public void ClickAction() => NavigateBack();
        
        private CancellationTokenSource ScheduleAt(double absoluteSeconds, Action action)
        {
            double delay;
            // Before the song clock starts, absolute times are used as plain delays from now.
            if (_songClock == null)
            {
                delay = Math.Max(0, absoluteSeconds);
            }
            else
            {
                double songNow = _songClock.Elapsed.TotalSeconds;
                // A cue whose time has already passed gets a delay of 0 and runs at once.
                delay = Math.Max(0, absoluteSeconds - songNow);
            }
            return Schedule(action, delay);
        }

        /// <summary>
        /// Every cue time passes through here so one constant can shift the whole sequence.
        /// </summary>
        private static double WithSyncOffset(double t) => t + SyncOffsetSeconds;
    }
}
