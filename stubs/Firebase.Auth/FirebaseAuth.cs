// Stand-in for Firebase.Auth (the FirebaseAuthentication.net client library), which no package
// registry here serves. It holds only the members eldaTor calls.
// The client signs in through the Google Identity Toolkit REST endpoints (accounts:signUp,
// accounts:signInWithPassword, accounts:sendOobCode), at {ELDATOR_CLOUD_URL}/identitytoolkit/v1/
// when the environment variable ELDATOR_CLOUD_URL is set, else at
// https://identitytoolkit.googleapis.com/v1/. FileUserRepository keeps the signed-in user as JSON
// under the application-data folder, so the client's User is restored on the next start.
// Plain stand-ins: FirebaseAuthProvider/EmailProvider (only name the email sign-in; the client
// itself makes the calls) and FirebaseAuthConfig.AuthDomain (kept, not used).

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Firebase.Auth.Providers;
using Firebase.Auth.Repository;

namespace Firebase.Auth
{
    public enum AuthErrorReason
    {
        Unknown,
        InvalidEmailAddress,
        EmailExists,
        MissingPassword,
        MissingEmail,
        WeakPassword,
        WrongPassword,
        UnknownEmailAddress,
        TooManyAttemptsTryLater
    }

    public class FirebaseAuthException : Exception
    {
        public FirebaseAuthException(string message, AuthErrorReason reason, Exception? inner = null)
            : base(message, inner) => Reason = reason;

        public AuthErrorReason Reason { get; }
    }

    public class FirebaseAuthConfig
    {
        public string ApiKey { get; set; } = "";
        public string AuthDomain { get; set; } = "";
        public FirebaseAuthProvider[] Providers { get; set; } = Array.Empty<FirebaseAuthProvider>();
        public FileUserRepository? UserRepository { get; set; }
    }

    public class FirebaseCredential
    {
        public string RefreshToken { get; set; } = "";
    }

    public class UserInfo
    {
        public string? Email { get; set; }
    }

    public class User
    {
        public string Uid { get; set; } = "";
        public UserInfo Info { get; set; } = new();
        public FirebaseCredential Credential { get; set; } = new();
    }

    public class UserCredential
    {
        public UserCredential(User user) => User = user;
        public User User { get; }
    }

    public class FirebaseAuthClient
    {
        static readonly HttpClient Http = new();
        readonly FirebaseAuthConfig _config;

        public FirebaseAuthClient(FirebaseAuthConfig config)
        {
            _config = config;
            User = config.UserRepository?.Read();
        }

        public User? User { get; private set; }

        public Task<UserCredential> SignInWithEmailAndPasswordAsync(string email, string password) =>
            SignInAsync("signInWithPassword", new JsonObject { ["email"] = email, ["password"] = password, ["returnSecureToken"] = true });

        public Task<UserCredential> CreateUserWithEmailAndPasswordAsync(string email, string password) =>
            SignInAsync("signUp", new JsonObject { ["email"] = email, ["password"] = password, ["returnSecureToken"] = true });

        public Task<UserCredential> SignInAnonymouslyAsync() =>
            SignInAsync("signUp", new JsonObject { ["returnSecureToken"] = true });

        public async Task ResetEmailPasswordAsync(string email) =>
            await PostAsync("sendOobCode", new JsonObject { ["requestType"] = "PASSWORD_RESET", ["email"] = email }).ConfigureAwait(false);

        public void SignOut()
        {
            User = null;
            _config.UserRepository?.Delete();
        }

        async Task<UserCredential> SignInAsync(string method, JsonObject body)
        {
            var answer = await PostAsync(method, body).ConfigureAwait(false);
            // The answer's idToken and expiresIn are dropped, so a User in this stub carries only
            // uid, email and refresh token and is never refreshed, unlike the library, whose
            // credential keeps the ID token and renews it.
            var user = new User
            {
                Uid = answer["localId"]?.GetValue<string>() ?? "",
                Info = new UserInfo { Email = answer["email"]?.GetValue<string>() },
                Credential = new FirebaseCredential { RefreshToken = answer["refreshToken"]?.GetValue<string>() ?? "" }
            };
            User = user;
            _config.UserRepository?.Save(user);
            return new UserCredential(user);
        }

        async Task<JsonObject> PostAsync(string method, JsonObject body)
        {
            string? cloud = Environment.GetEnvironmentVariable("ELDATOR_CLOUD_URL");
            string baseUrl = string.IsNullOrEmpty(cloud)
                ? "https://identitytoolkit.googleapis.com"
                : cloud.TrimEnd('/') + "/identitytoolkit";
            string url = $"{baseUrl}/v1/accounts:{method}?key={Uri.EscapeDataString(_config.ApiKey)}";

            string text;
            bool ok;
            try
            {
                using var response = await Http.PostAsJsonAsync(url, body).ConfigureAwait(false);
                text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ok = response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                throw new FirebaseAuthException($"Request to {method} failed: {ex.Message}", AuthErrorReason.Unknown, ex);
            }

            JsonObject? answer = null;
            try { answer = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            if (ok && answer != null) return answer;

            string message = answer?["error"]?["message"]?.GetValue<string>() ?? text;
            throw new FirebaseAuthException($"{method}: {message}", Reason(message));
        }

        // The server message may carry a detail after the code, as in "WEAK_PASSWORD : Password
        // should be at least 6 characters".
        static AuthErrorReason Reason(string message) => message.Split(' ', ':')[0] switch
        {
            "EMAIL_EXISTS" => AuthErrorReason.EmailExists,
            "EMAIL_NOT_FOUND" => AuthErrorReason.UnknownEmailAddress,
            "INVALID_PASSWORD" or "INVALID_LOGIN_CREDENTIALS" => AuthErrorReason.WrongPassword,
            "INVALID_EMAIL" => AuthErrorReason.InvalidEmailAddress,
            "MISSING_EMAIL" => AuthErrorReason.MissingEmail,
            "MISSING_PASSWORD" => AuthErrorReason.MissingPassword,
            "WEAK_PASSWORD" => AuthErrorReason.WeakPassword,
            "TOO_MANY_ATTEMPTS_TRY_LATER" => AuthErrorReason.TooManyAttemptsTryLater,
            _ => AuthErrorReason.Unknown
        };
    }
}

namespace Firebase.Auth.Providers
{
    public abstract class FirebaseAuthProvider { }

    public class EmailProvider : FirebaseAuthProvider { }
}

namespace Firebase.Auth.Repository
{
    // Keeps the user (uid, email, refresh token) in {ApplicationData}/{folder}/firebase.json.
    public class FileUserRepository
    {
        readonly string _file;

        public FileUserRepository(string folder) =>
            _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder, "firebase.json");

        sealed record Stored(string Uid, string? Email, string RefreshToken);

        public User? Read()
        {
            try
            {
                var s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_file));
                return s == null ? null : new User
                {
                    Uid = s.Uid,
                    Info = new UserInfo { Email = s.Email },
                    Credential = new FirebaseCredential { RefreshToken = s.RefreshToken }
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }

        public void Save(User user)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(new Stored(user.Uid, user.Info.Email, user.Credential.RefreshToken)));
        }

        public void Delete()
        {
            if (File.Exists(_file)) File.Delete(_file);
        }
    }
}
