/*
 * Runs a timed movement break: once loaded, the view preloads audio, plays one randomly chosen
 * song and schedules coach voice clips and random movement instructions at fixed times measured
 * from song start, showing each instruction as animated center text. Every delayed callback goes
 * through Schedule, which links it to one lifetime token and records it in a shared list, so
 * unloading cancels everything at once. Slow-tempo and fast-tempo instructions also sit in
 * separate buckets, which the coach "Speed Up" and "Outro" clips cancel when they start.
 * Instructions are suppressed while a coach clip plays and inside precomputed coach windows. A
 * background poll navigates back once the song stops playing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using eldaTor.Models;

namespace eldaTor.Views
{
    public partial class BrainBreakMovementView : UserControl
    {
        /// <summary>
        /// Cancelled by NavigateBack; it is recreated on each load.
        /// </summary>
        private CancellationTokenSource? _navigationCancellationTokenSource;
        /// <summary>
        /// Parent token for every scheduled callback and for the song-end poll. It stays null until
        /// OnLoaded, and Schedule does nothing while it is null.
        /// </summary>
        private CancellationTokenSource? _lifetimeCts;

        /// <summary>
        /// Set when a coach clip's callback fires and cleared by a callback scheduled dur +
        /// CoachPostRoll later. TryPlayFxAt drops any instruction while it is true.
        /// </summary>
        private bool _isCoachPlaying = false;

        private string _currentSongKey = string.Empty;

        /// <summary>
        /// Seconds added before (pre) and after (post) each coach clip when its blocking window is
        /// built in ScheduleCoach.
        /// </summary>
        private const double CoachPreRoll = 0.35;
        private const double CoachPostRoll = 0.35;

        private DispatcherTimer? _bobTimer;
        private Stopwatch? _bobClock;
        private CancellationTokenSource? _bobCts;

        /// <summary>
        /// Builds a relative path; for example, SongPath("Warpaint") gives
        /// Sounds/Movement/Songs/Warpaint.mp3 with the platform's separator.
        /// </summary>
        private static string SongPath(string name) => Path.Combine("Sounds", "Movement", "Songs", name + ".mp3");
        private static string CoachPath(string name) => Path.Combine("Sounds", "Movement", "Coach", name + ".mp3");
        /// <summary>
        /// Assumed length in seconds of any instruction clip, used only for the overlap test
        /// against coach windows.
        /// </summary>
        private const double FxNominalLen = 1.2;
        private static string FxPath(string name) => Path.Combine("Sounds", "Movement", "FX", name + ".mp3");

        /// <summary>
        /// Holds every token created by Schedule and by the song-end poll, so CancelAllSchedules
        /// can reach all of them. Tokens are added but only removed on unload.
        /// </summary>
        private readonly List<CancellationTokenSource> _ctsBag = new();
        /// <summary>
        /// Subsets of _ctsBag holding the instructions of the first and second tempo phase, so each
        /// phase can be cancelled on its own.
        /// </summary>
        private readonly List<CancellationTokenSource> _fxSlowCts = new();
        private readonly List<CancellationTokenSource> _fxFastCts = new();

        private readonly Random _rng = new();
        /// <summary>
        /// Each name is both the sound key passed to PlaySound and the base of its song path. It
        /// must equal a case in SetupSongTimings to get coach timings; other names fall to the
        /// default branch.
        /// </summary>
        private readonly List<string> _movementTracks = new()
        {
            "Run Run",
            "Drop The Beat",
            "Warpaint",
            "Make It Work",
            "Get Up On It"
        };

        /// <summary>
        /// Each name is the sound key of an instruction clip, the base of its FX path, and a key in
        /// CommandToText.
        /// </summary>
        private readonly string[] _instructionNames = new[]
        {
            "clap behind your back",
            "Clap Above Your Head",
            "Freestyle",
            "Jumping Jacks",
            "Low As You Can Go",
            "One Leg",
            "Pat",
            "Point",
            "Rurrahh",
            "Spin Left",
            "Spin Right",
            "Stretch To The Sky",
            "Touch You Toes",
            "Wiggle",
            "favorite dance move",
            "jump",
            "left leg stomps",
            "right leg stomps",
            "sway back and forth"
        };

        /// <summary>
        /// Blocking intervals in song seconds, one per scheduled coach clip, built at setup time so
        /// that instructions scheduled earlier are still checked against them.
        /// </summary>
        private readonly List<(double start, double end)> _coachWindows = new List<(double, double)>();

        /// <summary>
        /// Lookups ignore case. A clip key missing here gets a 2.5 s duration in ScheduleCoach.
        /// </summary>
        private readonly Dictionary<string, double> _coachDurations = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Coach Intro"]    = 2.2,
            ["Coach Speed Up"] = 1.6,
            ["Coach Outro"]    = 2.0
        };

        public BrainBreakMovementView()
        {
            InitializeComponent();
            // Starts the bob as soon as CenterText exists, before load. A full up-down cycle takes
            // 3 s with a peak of 10 units.
            StartTextBob(amplitude: 10, secondsPerCycle: 3.0);
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Both token sources are created here before anything is scheduled, because Schedule
            // and BeginSongEndPolling return early while _lifetimeCts is null.
            _navigationCancellationTokenSource = new CancellationTokenSource();
            _lifetimeCts = new CancellationTokenSource();
            PreloadAllAudio();
            StartMovement();
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            // Cancels each linked callback and then the lifetime token, so no pending instruction,
            // coach clip or poll fires after the view is gone.
            CancelAllSchedules();
            SoundManager.Instance.StopAllSounds();

            // Stopping the timer ends the bob ticks. Nulling the clock matters because the tick
            // handler dereferences it.
            _bobTimer?.Stop();
            _bobTimer = null;
            _bobClock = null;
        }

        // Back Button
        public void ClickAction()
        {
            // Back-button handler; same behaviour as OnBackButtonClick.
            NavigateBack();
        }

        private void NavigateBack()
        {
            try
            {
                // Cancelling first, before navigating, signals anything observing the navigation
                // token. The back calls are not awaited, so the catch only sees exceptions thrown
                // synchronously.
                _navigationCancellationTokenSource?.Cancel();
                // Requests back navigation twice in succession.
                NavigationManager.NavigateBackAsync(false);
                NavigationManager.NavigateBackAsync(false);
            }
            catch
            {
                // Ignore navigation errors
            }
        }

        public void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigateBack();
        }

        // Brain Break Movement timings and selection
        private void StartMovement()
        {
            // Clears state from a previous run so old coach windows cannot block instructions of
            // the new song and old tokens cannot be cancelled as new buckets.
            _coachWindows.Clear();
            _fxSlowCts.Clear();
            _fxFastCts.Clear();

            // Shuffles by sorting on random keys and takes the first, giving one random track out
            // of the five.
            string chosen = _movementTracks.OrderBy(_ => _rng.Next()).First();
            _currentSongKey = chosen;               
            SoundManager.Instance.PlaySound(chosen, 1.0f);

            // Timings are scheduled right after PlaySound, so every delay is measured from about
            // the moment the song starts, not from actual playback position.
            SetupSongTimings(chosen);               
            BeginSongEndPolling(chosen);            
            SafeSetCenterText("Let's Move!");
        }

        private void BeginSongEndPolling(string songKey)
        {
            // Before OnLoaded there is no lifetime token, so no poll starts and the view never
            // navigates back on its own.
            if (_lifetimeCts == null) return;

            var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            _ctsBag.Add(cts);

            _ = Task.Run(async () =>
            {
                try
                {
                    // Waits 500 ms first so the song has time to register as playing; without the
                    // wait, the first check could see it as stopped and leave at once.
                    await Task.Delay(500, cts.Token);

                    while (!cts.Token.IsCancellationRequested)
                    {
                        // Checked every 300 ms. When the song stops for any reason, including
                        // StopAllSounds, navigation is posted to the UI thread and the loop ends.
                        if (!SoundManager.Instance.IsSoundPlaying(songKey))
                        {
                            Avalonia.Threading.Dispatcher.UIThread.Post(NavigateBack);
                            break; 
                        }
                        await Task.Delay(300, cts.Token);
                    }
                }
                catch (TaskCanceledException) { /* view unloaded */ }
            }, cts.Token);
        }

        private CancellationTokenSource Schedule(
            Action action,
            double delaySeconds,
            List<CancellationTokenSource>? bucket = null)
        {
            // Without a lifetime token nothing is scheduled. The returned token is unlinked and
            // unrecorded, so cancelling it has no effect.
            if (_lifetimeCts == null) return new CancellationTokenSource();

            var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            _ctsBag.Add(cts);
            // The bucket entry lets CancelFxBucket stop this callback early. The _ctsBag entry
            // lets unload stop it too.
            bucket?.Add(cts);

            _ = Task.Run(async () =>
            {
                try
                {
                    // The delay is relative to when Schedule is called, not to song time.
                    // Cancellation during the wait throws TaskCanceledException, which the catch
                    // absorbs, so the action never runs.
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cts.Token);
                    // Checked again because cancellation can land between the delay finishing and
                    // this line. The action is posted so it runs on the UI thread.
                    if (!cts.IsCancellationRequested)
                        Avalonia.Threading.Dispatcher.UIThread.Post(action);
                }
                catch (TaskCanceledException) { /* View/song ended */ }
            }, cts.Token);

            return cts;
        }

        private void CancelAllSchedules()
        {
            foreach (var cts in _ctsBag)
            {
                try { cts.Cancel(); } catch { }
            }
            _ctsBag.Clear();
            _fxSlowCts.Clear();
            _fxFastCts.Clear();

            // Cancelling the parent also cancels every linked token still alive. It stays
            // cancelled until OnLoaded creates a new one.
            try { _lifetimeCts?.Cancel(); } catch { /* ignore */ }
        }

        private void CancelFxBucket(List<CancellationTokenSource> bucket)
        {
            foreach (var cts in bucket)
            {
                // Cancelled tokens stay in _ctsBag; cancelling them again on unload does nothing
                // further.
                try { cts.Cancel(); } catch { }
            }
            bucket.Clear();
        }

        private void TryPlayFxAt(double fireAtSeconds, double tempoBpm)
        {
            // Skip if coach clip is playing or overlaps coach window
            if (_isCoachPlaying) return;
            // Drops the instruction if its assumed 1.2 s would overlap any coach window, even when
            // the coach clip is not yet playing.
            if (IsInCoachWindow(fireAtSeconds, fxLen: FxNominalLen)) return;

            // Picks uniformly from all 19 instructions, so the same one can repeat back to back.
            int idx = _rng.Next(_instructionNames.Length);
            string pick = _instructionNames[idx];

            // Played at full volume without stopping the song, so both sound together.
            SoundManager.Instance.PlaySound(pick, 1.0f);           // FX goes on top
            UpdateCenterTextForCommand(pick);  
        }

        private bool IsInCoachWindow(double t, double fxLen)
        {
            // Two intervals overlap when each starts before the other ends. Example: a Speed Up
            // clip at 56.50 gives the window 56.15 to 58.45 (56.50 + 1.6 + 0.35); an instruction
            // at 55.0 ends at 56.2 > 56.15, so it is blocked.
            foreach (var w in _coachWindows)
            {
                // Overlap test against coach window (with pre/post roll already baked in)
                if (t < w.end && t + fxLen > w.start) return true;
            }
            return false;
        }

        private void SetupSongTimings(string songName)
        {
            // Each song can route coach clips and its own tempo schedule
            switch (songName)
            {
                // Each song gets three coach clips. Speed Up cancels the slow-tempo bucket and
                // Outro cancels the fast-tempo bucket, so instructions from the other phase cannot
                // fire after those points.
                case "Run Run":
                    ScheduleCoach("Coach Intro",    atSeconds:   2.74);
                    ScheduleCoach("Coach Speed Up", atSeconds:  56.50, onStart: () => CancelFxBucket(_fxSlowCts));
                    ScheduleCoach("Coach Outro",    atSeconds: 103.50, onStart: () => CancelFxBucket(_fxFastCts));

                    // Run Run: two bars at 150 bpm is 3.2 s, so slow instructions fire at 12.31,
                    // 15.51 … 60.31 (16 of them). At 160 bpm two bars is 3.0 s, so fast ones fire
                    // from 61 to 238 (60 of them) unless Outro cancels them.
                    ScheduleBars(firstTempo:150, secondTempo:160, firstBeatFlag:12.31, tempoChangeAt:61);
                    break;

                case "Warpaint":
                    ScheduleCoach("Coach Intro",    atSeconds:   2.14);
                    ScheduleCoach("Coach Speed Up", atSeconds:  51.50, onStart: () => CancelFxBucket(_fxSlowCts));
                    ScheduleCoach("Coach Outro",    atSeconds:  95.85, onStart: () => CancelFxBucket(_fxFastCts));

                    ScheduleBars(firstTempo:140, secondTempo:149, firstBeatFlag:11.50, tempoChangeAt:56.37);
                    break;
                
                case "Get Up On It":
                    ScheduleCoach("Coach Intro",    atSeconds:   2.00);
                    ScheduleCoach("Coach Speed Up", atSeconds:  53.82, onStart: () => CancelFxBucket(_fxSlowCts));
                    ScheduleCoach("Coach Outro",    atSeconds: 100.97, onStart: () => CancelFxBucket(_fxFastCts));

                    ScheduleBars(firstTempo:202, secondTempo:216, firstBeatFlag:11.40, tempoChangeAt:58.50);
                    break;

                case "Make It Work":
                    ScheduleCoach("Coach Intro",    atSeconds:   1.95);
                    ScheduleCoach("Coach Speed Up", atSeconds:  54.30, onStart: () => CancelFxBucket(_fxSlowCts));
                    ScheduleCoach("Coach Outro",    atSeconds:  99.57, onStart: () => CancelFxBucket(_fxFastCts));

                    ScheduleBars(firstTempo:210, secondTempo:224, firstBeatFlag:10.80, tempoChangeAt:59.65);
                    break;

                case "Drop The Beat":
                    ScheduleCoach("Coach Intro",    atSeconds:   0.01);
                    ScheduleCoach("Coach Speed Up", atSeconds:  51.00, onStart: () => CancelFxBucket(_fxSlowCts));
                    ScheduleCoach("Coach Outro",    atSeconds:  94.78, onStart: () => CancelFxBucket(_fxFastCts));

                    ScheduleBars(firstTempo:125, secondTempo:135, firstBeatFlag: 9.20, tempoChangeAt:56.2);
                    break;

                default:
                    // Only reached by a track name without its own case. No coach clips are
                    // scheduled, and with tempoChangeAt 999 the slow phase runs from 8 s to 999 s.
                    ScheduleBars(firstTempo:140, secondTempo:140, firstBeatFlag: 8, tempoChangeAt:999);
                    break;
            }

            // All instructions for the song are scheduled up front as separate delayed callbacks,
            // one per two-bar step, rather than by a running loop.
            void ScheduleBars(double firstTempo, double secondTempo, double firstBeatFlag, double tempoChangeAt)
            {
                double beat = firstBeatFlag; // starts at firstBeatFlag, then +2 bars
                while (beat < tempoChangeAt)
                {
                    // A fresh local on each pass gives every closure its own time. Capturing beat
                    // directly would make all callbacks see its final value.
                    double fireAt = beat;
                    // firstTempo is passed along with the time, but TryPlayFxAt uses only the
                    // time.
                    Schedule(() => TryPlayFxAt(fireAt, firstTempo), fireAt, _fxSlowCts);
                    beat += Bar(firstTempo) * 2.0;
                }

                // The fast phase is scheduled for 180 s after the tempo change whatever the song's
                // length. Later callbacks are stopped by the Outro cancel or by unload.
                double end = tempoChangeAt + 180;
                beat = tempoChangeAt;
                while (beat < end)
                {
                    double fireAt = beat;
                    Schedule(() => TryPlayFxAt(fireAt, secondTempo), fireAt, _fxFastCts);
                    beat += Bar(secondTempo) * 2.0;
                }
            }

            // Length of one 4-beat bar in seconds; for example, Bar(150) = 0.4 × 4 = 1.6.
            double Bar(double bpm) => (60.0 / bpm) * 4.0;
        }

        private void StartTextBob(double amplitude = 10, double secondsPerCycle = 5.0)
        {
            // AnimationRoot for Y-only bob
            var translate = EnsureCenterTextTranslate();

            // Stop a previous timer if any
            _bobTimer?.Stop();

            // ~60 FPS UI ticks
            _bobTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };

            // The clock is read on each tick, so the position depends on elapsed time and late or
            // skipped ticks do not add drift.
            double period = secondsPerCycle;
            _bobClock = Stopwatch.StartNew();

            _bobTimer.Tick += (_, __) =>
            {
                var t = _bobClock!.Elapsed.TotalSeconds;
                // Sine of elapsed time with the given period. With amplitude 10 and period 3, t =
                // 0.75 s gives y = -10 (the top of the swing) and t = 2.25 s gives +10.
                var y = -amplitude * Math.Sin(2 * Math.PI * (1.0 / period) * t);
                // Writes the same TranslateTransform that EnsureTextTransforms later reuses, so
                // the pop scale and the bob share one TransformGroup.
                translate.Y = y;
            };

            _bobTimer.Start();
        }

        /// <summary>
        /// Returns the TranslateTransform that moves CenterText, creating it if needed. An existing
        /// group gets one appended, a lone translate is reused, and any other transform is wrapped
        /// together with a new translate in a group.
        /// </summary>
        private TranslateTransform EnsureCenterTextTranslate()
        {
            // Prefer a TransformGroup (so we can layer more transforms later)
            if (CenterText?.RenderTransform is TransformGroup grp)
            {
                var existing = grp.Children.OfType<TranslateTransform>().FirstOrDefault();
                // Adds a translate only when the group has none, so repeated calls reuse one
                // instance.
                if (existing is null)
                {
                    existing = new TranslateTransform();
                    grp.Children.Add(existing);
                }
                CenterText!.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
                return existing;
            }

            if (CenterText?.RenderTransform is TranslateTransform t)
            {
                CenterText!.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
                return t;
            }

            // Create a TransformGroup with a TranslateTransform
            var group = new TransformGroup();
            var translate = new TranslateTransform();

            // Preserve any existing RenderTransform
            Transform? existingTransform = CenterText?.RenderTransform as Transform;
            // Keeps a previous non-translate transform by making it the first child, ahead of the
            // new translate.
            if (existingTransform is not null)
                group.Children.Add(existingTransform);

            group.Children.Add(translate);
            if (CenterText is not null)
            {
                CenterText.RenderTransform = group;
                CenterText.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            }
            return translate;
        }

        /// <summary>
        /// Moves the transform's Y from one value to another over about durationMs with cosine
        /// easing. It takes steps + 1 updates, each marshalled to the UI thread. Cancellation
        /// during a delay throws TaskCanceledException to the caller.
        /// </summary>
        private static async Task AnimateY(TranslateTransform transform, double from, double to, int durationMs, CancellationToken token)
        {
            // At least 30 steps. For 500 ms that is max(30, 15) = 30 steps of 500 / 30 = 16 ms,
            // using integer division.
            var steps = Math.Max(30, durationMs / 33); // Smooth but light

            for (int i = 0; i <= steps && !token.IsCancellationRequested; i++)
            {
                var t = (double)i / steps;
                // Maps linear progress 0..1 onto a cosine curve that starts and ends slowly; t =
                // 0.5 stays 0.5 and t = 0.25 becomes about 0.146.
                t = 0.5 - 0.5 * Math.Cos(Math.PI * t);
                var val = from + (to - from) * t;

                await Dispatcher.UIThread.InvokeAsync(() => transform.Y = val);
                await Task.Delay(durationMs / steps, token);
            }
        }

        // Command → on-screen text
        private void UpdateCenterTextForCommand(string command)
        {
            // Trims and lowercases the command; a null command becomes an empty key and falls back
            // to "Move!". Lookup ignores case anyway, and each instruction name has an entry.
            var key = command?.Trim().ToLowerInvariant() ?? "";

            string line = CommandToText.TryGetValue(key, out var mapped) ? mapped : "Move!"; 

            SafeSetCenterText(line);
            // Fire-and-forget. The pop runs alongside the next instruction and stops when the
            // lifetime token is cancelled.
            _ = AnimateTextPopAsync(_lifetimeCts?.Token ?? CancellationToken.None);
        }

        private void SafeSetCenterText(string text)
        {
            if (CenterText == null) return;
            // Posted so the text can be set from any thread; the null check runs on the calling
            // thread.
            Dispatcher.UIThread.Post(() => CenterText.Text = text);
        }

        private async Task AnimateTextPopAsync(CancellationToken token)
        {
            // Gets the scale child of the shared group; the translate output is not used here.
            EnsureTextTransforms(out var scale, out var translate);

            const double from = 1.0;
            const double to   = 1.12;
            const int upMs    = 120;
            const int downMs  = 160;

            // Grows to 1.12 over 120 ms, then shrinks back over 160 ms. Each leg awaits the UI
            // thread per step, so real timing runs somewhat longer.
            await AnimateScale(scale, from, to, upMs, token);
            await AnimateScale(scale, to, from, downMs, token);
        }

        private static async Task AnimateScale(ScaleTransform transform, double from, double to, int durationMs, CancellationToken token)
        {
            // cosine ease (cheap + smooth)
            var steps = Math.Max(18, durationMs / 16); // keep it light
            for (int i = 0; i <= steps && !token.IsCancellationRequested; i++)
            {
                double t = (double)i / steps;
                t = 0.5 - 0.5 * Math.Cos(Math.PI * t);
                double val = from + (to - from) * t;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    transform.ScaleX = val;
                    transform.ScaleY = val;
                });

                // The delay is at least 1 ms, so long step counts never produce a zero delay.
                var delay = Math.Max(1, durationMs / steps);
                await Task.Delay(delay, token);
            }
        }

        /// <summary>
        /// Always returns a scale and a translate. When CenterText exists, both are children of one
        /// TransformGroup on it; without CenterText they are detached new objects that affect
        /// nothing.
        /// </summary>
        private void EnsureTextTransforms(out ScaleTransform scale, out TranslateTransform translate)
        {
            scale = null!;
            translate = null!;

            if (CenterText is null)
            {
                // Fallback
                scale = new ScaleTransform();
                translate = new TranslateTransform();
                return;
            }

            // If there's already a TransformGroup, ensure it has scale + translate
            if (CenterText.RenderTransform is TransformGroup grp)
            {
                scale = grp.Children.OfType<ScaleTransform>().FirstOrDefault() ?? new ScaleTransform(1, 1);
                translate = grp.Children.OfType<TranslateTransform>().FirstOrDefault() ?? new TranslateTransform(0, 0);

                // The scale is inserted first so it is applied before the translate, keeping the
                // bob offset unscaled. A translate that is already there, such as the bob's, is
                // kept as is.
                if (!grp.Children.Contains(scale)) grp.Children.Insert(0, scale);
                if (!grp.Children.Contains(translate)) grp.Children.Add(translate);
            }
            else
            {
                // No group yet. Try reuse single existing scale/translate, else create and build a group
                var existingTranslate = CenterText.RenderTransform as TranslateTransform;
                // Only a lone TranslateTransform or ScaleTransform is reused. Any other single
                // transform is replaced by the new group in the final branch, not preserved.
                var existingScale = CenterText.RenderTransform as ScaleTransform;

                if (existingTranslate != null)
                {
                    translate = existingTranslate;
                    scale = new ScaleTransform(1, 1);

                    var newGrp = new TransformGroup();
                    newGrp.Children.Add(scale);
                    newGrp.Children.Add(translate);
                    CenterText.RenderTransform = newGrp;
                }
                else if (existingScale != null)
                {
                    scale = existingScale;
                    translate = new TranslateTransform(0, 0);

                    var newGrp = new TransformGroup();
                    newGrp.Children.Add(scale);
                    newGrp.Children.Add(translate);
                    CenterText.RenderTransform = newGrp;
                }
                else
                {
                    // No transforms at all
                    scale = new ScaleTransform(1, 1);
                    translate = new TranslateTransform(0, 0);

                    var newGrp = new TransformGroup();
                    newGrp.Children.Add(scale);
                    newGrp.Children.Add(translate);
                    CenterText.RenderTransform = newGrp;
                }
            }

            // Make sure scaling pivots around the center
            CenterText.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        }

        /// <summary>
        /// Eases the text opacity from its current value to 0 over about durationMs, then sets it
        /// exactly to 0.
        /// </summary>
        private async Task FadeOutCenterTextAsync(int durationMs = 800, CancellationToken token = default)
        {
            if (CenterText == null) return;

            var from = CenterText.Opacity;
            var to   = 0.0;
            // For 1000 ms: max(20, 30) = 30 steps of 33 ms each.
            var steps = Math.Max(20, durationMs / 33);

            for (int i = 0; i <= steps && !token.IsCancellationRequested; i++)
            {
                var t = (double)i / steps;
                t = 0.5 - 0.5 * Math.Cos(Math.PI * t);
                var val = from + (to - from) * t;

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => CenterText.Opacity = val);
                await Task.Delay(durationMs / steps, token);
            }

            // Reached when the loop ends on the cancellation check; cancellation during a delay
            // throws instead, and this line does not run.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => CenterText.Opacity = to);
        }

        // Load audio files
        private void PreloadAllAudio()
        {
            // Preloads all five songs, the three coach clips and every instruction clip up front,
            // so later playback is less likely to wait on loading.
            foreach (var n in _movementTracks)      SafePreload(SongPath(n));
            SafePreload(CoachPath("Coach Intro"));
            SafePreload(CoachPath("Coach Speed Up"));
            SafePreload(CoachPath("Coach Outro"));
            foreach (var n in _instructionNames)    SafePreload(FxPath(n));
        }

        private static void SafePreload(string path)
        {
            // Failures are swallowed per file, so one missing file does not stop the rest from
            // loading.
            try { SoundManager.Instance.PreloadSound(path); }
            catch { /* ignore; play() will still work when needed */ }
        }

        // Command to Text
        private static readonly Dictionary<string, string> CommandToText =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["clap behind your back"] = "Clap Behind",
                ["Clap Above Your Head"]  = "Clap Above",
                ["Freestyle"]             = "Freestyle",
                ["Jumping Jacks"]         = "Jumping Jacks",
                ["Low As You Can Go"]     = "Low",
                ["One Leg"]               = "One Leg",
                ["Pat"]                   = "Pat",
                ["Point"]                 = "Point",
                ["Rurrahh"]               = "Huraah!",
                ["Spin Left"]             = "Spin Left",
                ["Spin Right"]            = "Spin Right",
                ["Stretch To The Sky"]    = "Stretch",
                ["Touch You Toes"]        = "Touch Toes",
                ["Wiggle"]                = "Wiggle",
                ["favorite dance move"]   = "Dance",
                ["jump"]                  = "Jump",
                ["left leg stomps"]       = "Left Stomp",
                ["right leg stomps"]      = "Right Stomp",
                ["sway back and forth"]   = "Sway"
            };

        /// <summary>
        /// Schedule a coach prompt at an absolute song time (seconds from 0).
        /// The coach clip drives gating for instruction FX windows automatically.
        /// </summary>
        /// <param name="clipKey">"Coach Intro" | "Coach Speed Up" | "Coach Outro"</param>
        /// <param name="atSeconds">Absolute start time in the song (seconds)</param>
        /// <param name="onStart">Optional: e.g., cancel slow loops when "Coach Speed Up" starts</param>
        private void ScheduleCoach(string clipKey, double atSeconds, Action? onStart = null)
        {
            // Duration for gating (fallback if missing)
            double dur = _coachDurations.TryGetValue(clipKey, out var d) ? d : 2.5;

            // Reserve a gated window: [start - pre, end + post]
            double gateStart = Math.Max(0, atSeconds - CoachPreRoll);
            // Example: Run Run's intro at 2.74 s with 2.2 s duration blocks 2.39 to 5.29. Near
            // zero, Max keeps the start from going negative, as with Drop The Beat at 0.01.
            double gateEnd   =                atSeconds + dur  + CoachPostRoll;
            // Added at setup time, before the clip plays, so instructions scheduled later in
            // ScheduleBars are blocked ahead of time.
            _coachWindows.Add((gateStart, gateEnd));

            // The callback runs onStart first, so the previous tempo bucket is cancelled before
            // the clip sounds. It then schedules its own release, timed from the moment it fires.
            Schedule(() =>
            {
                // Optional canceller (e.g., CancelFxBucket(_fxSlowCts))
                onStart?.Invoke();

                // Gate instruction FX while coach speaks
                _isCoachPlaying = true;
                SoundManager.Instance.PlaySound(clipKey, 1.0f);   // fire and forget

                // Only the outro fades the center text. The fade is fire-and-forget and stops when
                // the lifetime token is cancelled.
                if (clipKey.Equals("Coach Outro", StringComparison.OrdinalIgnoreCase))
                {
                    _ = FadeOutCenterTextAsync(durationMs: 1000,
                                               token: _lifetimeCts?.Token ?? CancellationToken.None);
                }

                // Release gate roughly when the clip ends (+ a small tail)
                Schedule(() => _isCoachPlaying = false, dur + CoachPostRoll, null);
            }, atSeconds);
        }
    }
}
