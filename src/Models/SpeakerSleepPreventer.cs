/*
 * Plays one cached BASS sample on repeat from a single lock-guarded instance, tracking the looping
 * channel and its key in _currentChannel and _currentSoundName. PlayLoop loads the sample on first
 * use, starts a looping channel and records it only once playback has begun. StopLoop stops that
 * channel and clears both fields, and StartPreventSpeakerSleep calls it when given Off.
 */
using System.Collections.Generic;
using System.IO;
using ManagedBass;
using static eldaTor.Models.AppSettingsManager.AppSettings;

namespace eldaTor.Models
{
    public class SpeakerSleepPreventer
    {
        private static readonly object _lock = new();
        private static SpeakerSleepPreventer? _instance;
        /// <summary>
        /// BASS handle of the looping channel; 0 means none is recorded.
        /// </summary>
        private int _currentChannel;
        public static SpeakerSleepPreventer Instance
        {
            get
            {
                lock (_lock)
                {
                    // The lock makes concurrent first calls share one instance, so this class runs
                    // its Bass.Init once.
                    return _instance ??= new SpeakerSleepPreventer();
                }
            }
        }
        private readonly Dictionary<string, int> _sampleCache = new();
        private string _currentSoundName = "";
         
        public void StartPreventSpeakerSleep(PreventSpeakerSleepOptions option)
        {
            if (option == PreventSpeakerSleepOptions.Off)
            {
                StopLoop();
                return;
            }
        }
        private SpeakerSleepPreventer()
        {
            Bass.Init(-1, 44100, DeviceInitFlags.Default);
        }

        // Core playback routine
        private void PlayLoop(string filePath, string soundKey)
        {
            if (!_sampleCache.ContainsKey(soundKey))
                PreloadSound(filePath, soundKey); // fallback

            if (!_sampleCache.TryGetValue(soundKey, out int sample))
                return;

            // The recorded channel is stopped only when a different key is requested.
            if (_currentChannel != 0 && _currentSoundName != soundKey)
                Bass.ChannelStop(_currentChannel);

            int chan = Bass.SampleGetChannel(sample);
            if (chan == 0)
                return;

            // BassFlags.Loop = 4
            Bass.ChannelFlags(chan, BassFlags.Loop, BassFlags.Loop);

            // If playback does not start, the fields keep the previous channel and key.
            if (!Bass.ChannelPlay(chan))
                 return; 
             
             
            _currentChannel = chan;
            _currentSoundName = soundKey;
        }

        // ----------------------
        // Preload helper
        // ----------------------
        private void PreloadSound(string filePath, string soundKey)
        {
            // A missing or unloadable file leaves no cache entry, so PlayLoop returns without
            // playing.
            if (!File.Exists(filePath))
                return;

            int sample = Bass.SampleLoad(filePath, 0, 0, 1, BassFlags.Default);
            if (sample == 0)
                return;

            _sampleCache[soundKey] = sample;
        }
        
        // Optional: Stop everything
        public void StopLoop()
        {
            if (_currentChannel != 0)
            {
                Bass.ChannelStop(_currentChannel);
                _currentChannel = 0;
            }
            _currentSoundName = "";
        }
    }
}
