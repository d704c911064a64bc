/*
 * Stores the tallies mode and the good and bad sound choices, saving the TalliesSettings section
 * on each assignment, while the good and bad tally counts are read and written through
 * ClassesManager. The display pair list and the option lookup share one helper that turns enum
 * names into spaced labels, so a label from one can be passed back to the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using eldaTor.Models;

namespace eldaTor.Models.Tool_Settings
{
    /// <summary>
    /// Sound and mode options for the Tallies tool. Persisted via
    /// UserLocalData.TalliesSettings.
    /// </summary>
    public static class TalliesSettings
    {
        /// <summary>
        /// Has the same names and order as the other tools' bad-sound lists, but it is a separate
        /// type, so its values are not interchangeable with theirs.
        /// </summary>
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

        public enum GoodSoundOptions
        {
            Off,
            Chime,
            Mallet,
            Sparkle,
            Magical,
            Warm,
            HappyJingle,
            HappyViolin
        }

        /// <summary>
        /// Displays as "Both", "Good Tallies Only" and "Bad Tallies Only".
        /// </summary>
        public enum ModeOptions
        {
            Both,
            GoodTalliesOnly,
            BadTalliesOnly
        }

        public static BadSoundOptions BadSound
        {
            get => UserLocalData.TalliesSettings.BadSound;
            set
            {
                UserLocalData.TalliesSettings.BadSound = value;
                UserLocalData.SaveFile("TalliesSettings");
            }
        }

        public static GoodSoundOptions GoodSound
        {
            get => UserLocalData.TalliesSettings.GoodSound;
            set
            {
                UserLocalData.TalliesSettings.GoodSound = value;
                UserLocalData.SaveFile("TalliesSettings");
            }
        }

        public static ModeOptions Mode
        {
            get => UserLocalData.TalliesSettings.Mode;
            set
            {
                UserLocalData.TalliesSettings.Mode = value;
                UserLocalData.SaveFile("TalliesSettings");
            }
        }

        /// <summary>
        /// Both counts bypass UserLocalData; nothing in this class saves them.
        /// </summary>
        public static int CurrentGoodTallies
        {
            get => ClassesManager.GetCurrentGoodTallies();
            set => ClassesManager.SetCurrentGoodTallies(value);
        }

        public static int CurrentBadTallies
        {
            get => ClassesManager.GetCurrentBadTallies();
            set => ClassesManager.SetCurrentBadTallies(value);
        }

        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            // Rows come out in the order Mode, Good Sound, Bad Sound.
            return
            [
                (AddSpacesToEnum(nameof(Mode)), AddSpacesToEnum(Mode.ToString())),
                (AddSpacesToEnum(nameof(GoodSound)), AddSpacesToEnum(GoodSound.ToString())),
                (AddSpacesToEnum(nameof(BadSound)), AddSpacesToEnum(BadSound.ToString())),
            ];
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            // Null, empty or blank names throw before any matching.
            if (string.IsNullOrWhiteSpace(settingName))
                throw new ArgumentException("A setting name is required.", nameof(settingName));

            // Removes spaces so that "Good Sound" matches nameof(GoodSound); case still has to
            // match exactly.
            string normalizedName = settingName.Replace(" ", "");
            return normalizedName switch
            {
                nameof(Mode) => Enum.GetNames<ModeOptions>().Select(AddSpacesToEnum).ToList(),
                nameof(GoodSound) => Enum.GetNames<GoodSoundOptions>().Select(AddSpacesToEnum).ToList(),
                nameof(BadSound) => Enum.GetNames<BadSoundOptions>().Select(AddSpacesToEnum).ToList(),
                _ => throw new ArgumentException($"Invalid setting: {settingName}", nameof(settingName))
            };
        }

        private static string AddSpacesToEnum(string enumValue)
        {
            // Underscores are dropped first, then a space goes before each later capital:
            // "HappyJingle" becomes "Happy Jingle", and the first character never gets one.
            return string.Concat(enumValue.Replace("_", "")
                                          .Select((character, index) =>
                                              index > 0 && char.IsUpper(character)
                                                  ? $" {character}"
                                                  : character.ToString()));
        }
    }
}
