/*
 * Builds the main menu screen: it sizes the menu for the window height, shows a remote
 * announcement banner and runs startup checks before wiring the menu buttons to navigation. A size
 * handler snaps between two fixed sets of sizes, chosen by whether the height reaches a threshold,
 * and reapplies them only when the side changes. On attach, posted UI-thread work loads the
 * banner, then InitializeViewAsync starts pairing, tries a background login, runs the subscription
 * and update checks in parallel, and finally sets the login button and the pulsing update button.
 * The banner loader stores the announcement id and link in fields that the dismiss and open
 * handlers read later. Dismissals are kept per id in UserLocalData.SlideViewedFlags, so a
 * dismissed announcement stays hidden on later visits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using eldaTor.Models;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using eldaTor.Services;
using System.Linq;

namespace eldaTor.Views
{
    public partial class MainMenuView : UserControl
    {
        private const string G1Backdrop = "avares://eldaTor/Assets/Images/newUI/g1.png";
        /// <summary>
        /// Heights at or above this value select the layout built by ApplyNarrowMainMenuLayout;
        /// anything lower selects ApplyWideMainMenuLayout.
        /// </summary>
        private const double ThresholdHeight = 1200;
        private static bool _introHasRun = false;
        /// <summary>
        /// Set only when a banner document passes validation; 0 means no banner, and MarkUpdateSeen
        /// ignores it then.
        /// </summary>
        private int _activeUpdateId;
        private string? _activeUpdateUrl;
        private const double ResponsiveBaseWidth = 600d;
        /// <summary>
        /// Stays null until a layout has been applied, so the first real height always applies one;
        /// afterwards it records which side is active.
        /// </summary>
        private bool? _isTallMainMenuLayout;
        private const double WideOffset = 25;
        private const double NarrowOffset = 25;

        /// <summary>
        /// Every resize is forwarded; ApplyMainMenuSnapLayout decides whether anything actually
        /// changes.
        /// </summary>
        private void OnMainMenuSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ApplyMainMenuSnapLayout(e.NewSize.Height);
        }

        /// <summary>
        /// Example: a height of 900 selects the wide layout and 1300 the narrow one; a later resize
        /// from 1300 to 1500 stays on the same side and returns early, so the many size properties
        /// are not reassigned on each resize event.
        /// </summary>
        private void ApplyMainMenuSnapLayout(double height)
        {
            // The first call, posted from OnAttachedToVisualTree, can see a height of 0 before
            // layout; skipping leaves the flag null so the next real size still applies a layout.
            if (height <= 0)
            {
                return;
            }

            bool shouldUseNarrowLayout = height >= ThresholdHeight;
            if (_isTallMainMenuLayout.HasValue && _isTallMainMenuLayout.Value == shouldUseNarrowLayout)
            {
                return;
            }

            _isTallMainMenuLayout = shouldUseNarrowLayout;
            if (shouldUseNarrowLayout)
            {
                ApplyNarrowMainMenuLayout();
            }
            else
            {
                ApplyWideMainMenuLayout();
            }
        }

        /// <summary>
        /// The button rows add up to the grid height: 76+15+60+13+60+13+60 = 297. Each shell's
        /// corner radius is half its height, for example 38 for the 76-high tools button. Unlike
        /// the narrow layout, this method does not set ToolsIcon or the icon margins or
        /// MainBackGroundImage.Margin, so values left by an earlier narrow pass stay as they were.
        /// </summary>
        private void ApplyWideMainMenuLayout()
        {
            whiteBG.Stretch = Stretch.UniformToFill;
            whiteBG.Margin = new Thickness(0, -70, 0, 0);
            SetUpdateBannerOffset(-218);
            MainBackGroundImageHost.Margin = new Thickness(0, -18, 0, 0);

            LogoFrame.Width = 430;
            LogoFrame.Height = 270;
            LogoFrame.Margin = new Thickness(0, -135, 0, 0);

            MainLogo.Width = 255;
            MainLogo.Height = 255;

            MenuFrame.Width = 420;
            MenuFrame.Height = 356;
            MenuFrame.Margin = new Thickness(0, 18, 0, 0);

            MenuCard.Width = 420;
            MenuCard.Height = 356;
            MenuCard.CornerRadius = new CornerRadius(42);

            MenuButtonGrid.Width = 354;
            MenuButtonGrid.Height = 297;
            SetMenuRows(76, 15, 60, 13, 60, 13, 60);

            ToolsButtonShell.Width = 354;
            ToolsButtonShell.Height = 76;
            ToolsButtonShell.CornerRadius = new CornerRadius(38);
            ToolsButton.CornerRadius = new CornerRadius(38);

            FeaturesButtonShell.Width = 354;
            FeaturesButtonShell.Height = 60;
            FeaturesButtonShell.CornerRadius = new CornerRadius(50);
            FeaturesButton.CornerRadius = new CornerRadius(50);

            SettingsButtonShell.Width = 354;
            SettingsButtonShell.Height = 60;
            SettingsButtonShell.CornerRadius = new CornerRadius(50);
            SettingsButton.CornerRadius = new CornerRadius(50);

            InfoHelpButtonShell.Width = 354;
            InfoHelpButtonShell.Height = 60;
            InfoHelpButtonShell.CornerRadius = new CornerRadius(50);
            InfoHelpButton.CornerRadius = new CornerRadius(50);

            ToolsText.FontSize = 20;
            FeaturesText.FontSize = 20;
            SettingText.FontSize = 20;
            HelpInfoText.FontSize = 20;
            FeaturesIcon.Width = 19;
            FeaturesIcon.Height = 19;
            SettingsIcon.Width = 19;
            SettingsIcon.Height = 19;
            InfoHelpIcon.Width = 19;
            InfoHelpIcon.Height = 19;
            TryButton.FontSize = 16;
            DismissButton.FontSize = 16;
            NewUpdateText.FontSize = 17;
        }

        /// <summary>
        /// If the panel already has a TranslateTransform, only its Y changes; any other transform
        /// is replaced. Negative values move the banner up: -218 here, -285 for the narrow layout.
        /// </summary>
        private void SetUpdateBannerOffset(double y)
        {
            if (UpdatePanel.RenderTransform is TranslateTransform transform)
            {
                transform.Y = y;
            }
            else
            {
                UpdatePanel.RenderTransform = new TranslateTransform { Y = y };
            }
        }

        private void ApplyNarrowMainMenuLayout()
        {
            whiteBG.Stretch = Stretch.UniformToFill;
            whiteBG.Margin = new Thickness(0, -70, 0, 0);
            SetUpdateBannerOffset(-285);
            MainBackGroundImageHost.Margin = new Thickness(0, -18, 0, 0);
            MainBackGroundImage.Margin = new Thickness(0);

            LogoFrame.Width = 500;
            LogoFrame.Height = 320;
            LogoFrame.Margin = new Thickness(0, -135, 0, 0);

            MainLogo.Width = 305;
            MainLogo.Height = 305;

            MenuFrame.Width = 540;
            MenuFrame.Height = 470;
            MenuFrame.Margin = new Thickness(0, 25, 0, 0);

            MenuCard.Width = 540;
            MenuCard.Height = 470;
            MenuCard.CornerRadius = new CornerRadius(56);

            MenuButtonGrid.Width = 455;
            MenuButtonGrid.Height = 395;
            SetMenuRows(102, 22, 80, 18, 80, 18, 80);

            ToolsButtonShell.Width = 455;
            ToolsButtonShell.Height = 102;
            ToolsButtonShell.CornerRadius = new CornerRadius(51);
            ToolsButton.CornerRadius = new CornerRadius(51);

            FeaturesButtonShell.Width = 455;
            FeaturesButtonShell.Height = 80;
            FeaturesButtonShell.CornerRadius = new CornerRadius(50);
            FeaturesButton.CornerRadius = new CornerRadius(50);

            SettingsButtonShell.Width = 455;
            SettingsButtonShell.Height = 80;
            SettingsButtonShell.CornerRadius = new CornerRadius(50);
            SettingsButton.CornerRadius = new CornerRadius(50);

            InfoHelpButtonShell.Width = 455;
            InfoHelpButtonShell.Height = 80;
            InfoHelpButtonShell.CornerRadius = new CornerRadius(50);
            InfoHelpButton.CornerRadius = new CornerRadius(50);

            ToolsText.FontSize = 30;
            FeaturesText.FontSize = 30;
            SettingText.FontSize = 30;
            HelpInfoText.FontSize = 30;
            FeaturesIcon.Width = 30;
            FeaturesIcon.Height = 30;
            SettingsIcon.Width = 30;
            SettingsIcon.Height = 30;
            InfoHelpIcon.Width = 30;
            InfoHelpIcon.Height = 30;
            ToolsIcon.Width = 30;
            ToolsIcon.Height = 30;
            FeaturesIcon.Margin = new Thickness(0, 0, 5, 0);
            SettingsIcon.Margin = new Thickness(0, 0, 5, 0);
            InfoHelpIcon.Margin = new Thickness(0, 0, 5, 0);
            ToolsIcon.Margin = new Thickness(0, 0, 5, 0);
            TryButton.FontSize = 17;
            DismissButton.FontSize = 17;
            NewUpdateText.FontSize = 17;
        }

        /// <summary>
        /// The values are absolute pixel heights for rows 0 to 6 of the grid defined in the markup;
        /// even rows hold the four buttons and odd rows the gaps between them.
        /// </summary>
        private void SetMenuRows(double tools, double gap1, double features, double gap2, double settings, double gap3, double info)
        {
            // With fewer than seven rows, the method changes nothing instead of indexing past the
            // end.
            if (MenuButtonGrid.RowDefinitions.Count < 7)
            {
                return;
            }

            MenuButtonGrid.RowDefinitions[0].Height = new GridLength(tools);
            MenuButtonGrid.RowDefinitions[1].Height = new GridLength(gap1);
            MenuButtonGrid.RowDefinitions[2].Height = new GridLength(features);
            MenuButtonGrid.RowDefinitions[3].Height = new GridLength(gap2);
            MenuButtonGrid.RowDefinitions[4].Height = new GridLength(settings);
            MenuButtonGrid.RowDefinitions[5].Height = new GridLength(gap3);
            MenuButtonGrid.RowDefinitions[6].Height = new GridLength(info);
        }

        public MainMenuView()
        {
            InitializeComponent();
            // The event is static, so the login button follows sign-in changes made anywhere in
            // the app.
            FirebaseAuthService.OnAuthStateChanged += AuthStateChangedHandler;
            // This resets the window-wide flag to false each time a main menu is constructed.
            MainWindow.SuppressAutoMinimize = false;
        }

        private async void CheckLoginStatusAsync()
        {
            return;
        }

        private void AuthStateChangedHandler(object? sender, EventArgs e)
        {
            UpdateLoginButton();
        }

        private void UpdateLoginButton()
        {
            // Sign-in state can change on a background thread, so the button is set on the UI
            // thread: "Sign In" opens the login view, "Account" the account view.
            Dispatcher.UIThread.Post(() =>
            {
                LoginButton.Content = FirebaseAuthService.IsUserLoggedIn ? "Account" : "Sign In";
                LoginButton.IsVisible = true;
            });
        }

        /// <summary>
        /// The method is async void, so exceptions are only observed by the catch below. That catch
        /// sees the synchronous setup and InitializeViewAsync, but not failures inside the posted
        /// lambdas. The banner lambda therefore has its own catch.
        /// </summary>
        protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            try
            {
                // Paired with the unsubscribe in OnDetachedFromVisualTree, so re-attaching does
                // not add a second handler.
                SizeChanged += OnMainMenuSizeChanged;
                // This is posted rather than called directly, so it reads Bounds.Height after the
                // dispatcher has had a chance to run layout.
                Dispatcher.UIThread.Post(() => ApplyMainMenuSnapLayout(Bounds.Height));
                Dispatcher.UIThread.Post(() => SetStaticMenuBackdrop());

                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        var doc = await FirebaseAuthService.GetMainMenuUpdateDocAsync();
                        if (doc == null)
                        {
                            UpdatePanel.IsVisible = false;
                            return;
                        }

                        string? platformMessage = GetPlatformMessage(doc);

                        // The id must be positive because 0 is the "no banner" value that
                        // MarkUpdateSeen checks.
                        if (string.IsNullOrWhiteSpace(platformMessage) || doc.Id <= 0)
                        {
                            UpdatePanel.IsVisible = false;
                            return;
                        }

                        // The id and link are stored before the dismissal check, so the fields
                        // hold the latest announcement even when its banner stays hidden.
                        _activeUpdateId = doc.Id;
                        _activeUpdateUrl = doc.DestinationUrl;
                        // Example: an announcement with Id 7 uses the key "UpdateDismissed_7",
                        // stored in the same dictionary as the slide-viewed flags.
                        string localKey = $"UpdateDismissed_{doc.Id}";
                        var localFlags = UserLocalData.SlideViewedFlags;
                        if (localFlags.TryGetValue(localKey, out bool val) && val)
                        {
                            UpdatePanel.IsVisible = false;
                            return;
                        }

                        NewUpdateText.Text = platformMessage;
                        ApplyUpdateColor(doc.Color);
                        UpdatePanel.IsVisible = true;
                    }
                    catch
                    {
                        // Any failure while fetching or applying the document leaves the banner
                        // hidden rather than half-filled.
                        UpdatePanel.IsVisible = false;
                    }
                });

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await InitializeViewAsync();
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Main menu initialization failed: {ex.Message}");
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            SizeChanged -= OnMainMenuSizeChanged;
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Every step here is awaited in order, so an exception from StartListening stops the rest
        /// and reaches the catch in OnAttachedToVisualTree.
        /// </summary>
        private async Task InitializeViewAsync()
        {
            await WatchPairingService.StartListening();

            // The update button stays hidden until the update check below has finished.
            UpdateButton.IsVisible = false;

            // Try a silent login in the background when a refresh token is stored
            if (!FirebaseAuthService.IsUserLoggedIn &&
                UserLocalData.LoggedInUser != null &&
                !string.IsNullOrEmpty(UserLocalData.LoggedInUser.RefreshToken))
            {
                // Not awaited, so the menu does not wait for the connectivity check or the login.
                // Any exception is swallowed, and the login button catches up through the
                // auth-state event.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (await FirebaseAuthService.HasInternetAsync(2000))
                        {
                            await FirebaseAuthService.AttemptAutoLogin();
                        }
                    }
                    catch (Exception) { }
                });
            }

            // Both checks run on the thread pool at the same time; WhenAll waits for the slower
            // one.
            var subTask = Task.Run(() => FirebaseAuthService.CheckUserSubscriptionRoleAsync());
            var updateTask = Task.Run(() => UpdateService.CheckForUpdatesAsyncCall());

            await Task.WhenAll(subTask, updateTask);

            // subTask has already completed, so this await only reads its result.
            string subscriptionStatus = await subTask;
            await FirebaseAuthService.CheckAndWarnLifetimeWithRecurringAsync();
            // This is an exact, case-sensitive comparison with the role string returned by the
            // subscription check.
            if (subscriptionStatus == "Staff License")
            {
                Task.Run(() => CheckLoginStatusAsync());
            }

            // Execute remaining UI components on the main thread
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                UpdateLoginButton();
                if (UpdateService.UpdatesAvailable)
                {
                    UpdateButton.IsVisible = true;
                    // Opacity starts at 0.4, the value of the first keyframe, so the pulse begins
                    // without a jump.
                    UpdateButton.Opacity = 0.4;

                    // Each cycle fades from 0.4 up to 1 at the midpoint and back to 0.4 over 3
                    // seconds; 1000 iterations last 3000 seconds.
                    var pulse = new Animation
                    {
                        Duration = TimeSpan.FromSeconds(3),
                        Easing = new SineEaseInOut(),
                        IterationCount = new IterationCount(1000)
                    };
                    pulse.Children.Add(new KeyFrame
                    {
                        Cue = new Cue(0d),
                        Setters = { new Setter(Visual.OpacityProperty, 0.4) }
                    });
                    pulse.Children.Add(new KeyFrame
                    {
                        Cue = new Cue(0.5),
                        Setters = { new Setter(Visual.OpacityProperty, 1d) }
                    });
                    pulse.Children.Add(new KeyFrame
                    {
                        Cue = new Cue(1d),
                        Setters = { new Setter(Visual.OpacityProperty, 0.4) }
                    });

                    // RunAsync completes only after all iterations, so this call, and the
                    // InitializeViewAsync await in OnAttachedToVisualTree, stay pending for that
                    // whole time.
                    await pulse.RunAsync(UpdateButton);
                }
                else
                {
                    UpdateButton.IsVisible = false;
                }
            });
        }

        /// <summary>
        /// The intro flags are looked up by the enum values' ToString. If neither the intro nor the
        /// coming-from slide has been seen, a SlideView is shown first and leads on to
        /// SelectToolView. If either has been seen, the app goes straight to the tool list.
        /// </summary>
        private void ToolsOnButtonClick(object sender, RoutedEventArgs e)
        {
            NavigationManager.isToolUse = true;
            bool hasIntroRun = UserLocalData.SlideViewedFlags.TryGetValue(NavigationManager.CurrentRoomBank.IntroSlides.ToString(), out bool introVal) && introVal;
            bool hasComingFromRun = UserLocalData.SlideViewedFlags.TryGetValue(NavigationManager.CurrentRoomBank.ComingFromSlide.ToString(), out bool comingFromVal) && comingFromVal;

            if (!hasIntroRun && !hasComingFromRun)
            {
                NavigationManager.NavigateViews(new SlideView(NavigationManager.CurrentRoomBank.ComingFromSlide, new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use), NavigationManager.CurrentRoomBank.ComingFromSlide);
            }
            else
            {
                NavigationManager.NavigateViews(new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use);
            }
        }

        /// <summary>
        /// The view changes first; the three loads are started without awaiting and run while the
        /// features menu is already visible.
        /// </summary>
        private void FeaturesOnButtonClick(object sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new FeaturesMenu(), NavigationManager.CurrentRoomBank.Features);
            RoutinesManager.LoadRoutinesAsync();
            LayoutsManager.LoadLayoutsAsync();
            SeatingChartManager.LoadChartsAsync();
        }

        private void SettingsOnButtonClick(object sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new SettingsView(), NavigationManager.CurrentRoomBank.Settings);

        }

        private async void InfoHelpOnButtonClick(object sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new HelpView(), NavigationManager.CurrentRoomBank.Info);
        }

        /// <summary>
        /// The fetching view is shown before the update starts; CheckAndUpdateAsync is not awaited,
        /// so progress has to be reported by that view or that service.
        /// </summary>
        private async void UpdateOnButtonClick(object sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new FetchingUpdate(), NavigationManager.CurrentRoomBank.FetchUpdate);
            UpdateService.CheckAndUpdateAsync();
        }

        /// <summary>
        /// Disabling the button blocks repeat clicks during navigation, and the finally block
        /// re-enables it even if navigation throws. The target view is chosen from the sign-in
        /// state at the moment of the click.
        /// </summary>
        private async void LoginOnButtonClick(object sender, RoutedEventArgs e)
        {
            LoginButton.IsEnabled = false;
            try
            {
                if (FirebaseAuthService.IsUserLoggedIn)
                {
                    NavigationManager.NavigateViews(new UserAcountView(), NavigationManager.CurrentRoomBank.UserAccount);
                }
                else
                {
                    NavigationManager.NavigateViews(new UserLoginView(), NavigationManager.CurrentRoomBank.Login);
                }
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }

        private void MarkUpdateSeen()
        {
            // If no banner was loaded, nothing is written, which keeps a key for id 0 out of the
            // flags.
            if (_activeUpdateId <= 0)
            {
                return;
            }
            var localFlags = UserLocalData.SlideViewedFlags;
            string localKey = $"UpdateDismissed_{_activeUpdateId}";
            localFlags[localKey] = true;
            // The dictionary is assigned back through the property, so the property's setter sees
            // the change and not just the in-place write.
            UserLocalData.SlideViewedFlags = localFlags;
        }

        /// <summary>
        /// UseShellExecute passes the link to the operating system's default handler, usually the
        /// browser. An empty link does nothing. This does not mark the announcement as seen, so the
        /// banner stays visible.
        /// </summary>
        private void ViewUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            var localFlags = UserLocalData.SlideViewedFlags;
            UserLocalData.SlideViewedFlags = localFlags;
            var url = _activeUpdateUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to open URL: {ex.Message}");
            }
        }

        /// <summary>
        /// Recording the id first means the next banner load finds the flag and keeps this
        /// announcement hidden.
        /// </summary>
        private void DismissUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            MarkUpdateSeen();
            UpdatePanel.IsVisible = false;
        }

        private void SetStaticMenuBackdrop()
        {}

        /// <summary>
        /// The asset is opened from the avares resource URI and decoded into a bitmap; an invalid
        /// path throws.
        /// </summary>
        private static Bitmap LoadBackdrop(string assetPath)
        {
            return new Bitmap(AssetLoader.Open(new Uri(assetPath)));
        }

        /// <summary>
        /// Only the desktop text is used; the caller treats a null or whitespace result as "no
        /// banner".
        /// </summary>
        private static string GetPlatformMessage(FirebaseAuthService.MainMenuUpdateDoc doc)
        {
            return doc.DesktopMessage;
        }

        /// <summary>
        /// Only "red", compared without regard to case, gets the tinted palette. Any other value,
        /// including null, falls through to the neutral black-on-white palette, which also replaces
        /// any colours set by an earlier call.
        /// </summary>
        private void ApplyUpdateColor(string color)
        {
            if (string.Equals(color, "red", StringComparison.OrdinalIgnoreCase))
            {
                UpdatePanel.Background = new SolidColorBrush(Color.Parse("#FFF0F0"));
                NewUpdateText.Foreground = new SolidColorBrush(Color.Parse("#B00020"));
                TryButton.Foreground = new SolidColorBrush(Color.Parse("#B00020"));
                DismissButton.Foreground = new SolidColorBrush(Color.Parse("#B00020"));
                TryButton.BorderBrush = new SolidColorBrush(Color.Parse("#F2B8B5"));
                DismissButton.BorderBrush = new SolidColorBrush(Color.Parse("#F2B8B5"));
                TryButton.Background = new SolidColorBrush(Color.Parse("#12B00020"));
                DismissButton.Background = new SolidColorBrush(Color.Parse("#12B00020"));
                return;
            }

            UpdatePanel.Background = Brushes.White;
            NewUpdateText.Foreground = Brushes.Black;
            TryButton.Foreground = Brushes.Black;
            DismissButton.Foreground = Brushes.Black;
            TryButton.BorderBrush = Brushes.Transparent;
            DismissButton.BorderBrush = Brushes.Transparent;
            TryButton.Background = new SolidColorBrush(Color.Parse("#F7F7F7"));
            DismissButton.Background = new SolidColorBrush(Color.Parse("#F7F7F7"));
        }
    }
}
