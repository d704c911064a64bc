using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using eldaTor.Models;

namespace eldaTor;

/// <summary>Colours of the list screens, as colour strings for Color.Parse.</summary>
public static class Themes
{
    public sealed record Swatch(string Background);
    public sealed record Theme(string Surface, string Divider, Swatch Success, Swatch Error);

    public static Theme CurrentTheme { get; set; } = new("#FFFFFF", "#E8E8E8", new Swatch("#a2caa9"), new Swatch("#ff8a82"));
}

/// <summary>Tappable rows of the student pickers (pairs, attendance) and their group headers.</summary>
public static class StudentListRenderer
{
    internal static readonly FontFamily CellFont = new("avares://eldaTor/Assets/Fonts/Fredoka-SemiBold.ttf#Fredoka");

    public sealed record StudentRow(Border Cell, CreatedStudent Student);
    public sealed record ClassCellStyles(CornerRadius CornerRadius);

    /// <summary>The last row made for each student, by student Id.</summary>
    public static Dictionary<int, Border> RowByStudent { get; } = new();

    /// <summary>A white row with the student's name and the given icon on the right.</summary>
    public static StudentRow CreateStudentCell(CreatedStudent student, string iconUri)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var name = new TextBlock
        {
            Text = student.Name,
            FontFamily = CellFont,
            FontSize = 25,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var icon = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new System.Uri(iconUri))),
            Width = 30,
            Height = 30,
            Stretch = Stretch.Uniform
        };
        grid.Children.Add(name);
        grid.Children.Add(icon);
        Grid.SetColumn(icon, 1);

        var cell = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 12),
            Child = grid
        };
        RowByStudent[student.Id] = cell;
        return new StudentRow(cell, student);
    }

    /// <summary>A coloured header row (for example "Clear Absences").</summary>
    public static Border CreateGroup(string title, IBrush background) => new()
    {
        Background = background,
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(20, 12),
        Child = new TextBlock
        {
            Text = title,
            FontFamily = CellFont,
            FontSize = 25,
            HorizontalAlignment = HorizontalAlignment.Center
        }
    };

    public static ClassCellStyles CreateClassCellStyles() => new(new CornerRadius(10));
}

/// <summary>Same-size buttons of the pair lists.</summary>
public static class UiUtils
{
    public static Button CreateSameSizeCellForWantedSeating(string text, IBrush background) => new()
    {
        Content = new TextBlock
        {
            Text = text,
            FontFamily = StudentListRenderer.CellFont,
            FontSize = 25,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        },
        Background = background,
        CornerRadius = new CornerRadius(10),
        Height = 75,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center
    };

    /// <summary>"Ann & Bob", or "(empty)" for a group with no students yet.</summary>
    internal static string Members(UnwantedPair group) =>
        group.Students.Count == 0 ? "(empty)" : string.Join(" & ", group.Students.Select(s => s.Name));
}

/// <summary>A pair that should sit together (seating rules).</summary>
public static class WantedGroupCell
{
    public static Button Create(int index, UnwantedPair group) =>
        UiUtils.CreateSameSizeCellForWantedSeating($"Pair {index + 1}: {UiUtils.Members(group)}", new SolidColorBrush(Colors.White));
}

/// <summary>A group of students that must not be put together (Groups tool).</summary>
public static class UnwantedGroupCell
{
    public static Button Create(int index, UnwantedPair group) =>
        UiUtils.CreateSameSizeCellForWantedSeating($"Group {index + 1}: {UiUtils.Members(group)}", new SolidColorBrush(Colors.White));
}

/// <summary>Header cell of the layout list.</summary>
public static class LayoutEditorGridUi
{
    public static Border CreateGroup(string title, IBrush background) => StudentListRenderer.CreateGroup(title, background);
}
