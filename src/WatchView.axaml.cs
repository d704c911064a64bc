/*
 * Shows the watch pairing PIN from WatchPairingService in three groups of three, redrawing it on
 * load and after each refresh click. Errors from the service are swallowed, and the display
 * follows whatever CurrentPin then holds.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using eldaTor.Models;
using eldaTor.Services;
using System;

namespace eldaTor;

public partial class WatchView : UserControl
{
    public WatchView()
    {
        InitializeComponent();
        // The PIN is drawn both before and after StartListening, so a value appears at once and is
        // updated once listening has begun.
        this.Loaded += async (_, __) => {
            UpdatePinDisplay();
            try { await WatchPairingService.StartListening(); } 
            catch (Exception) { }
            UpdatePinDisplay();
        };
        RefreshButton.IsEnabled = true;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
    }

    private void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateBackAsync();
    }

    private async void OnRefreshPinClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            await WatchPairingService.RefreshPinAsync();
        }
        catch (Exception)
        {
        }
        UpdatePinDisplay();
    }

    private void UpdatePinDisplay()
    {
        string pin = WatchPairingService.CurrentPin;
        // A nine-character PIN such as "123456789" shows as "123-456-789"; null, empty or any
        // other length shows the blank placeholder.
        if (!string.IsNullOrEmpty(pin) && pin.Length == 9)
        {
            PinTextBlock.Text = $"{pin.Substring(0, 3)}-{pin.Substring(3, 3)}-{pin.Substring(6, 3)}";
        }
        else
        {
            PinTextBlock.Text = "___-___-___";
        }
    }
}
