using System;
using System.Collections.Generic;
using System.Linq;
using ManagedBass;
using MyNamespace; // For MusicPlayer
using eldaTor.Models.Tool_Settings;

namespace eldaTor.Models;

public static class MusicBoxManager
{
    /// <summary>
    /// Keyed by genre index; each queue holds the paths not yet played in the current cycle, in
    /// shuffled order.
    /// </summary>
    private static readonly Dictionary<int, Queue<string>> _genreQueues = new();
    /// <summary>
    /// -1 matches no key, so finished-song events play nothing until PlayGenre sets an index.
    /// </summary>
    private static int _currentGenreIndex = -1;

    public static void Initialize()
    {
        // Standard init for Bass
        if (Bass.Init() == false)
        {
            // Returning here leaves the queues empty and the event unsubscribed, so later
            // PlayGenre calls play nothing.
            return;
        }

        // Subscribe to song finished event
        MyNamespace.MusicPlayer.SongFinished += HandleSongFinished;

        // Initialize queues with file paths (Firebase URLs)
        // 0. Relax
        _genreQueues[0] = CreateQueue(
            Enumerable.Range(0, 30).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Relax/relax_{i}.mp3")
        );

        // 1. Energetic
        _genreQueues[1] = CreateQueue(
            Enumerable.Range(0, 25).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Energetic/Energetic_{i}.mp3")
        );

        // 2. Folk
        _genreQueues[2] = CreateQueue(
            Enumerable.Range(0, 29).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Folk/folk_{i}.mp3")
        );

        // 3. Lo-Fi
        _genreQueues[3] = CreateQueue(
            Enumerable.Range(0, 29).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/LoFi/lofi_{i}.mp3")
        );

        // 4. Fun
        _genreQueues[4] = CreateQueue(
            Enumerable.Range(0, 30).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Fun/fun_{i}.mp3")
        );

        // 5. Intense
        _genreQueues[5] = CreateQueue(
            Enumerable.Range(0, 16).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Intense/intense_{i}.mp3")
        );
    }

    public static void PlayGenre(int genreIndex, float volume)
    {
        _currentGenreIndex = genreIndex;
        MyNamespace.MusicPlayer.Stop(); // Stop current

        // Start playing
        PlayNextTrack(volume);
    }

    public static void StopAll()
    {
        MyNamespace.MusicPlayer.Stop();
    }

    private static void OnSongFinished()
    {
        // Read the current volume from MusicBoxSettings.
        int volumePercent;
        // Example: _25Percent gives 25, and any value not listed falls back to 50.
        switch (Tool_Settings.MusicBoxSettings.Volume)
        {
            case Tool_Settings.MusicBoxSettings.VolumeOptions._5Percent: volumePercent = 5; break;
            case Tool_Settings.MusicBoxSettings.VolumeOptions._10Percent: volumePercent = 10; break;
            case Tool_Settings.MusicBoxSettings.VolumeOptions._25Percent: volumePercent = 25; break;
            case Tool_Settings.MusicBoxSettings.VolumeOptions._50Percent: volumePercent = 50; break;
            case Tool_Settings.MusicBoxSettings.VolumeOptions._75Percent: volumePercent = 75; break;
            case Tool_Settings.MusicBoxSettings.VolumeOptions._100Percent: volumePercent = 100; break;
            default: volumePercent = 50; break;
        }

        PlayNextTrack(volumePercent);
    }

    private static void PlayNextTrack(float volume)
    {
        // Covers the initial -1, indexes outside 0–5 and a failed Initialize.
        if (!_genreQueues.ContainsKey(_currentGenreIndex))
        {
            return;
        }

        var queue = _genreQueues[_currentGenreIndex];

        // If queue empty, reset and reshuffle
        if (queue.Count == 0)
        {
            // The rebuilt list comes from the genre's full path set, which must stay in step with
            // the lists in Initialize, or later cycles will play a different set of tracks.
            queue = ResetAndRandomize(_currentGenreIndex);
            _genreQueues[_currentGenreIndex] = queue;
        }

        string gcsPath = queue.Dequeue();
        string playPath = FirebasePathHelper.ToFirebaseUrl(gcsPath);

        MyNamespace.MusicPlayer.Play(playPath, volume);
    }

    private static void HandleSongFinished()
    {
        OnSongFinished();
    }

    private static Queue<string> CreateQueue(IEnumerable<string> items)
    {
        var list = items.ToList();
        RandomizeList(list);
        return new Queue<string>(list);
    }

    private static Queue<string> ResetAndRandomize(int genreIndex)
    {
        IEnumerable<string> items;
        switch (genreIndex)
        {
            case 0: items = Enumerable.Range(0, 30).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Relax/relax_{i}.mp3"); break;
            case 1: items = Enumerable.Range(0, 25).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Energetic/Energetic_{i}.mp3"); break;
            case 2: items = Enumerable.Range(0, 29).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Folk/folk_{i}.mp3"); break;
            case 3: items = Enumerable.Range(0, 29).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/LoFi/lofi_{i}.mp3"); break;
            case 4: items = Enumerable.Range(0, 30).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Fun/fun_{i}.mp3"); break;
            case 5: items = Enumerable.Range(0, 16).Select(i => $"gs://YOUR_FIREBASE_BUCKET/MusicBox/Intense/intense_{i}.mp3"); break;
            // Unknown indexes get an empty queue; PlayNextTrack only reaches this for keys 0–5,
            // which are all listed.
            default: items = Enumerable.Empty<string>(); break;
        }
        
        var list = items.ToList();
        RandomizeList(list);
        return new Queue<string>(list);
    }

    /// <summary>
    /// Fisher–Yates shuffle: n walks down from the last index, and each slot swaps with a random
    /// index from 0 to n, so every order is equally likely. Example: with 3 items, the first pass
    /// picks k from 0–2 for slot 2, then from 0–1 for slot 1. Lists of 0 or 1 items are left
    /// unchanged.
    /// </summary>
    private static void RandomizeList(List<string> list)
    {
        var rng = new Random();
        int n = list.Count;
        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            string value = list[k];
            list[k] = list[n];
            list[n] = value;
        }
    }
}
