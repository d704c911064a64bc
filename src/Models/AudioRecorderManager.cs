using ManagedBass;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace eldaTor.Models
{
    /// <summary>
    /// Captures the default microphone as 16-bit mono PCM at 16 kHz in memory and writes it out as
    /// a WAV file.
    /// </summary>
    public static class AudioRecorderManager
    {
        private static int _recordHandle = 0;
        private static bool _isRecording = false;
        private static MemoryStream? _recordedAudio;

        private const int SampleRate = 16000; // Sample rate for audio recording
        private const int Channels = 1;       // Mono
        private const int BitsPerSample = 16; // 16-bit audio


        // Public method to check if we are currently recording
        public static bool IsRecording => _isRecording;

        public static void StartRecording()
        {
            if (_isRecording) return;

            // RecordInit is called on each start, and StopRecordingAndSave frees it again with
            // RecordFree.
            bool initSuccess = Bass.RecordInit(-1); // Initialize with default device
            if (!initSuccess) return;

            _recordedAudio = new MemoryStream(); // Stream to hold raw audio data

            _recordHandle = Bass.RecordStart(
                SampleRate,             // Sample rate
                Channels,               // Mono
                BassFlags.Default,      // Sample format
                RecordingCallback,      // Callback to process audio data
                IntPtr.Zero
            );

            // When RecordStart fails, _isRecording stays false, so StopRecordingAndSave returns
            // null for that attempt.
            if (_recordHandle == 0) return;

            _isRecording = true;
        }

        // Callback function to capture raw audio data
        private static bool RecordingCallback(int handle, IntPtr buffer, int length, IntPtr user)
        {
            if (buffer == IntPtr.Zero || length == 0) return false;

            byte[] managedBuffer = new byte[length];
            Marshal.Copy(buffer, managedBuffer, 0, length);
            // Raw bytes are appended as they arrive; the whole recording stays in memory until
            // saving.
            _recordedAudio?.Write(managedBuffer, 0, managedBuffer.Length);

            return true; // Continue streaming
        }

        // Stop recording and save the file
        public static async Task<string?> StopRecordingAndSave(string filePath)
        {
            if (!_isRecording) return null;

            // Recording is stopped and freed before the buffer is read, so no callback adds data
            // while the WAV is written.
            Bass.ChannelStop(_recordHandle);
            Bass.RecordFree();
            _isRecording = false;

            byte[] rawAudioData = _recordedAudio!.ToArray();
            WriteWavFile(filePath, rawAudioData, SampleRate, Channels, BitsPerSample);

            return filePath;
        }


        // Write a WAV file manually
        private static void WriteWavFile(string filePath, byte[] audioData, int sampleRate, int channels, int bitsPerSample)
        {
            using var stream = new FileStream(filePath, FileMode.Create);
            using var writer = new BinaryWriter(stream);

            // Write WAV file header
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the file length minus 8: 36 header bytes after the size field plus
            // the data, e.g. 32000 data bytes give 32036.
            writer.Write(36 + audioData.Length);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            // Writes the BitsPerSample constant (16) as a 4-byte int, which is also the PCM fmt
            // chunk size.
            writer.Write(BitsPerSample); // Subchunk1 Size (16 for PCM)
            writer.Write((short)1); // AudioFormat (1 for PCM)
            writer.Write((short)channels); // NumChannels
            writer.Write(sampleRate); // SampleRate
            // 16000 × 1 × 16 / 8 = 32000 bytes per second; blockAlign is 2 bytes per sample frame.
            int byteRate = sampleRate * channels * bitsPerSample / 8;
            writer.Write(byteRate);
            short blockAlign = (short)(channels * bitsPerSample / 8);
            writer.Write(blockAlign);
            writer.Write((short)bitsPerSample);

            // Write the audio data
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(audioData.Length);
            writer.Write(audioData);
        }
        public static void PlayAudio(string filePath)
        {
            if (!File.Exists(filePath)) return;

            // Create a stream from the saved file
            int streamHandle = Bass.CreateStream(filePath, 0, 0, BassFlags.Default);

            if (streamHandle == 0) return;

            // Auto-free the stream when done
            Bass.ChannelSetSync(streamHandle, SyncFlags.End, 0, (handle, channel, data, user) =>
            {
                Bass.StreamFree(channel);
            }, IntPtr.Zero);

            // Play the audio
            if (!Bass.ChannelPlay(streamHandle)) Bass.StreamFree(streamHandle);
        }
    }
}
