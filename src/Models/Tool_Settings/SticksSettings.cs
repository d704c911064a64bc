/*
 * Manages the sticks tool: persisted options for auto reset, random mode and voice, an in-memory
 * list of names to draw from, and a one-shot timer that rebuilds that list on a schedule. The
 * static constructor arms the timer, and changing AutoReset saves and re-arms it. Each elapse
 * calls ResetSticks and then ResetTimer, so the timer repeats without using its own AutoReset.
 * ResetSticks and AddStick change the shared CurrentSticks list in place and send subscribers a
 * copy through SticksUpdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using eldaTor.Models;

namespace eldaTor.Models.Tool_Settings;

public static class SticksSettings
{
    public enum AutoResetOptions
    {
        /// <summary>
        /// The underscores let names start with digits; "_5Minutes" displays as "5 Minutes".
        /// </summary>
        _Off,
        _1Minute,
        _5Minutes,
        _10Minutes,
        _30Minutes
    }

    public enum TrueRandomOptions
    {
        On,
        Off
    }

    public enum VoiceOptions
    {
        On,
        Off
    }

    public static AutoResetOptions AutoReset
    {
        get => UserLocalData.SticksSettings.AutoReset;
        set
        {
            UserLocalData.SticksSettings.AutoReset = value;
            UserLocalData.SaveFile("SticksSettings");
            ResetTimer();
        }
    }

    public static TrueRandomOptions TrueRandom
    {
        get => UserLocalData.SticksSettings.TrueRandom;
        set
        {
            UserLocalData.SticksSettings.TrueRandom = value;
            UserLocalData.SaveFile("SticksSettings");
        }
    }

    public static VoiceOptions Voice
    {
        get => UserLocalData.SticksSettings.Voice;
        set
        {
            UserLocalData.SticksSettings.Voice = value;
            UserLocalData.SaveFile("SticksSettings");
        }
    }

    /// <summary>
    /// Starts with 25 placeholder names, Student 1 to Student 25, the same list that ResetSticks
    /// falls back to when no class is selected.
    /// </summary>
    public static List<string> CurrentSticks { get; set; } =
        Enumerable.Range(1, 25)
                  .Select(i => $"Student {i}")
                  .ToList();

    /// <summary>
    /// Created with AutoReset off, so each elapse fires once and must be restarted by ResetTimer.
    /// </summary>
    private static Timer _resetTimer;
    public static event Action<List<string>>? SticksUpdated;

    private static DateTime _lastResetTime = DateTime.UtcNow;

    static SticksSettings()
    {
        InitializeResetTimer();
    }

    public static void InitializeResetTimer()
    {
        if (_resetTimer == null)
        {
            _resetTimer = new Timer { AutoReset = false };
            _resetTimer.Elapsed += CheckResetTime;
        }

        ResetTimer();
    }

    public static void ResetTimer()
    {
        _lastResetTime = DateTime.UtcNow;

        if (_resetTimer == null)
        {
            _resetTimer = new Timer { AutoReset = false };
            _resetTimer.Elapsed += CheckResetTime;
        }

        // Stopping first makes each call restart the countdown from now rather than keep the old
        // one.
        _resetTimer.Stop();

        if (AutoReset == AutoResetOptions._Off) return;

        // Converts the option to milliseconds for the timer: _5Minutes gives 300 seconds, so the
        // interval is 300000.
        double interval = GetResetIntervalInSeconds(AutoReset) * 1000;
        _resetTimer.Interval = interval;

        Console.WriteLine($"[DEBUG] Sticks timer set to reset every {interval / 1000} seconds.");

        _resetTimer.Start();
    }

    /// <summary>
    /// Runs on a thread-pool thread, since the timer has no synchronizing object, so SticksUpdated
    /// handlers are raised from there too.
    /// </summary>
    private static void CheckResetTime(object sender, ElapsedEventArgs e)
    {
        if (AutoReset == AutoResetOptions._Off) return;

        ResetSticks();
        ResetTimer();
    }

    public static void ResetSticks()
    {
        // Clears the existing list instead of replacing it, so code holding the CurrentSticks
        // reference sees the new contents.
        CurrentSticks.Clear();

        CreatedClasses selectedClass = ClassesManager.GetSelectedClass();
        if (selectedClass != null)
        {
            CurrentSticks.AddRange(
                selectedClass.Students
                    .Where(student => !string.IsNullOrWhiteSpace(student.Name))
                    .Select(student => student.Name));
        }
        else
        {
            CurrentSticks.AddRange(Enumerable.Range(1, 25).Select(i => $"Student {i}"));
        }

        // Absent names are matched ignoring case: with students Ana and Ben, and Ana marked absent
        // as "ana", only Ben stays.
        HashSet<string> absentNames = new(
            ClassesManager.AbsentStudents
                .Where(student => !string.IsNullOrWhiteSpace(student.Name))
                .Select(student => student.Name),
            StringComparer.OrdinalIgnoreCase);

        CurrentSticks.RemoveAll(studentName => absentNames.Contains(studentName));

        NotifySticksUpdated();
    }

    public static void AddStick(string student)
    {
        if (string.IsNullOrWhiteSpace(student))
            return;

        // Trims the name and allows duplicates, so the same student can hold more than one stick.
        CurrentSticks.Add(student.Trim());
        NotifySticksUpdated();
    }

    private static void NotifySticksUpdated()
    {
        // Handlers get a copy, so changing it does not alter CurrentSticks.
        SticksUpdated?.Invoke(CurrentSticks.ToList());
    }

    private static double GetResetIntervalInSeconds(AutoResetOptions option)
    {
        return option switch
        {
            AutoResetOptions._1Minute => 60,
            AutoResetOptions._5Minutes => 5 * 60,
            AutoResetOptions._10Minutes => 10 * 60,
            AutoResetOptions._30Minutes => 30 * 60,
            _ => double.MaxValue
        };
    }

    public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
    {
        // TrueRandom is labeled "Jar Always Full" here, which is why the option lookup also
        // accepts that name.
        return
        [
            (AddSpacesToEnum(nameof(AutoReset)), AddSpacesToEnum(AutoReset.ToString())),
            ("Jar Always Full", AddSpacesToEnum(TrueRandom.ToString())),
            (AddSpacesToEnum(nameof(Voice)), AddSpacesToEnum(Voice.ToString())),
        ];
    }

    public static List<string> GetOptionsForSetting(string settingName)
    {
        if (string.IsNullOrWhiteSpace(settingName))
            throw new ArgumentException("A setting name is required.", nameof(settingName));

        string normalizedSetting = NormalizeSettingName(settingName);

        return normalizedSetting switch
        {
            nameof(AutoReset) => Enum.GetNames<AutoResetOptions>().Select(AddSpacesToEnum).ToList(),
            nameof(TrueRandom) or "JarAlwaysFull" => Enum.GetNames<TrueRandomOptions>().Select(AddSpacesToEnum).ToList(),
            nameof(Voice) => Enum.GetNames<VoiceOptions>().Select(AddSpacesToEnum).ToList(),
            _ => throw new ArgumentException($"Invalid Sticks setting: {settingName}", nameof(settingName))
        };
    }

    /// <summary>
    /// Removes spaces only; matching stays case-sensitive, so "auto reset" does not match
    /// AutoReset.
    /// </summary>
    public static string NormalizeSettingName(string settingName)
    {
        return settingName.Replace(" ", "");
    }

    private static string AddSpacesToEnum(string enumValue)
    {
        return string.Concat(enumValue.Replace("_", "")
                                      .Select((character, index) =>
                                          index > 0 && char.IsUpper(character)
                                              ? $" {character}"
                                              : character.ToString()));
    }
}
