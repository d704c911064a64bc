/*
 * User control for seating-chart options whose buttons hand the current room bank's seating slide,
 * a new ListView and either its layouts or its seating charts list to NavigationManager.ShowOrRun,
 * while the back button asks NavigationManager to navigate back. On attachment to the visual tree
 * it runs a mobile-adaptation step.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using eldaTor.Models;

namespace eldaTor;

public partial class SeatingChartOptions : UserControl
{
    public SeatingChartOptions()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Base handling runs first so the control is attached before adapting.
        base.OnAttachedToVisualTree(e);
        AdaptButtonGridForMobile();
    }

    private void AdaptButtonGridForMobile()
    {
    }

private void OnBackButtonClick(object? sender, RoutedEventArgs e)
{
    NavigationManager.NavigateBackAsync();
}


    private void Button_Click_Layout(object? sender, RoutedEventArgs e)
    {
        LoadAndNavigateLayouts();
                // Room bank data is read at click time, so it reflects the current room bank.
                NavigationManager.ShowOrRun(NavigationManager.CurrentRoomBank.SeatingSlide, new ListView(), NavigationManager.CurrentRoomBank.Layouts, true);


    }
    
    
    private async void LoadAndNavigateLayouts()
    {       
        
    }
    
    private void Button_Click_Seating(object? sender, RoutedEventArgs e)
    {
        NavigationManager.ShowOrRun(NavigationManager.CurrentRoomBank.SeatingSlide, new ListView(), NavigationManager.CurrentRoomBank.SeatingChartsList, true);
    }
    
        
    private async void LoadAndNavigateRoutines()
    {       
        await RoutinesManager.LoadRoutinesAsync();

    }
    
    
    
}
