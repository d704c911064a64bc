/*
 * Plays one mindfulness audio clip, chosen by a settings value, and fills a canvas with softly
 * fading gradient ellipses behind a darkening overlay while it plays. OnLoaded creates the
 * cancellation sources, preloads every clip file, starts the clip and starts the visuals loop. A
 * background poll watches the clip and calls NavigateBack once the clip stops playing. Cancelling
 * `_lifetimeCts` on unload ends the poll, the spawn loop and each blob fade, and all sound is
 * stopped. Opacity changes are made through the UI dispatcher and follow an eased curve.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using eldaTor.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace eldaTor.Views
{
    public partial class BrainBreakMindfulnessView : UserControl
    {
        /// <summary>
        /// Created anew in OnLoaded and cancelled by NavigateBack.
        /// </summary>
        private CancellationTokenSource _navigationCancellationTokenSource;
        /// <summary>
        /// Recreated on each load, and its token is shared by the poll, the visuals loop and every
        /// blob, so the single Cancel in OnUnloaded stops all of them.
        /// </summary>
        private CancellationTokenSource? _lifetimeCts; // cancels the clip polling + blobs
        /// <summary>
        /// Holds the key chosen by StartMindfulness.
        /// </summary>
        private string _currentClipKey;


        // Use the actual on-disk filenames
        private static string ClipPath(string key) => System.IO.Path.Combine("Sounds", "Mindfullness", $"{key}.mp3");

        // Voice ON: these two files are narrated
        private readonly string[] _voiceOnClips = { "Deep Breaths", "Full Body Breaths" };

        // Voice OFF: these two files are instrumental
        private readonly string[] _voiceOffClips = { "homecoming", "equilibrium" };

        // RNG instance
        private readonly System.Random _rng = new();

        // Cap concurrent blobs to avoid runaway memory
        private const int MaxBlobs = 6;

        public BrainBreakMindfulnessView()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Public entry point that leads to the same navigation as the back button.
        /// </summary>
        public void ClickAction()
        {
            NavigateBack();
        }


        /// <summary>Kick off session playback and the background blobs.</summary>
        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Fresh sources on every load, so a view that is loaded again after an unload does not
            // start with an already cancelled token.
            _navigationCancellationTokenSource = new CancellationTokenSource();
            _lifetimeCts = new CancellationTokenSource();

            // Preloading runs before the clip is chosen and played.
            PreloadAllAudio();
            StartMindfulness();
            // Started without being awaited, so OnLoaded returns at once while the visuals loop
            // runs in the background.
            _ = StartVisualsAsync(_lifetimeCts.Token);
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            // Cancelling first stops the poll, so the clip ending through StopAllSounds below is
            // normally not read as a natural finish.
            try { _lifetimeCts?.Cancel(); } catch { }
            SoundManager.Instance.StopAllSounds();
        }

        private void OnBackButtonClick(object? sender, RoutedEventArgs e) => NavigateBack();

        private void NavigateBack()
        {
            try
            {
                _navigationCancellationTokenSource?.Cancel();
                // Two back navigations are requested in a row and neither is awaited. The catch
                // therefore only sees exceptions thrown before each call returns its task.
                _ = NavigationManager.NavigateBackAsync(useTransition: false);
                _ = NavigationManager.NavigateBackAsync(useTransition: false);
            }
            catch
            {
                // Absorb exceptions during navigation—prevents app-level crash
            }
        }

        private void StartMindfulness()
        {
            // Choose clip based on the setting
            string[] pool = string.Equals(Tool_Settings.BrainBreakSettings.MindfulnessVoice, "On", StringComparison.OrdinalIgnoreCase)
                ? _voiceOnClips
                : _voiceOffClips;

            // With a two-entry pool, Next(2) yields index 0 or 1.
            string chosen = pool[_rng.Next(pool.Length)];
            _currentClipKey = chosen;

            // Plays by key at full volume, and the poll below tracks the same key.
            SoundManager.Instance.PlaySound(chosen, 1f);
            BeginClipEndPolling(chosen);
        }

        private void BeginClipEndPolling(string clipKey)
        {
            // Without a lifetime token the view has not loaded, so no poll is started.
            if (_lifetimeCts is null) return;
            var token = _lifetimeCts.Token;

            // Runs on the thread pool. Passing the token also skips the task entirely if it is
            // cancelled before it starts.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Give the state a moment to settle after Play()
                    await Task.Delay(400, token);

                    // Poll until the SoundManager says it's no longer playing this key
                    while (!token.IsCancellationRequested)
                    {
                        // Both a finished clip and a stopped clip count as not playing. Because
                        // this runs off the UI thread, the navigation is posted to the dispatcher.
                        if (!SoundManager.Instance.IsSoundPlaying(clipKey))
                        {
                            // Navigate back on the UI thread
                            Avalonia.Threading.Dispatcher.UIThread.Post(
                                NavigateBack,
                                Avalonia.Threading.DispatcherPriority.Normal);
                            // Leaving the loop here ensures the poll requests navigation only
                            // once.
                            break;
                        }
                        // Polls every 300 ms. A cancellation during the delay throws
                        // TaskCanceledException, which is caught below.
                        await Task.Delay(300, token);
                    }
                }
                catch (TaskCanceledException) { /* view/lifetime cancelled */ }
            }, token);
        }

        private async Task StartVisualsAsync(CancellationToken token)
        {
            try
            {
                // slight lead-in so user hears the first words then visuals
                await Task.Delay(1000, token);

                // Fades the overlay from its current opacity to 0.55 over 2 seconds before any
                // blob appears.
                await FadeToAsync(DarkOverlay, 0.55, 2000, token);

                // SpawnAndRunBlobAsync adds its blob before its first await, so the child count
                // already includes it on the next pass of this loop.
                while (!token.IsCancellationRequested)
                {
                    // cap live blobs
                    if (BlobLayer.Children.Count < MaxBlobs)
                    {
                        // spawn a new blob task (runs concurrently)
                        _ = SpawnAndRunBlobAsync(token);
                    }

                    // randomized next spawn gap
                    int delayMs = _rng.Next(300, 1200); // 0.3s–1.2s
                    // The gap is 300–1199 ms, because the upper bound of Next is exclusive.
                    await Task.Delay(delayMs, token);
                }
            }
            catch (TaskCanceledException) { /* view unloaded */ }
        }

        private async Task SpawnAndRunBlobAsync(CancellationToken token)
        {
            // Returns before creating anything if the canvas is not available.
            if (BlobLayer is null) return;

            // --- Create & add on UI thread ---
            double size = _rng.Next(500, 900);
            // The diameter is 500–899 pixels.
            var blob = CreateBlob(size);

            try
            {
                BlobLayer.Children.Add(blob);
                // Yields to the dispatcher at Render priority before the fade begins.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { },
                    Avalonia.Threading.DispatcherPriority.Render);

                // Each fade lasts 2000–3199 ms, so a blob lives roughly 4–6.4 seconds.
                int fadeInMs = _rng.Next(2000, 3200);  // 2–3.2s
                int fadeOutMs = _rng.Next(2000, 3200);
                await RunBlobLifetimeAsync(blob, fadeInMs, fadeOutMs, token);
            }
            catch (TaskCanceledException) { /* view unloaded */ }
            finally
            {
                // --- Remove on UI thread ---
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // This runs after a cancellation too, so removed blobs free a slot under
                    // MaxBlobs.
                    BlobLayer.Children.Remove(blob);
                });
            }
        }


        private Ellipse CreateBlob(double size)
        {
            // Only the RGB channels of the picked color are used. The gradient stops below set
            // their own alpha, from 200 at the ring to 0 at the edge.
            var color = PickCoolColor(0.5);
            var gradient = new RadialGradientBrush
            {
                Center = new Avalonia.RelativePoint(0.5, 0.5, Avalonia.RelativeUnit.Relative),
                RadiusX = new Avalonia.RelativeScalar(0.5, Avalonia.RelativeUnit.Relative),
                RadiusY = new Avalonia.RelativeScalar(0.5, Avalonia.RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromArgb(140, 255, 255, 255), 0.0), // soft core
                    new GradientStop(Color.FromArgb(200, color.R, color.G, color.B), 0.3),
                    new GradientStop(Color.FromArgb(0,   color.R, color.G, color.B), 1.0)  // feather edge
                }
            };

            var ellipse = new Ellipse
            {
                Width = size,
                Height = size,
                Opacity = 0,
                Fill = gradient,
                IsHitTestVisible = false
            };

            // Before layout the canvas has no size yet, so 800×600 is assumed.
            double canvasW = BlobLayer.Bounds.Width > 0 ? BlobLayer.Bounds.Width : 800;
            double canvasH = BlobLayer.Bounds.Height > 0 ? BlobLayer.Bounds.Height : 600;

            // Left spans from -0.3·size to canvasW − 0.3·size. For example, canvasW 800, size 600
            // and a draw of 0.1 give 80 − 180 = −100, so the blob overhangs the left edge.
            double left = _rng.NextDouble() * (canvasW) - size * 0.3;
            double top = _rng.NextDouble() * (canvasH) - size * 0.3;

            left = Math.Max(-size * 0.5, left);
            top = Math.Max(-size * 0.5, top);

            Canvas.SetLeft(ellipse, left);
            Canvas.SetTop(ellipse, top);

            return ellipse;
        }

        private async Task RunBlobLifetimeAsync(Ellipse blob, int fadeInMs, int fadeOutMs, CancellationToken token)
        {
            // The peak opacity is 0.40–0.55, varying per blob.
            double peak = (_rng.NextDouble() * 0.15) + 0.4; // 0.40–0.55 per blob

            // Fades in to the peak and then back out to zero. Cancellation during either fade
            // skips the rest.
            await FadeFromToAsync(blob, 0.0, peak, fadeInMs, token);
            await FadeFromToAsync(blob, peak, 0.0, fadeOutMs, token);
        }

        /// Simple opacity animation using dispatcher-safe steps.
        private static async Task FadeToAsync(Visual v, double target, int durationMs, CancellationToken token)
        {
            // Starting from the current opacity lets the overlay fade continue smoothly from
            // wherever it is.
            double start = v.Opacity;
            await FadeFromToAsync(v, start, target, durationMs, token);
        }

        private static async Task FadeFromToAsync(Visual v, double from, double to, int durationMs, CancellationToken token)
        {
            // ~20 Hz updates
            int steps = Math.Max(10, durationMs / 50);
            // For example, 2000 ms gives 40 steps of 50 ms, while 300 ms is raised to the minimum
            // of 10 steps of 30 ms.
            for (int i = 1; i <= steps; i++)
            {
                // A break here still reaches the final assignment below. A cancellation inside
                // Task.Delay throws instead and skips that assignment.
                if (token.IsCancellationRequested) break;

                // t runs from 1/steps up to exactly 1.
                double t = (double)i / steps;
                // easeInOut sine
                double eased = EaseInOutSine(t);
                double val = Lerp(from, to, eased);

                await Avalonia.Threading.Dispatcher.UIThread
                    .InvokeAsync(() => v.Opacity = val);

                // Integer division, so the total time can fall slightly short of durationMs.
                await Task.Delay(durationMs / steps, token);
            }

            // Sets the exact target in case the stepped values stopped short.
            await Avalonia.Threading.Dispatcher.UIThread
                .InvokeAsync(() => v.Opacity = to);
        }

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;
        /// <summary>
        /// Maps 0→0, 0.5→0.5 and 1→1, changing slowly near both ends.
        /// </summary>
        private static double EaseInOutSine(double t) => 0.5 - 0.5 * Math.Cos(Math.PI * t);
        private Color PickCoolColor(double alpha01)
        {
            // The cast truncates, so 0.5 becomes 127.
            byte a = (byte)(alpha01 * 255);
            var pool = new[]
            {
                // lavenders / periwinkles / teals / powder blues
                Color.FromArgb(a, 196, 176, 255), // soft periwinkle
                Color.FromArgb(a, 176, 208, 255), // powder blue
                Color.FromArgb(a, 170, 240, 232), // pastel teal
                Color.FromArgb(a, 190, 190, 255), // soft lavender
                Color.FromArgb(a, 180, 255, 230), // mint
                Color.FromArgb(a, 210, 185, 255), // orchid
                Color.FromArgb(a, 170, 220, 255), // sky
            };
            // Picks one of the seven colors uniformly at random.
            return pool[_rng.Next(pool.Length)];
        }

        /// <summary>
        /// Preloads every clip this view might use.
        /// </summary>
        private void PreloadAllAudio()
        {
            // combine both groups and de-dupe
            var all = _voiceOnClips.Concat(_voiceOffClips).Distinct();

            // The two groups share no keys, so four paths are preloaded.
            foreach (var key in all)
            {
                SafePreload(ClipPath(key));
            }
        }

        /// <summary>
        /// Best-effort preload; swallows any failure.
        /// </summary>
        private static void SafePreload(string path)
        {
            try
            {
                // Preloading takes a file path, while PlaySound above takes the bare key.
                SoundManager.Instance.PreloadSound(path);
            }
            catch
            {
                // no-op: preload is best-effort so we don’t break the screen
            }
        }
    }
}
