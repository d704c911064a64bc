/*
 * Holds the transitions tool's two saved settings, transition song and vocal countdown, as static
 * properties over UserLocalData.TransitionsSettings. Each setter saves under the name
 * "TransitionsSettings" that nameof yields. Song members end in a number, which AddSpacesToEnum
 * shows as a duration in parentheses. ParseOption undoes that formatting, so a chosen display
 * string maps back to its enum member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace eldaTor.Models.Tool_Settings
{
    public static class TransitionsSettings
    {
        public enum TransitionSongOptions
        {
            Off, ShortJingle15, FeelGood17, March18, Electronic19, Mystic21,
            BouncingPiano22, Playful23, Twang25, HappyRock26, Mellow27
        }

        /// <summary>
        /// Reverses AddSpacesToEnum. "Short Jingle (15s)" loses its whitespace and parentheses to
        /// become "ShortJingle15s", then the "s" after the trailing digits is dropped, giving
        /// "ShortJingle15". Enum.Parse is case-sensitive here and throws ArgumentException for text
        /// that names no member.
        /// </summary>
        public static TransitionSongOptions ParseOption(string displayString)
        {
            string sanitized = Regex.Replace(displayString, @"\s|\(|\)", "");
            sanitized = Regex.Replace(sanitized, @"(\d+)s$", "$1");
            return Enum.Parse<TransitionSongOptions>(sanitized);
        }

        public static TransitionSongOptions TransitionSong
        {
            get => UserLocalData.TransitionsSettings.TransitionSong;
            set
            {
                UserLocalData.TransitionsSettings.TransitionSong = value;
                UserLocalData.SaveFile(nameof(UserLocalData.TransitionsSettings));
            }
        }


        public enum VocalCountdownOptions
        {
            On, Off
        }

        public static VocalCountdownOptions VocalCountdown
        {
            get => UserLocalData.TransitionsSettings.VocalCountdown;
            set
            {
                UserLocalData.TransitionsSettings.VocalCountdown = value;
                UserLocalData.SaveFile(nameof(UserLocalData.TransitionsSettings));
            }
        }


        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            return new List<(string, string)>
            {
                (AddSpacesToEnum(nameof(TransitionSong)), AddSpacesToEnum(TransitionSong.ToString())),
                (AddSpacesToEnum(nameof(VocalCountdown)), AddSpacesToEnum(VocalCountdown.ToString()))
            };
        }


        public static List<string> GetOptionsForSetting(string settingName)
        {
            settingName = settingName.Replace(" ", ""); // remove spaces so users can use "Transition Song" or "Vocal Countdown"

            // Only "TransitionSong" and "VocalCountdown" match after spaces are removed; any other
            // name throws ArgumentException.
            List<string> options = settingName switch
            {
                "TransitionSong" => typeof(TransitionSongOptions).GetEnumNames().Select(AddSpacesToEnum).ToList(),
                "VocalCountdown" => typeof(VocalCountdownOptions).GetEnumNames().Select(AddSpacesToEnum).ToList(),
                _ => throw new ArgumentException($"Invalid setting: {settingName}")
            };

            return options;
        }


        /// <summary>
        /// After spaces go in before capitals, a trailing number is wrapped as " (Ns)", so
        /// "HappyRock26" becomes "Happy Rock (26s)". "On" and "Off" have no digits and pass through
        /// unchanged.
        /// </summary>
        private static string AddSpacesToEnum(string enumValue)
        {
            string replaceUnder = string.Concat(enumValue.Replace("_", "")
            .Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString())); // add spaces before capitals
            return Regex.Replace(replaceUnder, @"(\d+)$", match => " (" + match.Groups[1].Value + "s)"); // add parentheses with "s" after num
        }
    }
}
