using Avalonia.Layout;
using Avalonia.Media.Imaging;
using eldaTor.Models;
using eldaTor.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using SDL2;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using static eldaTor.Models.ShortcutsManager;
using Avalonia.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System.Runtime.CompilerServices;

namespace eldaTor.Views
{
    public partial class MainWindow : Window
    {
        private bool isFullscreen = false;
        private readonly int setHeight = 480;
        private readonly int setWidth = 640;
        private readonly int minimizedHeight = 256;
        private readonly int minimizedWidth = 384;
        private PixelPoint _lastValidPosition;
        public bool wasMaximizedByGamepad = false;
        private bool allowResize = false;
        private bool _isDeactivated = false;

        /// <summary>
        /// Gets or sets the singleton instance of MainWindow.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        /// <summary>
        /// If true, child dialogs can suppress auto‑minimize.
        /// </summary>
        public static bool SuppressAutoMinimize { get; set; } = false;

        /// <summary>
        /// Indicates if the MainWindow currently has focus.
        /// </summary>
        public static bool IsWindowActive { get; private set; } = false;

        /// <summary>
        /// Handles key press events for navigation.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            ShortcutOptions? shortcut = null;

            // Check if Shift is pressed for arrow keys
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                switch (e.Key)
                {
                    case Key.Up:
                        shortcut = ShortcutsManager.UpArrowShortcut;
                        break;
                    case Key.Down:
                        shortcut = ShortcutsManager.DownArrowShortcut;
                        break;
                    case Key.Left:
                        shortcut = ShortcutsManager.LeftArrowShortcut;
                        break;
                    case Key.Right:
                        shortcut = ShortcutsManager.RightArrowShortcut;
                        break;
                }
            }
            else
            {
                // Handle other keys
                switch (e.Key)
                {
                    case Key.OemOpenBrackets:
                        shortcut = ShortcutsManager.LeftBracketShortcut;
                        break;
                    case Key.OemCloseBrackets:
                        shortcut = ShortcutsManager.RightBracketShortcut;
                        break;
                    // Both key codes map to the same shortcut.
                    case Key.OemPipe:
                    case Key.OemBackslash:
                        shortcut = ShortcutsManager.ForwardSlashShortcut;
                        break;
                    // A Bluetooth shutter remote sends Volume Up.
                    case Key.VolumeUp:
                        ShutterWaitView.OnShutterPress();
                        break;
                }
            }

            // Handled is set only when a shortcut matched, so every other key still reaches the
            // focused control. With Shift held, the bracket and pipe keys map to nothing.
            if (shortcut.HasValue)
            {
                e.Handled = true;
                KeyPressManager.HandleNavigation(shortcut.Value);
            }
        }

        /// <summary>
        /// Handles window state changes to manage resizing and positioning.
        /// </summary>
        private void OnWindowSizeChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Window.WindowStateProperty)
            {
                // Clearing the flag here means the next restore to Normal takes the
                // resize-and-reposition path.
                if (WindowState == WindowState.Minimized)
                {
                    // Window is minimized
                    wasMaximizedByGamepad = false; // Reset the flag when entering minimized state
                }
                else if (WindowState == WindowState.Normal)
                {
                    // Restore the window to previous dimensions
                    var screen = Screens.Primary;
                    double scaling = screen?.Scaling ?? 1;
                    // && binds tighter than ||, so this reads as (macOS and not maximised by
                    // gamepad) or Windows. The same test is repeated inside the delayed restore
                    // below.
                    if (OSHelper.IsMacOS && !GamepadManager.IsWindowMaximizedByGamepad || OSHelper.IsWindows)
                    {
                        // Sets dimensions only on Windows & normal:
                        if (OSHelper.IsWindows)
                        {
                            // Dividing by scaling keeps the window at 640x480 device pixels. At
                            // scaling 1.5 this sets 426.67x320 units.
                            Width = setWidth / scaling;
                            Height = setHeight / scaling;
                        }

                        // MacOS - ensure we use proper scaling for consistent window size
                        if (OSHelper.IsMacOS)
                        {
                            // macOS takes a further 40 units off the width. At scaling 2.0 the
                            // window becomes 280x240 units.
                            Width = setWidth / scaling - 40;
                            Height = setHeight / scaling;
                        }

                    }

                    if (!wasMaximizedByGamepad && NavigationManager.CurrentRoomState != NavigationManager.CurrentRoomBank.displayTool)
                    {
                        // The int cast truncates, so at scaling 1.5 the host view gets 426x320.
                        ResizeHostView((int)(setWidth / scaling), (int)(setHeight / scaling));

                        // On MacOS this attempts to prevent bad Y on the screen:
                        InvalidateMeasure();
                        InvalidateArrange();
                        InvalidateVisual();

                        // The position restore is posted with a 50 ms delay so it runs after the
                        // size change and invalidations above. The OS/gamepad test is evaluated
                        // again when the delayed code runs, not when it is queued.
                        Dispatcher.UIThread.Post(async () =>
                        {
                            await Task.Delay(50);
                            if (OSHelper.IsMacOS && !GamepadManager.IsWindowMaximizedByGamepad || OSHelper.IsWindows)
                            {
                                Position = _lastValidPosition;
                            }
                        });

                        wasMaximizedByGamepad = false; // Reset the flag

                        return;
                    }

                }
            }
        }

        /// <summary>
        /// Updates the last valid window position when it changes.
        /// </summary>
        private void MainWindow_PositionChanged(object sender, PixelPointEventArgs e)
        {
            // Ensure the position is valid and not off-screen
            if (Position.X > -30000 && Position.Y > -30000)
            {
                // Only update if the position is valid
                if (WindowState == WindowState.Normal)
                {
                    // The restore position is updated only in Normal state, outside gamepad
                    // maximise, and when both coordinates are above -30000. Otherwise the previous
                    // value is kept.
                    if (!wasMaximizedByGamepad)
                    {
                        _lastValidPosition = Position; // Update the last valid position
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if there is no HostView or no "MainViewbox" inside it. In displayTool state
        /// the arguments are ignored and the content fills the window. Otherwise both controls are
        /// capped to a centred box of the given aspect, and non-positive sizes leave the current
        /// layout as it is.
        /// </summary>
        public void ResizeHostView(int idealWidth, int idealHeight)
        {
            // 1) Find your main HostView in the visual tree
            var root = this.Content as HostView
                     ?? this.GetVisualDescendants().OfType<HostView>().FirstOrDefault();
            if (root == null)
                return;

            // 2) The Viewbox is how we do aspect scaling
            var viewbox = root.FindControl<Viewbox>("MainViewbox");
            if (viewbox == null)
                return;

            // If we’re in “displayTool” state, revert to fill:
            if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.displayTool)
            {
                // NaN clears any explicit size so the Stretch alignment decides. Infinity removes
                // caps left by an earlier aspect-scaled call, which would otherwise keep limiting
                // the fill.
                root.Width = double.NaN;
                root.Height = double.NaN;
                root.MaxWidth = double.PositiveInfinity;
                root.MaxHeight = double.PositiveInfinity;
                root.HorizontalAlignment = HorizontalAlignment.Stretch;
                root.VerticalAlignment = VerticalAlignment.Stretch;

                // Also revert the inner Viewbox to fill:
                viewbox.Width = double.NaN;
                viewbox.Height = double.NaN;
                viewbox.MaxWidth = double.PositiveInfinity;
                viewbox.MaxHeight = double.PositiveInfinity;
                viewbox.HorizontalAlignment = HorizontalAlignment.Stretch;
                viewbox.VerticalAlignment = VerticalAlignment.Stretch;

                root.InvalidateMeasure();
                root.InvalidateArrange();
                root.InvalidateVisual();
                return;
            }

            // Otherwise do aspect scale from your desired width/height:
            if (idealWidth <= 0 || idealHeight <= 0)
                return;

            double availW = idealWidth;
            double availH = idealHeight;

            // Worked example: a 1280x720 client gives a ratio of about 1.778, so targetH is 720
            // and targetW is 1280. Both MaxWidth and MaxHeight are then capped at 1280x720.
            double ratio = idealWidth / (double)idealHeight;
            double targetH = availH;
            double targetW = targetH * ratio;

            if (targetW > availW)
            {
                targetW = availW;
                targetH = targetW / ratio;
            }

            // On the HostView:
            root.Width = double.NaN;
            // The size is left unset and only the maximums are capped, so the view can shrink with
            // the window but never exceed the target box, and it stays centred.
            root.Height = double.NaN;
            root.HorizontalAlignment = HorizontalAlignment.Center;
            root.VerticalAlignment = VerticalAlignment.Center;
            root.MaxWidth = targetW;
            root.MaxHeight = targetH;

            // On the inner Viewbox:
            viewbox.Width = double.NaN;
            viewbox.Height = double.NaN;
            viewbox.HorizontalAlignment = HorizontalAlignment.Stretch;
            viewbox.VerticalAlignment = VerticalAlignment.Stretch;
            // The viewbox gets the same caps so it scales its child within exactly the same box as
            // the host view.
            viewbox.MaxWidth = targetW;
            viewbox.MaxHeight = targetH;

            root.InvalidateMeasure();
            root.InvalidateArrange();
            root.InvalidateVisual();
        }


        /// <summary>
        /// Enters fullscreen mode for the window.
        /// </summary>
        private void EnterFullscreenMode()
        {
            isFullscreen = true;
        }

        /// <summary>
        /// Exits fullscreen mode and restores the window size.
        /// </summary>
        public void ExitFullscreenMode()
        {
            isFullscreen = false;

            // 1) Tell Avalonia to return to normal (windowed) state
            WindowState = WindowState.Normal;

            var screen = Screens.Primary;
            double scaling = screen?.Scaling ?? 1;

            // The same scaling rule as the Normal-state restore: 640x480 device pixels.
            Width = setWidth / scaling;
            Height = setHeight / scaling;
        }

        /// <summary>
        /// Called when the gamepad triggers a window toggle.
        /// Schedules ToggleWindowStateAsync on the UI thread.
        /// </summary>
        private void OnGamepadTriggered()
        {
            // Posting to the UI thread ensures window state is changed only there, whichever
            // thread raised the gamepad event.
            Dispatcher.UIThread.Post(async () =>
            {
                await ToggleWindowStateAsync();
            });
        }


        /// <summary>
        /// Pops the window up when a shortcut fires while it is minimised or behind other windows:
        /// restored at its compact size in the corner of the monitor chosen in App settings (pop-up
        /// corner and monitor), kept on top and focused. Leaving the tool minimises it again
        /// (NavigateBackAsync, Deactivated). A window already in front is only brought forward.
        /// </summary>
        private async Task ToggleWindowStateAsync()
        {
            if (WindowState != WindowState.Minimized && IsWindowActive)
            {
                Activate();
                return;
            }

            wasMaximizedByGamepad = true;
            GamepadManager.IsWindowMaximizedByGamepad = true;
            WindowState = WindowState.Normal;
            Topmost = true;

            var screen = AppSettingsManager.AppSettings.PopUpScreenMonitor == AppSettingsManager.AppSettings.PopUpScreenMonitorOptions.SecondaryDisplay
                ? Screens.All.FirstOrDefault(sc => !sc.IsPrimary) ?? Screens.Primary
                : Screens.Primary;
            if (screen != null)
            {
                Width = setWidth / screen.Scaling;
                Height = setHeight / screen.Scaling;
                // Let the restore and resize land before measuring the frame.
                await Task.Delay(50);

                var area = screen.WorkingArea;
                var frame = FrameSize ?? new Size(Width, Height);
                int w = (int)(frame.Width * screen.Scaling);
                int h = (int)(frame.Height * screen.Scaling);
                Position = AppSettingsManager.AppSettings.PopUpScreenCorner switch
                {
                    AppSettingsManager.AppSettings.PopUpScreenCornerOptions.TopLeft => new PixelPoint(area.X, area.Y),
                    AppSettingsManager.AppSettings.PopUpScreenCornerOptions.TopRight => new PixelPoint(area.Right - w, area.Y),
                    AppSettingsManager.AppSettings.PopUpScreenCornerOptions.BottomLeft => new PixelPoint(area.X, area.Bottom - h),
                    _ => new PixelPoint(area.Right - w, area.Bottom - h),
                };
            }

            if (OperatingSystem.IsMacOS())
                SetWindowProperties();
            Activate();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Unsubscribe the event handler to avoid memory leaks
            GamepadManager.GamepadTriggered -= OnGamepadTriggered;
            WatchPairingService.GamepadTriggered -= OnGamepadTriggered;
        }
        /// <summary>
        /// Sets window properties based on operating system. Useful for macOS permissions.
        /// </summary>
        private void SetWindowProperties()
        {
            Console.WriteLine("[MainWindow] SetWindowProperties called.");
            if (OperatingSystem.IsMacOS())
            {
                Console.WriteLine("[MainWindow] Running on macOS.");
                IntPtr nsWindow = GetNativeWindowHandle();
                Console.WriteLine($"[MainWindow] Retrieved native window handle: {nsWindow}");
                // With no native handle, none of the macOS window settings are applied.
                if (nsWindow != IntPtr.Zero)
                {
                    Console.WriteLine("[MainWindow] Setting window level to topmost (NSWindowLevel.Floating).");
                    // Level 3 (Floating) keeps the window above windows at level 0 (Normal).
                    MacOSInterop.SetWindowLevel(nsWindow, (int)NSWindowLevel.Floating); // Set window level to topmost
                    Console.WriteLine("[MainWindow] Setting collection behavior to FullScreenPrimary.");
                    MacOSInterop.SetCollectionBehavior(nsWindow, 128); // FullScreenPrimary
                    Console.WriteLine("[MainWindow] Ordering window front regardless.");
                    // This is called after the level and behaviour are set, so the window comes
                    // forward at its new level.
                    MacOSInterop.OrderFrontRegardless(nsWindow); // Ensure it's displayed above all
                    Console.WriteLine("[MainWindow] SetWindowProperties finished setting window parameters.");
                }
                else
                {
                    Console.WriteLine("[MainWindow] Native window handle is IntPtr.Zero.");
                }
            }
            else
            {
                Console.WriteLine("[MainWindow] Not running on macOS; skipping window property settings.");
            }
        }

        /// <summary>
        /// Retrieves the native window handle for the current platform.
        /// </summary>
        private IntPtr GetNativeWindowHandle()
        {
            IPlatformHandle? platformHandle = TryGetPlatformHandle();
            if (platformHandle != null)
            {
                Console.WriteLine($"[MainWindow] Platform handle obtained: {platformHandle.Handle}");
                // On macOS the handle itself is the NSView; the window calls need its NSWindow.
                return platformHandle is IMacOSTopLevelPlatformHandle mac ? mac.NSWindow : platformHandle.Handle;
            }
            else
            {
                Console.WriteLine("[MainWindow] Platform handle is null.");
                return IntPtr.Zero;
            }
        }

        enum NSWindowLevel
        {
            Normal = 0,
            Floating = 3
        }

        public MainWindow()
        {
            // Instance is set before InitializeComponent, so anything that reads it while the XAML
            // tree is built gets this window. Constructing another window replaces it.
            Instance = this;
            InitializeComponent();

            // Tunnelled, so the window sees a key before focus navigation takes the Shift+Arrow keys.
            AddHandler(KeyDownEvent, MainWindow_KeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            PropertyChanged += OnWindowSizeChanged;
            Opened += (s, e) =>
            {
                SetWindowProperties();
                WatchPairingService.MarkShortcutsReady();
            };
            GamepadManager.GamepadTriggered += OnGamepadTriggered;
            WatchPairingService.GamepadTriggered += OnGamepadTriggered;

            // Subscribe to the PositionChanged event to track last valid position
            PositionChanged += (sender, e) =>
            {
                // Moves are recorded only when the state and range checks allow it.
                MainWindow_PositionChanged(sender!, e);
            };

            // Define RoomChangedHandler as a named method or lambda expression with the correct signature
            void RoomChangedHandler(object? sender, NavigationManager.CurrentRoomBank newRoomState)
            {
                // Room changes minimise the window only after focus has been lost.
                if (!_isDeactivated)
                {
                    Console.WriteLine($"Room changed to {newRoomState}, but window is active. No minimize.");
                    return;
                }
                if (!wasMaximizedByGamepad)
                {
                    if (newRoomState == NavigationManager.CurrentRoomBank.Tools_Use ||
                        newRoomState == NavigationManager.CurrentRoomBank.ControllerShortcuts ||
                        newRoomState == NavigationManager.CurrentRoomBank.ControllerShortcutsSelect)
                    {
                        Console.WriteLine($"Minimizing due to navigation to {newRoomState}");
                        WindowState = WindowState.Minimized;
                        // Clearing the flag here means a later room change minimises again only
                        // after another Deactivated.
                        _isDeactivated = false;
                    }
                }
            }

            // Subscribe using the named method or delegate
            NavigationManager.RoomStateChanged += RoomChangedHandler;

            Activated += (s, e) =>
            {
                _isDeactivated = false;
                IsWindowActive = true;
                Console.WriteLine("Window Activated: _isDeactivated set to false, IsWindowActive set to true");
            };

            Deactivated += (s, e) =>
            {
                // Focus state is recorded before the early returns so IsWindowActive stays
                // accurate even when minimising is skipped.
                _isDeactivated = true;
                IsWindowActive = false;
                if (SuppressAutoMinimize)
                {
                    Console.WriteLine("Auto-minimize suppressed due to active dialog.");
                    return;
                }
                // The Students and adminPortal rooms never auto-minimise on focus loss.
                if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Students ||
                NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.adminPortal)
                {
                    return;
                }
                if (!wasMaximizedByGamepad)
                {
                    if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Tools_Use ||
                        NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ControllerShortcuts ||
                        NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ControllerShortcutsSelect)
                    {
                        WindowState = WindowState.Minimized;
                    }
                }
            };

            SizeChanged += (object? sender, SizeChangedEventArgs e) =>
            {
                // Resizing applies only in Normal state. The client size is truncated to whole
                // units before it is passed on.
                if (WindowState == WindowState.Normal)
                {
                    if (VisualRoot is Window window)
                    {
                        int w = (int)window.ClientSize.Width;
                        int h = (int)window.ClientSize.Height;

                        MainWindow.Instance?.ResizeHostView(w, h);
                    }
                }
            };
        }


        /// <summary>
        /// Waits 50 ms, then activates the window. As async void, callers cannot await it.
        /// </summary>
        private async void SetVolumeLevel()
        {
            await Task.Delay(50);
            base.Activate();
        }


    }
}
