using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Media;
using eldaTor.Models;
using eldaTor.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace eldaTor;

public partial class SlideView : UserControl
{
    /// <summary>
    /// Chooses the image list, some button labels and layout, and the key written into
    /// SlideViewedFlags, as the enum name.
    /// </summary>
    private readonly NavigationManager.CurrentRoomBank _slideRoom;
    /// <summary>
    /// Used only when no callback was given, as the destination once the bank is finished.
    /// </summary>
    private readonly UserControl _nextView;
    private readonly NavigationManager.CurrentRoomBank _nextRoomState;
    /// <summary>
    /// When set, this runs instead of navigating to _nextView. It also lets the last slide of an
    /// unseen bank read "Try It!".
    /// </summary>
    private readonly Action? _afterSlides;
    /// <summary>
    /// Stays empty until Loaded fires. A bank with no case in LoadSlides leaves it empty.
    /// </summary>
    private List<string> _slides = new();
    /// <summary>
    /// Zero-based position in _slides. Only Back and Next change it, and they keep it within 0 to
    /// Count - 1.
    /// </summary>
    private int _currentSlideIndex = 0;
    private bool IsComingFromChoice => _slideRoom == NavigationManager.CurrentRoomBank.ComingFromSlide;
    private bool IsHowToSync => _slideRoom == NavigationManager.CurrentRoomBank.HowToSyncSlide;

    /// <summary>
    /// Always writes the ComingFromSlide key, whatever _slideRoom is. It is called only from the
    /// two choice-button paths.
    /// </summary>
    private void MarkComingFromChoiceSeen()
    {
        UserLocalData.SlideViewedFlags[NavigationManager.CurrentRoomBank.ComingFromSlide.ToString()] = true;
        UserLocalData.SaveFile("SlideViewedFlags");
    }

    /// <summary>
    /// A null nextView throws at once. The other arguments are stored unchecked, and afterSlides
    /// may be null.
    /// </summary>
    public SlideView(NavigationManager.CurrentRoomBank slideRoom, UserControl nextView, NavigationManager.CurrentRoomBank nextRoomState, Action? afterSlides = null)
    {
        _afterSlides = afterSlides;
        _slideRoom = slideRoom;
        _nextView = nextView ?? throw new ArgumentNullException(nameof(nextView));
        _nextRoomState = nextRoomState;

        // Must run before the button backgrounds below are set, because it creates the named
        // controls.
        InitializeComponent();
        Loaded += SlideView_Loaded;

        // Set white backgrounds for the buttons
        BackButton.Background = new SolidColorBrush(Colors.White);
        NextButton.Background = new SolidColorBrush(Colors.White);
    }

    /// <summary>
    /// The order matters: PreloadAudio and DisplaySlide both read the list that LoadSlides fills.
    /// </summary>
    private void SlideView_Loaded(object? sender, RoutedEventArgs e)
    {
        LoadSlides();
        PreloadAudio();
        DisplaySlide();
    }

    private void LoadSlides()
    {
        switch (_slideRoom)
        {
            case NavigationManager.CurrentRoomBank.CSlides:
                // On Windows this bank has three slides: it drops CSlide1 and uses the Windows
                // second slide. On other systems it has four slides with the Mac second slide.
                _slides = OperatingSystem.IsWindows()
                    ? new List<string> { "Assets/Slides/CSlide2Windows.png", "Assets/Slides/CSlide3.png", "Assets/Slides/CSlide4.png" }
                    : new List<string> { "Assets/Slides/CSlide1.png", "Assets/Slides/CSlide2Mac.png", "Assets/Slides/CSlide3.png", "Assets/Slides/CSlide4.png" };
                break;

            case NavigationManager.CurrentRoomBank.IntroSlides:
                _slides = new List<string> { "Assets/Slides/IntroSlide2.png", "Assets/Slides/IntroSlide25Desktop.png" };
                break;

            case NavigationManager.CurrentRoomBank.NotesFeatureSlide:
                _slides = new List<string> { "Assets/Slides/NotesListSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.NotesSlide:
                _slides = new List<string> { "Assets/Slides/NotesSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.BellSlide:
                _slides = new List<string> { "Assets/Slides/BellSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.ClassesSlide:
                _slides = new List<string> { "Assets/Slides/Classes1.png", "Assets/Slides/Classes2.png", "Assets/Slides/Classes3.png" };
                break;

            case NavigationManager.CurrentRoomBank.AiSlide:
                _slides = new List<string> { "Assets/Slides/AiSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.HallpassSlide:
                _slides = new List<string> { "Assets/Slides/Hallpass1.png", "Assets/Slides/Hallpass2.png", "Assets/Slides/Hallpass3.png", "Assets/Slides/Hallpass4.png" };
                break;

            case NavigationManager.CurrentRoomBank.CoinSlide:
                _slides = new List<string> { "Assets/Slides/CoinSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.DisplaysSlide:
                _slides = new List<string> { "Assets/Slides/PostersSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.GroupsSlide:
                _slides = new List<string> { "Assets/Slides/GroupsSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.HeartsSlide:
                _slides = new List<string> { "Assets/Slides/HeartsSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.MusicBoxSlide:
                _slides = new List<string> { "Assets/Slides/MusicBoxSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.NoiseMeterSlide:
                _slides = new List<string> { "Assets/Slides/NoiseMeterSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.RoutinesSlide:
                _slides = new List<string> { "Assets/Slides/RoutinesSlide1.png", "Assets/Slides/RoutinesSlide2.png" };
                break;

            case NavigationManager.CurrentRoomBank.ShortcutSlide:
                _slides = new List<string> { "Assets/Slides/ShortcutSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.SticksSlide:
                _slides = new List<string> { "Assets/Slides/SticksSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.TalliesSlide:
                _slides = new List<string> { "Assets/Slides/TalliesSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.TimeLostSlide:
                _slides = new List<string> { "Assets/Slides/TimeLostSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.TimerSlide:
                _slides = new List<string> { "Assets/Slides/TimerSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.TransitionSlide:
                _slides = new List<string> { "Assets/Slides/TransitionSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.BrainBreaksSlide:
                _slides = new List<string> { "Assets/Slides/BrainBreaksSlides.png" };
                break;

            case NavigationManager.CurrentRoomBank.SeatingSlide:
                _slides = new List<string> { "Assets/Slides/Seating1.png", "Assets/Slides/Seating2.png", "Assets/Slides/Seating3.png" };
                break;

            case NavigationManager.CurrentRoomBank.WatchSlide:
                _slides = new List<string> { "Assets/Slides/watch1.png", "Assets/Slides/watch3.png", "Assets/Slides/watch4.png" };
                break;

            case NavigationManager.CurrentRoomBank.iPhoneSlide:
                _slides = new List<string> { "Assets/Slides/iPhoneSlide1.png", "Assets/Slides/iPhoneSlide2.png", "Assets/Slides/iPhoneSlide3.png" };
                break;

            case NavigationManager.CurrentRoomBank.ComingFromSlide:
                _slides = new List<string> { "Assets/Slides/ComingFromSlide.png" };
                break;

            case NavigationManager.CurrentRoomBank.HowToSyncSlide:
                _slides = new List<string> { "Assets/Slides/HowToSync0.png", "Assets/Slides/HowToSync1.png", "Assets/Slides/HowToSync2.png" };
                break;

            default:
                // For an unlisted bank the list stays empty, so the preload loop does nothing and
                // DisplaySlide returns early. The bank is marked viewed and left about 50 ms
                // later. The task is not awaited.
                _ = MarkViewedAndContinue();
                break;
        }
    }

    /// <summary>
    /// Builds the full sound path under the application base directory. For example,
    /// Assets/Slides/BellSlide.png becomes BaseDirectory/Sounds/Slides/BellSlideA.mp3.
    /// </summary>
    private void PreloadAudio()
    {
        foreach (var slidePath in _slides)
        {
            var audioPath = ConvertImageToAudio(slidePath);
            var fullAudioPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, audioPath);
            SoundManager.Instance.PreloadSound(fullAudioPath);
        }
    }

    /// <summary>
    /// Keeps only the image file name without its folders or extension and appends "A.mp3". For
    /// example, Hallpass2.png maps to Sounds/Slides/Hallpass2A.mp3. Path.Combine uses the
    /// platform's separator.
    /// </summary>
    private string ConvertImageToAudio(string imagePath)
    {
        return Path.Combine("Sounds", "Slides", Path.GetFileNameWithoutExtension(imagePath) + "A.mp3");
    }

    /// <summary>
    /// Redraws the whole UI for _currentSlideIndex: button visibility and labels, image, counter
    /// and narration. Back and Next call it after each index change.
    /// </summary>
    private void DisplaySlide()
    {
        // Guards the _slides[_currentSlideIndex] lookup below, which would throw on an empty list.
        if (_slides.Count == 0) return;

        // The choice screen stacks its two buttons vertically, centred with 12 spacing, and hides
        // the counter.
        if (IsComingFromChoice)
        {
            BackButton.IsVisible = true;
            NextButton.IsVisible = true;
            SlideFractionText.IsVisible = false;

            BottomPanel2.Orientation = Orientation.Vertical;
            BottomPanel2.HorizontalAlignment = HorizontalAlignment.Center;
            BottomPanel2.Spacing = 12;

            // NaN restores automatic width in Avalonia, so each button sizes to its wrapped
            // TextBlock.
            BackButton.Width = double.NaN;
            NextButton.Width = double.NaN;
            BackButton.HorizontalAlignment = HorizontalAlignment.Center;
            NextButton.HorizontalAlignment = HorizontalAlignment.Center;
            BackButton.Content = new TextBlock
            {
                Text = "I'm New!",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };

            NextButton.Content = new TextBlock
            {
                Text = "Sync from Mobile!",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 360
            };
        }
        else
        {
            // Keep Back/Next visibility stable for normal slides too
            BackButton.IsVisible = true;
            NextButton.IsVisible = true;
            SlideFractionText.IsVisible = true;
        }

        // Labels for ordinary banks. A single slide hides Back and the counter. The first intro
        // slide hides Back. The first HowToSync slide says "Back". Any other first slide says
        // "Skip", and OnBackButtonClick checks for that exact text.
        if (!IsComingFromChoice)
        {
            BackButton.IsVisible = true;

            if (_slides.Count == 1)
            {
                BackButton.IsVisible = false;
                SlideFractionText.IsVisible = false;
            }
            else if (_slideRoom == NavigationManager.CurrentRoomBank.IntroSlides && _currentSlideIndex == 0)
            {
                BackButton.IsVisible = false;
            }
            else if (IsHowToSync && _currentSlideIndex == 0)
            {
                BackButton.Content = "Back";
            }
            else
            {
                BackButton.Content = _currentSlideIndex == 0 ? "Skip" : "Back";
            }

            // Example: HallpassSlide has 4 slides, so index 3 is last. With a callback and no true
            // flag stored, Next reads "Try It!". Once the flag is true it reads "Done". Earlier
            // slides read "Next".
            bool isLastSlide = _currentSlideIndex == _slides.Count - 1;
            bool showTryIt = isLastSlide
                             && !(UserLocalData.SlideViewedFlags.TryGetValue(_slideRoom.ToString(), out var viewed) && viewed)
                             && _afterSlides != null;

            NextButton.Content = showTryIt ? "Try It!" : (isLastSlide ? "Done" : "Next");
        }

        // The path is relative to the assembly's avares root. If opening or decoding fails, the
        // exception is dropped and Source is not assigned, so the earlier image stays.
        var slidePath = _slides[_currentSlideIndex];
        try
        {
            var uri = new Uri($"avares://eldaTor/{slidePath}");
            SlideImage.Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(uri));
        }
        catch (Exception) { }
        // Only the CSlides bank gets this extra margin: 70 above and 20 below.
        if (_slideRoom == NavigationManager.CurrentRoomBank.CSlides)
        {
            SlideImage.Margin = new Avalonia.Thickness(0, 70, 0, 20);
        }
        // The counter is one-based. For example, index 1 of three slides shows "2 / 3".
        SlideFractionText.Text = $"{_currentSlideIndex + 1} / {_slides.Count}";

        // Stop any currently playing "current" sound before playing the new one
        SoundManager.Instance.StopSound("current");

        // The name is derived the same way as in PreloadAudio. PlaySound gets only the bare name,
        // such as BellSlideA, not the full path that was preloaded.
        var audioPath = ConvertImageToAudio(slidePath);
        var fileName = Path.GetFileNameWithoutExtension(audioPath);
        SoundManager.Instance.PlaySound(fileName, 1.0f);
    }

    /// <summary>
    /// An async void event handler. It silences all sounds before acting, so narration from the
    /// slide being left never overlaps the next one.
    /// </summary>
    private async void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        SoundManager.Instance.StopAllSounds();
        if (IsComingFromChoice)
        {
            MarkComingFromChoiceSeen();
            NavigationManager.ShowOrRun(
                NavigationManager.CurrentRoomBank.IntroSlides,
                new MainMenuView(),
                NavigationManager.CurrentRoomBank.MainMenu,
                useTransition: true
            );
            return;
        }

        if (IsHowToSync && _currentSlideIndex == 0)
        {
            // On the first HowToSync slide, Back opens a new choice screen, with no callback and
            // the main menu as its destination, and adds it to the back stack.
            NavigationManager.NavigateViews(
                new SlideView(
                    NavigationManager.CurrentRoomBank.ComingFromSlide,
                    new MainMenuView(),
                    NavigationManager.CurrentRoomBank.MainMenu,
                    afterSlides: null),
                NavigationManager.CurrentRoomBank.ComingFromSlide,
                useTransition: true,
                addToBackStack: true);

            return;
        }
        // Compares the label DisplaySlide set. On ordinary slides it is a plain string, so
        // ToString returns the text. The choice screen's TextBlock content was already handled
        // above.
        if (BackButton.Content?.ToString() == "Skip")
            await MarkViewedAndContinue();
        else if (_currentSlideIndex > 0)
        {
            _currentSlideIndex--;
            DisplaySlide();
        }
    }

    /// <summary>
    /// Next moves forward until the last slide. Pressing it on the last slide finishes the bank,
    /// whatever label the button shows.
    /// </summary>
    private async void OnNextButtonClick(object? sender, RoutedEventArgs e)
    {
        SoundManager.Instance.StopAllSounds();
        if (IsComingFromChoice)
        {
            MarkComingFromChoiceSeen();
            // "Sync from Mobile!" marks the choice screen seen and passes the HowToSync bank, with
            // the main menu as next view, to ShowOrRun.
            NavigationManager.ShowOrRun(
                NavigationManager.CurrentRoomBank.HowToSyncSlide,
                new MainMenuView(),
                NavigationManager.CurrentRoomBank.MainMenu,
                useTransition: true
            );
            return;
        }

        if (_currentSlideIndex < _slides.Count - 1)
        {
            _currentSlideIndex++;
            DisplaySlide();
        }
        else
        {
            await MarkViewedAndContinue();
        }
    }

    private bool IsPremiumGuideSlide()
    {

        // Returns true for exactly these eleven banks and false for every other value.
        return _slideRoom == NavigationManager.CurrentRoomBank.CoinSlide ||
             _slideRoom == NavigationManager.CurrentRoomBank.SticksSlide ||
             _slideRoom == NavigationManager.CurrentRoomBank.GroupsSlide ||
             _slideRoom == NavigationManager.CurrentRoomBank.TalliesSlide ||
             _slideRoom == NavigationManager.CurrentRoomBank.TimeLostSlide ||
             _slideRoom == NavigationManager.CurrentRoomBank.HeartsSlide ||


             _slideRoom == NavigationManager.CurrentRoomBank.NoiseMeterSlide ||
             _slideRoom == NavigationManager.CurrentRoomBank.MusicBoxSlide ||
             _slideRoom == NavigationManager.CurrentRoomBank.DisplaysSlide ||

             _slideRoom == NavigationManager.CurrentRoomBank.TransitionSlide ||
             _slideRoom == NavigationManager.CurrentRoomBank.BrainBreaksSlide;




    }

    /// <summary>
    /// The flag is set and saved before continuing. If this bank is shown again, its last slide
    /// therefore reads "Done" rather than "Try It!".
    /// </summary>
    private async Task MarkViewedAndContinue()
    {
        // Mark this slidebank as seen
        UserLocalData.SlideViewedFlags[_slideRoom.ToString()] = true;
        UserLocalData.SaveFile("SlideViewedFlags");

        // After this 50 ms pause, execution resumes on the captured UI context before the callback
        // or navigation runs.
        await Task.Delay(50);

        if (_afterSlides is not null)
        {
            _afterSlides();
        }
        else
        {
            // Navigates without a transition and pushes onto the back stack. The same view and
            // room passed to the constructor are reused.
            NavigationManager.NavigateViews(_nextView, _nextRoomState, useTransition: false, addToBackStack: true);
        }
    }

}
