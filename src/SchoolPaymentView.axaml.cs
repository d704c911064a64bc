/*
 * Code-behind for a payment screen whose button handlers go back, send the user to login or to the
 * admin portal depending on sign-in state, and open web pages in the system's default handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using eldaTor.Models;
using eldaTor.Services;
using System;
using System.Diagnostics;

namespace eldaTor;

public partial class SchoolPaymentView : UserControl
{
    public SchoolPaymentView()
    {
        InitializeComponent();
    }

    private async void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        await NavigationManager.NavigateBackAsync(useTransition: true);
    }
    private async void OnSchoolClick(object sender, RoutedEventArgs e)
    {

        // Signed-out users are sent to login and signed-in users to the admin portal; both go on
        // the back stack, so back returns here.
        if (!FirebaseAuthService.IsUserLoggedIn)
        {
            NavigationManager.NavigateViews(new UserLoginView(), NavigationManager.CurrentRoomBank.Login, useTransition: true, addToBackStack: true);
            return;
        }
        else
        {
            NavigationManager.NavigateViews(new AdminPortalView(), NavigationManager.CurrentRoomBank.adminPortal, useTransition: true, addToBackStack: true);
        }
    }
    private async void OnManageClick(object sender, RoutedEventArgs e)
    {
        string url = "https://billing.stripe.com/p/login/YOUR_PORTAL_ID\r\n";
        // UseShellExecute lets the operating system open the URL in its default browser instead of
        // running it as a program.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    private void TermsClick(object sender, RoutedEventArgs e)
    {
        var url = "https://www.eldator.example/terms-and-conditions";
        // Any error from launching the browser is swallowed, so a failed launch just leaves the
        // click without effect.
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception) { }
    }
}
