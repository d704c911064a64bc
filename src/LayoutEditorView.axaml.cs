/*
 * Runs an 11×11 seat-layout editor backed by a shared CreatedLayout, where each grid cell has a
 * CellVm and a pair of nested Borders. Clicks, arrow buttons and the Add/Remove button change the
 * selected CellVm. Seat placement and removal update both the CellVm flags and the inner Border's
 * margins and corners, so Wide and Tall seats look like one piece across two cells. A Wide or Tall
 * seat stores its type on its first cell and marks its right or lower neighbour as a Single
 * follower; FindPrimaryCellOfSeat walks a follower back to that first cell. Two draggable knobs
 * split the rows into front, middle and back zones, which set both cell backgrounds and each saved
 * seat's RelativePosition. Every seat toggle and knob release writes the grid back into the layout
 * and saves it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using eldaTor.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

// Handles the logic of the layout editor: seat placement, knob dragging, and saving the layout
namespace eldaTor
{
    public partial class LayoutEditorView : UserControl
    {
        /// <summary>
        /// Several bounds checks below use the literal 10, which is GridSize - 1, the last row or
        /// column index.
        /// </summary>
        private const int GridSize = 11;
        private const int CellCount = GridSize * GridSize;
        private readonly CreatedLayout _layout;
        private List<Border> _highlightedBorders = new(); // Tracks currently highlighted cells (may span two cells for Wide/Tall)
        private CellVm? _selectedCell;
        private SeatType _currentSeatType = SeatType.Single;

        private StackPanel? _draggedKnob;
        /// <summary>
        /// These defaults are replaced by the layout's stored zone rows in the constructor.
        /// </summary>
        private int _frontKnobRow = 2;
        private int _backKnobRow = 6;

        public ObservableCollection<CellVm> Cells { get; }

        public CellVm? SelectedCell
        {
            get => _selectedCell;
            private set => _selectedCell = value;
        }

        public LayoutEditorView() : this(new CreatedLayout())
        {
        }

        // Receives a shared layout instance to edit
        public LayoutEditorView(CreatedLayout layout)
        {
            _layout = layout;
            _frontKnobRow = _layout.FrontZoneRow;
            _backKnobRow = _layout.BackZoneRow;

            // Cell i gets row i / 11 and column i % 11, so cell 25 is row 2, column 3. Later code
            // relies on Id equalling the index in both Cells and the grid's Children.
            Cells = new ObservableCollection<CellVm>(
                Enumerable.Range(0, CellCount)
                    .Select(i => new CellVm(i, i / GridSize, i % GridSize)));

            InitializeComponent();
            // Each cell Border below sets its own DataContext to its CellVm, so only the rest of
            // the view binds against this control.
            DataContext = this;

            var frontKnob = this.FindControl<StackPanel>("FrontKnob");
            var backKnob = this.FindControl<StackPanel>("BackKnob");
            // Knob rows come from the layout before any zone colours are painted, so
            // UpdateZoneBackgrounds uses the saved split.
            if (frontKnob != null) Grid.SetRow(frontKnob, _frontKnobRow);
            if (backKnob != null) Grid.SetRow(backKnob, _backKnobRow);

            var grid = this.FindControl<UniformGrid>("CellsGrid")!;

            // Cells are plain borders — selection comes from row highlighting, not the cell itself
            for (int i = 0; i < Cells.Count; i++)
            {
                // The inner Border is the visible seat tile. Its IsVisible binding resolves
                // against the outer Border's CellVm, so it only shows when that cell has a seat.
                var cellBackground = new Border
                {
                    Width = 44, Height = 44,
                    Background = new SolidColorBrush(Color.Parse("#D2B48C")),
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(5),
                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("HasSeat"), // Hidden if HasSeat is false
                };

                // The outer Border carries the zone background and the selection highlight. The
                // inner Border's margin and corners are changed only to join two-cell seats.
                var cell = new Border
                {
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Background = Brushes.Transparent,
                    DataContext = Cells[i],
                    Child = cellBackground
                };

                cell.PointerPressed += OnCellClick;
                cell.PointerEntered += OnCellPointerEnter;
                cell.PointerExited += OnCellPointerLeave;

                // Children are added in Cells order, which is what lets grid.Children[cell.Id]
                // find a cell's Border.
                grid.Children.Add(cell);
            }

            // This must run after the Borders exist, because placing a Wide or Tall seat edits the
            // inner Borders' margins.
            LoadSeatsFromLayout();

            SelectedCell = Cells[0];
            // This only changes the cell's SeatType and does not set HasSeat. Placing a seat still
            // needs a click or the Add button.
            if (!SelectedCell!.HasSeat) SelectedCell.SeatType = _currentSeatType; // Pre-select single seat type on open
            PaintHighlight(SelectedCell.Id);
            UpdateButtonStates();
            UpdateZoneBackgrounds();

            var typeButton = this.FindControl<Button>("TypeButton");
            typeButton?.Classes.Add("single");
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        // Loads existing seats from the layout object into the grid on open
        private void LoadSeatsFromLayout()
        {
            var grid = this.FindControl<UniformGrid>("CellsGrid");
            if (grid == null) return;

            foreach (var seat in _layout.Seats)
            {
                // Seat coordinates are floored to whole cells. A seat at X 3.7, Y 2.2 lands in
                // column 3, row 2, index 25.
                int col = (int)Math.Floor(seat.X);
                int row = (int)Math.Floor(seat.Y);
                int i = row * GridSize + col;
                // A seat whose index falls outside the 121 cells is skipped rather than raising an
                // error.
                if (i < 0 || i >= Cells.Count) continue;

                var cell = Cells[i];
                cell.SeatType = seat.Type;
                // TryPlaceSeatAt clears any already loaded seat that overlaps, so a later seat in
                // the list replaces an earlier one that shares a cell.
                TryPlaceSeatAt(cell); // Re-places the seat visuals for stacked types
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
        }

        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            // The layout is written before navigating, so the knob and seat state reach the layout
            // even if nothing was toggled.
            SaveLayoutsOnBack();
            NavigationManager.NavigateBackAsync(true);
        }

        private void OnCellClick(object? s, PointerPressedEventArgs e)
        {
            if (s is not Border border) return;
            if (border.DataContext is not CellVm cell) return;

            SelectedCell = cell;
            ToggleSeat(cell);
        }

        // Adds or removes a seat — guards against overlapping with stacked seats
        private void ToggleSeat(CellVm cell)
        {
            // A follower cell of a Wide or Tall seat also has HasSeat true, so clicking either
            // half removes the whole seat.
            if (cell.HasSeat)
            {
                // Stacked seat cells all point to the same primary cell (Single, Wide, or Tall) — make sure we always remove the primary
                var primary = FindPrimaryCellOfSeat(cell) ?? cell;
                RemoveSeatAt(primary);
            }
            else
            {
                // An empty cell takes the type currently chosen on the type button.
                cell.SeatType = _currentSeatType;
                TryPlaceSeatAt(cell);
            }

            PaintHighlight(cell.Id);
            UpdateButtonStates();

            // Each toggle rebuilds and saves the layout at once, not only when leaving the view.
            SaveLayoutsOnBack();
        }

        private void OnAddRemoveClick(object? s, RoutedEventArgs e)
        {
            if (SelectedCell == null) return;
            ToggleSeat(SelectedCell);
        }

        // Cycles through Single → Wide → Tall and updates the button icon
        private void OnTypeSeatClick(object? s, RoutedEventArgs e)
        {
            var button = this.FindControl<Button>("TypeButton");
            if (button == null) return;
            // The next type follows enum declaration order and wraps with the modulo back to the
            // first value after the last.
            var types = Enum.GetValues(typeof(SeatType)).Cast<SeatType>().ToArray();
            int currentIndex = Array.IndexOf(types, _currentSeatType);
            _currentSeatType = types[(currentIndex + 1) % types.Length];

            // Swaps the icon by toggling classes since Avalonia button icons aren't easily swappable otherwise
            button.Classes.Remove("single");
            button.Classes.Remove("wide");
            button.Classes.Remove("tall");
            switch (_currentSeatType)
            {
                case SeatType.Single:
                    button.Classes.Add("single");
                    break;
                case SeatType.Wide:
                    button.Classes.Add("wide");
                    break;
                case SeatType.Tall:
                    button.Classes.Add("tall");
                    break;
            }

            // Repainting is needed because the preview's second cell depends on the new type.
            if (SelectedCell != null)
                PaintHighlight(SelectedCell.Id);
        }

        // Normalizes the grid back into the layout format Student View expects:
        // one Seat per multi-cell, with relative position determined by knob rows
        private void SaveLayoutsOnBack()
        {
            _layout.FrontZoneRow = _frontKnobRow;
            _layout.BackZoneRow  = _backKnobRow;

            // Seats are rebuilt from scratch each save, so removed seats vanish and no stale
            // entries stay behind.
            _layout.Seats.Clear();
            var processed = new HashSet<int>();

            for (int i = 0; i < Cells.Count; i++)
            {
                var cell = Cells[i];
                // Followers were marked Single when placed. Without the processed set, each
                // follower would be saved as an extra Single seat.
                if (!cell.HasSeat || processed.Contains(i)) continue;

                RelativePosition position;
                // With front row 2 and back row 6, rows 0–2 are Front, 3–6 Middle and 7–10 Back.
                if (cell.Row <= _frontKnobRow) position = RelativePosition.Front;
                else if (cell.Row <= _backKnobRow) position = RelativePosition.Middle;
                else position = RelativePosition.Back;

                // Only the first cell's column and row are stored. The type tells a reader whether
                // a second cell is covered, and X2 and Y2 are always written as 0.
                _layout.Seats.Add(new Seat
                {
                    Id = cell.Id,
                    X = cell.Col,
                    Y = cell.Row,
                    Type = cell.SeatType,
                    X2 = 0,
                    Y2 = 0,
                    RelativePosition = position
                });

                processed.Add(i);
                // Mark continuation cells so the loop skips them
                if (cell.SeatType == SeatType.Wide && cell.Col < 10)
                    processed.Add(i + 1);
                else if (cell.SeatType == SeatType.Tall && cell.Row < 10)
                    processed.Add(i + GridSize);
            }

            // Only the shared layout object was changed above. This call writes out the stored
            // layouts.
            LayoutsManager.SaveLayouts();
        }

        // Arrow buttons move the highlightable selection without requiring a click
        private void OnArrowUpClick(object? sender, RoutedEventArgs e) => MoveBy(0, -1);
        private void OnArrowDownClick(object? sender, RoutedEventArgs e) => MoveBy(0, 1);
        private void OnArrowLeftClick(object? sender, RoutedEventArgs e) => MoveBy(-1, 0);
        private void OnArrowRightClick(object? sender, RoutedEventArgs e) => MoveBy(1, 0);

        private void MoveBy(int dx, int dy)
        {
            if (SelectedCell == null) return;
            int newRow = SelectedCell.Row + dy;
            int newCol = SelectedCell.Col + dx;
            // A move past any edge is ignored, so the selection stays where it was.
            if (newRow < 0 || newRow >= GridSize || newCol < 0 || newCol >= GridSize) return;

            // The seat type and seat state are untouched. Only the selection, its highlight and
            // the button text change.
            SelectedCell = Cells.First(c => c.Row == newRow && c.Col == newCol);
            PaintHighlight(SelectedCell.Id);
            UpdateButtonStates();
        }

        // Hover preview
        private void OnCellPointerEnter(object? s, PointerEventArgs e)
        {
            // Highlighted cells keep their selection colour. Only other cells show the hover grey.
            var cell = (Border)s!;
            if (!_highlightedBorders.Contains(cell))
                cell.Background = new SolidColorBrush(Color.Parse("#E8E8E8"));
        }

        private void OnCellPointerLeave(object? s, PointerEventArgs e)
        {
            var cell = (Border)s!;
            if (!_highlightedBorders.Contains(cell))
            {
                var cellVm = (CellVm)cell.DataContext!;
                // Leaving restores the cell's zone colour, not any earlier colour, so the current
                // knob split is reflected.
                cell.Background = GetZoneColor(cellVm.Row);
            }
        }

        // Selection highlight — covers both cells of a Wide/Tall hypothetical seat
        private void PaintHighlight(int cellId)
        {
            var grid = this.FindControl<UniformGrid>("CellsGrid");
            if (grid == null || SelectedCell == null) return;

            // Previously highlighted borders are reset to their zone colour before the new
            // highlight is painted.
            foreach (var border in _highlightedBorders)
            {
                var cellVm = (CellVm)border.DataContext!;
                border.Background = GetZoneColor(cellVm.Row);
            }
            _highlightedBorders.Clear();

            // The cellId argument picks the Border, while the follower check below reads the row
            // and column of SelectedCell. Every caller passes SelectedCell.Id.
            var primaryBorder = (Border)grid.Children[cellId];
            primaryBorder.Background = new SolidColorBrush(Color.Parse("#ADD8E6"));
            _highlightedBorders.Add(primaryBorder);

            // The second cell follows the type chosen on the button, not the seat already in the
            // cell. It previews where a new seat would land. A Wide preview in column 10 or a Tall
            // preview in row 10 shows one cell only.
            if (_currentSeatType == SeatType.Wide && SelectedCell.Col < 10)
            {
                var followerBorder = (Border)grid.Children[cellId + 1];
                followerBorder.Background = new SolidColorBrush(Color.Parse("#ADD8E6"));
                _highlightedBorders.Add(followerBorder);
            }
            else if (_currentSeatType == SeatType.Tall && SelectedCell.Row < 10)
            {
                var followerBorder = (Border)grid.Children[cellId + GridSize];
                followerBorder.Background = new SolidColorBrush(Color.Parse("#ADD8E6"));
                _highlightedBorders.Add(followerBorder);
            }
        }

        // Walks a potential stacked-seat cell back to its primary owner cell
        private CellVm? FindPrimaryCellOfSeat(CellVm cell)
        {
            // Returns null only for empty cells. Any filled cell gives back a cell, itself if no
            // neighbour claims it.
            if (!cell.HasSeat) return null; // This cell is empty, so there's no other cells holding seats
            if (cell.Row > 0)
            {
                var above = Cells[cell.Id - GridSize];
                // The cell above is checked before the left one. A filled cell under a Tall seat
                // is treated as that seat's follower.
                if (above.HasSeat && above.SeatType == SeatType.Tall && above.Id + GridSize == cell.Id)
                    return above;
            }
            if (cell.Col > 0)
            {
                var left = Cells[cell.Id - 1];
                if (left.HasSeat && left.SeatType == SeatType.Wide && left.Id + 1 == cell.Id)
                    return left;
            }
            // A cell that no Wide seat on its left or Tall seat above claims is its own first
            // cell.
            return cell;
        }

        // Button shows Add when empty, Remove when filled — no cell selected means do nothing
        private void UpdateButtonStates()
        {
            var addRemoveButton = this.FindControl<Button>("AddButton");
            if (addRemoveButton == null || SelectedCell == null) return;

            addRemoveButton.Content = SelectedCell.HasSeat ? "- Remove" : "+ Add";
        }

        private void TryPlaceSeatAt(CellVm primaryCellForNewSeat)
        {
            // Determine which cells this seat type will actually occupy
            var cellsToPlace = new List<CellVm> { primaryCellForNewSeat };
            if (primaryCellForNewSeat.SeatType == SeatType.Wide)
            {
                // A Wide seat in column 10 or a Tall seat in row 10 would run off the grid, so
                // nothing is placed. The cell keeps its new SeatType, but HasSeat stays unchanged.
                if (primaryCellForNewSeat.Col >= 10) return; // bounds check
                cellsToPlace.Add(Cells[primaryCellForNewSeat.Id + 1]);
            }
            else if (primaryCellForNewSeat.SeatType == SeatType.Tall)
            {
                if (primaryCellForNewSeat.Row >= 10) return;
                cellsToPlace.Add(Cells[primaryCellForNewSeat.Id + GridSize]);
            }

            // Collect primary cells of any existing seats that overlap
            var primariesToRemove = new HashSet<CellVm>();
            // Either target cell may belong to an existing seat, including as a follower.
            // Collecting first cells in a set removes each overlapping seat exactly once.
            foreach (var c in cellsToPlace)
            {
                if (!c.HasSeat) continue;
                var primary = FindPrimaryCellOfSeat(c);
                if (primary != null) primariesToRemove.Add(primary);
            }

            // Clear them first, then place the new seat
            foreach (var primary in primariesToRemove)
                RemoveSeatAt(primary);

            // Removal runs first, so resetting an old seat's margins cannot undo the joined
            // visuals of the new seat.
            PlaceSeatVisuals(primaryCellForNewSeat);
        }

        private void RemoveSeatAt(CellVm primaryCell)
        {
            var grid = this.FindControl<UniformGrid>("CellsGrid");
            if (grid == null) return;

            // Both inner Borders go back to the standard 5 margin and 4 corner radius used when
            // the cells were built.
            var primaryBorder = (Border)((Border)grid.Children[primaryCell.Id]).Child!;
            primaryBorder.Margin = new Thickness(5);
            primaryBorder.CornerRadius = new CornerRadius(4);

            // The follower is found from the first cell's SeatType. A follower passed here is
            // typed Single, so only that one cell would be cleared.
            if (primaryCell.SeatType == SeatType.Wide && primaryCell.Col < 10)
            {
                Cells[primaryCell.Id + 1].HasSeat = false;
                var followerBorder = (Border)((Border)grid.Children[primaryCell.Id + 1]).Child!;
                followerBorder.Margin = new Thickness(5);
                followerBorder.CornerRadius = new CornerRadius(4);
            }
            else if (primaryCell.SeatType == SeatType.Tall && primaryCell.Row < 10)
            {
                Cells[primaryCell.Id + GridSize].HasSeat = false;
                var followerBorder = (Border)((Border)grid.Children[primaryCell.Id + GridSize]).Child!;
                followerBorder.Margin = new Thickness(5);
                followerBorder.CornerRadius = new CornerRadius(4);
            }

            // The first cell is cleared last, after its type has been used to find the follower.
            primaryCell.HasSeat = false;
        }

        private void PlaceSeatVisuals(CellVm primaryCell)
        {
            var grid = this.FindControl<UniformGrid>("CellsGrid");
            if (grid == null) return;

            // No bounds check is done here. TryPlaceSeatAt returns early for Wide in column 10 or
            // Tall in row 10, before this runs.
            if (primaryCell.SeatType == SeatType.Wide)
            {
                Cells[primaryCell.Id + 1].HasSeat = true;
                // The follower is typed Single so it is never mistaken for a seat's first cell. It
                // is found again only through its neighbour's Wide or Tall type.
                Cells[primaryCell.Id + 1].SeatType = SeatType.Single;
                primaryCell.HasSeat = true;
                
                // Visually make it seem like the seat is covering both cells, shaves off the white space between the two
                var leftBorder = (Border)((Border)grid.Children[primaryCell.Id]).Child!;
                var rightBorder = (Border)((Border)grid.Children[primaryCell.Id + 1]).Child!;
                leftBorder.CornerRadius  = new CornerRadius(4, 0, 0, 4);
                rightBorder.CornerRadius = new CornerRadius(0, 4, 4, 0);
                // The negative margins on the facing sides pull the two tiles together, and the
                // square inner corners make the join look like one seat.
                leftBorder.Margin = new Thickness(5, 5, -2.5, 5);
                rightBorder.Margin = new Thickness(-2.5, 5, 5, 5);
            }
            else if (primaryCell.SeatType == SeatType.Tall)
            {
                Cells[primaryCell.Id + GridSize].HasSeat = true;
                Cells[primaryCell.Id + GridSize].SeatType = SeatType.Single;
                primaryCell.HasSeat = true;
                
                // Visually make it seem like the seat is covering both cells, shaves off the white space between the two
                var topBorder = (Border)((Border)grid.Children[primaryCell.Id]).Child!;
                var bottomBorder = (Border)((Border)grid.Children[primaryCell.Id + GridSize]).Child!;
                topBorder.CornerRadius    = new CornerRadius(4, 4, 0, 0);
                bottomBorder.CornerRadius = new CornerRadius(0, 0, 4, 4);
                topBorder.Margin = new Thickness(5, 5, 5, -2.5);
                bottomBorder.Margin = new Thickness(5, -2.5, 5, 5);
            }
            else
            {
                primaryCell.HasSeat = true; // Single seat doesn't need visual changes since it's already a square
            }
        }

        // Knob dragging
        private void OnKnobPointerPressed(object? s, PointerPressedEventArgs e)
        {
            _draggedKnob = (StackPanel)s!;
            // Capturing the pointer keeps move and release events coming to the knob even when the
            // pointer leaves it.
            e.Pointer.Capture(_draggedKnob);
        }

        private void OnKnobPointerMoved(object? s, PointerEventArgs e)
        {
            if (_draggedKnob == null) return;

            var sliderGrid = this.FindControl<Grid>("ZoneSliderGrid");
            if (sliderGrid == null) return;

            // Maps the pointer's Y position into a row index (0-10)
            var pos = e.GetPosition(sliderGrid);
            // The pointer's fraction of the slider height is scaled to 11 rows. At height 440 and
            // Y 130, 130 / 440 × 11 ≈ 3.25 gives row 3. The clamp handles drags above or below the
            // grid.
            int newRow = (int)(pos.Y / sliderGrid.Bounds.Height * GridSize);
            newRow = Math.Clamp(newRow, 0, GridSize - 1);
            // Moves within the same row return early, so the zones are not repainted on every
            // pointer event.
            if (newRow == Grid.GetRow(_draggedKnob)) return;

            Grid.SetRow(_draggedKnob, newRow);

            // Prevents the two knobs from crossing each other — pushes the other one along
            var frontKnob = this.FindControl<StackPanel>("FrontKnob");
            var backKnob = this.FindControl<StackPanel>("BackKnob");
            if (_draggedKnob.Name == "FrontKnob")
            {
                _frontKnobRow = newRow;
                // Dragging front onto or past back pushes back to the row after it. With back at
                // 6, front moved to 6 sends back to 7. With front at 10, the clamp leaves both on
                // row 10.
                if (_frontKnobRow >= _backKnobRow)
                {
                    _backKnobRow = Math.Clamp(_frontKnobRow + 1, 0, 10);
                    Grid.SetRow(backKnob, _backKnobRow);
                }
            }
            else
            {
                _backKnobRow = newRow;
                // Back pushes front the other way in the same way. At row 0 the clamp leaves both
                // on row 0.
                if (_backKnobRow <= _frontKnobRow)
                {
                    _frontKnobRow = Math.Clamp(_backKnobRow - 1, 0, 10);
                    Grid.SetRow(frontKnob, _frontKnobRow);
                }
            }

            UpdateZoneBackgrounds();
        }

        private void OnKnobPointerReleased(object? s, PointerReleasedEventArgs e)
        {
            if (_draggedKnob == null) return;
            e.Pointer.Capture(null);
            _draggedKnob = null;
            // Knob positions are saved only on release, not during the drag.
            SaveLayoutsOnBack();
        }

        private IBrush GetZoneColor(int row)
        {
            // The comparisons use the same less-or-equal boundaries as the RelativePosition choice
            // in SaveLayoutsOnBack, so the colours match the saved zones.
            if (row <= _frontKnobRow) return Brushes.White;
            if (row <= _backKnobRow) return new SolidColorBrush(Color.Parse("#F8F8F8"));
            return new SolidColorBrush(Color.Parse("#F0F0F0"));
        }

        private void UpdateZoneBackgrounds()
        {
            var grid = this.FindControl<UniformGrid>("CellsGrid");
            if (grid == null) return;

            // The grid Border for each index is paired with its CellVm by position. This depends
            // on the order in which the constructor added the Borders.
            for (int i = 0; i < Cells.Count; i++)
            {
                var cell = Cells[i];
                var border = (Border)grid.Children[i];
                if (_highlightedBorders.Contains(border)) continue; // Don't overwrite active seat highlight
                border.Background = GetZoneColor(cell.Row);
            }
        }
    }
}
