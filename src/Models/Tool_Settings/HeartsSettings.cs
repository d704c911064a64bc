/*
 * Keeps the hearts tool's settings in UserLocalData.HeartsSettings, saving that file after each
 * change, and runs the heart count and its automatic refill. The count itself lives in
 * ClassesManager, and setting it raises HeartsUpdated. A one-shot System.Timers.Timer drives
 * refilling: each time it fires, CheckReplenishTime adds one heart and ResetReplenishTimer arms it
 * again with the interval chosen in AutoReplenish. ResetHearts refills fully and restarts the
 * countdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;

namespace eldaTor.Models.Tool_Settings;

public static class HeartsSettings
{
    public enum BadSoundOptions
    {
        Off,
        Buzzer,
        Error,
        Decending,
        Damaged,
        Subtle,
        Warning,
        Blips,
        GameOver,
        SadJingle,
        SadViolin
    }
    public static BadSoundOptions BadSound
    {
        get => UserLocalData.HeartsSettings.BadSound;
        set
        {
            UserLocalData.HeartsSettings.BadSound = value;
            UserLocalData.SaveFile("HeartsSettings");
        }
    }

    /// <summary>
    /// Underlying values run from 0 to 4, so the heart maximum is (int)Amount + 1: _3 gives 2 + 1 =
    /// 3 hearts.
    /// </summary>
    public enum AmountOptions
    {
        _1,
        _2,
        _3,
        _4,
        _5,
    }
    public static AmountOptions Amount
    {
        get => UserLocalData.HeartsSettings.Amount;
        set
        {
            UserLocalData.HeartsSettings.Amount = value;
            UserLocalData.SaveFile("HeartsSettings");
        }
    }


    /// <summary>
    /// "_Off" shows as "Off" and "_30Seconds" as "30 Seconds" once AddSpacesToEnum drops the
    /// underscore.
    /// </summary>
    public enum AutoReplenishOptions
    {
        _Off,
        _30Seconds,
        _1Minute,
        _2Minutes,
        _5Minutes,
        _10Minutes,
        _15Minutes,
        _30Minutes,
        _1Hour,
    }
    public static AutoReplenishOptions AutoReplenish
    {
        get => UserLocalData.HeartsSettings.AutoReplenish;
        set
        {
            UserLocalData.HeartsSettings.AutoReplenish = value;
            UserLocalData.SaveFile("HeartsSettings");
        }
    }

    public enum ReplenishSoundOptions
    {
        On,
        Off
    }
    public static ReplenishSoundOptions ReplenishSound
    {
        get => UserLocalData.HeartsSettings.ReplenishSound;
        set
        {
            UserLocalData.HeartsSettings.ReplenishSound = value;
            UserLocalData.SaveFile("HeartsSettings");
        }
    }

    /// <summary>
    /// The setter raises HeartsUpdated with the count read back from ClassesManager rather than the
    /// assigned value, so subscribers get what was stored.
    /// </summary>
    public static int CurrentAmountOfHearts
    {
        get => ClassesManager.GetCurrentHearts();
        set
        {
            ClassesManager.SetCurrentHearts(value);
            HeartsUpdated?.Invoke(ClassesManager.GetCurrentHearts());
        }
    }

    static HeartsSettings() { _lastReplenishTime = DateTime.UtcNow; }

    public static event Action<int>? HeartsUpdated;


    /// <summary>
    /// Refills to the maximum and restarts the countdown, so the next automatic heart comes a full
    /// interval after the reset.
    /// </summary>
    public static void ResetHearts()
    {
        CurrentAmountOfHearts = (int)Amount + 1;
        ResetReplenishTimer();
    }

    /// <summary>
    /// Does nothing at the maximum, sound included. With Amount _3 and 3 hearts it returns at once;
    /// with 2 hearts it goes to 3 and plays the heal sound if ReplenishSound is On.
    /// </summary>
    public static void ReplenishOneHeart()
    {
        int maxHearts = (int)Amount + 1;
        if (CurrentAmountOfHearts >= maxHearts)
            return;

        CurrentAmountOfHearts++;

        if (ReplenishSound == HeartsSettings.ReplenishSoundOptions.On)
        {
            SoundManager.Instance.PlaySound("hearts_healed", 1f);
        }
    }

    private static Timer _replenishTimer;
    private static DateTime _lastReplenishTime;

    /// <summary>
    /// Creates the timer on first use, stops it when AutoReplenish is Off, and otherwise sets the
    /// interval and starts it. Each firing has to call this again to keep refilling.
    /// </summary>
    public static void ResetReplenishTimer()
    {
        _lastReplenishTime = DateTime.UtcNow;

        if (_replenishTimer == null)
        {
            _replenishTimer = new Timer();
            _replenishTimer.Elapsed += CheckReplenishTime;
            _replenishTimer.AutoReset = false; // Timer stops after firing
        }

        if (AutoReplenish == AutoReplenishOptions._Off)
        {
            _replenishTimer.Stop();
            return;
        }

        // Example: _2Minutes gives 120 seconds, so the interval is 120000 ms.
        double intervalInMilliseconds = GetReplenishIntervalInSeconds(AutoReplenish) * 1000;
        _replenishTimer.Interval = intervalInMilliseconds; // Dynamically set interval
        _replenishTimer.Start(); // Restart the timer
    }


    /// <summary>
    /// Builds a new one-shot timer and hooks CheckReplenishTime to it before ResetReplenishTimer
    /// applies the interval and starts it.
    /// </summary>
    public static void InitializeReplenishTimer()
    {
        _replenishTimer = new Timer();
        _replenishTimer.Elapsed += CheckReplenishTime;
        _replenishTimer.AutoReset = false; // Do not repeat automatically
        ResetReplenishTimer();
    }

    /// <summary>
    /// With no synchronizing object set, this runs on a thread-pool thread, so HeartsUpdated raised
    /// from here comes from that thread. The Off check covers the setting having changed while the
    /// timer was pending.
    /// </summary>
    private static void CheckReplenishTime(object sender, ElapsedEventArgs e)
    {
        if (AutoReplenish == AutoReplenishOptions._Off)
            return;

        ReplenishOneHeart();
        ResetReplenishTimer(); // Schedule the next replenishment
    }

    /// <summary>
    /// Maps each choice to seconds. _Off would fall to the default arm, but the only caller returns
    /// earlier for Off.
    /// </summary>
    private static double GetReplenishIntervalInSeconds(AutoReplenishOptions option)
    {
        return option switch
        {
            AutoReplenishOptions._30Seconds => 30,
            AutoReplenishOptions._1Minute => 60,
            AutoReplenishOptions._2Minutes => 2 * 60,
            AutoReplenishOptions._5Minutes => 5 * 60,
            AutoReplenishOptions._10Minutes => 10 * 60,
            AutoReplenishOptions._15Minutes => 15 * 60,
            AutoReplenishOptions._30Minutes => 30 * 60,
            AutoReplenishOptions._1Hour => 3600,
            _ => double.MaxValue,
        };
    }


    public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
    {
        return new List<(string, string)>
        {
            (AddSpacesToEnum(nameof(BadSound)), AddSpacesToEnum(BadSound.ToString())),
            (AddSpacesToEnum(nameof(Amount)), AddSpacesToEnum(Amount.ToString())),
            (AddSpacesToEnum(nameof(AutoReplenish)), AddSpacesToEnum(AutoReplenish.ToString())),
            (AddSpacesToEnum(nameof(ReplenishSound)), AddSpacesToEnum(ReplenishSound.ToString())),

        };
    }

    /// <summary>
    /// Only spaces are removed, so "Bad Sound" matches BadSound while "Bad_Sound" throws; a null
    /// name fails in Replace before the switch.
    /// </summary>
    public static List<string> GetOptionsForSetting(string settingName)
    {
        var cleanName = settingName.Replace(" ", "");
        return cleanName switch
        {
            nameof(BadSound) => Enum.GetNames(typeof(BadSoundOptions))
                            .Select(AddSpacesToEnum)
                            .ToList(),

            nameof(Amount) => Enum.GetNames(typeof(AmountOptions))
                             .Select(AddSpacesToEnum)
                             .ToList(),

            nameof(AutoReplenish) => Enum.GetNames(typeof(AutoReplenishOptions))
                                .Select(AddSpacesToEnum)
                                .ToList(),

            nameof(ReplenishSound) => Enum.GetNames(typeof(ReplenishSoundOptions))
                                .Select(AddSpacesToEnum)
                                .ToList(),

            _ => throw new ArgumentException("Invalid setting: " + settingName)
        };

    }

    /// <summary>
    /// "SadViolin" becomes "Sad Violin" and "_1Hour" becomes "1 Hour".
    /// </summary>
    private static string AddSpacesToEnum(string enumValue) =>
            string.Concat(enumValue.Replace("_", "").Select((x, i) => i > 0 && char.IsUpper(x) ? $" {x}" : x.ToString()));
}
