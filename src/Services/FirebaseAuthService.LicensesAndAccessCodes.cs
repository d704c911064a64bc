/*
 * Reads and writes a user's purchase and seat records in Firestore over its REST API: customer
 * documents, subscriptions, one-off payments, access codes, staff licenses and checkout sessions.
 * Requests carry the signed-in user's ID token as a Bearer header, sent either through
 * SendFirestoreRequestAsync or through a short-lived HttpClient. Firestore's typed value wrappers
 * (stringValue, integerValue and so on) are unwrapped to text by ExtractStringField and
 * ExtractStringValue. Expiry checks compare against ServerTimeProvider.CurrentServerTime, so the
 * redemption, license-check and license-listing paths call UpdateServerTimeAsync before reading
 * it. GetLicensesForCurrentAdmin first tops the licenses collection up to the active staff
 * subscription quantity, then lists the admin's unexpired licenses, whose emails
 * UpdateLicenseEmails can later change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using System.Security.Cryptography;
using Avalonia.Controls.ApplicationLifetimes;
using eldaTor.Models;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;

namespace eldaTor.Services
{
    public static partial class FirebaseAuthService
    {
        // Retrieves a single document from the customers collection.
        public static async Task<Dictionary<string, object>?> GetUserDocument(string uid, string idToken)
        {
            // The uid goes straight into the document path, and the GET returns one document whose
            // fields map holds Firestore typed values.
            string url = $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/customers/{uid}";
            string responseContent = await SendFirestoreRequestAsync(HttpMethod.Get, url, idToken, null);

            // A null or empty response is treated as no document and gives null, not an empty
            // dictionary.
            if (string.IsNullOrEmpty(responseContent))
                return null;

            SingleFirestoreDoc? doc = JsonSerializer.Deserialize<SingleFirestoreDoc>(responseContent);
            if (doc?.fields == null)
                return null;

            Dictionary<string, object?> result = new Dictionary<string, object?>();

            foreach (var kvp in doc.fields)
            {
                FirestoreFieldValue? val = kvp.Value;

                // Each field takes the first usable typed slot in a fixed order: string, integer,
                // boolean, timestamp. An integer such as "42" becomes the int 42. One outside the
                // int range, such as "3000000000", fails TryParse and is stored as null unless a
                // later slot is set. An empty stringValue also falls through. A field with none of
                // the four slots set, such as a map, is stored as null.
                if (!string.IsNullOrEmpty(val.stringValue))
                    result[kvp.Key] = val.stringValue;
                else if (!string.IsNullOrEmpty(val.integerValue) && int.TryParse(val.integerValue, out int iVal))
                    result[kvp.Key] = iVal;
                else if (!string.IsNullOrEmpty(val.booleanValue) && bool.TryParse(val.booleanValue, out bool bVal))
                    result[kvp.Key] = bVal;
                else if (!string.IsNullOrEmpty(val.timestampValue))
                    result[kvp.Key] = val.timestampValue;
                else
                    result[kvp.Key] = null;
            }

            // Timestamps are kept as their original strings, so callers must parse them
            // themselves.
            return result;
        }
        
        /// <summary>
        /// Returns the raw fields of the customer's most recently created subscription that is not
        /// a staff-license seat subscription, or null when there is none or the response is empty.
        /// </summary>
        public static async Task<Dictionary<string, object>?> GetUserSubscription(string uid, string idToken)
        {
            string url = $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/customers/{uid}/subscriptions";
            string responseContent = await SendFirestoreRequestAsync(HttpMethod.Get, url, idToken, null);

            if (string.IsNullOrEmpty(responseContent))
                return null;

            FirestoreListResponse? listResponse = JsonSerializer.Deserialize<FirestoreListResponse>(responseContent);
            if (listResponse?.documents == null || listResponse.documents.Length == 0)
                return null;

            // Staff-license subscriptions are dropped by a case-insensitive role match, so a user
            // holding only seat subscriptions gets null. A missing role unwraps to "" and the
            // document is kept.
            FirestoreDocument[] subscriptions = listResponse.documents
                .Where(doc => !ExtractStringValue(doc.fields.GetValueOrDefault("role")).Equals("staffLicense", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (subscriptions.Length == 0)
                return null;

            // The newest createTime wins. Status is not consulted here, so the latest document is
            // returned whatever its status.
            FirestoreDocument? bestSub = subscriptions.OrderByDescending(doc => DateTime.Parse(doc.createTime)).First();
            // Unlike GetUserDocument's result, these values keep Firestore's typed wrapper shape,
            // so callers unwrap them with helpers such as ExtractStringValue.
            return bestSub.fields;
        }
        
        /// <summary>
        /// Collects the fields of every succeeded payment that has at least one line item for
        /// lifetimeProductId. The result is an empty list, never null, when the response is empty
        /// or nothing matches.
        /// </summary>
        public static async Task<List<Dictionary<string, object>>> GetUserLifetimePayments(string uid, string idToken, string lifetimeProductId)
        {
            var successfulPayments = new List<Dictionary<string, object>>();
            string url = $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/customers/{uid}/payments";
            string responseContent = await SendFirestoreRequestAsync(HttpMethod.Get, url, idToken, null);
            if (string.IsNullOrEmpty(responseContent))
            {
                return successfulPayments;
            }
            FirestoreListResponse? listResponse = JsonSerializer.Deserialize<FirestoreListResponse>(responseContent);
            if (listResponse?.documents == null)
            {
                return successfulPayments;
            }
            foreach (var doc in listResponse.documents)
            {
                if (doc.fields == null) continue;
                var statusValue = ExtractStringValue(doc.fields.GetValueOrDefault("status"));
                // Status is compared without regard to case, so "Succeeded" also counts. A missing
                // status unwraps to "" and the payment is skipped.
                var status = statusValue.ToLower();
                if (!status.Equals("succeeded", StringComparison.OrdinalIgnoreCase))
                    continue;
                // items is inspected only when it arrived as a raw JsonElement. The path walked is
                // items.arrayValue.values[].mapValue.fields.price.mapValue.fields.product.stringValue,
                // which is how Firestore wraps an array of maps that hold a nested price map.
                if (doc.fields.TryGetValue("items", out var itemsObj) && itemsObj is JsonElement itemsElement)
                {
                    if (itemsElement.TryGetProperty("arrayValue", out var arrayValue) &&
                        arrayValue.TryGetProperty("values", out var valuesElement) &&
                        valuesElement.ValueKind == JsonValueKind.Array)
                    {
                        bool itemMatch = false;
                        foreach (var itemElement in valuesElement.EnumerateArray())
                        {
                            if (itemElement.TryGetProperty("mapValue", out var mapVal) &&
                                mapVal.TryGetProperty("fields", out var itemFields))
                            {
                                if (itemFields.TryGetProperty("price", out var priceField) &&
                                    priceField.TryGetProperty("mapValue", out var priceMap) &&
                                    priceMap.TryGetProperty("fields", out var priceFields) &&
                                    priceFields.TryGetProperty("product", out var productField) &&
                                    productField.TryGetProperty("stringValue", out var productIdElement))
                                {
                                    string itemProductId = productIdElement.GetString();
                                    // Product ids are compared exactly, with case. The first
                                    // matching item ends the scan, so a payment is added at most
                                    // once even when several of its items match.
                                    if (itemProductId == lifetimeProductId)
                                    {
                                        itemMatch = true;
                                        break;
                                    }
                                    
                                }
                            }
                        }

                        if (itemMatch)
                        {
                            // The whole payment's fields are added, not the matching item, so
                            // callers see the payment-level fields such as status.
                            successfulPayments.Add(doc.fields);
                        }
                    }
                }
            }
            return successfulPayments;
        }
        
        /// <summary>
        /// Redeems an access code for the signed-in user: it finds the code, extends access from
        /// server time, writes the role and expiry to the customer document, then deletes the code.
        /// Returns the new role text, or null when no user or token is available or no document has
        /// that code.
        /// </summary>
        public static async Task<string?> RedeemAccessCodeAsync(string accessCode)
        {
            string uid = GetCurrentUserId();
            string idToken = await GetValidIdTokenAsync();
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken))
                return null;

            // 1. Ensure server time is updated.
            await ServerTimeProvider.UpdateServerTimeAsync(uid, idToken);
            // Server time, not the device clock, is the base for the new expiry.
            DateTime serverNow = ServerTimeProvider.CurrentServerTime;

            // 2. Build the runQuery request to search accessCodes.
            string url =
                $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents:runQuery";
            // The query is an equality filter on the code field with limit 1. If several documents
            // share a code, only the first returned is redeemed and deleted.
            string queryJson = JsonSerializer.Serialize(new
            {
                structuredQuery = new
                {
                    from = new[] { new { collectionId = "accessCodes" } },
                    where = new
                    {
                        fieldFilter = new
                        {
                            field = new { fieldPath = "code" },
                            op = "EQUAL",
                            value = new { stringValue = accessCode }
                        }
                    },
                    limit = 1
                }
            });

            string responseContent =
                await SendFirestoreRequestAsync(HttpMethod.Post, url, idToken, queryJson, false);
            List<RunQueryResponse>? results =
                JsonSerializer.Deserialize<List<RunQueryResponse>>(responseContent);

            // runQuery can return entries that carry no document, such as a result with only a
            // read time when nothing matched. So the document itself is checked, not just the
            // count.
            if (results != null && results.Count > 0 && results[0].document != null)
            {
                var doc = results[0].document;
                // ExtractStringField yields "" for an absent field, so a code without a duration
                // takes the 30-day default below, and one without a role gives an empty role name.
                string duration = ExtractStringField(doc.fields, "duration");
                string assignedRole = ExtractStringField(doc.fields, "role");

                // 3. Calculate new accessCodeExpiration based on duration.
                TimeSpan addedDuration = duration.ToLower() switch
                {
                    "1month" => TimeSpan.FromDays(30),
                    "3months" => TimeSpan.FromDays(90),
                    "1year" => TimeSpan.FromDays(365),
                    _ => TimeSpan.FromDays(30)
                };
                // An unrecognised or empty duration falls back to 30 days. For example, "3Months"
                // lowercases to "3months", so with server time T the expiry becomes T plus 90
                // days. The expiry counts from now, not from any accessCodeExpiration the user
                // already has.
                DateTime newAccessCodeExpiration = serverNow.Add(addedDuration);
                
                // For example, role "Premium" gives "Access Code: Premium", and an empty role
                // gives "Access Code: ".
                string newRole = $"Access Code: {assignedRole}";

                // 4. Update the user's document.
                string updateUrl =
                    $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/customers/{uid}?updateMask.fieldPaths=accessCodeRole&updateMask.fieldPaths=accessCodeExpiration";
                // The update mask names only accessCodeRole and accessCodeExpiration, so the PATCH
                // leaves the customer's other fields as they are. The expiry is written in
                // round-trip "o" format as a Firestore timestamp.
                string updateBody = JsonSerializer.Serialize(new
                {
                    fields = new Dictionary<string, object>()
                    {
                        ["accessCodeRole"] = new { stringValue = newRole },
                        ["accessCodeExpiration"] =
                            new { timestampValue = newAccessCodeExpiration.ToString("o") }
                    }
                });

                // The user document is written first and the code document removed after it.
                // Neither call's outcome is checked here, and the role text is returned once both
                // complete.
                await SendFirestoreRequestAsync(HttpMethod.Patch, updateUrl, idToken, updateBody, false);

                // 5. Delete the access code document (mark it as used).
                await DeleteAccessCodeDocument(doc.name, idToken);

                return newRole;
            }

            return null; // Access code not found.
        }

        /// <summary>
        /// Deletes a document by its full resource name, which Firestore returns in the name field
        /// starting with projects/, appended to the v1 base URL. It uses its own HttpClient with
        /// the caller's token and reads the response body without using it.
        /// </summary>
        private static async Task DeleteAccessCodeDocument(string documentName, string idToken)
        {
            string deleteUrl = $"https://firestore.googleapis.com/v1/{documentName}";
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", idToken);
                HttpResponseMessage response = await client.DeleteAsync(deleteUrl);
                string resultContent = await response.Content.ReadAsStringAsync();
            }
        }
        
        public static async Task UpdateUserLoginTimestampAsync(string uid, string idToken, DateTime loginTimestamp)
        {
            // Sends a one-field map to PatchUserDocument, holding the machine's current UTC time
            // in round-trip "o" format.
            await PatchUserDocument(
                uid,
                idToken,
                new Dictionary<string, object>
                {
                    { "lastLoginTimestamp", DateTime.UtcNow.ToString("o") }
                }
            );
        }
        
        /// <summary>
        /// Unwraps one named field to text. The value is serialized and parsed back into a
        /// dictionary, so the same code works whether it is a JsonElement or a typed object. It
        /// checks stringValue, integerValue and timestampValue in that order. An absent field, a
        /// null field map or a boolean-only value gives "".
        /// </summary>
        private static string ExtractStringField(Dictionary<string, object> fields, string fieldName)
        {
            if (fields.TryGetValue(fieldName, out var fieldObj))
            {
                string json = JsonSerializer.Serialize(fieldObj);
                Dictionary<string, object> fieldDict = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                if (fieldDict != null)
                {
                    if (fieldDict.TryGetValue("stringValue", out var strVal))
                        return strVal?.ToString() ?? "";
                    // Firestore REST sends integerValue as a JSON string, such as "5". ToString
                    // therefore gives "5", which callers pass to int.TryParse.
                    if (fieldDict.TryGetValue("integerValue", out var intVal))
                        return intVal?.ToString() ?? "";
                    if (fieldDict.TryGetValue("timestampValue", out var tsVal))
                        return tsVal?.ToString() ?? "";
                }
            }
            return "";
        }
        
        /// <summary>
        /// Unwraps a Firestore typed value to text from either a raw JsonElement or a
        /// FirestoreFieldValue, trying the string, integer, boolean and timestamp slots in that
        /// order. Anything else falls back to ToString(), and null gives "".
        /// </summary>
        private static string ExtractStringValue(object fieldObj)
        {
            if (fieldObj is JsonElement element)
            {
                if (element.TryGetProperty("stringValue", out var strVal))
                    return strVal.GetString() ?? "";
                if (element.TryGetProperty("integerValue", out var intVal))
                    return intVal.GetString() ?? "";
                // booleanValue may be a JSON string or a real JSON true or false. The latter is
                // turned to text with ToString, because GetString only accepts string elements.
                if (element.TryGetProperty("booleanValue", out var boolVal))
                    return boolVal.ValueKind == JsonValueKind.String ? boolVal.GetString() ?? "" : boolVal.ToString();
                if (element.TryGetProperty("timestampValue", out var tsVal))
                    return tsVal.GetString() ?? "";
            }
            else if (fieldObj is FirestoreFieldValue ff)
            {
                // Empty slots are skipped, so a FirestoreFieldValue whose only value is an empty
                // string falls through to the ToString() fallback.
                if (!string.IsNullOrEmpty(ff.stringValue))
                    return ff.stringValue;
                if (!string.IsNullOrEmpty(ff.integerValue))
                    return ff.integerValue;
                if (!string.IsNullOrEmpty(ff.booleanValue))
                    return ff.booleanValue;
                if (!string.IsNullOrEmpty(ff.timestampValue))
                    return ff.timestampValue;
            }
            // For a JsonElement with no recognised slot, this is the element's text form, so
            // comparing it with a word like "active" finds no match.
            return fieldObj?.ToString() ?? "";
        }
        
        /// <summary>
        /// Parses the unwrapped text as a date and shifts it to UTC with AdjustToUniversal. Empty
        /// or unparsable text gives null. For example, 10:00 with a +02:00 offset becomes 08:00
        /// UTC.
        /// </summary>
        private static DateTime? ExtractTimestampValueFromField(object fieldObj)
        {
            string s = ExtractStringValue(fieldObj);
            if (DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime dt))
                return dt;
            return null;
        }
        
        /// <summary>
        /// Unlike the other readers, this one takes the project id from its caller and returns the
        /// deserialized document as it is, leaving field unwrapping to the caller. An empty
        /// response gives null.
        /// </summary>
        private static async Task<FirestoreDoc?> GetFirestoreDocAsync(string projectId, string idToken, string docPath)
        {
            string url = $"https://firestore.googleapis.com/v1/projects/{projectId}/databases/(default)/documents/{docPath}";
            string responseContent = await SendFirestoreRequestAsync(HttpMethod.Get, url, idToken, null, false);
            if (string.IsNullOrEmpty(responseContent))
                return null;
            return JsonSerializer.Deserialize<FirestoreDoc>(responseContent);
        }

        /// <summary>
        /// Returns true when some license for this email expires strictly later than the current
        /// server time. Server time is refreshed first, so the cutoff follows the server's clock.
        /// With no signed-in user or token it returns false without querying.
        /// </summary>
        public static async Task<bool> HasValidLicenseForEmailAsync(string email)
        {
            string uid = GetCurrentUserId();
            string idToken = await GetValidIdTokenAsync();
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken))
                return false;

            await ServerTimeProvider.UpdateServerTimeAsync(uid, idToken);
            string nowTs = ServerTimeProvider.CurrentServerTime.ToString("o");

            var query = new
            {
                structuredQuery = new
                {
                    from = new[] { new { collectionId = "licenses" } },
                    where = new
                    {
                        // Both filters must hold: exact email equality and an expiry after now.
                        // Firestore string equality is case-sensitive, so an email stored with
                        // different case does not match.
                        compositeFilter = new
                        {
                            op = "AND",
                            filters = new object[]
                            {
                                new
                                {
                                    fieldFilter = new
                                    {
                                        field = new { fieldPath = "email" },
                                        op = "EQUAL",
                                        value = new { stringValue = email }
                                    }
                                },
                                new
                                {
                                    fieldFilter = new
                                    {
                                        field = new { fieldPath = "expirationTimestamp" },
                                        op = "GREATER_THAN",
                                        value = new { timestampValue = nowTs }
                                    }
                                }
                            }
                        }
                    },
                    limit = 1
                }
            };

            string json = JsonSerializer.Serialize(query);
            string url = $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents:runQuery";
            string responseContent =
                await SendFirestoreRequestAsync(HttpMethod.Post, url, idToken, json, false);
            if (string.IsNullOrEmpty(responseContent))
                return false;

            var results = JsonSerializer.Deserialize<List<RunQueryResponse>>(responseContent);
            // An empty runQuery result still holds one entry without a document, so Any looks for
            // a document. The == true turns a null list into false.
            return results?.Any(r => r.document != null) == true;
        }

        /// <summary>
        /// Ensures the user has at least the number of license documents
        /// that they have subscription quantity. If not, it creates only the missing licenses.
        /// </summary>
        public static async Task CreateMissingLicensesFromSubscriptionAsync()
        {
            // Seat demand comes from active staffLicense subscriptions. Seats held are the summed
            // quantity of this user's unexpired licenses.
            string uid = GetCurrentUserId();
            string idToken = await GetValidIdTokenAsync();
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken))
                return;

            // 1. Get subscription quantity
            int subscriptionQuantity = await GetTotalSubscriptionQuantityAsync(uid, idToken);
            
            if (subscriptionQuantity <= 0)
                return; // user does not have any staff subscription qty, nothing to create

            // 2. Query how many licenses are already in /licenses
            int existingCount = await GetTotalLicensesFromLicensesCollectionAsync(uid);

            // 3. If existingCount < subscriptionQuantity, create new licenses in /licenses
            int missing = subscriptionQuantity - existingCount;
            if (missing <= 0)
                return; // we already have enough or more than subscription

            // For example, a subscription quantity of 5 and existing licenses summing to 3 gives
            // missing 2, so two documents are created. When existing already exceeds the
            // subscription, this method deletes nothing.
            for (int i = 0; i < missing; i++)
            {
                // The same GUID serves as the document id, through the documentId query parameter,
                // and as the licenseId field.
                string licenseId = Guid.NewGuid().ToString();

                // licenseExpiration = now + 1 year
                DateTime now = ServerTimeProvider.CurrentServerTime;
                DateTime expire = now.AddYears(1);
                
                // A new license has an empty email and quantity 1, so each created document adds
                // one seat to GetTotalLicensesFromLicensesCollectionAsync's sum on later calls.
                var docData = new
                {
                    fields = new Dictionary<string, object>()
                    {
                        { "licenseId", new { stringValue = licenseId } },
                        { "adminId", new { stringValue = uid } },
                        { "email", new { stringValue = "" } },
                        { "expirationTimestamp", new { timestampValue = expire.ToString("o") } },
                        { "quantity", new { integerValue = "1" } }
                    }
                };
                
                string createUrl =
                    $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/licenses?documentId={licenseId}";
                string createJson = JsonSerializer.Serialize(docData);

                using var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", idToken);

                // The POST's status is not examined, and the loop moves on to the next license
                // whatever the outcome.
                var resp = await client.PostAsync(createUrl,
                    new StringContent(createJson, Encoding.UTF8, "application/json"));
                string content = await resp.Content.ReadAsStringAsync();
            }
        }
        
        /// <summary>
        /// Sums quantity over subscriptions whose status is active and role is staffLicense, both
        /// compared without case. For example, active staffLicense quantities 3 and 2 plus a
        /// cancelled one of 4 give 5. A document lacking role or status, or with an unparsable
        /// quantity, adds nothing. Any exception gives 0.
        /// </summary>
        public static async Task<int> GetTotalSubscriptionQuantityAsync(string uid, string idToken)
        {
            try
            {
                string url = $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/customers/{uid}/subscriptions";
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                // The HTTP status is not checked. An error body has no documents array and so
                // yields 0.
                var resp = await client.GetAsync(url);
                string content = await resp.Content.ReadAsStringAsync();
                var data = JsonSerializer.Deserialize<FirestoreListResponse>(content);
                if (data == null || data.documents == null || data.documents.Length == 0)
                    return 0;

                int sum = 0;
                foreach (var doc in data.documents)
                {
                    if (doc.fields.TryGetValue("role", out var roleVal))
                    {
                        if (doc.fields.TryGetValue("status", out var stVal))
                        {
                            string role = ExtractStringValue(roleVal);
                            string st = ExtractStringValue(stVal);
                            if (st.Equals("active", StringComparison.OrdinalIgnoreCase) &&
                                role.Equals("staffLicense", StringComparison.OrdinalIgnoreCase))
                            {
                                string qtyStr = "";
                                if (doc.fields.TryGetValue("quantity", out var qtyVal))
                                {
                                    qtyStr = ExtractStringValue(qtyVal);
                                }
                                if (int.TryParse(qtyStr, out int qtyNum))
                                {
                                    sum += qtyNum;
                                }
                            }
                        }
                    }
                }
                return sum;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Sums the quantity field of every unexpired license whose adminId equals uid, using
        /// server time as currently held. Licenses without a parsable quantity add 0, and any
        /// exception gives 0.
        /// </summary>
        public static async Task<int> GetTotalLicensesFromLicensesCollectionAsync(string uid)
        {
            try
            {
                DateTime nowTime = ServerTimeProvider.CurrentServerTime;
                // The cutoff is one second before now and the filter is GREATER_THAN. So with now
                // at 12:00:00, a license expiring at 12:00:00 or 11:59:59.5 still counts, while
                // one expiring at exactly 11:59:59 does not.
                DateTime expirationCutoff = nowTime.AddSeconds(-1);
                var query = new
                {
                    structuredQuery = new
                    {
                        from = new[] { new { collectionId = "licenses" } },
                        where = new
                        {
                            compositeFilter = new
                            {
                                op = "AND",
                                filters = new object[]
                                {
                                    new
                                    {
                                        fieldFilter = new
                                        {
                                            field = new { fieldPath = "adminId" },
                                            op = "EQUAL",
                                            value = new { stringValue = uid }
                                        }
                                    },
                                    new
                                    {
                                        fieldFilter = new
                                        {
                                            field = new { fieldPath = "expirationTimestamp" },
                                            op = "GREATER_THAN",
                                            value = new { timestampValue = expirationCutoff.ToString("o") }
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                string jsonBody = JsonSerializer.Serialize(query);

                using var client = new HttpClient();
                // The token is fetched here rather than passed in, so callers need only a uid.
                string idToken = await GetValidIdTokenAsync();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                string url =
                    $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents:runQuery";
                var response = await client.PostAsync(url,
                    new StringContent(jsonBody, Encoding.UTF8, "application/json"));
                string content = await response.Content.ReadAsStringAsync();

                // No limit is set, so every matching license is summed. An error response is not a
                // JSON list, so deserializing it throws into the catch and the method returns 0.
                var results = JsonSerializer.Deserialize<List<RunQueryResponse>>(content);
                int sum = 0;
                if (results != null)
                {
                    foreach (var item in results)
                    {
                        if (item.document?.fields != null &&
                            int.TryParse(ExtractStringField(item.document.fields, "quantity"), out int qty))
                        {
                            sum += qty;
                        }
                    }
                }
                return sum;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns a list of License objects matching adminId == current user,
        /// using runQuery (works with Firestore rules).
        /// Also calls CreateMissingLicensesFromSubscriptionAsync() first, so any
        /// missing seat-based license docs are auto-created.
        /// </summary>
        public static async Task<List<License>> GetLicensesForCurrentAdmin()
        {
            // First, ensure we have enough license docs to match subscription capacity
            await CreateMissingLicensesFromSubscriptionAsync();

            // Every early exit returns this list. Callers get an empty list rather than null when
            // no user, token or server time is available, or when the query is rejected.
            var results = new List<License>();
            string adminId = GetCurrentUserId();
            if (string.IsNullOrEmpty(adminId))
                return results;

            try
            {
                // Get valid ID token.
                string idToken = await GetValidIdTokenAsync();
                if (string.IsNullOrEmpty(idToken))
                    return results;
                
                // Update server time.
                bool timeUpdated = await ServerTimeProvider.UpdateServerTimeAsync(adminId, idToken);
                // If the server time update reports failure, no query is sent.
                if (!timeUpdated)
                    return results;

                DateTime nowTime = ServerTimeProvider.CurrentServerTime;
                // This is the same one-second-earlier cutoff as in
                // GetTotalLicensesFromLicensesCollectionAsync, so for a given time both methods
                // select the same licenses.
                DateTime expirationCutoff = nowTime.AddSeconds(-1);

                // runQuery to find all docs in /licenses with adminId == adminId
                string url =
                    $"https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents:runQuery";

                var query = new
                {
                    structuredQuery = new
                    {
                        from = new[] { new { collectionId = "licenses" } },
                        where = new
                        {
                            compositeFilter = new
                            {
                                op = "AND",
                                filters = new object[]
                                {
                                    new
                                    {
                                        fieldFilter = new
                                        {
                                            field = new { fieldPath = "adminId" },
                                            op = "EQUAL",
                                            value = new { stringValue = adminId }
                                        }
                                    },
                                    new
                                    {
                                        fieldFilter = new
                                        {
                                            field = new { fieldPath = "expirationTimestamp" },
                                            op = "GREATER_THAN",
                                            value = new { timestampValue = expirationCutoff.ToString("o") }
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                string jsonBody = JsonSerializer.Serialize(query);

                using var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", idToken);

                var response = await client.PostAsync(url,
                    new StringContent(jsonBody, Encoding.UTF8, "application/json"));
                string content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    return results;

                var queryResults = JsonSerializer.Deserialize<List<RunQueryResponse>>(content);
                if (queryResults != null)
                {
                    foreach (var item in queryResults)
                    {
                        if (item.document?.fields != null)
                        {
                            string lId = ExtractStringField(item.document.fields, "licenseId");
                            string email = ExtractStringField(item.document.fields, "email");
                            // The expiry is kept as the raw timestamp string Firestore sent.
                            string expTs = ExtractStringField(item.document.fields, "expirationTimestamp");
                            string qtyStr = ExtractStringField(item.document.fields, "quantity");
                            // Here a missing or unparsable quantity defaults to 1, whereas the
                            // counting method counts such a license as 0.
                            int qtyNum = 1;
                            if (!string.IsNullOrEmpty(qtyStr) && int.TryParse(qtyStr, out var q2))
                            {
                                qtyNum = q2;
                            }

                            results.Add(new License
                            {
                                LicenseId = lId,   // set the licenseId
                                Email = email,
                                ExpirationTimestamp = expTs,
                                Quantity = qtyNum
                            });
                        } 
                    }
                }
            }
            catch (Exception)
            {
            }

            // Exceptions are swallowed above, so after a failure partway through the loop this
            // holds the licenses parsed so far.
            return results;
        }

        /// <summary>
        /// Query /licenses where licenseId == licenseId, then PATCH the email field
        /// to the provided new email. This is the recommended approach when you
        /// don't know the doc ID (which can differ from licenseId).
        /// </summary>
        public static async Task UpdateLicenseEmails(List<License> licenses)
        {
            // A null or empty list does nothing. Each license is looked up by its licenseId field,
            // not its document id, and a failure for one license skips it and continues with the
            // rest.
            if (licenses == null || licenses.Count == 0)
                return;

            string idToken = await GetValidIdTokenAsync();
            if (string.IsNullOrEmpty(idToken))
                return;

            foreach (var lic in licenses)
            {
                try
                {
                    // 1. Build runQuery to find the doc with licenseId == lic.LicenseId
                    string queryUrl =
                        "projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents:runQuery";
                    // No limit is set, but only the first document returned is patched if several
                    // share the licenseId.
                    string findJson = JsonSerializer.Serialize(new
                    {
                        structuredQuery = new
                        {
                            from = new[] { new { collectionId = "licenses" } },
                            where = new
                            {
                                fieldFilter = new
                                {
                                    field = new { fieldPath = "licenseId" },
                                    op = "EQUAL",
                                    value = new { stringValue = lic.LicenseId }
                                }
                            }
                        }
                    });

                    using var client = new HttpClient();
                    // With this base address, the relative runQuery path and the document name
                    // returned by the query both resolve to full URLs under /v1/.
                    client.BaseAddress = new Uri("https://firestore.googleapis.com/v1/");
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", idToken);

                    var findResponse = await client.PostAsync(queryUrl,
                        new StringContent(findJson, Encoding.UTF8, "application/json"));
                    string findContent = await findResponse.Content.ReadAsStringAsync();

                    if (!findResponse.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    var queryResult = JsonSerializer.Deserialize<List<RunQueryResponse>>(findContent);
                    if (queryResult == null || queryResult.Count == 0 || queryResult[0].document == null)
                    {
                        continue;
                    }

                    // 2. We found the doc path. The doc "name" is the full resource name (including /documents/...).
                    string docName = queryResult[0].document.name;
                    if (string.IsNullOrEmpty(docName))
                        continue;

                    // 3. Send PATCH to that resource path, updating just the "email" field
                    string patchUrl = $"{docName}?updateMask.fieldPaths=email";
                    string patchJson = JsonSerializer.Serialize(new
                    {
                        fields = new Dictionary<string, object>
                        {
                            ["email"] = new { stringValue = lic.Email }
                        }
                    });

                    // The mask limits the PATCH to email, and an empty lic.Email writes an empty
                    // string. The response is read but its status is not examined.
                    var patchResponse = await client.PatchAsync(patchUrl,
                        new StringContent(patchJson, Encoding.UTF8, "application/json"));
                    await patchResponse.Content.ReadAsStringAsync();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Creates a checkout_sessions document under the customer, using a fresh GUID as its id.
        /// Returns that id with the raw response, or (null, null) on a non-success status.
        /// </summary>
        public static async Task<(string? sessionDocId, string? rawJsonResponse)>
            CreateCheckoutSessionDocAsync(
                string projectId,
                string idToken,
                string uid,
                string priceId,
                string successUrl,
                string cancelUrl,
                int quantity,
                int trialPeriodDays)
        {
            // When HasUsedFreeTrial is set, the trial length is forced to 0, which drops the trial
            // field below.
            if (UserLocalData.HasUsedFreeTrial)
            {
                trialPeriodDays = 0;
            }
            string docId = Guid.NewGuid().ToString();
            string createUrl =
                $"https://firestore.googleapis.com/v1/projects/{projectId}/databases/(default)/" +
                $"documents/customers/{uid}/checkout_sessions?documentId={docId}";

            // Firestore REST encodes integers as strings in integerValue, so quantity is sent
            // through ToString().
            var sessionFields = new Dictionary<string, object>()
            {
                ["price"] = new { stringValue = priceId },
                ["mode"] = new { stringValue = "subscription" },
                ["success_url"] = new { stringValue = successUrl },
                ["cancel_url"] = new { stringValue = cancelUrl },
                ["quantity"] = new { integerValue = quantity.ToString() }
            };

            // Zero or negative trial days leave trial_period_days out entirely rather than sending
            // 0.
            if (trialPeriodDays > 0)
            {
                sessionFields["trial_period_days"] = new { integerValue = trialPeriodDays.ToString() };
            }

            var sessionData = new
            {
                fields = sessionFields
            };

            string sessionJson = JsonSerializer.Serialize(sessionData);

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", idToken);

                var content = new StringContent(sessionJson, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(createUrl, content);
                string responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Status and body go to the console, and the caller gets (null, null).
                    Console.WriteLine($"CreateCheckoutSessionDocAsync failed: {response.StatusCode}");
                    Console.WriteLine(responseString);
                    return (null, null);
                }

                Console.WriteLine("Checkout Session Doc Created: " + responseString);
                // The returned docId is the GUID given in the documentId query parameter, so
                // callers can address the created document directly.
                return (docId, responseString);
            }
        }
    }
}
