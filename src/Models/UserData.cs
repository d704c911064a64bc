/*
 * Declares the shapes used for per-tool settings, saved classes with their students and behaviour
 * records, routine rotation, sign-in state and input shortcuts. Most types are plain property
 * bags. Their initializers supply the values a fresh instance starts with; properties without an
 * initializer take the type default, such as the zero enum member or 0. DisplaySettingsData is the
 * exception: it is static and forwards its lists to UserLocalData, adding a fixed preset list and
 * the same label-and-options pair of methods that the Tool_Settings classes expose.
 */
using eldaTor.Models.Tool_Settings;

namespace eldaTor.Models
{
    //The following Data Classes are required for using them with JSON Serialization. Therefore, Data types should match the namespace of the tool's respective settings they are synced to.
    //If they do not match, anything that's kept in the Models.Tool_Setting namespace probably won't be reset between builds and will work more effectively. A Data class will require constant maintenance (updates to match the class it's syncing with).
    public class AISettingsData
    {
        /// <summary>
        /// No initializers, so a new instance starts at member 0 of each enum: OffNormal and On.
        /// </summary>
        public AISettings.GradeLevelOptions GradeLevel { get; set; }
        public AISettings.SpokenResponseOptions SpokenResponse { get; set; }
    }
    public class BrainBreakSettingsData
    {
        /// <summary>
        /// Defaults to "On", one of the two options BrainBreakSettings offers.
        /// </summary>
        public string MindfulnessVoice { get; set; } = "On";
    }
    public class CoinSettingsData
    {
        /// <summary>
        /// Without initializers these start at _Coin and On, the first member of each enum.
        /// </summary>
        public CoinSettings.DefaultRangeOptions DefaultRange { get; set; }
        public CoinSettings.AnticipationOptions Anticipation { get; set; }
    }
    public class TransitionsSettingsData
    {
        /// <summary>
        /// Properties with no initializer start at their enum's zero value; the others start at the
        /// member named in their initializer whenever an instance is constructed.
        /// </summary>
        public TransitionsSettings.VocalCountdownOptions VocalCountdown { get; set; }
        public TransitionsSettings.TransitionSongOptions TransitionSong { get; set; } = TransitionsSettings.TransitionSongOptions.BouncingPiano22;
    }
    public class HeartsSettingsData
    {
        public HeartsSettings.ReplenishSoundOptions ReplenishSound { get; set; }
        public HeartsSettings.BadSoundOptions BadSound { get; set; } = HeartsSettings.BadSoundOptions.Damaged;
        public HeartsSettings.AmountOptions Amount { get; set; } = HeartsSettings.AmountOptions._3;
        public HeartsSettings.AutoReplenishOptions AutoReplenish { get; set; } = HeartsSettings.AutoReplenishOptions._10Minutes;
    }
    public class MusicBoxSettingsData
    {
        public MusicBoxSettings.VolumeOptions Volume { get; set; } = MusicBoxSettings.VolumeOptions._25Percent;
    }
    public class NoiseMeterSettingsData
    {
        public NoiseMeterSettings.BadSoundOptions BadSound { get; set; } = NoiseMeterSettings.BadSoundOptions.Error; //Intentionally not sure what the Producer wants as default
        public NoiseMeterSettings.BufferOptions Buffer { get; set; } = NoiseMeterSettings.BufferOptions._2Warnings;
        public int Threshold { get; set; } = 75; //Intentionally not sure what the Producer wants as default
        /// <summary>
        /// Runtime counters such as CurrentNoiseMarks sit beside the configuration values in the
        /// same object and start at 0.
        /// </summary>
        public int CurrentNoiseMarks { get; set; }
    }
    public class NotesSettingsData
    {
        public string DaileyAlerts { get; set; } = "Off"; //Intentionally not sure what the Producer wants as default.
        public int AlertTimeMinutes { get; set; } = 900; //Intentionally not sure what the Producer wants as default.
    }
    public class GroupsSettingsData
    {
        public GroupsSettings.UnwantedPairsOptions UnwantedPairs { get; set; }
        public GroupsSettings.VoiceOptions Voice { get; set; }
    }
    public class SticksSettingsData
    {
        public SticksSettings.VoiceOptions Voice { get; set; }
        public SticksSettings.AutoResetOptions AutoReset { get; set; } = SticksSettings.AutoResetOptions._10Minutes;
        public SticksSettings.TrueRandomOptions TrueRandom { get; set; } = SticksSettings.TrueRandomOptions.Off;
    }
    public class TalliesSettingsData
    {
        public TalliesSettings.ModeOptions Mode { get; set; }
        public TalliesSettings.BadSoundOptions BadSound { get; set; } = TalliesSettings.BadSoundOptions.Decending;
        public TalliesSettings.GoodSoundOptions GoodSound { get; set; } = TalliesSettings.GoodSoundOptions.Sparkle;
        /// <summary>
        /// The running tallies start at zero; the explicit = 0 is the same as the int default.
        /// </summary>
        public int CurrentGoodTallies { get; set; } = 0;
        public int CurrentBadTallies { get; set; } = 0;
    }
    public class TimeLostSettingsData
    {
        public TimeLostSettings.BadSoundOptions BadSound { get; set; } = TimeLostSettings.BadSoundOptions.Subtle;
        public TimeLostSettings.GoodSoundOptions GoodSound { get; set; } = TimeLostSettings.GoodSoundOptions.Chime;
        public TimeLostSettings.RemindAlertOptions RemindAlert { get; set; } = TimeLostSettings.RemindAlertOptions._30Seconds;
        public string TickingSound { get; set; } = "Off";
        /// <summary>
        /// TickingSound is a plain string rather than an enum, so any text is kept as given;
        /// CurrentTimeLost starts at 0.
        /// </summary>
        public int CurrentTimeLost { get; set; } = 0;
    }
    public class TimerSettingsData
    {
        public TimerSettings.VoiceAlertsOptions VoiceAlerts { get; set; }
        public TimerSettings.SoundOptions Sound { get; set; } = TimerSettings.SoundOptions.Ascending;
        public TimerSettings.IncrementOptions Increment { get; set; } = TimerSettings.IncrementOptions._30Seconds;
        public TimerSettings.StopWatchOptions StopWatch { get; set; } = TimerSettings.StopWatchOptions.Off;
        public TimerSettings.VocalCountdownOptions VocalCountdown { get; set; } = TimerSettings.VocalCountdownOptions.Off;
    }
    /// <summary>
    /// Static, so it has no instance state of its own; its lists live on UserLocalData and are read
    /// and replaced through these properties.
    /// </summary>
    public static class DisplaySettingsData
    {
        public static List<string> UserDisplays
        {
            get { return UserLocalData.UserDisplays; }
            // The setter replaces the reference held by UserLocalData; nothing here copies or
            // checks the list.
            set { UserLocalData.UserDisplays = value; }
        }

        //Preset Displays are now read-only for users but presetDisplays becomes the base list.
        public static IReadOnlyList<string> PresetDisplays { get; } = new[]
        {
            "Alphabet",
            "Letters (print)",
            "Letters (cursive)",
            "Periodic Table",
            "Color Wheel"
        };

        /// <summary>
        /// Builds a new list on every read, with presets first and then user displays, so two user
        /// displays give seven entries; duplicates are kept, and changes to the result do not reach
        /// either source.
        /// </summary>
        public static List<string> PossibleDisplays
        {
            get { return PresetDisplays.Concat(UserDisplays).ToList(); }
        }

        public static List<string> SelectedDisplays
        {
            get { return UserLocalData.SelectedDisplays; }
            set { UserLocalData.SelectedDisplays = value; }
        }

        /// <summary>
        /// The label "Preset Displays" is accepted by GetOptionsForSetting alongside the key
        /// "SelectedDisplays".
        /// </summary>
        public static List<(string Name, string CurrentValue)> GetAllSettingsWithCurrentValues()
        {
            //If more options are ever added to this tool, this can be turned into something similar to BellsSettings.cs, or ScreenDisplaySettings.cs
            return new List<(string, string)>
            {
                ("Preset Displays", $"{SelectedDisplays.Count} selected")
            };
        }

        /// <summary>
        /// Unlike the Tool_Settings classes, spaces are not stripped here, so only these two exact
        /// spellings match; each call hands back a fresh PossibleDisplays list.
        /// </summary>
        public static List<string> GetOptionsForSetting(string settingName)
        {
            switch (settingName)
            {
                case "Preset Displays":
                case "SelectedDisplays":
                    return PossibleDisplays;
                default:
                    throw new ArgumentException($"Invalid setting: {settingName}");
            }
        }
    }
    //Class Files are required for use with myClasses.cs
    public class CreatedClassesData
    {
        /// <summary>
        /// Id is a plain int with no generated value, so uniqueness depends on whoever creates the
        /// instance.
        /// </summary>
        public int Id { get; set; }
        public string ClassName { get; set; } = "";

        public bool IsCurrentlySelectedClass { get; set; }
        /// <summary>
        /// These flags and the timestamp are plain values; nothing in this type sets or updates
        /// them.
        /// </summary>
        public bool IsDeleted { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsLocal { get; set; }

        /// <summary>
        /// Collections and the nested state start as empty instances rather than null, so a new
        /// class can be added to or read without null checks.
        /// </summary>
        public List<CreatedStudentData> Students { get; set; } = new();
        public List<UnwantedPairData> UnwantedPairs { get; set; } = new();
        public ClassBehaviorStateData BehaviorState { get; set; } = new();
        public List<DailyBehaviorRecordData> BehaviorHistory { get; set; } = new();
        public List<HallPassHistoryRecordData> HallPassHistory { get; set; } = new();
    }

    public class ClassBehaviorStateData
    {
        /// <summary>
        /// A new state is uninitialized with zero counts, while CurrentHearts starts at -1 rather
        /// than 0.
        /// </summary>
        public bool IsInitialized { get; set; } = false;
        public int GoodTallies { get; set; } = 0;
        public int BadTallies { get; set; } = 0;
        public int CurrentHearts { get; set; } = -1;
        public int TimeLostSeconds { get; set; } = 0;
        public int NoiseMarks { get; set; } = 0;
    }

    public class DailyBehaviorRecordData
    {
        /// <summary>
        /// Date defaults to DateTime.MinValue and each counter to 0 until set.
        /// </summary>
        public DateTime Date { get; set; }
        public int GoodTalliesAdded { get; set; }
        public int BadTalliesAdded { get; set; }
        public int HeartsLost { get; set; }
        public int TimeLostSeconds { get; set; }
        public int NoiseMarksAdded { get; set; }
    }

    public class HallPassHistoryRecordData
    {
        /// <summary>
        /// Each new record gets a fresh random Guid from the initializer, so records built
        /// separately differ unless an Id is assigned explicitly.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public int StudentId { get; set; }
        public string StudentName { get; set; } = "";
        /// <summary>
        /// PassType is free text defaulting to "Bathroom"; StudentName is stored alongside
        /// StudentId rather than looked up.
        /// </summary>
        public string PassType { get; set; } = "Bathroom";
        public DateTime StartedUtc { get; set; }
        /// <summary>
        /// Nullable, so a record can hold a start time with no return time; StartedUtc defaults to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? ReturnedUtc { get; set; }
    }

    public class CreatedStudentData
    {
        /// <summary>
        /// null! only silences nullable warnings: a new student's Name is null until assigned,
        /// while Pronunciation is openly optional.
        /// </summary>
        public string Name { get; set; } = null!;
        public string? Pronunciation { get; set; }
        public int Id { get; set; }
    }

    public class UnwantedPairData
    {
        public string? GroupName { get; set; }
        /// <summary>
        /// Starts empty; the ints are stored as given, with no check on duplicates or count.
        /// </summary>
        public List<int> StudentIds { get; set; } = new();
    }

    public class RoutinesSettingsData
    {
        public int LengthOfRotation { get; set; } = 9; //Intentionally not sure what the Producer wants as default.
        /// <summary>
        /// Rotation days count from 1, not 0.
        /// </summary>
        public int CurrentRotationDay { get; set; } = 1;
        /// <summary>
        /// DateTime.Today is evaluated when the instance is created, giving that day's local date
        /// at midnight.
        /// </summary>
        public DateTime LastRotationUpdate { get; set; } = DateTime.Today;
        /// <summary>
        /// No initializer, so it starts at the zero member of RoutineMuteOptions.
        /// </summary>
        public RoutinesManager.RoutineMuteOptions RoutineMuteMode { get; set; }
    }
    public class LoggedInUser
    {
        /// <summary>
        /// A new instance is logged out, with null Email, Uid and RefreshToken and LastLogin at
        /// DateTime.MinValue.
        /// </summary>
        public bool IsLoggedIn { get; set; }
        public string? Email { get; set; } 
        public string? Uid { get; set; }          // Firebase UID
        public string? RefreshToken { get; set; }
        public DateTime LastLogin { get; set; }
    }

    public class ShortcutsData
    {
        /// <summary>
        /// AShortcut has no initializer and takes its enum's zero value; BShortcut defaults to
        /// Timer and every other property to None.
        /// </summary>
        public ShortcutsManager.ShortcutOptions AShortcut { get; set; }
        public ShortcutsManager.ShortcutOptions DoubleClapShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions TripleClapShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions BShortcut { get; set; } = ShortcutsManager.ShortcutOptions.Timer;
        public ShortcutsManager.ShortcutOptions XShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions YShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions SelectShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions LShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions RShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions UpShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions DownShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions LeftShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions RightShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions LeftArrowShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions RightArrowShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions UpArrowShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions DownArrowShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions LeftBracketShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions RightBracketShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions ForwardSlashShortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        /// <summary>
        /// Spot1 through Spot9 are nine separate properties rather than an array, so each slot is
        /// stored under its own name.
        /// </summary>
        public ShortcutsManager.ShortcutOptions Spot1Shortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions Spot2Shortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions Spot3Shortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions Spot4Shortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions Spot5Shortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions Spot6Shortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions Spot7Shortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions Spot8Shortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
        public ShortcutsManager.ShortcutOptions Spot9Shortcut { get; set; } = ShortcutsManager.ShortcutOptions.None;
    }
}
