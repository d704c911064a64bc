/*
 * Exposes the timer tool's five saved choices as static enum properties that read and write
 * UserLocalData.TimerSettings, and turns them into display text for a settings view. Each setter
 * stores the new value and then calls UserLocalData.SaveFile("TimerSettings"), so every assignment
 * is followed by its own save. GetAllSettingsWithCurrentValues pairs each property name with its
 * current value. GetOptionsForSetting lists every member of the matching enum. Both pass their
 * strings through AddSpacesToEnum, so callers get spaced text such as "Voice Alerts" rather than
 * enum identifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace eldaTor.Models.Tool_Settings
{
    public static class TimerSettings
    {
        public enum SoundOptions
        {
            Off, Basic, Doorbell, Deskbell, CallAndResponseClaps, CallAndResponseStomps, CallAndResponseSnaps,
            LongAlert, Ascending, Soft, Sputter, Shimmer, Nostalgic, Mystery, Piano
        }

        public static SoundOptions Sound
        {
            get => UserLocalData.TimerSettings.Sound;
            set
            {
                UserLocalData.TimerSettings.Sound = value;
                UserLocalData.SaveFile("TimerSettings");
            }
        }


        public enum IncrementOptions
        {
            /// <summary>
            /// Identifiers cannot start with a digit, so each member has a leading underscore;
            /// AddSpacesToEnum strips it, turning "_15Seconds" into "15 Seconds".
            /// </summary>
            _1Second, _5Seconds, _10Seconds, _15Seconds, _30Seconds, _1Minute, _5Minutes
        }

        public static IncrementOptions Increment
        {
            get => UserLocalData.TimerSettings.Increment;
            set
            {
                UserLocalData.TimerSettings.Increment = value;
                UserLocalData.SaveFile("TimerSettings");
            }
        }


        public enum StopWatchOptions
        {
            On, Off
        }

        public static StopWatchOptions StopWatch
        {
            get => UserLocalData.TimerSettings.StopWatch;
            set
            {
                UserLocalData.TimerSettings.StopWatch = value;
                UserLocalData.SaveFile("TimerSettings");
            }
        }


        public enum VoiceAlertsOptions
        {
            On, Off
        }

        public static VoiceAlertsOptions VoiceAlerts
        {
            get => UserLocalData.TimerSettings.VoiceAlerts;
            set
            {
                UserLocalData.TimerSettings.VoiceAlerts = value;
                UserLocalData.SaveFile("TimerSettings");
            }
        }


        public enum VocalCountdownOptions
        {
            On, Off
        }

        public static VocalCountdownOptions VocalCountdown
        {
            get => UserLocalData.TimerSettings.VocalCountdown;
            set
            {
                UserLocalData.TimerSettings.VocalCountdown = value;
                UserLocalData.SaveFile("TimerSettings");
            }
        }


        /// <summary>
        /// The order is fixed: Sound, Increment, StopWatch, VoiceAlerts, VocalCountdown. Each
        /// getter reads UserLocalData when called, so a pair looks like ("Stop Watch", "On").
        /// </summary>
        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            return new List<(string, string)>
            {
                (AddSpacesToEnum(nameof(Sound)), AddSpacesToEnum(Sound.ToString())),
                (AddSpacesToEnum(nameof(Increment)), AddSpacesToEnum(Increment.ToString())),
                (AddSpacesToEnum(nameof(StopWatch)), AddSpacesToEnum(StopWatch.ToString())),
                (AddSpacesToEnum(nameof(VoiceAlerts)), AddSpacesToEnum(VoiceAlerts.ToString())),
                (AddSpacesToEnum(nameof(VocalCountdown)), AddSpacesToEnum(VocalCountdown.ToString()))
            };
        }


        public static List<string> GetOptionsForSetting(string settingName)
        {
            // The switch below compares case-sensitively, so "stop watch" still throws, while
            // "Stop Watch" becomes "StopWatch" and matches.
            settingName = settingName.Replace(" ", ""); // remove spaces so users can use "Sound" or "Voice Alerts"

            // Any name other than the five listed throws ArgumentException, and the message
            // carries the space-stripped name.
            List<string> options = settingName switch
            {
                "Sound" => typeof(SoundOptions).GetEnumNames().Select(AddSpacesToEnum).ToList(),
                "Increment" => typeof(IncrementOptions).GetEnumNames().Select(AddSpacesToEnum).ToList(),
                "StopWatch" => typeof(StopWatchOptions).GetEnumNames().Select(AddSpacesToEnum).ToList(),
                "VoiceAlerts" => typeof(VoiceAlertsOptions).GetEnumNames().Select(AddSpacesToEnum).ToList(),
                "VocalCountdown" => typeof(VocalCountdownOptions).GetEnumNames().Select(AddSpacesToEnum).ToList(),
                _ => throw new ArgumentException($"Invalid setting: {settingName}")
            };

            return options;
        }


        /// <summary>
        /// Removes underscores, then puts a space before every capital after the first character.
        /// "CallAndResponseClaps" gives "Call And Response Claps" and "_5Minutes" gives "5
        /// Minutes". Digits get no special handling here, unlike the TransitionsSettings version.
        /// </summary>
        private static string AddSpacesToEnum(string enumValue)
        {
            return string.Concat(enumValue.Replace("_", "")
            .Select((x, i) => i > 0 && char.IsUpper(x) ? " " + x : x.ToString()));
        }
    }
}
