/*
 * Starts the Avalonia app by loading its XAML, forcing the light theme and giving the platform's
 * lifetime a root view with a new HostViewModel. It also queues Velopack's startup hook on the UI
 * dispatcher and sends UI-dispatcher exceptions to telemetry. A self-update routine picks a feed
 * by operating system, then downloads and applies any newer release.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using eldaTor.ViewModels;
using eldaTor.Views;
using System.Threading.Tasks;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Velopack;
using Avalonia.Threading;
using ManagedBass;

namespace eldaTor;

public partial class App : Application
{
    /// <summary>
    /// Null-forgiving default; it holds a provider only after ConfigureServices has run.
    /// </summary>
    public IServiceProvider Services { get; set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }
    
    public void ConfigureServices(ServiceProvider provider)
    {
        Services = provider;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Queued on the UI dispatcher rather than run inline.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            VelopackApp.Build().Run();
            Console.WriteLine("right after velopackapp");
        });
        
        Application.Current!.RequestedThemeVariant = ThemeVariant.Light;

        // Desktop gets a MainWindow, activity platforms a factory that builds a new HostView per
        // call, and single-view platforms one HostView; any other lifetime gets no UI.
        switch (ApplicationLifetime)
        {
            case IClassicDesktopStyleApplicationLifetime desktop:
                desktop.MainWindow = new MainWindow
                {
                    DataContext = new HostViewModel()
                };
                break;

            case IActivityApplicationLifetime activity:
                activity.MainViewFactory = () => new HostView
                {
                    DataContext = new HostViewModel()
                };
                break;

            case ISingleViewApplicationLifetime single:
                single.MainView = new HostView
                {
                    DataContext = new HostViewModel()
                };
                break;
        }
        
        // Telemetry.Track does nothing until Telemetry.Init has created its client, and the
        // handler leaves exceptions unhandled.
        MyApp.Telemetry.HookAvaloniaDispatcher(Avalonia.Threading.Dispatcher.UIThread);

        base.OnFrameworkInitializationCompleted();
    }
    
    
private static async Task UpdateMyApp()
        {
        Console.WriteLine("starting the updatemyapp function");
        
        // Starts empty so the catch block can still log it when the failure comes before a feed is
        // chosen.
        string updateUrl = string.Empty;

        try
        {
            if (OperatingSystem.IsMacOS())
            {
                updateUrl = "https://mac-updates.example/updates";
            }
            else
            {
                updateUrl = "https://win-updates.example/updates";
            }
            
            var mgr = new Velopack.UpdateManager(updateUrl);

            // check for new version
            var newVersion = await mgr.CheckForUpdatesAsync();

            // A null result means no newer release, so nothing is downloaded; otherwise
            // ApplyUpdatesAndRestart closes the app to install it.
            Console.WriteLine("Update check complete. New version: " + (newVersion?.ToString() ?? "None"));

            // if an update is available
            if (newVersion != null)
            {
                // download updates
                await mgr.DownloadUpdatesAsync(newVersion);

                // apply updates and restart
                mgr.ApplyUpdatesAndRestart(newVersion);
            }
        }
        catch (Exception e)
        {
            // Failures are only logged, and the app keeps its current version.
            Console.WriteLine("Auto-update error: " + e.ToString());
            Console.WriteLine("The URL used: " + updateUrl);
        }
    }
}
