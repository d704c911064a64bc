/*
 * Exposes two AI options as enums whose current values live on UserLocalData.AISettings; every
 * setter writes the value there and then calls UserLocalData.SaveFile with the key "AISettings". A
 * settings screen lists pairs of a spaced label and a display string, then asks for the options of
 * a label. The label is de-spaced back to its property name before matching. The same
 * GetDisplayValue mapping produces both the current value and every option, so the shown value
 * always matches one of the option strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace eldaTor.Models.Tool_Settings
{
    public static class AISettings
    {
        /// <summary>
        /// Member order sets the underlying numbers, so OffNormal is 0 and is what a zero or
        /// default value maps to.
        /// </summary>
        public enum GradeLevelOptions
        {
            OffNormal,
            UpperElementaryMiddleSchool,
            LowerElementary,
        }
        public enum SpokenResponseOptions
        {
            On,
            Off,
        }
        public static GradeLevelOptions GradeLevel
        {
            get => UserLocalData.AISettings.GradeLevel;
            set { UserLocalData.AISettings.GradeLevel = value; UserLocalData.SaveFile("AISettings"); }
        }
        public static SpokenResponseOptions SpokenResponse
        {
            get => UserLocalData.AISettings.SpokenResponse;
            set { UserLocalData.AISettings.SpokenResponse = value; UserLocalData.SaveFile("AISettings"); }
        }

        // New method to get list of all settings with their current values
        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            return new List<(string, string)>
            {
                (AddSpacesToEnum("GradeLevel"), GetDisplayValue(GradeLevel)),
                (AddSpacesToEnum("SpokenResponse"), GetDisplayValue(SpokenResponse))
            };
        }

        //Sets available options for each setting
        public static List<string> GetOptionsForSetting(string settingName)
        {
            // Removing spaces turns a label such as "Spoken Response" back into the case key;
            // matching stays case-sensitive, so "gradelevel" falls through to the exception.
            string sn = settingName.Replace(" ", "");
            switch (sn)
            {
                case "GradeLevel":
                    return Enum.GetValues<GradeLevelOptions>()
                        .Select(GetDisplayValue)
                        .ToList();
                case "SpokenResponse":
                    return Enum.GetValues<SpokenResponseOptions>()
                        .Select(GetDisplayValue)
                        .ToList();
                default:
                    throw new ArgumentException($"Invalid setting: {settingName}");
            }
        }

        private static string GetDisplayValue(GradeLevelOptions value)
        {
            // The discard arm returns the raw name or number for any value outside the three named
            // members, such as an integer cast to the enum.
            return value switch
            {
                GradeLevelOptions.OffNormal => "Off (Normal)",
                GradeLevelOptions.UpperElementaryMiddleSchool => "Upper Elementary/Middle School",
                GradeLevelOptions.LowerElementary => "Lower Elementary",
                _ => value.ToString()
            };
        }

        private static string GetDisplayValue(SpokenResponseOptions value)
        {
            return value switch
            {
                SpokenResponseOptions.On => "On",
                SpokenResponseOptions.Off => "Off",
                _ => value.ToString()
            };
        }

        private static string AddSpacesToEnum(string enumValue)
        {
            // Underscores are dropped, then a space goes before every uppercase letter after the
            // first character, so "SpokenResponse" becomes "Spoken Response".
            return string.Concat(enumValue.Replace("_", "").Select((character, index) =>
                index > 0 && char.IsUpper(character)
                    ? $" {character}"
                    : character.ToString()));
        }
    }

}
