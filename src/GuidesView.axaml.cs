/*
 * A menu of guide topics. Each topic button opens a SlideView for one entry of
 * NavigationManager.CurrentRoomBank, and the back button returns to the main menu. Every slide
 * handler builds the same three-part request: the topic's slide entry, a new GuidesView to come
 * back to, and the Guides entry for that return view. The same slide entry is then passed to
 * NavigationManager.NavigateViews with a transition. AdaptButtonLayout is a separate helper that
 * rebuilds a button's content so that its image and label sit side by side in two grid columns.
 */
using System;
using System.Linq;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Interactivity;
using eldaTor.Models;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia;
using eldaTor.ViewModels;
using eldaTor.Views;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media;
using Avalonia.Controls.Shapes;

using System.Text.Json;
using System.Text.Json.Nodes;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;
using Avalonia.Styling;
using Avalonia.Media.Imaging;
namespace eldaTor
{
    public partial class GuidesView : UserControl
    {
        /// <summary>
        /// Builds the controls declared in the view's markup. The Click handlers below are
        /// connected to buttons through that markup.
        /// </summary>
        public GuidesView()
        {

            InitializeComponent();

        }
        /// <summary>
        /// Leaves the guides menu with a new MainMenuView paired with the MainMenu entry, so no
        /// main menu state is reused from an earlier visit.
        /// </summary>
        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new MainMenuView(), NavigationManager.CurrentRoomBank.MainMenu, useTransition: true);
        }
        /// <summary>
        /// Only defers to the base class, so attaching adds no behavior of its own.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);


        }

        /// <summary>
        /// Finds the button's StackPanel, either as the direct content or as the first StackPanel
        /// inside a Grid content, and moves its first Image and first TextBlock into a new
        /// two-column Grid. With columns "Auto, *", the image keeps its natural width and the label
        /// takes the rest, so long labels wrap instead of widening the button.
        /// </summary>
        private void AdaptButtonLayout(Button button)
        {
            StackPanel? stackPanel = null;


            if (button.Content is StackPanel sp)
            {
                stackPanel = sp;
            }
            else if (button.Content is Grid g)
            {
                stackPanel = g.Children.OfType<StackPanel>().FirstOrDefault();
            }

            // Content that is neither form, or a Grid without a StackPanel, leaves the button
            // untouched.
            if (stackPanel == null) return;

            var img = stackPanel.Children.OfType<Image>().FirstOrDefault();
            var lbl = stackPanel.Children.OfType<TextBlock>().FirstOrDefault();

            // Both pieces are required, so a button with only an icon or only text keeps its
            // original layout.
            if (img == null || lbl == null) return;


            var newLayout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto, *")
            };


            // Every child is removed here, including any beyond the first image and label, and
            // those are not carried into the new grid. The removal must happen before the adds
            // below, because an Avalonia control can have only one visual parent and adding the
            // image while it still sits in the stack panel would throw.
            stackPanel.Children.Clear();


            // Wrapping only works because column 1 is star-sized and limits the label's width. The
            // 10-pixel left margin keeps the text from touching the image.
            lbl.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            lbl.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            lbl.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            lbl.Margin = new Avalonia.Thickness(10, 0, 0, 0);


            Grid.SetColumn(img, 0);
            newLayout.Children.Add(img);


            Grid.SetColumn(lbl, 1);
            newLayout.Children.Add(lbl);


            // The direct-content case is detected by reference, so the new grid simply becomes the
            // whole content.
            if (button.Content == stackPanel)
            {
                button.Content = newLayout;
            }
            else if (button.Content is Grid buttonGrid)
            {
                // In the nested case the new grid goes into the stack panel's slot, so sibling
                // order inside the outer grid is kept. For example, a stack panel at index 1 of
                // three children is replaced at index 1.
                int index = buttonGrid.Children.IndexOf(stackPanel);
                // If the stack panel is no longer a child, the outer grid is left as it was.
                if (index != -1)
                {
                    buttonGrid.Children.RemoveAt(index);
                    buttonGrid.Children.Insert(index, newLayout);
                }
            }


            // Without left alignment, the content grid would be centered in a wide button, and the
            // image would not line up with the images on other buttons.
            button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        }
        /// <summary>
        /// Template for every topic handler that follows: the slide entry is given twice, once to
        /// build SlideView and once as the navigation target. The new GuidesView gives the slide a
        /// fresh menu to return to.
        /// </summary>
        private void OnBellButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.BellSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.BellSlide, useTransition: true);
        }
        private void OnNotesButtonClick(object? sender, RoutedEventArgs e)
        {

            // Same pattern, using the notes entry.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.NotesSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.NotesSlide, useTransition: true);
        }

        private void OnTimerButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.TimerSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.TimerSlide, useTransition: true);
        }

        private void OnCoinDiceButtonClick(object? sender, RoutedEventArgs e)
        {
            // The coin and dice button opens the CoinSlide entry; there is no separate dice entry.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.CoinSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.CoinSlide, useTransition: true);
        }

        private void OnSticksButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.SticksSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.SticksSlide, useTransition: true);
        }

        private void OnAiButtonClick(object? sender, RoutedEventArgs e)
        {
            // Same pattern, using the AiSlide entry.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.AiSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.AiSlide, useTransition: true);
        }

        private void OnGroupsButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.GroupsSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.GroupsSlide, useTransition: true);
        }

        private void OnTalliesButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.TalliesSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.TalliesSlide, useTransition: true);
        }

        private void OnTimeLostButtonClick(object? sender, RoutedEventArgs e)
        {
            // Same pattern, using the TimeLostSlide entry.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.TimeLostSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.TimeLostSlide, useTransition: true);
        }

        private void OnHeartsButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.HeartsSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.HeartsSlide, useTransition: true);
        }

        private void OnNoiseMeterButtonClick(object? sender, RoutedEventArgs e)
        {
            // Same pattern, using the NoiseMeterSlide entry.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.NoiseMeterSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.NoiseMeterSlide, useTransition: true);
        }

        private void OnMusicBoxButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.MusicBoxSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.MusicBoxSlide, useTransition: true);
        }

        private void OnDisplaysButtonClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.DisplaysSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.DisplaysSlide, useTransition: true);
        }

        /// <summary>
        /// Named without the Button suffix; the markup must use this exact name for the click to be
        /// handled.
        /// </summary>
        private void OnRoutinesClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.RoutinesSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.RoutinesSlide, useTransition: true);
        }

        private void OnClassesClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.ClassesSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.ClassesSlide, useTransition: true);
        }

        private void OnShortcutsClick(object? sender, RoutedEventArgs e)
        {
            // The shortcuts topic maps to the CSlides entry, which is used as it stands.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.CSlides, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.CSlides, useTransition: true);
        }

        private void OnIntroClick(object? sender, RoutedEventArgs e)
        {
            // Same pattern, using the IntroSlides entry.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.IntroSlides, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.IntroSlides, useTransition: true);
        }

        private void OnSeatingClick(object? sender, RoutedEventArgs e)
        {
            // Same pattern, using the SeatingSlide entry.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.SeatingSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.SeatingSlide, useTransition: true);
        }

        private void OnWatchClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.WatchSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.WatchSlide, useTransition: true);
        }

        private void OnBrainBreaksButtonClick(object? sender, RoutedEventArgs e)
        {
            // Same pattern, using the BrainBreaksSlide entry.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.BrainBreaksSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.BrainBreaksSlide, useTransition: true);
        }

        private void OnTransitionsButtonClick(object? sender, RoutedEventArgs e)
        {
            // The transitions topic uses the TransitionSlide entry, spelled in the singular.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.TransitionSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.TransitionSlide, useTransition: true);
        }

        private void OnIphoneClick(object? sender, RoutedEventArgs e)
        {
            // Same pattern, using the lower-case iPhoneSlide entry.
            NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.iPhoneSlide, new GuidesView(), NavigationManager.CurrentRoomBank.Guides), NavigationManager.CurrentRoomBank.iPhoneSlide, useTransition: true);
        }
    }
}
