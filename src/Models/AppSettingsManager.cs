/*
 * Exposes the app's settings as static properties backed by UserLocalData.AppSettings. Each read
 * goes to the stored record, and each assignment writes it back and saves the "AppSettings" file
 * at once. Enum names double as dropdown choices: GetAllSettingsWithCurrentValues builds label and
 * value pairs for display, GetOptionsForSetting turns such a label back into its list of choices,
 * and AddSpacesToEnum makes both readable. The BrownNoise setter also switches playback through
 * BrownNoiseManager.
 */
using Avalonia.Controls;
using eldaTor.Models;
using eldaTor.ViewModels;
using eldaTor.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace eldaTor.Models
{
    public class AppSettingsManager
    {
        public static class AppSettings
        {
            //Definitions for Dropdowns
            public enum PreventSpeakerSleepOptions { Off } // Definition for Dropdown
            /// <summary>
            /// Underscores let names start with digits, and AddSpacesToEnum drops them, so
            /// _100Volume shows as "100 Volume" and _Off as "Off".
            /// </summary>
            public enum VolumeOverrideOptions { _Off, _100Volume, _90Volume, _80Volume, _70Volume, _60Volume, _50Volume, _40Volume, _30Volume, _20Volume, _10Volume } // Definition for Dropdown
            public enum PopUpScreenMonitorOptions { PrimaryDisplay, SecondaryDisplay } // Definition for Dropdown
            public enum PopUpScreenCornerOptions { TopLeft, TopRight, BottomLeft, BottomRight } // Definition for Dropdown
            public enum ControllerPressOptions { On, Off } // Definition for Dropdown
            /// <summary>
            /// Only its names, Off and On, are used, as the choices for both the Prevent Speaker
            /// Sleep label and BrownNoise; the stored value is the string held by BrownNoise.
            /// </summary>
            public enum BrownNoiseOptions { Off, On }

            public static PreventSpeakerSleepOptions PreventSpeakerSleep
            {
                get => UserLocalData.AppSettings.PreventSpeakerSleep;
                set
                {
                    UserLocalData.AppSettings.PreventSpeakerSleep = value;
                    UserLocalData.SaveFile("AppSettings");
                }
            }

            public static PopUpScreenMonitorOptions PopUpScreenMonitor
            {
                get => UserLocalData.AppSettings.PopUpScreenMonitor;
                set
                {
                    UserLocalData.AppSettings.PopUpScreenMonitor = value;
                    UserLocalData.SaveFile("AppSettings");
                }
            }

            public static PopUpScreenCornerOptions PopUpScreenCorner
            {
                get => UserLocalData.AppSettings.PopUpScreenCorner;
                set
                {
                    UserLocalData.AppSettings.PopUpScreenCorner = value;
                    UserLocalData.SaveFile("AppSettings");
                }
            }

            /// <summary>
            /// Unlike the other settings, this one is held in memory only, is never saved and
            /// starts Off; ClapManager asks for a second press only when it is On.
            /// </summary>
            public static ControllerPressOptions ControllerDoublePress { get; set; } = ControllerPressOptions.Off; // Temporary do not change, to work in new editor

            public static VolumeOverrideOptions VolumeOverride
            {
                get => UserLocalData.AppSettings.VolumeOverride;
                set
                {
                    UserLocalData.AppSettings.VolumeOverride = value;
                    UserLocalData.SaveFile("AppSettings");
                }
            }

            public static string BrownNoise
            {
                get => UserLocalData.AppSettings.BrownNoise;
                // The value must not be null. "On" in any case becomes "On" and anything else
                // becomes "Off", so "ON" stores "On" and "yes" stores "Off".
                set
                {
                    var enabled = value.Equals("On", StringComparison.OrdinalIgnoreCase) ? "On" : "Off";

                    // Setting the stored value again returns here, with no file save and no call
                    // into BrownNoiseManager.
                    if (UserLocalData.AppSettings.BrownNoise.Equals(enabled, StringComparison.OrdinalIgnoreCase))
                        return;

                    UserLocalData.AppSettings.BrownNoise = enabled;
                    UserLocalData.SaveFile("AppSettings");

                    BrownNoiseManager.SetEnabled(enabled == "On");
                }
            }

            /// <summary>
            /// Returns label and value pairs in display form. The first pair is labelled "Prevent
            /// Speaker Sleep" but carries the BrownNoise string. On Windows or macOS the corner and
            /// monitor pairs follow, e.g. ("Pop Up Screen Corner", "Top Left"); other systems get
            /// only the first pair.
            /// </summary>
            public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
            {
                var result = new List<(string setting, string value)>
                {
                    // Prevent speaker sleep is now a simple toggle
                    ("Prevent Speaker Sleep", BrownNoise)
                };

                // Add other settings conditionally based on the OS
                if(OperatingSystem.IsWindows() == true || OperatingSystem.IsMacOS()) { 
                    result.Add((AddSpacesToEnum(nameof(PopUpScreenCorner)), AddSpacesToEnum(PopUpScreenCorner.ToString())));
                    result.Add((AddSpacesToEnum(nameof(PopUpScreenMonitor)), AddSpacesToEnum(PopUpScreenMonitor.ToString())));
                }

                return result;
            }

            // Method to return all possible options for a given setting
            public static List<string> GetOptionsForSetting(string settingName)
            {
                List<string> options;
                // Labels from GetAllSettingsWithCurrentValues come back here with spaces, so "Pop
                // Up Screen Corner" becomes "PopUpScreenCorner" and matches nameof below.
                var cleanedName = settingName.Replace(" ", "");

                switch (cleanedName)
                {
                    // Both names give the list "Off", "On".
                    case nameof(PreventSpeakerSleep):
                    case nameof(BrownNoise):
                        options = Enum.GetNames(typeof(BrownNoiseOptions))
                            .Select(AddSpacesToEnum)
                            .ToList();
                        break;
                    case nameof(VolumeOverride):
                        options = Enum.GetNames(typeof(VolumeOverrideOptions))
                            .Select(AddSpacesToEnum)
                            .ToList();
                        break;
                    case nameof(PopUpScreenMonitor):
                        options = Enum.GetNames(typeof(PopUpScreenMonitorOptions))
                            .Select(AddSpacesToEnum)
                            .ToList();
                        break;
                    case nameof(PopUpScreenCorner):
                        options = Enum.GetNames(typeof(PopUpScreenCornerOptions))
                            .Select(AddSpacesToEnum)
                            .ToList();
                        break;
                    default:
                        // Any label with no case here ends in ArgumentException, and the match is
                        // case-sensitive, so "pop up screen corner" fails too.
                        throw new ArgumentException($"Invalid setting: {settingName}");
                }

                return options;
            }
            /// <summary>
            /// A plain field, not stored through UserLocalData, so changes to it last only while
            /// the app runs.
            /// </summary>
            public static string SmallDisplayPosition = "External";

            // Helper Method to Split the Enum values to add spaces between words when the user can view them
            private static string AddSpacesToEnum(string enumValue)
            {
                // Strips every underscore, then puts a space before each capital letter except the
                // first. "PopUpScreenMonitor" gives "Pop Up Screen Monitor", and "_90Volume" gives
                // "90 Volume" because digits never get a space; consecutive capitals are each
                // split.
                return string.Concat(enumValue.Replace("_", "").Select((character, index) =>
                {
                    return index > 0 && char.IsUpper(character)
                        ? " " + character
                        : character.ToString();
                }));
            }
        }
    }
}
