/*
 * Shows a one-second waiting screen after a shutter press, then opens the tool chosen for that
 * press. OnShutterPress advances a static press counter and maps it to one of nine spot shortcuts.
 * It stores that shortcut in ShortcutsManager.ActiveShutterShortcut, then either refreshes the
 * wait view already on screen or navigates to a new one. UpdateVisuals reads that shortcut, paints
 * the background colour and tool icon, plays a sound and restarts a one-shot timer. When the timer
 * ticks, NavigateToSelectedTool builds the matching tool view and navigates to it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using System;
using static eldaTor.Models.ShortcutsManager;

namespace eldaTor;

public partial class ShutterWaitView : UserControl
{
    private readonly DispatcherTimer _navigationTimer;
    private ShortcutsManager.ShortcutOptions _currentShortcut;

    public ShutterWaitView()
    {
        InitializeComponent(true);
        // Each Start yields one tick a second later, and the tick handler stops the timer, so it
        // works as a restartable one-shot countdown rather than a repeating clock.
        _navigationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _navigationTimer.Tick += NavigationTimer_Tick;

        // Visuals are applied on Loaded rather than in the constructor, so a freshly navigated
        // view picks up the ActiveShutterShortcut that OnShutterPress set just before navigating.
        Loaded += OnLoaded;
        // Stop the timer if we are removed from the UI to prevent memory leaks
        DetachedFromVisualTree += (s, e) => _navigationTimer.Stop();
    }

    /// <summary>
    /// Static, so the count outlives any one view instance; it only advances while a wait view is
    /// current and is reset to 1 otherwise.
    /// </summary>
    private static int _shutterPresses;

    /// <summary>
    /// A Bluetooth shutter remote presses Volume Up. Once Spot1 holds a tool, the first press
    /// shows the splash of that tool; each further press during the one-second wait moves on to the
    /// next spot (Spot2 … Spot9, then Spot1 again) and restarts the wait.
    /// </summary>
    public static void OnShutterPress()
    {
        // With Spot1 empty the press is ignored outright: no view opens and the counter keeps its
        // value.
        if (Spot1Shortcut == ShortcutsManager.ShortcutOptions.None) return;
        var shown = NavigationManager.GetCurrentView() as ShutterWaitView;
        // Cycles 1 to 9 while a wait view is showing: after 3 the next value is 3 % 9 + 1 = 4, and
        // after 9 it is 0 + 1 = 1. A press while any other view is current starts again at 1.
        _shutterPresses = shown != null ? _shutterPresses % 9 + 1 : 1;
        ShortcutsManager.ActiveShutterShortcut = _shutterPresses switch
        {
            1 => Spot1Shortcut,
            2 => Spot2Shortcut,
            3 => Spot3Shortcut,
            4 => Spot4Shortcut,
            5 => Spot5Shortcut,
            6 => Spot6Shortcut,
            7 => Spot7Shortcut,
            8 => Spot8Shortcut,
            _ => Spot9Shortcut
        };
        // Reusing the shown view instead of navigating again keeps a single wait screen and lets
        // UpdateVisuals restart its countdown from this press.
        if (shown != null)
            shown.UpdateVisuals();
        else
            NavigationManager.NavigateViews(new ShutterWaitView(), NavigationManager.CurrentRoomBank.ShutterWait, false, true);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        UpdateVisuals();
    }

    /// <summary>
    /// Called from OnLoaded for a new view and directly from OnShutterPress for one already shown,
    /// so each press plays the wait sound again.
    /// </summary>
    public void UpdateVisuals()
    {
        var selectedShortcut = ShortcutsManager.ActiveShutterShortcut;
        eldaTor.Models.SoundManager.Instance.PlaySound("ShutterWait");
        // Kept in a field so the tick navigates to the shortcut that was displayed, even if the
        // static value changes afterwards.
        _currentShortcut = selectedShortcut;

        BackgroundPanel.Background = new SolidColorBrush(GetColorForShortcut(selectedShortcut));

        var imagePath = GetImageForShortcut(selectedShortcut);
        // An empty path comes only from the default case, such as None, and clears the icon.
        if (!string.IsNullOrEmpty(imagePath))
        {
            try
            {
                ToolIcon.Source = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri(imagePath)));
            }
            catch (Exception ex)
            {
                // A missing or unreadable asset is logged and leaves no icon, but the background
                // is already set and the countdown below still starts.
                Console.WriteLine($"[ERROR] ShutterWaitView: Failed to load image {imagePath}: {ex.Message}");
                ToolIcon.Source = null;
            }
        }
        else
        {
            ToolIcon.Source = null;
        }

        // Start the invisible timer
        _navigationTimer.Stop();
        // Stopping first discards any pending tick, so navigation waits a full second from the
        // latest press. A spot holding None shows a transparent, iconless screen and never
        // navigates by itself; only a further press moves on.
        if (_currentShortcut != ShortcutsManager.ShortcutOptions.None)
            _navigationTimer.Start();
    }

    private void NavigationTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped before navigating so one Start produces exactly one navigation.
        _navigationTimer.Stop();
        NavigateToSelectedTool(_currentShortcut);
    }

    private void NavigateToSelectedTool(ShortcutsManager.ShortcutOptions shortcut)
    {
        UserControl? targetView = null;
        NavigationManager.CurrentRoomBank navType = NavigationManager.CurrentRoomBank.MainMenu;

        // Set for every shortcut before the switch, including values with no matching case.
        GamepadManager.IsGamepadTriggered = true;

        switch (shortcut)
        {
            case ShortcutsManager.ShortcutOptions.Bell:
                targetView = new BellView();
                navType = NavigationManager.CurrentRoomBank.bellTool;
                break;
            case ShortcutsManager.ShortcutOptions.Notes:
                targetView = new NotesView();
                navType = NavigationManager.CurrentRoomBank.notesTool;
                break;
            case ShortcutsManager.ShortcutOptions.Timer:
                targetView = new TimerView();
                navType = NavigationManager.CurrentRoomBank.timerTool;
                break;
            case ShortcutsManager.ShortcutOptions.Coin:
                targetView = new CoinView();
                navType = NavigationManager.CurrentRoomBank.coinTool;
                break;
            case ShortcutsManager.ShortcutOptions.Sticks:
                targetView = new SticksView();
                navType = NavigationManager.CurrentRoomBank.sticksTool;
                break;
            case ShortcutsManager.ShortcutOptions.Groups:
                targetView = new GroupsView();
                navType = NavigationManager.CurrentRoomBank.groupsTool;
                break;
            case ShortcutsManager.ShortcutOptions.Tallies:
                targetView = new TalliesView();
                navType = NavigationManager.CurrentRoomBank.talliesTool;
                break;
            case ShortcutsManager.ShortcutOptions.TimeLost:
                targetView = new TimeLostView();
                navType = NavigationManager.CurrentRoomBank.timeLostTool;
                break;
            case ShortcutsManager.ShortcutOptions.Hearts:
                targetView = new HeartsView();
                navType = NavigationManager.CurrentRoomBank.heartsTool;
                break;
            case ShortcutsManager.ShortcutOptions.NoiseMeter:
                targetView = new NoiseMeterView();
                navType = NavigationManager.CurrentRoomBank.noiseMeterTool;
                break;
            case ShortcutsManager.ShortcutOptions.MusicBox:
                targetView = new MusicBoxView();
                navType = NavigationManager.CurrentRoomBank.musicBoxTool;
                break;
            case ShortcutsManager.ShortcutOptions.Displays:
                GamepadManager.IsGamepadTriggered = true;
                targetView = new DisplayView(false);
                navType = NavigationManager.CurrentRoomBank.displayTool;
                break;
            case ShortcutsManager.ShortcutOptions.BrainBreaks:
                targetView = new BrainBreakView();
                navType = NavigationManager.CurrentRoomBank.BrainBreaksTool;
                break;
            case ShortcutsManager.ShortcutOptions.Transition:
                targetView = new TransitionsView();
                navType = NavigationManager.CurrentRoomBank.TransitionTool;
                break;
        }

        // A shortcut with no case, such as None, leaves targetView null, so nothing navigates and
        // the default MainMenu value goes unused.
        if (targetView != null)
        {
            NavigationManager.NavigateViews(targetView, navType, true, true);
        }
    }

    private Color GetColorForShortcut(ShortcutsManager.ShortcutOptions shortcut)
    {
        // Each listed tool gets its own parsed hex colour; any value not listed, None included,
        // gives a transparent background.
        return shortcut switch
        {
            ShortcutsManager.ShortcutOptions.Bell => Color.Parse("#edecd0"),
            ShortcutsManager.ShortcutOptions.Notes => Color.Parse("#e8d5c5"),
            ShortcutsManager.ShortcutOptions.Timer => Color.Parse("#c3d6e5"),
            ShortcutsManager.ShortcutOptions.Coin => Color.Parse("#c3e5da"),
            ShortcutsManager.ShortcutOptions.Sticks => Color.Parse("#c8e8c5"),
            ShortcutsManager.ShortcutOptions.Groups => Color.Parse("#d8c5e8"),
            ShortcutsManager.ShortcutOptions.Tallies => Color.Parse("#e8e0c3"),
            ShortcutsManager.ShortcutOptions.TimeLost => Color.Parse("#f2d4ce"),
            ShortcutsManager.ShortcutOptions.Hearts => Color.Parse("#efdae6"),
            ShortcutsManager.ShortcutOptions.NoiseMeter => Color.Parse("#e2e5c3"),
            ShortcutsManager.ShortcutOptions.MusicBox => Color.Parse("#c3c9e5"),
            ShortcutsManager.ShortcutOptions.Displays => Color.Parse("#D4DBD4"),
            ShortcutsManager.ShortcutOptions.Transition => Color.Parse("#F2D2D3"),
            ShortcutsManager.ShortcutOptions.BrainBreaks => Color.Parse("#c7e3ea"),
            _ => Colors.Transparent
        };
    }

    private string GetImageForShortcut(ShortcutsManager.ShortcutOptions shortcut)
    {
        // The avares URIs name assets embedded in the eldaTor assembly, which AssetLoader.Open
        // reads in UpdateVisuals; the empty default tells that method to clear the icon.
        return shortcut switch
        {
            ShortcutsManager.ShortcutOptions.Bell => "avares://eldaTor/Assets/Images/Tools Icons/bell_image.png",
            ShortcutsManager.ShortcutOptions.Notes => "avares://eldaTor/Assets/Images/Tools Icons/notes_image.png",
            ShortcutsManager.ShortcutOptions.Timer => "avares://eldaTor/Assets/Images/Tools Icons/timer_image.png",
            ShortcutsManager.ShortcutOptions.Coin => "avares://eldaTor/Assets/Images/Tools Icons/coindice_image.png",
            ShortcutsManager.ShortcutOptions.Sticks => "avares://eldaTor/Assets/Images/Tools Icons/sticks_image.png",
            ShortcutsManager.ShortcutOptions.Groups => "avares://eldaTor/Assets/Images/Tools Icons/groups_image.png",
            ShortcutsManager.ShortcutOptions.Tallies => "avares://eldaTor/Assets/Images/Tools Icons/tallies_image.png",
            ShortcutsManager.ShortcutOptions.TimeLost => "avares://eldaTor/Assets/Images/Tools Icons/timelost_image.png",
            ShortcutsManager.ShortcutOptions.Hearts => "avares://eldaTor/Assets/Images/Tools Icons/hearts_image.png",
            ShortcutsManager.ShortcutOptions.NoiseMeter => "avares://eldaTor/Assets/Images/Tools Icons/noisemeter_image.png",
            ShortcutsManager.ShortcutOptions.MusicBox => "avares://eldaTor/Assets/Images/Tools Icons/musicbox_image.png",
            ShortcutsManager.ShortcutOptions.Displays => "avares://eldaTor/Assets/Images/Tools Icons/posters_image.png",
            ShortcutsManager.ShortcutOptions.Transition => "avares://eldaTor/Assets/Images/Tools Icons/transition_image.png",
            ShortcutsManager.ShortcutOptions.BrainBreaks => "avares://eldaTor/Assets/Images/Tools Icons/brainbreakreal_image.png",
            _ => ""
        };
    }
}
