/*
 * Shows a menu that opens behavior data, hall pass data or hall pass lookup views, or goes back.
 * Each button handler builds the target view and passes it, with the matching room from
 * NavigationManager.CurrentRoomBank, to NavigationManager.NavigateViews.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using eldaTor.Models;

namespace eldaTor
{
    public partial class BehaviorHallPassLogsView : UserControl
    {
        public BehaviorHallPassLogsView()
        {
            // Loads the layout defined in this control's XAML; it must run before any named child
            // control is used.
            InitializeComponent();
        }

        /// <summary>
        /// The base attach logic runs first, then the button grid adapts on every attach, so a view
        /// that is attached again gets the step again.
        /// </summary>
        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            AdaptButtonGridForMobile();
        }

        private void AdaptButtonGridForMobile()
        {
        }

        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateBackAsync(true);
        }

        private void Button_Click_BehaviorData(object? sender, RoutedEventArgs e)
        {
            // The view and the navigation call both take the BehaviorData room.
            NavigationManager.NavigateViews(new BehaviorHallPassDataView(NavigationManager.CurrentRoomBank.BehaviorData), NavigationManager.CurrentRoomBank.BehaviorData, true, true);
        }

        private void Button_Click_HallPassData(object? sender, RoutedEventArgs e)
        {
            // Same as the behavior button, but with the HallPassData room.
            NavigationManager.NavigateViews(new BehaviorHallPassDataView(NavigationManager.CurrentRoomBank.HallPassData), NavigationManager.CurrentRoomBank.HallPassData, true, true);
        }

        /// <summary>
        /// Unlike the two data buttons, the lookup view's constructor takes no room; only the
        /// navigation call gets the HallPassLookup room.
        /// </summary>
        private void Button_Click_HallPassLookup(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new HallPassLookupView(), NavigationManager.CurrentRoomBank.HallPassLookup, true, true);
        }
    }
}
