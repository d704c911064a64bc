/*
 * Firestore REST helpers for checkout sessions and subscription claims, plus parsers that turn
 * Firestore documents into app data. A one-time checkout writes a document under
 * customers/{uid}/checkout_sessions, and WaitForUrlFieldAsync polls a document until it gains a
 * url field. EnsureExclusiveOwnershipOrThrowAsync reads claimedSubscriptions and throws an
 * InvalidOperationException whose message carries the docId; ShowOwnershipConflictAsync splits
 * that message apart again to build a dialog and a log line. Each client created here with new
 * HttpClient() is the nested HttpClient, whose handler passes every address through CloudUrl. The
 * remaining helpers convert between Firestore's typed value wrappers and plain CLR values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using eldaTor.Models; // Right, models are in here

namespace eldaTor.Services
{
    public static partial class FirebaseAuthService
    {
        public static async Task<(string? Id, string? CheckoutSessionJson)> CreateOneTimeCheckoutSessionDocAsync(
            string projectId, string idToken, string uid, string priceId,
            string successUrl, string cancelUrl, int quantity = 1)
        {
            // The id is chosen here and sent as the documentId query parameter, so the caller
            // knows the new document's id without parsing the response.
            string docId = Guid.NewGuid().ToString();
            string url   = $"https://firestore.googleapis.com/v1/projects/{projectId}/databases/(default)/" +
                           $"documents/customers/{uid}/checkout_sessions?documentId={docId}";

            // Each field uses Firestore's REST wrapper form, {"stringValue": ...} or
            // {"integerValue": ...}; quantity is sent as text because integerValue is given as a
            // JSON string.
            var payload = new
            {
                price       = new { stringValue = priceId },
                mode        = new { stringValue = "payment" },
                success_url = new { stringValue = successUrl },
                cancel_url  = new { stringValue = cancelUrl },
                quantity    = new { integerValue = quantity.ToString() }
            };

            string json = JsonSerializer.Serialize(new { fields = payload });

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken);

            var content  = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PostAsync(url, content);
            string body  = await response.Content.ReadAsStringAsync();

            // On failure the status and body go to the console and both tuple parts are null, so
            // callers test Id for null rather than catching an exception.
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"[Stripe] CreateOneTimeCheckoutSession failed: {response.StatusCode}");
                Console.WriteLine(body);
                return (null, null);
            }

            Console.WriteLine("[Stripe] One-time Checkout Session Doc Created: " + body);
            return (docId, body);
        }

        public static async Task<string?> WaitForUrlFieldAsync(
            string projectId, string idToken, string docPath, int maxRetries = 10)
        {
            // With the default of 10 tries this waits about ten seconds before giving up; a
            // maxRetries of 0 or less returns null without any request.
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                var doc = await GetFirestoreDocAsync(projectId, idToken, docPath);
                // A missing document, a document with no fields, or a url without a stringValue
                // all count as not ready yet, and the loop sleeps one second before trying again.
                if (doc?.fields != null && doc.fields.ContainsKey("url") &&
                    doc.fields["url"].TryGetValue("stringValue", out var val))
                {
                    return val.ToString();
                }
                await Task.Delay(1000);
            }
            return null;
        }

        private static bool _isUserLoggedIn = false;

        public static string CurrentSessionToken { get; private set; } = "";

        public static async Task<bool> SyncAppleEntitlementsToFirestoreAsync()
        {
            await Task.CompletedTask;
            return false; 
        }

        // Throws if docId exists and its ownerUid != uid
        private static async Task EnsureExclusiveOwnershipOrThrowAsync(string uid, string idToken, string provider, string externalId)
        {
            // Without a provider and an external id there is nothing to check, so the call passes
            // instead of throwing.
            if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(externalId))
                return;

            var docId = MakeDocId(provider, externalId);
            var url   = $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/claimedSubscriptions/{docId}";

            using var http = new HttpClient();

            HttpResponseMessage resp;
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken);

            string json;
            try
            {
                // A network or read failure is rethrown as the ownership error, so the check fails
                // closed rather than letting the claim through.
                resp = await http.GetAsync(url).ConfigureAwait(false);
                json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                throw new InvalidOperationException($"{OwnershipErr}:{docId}");
            }

            // NotFound means nobody has claimed this subscription yet, which is the normal passing
            // case.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return;
            }

            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new InvalidOperationException($"{OwnershipErr}:{docId}");
            }

            if (!resp.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"{OwnershipErr}:{docId}");
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                // A document with no fields, or an empty or missing ownerUid, is treated as
                // unowned and passes.
                if (!doc.RootElement.TryGetProperty("fields", out var fields))
                    return;

                string owner = fields.TryGetProperty("ownerUid", out var o) &&
                               o.TryGetProperty("stringValue", out var ov)
                    ? (ov.GetString() ?? "")
                    : "";

                // Only an owner that differs from uid throws, and this message adds the owner
                // after a second colon.
                if (!string.IsNullOrEmpty(owner) && owner != uid)
                {
                    throw new InvalidOperationException($"{OwnershipErr}:{docId}:{owner}");
                }
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch
            {
                throw new InvalidOperationException($"{OwnershipErr}:{docId}");
            }
        }

        /// <summary>
        /// Builds a short code from the text before the first underscore and the last ten
        /// characters, e.g. "apple_1234567890123" gives "apple-4567890123"; with no underscore, or
        /// one at index 0, the prefix is "sub", so "abc" gives "sub-abc".
        /// </summary>
        static string ShortSupportRef(string docId)
        {
            if (string.IsNullOrWhiteSpace(docId)) return "";
            int us = docId.IndexOf('_');
            string prefix = us > 0 ? docId.Substring(0, us) : "sub";
            string suffix = docId.Length > 10 ? docId.Substring(docId.Length - 10) : docId;
            return prefix + "-" + suffix;
        }

        static async Task ShowOwnershipConflictAsync(string idToken, string thrownMessage)
        {
            // thrownMessage looks like: "...already linked...:<docId>[:conflictingUid]"
            var parts = (thrownMessage ?? "").Split(':');
            // The docId is read as the text between the first and second colon, matching the
            // messages EnsureExclusiveOwnershipOrThrowAsync builds as long as OwnershipErr itself
            // contains no colon; any owner uid after that is ignored here.
            string docId = parts.Length >= 2 ? parts[1].Trim() : "";

            var details = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(docId))
            {
                details.Add("Support Code: " + ShortSupportRef(docId));
                details.Add("Support Ref: claimedSubscriptions/" + docId);
            }


            var msg = OwnershipErr;
            // Without a docId the dialog shows OwnershipErr alone, and the log uses a fixed note
            // in place of the detail lines.
            if (details.Count > 0) msg += "\n\n" + string.Join("\n", details);

            // Show friendly dialog ...
            Models.DesktopOnlyMessage.ShowPlatformMessage(msg);

            // ... and write one compact Firestore log line with IDs only (no emails, no uids)
            await FirestoreLogger.LogErrorAsync(
                new Exception(OwnershipErr),
                details.Count > 0 ? string.Join(" | ", details) : "Claim collision (no docId)",
                idToken
            );
        }

        /// <summary>
        /// Mirrors a token refresh response; expires_in is kept as a string, matching how it is
        /// declared here.
        /// </summary>
        private class RefreshResponse
        {
            public string? access_token { get; set; }
            public string? id_token { get; set; }
            public string? refresh_token { get; set; }
            public string? expires_in { get; set; }
            public string? token_type { get; set; }
        }

        /// <summary>
        /// Typed view of one Firestore document; each field keeps only the value kinds listed in
        /// FirestoreFieldValue.
        /// </summary>
        private class SingleFirestoreDoc
        {
            public Dictionary<string, FirestoreFieldValue>? fields { get; set; }
            public string? name { get; set; }
            public string? createTime { get; set; }
            public string? updateTime { get; set; }
        }

        private class FirestoreFieldValue
        {
            public string? stringValue { get; set; }
            public string? integerValue { get; set; }
            public string? booleanValue { get; set; }
            public string? timestampValue { get; set; }
        }

        // Helper models for the response
        private class FirestoreDoc
        {
            /// <summary>
            /// Each field maps its value kind, such as "stringValue", to the raw value, so callers
            /// look up the kind by name.
            /// </summary>
            public Dictionary<string, Dictionary<string, object>>? fields { get; set; }
        }

        private class FirestoreListResponse
        {
            public FirestoreDocument[] documents { get; set; }
        }

        private class FirestoreDocument
        {
            public string name { get; set; }
            public Dictionary<string, object> fields { get; set; }
            public string createTime { get; set; }
        }

        public class License
        {
            public string LicenseId { get; set; }
            public string Email { get; set; }
            public string ExpirationTimestamp { get; set; }
            public int Quantity { get; set; } 
        }

        /// <summary>
        /// One element of a runQuery result array; document stays null for entries that carry only
        /// a readTime.
        /// </summary>
        private class RunQueryResponse
        {
            public FirestoreDocument document { get; set; }
            public string readTime { get; set; }
        }
        public record ClaimResult(ClaimStatus Status, string? OwnerUid = null, string? Message = null, string? DocId = null);

        public record MainMenuUpdateDoc(
            int Id,
            string Color,
            string IosMessage,
            string AndroidMessage,
            string DesktopMessage,
            string DestinationUrl);

        /// <summary>
        /// The two-second timeout bounds each request made through this shared client; new
        /// HttpClient here builds the nested class, so its requests are also rewritten by CloudUrl.
        /// </summary>
        static readonly System.Net.Http.HttpClient _netClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

        /// <summary>
        /// With the setting ELDATOR_CLOUD_URL (e.g. http://127.0.0.1:5057) a Google address goes to
        /// the local stand-in instead: https://firestore.googleapis.com/v1/... becomes
        /// {ELDATOR_CLOUD_URL}/firestore/v1/..., and likewise identitytoolkit, securetoken,
        /// clients3 (the connection check) and firebasestorage (as /storage). Unset, the address
        /// is kept.
        /// </summary>
        public static string CloudUrl(string url)
        {
            // The variable is read on every call, so changing it affects later requests without a
            // restart.
            var local = Environment.GetEnvironmentVariable("ELDATOR_CLOUD_URL");
            if (string.IsNullOrWhiteSpace(local) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                !(uri.Host.EndsWith(".googleapis.com") || uri.Host.EndsWith(".google.com")))
                return url;
            // The first host label names the service, e.g. firebasestorage.googleapis.com/v0/b/x
            // becomes {ELDATOR_CLOUD_URL}/storage/v0/b/x; a trailing slash on the setting is
            // dropped so the joined path has a single slash.
            var service = uri.Host.Split('.')[0];
            return local.TrimEnd('/') + "/" + (service == "firebasestorage" ? "storage" : service) + uri.PathAndQuery;
        }

        /// <summary>
        /// Inside FirebaseAuthService the name HttpClient means this client, whose requests pass
        /// through CloudUrl, so every address the class sends to follows ELDATOR_CLOUD_URL.
        /// </summary>
        public class HttpClient : System.Net.Http.HttpClient
        {
            /// <summary>
            /// The handler chain is CloudUrlHandler in front of a plain HttpClientHandler, so every
            /// send is rewritten before it reaches the network.
            /// </summary>
            public HttpClient() : base(new CloudUrlHandler()) { }

            private sealed class CloudUrlHandler : DelegatingHandler
            {
                public CloudUrlHandler() : base(new HttpClientHandler()) { }

                protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
                {
                    var url = CloudUrl(request.RequestUri!.AbsoluteUri);
                    // RequestUri is replaced only when CloudUrl changed the address, so with the
                    // setting unset the request is forwarded untouched.
                    if (url != request.RequestUri.AbsoluteUri) request.RequestUri = new Uri(url);
                    return base.SendAsync(request, cancellationToken);
                }
            }
        }

        public static async Task<FirebaseAuthService.MainMenuUpdateDoc?> GetMainMenuUpdateDocAsync()
        {
            string url = "https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/appConfig/mainMenuUpdate";

            // unauthenticated public read
            string responseArray = await SendFirestoreRequestAsync(HttpMethod.Get, url, "", null);
            // An empty reply, an error object, or a document without fields all return null, so
            // callers only see a fully read document or nothing.
            if (string.IsNullOrWhiteSpace(responseArray)) return null;

            using var doc = JsonDocument.Parse(responseArray);

            if (doc.RootElement.TryGetProperty("error", out _))
            {
                return null;
            }

            if (!doc.RootElement.TryGetProperty("fields", out var fields))
            {
                return null;
            }

            // Missing fields default to 0 and "", so a partly filled document still yields a
            // record.
            int id = GetFieldInt(fields, "id");
            var color = GetFieldString(fields, "color");
            var iosMessage = GetFieldString(fields, "iosMessage");
            var androidMessage = GetFieldString(fields, "androidMessage");
            var desktopMessage = GetFieldString(fields, "desktopMessage");
            var destinationUrl = GetFieldString(fields, "destinationUrl");

            return new MainMenuUpdateDoc(id, color, iosMessage, androidMessage, desktopMessage, destinationUrl);
        }

        // Extracts plain string from Firestore fields
        internal static string GetFieldString(JsonElement fields, string name)
        {
            if (!fields.TryGetProperty(name, out var v)) return "";

            // An integerValue is returned as its text; boolean, timestamp and other kinds give "".
            if (v.TryGetProperty("stringValue", out var s))
                return s.GetString() ?? "";

            if (v.TryGetProperty("integerValue", out var i))
                return i.GetString() ?? "";

            return "";
        }

        internal static int GetFieldInt(JsonElement fields, string name)
        {
            if (!fields.TryGetProperty(name, out var v)) return 0;

            // Both integer and string forms are parsed, e.g. {"stringValue":"10"} gives 10;
            // anything unparseable gives 0.
            if (v.TryGetProperty("integerValue", out var i) && int.TryParse(i.GetString(), out var ival))
                return ival;

            // tolerate stringValue "10"
            if (v.TryGetProperty("stringValue", out var s) && int.TryParse(s.GetString(), out var sval))
                return sval;

            return 0;
        }

        internal static string ExtractNormalizedJson(object raw)
        {
            var s = ClassesManager.ExtractJsonString(raw);
            // A blank payload becomes "[]" so the parsers below deserialize it to an empty list.
            return NormalizeJsonString(string.IsNullOrWhiteSpace(s) ? "[]" : s);
        }

        internal static System.Collections.Generic.List<CreatedClassesData> ParseClasses(System.Collections.Generic.Dictionary<string, object>? d)
        {
            // A null dictionary or a missing classesJson key gives an empty list, and so does JSON
            // that deserializes to null; the three parsers below follow the same rule with their
            // own keys.
            if (d?.TryGetValue("classesJson", out var raw) == true)
            {
                return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<CreatedClassesData>>(ExtractNormalizedJson(raw))
                       ?? new System.Collections.Generic.List<CreatedClassesData>();
            }

            return new System.Collections.Generic.List<CreatedClassesData>();
        }

        internal static System.Collections.Generic.List<RoutinesManager.CreatedWeeklyRoutineData> ParseRoutines(System.Collections.Generic.Dictionary<string, object>? d)
        {
            if (d?.TryGetValue("routinesJson", out var raw) == true)
            {
                return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<RoutinesManager.CreatedWeeklyRoutineData>>(ExtractNormalizedJson(raw))
                       ?? new System.Collections.Generic.List<RoutinesManager.CreatedWeeklyRoutineData>();
            }

            return new System.Collections.Generic.List<RoutinesManager.CreatedWeeklyRoutineData>();
        }

        internal static System.Collections.Generic.List<CreatedLayoutData> ParseLayouts(System.Collections.Generic.Dictionary<string, object>? d)
        {
            if (d != null && d.TryGetValue("layoutsJson", out var raw))
            {
                return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<CreatedLayoutData>>(ExtractNormalizedJson(raw))
                       ?? new System.Collections.Generic.List<CreatedLayoutData>();
            }

            return new System.Collections.Generic.List<CreatedLayoutData>();
        }

        internal static System.Collections.Generic.List<CreatedSeatingChartData> ParseSeatingCharts(System.Collections.Generic.Dictionary<string, object>? d)
        {
            if (d != null && d.TryGetValue("seatingChartsJson", out var raw))
            {
                return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<CreatedSeatingChartData>>(ExtractNormalizedJson(raw))
                       ?? new System.Collections.Generic.List<CreatedSeatingChartData>();
            }

            return new System.Collections.Generic.List<CreatedSeatingChartData>();
        }


        // Convert CLR value -> Firestore value object
        internal static System.Collections.Generic.Dictionary<string, object> ToFirestoreValue(object? value)
        {
            // Produces a one-entry wrapper dictionary, e.g. 42 gives {"integerValue":"42"} and a
            // DateTime gives its UTC round-trip "o" text; any other type, such as a double, falls
            // to stringValue through ToString.
            return value switch
            {
                null     => new System.Collections.Generic.Dictionary<string, object> { ["nullValue"] = null },
                bool b   => new System.Collections.Generic.Dictionary<string, object>
                            { ["booleanValue"] = b ? "true" : "false" },
                int i    => new System.Collections.Generic.Dictionary<string, object>
                            { ["integerValue"] = i.ToString() },
                long l   => new System.Collections.Generic.Dictionary<string, object>
                            { ["integerValue"] = l.ToString() },
                DateTime dt => new System.Collections.Generic.Dictionary<string, object> {
                    ["timestampValue"] = dt.ToUniversalTime().ToString("o")
                },
                _        => new System.Collections.Generic.Dictionary<string, object>
                            { ["stringValue"] = value?.ToString() ?? "" }
            };
        }

        internal static string FormatExpiration(DateTime utc)
        {
            // DateTime.MaxValue marks a lifetime subscription; any other value is shown as a local
            // date in the "MMM d, yyyy" format.
            if (utc == DateTime.MaxValue)
                return "never (lifetime)";
            return utc.ToLocalTime().ToString("MMM d, yyyy");
        }

        internal static void ShowLinkSuccessMessage(DateTime expirationUtc)
        {
            string displayDate = FormatExpiration(expirationUtc);

            // Days are rounded up, so 7.2 days left counts as 8 and gets the trial tip, 30 days
            // gets the monthly tip, and more than 60 gets none; an expiry already past gives zero
            // or less and also gets the trial tip.
            int days = expirationUtc == DateTime.MaxValue
                       ? int.MaxValue
                       : (int)Math.Ceiling((expirationUtc - DateTime.UtcNow).TotalDays);

            string tip = "";
            if (expirationUtc != DateTime.MaxValue)
            {
                if (days <= 8)
                {
                    tip = "\nIf you are on a trial, please re-sync once your trial is over to extend your expiration date to its full time.";
                }
                else if (days <= 60)
                {
                    tip = "\nIf you are on a monthly plan, consider switching to a yearly plan, or subscribe on the device you use most instead so you don’t have to re-sync as often.";
                }
            }

            DesktopOnlyMessage.ShowPlatformMessage(
                "Success! Your subscription was linked to your account. Expires: " + displayDate + "." + tip
            );
        }

    }
}
