/*
 * Wraps one free-text setting stored on UserLocalData.BrainBreakSettings, calling
 * UserLocalData.SaveFile on every assignment and offering "On" and "Off" as its choices.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace eldaTor.Models.Tool_Settings
{
    public static class BrainBreakSettings
    {
        public static string MindfulnessVoice
        {
            get => UserLocalData.BrainBreakSettings.MindfulnessVoice;
            set { UserLocalData.BrainBreakSettings.MindfulnessVoice = value; UserLocalData.SaveFile("BrainBreakSettings"); }
        }


        public static List<(string Setting, string Value)> GetAllSettingsWithCurrentValues()
        {
            // The value is shown as stored, so a string other than On or Off is displayed
            // unchanged even though it is not among the options.
            return new List<(string, string)>
            {
                ("Mindfulness Voice", MindfulnessVoice)
            };
        }

        public static List<string> GetOptionsForSetting(string settingName)
        {
            switch (settingName.Replace(" ", ""))
            {
                case "MindfulnessVoice":
                    return new List<string> { "On", "Off" };
                default:
                    throw new ArgumentException($"Invalid setting: {settingName}");
            }
        }
    }

}
