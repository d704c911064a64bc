/*
 * Rebuilds the list panel as one routines folder card. Routines are ordered by their first day,
 * with no days sorting as 0, then by time, and the header shows how many have Remind off. Each
 * routine becomes a wrapping text button in the folder's wrap panel. A left release records the
 * scroll position, selects the routine and opens the routine editor, and a right press deletes the
 * routine and drops its button. Reminder routines not flagged NotChecked get a round status tile,
 * and the selected routine is drawn orange on yellow.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using eldaTor.Controls;
using eldaTor.Models;
using System;
using System.Linq;

namespace eldaTor
{
    public partial class ListView
    {
        #region RoutineManager Cell Handling
        private void RebuildRoutineListItems()
        {
            ScrollViewer.Focus();
            ItemsPanel.Children.Clear();

            // Only Days[0] is used as the key: a routine with Days {2,4} sorts as 2, one with no
            // days sorts as 0, and ties on that key are ordered by Time.
            var sortedRoutines = System.Linq.Enumerable.OrderBy(RoutinesManager.SaveRoutine, r => r.Days.Length == 0 ? 0 : r.Days[0]).ThenBy(r => r.Time).ToList();
            // Routines with Remind off are counted and passed as the folder's student count shown
            // in the header.
            int count = System.Linq.Enumerable.Count(sortedRoutines, r => !r.Remind);

            var (classNameCell, height, studentsContainer, routineHeader, remindButton) = AddClassFolder(
                label: "Routines",
                selected: false,
                visibility: false,
                background: Choices.CatColoringGreen,
                studentCount: count,
                showStudentCount: true
            );

            var titleWrapper = new Panel();
            // A Panel stacks its children in the same space, so clearing the name cell's text
            // leaves routineHeader as the visible title over it.
            classNameCell.Text = null;
            titleWrapper.Children.Add(classNameCell);
            titleWrapper.Children.Add(routineHeader);
            // The returned pair supplies the inner button kept in classNameTextBox and the panel
            // that becomes the card border's child.
            var pair = try_wrap_in_burst_choose_pair(titleWrapper);
            classNameTextBox = pair.InnerResultButton;
            var hostingPanel = pair.HostingPanel;

            NavigationManager.RoutinesClassCell = classNameCell;
            var usingStickyCellMode = NavigationManager.CurrentRoomState.IsStickyMode;
            RemNavigationManager.CurrentRoomStudentCellButtonList = [classNameCell, remindButton];
            // An activator is built only in sticky mode and only for cells implementing INoteCell;
            // the result is discarded, so any effect comes from its constructor.
            foreach (var cell in RemNavigationManager.CurrentRoomStudentCellButtonList)
                _ = cell is IStudentListCell.INoteCell o && usingStickyCellMode ? new NoteModeActivator(NavigationManager.CurrentRoomState, o) : null;

            var border = new Border
            {
                Background = Choices.Grey,
                BorderBrush = Brushes.Orange,
                BorderThickness = new Thickness(0.0),
                Margin = new Thickness(Choices.CardMargin),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Width = Choices.CardWidth,
                Height = Choices.CardHeight,
                Child = hostingPanel
            };

            ItemsPanel.Children.Add(border);

            foreach (var routine in sortedRoutines)
            {
                // The folder's first child must be a DotSpaceWrapPanel, or this cast throws on the
                // first routine.
                var container = (DotSpaceWrapPanel)studentsContainer.Children[0];
                var routineButton = AddTextCell(routine.Name, routine.Remind, true);
                routineButton.MinHeight = 0;
                routineButton.TextWrapping = TextWrapping.Wrap;

                NavigationManager.AddSelectableStudentCellButton([routineButton as Control]);


                container.Children.Add(routineButton);
                routineButton.VerticalAlignment = VerticalAlignment.Top;
                routineButton.HorizontalAlignment = HorizontalAlignment.Left;

                // Both conditions are checked after the Add above; if either fails, the button is
                // shown but gets no click or delete handlers.
                if (container.Parent is Panel parentPanel && routineButton.Parent != null)
                {
                    routineButton.PointerReleased += (s, e) =>
                    {
                        // Skips releases another handler has already handled, then marks this one
                        // handled so outer handlers do not act on it as well.
                        if (e.Handled) return;
                        e.Handled = true;

                        // The scroll position is recorded before navigating away from this list.
                        RememberRoutineListScrollPosition();

                        NavigationManager.SelectedRoutine = routine;
                        NavigationManager.NavigateViews(
                            new RoutinesView(),
                            NavigationManager.CurrentRoomBank.RoutinesCreate,
                            true,
                            true
                        );

                    };
                    routineButton.PointerPressed += (s, e) =>
                    {
                        if (e.GetCurrentPoint(routineButton).Properties.IsRightButtonPressed)
                        {
                            e.Handled = true;
                            Action removeRoutine = () =>
                            {
                                // The routine is identified for deletion by name, days and time
                                // together; only this button is then removed, with no rebuild of
                                // the list.
                                RoutinesManager.DeleteRoutine(routine.Name, routine.Days, routine.Time);
                                if (routineButton is not null)
                                {
                                    if (routineButton.Parent is Panel panel)
                                    {
                                        panel.Children.Remove(routineButton);
                                    }
                                }
                            };

                            removeRoutine();
                        }
                    };
                }
                // Builds a 30×30 circle, since the radius of 15 is half the size; active tiles are
                // pink with white text, inactive ones light grey with grey text.
                Border Tile(string label, bool active)
                {
                    return new Border
                    {
                        Width = 30,
                        Height = 30,
                        CornerRadius = new CornerRadius(15),
                        Background = active
                        ? new SolidColorBrush(Color.Parse("#b26c88"))
                        : new SolidColorBrush(Color.Parse("#e0e0e0")),
                        Margin = new Thickness(0, 6, 0, 0),
                        Child = new TextBlock
                        {
                            Text = label,
                            FontFamily = _fontFamily,
                            FontSize = 10,
                            Foreground = !active ? new SolidColorBrush(Color.Parse("#B0B0B0")) : Brushes.White,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    };
                }

                // Routines with Remind off, or flagged NotChecked, get no status tile at all.
                if (routine.Remind && !routine.NotChecked)
                {
                    if (routine.Remind)
                    {
                        if (AttendanceLogic.PunctualityStates.Done == routine.RemindState)
                        {
                            // In the Done state the header's remind button is taken out of its
                            // panel, and the panel is asked to measure and arrange again.
                            if (remindButton.Parent is Panel panel)
                            {
                                panel.Children.Remove(remindButton);
                                panel.InvalidateMeasure();
                                panel.InvalidateArrange();
                            }
                            var doneTile = Tile("☑", true);
                            // IsDefault is true only when all four sides are zero; with a non-zero
                            // margin the tile's base (0,6,0,0) becomes (3,7,0,0).
                            if (!routineButton.Margin.IsDefault)
                            {
                                Thickness margin = doneTile.Margin;
                                doneTile.Margin = new Thickness(margin.Left + 3, margin.Top + 1, margin.Right, margin.Bottom);
                            }
                            UpdateRemindStateElements(routineButton, doneTile);

                        }
                        else if (AttendanceLogic.PunctualityStates.Remind == routine.RemindState)
                        {
                            // In the Remind state the header button stays, and only a new layout
                            // pass is requested.
                            if (remindButton.Parent is Panel panel)
                            {
                                panel.InvalidateMeasure();
                                panel.InvalidateArrange();
                            }
                            var remindTile = Tile("➢", true);
                            if (!routineButton.Margin.IsDefault)
                            {
                                // Here the base margin (0,6,0,0) becomes (3,9,0,0), two units
                                // lower than the Done tile.
                                Thickness margin = remindTile.Margin;
                                remindTile.Margin = new Thickness(margin.Left + 3, margin.Top + 3, margin.Right, margin.Bottom);
                            }
                            UpdateRemindStateElements(routineButton, remindTile);
                        }
                        else if (AttendanceLogic.PunctualityStates.Done != routine.RemindState &&
       AttendanceLogic.PunctualityStates.Remind != routine.RemindState && routine.Days.Count() <= 5)
                        {
                            // Any other state gets the greyed "x" tile, but only when the routine
                            // has at most five days; a seven-day routine gets none.
                            UpdateRemindStateElements(routineButton, Tile("x", false));
                        }
                    }
                }

                // The highlight is applied to the selected routine's button.
                if (routine == NavigationManager.SelectedRoutine)
                {
                    routineButton.Background = Brushes.Orange;
                    routineButton.Foreground = Brushes.Yellow;
                }
            }
            return;
        }
        #endregion
    }
}
