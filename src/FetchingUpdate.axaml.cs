using Avalonia.Controls;
using Avalonia.Interactivity;
using eldaTor.Models;

namespace eldaTor;

/// <summary>
/// The "checking / downloading update" screen. UpdateService.CheckAndUpdateAsync runs beside it:
/// it restarts the app on an update and navigates back when there is none.
/// </summary>
public partial class FetchingUpdate : UserControl
{
    public FetchingUpdate()
    {
        InitializeComponent();
    }

    private void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        _ = NavigationManager.NavigateBackAsync();
    }
}
