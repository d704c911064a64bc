/*
 * Keeps seating charts in memory and stores them locally and, when cloud sync applies, in the
 * user's cloud document as one JSON string under seatingChartsJson. Loading shows the local charts
 * first, then tries the cloud, merges by Id and rebuilds the charts, pushing again when the merge
 * holds something the cloud lacks. On load, each chart's layout, class and pair groups are
 * resolved by id from LayoutsManager and ClassesManager, so those lists decide what a chart links
 * to. SaveCharts turns the live charts and the deletion tombstones back into data records, and
 * CreatedSeatingChart.MarkModified stamps the time and calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using eldaTor.Services;

namespace eldaTor.Models
{
    public static class SeatingChartManager
    {
        /// <summary>
        /// Live, non-deleted charts; changing this list directly does not save.
        /// </summary>
        public static List<CreatedSeatingChart> ChartsList = new List<CreatedSeatingChart>();
        /// <summary>
        /// Charts deleted after they reached the cloud, kept flagged IsDeleted so every save still
        /// writes them and the merge spreads the deletion.
        /// </summary>
        private static List<CreatedSeatingChart> _deletedCache = new List<CreatedSeatingChart>();
        /// <summary>
        /// Set when loading throws. While it is set, SaveCharts does nothing; only a later
        /// LoadChartsAsync that runs without error leaves it cleared.
        /// </summary>
        private static bool _loadFailed = false;

        public static bool ShouldSyncWithCloud
        {
            get
            {
                // Same rule as LayoutsManager: the user is logged in and the role is not "Staff
                // License".
                return UserLocalData.LoggedInUser.IsLoggedIn && UserLocalData.CurrentUserRole != "Staff License";
            }
        }

        static SeatingChartManager()
        {
            // The static constructor starts the load without awaiting it. Local charts are filled
            // in before the first await, and the cloud merge can finish later.
            _ = LoadChartsAsync();
        }

        public static void AddChart(CreatedSeatingChart chart)
        {
            // Saving writes all charts, not only this one.
            ChartsList.Add(chart);
            SaveCharts();
        }

        /// <summary>
        /// Saves a chart after its seats or rules changed.
        /// </summary>
        public static void UpdateChart(CreatedSeatingChart chart) => chart.MarkModified();

        /// <summary>
        /// The chart made for a class, or null when it has none.
        /// </summary>
        public static CreatedSeatingChart? TryGetAssignedChart(CreatedClasses cls) =>
            ChartsList.FirstOrDefault(c => c.SelectedClass?.Id == cls?.Id);

        public static void RemoveChart(CreatedSeatingChart chart)
        {
            if (chart == null) return;
            ChartsList.Remove(chart);

            // Charts that were never synced are simply dropped; synced ones become tombstones that
            // win any later merge.
            if (!chart.IsLocal)
            {
                chart.IsDeleted = true;
                // MarkModified saves before the chart is cached, so the save below is the one that
                // writes the tombstone.
                chart.MarkModified();
                if (!_deletedCache.Any(d => d.Id == chart.Id))
                    _deletedCache.Add(chart);
            }
            SaveCharts();
        }

        public static async Task LoadChartsAsync()
        {
            try
            {
                // Cleared at the start, so a retry after a failed load lets saving resume once
                // loading succeeds.
                _loadFailed = false;
                var localData = UserLocalData.CreatedSeatingCharts ?? new List<CreatedSeatingChartData>();
                // Local charts are shown before the first await, so they are available even if the
                // cloud call is slow or fails.
                HydrateFromData(localData);
                var cloudData = new List<CreatedSeatingChartData>();
                bool cloudFetchSuccess = false;

                if (ShouldSyncWithCloud)
                {
                    try
                    {
                        var token = await FirebaseAuthService.GetValidIdTokenAsync();
                        var userId = FirebaseAuthService.GetCurrentUserId();

                        if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(token))
                        {
                            var doc = await FirebaseAuthService.GetUserDocument(userId, token);
                            // A document with no seatingChartsJson field counts as an empty cloud
                            // list. A field holding a blank string leaves the fetch unsuccessful,
                            // and local data is used.
                            if (doc != null && doc.TryGetValue("seatingChartsJson", out var jsonVal))
                            {
                                string json = ClassesManager.ExtractJsonString(jsonVal);
                                if (!string.IsNullOrWhiteSpace(json))
                                {
                                    cloudData = JsonSerializer.Deserialize<List<CreatedSeatingChartData>>(json) ?? new List<CreatedSeatingChartData>();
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

                // Read again after the await, because a save during the fetch may have replaced
                // the stored list, and merging the older snapshot would lose those changes.
                localData = UserLocalData.CreatedSeatingCharts ?? new List<CreatedSeatingChartData>();

                if (cloudFetchSuccess)
                {
                    var mergedData = MergeLists(localData, cloudData);
                    // The merged list becomes the local file before the live charts are rebuilt
                    // from it.
                    UserLocalData.CreatedSeatingCharts = mergedData;
                    UserLocalData.SaveFile("SeatingCharts (Local)");
                    HydrateFromData(mergedData);

                    bool needsReupload = false;
                    // A synced chart that is absent from the cloud list has not been uploaded yet.
                    if (mergedData.Any(c => !c.IsLocal && !cloudData.Any(cd => cd.Id == c.Id))) needsReupload = true;
                    
                    if (!needsReupload)
                    {
                        foreach (var mergedChart in mergedData)
                        {
                            if (!mergedChart.IsLocal)
                            {
                                var originalCloudChart = cloudData.FirstOrDefault(x => x.Id == mergedChart.Id);
                                if (originalCloudChart != null) 
                                {
                                    // Five-second tolerance, as in MergeLists. A cloud stamp of T
                                    // and a merged stamp of T+6s mean the cloud copy is older, so
                                    // a push follows.
                                    if (mergedChart.LastModified > originalCloudChart.LastModified.AddSeconds(5)) 
                                    {
                                        needsReupload = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (needsReupload) 
                    {
                        // Runs on a pool thread; SaveCharts then uploads in its own background
                        // task.
                        _ = Task.Run(() => SaveCharts());
                    }
                }
                else
                {
                    // Rebuilt from the list read again after the await, so a save made in the
                    // meantime is shown.
                    HydrateFromData(localData);
                }
            }
            catch (Exception)
            {
                // Any failure while loading leaves both lists empty instead of partly filled, and
                // saving is held back so the stored charts are not overwritten.
                ChartsList.Clear();
                _deletedCache.Clear();
                _loadFailed = true;
            }
        }

        public static void SaveCharts()
        {
            // Returns before both the local write and the cloud push.
            if (_loadFailed) return;
            var rawData = ChartsList.Concat(_deletedCache).ToList();
            // ManualAssignments, GeneratedAssignments, AssignedSeatLabels and each rule's
            // AllowedZones are assigned by reference, so the records share those collections with
            // the live charts. Guid.Empty and -1 mark a chart with no layout or class. Each rule
            // needs a non-null Student.
            var dtos = rawData.Select(c => new CreatedSeatingChartData
            {
                Id = c.Id,
                Name = c.Name ?? string.Empty,
                LayoutId = c.Layout?.Id ?? Guid.Empty,
                SelectedClassId = c.SelectedClass?.Id ?? -1,
                Radius = c.Radius,
                AssignedSeatLabels = c.AssignedSeatLabels,
                IsLocal = c.IsLocal,
                IsDeleted = c.IsDeleted,
                LastModified = c.LastModified,
                ManualAssignments = c.ManualAssignments,
                GeneratedAssignments = c.GeneratedAssignments,

                StudentRules = c.StudentRules.Select(r => new StudentSeatingRuleData
                {
                    ClassId = r.ClassId,
                    StudentId = r.Student.Id,
                    AllowedZones = r.AllowedZones,
                    WantedPairIds = r.WantedPairs.Select(s => s.Id).ToList(),
                    UnwantedPairIds = r.UnwantedPairs.Select(s => s.Id).ToList()
                }).ToList(),

                AllClassRules = BuildRulesData(c)
            }).ToList();

            UserLocalData.CreatedSeatingCharts = dtos;
            UserLocalData.SaveFile("SeatingCharts (Local)");

            // Nothing here checks for an earlier successful fetch: whenever sync applies, the
            // current non-local charts are uploaded.
            if (ShouldSyncWithCloud)
            {
                // Local-only charts stay off the cloud; tombstones are included so other devices
                // see the deletions.
                var cloudPayload = dtos.Where(c => !c.IsLocal).ToList();
                // Fire-and-forget: a missing token or user id, or any error, ends the upload
                // silently.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var token = await FirebaseAuthService.GetValidIdTokenAsync();
                        var userId = FirebaseAuthService.GetCurrentUserId();
                        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(token)) return;
                        string json = JsonSerializer.Serialize(cloudPayload, new JsonSerializerOptions { WriteIndented = true });
                        await FirebaseAuthService.PatchUserDocument(userId, token, new Dictionary<string, object> { ["seatingChartsJson"] = new { stringValue = json } });
                    }
                    catch (Exception) { }
                });
            }
        }

        /// <summary>
        /// Builds one entry per class id found in either dictionary. A class with only wanted
        /// groups gets an empty unwanted list, and the reverse. Students are saved by id, and
        /// wanted groups use the same record type as unwanted ones.
        /// </summary>
        private static List<ClassRulesData> BuildRulesData(CreatedSeatingChart chart)
        {
            var list = new List<ClassRulesData>();
            var ids = chart.UnwantedPairsByClass.Keys.Union(chart.WantedPairsByClass.Keys);
            
            foreach (var id in ids)
            {
                var data = new ClassRulesData { ClassId = id };
                if (chart.UnwantedPairsByClass.TryGetValue(id, out var un))
                    data.UnwantedPairs = un.Select(p => new UnwantedPairData { GroupName = p.GroupName, StudentIds = p.Students.Select(st => st.Id).ToList() }).ToList();
                
                if (chart.WantedPairsByClass.TryGetValue(id, out var w))
                    data.WantedPairs = w.Select(p => new UnwantedPairData { GroupName = p.GroupName, StudentIds = p.Students.Select(st => st.Id).ToList() }).ToList();
                    
                list.Add(data);
            }
            return list;
        }

        private static void HydrateFromData(List<CreatedSeatingChartData> source)
        {
            // Replaces all in-memory charts, so references to old chart objects go stale after a
            // reload.
            ChartsList.Clear();
            _deletedCache.Clear();

            foreach (var dto in source)
            {
                // The Guid constructor keeps the stored Id, and the IsLocal and time it sets are
                // overwritten. Null assignment maps become empty ones.
                var chart = new CreatedSeatingChart(dto.Id)
                {
                    Name = dto.Name,
                    Radius = dto.Radius,
                    AssignedSeatLabels = dto.AssignedSeatLabels,
                    IsLocal = dto.IsLocal,
                    IsDeleted = dto.IsDeleted,
                    LastModified = dto.LastModified,
                    ManualAssignments = dto.ManualAssignments ?? new Dictionary<int, int>(),
                    GeneratedAssignments = dto.GeneratedAssignments ?? new Dictionary<int, int>()
                };

                // Looked up in the layouts loaded so far; a layout missing from that list leaves
                // Layout null.
                chart.Layout = LayoutsManager.LayoutsList.FirstOrDefault(l => l.Id == dto.LayoutId);
                // A missing class, including the -1 marker when no class has that id, leaves
                // SelectedClass null.
                chart.SelectedClass = ClassesManager.ClassesList.FirstOrDefault(c => c.Id == dto.SelectedClassId);

                if (dto.AllClassRules != null)
                {
                    foreach (var cls in dto.AllClassRules)
                    {
                        var targetClass = ClassesManager.GetClassById(cls.ClassId);
                        // Groups for a class that no longer exists are dropped. Students missing
                        // from the class are left out of their group, so a group can come back
                        // smaller or empty.
                        if (targetClass != null)
                        {
                            if (cls.UnwantedPairs != null)
                                chart.UnwantedPairsByClass[cls.ClassId] = cls.UnwantedPairs.Select(pd => {
                                    var p = new UnwantedPair(pd.GroupName);
                                    foreach (int sid in pd.StudentIds) { var s = targetClass.Students.FirstOrDefault(st => st.Id == sid); if (s != null) p.Students.Add(s); }
                                    return p;
                                }).ToList();

                            if (cls.WantedPairs != null)
                                chart.WantedPairsByClass[cls.ClassId] = cls.WantedPairs.Select(pd => {
                                    var p = new UnwantedPair(pd.GroupName);
                                    foreach (int sid in pd.StudentIds) { var s = targetClass.Students.FirstOrDefault(st => st.Id == sid); if (s != null) p.Students.Add(s); }
                                    return p;
                                }).ToList();
                        }
                    }
                }

                // Rules are rebuilt from scratch; only those whose class and student still exist
                // are kept.
                chart.StudentRules = new List<StudentSeatingRule>();
                if (dto.StudentRules != null)
                {
                    foreach (var rdto in dto.StudentRules)
                    {
                        var cls = ClassesManager.GetClassById(rdto.ClassId);
                        if (cls == null) continue;
                        var s = cls.Students.FirstOrDefault(st => st.Id == rdto.StudentId);
                        if (s == null) continue;

                        // A rule stored with no zones comes back allowing all three zones.
                        var zones = (rdto.AllowedZones == null || !rdto.AllowedZones.Any()) 
                            ? new List<RelativePosition> { RelativePosition.Front, RelativePosition.Middle, RelativePosition.Back }
                            : rdto.AllowedZones.ToList();
                        
                        // Partner ids that no longer match a student of the class are dropped.
                        var wanted = (rdto.WantedPairIds ?? new List<int>()).Select(id => cls.Students.FirstOrDefault(st => st.Id == id)).Where(st => st != null).ToList();
                        var unwanted = (rdto.UnwantedPairIds ?? new List<int>()).Select(id => cls.Students.FirstOrDefault(st => st.Id == id)).Where(st => st != null).ToList();

                        chart.StudentRules.Add(new StudentSeatingRule
                        {
                            ClassId = cls.Id,
                            Student = s,
                            AllowedZones = zones!,
                            WantedPairs = wanted!,
                            UnwantedPairs = unwanted!
                        });
                    }
                }

                // Deleted charts go to the tombstone cache, not the visible list.
                if (chart.IsDeleted) _deletedCache.Add(chart);
                else ChartsList.Add(chart);
            }
        }

        /// <summary>
        /// Merges by Id like the layout merge. One-sided records are kept, with cloud ones set
        /// non-local; a deleted cloud copy wins; otherwise the local copy wins only when it is more
        /// than five seconds newer. Example: cloud at T and local at T+4s keep the cloud copy,
        /// while local at T+8s keeps the local one, now set non-local so it syncs.
        /// </summary>
        private static List<CreatedSeatingChartData> MergeLists(List<CreatedSeatingChartData> local, List<CreatedSeatingChartData> cloud)
        {
            if (local == null) local = new List<CreatedSeatingChartData>();
            if (cloud == null) cloud = new List<CreatedSeatingChartData>();

            var mergedList = new List<CreatedSeatingChartData>();
            // Union drops duplicate ids; for an id listed twice on one side, that side's first
            // record is used.
            var allIds = local.Select(l => l.Id).Union(cloud.Select(c => c.Id)).Distinct();

            foreach (var id in allIds)
            {
                var localChart = local.FirstOrDefault(l => l.Id == id);
                var cloudChart = cloud.FirstOrDefault(c => c.Id == id);

                if (localChart != null && cloudChart == null)
                {
                    mergedList.Add(localChart);
                    continue;
                }

                if (localChart == null && cloudChart != null)
                {
                    // The input records are changed in place.
                    cloudChart.IsLocal = false;
                    mergedList.Add(cloudChart);
                    continue;
                }

                // Both sides have the record here, since the one-sided cases continued above.
                if (cloudChart.IsDeleted)
                {
                    cloudChart.IsLocal = false;
                    mergedList.Add(cloudChart);
                }
                else if (localChart.LastModified > cloudChart.LastModified.AddSeconds(5))
                {
                    localChart.IsLocal = false;
                    mergedList.Add(localChart);
                }
                else
                {
                    cloudChart.IsLocal = false;
                    mergedList.Add(cloudChart);
                }
            }
            return mergedList;
        }
    }
}
