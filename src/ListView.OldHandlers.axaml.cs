/*
 * Handles this view's back and import buttons. Back first closes an open dropdown, if
 * `_droppedDownSelect` is set. Otherwise it swaps the view in its parent container for
 * `Main.gridchange`. Import opens an importer window.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Timers;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Avalonia;
using eldaTor.Helpers;
using eldaTor.Models;
using eldaTor.Services;
using Svg.Controls.Skia.Avalonia;
using Svg.Model.Drawables;
using Svg.Skia;
namespace eldaTor;

public partial class ListView : UserControl
{
    public ListView()
    {
        InitializeComponent();
    }
    private void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        // While a select is dropped down, back only closes it and keeps this view shown.
        if (_droppedDownSelect != null)
        {
            CloseGenderList.Invoke();
            return;
        }
        // A Decorator holds one child, so assigning replaces this view; a Panel is cleared first
        // so `Main.gridchange` becomes its only child.
        if (Parent is Decorator decorator)
        {
            decorator.Child = Main.gridchange;
        }
        else if (Parent is Panel panel)
        {
            panel.Children.Clear();
            panel.Children.Add(Main.gridchange);
        }
    }
    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        ExcelImporterWindow excelImporterWindow = new ExcelImporterWindow(true);
        // Show opens the window without blocking, so this handler returns at once.
        excelImporterWindow.Show();
    }
}
