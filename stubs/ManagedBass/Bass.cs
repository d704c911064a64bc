// Stand-in for ManagedBass, the .NET wrapper of the BASS audio library (un4seen), which no
// package registry here serves. It holds only the members eldaTor calls.
// Plain stand-in for the audio device: no sound is played and no microphone is opened.
// What it keeps as BASS does: stream, sample and channel handles (0 for a file that does not
// exist), per-channel state (playing/stopped, volume, flags, END syncs; a WAV channel ends after
// the file's duration, other formats stay Playing until stopped), at most `max` live channels
// per sample, and a recording channel that delivers a buffer every 20 ms to the RecordProcedure
// (32-bit float with BassFlags.Float, else 16-bit), read from the WAV file (PCM 16-bit or float,
// looped) that the environment variable ELDATOR_BASS_RECORD_WAV names, else silence.

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ManagedBass;

[Flags] public enum BassFlags { Default = 0, Loop = 4, Float = 256 }
public enum PlaybackState { Stopped = 0, Playing = 1 }
public enum ChannelAttribute { Volume = 2 }
[Flags] public enum DeviceInitFlags { Default = 0 }
[Flags] public enum SyncFlags { End = 2 }
public delegate void SyncProcedure(int Handle, int Channel, int Data, IntPtr User);
public delegate bool RecordProcedure(int Handle, IntPtr Buffer, int Length, IntPtr User);

public static class Bass
{
    sealed record Wav(int Format, int Chans, int Rate, int Bits, long DataStart, int DataLength)
    {
        public TimeSpan Duration => TimeSpan.FromSeconds((double)DataLength / (Rate * Chans * Bits / 8));
    }

    sealed class Sample { public TimeSpan? Length; public int Max; }

    sealed class Channel
    {
        public int Sample; // 0 for a stream
        public TimeSpan? Length;
        public BassFlags Flags;
        public double Volume = 1;
        public bool Playing;
        public int Play; // counts plays, so a timer of an earlier play does nothing
        public Timer? EndTimer;
        public readonly List<(int Sync, SyncProcedure Proc, IntPtr User)> Syncs = new();
    }

    sealed class Recording { public Thread? Thread; public volatile bool Running = true; }

    static readonly object Gate = new();
    static readonly Dictionary<int, Sample> Samples = new();
    static readonly Dictionary<int, Channel> Chans = new();
    static readonly Dictionary<int, Recording> Recordings = new();
    static int _lastHandle;
    static bool _recordInit;

    static int NewHandle() => Interlocked.Increment(ref _lastHandle);

    /// <summary>
    /// Always succeeds in this stub and ignores the device, rate and flags; BASS returns false when
    /// the device cannot be opened or is already initialized.
    /// </summary>
    public static bool Init(int Device = -1, int Frequency = 44100, DeviceInitFlags Flags = DeviceInitFlags.Default) => true;

    public static int CreateStream(string File, long Offset, long Length, BassFlags Flags)
    {
        // Any existing file gets a handle in this stub, whatever it holds, and Offset and Length
        // are ignored; BASS returns 0 for a file it cannot decode.
        if (!System.IO.File.Exists(File)) return 0;
        var ch = new Channel { Length = ReadWavHeader(File)?.Duration, Flags = Flags };
        lock (Gate) { int h = NewHandle(); Chans[h] = ch; return h; }
    }

    public static int SampleLoad(string File, long Offset, int Length, int MaxNoOfPlaybacks, BassFlags Flags)
    {
        if (!System.IO.File.Exists(File)) return 0;
        var s = new Sample { Length = ReadWavHeader(File)?.Duration, Max = Math.Max(1, MaxNoOfPlaybacks) };
        lock (Gate) { int h = NewHandle(); Samples[h] = s; return h; }
    }

    // Like BASS without an override flag: no new channel while `max` channels of the sample live.
    public static int SampleGetChannel(int Sample)
    {
        lock (Gate)
        {
            if (!Samples.TryGetValue(Sample, out var s)) return 0;
            if (Chans.Values.Count(c => c.Sample == Sample) >= s.Max) return 0;
            int h = NewHandle();
            Chans[h] = new Channel { Sample = Sample, Length = s.Length };
            return h;
        }
    }

    public static bool ChannelPlay(int Handle, bool Restart = false)
    {
        lock (Gate)
        {
            if (!Chans.TryGetValue(Handle, out var ch)) return false;
            // Restart is ignored and the end timer is always rearmed for the full length, so a
            // call on a playing channel starts its timing over; BASS without Restart leaves a
            // playing channel running on.
            ch.Playing = true;
            ArmEnd(Handle, ch);
            return true;
        }
    }

    static void ArmEnd(int handle, Channel ch)
    {
        ch.EndTimer?.Dispose();
        ch.EndTimer = null;
        int play = ++ch.Play;
        if (ch.Length is { } len)
            ch.EndTimer = new Timer(_ => Ended(handle, ch, play), null, len, Timeout.InfiniteTimeSpan);
    }

    static void Ended(int handle, Channel ch, int play)
    {
        List<(int Sync, SyncProcedure Proc, IntPtr User)> syncs;
        lock (Gate)
        {
            if (!ch.Playing || ch.Play != play || !Chans.ContainsKey(handle)) return;
            syncs = ch.Syncs.ToList();
            if ((ch.Flags & BassFlags.Loop) != 0) ArmEnd(handle, ch);
            else Halt(handle, ch);
        }
        foreach (var s in syncs) s.Proc(s.Sync, handle, 0, s.User);
    }

    // A sample channel is freed when it stops, as in BASS.
    static void Halt(int handle, Channel ch)
    {
        ch.Playing = false;
        ch.EndTimer?.Dispose();
        ch.EndTimer = null;
        if (ch.Sample != 0) Chans.Remove(handle);
    }

    public static bool ChannelStop(int Handle)
    {
        if (StopRecording(Handle, false)) return true;
        lock (Gate)
        {
            if (!Chans.TryGetValue(Handle, out var ch)) return false;
            Halt(Handle, ch);
            return true;
        }
    }

    public static bool StreamFree(int Handle)
    {
        if (StopRecording(Handle, true)) return true;
        lock (Gate)
        {
            if (!Chans.TryGetValue(Handle, out var ch) || ch.Sample != 0) return false;
            Halt(Handle, ch);
            return Chans.Remove(Handle);
        }
    }

    public static PlaybackState ChannelIsActive(int Handle)
    {
        lock (Gate)
        {
            if (Recordings.TryGetValue(Handle, out var rec))
                return rec.Running ? PlaybackState.Playing : PlaybackState.Stopped;
            return Chans.TryGetValue(Handle, out var ch) && ch.Playing ? PlaybackState.Playing : PlaybackState.Stopped;
        }
    }

    public static bool ChannelSetAttribute(int Handle, ChannelAttribute Attribute, double Value)
    {
        lock (Gate)
        {
            if (!Chans.TryGetValue(Handle, out var ch)) return false;
            // Every attribute is stored as the volume in this stub, whatever Attribute names; BASS
            // sets the attribute it is given.
            ch.Volume = Value;
            return true;
        }
    }

    public static BassFlags ChannelFlags(int Handle, BassFlags Flags, BassFlags Mask)
    {
        lock (Gate)
        {
            if (!Chans.TryGetValue(Handle, out var ch)) return (BassFlags)(-1);
            ch.Flags = (ch.Flags & ~Mask) | (Flags & Mask);
            return ch.Flags;
        }
    }

    public static int ChannelSetSync(int Handle, SyncFlags Type, long Parameter, SyncProcedure Procedure, IntPtr User = default)
    {
        lock (Gate)
        {
            // Only END syncs are kept in this stub, and any other sync type gets 0, though BASS
            // supports many more.
            if (Type != SyncFlags.End || !Chans.TryGetValue(Handle, out var ch)) return 0;
            int sync = NewHandle();
            ch.Syncs.Add((sync, Procedure, User));
            return sync;
        }
    }

    public static bool RecordInit(int Device = -1)
    {
        // Ignores the device and always succeeds; BASS fails when no recording device can be
        // opened.
        lock (Gate) _recordInit = true;
        return true;
    }

    public static int RecordStart(int Frequency, int Channels, BassFlags Flags, RecordProcedure Procedure, IntPtr User = default)
    {
        if (Frequency <= 0 || Channels <= 0) return 0;
        lock (Gate)
        {
            if (!_recordInit) return 0;
            int h = NewHandle();
            var rec = new Recording();
            rec.Thread = new Thread(() => RecordLoop(h, rec, Frequency, Channels, Flags, Procedure, User))
                { IsBackground = true, Name = "BASS record" };
            Recordings[h] = rec;
            rec.Thread.Start();
            return h;
        }
    }

    public static bool RecordFree()
    {
        List<int> handles;
        lock (Gate) { handles = Recordings.Keys.ToList(); _recordInit = false; }
        foreach (int h in handles) StopRecording(h, true);
        return true;
    }

    static bool StopRecording(int handle, bool free)
    {
        Recording? rec;
        lock (Gate)
        {
            if (!Recordings.TryGetValue(handle, out rec)) return false;
            if (free) Recordings.Remove(handle);
        }
        rec.Running = false;
        // No buffer arrives after the stop returns (unless called from the procedure itself).
        if (rec.Thread != Thread.CurrentThread) rec.Thread?.Join();
        return true;
    }

    static void RecordLoop(int handle, Recording rec, int freq, int chans, BassFlags flags, RecordProcedure proc, IntPtr user)
    {
        var src = ReadWavSamples(Environment.GetEnvironmentVariable("ELDATOR_BASS_RECORD_WAV"));
        int frames = Math.Max(1, freq / 50);
        bool isFloat = (flags & BassFlags.Float) != 0;
        var samples = new float[frames * chans];
        var pcm = new short[samples.Length];
        int length = samples.Length * (isFloat ? 4 : 2);
        IntPtr buffer = Marshal.AllocHGlobal(length);
        double pos = 0;
        var clock = Stopwatch.StartNew();
        try
        {
            for (long tick = 1; rec.Running; tick++)
            {
                var wait = TimeSpan.FromMilliseconds(tick * 20) - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                if (!rec.Running) break;

                if (src is { } s)
                {
                    int srcFrames = s.Data.Length / s.Chans;
                    for (int f = 0; f < frames; f++)
                    {
                        int i = (int)pos * s.Chans;
                        for (int c = 0; c < chans; c++)
                        {
                            float v = 0;
                            if (chans == 1) { for (int k = 0; k < s.Chans; k++) v += s.Data[i + k]; v /= s.Chans; }
                            else v = s.Data[i + c % s.Chans];
                            samples[f * chans + c] = v;
                        }
                        pos += (double)s.Rate / freq;
                        if (pos >= srcFrames) pos -= srcFrames;
                    }
                }

                if (isFloat) Marshal.Copy(samples, 0, buffer, samples.Length);
                else
                {
                    for (int i = 0; i < samples.Length; i++)
                        pcm[i] = (short)Math.Clamp(samples[i] * 32768f, short.MinValue, short.MaxValue);
                    Marshal.Copy(pcm, 0, buffer, pcm.Length);
                }
                if (!proc(handle, buffer, length, user)) rec.Running = false;
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    static (float[] Data, int Chans, int Rate)? ReadWavSamples(string? path)
    {
        if (string.IsNullOrEmpty(path) || ReadWavHeader(path) is not { } w) return null;
        if (!(w.Format == 1 && w.Bits == 16) && !(w.Format == 3 && w.Bits == 32)) return null;
        var bytes = new byte[w.DataLength];
        using (var f = File.OpenRead(path)) { f.Position = w.DataStart; f.ReadExactly(bytes); }
        float[] data = w.Format == 1
            ? MemoryMarshal.Cast<byte, short>(bytes).ToArray().Select(v => v / 32768f).ToArray()
            : MemoryMarshal.Cast<byte, float>(bytes).ToArray();
        return data.Length >= w.Chans ? (data, w.Chans, w.Rate) : null;
    }

    // RIFF/WAVE header: format tag (1 PCM, 3 float, or the sub-format of 0xFFFE), channels,
    // rate, bits and where the data chunk lies. Null for anything else.
    static Wav? ReadWavHeader(string path)
    {
        try
        {
            using var r = new BinaryReader(File.OpenRead(path));
            var s = r.BaseStream;
            if (s.Length < 12 || Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") return null;
            r.ReadInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") return null;
            int format = 0, chans = 0, rate = 0, bits = 0;
            while (s.Position + 8 <= s.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                uint size = r.ReadUInt32();
                long next = s.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    format = r.ReadUInt16(); chans = r.ReadUInt16(); rate = r.ReadInt32();
                    r.ReadInt32(); r.ReadUInt16(); bits = r.ReadUInt16();
                    if (format == 0xFFFE && size >= 40) { r.ReadBytes(8); format = r.ReadUInt16(); }
                }
                else if (id == "data" && chans > 0 && rate > 0 && bits > 0)
                    return new Wav(format, chans, rate, bits, s.Position, (int)Math.Min(size, s.Length - s.Position));
                s.Position = next;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }
}
