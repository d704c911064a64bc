/*
 * Shows six genre icons and lets the user start or stop a genre's music by clicking an icon, by
 * cycling with a gamepad press, or through the public speech and watch entry points. Gamepad
 * cycling highlights a genre and, after a short cancellable delay, activates it. Activation
 * toggles `MusicBoxSettings.CurrentPlaying`, starts playback through `MusicBoxManager`, and
 * schedules a return to the previous page about a second later. The current index, two
 * cancellation sources and per-genre shuffled path lists are shared across these paths. An offline
 * banner is shown when the view attaches without internet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MyNamespace;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;

namespace eldaTor
{
    public partial class MusicBoxView : UserControl
    {
        /// <summary>
        /// Fixed order: a position in this list is the genre index (0–5) used by every other
        /// method.
        /// </summary>
        private readonly List<Image> _icons;
        /// <summary>
        /// Maps genre index to its remaining shuffled paths; entries are taken from the front and
        /// the list is rebuilt when it empties.
        /// </summary>
        private readonly Dictionary<int, List<string>> _genreTracks;
        /// <summary>
        /// Can hold 6 when the saved genre name is unknown; no icon exists at that position.
        /// </summary>
        private int _currentSelectedIndex;
        /// <summary>
        /// Each new cycle, speech or watch request, or back press cancels this, so only the latest
        /// pending activation fires.
        /// </summary>
        private CancellationTokenSource _activationDelayTokenSource;
        /// <summary>
        /// Once set by a speech or watch call, a later attach skips the gamepad auto-activation.
        /// </summary>
        private bool SpeechTrigger = false;
        /// <summary>
        /// When true, gamepad activation waits 2000 ms instead of 1000 ms.
        /// </summary>
        public bool ExtraWait = false;

        /// <summary>
        /// Pending delayed back-navigation; replaced on every activation.
        /// </summary>
        private CancellationTokenSource _navigationCancellationTokenSource;
        private DispatcherTimer _offlineBannerTimer;
        /// <summary>
        /// Reset on each attach, so the banner shows at most once per attach.
        /// </summary>
        private bool _offlineBannerShownThisSession;

        public MusicBoxView()
        {
            InitializeComponent(true);

            _icons = new List<Image>
            {
                this.FindControl<Image>("RelaxIcon"),
                this.FindControl<Image>("EnergeticIcon"),
                this.FindControl<Image>("FolkIcon"),
                this.FindControl<Image>("LofiIcon"),
                this.FindControl<Image>("FunIcon"),
                this.FindControl<Image>("IntenseIcon")
            };

            // Counts per genre are 30, 25, 29, 29, 30 and 16; `ResetTrackList` rebuilds the same
            // lists.
            _genreTracks = new Dictionary<int, List<string>>
            {
                { 0, Enumerable.Range(0, 30).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Relax\\relax_{i}.mp3").ToList() },
                { 1, Enumerable.Range(0, 25).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Energetic\\Energetic_{i}.mp3").ToList() },
                { 2, Enumerable.Range(0, 29).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Folk\\folk_{i}.mp3").ToList() },
                { 3, Enumerable.Range(0, 29).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Lo-Fi\\lofi_{i}.mp3").ToList() },
                { 4, Enumerable.Range(0, 30).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Fun\\fun_{i}.mp3").ToList() },
                { 5, Enumerable.Range(0, 16).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Intense\\intense_{i}.mp3").ToList() }
            };

            RandomizeTrackLists();

            // Example: a saved "Pop" gives index 4, while an unrecognized name gives 6, which the
            // range checks below then skip.
            _currentSelectedIndex = string.IsNullOrEmpty(MusicBoxSettings.CurrentPlaying) ? 0 : GetGenreIndexFromString(MusicBoxSettings.CurrentPlaying);
            // In gamepad mode the current genre is announced by voice and fade-highlighted so the
            // user knows where cycling starts.
            if (GamepadManager.IsGamepadTriggered)
            {
                switch (_currentSelectedIndex)
                {
                    case 0: SoundManager.Instance.PlaySound("action_relax"); break;
                    case 1: SoundManager.Instance.PlaySound("action_energetic"); break;
                    case 2: SoundManager.Instance.PlaySound("action_folk"); break;
                    case 3: SoundManager.Instance.PlaySound("action_lofi"); break;
                    case 4: SoundManager.Instance.PlaySound("action_fun"); break;
                    case 5: SoundManager.Instance.PlaySound("action_intense"); break;
                }
                SelectIcon(_currentSelectedIndex);
            }
            // Highlight current icon on page load
            if (!string.IsNullOrEmpty(MusicBoxSettings.CurrentPlaying) && _currentSelectedIndex >= 0 && _currentSelectedIndex < _icons.Count)
            {
                _icons[_currentSelectedIndex].Classes.Add("active-animation");
            }

            // Gives full opacity to the selected icon even when nothing is playing, which is index
            // 0 in that case.
            if (_currentSelectedIndex >= 0 && _currentSelectedIndex < _icons.Count)
            {
                _icons[_currentSelectedIndex].Opacity = 1;
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // Show offline message once (info only, no other UI changes)
            Dispatcher.UIThread.Post(async () =>
            {
                _offlineBannerShownThisSession = false;

                if (!await TextToSpeechManager.Instance.HasInternetAsync(800))
                {
                    ShowOfflineBannerOnce("Internet is needed to play music.");
                }
                else
                {
                    OfflineBanner.IsVisible = false;
                }
            }, DispatcherPriority.Loaded);

            // A speech or watch call has already activated a genre, so no second activation is
            // started.
            if (SpeechTrigger) return;

            if (GamepadManager.IsGamepadTriggered)
            {

                // Activates the current selection after the delay unless the user cycles first.
                StartActivationDelay();
            }
        }

        private void OnViewPointerPressed(object sender, PointerPressedEventArgs e) { }

        /// <summary>
        /// Clicks are ignored in gamepad mode; otherwise the event is marked handled even when the
        /// sender is not one of the icons.
        /// </summary>
        private void Icon_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (!GamepadManager.IsGamepadTriggered)
            {
                if (sender is Image clickedIcon)
                {
                    int clickedIndex = _icons.IndexOf(clickedIcon);
                    if (clickedIndex >= 0)
                    {
                        ActivateIcon(clickedIndex);
                    }
                }
                e.Handled = true;
            }
        }

        public void ClickAction()
        {
            CycleToNextIcon();
        }

        private void CycleToNextIcon()
        {
            _activationDelayTokenSource?.Cancel();
            // Wraps around; example: index 5 becomes 0, and an unknown-genre index of 6 becomes 1.
            _currentSelectedIndex = (_currentSelectedIndex + 1) % _icons.Count;

            switch (_currentSelectedIndex)
            {
                case 0: SoundManager.Instance.PlaySound("action_relax"); break;
                case 1: SoundManager.Instance.PlaySound("action_energetic"); break;
                case 2: SoundManager.Instance.PlaySound("action_folk"); break;
                case 3: SoundManager.Instance.PlaySound("action_lofi"); break;
                case 4: SoundManager.Instance.PlaySound("action_fun"); break;
                case 5: SoundManager.Instance.PlaySound("action_intense"); break;
            }

            SelectIcon(_currentSelectedIndex);
            // Each press restarts the delay, so rapid presses only activate the last selected
            // genre.
            StartActivationDelay();
        }

        /// <summary>
        /// Changes only the visual highlight: the chosen icon gets opacity 1.0 and the fade class,
        /// while the others get 0.6 and lose it. It starts no playback.
        /// </summary>
        private void SelectIcon(int index)
        {
            for (int i = 0; i < _icons.Count; i++)
            {
                _icons[i].Opacity = (i == index) ? 1.0 : 0.6;
                if (i == index)
                {
                    if (!_icons[i].Classes.Contains("fade-animation"))
                        _icons[i].Classes.Add("fade-animation");
                }
                else
                {
                    _icons[i].Classes.Remove("fade-animation");
                }
            }
        }

        /// <summary>
        /// Expects 0–5, or 6 for no action. It activates at once and suppresses the gamepad
        /// auto-activation on a later attach.
        /// </summary>
        public void StartSpeechMusic(int option)
        {
            _activationDelayTokenSource?.Cancel();
            SpeechTrigger = true;
            _currentSelectedIndex = option;
            ActivateIcon(option);
        }

        /// <summary>
        /// Behaves the same as `StartSpeechMusic` for a genre index.
        /// </summary>
        public void StartWatchMusic(int genreIndex)
        {
            _activationDelayTokenSource?.Cancel();
            SpeechTrigger = true;
            _currentSelectedIndex = genreIndex;
            ActivateIcon(genreIndex);
        }

        private void StartActivationDelay()
        {
            _activationDelayTokenSource?.Cancel();
            _activationDelayTokenSource = new CancellationTokenSource();
            CancellationToken token = _activationDelayTokenSource.Token;

            Task.Run(async () =>
            {
                try
                {
                    if (!ExtraWait)
                    {
                        await Task.Delay(1000, token);
                    }
                    else
                    {
                        await Task.Delay(2000, token);
                    }
                    // Reads the index when the delay ends, on a pool thread; `ActivateIcon` moves
                    // its UI work onto the dispatcher.
                    ActivateIcon(_currentSelectedIndex);
                }
                catch (TaskCanceledException) { }
            });
        }

        /// <summary>
        /// Acts as a toggle: choosing the genre already playing stops all music, while any other
        /// genre replaces it.
        /// </summary>
        private void ActivateIcon(int index)
        {
            // Index 6 is the value used for an unknown genre, so nothing is activated.
            if (index == 6) return;
            if (_icons[index] == null) return;

            // Scheduled in both the start and the stop case, so the view leaves after about one
            // second either way.
            StartDelayedNavigation();

            try
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var clickedIcon = _icons[index];
                    string genreName = GetGenreNameFromIndex(index);

                    // Clears every icon's active state and size first, so that at most one icon is
                    // shown as playing.
                    foreach (var icon in _icons)
                    {
                        icon.Opacity = 0.6;
                        icon.Classes.Remove("active-animation");
                        icon.Width = 160;
                        icon.Height = 160;
                    }

                    // Clearing the setting to "" is what makes the next activation of any genre
                    // count as a start.
                    if (MusicBoxSettings.CurrentPlaying == genreName)
                    {
                        MusicPlayer.StopAllMusic();
                        MusicBoxSettings.CurrentPlaying = "";
                    }
                    else
                    {
                        MusicBoxSettings.CurrentPlaying = genreName;
                        clickedIcon.Opacity = 1.0;
                        clickedIcon.Classes.Add("active-animation");

                        PlayMusic(index);
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Inverse of `GetGenreNameFromIndex` for 0–5; any other name maps to 6.
        /// </summary>
        private int GetGenreIndexFromString(string genre)
        {
            return genre switch
            {
                "Relax" => 0,
                "Energetic" => 1,
                "Folk" => 2,
                "Lofi" => 3,
                "Pop" => 4,
                "Cinematic" => 5,
                _ => 6
            };
        }

        /// <summary>
        /// Any index outside 0–5 falls back to "Relax".
        /// </summary>
        private string GetGenreNameFromIndex(int index)
        {
            return index switch
            {
                0 => "Relax",
                1 => "Energetic",
                2 => "Folk",
                3 => "Lofi",
                4 => "Pop",
                5 => "Cinematic",
                _ => "Relax"
            };
        }

        private async Task PlayMusic(int index, bool stopExisting = true)
        {
            // Returns without playing when no list exists for the index.
            if (!_genreTracks.TryGetValue(index, out var trackList) || trackList.Count == 0) return;

            // Takes the front path of the shuffled list. Example: for Intense, the 16th call
            // empties the list, which is then rebuilt and reshuffled.
            var selectedTrack = trackList.First();
            trackList.RemoveAt(0);
            if (trackList.Count == 0)
            {
                ResetTrackList(index);
            }

            // `stopExisting` defaults to true, so earlier music stops before the new genre starts.
            if (stopExisting) MusicPlayer.StopAllMusic();

            float volume;
            // Turns the volume option into a 0–100 value; an unmatched option gives 50.
            switch (MusicBoxSettings.Volume)
            {
                case MusicBoxSettings.VolumeOptions._5Percent: volume = 5; break;
                case MusicBoxSettings.VolumeOptions._10Percent: volume = 10; break;
                case MusicBoxSettings.VolumeOptions._25Percent: volume = 25; break;
                case MusicBoxSettings.VolumeOptions._50Percent: volume = 50; break;
                case MusicBoxSettings.VolumeOptions._75Percent: volume = 75; break;
                case MusicBoxSettings.VolumeOptions._100Percent: volume = 100; break;
                default: volume = 50; break;
            }

            // Playback itself is handed off with just the genre index and the volume.
            MusicBoxManager.PlayGenre(index, volume);
        }

        private void ResetTrackList(int index)
        {
            // An unknown index gets an empty list, which makes `PlayMusic` return early for it.
            _genreTracks[index] = index switch
            {
                0 => Enumerable.Range(0, 30).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Relax\\relax_{i}.mp3").ToList(),
                1 => Enumerable.Range(0, 25).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Energetic\\Energetic_{i}.mp3").ToList(),
                2 => Enumerable.Range(0, 29).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Folk\\folk_{i}.mp3").ToList(),
                3 => Enumerable.Range(0, 29).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Lo-Fi\\lofi_{i}.mp3").ToList(),
                4 => Enumerable.Range(0, 30).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Fun\\fun_{i}.mp3").ToList(),
                5 => Enumerable.Range(0, 16).Select(i => $"Sounds\\Tool Specific Sounds\\Music Box\\Intense\\intense_{i}.mp3").ToList(),
                _ => new List<string>()
            };
            RandomizeTrackList(index);
        }

        private void RandomizeTrackLists()
        {
            // Iterates over a copy of the keys, so values can be replaced while looping.
            foreach (var key in _genreTracks.Keys.ToList())
            {
                RandomizeTrackList(key);
            }
        }

        private void RandomizeTrackList(int index)
        {
            var random = new Random();
            // Shuffles by sorting on random keys, creating a new `Random` on each call.
            _genreTracks[index] = _genreTracks[index].OrderBy(x => random.Next()).ToList();
        }

        private void StartDelayedNavigation()
        {
            // Cancels any earlier pending navigation, so repeated activations lead to one
            // navigation about a second after the last one.
            _navigationCancellationTokenSource?.Cancel();
            _navigationCancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _navigationCancellationTokenSource.Token;

            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await Task.Delay(1000, token);
                    // The navigation call is not awaited.
                    NavigationManager.NavigateBackAsync(false);
                }
                catch (TaskCanceledException) { }
            });
        }

        /// <summary>
        /// Cancels both pending activation and navigation before leaving, so neither fires
        /// afterwards.
        /// </summary>
        private void OnBackButtonClick(object? sender, RoutedEventArgs e)
        {
            _activationDelayTokenSource?.Cancel();
            _navigationCancellationTokenSource?.Cancel();
            NavigationManager.NavigateBackAsync(false);
        }
        private void ShowOfflineBannerOnce(string message, int hideAfterMs = 4500)
        {
            // Only the first call after an attach shows the banner; later calls return at once.
            if (_offlineBannerShownThisSession) return;
            _offlineBannerShownThisSession = true;

            Dispatcher.UIThread.Post(() =>
            {
                OfflineBannerText.Text = message;
                OfflineBanner.IsVisible = true;

                // ensure timer is one-shot
                _offlineBannerTimer?.Stop();
                _offlineBannerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(hideAfterMs) };
                _offlineBannerTimer.Tick += (_, __) =>
                {
                    // Stopping inside `Tick` makes the timer fire once and then hide the banner.
                    _offlineBannerTimer?.Stop();
                    OfflineBanner.IsVisible = false;
                };
                _offlineBannerTimer.Start();
            });
        }

        /// <summary>
        /// Returns true if either the service check or the network-interface check reports
        /// availability, and false if either throws.
        /// </summary>
        private bool IsInternetAvailable()
        {
            try
            {
                var internetAvailable = eldaTor.Services.FirebaseAuthService.IsInternetAvailable();
                bool nicOnline = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
                return internetAvailable || nicOnline;
            }
            catch { return false; }
        }
    }
}
