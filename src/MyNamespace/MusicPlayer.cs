/*
 * Plays one track at a time from a URL through BASS. Play downloads the whole file to a uniquely
 * named temp file, stops any current stream, then starts a new one and polls it on a timer. When
 * the poll sees the stream has stopped, SongFinished is raised once per Play. A later Play or Stop
 * cancels a download still in flight, so only the newest request plays.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ManagedBass;

namespace MyNamespace
{
    public static class MusicPlayer
    {
        private static int _streamHandle = 0;
        private static Timer? _pollTimer;
        /// <summary>
        /// Reset by each Play, so SongFinished fires at most once per track even if the timer ticks
        /// again.
        /// </summary>
        private static bool _hasFiredFinishEvent = false; 
        private static CancellationTokenSource? _cts;

        public static event Action? SongFinished;

        public static async Task Play(string url, float volumePercentage)
        {
            _hasFiredFinishEvent = false;
            _cts?.Cancel();
            CancellationTokenSource cts = new CancellationTokenSource();
            _cts = cts;

            // 1. Download the file fully into a temp path first
            string localFilePath = await DownloadToTempFile(url, cts.Token);
            
            if (string.IsNullOrEmpty(localFilePath)) return;
            // Keeps a request that was superseded after its download finished from replacing the
            // newer one.
            if (cts.IsCancellationRequested) return; 

            // Turns the percentage into BASS's 0–1 range: 75 gives 0.75, 150 clamps to 1 and -10
            // to 0.
            float calculatedVolume = Math.Clamp(volumePercentage / 100f, 0f, 1f);

            try
            {
                // Stop also cancels and clears _cts, which here is this call's own source, already
                // past its download.
                Stop();

                // 2. Create the stream from the local path (which has a valid length)
                _streamHandle = Bass.CreateStream(localFilePath, 0, 0, BassFlags.Default);

                // A zero handle means BASS could not open the file, so nothing plays and
                // SongFinished is never raised.
                if (_streamHandle == 0) return;

                Bass.ChannelSetAttribute(_streamHandle, ManagedBass.ChannelAttribute.Volume, calculatedVolume);

                if (!Bass.ChannelPlay(_streamHandle))
                {
                    Bass.StreamFree(_streamHandle);
                    _streamHandle = 0;
                    return;
                }

                // 3. Poll the playback status every 500ms
                _pollTimer = new Timer(PollChannelStatus, null, 0, 500);
            }
            catch (Exception)
            {
                // Gracefully ignore playback errors
            }
        }

        // Download the file to a temp path before playing it
        private static async Task<string> DownloadToTempFile(string url, CancellationToken token)
        {
            try
            {
                using HttpClient client = new HttpClient();
                byte[] fileBytes = await client.GetByteArrayAsync(url, token);
                
                // A URL ending in /music/song.mp3 gives song.mp3, so the temp file is 32 hex
                // digits, an underscore, then song.mp3.
                string fileName = Path.GetFileName(new Uri(url).LocalPath);
                if (string.IsNullOrEmpty(fileName)) fileName = Guid.NewGuid().ToString() + ".mp3"; // Failsafe for weird URLs
                
                // Each download gets its own temp file, so a file held open by a playing stream
                // is never overwritten.
                string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + fileName);
                await File.WriteAllBytesAsync(tempFile, fileBytes, token);
                
                return tempFile;
            }
            catch (OperationCanceledException)
            {
                // Play treats an empty path as the signal to stop without playing.
                return ""; // Silently abort if cancelled during download
            }
            catch (Exception)
            {
                return ""; // Return empty on network failure
            }
        }

        private static void PollChannelStatus(object? state)
        {
            if (_streamHandle == 0) return;

            PlaybackState status = Bass.ChannelIsActive(_streamHandle);

            // The timer calls this on a thread-pool thread, so SongFinished handlers also run off
            // the UI thread.
            if (status == PlaybackState.Stopped)
            {
                _pollTimer?.Dispose();
                OnPlaybackStopped();
            }
        }

        public static void Stop()
        {
            // A Play still waiting on its download then returns without playing.
            _cts?.Cancel();
            _cts = null;

            _pollTimer?.Dispose();

            if (_streamHandle != 0)
            {
                Bass.ChannelStop(_streamHandle);
                Bass.StreamFree(_streamHandle);
                _streamHandle = 0;
            }
        }

        public static void StopAllMusic()
        {
            Stop();
        }

        private static void OnPlaybackStopped()
        {
            if (_hasFiredFinishEvent) return;
            _hasFiredFinishEvent = true;

            Stop();
            SongFinished?.Invoke();
        }
    }
}
