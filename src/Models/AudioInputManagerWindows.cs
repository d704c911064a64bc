using ManagedBass;
using System;
using System.Runtime.InteropServices;

namespace eldaTor.Models
{
    /// <summary>
    /// Meter input only: turns each microphone buffer into a 0-100 loudness value and also hands
    /// out the raw samples.
    /// </summary>
    public static class AudioInputManagerWindows
    {
        private static int _recordHandle;

        // Configurable dB range
        private static float _minDb = -80f;
        private static float _maxDb = -10f;

        public static float MinDb
        {
            get => _minDb;
            set => _minDb = value;
        }

        public static float MaxDb
        {
            get => _maxDb;
            set => _maxDb = value;
        }

        // Raw input events you can subscribe to
        public static event Action<float[]>? AudioRawReceived;

        // Expose events
        public static event Action<float>? AudioLevelChanged;

        /// <summary>
        /// The filter coefficients use this rate, so it has to match the rate passed to
        /// RecordStart.
        /// </summary>
        private static float sampleRate = 16000f; // Must match sample rate when starting
        private const float Fc_high = 500f;    // High-pass cutoff to remove rumble
        private const float Fc_low = 4000f;    // Low-pass cutoff to smooth high frequencies

        /// <summary>
        /// Filter state carries over from one buffer to the next and is never reset, so sound from
        /// a previous session shapes the first samples of the next.
        /// </summary>
        private static float _highPassState = 0f;
        private static float _lowPassState = 0f;
        private static float _prevHighPassInput = 0f;


        // Start and stop functions to control the input
        public static void Start()
        {
            // A second Start while a stream is open does nothing.
            if (_recordHandle != 0) return; // Already recording

            bool initSuccess = Bass.RecordInit(-1);
            if (!initSuccess) return;

            // Create the recording stream
            _recordHandle = Bass.RecordStart(
                (int)sampleRate,     // sample rate
                1,                  // single channel (mono)
                BassFlags.Float,     // 32-bit float samples
                RecordCallback,      // callback method to receive audio data
                IntPtr.Zero
            );

            if (_recordHandle == 0) return;
        }

        public static void Stop()
        {
            if (_recordHandle != 0)
            {
                Bass.ChannelStop(_recordHandle);
                Bass.StreamFree(_recordHandle);
                _recordHandle = 0;
            }

            // Runs even when no stream was open, so calling Stop twice is harmless.
            Bass.RecordFree();
        }

        // Callback to receive audio data and process it
        private static bool RecordCallback(int handle, IntPtr buffer, int length, IntPtr user)
        {
            // Returning false stops the recording stream when BASS delivers an empty buffer.
            if (buffer == IntPtr.Zero || length == 0)
                return false;

            // Float samples take 4 bytes, so a 6400-byte buffer holds 1600 samples, 0.1 s at 16
            // kHz.
            int sampleCount = length / sizeof(float); // Bytes → float samples
            float[] buffer_array = new float[sampleCount];

            // Copy samples into managed array
            Marshal.Copy(buffer, buffer_array, 0, sampleCount);

            double sum = 0;

            foreach (var rawSample in buffer_array)
            {
                // High-pass then low-pass keeps roughly 500-4000 Hz before squaring for RMS.
                var sample = LowPassFilter(HighPassFilter(rawSample));
                sum += sample * sample;
            }

            if (sampleCount == 0)
                return true;

            double rms = Math.Sqrt(sum / sampleCount);
            // Near-silence maps straight to the floor so Log10 never sees zero.
            float db = rms < 1e-9 ? _minDb : 20f * (float)Math.Log10(rms);

            float visualizedLevel = Math.Clamp(db, _minDb, _maxDb);
            float normalized = (visualizedLevel - _minDb) / (_maxDb - _minDb);
            // The 2.5 power keeps quiet rooms low: halfway through the dB range (-45 dB with
            // defaults) gives 0.5^2.5 ≈ 17.7 %.
            float percentage = MathF.Pow(normalized, 2.5f) * 100f;

            // Fire the event
            AudioLevelChanged?.Invoke(percentage);

            // Fire the event
            AudioRawReceived?.Invoke(buffer_array);

            return true;
        }

        /// <summary>
        /// First-order RC high-pass; at 500 Hz and 16 kHz RC ≈ 0.000318 s, dt = 0.0000625 s, alpha
        /// ≈ 0.836.
        /// </summary>
        private static float HighPassFilter(float sample)
        {
            float RC = 1.0f / (2 * MathF.PI * Fc_high);
            float dt = 1.0f / sampleRate;
            float alpha = RC / (RC + dt);
            var output = alpha * (_highPassState + sample - _prevHighPassInput);
            _highPassState = output;
            _prevHighPassInput = sample;
            return output;
        }
        private static float LowPassFilter(float sample)
        {
            float RC = 1.0f / (2 * MathF.PI * Fc_low);
            float dt = 1.0f / sampleRate;
            // At 4 kHz, RC ≈ 0.0000398 s, so alpha ≈ 0.611: each output is about 61 % of the new
            // sample.
            float alpha = dt / (RC + dt);
            return _lowPassState = alpha * sample + (1.0f - alpha) * _lowPassState;
        }
    }
}
