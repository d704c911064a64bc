/*
 * Turns input from the first connected SDL game controller into app shortcuts, navigation and
 * simulated key presses. Start sets up SDL and launches GamepadLoop on a background task, which
 * polls device events and button and stick state every 30 ms. Each frame compares button flags
 * with the previous frame, so a press or release is handled once. Presses go through
 * ResolveShortcutForButton and a role check, then NavigateBasedOnShortcut runs on the Avalonia UI
 * thread to switch tools or call the current view's ClickAction. The Timer shortcut also starts a
 * hold ramp, and the release of its button stops it.
 */
using System;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using eldaTor.Models;
using eldaTor.Services;
using CommunityToolkit.Mvvm.Messaging;
using SDL2;
using Avalonia.Controls;
using System.Runtime.InteropServices;
using System.Reflection;


namespace eldaTor;

public static class GamepadManager
{

    /// <summary>
    /// Each button has its own bit so a whole frame of held buttons fits in one value, and pressed
    /// and released sets can be found with bitwise operations.
    /// </summary>
    [Flags]
    private enum GamepadButtonFlags
    {
        None = 0,
        DPadUp = 1 << 0,
        DPadDown = 1 << 1,
        DPadLeft = 1 << 2,
        DPadRight = 1 << 3,
        Start = 1 << 4,
        Back = 1 << 5,
        LeftShoulder = 1 << 6,
        RightShoulder = 1 << 7,
        A = 1 << 8,
        B = 1 << 9,
        X = 1 << 10,
        Y = 1 << 11
    }

    /// <summary>
    /// The last press time of each shortcut, used only when double-press mode is on. An entry
    /// exists only between a first press and the press that follows it.
    /// </summary>
    private static Dictionary<ShortcutsManager.ShortcutOptions, DateTime> _lastPressTimes = new Dictionary<ShortcutsManager.ShortcutOptions, DateTime>();
    private static TimeSpan _doublePressThreshold = TimeSpan.FromMilliseconds(500); // 500ms window

    /// <summary>
    /// Read by GamepadLoop on each pass. Clearing it in Stop ends the loop after its current 30 ms
    /// wait.
    /// </summary>
    private static bool _isRunning = true;
    /// <summary>
    /// The one open controller, or IntPtr.Zero when none is open. OpenFirstController and
    /// CloseController are the only methods here that change it.
    /// </summary>
    private static IntPtr _sdlController = IntPtr.Zero;
    /// <summary>
    /// Compared with stick deflection, whose axes come from SDL as 16-bit values from -32768 to
    /// 32767. About a quarter of full travel counts as no input.
    /// </summary>
    private const float DEAD_ZONE = 8000f;

    // Tracks button combo per-frame to fire events only once
    private static GamepadButtonFlags _previousButtons = GamepadButtonFlags.None;
    /// <summary>
    /// Latch for each stick: true while the stick is outside the dead zone after it has fired, so
    /// one push gives one direction. It fires again only after the stick returns inside the dead
    /// zone.
    /// </summary>
    private static bool leftStickInputTriggered = false;
    private static bool rightStickInputTriggered = false;
    /// <summary>
    /// The token source of the running timer hold ramp, or null when none runs.
    /// </summary>
    private static CancellationTokenSource? _timerHoldCts;
    /// <summary>
    /// Interval between ramp steps. Each step adds 300 seconds to the preset passed to the timer
    /// view.
    /// </summary>
    private static readonly TimeSpan TimerHoldStep = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Raised just before a gamepad shortcut switches to another tool, and by TriggerGamepadEvent.
    /// </summary>
    public static event Action GamepadTriggered;
    /// <summary>
    /// Set to true before any button shortcut is dispatched and by several tool cases in
    /// NavigateBasedOnShortcut.
    /// </summary>
    public static bool IsGamepadTriggered = false;

    public static bool IsWindowMaximizedByGamepad = false;
    
    /// <summary>
    /// Lets other code raise GamepadTriggered the same way a gamepad navigation does.
    /// </summary>
    public static void TriggerGamepadEvent(){ GamepadTriggered?.Invoke(); }
    
    // The bindings import "SDL2", a name Linux knows the library by as libSDL2-2.0.so.0.
    static GamepadManager()
    {
        // Returning IntPtr.Zero leaves the import to .NET's default lookup. That happens for any
        // other library name, and when the Linux file is not found, as on other platforms.
        NativeLibrary.SetDllImportResolver(typeof(SDL).Assembly, (name, assembly, path) =>
            name == "SDL2" && NativeLibrary.TryLoad("libSDL2-2.0.so.0", out var handle) ? handle : IntPtr.Zero);
    }

    public static void Start()
    {
        // If init fails, or SDL is not installed, no loop starts and no controller input is ever
        // read.
        try
        {
            // Only the game controller subsystem is started. A nonzero result is SDL's failure
            // code.
            if (SDL.SDL_Init(SDL.SDL_INIT_GAMECONTROLLER) != 0)
            {
                Console.WriteLine("SDL_Init Error: " + SDL.SDL_GetError());
                return;
            }
        }
        catch (DllNotFoundException ex)
        {
            Console.WriteLine("SDL not found: " + ex.Message);
            return;
        }

        Console.WriteLine("SDL Initialized Successfully!");
        // Not awaited: Start returns at once while the loop runs on a thread pool thread. From
        // here on, all SDL calls in this class come from that loop.
        Task.Run(GamepadLoop);
    }

    private static async Task GamepadLoop()
    {
        while (_isRunning)
        {
            // Drains every queued SDL event before reading state. Only controller add and remove
            // events matter; all others are discarded.
            while (SDL.SDL_PollEvent(out var e) != 0)
            {
                switch (e.type)
                {
                    case SDL.SDL_EventType.SDL_CONTROLLERDEVICEADDED:
                        // Does nothing if a controller is already open, so a second controller
                        // plugged in is ignored.
                        OpenFirstController();
                        break;

                    case SDL.SDL_EventType.SDL_CONTROLLERDEVICEREMOVED:
                        // Closes the open controller on any removal event, whichever device left.
                        // A controller is opened again only on the next add event.
                        CloseController();
                        break;
                }
            }

            if (_sdlController != IntPtr.Zero)
                ReadGamepadState();

            // Sets the polling rate, about 33 reads a second. A press shorter than one interval
            // may be missed.
            await Task.Delay(30);
        }

        // Reached only after Stop clears _isRunning, so the handle is released and SDL shut down
        // from the loop's own thread.
        CloseController();
        SDL.SDL_Quit();
    }

    public static void Stop()
    {
        _isRunning = false;
        // SDL is shut down here at once and again when the loop ends.
        SDL.SDL_Quit();
    }

    // ---------------------------------------------------
    // INPUT HANDLING
    // ---------------------------------------------------
    private static Task HandleGamepadReleaseAsync(
    GamepadButtonFlags button)
    {
        // Only the button whose shortcut is Timer reacts to release; it ends the hold ramp.
        // Releases of every other button do nothing.
        if (ResolveShortcutForButton(button) == ShortcutsManager.ShortcutOptions.Timer)
            StopTimerHoldRamp();
        return Task.CompletedTask;
    }

    private static ShortcutsManager.ShortcutOptions ResolveShortcutForButton(
    GamepadButtonFlags button)
    {
        // Reads the shortcut settings at each call, so changes in ShortcutsManager apply to the
        // next press. DPadUp resolves to DownShortcut and DPadDown to UpShortcut. Start always
        // yields None.
        return button switch
        {
            GamepadButtonFlags.DPadUp => ShortcutsManager.DownShortcut,
            GamepadButtonFlags.DPadDown => ShortcutsManager.UpShortcut,
            GamepadButtonFlags.DPadLeft => ShortcutsManager.LeftShortcut,
            GamepadButtonFlags.DPadRight => ShortcutsManager.RightShortcut,
            GamepadButtonFlags.A => ShortcutsManager.AShortcut,
            GamepadButtonFlags.B => ShortcutsManager.BShortcut,
            GamepadButtonFlags.X => ShortcutsManager.XShortcut,
            GamepadButtonFlags.Y => ShortcutsManager.YShortcut,
            GamepadButtonFlags.LeftShoulder => ShortcutsManager.LShortcut,
            GamepadButtonFlags.RightShoulder => ShortcutsManager.RShortcut,
            GamepadButtonFlags.Back => ShortcutsManager.SelectShortcut,
            GamepadButtonFlags.Start => ShortcutsManager.ShortcutOptions.None,
            _ => ShortcutsManager.ShortcutOptions.None,
        };
    }

    private static void OpenFirstController()
    {
        // Keeps the existing controller; only one is ever held.
        if (_sdlController != IntPtr.Zero) return;

        int joystickCount = SDL.SDL_NumJoysticks();
        // SDL counts all joysticks, but only those it recognizes as game controllers are opened.
        // The loop stops at the first one that opens successfully.
        for (int i = 0; i < joystickCount; i++)
        {
            if (SDL.SDL_IsGameController(i) == SDL.SDL_bool.SDL_TRUE)
            {
                _sdlController = SDL.SDL_GameControllerOpen(i);
                if (_sdlController != IntPtr.Zero)
                    break;
            }
        }
    }

    private static void CloseController()
    {
        if (_sdlController != IntPtr.Zero)
        {
            SDL.SDL_GameControllerClose(_sdlController);
            // Cleared so that ReadGamepadState is skipped and OpenFirstController can take the
            // next controller that is added.
            _sdlController = IntPtr.Zero;
        }
    }

    private static void ReadGamepadState()
    {
        GamepadButtonFlags current = GetCurrentButtonFlags(_sdlController);

        // Edge detection. Example: previous A, current A|B gives pressed B and released None. Next
        // frame, current B gives pressed None and released A.
        GamepadButtonFlags pressed = current & ~_previousButtons;
        GamepadButtonFlags released = _previousButtons & ~current;

        if (pressed != GamepadButtonFlags.None)
            DispatchButtons(pressed, HandleGamepadInputAsync);

        if (released != GamepadButtonFlags.None)
            DispatchButtons(released, HandleGamepadReleaseAsync);

        var lx = SDL.SDL_GameControllerGetAxis(_sdlController, SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTX);
        var ly = SDL.SDL_GameControllerGetAxis(_sdlController, SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTY);
        // Both sticks are read every frame, and each has its own latch, so either stick can fire
        // once per push.
        HandleStickInput(lx, ly, ref leftStickInputTriggered);

        var rx = SDL.SDL_GameControllerGetAxis(_sdlController, SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_RIGHTX);
        var ry = SDL.SDL_GameControllerGetAxis(_sdlController, SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_RIGHTY);
        HandleStickInput(rx, ry, ref rightStickInputTriggered);

        // Must come after both dispatches: updating it earlier would make every pressed and
        // released set empty.
        _previousButtons = current;
    }

    private static void DispatchButtons(
        GamepadButtonFlags flags,
        Func<GamepadButtonFlags, Task> handler)
    {
        // Enum.GetValues lists the values in ascending numeric order, so buttons pressed in the
        // same frame are handled from DPadUp up to Y.
        foreach (GamepadButtonFlags flag in Enum.GetValues(typeof(GamepadButtonFlags)))
        {
            if (flag == GamepadButtonFlags.None) continue;
            // HasFlag on None would always be true, which is why None is skipped above.
            if (flags.HasFlag(flag))
                handler(flag);
        }
    }

    private static GamepadButtonFlags GetCurrentButtonFlags(IntPtr ctrl)
    {
        GamepadButtonFlags result = GamepadButtonFlags.None;

        // The four pad buttons set different flags: SDL's up sets DPadLeft, left sets DPadUp, down
        // sets DPadRight and right sets DPadDown. With the swap in ResolveShortcutForButton,
        // physical up ends at LeftShortcut and physical left at DownShortcut.
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_UP) == 1)
            result |= GamepadButtonFlags.DPadLeft;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT) == 1)
            result |= GamepadButtonFlags.DPadUp;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_DOWN) == 1)
            result |= GamepadButtonFlags.DPadRight;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_RIGHT) == 1)
            result |= GamepadButtonFlags.DPadDown;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A) == 1)
            result |= GamepadButtonFlags.A;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_B) == 1)
            result |= GamepadButtonFlags.B;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_X) == 1)
            result |= GamepadButtonFlags.X;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_Y) == 1)
            result |= GamepadButtonFlags.Y;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSHOULDER) == 1)
            result |= GamepadButtonFlags.LeftShoulder;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_RIGHTSHOULDER) == 1)
            result |= GamepadButtonFlags.RightShoulder;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START) == 1)
            result |= GamepadButtonFlags.Start;
        if (SDL.SDL_GameControllerGetButton(ctrl, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_BACK) == 1)
            result |= GamepadButtonFlags.Back;

        return result;
    }

    /// <summary>
    /// Turns a stick push into one of the four DPad flags and dispatches it like a button press. No
    /// release is ever dispatched for stick input.
    /// </summary>
    private static void HandleStickInput(float x, float y, ref bool triggered)
    {
        // Example: x = 6000, y = 6000 gives about 8485, above DEAD_ZONE, so it fires. x = 5000, y
        // = 5000 gives about 7071, which resets the latch.
        float magnitude = MathF.Sqrt(x * x + y * y);

        if (magnitude < DEAD_ZONE)
        {
            triggered = false;
            return;
        }

        if (!triggered)
        {
            triggered = true;
            // SDL's y axis is positive when the stick is pushed down, so 90 degrees here means a
            // downward push.
            float angle = MathF.Atan2(y, x) * (180f / MathF.PI);
            // Maps the range -180..180 to 0..360, so each quadrant can be tested with one pair of
            // bounds.
            if (angle < 0) angle += 360;

            GamepadButtonFlags dir;
            // Examples: x = 20000, y = 0 gives 0, which falls to DPadDown. y = 20000 gives 90,
            // which is DPadRight. x = -20000 gives 180, DPadUp. y = -20000 gives -90, which
            // becomes 270, DPadLeft.
            if (angle >= 45 && angle < 135)
                dir = GamepadButtonFlags.DPadRight;

            else if (angle >= 135 && angle < 225)
                dir = GamepadButtonFlags.DPadUp;

            else if (angle >= 225 && angle < 315)
                dir = GamepadButtonFlags.DPadLeft;
            else
                dir = GamepadButtonFlags.DPadDown;

            // Not awaited, like button presses, so stick handling never blocks polling.
            HandleGamepadInputAsync(dir);
        }
    }

    private static async Task HandleGamepadInputAsync(GamepadButtonFlags button)
    {
        // Resolved before the role check, so the gate applies to the shortcut the button is bound
        // to, not to the button.
        ShortcutsManager.ShortcutOptions shortcut = ResolveShortcutForButton(button);

        // deny premium shortcuts when the user has no role
        if (UserLocalData.CurrentUserRole == "None" &&
         (shortcut != ShortcutsManager.ShortcutOptions.Bell && shortcut != ShortcutsManager.ShortcutOptions.Timer && shortcut != ShortcutsManager.ShortcutOptions.Sticks && shortcut != ShortcutsManager.ShortcutOptions.Tallies))
        {
            // Played from this background thread before the UI switch to payment or login.
            SoundManager.Instance.PlaySound("sub_error", 1.0f);
            // Awaited so the page switch is queued on the UI thread before this handler returns. A
            // denied press never reaches NavigateBasedOnShortcut.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                NavigationManager.showAdsOption = true;
                if (FirebaseAuthService.IsUserLoggedIn)
                    NavigationManager.NavigateViews(new PaymentView(), NavigationManager.CurrentRoomBank.Payments, true, true);
                else
                    NavigationManager.NavigateViews(new UserLoginView(), NavigationManager.CurrentRoomBank.Login, true, true);
            });
            return;
        }

        IsGamepadTriggered = true;
        // Same mapping as ResolveShortcutForButton. Start matches no case and does nothing here.
        switch (button)
        {
            case GamepadButtonFlags.DPadUp:
                NavigateBasedOnShortcut(ShortcutsManager.DownShortcut);
                break;
            case GamepadButtonFlags.DPadDown:
                NavigateBasedOnShortcut(ShortcutsManager.UpShortcut);
                break;
            case GamepadButtonFlags.DPadLeft:
                NavigateBasedOnShortcut(ShortcutsManager.LeftShortcut);
                break;
            case GamepadButtonFlags.DPadRight:
                NavigateBasedOnShortcut(ShortcutsManager.RightShortcut);
                break;
            case GamepadButtonFlags.A:
                NavigateBasedOnShortcut(ShortcutsManager.AShortcut);
                break;
            case GamepadButtonFlags.B:
                NavigateBasedOnShortcut(ShortcutsManager.BShortcut);
                break;
            case GamepadButtonFlags.X:
                NavigateBasedOnShortcut(ShortcutsManager.XShortcut);
                break;
            case GamepadButtonFlags.Y:
                NavigateBasedOnShortcut(ShortcutsManager.YShortcut);
                break;
            case GamepadButtonFlags.LeftShoulder:
                NavigateBasedOnShortcut(ShortcutsManager.LShortcut);
                break;
            case GamepadButtonFlags.RightShoulder:
                NavigateBasedOnShortcut(ShortcutsManager.RShortcut);
                break;
            case GamepadButtonFlags.Back:
                NavigateBasedOnShortcut(ShortcutsManager.SelectShortcut);
                break;
            default:
                break;
        }
    }

    private static void NavigateBasedOnShortcut(ShortcutsManager.ShortcutOptions shortcut)
    {
        // Posted rather than invoked: the polling thread does not wait, and every view check and
        // navigation below runs on the UI thread in the order presses arrived.
        Dispatcher.UIThread.Post(() =>
        {

            // Read once when the posted action runs. Every case and the code after the switch
            // compare against this same view.
            var currentView = NavigationManager.GetCurrentView();
            // Left as MainMenu for shortcuts that set no target tool.
            var currentBaseRoomState = NavigationManager.CurrentRoomBank.MainMenu;

            // Stays null for key, volume and clock-action shortcuts, which turns off the
            // double-press check below.
            UserControl? viewToNavigate = null;

            switch (shortcut)
            {
                case ShortcutsManager.ShortcutOptions.Bell:
                    if (currentView is not BellView)
                    {
                        viewToNavigate = new BellView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.bellTool;
                        // Jumps to the shared tail under the VolumeUp label, which applies
                        // double-press and room checks before navigating. If the tool is already
                        // shown, break runs ClickAction on it instead.
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Timer:
                    // The ramp starts on every Timer press, before the double-press and room
                    // checks. It runs whether or not this press opens TimerView, and ends when the
                    // button is released.
                    StartTimerHoldRamp();
                    if (currentView is not TimerView)
                    {
                        viewToNavigate = new TimerView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.timerTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Groups:
                    if (currentView is not GroupsView)
                    {
                        viewToNavigate = new GroupsView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.groupsTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Sticks:
                    if (currentView is not SticksView)
                    {
                        viewToNavigate = new SticksView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.sticksTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.AITool:
                    IsGamepadTriggered = true;
                    if (currentView is not AIView)
                    {
                        viewToNavigate = new AIView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.aiTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Tallies:
                    IsGamepadTriggered = true;
                    if (currentView is not TalliesView)
                    {
                        viewToNavigate = new TalliesView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.talliesTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Notes:
                    if (currentView is not NotesView)
                    {
                        viewToNavigate = new NotesView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.notesTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Coin:
                    if (currentView is not CoinView)
                    {
                        viewToNavigate = new CoinView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.coinTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.TimeLost:
                    if (currentView is not TimeLostView)
                    {
                        viewToNavigate = new TimeLostView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.timeLostTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Hearts:
                    if (currentView is not HeartsView)
                    {
                        viewToNavigate = new HeartsView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.heartsTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.NoiseMeter:
                    if (currentView is not NoiseMeterView)
                    {
                        viewToNavigate = new NoiseMeterView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.noiseMeterTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.MusicBox:
                    IsGamepadTriggered = true;
                    if (currentView is not MusicBoxView)
                    {
                        viewToNavigate = new MusicBoxView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.musicBoxTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Displays:
                    IsGamepadTriggered = true;
                    if (currentView is not DisplayView)
                    {
                        viewToNavigate = new DisplayView(false);
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.displayTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.Transition:
                    IsGamepadTriggered = true;
                    if (currentView is not TransitionsView)
                    {
                        viewToNavigate = new TransitionsView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.TransitionTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;

                case ShortcutsManager.ShortcutOptions.BrainBreaks:
                    IsGamepadTriggered = true;
                    if (currentView is not BrainBreakView)
                    {
                        viewToNavigate = new BrainBreakView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.BrainBreaksTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                    break;
                case ShortcutsManager.ShortcutOptions.Clock:
                    IsGamepadTriggered = true;
                    // On the clock routines screen, Clock acts on the screen instead of reopening
                    // it.
                    if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.displayScreenTool || currentView is DisplayClockRoutinesView)
                    {
                        // Queued again, so it runs after the current action and reads the current
                        // view afresh.
                        Dispatcher.UIThread.Post(() =>
                        {
                            var currentView = NavigationManager.GetCurrentView();
                            if (currentView is DisplayClockRoutinesView routines)
                            {
                                routines.ClickAction();
                            }
                            else
                            {
                                NavigationManager.NavigateViews(new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use, false, false);
                            }
                        });
                        // Skips the shared tail, so no double-press wait applies to this case.
                        return;
                    }
                    else
                    {
                        viewToNavigate = new DisplayClockRoutinesView();
                        currentBaseRoomState = NavigationManager.CurrentRoomBank.displayScreenTool;
                        goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                    }
                case ShortcutsManager.ShortcutOptions.LeftArrowKey:
                    // Each key case sends its key and then goes to the shared tail, where
                    // viewToNavigate is null, so no navigation follows.
                    KeyboardSimulator.SimulateKeyPress(0x25); // Left arrow key
                    goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                case ShortcutsManager.ShortcutOptions.RightArrowKey:
                    KeyboardSimulator.SimulateKeyPress(0x27); // Right arrow key
                    goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                case ShortcutsManager.ShortcutOptions.SpaceBarKey:
                    KeyboardSimulator.SimulateKeyPress(0x20); // Space key
                    goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                case ShortcutsManager.ShortcutOptions.BKey:
                    KeyboardSimulator.SimulateKeyPress(0x42); // B key
                    goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                case ShortcutsManager.ShortcutOptions.WKey:
                    KeyboardSimulator.SimulateKeyPress(0x57); // W key
                    goto case ShortcutsManager.ShortcutOptions.VolumeUp;
                default:
                    // Shortcuts not handled in this switch end here: no navigation and no
                    // ClickAction.
                    Console.WriteLine("Shortcut not assigned to a view.");
                    return;
                case ShortcutsManager.ShortcutOptions.VolumeUp:
                case ShortcutsManager.ShortcutOptions.VolumeDown:
                case ShortcutsManager.ShortcutOptions.None:
                    // Button bindings that resolve to None, including Start, stop here with no
                    // effect.
                    if (shortcut == ShortcutsManager.ShortcutOptions.None) return;
                    // This only applies when switching to a different tool. When
                    // ControllerDoublePress is On, the first press only records a time. A second
                    // press within 500 ms performs the switch.
                    if (viewToNavigate != null && currentView.GetType() != viewToNavigate.GetType() && AppSettingsManager.AppSettings.ControllerDoublePress == AppSettingsManager.AppSettings.ControllerPressOptions.On)
                    {
                        // First press: records the time and waits for a second press.
                        if (!_lastPressTimes.ContainsKey(shortcut))
                        {
                            _lastPressTimes[shortcut] = DateTime.UtcNow;
                            return;
                        }
                        else
                        {
                            DateTime lastPressTime = _lastPressTimes[shortcut];

                            // Example: a first press at 0 ms and a second at 300 ms pass and clear
                            // the entry. A second press at 700 ms stores a new time and returns,
                            // so a third press before 1200 ms would pass.
                            if (DateTime.UtcNow - lastPressTime <= _doublePressThreshold)
                            {
                                // Double press detected: perform action, then clear entry
                                _lastPressTimes.Remove(shortcut);
                            }
                            else
                            {
                                // Outside window: treat as new first press
                                _lastPressTimes[shortcut] = DateTime.UtcNow;
                                return;
                            }
                        }
                    }
                    // Tools can be switched only from these rooms. In any other room, break leads
                    // to the current view's ClickAction instead.
                    if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.MainMenu ||
               NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Tools_Use ||
               NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.displayScreenTool ||
               NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.ControllerShortcuts ||
               NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.timerTool)
                    {
                        // Key and volume shortcuts have no view to open, so they return here
                        // without navigating.
                        if (shortcut != ShortcutsManager.ShortcutOptions.SpaceBarKey &&
                            shortcut != ShortcutsManager.ShortcutOptions.LeftArrowKey &&
                            shortcut != ShortcutsManager.ShortcutOptions.VolumeDown &&
                            shortcut != ShortcutsManager.ShortcutOptions.VolumeUp &&
                            shortcut != ShortcutsManager.ShortcutOptions.RightArrowKey &&
                            shortcut != ShortcutsManager.ShortcutOptions.BKey &&
                            shortcut != ShortcutsManager.ShortcutOptions.WKey
                        )
                        {
                            GamepadTriggered?.Invoke();
                            NavigationManager.NavigateViews(viewToNavigate, currentBaseRoomState, false, true);
                        }
                        return;
                    }
                    break;
            }

            // Reached when the target tool is already shown, or when the room does not allow
            // switching. On the clock screen with some other view on top, any such press goes
            // back.
            if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.displayScreenTool && currentView is not DisplayClockRoutinesView)
            {
                NavigationManager.NavigateBackAsync(false);
            }
            else
            {
                // This is found by reflection. Any view with a public parameterless ClickAction
                // reacts to gamepad presses that neither navigate nor press a key.
                var clickAction = currentView?.GetType().GetMethod("ClickAction");
                // Views without ClickAction get a message instead of a silent no-op.
                if (clickAction != null)
                {
                    // A simulated key press is the whole action; the tool is not restarted as well.
                    if (shortcut is ShortcutsManager.ShortcutOptions.LeftArrowKey or ShortcutsManager.ShortcutOptions.RightArrowKey or
                        ShortcutsManager.ShortcutOptions.SpaceBarKey or ShortcutsManager.ShortcutOptions.BKey or ShortcutsManager.ShortcutOptions.WKey)
                        return;
                    // Called with no arguments, so a ClickAction that takes parameters would throw
                    // here.
                    clickAction.Invoke(currentView, null);
                }
                else
                {
                    DesktopOnlyMessage.ShowPlatformMessage("Shortcuts are not availble on this screen, please go to the Main Menu or Tools Menu.");
                }
            }




        });
    }

    private static void StartTimerHoldRamp()
    {
        // Cancels any earlier ramp, so at most one ramp adds steps at a time.
        _timerHoldCts?.Cancel();
        _timerHoldCts = new CancellationTokenSource();
        // Captured before Task.Run, so the loop keeps its own token even after _timerHoldCts is
        // replaced or set to null.
        var token = _timerHoldCts.Token;
        Task.Run(async () =>
        {
            var step = 0;
            try
            {
                while (true)
                {
                    // The first preset arrives only after one full step, so a short tap never
                    // presets the timer.
                    await Task.Delay(TimerHoldStep, token);
                    step++;
                    // Example: after 750 ms seconds is 300, after 1500 ms it is 600. With no upper
                    // bound, it grows as long as the button is held.
                    var seconds = step * 300;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Checked at each step; steps that run while another view is shown are
                        // skipped but still count.
                        if (NavigationManager.GetCurrentView() is TimerView tv)
                            tv.PresetFromHold(seconds);
                    });
                }
            }
            catch (TaskCanceledException) { }
        });
    }

    /// <summary>
    /// Called from the polling thread on release of the Timer button.
    /// </summary>
    private static void StopTimerHoldRamp()
    {
        _timerHoldCts?.Cancel();
        // Set to null so that a later release, or a new start, finds no old source.
        _timerHoldCts = null;
        Dispatcher.UIThread.Post(() =>
        {
            // Runs after the cancel above, so the timer view is armed after the last preset it
            // got.
            if (NavigationManager.GetCurrentView() is TimerView tv)
                tv.StartOneSecondArmedWait();
        });
    }


}
