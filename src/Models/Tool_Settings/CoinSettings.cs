/*
 * Provides the coin tool's range and anticipation choices as enums stored on
 * UserLocalData.CoinSettings, with each setter calling UserLocalData.SaveFile("CoinSettings").
 * Both the current values and the option lists are built from enum names passed through
 * AddSpacesToEnum, which keeps them identical strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace eldaTor.Models.Tool_Settings
{
    public static class CoinSettings
    {

        /// <summary>
        /// Leading underscores let these names start with a digit; AddSpacesToEnum removes them, so
        /// _1Digit shows as "1 Digit", _2Digit as "2 Digit" and _Coin as "Coin".
        /// </summary>
        public enum DefaultRangeOptions
        {
            _Coin,
            _Dice,
            _1Digit,
            _2Digit
        }
        public enum AnticipationOptions
        {
            On,
            Off,
        }
        public static DefaultRangeOptions DefaultRange
        {
            get => UserLocalData.CoinSettings.DefaultRange;
            set { UserLocalData.CoinSettings.DefaultRange = value; UserLocalData.SaveFile("CoinSettings"); }
        }
        public static AnticipationOptions Anticipation
        {
            get => UserLocalData.CoinSettings.Anticipation;
            set { UserLocalData.CoinSettings.Anticipation = value; UserLocalData.SaveFile("CoinSettings"); }
        }


        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            return new List<(string, string)>
            {
                (AddSpacesToEnum("DefaultRange"), AddSpacesToEnum(DefaultRange.ToString())),
                (AddSpacesToEnum("Anticipation"), AddSpacesToEnum(Anticipation.ToString()))
            };
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            // Labels arrive spaced, as in "Default Range", and are matched here without spaces.
            string sn = settingName.Replace(" ", "");
            if (sn == "DefaultRange")
            {
                return Enum.GetNames(typeof(DefaultRangeOptions)).Select(AddSpacesToEnum).ToList();
            }
            else if (sn == "Anticipation")
            {
                return Enum.GetNames(typeof(AnticipationOptions)).Select(AddSpacesToEnum).ToList();
            }
            else
            {
                throw new ArgumentException($"Invalid setting: {settingName}");
            }
        }

        private static string AddSpacesToEnum(string enumValue)
        {
            // Underscores are stripped before indexing, so the first remaining character never
            // gets a leading space.
            return string.Concat(enumValue.Replace("_", "").Select((x, i) => i > 0 && char.IsUpper(x) ? " " + x : x.ToString()));
        }
    }

}
