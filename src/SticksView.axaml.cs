/*
 * Draws random names from a jar of sticks and shows each one with a slide-up animation,
 * alternating between two name hosts. On attach, both hosts are parked offscreen, the class saved
 * by the routines is applied, and a first draw is queued. Each draw restarts a two-second
 * countdown that navigates back, removes absent students, picks a random stick, may speak the name
 * through a shipped sound, a local WAV or text-to-speech, and then animates it in. An empty jar
 * instead triggers a refill that shows "Resetting". The jar lives in SticksSettings.CurrentSticks,
 * and the two cancellation sources let each new draw or swap cancel the earlier pending one.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace eldaTor;

public partial class SticksView : UserControl
{
    /// <summary>
    /// One generator is shared by the action-sound choice and the stick pick.
    /// </summary>
    private readonly Random _random;
    /// <summary>
    /// Replaced on every draw and cancelled by the back button, so only the latest pending
    /// auto-navigation can run.
    /// </summary>
    private CancellationTokenSource? _navigationCancellationTokenSource;

    /// <summary>
    /// Matches "Student 1" through "Student 25", ignoring case; "student 7" matches, while "Student
    /// 0" and "Student 26" do not.
    /// </summary>
    private static readonly Regex DefaultStudentRegex =
        new Regex(@"^Student\s+(?:[1-9]|1\d|2[0-5])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Picks which half of the NameA/NameB pair is active; each swap flips it, so the two hosts
    /// take turns.
    /// </summary>
    private bool _useA;
    /// <summary>
    /// Cancelled and replaced at the start of each swap, which stops the previous swap's delayed
    /// hide.
    /// </summary>
    private CancellationTokenSource? _animationCts;
    private bool _isAnimating;

    private Avalonia.Threading.DispatcherTimer? _offlineBannerTimer;
    /// <summary>
    /// Never cleared here, so the offline banner appears at most once per instance of this view.
    /// </summary>
    private bool _offlineBannerShownThisSession;

    private TextBlock ActiveBlock => _useA ? NameA : NameB;
    private TextBlock IncomingBlock => _useA ? NameB : NameA;

    private Viewbox ActiveHost => _useA ? NameAHost : NameBHost;
    private Viewbox IncomingHost => _useA ? NameBHost : NameAHost;

    /// <summary>
    /// Parking distance below the view: its height, but at least 800; a height of 600 gives 800,
    /// 1080 gives 1080, and a non-finite height gives 800.
    /// </summary>
    private double OffscreenY => double.IsNaN(Bounds.Height) || double.IsInfinity(Bounds.Height)
        ? 800
        : Math.Max(800, Bounds.Height);

    private static bool IsDefaultStudentName(string name)
    {
        // Blank input never counts as a default name; trimming lets " Student 3 " match.
        if (string.IsNullOrWhiteSpace(name)) return false;
        return DefaultStudentRegex.IsMatch(name.Trim());
    }

    public SticksView()
    {
        InitializeComponent();
        _random = new Random();
    }

    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Both hosts start hidden and offscreen, so the first swap slides in from below.
        ResetHostOffscreen(NameAHost);
        ResetHostOffscreen(NameBHost);

        // Pull any class saved by Home Routine Configuration before the first
        // Sticks spin.
        await ClassesManager.ApplyClassFromRoutinesNow();

        // The first draw is queued on the UI thread and runs only after the routine class has been
        // applied.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ClickAction();
        }, Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Captures the current pair before flipping _useA, so the block that is filled here becomes
    /// the active one for the next swap.
    /// </summary>
    private async Task SwapToNameAsync(string text, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var outgoingBlock = ActiveBlock;
        var incomingBlock = IncomingBlock;
        var outgoingHost  = ActiveHost;
        var incomingHost  = IncomingHost;

        // The flip happens before any await, so a swap that starts while this one is yielding sees
        // the new pair.
        _useA = !_useA;

        incomingBlock.Text = text;

        // --- Incoming host: start offscreen, visible but transparent ---
        incomingHost.IsVisible = true;
        incomingHost.Opacity = 0;
        incomingHost.ZIndex = 2;
        // Snapped down with transitions off and kept visible, so the later move to zero is the
        // only animated one.
        ResetHostOffscreen(incomingHost, makeInvisible: false);  // teleport to offscreen, no transition

        // --- Outgoing host: fade and hide after transition ---
        if (outgoingHost.IsVisible)
        {
            // The outgoing host is raised above the incoming one (3 over 2) while it fades.
            outgoingHost.ZIndex = 3;
            outgoingHost.Opacity = 0;
            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    // After 220 ms the faded host is hidden and parked offscreen; if a newer swap
                    // cancels the token first, it stays where it is.
                    await Task.Delay(220, token);
                    if (!token.IsCancellationRequested)
                    {
                        outgoingHost.IsVisible = false;
                        ResetHostOffscreen(outgoingHost);
                    }
                }
                catch (TaskCanceledException) { /* ignore */ }
            });
        }

        // --- Only now trigger the transition: incoming slides up into view ---
        await Task.Yield(); // one frame so the teleport above is flushed

        // Set after the yield, so the host's transitions animate from the parked position up to
        // zero.
        incomingHost.Opacity = 1;
        incomingHost.RenderTransform = TransformOperations.Parse("translate(0px, 0px)");
    }
    
    private void HostSetTransformWithoutTransition(Viewbox host, double yPx)
    {
        // A non-finite offset falls back to 800 px.
        if (double.IsNaN(yPx) || double.IsInfinity(yPx))
            yPx = 800;

        // Clearing transitions makes the next transform take effect instantly; ClearValue
        // afterwards drops the local null so the non-local transitions apply again.
        host.SetValue(Animatable.TransitionsProperty, null!);

        // The invariant culture keeps a decimal point in the offset, so 812.5 becomes "812.5px"
        // even under a culture that writes "812,5".
        var translate = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"translate(0px, {yPx}px)"
        );

        try
        {
            host.RenderTransform = TransformOperations.Parse(translate);
        }
        catch (FormatException)
        {
            // If parsing still fails, the host is parked at the default 800 px.
            host.RenderTransform = TransformOperations.Parse("translate(0px, 800px)");
        }

        host.ClearValue(Animatable.TransitionsProperty);
    }

    private void ResetHostOffscreen(Viewbox host, bool makeInvisible = true)
    {
        // Bypass the RenderTransform transition entirely.
        // This snaps the host instantly to OffscreenY with no animation.
        HostSetTransformWithoutTransition(host, OffscreenY);

        // Callers pass false for the incoming host, which must stay visible for its slide-in.
        if (makeInvisible)
        {
            host.Opacity   = 0;
            host.IsVisible = false;
        }
    }

    private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses that land on a button are left to that button's own handler.
        if (e.Source is Button)
        {
            return;
        }

        ClickAction();
    }

    public void ClickAction()
    {
        // Every draw resets the settings timer and restarts the two-second auto-navigation.
        SticksSettings.ResetTimer();
        StartDelayedNavigation();

        // Get class students
        CreatedClasses? _class = ClassesManager.GetSelectedClass();

        if (_class?.Students?.Any() == true)
        {
            // A real class with an empty jar refills the jar instead of drawing.
            if (SticksSettings.CurrentSticks == null || SticksSettings.CurrentSticks.Count == 0)
            {
                _ = ShowResettingJarAsync();
                return;
            }
            else
            {
                // Use existing currentSticks (it has been decremented already)
                // But still need to filter out newly added absent students
                HashSet<string> absentNames = ClassesManager.AbsentStudents.Select(student => student.Name).ToHashSet();  // Cache for O(1) lookups
                // Absent students are removed on every draw, since the jar may have been filled
                // before they were marked absent.
                SticksSettings.CurrentSticks.RemoveAll(name => absentNames.Contains(name));
            }
        }
        else
        {
            // No valid class: create virtual students (only if not already created)
            if (SticksSettings.CurrentSticks == null || SticksSettings.CurrentSticks.Count == 0)
            {
                // With no class, the jar is filled with "Student 1" to "Student 25", which are
                // names the default regex matches.
                SticksSettings.CurrentSticks = Enumerable.Range(1, 25).Select(i => $"Student {i}").ToList();
            }
        }

        // Removing absent students can empty the jar, which also leads to a refill.
        if (SticksSettings.CurrentSticks.Count == 0)
        {
            _ = ShowResettingJarAsync(); //if there's no students left, reset the jar
            return;
        }

        // Play a random action sound
        var soundKeys = new List<string>
        {
            "sticks_action1",
            "sticks_action2",
            "sticks_action3",
        };
        // Plays one of the three action sounds at random.
        SoundManager.Instance.PlaySound(soundKeys[_random.Next(soundKeys.Count)]);

        // Pick random student and select name to animate (from the class)
        int randomIndex = _random.Next(SticksSettings.CurrentSticks.Count);
        // Next(Count) returns 0 to Count−1, so with five sticks the index is 0 to 4.
        string selectedStudentName = SticksSettings.CurrentSticks[randomIndex];

        // Remove from currentSticks if false random is on (or trueRandom == off) (from this FILTERED list, no absent students)
        if (SticksSettings.TrueRandom == SticksSettings.TrueRandomOptions.Off)
        {
            // With TrueRandom off, the drawn stick leaves the jar, so each name comes up once
            // before a refill; with it on, names can repeat.
            SticksSettings.CurrentSticks.RemoveAt(randomIndex);
        }

        if (SticksSettings.Voice == SticksSettings.VoiceOptions.On)
        {
            // For the generated names _class is null, so student is null and the drawn name itself
            // is used for speech.
            CreatedStudent? student = _class?.Students.FirstOrDefault(student => student.Name == selectedStudentName);
            string ttsName =
                string.IsNullOrWhiteSpace(student?.Pronunciation)
                    ? selectedStudentName
                    : student.Pronunciation;

            // 1. Shipped/default names.
            if (IsDefaultStudentName(selectedStudentName))
            {
                // Default names double as sound keys.
                SoundManager.Instance.PlaySound(selectedStudentName);
            }
            // 2. Teacher-uploaded local WAV files.
            else if (TryPlayLocalStudentAudio(selectedStudentName))
            {
                // Plays Sounds/Students/<name>.wav if present.
            }
            else
            {
                var tts = TextToSpeechManager.Instance;

                // Counts as offline only when there is no internet and no cached MP3 for this
                // name; otherwise TTSNameSafe is started without being awaited.
                bool offline =
                    !tts.IsInternetAvailable() &&
                    !tts.HasCachedMp3(ttsName);

                if (offline)
                {
                    ShowOfflineBannerOnce(
                        "No internet or names are still getting fetched. Once fetched, internet is no longer needed.",
                        8000
                    );
                }
                else
                {
                    _ = TTSNameSafe(ttsName);
                }
            }
        }

        // Runs whichever voice path was taken; as an async void call it is not awaited.
        AnimateSwapAsync(selectedStudentName);
    }

    private async void AnimateSwapAsync(string name)
    {
        // cancel any previous animation
        _animationCts?.Cancel();
        // A fresh source per swap, so cancelling this one affects only this swap's delayed hide.
        _animationCts = new CancellationTokenSource();
        CancellationToken token = _animationCts.Token;

        try
        {
            await SwapToNameAsync(name, token);
        }
        catch (TaskCanceledException) { /* ignore */ }
    }

    private async Task ShowResettingJarAsync()
    {
        // Refills the jar, then shows "Resetting" with the same swap animation.
        SticksSettings.ResetSticks(); // restore student sticks back to jar
        SoundManager.Instance.PlaySound("sticks_reset");

        _animationCts?.Cancel();
        _animationCts = new();

        try
        {
            await SwapToNameAsync("Resetting", _animationCts.Token);
        }
        catch (TaskCanceledException) { /* ignore */ }
    }

    /// <summary>
    /// Uses a fixed voice and style; any failure is swallowed so a speech problem never stops a
    /// draw.
    /// </summary>
    private async Task TTSNameSafe(string pronunciation)
    {
        try
        {
            // Wait until the MP3 is available
            await TextToSpeechManager.Instance.CheckOrSynthesizeAudioAsync(
                pronunciation,
                pronunciation,
                "en-US-SaraNeural",
                "cheerful");
        }
        catch (Exception)
        {
            // silently fail - animation continues
        }
    }

    /// <summary>
    /// Navigates back 2000 ms after the last draw; each new call cancels the earlier wait, so rapid
    /// draws keep the view open.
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
                await Task.Delay(2000, token);
                // after waiting, navigate back if not cancelled
                _ = NavigationManager.NavigateBackAsync(false);
            }
            catch (TaskCanceledException) { /* do nothing */ }
        });
    }
    
    private void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        // Cancelling the pending wait stops a second navigation from firing after this one.
        _navigationCancellationTokenSource?.Cancel();
        _ = NavigationManager.NavigateBackAsync(false);
    }

    private void ShowOfflineBannerOnce(string message, int hideAfterMs = 8000)
    {
        if (_offlineBannerShownThisSession)
        {
            return;
        }
        _offlineBannerShownThisSession = true;

        Dispatcher.UIThread.Post(() =>
        {
            OfflineBannerText.Text = message;
            OfflineBanner.IsVisible = true;

            // Any earlier timer is stopped before it is replaced, so an old tick cannot hide a
            // newer banner early.
            _offlineBannerTimer?.Stop();

            _offlineBannerTimer = new Avalonia.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(hideAfterMs)
            };

            _offlineBannerTimer.Tick += (_, __) =>
            {
                // The timer stops on its first tick, so the banner hides once.
                _offlineBannerTimer?.Stop();
                OfflineBanner.IsVisible = false;
            };

            _offlineBannerTimer.Start();
        });
    }
    
    private void SafePlaySound(string soundKeyOrPath)
    {
        try
        {
            // Exceptions from playback are swallowed here so none reach the UI thread.
            SoundManager.Instance.PlaySound(soundKeyOrPath);
        }
        catch (Exception)
        {
            // Keep silent; no exceptions leaking up the UI thread.
        }
    }
    
    private bool TryPlayLocalStudentAudio(string studentName)
    {
        if (string.IsNullOrWhiteSpace(studentName))
        {
            return false;
        }

        // For the name "Ana", the path is <app base>/Sounds/Students/Ana.wav.
        var path = System.IO.Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "Sounds", "Students",
            studentName + ".wav"
        );

        if (!System.IO.File.Exists(path))
        {
            return false;
        }

        try
        {
            // The sound is preloaded by path but played by the student name, so it plays only when
            // preloading registers it under that name; otherwise false sends the caller on to
            // text-to-speech.
            SoundManager.Instance.PreloadSound(path);
        }
        catch
        {
            // ignore; maybe file is being written / locked; still try key-based play
        }

        // If preloaded, play by sound key
        if (SoundManager.Instance.IsSoundPreloaded(studentName))
        {
            SafePlaySound(studentName);
            return true;
        }

        return false;
    }

}
