/*
 * Backs the noise meter's sound, buffer and threshold settings with UserLocalData, saving the
 * NoiseMeterSettings section on every assignment, and forwards the running noise-mark count to
 * ClassesManager. GetAllSettingsWithCurrentValues builds display pairs for the sound and buffer
 * settings only. GetOptionsForSetting turns such a label back into its list of choices, and both
 * go through the same underscore-and-capital spacing helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using eldaTor.Models;

namespace eldaTor.Models.Tool_Settings
{
    public static class NoiseMeterSettings
    {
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

        public enum BufferOptions
        {
            /// <summary>
            /// The leading underscores let names such as "2Warnings" begin with a digit; the
            /// display helper strips them, so "_2Warnings" shows as "2 Warnings".
            /// </summary>
            _Off,
            _On,
            _Warning,
            _2Warnings,
            _3Warnings
        }

        public static BadSoundOptions BadSound
        {
            get => UserLocalData.NoiseMeterSettings.BadSound;
            set
            {
                UserLocalData.NoiseMeterSettings.BadSound = value;
                UserLocalData.SaveFile("NoiseMeterSettings");
            }
        }

        public static BufferOptions Buffer
        {
            get => UserLocalData.NoiseMeterSettings.Buffer;
            set
            {
                UserLocalData.NoiseMeterSettings.Buffer = value;
                UserLocalData.SaveFile("NoiseMeterSettings");
            }
        }

        /// <summary>
        /// Stored and saved like the enum settings, but left out of the display list and the option
        /// lookup below, and any int is accepted unchanged.
        /// </summary>
        public static int Threshold
        {
            get => UserLocalData.NoiseMeterSettings.Threshold;
            set
            {
                UserLocalData.NoiseMeterSettings.Threshold = value;
                UserLocalData.SaveFile("NoiseMeterSettings");
            }
        }

        /// <summary>
        /// Not persisted here: reads and writes go straight to ClassesManager.
        /// </summary>
        public static int CurrentNoiseMarks
        {
            get => ClassesManager.GetCurrentNoiseMarks();
            set => ClassesManager.SetCurrentNoiseMarks(value);
        }

        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            return
            [
                (AddSpacesToEnum(nameof(BadSound)), AddSpacesToEnum(BadSound.ToString())),
                (AddSpacesToEnum(nameof(Buffer)), AddSpacesToEnum(Buffer.ToString())),
            ];
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            // Labels arrive with spaces, such as "Bad Sound", so the spaces are removed before
            // matching; unknown names throw ArgumentException.
            return settingName.Replace(" ", "") switch
            {
                "BadSound" => Enum.GetNames(typeof(BadSoundOptions))
                                   .Select(AddSpacesToEnum)
                                   .ToList(),

                "Buffer" => Enum.GetNames(typeof(BufferOptions))
                                 .Select(AddSpacesToEnum)
                                 .ToList(),

                _ => throw new ArgumentException($"Invalid setting: {settingName}"),
            };
        }

        private static string AddSpacesToEnum(string enumValue)
        {
            return string.Concat(enumValue.Replace("_", "")
                                          .Select((x, i) =>
                                              i > 0 && char.IsUpper(x)
                                                  ? $" {x}"
                                                  : x.ToString()));
        }
    }
}
