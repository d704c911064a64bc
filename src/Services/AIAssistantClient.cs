using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using eldaTor.Models.Tool_Settings;

namespace eldaTor.Services
{
    /// <summary>
    /// Client of the AI answering service (the OpenAI proxy the consent prompt speaks of), at the
    /// address in the environment variable ELDATOR_CLOUD_URL:
    ///   POST {base}/answer  JSON {"question","gradeLevel","instructions"} -> JSON {"answer"} or plain text
    /// Returns null when there is no service or the request fails.
    /// </summary>
    public static class AIAssistantClient
    {
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public static bool IsConfigured => BaseUrl != null;

        private static string? BaseUrl
        {
            get
            {
                string? url = Environment.GetEnvironmentVariable("ELDATOR_CLOUD_URL");
                return string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');
            }
        }

        public static async Task<string?> AskAsync(string question, AISettings.GradeLevelOptions gradeLevel, CancellationToken token = default)
        {
            string? baseUrl = BaseUrl;
            if (baseUrl == null || string.IsNullOrWhiteSpace(question)) return null;

            // The grade level is sent both as a value and as the wording the answer should follow.
            string instructions = gradeLevel switch
            {
                AISettings.GradeLevelOptions.LowerElementary =>
                    "Answer for lower elementary students: short sentences and simple words.",
                AISettings.GradeLevelOptions.UpperElementaryMiddleSchool =>
                    "Answer for upper elementary and middle school students: clear and brief.",
                _ => "Answer briefly and clearly for a classroom."
            };

            try
            {
                string json = JsonSerializer.Serialize(new { question = question.Trim(), gradeLevel = gradeLevel.ToString(), instructions });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await _http.PostAsync(baseUrl + "/answer", content, token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;

                string body = await resp.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                if (resp.Content.Headers.ContentType?.MediaType == "application/json")
                {
                    using var doc = JsonDocument.Parse(body);
                    return doc.RootElement.TryGetProperty("answer", out var a) ? a.GetString() : null;
                }
                return string.IsNullOrWhiteSpace(body) ? null : body.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
