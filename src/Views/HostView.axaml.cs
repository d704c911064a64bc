using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor.Views
{
    /// <summary>
    /// The one host of every screen: NavigationManager swaps ViewContentControl's content, and
    /// MainWindow scales MainViewbox to the window.
    /// </summary>
    public partial class HostView : UserControl
    {
        public HostView()
        {
            // The saved data is loaded before anything else, since any setter that runs earlier
            // saves the defaults over the user's file.
            UserLocalData.LoadData();
            InitializeComponent();
            NavigationManager.MainViewInstance = this;

            _ = ClassesManager.LoadClassesAsync();
            _ = RoutinesManager.LoadRoutinesAsync();
            _ = LayoutsManager.LoadLayoutsAsync();
            _ = SeatingChartManager.LoadChartsAsync();

            // Background parts started with the program.
            FirebaseAuthService.Initialize();
            RoutineScheduler.Start();
            NotesAlertsService.ApplyFromSettings();
            BrownNoiseManager.ApplySavedSetting();
            GamepadManager.Start();
            ClapManager.Start();
            SpeechToTextManager.StartVoiceCommands();
            SpeakerSleepPreventer.Instance.StartPreventSpeakerSleep(AppSettingsManager.AppSettings.PreventSpeakerSleep);
            if (OperatingSystem.IsMacOS()) SleepPreventer.PreventSleep();
            if (OperatingSystem.IsMacOS()) AppNapHelper.BeginActivity(NSActivityOptions.UserInitiated, "eldaTor keeps listening for shortcuts while in the background.");
            if (Environment.GetEnvironmentVariable("ELDATOR_TELEMETRY_CONNECTION") is { Length: > 0 } telemetryConnection) MyApp.Telemetry.Init(telemetryConnection);
            MusicBoxManager.Initialize();

            NavigationManager.CurrentRoomState = NavigationManager.CurrentRoomBank.MainMenu;
            ViewContentControl.Content = new MainMenuView();

            // A screen is laid out at least DesignWidth wide and as tall as the window's shape
            // gives, or larger if its content asks; the viewbox then scales it to the window.
            SizeChanged += (_, e) =>
            {
                if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;
                ViewContentControl.MinWidth = DesignWidth;
                ViewContentControl.MinHeight = DesignWidth * e.NewSize.Height / e.NewSize.Width;
            };
        }

        private const double DesignWidth = 1000;

        /// <summary>
        /// Lets the host and its viewbox fill the whole window, as the full-screen tools need.
        /// </summary>
        public void EnableFullscreenMode()
        {
            foreach (Layoutable part in new Layoutable[] { this, MainViewbox })
            {
                part.Width = double.NaN;
                part.Height = double.NaN;
                part.MaxWidth = double.PositiveInfinity;
                part.MaxHeight = double.PositiveInfinity;
                part.HorizontalAlignment = HorizontalAlignment.Stretch;
                part.VerticalAlignment = VerticalAlignment.Stretch;
            }
        }
    }
}
