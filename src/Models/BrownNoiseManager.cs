/*
 * Plays a looping brown noise track through BASS and keeps the wish to hear it separate from
 * whether a stream exists. SetEnabled and ResumeIfEnabled change that state under one lock. The
 * stream is created on first start from the Sounds folder beside the app and reused while its
 * handle is nonzero. Stopping frees it, so the next start makes a new one.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace eldaTor.Models;


public static class BrownNoiseManager
{
    private static readonly object SyncRoot = new();

    private static bool _shouldBePlaying;
    private static int _streamHandle;

    public static bool ShouldBePlaying => _shouldBePlaying;

    public static void SetEnabled(bool enabled)
    {
        lock (SyncRoot)
        {
            _shouldBePlaying = enabled;

            if (enabled)
                Start();
            else
                StopPlayer();
        }
    }

    public static void ApplySavedSetting()
    {
        SetEnabled(UserLocalData.AppSettings.BrownNoise.Equals("On", StringComparison.OrdinalIgnoreCase));
    }

    public static void PauseForRecording()
    {
    }

    /// <summary>
    /// Does nothing unless the last SetEnabled call, possibly made through ApplySavedSetting,
    /// turned playback on.
    /// </summary>
    public static void ResumeIfEnabled()
    {
        lock (SyncRoot)
        {
            if (!_shouldBePlaying)
                return;

            Start();
        }
    }

    private static void Start()
    {
        StartDesktop();
    }

    private static void StopPlayer()
    {
        StopDesktop();
    }

    private static void StartDesktop()
    {
        try
        {

            // A stream that is already playing is left alone, so repeated starts do not restart
            // the sound.
            if (_streamHandle != 0 && ManagedBass.Bass.ChannelIsActive(_streamHandle) == ManagedBass.PlaybackState.Playing)
                return;

            _ = SoundManager.Instance;

            if (_streamHandle == 0)
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", "brown_noise.mp3");

                // If the file is missing or the stream fails to open, the handle stays 0 and the
                // next start tries again.
                if (!File.Exists(path))
                    return;

                _streamHandle = ManagedBass.Bass.CreateStream(path, 0, 0, ManagedBass.BassFlags.Loop);

                if (_streamHandle == 0)
                    return;
            }

            ManagedBass.Bass.ChannelPlay(_streamHandle);
        }
        catch (Exception)
        {
        }
    }

    private static void StopDesktop()
    {
        if (_streamHandle == 0)
            return;

        try
        {
            ManagedBass.Bass.ChannelStop(_streamHandle);
            ManagedBass.Bass.StreamFree(_streamHandle);
        }
        catch (Exception)
        {
            // ignore playback stop errors
        }
        finally
        {
            // The handle is zeroed even when stopping throws, so StartDesktop will build a fresh
            // stream.
            _streamHandle = 0;
        }
    }
}
