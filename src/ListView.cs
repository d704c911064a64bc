/*
 * Builds the clickable rows shown by the list view: plain description rows, class rows, layout
 * rows and seating chart rows. Each builder puts a two-column Grid inside a Button styled with the
 * shared _fontFamily, _background and _cornerRadius fields. The left column stretches and the
 * right one sizes to its content. Class rows add a "Set" pill whose green highlight moves between
 * rows through the _currentlySelectedToggleBorder field, plus swipe-to-delete and outline toggling
 * on right-click or Ctrl-click. Layout and seating chart rows apply or open their item on click
 * and open a rename window on right-click or Ctrl-click.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using System;
using eldaTor.Models;

namespace eldaTor
{
    public partial class ListView : UserControl
    {
        #region CreateDescriptionCell
        /// <summary>
        /// Returns a row with main text on the left and grey detail text and a symbol on the right;
        /// when clickEvent is null the button gets no Click handler.
        /// </summary>
        private Button CreateDescriptionCell(string mainText, string detailedText, string symbol, EventHandler<RoutedEventArgs> clickEvent = null)
        {
            // "*,Auto" gives the main text whatever width the trailing content leaves, so long
            // text is cut with an ellipsis rather than pushing the symbol off the row. The
            // transparent background keeps empty parts of the grid hit-testable.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(10),
                Background = Brushes.Transparent
            };

            var text = new TextBlock
            {
                Text = mainText,
                FontFamily = _fontFamily,
                FontSize = 25,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            grid.Children.Add(text);
            Grid.SetColumn(text, 0);

            var trailingPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Detail text and symbol share the same grey so the main text stands out.
            var detailedTextBlock = new TextBlock
            {
                Text = detailedText,
                FontFamily = _fontFamily,
                FontSize = 25,
                Foreground = new SolidColorBrush(Color.Parse("#B0B0B0")),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            trailingPanel.Children.Add(detailedTextBlock);

            var symbolText = new TextBlock
            {
                Text = symbol,
                FontFamily = _fontFamily,
                FontSize = 25,
                Foreground = new SolidColorBrush(Color.Parse("#B0B0B0")),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            trailingPanel.Children.Add(symbolText);

            grid.Children.Add(trailingPanel);
            // The trailing panel goes in the Auto column, so its width sets how much room the main
            // text loses.
            Grid.SetColumn(trailingPanel, 1);

            var button = new Button
            {
                Content = grid,
                Background = _background,
                CornerRadius = _cornerRadius,
                 HorizontalAlignment = HorizontalAlignment.Stretch,
            };

            // The handler is attached only when one was passed, leaving the button inert
            // otherwise.
            if (clickEvent != null) { button.Click += clickEvent; }

            return button;
        }
        #endregion

        #region CreateClassesCell
        /// <summary>
        /// Builds a class row whose parts react to input in different ways. The "Set" pill or a tap
        /// on the grid selects the class, a swipe deletes it, right-click or Ctrl-click toggles its
        /// outline, and a Click opens its students.
        /// </summary>
        private Button CreateClassesCell(string textboxText, string buttonText, string symbol, CreatedClasses createdClass)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(10),
                Background = Brushes.Transparent
            };

            var leadingPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var text = new TextBlock
            {
                Text = textboxText,
                FontFamily = _fontFamily,
                FontSize = 25,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            leadingPanel.Children.Add(text);

            // The "Local" badge sits next to the name only for classes flagged IsLocal.
            if (createdClass.IsLocal)
            {
                var localBadge = new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#e8e8e8")),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "Local",
                        FontFamily = _fontFamily,
                        FontSize = 12,
                        Foreground = Avalonia.Media.Brushes.Black,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                };
                leadingPanel.Children.Add(localBadge);
            }

            grid.Children.Add(leadingPanel);
            Grid.SetColumn(leadingPanel, 0);

            var trailingPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // With no class selected the left side is null, so the comparison is false and the row
            // starts grey.
            bool isCurrentClass = ClassesManager.GetSelectedClass()?.Id == createdClass.Id;

            var toggleBorder = new Border
            {
                Background = isCurrentClass ? new SolidColorBrush(Color.Parse("#a2caa9")) : new SolidColorBrush(Color.Parse("#E8E8E8")),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 5),
                Child = new TextBlock
                {
                    Text = "Set",
                    FontFamily = _fontFamily,
                    FontSize = 25,
                    Foreground = !isCurrentClass ? new SolidColorBrush(Color.Parse("#808080")) : Brushes.Black,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };

            // Remembering the pill of the selected class lets a later selection in another row
            // turn this one back to grey.
            if (isCurrentClass)
            {
                _currentlySelectedToggleBorder = toggleBorder;
            }

            // Pressing the pill selects the class right away, on press rather than release.
            toggleBorder.PointerPressed += (s, e) => HandleToggleSelection();
            // Marking the release handled makes the grid's own PointerReleased handler below
            // return early, so one tap on the pill does not select twice.
            toggleBorder.PointerReleased += (s, e) => e.Handled = true;
            trailingPanel.Children.Add(toggleBorder);

            var symbolTextBlock = new TextBlock
            {
                Text = symbol,
                FontFamily = _fontFamily,
                FontSize = 25,
                Foreground = new SolidColorBrush(Color.Parse("#B0B0B0")),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            trailingPanel.Children.Add(symbolTextBlock);

            grid.Children.Add(trailingPanel);
            Grid.SetColumn(trailingPanel, 1);

            // A release anywhere else on the row's grid also selects the class.
            grid.PointerReleased += (s, e) =>
            {
                if (e.Handled) return;

                // A release whose source is the pill's text is still ignored: the loop walks up
                // the visual parents and returns if it reaches toggleBorder. This covers a release
                // that arrives without the Handled flag set.
                if (e.Source is TextBlock tb)
                {
                    var parent = tb.Parent;
                    while (parent != null)
                    {
                        if (parent == toggleBorder)
                        {
                            return;
                        }
                        parent = (parent as Control)?.Parent;
                    }
                }

                HandleToggleSelection();
            };

            // The swipe layer wraps the grid and calls back when a delete swipe completes. The
            // removal task is discarded, so the row does not wait for it and nothing here observes
            // its exceptions.
            var swipeWrapped = SwipeToDelete.Wrap(grid, () =>
            {
                _ = RemoveClassWithOutline(createdClass);
            });

            var button = new Button
            {
                Content = swipeWrapped,
                Background = _background,
                CornerRadius = _cornerRadius,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // A right-button press, or a left press with Control as the only modifier, toggles the
            // outline. Ctrl+Shift+click does not match, because the modifiers are compared with
            // ==.
            button.PointerPressed += (s, e) =>
            {
                PointerPoint point = e.GetCurrentPoint(null);
                if (point.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed ||
                    (point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed && e.KeyModifiers == KeyModifiers.Control))
                {
                    ToggleOutline(createdClass);
                }
            };

            // Attaches GestureDebugger to the button under the given name.
            GestureDebugger.Attach(button, name: "WORKING_ClassesCell");

            // A tap on the row (forwarded as Click by the swipe layer) opens the class's students.
            button.Click += (_, _) =>
            {
                // The class is opened for editing before navigating, so the new ListView is shown
                // with the Students bank for that class.
                ClassesManager.OpenClassForEditing(createdClass.Id);
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.Students);
            };

            return button;

            // Makes this class the selected one and moves the green "Set" highlight to its pill.
            void HandleToggleSelection()
            {
                // A second tap on the current pill returns here, so it neither re-selects nor
                // pauses routines again.
                if (ReferenceEquals(toggleBorder, _currentlySelectedToggleBorder)) return;
                // Greys out the previously highlighted pill, which may belong to another row, so
                // only the newly chosen one stays green.
                if (_currentlySelectedToggleBorder != null)
                {
                    _currentlySelectedToggleBorder.Background = new SolidColorBrush(Color.Parse("#E8E8E8"));
                    if (_currentlySelectedToggleBorder.Child is TextBlock oldText)
                        oldText.Foreground = new SolidColorBrush(Color.Parse("#808080"));
                }
                // Highlights this pill with the same colours the row would get at creation if it
                // were already the selected class.
                toggleBorder.Background = new SolidColorBrush(Color.Parse("#a2caa9"));
                if (toggleBorder.Child is TextBlock newText) newText.Foreground = Brushes.Black;
                _currentlySelectedToggleBorder = toggleBorder;

                // The selection is stored only after the visuals change. Routines are paused only
                // when auto-switch routines exist.
                ClassesManager.SelectClass(createdClass.Id);
                // Picking a class by hand pauses the routines that switch classes for one hour.
                if (!RoutinesManager.HasAutoSwitchRoutines) return;
                // The pause runs one hour from local time: a pick at 14:30 sets
                // AutoSwitchPausedUntil to 15:30. Each new manual pick pushes it out again.
                RoutinesManager.AutoSwitchPausedUntil = DateTime.Now.AddHours(1);
                DesktopOnlyMessage.ShowPlatformMessage(
                    "You have one or more routines that automatically switch classes. Auto-switching will be disabled for 1 hour.");
            }
        }
        #endregion

        #region CreateLayoutCell
        /// <summary>
        /// Builds a layout row: a Click applies the layout, and right-click or Ctrl-click opens the
        /// rename window.
        /// </summary>
        private Button CreateLayoutCell(string textboxText, string symbol, CreatedLayout createdLayout)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(10),
                Background = Brushes.Transparent
            };

            var leadingPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    new TextBlock
                    {
                        // Shows the layout's Name, or textboxText when that name is null.
                        Text = createdLayout?.Name ?? textboxText,
                        FontFamily = _fontFamily,
                        FontSize = 25,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left,
                    }
                }
            };

            // The badge text sets no Foreground here, unlike the class row's black badge text, so
            // it uses the inherited colour.
            if (createdLayout.IsLocal)
            {
                leadingPanel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#e8e8e8")),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "Local",
                        FontFamily = _fontFamily,
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                });
            }

            grid.Children.Add(leadingPanel);
            Grid.SetColumn(leadingPanel, 0);

            var trailingPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children =
                {
                    new TextBlock
                    {
                        Text = symbol,
                        FontFamily = _fontFamily,
                        FontSize = 25,
                        Foreground = new SolidColorBrush(Color.Parse("#B0B0B0")),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            };

            // Only the symbol sits in the trailing column, so the name column keeps all other
            // width.
            grid.Children.Add(trailingPanel);
            Grid.SetColumn(trailingPanel, 1);

            var button = new Button
            {
                Content = grid,
                Background = _background,
                CornerRadius = _cornerRadius,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };

            // RequestApplyLayout receives the same CreatedLayout instance the row was built from.
            button.Click += (_, _) => RequestApplyLayout(createdLayout);

            // Uses the same right-click or Control-only left-click test as the class row. The
            // rename task is discarded so the press handler returns at once.
            button.PointerPressed += (_, e) =>
            {
                PointerPoint point = e.GetCurrentPoint(null);
                if (point.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed ||
                    (point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed && e.KeyModifiers == KeyModifiers.Control))
                {
                    _ = CreateRenameLayoutWindow(createdLayout);
                }
            };

            return button;
        }
        #endregion

        /// <summary>
        /// Builds a seating chart row with the same pattern as the layout row: click opens the chart
        /// (its seats with their students) in the chart editor, and right-click or Ctrl-click opens rename.
        /// </summary>
        private Button CreateSeatingChartCell(string textboxText, string symbol, CreatedSeatingChart chart)
        {
            // The grid has the same two-column, transparent, hit-testable shape as the other rows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(10),
                Background = Brushes.Transparent
            };

            var leadingPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    new TextBlock
                    {
                        // Shows the chart's Name, or textboxText when that name is null.
                        Text = chart?.Name ?? textboxText,
                        FontFamily = _fontFamily,
                        FontSize = 25,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Left
                    }
                }
            };

            // Local charts get the same small grey "Local" pill as local layouts.
            if (chart.IsLocal)
            {
                leadingPanel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#e8e8e8")),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "Local",
                        FontFamily = _fontFamily,
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                });
            }

            grid.Children.Add(leadingPanel);
            Grid.SetColumn(leadingPanel, 0);

            // The symbol goes straight into column 1 with no trailing panel, because this row has
            // nothing else on the right.
            var symbolText = new TextBlock
            {
                Text = symbol,
                FontFamily = _fontFamily,
                FontSize = 25,
                Foreground = new SolidColorBrush(Color.Parse("#B0B0B0")),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            grid.Children.Add(symbolText);
            Grid.SetColumn(symbolText, 1);

            var button = new Button
            {
                Content = grid,
                Background = _background,
                CornerRadius = _cornerRadius,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };

            // Each click builds a new SeatingChartEditorView for this chart and navigates to it
            // under the SeatingChartsEditor bank.
            button.Click += (_, _) => NavigationManager.NavigateViews(new SeatingChartEditorView(chart), NavigationManager.CurrentRoomBank.SeatingChartsEditor);
            button.PointerPressed += (_, e) =>
            {
                // Passing null to GetCurrentPoint reads the point at top level; only the pointer
                // update kind is used, not the position.
                PointerPoint point = e.GetCurrentPoint(null);
                if (point.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed ||
                    (point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed && e.KeyModifiers == KeyModifiers.Control))
                {
                    // The rename window task is discarded, so the press handler does not wait for
                    // the window to close.
                    _ = CreateRenameSeatingChartWindow(chart);
                }
            };

            return button;
        }
    }
}
