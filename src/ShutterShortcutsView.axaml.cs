using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using eldaTor.Models;

namespace eldaTor
{
    /// <summary>
    /// The shutter remote's spots: the tool each press of its Volume Up key opens (see
    /// ShutterWaitView.OnShutterPress). Each tile opens the chooser for its spot.
    /// </summary>
    public partial class ShutterShortcutsView : UserControl
    {
        public ShutterShortcutsView()
        {
            InitializeComponent();
            // Coming back from the chooser reattaches this view, so the tiles show the new choice.
            AttachedToVisualTree += (_, _) => UpdateShortcutVisuals();
        }

        private void UpdateShortcutVisuals()
        {
            ClapShortcutsView.UpdateBorder(Spot1Border, Spot1Image, ShortcutsManager.Spot1Shortcut);
            ClapShortcutsView.UpdateBorder(Spot2Border, Spot2Image, ShortcutsManager.Spot2Shortcut);
            ClapShortcutsView.UpdateBorder(Spot3Border, Spot3Image, ShortcutsManager.Spot3Shortcut);
            ClapShortcutsView.UpdateBorder(Spot4Border, Spot4Image, ShortcutsManager.Spot4Shortcut);
            ClapShortcutsView.UpdateBorder(Spot5Border, Spot5Image, ShortcutsManager.Spot5Shortcut);
            ClapShortcutsView.UpdateBorder(Spot6Border, Spot6Image, ShortcutsManager.Spot6Shortcut);
            ClapShortcutsView.UpdateBorder(Spot7Border, Spot7Image, ShortcutsManager.Spot7Shortcut);
            ClapShortcutsView.UpdateBorder(Spot8Border, Spot8Image, ShortcutsManager.Spot8Shortcut);
            ClapShortcutsView.UpdateBorder(Spot9Border, Spot9Image, ShortcutsManager.Spot9Shortcut);
        }

        private void OnSpotClick(object? sender, RoutedEventArgs e)
        {
            // The tile's Tag names the spot (Spot1 … Spot9) that the chooser writes.
            ShortcutsManager.ShortcutToEdit = Enum.Parse<ShortcutsManager.ShortcutToEditOptions>((string)((Control)sender!).Tag!);
            NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect, true, true);
        }

        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateBackAsync(useTransition: true);
        }
    }
}
