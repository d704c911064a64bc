/*
 * Works out the signed-in user's subscription role and keeps the cached role in UserLocalData and
 * the customer document in Firestore in step. CheckUserSubscriptionRoleAsync is the entry point.
 * Offline, it answers only from the cached role and its expiration. Online, it returns a
 * still-active cached role at once and refreshes in the background; otherwise it checks the cloud
 * GlobalRole, then HandleDesktopAsync (lifetime payment, subscription, access code), then
 * FallbackAsync (email license, demo, "None"). Roles found along the way are written back through
 * SetGlobalRoleAsync, which can first check ownership in claimedSubscriptions, and every Firestore
 * call goes through SendFirestoreRequestAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using eldaTor.Models;

namespace eldaTor.Services
{
    public static partial class FirebaseAuthService
    {
        /// <summary>
        /// Resolution order matters: a non-null result from HandleDesktopAsync wins over an active
        /// cloud GlobalRole, and the cloud role beats FallbackAsync. The cloud role is stored in
        /// CurrentUserRole before HandleDesktopAsync runs, so that method's "Active (Stripe)"
        /// short-circuit sees the cloud value.
        /// </summary>
        public static async Task<string> CheckUserSubscriptionRoleAsync()
        {
            // Captured once, so both offline checks compare against the same device UTC instant.
            var now = DateTime.UtcNow;

            // When the probe reports no connection, no network call is made at all and the answer
            // comes only from UserLocalData.
            if (!await HasInternetAsync(1000).ConfigureAwait(false))
            {
                // ---------- OFFLINE MODE ----------
                if (TryGetLocalActiveExpiration(out var role, out var expiration) && expiration > now)
                {
                    // For example, a cached "Active (iOS)" whose
                    // AppleSubscriptionEstimatedExpiration is still in the future is returned.
                    // "Lifetime" always passes because its expiration is DateTime.MaxValue.
                    return role;
                }

                // "Demo" needs its own check because TryGetLocalActiveExpiration returns false for
                // it, having no expiration to read.
                if (string.Equals(UserLocalData.CurrentUserRole, "Demo", StringComparison.OrdinalIgnoreCase))
                {
                    return "Demo";
                }

                // Any other cached role is returned unchanged, including an "Active (...)" role
                // whose expiration has passed; a null cache becomes "None".
                return UserLocalData.CurrentUserRole ?? "None";
            }

            // ---------- ONLINE MODE ----------
            // Instant path: a locally held role that is still active is returned at once.
            // A background refresh is started so changes made elsewhere are picked up.
            if (TryGetLocalActiveExpiration(out var localRole, out var localExpiration)
                && localExpiration > DateTime.UtcNow)
            {
                // Fire-and-forget: the discard means the caller gets localRole without waiting,
                // and the refresh can change UserLocalData afterwards through HandleDesktopAsync.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var uidB = GetCurrentUserId();
                        var tokenB = await GetValidIdTokenAsync();
                        await BackgroundRefreshSubscriptionAsync(uidB, tokenB).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Never let a background refresh crash the app.
                    }
                });

                // Re-stores the role read from the cache; for a null cache
                // TryGetLocalActiveExpiration would have returned false, so this branch never
                // writes "None".
                UserLocalData.CurrentUserRole = localRole;
                return localRole;
            }

            var uid = GetCurrentUserId();
            var idToken = await GetValidIdTokenAsync();
            // When this is false, every cloud step below is skipped, HandleDesktopAsync returns
            // null, and the result comes from FallbackAsync using the device clock.
            var loggedIn = !string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(idToken);

            // Cleared on every online pass, so the message only shows when this call finds an
            // expired mobile role.
            UserLocalData.ShowExpiredMobileSubscriptionMessage = false;
            // DateTime.MinValue is the sentinel for "no server time"; HandleDesktopAsync and
            // FallbackAsync replace it with DateTime.UtcNow.
            DateTime serverNow = DateTime.MinValue;
            if (loggedIn)
            {
                await ServerTimeProvider.UpdateServerTimeAsync(uid!, idToken!);
                serverNow = ServerTimeProvider.CurrentServerTime;
            }

            string? roleFromCloud = null;
            bool hadCloudRole = false;
            if (loggedIn)
            {
                // GetGlobalRoleAsync returns null when the role or its expiration is missing or
                // the expiration has passed, so a non-empty value here is an active role.
                roleFromCloud = await GetGlobalRoleAsync(uid!, idToken!);
                hadCloudRole = !string.IsNullOrEmpty(roleFromCloud);
                if (hadCloudRole)
                {
                    UserLocalData.CurrentUserRole = roleFromCloud;
                }
                else
                {
                    // Only reached when there is no active cloud role; it becomes true when the
                    // stored role was a mobile one that has now expired.
                    UserLocalData.ShowExpiredMobileSubscriptionMessage =
                        await HadExpiredMobileGlobalRoleAsync(uid!, idToken!, serverNow);
                }
            }

            // HandleDesktopAsync can also overwrite CurrentUserRole and the cloud GlobalRole,
            // replacing the value stored just above.
            var desktopRole = await HandleDesktopAsync(loggedIn, uid, idToken, serverNow);
            if (desktopRole != null)
            {
                return desktopRole;
            }

            if (hadCloudRole)
            {
                return roleFromCloud!;
            }

            // Reached when neither the desktop checks nor the cloud produced a role; FallbackAsync
            // always ends by setting CurrentUserRole.
            return await FallbackAsync(serverNow);
        }

        /// <summary>
        /// Returns true only when the user document holds "Active (iOS)" or "Active (Android)" with
        /// an expiration at or before serverNow. For example, an Android role that expired an hour
        /// earlier gives true, while a missing document, role or expiration gives false. When
        /// serverNow is DateTime.MinValue, almost no expiration qualifies.
        /// </summary>
        private static async Task<bool> HadExpiredMobileGlobalRoleAsync(
            string uid, string idToken, DateTime serverNow)
        {
            var doc = await GetUserDocument(uid, idToken);
            if (doc == null) return false;
            var role = ExtractStringValue(doc.GetValueOrDefault("GlobalRole"));
            var expiration = ExtractTimestampValueFromField(doc.GetValueOrDefault("globalRoleExpiration"));
            if (!expiration.HasValue) return false;
            return (string.Equals(role, "Active (iOS)", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(role, "Active (Android)", StringComparison.OrdinalIgnoreCase))
                   && expiration.Value <= serverNow;
        }

        /// <summary>
        /// Runs the server-time update and the desktop checks without reading the cloud GlobalRole
        /// or running FallbackAsync. Its effects are only the writes HandleDesktopAsync makes, and
        /// each stage swallows its own exceptions so one failure does not stop the next.
        /// </summary>
        private static async Task BackgroundRefreshSubscriptionAsync(string uid, string idToken)
        {
            var loggedIn = !string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(idToken);
            DateTime serverNow = DateTime.MinValue;
            if (loggedIn)
            {
                try
                {
                    await ServerTimeProvider.UpdateServerTimeAsync(uid, idToken)
                        .ConfigureAwait(false);
                    serverNow = ServerTimeProvider.CurrentServerTime;
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            try
            {
                // If the server-time update failed, serverNow is still DateTime.MinValue and
                // HandleDesktopAsync compares against the device clock.
                await HandleDesktopAsync(loggedIn, uid, idToken, serverNow)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        // Returns the locally held role and its expiration in UTC.
        // Used for the instant first paint while a background refresh validates
        // against the network.
        private static bool TryGetLocalActiveExpiration(out string role, out DateTime expirationUtc)
        {
            // Returns true only for the listed roles that have a recorded expiration. It does not
            // compare the expiration with the current time; callers do that. "Demo", "None",
            // "Staff License" and any other string return false.
            role = UserLocalData.CurrentUserRole ?? "None";
            expirationUtc = DateTime.MinValue;

            switch (role)
            {
                case "Lifetime":
                    // treat as effectively non-expiring
                    expirationUtc = DateTime.MaxValue;
                    return true;
                case "Active (iOS)":
                    expirationUtc = UserLocalData.AppleSubscriptionEstimatedExpiration;
                    // DateTime.MinValue means no expiration was ever recorded for that store, so
                    // the cached role cannot be trusted as active.
                    return expirationUtc != DateTime.MinValue;
                case "Active (Android)":
                    expirationUtc = UserLocalData.AndroidSubscriptionEstimatedExpiration;
                    return expirationUtc != DateTime.MinValue;
                case "Active (Stripe)":
                    expirationUtc = UserLocalData.StripeSubscriptionEstimatedExpiration;
                    return expirationUtc != DateTime.MinValue;
                case "Active (Access Code)":
                    expirationUtc = UserLocalData.AccessCodeExpiration;
                    return expirationUtc != DateTime.MinValue;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null when none of the three entitlements applies. In order, it checks a lifetime
        /// payment, then an active or trialing subscription, then an unexpired access code. Each
        /// success updates UserLocalData, writes GlobalRole through SetGlobalRoleAsync and returns
        /// the role name.
        /// </summary>
        private static async Task<string?> HandleDesktopAsync(bool loggedIn, string? uid, string? idToken, DateTime serverNow)
        {
            if (!loggedIn)
            {
                return null;
            }

            var now = DateTime.UtcNow;
            // The loggedIn test always holds here after the early return, so this only prefers
            // server time when it is available.
            var effectiveNow = loggedIn && serverNow != DateTime.MinValue ? serverNow : now;

            // Short-circuit before any network call if already confirmed active.
            if (UserLocalData.CurrentUserRole == "Active (Stripe)"
                && UserLocalData.StripeSubscriptionEstimatedExpiration != DateTime.MinValue
                && UserLocalData.StripeSubscriptionEstimatedExpiration > effectiveNow)
            {
                return "Active (Stripe)";
            }

            // Any single payment record is enough to grant "Lifetime".
            var lifetimes = await GetUserLifetimePayments(uid!, idToken!, "STRIPE_LIFETIME_PRODUCT_ID");
            if (lifetimes.Any())
            {
                UserLocalData.CurrentUserRole = "Lifetime";
                // MaxValue lets TryGetLocalActiveExpiration and later comparisons treat the
                // entitlement as never expiring.
                UserLocalData.StripeSubscriptionEstimatedExpiration = DateTime.MaxValue;

                // Best-effort backfill of the Lifetime role into the user document.
                var lifetimePayment = lifetimes.First();
                // The record id falls back from "id" to "paymentIntentId". When both are missing,
                // the backfill is skipped but "Lifetime" is still returned.
                var paymentRecordId = ExtractStringValue(lifetimePayment.GetValueOrDefault("id"))
                                      ?? ExtractStringValue(lifetimePayment.GetValueOrDefault("paymentIntentId"));
                if (!string.IsNullOrWhiteSpace(paymentRecordId))
                {
                    // Provider "stripe" skips the apple/google claim check. SetGlobalRoleAsync
                    // throws when the write fails, and that exception leaves this method.
                    await SetGlobalRoleAsync(uid!, idToken!, "Lifetime", DateTime.MaxValue, "stripe", paymentRecordId);
                }
                return "Lifetime";
            }

            // Fetch the active Stripe subscription state
            var subUrl = $"https://firestore.googleapis.com/v1/projects{"/"}{FirebaseProjectId}/databases/(default)/documents/customers/{uid}/subscriptions";
            // A transport failure yields empty text, which leaves subList null and moves on to the
            // access-code check.
            var subResponse = await SendFirestoreRequestAsync(HttpMethod.Get, subUrl, idToken!);
                var subList = string.IsNullOrWhiteSpace(subResponse) ? null : JsonSerializer.Deserialize<FirestoreListResponse>(subResponse);
                if (subList != null && subList.documents != null && subList.documents.Length > 0)
                {
                    // Status is compared in lower case, so "Active" and "TRIALING" also match;
                    // among several matches, the most recently created document wins.
                    var activeSub = subList.documents
                        .Where(d => new[] {"active", "trialing"}.Contains(ExtractStringValue(d.fields.GetValueOrDefault("status"))?.ToLower()))
                        .OrderByDescending(d => DateTime.Parse(d.createTime))
                        .FirstOrDefault();

                    if (activeSub != null)
                    {
                        // For example, a name ending in ".../subscriptions/abc" gives "abc", which
                        // is used as the externalId in the GlobalRole write.
                        var subId = DocIdFromName(activeSub.name!);

                        var periodEnd = ExtractTimestampValueFromField(activeSub.fields.GetValueOrDefault("current_period_end"));
                        // Without current_period_end, six months from effectiveNow is assumed: an
                        // effectiveNow in January gives an expiration in July.
                        var stripeExpiration = periodEnd.HasValue ? periodEnd.Value : effectiveNow.AddMonths(6);

                        // A subscription whose period end has passed falls through to the
                        // access-code check instead of returning.
                        if (stripeExpiration > effectiveNow)
                        {
                            UserLocalData.CurrentUserRole = "Active (Stripe)";
                            UserLocalData.StripeSubscriptionEstimatedExpiration = stripeExpiration;

                            if (!string.IsNullOrWhiteSpace(subId))
                            {
                                await SetGlobalRoleAsync(uid!, idToken!, "Active (Stripe)", stripeExpiration, "stripe", subId);
                            }
                            return "Active (Stripe)";
                        }
                    }
                }

            // This path needs both a future accessCodeExpiration and a non-empty accessCodeRole;
            // the value of accessCodeRole is only checked for presence.
            var userDoc = await GetUserDocument(uid!, idToken!);
            if (userDoc != null && userDoc.TryGetValue("accessCodeExpiration", out var expObj))
            {
                var expDt = ExtractTimestampValueFromField(expObj);
                if (expDt.HasValue && expDt.Value > effectiveNow)
                {
                    var accessCodeRolesAssigned = ExtractStringValue(userDoc.GetValueOrDefault("accessCodeRole"));
                    if (accessCodeRolesAssigned != null && !string.IsNullOrEmpty(accessCodeRolesAssigned))
                    {
                        UserLocalData.CurrentUserRole = "Active (Access Code)";
                        UserLocalData.AccessCodeExpiration = expDt.Value;
                        // A null provider and externalId skip every ownership check, so this is a
                        // plain two-field write.
                        await SetGlobalRoleAsync(uid!, idToken!, "Active (Access Code)", expDt.Value, null, null);
                        return "Active (Access Code)";
                    }
                }
            }

            // Null tells the caller to use the cloud role or FallbackAsync.
            return null;
        }

        /// <summary>
        /// Order is email license, then demo, then "None", and CurrentUserRole is overwritten on
        /// every path. Time comes from serverNow, or the device clock when serverNow is the
        /// sentinel.
        /// </summary>
        private static async Task<string> FallbackAsync(DateTime serverNow)
        {
            var now = serverNow == DateTime.MinValue ? DateTime.UtcNow : serverNow;
            // --- Email License Check ---
            var email = GetCurrentUserEmail();
            bool hasValidLicense = !string.IsNullOrEmpty(email);
            if (hasValidLicense)
            {
                // Only called with a non-empty email, so a signed-out user goes straight to the
                // demo check.
                hasValidLicense = await HasValidLicenseForEmailAsync(email!);
            }
            if (hasValidLicense)
            {
                var role = "Staff License";
                UserLocalData.CurrentUserRole = role;
                return role;
            }
            // --- Demo local check ---
            if ((UserLocalData.CurrentUserRole == "None" || UserLocalData.CurrentUserRole == "Demo") &&
                UserLocalData.DemoStartLocal != DateTime.MinValue)
            {
                var demoElapsed = now - UserLocalData.DemoStartLocal;
                if (demoElapsed < TimeSpan.FromDays(-1))
                {
                    var role = "Demo";
                    UserLocalData.CurrentUserRole = role;
                    return role;
                }
            }

            // Every path that did not return earlier ends here, for example a user with no license
            // and no recorded demo start.
            var noneRole = "None";
            UserLocalData.CurrentUserRole = noneRole;
            return noneRole;
        }

        /// <summary>
        /// Keeps the demo start at the earliest of the local and cloud values, so reinstalling or
        /// clearing local data cannot restart the demo. For example, with local day 10 and cloud
        /// day 5, day 5 is kept locally and nothing is written; with local day 3 and cloud day 5,
        /// day 3 is also patched to the cloud.
        /// </summary>
        private static async Task SyncDemoStartAsync(string uid, string idToken)
        {
            // With no local start, the current time is used, so the first sync starts the demo
            // clock now.
            var localStartUtc = UserLocalData.DemoStartLocal == DateTime.MinValue ? DateTime.UtcNow : UserLocalData.DemoStartLocal.ToUniversalTime();
            var userData = await GetUserDocument(uid, idToken);
            DateTime? cloudStart = null;
            if (userData != null && userData.TryGetValue("demoStartUtc", out var s))
            {
                cloudStart = ExtractTimestampValueFromField(s)?.ToUniversalTime();
            }

            if (cloudStart == null)
            {
                // The patch requires the document to exist and its failure is not reported, but
                // the local value is set either way.
                await PatchTimestampField(uid, idToken, "demoStartUtc", localStartUtc);
                UserLocalData.DemoStartLocal = localStartUtc;
                return;
            }

            var earliest = cloudStart.Value < localStartUtc ? cloudStart.Value : localStartUtc;
            // This reduces to localStartUtc being strictly earlier than the cloud value; equal
            // times cause no write.
            if (earliest == localStartUtc && localStartUtc < cloudStart.Value)
            {
                await PatchTimestampField(uid, idToken, "demoStartUtc", earliest);
            }

            UserLocalData.DemoStartLocal = earliest;
        }

        /// <summary>
        /// The update mask limits the write to one field, and currentDocument.exists=true stops it
        /// from creating a missing document. The value is written in round-trip "o" format, so its
        /// DateTimeKind decides whether it carries a UTC suffix.
        /// </summary>
        private static async Task PatchTimestampField(
            string uid, string idToken, string fieldName, DateTime utcValue)
        {
            var url = $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents/customers/{uid}?currentDocument.exists=true&updateMask.fieldPaths={fieldName}";
            var body = new
            {
                fields = new Dictionary<string, object>
                {
                    [fieldName] = new { timestampValue = utcValue.ToString("o") }
                }
            };
            var json = JsonSerializer.Serialize(body);

            await SendFirestoreRequestAsync(HttpMethod.Patch, url, idToken, json);
        }

        /// <summary>
        /// A new client is built for each request; without a token, no Authorization header is
        /// added and the request is sent unauthenticated.
        /// </summary>
        private static HttpClient CreateAuthorizedClient(string? idToken)
        {
            var client = new HttpClient();
            if (!string.IsNullOrEmpty(idToken))
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", idToken);
            }
            return client;
        }

        /// <summary>
        /// On a non-success status with throwOnNonSuccess false, the error body text is returned,
        /// not an empty string. Empty text is returned only when an exception such as a timeout or
        /// transport error is swallowed, which is why callers test for blank text.
        /// </summary>
        private static async Task<string> SendFirestoreRequestAsync(
            HttpMethod method,
            string url,
            string? idToken,
            string? jsonBody = null,
            bool throwOnNonSuccess = false)
        {
            try
            {
                using var client = CreateAuthorizedClient(idToken);
                // A request that exceeds the 10-second limit surfaces as TaskCanceledException and
                // is handled by the first catch.
                client.Timeout = TimeSpan.FromSeconds(10);
                using var request = new HttpRequestMessage(method, url);
                if (jsonBody != null)
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                }
                using var response = await client.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode && throwOnNonSuccess)
                {
                    throw new HttpRequestException($"Firestore {method} {url} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                }
                return responseContent;
            }
            catch (TaskCanceledException)
            {
                if (throwOnNonSuccess) throw;
            }
            catch (HttpRequestException)
            {
                if (throwOnNonSuccess) throw;
            }
            catch (Exception)
            {
                if (throwOnNonSuccess) throw;
            }
            // Only reached after a swallowed exception; callers treat empty text as "no data".
            return string.Empty;
        }

        /// <summary>
        /// Writes GlobalRole and globalRoleExpiration together, after an optional ownership check.
        /// For "apple" or "google" with an externalId, a failed claim lookup silently skips the
        /// write, and ownership by anyone else throws with the claim document id after the final
        /// colon. Other providers check ownership only when requireExclusiveClaim is true.
        /// </summary>
        public static async Task SetGlobalRoleAsync(string uid, string idToken, string role, DateTime expiration, string? provider, string? externalId, bool requireExclusiveClaim = false)
        {
            // An apple or google provider with a blank externalId skips the claim check entirely
            // and goes straight to the write.
            if ((string.Equals(provider, "apple", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(provider, "google", StringComparison.OrdinalIgnoreCase)) &&
                !string.IsNullOrWhiteSpace(provider) && !string.IsNullOrWhiteSpace(externalId))
            {
                var claimState = await GetClaimDocStateAsync(provider, externalId, idToken);
                if (claimState == ClaimDocState.LookupFailed) return;
                if (claimState != ClaimDocState.OwnedByYou)
                {
                    throw new InvalidOperationException($"This subscription is already linked to another account. Please contact support for assistance.:{MakeDocId(provider, externalId)}");
                }
            }
            else if (requireExclusiveClaim && !string.IsNullOrWhiteSpace(provider) && !string.IsNullOrWhiteSpace(externalId))
            {
                await EnsureExclusiveOwnershipOrThrowAsync(uid, idToken, provider, externalId);
            }
            // Both fields are named in the update mask, so the rest of the customer document is
            // left unchanged.
            var url = $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents/customers/{uid}?updateMask.fieldPaths=GlobalRole&updateMask.fieldPaths=globalRoleExpiration";
            var body = new
            {
                fields = new Dictionary<string, object>
                {
                    ["GlobalRole"] = new { stringValue = role },
                    ["globalRoleExpiration"] = new { timestampValue = expiration.ToUniversalTime().ToString("o") }
                }
            };
            var json = JsonSerializer.Serialize(body);

            // Unlike most writes here, this one throws on failure, so callers must expect an
            // exception.
            await SendFirestoreRequestAsync(HttpMethod.Patch, url, idToken, json, throwOnNonSuccess: true);
        }

        /// <summary>
        /// Null or blank input gives "[]". Text starting with "{ stringValue =", the form an
        /// anonymous object such as new { stringValue = ... } takes when turned into a string, is
        /// cut down to its bracketed part, so "{ stringValue = [1,2] }" gives "[1,2]". Any other
        /// text is returned trimmed.
        /// </summary>
        private static string? NormalizeJsonString(string? s)
        {
            var t = s?.Trim();
            if (string.IsNullOrEmpty(t))
            {
                return "[]";
            }

            if (t.StartsWith("{ stringValue =", StringComparison.Ordinal))
            {
                int open = t.IndexOf('[');
                int close = t.LastIndexOf(']');
                if (open >= 0 && close >= open)
                {
                    return t.Substring(open, close - open + 1);
                }

                open = t.IndexOf('{', 1);
                close = t.LastIndexOf('}');
                if (open >= 0 && close > open)
                {
                    return t.Substring(open, close - open + 1);
                }
            }

            return t;
        }

        /// <summary>
        /// Creates the claimedSubscriptions document only if it does not exist yet, which makes the
        /// first account to claim an external subscription its owner. On a conflict-like failure,
        /// it re-reads the claim to tell "mine" from "someone else's"; other failures return
        /// ClaimStatus.Error.
        /// </summary>
        private static async Task<ClaimResult> ClaimExternalSubAsync(
            string uid,
            string idToken,
            string provider,
            string externalId)
        {
            if (string.IsNullOrWhiteSpace(provider))
                throw new ArgumentException("provider cannot be empty");
            if (string.IsNullOrWhiteSpace(externalId))
                throw new ArgumentException("externalId cannot be empty");

            // The same id is produced by SetGlobalRoleAsync and ClaimIfUnclaimedOrThrowAsync, so
            // all of them refer to one claim document.
            var docId = MakeDocId(provider, externalId);

            // Full doc path used in 'currentDocument.exists == false' AND 'name'
            var fullDocName =
                $"projects/{FirebaseProjectId}/databases/(default)/documents/claimedSubscriptions/{docId}";

            // Commit endpoint
            var url =
                $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents:commit";

            // Only create owner/provider here
            var body = new
            {
                writes = new object[]
                {
                    new
                    {
                        // With exists = false as a precondition, the commit fails instead of
                        // overwriting an existing claim, so a second account cannot take over
                        // ownership.
                        update = new
                        {
                            name = fullDocName,
                            fields = new Dictionary<string, object>
                            {
                                ["provider"] = new { stringValue = provider },
                                ["ownerUid"] = new { stringValue = uid }
                            }
                        },
                        currentDocument = new
                        {
                            exists = false
                        }
                    }
                }
            };

            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };

            var resp = await http.SendAsync(req).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            // commit success --> write succeeded
            if (resp.IsSuccessStatusCode)
            {
                // Claimed means this call created the document; a repeat call by the same user
                // fails the precondition and is resolved below.
                return new ClaimResult(ClaimStatus.Claimed, DocId: docId);
            }

            // Try to inspect the error for more detail.
            string? status = null;
            string? message = null;

            try
            {
                // Blank bodies are parsed as "{}" to avoid a parse exception; malformed JSON is
                // caught, leaving status and message null.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    if (err.TryGetProperty("status", out var statusEl))
                        status = statusEl.GetString();
                    if (err.TryGetProperty("message", out var msgEl))
                        message = msgEl.GetString();
                }
            }
            catch
            {
                // ignore parse errors, we'll still treat as claim conflict if code looks like one
            }

            // Any of these may mean the subscription is already claimed.
            if (resp.StatusCode == HttpStatusCode.Conflict ||                      // 409
                resp.StatusCode == HttpStatusCode.Forbidden ||                     // 403 (rules say no)
                resp.StatusCode == HttpStatusCode.Unauthorized||                   // 401
                string.Equals(status, "ALREADY_EXISTS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "FAILED_PRECONDITION", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "PERMISSION_DENIED", StringComparison.OrdinalIgnoreCase))
            {
                // A re-read decides the outcome, because a 403 or precondition failure alone does
                // not show who owns the claim.
                var after = await GetClaimDocStateAsync(provider, externalId, idToken).ConfigureAwait(false);
                if (after == ClaimDocState.OwnedByYou) return new ClaimResult(ClaimStatus.AlreadyOwnedByYou, DocId: docId);
                if (after == ClaimDocState.OwnedByOther) return new ClaimResult(ClaimStatus.LinkedToAnotherUser, DocId: docId);
                // Claim state could not be determined
                return new ClaimResult(ClaimStatus.Error, Message: $"Claim create failed and state unknown. HTTP {(int)resp.StatusCode} {resp.StatusCode}, status={status}, msg={message}", DocId: docId);
            }

            // Generic failure
            return new ClaimResult(
                Status: ClaimStatus.Error,
                Message: $"HTTP {(int)resp.StatusCode} {resp.StatusCode}: {message}",
                DocId: docId);
        }

        /// <summary>
        /// Turns a claim result into success or an exception. Claimed and AlreadyOwnedByYou both
        /// count as success, so the same user can repeat a claim; the thrown message ends with the
        /// document id after a colon.
        /// </summary>
        private static async Task ClaimIfUnclaimedOrThrowAsync(string uid, string idToken, string provider, string externalId)
        {
            var result = await ClaimExternalSubAsync(uid, idToken, provider, externalId).ConfigureAwait(false);
            if (result.Status == ClaimStatus.Claimed || result.Status == ClaimStatus.AlreadyOwnedByYou) return;
            if (result.Status == ClaimStatus.LinkedToAnotherUser) throw new InvalidOperationException($"This subscription is already linked to another account. Please contact support for assistance.:{result.DocId}");
            throw new InvalidOperationException($"Claim failed:{result.DocId}:{result.Message}");
        }

        /// <summary>
        /// Encodes externalId as base64url without padding, so a '/' in the id cannot split the
        /// Firestore path. For example, "ab?" encodes to "YWI/", becomes "YWI_", and with provider
        /// "apple" gives "apple_YWI_". The provider is added unencoded.
        /// </summary>
        private static string MakeDocId(string provider, string externalId)
        {
            if (string.IsNullOrWhiteSpace(externalId)) throw new ArgumentException("externalId cannot be empty");
            var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(externalId)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return provider + "_" + b64;
        }

        /// <summary>
        /// Returns the last '/' segment of a Firestore resource name, or null for an empty name.
        /// </summary>
        private static string DocIdFromName(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                return name.Split('/').Last();
            }
            return null!;
        }

        // Reads the role and its expiration only; per-subscription ownership is stored
        // separately in `claimedSubscriptions/{docId}`.
        public static async Task<string?> GetGlobalRoleAsync(string uid, string idToken)
        {
            // Returns the role only when the document has both fields and the expiration is after
            // server time; every missing piece or read failure gives null.
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken)) return null;

            // Updates server time itself so the method stands alone; when called from
            // CheckUserSubscriptionRoleAsync, this repeats the update already made there.
            await ServerTimeProvider.UpdateServerTimeAsync(uid, idToken);
            var serverNow = ServerTimeProvider.CurrentServerTime;

            var url = $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents/customers/" + uid;
            var response = await SendFirestoreRequestAsync(HttpMethod.Get, url, idToken);
            if (string.IsNullOrWhiteSpace(response)) return null;
            using var doc = JsonDocument.Parse(response);
            
            if (!doc.RootElement.TryGetProperty("fields", out var fields)) return null;
            if (!fields.TryGetProperty("GlobalRole", out var roleVal)) return null;
            var role = roleVal.GetProperty("stringValue").GetString();

            if (!fields.TryGetProperty("globalRoleExpiration", out var expVal)) return null;
            // RoundtripKind keeps the "Z" suffix of a Firestore timestamp, so expires is compared
            // as UTC.
            if (!DateTime.TryParse(expVal.GetProperty("timestampValue").GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var expires)) return null;
            // An expiration exactly equal to server time already counts as expired.
            if (expires <= serverNow) return null;

            return role;
        }

        /// <summary>
        /// Creates an empty customer document only when GetUserDocument returns null.
        /// </summary>
        public static async Task EnsureUserDocumentExists(string uid, string idToken)
        {
            var doc = await GetUserDocument(uid, idToken);
            if (doc == null)
            {
                await CreateUserDocument(uid, idToken);
            }
        }

        /// <summary>
        /// The update mask is built from the dictionary keys, so only those fields change. The
        /// exists=true precondition means a missing document is not created, and values are
        /// converted with ToFirestoreValue before sending.
        /// </summary>
        public static async Task PatchUserDocument(string uid, string idToken, Dictionary<string, object> fields)
        {
            var updateFields = fields.Keys.Select(f => $"updateMask.fieldPaths={f}");
            var queryString = string.Join("&", updateFields);
            
            var url = $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents/customers/{uid}?currentDocument.exists=true&{queryString}";
            
            var body = new
            {
                fields = fields.ToDictionary(kvp => kvp.Key, kvp => ToFirestoreValue(kvp.Value))
            };
            
            var json = JsonSerializer.Serialize(body);
            await SendFirestoreRequestAsync(HttpMethod.Patch, url, idToken!, json);
        }

        private static async Task CreateUserDocument(string uid, string idToken)
        {
            // Posting to the collection with documentId=uid creates the document at the user's id
            // with no fields; a failure is not reported to the caller.
            var url = $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents/customers?documentId=" + uid;
            var reqBody = new { fields = new Dictionary<string, object>() }; // Empty doc
            var json = JsonSerializer.Serialize(reqBody);
            await SendFirestoreRequestAsync(HttpMethod.Post, url, idToken, json);
        }
    }
}
