/*
 * Keeps the in-memory list of classes with their rosters, per-class behavior counters, daily
 * behavior history and hall pass records, and saves it to the user's local data and, for logged-in
 * users whose role is not "Staff License", to one Firestore user document as a JSON array. Loading
 * reads the local copy, merges it with the cloud copy and rebuilds the live objects. A save always
 * writes locally first, then a background upload rereads the cloud document, merges against the
 * last observed cloud copy and patches only if the document version is unchanged. The behavior
 * methods act on whichever class is flagged as selected, and selection changes reach listeners on
 * the UI thread once the flags are rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor.Models
{
    public static class ClassesManager
    {
        /// <summary>
        /// The live, non-deleted classes in display order. Selection is stored as a flag on each
        /// item, so the selected class is whichever entry has IsCurrentlySelectedClass set.
        /// </summary>
        public static List<CreatedClasses> ClassesList = new List<CreatedClasses>();
        /// <summary>
        /// Shared classes that were removed stay here with IsDeleted set. SaveClasses concatenates
        /// them with ClassesList, so the deletion keeps being written locally and uploaded, and
        /// other copies that merge with it drop the class.
        /// </summary>
        private static List<CreatedClasses> _deletedCache = new List<CreatedClasses>();
        /// <summary>
        /// Set on hydration to the highest live id plus one.
        /// </summary>
        private static int NextClassId = 1;
        /// <summary>
        /// Lets only one background cloud upload run its read, merge and patch sequence at a time.
        /// </summary>
        private static readonly SemaphoreSlim _cloudSaveSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Incremented by each SaveClasses call that reaches the upload stage. A queued upload
        /// compares its own number with the current one and gives up once a newer save exists, so
        /// only the latest snapshot is written.
        /// </summary>
        private static long _cloudSaveVersion = 0;
        /// <summary>
        /// The last cloud class list this process read at load or wrote in a successful patch. It
        /// is the common baseline for the student merge; null means no baseline is known, and then
        /// text conflicts go to the cloud side.
        /// </summary>
        private static List<CreatedClassesData>? _lastObservedCloudClasses = null;
        /// <summary>
        /// Created lazily on the UI thread and reused; each schedule call restarts it.
        /// </summary>
        private static DispatcherTimer? _studentTextSyncTimer;

        /// <summary>
        /// Debounces roster text edits into one cloud save. Every call within 900 ms restarts the
        /// timer, so a burst of keystrokes produces a single SaveClasses(true) 900 ms after the
        /// last one.
        /// </summary>
        internal static void ScheduleStudentTextCloudSync()
        {
            if (!ShouldSyncWithCloud)
            {
                return;
            }

            // DispatcherTimer must be created and started on the UI thread, so calls from other
            // threads re-post themselves there and return.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(ScheduleStudentTextCloudSync);
                return;
            }

            if (_studentTextSyncTimer == null)
            {
                _studentTextSyncTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(900)
                };
                _studentTextSyncTimer.Tick += (_, _) =>
                {
                    // Stopping first makes the timer one-shot per burst; it only fires again after
                    // another schedule call restarts it.
                    _studentTextSyncTimer.Stop();
                    SaveClasses(true);
                };
            }

            // Stop then Start resets the countdown, which is what turns repeated calls into a
            // debounce instead of a fixed-interval save.
            _studentTextSyncTimer.Stop();
            _studentTextSyncTimer.Start();
        }

        // Event fired AFTER the definitive selected class has been decided.
        public static event Action<CreatedClasses>? SelectedClassChanged;
        /// <summary>
        /// Id of the class a management page has open; null when none. Cleared on every hydration
        /// because the ids may no longer exist.
        /// </summary>
        private static int? _classBeingEditedId;
        /// <summary>
        /// Shared behavior state used when no class is selected. It is built once during static
        /// initialization, so its hearts come from the hearts setting at that moment.
        /// </summary>
        private static readonly ClassBehaviorStateData NoClassBehaviorState = CreateDefaultBehaviorState();
        /// <summary>
        /// Cleared whenever SelectClass switches to a different class.
        /// </summary>
        public static List<CreatedStudent> AbsentStudents = new List<CreatedStudent>();

        /// <summary>The logged-in teacher always owns their local list and syncs it to the same Firebase document.</summary>
        public static bool ShouldSyncWithCloud =>
            UserLocalData.LoggedInUser.IsLoggedIn &&
            UserLocalData.CurrentUserRole != "Staff License";

        /// <summary>
        /// Adds a class with a random id and saves with a cloud push. The loop only retries on a
        /// clash with a live class in ClassesList.
        /// </summary>
        public static void AddClass(string className)
        {
            // Random 31-bit id — globally unique across devices, no reserved block or Firestore read.
            int newClassId = GenerateUniqueClassId();

            while (ClassesList.Any(c => c.Id == newClassId))
                newClassId = GenerateUniqueClassId();

            CreatedClasses newClass = new CreatedClasses(className, newClassId);
            ClassesList.Add(newClass);

            SaveClasses(pushToCloud: true);
        }

        /// <summary>
        /// Takes the first four bytes of a new GUID as an Int32 and masks off the sign bit, giving
        /// a value from 0 to int.MaxValue.
        /// </summary>
        private static int GenerateUniqueClassId()
        {
            return BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0) & int.MaxValue;
        }

        /// <summary>
        /// Sets the good tally count, clamped to zero or more. Only increases are logged to today's
        /// daily record; lowering the value changes the counter but leaves history untouched.
        /// Example: 3 to 5 adds 2 to GoodTalliesAdded, while 5 to 2 logs nothing.
        /// </summary>
        public static void SetCurrentGoodTallies(int value)
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            int clampedValue = Math.Max(0, value);
            // The delta is computed before the equality check but only used for positive changes
            // below.
            int delta = clampedValue - state.GoodTallies;
            if (clampedValue == state.GoodTallies)
            {
                return;
            }

            state.GoodTallies = clampedValue;
            // With no selected class the shared no-class state changes and nothing is logged or
            // marked modified.
            if (selectedClass == null)
            {
                return;
            }

            if (delta > 0)
            {
                DailyBehaviorRecordData dailyRecord = GetOrCreateDailyBehaviorRecord(selectedClass, DateTime.Today);
                dailyRecord.GoodTalliesAdded += delta;
            }

            selectedClass.MarkModified();
        }

        /// <summary>
        /// Same pattern as SetCurrentGoodTallies for bad tallies: clamp to zero or more, no-op when
        /// unchanged, and only increases are added to today's BadTalliesAdded.
        /// </summary>
        public static void SetCurrentBadTallies(int value)
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            int clampedValue = Math.Max(0, value);
            int delta = clampedValue - state.BadTallies;
            if (clampedValue == state.BadTallies)
            {
                return;
            }

            state.BadTallies = clampedValue;
            if (selectedClass == null)
            {
                return;
            }

            if (delta > 0)
            {
                DailyBehaviorRecordData dailyRecord = GetOrCreateDailyBehaviorRecord(selectedClass, DateTime.Today);
                dailyRecord.BadTalliesAdded += delta;
            }

            selectedClass.MarkModified();
        }

        /// <summary>
        /// Brings a stored time to UTC. A Local value is converted; an Unspecified value is
        /// relabelled as UTC without shifting its clock reading, because stored hall pass times are
        /// meant to be UTC already.
        /// </summary>
        private static DateTime NormalizeHallPassUtc(DateTime value)
        {
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Same pattern as the tally setters for noise marks; only increases are added to today's
        /// NoiseMarksAdded.
        /// </summary>
        public static void SetCurrentNoiseMarks(int value)
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            int clampedValue = Math.Max(0, value);
            int delta = clampedValue - state.NoiseMarks;
            if (clampedValue == state.NoiseMarks)
            {
                return;
            }

            state.NoiseMarks = clampedValue;
            if (selectedClass == null)
            {
                return;
            }

            if (delta > 0)
            {
                DailyBehaviorRecordData dailyRecord = GetOrCreateDailyBehaviorRecord(selectedClass, DateTime.Today);
                dailyRecord.NoiseMarksAdded += delta;
            }

            selectedClass.MarkModified();
        }

        /// <summary>
        /// Sets hearts clamped between zero and the configured maximum. The delta is reversed
        /// compared with the tally setters, because losing hearts is what gets logged. Example with
        /// maximum 5: 5 to 3 adds 2 to HeartsLost, 3 to 5 logs nothing, and a value of 9 is stored
        /// as 5.
        /// </summary>
        public static void SetCurrentHearts(int value)
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            int heartMaximum = GetConfiguredHeartMaximum();
            int clampedValue = Math.Clamp(value, 0, heartMaximum);
            int delta = state.CurrentHearts - clampedValue;
            if (clampedValue == state.CurrentHearts)
            {
                return;
            }

            state.CurrentHearts = clampedValue;
            if (selectedClass == null)
            {
                return;
            }

            if (delta > 0)
            {
                DailyBehaviorRecordData dailyRecord = GetOrCreateDailyBehaviorRecord(selectedClass, DateTime.Today);
                dailyRecord.HeartsLost += delta;
            }

            selectedClass.MarkModified();
        }

        /// <summary>
        /// Removes a class from the live list. A class with IsLocal set simply disappears; a shared
        /// class is soft-deleted into _deletedCache so the next save uploads the deletion. If it
        /// was selected, the first remaining class becomes selected, or none if the list is now
        /// empty.
        /// </summary>
        public static void RemoveClass(CreatedClasses cls)
        {
            if (cls == null) return;

            // Remove from the live list
            ClassesList.Remove(cls);

            // If it was synced to cloud, soft-delete it so it vanishes on other devices too.
            // We move it to _deletedCache and flag it; SaveClasses() will upload the
            // deleted entry.
            if (!cls.IsLocal)
            {
                // LastModified is bumped so the deleted copy is the newest one in later merges.
                cls.IsDeleted = true;
                cls.LastModified = DateTime.UtcNow;
                // Avoid duplicating the same class in the deleted cache
                if (!_deletedCache.Any(d => d.Id == cls.Id))
                    _deletedCache.Add(cls);
            }

            // Handle selection change while list still has the correct order
            CreatedClasses? replacement = null;
            // Read before the flag is cleared; it decides both the replacement and whether
            // listeners are notified after the save.
            bool wasSelected = cls.IsCurrentlySelectedClass;
            if (wasSelected)
            {
                cls.IsCurrentlySelectedClass = false;
                replacement = ClassesList.FirstOrDefault();
                if (replacement != null)
                    replacement.IsCurrentlySelectedClass = true;
            }

            // Default arguments push to the cloud, so the deletion is uploaded right away.
            SaveClasses();

            // Raised after the save and on the UI thread; the replacement can be null when no
            // classes remain.
            if (wasSelected)
                Dispatcher.UIThread.Post(() => SelectedClassChanged?.Invoke(replacement));
        }

        /// <summary>
        /// Removes the student with the given id from the class's roster if present; an unknown id
        /// or null class does nothing. Persisting is left to MarkModified.
        /// </summary>
        public static void RemoveStudent(CreatedClasses cls, int studentId)
        {
            if (cls == null) return;

            var student = cls.Students.FirstOrDefault(st => st.Id == studentId);

            if (student != null)
            {
                cls.Students.Remove(student);
                cls.MarkModified();
            }
        }

        /// <summary>
        /// Makes one class the selected class. Unknown or deleted ids are ignored. The new flags
        /// are always saved locally, but listeners are only notified when the class actually
        /// changed or the flags did not previously mark exactly one class.
        /// </summary>
        public static void SelectClass(int classId)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Selection must run on the UI thread because it raises UI events and resets
                // UI-bound tool state; off-thread calls re-post themselves.
                Dispatcher.UIThread.Post(() => SelectClass(classId));
                return;
            }

            var selectedClass = ClassesList.FirstOrDefault(c => c.Id == classId && !c.IsDeleted);

            if (selectedClass == null)
                return;

            // Both checks read the flags before they are rewritten below; after the loop they
            // would always say nothing changed.
            bool wasDifferentClass =
                GetSelectedClass()?.Id != selectedClass.Id;
            bool invalidSelectionState =
                ClassesList.Count(c => c.IsCurrentlySelectedClass) != 1;

            // Rewriting every flag guarantees exactly one selected class even if loaded data had
            // zero or several.
            foreach (var c in ClassesList)
                c.IsCurrentlySelectedClass = (c.Id == selectedClass.Id);

            EnsureClassStorage(selectedClass);
            // Selection is a per-device choice, so it is only written locally and not pushed to
            // the cloud.
            SaveClasses(pushToCloud: false);

            if (!wasDifferentClass && !invalidSelectionState)
                return;

            // Sticks and absences belong to the previous class, so they are reset only on a real
            // switch, not when merely repairing the flags.
            if (wasDifferentClass)
            {
                eldaTor.Models.Tool_Settings.SticksSettings.ResetSticks();
                AbsentStudents.Clear();
            }

            TextToSpeechManager.Instance.PreCacheSelectedClassAsync("en-US-SaraNeural", "cheerful");

            // All set. Now let the rest of the app know, on the UI thread.
            Dispatcher.UIThread.Post(() => SelectedClassChanged?.Invoke(selectedClass));
        }

        /// <summary>
        /// Returns the first class flagged as selected, or null when none is.
        /// </summary>
        public static CreatedClasses? GetSelectedClass()
        {
            return ClassesList.FirstOrDefault(c => c.IsCurrentlySelectedClass);
        }

        /// <summary>
        /// Captures the class a management page intends to edit. This intentionally
        /// does not change the app-wide selected class, so playback/hardware stays put.
        /// </summary>
        public static void OpenClassForEditing(int classId)
        {
            // Ids that match no class are ignored, leaving any previous edit target in place.
            if (GetClassById(classId) != null)
                _classBeingEditedId = classId;
        }

        /// <summary>
        /// Returns the class being edited; if no id is set or the id no longer matches a class,
        /// falls back to the selected class.
        /// </summary>
        public static CreatedClasses? GetClassBeingEdited()
        {
            return (_classBeingEditedId is int editedId
                ? GetClassById(editedId)
                : null) ?? GetSelectedClass();
        }

        /// <summary>
        /// After this, GetClassBeingEdited returns the selected class again.
        /// </summary>
        public static void CloseClassForEditing()
        {
            _classBeingEditedId = null;
        }

        /// <summary>
        /// Searches only the live list, so classes sitting in _deletedCache are not found.
        /// </summary>
        public static CreatedClasses? GetClassById(int classId)
        {
            return ClassesList.FirstOrDefault(c => c.Id == classId);
        }

        /// <summary>
        /// Returns -1 when the id is not in the live list.
        /// </summary>
        public static int GetClassIndexById(int classId)
        {
            return ClassesList.FindIndex(c => c.Id == classId);
        }

        // ================================================================
        // LOAD
        // ================================================================
        public static async Task LoadClassesAsync()
        {
            // Startup load. The local copy is cloned so merging cannot alter the objects held in
            // UserLocalData. When a cloud read succeeds, the merged list replaces the local data
            // and becomes the live classes; otherwise the local copy alone is used.
            try
            {
                List<CreatedClassesData> localData = CloneClassDataList(UserLocalData.CreatedClasses
                    ?? new List<CreatedClassesData>());
                List<CreatedClassesData> cloudData = new List<CreatedClassesData>();
                bool cloudFetchSuccess = false;

                if (ShouldSyncWithCloud)
                {
                    try
                    {
                        // The whole cloud fetch is best effort: a missing token or user id, a null
                        // document or any thrown error leaves cloudFetchSuccess false.
                        string? logToken = await FirebaseAuthService.GetValidIdTokenAsync();
                        string? logUid = FirebaseAuthService.GetCurrentUserId();

                        if (!string.IsNullOrWhiteSpace(logToken) && !string.IsNullOrWhiteSpace(logUid))
                        {
                            var userDoc = await FirebaseAuthService.GetUserDocument(logUid, logToken);
                            if (userDoc != null)
                            {
                                if (userDoc.TryGetValue("classesJson", out var rawPayload) && rawPayload != null)
                                {
                                    string jsonString = ExtractJsonString(rawPayload);
                                    cloudData = JsonSerializer.Deserialize<List<CreatedClassesData>>(jsonString)
                                        ?? new List<CreatedClassesData>();
                                }
                                // A document without a classesJson field still counts as a
                                // successful read, with an empty cloud list, so local shared
                                // classes get uploaded by the repair check below.
                                cloudFetchSuccess = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Network/auth error — fall back to the local classes below.
                    }
                }

                if (cloudFetchSuccess)
                {
                    // Merged against the baseline held before this load (null on first load), and
                    // only then is the baseline replaced by the fresh cloud copy.
                    List<CreatedClassesData> mergedClasses = MergeClassLists(localData, cloudData);
                    _lastObservedCloudClasses = CloneClassDataList(cloudData);
                    // The merged result is written to local data before hydration so both stores
                    // agree even if nothing is uploaded.
                    UserLocalData.CreatedClasses = mergedClasses;

                    HydrateFromData(mergedClasses);

                    // A reliable read found a document. If the fetched cloud data is missing
                    // local classes or contains older copies, immediately repair Firebase instead
                    // of waiting for another manual action or app restart.
                    bool cloudNeedsSave = mergedClasses.Any(localClass =>
                    {
                        // Classes with IsLocal set are never uploaded, so they cannot make the
                        // cloud copy stale.
                        if (localClass.IsLocal)
                            return false;

                        CreatedClassesData? cloudClass = cloudData.FirstOrDefault(remote => remote.Id == localClass.Id);
                        if (cloudClass == null)
                            return true;
                        if (localClass.IsDeleted != cloudClass.IsDeleted)
                            return true;

                        // Students are sorted by id on both sides so the pairwise comparison
                        // ignores roster order.
                        List<CreatedStudentData> localStudents = (localClass.Students ?? new List<CreatedStudentData>())
                            .OrderBy(s => s.Id)
                            .ToList();
                        List<CreatedStudentData> cloudStudents = (cloudClass.Students ?? new List<CreatedStudentData>())
                            .OrderBy(s => s.Id)
                            .ToList();
                        if (localStudents.Count != cloudStudents.Count)
                            return true;
                        for (int i = 0; i < localStudents.Count; i++)
                        {
                            if (!SameStudent(localStudents[i], cloudStudents[i]))
                                return true;
                        }

                        // The 5-second margin tolerates small clock or save-time differences: a
                        // local LastModified 3 seconds newer than the cloud's does not trigger an
                        // upload, while 10 seconds newer does.
                        return localClass.LastModified > cloudClass.LastModified.AddSeconds(5);
                    });

                    if (cloudNeedsSave)
                        SaveClasses(pushToCloud: true);
                    // Otherwise save nothing: a load never mirrors the same document back to Firestore.
                }
                else
                {
                    // Without a cloud read there is no baseline, so later merges treat text
                    // conflicts as unknown.
                    _lastObservedCloudClasses = null;
                    HydrateFromData(localData);
                }

            }
            catch (Exception) { }

            // Passes that outlived their maximum while the app was closed are finalized once
            // classes exist to hold their history.
            if (ClassesList.Count > 0)
                ExpireOverdueHallPasses();

            eldaTor.Models.Tool_Settings.SticksSettings.ResetSticks();
            TextToSpeechManager.Instance.PreCacheSelectedClassAsync("en-US-SaraNeural", "cheerful");
        }

        // ---------------------------------------------------------------
        // Cloud payload normalization helpers
        // ---------------------------------------------------------------
        public static string ExtractJsonString(object raw)
        {
            // Turns the stored classesJson value into a JSON array string, accepting a plain
            // string, a JsonElement string, or an object wrapping the text in a stringValue
            // property. Anything it cannot read yields "[]", so deserialization downstream gets an
            // empty list rather than failing.
            if (raw == null) return "[]";

            try
            {
                if (raw is JsonElement el)
                {
                    if (el.ValueKind == JsonValueKind.String)
                        return el.GetString() ?? "[]";

                    // Wrapped value -> has stringValue property
                    if (el.ValueKind == JsonValueKind.Object &&
                        el.TryGetProperty("stringValue", out var sv))
                        return sv.GetString() ?? "[]";
                }

                // A JsonElement of another kind, or any other object, is handled through its text
                // form.
                string s = raw.ToString() ?? "[]";

                // Fast path: already the JSON array
                if (s.TrimStart().StartsWith('['))
                    return s;

                // Wrapper path: the Firestore value in its typed shape {"stringValue":"[...]"}.
                using var wrapDoc = JsonDocument.Parse(s);
                // Parsed text with no stringValue property falls through to the final "[]".
                if (wrapDoc.RootElement.TryGetProperty("stringValue", out var wrappedValue))
                    return wrappedValue.GetString() ?? "[]";
            }
            catch
            {
                // Fallback for other shapes: extract the array from the raw text
                string rawText = raw.ToString() ?? "[]";
                // Reached when parsing threw, for example on text that is not JSON or whose root
                // is not an object. The array is taken from the first '[' after the stringValue
                // key to the last ']' in the whole text.
                int keyIndex = rawText.IndexOf("stringValue", StringComparison.Ordinal);
                if (keyIndex > -1)
                {
                    int start = rawText.IndexOf('[', keyIndex);
                    int end = rawText.LastIndexOf(']');
                    if (start > -1 && end > start)
                        return rawText.Substring(start, (end - start) + 1);
                }
            }

            // Covers a parsed wrapper with no stringValue and a fallback that found no bracketed
            // span.
            return "[]";
        }

        // ================================================================
        // SAVE — local first, cloud second
        // ================================================================
        public static void SaveClasses(bool pushToCloud = true)
        {
            // Snapshot the CURRENT list (no fresh download)
            var allLocal = ClassesList.Concat(_deletedCache).ToList();

            // Local data always gets every class, including classes with IsLocal set and
            // soft-deleted ones, with their own IsLocal flags kept.
            UserLocalData.CreatedClasses = allLocal.Select(c => ConvertClassToData(c, false)).ToList();

            // Local-only callers and users who do not sync stop here; everything below is the
            // cloud upload.
            if (!pushToCloud || !ShouldSyncWithCloud)
                return;

            // The payload is taken synchronously, before the background task runs, so later edits
            // to ClassesList cannot leak into this upload.
            var cloudPayload = allLocal
                .Where(c => !c.IsLocal)
                .Select(c => ConvertClassToData(c, true))
                .ToList();

            // This save's number; any save started later makes this one obsolete.
            long localSaveVersion = Interlocked.Increment(ref _cloudSaveVersion);

            _ = Task.Run(async () =>
            {
                // Waits outside the try, so Release in the finally only runs for a semaphore that
                // was actually acquired.
                await _cloudSaveSemaphore.WaitAsync().ConfigureAwait(false);

                try
                {
                    string? token = await FirebaseAuthService.GetValidIdTokenAsync().ConfigureAwait(false);
                    string? uid = FirebaseAuthService.GetCurrentUserId();

                    if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(token))
                        return;

                    const int maxAttempts = 6;
                    for (int attempt = 1; attempt <= maxAttempts; attempt++)
                    {
                        // Checked on each attempt so a retry never overwrites data from a newer
                        // save.
                        if (localSaveVersion != Volatile.Read(ref _cloudSaveVersion))
                            return;

                        var (doc, updateTime) = await FirebaseAuthService
                            .GetUserDocumentWithUpdateTimeAsync(uid, token)
                            .ConfigureAwait(false);
                        // Without an update time the conditional patch cannot be made; the throw
                        // leaves the loop through the catch below, ending this save without
                        // writing.
                        if (doc == null || string.IsNullOrWhiteSpace(updateTime))
                        {
                            throw new InvalidOperationException("Cloud read did not include a valid document version.");
                        }

                        List<CreatedClassesData> cloudClasses = new List<CreatedClassesData>();
                        if (doc.TryGetValue("classesJson", out var rawPayload) && rawPayload != null)
                        {
                            string jsonString = ExtractJsonString(rawPayload);
                            if (!string.IsNullOrWhiteSpace(jsonString))
                            {
                                cloudClasses = JsonSerializer.Deserialize<List<CreatedClassesData>>(jsonString)
                                    ?? new List<CreatedClassesData>();
                            }
                        }

                        // Merge with a fresh Cloud read immediately before writing. This keeps
                        // mutations from different devices/managers from overwriting each other.
                        List<CreatedClassesData> mergedPayload = MergeForCloudSave(
                            CloneClassDataList(cloudPayload),
                            CloneClassDataList(cloudClasses),
                            _lastObservedCloudClasses);

                        string mergedJson = JsonSerializer.Serialize(mergedPayload);
                        string cloudJson = JsonSerializer.Serialize(cloudClasses);
                        // Comparing serialized text skips the write when merging produced exactly
                        // what the cloud already holds.
                        if (mergedJson == cloudJson)
                            return;

                        // Checked again because the read and merge awaited network calls, during
                        // which a newer save may have started.
                        if (localSaveVersion != Volatile.Read(ref _cloudSaveVersion))
                            return;

                        // Writes only if the document's update time still equals the one just
                        // read; a false result means someone else wrote in between, and the loop
                        // rereads and merges again.
                        bool patched = await FirebaseAuthService.PatchClassesJsonIfUnchangedAsync(
                            uid,
                            token,
                            mergedJson,
                            updateTime).ConfigureAwait(false);
                        if (patched)
                        {
                            // A successful write becomes the new baseline for later student
                            // merges.
                            _lastObservedCloudClasses = CloneClassDataList(mergedPayload);
                            return;
                        }

                        // Backs off 60 ms times the attempt number, 60 ms after the first failed
                        // patch up to 360 ms after the sixth; then the save stops silently.
                        await Task.Delay(60 * attempt).ConfigureAwait(false);
                    }
                }
                catch (Exception) { }
                finally
                {
                    _cloudSaveSemaphore.Release();
                }
            });
        }

        /// <summary>
        /// Deep copy by JSON round trip, so the result shares no objects with the input; a null
        /// deserialization result becomes an empty list.
        /// </summary>
        private static List<CreatedClassesData> CloneClassDataList(List<CreatedClassesData> classes)
        {
            string json = JsonSerializer.Serialize(classes);
            return JsonSerializer.Deserialize<List<CreatedClassesData>>(json) ?? new List<CreatedClassesData>();
        }

        /// <summary>
        /// Merges shared classes into the cloud list. Cloud order is kept and classes new to the
        /// cloud are appended. A class missing from local stays as the cloud has it; a class
        /// deleted on either side stays deleted; otherwise the side with the later LastModified
        /// supplies the class fields and the rosters are merged student by student.
        /// </summary>
        private static List<CreatedClassesData> MergeForCloudSave(
            List<CreatedClassesData> local,
            List<CreatedClassesData> cloud,
            List<CreatedClassesData>? baseline)
        {
            // Duplicate ids in the cloud list collapse to their last occurrence.
            Dictionary<int, CreatedClassesData> byId = cloud
                .Where(c => c != null)
                .GroupBy(c => c.Id)
                .ToDictionary(g => g.Key, g => g.Last());
            // Distinct keeps the first position of each id, so output order follows the cloud
            // list.
            List<int> order = cloud.Where(c => c != null).Select(c => c.Id).Distinct().ToList();

            // Classes with IsLocal set are skipped and never enter the cloud list.
            foreach (CreatedClassesData localClass in local.Where(c => c != null && !c.IsLocal))
            {
                if (!byId.TryGetValue(localClass.Id, out CreatedClassesData? cloudClass))
                {
                    byId[localClass.Id] = localClass;
                    order.Add(localClass.Id);
                }
                // Deletion wins. Otherwise merge class fields and individual students so edits
                // made by different people/devices are preserved instead of overwritten wholesale.
                else if (localClass.IsDeleted || cloudClass.IsDeleted)
                {
                    // Once either side has deleted a class, every saver must preserve that
                    // deletion. A stale active copy cannot revive it.
                    CreatedClassesData deleted = localClass.IsDeleted ? localClass : cloudClass;
                    // The chosen copy is forced to a shared deleted class so a later merge cannot
                    // revive it.
                    deleted.IsDeleted = true;
                    deleted.IsLocal = false;
                    byId[localClass.Id] = deleted;
                }
                else
                {
                    CreatedClassesData? firebaseBaseline = baseline?.FirstOrDefault(c => c.Id == localClass.Id);
                    // On equal timestamps the cloud copy supplies the class fields.
                    bool localIsNewer = localClass.LastModified > cloudClass.LastModified;
                    CreatedClassesData merged = localIsNewer ? localClass : cloudClass;
                    // The roster is merged even when the whole class came from one side, so
                    // students the other side added or renamed are not lost. Local text only wins
                    // conflicts when a baseline exists.
                    merged.Students = MergeStudentChanges(
                        firebaseBaseline?.Students,
                        localClass.Students,
                        cloudClass.Students,
                        preferLocal: firebaseBaseline != null);
                    merged.IsLocal = false;
                    byId[localClass.Id] = merged;
                }
            }

            // Every id in order has an entry in byId, because ids were added to both together.
            return order.Select(id => byId[id]).ToList();
        }

        /// <summary>
        /// Two nulls count as equal, one null does not; otherwise id, name and pronunciation must
        /// all match. Other student fields are ignored.
        /// </summary>
        private static bool SameStudent(CreatedStudentData? a, CreatedStudentData? b)
        {
            if (a == null || b == null)
                return a == null && b == null;

            return a.Id == b.Id &&
                a.Name == b.Name &&
                a.Pronunciation == b.Pronunciation;
        }

        /// <summary>
        /// Merges roster changes from both the local copy and the Firebase copy.
        /// Each student's text is attributed to the side that differs from the last known baseline, so
        /// renames and additions are not discarded merely because another student was added.
        /// A student that a side removed after the baseline is dropped.
        /// </summary>
        private static List<CreatedStudentData> MergeStudentChanges(
            List<CreatedStudentData>? baseline,
            List<CreatedStudentData>? local,
            List<CreatedStudentData>? cloud,
            bool preferLocal)
        {
            // A class may be empty. Deserialized legacy data can also omit either list;
            // both conditions must become a safe empty roster rather than a null dereference.
            Dictionary<int, CreatedStudentData> baseById = (baseline ?? new List<CreatedStudentData>())
                .GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First());
            // Duplicate student ids on any side keep their first occurrence.
            Dictionary<int, CreatedStudentData> localById = (local ?? new List<CreatedStudentData>())
                .GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First());
            Dictionary<int, CreatedStudentData> cloudById = (cloud ?? new List<CreatedStudentData>())
                .GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // Cloud ids come first, then ids only present locally, so the merged roster follows
            // cloud order with local additions at the end.
            List<int> orderedIds = cloudById.Keys.Union(localById.Keys).ToList();
            List<CreatedStudentData> merged = new List<CreatedStudentData>();

            foreach (int id in orderedIds)
            {
                baseById.TryGetValue(id, out CreatedStudentData? originalStudent);
                localById.TryGetValue(id, out CreatedStudentData? localStudent);
                cloudById.TryGetValue(id, out CreatedStudentData? cloudStudent);

                // A student in the baseline that is missing on one side was removed there after
                // the baseline. Since SameStudent returns false for a missing student, each flag
                // is true exactly where a side lacks the student or changed it; only the missing
                // case drops the student.
                if (originalStudent != null)
                {
                    bool localDeleted = !SameStudent(originalStudent, localStudent);
                    bool cloudDeleted = !SameStudent(originalStudent, cloudStudent);

                    // Propagate the real Firebase deletion. Do not resurrect a stale baseline.
                    if ((localStudent == null && localDeleted) || (cloudStudent == null && cloudDeleted))
                        continue;
                }

                // Only present in the baseline; both sides removed it.
                if (localStudent == null && cloudStudent == null)
                    continue;

                // A student on only one side is kept as is: a new addition, or a student the
                // baseline never saw.
                if (localStudent == null)
                {
                    merged.Add(cloudStudent!);
                    continue;
                }
                if (cloudStudent == null)
                {
                    merged.Add(localStudent);
                    continue;
                }

                // Present on both sides: each text field is resolved on its own, so one side's
                // name change and the other's pronunciation change can both survive.
                merged.Add(new CreatedStudentData
                {
                    Id = id,
                    Name = PreferLocalText(originalStudent?.Name, localStudent.Name, cloudStudent.Name,
                        originalStudent != null),
                    Pronunciation = PreferLocalText(originalStudent?.Pronunciation, localStudent.Pronunciation,
                        cloudStudent.Pronunciation, originalStudent != null)
                });
            }

            return merged;

            // Takes the side that changed the text; on a real conflict the local text wins
            // only when preferLocal is set.
            string PreferLocalText(string? was, string? localText, string? cloudText, bool knownBefore)
            {
                // Null and empty text are treated the same from here on.
                localText ??= "";
                cloudText ??= "";

                if (localText == cloudText)
                    return localText;

                // With no baseline for this student the changed side cannot be known, so a
                // non-blank value beats a blank one. Example: local "Ann" and cloud "" gives
                // "Ann"; local "Ann" and cloud "Anna" falls to preferLocal.
                if (!knownBefore)
                {
                    // No baseline for this student: a value beats an empty text.
                    bool localIsEmpty = string.IsNullOrWhiteSpace(localText);
                    bool cloudIsEmpty = string.IsNullOrWhiteSpace(cloudText);
                    if (cloudIsEmpty && !localIsEmpty)
                        return localText;
                    if (localIsEmpty && !cloudIsEmpty)
                        return cloudText;
                    return preferLocal ? localText : cloudText;
                }

                // Three-way merge against the baseline text. Example: baseline "Ann", local
                // "Anne", cloud "Ann" gives "Anne"; if both changed, to "Anne" and "Annie",
                // preferLocal decides.
                was ??= "";
                bool localChanged = localText != was;
                bool cloudChanged = cloudText != was;
                if (localChanged && !cloudChanged) return localText;
                if (!localChanged && cloudChanged) return cloudText;
                return preferLocal ? localText : cloudText;
            }
        }

        /// <summary>
        /// Snapshots a live class into its storage form. With forceCloudClass the copy is always
        /// marked shared. Unwanted pairs are stored as student ids, and behavior and hall pass data
        /// are copied so the snapshot shares no objects with the live class.
        /// </summary>
        private static CreatedClassesData ConvertClassToData(CreatedClasses cls, bool forceCloudClass)
        {
            EnsureClassStorage(cls);
            return new CreatedClassesData
            {
                ClassName = cls.ClassName,
                Id = cls.Id,
                IsCurrentlySelectedClass = cls.IsCurrentlySelectedClass,
                IsLocal = !forceCloudClass && cls.IsLocal,
                IsDeleted = cls.IsDeleted,
                LastModified = cls.LastModified,
                Students = cls.Students.Select(student => new CreatedStudentData
                {
                    Id = student.Id,
                    Name = student.Name,
                    Pronunciation = student.Pronunciation
                }).ToList(),
                UnwantedPairs = cls.UnwantedPairs.Select(pair => new UnwantedPairData
                {
                    GroupName = pair.GroupName,
                    StudentIds = pair.Students.Select(student => student.Id).ToList()
                }).ToList(),
                BehaviorState = CloneBehaviorState(cls.BehaviorState),
                BehaviorHistory = cls.BehaviorHistory.Select(CloneBehaviorRecord).ToList(),
                HallPassHistory = cls.HallPassHistory.Select(CloneHallPassRecord).ToList()
            };
        }

        /// <summary>
        /// Rebuilds the live classes from stored data, replacing everything held before. Deleted
        /// classes go to _deletedCache so they are still saved; the rest become live. If the
        /// behavior migration changed any class, the result is saved and pushed at once.
        /// </summary>
        private static void HydrateFromData(List<CreatedClassesData> source)
        {
            ClassesList.Clear();
            _deletedCache.Clear();
            _classBeingEditedId = null;

            if (source == null || !source.Any())
                return;

            foreach (var data in source)
            {
                CreatedClasses cls = new CreatedClasses(data.ClassName, data.Id)
                {
                    IsCurrentlySelectedClass = data.IsCurrentlySelectedClass,
                    IsLocal = data.IsLocal,
                    IsDeleted = data.IsDeleted,
                    LastModified = data.LastModified,
                    BehaviorState = CloneBehaviorState(data.BehaviorState),
                    BehaviorHistory = (data.BehaviorHistory ?? new List<DailyBehaviorRecordData>())
                        .Select(CloneBehaviorRecord)
                        .ToList(),
                    HallPassHistory = (data.HallPassHistory ?? new List<HallPassHistoryRecordData>())
                        .Select(CloneHallPassRecord)
                        .ToList()
                };

                // Students are created before unwanted pairs, because pairs are rebuilt by looking
                // the students up by id.
                foreach (var sd in data.Students ?? new List<CreatedStudentData>())
                    cls.Students.Add(new CreatedStudent(sd.Name, sd.Pronunciation, sd.Id, cls));

                foreach (var pd in data.UnwantedPairs ?? new List<UnwantedPairData>())
                {
                    var pair = new UnwantedPair(pd.GroupName);
                    foreach (int studentId in pd.StudentIds ?? new List<int>())
                    {
                        var st = cls.Students.FirstOrDefault(s => s.Id == studentId);
                        // Ids that match no student in the roster are dropped from the pair.
                        if (st != null) pair.Students.Add(st);
                    }
                    cls.UnwantedPairs.Add(pair);
                }

                EnsureClassStorage(cls);

                if (cls.IsDeleted)
                    _deletedCache.Add(cls);
                else
                    ClassesList.Add(cls);
            }

            NextClassId = ClassesList.Any() ? ClassesList.Max(c => c.Id) + 1 : 1;
            if (MigrateOldBehaviorStorage())
                SaveClasses(pushToCloud: true);
        }

        /// <summary>
        /// Copies behavior counters; a null source yields a copy of a new ClassBehaviorStateData
        /// built with that type's own defaults, not CreateDefaultBehaviorState.
        /// </summary>
        private static ClassBehaviorStateData CloneBehaviorState(ClassBehaviorStateData? source)
        {
            source ??= new ClassBehaviorStateData();
            return new ClassBehaviorStateData
            {
                IsInitialized = source.IsInitialized,
                GoodTallies = source.GoodTallies,
                BadTallies = source.BadTallies,
                CurrentHearts = source.CurrentHearts,
                TimeLostSeconds = source.TimeLostSeconds,
                NoiseMarks = source.NoiseMarks
            };
        }

        /// <summary>
        /// The date is truncated to midnight so daily lookups by Date.Date find one record per day.
        /// </summary>
        private static DailyBehaviorRecordData CloneBehaviorRecord(DailyBehaviorRecordData source)
        {
            return new DailyBehaviorRecordData
            {
                Date = source.Date.Date,
                GoodTalliesAdded = source.GoodTalliesAdded,
                BadTalliesAdded = source.BadTalliesAdded,
                HeartsLost = source.HeartsLost,
                TimeLostSeconds = source.TimeLostSeconds,
                NoiseMarksAdded = source.NoiseMarksAdded
            };
        }

        private static HallPassHistoryRecordData CloneHallPassRecord(HallPassHistoryRecordData source)
        {
            return new HallPassHistoryRecordData
            {
                Id = source.Id,
                StudentId = source.StudentId,
                StudentName = source.StudentName,
                PassType = source.PassType,
                StartedUtc = source.StartedUtc,
                ReturnedUtc = source.ReturnedUtc
            };
        }

        /// <summary>
        /// The heart ceiling is the Amount setting plus one; an Amount of 4 gives a maximum of 5.
        /// It is read each call, so a settings change applies to the next clamp or reset.
        /// </summary>
        private static int GetConfiguredHeartMaximum()
        {
            return (int)Models.Tool_Settings.HeartsSettings.Amount + 1;
        }

        /// <summary>
        /// Fresh state for a class with no stored behavior: already initialized, zero counters and
        /// full hearts.
        /// </summary>
        private static ClassBehaviorStateData CreateDefaultBehaviorState()
        {
            return new ClassBehaviorStateData
            {
                IsInitialized = true,
                GoodTallies = 0,
                BadTallies = 0,
                CurrentHearts = GetConfiguredHeartMaximum(),
                TimeLostSeconds = 0,
                NoiseMarks = 0
            };
        }

        // Returned when no class is selected. Keeping a shared stopped state prevents
        // a clock firing in that narrow window from touching the next class.
        private static ClassBehaviorStateData GetNoClassBehaviorState()
        {
            // Negative hearts are refilled to the current maximum, otherwise the shared state is
            // returned unchanged.
            NoClassBehaviorState.IsInitialized = true;
            if (NoClassBehaviorState.CurrentHearts < 0)
                NoClassBehaviorState.CurrentHearts = GetConfiguredHeartMaximum();
            return NoClassBehaviorState;
        }

        /// <summary>
        /// Returns the selected class's behavior state with storage ensured, or the shared no-class
        /// state; selectedClass is null in that case, which the callers use to skip history and
        /// modification tracking.
        /// </summary>
        private static ClassBehaviorStateData GetActiveBehaviorState(out CreatedClasses? selectedClass)
        {
            selectedClass = GetSelectedClass();
            if (selectedClass == null)
                return GetNoClassBehaviorState();

            EnsureClassStorage(selectedClass);

            return selectedClass.BehaviorState;
        }

        /// <summary>
        /// Fills missing behavior state and history lists so callers can use them without null
        /// checks. A negative heart count is only repaired on initialized state, leaving
        /// uninitialized state for MigrateOldBehaviorStorage.
        /// </summary>
        private static void EnsureClassStorage(CreatedClasses cls)
        {
            cls.BehaviorState ??= CreateDefaultBehaviorState();
            cls.BehaviorHistory ??= new List<DailyBehaviorRecordData>();
            cls.HallPassHistory ??= new List<HallPassHistoryRecordData>();
            if (cls.BehaviorState.CurrentHearts < 0 && cls.BehaviorState.IsInitialized)
                cls.BehaviorState.CurrentHearts = GetConfiguredHeartMaximum();
        }

        // One-time migration from the old global behavior fields: every class whose behavior
        // state is not yet initialized gets a fresh state, and only the selected class takes
        // over the old global values.
        private static bool MigrateOldBehaviorStorage()
        {
            // Deleted classes are migrated too, so their uploaded copies carry initialized state.
            var allClasses = ClassesList.Concat(_deletedCache).ToList();
            if (allClasses.Count == 0)
                return false;

            CreatedClasses? selectedClass = GetSelectedClass() ?? ClassesList.FirstOrDefault();
            bool changed = false;

            // Makes the first class selected when none is, so the old global values land on one
            // class.
            if (selectedClass != null && !ClassesList.Any(c => c.IsCurrentlySelectedClass))
                selectedClass.IsCurrentlySelectedClass = true;

            foreach (var cls in allClasses)
            {
                EnsureClassStorage(cls);
                // Already-initialized classes keep their values; only uninitialized ones are
                // rebuilt.
                if (cls.BehaviorState.IsInitialized) continue;

                // The selected class keeps the old global values; every other class starts blank.
                bool wasBasis = selectedClass != null && cls.Id == selectedClass.Id;
                cls.BehaviorState = new ClassBehaviorStateData
                {
                    IsInitialized = true,
                    GoodTallies = wasBasis ? Math.Max(0, UserLocalData.TalliesSettings.CurrentGoodTallies) : 0,
                    BadTallies = wasBasis ? Math.Max(0, UserLocalData.TalliesSettings.CurrentBadTallies) : 0,
                    CurrentHearts = GetConfiguredHeartMaximum(),
                    TimeLostSeconds = wasBasis ? Math.Max(0, UserLocalData.TimeLostSettings.CurrentTimeLost) : 0,
                    NoiseMarks = wasBasis ? Math.Max(0, UserLocalData.NoiseMeterSettings.CurrentNoiseMarks) : 0
                };
                // The bumped LastModified makes the migrated copy win the class-field merge on the
                // next upload.
                cls.LastModified = DateTime.UtcNow;
                changed = true;
            }

            return changed;
        }

        // ================================================================
        // MERGE
        // ================================================================
        public static List<CreatedClassesData> MergeClassLists(
            List<CreatedClassesData> local,
            List<CreatedClassesData> cloud)
        {
            // Merges a freshly loaded local list with the cloud list. Classes with IsLocal set are
            // kept as local copies, shared classes go through MergeForCloudSave, and selection
            // always comes from the local copy because it is a per-device choice.
            if (local == null) local = new List<CreatedClassesData>();
            if (cloud == null) cloud = new List<CreatedClassesData>();

            var localOnly = local.Where(c => c.IsLocal).ToList();

            // Shared classes use the same baseline-aware merge as cloud saves, so students
            // added/renamed on different devices or roles are coalesced instead of last-save
            // overwriting neighbouring roster changes.
            var merged = MergeForCloudSave(
                CloneClassDataList(local.Where(c => !c.IsLocal).ToList()),
                CloneClassDataList(cloud),
                _lastObservedCloudClasses);

            // A class only known to the cloud keeps the selection flag the cloud copy carried.
            foreach (var c in merged)
            {
                var localMatch = local.FirstOrDefault(x => x.Id == c.Id);
                if (localMatch != null)
                    c.IsCurrentlySelectedClass = localMatch.IsCurrentlySelectedClass;
            }

            // Local-only classes come first; a shared class whose id matches a local-only one is
            // dropped so each id appears once.
            return localOnly.Concat(merged.Where(c => !localOnly.Any(l => l.Id == c.Id))).ToList();
        }

        /// <summary>
        /// Immediately writes the logged-in manager's current class values up to Firebase.
        /// Use this for deliberate behaviour actions (adding/using tallies, hearts,
        /// timers, time lost, noise, clearing a tally or resetting a class) rather than
        /// waiting for a stale initial cloud document to be replaced.
        /// </summary>
        public static void PushCurrentClassChangesToCloud()
        {
            // Nothing happens when no class is selected.
            CreatedClasses? cls = GetSelectedClass();
            if (cls == null)
                return;

            // A fresh LastModified makes this device's class fields win the newer-copy check in
            // the upload merge.
            cls.LastModified = DateTime.UtcNow;
            SaveClasses(true);
        }

        /// <summary>
        /// The getters below read the selected class's counters, or the shared no-class state when
        /// none is selected.
        /// </summary>
        public static int GetCurrentGoodTallies()
        {
            return GetActiveBehaviorState(out _).GoodTallies;
        }

        public static int GetCurrentBadTallies()
        {
            return GetActiveBehaviorState(out _).BadTallies;
        }

        public static int GetCurrentHearts()
        {
            return GetActiveBehaviorState(out _).CurrentHearts;
        }

        public static int GetCurrentTimeLostSeconds()
        {
            return GetActiveBehaviorState(out _).TimeLostSeconds;
        }

        public static int GetCurrentNoiseMarks()
        {
            return GetActiveBehaviorState(out _).NoiseMarks;
        }

        /// <summary>
        /// Finds today's record by calendar date or appends a new empty one; at most one record per
        /// date is created here.
        /// </summary>
        private static DailyBehaviorRecordData GetOrCreateDailyBehaviorRecord(CreatedClasses cls, DateTime localDate)
        {
            EnsureClassStorage(cls);

            DateTime dateKey = localDate.Date;
            DailyBehaviorRecordData? record = cls.BehaviorHistory.FirstOrDefault(item => item.Date.Date == dateKey);
            if (record != null)
                return record;

            record = new DailyBehaviorRecordData
            {
                Date = dateKey
            };
            cls.BehaviorHistory.Add(record);
            return record;
        }

        /// <summary>
        /// Same lookup without creating a record; null when none exists for that date.
        /// </summary>
        private static DailyBehaviorRecordData? GetDailyBehaviorRecord(CreatedClasses cls, DateTime localDate)
        {
            EnsureClassStorage(cls);

            DateTime dateKey = localDate.Date;
            return cls.BehaviorHistory.FirstOrDefault(item => item.Date.Date == dateKey);
        }

        /// <summary>
        /// Drops a daily record once every counter is zero or below, so corrections that undo a day
        /// leave no empty entries.
        /// </summary>
        private static void RemoveDailyRecordIfEmpty(CreatedClasses cls, DailyBehaviorRecordData? record)
        {
            if (record == null) return;

            if (record.GoodTalliesAdded <= 0 &&
                record.BadTalliesAdded <= 0 &&
                record.HeartsLost <= 0 &&
                record.TimeLostSeconds <= 0 &&
                record.NoiseMarksAdded <= 0)
            {
                cls.BehaviorHistory.Remove(record);
            }
        }

        /// <summary>
        /// Adds to the selected class's good tallies and today's record. Non-positive amounts are
        /// rejected with false; true means the counter changed, even when no class is selected and
        /// only the shared state moved.
        /// </summary>
        public static bool RecordGoodTally(int amount = 1)
        {
            if (amount <= 0)
                return false;

            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            state.GoodTallies += amount;
            if (selectedClass == null)
                return true;

            DailyBehaviorRecordData dailyRecord = GetOrCreateDailyBehaviorRecord(selectedClass, DateTime.Today);
            dailyRecord.GoodTalliesAdded += amount;
            selectedClass.MarkModified();
            return true;
        }

        /// <summary>
        /// Removes at most the current count and subtracts the same amount from today's record.
        /// Example: 2 tallies and amount 5 removes 2, leaving 0; with 0 tallies it returns false.
        /// </summary>
        public static bool CorrectGoodTally(int amount = 1)
        {
            if (amount <= 0) return false;

            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            int removable = Math.Min(amount, state.GoodTallies);
            if (removable <= 0) return false;

            state.GoodTallies -= removable;
            if (selectedClass == null) return true;

            DailyBehaviorRecordData? dailyRecord = GetDailyBehaviorRecord(selectedClass, DateTime.Today);
            if (dailyRecord != null)
            {
                // Today's added count is floored at zero, since the removed tallies may have been
                // earned on an earlier day.
                dailyRecord.GoodTalliesAdded = Math.Max(0, dailyRecord.GoodTalliesAdded - removable);
                RemoveDailyRecordIfEmpty(selectedClass, dailyRecord);
            }

            selectedClass.MarkModified();
            return true;
        }

        /// <summary>
        /// Clears the counter without touching history, so daily summaries still show the tallies
        /// that were earned.
        /// </summary>
        public static void ResetCurrentGoodTallies()
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            if (state.GoodTallies == 0)
                return;

            state.GoodTallies = 0;
            selectedClass?.MarkModified();
        }

        /// <summary>
        /// Same as RecordGoodTally for bad tallies.
        /// </summary>
        public static bool RecordBadTally(int amount = 1)
        {
            if (amount <= 0)
                return false;

            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            state.BadTallies += amount;
            if (selectedClass == null)
                return true;

            DailyBehaviorRecordData dailyRecord = GetOrCreateDailyBehaviorRecord(selectedClass, DateTime.Today);
            dailyRecord.BadTalliesAdded += amount;
            selectedClass.MarkModified();
            return true;
        }

        /// <summary>
        /// Same as CorrectGoodTally for bad tallies, including trimming today's record and dropping
        /// it once empty.
        /// </summary>
        public static bool CorrectBadTally(int amount = 1)
        {
            if (amount <= 0) return false;

            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            int removable = Math.Min(amount, state.BadTallies);
            if (removable <= 0) return false;

            state.BadTallies -= removable;
            if (selectedClass == null) return true;

            DailyBehaviorRecordData? dailyRecord = GetDailyBehaviorRecord(selectedClass, DateTime.Today);
            if (dailyRecord != null)
            {
                dailyRecord.BadTalliesAdded = Math.Max(0, dailyRecord.BadTalliesAdded - removable);
                RemoveDailyRecordIfEmpty(selectedClass, dailyRecord);
            }

            selectedClass.MarkModified();
            return true;
        }

        /// <summary>
        /// Clears bad tallies without touching history.
        /// </summary>
        public static void ResetCurrentBadTallies()
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            if (state.BadTallies == 0)
                return;

            state.BadTallies = 0;
            selectedClass?.MarkModified();
        }

        /// <summary>
        /// Removes one heart and logs it for today; returns false when none are left.
        /// </summary>
        public static bool RecordHeartLost()
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            if (state.CurrentHearts <= 0)
                return false;

            state.CurrentHearts--;

            if (selectedClass == null)
                return true;

            DailyBehaviorRecordData dailyRecord = GetOrCreateDailyBehaviorRecord(selectedClass, DateTime.Today);
            dailyRecord.HeartsLost++;
            selectedClass.MarkModified();
            return true;
        }

        /// <summary>
        /// Adds one heart up to the configured maximum; regaining hearts is not logged in history.
        /// </summary>
        public static bool ReplenishOneHeart()
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            int heartMaximum = GetConfiguredHeartMaximum();
            if (state.CurrentHearts >= heartMaximum)
                return false;

            state.CurrentHearts++;
            selectedClass?.MarkModified();
            return true;
        }

        /// <summary>
        /// Refills hearts to the maximum without logging.
        /// </summary>
        public static void ResetCurrentHearts()
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            int heartMaximum = GetConfiguredHeartMaximum();
            if (state.CurrentHearts == heartMaximum)
                return;

            state.CurrentHearts = heartMaximum;
            selectedClass?.MarkModified();
        }

        /// <summary>
        /// Adds seconds to both the counter and today's record. The push flag defaults to false and
        /// is passed on to MarkModified.
        /// </summary>
        public static bool RecordTimeLostSeconds(int seconds, bool pushToCloud = false)
        {
            if (seconds <= 0)
                return false;

            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            state.TimeLostSeconds += seconds;
            if (selectedClass == null)
                return true;

            DailyBehaviorRecordData dailyRecord = GetOrCreateDailyBehaviorRecord(selectedClass, DateTime.Today);
            dailyRecord.TimeLostSeconds += seconds;
            selectedClass.MarkModified(pushToCloud);
            return true;
        }

        /// <summary>
        /// Sets the counter directly, clamped at zero, without writing history; the push flag
        /// defaults to true here, unlike RecordTimeLostSeconds.
        /// </summary>
        public static void SetCurrentTimeLostSeconds(int seconds, bool pushToCloud = true)
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            int clampedValue = Math.Max(0, seconds);
            if (state.TimeLostSeconds == clampedValue)
                return;

            state.TimeLostSeconds = clampedValue;
            selectedClass?.MarkModified(pushToCloud);
        }

        /// <summary>
        /// Same as RecordGoodTally for noise marks.
        /// </summary>
        public static bool RecordNoiseMark(int amount = 1)
        {
            if (amount <= 0)
                return false;

            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            state.NoiseMarks += amount;
            if (selectedClass == null)
                return true;

            DailyBehaviorRecordData dailyRecord = GetOrCreateDailyBehaviorRecord(selectedClass, DateTime.Today);
            dailyRecord.NoiseMarksAdded += amount;
            selectedClass.MarkModified();
            return true;
        }

        /// <summary>
        /// Clears noise marks without touching history.
        /// </summary>
        public static void ResetCurrentNoiseMarks()
        {
            ClassBehaviorStateData state = GetActiveBehaviorState(out CreatedClasses? selectedClass);
            if (state.NoiseMarks == 0)
                return;

            state.NoiseMarks = 0;
            selectedClass?.MarkModified();
        }

        // ---------------------------------------------------------------
        // Hall pass history: store exact UTC start/return times per class and student.
        // UI code can filter these records by Today/Yesterday/Last 7 Days/etc. in local time.
        // ---------------------------------------------------------------
        public static Guid StartHallPassHistory(Guid recordId, int classId, int studentId, string studentName, string passType, DateTime startedUtc)
        {
            // Opens a hall pass record and returns its id, or Guid.Empty if the class is unknown.
            // Passing an existing record id returns that record unchanged, so repeated starts for
            // the same trip do not duplicate it.
            CreatedClasses? cls = GetClassById(classId);
            if (cls == null)
                return Guid.Empty;

            EnsureClassStorage(cls);
            if (recordId == Guid.Empty)
                recordId = Guid.NewGuid();

            HallPassHistoryRecordData? existing = cls.HallPassHistory.FirstOrDefault(record => record.Id == recordId);
            if (existing != null)
                return existing.Id;

            // Any non-UTC kind is converted with ToUniversalTime, which treats an Unspecified
            // value as local time; NormalizeHallPassUtc instead relabels Unspecified values as
            // UTC.
            if (startedUtc.Kind != DateTimeKind.Utc)
                startedUtc = startedUtc.ToUniversalTime();

            cls.HallPassHistory.Add(new HallPassHistoryRecordData
            {
                Id = recordId,
                StudentId = studentId,
                StudentName = studentName ?? "",
                PassType = string.IsNullOrWhiteSpace(passType) ? "Other" : passType,
                StartedUtc = startedUtc,
                ReturnedUtc = null
            });
            cls.MarkModified();
            return recordId;
        }

        // Finalizes the trip with the given record id, clamping the return between the
        // start and the configured maximum duration. Returns false if no such trip exists.
        public static bool CompleteHallPassHistory(int classId, Guid recordId, DateTime returnedUtc)
        {
            // If the record already has a return time, the argument is ignored and only the stored
            // return is re-clamped, marking the class modified only if clamping changed it.
            // Example with a 15-minute maximum: start 10:00 UTC and return 10:40 is stored as
            // 10:15; a return of 09:55 becomes 10:00.
            CreatedClasses? cls = GetClassById(classId);
            if (cls == null)
                return false;

            EnsureClassStorage(cls);
            HallPassHistoryRecordData? record = cls.HallPassHistory.FirstOrDefault(item => item.Id == recordId);
            if (record == null)
                return false;

            // The stored start is normalized in place, so the comparisons below always run on UTC
            // values.
            record.StartedUtc = NormalizeHallPassUtc(record.StartedUtc);
            DateTime maximumReturn = record.StartedUtc.Add(Models.Tool_Settings.ScreenDisplaySettings.HallPassMaximumDuration);

            if (record.ReturnedUtc.HasValue)
            {
                DateTime existingReturn = NormalizeHallPassUtc(record.ReturnedUtc.Value);
                DateTime cappedReturn = existingReturn;
                if (cappedReturn < record.StartedUtc)
                    cappedReturn = record.StartedUtc;
                if (cappedReturn > maximumReturn)
                    cappedReturn = maximumReturn;

                if (cappedReturn != existingReturn)
                {
                    record.ReturnedUtc = cappedReturn;
                    cls.MarkModified();
                }
                return true;
            }

            returnedUtc = NormalizeHallPassUtc(returnedUtc);
            if (returnedUtc < record.StartedUtc)
                returnedUtc = record.StartedUtc;
            if (returnedUtc > maximumReturn)
                returnedUtc = maximumReturn;

            record.ReturnedUtc = returnedUtc;
            cls.MarkModified();
            return true;
        }

        // A trip beyond its configured maximum is complete, even if no hardware return
        // signal or manager action arrived. Expire every such pass and store the final
        // capped duration.
        public static int ExpireOverdueHallPasses(DateTime? currentUtc = null)
        {
            // Finalizes every active pass whose start plus the maximum duration is at or before
            // now, storing that capped end as the return. Works on a copy and writes the active
            // list back only when at least one pass expired. Returns how many expired.
            DateTime comparisonUtc = NormalizeHallPassUtc(currentUtc ?? DateTime.UtcNow);
            List<UserLocalData.ActiveHallPassData> activePasses =
                UserLocalData.ActiveHallPasses?.ToList() ?? new List<UserLocalData.ActiveHallPassData>();
            int expiredCount = 0;

            foreach (UserLocalData.ActiveHallPassData activePass in activePasses.ToList())
            {
                DateTime actualStart = NormalizeHallPassUtc(activePass.StartedUtc);
                DateTime cappedReturn = actualStart.Add(Models.Tool_Settings.ScreenDisplaySettings.HallPassMaximumDuration);
                if (comparisonUtc < cappedReturn)
                    continue;

                // The result is not checked, so a pass whose class or record is gone is still
                // removed from the active list.
                CompleteHallPassHistory(activePass.ClassId, activePass.Id, cappedReturn);

                activePasses.Remove(activePass);
                expiredCount++;
            }

            if (expiredCount > 0)
                UserLocalData.ActiveHallPasses = activePasses;

            return expiredCount;
        }

        /// <summary>
        /// Deletes the record outright, so the trip leaves counts and durations entirely; false if
        /// the class or record is unknown.
        /// </summary>
        public static bool CancelHallPassHistory(int classId, Guid recordId)
        {
            CreatedClasses? cls = GetClassById(classId);
            if (cls == null)
                return false;

            EnsureClassStorage(cls);
            HallPassHistoryRecordData? record = cls.HallPassHistory.FirstOrDefault(item => item.Id == recordId);
            if (record == null)
                return false;

            cls.HallPassHistory.Remove(record);
            cls.MarkModified();
            return true;
        }

        /// <summary>
        /// Maps a range to local calendar days with an exclusive end. Today is [D, D+1), Yesterday
        /// is [D-1, D), Last7Days is [D-6, D+1), seven days counting today, and Last30Days is
        /// [D-29, D+1); AllTime has no bounds. Unknown values behave as Today.
        /// </summary>
        private static (DateTime? StartDate, DateTime? EndDateExclusive) GetHistoryDateBounds(HistoryRange range, DateTime localNow)
        {
            DateTime today = localNow.Date;

            return range switch
            {
                HistoryRange.Today => (today, today.AddDays(1)),
                HistoryRange.Yesterday => (today.AddDays(-1), today),
                HistoryRange.Last7Days => (today.AddDays(-6), today.AddDays(1)),
                HistoryRange.Last30Days => (today.AddDays(-29), today.AddDays(1)),
                HistoryRange.AllTime => (null, null),
                _ => (today, today.AddDays(1))
            };
        }

        /// <summary>
        /// Compares dates only, so any time on the start day counts and any time on the end day
        /// does not; a null bound is not checked.
        /// </summary>
        private static bool LocalDateFallsInRange(DateTime localDate, DateTime? startDate, DateTime? endDateExclusive)
        {
            DateTime comparableDate = localDate.Date;

            if (startDate.HasValue && comparableDate < startDate.Value.Date)
                return false;

            if (endDateExclusive.HasValue && comparableDate >= endDateExclusive.Value.Date)
                return false;

            return true;
        }

        /// <summary>
        /// Totals of the daily counters over a range.
        /// </summary>
        public sealed class BehaviorHistorySummary
        {
            public int GoodTallies { get; set; }
            public int BadTallies { get; set; }
            public int HeartsLost { get; set; }
            public int TimeLostSeconds { get; set; }
            public int NoiseMarks { get; set; }
        }

        /// <summary>
        /// Trip count and summed duration for one student over a range.
        /// </summary>
        public sealed class HallPassHistorySummary
        {
            public int TripCount { get; set; }
            public TimeSpan TotalDuration { get; set; }
        }

        /// <summary>
        /// Date ranges understood by GetHistoryDateBounds.
        /// </summary>
        public enum HistoryRange
        {
            Today,
            Yesterday,
            Last7Days,
            Last30Days,
            AllTime
        }

        /// <summary>
        /// Sums the daily records in range, so resets of the live counters do not lower it. An
        /// unknown class gives all zeros.
        /// </summary>
        public static BehaviorHistorySummary GetBehaviorHistorySummary(int classId, HistoryRange range, DateTime? localNow = null)
        {
            CreatedClasses? cls = GetClassById(classId);
            if (cls == null)
                return new BehaviorHistorySummary();

            EnsureClassStorage(cls);

            (DateTime? startDate, DateTime? endDateExclusive) = GetHistoryDateBounds(range, localNow ?? DateTime.Now);
            List<DailyBehaviorRecordData> matchingRecords = cls.BehaviorHistory
                .Where(record => LocalDateFallsInRange(record.Date, startDate, endDateExclusive))
                .ToList();

            return new BehaviorHistorySummary
            {
                GoodTallies = matchingRecords.Sum(record => record.GoodTalliesAdded),
                BadTallies = matchingRecords.Sum(record => record.BadTalliesAdded),
                HeartsLost = matchingRecords.Sum(record => record.HeartsLost),
                TimeLostSeconds = matchingRecords.Sum(record => record.TimeLostSeconds),
                NoiseMarks = matchingRecords.Sum(record => record.NoiseMarksAdded)
            };
        }

        // Useful for a student-specific hall pass report: HistoryRange can still be Today,
        // Yesterday, Last 7 Days, Last 30 Days, or All Time. Records still missing a
        // return time are counted up to the current time, capped at the maximum duration.
        public static HallPassHistorySummary GetHallPassHistorySummary(int classId, int studentId, HistoryRange range, DateTime? localNow = null, DateTime? currentUtc = null)
        {
            CreatedClasses? cls = GetClassById(classId);
            if (cls == null)
                return new HallPassHistorySummary();

            EnsureClassStorage(cls);

            // The range uses local dates while open trips are measured against UTC now; both can
            // be supplied for tests or a fixed report time.
            DateTime now = localNow ?? DateTime.Now;
            DateTime nowUtc = currentUtc ?? DateTime.UtcNow;
            (DateTime? startDate, DateTime? endDateExclusive) = GetHistoryDateBounds(range, now);
            // A trip is matched by the local date of its start, so a trip that returns after
            // midnight counts on the day it began.
            List<HallPassHistoryRecordData> matchingRecords = cls.HallPassHistory
                .Where(record => record.StudentId == studentId)
                .Where(record => LocalDateFallsInRange(
                    record.StartedUtc.ToLocalTime(),
                    startDate,
                    endDateExclusive))
                .ToList();

            TimeSpan totalDuration = TimeSpan.Zero;
            // Each trip lasts from its start until its return, or until now if still open, capped
            // at the maximum. Example with a 15-minute maximum: an open trip started at 10:00
            // counts 7 minutes at 10:07 and 15 minutes at 10:30.
            foreach (HallPassHistoryRecordData record in matchingRecords)
            {
                DateTime actualStart = NormalizeHallPassUtc(record.StartedUtc);
                DateTime effectiveEnd = record.ReturnedUtc != null
                    ? NormalizeHallPassUtc(record.ReturnedUtc.Value)
                    : nowUtc;
                DateTime maximumReturn = actualStart.Add(Models.Tool_Settings.ScreenDisplaySettings.HallPassMaximumDuration);

                if (effectiveEnd > maximumReturn)
                    effectiveEnd = maximumReturn;

                // A return stored before its start would give a negative span, so such trips add
                // nothing to the duration but are still counted.
                if (effectiveEnd >= actualStart)
                    totalDuration += effectiveEnd - actualStart;
            }

            return new HallPassHistorySummary
            {
                TripCount = matchingRecords.Count,
                TotalDuration = totalDuration
            };
        }

        public static List<HallPassHistoryRecordData> GetHallPassesAtLocalDateTime(int classId, DateTime localDateTime)
        {
            CreatedClasses? cls = GetClassById(classId);
            if (cls == null)
                return new List<HallPassHistoryRecordData>();

            EnsureClassStorage(cls);

            // An Unspecified input is taken as local time before converting to UTC.
            DateTime localKind = localDateTime.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(localDateTime, DateTimeKind.Local)
                : localDateTime;
            DateTime requestedUtc = localKind.ToUniversalTime();

            return cls.HallPassHistory
                .Where(record =>
                {
                    DateTime actualStart = NormalizeHallPassUtc(record.StartedUtc);
                    DateTime maximumReturn = actualStart.Add(Models.Tool_Settings.ScreenDisplaySettings.HallPassMaximumDuration);
                    // An open trip is treated as lasting its full maximum duration.
                    DateTime effectiveReturn = record.ReturnedUtc.HasValue
                        ? NormalizeHallPassUtc(record.ReturnedUtc.Value)
                        : maximumReturn;

                    if (effectiveReturn > maximumReturn)
                        effectiveReturn = maximumReturn;
                    if (effectiveReturn < actualStart)
                        effectiveReturn = actualStart;

                    // Half-open interval: a trip counts from its start up to, but not at, its
                    // return moment.
                    return actualStart <= requestedUtc && effectiveReturn > requestedUtc;
                })
                .OrderBy(record => NormalizeHallPassUtc(record.StartedUtc))
                .Select(CloneHallPassRecord)
                .ToList();
        }

        // Returns all passes for a displayed class day, including late returns whose leave
        // happened on that day. Callers can safely edit the returned clones, whose return
        // times are clamped between the leave and the maximum duration.
        public static List<HallPassHistoryRecordData> GetHallPassRecordsForLocalDate(int classId, DateTime localDate)
        {
            CreatedClasses? cls = GetClassById(classId);
            if (cls == null)
                return new List<HallPassHistoryRecordData>();

            EnsureClassStorage(cls);
            DateTime requestedDate = localDate.Date;

            return cls.HallPassHistory
                .Where(record =>
                {
                    DateTime actualStart = NormalizeHallPassUtc(record.StartedUtc);
                    return actualStart.ToLocalTime().Date == requestedDate;
                })
                .OrderBy(record => NormalizeHallPassUtc(record.StartedUtc))
                .Select(record =>
                {
                    // Clamping only touches the copy; stored records keep their values, and open
                    // trips keep a null return.
                    HallPassHistoryRecordData clone = CloneHallPassRecord(record);
                    clone.StartedUtc = NormalizeHallPassUtc(clone.StartedUtc);
                    if (clone.ReturnedUtc.HasValue)
                    {
                        DateTime returned = NormalizeHallPassUtc(clone.ReturnedUtc.Value);
                        DateTime maximumReturn = clone.StartedUtc.Add(Models.Tool_Settings.ScreenDisplaySettings.HallPassMaximumDuration);
                        if (returned < clone.StartedUtc)
                            returned = clone.StartedUtc;
                        if (returned > maximumReturn)
                            returned = maximumReturn;
                        clone.ReturnedUtc = returned;
                    }
                    return clone;
                })
                .ToList();
        }

        /// <summary>
        /// Counts one student's trips that started on the given local date; a blank pass type
        /// counts every type, otherwise the match ignores case.
        /// </summary>
        public static int GetHallPassCountForLocalDate(int classId, int studentId, DateTime localDate, string? passType = null)
        {
            CreatedClasses? cls = GetClassById(classId);
            if (cls == null)
                return 0;

            EnsureClassStorage(cls);
            DateTime localDateKey = localDate.Date;

            return cls.HallPassHistory.Count(record =>
                record.StudentId == studentId &&
                record.StartedUtc.ToLocalTime().Date == localDateKey &&
                (string.IsNullOrWhiteSpace(passType) ||
                 record.PassType.Equals(passType, StringComparison.OrdinalIgnoreCase)));
        }

        // ---------------------------------------------------------------
        // Auto class switching from routines
        // ---------------------------------------------------------------
        /// <summary>
        /// Finds the most recent weekly routine (looking back up to a week, including today) whose
        /// scheduled time has passed and selects its target class if it differs from the current one.
        /// This keeps switching correct even when the app starts after a routine's minute.
        /// </summary>
        public static async Task ApplyClassFromRoutinesNow()
        {
            // Skip while automatic switching is paused.
            if (RoutinesManager.IsAutoSwitchPaused)
                return;

            try
            {
                // One DateTime.Now is used for every comparison so all candidates are judged
                // against the same moment.
                DateTime now = DateTime.Now;

                // Gather every scheduled class-switch occurrence for today, walk backwards up to
                // a week, and pick the most recent one that has already occurred.
                var candidates = new List<(DateTime Time, int ClassId, string Name)>();

                // Scans today and the seven days before, eight dates in all. Because the eighth is
                // the same weekday a week ago, a routine set only for today's weekday that has not
                // yet fired today still counts from last week.
                for (int daysBack = 0; daysBack <= 7; daysBack++)
                {
                    DateTime targetDate = now.Date.AddDays(-daysBack);
                    DayOfWeek dayOfWeek = targetDate.DayOfWeek;
                    bool isToday = daysBack == 0;
                    // The current rotation day is only matched against today; earlier dates are
                    // matched by weekday alone.
                    int customDayToUse = RoutinesManager.CurrentRotationDay; // best approximation for custom days

                    foreach (var r in RoutinesManager.RoutineList)
                    {
                        if (r.ChangeClassTo == null && !r.ChangeClassToId.HasValue)
                            continue;

                        // A resolved class reference takes priority over the stored id.
                        int classId = r.ChangeClassTo?.Id ?? r.ChangeClassToId!.Value;

                        bool dayMatches =
                            (r.Days != null && r.Days.Contains(dayOfWeek)) ||
                            (isToday && r.CustomDays != null && r.CustomDays.Contains(customDayToUse));

                        if (!dayMatches)
                            continue;

                        // Seconds are dropped, so the routine counts as passed from the start of
                        // its scheduled minute.
                        DateTime scheduled = new DateTime(targetDate.Year, targetDate.Month, targetDate.Day,
                            r.Time.Hours, r.Time.Minutes, 0);

                        if (scheduled <= now)
                            candidates.Add((scheduled, classId, r.Name));
                    }
                }

                if (candidates.Count == 0)
                    return;

                // The latest occurrence wins; on equal times OrderByDescending is stable, so the
                // first one collected wins, the earlier routine in RoutineList.
                var latest = candidates.OrderByDescending(c => c.Time).First();

                var target = ClassesManager.GetClassById(latest.ClassId);
                // A routine pointing at a class id that is not in the live list is ignored.
                if (target == null)
                    return;

                var current = ClassesManager.ClassesList.FirstOrDefault(c => c.IsCurrentlySelectedClass);
                // Switching only when the target differs avoids resetting sticks and absences for
                // a class that is already active.
                if (current == null || current.Id != target.Id)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => ClassesManager.SelectClass(target.Id));
                }
            }
            catch (Exception)
            {
                // Best-effort only; never break page load or UI.
            }
        }
    }
}
