using System.Net.WebSockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using eldaTor.Models;
using eldaTor.Services;
using eldaTor.Views;
using SDL2;
using Xunit;
using static eldaTor.Models.ShortcutsManager;

namespace eldaTor.Tests;

/// <summary>
/// xUnit builds a single CloudStandInFixture and shares it among all tests in this class, so the
/// relay's base URL is the same for each test.
/// </summary>
public class ShortcutsTests : IClassFixture<CloudStandInFixture>, IDisposable
{
    private readonly CloudStandInFixture _cloud;

    public ShortcutsTests(CloudStandInFixture cloud)
    {
        ProgramState.Reset();
        _cloud = cloud;
    }

    // Leaves no clap listener, paid role or voice command behind for the next tests.
    public void Dispose()
    {
        UserLocalData.CurrentUserRole = "None";
        UserLocalData.VoiceCommandsEnabled = new();
        // Slots go back to None before ClapManager stops, so nothing restarts clap listening for
        // the next test.
        DoubleClapShortcut = TripleClapShortcut = ShortcutOptions.None;
        ClapManager.Stop();
        AudioInputManagerWindows.Stop();
        Environment.SetEnvironmentVariable("ELDATOR_BASS_RECORD_WAV", null);
        Environment.SetEnvironmentVariable("ELDATOR_WATCH_RELAY_URL", null);
    }

    private static UserControl Current => NavigationManager.GetCurrentView();

    private static MainWindow Start()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Polls every 20 ms until done holds or ms runs out. It never throws on timeout; the result of
    /// a last check is returned, and callers assert on it.
    /// </summary>
    private static async Task<bool> Until(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < end) await Task.Delay(20);
        return done();
    }

    // Waits, then lets a running slide transition finish (it blocks navigation until it does).
    private static async Task Settle(int ms = 300)
    {
        await Task.Delay(ms);
        // After the fixed wait, it also waits (up to the default 5 s) for any transition that
        // still blocks navigation.
        await Until(() => !NavigationManager.IsNavigationBlocked);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Matches on a TextBlock inside the button, not on its content string. First throws when no
    /// button carries the text.
    /// </summary>
    private static Button ButtonWithText(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    private static async Task Tap(Window window, Control c)
    {
        // Finds the control's centre in window coordinates; the null-forgiving operator throws if
        // the control is not in the window's tree. Unlike Click, the headless mouse press and
        // release go through hit testing.
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        await Settle();
    }

    // Main menu → Set Up → the named entry, as the user clicks it.
    private static async Task<T> OpenFromSetUp<T>(string entry) where T : UserControl
    {
        // Set Up is reached through FeaturesButton; the entry texts passed in carry a "\n" because
        // the tile labels break onto two lines.
        Click(Current.FindControl<Button>("FeaturesButton")!);
        await Settle();
        Click(ButtonWithText(Current, entry));
        await Settle();
        return Assert.IsType<T>(Current);
    }

    // Taps a slot tile, picks the tool in the chooser, and checks the choice is in the saved file.
    private static async Task ChooseSlot(Window window, string tile, string tool, Func<ShortcutOptions> slot, ShortcutOptions expected)
    {
        var view = Current;
        await Tap(window, view.FindControl<Border>(tile)!);
        Click(ButtonWithText(Assert.IsType<ShortcutsSelectView>(Current), tool));
        await Settle();
        // The chooser must return to the same set-up view instance and not build a new one.
        Assert.Same(view, Current);
        // Re-reads the saved file, so the slot getter called next reports the persisted value.
        UserLocalData.LoadData();
        Assert.Equal(expected, slot());
    }

    private static async Task BackToMainMenu()
    {
        while (Current is not MainMenuView)
        {
            // Steps back one screen at a time and settles 100 ms between steps, until the main
            // menu is current.
            await NavigationManager.NavigateBackAsync(false);
            await Settle(100);
        }
    }

    [AvaloniaFact]
    public async Task Controller_slot_set_up_opens_its_tool_on_a_pad_press()
    {
        var window = Start();
        // Marked as seen so the controller intro slide does not come up between Set Up and the
        // slot tiles.
        UserLocalData.SlideViewedFlags["ShortcutSlide"] = true;
        await OpenFromSetUp<ShortcutsView>("Controller\nShortcuts");
        await ChooseSlot(window, "ABorder", "Sticks", () => AShortcut, ShortcutOptions.Sticks);

        // SDL's virtual controller stands in for a pad plugged in while the program runs.
        int index = SDL.SDL_JoystickAttachVirtual((int)SDL.SDL_JoystickType.SDL_JOYSTICK_TYPE_GAMECONTROLLER, 6, 15, 0);
        var pad = SDL.SDL_JoystickOpen(index);
        int a = (int)SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A;
        try
        {
            // A value of 1 presses A. The program must notice the new pad and the press while the
            // test polls for SticksView.
            SDL.SDL_JoystickSetVirtualButton(pad, a, 1);
            Assert.True(await Until(() => Current is SticksView));
            Assert.Equal(NavigationManager.CurrentRoomBank.sticksTool, NavigationManager.CurrentRoomState);
        }
        finally
        {
            // Releases A and waits so the program sees the release before the device is closed and
            // detached, leaving no pad for later tests.
            SDL.SDL_JoystickSetVirtualButton(pad, a, 0);
            await Settle(200);
            SDL.SDL_JoystickClose(pad);
            SDL.SDL_JoystickDetachVirtual(index);
        }
    }

    [AvaloniaFact]
    public async Task Keyboard_slot_set_up_opens_its_tool_on_the_key()
    {
        var window = Start();
        await OpenFromSetUp<KeyboardView>("Keyboard\nShortcuts");
        // Two slots on different keys, each chosen and checked in the saved file before the
        // presses are tried.
        await ChooseSlot(window, "LeftBracketKey", "Bell", () => LeftBracketShortcut, ShortcutOptions.Bell);
        await ChooseSlot(window, "RightArrowKey", "Sticks", () => RightArrowShortcut, ShortcutOptions.Sticks);
        await BackToMainMenu();

        window.KeyPress(Key.OemOpenBrackets, RawInputModifiers.None, PhysicalKey.BracketLeft, "[");
        Assert.True(await Until(() => Current is BellView));
        await BackToMainMenu();
        // Shift+Arrow, which focus navigation would otherwise take for itself.
        window.KeyPress(Key.Right, RawInputModifiers.Shift, PhysicalKey.ArrowRight, null);
        Assert.True(await Until(() => Current is SticksView));
    }

    // 16 kHz mono 16-bit PCM: silence with sharp, quickly decaying bursts at the given times.
    private static string ClapWav(double seconds, params double[] claps)
    {
        var rnd = new Random(1);
        // Seconds × 16000 samples: 4 s gives 64000 samples.
        var pcm = new short[(int)(seconds * 16000)];
        foreach (var at in claps)
            for (int i = 0; i < 320; i++)
                pcm[(int)(at * 16000) + i] = (short)((rnd.NextDouble() * 2 - 1) * 0.9 * Math.Exp(-i / 80.0) * 32767);
        // A GUID in the name keeps each WAV apart inside the test data folder.
        var path = Path.Combine(TestApp.DataHome, $"claps-{Guid.NewGuid():N}.wav");
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size is 36 + data bytes: 36 + 128000 for 4 s. Byte rate 32000 = 16000 × 2
        // bytes, block align 2 and 16 bits.
        w.Write("RIFF"u8); w.Write(36 + pcm.Length * 2); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length * 2);
        foreach (var s in pcm) w.Write(s);
        // The writer is disposed as the method returns, so the file is complete before the caller
        // points the program at it.
        return path;
    }

    [AvaloniaFact]
    public async Task Double_clap_in_the_microphone_opens_the_double_clap_slot()
    {
        var window = Start();
        // Any capture already running is stopped before the WAV variable is set, so the capture
        // started by the slot choice comes up with the WAV.
        AudioInputManagerWindows.Stop();
        Environment.SetEnvironmentVariable("ELDATOR_BASS_RECORD_WAV", ClapWav(4, 1.5, 1.8));
        await OpenFromSetUp<ClapShortcutsView>("Clap\nShortcuts");
        // Choosing the slot starts listening (ClapManager.Start); the claps come 1.5 s later.
        await ChooseSlot(window, "DoubleClapBorder", "Timer", () => DoubleClapShortcut, ShortcutOptions.Timer);
        await BackToMainMenu();
        // Claps at 1.5 s and 1.8 s are 300 ms apart, inside the double-clap window. The 6 s limit
        // covers the whole 4 s file.
        Assert.True(await Until(() => Current is TimerView, 6000));
    }

    // Claps fed straight into the detector: two or three within the 500 ms window fire that slot;
    // claps further apart, or a loud sound that does not die away, fire nothing.
    [AvaloniaTheory]
    [InlineData(new[] { 0.3, 0.6 }, false, typeof(BellView))]
    [InlineData(new[] { 0.3, 0.55, 0.8 }, false, typeof(SticksView))]
    [InlineData(new[] { 0.3, 1.0 }, false, typeof(MainMenuView))]
    [InlineData(new[] { 0.3 }, true, typeof(MainMenuView))]
    public async Task Clap_count_within_the_window_picks_the_slot(double[] claps, bool sustained, Type expected)
    {
        Start();
        // Stopped so that only the samples fed below reach the detector.
        ClapManager.Stop();
        DoubleClapShortcut = ShortcutOptions.Bell;
        TripleClapShortcut = ShortcutOptions.Sticks;
        // Three seconds at 16 kHz is 48000 samples. The cases: gaps of 300 ms make two claps
        // (Bell); two gaps of 250 ms make three (Sticks); 700 ms apart is too far; a sustained
        // burst of 8000 samples (0.5 s) with no decay is not a clap.
        var samples = new float[16000 * 3];
        var rnd = new Random(2);
        foreach (var at in claps)
            for (int i = 0; i < (sustained ? 8000 : 320); i++)
                samples[(int)(at * 16000) + i] = (float)((rnd.NextDouble() * 2 - 1) * 0.9 * (sustained ? 1 : Math.Exp(-i / 80.0)));
        for (int i = 0; i < samples.Length; i += 320)
            ClapManager.OnAudioRawReceived(samples[i..(i + 320)]);
        await Settle(300);
        Assert.IsType(expected, Current);
    }

    [AvaloniaFact]
    public async Task Watch_command_through_the_relay_starts_the_timer()
    {
        // The relay speaks WebSocket, so the fixture's http scheme becomes ws.
        Environment.SetEnvironmentVariable("ELDATOR_WATCH_RELAY_URL", _cloud.BaseUrl.Replace("http://", "ws://"));
        Start();
        UserLocalData.SlideViewedFlags["WatchSlide"] = true;
        var view = await OpenFromSetUp<WatchView>("Watch\nShortcuts");
        var pinText = view.FindControl<TextBlock>("PinTextBlock")!;
        // Waits until the PIN box holds 11 characters whose first is not '_'. The dashes are
        // stripped from the PIN when it goes into the watch's query string.
        Assert.True(await Until(() => pinText.Text!.Length == 11 && pinText.Text[0] != '_'));

        // The watch app's side: the same PIN as role=watch. Sent again until the program's socket
        // has joined the relay.
        using var watch = new ClientWebSocket();
        await watch.ConnectAsync(new Uri($"{_cloud.BaseUrl.Replace("http://", "ws://")}/ws?pin={pinText.Text.Replace("-", "")}&role=watch"), default);
        // Up to 60 sends, each followed by a wait of up to 300 ms, so the loop gives the relay
        // about 18 s.
        for (int i = 0; i < 60 && Current is not TimerView; i++)
        {
            await watch.SendAsync(Encoding.UTF8.GetBytes("Timer 60"), WebSocketMessageType.Text, true, default);
            await Until(() => Current is TimerView, 300);
        }
        await Settle();
        Assert.True(((TimerView)Current).IsTimeRunning);
    }

    // The role gate lets an unpaid user's free tools through and sends the rest to sign-in.
    [AvaloniaTheory]
    [InlineData("Groups 3", typeof(UserLoginView))]
    [InlineData("Sticks", typeof(SticksView))]
    public async Task Watch_commands_pass_the_role_gate(string command, Type expected)
    {
        Start();
        // Calls the handler directly, without any socket. Groups goes to sign-in and Sticks opens
        // at once.
        await WatchPairingService.HandleWatchCommandAsync(command);
        await Settle();
        Assert.IsType(expected, Current);
    }

    [AvaloniaFact]
    public async Task Watch_back_runs_the_open_tools_click_action()
    {
        Start();
        await WatchPairingService.HandleWatchCommandAsync("Timer 90");
        await Settle();
        var timer = Assert.IsType<TimerView>(Current);
        Assert.True(timer.IsTimeRunning);
        // Back while a tool is open runs that tool's click action, which here ends on the main
        // menu.
        await WatchPairingService.HandleWatchCommandAsync("Back");
        await Settle();
        Assert.IsType<MainMenuView>(Current);
    }

    [AvaloniaFact]
    public async Task Shutter_presses_step_through_the_spots_then_open_the_tool()
    {
        var window = Start();
        await OpenFromSetUp<ShutterShortcutsView>("Shutter\nShortcuts");
        await ChooseSlot(window, "Spot1Border", "Bell", () => Spot1Shortcut, ShortcutOptions.Bell);
        await ChooseSlot(window, "Spot2Border", "Sticks", () => Spot2Shortcut, ShortcutOptions.Sticks);
        await BackToMainMenu();

        // The first press goes to the waiting screen with spot 1's tool selected.
        window.KeyPress(Key.VolumeUp, RawInputModifiers.None, PhysicalKey.AudioVolumeUp, null);
        await Settle(200);
        Assert.IsType<ShutterWaitView>(Current);
        Assert.Equal(ShortcutOptions.Bell, ActiveShutterShortcut);

        window.KeyPress(Key.VolumeUp, RawInputModifiers.None, PhysicalKey.AudioVolumeUp, null);
        // A second press, checked at once with no settle, has already moved the selection to spot
        // 2.
        Assert.Equal(ShortcutOptions.Sticks, ActiveShutterShortcut);
        Assert.True(await Until(() => Current is SticksView, 3000));
        await Settle();
    }

    [AvaloniaFact]
    public async Task Spoken_timer_command_starts_the_speech_timer()
    {
        Start();
        var voice = await OpenFromSetUp<ListView>("Voice\nControl");
        // Timer turned on, then off: the command is ignored. Each click rebuilds the list.
        Click(ButtonWithText(voice, "Timer"));
        Click(ButtonWithText(voice, "Timer"));
        SpeechToTextManager.HandleVoiceCommand("Start a five minute timer.");
        await Settle();
        // The command was ignored: the Voice Control list is still the current view.
        Assert.Same(voice, Current);

        Click(ButtonWithText(voice, "Timer"));
        // Reloads the saved data, so the check reads the stored toggle.
        UserLocalData.LoadData();
        Assert.True(UserLocalData.VoiceCommandsEnabled["Timer"]);
        Assert.Contains(voice.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "On");
        SpeechToTextManager.HandleVoiceCommand("Start a five minute timer.");
        await Settle();
        var timer = Assert.IsType<TimerView>(Current);
        // The spoken "five minute" is mapped onto the timer's five-minute speech option, read here
        // from the view's field.
        Assert.Equal(SpeechTimerOptions.Minutes5, timer._speechTimer);
        Assert.True(timer.IsTimeRunning);
    }

    // Each phrase takes another branch: seconds, a number word for groups (paid role), a brain
    // break by name, a duration with no timer option, and a tool whose voice command is off.
    [AvaloniaTheory]
    [InlineData("thirty seconds timer", "Timer", typeof(TimerView))]
    [InlineData("make groups of 3", "Groups", typeof(GroupsView))]
    [InlineData("storm please", "BrainBreaks", typeof(StormView))]
    [InlineData("seven minute timer", "Timer", typeof(MainMenuView))]
    [InlineData("groups of 4", "Timer", typeof(MainMenuView))]
    public async Task Spoken_commands_are_matched_to_their_tool(string phrase, string enabled, Type expected)
    {
        Start();
        // A Lifetime role lets Groups through the role gate. Only the one named command is
        // switched on, so the last case is refused because Groups is off, and "seven minute" fails
        // because no seven-minute option exists.
        UserLocalData.CurrentUserRole = "Lifetime";
        UserLocalData.VoiceCommandsEnabled = new() { [enabled] = true };
        SpeechToTextManager.HandleVoiceCommand(phrase);
        await Settle(800);
        Assert.IsType(expected, Current);
    }
}
