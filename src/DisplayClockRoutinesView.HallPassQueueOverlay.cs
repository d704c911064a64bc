/*
 * Builds the hall-pass parts of the clock routines view: a faded placeholder cell, two progress
 * bars, the hall-pass button's state, a round count badge beside that button, and a full-screen
 * overlay listing the waiting queue entries. UpdateHallPassButtonEnabledState validates the queue,
 * reads the routine, max, bypass and queue flags, and from them sets the button's enabled state,
 * label, tint and badge. The badge is built once, by moving the button shell into a horizontal
 * wrapper, and pressing it opens the overlay. Opening and closing share _isTransitioning and
 * _isHallPassQueueOverlayOpen, so only one fade runs at a time and the overlay cannot open twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using eldaTor;

namespace eldaTor;

public partial class DisplayClockRoutinesView : UserControl
{
    /// <summary>
    /// Builds a faded "Available" placeholder cell whose size comes only from the height passed in.
    /// </summary>
    private Border CreateEmptyHallPassCell(double cellHeight)
    {
        // Heights at or below UpcomingRoutineCellHeight count as compact: 8 vertical padding and
        // 30-point text, instead of 14 padding and 34-point text.
        bool isUpcomingRoutineCell = cellHeight <= UpcomingRoutineCellHeight;
        Border cell = new Border
        {
            Width = _responsiveCellWidth, Height = cellHeight, CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22, isUpcomingRoutineCell ? 8d : 14d),
            Margin = new Thickness(20, 0, 20, 6), Opacity = EmptyHallPassCellOpacity,
            BoxShadow = BoxShadows.Parse("0 4 10 0 #1A000000"),
            Background = CreateSubtleTint("#F7F7F7", "#E8E8E8"), HorizontalAlignment = HorizontalAlignment.Center,
            Tag = "EmptyHallPassCell", ClipToBounds = true
        };
        Grid contentGrid = new();
        contentGrid.Children.Add(new TextBlock
        {
            Text = "Available", FontFamily = FredokaMedium(), FontSize = isUpcomingRoutineCell ? 30d : 34d,
            LineHeight = isUpcomingRoutineCell ? 34d : 40d, Opacity = 0.65,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
        cell.Child = contentGrid;
        return cell;
    }

    /// <summary>
    /// Returns the grid along with the holder so that the two column widths can be changed later.
    /// The bar width is the cell width less 44, which matches the 22-unit horizontal padding on
    /// each side of the placeholder cell.
    /// </summary>
    private (Border holder, Grid grid) CreateDismissProgressBar(double initialRemaining, double height = 22d)
    {
        // Keeps both star lengths non-negative. For example, 1.3 becomes 1, which gives columns of
        // 1* and 0*, and -0.2 becomes 0.
        initialRemaining = Math.Clamp(initialRemaining, 0d, 1d);
        Border holder = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#D98A8A"), 1.0),
            CornerRadius = new CornerRadius(12),
            Height = height,
            Width = _responsiveCellWidth - 44,
            Margin = new Thickness(0, 0, 0, 0),
            ClipToBounds = true
        };
        Grid grid = new();
        // The two star columns always add up to 1, so the fill in column 0 covers exactly the
        // remaining fraction. For example, 0.25 gives columns of 0.25* and 0.75*, so a quarter of
        // the bar is filled.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(initialRemaining, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1d - initialRemaining, GridUnitType.Star)));
        Border fill = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#C95F5F"), 1.0), CornerRadius = new CornerRadius(12)
        };
        Grid.SetColumn(fill, 0);
        grid.Children.Add(fill);
        holder.Child = grid;
        return (holder, grid);
    }

    /// <summary>
    /// Uses the same two-column layout as the dismiss bar, with green tones, a thinner default
    /// height and a 6-unit top margin.
    /// </summary>
    private (Border holder, Grid grid) CreateQueueReadyProgressBar(double initialRemaining, double height = 14d)
    {
        initialRemaining = Math.Clamp(initialRemaining, 0d, 1d);
        Border holder = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E3EEE0"), 1.0),
            CornerRadius = new CornerRadius(12),
            Height = height,
            Width = _responsiveCellWidth - 44,
            Margin = new Thickness(0, 6, 0, 0),
            ClipToBounds = true
        };
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(initialRemaining, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1d - initialRemaining, GridUnitType.Star)));
        Border fill = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#B5CEAF"), 1.0), CornerRadius = new CornerRadius(12)
        };
        Grid.SetColumn(fill, 0);
        grid.Children.Add(fill);
        holder.Child = grid;
        return (holder, grid);
    }

    /// <summary>
    /// Ready entries stay in _hallPassQueue but are left out of this count. For example, three
    /// entries with one of them ready gives 2.
    /// </summary>
    private int GetHallPassWaitingQueueCount()
    {
        return _hallPassQueue.Count(item => !item.IsReady);
    }

    /// <summary>
    /// Recomputes the whole button state from the current flags on every call. It does nothing
    /// until the button, its shell and its text all exist.
    /// </summary>
    private void UpdateHallPassButtonEnabledState()
    {
        if (HallPassButton == null || HallPassButtonShell == null || HallPassButtonText == null)
        {
            return;
        }

        // Validates first so that the queue counts and the clear decision below see the current
        // queue.
        ValidateHallPassQueue();

        bool isDisabledByCurrentRoutine = IsHallPassDisabledByCurrentRoutine();
        bool isAtMax = IsHallPassAtMax();
        bool isBypassEnabled = IsHallPassBypassEnabled();
        bool isQueueEnabled = IsHallPassQueueEnabled();

        // Because && binds tighter than ||, this reads as (not disabled and not at max) or bypass
        // off. An armed bypass is dropped, and its reset timer cancelled, whenever a pass is
        // freely available or bypass is switched off.
        if (!isDisabledByCurrentRoutine && !isAtMax || !isBypassEnabled)
        {
            if (_hallPassBypassArmed)
            {
                CancelHallPassBypassResetTimer();
                _hallPassBypassArmed = false;
            }
        }

        // A routine that turns hall passes off also empties the queue.
        if (isDisabledByCurrentRoutine && _hallPassQueue.Count > 0)
        {
            ClearHallPassQueue();
        }

        bool shouldAllowClickForAdminOff = isAtMax && !isQueueEnabled && !isDisabledByCurrentRoutine && isBypassEnabled;
        // When the current routine disables hall passes, the button is enabled only if bypass is
        // on. Otherwise it is enabled when under the max, when the queue is on, or when bypass is
        // on. For example, at max with both queue and bypass off, the button is disabled.
        HallPassButton.IsEnabled =
            isDisabledByCurrentRoutine
                ? isBypassEnabled
                : (!isAtMax || isQueueEnabled || shouldAllowClickForAdminOff || isBypassEnabled);

        // Undoes the "Please Wait" decorations and hides the badge from the previous call, so that
        // only the state chosen below is shown.
        RemoveHallPassWaitlistOffSubtext();
        RestoreHallPassButtonPleaseWaitControls();
        // Creates the badge on the first call that finds the shell inside a panel.
        EnsureHallPassQueueCountButton();
        if (_hallPassQueueCountButton != null)
        {
            _hallPassQueueCountButton.IsVisible = false;
        }

        // Shows the badge only when the queue is on and at least one entry is waiting.
        if (isQueueEnabled && GetHallPassWaitingQueueCount() > 0)
        {
            if (_hallPassQueueCountText != null)
            {
                _hallPassQueueCountText.Text = GetHallPassWaitingQueueCount().ToString();
            }
            if (_hallPassQueueCountButton != null)
            {
                _hallPassQueueCountButton.IsVisible = true;
            }
        }

        // Label choice: if the routine disables hall passes, the label is "Bypass" when bypass is
        // armed and "Off" otherwise. At max, it is "Join Queue", "Bypass" or "Please Wait".
        // Otherwise it is "Hall Pass".
        if (isDisabledByCurrentRoutine)
        {
            if (isBypassEnabled && _hallPassBypassArmed)
            {
                HallPassButtonShell.Opacity = 1;
                HallPassButtonShell.Background = CreateSubtleTint("#E5D8F7", "#D4C1ED");
                HallPassButtonText.Text = "Bypass";
                HallPassButtonText.Foreground = Brushes.Black;
            }
            else
            {
                HallPassButtonShell.Opacity = 0.45;
                HallPassButtonShell.Background = CreateWhiteGradient();
                HallPassButtonText.Text = "Off";
                HallPassButtonText.Foreground = new SolidColorBrush(Color.Parse("#777777"), 1.0);
            }
        }
        else if (isAtMax)
        {
            HallPassButtonShell.Background = CreateWhiteGradient();
            if (isQueueEnabled)
            {
                HallPassButtonShell.Opacity = 1;
                HallPassButtonText.Text = "Join Queue";
                HallPassButtonText.Foreground = Brushes.Black;
                if (_hallPassQueueCountText != null)
                {
                    _hallPassQueueCountText.Text = GetHallPassWaitingQueueCount().ToString();
                }
                // In the "Join Queue" state the badge is shown even when no entry is waiting, and
                // it then reads "0".
                if (_hallPassQueueCountButton != null)
                {
                    _hallPassQueueCountButton.IsVisible = true;
                }
            }
            else if (isBypassEnabled && _hallPassBypassArmed)
            {
                HallPassButtonShell.Opacity = 1;
                HallPassButtonShell.Background = CreateSubtleTint("#E5D8F7", "#D4C1ED");
                HallPassButtonText.Text = "Bypass";
                HallPassButtonText.Foreground = Brushes.Black;
            }
            else
            {
                HallPassButtonShell.Opacity = 0.45;
                HallPassButtonText.Text = "Please Wait";
                HallPassButtonText.Foreground = new SolidColorBrush(Color.Parse("#777777"), 1.0);
                // Hides the text's sibling controls and adds the subtext. Both are undone at the
                // start of the next call.
                HideHallPassButtonPleaseWaitControls();
                AddHallPassWaitlistOffSubtext();
            }
        }
        else
        {
            HallPassButtonShell.Opacity = 1;
            HallPassButtonShell.Background = CreateWhiteGradient();
            HallPassButtonText.Text = "Hall Pass";
            HallPassButtonText.Foreground = Brushes.Black;
        }
    }

    /// <summary>
    /// Records each sibling's current visibility before hiding it, so that
    /// RestoreHallPassButtonPleaseWaitControls can put back the exact prior state.
    /// </summary>
    private void HideHallPassButtonPleaseWaitControls()
    {
        if (HallPassButtonText?.Parent is not Panel parentPanel)
        {
            return;
        }

        // A non-empty record means the controls are already hidden. Recording them again would
        // save false and lose their original visibility.
        if (_hallPassButtonPleaseWaitHiddenControls.Count > 0)
        {
            return;
        }

        foreach (Control child in parentPanel.Children)
        {
            if (child == HallPassButtonText)
            {
                continue;
            }

            _hallPassButtonPleaseWaitHiddenControls[child] = child.IsVisible;
            child.IsVisible = false;
        }
    }

    /// <summary>
    /// Restores each recorded visibility, then empties the record so that the next hide starts
    /// fresh.
    /// </summary>
    private void RestoreHallPassButtonPleaseWaitControls()
    {
        if (_hallPassButtonPleaseWaitHiddenControls.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<Control, bool> pair in _hallPassButtonPleaseWaitHiddenControls)
        {
            pair.Key.IsVisible = pair.Value;
        }

        _hallPassButtonPleaseWaitHiddenControls.Clear();
    }

    /// <summary>
    /// Runs its body only once. It swaps the shell in its parent panel for a horizontal StackPanel
    /// holding the shell and the round badge button, at the same index.
    /// </summary>
    private void EnsureHallPassQueueCountButton()
    {
        if (_hallPassQueueCountButton != null)
        {
            return;
        }

        if (HallPassButtonShell?.Parent is not Panel parentPanel)
        {
            return;
        }

        _hallPassButtonOriginalParent = parentPanel;
        // If the shell is not among its parent's children, nothing is built and the next call
        // tries again.
        int originalIndex = parentPanel.Children.IndexOf(HallPassButtonShell);
        if (originalIndex < 0)
        {
            return;
        }

        // The grid placement is stored on the shell, so it is read before the shell is moved. It
        // is then copied onto the wrapper.
        int row = Grid.GetRow(HallPassButtonShell);
        int column = Grid.GetColumn(HallPassButtonShell);
        int rowSpan = Grid.GetRowSpan(HallPassButtonShell);
        int columnSpan = Grid.GetColumnSpan(HallPassButtonShell);

        StackPanel wrapperStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HallPassButtonShell.HorizontalAlignment,
            VerticalAlignment = HallPassButtonShell.VerticalAlignment
        };

        // Starts with the full queue count, including ready entries.
        // UpdateHallPassButtonEnabledState replaces it with the waiting count before the badge is
        // shown.
        _hallPassQueueCountText = new TextBlock
        {
            Text = _hallPassQueue.Count.ToString(),
            FontFamily = FredokaMedium(),
            FontSize = 24,
            LineHeight = 30,
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };

        _hallPassQueueCountButton = new Button
        {
            Width = 54,
            Height = 54,
            MinWidth = 54,
            MinHeight = 54,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(27),
            Background = new SolidColorBrush(Color.Parse("#F3F3F3"), 1.0),
            BorderBrush = new SolidColorBrush(Color.Parse("#D2D2D2"), 1.0),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new TranslateTransform { Y = -6 },
            Content = _hallPassQueueCountText,
            IsVisible = false
        };

        // Registered for the tunnel phase and for events that are already handled, so the press
        // reaches this handler even though Button processes pointer presses itself. Marking the
        // event handled stops it from going further.
        _hallPassQueueCountButton.AddHandler(Button.PointerPressedEvent, async (_, e) =>
        {
            e.Handled = true;

            // Presses are ignored while a transition runs or any overlay is open.
            if (_isTransitioning || _isHallPassOverlayOpen || _isAllRoutinesOpen || _isHallPassQueueOverlayOpen)
            {
                return;
            }

            await ShowHallPassQueueOverlayAsync();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);

        parentPanel.Children.Remove(HallPassButtonShell);
        wrapperStack.Children.Add(HallPassButtonShell);
        wrapperStack.Children.Add(_hallPassQueueCountButton);

        // Removing the shell shortened the list by one, so the wrapper takes the shell's old slot.
        // For example, a shell at index 2 of 4 children gives a wrapper inserted at index 2 of 3.
        if (originalIndex <= parentPanel.Children.Count)
        {
            parentPanel.Children.Insert(originalIndex, wrapperStack);
        }
        else
        {
            parentPanel.Children.Add(wrapperStack);
        }

        // Row and column placement only applies when the parent is a Grid.
        if (parentPanel is Grid)
        {
            Grid.SetRow(wrapperStack, row);
            Grid.SetColumn(wrapperStack, column);
            Grid.SetRowSpan(wrapperStack, rowSpan);
            Grid.SetColumnSpan(wrapperStack, columnSpan);
        }

        _hallPassButtonAndQueueCountWrapper = wrapperStack;
    }

    /// <summary>
    /// Fades the main layout out over 200 ms and hides it, then fades the freshly built overlay in
    /// over 200 ms. The finally block releases _isTransitioning even if an animation throws.
    /// </summary>
    private async Task ShowHallPassQueueOverlayAsync()
    {
        if (_isTransitioning || _isHallPassOverlayOpen || _isAllRoutinesOpen || _isHallPassQueueOverlayOpen)
        {
            return;
        }

        ValidateHallPassQueue();

        _isTransitioning = true;
        // The open flag is set before rendering, so the wrapper is built at full opacity. Its
        // opacity is then forced to 0 just before the fade-in.
        _isHallPassQueueOverlayOpen = true;

        try
        {
            RenderHallPassQueueOverlay();

            // If rendering produced no overlay, the open flag is reset so that a later press can
            // try again.
            if (_hallPassQueueOverlay == null)
            {
                _isHallPassQueueOverlayOpen = false;
                return;
            }

            await AnimateOpacity(MainLayout, MainLayout.Opacity, 0d, 200);
            MainLayout.IsVisible = false;

            _hallPassQueueOverlay.IsVisible = true;
            _hallPassQueueOverlay.Opacity = 0d;
            await AnimateOpacity(_hallPassQueueOverlay, 0d, 1d, 200);
        }
        finally
        {
            _isTransitioning = false;
        }
    }

    /// <summary>
    /// Runs only when the overlay is open and no transition is running. The open flag is cleared
    /// only after the main layout has faded back in.
    /// </summary>
    private async Task CloseHallPassQueueOverlayAsync()
    {
        if (_isTransitioning || !_isHallPassQueueOverlayOpen)
        {
            return;
        }

        _isTransitioning = true;

        try
        {
            if (_hallPassQueueOverlay != null)
            {
                await AnimateOpacity(_hallPassQueueOverlay, _hallPassQueueOverlay.Opacity, 0d, 200);

                _hallPassQueueOverlay.IsVisible = false;
                // Removes the overlay from Root and drops the reference, so that the next open
                // builds a new one.
                Root.Children.Remove(_hallPassQueueOverlay);
                _hallPassQueueOverlay = null;
            }

            // These grids belonged to the overlay that was just removed.
            _hallPassQueueReadyProgressGrids.Clear();

            // Reloads the routines before the main layout becomes visible again.
            LoadRoutines();

            MainLayout.IsVisible = true;
            MainLayout.Opacity = 0d;
            await AnimateOpacity(MainLayout, 0d, 1d, 200);

            _isHallPassQueueOverlayOpen = false;
        }
        finally
        {
            _isTransitioning = false;
        }
    }

    /// <summary>
    /// Replaces any existing overlay with a new one in row 1 of Root. The new overlay has a 54-unit
    /// top row for the back-button rail and a star row for the scrolling list.
    /// </summary>
    private void RenderHallPassQueueOverlay()
    {
        if (_hallPassQueueOverlay != null)
        {
            Root.Children.Remove(_hallPassQueueOverlay);
            _hallPassQueueOverlay = null;
        }

        ValidateHallPassQueue();

        double extraTopOffset = 12;

        Grid wrapper = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, extraTopOffset, 0, 12),
            Opacity = _isHallPassQueueOverlayOpen ? 1 : 0,
            IsVisible = true,
            ClipToBounds = true,
            Background = Brushes.Transparent,
            ZIndex = 7
        };

        wrapper.RowDefinitions.Add(new RowDefinition(new GridLength(54)));
        wrapper.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        Grid.SetRow(wrapper, 1);

        Grid rail = new Grid
        {
            Width = _responsiveOverlayWidth,
            Height = 54,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top
        };

        Button backButton = CreateSmallOverlayBackButton(CloseHallPassQueueOverlayAsync);
        rail.Children.Add(backButton);
        Grid.SetRow(rail, 0);
        wrapper.Children.Add(rail);

        // Before layout has measured the view, Bounds.Height can be 0, NaN or infinite, so 700 is
        // used instead.
        double availableContentHeight = Bounds.Height;
        if (availableContentHeight <= 0 || double.IsNaN(availableContentHeight) ||
            double.IsInfinity(availableContentHeight))
        {
            availableContentHeight = 700;
        }

        // The available height, less the 12-unit top offset and 78 more units, with a floor of
        // 200. For example, 700 gives 610, and 250 gives 200.
        double scrollerHeight = Math.Max(200, availableContentHeight - extraTopOffset - 78);

        ScrollViewer overlayScrollViewer = new ScrollViewer
        {
            Width = _responsiveOverlayWidth,
            MaxHeight = scrollerHeight,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            ClipToBounds = true
        };

        StackPanel cellsStack = new StackPanel
        {
            Spacing = 0,
            Width = _responsiveOverlayWidth,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 12)
        };

        // Only entries that are not yet ready are listed. When there are none, an empty-queue
        // message takes their place.
        List<HallPassQueueEntry> waitingOverlayEntries = _hallPassQueue.Where(item => !item.IsReady).ToList();

        if (waitingOverlayEntries.Count == 0)
        {
            TextBlock emptyDetail = new TextBlock
            {
                Text = "The queue is empty.",
                FontFamily = FredokaMedium(),
                FontSize = 30,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.65,
                Margin = new Thickness(0, 60, 0, 0)
            };

            cellsStack.Children.Add(emptyDetail);
        }
        else
        {
            foreach (HallPassQueueEntry queuedEntry in waitingOverlayEntries)
            {
                cellsStack.Children.Add(CreateHallPassQueueOverlayCell(queuedEntry));
            }
        }

        overlayScrollViewer.Content = cellsStack;
        Grid.SetRow(overlayScrollViewer, 1);
        wrapper.Children.Add(overlayScrollViewer);

        // Kept in a field so that the open and close methods can find the overlay and remove it.
        _hallPassQueueOverlay = wrapper;
        Root.Children.Add(wrapper);
    }
}
