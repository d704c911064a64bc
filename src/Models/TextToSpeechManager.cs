using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace eldaTor.Models
{
    /// <summary>
    /// Client of the cloud speech service. Spoken clips are fetched once per text, voice and style
    /// and kept on disk, so a name that has been fetched plays offline afterwards. The service is
    /// found at the address in the environment variable ELDATOR_CLOUD_URL:
    ///   POST {base}/tts  JSON {"text","voice","style"}  -> the audio bytes of the clip
    ///   POST {base}/stt  the WAV bytes (audio/wav)        -> JSON {"text"} or plain text
    /// Without that variable there is no speech service: synthesis reports false and transcription
    /// gives an empty text, so callers take their offline path.
    /// </summary>
    public class TextToSpeechManager
    {
        private static TextToSpeechManager? _instance;

        public static TextToSpeechManager Instance =>
            LazyInitializer.EnsureInitialized(ref _instance, () => new TextToSpeechManager());

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

        private static string? _baseUrl =>
            Environment.GetEnvironmentVariable("ELDATOR_CLOUD_URL") is { } url && !string.IsNullOrWhiteSpace(url) ? url.Trim().TrimEnd('/') : null;
        private readonly string _cacheFolder;

        /// <summary>
        /// One download per clip at a time; a second request for the same clip waits for the first.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<bool>> _pending = new();

        /// <summary>
        /// Last known reachability of the service: null until the first request or probe.
        /// </summary>
        private bool? _lastReachable;

        private TextToSpeechManager()
        {
            // Next to the user's data file (see UserLocalData), in its own folder.
            // Made absolute, since SoundManager plays a path only when it is rooted.
            _cacheFolder = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "864914998",
                "TTSCache"));
        }

        /// <summary>
        /// The program's own connectivity probe (FirebaseAuthService), with the caller's timeout.
        /// </summary>
        public Task<bool> HasInternetAsync(int msTimeout = 2000) =>
            Services.FirebaseAuthService.HasInternetAsync(msTimeout);

        /// <summary>
        /// Quick, non-blocking guess whether speech can be fetched now: the service is configured
        /// and its last request did not fail.
        /// </summary>
        public bool IsInternetAvailable() => _baseUrl != null && _lastReachable != false;

        public bool HasCachedMp3(string key, string voice = "en-US-SaraNeural", string style = "cheerful")
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            return File.Exists(GetCachePath(key, voice, style));
        }

        /// <summary>
        /// Speaks text: plays the cached clip of key, fetching it first when it is not cached.
        /// Returns false when nothing could be played.
        /// </summary>
        public async Task<bool> CheckOrSynthesizeAudioAsync(string text, string key, string voice, string style)
        {
            if (!await EnsureCachedAsync(text, key, voice, style, CancellationToken.None).ConfigureAwait(false))
                return false;

            SoundManager.Instance.PlaySound(GetCachePath(key, voice, style));
            return true;
        }

        /// <summary>
        /// As CheckOrSynthesizeAudioAsync, but never throws; onPlay runs just before the clip plays.
        /// </summary>
        public async Task<bool> TryCheckOrSynthesizeAudioAsync(string text, string key, string voice, string style,
            Action? onPlay = null, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!await EnsureCachedAsync(text, key, voice, style, cancellationToken).ConfigureAwait(false))
                    return false;

                cancellationToken.ThrowIfCancellationRequested();
                onPlay?.Invoke();
                SoundManager.Instance.PlaySound(GetCachePath(key, voice, style));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches, without playing, the clip of every student name of the selected class that is
        /// not cached yet (the pronunciation when there is one).
        /// </summary>
        public async Task PreCacheSelectedClassAsync(string voice, string style)
        {
            if (_baseUrl == null) return;

            var students = ClassesManager.GetSelectedClass()?.Students?.ToList();
            if (students == null) return;

            foreach (var student in students)
            {
                string name = string.IsNullOrWhiteSpace(student.Pronunciation) ? student.Name : student.Pronunciation;
                if (string.IsNullOrWhiteSpace(name)) continue;
                name = name.Trim();

                try
                {
                    // A failed fetch means the service is not reachable now; the rest waits for
                    // the next time.
                    if (!await EnsureCachedAsync(name, name, voice, style, CancellationToken.None).ConfigureAwait(false))
                        return;
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sends a recorded WAV to the service and returns its text, or an empty text when there is
        /// no service or the request fails.
        /// </summary>
        public async Task<string> TranscribeAudioAsync(string audioFilePath)
        {
            if (_baseUrl == null || string.IsNullOrEmpty(audioFilePath) || !File.Exists(audioFilePath))
                return string.Empty;

            try
            {
                using var content = new ByteArrayContent(await File.ReadAllBytesAsync(audioFilePath).ConfigureAwait(false));
                content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                using var resp = await _http.PostAsync(_baseUrl + "/stt", content).ConfigureAwait(false);
                _lastReachable = true;
                if (!resp.IsSuccessStatusCode) return string.Empty;

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (resp.Content.Headers.ContentType?.MediaType == "application/json")
                {
                    using var doc = JsonDocument.Parse(body);
                    return doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
                }
                return body.Trim();
            }
            catch (Exception)
            {
                _lastReachable = false;
                return string.Empty;
            }
        }

        // ---------------- INTERNAL --------------- //

        private Task<bool> EnsureCachedAsync(string text, string key, string voice, string style, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(key)) key = text;
            if (string.IsNullOrWhiteSpace(text)) return Task.FromResult(false);

            string path = GetCachePath(key, voice, style);
            if (File.Exists(path)) return Task.FromResult(true);
            if (_baseUrl == null) return Task.FromResult(false);

            var task = _pending.GetOrAdd(path, p => SynthesizeToFileAsync(text, voice, style, p, token));
            // The entry is dropped once done, so a failed fetch is tried again next time.
            task.ContinueWith(_ => _pending.TryRemove(path, out Task<bool> _), TaskScheduler.Default);
            return task;
        }

        private async Task<bool> SynthesizeToFileAsync(string text, string voice, string style, string path, CancellationToken token)
        {
            try
            {
                string json = JsonSerializer.Serialize(new { text, voice, style });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await _http.PostAsync(_baseUrl + "/tts", content, token).ConfigureAwait(false);
                _lastReachable = true;
                if (!resp.IsSuccessStatusCode) return false;

                byte[] audio = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                if (audio.Length == 0) return false;

                // Written to a temporary name first, so a half-written clip is never taken as cached.
                Directory.CreateDirectory(_cacheFolder);
                string tmp = path + ".tmp";
                await File.WriteAllBytesAsync(tmp, audio, token).ConfigureAwait(false);
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception)
            {
                _lastReachable = false;
                return false;
            }
        }

        /// <summary>
        /// A readable part of the key plus a hash of key, voice and style. The whole name is unique
        /// per clip, which SoundManager needs because it caches samples by file name.
        /// </summary>
        private string GetCachePath(string key, string voice, string style)
        {
            string readable = new string(key.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').Take(40).ToArray());
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{key.Trim()}\n{voice}\n{style}"));
            return Path.Combine(_cacheFolder, $"tts_{readable}_{Convert.ToHexString(hash, 0, 6)}.mp3");
        }
    }
}
