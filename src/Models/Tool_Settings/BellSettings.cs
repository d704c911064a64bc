/*
 * Holds two independent bell sound choices that share one fifteen-member enum and are stored on
 * UserLocalData.BellSettings. Each setter calls UserLocalData.SaveFile("BellSettings") right after
 * the assignment. Current values and options are both rendered as enum names with spaces inserted,
 * so a displayed value appears verbatim in its options list.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace eldaTor.Models.Tool_Settings
{
    public static class BellSettings
    {
        /// <summary>
        /// The section comments only group members; every member, including those in the later
        /// groups, is offered for both Sound and Sound2.
        /// </summary>
        public enum SoundOptions
        {
            Off,
            Basic,
            Doorbell,
            Deskbell,
            //=========Separate because they might not be for Voices=================
            CallAndResponseClaps,
            CallAndResponseStomps,
            CallAndResponseSnaps,
            //=========Separated Now To Keep Music Separate========================
            LongAlert,
            Ascending,
            Soft,
            Sputter,
            Shimmer,
            Nostalgic,
            Mystery,
            Piano
        }
        public static SoundOptions Sound
        {
            get => UserLocalData.BellSettings.Sound;
            set { UserLocalData.BellSettings.Sound = value; UserLocalData.SaveFile("BellSettings"); }
        }
        public static SoundOptions Sound2
        {
            get => UserLocalData.BellSettings.Sound2;
            set { UserLocalData.BellSettings.Sound2 = value; UserLocalData.SaveFile("BellSettings"); }
        }

        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            // The second label stays "Sound2" because a digit is not uppercase and gets no space;
            // a value such as CallAndResponseClaps is shown as "Call And Response Claps".
            return new List<(string, string)>
            {
                (AddSpacesToEnum("Sound"), AddSpacesToEnum(Sound.ToString())),
                (AddSpacesToEnum("Sound2"), AddSpacesToEnum(Sound2.ToString()))
            };
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            if (settingName.Replace(" ", "") == "Sound") // remove space so Sound 2 will match SoundOptions Enum.
            {
                return Enum.GetNames(typeof(SoundOptions)).Select(AddSpacesToEnum).ToList();
            }
            else if (settingName.Replace(" ", "") == "Sound2")
            {
                // Same list as the Sound branch: both settings draw from SoundOptions, so either
                // can hold any of its members.
                return Enum.GetNames(typeof(SoundOptions)).Select(AddSpacesToEnum).ToList();
            }
            else
            {
                throw new ArgumentException($"Invalid setting: {settingName}");
            }
        }

        private static string AddSpacesToEnum(string enumValue)
        {
            return string.Concat(enumValue.Replace("_", "").Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
        }
    }

}
