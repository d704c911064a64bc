/*
 * Moves locally created classes, routines, layouts and seating charts into the signed-in user's
 * Firestore document. It also reads that document, writes classesJson only when the document is
 * unchanged, and signs the user out. For each kind of data, MigrateLocalDataAsync picks the items
 * flagged IsLocal and reads the matching JSON field through FetchJsonFieldAsync. It then copies
 * the items, clears the flag on the copies, merges them with the cloud items by Id, stores the
 * result and reloads the owning manager. GetUserDocumentWithUpdateTimeAsync and
 * PatchClassesJsonIfUnchangedAsync work as a pair: the updateTime returned by the first becomes
 * the write precondition of the second. SignOut clears session state, purges cloud-referenced
 * data, saves the file and restarts the pairing listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Firebase.Auth;
using eldaTor.Models;

namespace eldaTor.Services
{
    public static partial class FirebaseAuthService
    {
        /// <summary>
        /// Runs four independent sections in a fixed order: classes, routines, layouts, then
        /// seating charts. A section does nothing, and makes no network call, when no item of its
        /// kind has IsLocal set. Nothing here catches exceptions, so a failed fetch, parse or patch
        /// ends the method and leaves the later sections unmigrated.
        /// </summary>
        private static async Task MigrateLocalDataAsync(string uid, string idToken)
        {
            // ── Classes ──────────────────────────────────────────────
            var localClasses = (UserLocalData.CreatedClasses ?? new List<CreatedClassesData>())
                .Where(c => c.IsLocal).ToList();

            if (localClasses.Any())
            {
                // Pull existing cloud classes and merge
                var cloudClasses = await FetchJsonFieldAsync<CreatedClassesData>(
                    uid, idToken, "classesJson",
                    json => JsonSerializer.Deserialize<List<CreatedClassesData>>(json) ?? new());

                // Clone local classes and mark as cloud
                var migratedClasses = JsonSerializer.Deserialize<List<CreatedClassesData>>(
                    JsonSerializer.Serialize(localClasses))!;
                // The JSON round trip gives new objects, so clearing IsLocal here leaves the
                // originals in localClasses untouched.
                migratedClasses.ForEach(c => c.IsLocal = false);

                // Cloud items come first in the concatenation and First keeps the earliest item
                // per Id, so on a clash the cloud copy wins. For example, cloud [A] and local [A',
                // B] give [A, B]. The result replaces the whole local list, so any entry not
                // flagged IsLocal survives only if the cloud document also holds it.
                UserLocalData.CreatedClasses = cloudClasses
                    .Concat(migratedClasses)
                    .GroupBy(c => c.Id)
                    .Select(g => g.First())
                    .ToList();

                // Unlike the other sections, classes are not patched here. The merged list is
                // saved to the local file, loaded by ClassesManager, then saved again with
                // pushToCloud set.
                UserLocalData.SaveFile("Migrated local classes to cloud");
                await ClassesManager.LoadClassesAsync();
                ClassesManager.SaveClasses(pushToCloud: true);
            }

            // ── Routines ─────────────────────────────────────────────
            var localRoutines = (UserLocalData.CreatedRoutines ?? new List<RoutinesManager.CreatedWeeklyRoutine>())
                .Select(r => RoutinesManager.CreatedWeeklyRoutineData.FromModel(r))
                .Where(r => r.IsLocal).ToList();

            // Routines are turned into their data objects with FromModel before filtering, because
            // the merge and serialization below work on that type rather than on the model.
            if (localRoutines.Any())
            {
                var cloudRoutines = await FetchJsonFieldAsync<RoutinesManager.CreatedWeeklyRoutineData>(
                    uid, idToken, "routinesJson",
                    json => JsonSerializer.Deserialize<List<RoutinesManager.CreatedWeeklyRoutineData>>(json) ?? new());

                var migratedRoutines = JsonSerializer.Deserialize<List<RoutinesManager.CreatedWeeklyRoutineData>>(
                    JsonSerializer.Serialize(localRoutines))!;
                migratedRoutines.ForEach(r => r.IsLocal = false);

                // Uses the same cloud-first rule by Id as the classes merge.
                var merged = cloudRoutines
                    .Concat(migratedRoutines)
                    .GroupBy(r => r.Id)
                    .Select(g => g.First())
                    .ToList();

                // Write merged routines directly to Firestore
                if (merged.Count > 0)
                {
                    var cloudJson = JsonSerializer.Serialize(merged, new JsonSerializerOptions { WriteIndented = true });
                    await PatchUserDocument(uid, idToken, new Dictionary<string, object>
                    {
                        ["routinesJson"] = cloudJson
                    });
                }

                // Mark migrated routines as cloud in local state
                var migratedIds = new HashSet<string>(localRoutines.Select(r => r.Id));
                // The merged list is converted back to models for local storage. Any entry whose
                // Id came from the local set, including a cloud entry that won the merge, ends up
                // with IsLocal false.
                UserLocalData.CreatedRoutines = merged.Select(dto =>
                {
                    if (migratedIds.Contains(dto.Id)) dto.IsLocal = false;
                    return dto.ToModel();
                }).ToList();

                UserLocalData.SaveRoutines();
                // Also clears the flag on the in-memory RoutineList entries with a migrated Id,
                // before LoadRoutinesAsync runs.
                foreach (var r in RoutinesManager.RoutineList)
                    if (migratedIds.Contains(r.Id)) r.IsLocal = false;

                await RoutinesManager.LoadRoutinesAsync();
            }

            // ── Layouts ───────────────────────────────────────────────
            var localLayouts = (UserLocalData.CreatedLayouts ?? new List<CreatedLayoutData>())
                .Where(l => l.IsLocal).ToList();

            if (localLayouts.Any())
            {
                var cloudLayouts = await FetchJsonFieldAsync<CreatedLayoutData>(
                    uid, idToken, "layoutsJson",
                    json => JsonSerializer.Deserialize<List<CreatedLayoutData>>(json) ?? new());

                // Copying first means clearing IsLocal below does not alter the objects still held
                // in UserLocalData.CreatedLayouts until the list is replaced.
                var migratedLayouts = JsonSerializer.Deserialize<List<CreatedLayoutData>>(
                    JsonSerializer.Serialize(localLayouts))!;
                migratedLayouts.ForEach(l => l.IsLocal = false);

                // Merge cloud + migrated, deduplicating by Id
                var merged = cloudLayouts
                    .Concat(migratedLayouts)
                    .GroupBy(l => l.Id)
                    .Select(g => g.First())
                    .ToList();

                // Write merged layouts directly to Firestore
                var mergedJson = JsonSerializer.Serialize(merged, new JsonSerializerOptions { WriteIndented = true });
                // The whole layoutsJson field is overwritten with the merged list, which already
                // contains every cloud layout that was read.
                await PatchUserDocument(uid, idToken, new Dictionary<string, object>
                {
                    ["layoutsJson"] = mergedJson
                });

                // Update local state and clear IsLocal flags in local file
                UserLocalData.CreatedLayouts = merged;
                // The local list is replaced only after the patch succeeds, so a failed patch
                // leaves the local layouts still flagged as local.
                UserLocalData.SaveFile("Migrated local layouts to cloud");

                // Reload to get clean cloud-referenced layouts
                await LayoutsManager.LoadLayoutsAsync();
            }

            // ── Seating Charts ────────────────────────────────────────
            var localCharts = (UserLocalData.CreatedSeatingCharts ?? new List<CreatedSeatingChartData>())
                .Where(sc => sc.IsLocal).ToList();

            if (localCharts.Any())
            {
                var cloudCharts = await FetchJsonFieldAsync<CreatedSeatingChartData>(
                    uid, idToken, "seatingChartsJson",
                    json => JsonSerializer.Deserialize<List<CreatedSeatingChartData>>(json) ?? new());

                var migratedCharts = JsonSerializer.Deserialize<List<CreatedSeatingChartData>>(
                    JsonSerializer.Serialize(localCharts))!;
                migratedCharts.ForEach(sc => sc.IsLocal = false);

                var merged = cloudCharts
                    .Concat(migratedCharts)
                    .GroupBy(sc => sc.Id)
                    .Select(g => g.First())
                    .ToList();

                // Write merged seating charts to Firestore
                var mergedJson = JsonSerializer.Serialize(merged, new JsonSerializerOptions { WriteIndented = true });
                // As with layouts, the full merged list replaces seatingChartsJson, and the local
                // list and file change only after this write returns.
                await PatchUserDocument(uid, idToken, new Dictionary<string, object>
                {
                    ["seatingChartsJson"] = mergedJson
                });

                UserLocalData.CreatedSeatingCharts = merged;
                UserLocalData.SaveFile("Migrated local seating charts to cloud");
                await SeatingChartManager.LoadChartsAsync();
            }
        }

        /// <summary>
        /// Reads one JSON text field of the user's document (classesJson, routinesJson,
        /// layoutsJson, seatingChartsJson) and parses it; a missing document or field gives an
        /// empty list.
        /// </summary>
        private static async Task<List<T>> FetchJsonFieldAsync<T>(
            string uid, string idToken, string fieldName, Func<string, List<T>> parse)
        {
            // A null document or a missing field both give an empty list, so the merge then keeps
            // only the migrated items. The stored text goes through ExtractNormalizedJson before
            // parse sees it. Malformed JSON makes the Deserialize call in the caller's lambda
            // throw.
            var doc = await GetUserDocument(uid, idToken);
            if (doc == null || !doc.TryGetValue(fieldName, out var raw))
                return new List<T>();
            return parse(ExtractNormalizedJson(raw));
        }
        /// <summary>
        /// Fetches the user's document through the Firestore REST API together with its updateTime.
        /// </summary>
        public static async Task<(Dictionary<string, object> fields, string updateTime)> GetUserDocumentWithUpdateTimeAsync(
            string uid,
            string idToken)
        {
            // The document lives in the customers collection and is keyed by uid. The uid is
            // escaped so that characters such as '/' cannot change the path.
            string url = $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents/customers/{Uri.EscapeDataString(uid)}";

            // Execute the Firestore request
            var jsonResponse = await SendFirestoreRequestAsync(
                HttpMethod.Get,
                url,
                idToken,
                jsonBody: null).ConfigureAwait(false);

            // An empty body is treated as an error rather than as an empty document.
            if (string.IsNullOrWhiteSpace(jsonResponse))
                throw new HttpRequestException("Empty Firestore document response.");

            using var doc = JsonDocument.Parse(jsonResponse);
            var root = doc.RootElement;

            // updateTime is required because PatchClassesJsonIfUnchangedAsync uses it as a
            // precondition, and a document without it could not be written conditionally.
            if (!root.TryGetProperty("updateTime", out var updateTimeEl) ||
                updateTimeEl.ValueKind != JsonValueKind.String)
            {
                throw new InvalidOperationException("Firestore document does not include updateTime.");
            }

            // Map the JSON fields into a dictionary
            var fields = new Dictionary<string, object>();
            // A document with no fields object yields an empty dictionary, but updateTime is still
            // returned.
            if (root.TryGetProperty("fields", out var fieldsEl) && fieldsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in fieldsEl.EnumerateObject())
                {
                    var val = prop.Value;

                    // Firestore encapsulates data types inside a structural wrapper:
                    // e.g. "classesJson": { "stringValue": "[{\"Id\":...}]" }
                    // e.g. "usage": { "integerValue": "5" }
                    if (val.TryGetProperty("stringValue", out var strEl))
                    {
                        // A JSON null string value is stored as "".
                        fields[prop.Name] = strEl.GetString() ?? "";
                    }
                    else if (val.TryGetProperty("integerValue", out var intEl))
                    {
                        // Integer values are kept in their string form
                        fields[prop.Name] = intEl.GetString() ?? "0";
                    }
                    else
                    {
                        // Any other wrapper, such as a boolean or map value, is stored as the raw
                        // JSON text of the wrapper object, e.g. {"booleanValue":true}.
                        fields[prop.Name] = val.ToString();
                    }
                }
            }

            return (fields, updateTimeEl.GetString());
        }

        /// <summary>
        /// Returns true when the write succeeds and false when the precondition fails. A false
        /// result means the document changed after updateTime was read. Every other failure throws.
        /// A blank updateTime is rejected up front, so the write never goes out without a
        /// precondition.
        /// </summary>
        public static async Task<bool> PatchClassesJsonIfUnchangedAsync(
            string uid,
            string idToken,
            string json,
            string updateTime)
        {
            if (string.IsNullOrWhiteSpace(updateTime))
                throw new ArgumentException("Missing Firestore updateTime.", nameof(updateTime));

            // Only classesJson is updated, and only if the document is unchanged
            var url =
                $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents/customers/{Uri.EscapeDataString(uid)}" +
                $"?currentDocument.updateTime={Uri.EscapeDataString(updateTime)}" +
                $"&updateMask.fieldPaths=classesJson";

            // The body uses the same stringValue wrapper that GetUserDocumentWithUpdateTimeAsync
            // unwraps, so the json text is stored as a single string field.
            var requestObj = new
            {
                fields = new
                {
                    classesJson = new
                    {
                        stringValue = json
                    }
                }
            };

            var bodyJson = JsonSerializer.Serialize(requestObj);

            // A client is created for this call and disposed with it. If the request runs past the
            // 15 second timeout, HttpClient throws instead of returning false.
            using var http = CreateAuthorizedClient(idToken);
            http.Timeout = TimeSpan.FromSeconds(15);

            using var request = new HttpRequestMessage(HttpMethod.Patch, url);
            request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            using var response = await http.SendAsync(request).ConfigureAwait(false);
            // The body is read before the status is checked, because the precondition test
            // searches it and the exception message includes it.
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
                return true;

            // A changed document can show up as 409, 412, or as 400 with a FAILED_PRECONDITION
            // body. All three count as a lost race rather than an error.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict ||
                response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed ||
                (response.StatusCode == System.Net.HttpStatusCode.BadRequest &&
                 content.Contains("FAILED_PRECONDITION", StringComparison.Ordinal)))
            {
                return false;
            }

            throw new HttpRequestException(
                $"Conditional classesJson PATCH failed: " +
                $"HTTP {(int)response.StatusCode}: {content}");
        }

        /// <summary>
        /// Session and user fields are reset before the purge and the save, so the file written on
        /// sign-out holds no token or user. The pairing listener is restarted only after the save.
        /// </summary>
        public static async Task SignOut()
        {
            _client?.SignOut();
            IsUserLoggedIn = false;
            CurrentSessionToken = string.Empty;
            UserLocalData.CurrentIdToken = string.Empty;
            // DateTime.MinValue lies before any real time, so this stored expiry is already in the
            // past.
            UserLocalData.TokenExpirationTime = DateTime.MinValue;
            UserLocalData.CurrentUserRole = "None";
            UserLocalData.LoggedInUser = new LoggedInUser();

            // Wipe all cloud-referenced data before saving
            PurgeCloudDataOnLogout();

            UserLocalData.SaveFile("User Signed Out");

            await WatchPairingService.StartListening();
        }
    }
}
