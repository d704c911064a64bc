/*
 * Gives the screen display options as string properties backed by
 * UserLocalData.ScreenDisplaySettings; each setter stores the value and calls
 * UserLocalData.SaveFile("ScreenDisplaySettings"). GetAllSettingsWithCurrentValues derives labels
 * from property names with nameof and AddSpaces. GetOptionsForSetting matches those spaced labels
 * exactly rather than removing spaces. Values are plain strings, so nothing here limits them to
 * the offered options.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using static eldaTor.Models.Tool_Settings.ScreenDisplaySettings;

namespace eldaTor.Models.Tool_Settings
{
    public static class ScreenDisplaySettings
    {
        /// <summary>
        /// Public names differ from the stored members: Time maps to ShowTime, ProgressBar to
        /// ShowProgressbar and RoutineTimes to ShowRoutineTime.
        /// </summary>
        public static string Time
        {
            get => UserLocalData.ScreenDisplaySettings.ShowTime;
            set { UserLocalData.ScreenDisplaySettings.ShowTime = value; UserLocalData.SaveFile("ScreenDisplaySettings"); }
        }
        public static string Date
        {
            get => UserLocalData.ScreenDisplaySettings.ShowDate;
            set { UserLocalData.ScreenDisplaySettings.ShowDate = value; UserLocalData.SaveFile("ScreenDisplaySettings"); }
        }
        public static string Routines
        {
            get => UserLocalData.ScreenDisplaySettings.ShowRoutines;
            set { UserLocalData.ScreenDisplaySettings.ShowRoutines = value; UserLocalData.SaveFile("ScreenDisplaySettings"); }
        }
        public static string ProgressBar
        {
            get => UserLocalData.ScreenDisplaySettings.ShowProgressbar;
            set { UserLocalData.ScreenDisplaySettings.ShowProgressbar = value; UserLocalData.SaveFile("ScreenDisplaySettings"); }
        }
        public static string RoutineTimes
        {
            get => UserLocalData.ScreenDisplaySettings.ShowRoutineTime;
            set { UserLocalData.ScreenDisplaySettings.ShowRoutineTime = value; UserLocalData.SaveFile("ScreenDisplaySettings"); }
        }
        public static string Background
        {
            get => UserLocalData.ScreenDisplaySettings.Background;
            set { UserLocalData.ScreenDisplaySettings.Background = value; UserLocalData.SaveFile("ScreenDisplaySettings"); }
        }
        public static string AutoAppear
        {
            get => UserLocalData.ScreenDisplaySettings.AutoAppear;
            set { UserLocalData.ScreenDisplaySettings.AutoAppear = value; UserLocalData.SaveFile("ScreenDisplaySettings"); }
        }

        /// <summary>
        /// A fixed twenty-minute value with no setter; it is neither stored in UserLocalData nor
        /// listed among the editable settings.
        /// </summary>
        public static TimeSpan HallPassMaximumDuration { get; } = TimeSpan.FromMinutes(20);

        // New method to get list of all settings with their current values
        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            // Entries appear in this order, with AutoAppear first; nameof keeps labels in step
            // with property renames, so "RoutineTimes" becomes "Routine Times".
            return new List<(string, string)>
            {
                (AddSpaces(nameof(AutoAppear)), AutoAppear),
                (AddSpaces(nameof(Time)), Time),
                (AddSpaces(nameof(Date)), Date),
                (AddSpaces(nameof(Routines)), Routines),
                (AddSpaces(nameof(ProgressBar)), ProgressBar),
                (AddSpaces(nameof(RoutineTimes)), RoutineTimes),
                (AddSpaces(nameof(Background)), Background),
            };
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            // Any label other than the two named cases gets On/Off, including unknown names, which
            // return a list here instead of throwing; "AutoAppear" without its space also lands in
            // the default.
            switch (settingName)
            {
                case "Auto Appear":
                    return new List<string> { "Off", "After 30 Seconds", "After 1 Minute" };
                case "Background":
                    return new List<string> { "Default", "Blue", "Green", "Yellow", "Pink", "Purple", "Red", "Orange" };
                default:
                    return new List<string> { "On", "Off" };
            }
        }

        private static string AddSpaces(string s)
        {
            // Unlike the other settings classes' helpers, this one keeps underscores.
            return string.Concat(s.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));

        }
    }
}
