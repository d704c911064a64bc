/*
 * Runs a help screen that, each time it is attached to the visual tree, fills a demo countdown
 * label from the static user role and demo start time, then sets the version label. Its buttons
 * either hand a new view plus a matching entry from NavigationManager.CurrentRoomBank to
 * NavigationManager.NavigateViews, step back, or open a web page through the operating system's
 * default handler. The purchase button also checks login state and role before choosing a
 * destination.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using eldaTor.Services;
using eldaTor.Models;
using System.Diagnostics; 

namespace eldaTor;

public partial class HelpView : UserControl
{

    public HelpView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every attach, so the label reflects the elapsed time whenever the view is shown
    /// again.
    /// </summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        if (UserLocalData.CurrentUserRole == "Demo")
        {
            var totalDemo = TimeSpan.FromHours(48);
            // Demo time is measured as UtcNow minus DemoStartLocal, so the 48-hour window starts
            // at that stored moment.
            var elapsed = DateTime.UtcNow - UserLocalData.DemoStartLocal;
            var remaining = totalDemo - elapsed;

            // Example: 20 hours elapsed leaves 28 hours, so TotalDays is about 1.17, Ceiling gives
            // 2 and the label reads "Demo: 2 Days Remaining". With exactly one day left the text
            // is just "Demo: 1 Day".
            if (remaining.TotalDays >= 1)
            {
                int days = (int)Math.Ceiling(remaining.TotalDays);
                DemoText.Text = $"Demo: {days} Day{(days > 1 ? "s Remaining" : "")}";
            }
            else if (remaining.TotalHours > 0)
            {
                // Example: 30 hours elapsed leaves 18 hours, giving "Demo: 18 Hours Remaining".
                // Part of an hour rounds up, so 10 minutes left shows 1 Hour.
                int hours = (int)Math.Ceiling(remaining.TotalHours);
                DemoText.Text = $"Demo: {hours} Hour{(hours > 1 ? "s Remaining" : "")}";
            }
            else
            {
                // Reached once the demo has run out. The role is still "Demo" here, so the check
                // below always leaves the label empty.
                DemoText.Text = " ";
            
                if(UserLocalData.CurrentUserRole != "None"){
                    DemoText.Text = "";
                }
            }
        } else {
            // Role "None" keeps a single space in the label, and any other role gets an empty
            // string.
            DemoText.Text = " ";
        
            if(UserLocalData.CurrentUserRole != "None"){
                DemoText.Text = "";
            }
        }

        // Hide demo text in modes
        if (UserLocalData.CurrentUserRole != "None" && UserLocalData.CurrentUserRole != "Demo")
        {
            DemoText.Text = "";
        }

        AdaptButtonGridForMobile();
        VersionText.Text = "Version 2.0.4";   
    }

    private void AdaptButtonGridForMobile() { }

    private void Button_Click_BehaviorHallPassLogs(object sender, RoutedEventArgs e)
    {
         NavigationManager.NavigateViews(new BehaviorHallPassLogsView(), NavigationManager.CurrentRoomBank.BehaviorHallPassLogs);
    }

    private void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateBackAsync();
    }

    private void Button_Click_Shortcuts(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each platform gets its own launcher: shell execute on Windows, "open" on macOS and
            // "xdg-open" on Linux. On any other platform nothing happens, and launch exceptions
            // are swallowed so the view stays as it was.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo("https://www.teachingtool.example/contact") { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", "https://www.teachingtool.example/contact");
            else if (OperatingSystem.IsLinux())
                Process.Start("xdg-open", "https://www.teachingtool.example/contact");
        }
        catch (Exception)
        {
        }
    }

    private void Button_Click_Classes(object sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(new GuidesView(), NavigationManager.CurrentRoomBank.Guides);
    }

    private void Button_Click_Tools(object sender, RoutedEventArgs e)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo("https://www.teachingtool.example/controllers-1") { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", "https://www.teachingtool.example/controllers-1");
            else if (OperatingSystem.IsLinux())
                Process.Start("xdg-open", "https://www.teachingtool.example/controllers-1");
        }
        catch (Exception)
        {
        }

    }

    private void Button_Click_Web(object sender, RoutedEventArgs e)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo("https://www.teachingtool.example/download") { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", "https://www.teachingtool.example/download");
            else if (OperatingSystem.IsLinux())
                Process.Start("xdg-open", "https://www.teachingtool.example/download");
        }
        catch (Exception)
        {
        }
    }
    private async void Button_Click_Sub(object sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(new UserAcountView(), NavigationManager.CurrentRoomBank.UserAccount);
    }

    private void Button_Click_School(object sender, RoutedEventArgs e)
    {
        // A user who is not logged in is sent to login first, whatever their role.
        if (!FirebaseAuthService.IsUserLoggedIn)
        {
            NavigationManager.NavigateViews(new UserLoginView(), NavigationManager.CurrentRoomBank.Login);
        } else {
            if (UserLocalData.CurrentUserRole == "Staff License")
            {
                DesktopOnlyMessage.ShowPlatformMessage("School/Staff licenses cannot be purchased with a Staff Account.");
            }
            else
            {
                // The flag is set before navigating, so it is already in place when the payment
                // view is built and shown.
                NavigationManager.showAdsOption = true;
                NavigationManager.NavigateViews(new SchoolPaymentView(), NavigationManager.CurrentRoomBank.Payments);
            }
        }
    }
}
