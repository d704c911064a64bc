/*
 * Gets the server's current time by committing a Firestore write that sets the customer document's
 * serverTime field to the request time. It then reads the applied timestamp from the commit
 * response into CurrentServerTime. CurrentServerTime starts as the local UTC time when the type
 * initializes and is only replaced when a timestamp parses. The update returns false when the
 * connectivity check fails, when the status is not a success, when an exception is thrown, or when
 * the response lacks the expected fields.
 */
using eldaTor.Services;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

public static class ServerTimeProvider
{
    public static DateTime CurrentServerTime { get; private set; } = DateTime.UtcNow;

    public static async Task<bool> UpdateServerTimeAsync(string uid, string idToken)
    {
        if (!FirebaseAuthService.IsInternetAvailable()) return false;

        string projectId = "YOUR_FIREBASE_PROJECT_ID";
        string targetUrl = $"https://firestore.googleapis.com/v1/projects/{projectId}/databases/(default)/documents:commit";

        // The commit holds one write. Its updateMask names only serverTime, and its transform sets
        // that field to REQUEST_TIME, so no other document fields change. The server reports the
        // applied time in transformResults.
        var requestPayload = new
        {
            writes = new[]
            {
            new
            {
                update = new
                {
                    name = $"projects/{projectId}/databases/(default)/documents/customers/{uid}"
                },
                updateMask = new
                {
                    fieldPaths = new[] { "serverTime" }
                },
                updateTransforms = new[]
                {
                    new { fieldPath = "serverTime", setToServerValue = "REQUEST_TIME" }
                }
            }
        }
        };

        string jsonPayload = JsonSerializer.Serialize(requestPayload);

        try
        {
            using HttpClient client = new FirebaseAuthService.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken);

            using StringContent content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");
            HttpResponseMessage response = await client.PostAsync(targetUrl, content);
            string rawResult = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode) return false;

            try
            {
                using JsonDocument doc = JsonDocument.Parse(rawResult);
                // Missing properties or empty arrays throw here and are caught below, which gives
                // false.
                var writeResults = doc.RootElement.GetProperty("writeResults");
                var firstResult = writeResults[0];
                var transformResults = firstResult.GetProperty("transformResults");
                var firstTransform = transformResults[0];
                var timestampValue = firstTransform.GetProperty("timestampValue");

                // With this overload, a timestamp ending in Z is converted to local time. A failed
                // parse still returns true and keeps the previous value.
                if (DateTime.TryParse(timestampValue.GetString(), out DateTime parsedTime))
                {
                    CurrentServerTime = parsedTime;
                }
            }
            catch (Exception) { return false; }

            return true;
        }
        catch (TaskCanceledException) { }
        catch (HttpRequestException) { }
        catch (Exception) { }

        return false;
    }
}
