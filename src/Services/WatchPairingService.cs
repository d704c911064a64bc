/*
 * Keeps a websocket link to a relay, keyed by a locally stored PIN, and turns each text message it
 * receives into a UI action in the desktop app. StartListening ensures a PIN exists, connects, and
 * starts a receive loop and a heartbeat loop on the new socket. When the receive loop ends without
 * cancellation, or a connect fails, another StartListening is scheduled, and a
 * network-availability handler does the same. Received commands are marshalled to the Avalonia UI
 * thread and parsed by HandleWatchCommandAsync, which holds a command until MarkShortcutsReady is
 * called. All state is static and shared, and StopListening cancels the current token so the loops
 * stop without reconnecting.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using eldaTor.Models;

namespace eldaTor.Services
{
    public static class WatchPairingService
    {
        /// <summary>
        /// Guards only the check-and-set of _wsConnecting and the open-socket test in
        /// StartListening, so two callers cannot both begin connecting.
        /// </summary>
        private static readonly object _wsLock = new();
        /// <summary>
        /// Current socket and its cancellation source. ConnectWebSocketAsync replaces both on each
        /// attempt, and the loops keep the socket and token they were started with rather than
        /// reading these fields again.
        /// </summary>
        private static ClientWebSocket? _ws;
        private static CancellationTokenSource? _wsCts;
        /// <summary>
        /// True while a StartListening call is between its guard and its finally; concurrent calls
        /// return at once instead of opening a second socket.
        /// </summary>
        private static bool _wsConnecting = false;

        /// <summary>
        /// Relay base address, taken from the environment variable when it is set, otherwise the
        /// built-in default; it is read again on every connect.
        /// </summary>
        private static string WorkerBaseWss => Environment.GetEnvironmentVariable("ELDATOR_WATCH_RELAY_URL") ?? "wss://watch.classroom-relay.example";
        /// <summary>
        /// Pairing PIN placed in the relay URI; null until EnsurePinNoLoginAsync runs, and null
        /// again after ClearPinAsync.
        /// </summary>
        private static string? _watchPairingCode;

        public static string? CurrentPin => _watchPairingCode;
        /// <summary>
        /// Raised with a null sender and the raw command text after handling of that command has
        /// been started, not after it finishes.
        /// </summary>
        public static event EventHandler<string>? OnWatchCommandReceived;

        // Wake handler registration
        private static bool _wakeHandlersWired = false;

        // UI ready flag for shortcuts
        private static bool _shortcutsReady = false;
        /// <summary>
        /// Holds one command only: a later command that arrives before the UI is ready overwrites
        /// an earlier one.
        /// </summary>
        private static string? _queuedCmd = null;

        public static event Action? GamepadTriggered;

        private static void Log(string msg)
        {
        }

        /// <summary>
        /// Lets code outside this class raise GamepadTriggered.
        /// </summary>
        public static void TriggerGamepadEvent() => GamepadTriggered?.Invoke();

        // No user login local-only initialization
        public static async Task InitializePinFromUserDocAsync(string uid, string idToken)
        {
            // Does no remote lookup; neither argument is read, and only a local PIN is ensured,
            // without connecting.
            Log($"InitializePinFromUserDocAsync called (local-only mode).");
            await EnsurePinNoLoginAsync();
        }

        // No Firestore, just ensure local PIN exists
        public static async Task EnsurePinInFirestoreAsync(string uid, string idToken)
        {
            Log($"EnsurePinInFirestoreAsync called (local-only mode).");
            await EnsurePinNoLoginAsync();
        }

        /// <summary>
        /// Must be called once the UI can take commands; until then HandleWatchCommandAsync stores
        /// commands instead of running them.
        /// </summary>
        public static void MarkShortcutsReady()
        {
            Log("MarkShortcutsReady: UI is now ready for commands.");
            _shortcutsReady = true;
            if (!string.IsNullOrWhiteSpace(_queuedCmd))
            {
                // The queue is cleared before the replay, and the replay now sees _shortcutsReady
                // set, so it runs instead of being queued again.
                var cmd = _queuedCmd;
                _queuedCmd = null;
                Log($"Executing queued command: {cmd}");
                _ = HandleWatchCommandAsync(cmd);
                OnWatchCommandReceived?.Invoke(null, cmd);
            }
        }

        /// <summary>
        /// Stops first so the connection keyed by the old PIN is cancelled without triggering a
        /// reconnect; StartListening then keeps the new PIN because EnsurePinNoLoginAsync only
        /// fills an empty one.
        /// </summary>
        public static async Task RefreshPinAsync()
        {
            Log("RefreshPinAsync: Rotating PIN...");
            await StopListening();
            _watchPairingCode = GeneratePin();
            SaveLocalWatchPin(_watchPairingCode);
            await StartListening(); // Will now reconnect on the new PIN
        }

        /// <summary>
        /// Clears the PIN in memory and on disk, so the next StartListening finds neither and
        /// generates a fresh one.
        /// </summary>
        public static async Task ClearPinAsync()
        {
            Log("ClearPinAsync: Wiping data...");
            await StopListening();
            _watchPairingCode = null;
            DeleteLocalWatchPin();
        }

        /// <summary>
        /// Fire-and-forget wrapper; callers cannot observe completion or exceptions.
        /// </summary>
        public static void ClearPin() => _ = ClearPinAsync();

        public static async Task StartListening()
        {
            // 1. Atomic Check with Thread Safety
            lock (_wsLock)
            {
                if (_wsConnecting)
                {
                    Log("StartListening: Already connecting, skipping.");
                    return;
                }
                // Only an open socket counts as connected; a null, closed or aborted one falls
                // through to a new connect.
                if (_ws != null && _ws.State == WebSocketState.Open)
                {
                    Log("StartListening: Already open, skipping.");
                    return;
                }
                _wsConnecting = true;
            }

            try
            {
                // The PIN has to exist before connecting because it forms part of the URI.
                await EnsurePinNoLoginAsync();
                Log($"Starting Listener with PIN: {_watchPairingCode}");

                await ConnectWebSocketAsync().ConfigureAwait(false);
                WireUpWakeHandlersOnce();
            }
            finally
            {
                // Reset in finally so a failed connect or an exception does not leave every later
                // call skipped.
                lock (_wsLock) _wsConnecting = false;
            }
        }

        private static async Task ConnectWebSocketAsync()
        {
            Log("Connecting...");

            // Cleanup old socket
            try
            {
                // Cancelling the old token first makes the old receive loop's finally see
                // cancellation and skip its own reconnect; errors while disposing are swallowed.
                _wsCts?.Cancel();
                _ws?.Dispose();
            }
            catch { }

            _wsCts = new CancellationTokenSource();
            var token = _wsCts.Token;
            _ws = new ClientWebSocket();
            // Protocol-level keep-alive, separate from the text ping that HeartbeatLoopAsync
            // sends.
            _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10); // WebSocket keep-alive

            // For example, a PIN of 123456712 gives the base address followed by
            // /ws?pin=123456712&role=view.
            string uri = $"{WorkerBaseWss}/ws?pin={_watchPairingCode}&role=view";

            try
            {
                // Both loops below receive this socket and token as arguments, so a later
                // reconnect that replaces _ws and _wsCts does not redirect them.
                await _ws.ConnectAsync(new Uri(uri), token).ConfigureAwait(false);
                Log("✅ Connected!");

                // Start parallel loops
                _ = Task.Factory.StartNew(() => ReceiveLoopAsync(_ws, token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                _ = Task.Factory.StartNew(() => HeartbeatLoopAsync(_ws, token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                Log($"❌ Failed: {ex.Message}");
                // Retries after 5 seconds unless this attempt's token was cancelled meanwhile by
                // StopListening or a newer connect; by then the caller's finally has reset
                // _wsConnecting, so the retry is not skipped by the guard.
                _ = Task.Delay(5000).ContinueWith(_ => token.IsCancellationRequested ? Task.CompletedTask : StartListening());
            }
        }

        /// <summary>
        /// Sends a text ping every 8 seconds while the socket is open; any exception, including
        /// cancellation of the delay, ends this loop without reconnecting, which is left to the
        /// receive loop.
        /// </summary>
        private static async Task HeartbeatLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(8000, token).ConfigureAwait(false);
                    // Rechecked after the wait because the socket can close during the 8-second
                    // delay.
                    if (socket.State == WebSocketState.Open)
                    {
                        byte[] pingData = System.Text.Encoding.UTF8.GetBytes("ping");
                        await socket.SendAsync(new ArraySegment<byte>(pingData), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
                        Log("📡 Ping sent (Aggressive)");
                    }
                }
                catch { break; }
            }
        }

        /// <summary>
        /// Reads messages until close, cancellation or error, and is the part that schedules
        /// reconnection for this socket.
        /// </summary>
        private static async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[1024];
            try
            {
                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    // Each ReceiveAsync result is decoded and handled on its own, reading at most
                    // 1024 bytes per call.
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) break;

                    // Trimmed so the text can match the exact command names compared later.
                    string msg = Encoding.UTF8.GetString(buffer, 0, result.Count).Trim();

                    // Reply to the heartbeat ping; consumed here and never treated as a command.
                    if (msg == "pong")
                    {
                        Log("📥 Pong received");
                    }
                    else if (!string.IsNullOrWhiteSpace(msg))
                    {
                        Log($"📥 Command received: {msg}");
                        // Marshal back to UI thread
                        _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Already on the UI thread here; HandleWatchCommandAsync dispatches
                            // again internally, and the event fires without waiting for the
                            // command to finish.
                            _ = HandleWatchCommandAsync(msg);
                            OnWatchCommandReceived?.Invoke(null, msg);
                        });
                    }
                }
            }
            catch (Exception ex) { Log($"🔥 Loop Error: {ex.Message}"); }
            finally
            {
                // Only an unplanned end reconnects: StopListening or a newer ConnectWebSocketAsync
                // cancels the token, so this block is skipped. The token is checked again after
                // the 3-second wait in case cancellation came during it.
                if (!token.IsCancellationRequested)
                {
                    Log("🔁 Connection dropped. Reconnecting in 3s...");
                    await Task.Delay(3000).ConfigureAwait(false);
                    if (!token.IsCancellationRequested)
                        _ = StartListening();
                }
            }
        }

        /// <summary>
        /// Parses a command of the form 'Tool' or 'Tool argument', applies the subscription gate,
        /// then either runs ClickAction on the tool already shown, navigates to a new tool view, or
        /// performs a direct action; commands that arrive before MarkShortcutsReady are queued.
        /// </summary>
        internal static async Task HandleWatchCommandAsync(string command)
        {
            Log($"HandleWatchCommandAsync: Processing '{command}'");

            if (!_shortcutsReady)
            {
                Log("UI NOT READY. Queuing command.");
                _queuedCmd = command;
                return;
            }

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                Log($"UI THREAD: Executing '{command}'");

                // Splits at the first space into at most two parts: 'Timer 30' gives toolName
                // 'Timer' and argument '30', and 'Coin & Dice' gives 'Coin' and '& Dice'.
                var parts = command.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return;

                var toolName = parts[0].Trim();
                var argument = parts.Length > 1 ? parts[1].Trim() : null;

                // Paid/Trial Gate: Block commands for non-premium users
                // Exceptions: Bell, Timer, Back, Sticks, Tallies
                if (UserLocalData.CurrentUserRole == "None")
                {
                    // For a role of 'None' only these first words pass, compared
                    // case-insensitively; 'Timer 30' passes, while 'Groups 4' and 'Lo-Fi' are
                    // blocked.
                    bool isExempt = toolName.Equals("Bell", StringComparison.OrdinalIgnoreCase) ||
                                    toolName.Equals("Timer", StringComparison.OrdinalIgnoreCase) ||
                                    toolName.Equals("Back", StringComparison.OrdinalIgnoreCase) ||
                                    toolName.Equals("Return", StringComparison.OrdinalIgnoreCase) ||
                                    toolName.Equals("Sticks", StringComparison.OrdinalIgnoreCase) ||
                                    toolName.Equals("Tallies", StringComparison.OrdinalIgnoreCase);

                    if (!isExempt)
                    {
                        Log("User has no subscription. Blocking command.");
                        SoundManager.Instance.PlaySound("sub_error");
                        NavigationManager.showAdsOption = true;

                        // A blocked user lands on the payment page when logged in and on the login
                        // page otherwise.
                        if (FirebaseAuthService.IsUserLoggedIn)
                        {
                            Log("Desktop unpaid user is logged in. Opening payment page.");
                            NavigationManager.NavigateViews(new PaymentView(), NavigationManager.CurrentRoomBank.Payments, true, true);
                        }
                        else
                        {
                            Log("Desktop unpaid user is not logged in. Opening login page.");
                            NavigationManager.NavigateViews(new UserLoginView(), NavigationManager.CurrentRoomBank.Login, true, true);
                        }
                        return;
                    }
                }

                var currentView = NavigationManager.GetCurrentView();
                // Defaults used when no branch picks a view; if nextView stays null and
                // isNestedTrigger stays false, the command does nothing.
                var nextRoomBank = NavigationManager.CurrentRoomBank.MainMenu;
                Avalonia.Controls.UserControl nextView = null;
                bool isNestedTrigger = false;

                // ---- Special-case: Timer & Groups with argument ----
                if (toolName.Equals("timer", StringComparison.OrdinalIgnoreCase) && argument != null && int.TryParse(argument, out int secs))
                {
                    // Reached only when the argument parses as an integer; 'timer abc' instead
                    // falls through to the full-command matching below, matches nothing, and is
                    // ignored.
                    Log($"Special: Timer with {secs}s");
                    // If a timer is already showing, its ClickAction runs first; a new TimerView
                    // with the requested seconds is started in both branches.
                    if (currentView is TimerView timerView)
                    {
                        // Toggle stop then start new immediately.
                        timerView.ClickAction();
                        var t = new TimerView();
                        t.StartWatchTimer(secs);
                        nextView = t;
                        nextRoomBank = NavigationManager.CurrentRoomBank.timerTool;
                    }
                    else
                    {
                        var t = new TimerView();
                        t.StartWatchTimer(secs);
                        nextView = t;
                        nextRoomBank = NavigationManager.CurrentRoomBank.timerTool;
                    }
                }
                else if (toolName.Equals("groups", StringComparison.OrdinalIgnoreCase) && argument != null && int.TryParse(argument, out int size))
                {
                    Log($"Special: Groups with size {size}");
                    // Same pattern as the timer: an open GroupsView gets ClickAction, then a new
                    // one starts with the parsed group size.
                    if (currentView is GroupsView groupsView)
                    {
                        // toggle off current and start new
                        groupsView.ClickAction();
                        var g = new GroupsView();
                        g.StartWatchGroups(size);
                        nextView = g;
                        nextRoomBank = NavigationManager.CurrentRoomBank.groupsTool;
                    }
                    else
                    {
                        var g = new GroupsView();
                        g.StartWatchGroups(size);
                        nextView = g;
                        nextRoomBank = NavigationManager.CurrentRoomBank.groupsTool;
                    }
                }
                else if (toolName.Equals("AI", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(argument))
                {
                    // New AI widget – pass the text straight to the view
                    GamepadManager.IsGamepadTriggered = true;
                    // Raised before any room check; when the AI view is already shown the text
                    // goes straight to it and the room gate below is not applied.
                    WatchPairingService.GamepadTriggered?.Invoke();

                    if (currentView is AIView aiView)
                    {
                        aiView.StartWatchAI(argument);
                        return;                          // already on the page – done
                    }
                    else
                    {
                        var newAIView = new AIView();
                        newAIView.StartWatchAI(argument);
                        nextView = newAIView;
                        nextRoomBank = NavigationManager.CurrentRoomBank.aiTool;
                    }
                }
                // ---- Music variants ----
                else
                {
                    // From here matching uses the whole command, not toolName, and List.Contains
                    // is case-sensitive: 'Lo-Fi' gives playlist index 3, while 'lo-fi' matches
                    // nothing here.
                    var musicTypes = new List<string> { "Relaxed", "Energetic", "Folk", "Lo-Fi", "Fun", "Cinematic" };
                    // Only 'Stop Music' is compared case-insensitively; it stops playback without
                    // navigating.
                    if (command.Equals("Stop Music", StringComparison.OrdinalIgnoreCase))
                    {
                        // Direct stop command
                        MyNamespace.MusicPlayer.StopAllMusic();
                        return;
                    }
                    else if (musicTypes.Contains(command))
                    {
                        int playlistIndex = musicTypes.IndexOf(command);
                        var music = new MusicBoxView();
                        music.StartWatchMusic(playlistIndex);
                        nextView = music;
                        nextRoomBank = NavigationManager.CurrentRoomBank.musicBoxTool;
                    }
                    else
                    {
                        // Simple navigation
                        var brainBreaks = new List<string> { "Mindfulness", "Movement", "Storm" };
                        if (brainBreaks.Contains(command))
                        {
                            // The index follows list order, so 'Movement' gives 1.
                            int brainBreakIndex = brainBreaks.IndexOf(command);
                            var brainBreakView = new BrainBreakView();
                            brainBreakView.StartWatchBrainBreak(brainBreakIndex);
                            nextView = brainBreakView;
                            nextRoomBank = NavigationManager.CurrentRoomBank.BrainBreaksTool;
                        }
                        else
                        {
                            Log($"Switching on: {command}");
                            // Labels are exact, case-sensitive matches on the full command; each
                            // opens its tool, or, when that tool is already shown, marks a nested
                            // trigger so the tool's ClickAction runs instead.
                            switch (command)
                            {
                                case "Timer":
                                    isNestedTrigger = currentView is TimerView;
                                    // ExtraWait is set on the new Timer, Groups, Music Box,
                                    // Posters and BrainBreaks views this switch creates.
                                    if (!isNestedTrigger) { nextView = new TimerView { ExtraWait = true }; nextRoomBank = NavigationManager.CurrentRoomBank.timerTool; }
                                    break;
                                case "Groups":
                                    isNestedTrigger = currentView is GroupsView;
                                    if (!isNestedTrigger) { nextView = new GroupsView { ExtraWait = true }; nextRoomBank = NavigationManager.CurrentRoomBank.groupsTool; }
                                    break;
                                case "Music Box":
                                    isNestedTrigger = currentView is MusicBoxView;
                                    if (!isNestedTrigger) { nextView = new MusicBoxView { ExtraWait = true }; nextRoomBank = NavigationManager.CurrentRoomBank.musicBoxTool; }
                                    break;
                                case "Bell":
                                    if (currentView is BellView) isNestedTrigger = true; else { nextView = new BellView(); nextRoomBank = NavigationManager.CurrentRoomBank.bellTool; }
                                    break;
                                case "Transition":
                                    if (currentView is TransitionsView) isNestedTrigger = true; else { nextView = new TransitionsView(); nextRoomBank = NavigationManager.CurrentRoomBank.TransitionTool; }
                                    break;
                                case "Sticks":
                                    if (currentView is SticksView) isNestedTrigger = true; else { nextView = new SticksView(); nextRoomBank = NavigationManager.CurrentRoomBank.sticksTool; }
                                    break;
                                case "Tallies":
                                    // 1. IMMEDIATELY toggle if already open (bypasses Gate)
                                    if (currentView is TalliesView openedTallies)
                                    {
                                        GamepadManager.IsGamepadTriggered = false;
                                        openedTallies.ClickAction();
                                        return;
                                    }

                                    // 2. Gate Check for opening
                                    if (!CanWatchOpenToolFromCurrentRoom())
                                    {
                                        if (!IsCurrentRoomATool())
                                        {
                                            DesktopOnlyMessage.ShowPlatformMessage("Watch shortcuts are not available on this screen. Please go to the Main Menu or Tools Menu.");
                                        }
                                        return;
                                    }

                                    // 3. STANDARD FLOW
                                    GamepadManager.IsGamepadTriggered = false;
                                    var talliesView = new TalliesView();
                                    GamepadTriggered?.Invoke();
                                    NavigationManager.NavigateViews(talliesView, NavigationManager.CurrentRoomBank.talliesTool, false, true);
                                    // Posted at Background priority so ClickAction runs after
                                    // higher-priority UI work already queued, rather than inside
                                    // the navigation call.
                                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                    {
                                        talliesView.ClickAction();
                                        GamepadManager.IsGamepadTriggered = false;
                                    }, Avalonia.Threading.DispatcherPriority.Background);
                                    return;
                                case "Notes":
                                    if (currentView is NotesView) isNestedTrigger = true; else { nextView = new NotesView(); nextRoomBank = NavigationManager.CurrentRoomBank.notesTool; }
                                    break;
                                case "Coin & Dice":
                                    if (currentView is CoinView) isNestedTrigger = true; else { nextView = new CoinView(); nextRoomBank = NavigationManager.CurrentRoomBank.coinTool; }
                                    break;
                                case "Time Loss":
                                    if (currentView is TimeLostView) isNestedTrigger = true; else { nextView = new TimeLostView(); nextRoomBank = NavigationManager.CurrentRoomBank.timeLostTool; }
                                    break;
                                case "Hearts":
                                    if (currentView is HeartsView) isNestedTrigger = true; else { nextView = new HeartsView(); nextRoomBank = NavigationManager.CurrentRoomBank.heartsTool; }
                                    break;
                                case "Noise Meter":
                                    if (currentView is NoiseMeterView) isNestedTrigger = true; else { nextView = new NoiseMeterView(); nextRoomBank = NavigationManager.CurrentRoomBank.noiseMeterTool; }
                                    break;
                                case "Posters":
                                    if (currentView is DisplayView) isNestedTrigger = true;
                                    else { nextView = new DisplayView(false) { ExtraWait = true }; nextRoomBank = NavigationManager.CurrentRoomBank.displayTool; }
                                    break;
                                case "BrainBreaks":
                                    if (currentView is BrainBreakView) isNestedTrigger = true;
                                    else { nextView = new BrainBreakView() { ExtraWait = true }; nextRoomBank = NavigationManager.CurrentRoomBank.BrainBreaksTool; }
                                    break;
                                case "return":
                                case "Return":
                                case "Back":
                                    // Back and Return act on whatever view is showing; ClickAction
                                    // is found by reflection, including non-public methods, and
                                    // nothing happens if the view has none.
                                    GamepadManager.IsGamepadTriggered = true;
                                    GamepadManager.IsWindowMaximizedByGamepad = true;

                                    if (currentView != null)
                                    {
                                        var method = currentView.GetType().GetMethod("ClickAction",
                                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                                        if (method != null)
                                        {
                                            method.Invoke(currentView, null); // 'currentView' is the current UserControl
                                        }
                                    }
                                    return;
                            }
                        }
                    }
                }

                // ---- Dispatch to current tool if nested ----
                if (isNestedTrigger)
                {
                    // Nested triggers look up only a public ClickAction, unlike the Back case, and
                    // skip the room gate.
                    GamepadManager.IsGamepadTriggered = true;
                    GamepadManager.IsWindowMaximizedByGamepad = true;
                    if (currentView != null)
                    {
                        currentView.GetType().GetMethod("ClickAction")?.Invoke(currentView, null);
                        return;
                    }
                }
                else if (nextView != null)
                {
                    // Gate Check: Only allow switching rooms if on Main Menu, Watch Menu or if dest is Timer
                    bool isTimer = nextRoomBank == NavigationManager.CurrentRoomBank.timerTool;
                    // Timer skips the gate; any other new tool needs an allowed room. On a tool
                    // screen the command is dropped silently, elsewhere a message is shown, so
                    // 'Bell' sent while Notes is open does nothing.
                    if (!isTimer && !CanWatchOpenToolFromCurrentRoom())
                    {
                        if (!IsCurrentRoomATool())
                        {
                            DesktopOnlyMessage.ShowPlatformMessage("Shortcuts are not available on this screen. Please go to the Main Menu or Tools Menu.");
                        }
                        return;
                    }
                    GamepadManager.IsGamepadTriggered = true;
                    WatchPairingService.GamepadTriggered?.Invoke();

                    // Reached only after the gate passes; GamepadTriggered has just been raised.
                    NavigationManager.NavigateViews(nextView, nextRoomBank, false, true);
                }
            });
        }

        // Current room restrictions for watch shortcuts
        private static bool IsCurrentRoomATool()
        {
            // Used only to decide whether a gated command shows a message: on any listed tool
            // screen a blocked command is dropped quietly.
            return NavigationManager.CurrentRoomState switch
            {
                NavigationManager.CurrentRoomBank.bellTool => true,
                NavigationManager.CurrentRoomBank.timerTool => true,
                NavigationManager.CurrentRoomBank.sticksTool => true,
                NavigationManager.CurrentRoomBank.coinTool => true,
                NavigationManager.CurrentRoomBank.notesTool => true,
                NavigationManager.CurrentRoomBank.groupsTool => true,
                NavigationManager.CurrentRoomBank.talliesTool => true,
                NavigationManager.CurrentRoomBank.heartsTool => true,
                NavigationManager.CurrentRoomBank.noiseMeterTool => true,
                NavigationManager.CurrentRoomBank.musicBoxTool => true,
                NavigationManager.CurrentRoomBank.timeLostTool => true,
                NavigationManager.CurrentRoomBank.displayTool => true,
                NavigationManager.CurrentRoomBank.TransitionTool => true,
                NavigationManager.CurrentRoomBank.BrainBreaksTool => true,
                NavigationManager.CurrentRoomBank.aiTool => true,
                _ => false
            };
        }

        /// <summary>
        /// Draws one random byte per character and maps it into the seven characters '1' to '7' by
        /// remainder; a byte of 200 gives 200 % 7 = 4, which picks '5'. The default length is 9.
        /// </summary>
        public static string GeneratePin(int length = 9)
        {
            char[] chars = new char[length];
            const string validChars = "1234567";

            using (var rng = RandomNumberGenerator.Create())
            {
                byte[] data = new byte[length];
                rng.GetBytes(data);
                for (int i = 0; i < length; i++)
                {
                    chars[i] = validChars[data[i] % validChars.Length];
                }
            }

            return new string(chars);
        }

        // Which rooms allow opening a NEW tool via watch shortcut
        private static bool CanWatchOpenToolFromCurrentRoom()
        {
            // Timer is in both this list and IsCurrentRoomATool, so a new tool can be opened from
            // the timer screen.
            var state = NavigationManager.CurrentRoomState;

            // Opening a new tool is allowed from:
            // - Main menu
            // - Tools menu
            // - Display screen tool
            // - Watch Shortcuts page
            // - Phone shortcuts pages
            // - Timer tool
            return state == NavigationManager.CurrentRoomBank.MainMenu
                || state == NavigationManager.CurrentRoomBank.Tools_Use
                || state == NavigationManager.CurrentRoomBank.displayScreenTool
                || state == NavigationManager.CurrentRoomBank.WatchShortcuts
                || state == NavigationManager.CurrentRoomBank.SmartPhoneShortcuts
                || state == NavigationManager.CurrentRoomBank.iPhoneShortcuts
                || state == NavigationManager.CurrentRoomBank.timerTool;
        }

        // No login: ensure local pin exists (no cloud operations)
        private static async Task EnsurePinNoLoginAsync()
        {
            // An existing PIN is kept, which RefreshPinAsync relies on; otherwise the saved file
            // is tried before a new PIN is generated.
            if (!string.IsNullOrWhiteSpace(_watchPairingCode))
                return;

            _watchPairingCode = LoadLocalWatchPin() ?? GeneratePin();
            Log($"PIN determined: {_watchPairingCode}");
            // Saved even when just loaded, so the file and memory agree.
            SaveLocalWatchPin(_watchPairingCode);
            // Completes synchronously; the Task return lets callers await it like the other PIN
            // methods.
            await Task.CompletedTask;
        }

        // Local watch pin storage
        private static string GetLocalWatchPinFilePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Under the per-user application data folder, so each OS user has a separate PIN file.
            return Path.Combine(appData, "eldaTorData", "watch_pin.txt");
        }

        private static string? LoadLocalWatchPin()
        {
            try
            {
                var path = GetLocalWatchPinFilePath();
                // A missing file or a read error yields null, which makes EnsurePinNoLoginAsync
                // generate a new PIN.
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch { return null; }
        }

        private static void SaveLocalWatchPin(string pin)
        {
            try
            {
                var path = GetLocalWatchPinFilePath();
                // Creates the folder on first save; write failures are swallowed, so the PIN then
                // lives only in memory for this run.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, pin);
            }
            catch { }
        }

        private static void DeleteLocalWatchPin()
        {
            try
            {
                var path = GetLocalWatchPinFilePath();
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        // ---------- Wake / Network handling ----------
        private static void WireUpWakeHandlersOnce()
        {
            // The flag keeps the network handler from being added again on each reconnect; it is
            // never reset, and the handler is never removed.
            if (_wakeHandlersWired) return;
            _wakeHandlersWired = true;

            NetworkChange.NetworkAvailabilityChanged += (sender, e) =>
            {
                if (e.IsAvailable)
                {
                    Log("Network restored. Reconnecting.");
                    // StartListening returns at once when a connect is running or the socket is
                    // open, so repeated notifications do not start a second connect.
                    _ = StartListening();
                }
            };
        }

        public static async Task StopListening()
        {
            Log("StopListening called.");
            try
            {
                // Cancels before disposing so the receive loop's finally sees cancellation and
                // does not reconnect; _ws is set to null so a later StartListening passes its
                // open-socket check, while _wsCts is left for the next connect to replace.
                _wsCts?.Cancel();
                _ws?.Dispose();
                _ws = null;
            }
            catch { /* ignore */ }
            await Task.CompletedTask;
        }
    }
}
