/*
 * Supplies the displays a user can pick from and the summary for the single "Displays Selected"
 * setting. The fixed presets are joined with the user's own displays, and both those and the
 * selection are read from and written to UserLocalData.
 */
using System;
using System.Collections.Generic;
using System.Linq;



namespace eldaTor.Models.Tool_Settings
{
    public static class DisplaySettings
    {
        /// <summary>
        /// Fixed presets; they always come first in PossibleDisplays, ahead of user entries.
        /// </summary>
        public static IReadOnlyList<string> PresetDisplays { get; } = new[]
        {
            "Alphabet",
            "Letters (print)",
            "Letters (cursive)",
            "Sight Words 1",
            "Sight Words 2",
            "Place Values",
            "100s Number Chart",
            "Multiplication Chart (grid)",
            "Multiplication Chart (sectioned)",
            "Lines",
            "Angles",
            "Triangles",
            "Quadrilaterals",
            "2D Shapes",
            "3D Shapes",
            "Graph",
            "4 Quadrant Graph",
            "World Map",
            "United States Map",
            "Solar System",
            "Periodic Table",
            "Color Wheel"
        };

        public static List<string> UserDisplays
        {
            get => UserLocalData.UserDisplays;
            set => UserLocalData.UserDisplays = value;
        }

        public static List<string> PossibleDisplays
        {
            // Built fresh on every read, so edits to the returned list change nothing stored.
            // Concat keeps duplicates, so a user display named like a preset is counted twice.
            get => PresetDisplays.Concat(UserDisplays).ToList();
        }

        public static List<string> SelectedDisplays
        {
            get => UserLocalData.SelectedDisplays;
            set => UserLocalData.SelectedDisplays = value;
        }


        public static List<(string, string)> GetAllSettingsWithCurrentValues()
        {
            // Example: 3 selected, with the 22 presets and 2 user displays, gives "3 of 24
            // enabled".
            return new List<(string, string)>
            {
                ("Displays Selected", $"{SelectedDisplays.Count} of {PossibleDisplays.Count} enabled")
            };
        }
        /// <summary>
        /// Only the exact label matches; any other name, spacing variants included, throws.
        /// </summary>
        public static List<string> GetOptionsForSetting(string settingName)
        {

            return settingName switch
            {
                "Displays Selected" => PossibleDisplays,
                _ => throw new ArgumentException("Invalid setting: " + settingName)
            };

        }
    }
}
