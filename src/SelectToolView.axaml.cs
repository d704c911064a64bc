/*
 * Lays out a grid of tool tiles and wires each of six tool buttons so that a long press runs a
 * delete action. The control's height picks one of two fixed arrangements: at 1200 or more it uses
 * three columns by five rows with the Posters tile hidden, and below that it uses four by four
 * with the card scaled down. On attach, the view sets the navigation room state from the tool-use
 * mode and hides the absent, reset and routine controls outside tool use. It also checks for an
 * external speaker after a short delay and restarts an auto-appear timer on every pointer press
 * anywhere in the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using eldaTor.Models;
using eldaTor.Views;
using System;
using System.Threading.Tasks;
using Velopack;
using Avalonia.Threading;
using static eldaTor.Models.Tool_Settings.TimeLostSettings;
using static eldaTor.Models.Tool_Settings.HeartsSettings;
using static eldaTor.Models.Tool_Settings.SticksSettings;
using eldaTor.Models.Tool_Settings;
using Avalonia.Input;

namespace eldaTor
{
    public partial class SelectToolView : UserControl
    {
        /// <summary>
        /// Height threshold between the two arrangements: 1200 and above selects the narrow
        /// three-column layout, anything lower the wide four-column one.
        /// </summary>
        private const double SelectToolSnapHeight = 1200;
        /// <summary>
        /// Null until the first layout is applied, so the first real height always goes through a
        /// full layout rather than the same-mode shortcut.
        /// </summary>
        private bool? _isTallSelectToolLayout = null;
        private const double HeightLow = 800;
        private const double MarginAtLow = 80;
        private const double HeightHigh = 1000;
        private const double MarginAtHigh = 10;
        private const double TopMarginLow = 15;
        private const double TopMarginHigh = 60;
        private const double BottomMarginLow = 15;
        private const double BottomMarginHigh = 60;
        private const double FontSizeAtLow = 24;
        private const double FontSizeAtHigh = 30;
        private const double IconSizeAtLow = 100;
        private const double IconSizeAtHigh = 150;

        private readonly DispatcherTimer _holdTimer;
        private bool _holdFired = false;
        private Action? _currentDeleteAction;
        private bool _suppressClick = false;

        /// <summary>
        /// Stays null until StartAutoAppearTimer assigns it, which is why the pointer handler stops
        /// it with a null-conditional call.
        /// </summary>
        private DispatcherTimer? _autoAppearTimer;
        private bool _navigatingAway = false;

        /// <summary>
        /// Used as the width of the gap columns in the wide layout, making those gaps 30 wide
        /// against 24 in the narrow one.
        /// </summary>
        private const double IosNarrowYOffset = 30.0;

        public SelectToolView()
        {
            InitializeComponent();
            NavigationManager.CurrentRoomState = NavigationManager.CurrentRoomBank.Tools_Use;
            Loaded += OnControlLoaded_UpdateCrowns;
            SizeChanged += OnSelectToolSizeChanged;

            MainWindow.SuppressAutoMinimize = false;
            // Each tool button gets its own hold timer and delete action, so holding one button
            // never triggers another button's delete.
            SetupHoldToDelete(SticksButton, DeleteSticks);
            SetupHoldToDelete(TalliesButton, DeleteTallies);
            SetupHoldToDelete(NoiseMeterButton, DeleteNoiseMarks);
            SetupHoldToDelete(TimeLostButton, DeleteTimeLost);
            SetupHoldToDelete(HeartsButton, DeleteHearts);
            SetupHoldToDelete(MusicBoxButton, DeleteMusicBox);
        }

        private void OnSelectToolSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ApplySelectToolSnapLayout(e.NewSize.Height);
        }

        private void ApplySelectToolSnapLayout(double height)
        {
            // A zero height is reported before the control has been measured; returning here
            // avoids picking the wide layout from a size that is not real yet.
            if (height <= 0)
                return;

            var isTall = height >= SelectToolSnapHeight;
            
            // When the mode has not changed, the grid is not rebuilt; for example, going from 900
            // to 950 tall only refreshes the top buttons and, in wide mode, the routine panel
            // scale for the current width.
            if (_isTallSelectToolLayout.HasValue && _isTallSelectToolLayout.Value == isTall)
            {
                ApplyTopButtonSizing(isTall);

                // Re-apply section positioning every time so it matches the current window width.
                if (!isTall)
                    ApplyWideSectionScale();

                return;
            }

            // Stored before applying, so the next size change in the same mode takes the shortcut
            // above.
            _isTallSelectToolLayout = isTall;

            if (isTall)
                ApplyNarrowSelectToolLayout();
            else
                ApplyWideSelectToolLayout();
        }

        private void ApplyWideSelectToolLayout()
        {
            ToolResetHintText.Margin = new Avalonia.Thickness(88, 92, 105, 0); // Reset hint
            ToolResetHintText.FontSize = 15;

            ApplyTopButtonSizing(false);

            ToolCard.Width = 735;
            ToolCard.Height = 718;
            ToolCard.Margin = new Avalonia.Thickness(0, 132, 0, 0);
            ToolCard.CornerRadius = new Avalonia.CornerRadius(36);

            ButtonGrid.Width = 682;
            ButtonGrid.Height = 646;

            // The column widths add up to the grid width: 4 × 148 + 3 × 30 = 682. Tiles sit in the
            // even columns, and the odd ones are gaps.
            SetToolGridColumns(148, IosNarrowYOffset, 148, IosNarrowYOffset, 148, IosNarrowYOffset, 148);
            // The rows give 4 × 144 + 24 + 23 + 23 = 646, matching ButtonGrid.Height. The last two
            // rows are set to 0 because this layout uses only four tile rows.
            SetToolGridRows(144, 24, 144, 23, 144, 23, 144, 0, 0);
            SetAllToolTileSizes(148, 144, 25);

            SetTilePosition(BellTileShell, 0, 0);
            SetTilePosition(TimerTileShell, 2, 0);
            SetTilePosition(SticksTileShell, 4, 0);
            SetTilePosition(GroupsTileShell, 6, 0);

            SetTilePosition(TalliesTileShell, 0, 2);
            SetTilePosition(TimeLostTileShell, 2, 2);
            SetTilePosition(HeartsTileShell, 4, 2);
            SetTilePosition(NoiseMeterTileShell, 6, 2);

            SetTilePosition(AiTileShell, 0, 4);
            SetTilePosition(CoinDiceTileShell, 2, 4);
            SetTilePosition(TransitionsTileShell, 4, 4);
            SetTilePosition(MusicBoxTileShell, 6, 4);

            SetTilePosition(NotesTileShell, 0, 6);
            SetTilePosition(BrainBreaksTileShell, 2, 6);
            SetTilePosition(SeatingTileShell, 4, 6);
            SetTilePosition(PostersTileShell, 6, 6);
            // Posters is shown only here, since the sixteen wide slots have room for it while the
            // narrow layout's fifteen do not.
            PostersTileShell.IsVisible = true;

            RoutineDisplayButtonShell.Width = 297;
            RoutineDisplayButtonShell.Height = 71;
            RoutineDisplayButtonShell.Margin = new Avalonia.Thickness(0, 893, 0, 0);
            // Order matters: this scales ToolCard to 0.75 and gives the routine panel the same
            // scale, then the next call replaces the panel's transform and margin with a
            // width-based scale. ToolCard keeps the 0.75.
            ApplyWholeWideToolScale(0.75);
            ApplyWideSectionScale();
        }
        private void ApplyWholeWideToolScale(double scale)
        {
            // A top-centre origin makes the card shrink toward its top edge, so its 132 top margin
            // still marks where it starts on screen.
            ToolCard.RenderTransformOrigin = new RelativePoint(0.5, 0.0, RelativeUnit.Relative);
            ToolCard.RenderTransform = new ScaleTransform
            {
                ScaleX = scale,
                ScaleY = scale
            };

            RoutineDisplayButtonShell.RenderTransformOrigin = new RelativePoint(0.5, 0.0, RelativeUnit.Relative);
            RoutineDisplayButtonShell.RenderTransform = new ScaleTransform
            {
                ScaleX = scale,
                ScaleY = scale
            };
            // The panel's offset shrinks with the same factor, so at 0.75 it moves up to 893 ×
            // 0.75 = 669.75.
            RoutineDisplayButtonShell.Margin = new Avalonia.Thickness(0, 893 * scale, 0, 0);
        }

        private void ApplyWideSectionScale()
        {
            // Before layout Bounds.Width is 0, so 768 is used instead, which gives (768 − 32) /
            // 735 ≈ 1.001, clamped to 1.0.
            var width = Bounds.Width;

            if (width <= 0)
                width = 768;

            // For example, a width of 600 gives 568 / 735 ≈ 0.773 and a margin of about 690. A
            // width of 500 gives 0.637, which the clamp raises to 0.72.
            var scale = (width - 32) / 735.0;
            scale = Math.Clamp(scale, 0.72, 1.0);

            // The 893px top margin was designed for a 735px ToolCard.
            // Scale the margin by the same factor so the Routines panel
            // keeps its place relative to the ToolCard.
            RoutineDisplayButtonShell.RenderTransformOrigin = new RelativePoint(0.5, 0.0, RelativeUnit.Relative);
            RoutineDisplayButtonShell.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
            RoutineDisplayButtonShell.Margin = new Avalonia.Thickness(0, 893 * scale, 0, 0);
        }

        private void ApplyNarrowSelectToolLayout()
        {
            ApplyTopButtonSizing(true);
            // Added to each vertical offset below; at zero they stay at 110, 132 and 1040.
            double dynamicTopOffset = 0;

            ToolResetHintText.Margin = new Avalonia.Thickness(50, 110 + dynamicTopOffset, 110, 0); // Reset hint
            ToolResetHintText.FontSize = 17;

            // Clears the scales left by the wide layout, so the narrow card and routine panel draw
            // at full size.
            ToolCard.RenderTransform = null;
            RoutineDisplayButtonShell.RenderTransform = null;

            ToolCard.Width = 540;
            ToolCard.Height = 880;
            ToolCard.Margin = new Avalonia.Thickness(0, 132 + dynamicTopOffset, 0, 0);
            ToolCard.CornerRadius = new Avalonia.CornerRadius(36);

            ButtonGrid.Width = 492;
            ButtonGrid.Height = 808;

            // Three tile columns: 3 × 148 + 2 × 24 = 492, the grid width. The last two columns
            // collapse to 0.
            SetToolGridColumns(148, 24, 148, 24, 148, 0, 0);
            // Five tile rows: 5 × 144 + 4 × 22 = 808, the grid height.
            SetToolGridRows(144, 22, 144, 22, 144, 22, 144, 22, 144);
            SetAllToolTileSizes(148, 144, 25);

            SetTilePosition(BellTileShell, 0, 0);
            SetTilePosition(TimerTileShell, 2, 0);
            SetTilePosition(SticksTileShell, 4, 0);

            SetTilePosition(GroupsTileShell, 0, 2);
            SetTilePosition(TalliesTileShell, 2, 2);
            SetTilePosition(TimeLostTileShell, 4, 2);

            SetTilePosition(HeartsTileShell, 0, 4);
            SetTilePosition(NoiseMeterTileShell, 2, 4);
            SetTilePosition(AiTileShell, 4, 4);

            SetTilePosition(CoinDiceTileShell, 0, 6);
            SetTilePosition(TransitionsTileShell, 2, 6);
            SetTilePosition(MusicBoxTileShell, 4, 6);

            SetTilePosition(NotesTileShell, 0, 8);
            SetTilePosition(BrainBreaksTileShell, 2, 8);
            SetTilePosition(SeatingTileShell, 4, 8);
            // With fifteen slots in three columns by five rows, Posters has no place and is hidden
            // instead of positioned.
            PostersTileShell.IsVisible = false;

            RoutineDisplayButtonShell.Width = 297;
            RoutineDisplayButtonShell.Height = 71;
            // The card ends at 132 + 880 = 1012, so 1040 leaves a 28 gap above the routine panel.
            RoutineDisplayButtonShell.Margin = new Avalonia.Thickness(0, 1040 + dynamicTopOffset, 0, 0);
        }

        /// <summary>
        /// Sets the Grid attached properties, which only affect layout while the tile is a direct
        /// child of ButtonGrid.
        /// </summary>
        private void SetTilePosition(Control tile, int column, int row)
        {
            Grid.SetColumn(tile, column);
            Grid.SetRow(tile, row);
        }

        private void SetToolGridColumns(
            double c0, double c1, double c2, double c3, double c4, double c5, double c6)
        {
            // If the grid has fewer than seven column definitions, nothing is changed, so the
            // tiles keep whatever widths the markup gave them.
            if (ButtonGrid.ColumnDefinitions.Count < 7)
                return;

            ButtonGrid.ColumnDefinitions[0].Width = new Avalonia.Controls.GridLength(c0);
            ButtonGrid.ColumnDefinitions[1].Width = new Avalonia.Controls.GridLength(c1);
            ButtonGrid.ColumnDefinitions[2].Width = new Avalonia.Controls.GridLength(c2);
            ButtonGrid.ColumnDefinitions[3].Width = new Avalonia.Controls.GridLength(c3);
            ButtonGrid.ColumnDefinitions[4].Width = new Avalonia.Controls.GridLength(c4);
            ButtonGrid.ColumnDefinitions[5].Width = new Avalonia.Controls.GridLength(c5);
            ButtonGrid.ColumnDefinitions[6].Width = new Avalonia.Controls.GridLength(c6);
        }

        private void SetToolGridRows(
            double r0, double r1, double r2, double r3, double r4, double r5, double r6, double r7, double r8)
        {
            // The same guard for rows: fewer than nine definitions leaves all row heights
            // untouched.
            if (ButtonGrid.RowDefinitions.Count < 9)
                return;

            ButtonGrid.RowDefinitions[0].Height = new Avalonia.Controls.GridLength(r0);
            ButtonGrid.RowDefinitions[1].Height = new Avalonia.Controls.GridLength(r1);
            ButtonGrid.RowDefinitions[2].Height = new Avalonia.Controls.GridLength(r2);
            ButtonGrid.RowDefinitions[3].Height = new Avalonia.Controls.GridLength(r3);
            ButtonGrid.RowDefinitions[4].Height = new Avalonia.Controls.GridLength(r4);
            ButtonGrid.RowDefinitions[5].Height = new Avalonia.Controls.GridLength(r5);
            ButtonGrid.RowDefinitions[6].Height = new Avalonia.Controls.GridLength(r6);
            ButtonGrid.RowDefinitions[7].Height = new Avalonia.Controls.GridLength(r7);
            ButtonGrid.RowDefinitions[8].Height = new Avalonia.Controls.GridLength(r8);
        }

        /// <summary>
        /// Applies to all sixteen tiles, the hidden Posters tile included, so it is already sized
        /// if a later wide layout shows it again.
        /// </summary>
        private void SetAllToolTileSizes(double width, double height, double cornerRadius)
        {
            var tiles = new[]
            {
                BellTileShell, TimerTileShell, SticksTileShell, GroupsTileShell,
                TalliesTileShell, TimeLostTileShell, HeartsTileShell, NoiseMeterTileShell,
                AiTileShell, CoinDiceTileShell, TransitionsTileShell, MusicBoxTileShell,
                NotesTileShell, BrainBreaksTileShell, SeatingTileShell, PostersTileShell
            };

            foreach (var tile in tiles)
            {
                tile.Width = width;
                tile.Height = height;
                tile.CornerRadius = new Avalonia.CornerRadius(cornerRadius);
                tile.BoxShadow = BoxShadows.Parse("0 3 12 0 #10000000");
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Started without awaiting, so attaching never waits on the speaker check.
            _ = CheckForExternalSpeakerAsync();
            
            // Posted at Loaded priority, so it runs after layout has measured the control and
            // Bounds.Height is real rather than 0.
            Dispatcher.UIThread.Post(() =>
            {
                ApplySelectToolSnapLayout(Bounds.Height);
            }, DispatcherPriority.Loaded);
            
            StartAutoAppearTimer();
            NotesManager.NotesChanged += OnNotesChanged;

            UpdateButton.IsVisible = false;

            // Outside tool use, both the shells and the buttons inside them are hidden.
            if (!NavigationManager.isToolUse)
            {
                AbsentButtonShell.IsVisible = false;
                ResetButtonShell.IsVisible = false;
                RoutineDisplayButtonShell.IsVisible = false;
                
                AbsentButton.IsVisible = false; ;
                ResetButton.IsVisible = false;
                RoutineDisplayButton.IsVisible = false;
            }

            HeartsSettings.HeartsUpdated += OnHeartsUpdated;
            SticksSettings.SticksUpdated += OnSticksUpdated;

            // This check runs after the one above, which reads the mode directly rather than the
            // room state.
            if (NavigationManager.isToolUse)
            {
                NavigationManager.CurrentRoomState = NavigationManager.CurrentRoomBank.Tools_Use;
            }
            else
            {
                NavigationManager.CurrentRoomState = NavigationManager.CurrentRoomBank.ToolSettings;
            }
            UpdateUIValues();

            // A tunnelling handler sees every press in the view before child controls can handle
            // it, so any touch restarts the auto-appear countdown.
            AddHandler(
                PointerPressedEvent,
                (_, _) =>
                {
                    _autoAppearTimer?.Stop();
                    StartAutoAppearTimer();
                },
                RoutingStrategies.Tunnel);
        }

        private async Task CheckForExternalSpeakerAsync()
        {
            if (UserLocalData.HideExternalSpeakerMessage)
                return;

            // Waits 400 ms before detection, so the check and any prompt come after the view has
            // appeared.
            await Task.Delay(400);

            if (!ExternalSpeakerDetector.IsExternalSpeakerDetected())
                return;

            // The setting is saved only when the prompt returns true. Any other answer leaves it
            // unset, and the check runs again on the next attach.
            if (await DesktopOnlyMessage.ShowExternalSpeakerPromptAsync())
                UserLocalData.HideExternalSpeakerMessage = true;
        }

        private void SetupHoldToDelete(Button btn, Action deleteAction)
        {
            // The timer and flag are locals captured by the handlers below, so each button keeps
            // its own hold state apart from the others.
            var holdTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            bool holdTriggered = false;

            holdTimer.Tick += (_, _) =>
            {
                // Stopping first makes the tick fire once per press instead of repeating every 300
                // ms.
                holdTimer.Stop();

                // In the settings room a hold does nothing, and holdTriggered stays false so the
                // release is left alone.
                if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ToolSettings)
                    return;

                holdTriggered = true;

                // Hold bypasses OnToolSelected, so mark hint used here directly
                MarkToolResetHintUsed();

                // DispatcherTimer ticks on the UI thread, so the delete action can touch controls
                // directly.
                deleteAction();
            };

            // Listening on both routes with handledEventsToo means this still runs after the
            // button marks the press handled. It fires twice per press, and the Stop before Start
            // makes the second call just restart the 300 ms count.
            btn.AddHandler(
                PointerPressedEvent,
                (_, e) =>
                {
                    holdTriggered = false;
                    holdTimer.Stop();
                    holdTimer.Start();
                },
                RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
                handledEventsToo: true);

            btn.AddHandler(
                PointerReleasedEvent,
                (_, e) =>
                {
                    holdTimer.Stop();

                    // Releasing before 300 ms only stops the timer, so the press acts as a normal
                    // tap. After a completed hold, the tunnel pass marks the release handled so it
                    // is not also treated as a normal press, and it clears the flag, so the bubble
                    // pass does nothing.
                    if (holdTriggered)
                    {
                        e.Handled = true;
                        holdTriggered = false;
                    }
                },
                RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
                handledEventsToo: true);

            btn.AddHandler(
                PointerCaptureLostEvent,
                (_, _) =>
                {
                    // Losing capture, such as when the pointer is taken away mid-press, cancels a
                    // pending hold so no delete fires after the press is gone.
                    holdTimer.Stop();
                    holdTriggered = false;
                },
                RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
                handledEventsToo: true);
        }

        /// <summary>
        /// Opacity on Avalonia's 0 to 1 scale: 0.35 leaves an element mostly transparent, and 0.9
        /// nearly opaque.
        /// </summary>
        private const double PremiumPresentOpacity = 0.35;
        private const double PresentIconOpacity = 0.9;
    }
}
