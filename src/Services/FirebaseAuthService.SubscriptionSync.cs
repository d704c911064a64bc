/*
 * Links the signed-in account's Stripe purchase to its role in Firestore and keeps a local copy in
 * UserLocalData. The sync first looks for a lifetime payment and, if there is one, records a
 * Lifetime role with no expiry. Otherwise it reads the customer's subscriptions, picks the newest
 * active or trialing one, and patches the customer document with an "Active (Stripe)" role and
 * that subscription's period end. Lifetime accounts that still have a running recurring
 * subscription get a renewal warning, which can be turned off through a flag in SlideViewedFlags.
 * Sync failures are written to an errorLogs collection as new documents.
 */
using Firebase.Auth;
using Firebase.Auth.Providers;
using eldaTor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace eldaTor.Services
{
    public static partial class FirebaseAuthService
    {
        // Result of attempting to link an ID by doc title
        public enum ClaimStatus
        {
            Claimed,                    // No doc existed; we created it
            AlreadyOwnedByYou,          // Doc existed and is already yours
            LinkedToAnotherUser,        // Doc exists and is owned by someone else
            Error                       // Network/Firebase failure
        }

        // Doc states
        private enum ClaimDocState
        {
            Unclaimed,
            OwnedByYou,
            OwnedByOther,
            Error,
            LookupFailed
        }

        /// <summary>
        /// The account's "Sync Subscription": links the Stripe lifetime payment or active
        /// subscription to the account's role. Failures are always shown; verbose also shows the
        /// success message with the expiration.
        /// </summary>
        public static async Task SyncSubscriptionToAccountAsync(bool verbose = false)
        {
            // On Android and iOS the sync does no network work at all and only shows the notice.
            if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            {
                DesktopOnlyMessage.ShowPlatformMessage(
                    "This action isn’t supported on this platform."
                );
            }
            else
            {
                var uid = GetCurrentUserId();
                var idToken = await GetValidIdTokenAsync();
                // Both a user id and a usable ID token are needed, because every Firestore request
                // below is made as this user.
                if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken))
                {
                    DesktopOnlyMessage.ShowPlatformMessage("Please sign in or create a eldaTor account to sync your subscription.");
                }
                else
                {
                    try
                    {
                        // ===== LIFETIME STRIPE CHECK =====
                        string lifetimeProductId = "YOUR_STRIPE_LIFETIME_PRODUCT_ID";

                        // The lifetime check comes before the subscription query, so a lifetime
                        // payment wins even when a recurring subscription is also active.
                        var lifetimePayments = await GetUserLifetimePayments(uid, idToken, lifetimeProductId);

                        // If a lifetime payment exists
                        if (lifetimePayments.Any())
                        {
                            // Take first payment
                            var payment = lifetimePayments.First();

                            // Extract payment ID
                            string paymentId = ExtractStringValue(
                                payment.GetValueOrDefault("id"));

                            // If id missing, fallback to paymentIntentId
                            if (string.IsNullOrWhiteSpace(paymentId))
                            {
                                paymentId = ExtractStringValue(
                                    payment.GetValueOrDefault("paymentIntentId"));
                            }

                            // If neither key gives an ID, the sync stops here without touching the
                            // role in Firestore or locally.
                            if (string.IsNullOrWhiteSpace(paymentId))
                            {
                                DesktopOnlyMessage.ShowPlatformMessage(
                                    "Lifetime payment found, but its payment ID is missing. Please contact support.");
                                return;
                            }

                            // Update Firestore fields
                            await SetGlobalRoleAsync(
                                uid,
                                idToken,
                                "Lifetime",
                                DateTime.MaxValue,
                                "stripe",
                                paymentId
                            );

                            // Update local role properties
                            UserLocalData.CurrentUserRole = "Lifetime";
                            // DateTime.MaxValue is the expiry used for a Lifetime role, and the
                            // warning handler also reads it as having no renewal date.
                            UserLocalData.StripeSubscriptionEstimatedExpiration = DateTime.MaxValue;

                            HandleLifetimeRecurringWarning(DateTime.MaxValue);
                            if (verbose) ShowLinkSuccessMessage(DateTime.MaxValue);

                            return; // Stop — user is now recognized as Lifetime
                        }

                        // Query subscriptions — MUST include idToken because of Firestore rules
                        var url = $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents/customers/{uid}/subscriptions";
                        // The response is the raw JSON of a Firestore list call, turned into typed
                        // documents on the next line.
                        var resp = await SendFirestoreRequestAsync(HttpMethod.Get, url, idToken);
                        var listData = JsonSerializer.Deserialize<FirestoreListResponse>(resp);

                        // Only documents with status "active" or "trialing" (in any letter case)
                        // are kept, and a missing status counts as neither. Of those, the one with
                        // the latest createTime is chosen. For example, with trialing docs created
                        // in January and March, the March one wins. A createTime that cannot be
                        // parsed throws, and the catch below handles it.
                        var activeSub = listData?.documents?
                            .Where(d => 
                            { string status1 = ExtractStringValue(d.fields.GetValueOrDefault("status"))?.ToLowerInvariant(); return status1 == "active" || status1 == "trialing" || false; })
                            .OrderByDescending(d => DateTime.Parse(d.createTime))
                            .FirstOrDefault();

                        if (activeSub == null)
                        {
                            DesktopOnlyMessage.ShowPlatformMessage("Couldn't find an active subscription on this device. Be sure to press the Sync Button on the device you purchased the subscription on.");
                            return;
                        }

                        // If current_period_end is missing or yields no timestamp, the end
                        // defaults to one month from now. That default always passes the expiry
                        // check below.
                        var periodEndTimestamp = ExtractTimestampValueFromField(activeSub.fields.GetValueOrDefault("current_period_end")) ?? DateTime.UtcNow.AddMonths(1);

                        // A period end at or before the current time means the subscription has
                        // lapsed, so no role is written.
                        if (periodEndTimestamp <= DateTime.UtcNow)
                        {
                            DesktopOnlyMessage.ShowPlatformMessage("Couldn't find a current, active subscription period. Be sure your subscription isn't expired. Be sure to press the Sync Button on the device you purchased the subscription on.");
                            return;
                        }

                        // The two updateMask field paths limit the PATCH to GlobalRole and
                        // globalRoleExpiration, so other fields on the customer document keep
                        // their values.
                        var patchUrl = $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/customers/{uid}?updateMask.fieldPaths=GlobalRole&updateMask.fieldPaths=globalRoleExpiration";

                        // Each value is wrapped in Firestore's typed form (stringValue,
                        // timestampValue), and the timestamp is sent as a round-trip UTC string.
                        var patch = new
                        {
                            fields = new Dictionary<string, object>
                            {
                                ["GlobalRole"] = new { stringValue = "Active (Stripe)" },
                                ["globalRoleExpiration"] = new
                                {
                                    timestampValue = periodEndTimestamp.ToUniversalTime().ToString("o")
                                }
                            }
                        };

                        await SendFirestoreRequestAsync(
                            HttpMethod.Patch,
                            patchUrl,
                            idToken,
                            JsonSerializer.Serialize(patch), true
                        );

                        // The local role changes only after the PATCH call returns; any exception
                        // before this point leaves the old local values in place.
                        UserLocalData.CurrentUserRole = "Active (Stripe)";
                        UserLocalData.StripeSubscriptionEstimatedExpiration = periodEndTimestamp;

                        HandleLifetimeRecurringWarning(periodEndTimestamp);
                        if (verbose) ShowLinkSuccessMessage(periodEndTimestamp);
                    }
                    catch (Exception ex)
                    {
                        // Every failure in the sync, from reading payments to the final PATCH,
                        // ends up here: it is logged with the user's token, and the exception text
                        // is shown to the user.
                        await FirestoreLogger.LogErrorAsync(ex, "Stripe sync patch failed", idToken);
                        DesktopOnlyMessage.ShowPlatformMessage("Something went wrong, please contact support.\n\n" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reading the dismissal flag is guarded, and any exception there is ignored. In that case
        /// the method carries on as if the warning had not been dismissed.
        /// </summary>
        static async Task HandleLifetimeRecurringWarning(DateTime periodEndTimestamp)
        {
            try
            {
                if (UserLocalData.SlideViewedFlags.TryGetValue("LifetimeRecurringWarningDismissed", out bool dismissed) && dismissed)
                {
                    return;
                }
            }
            catch { }

            // periodEndTimestamp is the renewal of a recurring subscription; only a Lifetime
            // account that still has one is warned (DateTime.MaxValue means none).
            if (UserLocalData.CurrentUserRole != "Lifetime" || periodEndTimestamp == DateTime.MaxValue)
                return;

            // The prompt returns true when the user picks "don't show again". Only then is the
            // dismissal stored, so pressing OK alone brings the warning back on the next check.
            bool dontShowAgain = await DesktopOnlyMessage.ShowOkayDontShowAgainPromptAsync(
                "Recurring Subscription Still Active",
                "You have lifetime access, but a recurring subscription is still active and renews on " +
                FormatExpiration(periodEndTimestamp) + ". Cancel it under Account > Manage Plan so you are not charged again.");
            if (dontShowAgain)
            {
                // The changed dictionary is assigned back through the property, so the property's
                // setter runs for this change instead of the dictionary only being changed in
                // place.
                var flags = UserLocalData.SlideViewedFlags;
                flags["LifetimeRecurringWarningDismissed"] = true;
                UserLocalData.SlideViewedFlags = flags;
            }
        }

        /// <summary>
        /// Run by the main menu after the role check: a Lifetime account whose latest Stripe
        /// subscription is still active or trialing gets the recurring-subscription warning.
        /// </summary>
        public static async Task CheckAndWarnLifetimeWithRecurringAsync()
        {
            // Non-Lifetime accounts return at once, before any token or network call.
            if (UserLocalData.CurrentUserRole != "Lifetime") return;

            var uid = GetCurrentUserId();
            var idToken = await GetValidIdTokenAsync();
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken)) return;

            // This check looks at one subscription record from GetUserSubscription, unlike the
            // sync above, which lists every subscription document.
            var sub = await GetUserSubscription(uid, idToken);
            var status = ExtractStringValue(sub?.GetValueOrDefault("status")).ToLowerInvariant();
            if (status == "active" || status == "trialing")
            {
                // If the subscription has no readable current_period_end, the current time is used
                // instead. That value is not DateTime.MaxValue, so the warning still shows, with
                // today's date as the renewal date.
                var periodEnd = ExtractTimestampValueFromField(sub!.GetValueOrDefault("current_period_end"));
                await HandleLifetimeRecurringWarning(periodEnd ?? DateTime.UtcNow);
            }
        }

    }

    /// <summary>
    /// Sends exception details to Firestore as documents in the errorLogs collection, with no copy
    /// kept on the device.
    /// </summary>
    public static class FirestoreLogger
    {
        /// <summary>
        /// Creates a new document in the "errorLogs" collection in Firestore.
        /// No local storage is used.
        /// Optionally pass an idToken for Authorization header if Firestore rules require authenticated writes.
        /// </summary>
        private const string ProjectId = "YOUR_FIREBASE_PROJECT_ID";
        private const string CollectionName = "errorLogs";

        /// <summary>
        /// The exception argument must not be null, because its Message is read at once. A null
        /// additionalData is stored as an empty string.
        /// </summary>
        public static async Task LogErrorAsync(Exception ex, string additionalData = null, string idToken = null)
        {
            var fields = new Dictionary<string, object>
            {
                { "Timestamp", new { stringValue = DateTime.UtcNow.ToString("o") } },
                { "Message", new { stringValue = ex.Message } },
                { "StackTrace", new { stringValue = ex.StackTrace ?? "" } },
                { "AdditionalData", new { stringValue = additionalData ?? "" } }
            };

            // Firestore's REST create call expects the body as {"fields": {...}}, with each field
            // in typed-value form.
            var jsonBody = JsonSerializer.Serialize(new { fields });

            // Firestore requires a unique doc ID when using create (no update), we generate a GUID
            var docId = Guid.NewGuid().ToString();

            // URL for creating a document with the generated document ID
            var url = $"https://firestore.googleapis.com/v1/projects/{ProjectId}/databases/(default)/documents/{CollectionName}?documentId={docId}";

            // Each call creates its own client and disposes it when the block ends.
            using (var client = new FirebaseAuthService.HttpClient())
            {
                // Without a token the request is sent with no Authorization header, so it succeeds
                // only if the collection's rules allow writes without sign-in.
                if (!string.IsNullOrEmpty(idToken))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                }

                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(url, content);

                // A non-success status is only written to the console and not thrown, so the
                // caller's own error handling goes on normally.
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Failed to log error to Firestore: {response.StatusCode}");
                }
            }
        }
    }

}
