/*
 * Drives the teacher's tools in a headless Avalonia app. Each test first writes the static
 * settings the tool reads, then opens the tool from the Tools menu, often through its intro slide,
 * and checks the view's labels, the shared SoundManager, saved data or a prompt window. The
 * constructor resets program state before every test. A static class handler remembers the last
 * window opened anywhere, which is how prompts are found and clicked. Because nothing runs the
 * dispatcher for the tests, Click and Until run queued UI work themselves, and every wait polls a
 * condition until navigation has settled.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using eldaTor.Views;
using Xunit;

namespace eldaTor.Tests;

/// <summary>
/// xUnit makes one CloudStandInFixture for all tests in this class but a new NewToolsTests instance
/// for each test, so the constructor below runs before every test.
/// </summary>
public class NewToolsTests : IClassFixture<CloudStandInFixture>
{
    /// <summary>
    /// Runs before each test body, so settings, flags and lists written by an earlier test cannot
    /// change what this one sees.
    /// </summary>
    public NewToolsTests() => ProgramState.Reset();

    /// <summary>
    /// Static so the static class handler can write it; it holds whatever window opened most
    /// recently, MainWindow included, so waits compare its Title rather than just checking for
    /// non-null.
    /// </summary>
    private static Window? _lastOpened;

    /// <summary>
    /// A static constructor runs once, so the handler is registered a single time and then fires
    /// for every Window's opened event in every test.
    /// </summary>
    static NewToolsTests() =>
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => _lastOpened = w);

    // Starts the program on a screen, as the Tools button opens the Tools menu.
    private static async Task<T> StartAt<T>(T view, NavigationManager.CurrentRoomBank room) where T : UserControl
    {
        // A slide left running by earlier navigation would block NavigateViews, so this waits for
        // it to end first.
        await Until(() => !NavigationManager.IsNavigationBlocked);
        // Clearing it means a prompt opened before this point cannot satisfy a later wait;
        // MainWindow becomes the value as soon as it is shown.
        _lastOpened = null;
        new MainWindow().Show();
        // Runs the window's queued start-up work before navigating, so the navigation lands on a
        // loaded host.
        Dispatcher.UIThread.RunJobs();
        NavigationManager.isToolUse = true;
        // With no transition the view becomes current at once, so the caller can use its buttons
        // straight away.
        NavigationManager.NavigateViews(view, room, useTransition: false);
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    // Clicks a button that opens a tool. The first use goes through the tool's intro slide
    // ("Try It!"); once it is seen (role given), a paid tool needs a role.
    private static async Task<UserControl> ClickThroughSlide(Button button, string slide, string? role = null)
    {
        // The dictionary is read, changed and assigned back. Example: role null sets the flag
        // false so the intro slide shows; role "None" sets it true and the role is stored, so the
        // slide is skipped and the role decides the screen.
        var flags = UserLocalData.SlideViewedFlags;
        flags[slide] = role != null;
        UserLocalData.SlideViewedFlags = flags;
        if (role != null) UserLocalData.CurrentUserRole = role;
        Click(button);
        if (role == null)
        {
            // Clicking Next only makes sense once the slide is the current view and its incoming
            // transition has ended.
            await Until(() => NavigationManager.GetCurrentView() is SlideView && !NavigationManager.IsNavigationBlocked);
            Click(((SlideView)NavigationManager.GetCurrentView()).NextButton);
        }
        // Whatever follows the slide is returned: the tool itself, or for a paid tool whose role
        // does not allow it, the login screen the caller checks for.
        await Until(() => NavigationManager.GetCurrentView() is not SlideView && !NavigationManager.IsNavigationBlocked);
        return NavigationManager.GetCurrentView();
    }

    /// <summary>
    /// The selector receives the menu instance StartAt created, so tests can name a tile as m =&gt;
    /// m.BellButton without holding the menu.
    /// </summary>
    private static async Task<UserControl> OpenFromToolsMenu(Func<SelectToolView, Button> tile, string slide, string? role = null)
    {
        var menu = await StartAt(new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use);
        return await ClickThroughSlide(tile(menu), slide, role);
    }

    /// <summary>
    /// Matches a button by any TextBlock in its visual subtree with exactly this text; First throws
    /// when none matches, which fails the test.
    /// </summary>
    private static Button ButtonWithText(Control root, string text) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    private static void Click(Button b)
    {
        // Raising ClickEvent runs the button's Click handlers with no pointer input; RunJobs then
        // runs any work those handlers posted to the UI thread.
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Checks the condition before each delay, so a condition that already holds returns at once.
    /// The count only adds the 20 ms delays: the default 8000 allows about 400 polls, and real time
    /// can be longer. The assert fails the test with "timed out".
    /// </summary>
    private static async Task Until(Func<bool> done, int ms = 8000)
    {
        for (int waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < ms, "timed out");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// Every name of SoundOptions, "Off" included, is tried as a sound key, so this is true if any
    /// bell sound is playing.
    /// </summary>
    private static bool AnyAlertPlaying() =>
        Enum.GetNames<BellSettings.SoundOptions>().Any(SoundManager.Instance.IsSoundPlaying);

    [AvaloniaFact]
    public async Task Bell_tile_rings_the_chosen_bell_and_ClickAction_rings_it_again()
    {
        BellSettings.Sound = BellSettings.SoundOptions.Doorbell;
        BellSettings.Sound2 = BellSettings.SoundOptions.Off;
        // Stops sounds left from earlier tests so the assertions below only see sound started by
        // this one.
        SoundManager.Instance.StopAllSounds();

        var bell = Assert.IsType<BellView>(await OpenFromToolsMenu(m => m.BellButton, "BellSlide"));
        Assert.True(SoundManager.Instance.IsSoundPlaying("Doorbell"));
        // With Sound2 set to Off the second bell button is hidden.
        Assert.False(bell.Sound2Button.IsVisible);

        // Stopping before ClickAction means the next assertion proves ClickAction rang the bell
        // again, not the ring from opening.
        SoundManager.Instance.StopAllSounds();
        bell.ClickAction();
        Assert.True(SoundManager.Instance.IsSoundPlaying("Doorbell"));
    }

    [AvaloniaFact]
    public async Task Bell_set_to_Off_plays_nothing_and_the_second_bell_plays_Sound2()
    {
        BellSettings.Sound = BellSettings.SoundOptions.Off;
        BellSettings.Sound2 = BellSettings.SoundOptions.Piano;
        SoundManager.Instance.StopAllSounds();

        var bell = Assert.IsType<BellView>(await OpenFromToolsMenu(m => m.BellButton, "BellSlide"));
        bell.ClickAction();
        // AnyAlertPlaying checks every bell option, so this proves that no bell of any kind
        // started.
        Assert.False(AnyAlertPlaying());

        // The second button is usable here because Sound2 is not Off.
        Click(bell.Sound2Button);
        Assert.True(SoundManager.Instance.IsSoundPlaying("Piano"));
    }

    /// <summary>
    /// Each case pairs a range with its allowed faces; _2Digit has no list and is checked as a
    /// number from 10 to 99.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(CoinSettings.DefaultRangeOptions._Coin, "Heads Tails")]
    [InlineData(CoinSettings.DefaultRangeOptions._Dice, "1 2 3 4 5 6")]
    [InlineData(CoinSettings.DefaultRangeOptions._1Digit, "0 1 2 3 4 5 6 7 8 9")]
    [InlineData(CoinSettings.DefaultRangeOptions._2Digit, null)]
    public async Task Coin_tile_draws_within_the_default_range(CoinSettings.DefaultRangeOptions range, string? faces)
    {
        CoinSettings.DefaultRange = range;
        // With Anticipation off the result is already in the label after ClickAction and RunJobs,
        // which the loop reads at once.
        CoinSettings.Anticipation = CoinSettings.AnticipationOptions.Off;

        var coin = Assert.IsType<CoinView>(await OpenFromToolsMenu(m => m.CoinDiceButton, "CoinSlide"));
        // Thirty draws make a value outside the range likely to show up, though a random draw is
        // not certain to hit every face.
        for (int i = 0; i < 30; i++)
        {
            coin.ClickAction();
            Dispatcher.UIThread.RunJobs();
            string result = coin.ResultLabel.Text!;
            // Example: "1 2 3 4 5 6" splits into six strings and a result of "4" is among them; in
            // the numeric case int.Parse throws on a non-number, which also fails the test.
            if (faces != null) Assert.Contains(result, faces.Split(' '));
            else Assert.InRange(int.Parse(result), 10, 99);
        }
    }

    [AvaloniaFact]
    public async Task Coin_with_Anticipation_plays_the_suspense_before_the_result_stays()
    {
        CoinSettings.DefaultRange = CoinSettings.DefaultRangeOptions._Dice;
        CoinSettings.Anticipation = CoinSettings.AnticipationOptions.On;
        SoundManager.Instance.StopAllSounds();

        var coin = Assert.IsType<CoinView>(await OpenFromToolsMenu(m => m.CoinDiceButton, "CoinSlide"));
        // While the suspense plays, the label's brush is some colour other than black.
        Assert.True(SoundManager.Instance.IsSoundPlaying("coin_anticipation"));
        Assert.NotEqual(Avalonia.Media.Colors.Black, ((Avalonia.Media.ISolidColorBrush)coin.ResultLabel.Foreground!).Color);

        // The label turning black marks the final result, which is then read as a die face from 1
        // to 6.
        await Until(() => ((Avalonia.Media.ISolidColorBrush)coin.ResultLabel.Foreground!).Color == Avalonia.Media.Colors.Black);
        Assert.InRange(int.Parse(coin.ResultLabel.Text!), 1, 6);
    }

    [AvaloniaFact]
    public async Task Paid_tool_after_its_intro_slide_needs_a_role()
    {
        // Role "None" marks CoinSlide as seen, so the slide is skipped, and the Coin tool opens
        // the login screen instead of itself.
        Assert.IsType<UserLoginView>(await OpenFromToolsMenu(m => m.CoinDiceButton, "CoinSlide", role: "None"));
    }

    [AvaloniaFact]
    public async Task Transitions_tile_plays_the_song_and_counts_down_its_length()
    {
        TransitionsSettings.TransitionSong = TransitionsSettings.TransitionSongOptions.FeelGood17;
        TransitionsSettings.VocalCountdown = TransitionsSettings.VocalCountdownOptions.Off;
        SoundManager.Instance.StopAllSounds();

        var view = Assert.IsType<TransitionsView>(await OpenFromToolsMenu(m => m.TransitionsButton, "TransitionSlide"));
        // The song's display name and its full 17-second length are shown as soon as the tool
        // opens.
        Assert.Equal("Feel Good", view.SongLabel.Text);
        Assert.Equal("0:17", view.CountdownLabel.Text);
        Assert.True(SoundManager.Instance.IsSoundPlaying("FeelGood17"));

        // The shortcut action ends the transition early.
        view.ClickAction();
        // Ending early navigates back to the Tools menu and stops the song.
        await Until(() => NavigationManager.GetCurrentView() is SelectToolView && !NavigationManager.IsNavigationBlocked);
        Assert.False(SoundManager.Instance.IsSoundPlaying("FeelGood17"));
    }

    [AvaloniaFact]
    public async Task Transition_with_VocalCountdown_speaks_the_last_ten_seconds()
    {
        TransitionsSettings.TransitionSong = TransitionsSettings.TransitionSongOptions.ShortJingle15;
        TransitionsSettings.VocalCountdown = TransitionsSettings.VocalCountdownOptions.On;
        SoundManager.Instance.StopAllSounds();

        var view = Assert.IsType<TransitionsView>(await OpenFromToolsMenu(m => m.TransitionsButton, "TransitionSlide"));
        // Not playing at first: ShortJingle15 starts at fifteen seconds, so the spoken countdown
        // starts about five seconds later, inside Until's 8000 ms default.
        Assert.False(SoundManager.Instance.IsSoundPlaying("countdown10"));
        await Until(() => SoundManager.Instance.IsSoundPlaying("countdown10"));
        Assert.Equal("0:10", view.CountdownLabel.Text);
        // Clicks the view's first button to leave, then waits for that navigation to finish so
        // nothing is still blocked when the test ends.
        Click(view.GetVisualDescendants().OfType<Button>().First());
        await Until(() => !NavigationManager.IsNavigationBlocked);
    }

    [AvaloniaFact]
    public async Task Transition_song_Off_plays_nothing()
    {
        TransitionsSettings.TransitionSong = TransitionsSettings.TransitionSongOptions.Off;
        SoundManager.Instance.StopAllSounds();

        var view = Assert.IsType<TransitionsView>(await OpenFromToolsMenu(m => m.TransitionsButton, "TransitionSlide"));
        // With no song, the countdown label reads "Off" instead of a time.
        Assert.Equal("Off", view.CountdownLabel.Text);
        // The predicate overload checks each song option name as a sound key and fails if any of
        // them is playing.
        Assert.DoesNotContain(Enum.GetNames<TransitionsSettings.TransitionSongOptions>(), SoundManager.Instance.IsSoundPlaying);
    }

    // A 1x1 PNG, as the teacher's own poster image.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    [AvaloniaFact]
    public async Task Posters_tile_shows_the_selected_posters_with_the_uploaded_image_next_and_previous()
    {
        // The image is written into the uploads folder under the poster's name with a
        // ".customRockPaper" extension, which the view loads as that poster's picture.
        File.WriteAllBytes(Path.Combine(LauncherPaths.UploadsPath, "Our Class Rules.customRockPaper"), Png);
        // UserDisplays marks "Our Class Rules" as the teacher's own poster; SelectedDisplays
        // chooses the three to show.
        DisplaySettings.UserDisplays = new List<string> { "Our Class Rules" };
        DisplaySettings.SelectedDisplays = new List<string> { "Our Class Rules", "World Map", "Alphabet" };

        var view = Assert.IsType<DisplayView>(await OpenFromToolsMenu(m => m.PostersButton, "DisplaysSlide"));
        // GetDisplayView returns this same instance, which the shortcut test relies on to find the
        // open poster view.
        Assert.Same(view, NavigationManager.GetDisplayView());
        // The page order these checks imply is Alphabet (1), World Map (2), Our Class Rules (3),
        // not the list order: two ClickActions go 1→2→3, and Left goes 3→2.
        Assert.Equal(("Alphabet", "1 / 3"), (view.PosterNameLabel.Text, view.PageLabel.Text));

        view.ClickAction();
        view.ClickAction();
        Assert.Equal("Our Class Rules", view.PosterNameLabel.Text);
        // The uploaded file gave the teacher's poster an image source.
        Assert.NotNull(view.PosterImage.Source);

        // A Left key press raised on the view itself moves to the previous poster.
        view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Left });
        Assert.Equal("World Map", view.PosterNameLabel.Text);
    }

    [AvaloniaFact]
    public async Task Posters_shortcut_opens_them_and_a_second_press_shows_the_next()
    {
        DisplaySettings.UserDisplays = new List<string>();
        DisplaySettings.SelectedDisplays = new List<string> { "Solar System", "Color Wheel" };
        // Opening from the Tools menu gives a known room before the shortcut navigates away from
        // it.
        await StartAt(new SelectToolView(), NavigationManager.CurrentRoomBank.Tools_Use);

        // A clap, or a main-window key set to Posters.
        ClapManager.NavigateBasedOnShortcut(ShortcutsManager.ShortcutOptions.Displays);
        // GetDisplayView is null until the poster view opens, hence the null-conditional in the
        // wait.
        await Until(() => NavigationManager.GetDisplayView()?.PosterNameLabel.Text == "Solar System");
        Assert.Equal(NavigationManager.CurrentRoomBank.displayTool, NavigationManager.CurrentRoomState);

        // A second press while the posters are open moves to the next poster and does not open a
        // fresh view.
        ClapManager.NavigateBasedOnShortcut(ShortcutsManager.ShortcutOptions.Displays);
        await Until(() => NavigationManager.GetDisplayView()!.PosterNameLabel.Text == "Color Wheel");
        await Task.Delay(1100); // the view fits the host again after 1 s
    }

    [AvaloniaFact]
    public async Task Recorded_note_is_saved_with_its_transcript_and_shows_in_the_Notes_list()
    {
        // An empty list, so the saved note must be the single entry afterwards.
        NotesManager.NotesList = new List<CreatedNotes>();
        var setUp = await StartAt(new FeaturesMenu(), NavigationManager.CurrentRoomBank.Features);
        // The Notes feature opens a ListView through its own intro slide; the list fills in
        // asynchronously, hence the wait for its "Record Note" cell.
        var list = Assert.IsType<ListView>(await ClickThroughSlide(ButtonWithText(setUp, "Notes"), "NotesFeatureSlide"));
        await Until(() => list.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Record Note"));
        // Recording a note goes through a second slide, and the NotesView that opens has already
        // started recording.
        var notes = Assert.IsType<NotesView>(await ClickThroughSlide(ButtonWithText(list, "Record Note"), "NotesSlide"));
        Assert.True(AudioRecorderManager.IsRecording);

        // Records for half a second so the saved audio file holds real data for the size check.
        await Task.Delay(500);
        // ClickAction ends the recording; the wait then requires the list back on screen and one
        // note saved.
        notes.ClickAction();
        await Until(() => NavigationManager.GetCurrentView() == list && !NavigationManager.IsNavigationBlocked && NotesManager.NotesList.Count == 1);

        var note = NotesManager.NotesList[0];
        Assert.StartsWith("(stand-in transcript: 0.", note.UserText);
        Assert.True(new FileInfo(note.AudioFilePath!).Length > 44 + 8000);
        // The transcript is shown in an editable TextBox in the list, not only stored.
        await Until(() => list.GetVisualDescendants().OfType<TextBox>().Any(t => t.Text == note.UserText));
    }

    [AvaloniaFact]
    public async Task AI_answers_from_the_service_after_consent_at_the_grade_level_and_speaks_it()
    {
        UserLocalData.HasAcceptedAIPermissions = false;
        AISettings.GradeLevel = AISettings.GradeLevelOptions.LowerElementary;
        AISettings.SpokenResponse = AISettings.SpokenResponseOptions.On;
        // Consent is turned off first so asking must raise the permission prompt.
        var ai = Assert.IsType<AIView>(await OpenFromToolsMenu(m => m.AiButton, "AiSlide"));

        ai.QuestionBox.Text = "Why do leaves change colour?";
        Click(ai.AskButton);
        // The prompt is a separate window found through the class handler's _lastOpened and its
        // Title.
        await Until(() => _lastOpened?.Title == "AI Permission");
        Click(_lastOpened!.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Accept"));

        // Only after Accept does the answer appear; the grade level and the question are both
        // echoed in it.
        await Until(() => !string.IsNullOrEmpty(ai.AnswerText.Text));
        Assert.StartsWith("(Stand-in answer for grade LowerElementary;", ai.AnswerText.Text);
        Assert.Contains("You asked: \"Why do leaves change colour?\"", ai.AnswerText.Text);
        Assert.True(UserLocalData.HasAcceptedAIPermissions);
        // Spoken answers are cached as audio files in a TTSCache folder under the user's
        // application data.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "864914998", "TTSCache");
        // The file's full path serves as the sound key, so a match proves the cached speech for
        // this answer is playing.
        await Until(() => Directory.Exists(cache) && Directory.GetFiles(cache, "tts__Stand_in_answer*").Any(SoundManager.Instance.IsSoundPlaying));
    }

    [AvaloniaFact]
    public async Task AI_without_consent_sends_nothing()
    {
        UserLocalData.HasAcceptedAIPermissions = false;
        var ai = Assert.IsType<AIView>(await OpenFromToolsMenu(m => m.AiButton, "AiSlide"));

        // Calls StartWatchAI directly with the question, without the text box or Ask button.
        ai.StartWatchAI("What is a noun?");
        await Until(() => _lastOpened?.Title == "AI Permission");
        Click(_lastOpened!.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Not Now"));

        // Declining leaves a status asking for permission, no answer text and the consent flag
        // still false.
        await Until(() => ai.StatusLabel.Text!.Contains("needs your permission"));
        Assert.True(string.IsNullOrEmpty(ai.AnswerText.Text));
        Assert.False(UserLocalData.HasAcceptedAIPermissions);
    }

    [AvaloniaFact]
    public async Task Okay_dont_show_again_prompt_shows_and_returns_the_choice()
    {
        // Cleared so only the prompt opened below can match the Title wait.
        _lastOpened = null;
        // Not awaited yet: the task finishes only when a button in the prompt is clicked.
        var answer = DesktopOnlyMessage.ShowOkayDontShowAgainPromptAsync("Recurring Subscription Still Active", "…");
        await Until(() => _lastOpened?.Title == "Recurring Subscription Still Active");
        Click(ButtonWithText(_lastOpened!, "Don't Show Again"));
        // Choosing "Don't Show Again" completes the task with true.
        Assert.True(await answer);
    }
}
