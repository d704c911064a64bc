/*
 * Backs the group tool's two enum settings, reading and writing them in
 * UserLocalData.GroupsSettings and saving that file after every change. Enum names are turned into
 * spaced labels for display, and incoming labels are turned back into property names by stripping
 * spaces. A label shown by GetAllSettingsWithCurrentValues can therefore be passed straight to
 * GetOptionsForSetting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace eldaTor.Models.Tool_Settings
{
    public static class GroupsSettings
    {
        /// <summary>
        /// Has a single member, so "Select" is the only option offered.
        /// </summary>
        public enum UnwantedPairsOptions
        {
            Select,
        }

        public static UnwantedPairsOptions UnwantedPairs
        {
            get => UserLocalData.GroupsSettings.UnwantedPairs;
            set
            {
                UserLocalData.GroupsSettings.UnwantedPairs = value;
                // Saving right after the assignment means each change reaches the file without a
                // separate save step.
                UserLocalData.SaveFile("GroupsSettings");
            }
        }

        public enum VoiceOptions
        {
            On,
            Off,
        }

        public static VoiceOptions Voice
        {
            get => UserLocalData.GroupsSettings.Voice;
            set
            {
                UserLocalData.GroupsSettings.Voice = value;
                UserLocalData.SaveFile("GroupsSettings");
            }
        }

        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            return new List<(string, string)>
            {
                (AddSpacesToEnum(nameof(UnwantedPairs)), AddSpacesToEnum(UnwantedPairs.ToString())),
                (AddSpacesToEnum(nameof(Voice)), AddSpacesToEnum(Voice.ToString()))
            };
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            // Blank names are rejected here; other unknown names reach the switch's throwing
            // default arm.
            if (string.IsNullOrWhiteSpace(settingName))
            {
                throw new ArgumentException("A setting name is required.", nameof(settingName));
            }

            var normalizedSetting = NormalizeSettingName(settingName);

            return normalizedSetting switch
            {
                nameof(UnwantedPairs) => Enum.GetNames<UnwantedPairsOptions>().Select(AddSpacesToEnum).ToList(),
                nameof(Voice) => Enum.GetNames<VoiceOptions>().Select(AddSpacesToEnum).ToList(),
                _ => throw new ArgumentException("Invalid Groups setting: " + settingName, nameof(settingName))
            };
        }

        /// <summary>
        /// Drops underscores, then puts a space before each capital after the first character:
        /// "UnwantedPairs" becomes "Unwanted Pairs".
        /// </summary>
        private static string AddSpacesToEnum(string enumValue) =>
            string.Concat(enumValue.Replace("_", "").Select((character, index) => index > 0 && char.IsUpper(character) ? $" {character}" : character.ToString()));

        public static string NormalizeSettingName(string settingName) => settingName.Replace(" ", "");
    }
}
