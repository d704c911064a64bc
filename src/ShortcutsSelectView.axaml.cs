/*
 * Lets the user choose which action one shortcut slot should trigger, then returns to the previous
 * screen. Each button handler passes one ShortcutsManager.ShortcutOptions value to UpdateShortcut.
 * UpdateShortcut reads ShortcutToEdit to pick which slot property (AShortcut, Spot1Shortcut,
 * DoubleClapShortcut and so on) receives the value, so ShortcutToEdit must already name the
 * intended slot before any button here is clicked. After the write, UpdateShortcut always calls
 * NavigationManager.NavigateBackAsync(true), so one click both stores the choice and leaves the
 * view.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Styling;
using Avalonia.Controls.Primitives;
using System.Threading;
using eldaTor.Models;
using static eldaTor.Models.ShortcutsManager;
using SDL2;
using Avalonia.Media;
using Avalonia.Animation.Easings;

namespace eldaTor
{
    public partial class ShortcutsSelectView : UserControl
    {
        /// <summary>
        /// InitializeComponent must run first, because the VolumeUp and VolumeDown controls used
        /// just below are filled in from the XAML by that call and would be null before it.
        /// </summary>
        public ShortcutsSelectView()
        {
            InitializeComponent();
            
            // On macOS the two volume buttons are hidden, so the VolumeUp and VolumeDown options
            // cannot be picked from this view on that platform.
            if (OperatingSystem.IsMacOS())
            {
                VolumeUp.IsVisible = false;
                VolumeDown.IsVisible = false;
            }

        }

        /// <summary>
        /// Leaves without choosing anything: no slot property is written, so the slot named by
        /// ShortcutToEdit keeps whatever option it already had.
        /// </summary>
        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateBackAsync(true);
        }
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
        }

        /// <summary>
        /// Stores the chosen option in the slot named by ShortcutToEdit, then navigates back. Each
        /// call writes at most one slot property, and if ShortcutToEdit matches none of the cases
        /// nothing is stored but navigation still happens. Nothing here checks whether the same
        /// option is already held by another slot, so one action can end up on several slots. For
        /// example, with ShortcutToEdit set to X and the Timer button clicked, XShortcut becomes
        /// ShortcutOptions.Timer and the view closes.
        /// </summary>
        private void UpdateShortcut(ShortcutsManager.ShortcutOptions shortcutsOptions)
        {


            switch (ShortcutToEdit)
            {
                case ShortcutToEditOptions.A:
                    AShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.B:
                    BShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.X:
                    XShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Y:
                    YShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.L:
                    LShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.R:
                    RShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Select:
                    SelectShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Up:
                    UpShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Down:
                    DownShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Left:
                    LeftShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Right:
                    RightShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.ArrowUp:
                    UpArrowShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.ArrowDown:
                    DownArrowShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.ArrowLeft:
                    LeftArrowShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.ArrowRight:
                    RightArrowShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.LeftBracket:
                    LeftBracketShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.RightBracket:
                    RightBracketShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.ForwardSlash:
                    ForwardSlashShortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Spot1:
                    Spot1Shortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Spot2:
                    Spot2Shortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Spot3:
                    Spot3Shortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Spot4:
                    Spot4Shortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Spot5:
                    Spot5Shortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Spot6:
                    Spot6Shortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Spot7:
                    Spot7Shortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Spot8:
                    Spot8Shortcut = shortcutsOptions;
                    break;
                case ShortcutToEditOptions.Spot9:
                    Spot9Shortcut = shortcutsOptions;
                    break;
                // The two clap slots are the only cases that also call ClapManager.Start(), and
                // they call it after the assignment, so DoubleClapShortcut or TripleClapShortcut
                // already holds the new option when Start runs.
                case ShortcutToEditOptions.DoubleClap:
                    DoubleClapShortcut = shortcutsOptions;
                    ClapManager.Start();
                    break;
                case ShortcutToEditOptions.TripleClap: 
                    TripleClapShortcut = shortcutsOptions;
                    ClapManager.Start();
                    break;
            }

            // Sits outside the switch, so it runs for every case, including an unmatched
            // ShortcutToEdit, and the view closes after every pick.
            NavigationManager.NavigateBackAsync(true);
        }

        /// <summary>
        /// First of the tool buttons. Each handler from here through OnAiButtonClick sets
        /// GamepadManager.IsGamepadTriggered to false before calling UpdateShortcut, so the flag is
        /// already cleared when the option is stored and navigation back starts.
        /// </summary>
        private void OnBellButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Bell);
        }

        private void OnNotesButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Notes);
        }

        private void OnTimerButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Timer);
        }

        private void OnCoinDiceButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            // The coin and dice button stores ShortcutOptions.Coin; no separate dice option is
            // chosen here.
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Coin);
        }

        private void OnSticksButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Sticks);
        }

        private void OnGroupsButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Groups);
        }

        private void OnTalliesButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Tallies);
        }

        private void OnTimeLostButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.TimeLost);
        }

        private void OnHeartsButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Hearts);
        }

        private void OnNoiseMeterButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.NoiseMeter);
        }

        private void OnMusicBoxButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.MusicBox);
        }

        private void OnDisplaysButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Displays);
        }

        private void OnTransitionsButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            // The option stored is ShortcutOptions.Transition, singular, even though the handler
            // name is plural.
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Transition);
        }

        private void OnBrainBreaksButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;
            
            UpdateShortcut(ShortcutsManager.ShortcutOptions.BrainBreaks);
        }

        private void OnAiButtonClick(object? sender, RoutedEventArgs e)
        {
            GamepadManager.IsGamepadTriggered = false;

            // Stores ShortcutOptions.AITool; this is the last handler that resets the gamepad
            // flag.
            UpdateShortcut(ShortcutsManager.ShortcutOptions.AITool);
        }

        /// <summary>
        /// From here on the handlers skip the GamepadManager.IsGamepadTriggered reset and go
        /// straight to UpdateShortcut. They pick the key options (left arrow, space, right arrow,
        /// W), the volume steps, None and Clock.
        /// </summary>
        private void OnLeftButtonClick(object? sender, RoutedEventArgs e)
        {
            UpdateShortcut(ShortcutsManager.ShortcutOptions.LeftArrowKey);
        }

        private void OnSpaceButtonClick(object? sender, RoutedEventArgs e)
        {
            UpdateShortcut(ShortcutsManager.ShortcutOptions.SpaceBarKey);
        }

        private void OnRightArrowButtonClick(object? sender, RoutedEventArgs e)
        {
            UpdateShortcut(ShortcutsManager.ShortcutOptions.RightArrowKey);
        }

        private void OnWButtonClick(object? sender, RoutedEventArgs e)
        {
            UpdateShortcut(ShortcutsManager.ShortcutOptions.WKey);
        }

        private void OnVolumeUpClick(object? sender, RoutedEventArgs e)
        {
            UpdateShortcut(ShortcutsManager.ShortcutOptions.VolumeUp);
        }

        private void OnVolumeDownClick(object? sender, RoutedEventArgs e)
        {
            UpdateShortcut(ShortcutsManager.ShortcutOptions.VolumeDown);
        }

        /// <summary>
        /// Writes ShortcutOptions.None into the slot instead of leaving it unchanged; the back
        /// button is the way to keep the slot's current option.
        /// </summary>
        private void OnNoneButtonClick(object? sender, RoutedEventArgs e)
        {
            UpdateShortcut(ShortcutsManager.ShortcutOptions.None);
        }

        /// <summary>
        /// Clock is a tool-style option, but unlike the tool buttons above it does not reset
        /// GamepadManager.IsGamepadTriggered before storing its value.
        /// </summary>
        private void OnClockButtonClick(object? sender, RoutedEventArgs e)
        {
            UpdateShortcut(ShortcutsManager.ShortcutOptions.Clock);
        }
    }
}
