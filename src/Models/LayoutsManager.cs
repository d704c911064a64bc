/*
 * Keeps the app's seating layouts in memory and stores them in the user's local file and, when
 * cloud sync applies, in the signed-in user's cloud document as one JSON string. Loading starts
 * from the static constructor: LoadLayoutsAsync reads the local list, tries to fetch the cloud
 * list, merges the two by Id with MergeLayoutLists, and rebuilds the live objects with
 * HydrateFromData. Every change goes through SaveLayouts, which turns LayoutsList and the deleted
 * tombstones into data records, writes them locally and pushes the non-local ones in the
 * background. CreatedLayout.MarkModified stamps the time and calls SaveLayouts, so edits reach
 * storage through this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using eldaTor.Services;

namespace eldaTor.Models
{
    /// <summary>
    /// Serializable record of a layout, used both in the local file and in the cloud JSON.
    /// HydrateFromData and SaveLayouts copy it to and from CreatedLayout field by field, so a new
    /// field must be added in both places.
    /// </summary>
    public class CreatedLayoutData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsLocal { get; set; }
        public int FrontZoneRow { get; set; }
        public int BackZoneRow { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime LastModified { get; set; }
        public List<SeatData> Seats { get; set; } = new List<SeatData>();
    }

    /// <summary>
    /// Stored form of a StudentSeatingRule: the student and the pair partners are kept as ids and
    /// are matched against the class's students when charts are loaded.
    /// </summary>
    public class StudentSeatingRuleData
    {
        public int ClassId { get; set; }
        public int StudentId { get; set; }
        public List<RelativePosition> AllowedZones { get; set; } = new List<RelativePosition>();
        public List<int> WantedPairIds { get; set; } = new List<int>();
        public List<int> UnwantedPairIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// Stored form of a seating chart; the layout and class are kept by id and resolved again on
    /// load, with Guid.Empty and -1 written when the chart has none.
    /// </summary>
    public class CreatedSeatingChartData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid LayoutId { get; set; }
        public int SelectedClassId { get; set; }
        public int Radius { get; set; }
        public bool IsLocal { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime LastModified { get; set; }
        public Dictionary<int, int> ManualAssignments { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> GeneratedAssignments { get; set; } = new Dictionary<int, int>();
        public List<ClassRulesData> AllClassRules { get; set; } = new List<ClassRulesData>();
        public List<string?> AssignedSeatLabels { get; set; } = new List<string?>();
        public List<StudentSeatingRuleData> StudentRules { get; set; } = new List<StudentSeatingRuleData>();
    }

    /// <summary>
    /// Pair groups of one class, each saved as a group name plus student ids; wanted groups reuse
    /// the unwanted-pair record type.
    /// </summary>
    public class ClassRulesData
    {
        public int ClassId { get; set; }
        public List<UnwantedPairData> UnwantedPairs { get; set; } = new List<UnwantedPairData>();
        public List<UnwantedPairData> WantedPairs { get; set; } = new List<UnwantedPairData>();
    }

    public static class LayoutsManager
    {
        /// <summary>
        /// True only for a logged-in user whose role is not "Staff License". It decides whether
        /// cloud fetches and pushes happen and whether new layouts start as local-only.
        /// </summary>
        public static bool ShouldSyncWithCloud =>
            UserLocalData.LoggedInUser.IsLoggedIn && UserLocalData.CurrentUserRole != "Staff License";

        /// <summary>
        /// Live, non-deleted layouts; changing this list directly does not save, so SaveLayouts has
        /// to follow.
        /// </summary>
        public static List<CreatedLayout> LayoutsList = new List<CreatedLayout>();
        /// <summary>
        /// Layouts removed after they reached the cloud. They stay here flagged IsDeleted so that
        /// each save still writes them as tombstones and the merge can spread the deletion.
        /// </summary>
        private static List<CreatedLayout> _deletedCache = new List<CreatedLayout>();

        private static bool _isLoaded = false;
        /// <summary>
        /// Set only after a cloud fetch and merge succeed. Until then SaveLayouts writes locally
        /// but does not push, so the cloud list is not replaced by one that never saw it.
        /// </summary>
        private static bool _cloudFetched = false;
        private static readonly object _loadLock = new object();

        /// <summary>
        /// The load starts on first use of the class and is not awaited, so LayoutsList may still
        /// be empty right after; callers that need the data call EnsureLoadedAsync.
        /// </summary>
        static LayoutsManager()
        {
            _ = LoadLayoutsAsync();
        }

        public static async Task EnsureLoadedAsync()
        {
            // Returns at once after a load has completed; otherwise a full load runs again and is
            // awaited, even if the constructor's load is still in flight.
            if (_isLoaded) return;
            await LoadLayoutsAsync();
        }

        public static void AddLayout(string name)
        {
            // The parameterless constructor gives a fresh Id and the current UTC time, and sets
            // IsLocal when cloud sync does not apply.
            var newLayout = new CreatedLayout { Name = name };
            LayoutsList.Add(newLayout);
            SaveLayouts();
        }

        public static void RemoveLayout(CreatedLayout layout)
        {
            if (layout == null) return;

            LayoutsList.Remove(layout);

            // A layout that never reached the cloud is simply dropped. A synced one becomes a
            // tombstone, so the deletion survives the next merge, where a deleted cloud copy
            // always wins.
            if (!layout.IsLocal)
            {
                layout.IsDeleted = true;
                // MarkModified stamps the deletion time and saves before the tombstone is cached,
                // so the save at the end is the one that writes it.
                layout.MarkModified();
                // The Id check keeps a single tombstone per layout when the same layout is removed
                // twice.
                if (!_deletedCache.Any(d => d.Id == layout.Id))
                    _deletedCache.Add(layout);
            }

            SaveLayouts();
        }

        public static async Task LoadLayoutsAsync()
        {
            try
            {
                // The stored list, or an empty one when the user file holds none.
                List<CreatedLayoutData> localData = UserLocalData.CreatedLayouts ?? new List<CreatedLayoutData>();
                List<CreatedLayoutData> cloudData = new List<CreatedLayoutData>();
                bool cloudFetchSuccess = false;

                // Any failure in the cloud block is caught and counts as no fetch, so loading
                // falls back to local data alone.
                if (ShouldSyncWithCloud)
                {
                    try
                    {
                        string token = await FirebaseAuthService.GetValidIdTokenAsync();
                        string userId = FirebaseAuthService.GetCurrentUserId();
                        if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(token))
                        {
                            var cloudProfile = await FirebaseAuthService.GetUserDocument(userId, token);
                            // A document with no layoutsJson field counts as a successful fetch of
                            // an empty cloud list. A field holding an empty or blank string leaves
                            // the fetch unsuccessful.
                            if (cloudProfile != null && cloudProfile.TryGetValue("layoutsJson", out var raw))
                            {
                                string extractedString = ExtractJsonString(raw);
                                if (!string.IsNullOrWhiteSpace(extractedString))
                                {
                                    cloudData = System.Text.Json.JsonSerializer.Deserialize<List<CreatedLayoutData>>(extractedString) ?? new List<CreatedLayoutData>();
                                    cloudFetchSuccess = true;
                                }
                            }
                            else
                            {
                                cloudFetchSuccess = true; // Valid empty state
                            }
                        }
                    }
                    catch (Exception) { cloudFetchSuccess = false; }
                }

                // With cloud data, the merged list replaces the local file before the live objects
                // are rebuilt, so the local file and memory agree.
                if (cloudFetchSuccess)
                {
                    var merged = MergeLayoutLists(localData, cloudData);
                    UserLocalData.CreatedLayouts = merged;
                    UserLocalData.SaveFile("Layouts (Local)");

                    HydrateFromData(merged);
                    _cloudFetched = true;
                    _isLoaded = true;

                    bool newLocalLayoutsFound = false;
                    // A synced layout that is missing from the cloud list was created or kept on
                    // this device and not uploaded yet, so a push is needed.
                    if (merged.Any(m => !m.IsLocal && !cloudData.Any(cd => cd.Id == m.Id)))
                        newLocalLayoutsFound = true;

                    if (!newLocalLayoutsFound)
                    {
                        foreach (var item in merged)
                        {
                            if (!item.IsLocal)
                            {
                                var cloudVersion = cloudData.FirstOrDefault(x => x.Id == item.Id);
                                // This uses the same five-second tolerance as the merge. With a
                                // cloud stamp of T and a merged stamp of T+7s, the local copy won
                                // and the cloud is behind.
                                if (cloudVersion != null && item.LastModified > cloudVersion.LastModified.AddSeconds(5))
                                {
                                    newLocalLayoutsFound = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (newLocalLayoutsFound)
                    {
                        // The push runs on a pool thread. SaveLayouts also rewrites the local file
                        // and then uploads in a further background task.
                        _ = System.Threading.Tasks.Task.Run(() => SaveLayouts());
                    }
                }
                else
                {
                    // Without a cloud fetch, _cloudFetched stays false, so later saves write only
                    // to the local file.
                    HydrateFromData(localData);
                    _isLoaded = true;
                }
            }
            catch (Exception) { }
        }

        public static void SaveLayouts()
        {
            // Tombstones are saved together with the live layouts so that deletions persist
            // locally and reach the cloud.
            var allDataToSave = LayoutsList.Concat(_deletedCache).ToList();
            var rawLayoutData = allDataToSave.Select(l => new CreatedLayoutData
            {
                Id = l.Id,
                Name = l.Name,
                IsLocal = l.IsLocal,
                IsDeleted = l.IsDeleted,
                LastModified = l.LastModified,
                FrontZoneRow = l.FrontZoneRow,
                BackZoneRow = l.BackZoneRow,
                Seats = l.Seats.Select(s => new SeatData
                {
                    Id = s.Id,
                    X = s.X,
                    Y = s.Y,
                    Type = s.Type,
                    X2 = s.X2,
                    Y2 = s.Y2,
                    RelativePosition = s.RelativePosition
                }).ToList()
            }).ToList();

            // The local file is written on every call, before any cloud step and whatever its
            // outcome.
            UserLocalData.CreatedLayouts = rawLayoutData;
            UserLocalData.SaveFile("Layouts (Local)");

            if (ShouldSyncWithCloud && _cloudFetched)
            {
                // Local-only layouts stay off the cloud. The payload goes as one string under
                // layoutsJson, so it carries every synced layout and tombstone.
                var cloudPayload = rawLayoutData.Where(d => !d.IsLocal).ToList();
                // Fire-and-forget: a missing token or user id, or any error, ends the upload
                // silently, and the caller never learns of it.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        string token = await FirebaseAuthService.GetValidIdTokenAsync();
                        string userId = FirebaseAuthService.GetCurrentUserId();
                        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(token)) return;

                        string serializedLayoutsJson = System.Text.Json.JsonSerializer.Serialize(cloudPayload,
                            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

                        // The { stringValue } wrapper gives the field as a Firestore string value.
                        await FirebaseAuthService.PatchUserDocument(userId, token, new Dictionary<string, object?>
                        {
                            ["layoutsJson"] = new { stringValue = serializedLayoutsJson }
                        });
                    }
                    catch (Exception) { }
                });
            }
        }

        private static void HydrateFromData(List<CreatedLayoutData> source)
        {
            // Both lists are cleared first, so this replaces all in-memory layouts. A layout
            // object held elsewhere is no longer the one in LayoutsList after a reload.
            LayoutsList.Clear();
            _deletedCache.Clear();
            foreach (var raw in source)
            {
                // The Guid constructor keeps the stored Id; the IsLocal and time it sets are
                // overwritten by the initializer.
                var doc = new CreatedLayout(raw.Id)
                {
                    Name = raw.Name,
                    IsLocal = raw.IsLocal,
                    IsDeleted = raw.IsDeleted,
                    LastModified = raw.LastModified,
                    FrontZoneRow = raw.FrontZoneRow,
                    BackZoneRow = raw.BackZoneRow
                };
                doc.Seats = raw.Seats.Select(sd => new Seat
                {
                    Id = sd.Id,
                    X = sd.X,
                    Y = sd.Y,
                    Type = sd.Type,
                    X2 = sd.X2,
                    Y2 = sd.Y2,
                    RelativePosition = sd.RelativePosition
                }).ToList();

                // Deleted records go to the tombstone cache so that later saves keep writing them.
                if (doc.IsDeleted) _deletedCache.Add(doc);
                else LayoutsList.Add(doc);
            }
        }

        /// <summary>
        /// Merges by Id. A layout found on one side only is kept, and a cloud one is marked
        /// non-local. When both sides have it, a deleted cloud copy wins; otherwise the local copy
        /// wins only if it is more than five seconds newer. Example: cloud at T and local at T+3s
        /// keep the cloud copy, while local at T+6s keeps the local one.
        /// </summary>
        private static List<CreatedLayoutData> MergeLayoutLists(List<CreatedLayoutData> local, List<CreatedLayoutData> cloud)
        {
            if (local == null) local = new List<CreatedLayoutData>();
            if (cloud == null) cloud = new List<CreatedLayoutData>();

            var merged = new List<CreatedLayoutData>();
            // Union already drops duplicate Ids; if one list holds an Id twice, FirstOrDefault
            // uses its first entry.
            var allIds = local.Select(l => l.Id).Union(cloud.Select(c => c.Id)).Distinct();

            foreach (var id in allIds)
            {
                var localItem = local.FirstOrDefault(l => l.Id == id);
                var cloudItem = cloud.FirstOrDefault(c => c.Id == id);

                if (localItem != null && cloudItem == null)
                    merged.Add(localItem);
                else if (localItem == null && cloudItem != null)
                {
                    // Records taken from the cloud, and local winners, are set non-local so they
                    // keep syncing. These are the input objects themselves, changed in place.
                    cloudItem.IsLocal = false;
                    merged.Add(cloudItem);
                }
                else
                {
                    if (cloudItem.IsDeleted)
                    {
                        cloudItem.IsLocal = false;
                        merged.Add(cloudItem);
                        continue;
                    }

                    if (localItem.LastModified > cloudItem.LastModified.AddSeconds(5))
                    {
                        localItem.IsLocal = false;
                        merged.Add(localItem);
                    }
                    else
                    {
                        cloudItem.IsLocal = false;
                        merged.Add(cloudItem);
                    }
                }
            }
            return merged;
        }

        private static string ExtractJsonString(object raw)
        {
            // Uses the class manager's helper to get the JSON text out of the raw document field.
            return ClassesManager.ExtractJsonString(raw);
        }
    }

    /// <summary>
    /// Live seat inside a CreatedLayout; it has the same fields as SeatData and is copied to and
    /// from it on save and load.
    /// </summary>
    public class Seat
    {
        public int Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public SeatType Type { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public RelativePosition RelativePosition { get; set; }
    }

    /// <summary>
    /// A layout as edited in the app; it is stored only through LayoutsManager.
    /// </summary>
    public class CreatedLayout
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = null!;
        public List<Seat> Seats { get; set; } = new List<Seat>();
        /// <summary>
        /// Starting zone rows for new layouts; stored values replace them on load.
        /// </summary>
        public int FrontZoneRow { get; set; } = 2;
        public int BackZoneRow { get; set; } = 6;
        public bool IsLocal { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime LastModified { get; set; }

        public CreatedLayout()
        {
            // Layouts created while cloud sync does not apply stay local-only. The merge changes
            // IsLocal only for records that are also found in the cloud.
            this.IsLocal = !LayoutsManager.ShouldSyncWithCloud;
            LastModified = DateTime.UtcNow;
        }

        public CreatedLayout(Guid id)
        {
            this.Id = id;
            this.IsLocal = !LayoutsManager.ShouldSyncWithCloud;
            LastModified = DateTime.UtcNow;
        }

        /// <summary>
        /// Each call saves the whole layout list, not just this layout.
        /// </summary>
        public void MarkModified()
        {
            LastModified = DateTime.UtcNow;
            LayoutsManager.SaveLayouts();
        }
    }
}
