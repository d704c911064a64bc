/*
 * Keeps the time lost tool's sound, reminder and ticking options in UserLocalData, saving the
 * TimeLostSettings section on each change, and exposes the class's lost seconds through
 * ClassesManager. Writes to that count are applied at once, but the cloud save is debounced: each
 * change cancels any pending save and starts a new two-second wait, so a burst of edits leads to
 * one SaveClasses(true) call. The display list and option lookup use an enum-spacing helper, plus
 * a plain On/Off string setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using eldaTor.Models;

namespace eldaTor.Models.Tool_Settings
{
    public static class TimeLostSettings
    {
        /// <summary>
        /// Token source of the pending delayed save, or null when none is waiting; it is replaced
        /// on each schedule.
        /// </summary>
        private static CancellationTokenSource? _cloudSaveDelayCancellationTokenSource;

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

        public enum RemindAlertOptions
        {
            /// <summary>
            /// For example, _15Seconds displays as "15 Seconds".
            /// </summary>
            _Off,
            _15Seconds,
            _30Seconds,
            _1Minute
        }

        public static BadSoundOptions BadSound
        {
            get => UserLocalData.TimeLostSettings.BadSound;
            set
            {
                UserLocalData.TimeLostSettings.BadSound = value;
                UserLocalData.SaveFile("TimeLostSettings");
            }
        }

        public static GoodSoundOptions GoodSound
        {
            get => UserLocalData.TimeLostSettings.GoodSound;
            set
            {
                UserLocalData.TimeLostSettings.GoodSound = value;
                UserLocalData.SaveFile("TimeLostSettings");
            }
        }

        public static RemindAlertOptions RemindAlert
        {
            get => UserLocalData.TimeLostSettings.RemindAlert;
            set
            {
                UserLocalData.TimeLostSettings.RemindAlert = value;
                UserLocalData.SaveFile("TimeLostSettings");
            }
        }

        /// <summary>Total lost class time in seconds.</summary>
        public static int CurrentTimeLost
        {
            get => ClassesManager.GetCurrentTimeLostSeconds();
            set
            {
                // Negative values are treated as zero.
                int desired = Math.Max(0, value);
                int current = ClassesManager.GetCurrentTimeLostSeconds();
                if (desired == current)
                    return;

                // Increases are recorded as the difference and decreases as an absolute value:
                // from 120, setting 150 records 30 seconds, while setting 90 sets the total to 90.
                if (desired > current)
                    ClassesManager.RecordTimeLostSeconds(desired - current, false);
                else
                    ClassesManager.SetCurrentTimeLostSeconds(desired, false);

                ScheduleCloudSave();
            }
        }

        private static void ScheduleCloudSave()
        {
            // Cancels the earlier wait so that only the latest change saves.
            _cloudSaveDelayCancellationTokenSource?.Cancel();
            _cloudSaveDelayCancellationTokenSource?.Dispose();

            var cancellationTokenSource = new CancellationTokenSource();
            _cloudSaveDelayCancellationTokenSource = cancellationTokenSource;

            _ = Task.Run(async () =>
            {
                try
                {
                    // If another change arrives within these 2000 ms, the token is cancelled and
                    // this save never runs.
                    await Task.Delay(2000, cancellationTokenSource.Token);
                    ClassesManager.SaveClasses(true);
                }
                catch (TaskCanceledException)
                {
                    // Superseded by a newer save request.
                }
                finally
                {
                    // Clears the field only if no newer request has replaced it, so a finishing
                    // task does not drop a later pending save's source.
                    if (ReferenceEquals(_cloudSaveDelayCancellationTokenSource, cancellationTokenSource))
                        _cloudSaveDelayCancellationTokenSource = null;
                    cancellationTokenSource.Dispose();
                }
            });
        }

        public static string TickingSound
        {
            // Any stored value other than exactly "On", null included, reads as "Off".
            get => UserLocalData.TimeLostSettings.TickingSound == "On" ? "On" : "Off";
            set
            {
                // The same rule applies on write: "on" in lower case is saved as "Off".
                UserLocalData.TimeLostSettings.TickingSound = value == "On" ? "On" : "Off";
                UserLocalData.SaveFile("TimeLostSettings");
            }
        }

        private static string AddSpacesToEnum(string enumValue)
        {
            // For example, "HappyViolin" becomes "Happy Violin".
            return string.Concat(enumValue.Replace("_", "")
                                          .Select((x, i) =>
                                              i > 0 && char.IsUpper(x)
                                                  ? $" {x}"
                                                  : x.ToString()));
        }

        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            // TickingSound is already a display string, so only its name is spaced.
            return
            [
                (AddSpacesToEnum(nameof(GoodSound)), AddSpacesToEnum(GoodSound.ToString())),
                (AddSpacesToEnum(nameof(BadSound)), AddSpacesToEnum(BadSound.ToString())),
                (AddSpacesToEnum(nameof(RemindAlert)), AddSpacesToEnum(RemindAlert.ToString())),
                (AddSpacesToEnum(nameof(TickingSound)), TickingSound),
            ];
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            // Strips spaces from the label; Ticking Sound returns its two fixed choices, and
            // unknown names throw ArgumentException.
            string n = settingName.Replace(" ", "");
            return n switch
            {
                nameof(GoodSound) => Enum.GetNames(typeof(GoodSoundOptions))
                                         .Select(AddSpacesToEnum)
                                         .ToList(),
                nameof(BadSound) => Enum.GetNames(typeof(BadSoundOptions))
                                        .Select(AddSpacesToEnum)
                                        .ToList(),
                nameof(RemindAlert) => Enum.GetNames(typeof(RemindAlertOptions))
                                               .Select(AddSpacesToEnum)
                                               .ToList(),
                nameof(TickingSound) => ["Off", "On"],
                _ => throw new ArgumentException($"Invalid setting: {settingName}"),
            };
        }
    }
}
