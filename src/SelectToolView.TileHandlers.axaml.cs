using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using MyNamespace;

namespace eldaTor;

public partial class SelectToolView : UserControl
{
    #region Handlers voor het bewerken/aanpassen van assets/materialen van tools

    private void OnBrainBreaksButtonClick(object sender, RoutedEventArgs e)
    {
        // Clicking a tool re-enables the ads option and clears the gamepad flag before navigating.
        // The display-clock handler does the same.
        NavigationManager.showAdsOption = true;
        GamepadManager.IsGamepadTriggered = false;
        // The settings room counts as edit mode. There the tile opens the brain-break settings
        // list instead of running brain breaks.
        bool isEditing = NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings;
        NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.BrainBreaksSlide,
            isEditing ? new ListView() : new BrainBreakView(),
            isEditing ? NavigationManager.CurrentRoomBank.BrainBreakSettings : NavigationManager.CurrentRoomBank.BrainBreaksTool,
            isEditing);
    }

    private void OnMusicBoxButtonRightClick(object sender, PointerPressedEventArgs e)
    {
        // Resets are blocked in the settings room so editing a tool never wipes its live state.
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
            return;

        // The point is taken relative to the tile. PointerPressed fires for every button, so only
        // the right button below triggers a reset.
        var points = e.GetCurrentPoint(sender as Visual);

        if (points.Properties.IsRightButtonPressed)
        {
            //Reset the music-box
            MusicPlayer.StopAllMusic();
            MusicBoxSettings.CurrentPlaying = ""; //Removes the marker text
            // Refresh after the state change so the cleared marker and values are shown at once.
            UpdateUIValues();
            MarkToolResetHintUsed();
        }
    }

    private void OnSticksButtonRightClick(object sender, PointerPressedEventArgs e)
    {
        // Prevent action if the app is in 'edit' mode
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
            return;

        var points = e.GetCurrentPoint(sender as Visual);

        // Only the right button resets the sticks. The hint below is marked for any button press.
        if (points.Properties.IsRightButtonPressed)
        {
            //Reset the available sticks
            SticksSettings.ResetSticks();
        }
        MarkToolResetHintUsed();
    }

    private void OnTalliesButtonRightClick(object sender, PointerPressedEventArgs e)
    {
        // Prevent action if the app is in 'edit' mode
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
            return;

        var points = e.GetCurrentPoint(sender as Visual);

        if (points.Properties.IsRightButtonPressed)
        {
            // The hint is marked before the reset; DeleteTallies also refreshes the displayed
            // values.
            MarkToolResetHintUsed();
            DeleteTallies();
        }
    }

    private void OnHeartsButtonRightClick(object sender, PointerPressedEventArgs e)
    {
        // Prevent action if the app is in 'edit' mode
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
            return;

        var points = e.GetCurrentPoint(sender as Visual);

        if (points.Properties.IsRightButtonPressed)
        {
            //Reset the available number of hearts
            HeartsSettings.CurrentAmountOfHearts = (int)HeartsSettings.Amount + 1; //+1 because 0 should not show hearts

            //Restart the timer so the next hearts will never appear suddenly
            HeartsSettings.ResetReplenishTimer();
            MarkToolResetHintUsed();
            UpdateUIValues();
        }
    }

    private void OnNoiseMeterButtonRightClick(object sender, PointerPressedEventArgs e)
    {
        // Prevent action if the app is in 'edit' mode
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
            return;

        var points = e.GetCurrentPoint(sender as Visual);

        if (points.Properties.IsRightButtonPressed)
        {
            //Reset noise-marks
            NoiseMeterSettings.CurrentNoiseMarks = 0;
            MarkToolResetHintUsed();
            UpdateUIValues();
        }
    }

    private void OnTimeLostButtonRightClick(object sender, PointerPressedEventArgs e)
    {
        // Prevent action if the app is in 'edit' mode
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
            return;

        var points = e.GetCurrentPoint(sender as Visual);

        if (points.Properties.IsRightButtonPressed)
        {
            //Reset Time-lost
            TimeLostSettings.CurrentTimeLost = 0;
            MarkToolResetHintUsed();
            UpdateUIValues();
        }
    }
    #endregion

    #region Allows you to open the 'on-screen' display-clock

    // Switch between the different 'display-clocks', that will be shown on the 'tv' inside the classroom's whiteboard behind the students's heads.
    private void OnRoutineDisplayClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.showAdsOption = true;
        GamepadManager.IsGamepadTriggered = false;

        NavigationManager.NavigateViews(
            new DisplayClockRoutinesView(),
            NavigationManager.CurrentRoomBank.displayScreenTool,
            false,
            true
        );
    }
    #endregion

    private void OnNotesChanged()
    {
        // UpdateUIValues touches controls, so it is queued onto the UI thread. It runs later, not
        // on the thread that raised the notes change.
        Dispatcher.UIThread.Post(UpdateUIValues);
    }

    private void DeleteSticks()
    {
        // Unlike the right-click handler, this also refreshes the displayed values.
        SticksSettings.ResetSticks();
        UpdateUIValues();
    }

    private void DeleteTallies()
    {
        TalliesSettings.CurrentBadTallies = 0;
        TalliesSettings.CurrentGoodTallies = 0;
        UpdateUIValues();
    }

    private void DeleteNoiseMarks()
    {
        NoiseMeterSettings.CurrentNoiseMarks = 0;
        UpdateUIValues();
    }

    private void DeleteTimeLost()
    {
        TimeLostSettings.CurrentTimeLost = 0;
        UpdateUIValues();
    }

    private void DeleteHearts()
    {
        // Amount 5 gives 6, because a count of 0 shows no hearts.
        HeartsSettings.CurrentAmountOfHearts = (int)HeartsSettings.Amount + 1;
        // Restarting the replenish timer keeps a partly elapsed interval from adding a heart right
        // after the reset.
        HeartsSettings.ResetReplenishTimer();
        UpdateUIValues();
    }

    private void DeleteMusicBox()
    {
        MusicPlayer.StopAllMusic();
        MusicBoxSettings.CurrentPlaying = "";
        UpdateUIValues();
    }

    private void ApplySnapLayoutForCurrentHeight()
    {
        // Uses the control's current height. Before the first layout pass this is 0.
        ApplySelectToolSnapLayout(Bounds.Height);
    }

    private void OnPointerPressedRestartAutoAppearTimer(object sender, PointerPressedEventArgs e)
    {
        // The timer may not exist yet, hence the null check. Stopping it first makes the
        // auto-appear delay start from zero on every press.
        _autoAppearTimer?.Stop();
        StartAutoAppearTimer();
    }
}
