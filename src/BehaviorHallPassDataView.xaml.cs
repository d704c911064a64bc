/*
 * Builds, in code, the row template for a hall-pass history list: a five-column grid of text cells
 * wrapped in a border that draws a thin bottom divider. BuildHallPassLogRow lays out the columns
 * and asks CreateLogCell for each cell, which sets its column, binding, font and alignment. Each
 * cell binds by property name against the row's DataContext, so the path strings must match
 * HallPassLogRow's property names.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using eldaTor.Models;

namespace eldaTor;

public partial class BehaviorHallPassDataView : UserControl
{
    public sealed class HallPassStudentOption
    {
        public int? StudentId { get; set; }
        public string Name { get; set; } = string.Empty;
    }
    public sealed class HallPassLogRow
    {
        public string StudentName { get; set; } = "";
        public string Date { get; set; } = "";
        public string TimeLeft { get; set; } = "";
        public string TimeReturned { get; set; } = "";
        public string PassType { get; set; } = "";
    }

    // Row layout used to display a HallPassLogRow in the history list.
    private Control BuildHallPassLogRow()
    {
        var grid = new Grid { ColumnSpacing = 8 };
        // Star widths are shares of the total 6.3: the name column gets 1.6/6.3, about 25% of the
        // width, and each 1.1 column about 17%.
        grid.ColumnDefinitions.Add(new ColumnDefinition(1.6, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1.1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1.1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1.3, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1.2, GridUnitType.Star));

        grid.Children.Add(CreateLogCell(0, "StudentName", "FredokaFontSemiBold", 15, centered: false, wrap: true));
        // The date is the only cell left unwrapped, so it stays on one line.
        grid.Children.Add(CreateLogCell(1, "Date", "FredokaFontRegular", 14, centered: true, wrap: false));
        grid.Children.Add(CreateLogCell(2, "TimeLeft", "FredokaFontRegular", 14, centered: true, wrap: true));
        grid.Children.Add(CreateLogCell(3, "TimeReturned", "FredokaFontRegular", 14, centered: true, wrap: true));
        grid.Children.Add(CreateLogCell(4, "PassType", "FredokaFontRegular", 14, centered: true, wrap: true));

        return new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFE9E9E9),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 9, 12, 9),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = grid
        };
    }

    private TextBlock CreateLogCell(int column, string path, string fontKey, double fontSize, bool centered, bool wrap)
    {
        var text = new TextBlock
        {
            FontSize = fontSize,
            Foreground = new ImmutableSolidColorBrush(0xFF000000),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, column);
        // The path is resolved against whatever object becomes the row's DataContext, so a path
        // that matches no property leaves the cell empty.
        text[!TextBlock.TextProperty] = new Binding(path);
        // If the key is missing or isn't a FontFamily, the cell keeps its inherited font.
        if (this.FindResource(fontKey) is FontFamily font)
        {
            text.FontFamily = font;
        }
        if (centered)
        {
            text.HorizontalAlignment = HorizontalAlignment.Center;
            // HorizontalAlignment centres the block in its column, and TextAlignment centres each
            // wrapped line within the block.
            text.TextAlignment = TextAlignment.Center;
        }
        if (wrap)
        {
            text.TextWrapping = TextWrapping.Wrap;
        }
        return text;
    }
}
