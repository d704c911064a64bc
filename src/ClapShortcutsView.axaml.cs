/*
 * Shows the double-clap and triple-clap shortcut settings as two tiles, each tinted and given an
 * icon that match the shortcut currently stored in ShortcutsManager. The tiles are refreshed
 * whenever the control is attached to the visual tree. Clicking a tile records in
 * ShortcutsManager.ShortcutToEdit which clap is being changed, then navigates to a new
 * ShortcutsSelectView. The back button returns to the previous view. All shortcut state lives in
 * ShortcutsManager's static members, so this view only reads and writes that shared state and
 * holds none of its own.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using eldaTor.Models;

namespace eldaTor
{
    public partial class ClapShortcutsView : UserControl
    {
        public ClapShortcutsView()
        {
            InitializeComponent();
            // Refreshing on attach rather than once in the constructor means a shortcut changed
            // while this view was detached is shown each time the view is attached again.
            AttachedToVisualTree += OnAttachedToVisualTree;
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            UpdateShortcutVisuals();
        }

        private void UpdateShortcutVisuals()
        {
            // Both tiles go through the same UpdateBorder path; only the Border, Image and stored
            // shortcut differ.
            UpdateBorder(DoubleClapBorder, DoubleClapImage, ShortcutsManager.DoubleClapShortcut);
            UpdateBorder(TripleClapBorder, TripleClapImage, ShortcutsManager.TripleClapShortcut);
        }

        /// <summary>
        /// Sets the tile background first and always, so the color updates even when the icon
        /// cannot be loaded. The image Source is replaced only after the bitmap is built
        /// successfully, so an empty path or a failed load leaves whatever image was shown before.
        /// Being internal and static, it needs no instance and can style any Border/Image pair.
        /// </summary>
        internal static void UpdateBorder(Border border, Image image, ShortcutsManager.ShortcutOptions shortcut)
        {
            border.Background = new SolidColorBrush(GetColorForShortcut(shortcut));

            string imagePath = GetImageForShortcut(shortcut);
            if (string.IsNullOrEmpty(imagePath))
            {
                return;
            }

            try
            {
                // AssetLoader.Open resolves the avares URI to an embedded resource stream, and
                // Bitmap decodes it. A malformed URI, a missing asset or an undecodable file
                // throws here and is caught below.
                var bitmap = new Bitmap(AssetLoader.Open(new Uri(imagePath)));
                image.Source = bitmap;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed rather than rethrown, so one missing icon
                // does not stop the view from loading.
                Console.WriteLine($"[ERROR] Failed to load image '{imagePath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Only the named tool options get their own tint. The key options, Mirror, Clock, None and
        /// any unlisted value fall through to the neutral default. For example, Timer gives
        /// #c3d6e5, while WKey or None gives #E2E2E2.
        /// </summary>
        private static Color GetColorForShortcut(ShortcutsManager.ShortcutOptions shortcut)
        {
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
                _ => Color.Parse("#E2E2E2")
            };
        }

        /// <summary>
        /// Unlike the color map, this map also covers the key, volume, mirror and clock options.
        /// None and any unlisted value resolve to the blank image, so every arm returns a non-empty
        /// avares URI. Some icons come from the Icons and shortcuts folders rather than Tools
        /// Icons.
        /// </summary>
        private static string GetImageForShortcut(ShortcutsManager.ShortcutOptions shortcut)
        {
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
                ShortcutsManager.ShortcutOptions.LeftArrowKey => "avares://eldaTor/Assets/Images/Icons/icon_leftarrow.png",
                ShortcutsManager.ShortcutOptions.SpaceBarKey => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_spacekey.png",
                ShortcutsManager.ShortcutOptions.RightArrowKey => "avares://eldaTor/Assets/Images/Icons/icon_rightarrow.png",
                ShortcutsManager.ShortcutOptions.WKey => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_wkey.png",
                ShortcutsManager.ShortcutOptions.BKey => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_bkey.png",
                ShortcutsManager.ShortcutOptions.VolumeUp => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_volumeupkey.png",
                ShortcutsManager.ShortcutOptions.VolumeDown => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_volumedownkey.png",
                ShortcutsManager.ShortcutOptions.Mirror => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_mirror.png",
                ShortcutsManager.ShortcutOptions.Transition => "avares://eldaTor/Assets/Images/Tools Icons/transition_image.png",
                ShortcutsManager.ShortcutOptions.BrainBreaks => "avares://eldaTor/Assets/Images/Tools Icons/brainbreakreal_image.png",
                ShortcutsManager.ShortcutOptions.Clock => "avares://eldaTor/Assets/Images/Icons/displayscreen_icon.png",
                ShortcutsManager.ShortcutOptions.None => "avares://eldaTor/Assets/Images/Icons/BlankImage.png",
                _ => "avares://eldaTor/Assets/Images/Icons/BlankImage.png"
            };
        }

        private void OnDoubleClapClick(object? sender, RoutedEventArgs e)
        {
            // ShortcutToEdit is assigned before the navigation call, so the selection view is
            // constructed only after the shared state already names the double clap as the target.
            ShortcutsManager.ShortcutToEdit = ShortcutsManager.ShortcutToEditOptions.DoubleClap;
            NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect, true, true);
        }

        private void OnTripleClapClick(object? sender, RoutedEventArgs e)
        {
            // Same sequence as the double-clap handler, with TripleClap recorded as the shortcut
            // being edited.
            ShortcutsManager.ShortcutToEdit = ShortcutsManager.ShortcutToEditOptions.TripleClap;
            NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect, true, true);
        }

        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            // Returns to the previous view with a transition. The async navigation is started
            // without being awaited, so the handler returns before the navigation completes.
            NavigationManager.NavigateBackAsync(useTransition: true);
        }
    }
}
