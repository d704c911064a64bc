/*
 * Holds the notes alert settings as fixed display strings plus a minute-of-day value in
 * UserLocalData. Each setter validates its input, saves the NotesSettings section and then calls
 * NotesAlertsService.ApplyFromSettings so alerts follow the new values. The display methods match
 * the exact label constants, not space-stripped names.
 */
using System;
using System.Collections.Generic;
using eldaTor.Models;

namespace eldaTor.Models.Tool_Settings
{
    public static class NotesSettings
    {
        public const string SettingDaileyAlerts = "Dailey Alert";
        public const string SettingAlertTime = "Alert Time";

        public const string AlertsNewNotesOnly = "New Notes Only";
        public const string AlertsAnyNotes = "Any Notes";
        public const string AlertsOff = "Off";

        public static string DaileyAlerts
        {
            get => UserLocalData.NotesSettings.DaileyAlerts;
            set
            {
                // Any string other than the three option constants, null included, is stored as
                // Off.
                if (value != AlertsNewNotesOnly && value != AlertsAnyNotes && value != AlertsOff)
                    value = AlertsOff;

                UserLocalData.NotesSettings.DaileyAlerts = value;
                UserLocalData.SaveFile("NotesSettings");
                eldaTor.Services.NotesAlertsService.ApplyFromSettings();
            }
        }

        public static int AlertTimeMinutes
        {
            get => UserLocalData.NotesSettings.AlertTimeMinutes;
            set
            {
                // Clamps below to midnight; an input of 1500 is stored as 1439.
                if (value < 0) value = 0;
                if (value > 1439) value = 1439; // last minute of the day
                UserLocalData.NotesSettings.AlertTimeMinutes = value;
                UserLocalData.SaveFile("NotesSettings");
                eldaTor.Services.NotesAlertsService.ApplyFromSettings();
            }
        }

        public static TimeSpan AlertTime
        {
            get => TimeSpan.FromMinutes(AlertTimeMinutes);
            // Rounds to whole minutes with banker's rounding, so 90.5 minutes stores 90 and 90.6
            // stores 91, then goes through the clamping setter.
            set => AlertTimeMinutes = (int)Math.Round(value.TotalMinutes);
        }

        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            return
            [
                (SettingDaileyAlerts, DaileyAlerts),
                (SettingAlertTime, FormatTime(AlertTime))
            ];
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            // Alert Time has no fixed choices, so it yields an empty list.
            return settingName switch
            {
                SettingDaileyAlerts => new List<string> { AlertsNewNotesOnly, AlertsAnyNotes, AlertsOff },
                SettingAlertTime => new List<string>(),
                _ => throw new ArgumentException($"Invalid setting: {settingName}")
            };
        }

        private static string FormatTime(TimeSpan time)
        {
            // Adds the minutes to today's midnight only to format a clock time: 510 minutes gives
            // "8:30 AM" under an English culture.
            var dt = DateTime.Today.Add(time);
            return dt.ToString("h:mm tt");
        }
    }
}
