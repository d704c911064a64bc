using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using eldaTor.Models;
using eldaTor.Views;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace eldaTor;

public partial class BrainBreakView : UserControl
{
    private readonly List<Image> _icons;
    private int _currentSelectedIndex; // Track the currently selected icon
    private CancellationTokenSource _activationDelayTokenSource; // To handle delayed activation
    private CancellationTokenSource _navigationCancellationTokenSource; // To handle navigation cancellation
    private bool SpeechTrigger = false;
    public bool ExtraWait = false;
    private bool _alreadyActivated = false;


    // Constructor
    public BrainBreakView()
    {
        InitializeComponent();

        // Initialize icon list
        _icons = new List<Image>
        {
            this.FindControl<Image>("Option1Icon")!,
            this.FindControl<Image>("Option2Icon")!,
            this.FindControl<Image>("Option3Icon")!
        };

        // Set default focus to the first icon
        _currentSelectedIndex = 0;
        // With a gamepad the first icon is highlighted and announced at once; the timed activation
        // itself starts when the view is attached.
        if (GamepadManager.IsGamepadTriggered)
        {
            SoundManager.Instance.PlaySound("mindful_blip", 1f);
            SelectIcon(_currentSelectedIndex);
        }
        
        // Ensure the initial icon is always faded in
        if (_currentSelectedIndex >= 0 && _currentSelectedIndex < _icons.Count)
        {
           // Opacity 1 only matters for the pointer case, since SelectIcon already set it for the
           // gamepad.
           _icons[_currentSelectedIndex].Opacity = 1; // Set to fully faded in
        }
    }

    public void StartWatchBrainBreak(int categoryIndex)
    {
        // Setting this flag stops OnAttachedToVisualTree from also starting the gamepad timer.
        _activationDelayTokenSource?.Cancel();
        SpeechTrigger = true;
        _currentSelectedIndex = categoryIndex;
        
        ActivateIcon(categoryIndex);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
       base.OnAttachedToVisualTree(e);

       // Do not restart delay if either of these are true
       if (SpeechTrigger || _alreadyActivated)
       {
               return;
       }

       // Only fire "active-animation" once if it's a gamepad
       if (GamepadManager.IsGamepadTriggered)
       {
               _alreadyActivated = true;
               StartActivationDelay();
       }
    }
    

    private void OnViewPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // If the user clicks anywhere else in the view, do nothing
    }

    /// <summary>
    /// Pointer presses are ignored in gamepad mode, so choices then come only from cycling or
    /// speech.
    /// </summary>
    private void Icon_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // If the click is from a gamepad, ignore it (so gamepad handling isn't affected)
        if (GamepadManager.IsGamepadTriggered)
            return;

        if (sender is Image clickedIcon)
        {
            // Determine which icon was clicked
            int clickedIndex = _icons.IndexOf(clickedIcon);
            // IndexOf gives -1 for an image outside the list, and that case is skipped, but the
            // press is still marked handled.
            if (clickedIndex >= 0)
            {
                ActivateIcon(clickedIndex);
            }
            e.Handled = true;
        }
    }
    
    /// <summary>
    /// Each call moves one step, wrapping from the third icon back to the first, and restarts the
    /// activation delay.
    /// </summary>
    public void ClickAction()
    {
        CycleToNextIcon();
    }

    // Cycle to next icon with animation and start delay
    private void CycleToNextIcon()
    {
        // Cancel any pending activation
        _activationDelayTokenSource?.Cancel();

        // Move to the next icon
        _currentSelectedIndex = (_currentSelectedIndex + 1) % _icons.Count;

        // Each index has its own cue sound so the highlighted choice can be told apart without
        // looking; index 0 uses the same blip as the constructor.
        switch (_currentSelectedIndex)
        {
            case 0:
                SoundManager.Instance.PlaySound("mindful_blip", 1);
                break;
            case 1:
                SoundManager.Instance.PlaySound("coach_whistle", 1);
                break;
            case 2:
                SoundManager.Instance.PlaySound("action_storm", 1);
                break;
        }
        // Update the focus and animate
        SelectIcon(_currentSelectedIndex);

        // Start delayed activation for this icon
        StartActivationDelay();
    }

    // Update icon opacities and the fade animation
    private void SelectIcon(int index)
    {
        for (int i = 0; i < _icons.Count; i++)
        {
            // Unselected icons are dimmed to 0.6; the selected one starts at 1 and then pulses
            // through fade-animation.
            _icons[i].Opacity = (i == index) ? 1 : 0.6;

            if (i == index)
            {
                // For the selected icon, we keep "fade-animation" running
                if (!_icons[i].Classes.Contains("fade-animation"))
                    _icons[i].Classes.Add("fade-animation");
            }
            else
            {
                
                // For non-selected icons, remove the "fade-animation"
                _icons[i].Classes.Remove("fade-animation");
            }
        }
    }
    /// <summary>
    /// This method will trigger whatever function to start a speech, works with int values.
    /// </summary>
    public void StartSpeechOption(int option)
    {
        _activationDelayTokenSource?.Cancel();
        SpeechTrigger = true;
        _currentSelectedIndex = option;
        ActivateIcon(option);
    }

    // Start delay to automatically activate the selected icon
    private void StartActivationDelay()
    {
         // Cancelling the previous source means only the latest selection can activate; each cycle
         // replaces the pending timer instead of stacking them.
         _activationDelayTokenSource?.Cancel();

         _activationDelayTokenSource = new CancellationTokenSource();
         var token = _activationDelayTokenSource.Token;

         // The delay runs on the thread pool; ActivateIcon marshals its UI work back through the
         // dispatcher, and it reads _currentSelectedIndex when the delay ends, not when it starts.
         Task.Run(async () =>
         {
            try
            {
                // Wait 1 second (2 with extra wait); will cancel if user moves focus or if token is canceled
                await Task.Delay(ExtraWait ? 2000 : 1000, token);
                
                // After that, activate selected icon
                ActivateIcon(_currentSelectedIndex);
            }
            catch (TaskCanceledException)
            {
                // It's fine, user cycled or clicked again
            }
         });
    }

    // For keyboard/gamepad/Speech activation or after the delay
    private void ActivateIcon(int index)
    {
         // We'll assume constant icon size and with and height for all of them.
         const double iconSize = 140;
         
         // The catch only covers scheduling; an exception thrown inside the dispatched lambda,
         // such as an index outside 0..2 from speech, ends up in the returned task and is not
         // caught here.
         try
         {
            // Ensure it runs on the UI thread
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                // This is the icon that is being activated
                var activatedIcon = _icons[index];
                
                // Make sure every icon is faded
                // Remove animations from all icons
                foreach (var icon in _icons)
                {
                    // Every icon is reset before the chosen one is styled, so only one icon ever
                    // holds the animation classes afterwards.
                    icon.Opacity = 0.6;     // fade them all first
                    icon.Classes.Remove("active-animation");
                    icon.Classes.Remove("fade-animation");
                    
                    // Ensure that the size is constant
                    icon.Width = iconSize;
                    // The active-animation keyframes hold 140 at every cue, so width and height
                    // stay at iconSize while it runs.
                    icon.Height = iconSize;
                }
                
                // Now, only the selected icon gets shown
                activatedIcon.Opacity = 1;
                
                // Ensure border is animated:
                activatedIcon.Classes.Add("fade-animation");
                // fade-animation pulses opacity between 1 and 0.5 each second, overriding the
                // Opacity of 1 set above while the class is present.
                activatedIcon.Classes.Add("active-animation");
                
                // Indices outside 0..2 change the icon classes but navigate nowhere.
                switch (index)
                {
                    case 0:
                        // Trigger breathing function
                        NavigationManager.NavigateViews(new BrainBreakMindfulnessView(), NavigationManager.CurrentRoomBank.mindfulnessTool, true, true);
                        // Clearing the gamepad flag after navigating means a later instance of
                        // this view starts in pointer mode unless the flag is set again.
                        GamepadManager.IsGamepadTriggered = false;
                        break;
                    case 1:
                        // Trigger the move function
                        NavigationManager.NavigateViews(new BrainBreakMovementView(), NavigationManager.CurrentRoomBank.movementTool, true, true);
                        GamepadManager.IsGamepadTriggered = false;
                        break;
                    case 2:
                        // Trigger Storm function
                        NavigationManager.NavigateViews(new StormView(), NavigationManager.CurrentRoomBank.movementTool, true, true);
                        GamepadManager.IsGamepadTriggered = false;
                        break;
                }
            });
         }
         catch (Exception)
         {
                // Else, dont do anything, not in scope.
         }
    }


    /// <summary>
    /// Index 1 opens the movement view after one second and every other index goes back; a newer
    /// call or the back button cancels it first.
    /// </summary>
    private void NavigateForIndex(int index)
    {
         // Cancel any prior navigation attempts
         _navigationCancellationTokenSource?.Cancel();
         _navigationCancellationTokenSource = new CancellationTokenSource();

         var token = _navigationCancellationTokenSource.Token;

         Dispatcher.UIThread.Post(async () =>
         {
            try
            {
                // Delay navigation by 1 second
                await Task.Delay(1000, token);
                
                // index 1 => Movement
                if (index == 1)
                {
                    NavigationManager.NavigateViews(new BrainBreakMovementView(), 
                                                    NavigationManager.CurrentRoomBank.movementTool, 
                                                    true, true);
                }
                else
                {
                    // Otherwise we go back
                    NavigationManager.NavigateBackAsync(false);
                }
            }
            catch (TaskCanceledException)
            {
                // The user pressed some other button or view changed 
                // so we cancel the navigation
            }
         });
    }
    
    private void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
         // Cancel any pending navigation
         _navigationCancellationTokenSource?.Cancel();
         NavigationManager.NavigateBackAsync(false);
    }
}
