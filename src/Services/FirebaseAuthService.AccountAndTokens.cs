using Firebase.Auth;
using Firebase.Auth.Providers;
using eldaTor.Models; // Required for SaveFile/ClassesManager etc.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace eldaTor.Services
{
    /// <summary>
    /// A service class to encapsulate all Firebase Authentication and Firestore logic.
    /// </summary>
    public static partial class FirebaseAuthService
    {
        /// <summary>
        /// A helper method to purge all cloud-related data from local files after a logout.
        /// This is a critical step to prevent data mismatches on subsequent logins or syncs.
        /// </summary>
        public static void PurgeCloudDataOnLogout()
        {
            // --- 1. Purge Routines from both memory and disk ---
            RoutinesManager.RoutineList.RemoveAll(routine => !routine.IsLocal);
            // RemoveAll has already left only local routines, so this list holds the same routines
            // that stay in memory.
            UserLocalData.CreatedRoutines = RoutinesManager.RoutineList.Where(routine => routine.IsLocal).ToList();

            // --- 2. Purge Classes from both memory and disk ---
            var localClassIds = new HashSet<int>(
                ClassesManager.ClassesList.Where(cls => cls.IsLocal).Select(cls => cls.Id)
            );
            // Routines pointing at a cloud class must drop that link before the cloud classes are
            // removed, otherwise they would keep a reference or an Id for a class that no longer
            // exists. localClassIds is built while ClassesList still holds every class, but only
            // local Ids go into it.
            foreach (var routine in RoutinesManager.RoutineList)
            {
                // A null ChangeClassToId fails the pattern and is left as is; only a non-null Id
                // missing from localClassIds is cleared.
                if (routine.ChangeClassToId is int changeClassToId && !localClassIds.Contains(changeClassToId))
                {
                    // Both the object reference and the Id are cleared together so the two never
                    // disagree when the routine is saved.
                    routine.ChangeClassTo = null;
                    routine.ChangeClassToId = null;
                }
            }
            // This has to follow the routine loop above; removing classes first would not change
            // localClassIds, but the loop relies on the full class list having been read.
            ClassesManager.ClassesList.RemoveAll(cls => !cls.IsLocal);
            // After RemoveAll only local classes remain, so the Where is a repeat of the same
            // filter. Each class is copied field by field into persistence models; unwanted pairs
            // keep only student Ids, and behaviour and hall pass history become new record
            // objects.
            UserLocalData.CreatedClasses = ClassesManager.ClassesList
                .Where(cls => cls.IsLocal) // Only copy local-saved classes to new list
                .Select(cls => new CreatedClassesData()
                {
                    ClassName = cls.ClassName, // Name of the class (like World History)
                    Id = cls.Id, // The numeric ID is it saves to. Class number
                    IsCurrentlySelectedClass = cls.IsCurrentlySelectedClass, // Is this the class currently being used
                    IsLocal = cls.IsLocal, // Is not saved to cloud and is only local
                    IsDeleted = cls.IsDeleted, // This copy of the class saved on local files was recently deleted (User may have error connecting to internet and came back to delete item)
                    LastModified = cls.LastModified,
                    Students = cls.Students.Select(student => new CreatedStudentData
                    {
                        Id = student.Id,
                        Name = student.Name,
                        Pronunciation = student.Pronunciation
                    }).ToList(),
                    // Copy UnwantedPairs to persistence models
                    UnwantedPairs = cls.UnwantedPairs.Select(pair => new UnwantedPairData
                    {
                        GroupName = pair.GroupName,
                        StudentIds = pair.Students.Select(s => s.Id).ToList()
                    }).ToList(),
                    BehaviorState = new ClassBehaviorStateData
                    {
                        IsInitialized = cls.BehaviorState?.IsInitialized ?? false,
                        GoodTallies = cls.BehaviorState?.GoodTallies ?? 0,
                        BadTallies = cls.BehaviorState?.BadTallies ?? 0,
                        CurrentHearts = cls.BehaviorState?.CurrentHearts ?? -1,
                        TimeLostSeconds = cls.BehaviorState?.TimeLostSeconds ?? 0,
                        NoiseMarks = cls.BehaviorState?.NoiseMarks ?? 0
                    },
                    BehaviorHistory = (cls.BehaviorHistory ?? new List<DailyBehaviorRecordData>())
                        .Select(record => new DailyBehaviorRecordData
                        {
                            Date = record.Date.Date,
                            GoodTalliesAdded = record.GoodTalliesAdded,
                            BadTalliesAdded = record.BadTalliesAdded,
                            HeartsLost = record.HeartsLost,
                            TimeLostSeconds = record.TimeLostSeconds,
                            NoiseMarksAdded = record.NoiseMarksAdded
                        })
                        .ToList(),
                    HallPassHistory = (cls.HallPassHistory ?? new List<HallPassHistoryRecordData>())
                        .Select(record => new HallPassHistoryRecordData
                        {
                            Id = record.Id,
                            StudentId = record.StudentId,
                            StudentName = record.StudentName,
                            PassType = record.PassType,
                            StartedUtc = record.StartedUtc,
                            ReturnedUtc = record.ReturnedUtc
                        })
                        .ToList()
                })
                .ToList();

            // --- 3. Purge Layouts from both memory and disk ---
            LayoutsManager.LayoutsList.RemoveAll(layout => !layout.IsLocal);
            // Seats are copied into SeatData so the saved list does not share seat objects with
            // the in-memory layouts.
            UserLocalData.CreatedLayouts = LayoutsManager.LayoutsList
                .Where(layout => layout.IsLocal) // Only copy local-saved layouts to new list
                .Select(layout => new CreatedLayoutData()
                {
                    Id = layout.Id,
                    Name = layout.Name,
                    IsLocal = layout.IsLocal,
                    Seats = layout.Seats.Select(seat => new SeatData
                    {
                        Id = seat.Id,
                        X = seat.X,
                        Y = seat.Y,
                        Type = seat.Type,
                        X2 = seat.X2,
                        Y2 = seat.Y2,
                        RelativePosition = seat.RelativePosition
                    }).ToList(),
                    FrontZoneRow = layout.FrontZoneRow,
                    BackZoneRow = layout.BackZoneRow
                }).ToList();

            // --- 4. Purge Seating Charts from both memory and disk ---
            SeatingChartManager.ChartsList.RemoveAll(chart => !chart.IsLocal);
            // SelectedClassId falls back to -1 and LayoutId to Guid.Empty when the chart has no
            // class or layout.
            UserLocalData.CreatedSeatingCharts = SeatingChartManager.ChartsList
                .Where(chart => chart.IsLocal) // Only copy local-saved charts to new list
                .Select(chart => new CreatedSeatingChartData
                {
                    Id = chart.Id,
                    Name = chart.Name,
                    LayoutId = chart.Layout?.Id ?? Guid.Empty,
                    SelectedClassId = chart.SelectedClass?.Id ?? -1,
                    Radius = chart.Radius,
                    AssignedSeatLabels = chart.AssignedSeatLabels,
                    IsLocal = chart.IsLocal,
                    ManualAssignments = chart.ManualAssignments,
                    GeneratedAssignments = chart.GeneratedAssignments,
                    StudentRules = chart.StudentRules.Select(rule => new StudentSeatingRuleData
                    {
                        StudentId = rule.Student.Id,
                        AllowedZones = rule.AllowedZones,
                        WantedPairIds = rule.WantedPairs.Select(s => s.Id).ToList(),
                        UnwantedPairIds = rule.UnwantedPairs.Select(s => s.Id).ToList()
                    }).ToList(),

                    AllClassRules = chart.UnwantedPairsByClass
                        .Concat(chart.WantedPairsByClass) // Merge bad and good dictionaries
                        .DistinctBy(pair => pair.Key)
                        .Select(pair => new ClassRulesData
                        {
                            ClassId = pair.Key,
                            UnwantedPairs = chart.UnwantedPairsByClass.TryGetValue(pair.Key, out var badGroups)
                                ? badGroups.Select(p => new UnwantedPairData { GroupName = p.GroupName, StudentIds = p.Students.Select(s => s.Id).ToList() }).ToList()
                                : new List<UnwantedPairData>(),
                            WantedPairs = chart.WantedPairsByClass.TryGetValue(pair.Key, out var goodGroups)
                                ? goodGroups.Select(p => new UnwantedPairData { GroupName = p.GroupName, StudentIds = p.Students.Select(s => s.Id).ToList() }).ToList()
                                : new List<UnwantedPairData>()
                        }).ToList()
                })
                .ToList();

            // --- 5. Save the cleaned local lists to disk ---
            // This ensures the local state matches the cloud state after logout.
            UserLocalData.SaveFile("AfterLogoutCleanup");
        }

        public static async Task<string> SignUp(string email, string password)
        {
            if (string.IsNullOrWhiteSpace(email))
                return "Please enter an email address to sign up.";
            else if (string.IsNullOrWhiteSpace(password))
                return "Please enter a password to sign up.";
            else if (!IsInternetAvailable())
                return "No internet connection. Please check your connection and try again.";
            else if (UserLocalData.AccountsCreated >= 4)
                return "You have created too many accounts on this device. Please contact support.";

            try
            {
                var userCredential = await _client.CreateUserWithEmailAndPasswordAsync(email, password);
                // The count goes up as soon as the account exists, even if the token exchange
                // below fails. SignUp refuses once the count reaches 4.
                UserLocalData.AccountsCreated += 1;

                // The refresh token from the new credential is used to fetch an ID token, and it
                // is also stored on LoggedInUser for later refreshes.
                string refreshToken = userCredential.User.Credential.RefreshToken;

                // Get a fresh ID token for the new user
                string? idToken = await ExchangeRefreshTokenForIdToken(refreshToken);
                // A null or empty token means the account exists but no session is stored;
                // LoggedInUser and CurrentIdToken are left as they were.
                if (string.IsNullOrEmpty(idToken))
                {
                    return "Account created, but failed to authenticate for data sync.";
                }

                DateTime utcNow = DateTime.UtcNow;
                // TokenExpirationTime is not set here, so GetValidIdTokenAsync refreshes the token
                // on the next call if the stored expiry is already past.
                UserLocalData.CurrentIdToken = idToken;
                UserLocalData.LoggedInUser = new LoggedInUser
                {
                    IsLoggedIn = true,
                    Email = userCredential.User.Info.Email,
                    Uid = userCredential.User.Uid,
                    RefreshToken = refreshToken,
                    LastLogin = utcNow
                };
                return "Account created. Signing in.";
            }
            catch (FirebaseAuthException ex)
            {
                string result = MapFirebaseError(ex);
                // Only messages that MapFirebaseError falls through to its default case are
                // logged; known failures are returned without logging.
                if (result.StartsWith("An unexpected error"))
                {
                    // Log unexpected errors for later analysis
                    var loggedEx = ex is Exception realEx ? realEx : new Exception(ex.Message, ex);
                    // Called during sign-up, so this token belongs to whichever session was stored
                    // before, and it is null when no refresh token exists.
                    var token = await GetValidIdTokenAsync();
                    await FirestoreLogger.LogErrorAsync(loggedEx, $"Unexpected error during SignUp", token);
                }
                return result;
            }
        }

        /// <summary>
        /// Deletes the currently logged-in user's Firestore document and then their Firebase Authentication account.
        /// This is a destructive and irreversible operation.
        /// </summary>
        /// <returns>A tuple indicating success and a message for the user.</returns>
        public static async Task<(bool Success, string Message)> DeleteAccountAndDataAsync()
        {
            if (!IsInternetAvailable())
            {
                return (false, "No internet connection. Please check your connection and try again.");
            }

            if (!IsUserLoggedIn)
            {
                return (false, "You must be logged in to delete your account.");
            }

            string? uid = GetCurrentUserId();
            if (string.IsNullOrEmpty(uid))
            {
                return (false, "Could not identify the current user. Please try signing in again.");
            }

            string? idToken = string.Empty;

            try
            {
                // The Firestore document is deleted first and the auth account second, so a
                // failure in step 2 leaves the account with its document already gone.
                idToken = await GetValidIdTokenAsync();
                if (string.IsNullOrEmpty(idToken))
                {
                    return (false, "Your session has expired. Please sign in again to delete your account.");
                }

                // Step 1: Delete the user's Firestore document using the REST API.
                var projectId = "YOUR_FIREBASE_PROJECT_ID";
                string firestoreUrl = $"https://firestore.googleapis.com/v1/projects/{projectId}/databases/(default)/documents/customers/{uid}";
                using (var client = CreateAuthorizedClient(idToken))
                {
                    var deleteResponse = await client.DeleteAsync(firestoreUrl);

                    // Allow "NotFound" since the document may not exist for new users.
                    if (!deleteResponse.IsSuccessStatusCode && deleteResponse.StatusCode != System.Net.HttpStatusCode.NotFound)
                    {
                        string responseBody = await deleteResponse.Content.ReadAsStringAsync();
                        throw new HttpRequestException($"Failed to delete Firestore document. Status: {deleteResponse.StatusCode}, Body: {responseBody}");
                    }
                }

                // Step 2: Delete the user from Firebase Authentication using their ID token.
                string deleteUserUrl = "https://identitytoolkit.googleapis.com/v1/accounts:delete?key=YOUR_FIREBASE_API_KEY";
                // The accounts:delete endpoint takes the ID token in the JSON body, not in an
                // Authorization header.
                var payload = JsonSerializer.Serialize(new { idToken = idToken });
                var request = new HttpRequestMessage(HttpMethod.Post, deleteUserUrl)
                {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };

                // Use a new HttpClient for this call as the ID token is already in the request content.
                using (var httpClient = new HttpClient())
                {
                    var deleteUserResponse = await httpClient.SendAsync(request);

                    if (!deleteUserResponse.IsSuccessStatusCode)
                    {
                        string responseBody = await deleteUserResponse.Content.ReadAsStringAsync();
                        throw new HttpRequestException($"Failed to delete Firebase Auth user. Status: {deleteUserResponse.StatusCode}, Body: {responseBody}");
                    }

                    // --- CLEANUP ---
                    // If we reach here, both deletions were successful.
                    await SignOut();
                    return (true, "Your account and all associated data have been permanently deleted.");
                }
            }
            catch (Exception ex)
            {
                // Log the error to Firestore for analysis
                await FirestoreLogger.LogErrorAsync(ex, $"An unexpected error occurred during account deletion.", idToken);

                // Return a generic error to the user.
                return (false, "An unexpected error occurred. Please try again or contact support.");
            }
        }

        public static async Task<string> ResetPassword(string email)
        {
            try
            {
                await _client.ResetEmailPasswordAsync(email);
                return "Password reset email sent! Check Spam Folder.";
            }
            catch (FirebaseAuthException ex)
            {
                return MapFirebaseError(ex);
            }
        }

        /// <summary>
        /// The network check runs first, so a connect or DNS failure is reported as a connection
        /// problem whatever Reason holds. Any unmatched reason gives a message beginning "An
        /// unexpected error", and SignUp relies on that prefix to decide whether to log.
        /// </summary>
        private static string MapFirebaseError(FirebaseAuthException ex)
        {
            // Handle network issues (the client's HttpClient fails with HttpRequestException)
            if (ex.InnerException is HttpRequestException ||
                ex.InnerException is WebException webEx &&
                (webEx.Status == WebExceptionStatus.ConnectFailure || webEx.Status == WebExceptionStatus.NameResolutionFailure))
            {
                return "Unable to connect to the server. Please check your internet connection.";
            }

            return ex.Reason switch
            {
                AuthErrorReason.InvalidEmailAddress => "Invalid email format. Please check your email.",
                AuthErrorReason.EmailExists => "This email is already in use. Try logging in.",
                AuthErrorReason.MissingPassword => "Please enter a password.",
                AuthErrorReason.MissingEmail => "Please enter an email.",
                AuthErrorReason.WeakPassword => "Password must be at least 6 characters.",
                AuthErrorReason.WrongPassword => "Incorrect password. Please try again.",
                AuthErrorReason.UnknownEmailAddress => "No account found with this email.",
                AuthErrorReason.TooManyAttemptsTryLater => "Too many failed login attempts. Try again later.",
                _ when ex.Message.Contains("INVALID_LOGIN_CREDENTIALS") => "Incorrect email or password. Please try again.",
                _ => "An unexpected error occurred. Please try again later."
            };
        }

        // Quick offline check
        public static bool IsInternetAvailable()
        {
            try
            {
                // A blocking check: any exception, including a non-success response thrown by
                // WebClient, counts as offline. It is plain HTTP and has no timeout of its own.
                using var client = new WebClient();
                using var stream = client.OpenRead(CloudUrl("http://clients3.google.com/generate_204"));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exchanges a stored refresh token for a new, valid ID token.
        /// This method uses the Firebase Secure Token API.
        /// </summary>
        /// <param name="refreshToken">The user's stored refresh token.</param>
        /// <returns>A new ID token, or null if the refresh fails.</returns>
        public static async Task<string?> ExchangeRefreshTokenForIdToken(string refreshToken)
        {
            // HARD fast-fail: no reliable network before touching DNS/securetoken
            if (!await HasInternetAsync(2000).ConfigureAwait(false))
                return null;

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var url = "https://securetoken.googleapis.com/v1/token?key=YOUR_FIREBASE_API_KEY";
                var content = new FormUrlEncodedContent(new[] {
                    new KeyValuePair<string,string>("grant_type", "refresh_token"),
                    new KeyValuePair<string,string>("refresh_token", refreshToken)
                });

                // Belt & suspenders: cap overall wait at 12s even if stack hangs
                var resp = await WithTimeout(client.PostAsync(url, content), 12000, "securetoken.post");
                // A null response means WithTimeout gave up after 12 s; the 15 s client timeout
                // would otherwise end the call later.
                if (resp == null) return null;

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Every failure path returns null rather than throwing, so callers only have to
                // check for null or empty.
                if (!resp.IsSuccessStatusCode)
                {
                    return null;
                }

                var data = JsonSerializer.Deserialize<RefreshResponse>(body);
                if (string.IsNullOrEmpty(data?.id_token))
                {
                    return null;
                }

                var fullIdToken = data.id_token; // do not truncate

                return fullIdToken;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Public method that provides a valid ID token, refreshing it if necessary.
        /// This should be called before any authenticated API request.
        /// </summary>
        /// <returns>A valid ID token or null if the user is not authenticated.</returns>
        public static async Task<string> GetValidIdTokenAsync()
        {
            // If no refresh token is available, we cannot proceed.
            if (UserLocalData.LoggedInUser == null || string.IsNullOrEmpty(UserLocalData.LoggedInUser.RefreshToken))
            {
                // This is not an error, just means we are not logged in.
                return null;
            }

            // If the stored token is expired or close to expiring, get a new one.
            if (DateTime.UtcNow >= UserLocalData.TokenExpirationTime)
            {
                // Reached when TokenExpirationTime is in the past. An unset default DateTime is
                // always in the past, so the first call after login always refreshes.
                string? newIdToken = await ExchangeRefreshTokenForIdToken(UserLocalData.LoggedInUser.RefreshToken);
                if (!string.IsNullOrEmpty(newIdToken))
                {
                    UserLocalData.CurrentIdToken = newIdToken;
                    // Firebase ID tokens have a 1-hour lifetime. We set an expiration time slightly before that.
                    UserLocalData.TokenExpirationTime = DateTime.UtcNow.AddMinutes(55);
                    return newIdToken;
                }
                else
                {
                    // If refresh fails, the session is likely invalid. Don't sign the user out
                    // automatically here.
                    return null;
                }
            }

            // If the token is still valid, return it.
            return UserLocalData.CurrentIdToken;
        }

        /// <summary>
        /// Verifies if the current local login session matches the session details recorded in the cloud.
        /// Compares the lastLoginTimestamp against the local login timestamp window.
        /// </summary>
        /// <returns>True if the session is valid, false if a mismatch is detected.</returns>
        public static async Task<bool> VerifyLoginTimestampAsync()
        {
            string? uid = GetCurrentUserId();
            string? idToken = await GetValidIdTokenAsync();

            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken))
            {
                return false;
            }

            var docData = await GetUserDocument(uid, idToken);
            if (docData == null)
            {
                return false;
            }

            if (docData.TryGetValue("lastLoginTimestamp", out var timestampObj))
            {
                if (DateTime.TryParse(timestampObj.ToString(), out var cloudTimestamp))
                {
                    cloudTimestamp = cloudTimestamp.ToUniversalTime();
                    // Assumes LoggedInUser is set; GetValidIdTokenAsync returns null without it,
                    // and that exits above.
                    var localTimestamp = UserLocalData.LoggedInUser.LastLogin.ToUniversalTime();
                    
                    // Check if timestamps match within a 60-second window (accounting for serialization precision)
                    if (Math.Abs((cloudTimestamp - localTimestamp).TotalSeconds) < 60)
                    {
                        return true;
                    }
                }

                // Also reached when the stored value cannot be parsed as a date; a missing field
                // returns false without this message.
                Console.WriteLine("Login timestamp mismatch detected.");
            }

            return false;
        }

        /// <summary>
        /// Tries to get a valid ID token. If none exists, performs an anonymous sign-in.
        /// </summary>
        public static async Task<string> GetIdTokenOrAnonymousAsync()
        {
            // The cached token is reused only while it is before its expiry; otherwise this falls
            // through to a refresh or an anonymous sign-in.
            if (!string.IsNullOrEmpty(UserLocalData.CurrentIdToken) && DateTime.UtcNow < UserLocalData.TokenExpirationTime)
                return UserLocalData.CurrentIdToken;

            if (_client?.User != null && !string.IsNullOrEmpty(_client.User.Credential.RefreshToken))
            {
                var tok = await GetValidIdTokenAsync();
                if (!string.IsNullOrEmpty(tok)) return tok;
            }

            // Falls back to an anonymous account when there is no usable refresh token or the
            // refresh failed.
            var anonCred = await _client.SignInAnonymouslyAsync();

            var idToken = await ExchangeRefreshTokenForIdToken(anonCred.User.Credential.RefreshToken);
            // Unlike the other token helpers, this one throws instead of returning null when the
            // anonymous exchange fails.
            if (string.IsNullOrEmpty(idToken)) throw new InvalidOperationException("Failed to get anon ID token");

            UserLocalData.CurrentIdToken = idToken;
            UserLocalData.TokenExpirationTime = DateTime.UtcNow.AddMinutes(55);

            // IsLoggedIn is false so the anonymous session is not treated as a signed-in account,
            // yet its refresh token is kept for later refreshes.
            UserLocalData.LoggedInUser = new LoggedInUser
            {
                IsLoggedIn = false,
                Uid = anonCred.User.Uid,
                RefreshToken = anonCred.User.Credential.RefreshToken,
                LastLogin = DateTime.UtcNow
            };

            return idToken;
        }

        public static async Task<bool> HasInternetAsync(int msTimeout = 2000)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Head, "https://clients3.google.com/generate_204");
                using var cts = new CancellationTokenSource(msTimeout);

                using var resp = await _netClient
                    .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);

                int code = (int)resp.StatusCode;
                // Any 2xx or 3xx status counts as online; a timeout, DNS failure or exception
                // returns false.
                return code >= 200 && code < 400;   // 204 typical
            }
            catch
            {
                return false; // timeout/DNS/captive portal/etc.
            }
        }

        /// <summary>
        /// Races the task against a delay of ms milliseconds. If the delay wins, this returns
        /// default (null for reference types) and the original task keeps running unobserved. The
        /// tag argument is never read here.
        /// </summary>
        private static async Task<T> WithTimeout<T>(Task<T> task, int ms, string tag)
        {
            using var cts = new CancellationTokenSource(ms);
            // Cheap race: if the call doesn’t finish in ms, we just stop awaiting it.
            var delay = Task.Delay(ms, cts.Token);
            var finished = await Task.WhenAny(task, delay).ConfigureAwait(false);
            if (finished == task)
            {
                // Cancels only the pending delay so its timer is released; the completed task
                // itself is not affected.
                cts.Cancel();
                return await task.ConfigureAwait(false);
            }
            else
            {
                return default!;
            }
        }
    }
}
