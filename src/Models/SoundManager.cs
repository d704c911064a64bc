/*
 * Plays short sound files through BASS from a single lazily created instance, caching one loaded
 * sample and the last started channel per key. A key is the file name without extension, so
 * "bell", "Sounds/bell.mp3" and a full path ending in bell.wav all share one entry. PlaySound
 * loads on first use through PreloadDesktop, which finds the file with ResolveDesktopPath; the
 * stop and query methods then look up the same key. A failed load leaves no sample cached, so a
 * later call tries the load again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ManagedBass;

namespace eldaTor.Models;

public class SoundManager
{
    private static SoundManager? _instance;
    private static readonly object _lock = new();

    /// <summary>
    /// Created on first access through LazyInitializer, so Bass.Init in the constructor runs before
    /// any sound call.
    /// </summary>
    public static SoundManager Instance =>
        LazyInitializer.EnsureInitialized(ref _instance, () => new SoundManager());

    /// <summary>
    /// Sample handles from Bass.SampleLoad, keyed by file name without extension; an entry is added
    /// only for a nonzero handle.
    /// </summary>
    private readonly Dictionary<string, int> _sampleCache = new();
    /// <summary>
    /// The most recent channel started for each key; entries stay after playback ends, so
    /// IsSoundPlaying must also ask BASS whether the channel is still playing.
    /// </summary>
    private readonly Dictionary<string, int> _channelCache = new();

    private SoundManager()
    {
        // Opens the default output device (-1) at 44100 Hz, which the sample and channel calls
        // below depend on.
        Bass.Init(-1, 44100, DeviceInitFlags.Default);
    }
    
    public void PreloadSound(string filePathOrKey)
    {
        if (string.IsNullOrWhiteSpace(filePathOrKey))
            return;

        PreloadDesktop(filePathOrKey);
    }

    public void PlaySound(string soundNameOrPath, float volume = 1.0f)
    {
        if (string.IsNullOrWhiteSpace(soundNameOrPath))
            return;

        // Out-of-range volumes are pinned: 1.5 plays at 1.0, while -0.2 becomes 0 and the next
        // check returns without playing.
        volume = Math.Clamp(volume, 0.0f, 1.0f);

        if (volume <= 0)
            return;

        PlayDesktop(soundNameOrPath, volume);
    }

    public void StopSound(string keyOrPath)
    {
        // Reduces the argument to its cache key, so "Sounds/bell.mp3" stops the channel stored
        // under "bell".
        var key = Path.GetFileNameWithoutExtension(keyOrPath);

        if (_channelCache.TryGetValue(key, out int chan))
        {
            try { Bass.ChannelStop(chan); }
            catch { }
            // The entry is dropped even if stopping threw, so the key no longer counts as playing.
            _channelCache.Remove(key);
        }
    }

    public void StopAllSounds()
    {
        foreach (var chan in _channelCache.Values)
        {
            try { Bass.ChannelStop(chan); }
            catch { }
        }

        _channelCache.Clear();
    }

    public bool IsSoundPreloaded(string keyOrPath)
    {
        if (string.IsNullOrWhiteSpace(keyOrPath))
            return false;

        var key = Path.GetFileNameWithoutExtension(keyOrPath);
        return _sampleCache.ContainsKey(key);
    }

    public bool IsSoundPlaying(string keyOrPath)
    {
        if (string.IsNullOrWhiteSpace(keyOrPath))
            return false;

        var key = Path.GetFileNameWithoutExtension(keyOrPath);

        // True only when a channel is recorded for the key and BASS still reports it playing; a
        // finished sound returns false.
        return
            _channelCache.TryGetValue(key, out int chan) &&
            Bass.ChannelIsActive(chan) == PlaybackState.Playing;
    }

    // ---------------- INTERNAL --------------- //
    
    private void PreloadDesktop(string pathOrKey)
    {
        var fullPath = ResolveDesktopPath(pathOrKey);

        if (fullPath == null)
            return;

        // The key comes from the resolved file, so input "bell" found as Sounds/bell.wav is stored
        // as "bell", the same key PlayDesktop derives from its input.
        var key = Path.GetFileNameWithoutExtension(fullPath);

        if (_sampleCache.ContainsKey(key))
            return;

        try
        {
            // Loads the whole file (offset 0, length 0) with at most one simultaneous playback; a
            // 0 handle means the load failed.
            int sample = Bass.SampleLoad(fullPath, 0, 0, 1, BassFlags.Default);
            if (sample == 0)
                return;

            _sampleCache[key] = sample;
        }
        catch (Exception)
        {
        }
    }

    private void PlayDesktop(string keyOrPath, float volume)
    {
        var key = Path.GetFileNameWithoutExtension(keyOrPath);

        if (!_sampleCache.TryGetValue(key, out int sample))
        {
            // Lazy-load if not preloaded
            PreloadDesktop(keyOrPath);

            // Still missing after the load attempt means the file was not found or not loaded, so
            // nothing plays.
            if (!_sampleCache.TryGetValue(key, out sample))
                return;
        }

        try
        {
            // Stop previous channel using same key
            if (_channelCache.TryGetValue(key, out int oldChan))
                Bass.ChannelStop(oldChan);

            int chan = Bass.SampleGetChannel(sample);
            if (chan == 0)
                return;

            // Recorded before volume and play so StopSound and IsSoundPlaying find it; one key
            // holds one channel, so replaying a key cuts off its earlier sound.
            _channelCache[key] = chan;

            Bass.ChannelSetAttribute(chan, ChannelAttribute.Volume, volume);
            Bass.ChannelPlay(chan);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Lookup order: an existing rooted path as given, then the input under BaseDirectory/Sounds,
    /// then the bare name with each extension in Sounds, then in its subfolders. For "bell" that
    /// tries Sounds/bell, then Sounds/bell.mp3, then Sounds/bell.wav, and so on.
    /// </summary>
    private static string? ResolveDesktopPath(string input)
    {
        if (Path.IsPathRooted(input) && File.Exists(input))
            return input;

        string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? "";

        string normalized = input.Replace('\\', Path.DirectorySeparatorChar)
                                 .Replace('/', Path.DirectorySeparatorChar);

        // Relative input goes under Sounds unless it already starts with it, so Alerts\ding.wav
        // becomes Sounds/Alerts/ding.wav with the platform separator.
        if (!normalized.StartsWith("Sounds", StringComparison.OrdinalIgnoreCase))
            normalized = Path.Combine("Sounds", normalized);

        string full = Path.Combine(baseDir, normalized);
        if (File.Exists(full))
            return full;

        string nameOnly = Path.GetFileNameWithoutExtension(input);
        string[] exts = { ".mp3", ".wav", ".m4a", ".caf" };

        foreach (var ext in exts)
        {
            // Only the top of Sounds is tried here and any folder in the input is dropped:
            // "Alerts/ding" tries Sounds/ding.mp3, then Sounds/ding.wav, and so on.
            string attempt = Path.Combine(baseDir, "Sounds", nameOnly + ext);
            if (File.Exists(attempt))
                return attempt;
        }

        // The tools play alerts kept in subfolders (Alerts, Good Sounds, Bad Sounds …) by bare
        // name too, so those are looked up there last.
        return exts.Select(ext => Directory.EnumerateFiles(Path.Combine(baseDir, "Sounds"), nameOnly + ext, SearchOption.AllDirectories).FirstOrDefault())
                   .FirstOrDefault(found => found != null);
    }
}
