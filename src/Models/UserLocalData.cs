/*
 * Holds all per-user state in one in-memory container and persists it as one indented JSON file
 * under the roaming application-data folder. LoadData creates the folder, moves a legacy file into
 * place and loads the container, falling back to defaults and a timestamped backup when reading
 * fails; a setter used before LoadData would save defaults over the file. Static properties read
 * the container directly, and setters assign, then call SaveFile, which rewrites everything
 * through a temp file and an atomic replace, with retries and a direct-write fallback. Hall-pass
 * daily counts reset on a new day, and the rotation day advances by elapsed weekdays.
 */
using Avalonia.Media;
using eldaTor.Models.Tool_Settings;
using static RoutinesManager;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using static eldaTor.Models.AppSettingsManager.AppSettings;

namespace eldaTor.Models
{
    /// <summary>
    /// Every member is static, so the process holds a single copy of the user data and all callers
    /// share _data; no instance is ever created.
    /// </summary>
    public static class UserLocalData
    {
        // App data folder name
        private const string FolderName = "864914998";
        // Unique filename
        private const string FileName = "ud864914998.json";

        // Helper that returns the full app‑data folder path.
        private static string GetAppDataFolder()
        {
            // Combines the per-user roaming ApplicationData folder reported by the OS with
            // FolderName. The _appDataFolder initializer calls this once, and LoadData and
            // SaveFile recreate that directory if it has been removed since.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                FolderName
            );
        }

        // Folder: $"~/AppData/Roaming/{FolderName}"
        private static readonly string _appDataFolder = GetAppDataFolder();

        // Full path: $"~/AppData/Roaming/{FolderName}/{FileName}"
        private static readonly string _filePath = Path.Combine(_appDataFolder, FileName);

        /// <summary>
        /// The legacy file sits directly in the ApplicationData root rather than inside FolderName.
        /// LoadData moves it to _filePath only when _filePath does not exist yet, and
        /// DeleteJsonAndRestart removes both files.
        /// </summary>
        private static readonly string _oldFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "UserData.json"   // original name
        );

        /// <summary>
        /// The single in-memory copy of all persisted data. It starts as defaults, so properties
        /// return values even before LoadData. LoadData replaces it wholesale, and every SaveFile
        /// serializes it in full. Only SaveFile takes a lock; the accessors read and write it
        /// without one.
        /// </summary>
        private static UserDataContainer _data = new UserDataContainer();

        /// <summary>
        /// Stores whether the "You have only a few more days left of eldaTor Premium" message has been shown.
        /// </summary>
        public static bool ShowExpiredMobileSubscriptionMessage { get; set; } = false;

        /// <summary>
        /// Display and hall-pass options, most stored as the text of the chosen option.
        /// System.Text.Json builds the object with its parameterless constructor and sets only keys
        /// present in the file, so these initializers fill in settings missing from older saved
        /// files. RoutineOpacity has no initializer and starts at 0, which by its summary's formula
        /// shows current cells at 1 and upcoming ones at 0.65.
        /// </summary>
        public class ScreenDisplaySettingsData
        {
            public string HallPassWarningSound { get; set; } = "On";
            public string HallPassSlot2 { get; set; } = "Water";
            public string HallPassSlot3 { get; set; } = "Other";
            public string HallPassSlot4 { get; set; } = "Off";
            public string HallPassSlot5 { get; set; } = "Off";
            public string HallPassBypass { get; set; } = "On";
            public string HallPassVoice { get; set; } = "On";
            public string HallPassDisplayTotalHallTime { get; set; } = "Off";
            public string HallPassQueue { get; set; } = "Off";
            public string HallPassQueueAnnouncement { get; set; } = "On";
            /// <summary>
            /// Durations are kept as display text such as "1 minute" or "5 minutes", so anything
            /// needing a number has to parse this text.
            /// </summary>
            public string HallPassQueueReadyTime { get; set; } = "1 minute";
            public string HallPassVolume { get; set; } = "Basic Chime";
            public string HallPassReturnSound { get; set; } = "On";
            public string HallPassDailyLimit { get; set; } = "Off";
            public string ShowTime { get; set; } = "On";
            public string ShowDate { get; set; } = "On";
            public string ShowRoutines { get; set; } = "On";
            public string ShowProgressbar { get; set; } = "On";
            public string ShowRoutineTime { get; set; } = "On";
            public string HallPassWarning1Time { get; set; } = "5 minutes";
            public string HallPassWarning2Time { get; set; } = "10 minutes";
            public string HallPassAutoDismiss { get; set; } = "On";
            public string AutoAppear { get; set; } = "Off";
            public string Background { get; set; } = "Default";
            public string ShowUpcomingRoutines { get; set; } = "On";
            public string HallPassBathroom { get; set; } = "On";
            public string HallPassWater { get; set; } = "On";
            public string HallPassOther { get; set; } = "On";
            public int HallPassMaxStudents { get; set; } = 2;
            /// <summary>
            /// Fade of routine cells on the display: the current cell shows at 1 - this, the
            /// upcoming ones at 1 - (this + 0.35).
            /// </summary>
            public double RoutineOpacity { get; set; }
        }

        /// <summary>
        /// One hall pass in progress, persisted through ActiveHallPasses so it survives a restart.
        /// A new instance gets a fresh Guid and the current UTC time. When it is loaded from JSON,
        /// the stored Id and StartedUtc overwrite those initial values.
        /// </summary>
        public class ActiveHallPassData
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public int ClassId { get; set; }
            public int StudentId { get; set; }
            public string StudentName { get; set; } = "";
            public string PassType { get; set; } = "Bathroom";
            public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
            /// <summary>
            /// These flags are saved with the pass, so their state is kept when the pass is
            /// reloaded from disk.
            /// </summary>
            public bool FiveMinuteWarningPlayed { get; set; }
            public bool TenMinuteSoundPlayed { get; set; }
            public bool CountedTowardDailyLimit { get; set; } = true;
        }

        /// <summary>
        /// The root object written to and read from the JSON file; each public property becomes a
        /// key of the same name. The class is private, so outside code reaches these values only
        /// through UserLocalData's static properties and methods.
        /// </summary>
        private class UserDataContainer
        {
            public bool HideExternalSpeakerMessage { get; set; }
            public bool HideIOSVoiceQualityMessage { get; set; }
            public bool HasAcceptedAIPermissions { get; set; } = false;
            public int NotesCount { get; set; }
            public bool KeepSticksFree { get; set; }
            public bool HasTappedClockToGoBack { get; set; }
            public bool HasSeenResetMessage { get; set; }

            public bool HasSeenResetMessage3 { get; set; } = false;
            public bool HasSeenResetMessage2 { get; set; }
            public int AccountsCreated { get; set; }
            public bool HasUsedFreeTrial { get; set; } = false;
            /// <summary>
            /// Expiration estimates default to DateTime.MinValue, which compares earlier than any
            /// real date.
            /// </summary>
            public DateTime AndroidSubscriptionEstimatedExpiration { get; set; } = DateTime.MinValue;
            public int ReviewCounter { get; set; } = 0;
            /// <summary>
            /// Starts at today's date, so a freshly created container counts as current.
            /// EnsureHallPassDailyCountsAreCurrent then neither resets nor saves on first use that
            /// day.
            /// </summary>
            public DateTime HallPassDailyCountDate { get; set; } = DateTime.Today;
            /// <summary>
            /// Keyed by "classId:studentId" (built by GetHallPassDailyCountKey). Each value is the
            /// number of passes counted for that student on HallPassDailyCountDate.
            /// </summary>
            public Dictionary<string, int> HallPassDailyCounts { get; set; } = new();
            public List<ActiveHallPassData> ActiveHallPasses { get; set; } = new();

            public DateTime AdPremiumAccessExpiration { get; set; } = DateTime.MinValue;

            public DateTime StripeSubscriptionEstimatedExpiration { get; set; } = DateTime.MinValue;

            public ScreenDisplaySettingsData ScreenDisplaySettings { get; set; } = new ScreenDisplaySettingsData();

            public AISettingsData AISettings { get; set; } = new AISettingsData();
            public AppSettingsData AppSettings { get; set; } = new AppSettingsData();
            public BellSettingsData BellSettings { get; set; } = new BellSettingsData();
            public CoinSettingsData CoinSettings { get; set; } = new CoinSettingsData();
            public BrainBreakSettingsData BrainBreakSettings { get; set; } = new BrainBreakSettingsData();
            public HeartsSettingsData HeartsSettings { get; set; } = new HeartsSettingsData();
            public MusicBoxSettingsData MusicBoxSettings { get; set; } = new MusicBoxSettingsData();
            public NoiseMeterSettingsData NoiseMeterSettings { get; set; } = new NoiseMeterSettingsData();
            public NotesSettingsData NotesSettings { get; set; } = new NotesSettingsData();
            public SticksSettingsData SticksSettings { get; set; } = new SticksSettingsData();
            public GroupsSettingsData GroupsSettings { get; set; } = new GroupsSettingsData();
            public TalliesSettingsData TalliesSettings { get; set; } = new TalliesSettingsData();
            public TimeLostSettingsData TimeLostSettings { get; set; } = new TimeLostSettingsData();
            public TimerSettingsData TimerSettings { get; set; } = new TimerSettingsData();
            public TransitionsSettingsData TransitionsSettings { get; set; } = new TransitionsSettingsData();

            /// <summary>
            /// The spread builds a new list, so adding or removing selected displays never changes
            /// DisplaySettings.PresetDisplays itself.
            /// </summary>
            public List<string> SelectedDisplays { get; set; } = [.. DisplaySettings.PresetDisplays];
            public List<string> UserDisplays { get; set; } = [];
            public List<CreatedClassesData> CreatedClasses { get; set; } = [];
            public ShortcutsData Shortcuts { get; set; } = new ShortcutsData();
            public List<CreatedNotes> CreatedNotes { get; set; } = new List<CreatedNotes>();
            public List<CreatedWeeklyRoutine> CreatedRoutines { get; set; } = new List<CreatedWeeklyRoutine>();
            public RoutinesSettingsData RoutinesSettings { get; set; } = new RoutinesSettingsData();

            public LoggedInUser LoggedInUser { get; set; } = new LoggedInUser();
            public DateTime DemoStartLocal { get; set; } = DateTime.UtcNow;
            public string LastRoutineToFire { get; set; } = "";

            public DateTime OfflineStartTime { get; set; } = DateTime.MinValue;

            public Dictionary<string, bool> SlideViewedFlags { get; set; } = new Dictionary<string, bool>();

            public DateTime AccessCodeExpiration { get; set; } = DateTime.MinValue;

            public string CurrentUserRole { get; set; } = "None";

            public DateTime AppleSubscriptionEstimatedExpiration { get; set; } = DateTime.MinValue;

            public Dictionary<string, bool> VoiceCommandsEnabled { get; set; } = [];

            public List<CreatedLayoutData> CreatedLayouts { get; set; } = [];
            public List<CreatedSeatingChartData> CreatedSeatingCharts { get; set; } = new List<CreatedSeatingChartData>();
        }

        /// <summary>
        /// Loads user data from disk into _data.
        /// </summary>
        public static void LoadData()
        {
            // Creating the folder first gives the legacy move below, and later saves, a directory
            // to write into.
            if (!Directory.Exists(_appDataFolder))
            {
                Directory.CreateDirectory(_appDataFolder);
            }

            // If the legacy file exists *and* the new one does not → move it.
            if (File.Exists(_oldFilePath) && !File.Exists(_filePath))
            {
                // This runs only when no new file exists, so an existing new file is never
                // overwritten by the legacy one.
                File.Move(_oldFilePath, _filePath);
                Console.WriteLine($"Migrated old UserData.json to {_filePath}");
            }

            // With no file present, _data keeps its current contents (defaults on first launch),
            // and nothing is written until some setter saves.
            if (File.Exists(_filePath))
            {
                try
                {
                    // FileShare.ReadWrite lets this read succeed while another handle has the file
                    // open for writing.
                    using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var reader = new StreamReader(stream);
                    // A file whose whole content is the JSON literal null deserializes to null,
                    // which is replaced by defaults here. Keys missing from the file keep the
                    // container's initializer values.
                    _data = JsonSerializer.Deserialize<UserDataContainer>(reader.ReadToEnd()) ?? new UserDataContainer();
                }
                catch (Exception ex)
                {
                    // Any read or parse failure lands here, including malformed JSON and I/O
                    // errors.
                    Console.WriteLine("Error loading user data (corrupt?): " + ex.Message);

                    // The local timestamp in yyyyMMdd_HHmmss form keeps backups from separate
                    // failures apart. Two failures within the same second share a name, and
                    // overwrite: true keeps the later copy.
                    string corruptPath = Path.Combine(_appDataFolder, $"{FileName}.corrupt_{DateTime.Now:yyyyMMdd_HHmmss}");
                    // The copy has to happen before SaveFile below overwrites _filePath with
                    // defaults. A failed copy is ignored, so the log line after it is written
                    // either way.
                    try { File.Copy(_filePath, corruptPath, overwrite: true); } catch { }
                    Console.WriteLine("Backed up corrupt JSON to " + corruptPath);

                    // Saving defaults at once replaces the unreadable file, so the next launch
                    // loads cleanly instead of failing the same way.
                    _data = new UserDataContainer();
                    SaveFile("Recovery from corruption");
                }
            }
        }

        /// <summary>
        /// These token values live only in static memory and are not part of UserDataContainer.
        /// Nothing here saves them, and they start empty on each launch.
        /// </summary>
        public static string CurrentIdToken { get; set; } = "";
        public static DateTime TokenExpirationTime { get; set; } = DateTime.MinValue;

        // Cached, non-expired JWT used for read-only remote calls.
        public static string CachedIdToken { get; set; } = "";

        /// <summary>
        /// Serializes SaveFile calls within this process only. It does not coordinate with other
        /// processes; the unique temp name and the retries below deal with those.
        /// </summary>
        private static readonly object _saveLock = new();
        /// <summary>
        /// Atomically writes user data: serialize → write temp → flush(+disk) → (optional) ReplaceOrMove with retries → cleanup.
        /// </summary>
        /// <param name="section">Human-readable section name for logs/debugging.</param>
        public static void SaveFile(string section)
        {
            lock (_saveLock) // avoid rare interleaving within the same process
            {
                // Checked again here because the folder may have been removed after LoadData ran.
                if (!Directory.Exists(_appDataFolder))
                {
                    Directory.CreateDirectory(_appDataFolder);
                }

                // Write to a unique temp name to avoid cross-process contention:
                string tempPath = Path.Combine(_appDataFolder, $"{FileName}.{Guid.NewGuid():N}.tmp");

                try
                {
                    // Serialize to string first
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    // The whole container is serialized on every save; section only labels log
                    // messages. A call made for one setting therefore also writes every other
                    // change pending in _data.
                    string json = JsonSerializer.Serialize(_data, options);

                    // Ensure we can complete the write, then durably flush:
                    // NOTE: Avoid FileShare.Read/Write on Android hot paths; prefer None for atomic temp files.
                    using (var fs = new FileStream(
                               tempPath,
                               FileMode.CreateNew,      // create new temp file
                               FileAccess.Write,
                               FileShare.None,          // exclusive while writing temp
                               bufferSize: 64 * 1024,
                               FileOptions.WriteThrough // minimize time data is "only" in cache
                           ))
                    using (var writer = new StreamWriter(fs))
                    {
                        writer.Write(json);
                        writer.Flush();                 // flush StreamWriter → FileStream
                        // WriteThrough together with flushToDisk asks the OS to commit the temp
                        // file's bytes to the device before that file replaces the real one. A
                        // crash then leaves either the complete old file or the complete new one.
                        fs.Flush(flushToDisk: true);   // flush to physical media
                    }

                    // Atomic replace/move with small bounded retries (handles external locks across OSes)
                    // Windows: File.Replace is atomic if target exists; fallback Move when it doesn't.
                    // Android/Linux: Same API; Move is atomic only if target doesn't exist, so Replace is preferred.
                    const int maxTries = 4;
                    // Tries up to four times, waiting 30, 60 and 90 ms between attempts. The
                    // exception filters stop matching on the fourth attempt, so a fourth
                    // IOException or UnauthorizedAccessException escapes to the outer catch and
                    // triggers the direct-write fallback.
                    for (int i = 1; i <= maxTries; i++)
                    {
                        try
                        {
                            // File.Replace requires the destination to exist. The first save after
                            // a fresh install or a deletion therefore takes the Move branch
                            // instead.
                            if (File.Exists(_filePath))
                            {
                                // Atomic replace on all desktop OSes
                                File.Replace(tempPath, _filePath, destinationBackupFileName: null);
                            }
                            else
                            {
                                // Target doesn't exist: atomic move
                                File.Move(tempPath, _filePath);
                            }

                            Console.WriteLine($"{section} saved atomically.");
                            // After the move, tempPath names what is now the real file. Nulling it
                            // stops the finally block from deleting the data just saved.
                            tempPath = null; // prevent cleanup of destination
                            break;
                        }
                        catch (IOException) when (i < maxTries)
                        {
                            // Short backoff to give AV/Backup/Sync a chance to release locks
                            Thread.Sleep(30 * i);
                        }
                        catch (UnauthorizedAccessException) when (i < maxTries)
                        {
                            // Some environments throw UnauthorizedAccess when Replace/Move is denied under lock
                            Thread.Sleep(30 * i);
                        }
                    }

                    // The loop ends only by break on success or by throwing on the last try, so
                    // reaching this line means the save succeeded.
                    return;
                }
                catch (Exception ex)
                {
                    // Reached when serialization, the temp write or the final replace attempt
                    // throws.
                    Console.WriteLine($"Error saving atomically: {ex.Message}");

                    // Best-effort fallback so user data isn't lost:
                    // Direct write with FileShare.Read (helps if another process has it open for reading)
                    try
                    {
                        // Serializes again because json is scoped to the try block and may never
                        // have been produced there.
                        string json = JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true });
                        // FileMode.Create truncates the existing file and writes in place, so
                        // unlike the temp-file path this write is not atomic. FileShare.Read still
                        // lets other readers open the file meanwhile.
                        using (var fs = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        using (var writer = new StreamWriter(fs))
                        {
                            writer.Write(json);
                            writer.Flush();
                            fs.Flush(flushToDisk: true);
                            Console.WriteLine($"{section} saved via fallback.");
                        }
                    }
                    catch (Exception inner)
                    {
                        // A second failure is only logged. The in-memory _data keeps the changes,
                        // and the next successful SaveFile writes them out.
                        Console.WriteLine("Fallback save failed: " + inner.Message);
                    }

                    return;
                }
                finally
                {
                    // Always try to clean up the temp file if it still exists
                    if (!string.IsNullOrEmpty(tempPath))
                    {
                        // Runs after success, fallback or failure alike. On success tempPath is
                        // null and this is skipped; otherwise a temp file left by a failed replace
                        // is removed.
                        try
                        {
                            if (File.Exists(tempPath)) File.Delete(tempPath);
                        }
                        catch
                        {
                            // Non-fatal; temp file may linger
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the user data JSON file and restarts the app.
        /// </summary>
        public static void DeleteJsonAndRestart()
        {
            try
            {
                // Both the current and the legacy file are removed, so the next LoadData can
                // neither read nor migrate old data and starts from defaults.
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }
                if (File.Exists(_oldFilePath))
                {
                    File.Delete(_oldFilePath);
                }
                Console.WriteLine("User data file(s) deleted, restarting…");
                // Reached only if both deletes succeed. Any exception skips the exit and is just
                // logged, leaving the app running with its in-memory data.
                RestartApplication();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deleting user data: " + ex.Message);
            }
        }

        /// <summary>
        /// Exits the current process.
        /// </summary>
        private static void RestartApplication()
        {
            // Terminates the process with exit code 0; nothing here launches a new instance.
            Environment.Exit(0);
        }

        private static string GetHallPassDailyCountKey(int classId, int studentId)
        {
            // Class 3 and student 17 give "3:17". The colon keeps pairs apart: (1, 23) becomes
            // "1:23" while (12, 3) becomes "12:3".
            return $"{classId}:{studentId}";
        }

        private static void EnsureHallPassDailyCountsAreCurrent()
        {
            // A file containing "HallPassDailyCounts": null would leave the property null after
            // loading, so it is recreated before use.
            _data.HallPassDailyCounts ??= new Dictionary<string, int>();

            // Only the date part is compared. Any other stored date, earlier or later, counts as
            // stale and triggers a reset.
            if (_data.HallPassDailyCountDate.Date == DateTime.Today)
            {
                return;
            }

            _data.HallPassDailyCountDate = DateTime.Today;
            _data.HallPassDailyCounts.Clear();
            // Persisting the reset stops the old counts from returning after a restart on the same
            // day. Because the public getter also calls this method, a plain read on a new day can
            // write the file.
            SaveFile("HallPassDailyCountsReset");
        }

        public static int GetHallPassDailyCount(int classId, int studentId)
        {
            EnsureHallPassDailyCountsAreCurrent();
            string key = GetHallPassDailyCountKey(classId, studentId);
            // A student with no entry today reads as 0.
            return _data.HallPassDailyCounts.TryGetValue(key, out int count) ? count : 0;
        }

        public static void IncrementHallPassDailyCount(int classId, int studentId)
        {
            EnsureHallPassDailyCountsAreCurrent();
            string key = GetHallPassDailyCountKey(classId, studentId);

            // A missing key starts at 1. Two increments for class 3, student 17 leave "3:17" at 2.
            if (_data.HallPassDailyCounts.TryGetValue(key, out int count))
                _data.HallPassDailyCounts[key] = count + 1;
            else
                _data.HallPassDailyCounts[key] = 1;

            SaveFile("HallPassDailyCountIncremented");
        }

        public static void UndoHallPassDailyCount(int classId, int studentId)
        {
            EnsureHallPassDailyCountsAreCurrent();
            string key = GetHallPassDailyCountKey(classId, studentId);

            // With no count recorded today there is nothing to undo, so no save happens.
            if (!_data.HallPassDailyCounts.TryGetValue(key, out int count))
                return;

            count--;

            // Removing the key at zero keeps the dictionary limited to positive counts. Undoing a
            // count of 1 drops the key, and later reads return 0 through the missing-key path.
            if (count <= 0)
                _data.HallPassDailyCounts.Remove(key);
            else
                _data.HallPassDailyCounts[key] = count;

            SaveFile("HallPassDailyCountUndone");
        }
        /// <summary>
        /// The setter stores the object as given and saves. Changing its members through the getter
        /// alters _data but writes nothing until some SaveFile call.
        /// </summary>
        public static LoggedInUser LoggedInUser
        {
            get => _data.LoggedInUser;
            set
            {
                _data.LoggedInUser = value;
                SaveFile("LoggedInUser");
            }
        }

        /// <summary>
        /// Stores whether the external speaker message has been hidden.
        /// </summary>
        public static bool HideExternalSpeakerMessage
        {
            get => _data.HideExternalSpeakerMessage;
            set
            {
                // This setter, like the other bool setters that compare first, skips the disk
                // write when the value is unchanged. Most setters below save on every assignment.
                if (_data.HideExternalSpeakerMessage != value)
                {
                    _data.HideExternalSpeakerMessage = value;
                    SaveFile("HideExternalSpeakerMessage");
                }
            }
        }

        public static int AccountsCreated
        {
            get => _data.AccountsCreated;
            set
            {
                _data.AccountsCreated = value;
                SaveFile("AccountsCreated");
            }
        }

        // Sticky estimate of Stripe subscription expiration (user-local).
        public static DateTime StripeSubscriptionEstimatedExpiration
        {
            get => _data.StripeSubscriptionEstimatedExpiration;
            set
            {
                _data.StripeSubscriptionEstimatedExpiration = value;
                SaveFile("StripeSubscriptionEstimatedExpiration");
            }
        }

        public static DateTime DemoStartLocal
        {
            get => _data.DemoStartLocal;
            set
            {
                _data.DemoStartLocal = value;
                SaveFile("DemoStartLocal");
            }
        }



        /// <summary>
        /// Settings objects are returned by reference. A caller that edits a property of the
        /// returned object must assign the object back, or trigger another save, for the change to
        /// reach disk.
        /// </summary>
        public static BellSettingsData BellSettings
        {
            get => _data.BellSettings;
            set
            {
                _data.BellSettings = value;
                SaveFile("BellSettings");
            }
        }

        /// <summary>
        /// The same holds for this list: adding or removing passes in place changes memory only.
        /// Assigning the property, even with the same list, saves.
        /// </summary>
        public static List<ActiveHallPassData> ActiveHallPasses
        {
            get => _data.ActiveHallPasses;
            set
            {
                _data.ActiveHallPasses = value;
                SaveFile("ActiveHallPasses");
            }
        }


        public static CoinSettingsData CoinSettings
        {
            get => _data.CoinSettings;
            set
            {
                _data.CoinSettings = value;
                SaveFile("CoinSettings");
            }
        }

        public static HeartsSettingsData HeartsSettings
        {
            get => _data.HeartsSettings;
            set
            {
                _data.HeartsSettings = value;
                SaveFile("HeartsSettings");
            }
        }

        public static bool HideIOSVoiceQualityMessage
        {
            get => _data.HideIOSVoiceQualityMessage;
            set
            {
                if (_data.HideIOSVoiceQualityMessage != value)
                {
                    _data.HideIOSVoiceQualityMessage = value;
                    SaveFile("HideIOSVoiceQualityMessage");
                }
            }
        }

        public static bool HasTappedClockToGoBack
        {
            get => _data.HasTappedClockToGoBack;
            set
            {
                if (_data.HasTappedClockToGoBack != value)
                {
                    _data.HasTappedClockToGoBack = value;
                    SaveFile("HasTappedClockToGoBack");
                }
            }
        }

        public static bool HasAcceptedAIPermissions
        {
            get => _data.HasAcceptedAIPermissions;
            set
            {
                if (_data.HasAcceptedAIPermissions != value)
                {
                    _data.HasAcceptedAIPermissions = value;
                    SaveFile("HasAcceptedAIPermissions");
                }
            }
        }

        public static MusicBoxSettingsData MusicBoxSettings
        {
            get => _data.MusicBoxSettings;
            set
            {
                _data.MusicBoxSettings = value;
                SaveFile("MusicBoxSettings");
            }
        }

        /// <summary>
        /// Gets or sets the Brain Break settings.
        /// </summary>
        public static BrainBreakSettingsData BrainBreakSettings
        {
            get => _data.BrainBreakSettings;
            set
            {
                _data.BrainBreakSettings = value;
                SaveFile("BrainBreakSettings");
            }
        }

        /// <summary>
        /// Gets or sets the Noise Meter settings.
        /// </summary>
        public static NoiseMeterSettingsData NoiseMeterSettings
        {
            get => _data.NoiseMeterSettings;
            set
            {
                _data.NoiseMeterSettings = value;
                SaveFile("NoiseMeterSettings");
            }
        }

        /// <summary>
        /// Gets or sets the Notes settings.
        /// </summary>
        public static NotesSettingsData NotesSettings
        {
            get => _data.NotesSettings;
            set
            {
                _data.NotesSettings = value;
                SaveFile("NotesSettings");
            }
        }

        public static AISettingsData AISettings
        {
            get => _data.AISettings;
            set
            {
                _data.AISettings = value;
                SaveFile("AISettings");
            }
        }

        /// <summary>
        /// The setter does not copy, so the caller's list becomes the stored one, and later edits
        /// to it show up in the next save.
        /// </summary>
        public static List<string> UserDisplays
        {
            get => _data.UserDisplays;
            set
            {
                _data.UserDisplays = value;
                SaveFile("UserDisplays");
            }
        }

        public static List<string> SelectedDisplays
        {
            get => _data.SelectedDisplays;
            set
            {
                _data.SelectedDisplays = value;
                SaveFile("SelectedDisplays");
            }
        }

        public static SticksSettingsData SticksSettings
        {
            get => _data.SticksSettings;
            set
            {
                _data.SticksSettings = value;
                SaveFile("SticksSettings");
            }
        }

        public static GroupsSettingsData GroupsSettings
        {
            get => _data.GroupsSettings;
            set
            {
                _data.GroupsSettings = value;
                SaveFile("GroupsSettings");
            }
        }

        /// <summary>
        /// Unlike HasSeenResetMessage3, this flag and HasSeenResetMessage2 save even when set to
        /// their current value.
        /// </summary>
        public static bool HasSeenResetMessage
        {
            get => _data.HasSeenResetMessage;
            set
            {
                _data.HasSeenResetMessage = value;
                SaveFile("HasSeenResetMessage");
            }
        }

        public static bool HasSeenResetMessage2
        {
            get => _data.HasSeenResetMessage2;
            set
            {
                _data.HasSeenResetMessage2 = value;
                SaveFile("HasSeenResetMessage2");
            }
        }

        public static bool HasSeenResetMessage3
        {
            get => _data.HasSeenResetMessage3;
            set
            {
                if (_data.HasSeenResetMessage3 != value)
                {
                    _data.HasSeenResetMessage3 = value;
                    SaveFile("HasSeenResetMessage3");
                }
            }
        }

        public static int NotesCount
        {
            get => _data.NotesCount;
            set
            {
                // The comparison avoids a write when a caller reassigns the same count.
                if (_data.NotesCount != value)
                {
                    _data.NotesCount = value;
                    SaveFile("NotesCount");
                }

            }
        }

        public static TransitionsSettingsData TransitionsSettings
        {
            get => _data.TransitionsSettings;
            set
            {
                _data.TransitionsSettings = value;
                SaveFile("TransitionsSettings");
            }
        }

        /// <summary>
        /// Gets or sets the Tallies settings.
        /// </summary>
        public static TalliesSettingsData TalliesSettings
        {
            get => _data.TalliesSettings;
            set
            {
                _data.TalliesSettings = value;
                SaveFile("TalliesSettings");
            }
        }



        public static TimeLostSettingsData TimeLostSettings
        {
            get => _data.TimeLostSettings;
            set
            {
                _data.TimeLostSettings = value;
                SaveFile("TimeLostSettings");
            }
        }

        public static TimerSettingsData TimerSettings
        {
            get => _data.TimerSettings;
            set
            {
                _data.TimerSettings = value;
                SaveFile("TimerSettings");
            }
        }



        public static List<CreatedClassesData> CreatedClasses
        {
            get => _data.CreatedClasses;
            set
            {
                _data.CreatedClasses = value;
                SaveFile("CreatedClasses");
            }
        }

        public static List<CreatedLayoutData> CreatedLayouts
        {
            get => _data.CreatedLayouts;
            set
            {
                _data.CreatedLayouts = value;
                SaveFile("CreatedLayouts");
            }
        }

        public static ShortcutsData Shortcuts
        {
            get => _data.Shortcuts;
            set
            {
                _data.Shortcuts = value;
                SaveFile("Shortcuts");
            }
        }

        public static List<CreatedNotes> CreatedNotes
        {
            get => _data.CreatedNotes;
            set
            {
                _data.CreatedNotes = value;
                SaveFile("CreatedNotes");
            }
        }

        public static List<CreatedWeeklyRoutine> CreatedRoutines
        {
            get => _data.CreatedRoutines;
            set
            {
                _data.CreatedRoutines = value;
                SaveFile("CreatedRoutines");
            }
        }


        public static ScreenDisplaySettingsData ScreenDisplaySettings
        {
            get => _data.ScreenDisplaySettings;
            set { _data.ScreenDisplaySettings = value; SaveFile("ScreenDisplaySettings"); }
        }



        public static int LengthOfRotation
        {
            // This accessor and the two after it reach into the nested RoutinesSettings object and
            // save the whole container under the one label "RoutinesSettings".
            get => _data.RoutinesSettings.LengthOfRotation;
            set
            {
                _data.RoutinesSettings.LengthOfRotation = value;
                SaveFile("RoutinesSettings");
            }
        }

        public static int CurrentRotationDay
        {
            get => _data.RoutinesSettings.CurrentRotationDay;
            set
            {
                _data.RoutinesSettings.CurrentRotationDay = value;
                SaveFile("RoutinesSettings");
            }
        }

        public static RoutineMuteOptions RoutineMuteMode
        {
            get => _data.RoutinesSettings.RoutineMuteMode;
            set
            {
                _data.RoutinesSettings.RoutineMuteMode = value;
                SaveFile("RoutinesSettings");
            }
        }

        public static bool KeepSticksFree
        {
            get => _data.KeepSticksFree;
            set
            {
                _data.KeepSticksFree = value;
                SaveFile("KeepSticksFree");
            }
        }


        public static bool HasUsedFreeTrial
        {
            get => _data.HasUsedFreeTrial;
            set
            {
                _data.HasUsedFreeTrial = value;
                SaveFile("HasUsedFreeTrial");
            }
        }


        public static DateTime AppleSubscriptionEstimatedExpiration
        {
            get => _data.AppleSubscriptionEstimatedExpiration;
            set
            {
                _data.AppleSubscriptionEstimatedExpiration = value;
                SaveFile("AppleSubscriptionEstimatedExpiration");
            }
        }

        public static DateTime AndroidSubscriptionEstimatedExpiration
        {
            get => _data.AndroidSubscriptionEstimatedExpiration;
            set
            {
                _data.AndroidSubscriptionEstimatedExpiration = value;
                SaveFile("AndroidSubscriptionEstimatedExpiration");
            }
        }

        /// <summary>
        /// Lets code that edits CreatedRoutines in place persist the change without reassigning the
        /// list. Like every save, it writes the full container.
        /// </summary>
        public static void SaveRoutines()
        {
            SaveFile("CreatedRoutines");
        }

        public static string LastRoutineToFire
        {
            get => _data.LastRoutineToFire;
            set
            {
                _data.LastRoutineToFire = value;
                SaveFile("LastRoutineToFire");
            }
        }

        public static DateTime OfflineStartTime
        {
            get => _data.OfflineStartTime;
            set
            {
                _data.OfflineStartTime = value;
                SaveFile("OfflineStartTime");
            }
        }


        public static Dictionary<string, bool> SlideViewedFlags
        {
            get => _data.SlideViewedFlags;
            set
            {
                _data.SlideViewedFlags = value;
                SaveFile("SlideViewedFlags");
            }
        }

        /// <summary>
        /// Gets or sets the app-wide settings.
        /// </summary>
        public static AppSettingsData AppSettings
        {
            get => _data.AppSettings;
            set
            {
                _data.AppSettings = value;
                SaveFile("AppSettings");
            }
        }

        public static DateTime AccessCodeExpiration
        {
            get => _data.AccessCodeExpiration;
            set
            {
                _data.AccessCodeExpiration = value;
                SaveFile("AccessCodeExpiration");
            }
        }

        public static string CurrentUserRole
        {
            get => _data.CurrentUserRole;
            set
            {
                _data.CurrentUserRole = value;
                SaveFile("MyGlobalValue");
            }
        }

        public static Dictionary<string, bool> VoiceCommandsEnabled
        {
            get => _data.VoiceCommandsEnabled;
            set
            {
                _data.VoiceCommandsEnabled = value;
                SaveFile("VoiceCommandsEnabled");
            }
        }

        public static List<CreatedSeatingChartData> CreatedSeatingCharts
        {
            get => _data.CreatedSeatingCharts;
            set
            {
                _data.CreatedSeatingCharts = value;
                SaveFile("CreatedSeatingCharts");
            }
        }

        public static DateTime AdPremiumAccessExpiration
        {
            get => _data.AdPremiumAccessExpiration;
            set
            {
                _data.AdPremiumAccessExpiration = value;
                SaveFile("AdPremiumAccessExpiration");
            }
        }

        public static int ReviewCounter
        {
            get => _data.ReviewCounter;
            set
            {
                _data.ReviewCounter = value;
                SaveFile("ReviewCounter");
            }
        }


        public static void UpdateRotationDayIfNeeded()
        {
            // Uses the local calendar date; the rotation advances only for weekdays.
            DateTime today = DateTime.Today;
            // If today is Saturday or Sunday, do not update.
            if (today.DayOfWeek == DayOfWeek.Saturday || today.DayOfWeek == DayOfWeek.Sunday)
            {
                Console.WriteLine("Today is a weekend, so the rotation day will not be updated.");
                // Returning on weekends leaves LastRotationUpdate unchanged. The next weekday run
                // counts only weekdays, so Saturday and Sunday add nothing either way.
                return;
            }

            DateTime last = _data.RoutinesSettings.LastRotationUpdate.Date;
            // A stored date after today, as when the device clock is set back, is pulled back to
            // today without changing the rotation day. Days are then not counted from a future
            // anchor.
            if (last > today)
            {
                _data.RoutinesSettings.LastRotationUpdate = today;
                SaveFile("RoutinesSettings");
                return;
            }

            int businessDaysPassed = 0;
            // Counts weekdays strictly after last, up to and including today. With last on a
            // Friday and today a Monday, it walks Saturday, Sunday and Monday and counts 1. With
            // last on a Monday and today a Thursday, it counts 3.
            for (DateTime date = last.AddDays(1); date <= today; date = date.AddDays(1))
            {
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
                {
                    businessDaysPassed++;
                }
            }

            // Zero means the update already ran today, so neither the anchor nor the rotation day
            // changes and nothing is saved.
            if (businessDaysPassed > 0)
            {
                int currentDay = _data.RoutinesSettings.CurrentRotationDay;
                // Days run from 1 to LengthOfRotation. The formula shifts to 0-based, adds the
                // weekdays passed, takes the remainder and shifts back. In a 4-day rotation, day 3
                // plus 1 weekday gives ((2 + 1) % 4) + 1 = 4, and day 4 plus 3 gives ((3 + 3) % 4)
                // + 1 = 3. The formula expects a LengthOfRotation of at least 1.
                int rotationLength = _data.RoutinesSettings.LengthOfRotation;
                // Calculate new rotation day using modular arithmetic.
                int newRotationDay = ((currentDay - 1 + businessDaysPassed) % rotationLength) + 1;
                _data.RoutinesSettings.CurrentRotationDay = newRotationDay;
                // Moving the anchor to today is what stops a second call on the same day from
                // advancing the rotation again.
                _data.RoutinesSettings.LastRotationUpdate = today;
                SaveFile("RoutinesSettings");
                Console.WriteLine($"Rotation day updated to {newRotationDay} (business days passed: {businessDaysPassed}).");
            }
            else
            {
                Console.WriteLine("No business days have passed since the last update; rotation day remains unchanged.");
            }
        }


        /// <summary>
        /// Container for notes data.
        /// </summary>
        public class CreatedNotesData
        {
            public DateTime CreatedDate { get; set; }
            public DateTime CreatedTime { get; set; }
            /// <summary>
            /// These text properties are nullable, so a note can lack a routine, text or colour.
            /// </summary>
            public string? CreatedRoutine { get; set; }
            public string? UserText { get; set; }
            public string? Color { get; set; }
        }




    }// End static class UserLocalData



    /// <summary>
    /// Declared outside UserLocalData but saved under the container's AppSettings key. Properties
    /// absent from the file take the defaults here, such as the pop-up on the secondary display in
    /// the bottom-right corner.
    /// </summary>
    public class AppSettingsData
    {
        public AppSettingsManager.AppSettings.PreventSpeakerSleepOptions PreventSpeakerSleep { get; set; }
        public VolumeOverrideOptions VolumeOverride { get; set; }
        public PopUpScreenMonitorOptions PopUpScreenMonitor { get; set; } = PopUpScreenMonitorOptions.SecondaryDisplay;
        public PopUpScreenCornerOptions PopUpScreenCorner { get; set; } = PopUpScreenCornerOptions.BottomRight;
        public string BrownNoise { get; set; } = "Off";
    }



    /// <summary>
    /// Two bell sound choices with separate defaults, loaded and saved through
    /// UserLocalData.BellSettings.
    /// </summary>
    public class BellSettingsData
    {
        public BellSettings.SoundOptions Sound { get; set; } = BellSettings.SoundOptions.Doorbell;
        public BellSettings.SoundOptions Sound2 { get; set; } = BellSettings.SoundOptions.CallAndResponseClaps;
    }

} //End namespace eldaTor.Models
