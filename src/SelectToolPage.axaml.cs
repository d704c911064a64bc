/*
 * Runs the tool-picker screen. Each tool button opens either the tool itself or, when the app is
 * in tool-settings mode, that tool's settings, through ShowOrRun or ShowOrRunWithPaywall.
 * UpdateUIValues reads static state from Tool_Settings, ClassesManager and NotesManager and turns
 * each value that differs from its default into a small badge. The HeartsUpdated and SticksUpdated
 * events refresh single badges on the UI thread, and detaching removes those subscriptions and
 * stops the auto-appear timer. A reset hint shows while any tool holds a non-default value, until
 * HasSeenResetMessage3 is set. Other handlers cover back navigation, attendance, updates,
 * reset-all, narrow-width sizing and a timer that fades to the display screen.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;       // Rectangle
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Path = System.IO.Path;
using MyNamespace;
using eldaTor.Models;
using eldaTor.Services;
using System.Reactive.Disposables;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using System.Collections.Generic;
namespace eldaTor;
public partial class SelectToolView : UserControl
{

    /// <summary>
    /// Returns true when any tool differs from its default, using the same defaults UpdateUIValues
    /// uses to hide badges. Sticks default to the selected class's student count, or 25 with no
    /// class. Hearts default to Amount + 1. Tallies, noise marks and time lost default to zero, and
    /// music to a blank name. Example: a class of 20 with 18 sticks left gives true.
    /// </summary>
    private bool HasAnyResettableToolValue()
    {
        var @class = ClassesManager.GetSelectedClass();
        int studentCount = @class?.Students.Count ?? 0;

        // With no class, studentCount is 0 and is not used; the fixed fallback of 25 is compared
        // instead.
        bool hasSticks = @class != null
            ? Tool_Settings.SticksSettings.CurrentSticks.Count != studentCount
            : Tool_Settings.SticksSettings.CurrentSticks.Count != 25;

        bool hasTallies = Tool_Settings.TalliesSettings.CurrentGoodTallies != 0 ||
                          Tool_Settings.TalliesSettings.CurrentBadTallies != 0;

        // Amount is cast to int before adding one, so an Amount of 4 makes 5 the full, untouched
        // heart count.
        bool hasHearts = Tool_Settings.HeartsSettings.CurrentAmountOfHearts !=
                         (int)Tool_Settings.HeartsSettings.Amount + 1;

        bool hasNoiseMarks = Tool_Settings.NoiseMeterSettings.CurrentNoiseMarks != 0;
        bool hasTimeLost = Tool_Settings.TimeLostSettings.CurrentTimeLost != 0;
        bool hasMusic = !string.IsNullOrWhiteSpace(Tool_Settings.MusicBoxSettings.CurrentPlaying);

        return hasSticks || hasTallies || hasHearts || hasNoiseMarks || hasTimeLost || hasMusic;
    }

    /// <summary>
    /// Shows the hint only outside settings mode, before the user has marked it used, and while
    /// something is resettable. In any other case it goes through the fading hide path.
    /// </summary>
    private void UpdateToolResetHint()
{
    bool shouldShow = NavigationManager.CurrentRoomState != NavigationManager.CurrentRoomBank.ToolSettings
                      && !UserLocalData.HasSeenResetMessage3
                      && HasAnyResettableToolValue();

    if (!shouldShow)
    {
        HideToolResetHint();
        return;
    }

    ToolResetHintText.Text = "Right click a tool's buttons to reset it.";

    // A hidden hint is first made visible at zero opacity, so it starts from transparent before
    // its opacity is raised to full.
    if (!ToolResetHintText.IsVisible)
    {
        ToolResetHintText.Opacity = 0;
        ToolResetHintText.IsVisible = true;
    }

    ToolResetHintText.Opacity = 1;
}

/// <summary>
/// Drops opacity to zero at once and collapses the element 300 ms later. An already-hidden hint
/// returns early, so repeated calls start no extra timers.
/// </summary>
private void HideToolResetHint()
{
    if (!ToolResetHintText.IsVisible)
        return;

    ToolResetHintText.Opacity = 0;

    var timer = new DispatcherTimer
    {
        Interval = TimeSpan.FromMilliseconds(300)
    };

    timer.Tick += (_, _) =>
    {
        timer.Stop();

        // If UpdateToolResetHint showed the hint again within those 300 ms, its opacity is 1 and
        // this late tick leaves it visible.
        if (ToolResetHintText.Opacity == 0)
            ToolResetHintText.IsVisible = false;
    };

    timer.Start();
}

/// <summary>
/// Sets the flag only once; later calls do nothing. Because UpdateToolResetHint checks this flag,
/// the hint stays hidden from then on.
/// </summary>
private void MarkToolResetHintUsed()
{
    if (!UserLocalData.HasSeenResetMessage3)
    {
        UserLocalData.HasSeenResetMessage3 = true;
        HideToolResetHint();
    }
}

    /// <summary>
    /// Linear interpolation: Lerp(10, 20, 0.25) gives 12.5. A t outside 0..1 extrapolates beyond a
    /// or b.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {

        // The track name is cleared before music stops, so the music badge and the resettable
        // check both treat nothing as playing.
        Tool_Settings.MusicBoxSettings.CurrentPlaying = "";
        MusicPlayer.StopAllMusic();

        NavigationManager.NavigateBackAsync(useTransition: true);

    }

    private void UpdateOnButtonClick(object sender, RoutedEventArgs e)
    {
        // The view switch happens before the update call starts, so the fetching screen is already
        // shown while that work continues.
        NavigationManager.NavigateViews(
            new FetchingUpdate(),
            NavigationManager.CurrentRoomBank.FetchUpdate,
            useTransition: true);

        // Kick off the update check + download in the background
        UpdateService.CheckAndUpdateAsync();
    }

    private async void OnPersonClick(object sender, RoutedEventArgs e)
    {

        // Push Today's Class to the host immediately so the list reflects when
        // Absent was tapped, not whatever the next minute tick happens to be.
        await ClassesManager.ApplyClassFromRoutinesNow();

        // This runs only after the class has been applied, so the list view is built from the
        // updated class.
        NavigationManager.NavigateViews(new ListView(),
            NavigationManager.CurrentRoomBank.attendanceList,
            useTransition: true);

    }

    /// <summary>
    /// Shows a one-time explanation, then puts every tool back to the defaults
    /// HasAnyResettableToolValue checks. Hearts also get their replenish timer reset.
    /// </summary>
    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        if (!UserLocalData.HasSeenResetMessage)
        {
            DesktopOnlyMessage.ShowPlatformMessage("This button will reset all tools. You can also reset a specific tool by holding down or right clicking its button!");
            UserLocalData.HasSeenResetMessage = true;
        }

        Tool_Settings.TalliesSettings.CurrentBadTallies = 0;
        Tool_Settings.TalliesSettings.CurrentGoodTallies = 0;
        Tool_Settings.HeartsSettings.CurrentAmountOfHearts =
          (int)Tool_Settings.HeartsSettings.Amount + 1;
        Tool_Settings.HeartsSettings.ResetReplenishTimer();
        Tool_Settings.NoiseMeterSettings.CurrentNoiseMarks = 0;
        Tool_Settings.TimeLostSettings.CurrentTimeLost = 0;
        Tool_Settings.SticksSettings.ResetSticks();
        MusicPlayer.StopAllMusic();
        Tool_Settings.MusicBoxSettings.CurrentPlaying = "";
        // Refreshing here clears all badges and, through UpdateToolResetHint, hides the hint once
        // nothing is left to reset.
        UpdateUIValues();
    }

    /// <summary>
    /// Any earlier timer is always stopped and dropped first, so at most one auto-appear timer
    /// exists. In settings mode nothing is scheduled.
    /// </summary>
    private void StartAutoAppearTimer()
    {
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
        {
            _autoAppearTimer?.Stop();
            _autoAppearTimer = null;
            return;
        }

        _autoAppearTimer?.Stop();
        _autoAppearTimer = null;

        string setting = Tool_Settings.ScreenDisplaySettings.AutoAppear;
        // "Off" returns before a delay is computed, and any unknown text also maps to zero below,
        // so no timer is created.
        if (setting == "Off") return;

        // Example: "After 1 Minute" gives 60 seconds and "After 30 Seconds" gives 30.
        TimeSpan delay = setting switch
        {
            "After 30 Seconds" => TimeSpan.FromSeconds(30),
            "After 1 Minute" => TimeSpan.FromMinutes(1),
            _ => TimeSpan.Zero,
        };

        if (delay == TimeSpan.Zero) return;

        _autoAppearTimer = new DispatcherTimer { Interval = delay };
        _autoAppearTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per start, even while the await below is
            // still running.
            _autoAppearTimer?.Stop();
            // When _navigatingAway is set, the tick ends without changing view.
            if (_navigatingAway) return;

            // Fades to the display screen over 600 ms after a 60 ms pause and adds it to the back
            // stack.
            await NavigationManager.FadeToViewAsync(
                new DisplayClockRoutinesView(),
                NavigationManager.CurrentRoomBank.displayScreenTool,
                durationMs: 600,
                preWaitMs: 60,
                addToBackStack: true);
        };
        _autoAppearTimer.Start();
    }
    /// <summary>
    /// The narrow layout uses larger targets (56 instead of 44) and adds dy to its top margins; the
    /// wide layout uses fixed offsets. Both branches set the same properties, so switching layouts
    /// fully overwrites the previous one.
    /// </summary>
    private void ApplyTopButtonSizing(bool isNarrow)
    {
        // ↑ Change this number to shift everything up / down
        double dy = 0;

        if (isNarrow)
        {
            BackButton.Width = 56;
            BackButton.Height = 56;
            // A radius of 28 is half the 56 size, which makes the button round; the wide branch
            // pairs 22 with 44 in the same way.
            BackButton.CornerRadius = new CornerRadius(28);
            BackButton.Margin = new Thickness(26, 60 + dy, 0, 0);
            BackButtonIcon.Width = 43;
            BackButtonIcon.Height = 41;

            AbsentButtonShell.Width = 56;
            AbsentButtonShell.Height = 57;
            // Both layouts take the quick-button corner radius from IconSizeAtLow; only the narrow
            // layout takes spacing from MarginAtHigh.
            AbsentButtonShell.CornerRadius = new CornerRadius(IconSizeAtLow);

            ResetButtonShell.Width = 57;
            ResetButtonShell.Height = 55;
            ResetButtonShell.CornerRadius = new CornerRadius(IconSizeAtLow);

            AbsentQuickIcon.Width = 25;
            AbsentQuickIcon.Height = 25;
            ResetQuickIcon.Width = 25;
            ResetQuickIcon.Height = 25;

            quickButtonsStack.Margin = new Thickness(0, 59 + dy, 29, 0);
            quickButtonsStack.Spacing = MarginAtHigh;

            UpdateButton.Margin = new Thickness(0, 58 + dy, 0, 0);
        }
        else
        {
            BackButton.Width = 44;
            BackButton.Height = 44;
            BackButton.CornerRadius = new CornerRadius(22);
            BackButton.Margin = new Thickness(26, 76, 0, 0);
            BackButtonIcon.Width = 33;
            BackButtonIcon.Height = 32;

            AbsentButtonShell.Width = 44;
            AbsentButtonShell.Height = 44;
            AbsentButtonShell.CornerRadius = new CornerRadius(IconSizeAtLow);

            ResetButtonShell.Width = 44;
            ResetButtonShell.Height = 44;
            ResetButtonShell.CornerRadius = new CornerRadius(IconSizeAtLow);

            AbsentQuickIcon.Width = 20;
            AbsentQuickIcon.Height = 20;
            ResetQuickIcon.Width = 20;
            ResetQuickIcon.Height = 20;

            quickButtonsStack.Margin = new Thickness(0, 78, 29, 0);
            quickButtonsStack.Spacing = 8;

            UpdateButton.Margin = new Thickness(0, 58, 0, 0);
        }
    }


    /// <summary>
    /// Unsubscribes itself before doing its work, so the crown update runs once per subscription.
    /// </summary>
    private void OnControlLoaded_UpdateCrowns(object? sender, RoutedEventArgs e)
    {
        Loaded -= OnControlLoaded_UpdateCrowns;
        UpdateCrownVisibility();
    }

    /// <summary>
    /// Present icons show only when the user role is exactly "None". Null entries in the array are
    /// skipped, and every icon that is set also gets PresentIconOpacity.
    /// </summary>
    private void UpdateCrownVisibility()
    {
        bool isPresent = UserLocalData.CurrentUserRole == "None";
        Control?[] icons = { BellPresentIcon, TimerPresentIcon, SticksPresentIcon, TalliesPresentIcon };
        foreach (var icon in icons)
            if (icon != null)
            {
                icon.IsVisible = isPresent;
                icon.Opacity = PresentIconOpacity;
            }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. When an update is flagged, the update
    /// button appears and pulses; otherwise it is hidden.
    /// </summary>
    private Task InitializeViewAsync()
    {

        UpdateService.CheckForUpdatesAsyncCall();

        if (UpdateService.UpdatesAvailable)
        {
            UpdateButton.IsVisible = true;
            UpdateButton.Opacity = 0.4;

            // Each cycle goes 0.4 → 1.0 → 0.4 over 3 seconds, so 1000 iterations last about 3000
            // seconds, or 50 minutes.
            var animation = new Animation
            {
                Duration = TimeSpan.FromSeconds(3),
                Easing = new SineEaseInOut(),
                IterationCount = new IterationCount(1000)
            };
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(0),
                Setters = { new Setter(Visual.OpacityProperty, 0.4) }
            });
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(0.5),
                Setters = { new Setter(Visual.OpacityProperty, 1.0) }
            });
            animation.Children.Add(new KeyFrame
            {
                Cue = new Cue(1),
                Setters = { new Setter(Visual.OpacityProperty, 0.4) }
            });

            // The animation task is discarded, so the method returns while the pulse keeps
            // running.
            _ = animation.RunAsync(UpdateButton);
        }
        else
        {
            UpdateButton.IsVisible = false;
        }
            return Task.CompletedTask;
    }
    /// <summary>
    /// A null text becomes empty. Whitespace-only text hides both the label and its badge border,
    /// so empty text is the way to say a value is at its default.
    /// </summary>
    private static void SetBadge(TextBlock label, Border badge, string text)
    {
        label.Text = text ?? "";
        bool show = !string.IsNullOrWhiteSpace(label.Text);
        label.IsVisible = show;   // label handles empty → always hide
        badge.IsVisible = show;
    }

    /// <summary>
    /// Empty text hides each of the seven badges through the same SetBadge path.
    /// </summary>
    private void HideAllBadges()
    {
        SetBadge(HeartsLabel, HeartsLabelBadge, "");
        SetBadge(NoiseMeterLabel, NoiseMeterLabelBadge, "");
        SetBadge(TalliesLabel, TalliesLabelBadge, "");
        SetBadge(SticksLabel, SticksLabelBadge, "");
        SetBadge(TimeLostLabel, TimeLostLabelBadge, "");
        SetBadge(MusicBoxLabel, MusicBoxLabelBadge, "");
        SetBadge(NotesLabel, NotesLabelBadge, "");
    }

    /// <summary>
    /// Builds one string per badge, where empty means the value is at its default. In settings mode
    /// every badge and the hint are hidden after the strings are built.
    /// </summary>
    private void UpdateUIValues()
    {
        string heart = Tool_Settings.HeartsSettings.CurrentAmountOfHearts.ToString();
        // Full hearts (Amount + 1) leave the badge empty, matching the hearts check in
        // HasAnyResettableToolValue.
        if (Tool_Settings.HeartsSettings.CurrentAmountOfHearts ==
            (int)Tool_Settings.HeartsSettings.Amount + 1)
            heart = "";

        // Only the REAL class length is a meaningful "default".
        var @class = ClassesManager.GetSelectedClass();
        int studentCount = @class?.Students.Count ?? 0;

        string stick = Tool_Settings.SticksSettings.CurrentSticks.Count.ToString();
        // With no class, studentCount is 0, so an empty stick list also hides the badge.
        if (Tool_Settings.SticksSettings.CurrentSticks.Count == studentCount)
            stick = "";

        // No class at all? The built-in stick fallback is always 25 — hide then too.
        if (@class == null && Tool_Settings.SticksSettings.CurrentSticks.Count == 25)
            stick = "";

        string noise = Tool_Settings.NoiseMeterSettings.CurrentNoiseMarks.ToString();
        // The string is compared rather than the number, with the same effect: zero marks means no
        // badge.
        if (noise == "0") noise = "";

        string music = string.IsNullOrWhiteSpace(Tool_Settings.MusicBoxSettings.CurrentPlaying) ? "" : "♪";
        string tallies = $"{Tool_Settings.TalliesSettings.CurrentGoodTallies} | {Tool_Settings.TalliesSettings.CurrentBadTallies}";
        // Shows good then bad, e.g. 3 good and 1 bad gives "3 | 1". Only the both-zero case hides.
        if (tallies == "0 | 0") tallies = "";

        // Values below 60 print as a plain number; larger ones print as minutes and padded
        // seconds, e.g. 125 becomes "2:05". A negative value falls into the first branch and
        // prints as is.
        int total = Tool_Settings.TimeLostSettings.CurrentTimeLost;
        string time;
        if (total < 60)
        {
            time = $"{total}";
        }
        else
        {
            int minutes = total / 60;
            int seconds = total % 60;
            time = $"{minutes}:{seconds:D2}";
        }
        if (time == "0") time = "";

        // Counts notes flagged IsNew; a null list counts as zero, which hides the notes badge.
        int newNotes = 0;
        var notes = NotesManager.NotesList;
        if (notes != null)
        {
            for (int i = 0; i < notes.Count; i++)
            {
                if (notes[i].IsNew) newNotes++;
            }
        }
        string notesText = newNotes == 0 ? "" : newNotes.ToString();

        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
        {
            HideAllBadges();
            HideToolResetHint();
            return;
        }

        SetBadge(HeartsLabel, HeartsLabelBadge, heart);
        SetBadge(SticksLabel, SticksLabelBadge, stick);
        SetBadge(NoiseMeterLabel, NoiseMeterLabelBadge, noise);
        SetBadge(MusicBoxLabel, MusicBoxLabelBadge, music);
        SetBadge(TalliesLabel, TalliesLabelBadge, tallies);
        SetBadge(TimeLostLabel, TimeLostLabelBadge, time);
        SetBadge(NotesLabel, NotesLabelBadge, notesText);

        // Called last, after the badges are set, so the hint follows the same values the badges
        // show.
        UpdateToolResetHint();
    }

    /// <summary>
    /// The event sources are static, so unsubscribing here stops them from holding this view and
    /// updating it after it has left the tree. The timer is stopped so it cannot navigate from a
    /// detached view.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        SizeChanged -= OnSelectToolSizeChanged;
        NotesManager.NotesChanged -= OnNotesChanged;
        Tool_Settings.HeartsSettings.HeartsUpdated -= OnHeartsUpdated;
        Tool_Settings.SticksSettings.SticksUpdated -= OnSticksUpdated;
        _autoAppearTimer?.Stop();
        _autoAppearTimer = null;
    }

    private void OnHeartsUpdated(int newHeartCount)
    {
        // The event may be raised off the UI thread, so the badge change is posted to the
        // dispatcher.
        Dispatcher.UIThread.Post(() =>
        {

            // The text comes from the event argument, while the full-hearts comparison reads the
            // current setting when the posted work runs.
            string heart = newHeartCount.ToString();
            if (Tool_Settings.HeartsSettings.CurrentAmountOfHearts ==
            (int)Tool_Settings.HeartsSettings.Amount + 1)
                heart = "";

            SetBadge(HeartsLabel, HeartsLabelBadge, heart);
        });
    }

    private void OnSticksUpdated(List<string> updatedSticks)
    {
        // Cleared right away on the calling thread, before the badge update is queued.
        GamepadManager.IsGamepadTriggered = false;
        Dispatcher.UIThread.Post(() =>
        {
            // The count comes from the event's list, while the default checks read CurrentSticks
            // and the selected class when the posted work runs.
            string stick = updatedSticks.Count.ToString();

            var @class = ClassesManager.GetSelectedClass();
            int studentCount = @class?.Students.Count ?? 0;
            if (Tool_Settings.SticksSettings.CurrentSticks.Count == studentCount)
                stick = "";

            if (@class == null && Tool_Settings.SticksSettings.CurrentSticks.Count == 25)
                stick = "";

            SetBadge(SticksLabel, SticksLabelBadge, stick);

        });
    }


    /// <summary>
    /// Every tool button follows this pattern. In settings mode it opens a ListView for the tool's
    /// settings room and passes true; otherwise it opens the tool's own view in its tool room and
    /// passes false. Bell uses ShowOrRun, with no paywall.
    /// </summary>
    private void OnBellButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                              NavigationManager.CurrentRoomBank.ToolSettings);
        
        GamepadManager.IsGamepadTriggered = false;

        UserControl view = isCurrentTool ? new ListView() : new BellView();
        NavigationManager.ShowOrRun(
            NavigationManager.CurrentRoomBank.BellSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.bellSettings
                : NavigationManager.CurrentRoomBank.bellTool,
            isCurrentTool);
    }

    /// <summary>
    /// Goes through the paywalled route. Both modes build a ListView; only the target room differs.
    /// </summary>
    private void OnNotesButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;
        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                              NavigationManager.CurrentRoomBank.ToolSettings);

        NavigationManager.ShowOrRunWithPaywall(
            NavigationManager.CurrentRoomBank.NotesSlide,
            isCurrentTool ? new ListView() : new ListView(),
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.notesSettings
                : NavigationManager.CurrentRoomBank.Notes,
            isCurrentTool);
    }

    /// <summary>
    /// Like Bell, Timer uses ShowOrRun without the paywall.
    /// </summary>
    private void OnTimerButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;
        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                              NavigationManager.CurrentRoomBank.ToolSettings);

        GamepadManager.IsGamepadTriggered = false;

        UserControl view = isCurrentTool ? new ListView() : new TimerView();
        NavigationManager.ShowOrRun(
            NavigationManager.CurrentRoomBank.TimerSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.timerSettings
                : NavigationManager.CurrentRoomBank.timerTool,
            isCurrentTool);
    }

    /// <summary>
    /// Coin and dice go through the paywalled route with the usual settings and tool rooms.
    /// </summary>
    private void OnCoinDiceButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                          NavigationManager.CurrentRoomBank.ToolSettings);


        UserControl view = isCurrentTool ? new ListView() : new CoinView();
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.CoinSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.coinSettings
                : NavigationManager.CurrentRoomBank.coinTool,
            isCurrentTool);
    }

    /// <summary>
    /// The AI tool uses the paywalled route; its settings room is AISettings.
    /// </summary>
    private void OnAIButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;
        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                              NavigationManager.CurrentRoomBank.ToolSettings);


        UserControl view = isCurrentTool ? new ListView() : new AIView();
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.AiSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.AISettings
                : NavigationManager.CurrentRoomBank.aiTool,
            isCurrentTool);
    }

    /// <summary>
    /// Sticks use ShowOrRun, so they open without a paywall check.
    /// </summary>
    private void OnSticksButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                            NavigationManager.CurrentRoomBank.ToolSettings);


        UserControl view = isCurrentTool ? new ListView() : new SticksView();
        NavigationManager.ShowOrRun(NavigationManager.CurrentRoomBank.SticksSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.sticksSettings
                : NavigationManager.CurrentRoomBank.sticksTool,
            isCurrentTool);
    }

    /// <summary>
    /// Groups go through the paywalled route.
    /// </summary>
    private void OnGroupsButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                            NavigationManager.CurrentRoomBank.ToolSettings);

        UserControl view = isCurrentTool ? new ListView() : new GroupsView();
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.GroupsSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.groupsSettings
                : NavigationManager.CurrentRoomBank.groupsTool,
            isCurrentTool);
    }

    /// <summary>
    /// Seating has no settings mode: in settings mode it shows a message and returns. Otherwise it
    /// always opens SeatingChartOptions and passes true as the last argument.
    /// </summary>
    private void OnSeatingButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                            NavigationManager.CurrentRoomBank.ToolSettings);
        if (isCurrentTool)
        {
            DesktopOnlyMessage.ShowPlatformMessage("No settings available for this tool.");
            return;
        }

            NavigationManager.ShowOrRunWithPaywall(
            NavigationManager.CurrentRoomBank.SeatingSlide,
            new SeatingChartOptions(),
            NavigationManager.CurrentRoomBank.SeatingChartOptions,
            true);
    }

    /// <summary>
    /// Tallies use ShowOrRun without a paywall, like Bell, Timer and Sticks.
    /// </summary>
    private void OnTalliesButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                            NavigationManager.CurrentRoomBank.ToolSettings);

        UserControl view = isCurrentTool ? new ListView() : new TalliesView();
        NavigationManager.ShowOrRun(NavigationManager.CurrentRoomBank.TalliesSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.talliesSettings
                : NavigationManager.CurrentRoomBank.talliesTool,
            isCurrentTool);

    }

    /// <summary>
    /// Time lost goes through the paywalled route.
    /// </summary>
    private void OnTimeLostButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                            NavigationManager.CurrentRoomBank.ToolSettings);

        UserControl view = isCurrentTool ? new ListView() : new TimeLostView();
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.TimeLostSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.timeLostSettings
                : NavigationManager.CurrentRoomBank.timeLostTool,
            isCurrentTool);
    }

    /// <summary>
    /// Hearts go through the paywalled route.
    /// </summary>
    private void OnHeartsButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                            NavigationManager.CurrentRoomBank.ToolSettings);

        UserControl view = isCurrentTool ? new ListView() : new HeartsView();
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.HeartsSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.heartsSettings
                : NavigationManager.CurrentRoomBank.heartsTool,
            isCurrentTool);
    }

    /// <summary>
    /// The noise meter goes through the paywalled route.
    /// </summary>
    private void OnNoiseMeterButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                            NavigationManager.CurrentRoomBank.ToolSettings);

        UserControl view = isCurrentTool ? new ListView() : new NoiseMeterView();
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.NoiseMeterSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.noiseMeterSettings
                : NavigationManager.CurrentRoomBank.noiseMeterTool,
            isCurrentTool);
    }

    /// <summary>
    /// The music box goes through the paywalled route.
    /// </summary>
    private void OnMusicBoxButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                            NavigationManager.CurrentRoomBank.ToolSettings);

        UserControl view = isCurrentTool ? new ListView() : new MusicBoxView();
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.MusicBoxSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.musicBoxSettings
                : NavigationManager.CurrentRoomBank.musicBoxTool,
            isCurrentTool);
    }

    /// <summary>
    /// Navigates straight to the display screen with no transition. Unlike the other tool buttons,
    /// it sets no ads option, clears no gamepad flag and does not check settings mode.
    /// </summary>
    private async void OnDisplaysButtonClick(object? sender, RoutedEventArgs e)
    {

        NavigationManager.NavigateViews(new DisplayClockRoutinesView(),
            NavigationManager.CurrentRoomBank.displayScreenTool,
            useTransition: false);
    }

    /// <summary>
    /// Transitions go through the paywalled route, with TransitionsSettings as the settings room
    /// and TransitionTool as the tool room.
    /// </summary>
    private void OnTransitionsButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;

        GamepadManager.IsGamepadTriggered = false;

        bool isCurrentTool = (NavigationManager.CurrentRoomState ==
                            NavigationManager.CurrentRoomBank.ToolSettings);

        UserControl view = isCurrentTool ? new ListView() : new TransitionsView();
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.TransitionSlide,
            view,
            isCurrentTool
                ? NavigationManager.CurrentRoomBank.TransitionsSettings
                : NavigationManager.CurrentRoomBank.TransitionTool,
            isCurrentTool);
    }
}
