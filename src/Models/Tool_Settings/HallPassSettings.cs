/*
 * Exposes every hall pass option as a string or int property stored in
 * UserLocalData.ScreenDisplaySettings; each setter writes the value and then saves that file at
 * once. Several properties pass values through a normaliser on write, and the slot, volume, voice
 * and total hall time properties also do so on read, so a stored value outside the allowed set
 * shows up as a fixed default. GetAllSettingsWithCurrentValues pairs labels with current values.
 * GetOptionsForSetting maps either such a label or the property name, after stripping everything
 * but letters and digits, to its list of allowed choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace eldaTor.Models.Tool_Settings
{

    public static class HallPassSettings
    {
        /// <summary>
        /// The setter rewrites picks such as "5 Minutes" into "5 minutes" through
        /// NormalizeWarningTime; the getter returns the stored text unchanged.
        /// </summary>
        public static string First_Warning
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassWarning1Time;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassWarning1Time = NormalizeWarningTime(value);
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }

        }
        public static string Second_Warning
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassWarning2Time;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassWarning2Time = NormalizeWarningTime(value);
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }

        }
        /// <summary>
        /// Stored as given with no normalising; the options offered are Off and On.
        /// </summary>
        public static string AutoDismiss
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassAutoDismiss;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassAutoDismiss = value;
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }

        }
        /// <summary>
        /// Writes go through NormalizeDailyLimit, so the stored value is "Off" or a number from 1
        /// to 10.
        /// </summary>
        public static string BathroomDailyLimit
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassDailyLimit;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassDailyLimit = NormalizeDailyLimit(value);
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }

        }

        public static string Bypass
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassBypass;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassBypass = value;
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }

        }

        public static string Queue
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassQueue;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassQueue = value;
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }

        }

        /// <summary>
        /// Stored as given; its label in the summary is "Queue Student Annoucement".
        /// </summary>
        public static string QueueAnnouncement
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassQueueAnnouncement;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassQueueAnnouncement = value;
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        /// <summary>
        /// Stored as given; the offered choices are the fixed strings "30 seconds", "1 minute", "2
        /// minutes" and "Off".
        /// </summary>
        public static string QueueReadyTime
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassQueueReadyTime;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassQueueReadyTime = value;
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        /// <summary>
        /// Reads and writes both normalise against HallPassTypeOptions with "Water" as the
        /// fallback, so a blank or unknown stored value reads back as "Water". Slot3 to Slot5 do
        /// the same with their own fallbacks.
        /// </summary>
        public static string Slot2
        {
            get => NormalizeHallPassType(UserLocalData.ScreenDisplaySettings.HallPassSlot2, "Water");
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassSlot2 = NormalizeHallPassType(value, "Water");
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        public static string Slot3
        {
            get => NormalizeHallPassType(UserLocalData.ScreenDisplaySettings.HallPassSlot3, "Other");
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassSlot3 = NormalizeHallPassType(value, "Other");
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        public static string Slot4
        {
            get => NormalizeHallPassType(UserLocalData.ScreenDisplaySettings.HallPassSlot4, "Off");
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassSlot4 = NormalizeHallPassType(value, "Off");
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        public static string Slot5
        {
            get => NormalizeHallPassType(UserLocalData.ScreenDisplaySettings.HallPassSlot5, "Off");
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassSlot5 = NormalizeHallPassType(value, "Off");
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        /// <summary>
        /// Kept as an int, while its options come from MaxStudentsOptions as the strings "1" to
        /// "5"; the summary shows it through ToString.
        /// </summary>
        public static int MaxStudents
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassMaxStudents;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassMaxStudents = value;
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        /// <summary>
        /// Normalised both ways, so anything other than the four sound names, matched exactly after
        /// trimming, reads and saves as "Basic Chime".
        /// </summary>
        public static string HallPassVolume
        {
            get => NormalizeHallPassVolume(UserLocalData.ScreenDisplaySettings.HallPassVolume);
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassVolume = NormalizeHallPassVolume(value);
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        /// <summary>
        /// Fixed "On", like ScreenDisplaySettings.HallPassMaximumDuration; it is not stored or
        /// listed among the editable settings. Gates the tap sound of the student picker.
        /// </summary>
        public static string SoundEffectsSelection { get; } = "On";

        public static string ReturnSound
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassReturnSound;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassReturnSound = value;
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        /// <summary>
        /// Canonical pass types for the choice slots. NormalizeHallPassType returns these
        /// spellings, and option lists hand out copies, so a caller's edits leave this shared list
        /// intact.
        /// </summary>
        private static readonly List<string> HallPassTypeOptions = new()
        {
            "Off",
            "Water",
            "Office",
            "Nurse",
            "Library",
            "Teacher",
            "L&F",
            "Other",
        };

        /// <summary>
        /// Names become option labels through AddSpacesToEnum: "_15Minutes" turns into "15
        /// Minutes". The leading underscore is needed because an identifier cannot begin with a
        /// digit.
        /// </summary>
        public enum WarningTimeOptions
        {
            _1Minute,
            _2Minutes,
            _3Minutes,
            _4Minutes,
            _5Minutes,
            _6Minutes,
            _7Minutes,
            _8Minutes,
            _9Minutes,
            _10Minutes,
            _15Minutes,
            _20Minutes,
        }

        /// <summary>
        /// Labels come out as "Off" and "1" to "10", the same range that NormalizeDailyLimit clamps
        /// into.
        /// </summary>
        public enum DailyLimitOptions
        {
            Off,
            _1,
            _2,
            _3,
            _4,
            _5,
            _6,
            _7,
            _8,
            _9,
            _10,
        }

        public enum MaxStudentsOptions
        {
            _1,
            _2,
            _3,
            _4,
            _5,
        }


        /// <summary>
        /// Off is declared before On, so every list built from this enum puts Off first.
        /// </summary>
        public enum OnOffOptions
        {
            Off,
            On,
        }

        /// <summary>
        /// Each label here is either derived from a property name or typed out. Every one of them,
        /// after NormalizeSettingName, matches an arm of GetOptionsForSetting, so any label from
        /// this list can be passed back to fetch its choices.
        /// </summary>
        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            return new List<(string, string)>
            {

                (AddSpacesToEnum(nameof(Bypass)), Bypass),
                ("Initial Alert Sound", HallPassVolume),
                ("Voice", Voice),
                (AddSpacesToEnum(nameof(ReturnSound)), ReturnSound),
                ("Warning Sound", WarningSound),
                ("Display Total Hall Time", DisplayTotalHallTime),
                (AddSpacesToEnum(nameof(First_Warning)), First_Warning),
                (AddSpacesToEnum(nameof(Second_Warning)), Second_Warning),
                ("Auto Remove After 2nd Warning", AutoDismiss),
                ("Bathroom Daily Limit", BathroomDailyLimit),
                (AddSpacesToEnum(nameof(MaxStudents)), MaxStudents.ToString()),
                (AddSpacesToEnum(nameof(Queue)), Queue),
                ("Queue Student Annoucement", QueueAnnouncement),
                ("Queue Confirm Auto-Dismiss", QueueReadyTime),

                ("Choice 2", Slot2),
                ("Choice 3", Slot3),
                ("Choice 4", Slot4),
                ("Choice 5", Slot5),
            };
        }

        /// <summary>
        /// Keeps only letters and digits, so "Queue Confirm Auto-Dismiss" becomes
        /// "QueueConfirmAutoDismiss" and "First_Warning" becomes "FirstWarning". Blank input gives
        /// an empty string.
        /// </summary>
        public static string NormalizeSettingName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value.Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Matches the normalised name, so labels and property names both work. Where the two
        /// spellings differ, a guarded arm normalises both and compares against each.
        /// </summary>
        public static List<string> GetOptionsForSetting(string settingName)
        {
            // A null or blank name normalises to empty, so it ends at the throwing default arm
            // rather than failing earlier.
            var normalized = NormalizeSettingName(settingName);

            // Constant arms must already be in normalised form; "FirstWarning" is what both "First
            // Warning" and "First_Warning" reduce to.
            return normalized switch
            {
                "Voice" => new List<string>
                {
                    "On",
                    "Off",
                },

                "DisplayTotalHallTime" => new List<string>
                {
                    "Last 7 days",
                    "Last 30 days",
                    "Off",
                },

                "FirstWarning" => Enum.GetNames(typeof(WarningTimeOptions))
                                .Select(AddSpacesToEnum)
                                .ToList(),

                "WarningSound" => Enum.GetNames(typeof(OnOffOptions))
                                .Select(AddSpacesToEnum)
                                .ToList(),

                "SecondWarning" => Enum.GetNames(typeof(WarningTimeOptions))
                                 .Select(AddSpacesToEnum)
                                 .ToList(),

                var option when option == NormalizeSettingName("Auto Remove After 2nd Warning") ||
                            option == NormalizeSettingName("AutoDismiss") => Enum.GetNames(typeof(OnOffOptions))
                                 .Select(AddSpacesToEnum)
                                 .ToList(),

                var option when option == NormalizeSettingName("Bathroom Daily Limit") ||
                            option == NormalizeSettingName("BathroomDailyLimit") => Enum.GetNames(typeof(DailyLimitOptions))
                                 .Select(AddSpacesToEnum)
                                 .ToList(),

                "Bypass" => Enum.GetNames(typeof(OnOffOptions))
                             .Select(AddSpacesToEnum)
                             .ToList(),

                "Queue" => Enum.GetNames(typeof(OnOffOptions))
                            .Select(AddSpacesToEnum)
                            .ToList(),

                var option when option == NormalizeSettingName("Queue Student Annoucement") ||
                            option == NormalizeSettingName("QueueAnnouncement") => Enum.GetNames(typeof(OnOffOptions))
                                    .Select(AddSpacesToEnum)
                                    .ToList(),

                var option when option == NormalizeSettingName("Queue Confirm Auto-Dismiss") ||
                            option == NormalizeSettingName("QueueReadyTime") => new List<string>
                                {
                                    "30 seconds",
                                    "1 minute",
                                    "2 minutes",
                                    "Off",
                                },

                "MaxStudents" => Enum.GetNames(typeof(MaxStudentsOptions))
                                  .Select(AddSpacesToEnum)
                                  .ToList(),

                "ReturnSound" => Enum.GetNames(typeof(OnOffOptions))
                                .Select(AddSpacesToEnum)
                                .ToList(),

                var option when option == NormalizeSettingName("Initial Alert Sound") ||
                            option == NormalizeSettingName("HallPassVolume") => new List<string>
                                {
                                    "Basic Chime",
                                    "Violin",
                                    "Pretty Chime",
                                    "Off",
                                },

                var option when option == NormalizeSettingName("Choice 2") ||
                            option == NormalizeSettingName("Slot2") => new List<string>(HallPassTypeOptions),

                var option when option == NormalizeSettingName("Choice 3") ||
                            option == NormalizeSettingName("Slot3") => new List<string>(HallPassTypeOptions),

                var option when option == NormalizeSettingName("Choice 4") ||
                            option == NormalizeSettingName("Slot4") => new List<string>(HallPassTypeOptions),

                var option when option == NormalizeSettingName("Choice 5") ||
                            option == NormalizeSettingName("Slot5") => new List<string>(HallPassTypeOptions),

                _ => throw new ArgumentException("Invalid setting: " + settingName)
            };
        }

        /// <summary>
        /// Trims and matches case-insensitively, returning the list's own spelling: " water " gives
        /// "Water". "Lost and Found" is accepted as another name for "L&amp;F", and blank or
        /// unmatched input gives the caller's fallback.
        /// </summary>
        private static string NormalizeHallPassType(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            var trimmed = value.Trim();
            if (trimmed.Equals("Lost and Found", StringComparison.OrdinalIgnoreCase))
            {
                return "L&F";
            }

            // FirstOrDefault yields null when nothing matches, and the ?? turns that into the
            // fallback.
            return HallPassTypeOptions.FirstOrDefault(option =>
                option.Equals(trimmed, StringComparison.OrdinalIgnoreCase)) ?? fallback;
        }

        /// <summary>
        /// Unlike the pass type match, this one is case-sensitive after trimming: " Violin " stays
        /// "Violin", while "violin" maps to "Basic Chime".
        /// </summary>
        private static string NormalizeHallPassVolume(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Basic Chime";
            }

            return value.Trim() switch
            {
                "Basic Chime" => "Basic Chime",
                "Violin" => "Violin",
                "Pretty Chime" => "Pretty Chime",
                "Off" => "Off",
                _ => "Basic Chime",
            };
        }

        /// <summary>
        /// Pulls out every digit and rebuilds the text, using the singular only for 1: "1 Minute"
        /// gives "1 minute" and "20 Minutes" gives "20 minutes". Blank input, or text with no
        /// digits or too many to fit an int, is returned unchanged.
        /// </summary>
        private static string NormalizeWarningTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var digits = new string(value.Where(char.IsDigit).ToArray());

            if (!int.TryParse(digits, out int minutes))
            {
                return value;
            }

            return minutes == 1 ? "1 minute" : $"{minutes} minutes";
        }

        /// <summary>
        /// Anything but the exact string "Off", null included, reads and saves as "On".
        /// </summary>
        public static string Voice
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassVoice == "Off" ? "Off" : "On";
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassVoice = value == "Off" ? "Off" : "On";
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        public static string DisplayTotalHallTime
        {
            get => NormalizeTotalHallTime(UserLocalData.ScreenDisplaySettings.HallPassDisplayTotalHallTime);
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassDisplayTotalHallTime = NormalizeTotalHallTime(value);
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }

        /// <summary>
        /// An exact, case-sensitive match of the two period labels; every other value, null
        /// included, becomes "Off".
        /// </summary>
        private static string NormalizeTotalHallTime(string value)
        {
            return value == "Last 7 days" || value == "Last 30 days" ? value : "Off";
        }

        /// <summary>
        /// Gathers the digits and clamps the number to 1..10: "3" stays "3", "15" becomes "10" and
        /// "0" becomes "1". Blank input, "Off" in any case, or input with no parsable digits gives
        /// "Off".
        /// </summary>
        private static string NormalizeDailyLimit(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Off";
            }

            if (value.Equals("Off", StringComparison.OrdinalIgnoreCase))
            {
                return "Off";
            }

            // Digits are taken from anywhere in the text, so "Limit 4" yields 4.
            var digits = new string(value.Where(char.IsDigit).ToArray());
            if (!int.TryParse(digits, out var parsed))
            {
                return "Off";
            }

            var clamped = Math.Clamp(parsed, 1, 10);
            // The number is stored without a unit, matching the option labels "1" to "10".
            return clamped.ToString();
        }

        /// <summary>
        /// Removes underscores, then puts a space before each capital after the first character:
        /// "_10Minutes" gives "10 Minutes" and "First_Warning" gives "First Warning".
        /// </summary>
        private static string AddSpacesToEnum(string enumValue) =>
            string.Concat(enumValue.Replace("_", "").Select((c, i) => i > 0 && char.IsUpper(c) ? $" {c}" : c.ToString()));

        /// <summary>
        /// Stored as given; its options are Off and On from OnOffOptions.
        /// </summary>
        public static string WarningSound
        {
            get => UserLocalData.ScreenDisplaySettings.HallPassWarningSound;
            set
            {
                UserLocalData.ScreenDisplaySettings.HallPassWarningSound = value;
                UserLocalData.SaveFile("ScreenDisplaySettings");
            }
        }
    }
}
