/*
 * Avalonia view that shows the player's hearts as a grid of icons and takes one heart away each
 * time it is attached or clicked outside a button, then returns to the previous view shortly
 * after. Each hit goes through ClickAction, which restarts a 1.5-second navigation delay, lowers
 * the shared HeartsSettings.CurrentAmountOfHearts, plays sounds and calls UpdateHeartsDisplay.
 * That method rebuilds the grid from HeartsSettings, using full icons for remaining hearts and
 * grey ones for lost hearts, and wiggles the heart just lost. The back button and the delay share
 * one cancellation source, so a manual exit stops the pending automatic one.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;

namespace eldaTor
{
    public partial class HeartsView : UserControl
    {
        /// <summary>
        /// Replaced on every hit, so only the newest delay can navigate; it is cancelled by the
        /// back button.
        /// </summary>
        private CancellationTokenSource? _navigationCancellationTokenSource;
        /// <summary>
        /// -1 matches no grid index, so nothing wiggles until a heart has actually been lost.
        /// </summary>
        private int _lastChangedHeartIndex = -1; // Track the last changed heart

        public HeartsView()
        {
            InitializeComponent();       
            // Draws the hearts before any are removed; attaching then removes one and redraws.
            UpdateHeartsDisplay();       
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Opening the view counts as a hit in itself.
            ClickAction();
        }

        private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.Source is Button)
            {
                return; // Ignore clicks on the back button
            }

            ClickAction();
        }

        /// <summary>
        /// The delay restarts even when no hearts remain, so each click postpones leaving by
        /// another 1.5 seconds. The count never drops below zero. With 2 hearts, a hit leaves 1 and
        /// plays both the bad sound and the low-health sound. At 0, every further hit plays the
        /// hearts-gone sound again.
        /// </summary>
        public void ClickAction()
        {
            StartDelayedNavigation();

            if (HeartsSettings.CurrentAmountOfHearts > 0)
            {
                // Hearts 0 to n-1 are shown full, so with 3 hearts the one at index 2 turns grey.
                _lastChangedHeartIndex = HeartsSettings.CurrentAmountOfHearts - 1; // Mark the heart being changed
                HeartsSettings.CurrentAmountOfHearts -= 1;
                UpdateHeartsDisplay();

                SoundManager.Instance.PlaySound(HeartsSettings.BadSound.ToString());
                HeartsSettings.InitializeReplenishTimer();

                if (HeartsSettings.CurrentAmountOfHearts == 1)
                {
                    SoundManager.Instance.PlaySound("hearts_low_health");
                }
            }

            if (HeartsSettings.CurrentAmountOfHearts == 0)
            {
                SoundManager.Instance.PlaySound("hearts_gone");
            }
        }

        /// <summary>
        /// Does nothing if this control has no "WiggleAnimation" resource or if that resource is
        /// not an Animation.
        /// </summary>
        private async Task TriggerWiggleAnimation(Control target)
        {
            if (Resources.TryGetResource("WiggleAnimation", null, out var resource))
            {
                if (resource is Animation animation)
                {
                    // Play the animation on the target control
                    await animation.RunAsync(target);
                }
            }
        }

        private void UpdateHeartsDisplay()
        {
            // Clear existing hearts from the grid
            HeartsDisplay.Children.Clear();

            // Add the correct number of hearts based on the configuration
            int totalHearts = (int)HeartsSettings.Amount+1; // Get total number of hearts
            // For 4 hearts the layout is 2x2. Otherwise: 5 hearts give (5+2)/3 = 2 rows of 3
            // columns, and 2 hearts give 1 row of 2.
            int rows, cols;

            // Determine rows and columns based on the number of hearts
            if (totalHearts == 4)
            {
                rows = 2;
                cols = 2;
            }
            else
            {
                rows = (totalHearts + 2) / 3; // Calculate rows (max 3 per row)
                cols = totalHearts >= 3 ? 3 : totalHearts; // Max 3 columns
            }

            HeartsDisplay.Rows = rows;
            HeartsDisplay.Columns = cols;

            // Add hearts to the grid
            for (int i = 0; i < totalHearts; i++)
            {
                // A new bitmap is loaded for every heart on every refresh.
                var heartImage = new Bitmap(AssetLoader.Open(new Uri(
                    i < HeartsSettings.CurrentAmountOfHearts
                        ? "avares://eldaTor/Assets/Images/Icons/icon_heart.png"
                        : "avares://eldaTor/Assets/Images/Icons/icon_heart_grey.png"
                )));

                var image = new Image
                {
                    Source = heartImage,
                    Width = 160,
                    Height = 160,
                    Margin = new Thickness(5),
                    Stretch = Avalonia.Media.Stretch.Uniform
                };

                // Adjust alignment for incomplete rows
                if (rows > 1 && i >= (rows - 1) * cols)
                {
                    // With 5 hearts in 3 columns, indexes 3 and up hold 5 % 3 = 2 hearts, leaving
                    // 1 empty slot. totalSpace is 1 * (160 + 10) / 2 = 85, which gives a side
                    // margin of 42.5.
                    int remainingHearts = totalHearts % cols; // Hearts in the last row
                    remainingHearts = remainingHearts == 0 ? cols : remainingHearts;

                    if (remainingHearts < cols)
                    {
                        // Center the remaining hearts
                        var totalSpace = (cols - remainingHearts) * (image.Width + image.Margin.Left * 2) / 2;
                        image.Margin = new Thickness(
                            totalSpace / 2, image.Margin.Top,
                            totalSpace / 2, image.Margin.Bottom
                        );
                    }
                }

                // Only the heart lost by this hit wiggles. The animation is not awaited, so
                // building the grid goes on without waiting.
                if (i == _lastChangedHeartIndex && i >= HeartsSettings.CurrentAmountOfHearts)
                {
                    TriggerWiggleAnimation(image);
                }

                HeartsDisplay.Children.Add(image);
            }
        }

        private void StartDelayedNavigation()
        {
            // Cancel any existing delay
            _navigationCancellationTokenSource?.Cancel();
            _navigationCancellationTokenSource = new CancellationTokenSource();

            var token = _navigationCancellationTokenSource.Token;

            // A cancelled delay throws TaskCanceledException, which is caught so that a superseded
            // timer ends quietly.
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await Task.Delay(1500, token); // Wait for 1.5 seconds
                    NavigationManager.NavigateBackAsync(useTransition: false); // Navigate back to the previous view
                    
                }
                catch (TaskCanceledException)
                {
                    // Navigation was canceled
                }
            });
        }

        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            // Attaching the view already started a delay, so the source exists here. Cancelling it
            // keeps the view from navigating back a second time.
            _navigationCancellationTokenSource!.Cancel();
            NavigationManager.NavigateBackAsync(useTransition: false); // Navigate back to the previous view
        }
    }
}
