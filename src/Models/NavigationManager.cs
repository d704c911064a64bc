/*
 * Keeps the app's single navigation state: which screen ("room") is shown in the host view's
 * content control, a back stack of earlier (room, view) pairs, and a counter that blocks
 * navigation while an animation runs. Forward moves go through NavigateViews, which either slides
 * the new view in with SlideToViewAsync or swaps it on the UI thread. Both record the outgoing
 * view on the stack and set CurrentRoomState with its change event suppressed. NavigateBackAsync
 * pops that stack, skips intro slides, and may minimize a window that a gamepad maximized.
 * ShowOrRun and the paywall helpers route first visits through a SlideView and gate paid screens
 * on the user's role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using eldaTor.Views;

namespace eldaTor.Models
{
    public static class NavigationManager
    {
        /// <summary>
        /// Depth of nested BeginNavBlock calls; navigation is refused while it is above zero. It is
        /// changed with Interlocked so only the call that moves it from 0 to 1, or back to 0,
        /// toggles hit testing.
        /// </summary>
        private static int _navBlockCount = 0;
        /// <summary>
        /// Set around each internal assignment of CurrentRoomState so RoomStateChanged is not
        /// raised; every assignment in this class sets it first and clears it afterwards.
        /// </summary>
        private static bool _suppressRoomEvent = false;
        /// <summary>
        /// Raised with a null sender and the new room as its argument.
        /// </summary>
        public static event EventHandler<CurrentRoomBank> RoomStateChanged;
        /// <summary>
        /// Screen identifiers, also used as text: NavigateBackAsync treats any name ending in
        /// "Slide" as an intro slide to skip, and ShowOrRun uses the name as the key into
        /// SlideViewedFlags, so renaming a member changes both behaviours.
        /// </summary>
        public enum CurrentRoomBank
        {
            MainMenu,
            Tools_Use,
            bellTool,
            timerTool,
            sticksTool,
            coinTool,
            notesTool,
            groupsTool,
            talliesTool,
            heartsTool,
            noiseMeterTool,
            musicBoxTool,
            timeLostTool,
            displayTool,
            displayImagesToggle,
            attendanceList,
            Features,
            RoutinesList,
            RoutinesCreate,
            Notes,
            Settings,
            AppSettings,
            appConfig,
            ToolSettings,
            Classes,
            Students,
            UnwantedClasses,
            UnwantedGroups,
            UnwantedStudentList,
            ControllerShortcuts,
            ControllerShortcutsSelect,
            ControllerToolSelect,
            bellSettings,
            timerSettings,
            sticksSettings,
            coinSettings,
            notesSettings,
            groupsSettings,
            talliesSettings,
            heartsSettings,
            noiseMeterSettings,
            musicBoxSettings,
            timeLostSettings,
            displaySettings,
            bellConifg,
            timerConfig,
            sticksConfig,
            coinConfig,
            notesConfig,
            groupsConfig,
            talliesConfig,
            heartsConfig,
            noiseMeterConfig,
            musicBoxConfig,
            timeLostConfig,
            displayConfig,
            adminPortal,
            Info,
            GoogleClassroomImportClasses,
            Login,
            Payments,
            Slides,
            Guides,
            BehaviorHallPassLogs,
            BehaviorData,
            HallPassData,
            HallPassLookup,
            BellSlide,
            ClassesSlide,
            CoinSlide,
            DisplaysSlide,
            GroupsSlide,
            HeartsSlide,
            MusicBoxSlide,
            NoiseMeterSlide,
            NotesFeatureSlide,
            NotesSlide,
            RoutinesSlide,
            ShortcutSlide,
            SticksSlide,
            TalliesSlide,
            TimeLostSlide,
            TimerSlide,
            CSlides,
            IntroSlides,
            FetchUpdate,
            ShortcutOptions,
            KeyboardShortcuts,
            WatchShortcuts,
            SmartPhoneShortcuts,
            ShutterShortcuts,
            ShutterWait,
            UserAccount,
            VoiceControl,
            SeatingChartOptions,
            Layouts,
            SeatingChartsEditor,
            SeatingChartsList,
            UnwantedSeatingGroups,
            UnwantedSeatingStudents,
            WantedSeatingStudents,
            WantedSeatingGroups,
            StudentZonePreferences,
            SeatingSlides,
            SeatingSlide,
            WatchSlide,
            transitionsConfig,
            TransitionsSettings,
            transitionsTool,
            BrainBreakSettings,
            brainBreakTool,
            brainBreakConfig,
            movementTool,
            iPhoneShortcuts,
            TransitionTool,
            BrainBreaksTool,
            mindfulnessTool,
            TransitionSlide,
            BrainBreaksSlide,
            iPhoneSlide,
            displayScreenTool,
            screenDisplaySettings,
            screenDisplayConfig,
            ComingFromSlide,
            HowToSyncSlide,
            ClapShortcuts,
            ClassroomDisplaySettings,
            HallPassSettings,
            hallPassConfig,
            aiTool,
            aiSettings,
            aiConfig,
            AISettings,
            AISlide,
            AiSlide,
            HallpassSlide,
            SeatingChartStudentPicker,
        }
        private static CurrentRoomBank _currentRoomState;
        public static CurrentRoomBank CurrentRoomState
        {
            get => _currentRoomState;
            set
            {
                // Setting the same value does nothing, so a repeat changes neither
                // PreviousRoomState nor raises the event.
                if (_currentRoomState != value)
                {
                    // The room being left is recorded before the new one is stored.
                    PreviousRoomState = _currentRoomState;
                    _currentRoomState = value;

                    if (!_suppressRoomEvent)
                        RoomStateChanged?.Invoke(null, _currentRoomState);
                }
            }
        }
        public static CurrentRoomBank PreviousRoomState { get; set; }


        public static UserControl PreviousRoomType { get; set; }
        public static string SelectedSetting { get; set; }
        public static RoutinesManager.CreatedWeeklyRoutine SelectedRoutine { get; set; }
        public static bool isToolUse { get; set; } = false;
        /// <summary>
        /// Last view this class placed. GetCurrentView returns it when the host's content yields no
        /// UserControl, as during a backward slide whose top layer is an image.
        /// </summary>
        private static UserControl _currentViewFallback;
        /// <summary>
        /// Back history. Each entry pairs the room that was active with the view shown at the
        /// moment of leaving; FadeToViewAsync can push a null view when the host was empty.
        /// </summary>
        private static readonly Stack<(CurrentRoomBank State, UserControl View)> _navigationStack = new Stack<(CurrentRoomBank State, UserControl View)>();
        
        /// <summary>
        /// Host whose ViewContentControl shows every screen. The instant paths dereference it
        /// without a null check, so it must be set before navigating.
        /// </summary>
        public static HostView MainViewInstance { get; set; }
        
        public static bool IsNavigationBlocked => _navBlockCount > 0;
        
        public static void BeginNavBlock()
        {
            // Only the first nested begin disables hit testing on the content host, so clicks
            // cannot land on half-swapped views.
            if (Interlocked.Increment(ref _navBlockCount) == 1)
            {
                if (MainViewInstance?.ViewContentControl is InputElement ie)
                    ie.IsHitTestVisible = false;
            }
        }
        
        public static void EndNavBlock()
        {
            // Calls must pair with BeginNavBlock; input comes back only when the count drops back
            // to zero.
            if (Interlocked.Decrement(ref _navBlockCount) == 0)
            {
                if (MainViewInstance?.ViewContentControl is InputElement ie)
                    ie.IsHitTestVisible = true;
            }
        }
        /// <summary>
        /// Entry point for forward navigation. While a block is active the call is dropped
        /// entirely, so a click during an animation does nothing.
        /// </summary>
        public static void NavigateViews(UserControl view, CurrentRoomBank newState, bool useTransition = true, bool addToBackStack = true)
        {
            if (IsNavigationBlocked) return;

            // Display screens are never pushed, so Back from a later screen skips over them.
            if (newState == CurrentRoomBank.displayScreenTool || view is DisplayClockRoutinesView)
            {
                addToBackStack = false; 
            }
            UserControl currentView = GetCurrentView();
            // Going to the main menu while it is already shown is ignored, avoiding a duplicate
            // history entry and animation.
            if (newState == CurrentRoomBank.MainMenu || view is MainMenuView)
            {
                if (currentView is MainMenuView) return; 
            }

            if (useTransition)
            {
                // Not awaited. The slide starts the nav block synchronously before its first
                // await, so later calls in the same turn are refused unless it falls back to an
                // instant swap.
                _ = SlideToViewAsync(view, newState, true, 225, addToBackStack);
            }
            else
            {
                // State and history change now, while the visible swap is posted at Render
                // priority; the view is detached inside the post so it can take its new parent.
                PushCurrentAndEnterRoom(newState, addToBackStack);
                _currentViewFallback = view;

                Dispatcher.UIThread.Post(() => {
                    ForceDetach(view);
                    MainViewInstance.ViewContentControl.Content = view;
                    _currentViewFallback = view;
                }, DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Pops history until an entry can be shown. With a transition it returns straight after
        /// the slide; otherwise, and when the stack runs out, it goes on to the window handling
        /// below.
        /// </summary>
        public static async Task NavigateBackAsync(bool useTransition = true)
        {
            if (IsNavigationBlocked) return;

            while (_navigationStack.Count > 0)
            {
                var (prevState, prevView) = _navigationStack.Pop();
                // Intro slides and the shutter wait screen are discarded, not revisited. Example:
                // stack top TimerSlide, then Classes; TimerSlide ends with "Slide" and is dropped,
                // and Classes is shown.
                bool isSlide = prevState.ToString().EndsWith("Slide", StringComparison.Ordinal) ||
                               prevState == CurrentRoomBank.CSlides || prevState == CurrentRoomBank.IntroSlides;
                if (isSlide || prevView is ShutterWaitView)
                    continue;

                // A timer view whose timer is not running is also dropped; any other view, or a
                // running timer, becomes the target.
                if (!(prevView is TimerView tv) || tv.IsTimeRunning)
                {
                    if (useTransition)
                    {
                        // isForward is false, so nothing is pushed and the popped entry leaves
                        // history.
                        await SlideToViewAsync(prevView, prevState, isForward: false);
                        return;
                    }
                    else
                    {
                        // Instant path: the room is set without the event and the view is moved
                        // straight into the host.
                        _suppressRoomEvent = true;
                        CurrentRoomState = prevState;
                        ForceDetach(prevView);
                        MainViewInstance.ViewContentControl.Content = prevView;
                        _currentViewFallback = prevView;
                        _suppressRoomEvent = false;
                    }
                    break;
                }
            }

            bool isRunningTimer = false;
            // A running timer on screen leaves the window as it is.
            if (MainViewInstance.ViewContentControl.Content is TimerView timer) isRunningTimer = timer.IsTimeRunning;

            // When a gamepad maximized the window, Back minimizes it again, except on the display
            // screen tool, where the flag is kept and nothing else happens.
            if (GamepadManager.IsWindowMaximizedByGamepad && !isRunningTimer)
            {
                if (CurrentRoomState == NavigationManager.CurrentRoomBank.displayScreenTool)
                {
                    GamepadManager.IsWindowMaximizedByGamepad = true;
                    return;
                }

                if (OSHelper.IsWindows)
                {
                    if (eldaTor.Views.MainWindow.Instance != null)
                    {
                        eldaTor.Views.MainWindow.Instance.WindowState = Avalonia.Controls.WindowState.Minimized;
                        GamepadManager.IsWindowMaximizedByGamepad = false;
                    }
                }
                else if (OSHelper.IsMacOS && eldaTor.Views.MainWindow.Instance != null)
                {
                    // On macOS the minimize waits 50 ms before being applied.
                    await Task.Delay(50);
                    eldaTor.Views.MainWindow.Instance.WindowState = Avalonia.Controls.WindowState.Minimized;
                    GamepadManager.IsWindowMaximizedByGamepad = false;
                }
            }
        }
        /// <summary>
        /// Shows the intro slide for slideRoom on the first visit, else goes straight to nextView.
        /// A missing key counts as unseen.
        /// </summary>
        public static void ShowOrRun(
            CurrentRoomBank slideRoom,
            UserControl nextView,
            CurrentRoomBank nextRoomState,
            bool useTransition = true)
        {
            string key = slideRoom.ToString();
            if (UserLocalData.SlideViewedFlags.TryGetValue(key, out bool alreadySeen)
                && alreadySeen)
            {
                NavigateViews(nextView, nextRoomState, useTransition, addToBackStack: true);
            }
            else
            {
                // The SlideView is entered under the slide's own room; when that room is one of
                // the slide rooms, NavigateBackAsync later skips this entry.
                NavigateViews(
                    new SlideView(slideRoom, nextView, nextRoomState),
                    slideRoom,
                    useTransition,
                    addToBackStack: true);
            }
        }

        /// <summary>
        /// As ShowOrRun, but a returning user reaches nextView only if the role check passes or
        /// ad-based premium access has not yet expired.
        /// </summary>
        public static void ShowOrRunWithPaywall(
            CurrentRoomBank slideRoom,
            UserControl nextView,
            CurrentRoomBank nextRoomState,
            bool useTransition = true)
        {
            string key = slideRoom.ToString();
            if (UserLocalData.SlideViewedFlags.TryGetValue(key, out bool alreadySeen) && alreadySeen)
            {
                // IsRoleActiveOrTransition runs first and has side effects: for role "None" it
                // starts navigation to payment or login before the expiry is checked.
                if (!NavigationManager.IsRoleActiveOrTransition() && UserLocalData.AdPremiumAccessExpiration <= DateTime.UtcNow)
                    return;

                NavigateViews(nextView, nextRoomState, useTransition, addToBackStack: true);
            }
            else
            {
                // First visit: the slide also receives a callback that navigates to nextView with
                // the same settings.
                NavigateViews(
                    new SlideView(slideRoom, nextView, nextRoomState, () => NavigateViews(nextView, nextRoomState, useTransition, addToBackStack: true)),
                    slideRoom,
                    useTransition,
                    addToBackStack: true);
            }
        }

        /// <summary>
        /// Placeholder view that applies the paywall check when it is attached to the visual tree
        /// and, when the check passes, slides on to the target view.
        /// </summary>
        public class DeferredPaywallView : UserControl
        {
            private readonly UserControl _targetView;
            private readonly CurrentRoomBank _targetState;

            public DeferredPaywallView(UserControl targetView, CurrentRoomBank targetState)
            {
                _targetView = targetView;
                _targetState = targetState;
                // The handler stays subscribed, so the check and navigation run on every attach,
                // not only the first.
                AttachedToVisualTree += OnAttached;
            }

            private void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
            {
                if (!NavigationManager.IsRoleActiveOrTransition() && UserLocalData.AdPremiumAccessExpiration <= DateTime.UtcNow)
                    return;

                NavigationManager.NavigateViews(_targetView, _targetState, true, true);
            }
        }

        /// <summary>
        /// Reads the top of history without removing it; null when the stack is empty.
        /// </summary>
        public static (CurrentRoomBank State, UserControl View)? PeekNavigationStack()
        {
            if (_navigationStack.Count > 0)
                return _navigationStack.Peek();
            return null;
        }
        /// <summary>
        /// Resolves the real screen behind the host's content, which after a slide is a Grid
        /// wrapper rather than the view itself.
        /// </summary>
        public static UserControl GetCurrentView()
        {
            var content = MainViewInstance?.ViewContentControl.Content;
            // Example: after a forward slide the content is a Grid whose last child is a Border
            // holding the new view, which is returned; during a backward slide the last child
            // holds an Image, so the fallback is used.
            var uc = content as UserControl ?? UnwrapUserControl(content);
            return uc ?? _currentViewFallback;
        }
        public static DisplayView GetDisplayView() => MainViewInstance?.ViewContentControl.Content as DisplayView;
        public static bool showAdsOption = true;
        /// <summary>
        /// Returns false for the role "None" and, as a side effect, sends a logged-in user to
        /// payments and anyone else to login; any other role string returns true with no
        /// navigation.
        /// </summary>
        public static bool IsRoleActiveOrTransition()
        {
            if (UserLocalData.CurrentUserRole == "None")
            {
                if (Services.FirebaseAuthService.IsUserLoggedIn)
                {
                    showAdsOption = true;
                    NavigateViews(new PaymentView(), CurrentRoomBank.Payments);
                }
                else
                {
                    NavigateViews(new UserLoginView(), CurrentRoomBank.Login);
                }
                return false;
            }

            return true;
        }
        /// <summary>
        /// Recursively finds a UserControl through Border, Panel and ContentControl wrappers. For a
        /// panel only the last child is followed, which in the slide container is the top layer.
        /// UserControl is tested before ContentControl so a view returns itself.
        /// </summary>
        private static UserControl UnwrapUserControl(object content)
        {
            if (content == null) return null;
            if (content is UserControl uc) return uc;

            if (content is Border border) return UnwrapUserControl(border.Child);
            if (content is Panel p)
            {
                var last = p.Children.LastOrDefault();
                if (last != null) return UnwrapUserControl(last);
                return null;
            }
            if (content is ContentControl cc) return UnwrapUserControl(cc.Content);
            return null;
        }

        /// <summary>
        /// Slides nextView in over a snapshot of the current content, holding the nav block for the
        /// whole run. Forward, the new view enters from the right while the old image drifts a
        /// third of the width left; backward, the old image leaves to the right as the new view
        /// returns from the left.
        /// </summary>
        public static async Task SlideToViewAsync(UserControl nextView, CurrentRoomBank nextState, bool isForward, int durationMs = 225, bool addToBackStack = true)
        {
            var host = MainViewInstance?.ViewContentControl;
            if (host == null) return;
            BeginNavBlock();

            try
            {
                var prevContent = host.Content as Control;
                var prevUserView = UnwrapUserControl(prevContent);

                // An empty host, or a failed snapshot below, falls back to an instant swap; only
                // forward moves can push history.
                if (prevContent == null)
                {
                    SwapViewInstant(nextView, nextState, isForward && addToBackStack);
                    return;
                }

                Avalonia.Media.IImage prevSnap = null;
                try { prevSnap = SnapshotControl(prevContent); } catch { }

                if (prevSnap == null)
                {
                    SwapViewInstant(nextView, nextState, isForward && addToBackStack);
                    return;
                }

                // The old screen is shown as a static image, so its live view is free to be pushed
                // to history and reused.
                var prevHost = new Avalonia.Controls.Border { Background = Avalonia.Media.Brushes.White };
                prevHost.Child = new Avalonia.Controls.Image { Source = prevSnap, Stretch = Avalonia.Media.Stretch.Fill, IsHitTestVisible = false };

                // The incoming view may still sit in an earlier wrapper and must be detached
                // before the new Border can hold it.
                ForceDetach(nextView);
                var nextHost = new Avalonia.Controls.Border { Background = Avalonia.Media.Brushes.White };
                nextHost.Child = nextView;

                var container     = new Avalonia.Controls.Grid();
                double w = host.Bounds.Width;
                // A host that has not been measured yet gets an assumed width of 800.
                if (w <= 0) w = 800;

                var prevTransform = new Avalonia.Media.TranslateTransform();
                var nextTransform = new Avalonia.Media.TranslateTransform();
                // prevTransform moves nextHost and nextTransform moves prevHost; the frame loop
                // below depends on this pairing.
                nextHost.RenderTransform = prevTransform;
                prevHost.RenderTransform = nextTransform;

                // Child order sets stacking, with the later child on top: forward, the new view
                // covers the old image; backward, the old image covers the new view.
                if (isForward){
                    container.Children.Add(prevHost); container.Children.Add(nextHost);
                    nextTransform.X = 0; prevTransform.X = w;
                }else{
                    container.Children.Add(nextHost); container.Children.Add(prevHost);
                    nextTransform.X = 0; prevTransform.X = -w / 3;
                }

                // The push happens before the room changes, so the entry records the room being
                // left.
                if (isForward && addToBackStack && prevUserView != null)
                    _navigationStack.Push((CurrentRoomState, prevUserView));

                _suppressRoomEvent = true;
                CurrentRoomState = nextState;
                _suppressRoomEvent = false;

                // Swapping in the container attaches nextView; the empty Render-priority invoke
                // then lets layout and render run before the first frame moves anything.
                host.Content = container;
                _currentViewFallback = nextView;

                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

                // Example: 225 ms / 60 frames gives 3 ms by integer division, so each step waits
                // about 3 ms and the real total depends on Task.Delay's resolution.
                const int frames = 60; int frameMs = durationMs/frames;
                for (int i = 1; i <= frames; i++)
                {
                    double t = i / (double)frames;
                    // Ease-out curve. At frame 30, t = 0.5 and eased ≈ 0.707; going forward with w
                    // = 800, the new view sits at 800 × 0.293 ≈ 234 and the old image at −266.7 ×
                    // 0.707 ≈ −189.
                    double eased = Math.Sin((t * Math.PI) / 2);

                    if (isForward)
                    {
                        prevTransform.X =  w * (1 - eased);
                        nextTransform.X = -(w / 3) * eased;
                    }
                    else
                    {
                        nextTransform.X = w * eased;
                        prevTransform.X = -w / 3 * (1 - eased);
                    }
                    await Task.Delay(frameMs);
                }

                // Only the image layer is removed. The Grid stays as the host's content with
                // nextHost holding the new view, which is why GetCurrentView and ForceDetach
                // unwrap wrappers. Resetting prevTransform puts nextHost exactly at 0.
                container.Children.Remove(prevHost);
                prevHost.Child = null;
                prevTransform.X = 0;
            }
            catch (Exception ex)
            {
                // A failure mid-animation still ends on nextView through an instant swap that
                // pushes no history; finally releases the block, including after the early returns
                // above.
                Console.WriteLine($"Slide crash prevented: {ex.Message}");
                SwapViewInstant(nextView, nextState, false);
            }
            finally
            {
                EndNavBlock();
            }
        }

        /// <summary>
        /// Removes a control from whichever supported wrapper holds it so it can take a new parent;
        /// any other parent type is left alone.
        /// </summary>
        private static void ForceDetach(Avalonia.Controls.Control control)
        {
            if (control == null || control.Parent == null) return;
            if (control.Parent is Avalonia.Controls.Border b) b.Child = null;
            else if (control.Parent is Avalonia.Controls.Panel p) p.Children.Remove(control);
            else if (control.Parent is Avalonia.Controls.ContentControl cc) cc.Content = null;
            else if (control.Parent is Avalonia.Controls.Decorator d) d.Child = null;
        }

        /// <summary>
        /// Pushes the shown view to history when asked, then sets the room without raising its
        /// event. The host may be holding an animation container, so the real view is unwrapped
        /// before it is pushed.
        /// </summary>
        private static void PushCurrentAndEnterRoom(CurrentRoomBank newState, bool addToBackStack)
        {
            var prevContent = MainViewInstance.ViewContentControl.Content;
            var prevUser = prevContent as UserControl ?? UnwrapUserControl(prevContent);
            if (addToBackStack && prevUser != null)
                _navigationStack.Push((CurrentRoomState, prevUser));

            _suppressRoomEvent = true;
            CurrentRoomState = newState;
            _suppressRoomEvent = false;
        }

        /// <summary>
        /// Shows the view at once, without checking the nav block, for use by an animation that
        /// already holds it.
        /// </summary>
        private static void SwapViewInstant(UserControl view, CurrentRoomBank newState, bool addToBackStack)
        {
            PushCurrentAndEnterRoom(newState, addToBackStack);
            // Detaching first lets a view still inside an old slide container become direct
            // content.
            ForceDetach(view);
            MainViewInstance.ViewContentControl.Content = view;
            _currentViewFallback = view;
        }

        /// <summary>
        /// Cross-fades from a snapshot of the current content to nextView, holding the nav block.
        /// It waits preWaitMs before changing anything, then places nextView under the fading
        /// image.
        /// </summary>
        public static async Task FadeToViewAsync(Avalonia.Controls.UserControl nextView, CurrentRoomBank nextState, int durationMs = 450, int preWaitMs = 60, bool addToBackStack = true)
        {
            var host = MainViewInstance?.ViewContentControl; if (host == null) return;
            BeginNavBlock();

            // Same rule as NavigateViews: display screens are kept out of history.
            if (nextState == CurrentRoomBank.displayScreenTool || nextView is DisplayClockRoutinesView)
                addToBackStack = false;

            try
            {
                var prevContent = host.Content as Control;
                if (prevContent == null)
                {
                    // With nothing shown, history gets an entry whose view is null.
                    if (addToBackStack)
                        _navigationStack.Push((CurrentRoomState, null));

                    _suppressRoomEvent = true;
                    CurrentRoomState = nextState;
                    _suppressRoomEvent = false;
                    _currentViewFallback = nextView;
                    host.Content = nextView;
                    return;
                }
                // Until the swap, the fallback points at the view still on screen.
                _currentViewFallback = UnwrapUserControl(prevContent);

                Avalonia.Media.IImage prevSnap = null;
                try { prevSnap = SnapshotControl(prevContent); } catch { }

                if (prevSnap == null) {
                    SwapViewInstant(nextView, nextState, addToBackStack);
                    return;
                }

                var prevImage = new Avalonia.Controls.Image { Source = prevSnap, Stretch = Avalonia.Media.Stretch.Fill, Opacity = 1.0, IsHitTestVisible = false };
                var container = new Avalonia.Controls.Grid();
                container.Children.Add(prevImage);

                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
                await Task.Delay(preWaitMs);

                var prevUserView = UnwrapUserControl(prevContent);
                if (addToBackStack)
                    _navigationStack.Push((CurrentRoomState, prevUserView));

                _suppressRoomEvent = true;
                CurrentRoomState = nextState;
                _suppressRoomEvent = false;

                host.Content = container;
                // Inserted at index 0 so it lies under the image while the image's opacity falls.
                container.Children.Insert(0, nextView);

                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
                await Task.Delay(16);

                const int frames = 24;

                // Example: 450 ms / 24 gives 18 ms per step over 25 steps (i from 0 to 24), with
                // opacity going 1.0, 0.958 … 0; a very short duration is clamped to 1 ms per step.
                for (int i = 0; i <= frames; i++)
                {
                    double t = (double)i / frames;
                    prevImage.Opacity = 1.0 - t;
                    await Task.Delay(Math.Max(1, durationMs / frames));
                }

                // Both children are removed so nextView has no parent and can become the host's
                // direct content; unlike the slide, no wrapper remains.
                container.Children.Remove(prevImage);
                container.Children.Remove(nextView);
                host.Content = nextView;
                _currentViewFallback = nextView;
            }
            catch (Exception ex)
            {
                // Failures are only logged; the block is still released in finally.
                Console.WriteLine($"FadeToViewAsync crash prevented: {ex}");
            }
            finally
            {
                EndNavBlock();
            }
        }

        /// <summary>
        /// Renders the control into a bitmap of its bounds rounded up, at least 1 × 1 (bounds of
        /// 800.4 × 0 give 801 × 1), using bounds unscaled as the pixel size. Callers treat any
        /// exception as having no snapshot.
        /// </summary>
        private static Avalonia.Media.IImage SnapshotControl(Avalonia.Controls.Control control)
        {
            var b = control.Bounds;
            int pxW = Math.Max(1, (int)Math.Ceiling(b.Width));
            int pxH = Math.Max(1, (int)Math.Ceiling(b.Height));
            var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(pxW, pxH));
            rtb.Render(control);
            return rtb;
        }
    }
}
