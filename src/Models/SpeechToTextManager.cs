/*
 * Wraps Windows System.Speech dictation in static start, stop and cancel calls and static events,
 * holding at most one recognizer at a time. OperationLock serializes those calls, while StateLock
 * guards the listening flag and text fields that recognizer callbacks update from their own
 * threads. Recognizer events pass through the Emit helpers, which update that state and raise the
 * public events on the Avalonia UI thread. Each session gets a fresh _sessionEnded source that
 * MarkSessionEnded completes, letting a stop wait for the recognizer's own completion callback.
 * Final phrases can also drive voice commands that open timer, groups or brain-break views.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace eldaTor.Models;

public static class SpeechToTextManager
{
	/// <summary>
	/// Guards the listening flag and text fields, written from recognizer threads and read through
	/// the properties.
	/// </summary>
	private static readonly object StateLock = new();
	/// <summary>
	/// Admits one start, stop or cancel at a time; recognizer callbacks never take it, so
	/// StopDesktopAsync can wait inside it for the completion callback.
	/// </summary>
	private static readonly SemaphoreSlim OperationLock = new(1, 1);

	private static bool _isListening;
	/// <summary>
	/// Set by CancelAsync and cleared by StartAsync; while set, an error on recognition completion
	/// is not reported.
	/// </summary>
	private static bool _ignoreErrors;
	private static string _partialText = string.Empty;
	private static string _transcript = string.Empty;
	private static string _lastError = string.Empty;
	/// <summary>
	/// Completed by MarkSessionEnded; StopDesktopAsync waits on it to learn the recognizer has
	/// finished.
	/// </summary>
	private static TaskCompletionSource<bool>? _sessionEnded;
	private static System.Speech.Recognition.SpeechRecognitionEngine? _desktopRecognizer;

	public static event Action<string>? PartialResult;
	public static event Action<string>? FinalResult;
	public static event Action<string>? ErrorOccurred;
	public static event Action<bool>? ListeningChanged;
	public static event Action? ReadyForSpeech;
	public static event Action? SpeechStarted;
	public static event Action? SpeechEnded;
	
	public static bool IsListening
	{
		get { lock (StateLock) { return _isListening; } }
	}

	public static string PartialText
	{
		get { lock (StateLock) { return _partialText; } }
	}

	public static string Transcript
	{
		get { lock (StateLock) { return _transcript; } }
	}

	public static string LastError
	{
		get { lock (StateLock) { return _lastError; } }
	}
	
	public static string PlatformName =>
		OperatingSystem.IsWindows() ? "Windows" :
		OperatingSystem.IsMacOS() ? "macOS" :
		"Desktop";

	public static bool IsPlatformSupported => OperatingSystem.IsWindows();

	/// <summary>
	/// These discard their tasks, so callers learn of failures only through ErrorOccurred and
	/// LastError.
	/// </summary>
	public static void Start(
		string language = "en-US",
		bool preferOffline = false,
		bool clearExistingText = true) => _ = StartAsync(language, preferOffline, clearExistingText);

	public static void Stop() => _ = StopAsync();

	public static void Cancel() => _ = CancelAsync();

	public static void ResetText()
	{
		lock (StateLock)
		{
			_partialText = string.Empty;
			_transcript = string.Empty;
			_lastError = string.Empty;
		}
	}

	#region -----Start / Stop-------
	/// <summary>
	/// Only the platform is checked: off Windows it reports an error, and on Windows it returns
	/// true without any microphone prompt.
	/// </summary>
	public static async Task<bool> RequestPermissionsAsync()
	{
		try
		{
			if (!OperatingSystem.IsWindows())
			{
				EmitError("Speech-to-text is not currently supported on macOS.");
				return false;
			}

			await Task.CompletedTask;
			return true;
		}
		catch (UnauthorizedAccessException)
		{
			EmitError("Microphone access was denied.");
			return false;
		}
		catch (Exception ex)
		{
			EmitError("Permission check failed: " + ex.Message);
			return false;
		}
	}

	public static async Task<bool> StartAsync(
		string language = "en-US",
		bool preferOffline = false,
		bool clearExistingText = true)
	{
		await OperationLock.WaitAsync();

		try
		{
			// A running session is kept and reported as started, without clearing its text.
			if (IsListening)
				return true;

			if (!IsPlatformSupported)
			{
				EmitError("Speech recognition is not supported on this platform.");
				return false;
			}

			if (string.IsNullOrWhiteSpace(language))
				language = "en-US";

			if (clearExistingText)
				ResetText();

			_ignoreErrors = false;
			// Continuations run asynchronously so code awaiting this does not run inside
			// MarkSessionEnded on the recognizer's thread.
			_sessionEnded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

			if (!await RequestPermissionsAsync())
			{
				// Each failure path completes the session so a later wait on it returns at once.
				MarkSessionEnded();
				return false;
			}

			if (!await (StartDesktopAsync(language)))
			{
				MarkSessionEnded();
				return false;
			}
			
			// The listening flag turns on only after the recognizer is running.
			SetListening(true);
			return true;
		}
		catch (Exception ex)
		{
			EmitError("Unable to start speech recognition: " + ex.Message);
			// Cleanup errors are swallowed so the start error is the one reported.
			try { await CleanupPlatformAsync(true); } catch { }
			MarkSessionEnded();
			return false;
		}
		finally
		{
			OperationLock.Release();
		}
	}

	public static async Task StopAsync()
	{
		await OperationLock.WaitAsync();

		try
		{
			if (!IsListening)
			{
				// Even when not listening, a recognizer left from a partial start is disposed,
				// without cancelling.
				await CleanupPlatformAsync(false);
				return;
			}
			
			await StopDesktopAsync();
		}
		catch (Exception ex)
		{
			EmitError("Unable to stop speech recognition: " + ex.Message);
			try { await CleanupPlatformAsync(true); } catch { }
			MarkSessionEnded();
		}
		finally
		{
			OperationLock.Release();
		}
	}

	public static async Task CancelAsync()
	{
		await OperationLock.WaitAsync();

		try
		{
			// Set before cleanup so a completion error raised while cancelling is not reported.
			_ignoreErrors = true;
			await CleanupPlatformAsync(true);
			MarkSessionEnded();
		}
		catch (Exception)
		{
			MarkSessionEnded();
		}
		finally
		{
			OperationLock.Release();
		}
	}
	#endregion

	public static async Task<string?> ListenOnceAsync(
		string language = "en-US",
		bool preferOffline = false,
		TimeSpan? timeout = null)
	{
		var resultSource = new TaskCompletionSource<string?>(
			TaskCreationOptions.RunContinuationsAsynchronously);

		void onFinal(string text) => resultSource.TrySetResult(text);
		void onError(string error) => resultSource.TrySetResult(null);

		// Attached before StartAsync so a phrase recognized right after start is not missed; the
		// first final phrase wins and any error gives null.
		FinalResult += onFinal;
		ErrorOccurred += onError;

		try
		{
			if (!await StartAsync(language, preferOffline))
				return null;

			// Defaults to 20 seconds; on timeout the result is null.
			var timeoutTask = Task.Delay(timeout ?? TimeSpan.FromSeconds(20));

			var completed = await Task.WhenAny(resultSource.Task, timeoutTask);

			if (completed != resultSource.Task)
				return null;

			return await resultSource.Task;
		}
		finally
		{
			FinalResult -= onFinal;
			ErrorOccurred -= onError;
			// The session is cancelled on the way out whether a phrase arrived, an error occurred
			// or time ran out.
			await CancelAsync();
		}
	}

	public static Task ShutdownAsync() => CancelAsync();
	
	private static async Task CleanupPlatformAsync(bool cancel)
	{ await CleanupDesktopAsync(cancel); }

	private static async Task<bool> WaitForSessionEndAsync(int timeoutMilliseconds)
	{
		var task = _sessionEnded?.Task;

		// No session, or one already ended, counts as ended.
		if (task == null || task.IsCompleted)
			return true;

		// True if the session ended within the timeout, false if the delay finished first.
		var completed = await Task.WhenAny(task, Task.Delay(timeoutMilliseconds));
		return completed == task;
	}

	private static void MarkSessionEnded()
	{
		SetListening(false);
		// TrySetResult makes repeated calls harmless.
		_sessionEnded?.TrySetResult(true);
	}

	private static void SetListening(bool value)
	{
		bool changed;

		lock (StateLock)
		{
			changed = _isListening != value;
			_isListening = value;

			// Stopping discards any unfinished partial phrase.
			if (!value)
				_partialText = string.Empty;
		}

		// Raised only on a real change and after the lock is released, so a handler run inline on
		// the UI thread does not hold StateLock.
		if (changed)
			PostToUi(()=> ListeningChanged?.Invoke(value));
	}

	private static void EmitPartial(string? text)
	{
		if (string.IsNullOrWhiteSpace(text)) return;

		var clean = text.Trim();

		lock (StateLock)
		{
			_partialText = clean;
		}

		PostToUi(()=> PartialResult?.Invoke(clean));
	}

	private static void EmitFinal(string? text)
	{
		if (string.IsNullOrWhiteSpace(text)) return;

		var clean = text.Trim();

		lock (StateLock)
		{
			_partialText = string.Empty;

			// Phrases are joined by one space: "turn on" plus " the lights " becomes "turn on the
			// lights".
			if (string.IsNullOrWhiteSpace(_transcript))
				_transcript = clean;
			else
				_transcript = _transcript + " " + clean;
		}

		PostToUi(()=> FinalResult?.Invoke(clean));
	}

	private static void EmitError(string? message)
	{
		// Blank messages are dropped without changing LastError.
		if (string.IsNullOrWhiteSpace(message)) return;

		lock (StateLock)
		{
			_lastError = message;
		}

		PostToUi(()=> ErrorOccurred?.Invoke(message));
	}

	private static void EmitReady() => PostToUi(()=> ReadyForSpeech?.Invoke());

	private static void EmitSpeechStarted() => PostToUi(()=> SpeechStarted?.Invoke());

	private static void EmitSpeechEnded() => PostToUi(()=> SpeechEnded?.Invoke());
	
	private static void PostToUi(Action action)
	{
		

		try
		{
			// If already on Avalonia UI thread, run immediately
			if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
			{
				action();
				return;
			}

			// From another thread the action is queued on the UI thread; any exception here,
			// including one thrown by an inline handler, is swallowed.
			Avalonia.Threading.Dispatcher.UIThread.Post(action);
		}
		catch (Exception)
		{
	
		}
	}

	#region ------VOICE COMMANDS-------
	private static readonly string[] NumberWords = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };
	private static readonly string[] BrainBreakWords = { "mindfulness", "movement", "storm" };

	/// <summary>
	/// Listens for spoken commands while any is turned on in VoiceCommandsEnabled, which is keyed
	/// by tool ("Timer", "Groups", "BrainBreaks"). Each final phrase goes to HandleVoiceCommand.
	/// Recognition runs on Windows only; elsewhere the start reports its error and nothing is heard.
	/// </summary>
	public static void StartVoiceCommands()
	{
		// With no tool's command on, nothing is subscribed and listening does not start.
		if (!UserLocalData.VoiceCommandsEnabled.ContainsValue(true)) return;
		// Removing before adding keeps a single subscription across repeated calls.
		FinalResult -= HandleVoiceCommand;
		FinalResult += HandleVoiceCommand;
		Start();
	}

	/// <summary>
	/// "start a 5 minute timer" or "thirty seconds timer" starts the timer's speech timer, "groups
	/// of three" the groups display, and "mindfulness", "movement" or "storm" that brain break. A
	/// number is read from digits or from the words one to ten and thirty. Anything else, or a tool
	/// whose command is off, is ignored; Groups and Brain Breaks keep their paywall.
	/// </summary>
	internal static void HandleVoiceCommand(string text)
	{
		var words = text.ToLowerInvariant().Split(new[] { ' ', ',', '.', '!', '?', '-' }, StringSplitOptions.RemoveEmptyEntries);
		// Takes the first word worth more than 0: "start a 5 minute timer" gives 5 and "groups of
		// three" gives the index of "three", 3; "zero" and other words give 0 or -1 and are
		// skipped, leaving 0 if nothing matches.
		int number = words.Select(w => int.TryParse(w, out var n) ? n : w == "thirty" ? 30 : Array.IndexOf(NumberWords, w)).FirstOrDefault(n => n > 0);
		// Index of the first brain-break word present (0 mindfulness, 1 movement, 2 storm), or -1;
		// it is passed on as the option.
		int brainBreak = Array.FindIndex(BrainBreakWords, words.Contains);
		bool Enabled(string tool) => UserLocalData.VoiceCommandsEnabled.TryGetValue(tool, out var on) && on;

		// When Timer is on, a phrase containing "timer" is handled here and never reaches the
		// other branches.
		if (words.Contains("timer") && Enabled("Timer"))
		{
			// A word starting with "second" allows only 30, so "ten seconds timer" maps to Off and
			// is ignored; minute counts other than 1 to 5 and 10 are ignored too.
			var option = words.Any(w => w.StartsWith("second"))
				? (number == 30 ? SpeechTimerOptions.Seconds30 : SpeechTimerOptions.Off)
				: number switch
				{
					1 => SpeechTimerOptions.Minute1,
					2 => SpeechTimerOptions.Minutes2,
					3 => SpeechTimerOptions.Minutes3,
					4 => SpeechTimerOptions.Minutes4,
					5 => SpeechTimerOptions.Minutes5,
					10 => SpeechTimerOptions.Minutes10,
					_ => SpeechTimerOptions.Off
				};
			if (option == SpeechTimerOptions.Off) return;
			var timer = new TimerView();
			timer.StartSpeechTimer(option);
			NavigationManager.NavigateViews(timer, NavigationManager.CurrentRoomBank.timerTool, false, true);
		}
		else if (words.Any(w => w.StartsWith("group")) && number > 1 && Enabled("Groups"))
		{
			if (!NavigationManager.IsRoleActiveOrTransition()) return;
			var groups = new GroupsView();
			// The group size is the spoken number, which must be above 1, so "groups of one" never
			// reaches here.
			groups.StartSpeechTimer(number);
			NavigationManager.NavigateViews(groups, NavigationManager.CurrentRoomBank.groupsTool, false, true);
		}
		else if (brainBreak >= 0 && Enabled("BrainBreaks"))
		{
			if (!NavigationManager.IsRoleActiveOrTransition()) return;
			var brainBreaks = new BrainBreakView();
			brainBreaks.StartSpeechOption(brainBreak);
			NavigationManager.NavigateViews(brainBreaks, NavigationManager.CurrentRoomBank.BrainBreaksTool, false, true);
		}
	}
	#endregion

    #region ------DESKTOP -------
    private static Task<bool> StartDesktopAsync(string language)
	{
		if (!OperatingSystem.IsWindows())
		{
			EmitError("Speech-to-text is not currently supported on macOS.");
			return Task.FromResult(false);
		}
		// Any earlier recognizer is cancelled and disposed first, so at most one engine is held.
		CleanupDesktopRecognizer(true);

		try
		{
			System.Globalization.CultureInfo culture;

			try
			{
				culture = System.Globalization.CultureInfo.GetCultureInfo(language);
			}
			catch
			{
				// An unknown culture name falls back to en-US, though the error text below still
				// shows the requested name.
				culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
			}

			_desktopRecognizer = new System.Speech.Recognition.SpeechRecognitionEngine(culture);
			

			_desktopRecognizer.SetInputToDefaultAudioDevice();
			// Free-form dictation, so recognized text is whatever was said rather than a fixed
			// phrase list.
			_desktopRecognizer.LoadGrammar(new System.Speech.Recognition.DictationGrammar());

			_desktopRecognizer.SpeechHypothesized += DesktopSpeechHypothesized;
			_desktopRecognizer.SpeechDetected += DesktopSpeechDetected;
			_desktopRecognizer.SpeechRecognized += DesktopSpeechRecognized;
			_desktopRecognizer.SpeechRecognitionRejected += DesktopSpeechRejected;
			_desktopRecognizer.RecognizeCompleted += DesktopRecognizeCompleted;

			// Listen until StopAsync() is called explicitly.
			_desktopRecognizer.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);

			EmitReady();
			// All work above is synchronous, so a completed task is returned.
			return Task.FromResult(true);
		}
		catch (Exception ex)
		{
			CleanupDesktopRecognizer(true);
			EmitError(
				$"Windows speech recognition failed to start. " +
				$"Make sure the '{language}' Windows speech language is installed. " +
				$"Details: {ex.Message}");
			return Task.FromResult(false);
		}
	}

	private static async Task StopDesktopAsync()
	{
		var recognizer = _desktopRecognizer;

		if (recognizer == null)
		{
			MarkSessionEnded();
			return;
		}

		try
		{
			// Stops after the current phrase; DesktopRecognizeCompleted then cleans up and ends
			// the session, which the wait below observes.
			recognizer.RecognizeAsyncStop();

			// If completion does not come within 3.5 seconds, the recognizer is cancelled and the
			// session ended here.
			if (!await WaitForSessionEndAsync(3500))
			{
				CleanupDesktopRecognizer(true);
				MarkSessionEnded();
			}
		}
		catch (Exception ex)
		{
			EmitError("Windows speech recognition failed to stop: " + ex.Message);
			CleanupDesktopRecognizer(true);
			MarkSessionEnded();
		}
	}

	private static Task CleanupDesktopAsync(bool cancel)
	{
		CleanupDesktopRecognizer(cancel);
		return Task.CompletedTask;
	}
	private static void CleanupDesktopRecognizer(bool cancel)
	{
		var recognizer = _desktopRecognizer;
		// Cleared first so a second call finds null and returns.
		_desktopRecognizer = null;

		if (recognizer == null) return;

		// Handlers are detached before cancelling and disposing, so no further results reach the
		// Emit helpers.
		recognizer.SpeechHypothesized -= DesktopSpeechHypothesized;
		recognizer.SpeechDetected -= DesktopSpeechDetected;
		recognizer.SpeechRecognized -= DesktopSpeechRecognized;
		recognizer.SpeechRecognitionRejected -= DesktopSpeechRejected;
		recognizer.RecognizeCompleted -= DesktopRecognizeCompleted;

		if (cancel)
		{
			// Cancel drops any phrase in progress; the completion path passes false because
			// recognition has already ended.
			try { recognizer.RecognizeAsyncCancel(); } catch { }
		}

		try { recognizer.Dispose(); } catch { }
	}

	private static void DesktopSpeechHypothesized(
		object? sender,
		System.Speech.Recognition.SpeechHypothesizedEventArgs args)
	{
		EmitPartial(args.Result?.Text);
	}

	private static void DesktopSpeechDetected(
		object? sender,
		System.Speech.Recognition.SpeechDetectedEventArgs args)
	{
		EmitSpeechStarted();
	}

	private static void DesktopSpeechRecognized(
		object? sender,
		System.Speech.Recognition.SpeechRecognizedEventArgs args)
	{
		if (args.Result == null || string.IsNullOrWhiteSpace(args.Result.Text))
			return;

		// Ignore very low-confidence results
		if (args.Result.Confidence < 0.55f)
			return;

		// Only a phrase with confidence 0.55 or more gets here, so a 0.5 result is dropped; each
		// accepted phrase raises FinalResult and then SpeechEnded.
		EmitFinal(args.Result.Text);
		EmitSpeechEnded();
	}

	private static void DesktopSpeechRejected(
		object? sender,
		System.Speech.Recognition.SpeechRecognitionRejectedEventArgs args)
	{
		// Intentionally silent.
		// Windows rejects random background noise frequently.
	}

	private static void DesktopRecognizeCompleted(
		object? sender,
		System.Speech.Recognition.RecognizeCompletedEventArgs args)
	{
		// Errors reach ErrorOccurred unless CancelAsync set _ignoreErrors.
		if (args.Error != null && !_ignoreErrors)
		{
			EmitError(
				"Windows speech recognition stopped with an error: " +
				args.Error.Message);
		}

		// Cleanup without cancel, then MarkSessionEnded completes _sessionEnded, releasing any
		// wait in StopDesktopAsync.
		CleanupDesktopRecognizer(false);
		MarkSessionEnded();
	}
    #endregion
}
