/*
 * Keeps the app's scheduled routines in memory, works out when a weekly or rotation-day routine
 * fires next, decides whether it is muted, and keeps the list in step between the local store and
 * a Firestore user document. LoadRoutinesAsync reads the local copy, optionally fetches the cloud
 * copy, merges the two by Id, writes the result back locally, and fills RoutineList and
 * _deletedCache. CreateRoutine and DeleteRoutine change RoutineList and then call SaveRoutines,
 * which writes locally and starts a background upload. Synced routines deleted here are kept in
 * _deletedCache with IsDeleted set, so the upload still carries the deletion.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using eldaTor.Models;
using eldaTor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

public static class RoutinesManager
{
    /// <summary>
    /// Pairs a routine with one concrete fire time, plus either its weekday (weekly) or its
    /// rotation day, with IsWeekly saying which.
    /// </summary>
    public struct NotificationCandidate
    {
        public CreatedWeeklyRoutine Routine { get; }
        public DateTime ConcreteFireTime { get; }
        public bool IsWeekly { get; }
        public int? IOSWeekday { get; }
        public int? RotationDay { get; }

        public NotificationCandidate(CreatedWeeklyRoutine routine, DateTime concreteFireTime, bool isWeekly, int? iosWeekday, int? rotationDay)
        {
            Routine = routine;
            ConcreteFireTime = concreteFireTime;
            IsWeekly = isWeekly;
            IOSWeekday = iosWeekday;
            RotationDay = rotationDay;
        }
    }

    public const int MaxRotationOccurrencesToProject = 5;

    public static Action RequestPlatformReschedule;
    /// <summary>
    /// True only when a user is logged in and the role is not "Staff License". New routines take
    /// their IsLocal flag from it, and it gates every cloud read and write.
    /// </summary>
    private static bool ShouldSyncWithCloud => UserLocalData.LoggedInUser.IsLoggedIn && UserLocalData.CurrentUserRole != "Staff License";



    /// <summary>
    /// Walks forward one calendar day at a time from a known (date, rotation day) pair. It returns
    /// the first moment strictly after the search time that falls on a day whose rotation number
    /// equals the target, or DateTime.MinValue if none is found within the scan limit.
    /// rotationCycleLength must be positive, because it is used with %. Example: cycle 6, skipping
    /// weekends, day 5 on a Friday: Saturday and Sunday stay 5, Monday becomes 6, and Tuesday wraps
    /// to 1, so a target of 1 lands on Tuesday.
    /// </summary>
    private static DateTime FindNextFireTimeForSkippingWeekendRotation(
        DateTime searchStrictlyAfterThisDateTime,
        TimeSpan routineTimeOfDay,
        int currentActualRotationDay,
        DateTime currentActualCalendarDate,
        int targetRotationDayInCycle,
        int rotationCycleLength,
        bool skipWeekendsFeatureEnabled)
    {
        DateTime tempActualCalDate = currentActualCalendarDate;
        int tempActualRotDay = currentActualRotationDay;

        // Only moves forward. If the search time lies before currentActualCalendarDate, scanning
        // starts from the current date unchanged.
        if (searchStrictlyAfterThisDateTime.Date > tempActualCalDate)
        {
            while (tempActualCalDate < searchStrictlyAfterThisDateTime.Date)
            {
                tempActualCalDate = tempActualCalDate.AddDays(1);

                // Weekend days keep the previous weekday's number when skipping is on. The counter
                // advances as (n % length) + 1, so it stays in 1..length as long as it starts
                // there.
                if (!skipWeekendsFeatureEnabled || (tempActualCalDate.DayOfWeek != DayOfWeek.Saturday && tempActualCalDate.DayOfWeek != DayOfWeek.Sunday))
                {
                    tempActualRotDay = (tempActualRotDay % rotationCycleLength) + 1;
                }
            }
        }

        // Scans at most (rotationCycleLength + 14) * 2 days. For example, a cycle of 6 allows 40
        // days.
        for (int i = 0; i < (rotationCycleLength + 14) * 2; i++)
        {
            // Weekend days carry a stale rotation number when skipping is on, so they must never
            // match even if the number equals the target.
            bool isWeekend = skipWeekendsFeatureEnabled && (tempActualCalDate.DayOfWeek == DayOfWeek.Saturday || tempActualCalDate.DayOfWeek == DayOfWeek.Sunday);

            if (!isWeekend && tempActualRotDay == targetRotationDayInCycle)
            {
                DateTime candidateDateTime = tempActualCalDate.Date + routineTimeOfDay;
                // On the starting date the routine's time may already have passed, so a matching
                // day is accepted only if its exact time is later than the search time.
                if (candidateDateTime > searchStrictlyAfterThisDateTime)
                {
                    return candidateDateTime;
                }
            }

            tempActualCalDate = tempActualCalDate.AddDays(1);
            if (!skipWeekendsFeatureEnabled || (tempActualCalDate.DayOfWeek != DayOfWeek.Saturday && tempActualCalDate.DayOfWeek != DayOfWeek.Sunday))
            {
                tempActualRotDay = (tempActualRotDay % rotationCycleLength) + 1;
            }
        }

        return DateTime.MinValue;
    }


    /// <summary>
    /// Returns the next occurrence of the weekday and time strictly after afterDateTime. Example:
    /// after Wednesday 10:00, a Wednesday 09:00 target gives the following Wednesday, while
    /// Wednesday 11:00 gives the same day.
    /// </summary>
    private static DateTime CalculateNextEventDateTime(DateTime afterDateTime, DayOfWeek targetDayOfWeek, TimeSpan targetTimeOfDay)
    {
        DateTime checkDateTime = afterDateTime.Date.Add(targetTimeOfDay);
        while (checkDateTime.DayOfWeek != targetDayOfWeek)
        {
            checkDateTime = checkDateTime.AddDays(1);
        }
        // Handles the case where the match is the same day but at or before the reference time.
        if (checkDateTime <= afterDateTime)
        {
            checkDateTime = checkDateTime.AddDays(7);
        }
        return checkDateTime;
    }


    /// <summary>
    /// Rotation settings and the mute mode are not held here. These properties read and write
    /// UserLocalData directly.
    /// </summary>
    public static int LengthOfRotation
    {
        get => UserLocalData.LengthOfRotation;
        set => UserLocalData.LengthOfRotation = value;
    }

    public static int CurrentRotationDay
    {
        get => UserLocalData.CurrentRotationDay;
        set => UserLocalData.CurrentRotationDay = value;
    }

    public static RoutineMuteOptions RoutineMuteMode
    {
        get => UserLocalData.RoutineMuteMode;
        set => UserLocalData.RoutineMuteMode = value;
    }

    public static string Filter { get; set; } = "All";
    /// <summary>
    /// DateTime.MinValue means not paused. IsAutoSwitchPaused compares this value with local
    /// DateTime.Now.
    /// </summary>
    public static DateTime AutoSwitchPausedUntil { get; set; } = DateTime.MinValue;
    /// <summary>
    /// Active routines only. Deleted ones live in _deletedCache, and HydrateFromData replaces both
    /// lists together.
    /// </summary>
    public static List<CreatedWeeklyRoutine> RoutineList = new();
    /// <summary>
    /// Deleted routines that had been synced, kept so SaveRoutines keeps sending them with
    /// IsDeleted set until the cloud copy reflects the deletion.
    /// </summary>
    private static List<CreatedWeeklyRoutine> _deletedCache = new();

    public enum RoutineMuteOptions
    {
        Off,
        MuteAll,
        MuteWeekly,
        MuteBlockDays,
    }

    /// <summary>
    /// A routine can have both weekday and rotation days, in which case both MuteWeekly and
    /// MuteBlockDays mute it.
    /// </summary>
    public static bool HasWeeklyDays(CreatedWeeklyRoutine routine) =>
        routine.Days != null && routine.Days.Any();

    public static bool HasBlockDays(CreatedWeeklyRoutine routine) =>
        routine.CustomDays != null && routine.CustomDays.Any();

    /// <summary>
    /// Applies only the global RoutineMuteMode. A null routine counts as not muted here, whereas
    /// ShouldMuteRoutine treats null as muted.
    /// </summary>
    public static bool IsRoutineGloballyMuted(CreatedWeeklyRoutine routine)
    {
        if (routine == null) return false;

        bool isWeekly = HasWeeklyDays(routine);
        bool isCustom = HasBlockDays(routine);

        return RoutineMuteMode switch
        {
            RoutineMuteOptions.MuteAll => true,
            RoutineMuteOptions.MuteWeekly => isWeekly,
            RoutineMuteOptions.MuteBlockDays => isCustom,
            _ => false
        };
    }

    /// <summary>
    /// A routine is muted if its own flag is set or the global mode covers its kind of schedule.
    /// </summary>
    public static bool ShouldMuteRoutine(CreatedWeeklyRoutine routine)
    {
        if (routine == null) return true;
        return routine.MuteRoutine || IsRoutineGloballyMuted(routine);
    }

    public static bool IsAutoSwitchPaused => DateTime.Now < AutoSwitchPausedUntil;

    public static bool HasAutoSwitchRoutines
    {
        get
        {
            if (RoutineList is null) return false;
            // Checks the Id as well as the object, because ToModel keeps ChangeClassToId even when
            // the class lookup returns nothing.
            return RoutineList.Any(r => r.ChangeClassToId.HasValue || r.ChangeClassTo != null);
        }
    }

    /// <summary>
    /// The new routine gets a fresh Guid Id, and its IsLocal is fixed by the current sync state.
    /// Routines created while not syncing are never included in a cloud upload.
    /// </summary>
    public static CreatedWeeklyRoutine CreateRoutine(
        string name,
        TimeSpan time,
        List<DayOfWeek> days,
        List<int> customDays,
        bool muteRoutine,
        bool resetTools,
        CreatedClasses changeClassTo)
    {
        var routine = new CreatedWeeklyRoutine(name, time, days, customDays, muteRoutine, resetTools, changeClassTo);
        RoutineList.Add(routine);
        SaveRoutines();
        return routine;
    }

    public static void DeleteRoutine(string name, List<DayOfWeek> days, TimeSpan time)
    {
        // Matches on name, time and the weekday list in order. CustomDays and Id are not compared,
        // and only the first match in list order is removed. Constructed routines never have null
        // Days, so the null-null branch applies only if Days was set to null later.
        var routineToRemove = RoutineList.FirstOrDefault(r =>
            r.Name == name &&
            r.Time == time &&
            ((r.Days == null && days == null) || (r.Days != null && days != null && r.Days.SequenceEqual(days))));

        if (routineToRemove is not null)
        {
            RoutineList.Remove(routineToRemove);

            // Local-only routines are simply dropped. Synced ones get a fresh UTC timestamp, which
            // lets the deletion win the five-second merge comparison against an older cloud copy.
            if (routineToRemove.IsLocal == false)
            {
                routineToRemove.IsDeleted = true;
                routineToRemove.MarkModified();

                if (!_deletedCache.Any(d => d.Id == routineToRemove.Id))
                {
                    _deletedCache.Add(routineToRemove);
                }
            }

            SaveRoutines();
        }
    }

    /// <summary>
    /// Overlapping LoadRoutinesAsync calls return at once instead of running concurrently. The flag
    /// is cleared in finally, outside the lock.
    /// </summary>
    private static bool _isLoading = false;
    private static readonly object _loadingLock = new object();

    public static async Task LoadRoutinesAsync()
    {
        lock (_loadingLock)
        {
            if (_isLoading) return;
            _isLoading = true;
        }

        try
        {
            // The local list is converted to DTOs so it can be merged with the cloud list, which
            // has the same shape.
            var localModels = UserLocalData.CreatedRoutines ?? new List<CreatedWeeklyRoutine>();
            var localData = localModels.Select(m => CreatedWeeklyRoutineData.FromModel(m)).ToList();

            List<CreatedWeeklyRoutineData> cloudData = new();
            bool cloudFetchSuccess = false;

            if (ShouldSyncWithCloud)
            {
                try
                {
                    var idToken = await FirebaseAuthService.GetValidIdTokenAsync();
                    var userId = FirebaseAuthService.GetCurrentUserId();

                    if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(idToken))
                    {
                        var firestoreData = await FirebaseAuthService.GetUserDocument(userId, idToken);

                        // A missing document or missing routinesJson field counts as a successful
                        // fetch with an empty cloud list. A present but blank string, a missing
                        // user or token, or any exception leaves cloudFetchSuccess false.
                        if (firestoreData != null && firestoreData.TryGetValue("routinesJson", out var jsonWrapper))
                        {
                            string? jsonString = ClassesManager.ExtractJsonString(jsonWrapper);
                            if (!string.IsNullOrWhiteSpace(jsonString))
                            {
                                cloudData = JsonSerializer.Deserialize<List<CreatedWeeklyRoutineData>>(jsonString) ?? new List<CreatedWeeklyRoutineData>();
                                cloudFetchSuccess = true;
                            }
                        }
                        else
                        {
                            cloudFetchSuccess = true;
                        }
                    }
                }
                catch (Exception)
                {
                    cloudFetchSuccess = false;
                }
            }

            // Only after a good fetch is the merged list written back locally. Otherwise the local
            // list is loaded as it is and nothing is stored.
            if (cloudFetchSuccess)
            {
                var merged = MergeRoutineLists(localData, cloudData);

                UserLocalData.CreatedRoutines = merged.Select(d => d.ToModel()).ToList();
                UserLocalData.SaveRoutines();

                HydrateFromData(merged);

                bool needsPush = false;
                // An upload is needed when a synced routine is absent from the cloud, or when a
                // synced routine is more than five seconds newer than its cloud copy. Routines
                // with IsLocal set never trigger one.
                if (merged.Any(c => !c.IsLocal && !cloudData.Any(cd => cd.Id == c.Id)))
                {
                    needsPush = true;
                }
                else
                {
                    foreach (var mergedItem in merged)
                    {
                        if (!mergedItem.IsLocal)
                        {
                            var cloudCounterpart = cloudData.FirstOrDefault(x => x.Id == mergedItem.Id);
                            if (cloudCounterpart != null)
                            {
                                if (mergedItem.LastModified > cloudCounterpart.LastModified.AddSeconds(5))
                                {
                                    needsPush = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (needsPush)
                {
                    // The upload is not awaited, so loading finishes without waiting for the
                    // network.
                    Task.Run(() => SaveRoutines());
                }
            }
            else
            {
                HydrateFromData(localData);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _isLoading = false;
        }
    }



    #region Routine Model

    /// <summary>
    /// Runtime form of a routine. ChangeClassTo is the resolved class object, while ChangeClassToId
    /// is the persisted reference that survives when the class cannot be found.
    /// </summary>
    public class CreatedWeeklyRoutine 
    {
        public string Id { get; }
        public bool IsLocal { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime LastModified { get; set; }

        public string Name { get; set; }
        public TimeSpan Time { get; set; }

        public List<DayOfWeek>? Days { get; set; }
        public List<int>? CustomDays { get; set; }

        public bool MuteRoutine { get; set; }
        public bool ResetTools { get; set; }
        public bool DisableHallPass { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public CreatedClasses? ChangeClassTo { get; set; }

        public int? ChangeClassToId { get; set; }

        /// <summary>
        /// A routine that switches class starts a new class period.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool StartNewClass => ChangeClassToId.HasValue || ChangeClassTo != null;

        /// <summary>
        /// A routine lasts until the next of today's routines starts; the day's last one runs to
        /// midnight.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public TimeSpan TimeEnd => RoutineList
            .Where(r => r.Time > Time && (r.Days?.Contains(DateTime.Now.DayOfWeek) == true || r.CustomDays?.Contains(CurrentRotationDay) == true))
            .Select(r => r.Time).DefaultIfEmpty(TimeSpan.FromDays(1)).Min();

        public CreatedWeeklyRoutine(
            string name,
            TimeSpan time,
            List<DayOfWeek> days,
            List<int> customDays,
            bool muteRoutine,
            bool resetTools,
            CreatedClasses? changeClassTo,
            string? id = null)
        {
            // A supplied id is kept as is, so routines rebuilt by ToModel keep their identity
            // across the merge.
            Id = id ?? Guid.NewGuid().ToString();
            Name = name;
            Time = time;
            // Null schedule lists become empty lists, so HasWeeklyDays and HasBlockDays see an
            // empty schedule.
            Days = days ?? new List<DayOfWeek>();
            CustomDays = customDays ?? new List<int>();
            MuteRoutine = muteRoutine;
            ResetTools = resetTools;
            ChangeClassTo = changeClassTo;
            ChangeClassToId = changeClassTo?.Id;
            // Callers that rebuild from stored data overwrite IsLocal, LastModified and IsDeleted
            // afterwards in an object initializer.
            IsLocal = !ShouldSyncWithCloud;
            LastModified = DateTime.UtcNow;
        }

        /// <summary>
        /// Stamps UTC time. MergeRoutineLists compares these stamps with a five-second tolerance.
        /// </summary>
        public void MarkModified()
        {
            LastModified = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Serializable shape used for routinesJson and for merging. Time is held as ticks, and the
    /// class is referenced only by Id.
    /// </summary>
    public class CreatedWeeklyRoutineData
    {
        public bool DisableHallPass { get; set; }
        public string? Id { get; set; }
        public string? Name { get; set; }

        public long TimeTicks { get; set; }
        public bool MuteRoutine { get; set; }
        public bool ResetTools { get; set; }

        public List<DayOfWeek> Days { get; set; } = new();
        public List<int> CustomDays { get; set; } = new();
        public int? ChangeClassToId { get; set; }
        public bool IsLocal { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime LastModified { get; set; }

        /// <summary>
        /// The day lists are copied, so the DTO does not share lists with the model. A resolved
        /// class object's Id takes precedence over the stored Id.
        /// </summary>
        public static CreatedWeeklyRoutineData FromModel(CreatedWeeklyRoutine m) => new()
        {
            Id = m.Id,
            Name = m.Name,
            TimeTicks = m.Time.Ticks,
            Days = m.Days?.ToList() ?? new(),
            CustomDays = m.CustomDays?.ToList() ?? new(),
            MuteRoutine = m.MuteRoutine,
            ResetTools = m.ResetTools,
            DisableHallPass = m.DisableHallPass,
            ChangeClassToId = m.ChangeClassTo?.Id ?? m.ChangeClassToId,
            IsLocal = m.IsLocal,
            IsDeleted = m.IsDeleted,
            LastModified = m.LastModified
        };

        public RoutinesManager.CreatedWeeklyRoutine ToModel()
        {
            // The initializer below resets ChangeClassToId from the DTO, so the reference survives
            // when GetClassById finds nothing, and it overrides the IsLocal value the constructor
            // derived from the current login state.
            var changeClass = ChangeClassToId.HasValue
                ? ClassesManager.GetClassById(ChangeClassToId.Value)
                : null;

            return new RoutinesManager.CreatedWeeklyRoutine(
                Name,
                TimeSpan.FromTicks(TimeTicks),
                Days,
                CustomDays,
                MuteRoutine,
                ResetTools,
                changeClass,
                Id
            )
            {
                IsLocal = this.IsLocal,
                ChangeClassToId = this.ChangeClassToId,
                IsDeleted = this.IsDeleted,
                LastModified = this.LastModified,
                DisableHallPass = this.DisableHallPass
            };
        }

        /// <summary>
        /// Makes an independent copy, lists included, through a System.Text.Json round trip.
        /// </summary>
        public CreatedWeeklyRoutineData Clone()
        {
            var json = System.Text.Json.JsonSerializer.Serialize(this);
            return System.Text.Json.JsonSerializer.Deserialize<CreatedWeeklyRoutineData>(json)!;
        }
    }

    #endregion

    #region Persistence and Sync

    public static void SaveRoutines()
    {
        // Tombstones are included, so deletions of synced routines persist both locally and in the
        // upload.
        var sourceModels = RoutineList.Concat(_deletedCache).ToList();
        var localDataList = sourceModels.Select(r => {
            var data = CreatedWeeklyRoutineData.FromModel(r);
            data.IsLocal = r.IsLocal;
            data.IsDeleted = r.IsDeleted;
            data.LastModified = r.LastModified;
            return data;
        }).ToList();

        // The local store receives new model instances built from the DTOs, not the objects held
        // in RoutineList.
        UserLocalData.CreatedRoutines = localDataList.Select(dto => dto.ToModel()).ToList();
        UserLocalData.SaveRoutines();

        if (!ShouldSyncWithCloud) return;

        // Only synced routines go to the cloud. The payload is captured before Task.Run, so later
        // edits do not change what this call uploads.
        var cloudPayload = localDataList.Where(dto => !dto.IsLocal).ToList();

        Task.Run(async () =>
        {
            try
            {
                var idToken = await FirebaseAuthService.GetValidIdTokenAsync();
                var userId = FirebaseAuthService.GetCurrentUserId();
                if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(idToken)) return;

                string json = JsonSerializer.Serialize(cloudPayload);

                // Replaces the whole routinesJson field with one string, wrapped in Firestore's
                // stringValue form. The task is not awaited, and failures are ignored.
                await FirebaseAuthService.PatchUserDocument(userId, idToken, new()
                {
                    ["routinesJson"] = new { stringValue = json }
                });
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Unions the two lists by Id and picks one record per Id. It mutates IsLocal on the chosen
    /// input objects, and for duplicate Ids within one list only the first entry is used.
    /// </summary>
    public static List<CreatedWeeklyRoutineData> MergeRoutineLists(List<CreatedWeeklyRoutineData> local, List<CreatedWeeklyRoutineData> cloud)
    {
        if (local == null) local = new();
        if (cloud == null) cloud = new();

        var result = new List<CreatedWeeklyRoutineData>();
        var allIds = local.Select(c => c.Id).Union(cloud.Select(c => c.Id)).Distinct();

        foreach (var id in allIds)
        {
            var l = local.FirstOrDefault(c => c.Id == id);
            var c = cloud.FirstOrDefault(c => c.Id == id);

            // A routine only in the local list is kept with its IsLocal unchanged. One only in the
            // cloud is marked as synced.
            if (l != null && c == null) result.Add(l);
            else if (l == null && c != null)
            {
                c.IsLocal = false;
                result.Add(c);
            }
            else
            {
                // A cloud deletion always wins. Otherwise local wins only if more than five
                // seconds newer: local 12:00:06 against cloud 12:00:00 picks local, while 12:00:04
                // picks cloud.
                if (c.IsDeleted)
                {
                    c.IsLocal = false;
                    result.Add(c);
                }
                else if (l.LastModified > c.LastModified.AddSeconds(5))
                {
                    l.IsLocal = false;
                    result.Add(l);
                }
                else
                {
                    c.IsLocal = false;
                    result.Add(c);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Replaces both in-memory lists. A null source leaves them empty.
    /// </summary>
    private static void HydrateFromData(List<CreatedWeeklyRoutineData> source)
    {
        RoutineList.Clear();
        _deletedCache.Clear();

        if (source != null)
        {
            foreach (var dto in source)
            {
                var model = dto.ToModel();
                model.IsLocal = dto.IsLocal;
                model.IsDeleted = dto.IsDeleted;
                model.LastModified = dto.LastModified;

                // Deleted entries go only to the tombstone cache, so they never appear in
                // RoutineList.
                if (model.IsDeleted)
                {
                    _deletedCache.Add(model);
                }
                else
                {
                    RoutineList.Add(model);
                }
            }
        }
    }

    #endregion
}
