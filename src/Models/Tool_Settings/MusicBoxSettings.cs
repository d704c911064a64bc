/*
 * Exposes the music box volume, which is stored in UserLocalData and saved to its MusicBoxSettings
 * section on every change, along with an in-memory name of what is playing.
 * GetAllSettingsWithCurrentValues gives spaced display labels, and GetOptionsForSetting maps such
 * a label back to its list of choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using eldaTor.Models;

namespace eldaTor.Models.Tool_Settings
{
    public static class MusicBoxSettings
    {
        public enum VolumeOptions
        {
            /// <summary>
            /// The leading underscores allow names that begin with digits.
            /// </summary>
            _5Percent,
            _10Percent,
            _25Percent,
            _50Percent,
            _75Percent,
            _100Percent
        }

        public enum DefaultGenreOptions
        {
            Relax,
            Energetic,
            Pop,
            Folk,
            Lofi,
            Cinematic
        }
        
        public static VolumeOptions Volume
        {
            get => UserLocalData.MusicBoxSettings.Volume;
            set
            {
                UserLocalData.MusicBoxSettings.Volume = value;
                UserLocalData.SaveFile("MusicBoxSettings");
            }
        }

        /// <summary>
        /// Kept only in memory; it starts empty and is not saved.
        /// </summary>
        public static string CurrentPlaying
        {
            get; set;
        } = "";

        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            return
            [
                (AddSpacesToEnum(nameof(Volume)), AddSpacesToEnum(Volume.ToString())),
            ];
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            // Spaces are removed so that the display label "Volume" matches; any other name throws
            // ArgumentException.
            return settingName.Replace(" ", "") switch
            {
                "Volume" => Enum.GetNames(typeof(VolumeOptions))
                                .Select(AddSpacesToEnum)
                                .ToList(),
                _ => throw new ArgumentException($"Invalid setting: {settingName}"),
            };
        }

        private static string AddSpacesToEnum(string enumValue)
        {
            // Drops underscores, then puts a space before each later capital: "_10Percent" becomes
            // "10 Percent".
            return string.Concat(enumValue.Replace("_", "")
                                          .Select((x, i) =>
                                              i > 0 && char.IsUpper(x)
                                                  ? $" {x}"
                                                  : x.ToString()));
        }
    }
}
