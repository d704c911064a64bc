/*
 * Signs a user in to Firebase with email and password, or restores a session from a stored refresh
 * token, and then reconciles locally stored classes, routines, layouts and seating charts with the
 * copies in the user's Firestore document. SignIn and AttemptAutoLogin both get a fresh ID token
 * through ExchangeRefreshTokenForIdToken, record it in UserLocalData, and hand off to
 * PostSignInSetup. PostSignInSetup merges classes before it returns and handles the other
 * collections on a background task, which ends with a single PATCH of the cloud document.
 * Initialize must run first, because SignIn calls the shared _client without a null check.
 * IsUserLoggedIn raises OnAuthStateChanged only when its value actually changes.
 */
using System.Net;
using Firebase.Auth.Repository;
using Firebase.Auth.Providers;
using Firebase.Auth;
using eldaTor.Models;
using System.Linq;
using System.Net.Http.Headers;
using System.Diagnostics;  // For Process and ProcessStartInfo
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Web;
using System.Runtime.InteropServices;
using System.Net.Http.Json;
using System;
using System.Text.Json.Nodes; // For JsonNode, JsonObject, JsonArray
using System.Text.Json; // For JsonSerializer, JsonDocument, JsonElement
using System.ComponentModel;      // For CancelEventArgs
using Avalonia.Controls;           // For Window
using Avalonia.Interactivity;      // For RoutedEventArgs
using System.Text.Json.Nodes; // for JsonObject, JsonArray, etc.
using System.Text.Json;      // for JsonElement
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;     // For JsonObject, JsonArray, JsonNode
using System.Text.Json;           // For JsonElement, JsonDocument
using Firebase.Auth;              // For FirebaseAuthException
using Firebase.Auth.Providers;    // For EmailProvider, FirebaseAuthProvider
using Firebase.Auth.Repository;   // For FileUserRepository, IUserRepository
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using Avalonia.Media;
using Avalonia.Platform;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Json;
using Avalonia.Rendering;       // ImageRenderingMode
using Avalonia.Svg.Skia;        // SvgImage
using Avalonia.PropertyStore;
using Svg; // For the `Svg.Svg` class
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;

namespace eldaTor.Services
{
    public static partial class FirebaseAuthService
    {
        // Firebase API key and AuthDomain
        private const string ApiKey = "YOUR_FIREBASE_API_KEY";
        private const string AuthDomain = "YOUR_FIREBASE_PROJECT_ID.firebaseapp.com";
        /// <summary>
        /// Interpolated into the Firestore REST URL built in GetClaimDocStateAsync.
        /// </summary>
        private const string FirebaseProjectId = "YOUR_FIREBASE_PROJECT_ID"; // from databaseURL
        private const string AppleLinkedTransactionsCollection = "appleOriginalTransactionLinks";

        // Shared Firebase client instance
        private static FirebaseAuthClient _client;
        private const string OwnershipErr = "This subscription is already linked to another account. Please contact support for assistance.";
        private const string ClaimCollisionMsg = "Subscription already synced to another account. Please contact support for assistance.";

        /// <summary>
        /// Raised with a null sender because the class is static, and with EventArgs.Empty, so
        /// subscribers must read IsUserLoggedIn themselves to learn the new state.
        /// </summary>
        public static event EventHandler OnAuthStateChanged;

        /// <summary>
        /// The null-conditional chain yields null when Initialize has not run or no user is signed
        /// in.
        /// </summary>
        public static string GetCurrentUserId()
        {
            return _client?.User?.Uid;
        }

        public static string GetCurrentUserEmail()
        {
            // Lower-cased with the invariant culture so email comparisons don't depend on the
            // machine's locale; yields null if any link in the chain is missing.
            return _client?.User?.Info?.Email?.ToLowerInvariant();
        }

        public static bool IsUserLoggedIn
        {
            get => _isUserLoggedIn;
            private set
            {
                // SignIn and PostSignInSetup both set true in sequence; this guard makes that
                // raise the event once rather than twice.
                if (_isUserLoggedIn != value)
                {
                    _isUserLoggedIn = value;
                    OnAuthStateChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }

        public static void Initialize()
        {
            // A second call keeps the existing client and its user repository untouched.
            if (_client != null) return; // Already initialized

            // Only the email provider is registered, so this client supports email/password
            // sign-in only; FileUserRepository persists the Firebase user under "eldaTorData"
            // between runs.
            var config = new FirebaseAuthConfig
            {
                ApiKey = ApiKey,
                AuthDomain = AuthDomain,
                Providers = new FirebaseAuthProvider[] { new EmailProvider() },
                UserRepository = new FileUserRepository("eldaTorData")
            };

            _client = new FirebaseAuthClient(config);
            Console.WriteLine("FirebaseAuthClient initialized.");
        }

        /// <summary>
        /// Reports every outcome as a user-facing string instead of throwing. Passing skipMerge
        /// true stops once credentials and token are stored, skipping PostSignInSetup, the
        /// migration prompt and the subscription step.
        /// </summary>
        public static async Task<string> SignIn(string email, string password, bool skipMerge = false)
        {
            // A 1500 ms connectivity probe returns before the client is touched, instead of
            // waiting on a slow Firebase failure while offline.
            if (!await HasInternetAsync(1500).ConfigureAwait(false))
            {
                return "No internet connection. Please check your connection and try again.";
            }

            try
            {
                // Bad credentials throw FirebaseAuthException, which the first catch turns into
                // text through MapFirebaseError.
                UserCredential userCredential = await _client.SignInWithEmailAndPasswordAsync(email, password);
                IsUserLoggedIn = true;

                var uid = userCredential.User.Uid;
                var refreshToken = userCredential.User.Credential.RefreshToken;

                // The ID token comes from exchanging the refresh token rather than from the
                // credential, so the token stored below is freshly issued.
                var newToken = await ExchangeRefreshTokenForIdToken(refreshToken);
                var idToken = newToken;

                // IsUserLoggedIn was already set true above, so it is rolled back here; otherwise
                // listeners would see a signed-in user with no usable token.
                if (string.IsNullOrEmpty(idToken))
                {
                    IsUserLoggedIn = false;
                    return "Error: Unable to get a valid ID token.";
                }

                var lastLogin = DateTime.UtcNow;

                // Stored before PostSignInSetup so calls made during setup that read the token
                // from UserLocalData find it.
                UserLocalData.CurrentIdToken = idToken;
                UserLocalData.LoggedInUser = new LoggedInUser
                {
                    IsLoggedIn = true,
                    Email = userCredential.User.Info.Email,
                    Uid = uid,
                    RefreshToken = refreshToken,
                    LastLogin = lastLogin
                };

                if (!skipMerge)
                {
                    await PostSignInSetup(uid, idToken, lastLogin, false);

                    // Staff accounts skip the local-data migration prompt, just as PostSignInSetup
                    // skips merging for them.
                    bool isStaff = UserLocalData.CurrentUserRole == "Staff License";
                    if (!isStaff)
                    {
                        // Only items flagged IsLocal count, so the prompt appears only when
                        // something exists that has not been synced.
                        bool hasLocal =
                            UserLocalData.CreatedClasses.Any(c => c.IsLocal) ||
                            UserLocalData.CreatedRoutines.Any(r => r.IsLocal) ||
                            UserLocalData.CreatedLayouts.Any(l => l.IsLocal) ||
                            UserLocalData.CreatedSeatingCharts.Any(sc => sc.IsLocal);

                        if (hasLocal)
                        {
                            // Migration runs only if the user accepts; declining leaves the local
                            // items as they are, still flagged local.
                            if (await DesktopOnlyMessage.ShowLocalDataMigrationPromptAsync())
                            {
                                await MigrateLocalDataAsync(uid, idToken);
                            }
                        }
                    }
                    // Runs for staff and non-staff alike, after any migration has finished.
                    await MaybePromptAndSyncSubscriptionAfterLoginAsync(uid, idToken);

                }

                return "Login successful!";
            }
            catch (FirebaseAuthException ex)
            {
                IsUserLoggedIn = false;
                var errorMessage = MapFirebaseError(ex);
                // Only errors that MapFirebaseError could not map are logged to Firestore; known
                // error codes just return their message.
                if (errorMessage.StartsWith("An unexpected error"))
                    await FirestoreLogger.LogErrorAsync(ex, "Unexpected error during SignIn", await GetValidIdTokenAsync());
                return errorMessage;
            }
            catch (Exception ex)
            {
                IsUserLoggedIn = false;
                // Any other failure resets login state, is logged, and has its message appended to
                // the returned text.
                await FirestoreLogger.LogErrorAsync(ex, "Unexpected error during SignIn", await GetValidIdTokenAsync());
                return "Unexpected error: " + ex.Message;
            }
        }


        // Does claimedSubscriptions/{provider_externalId} exist, and is it ours?
        private static async Task<ClaimDocState> GetClaimDocStateAsync(string provider, string externalId, string idToken)
        {
            // Every failure, including exceptions from the HTTP call, becomes ClaimDocState.Error,
            // so callers never receive an exception.
            try
            {
                var claimDocId = MakeDocId(provider, externalId);
                var url = $"https://firestore.googleapis.com/v1/projects/{FirebaseProjectId}/databases/(default)/documents/claimedSubscriptions/{claimDocId}";
                // A new HttpClient is created for each call and disposed when the using block
                // ends.
                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                    var resp = await http.GetAsync(url).ConfigureAwait(false);

                    // 404 means no claim document exists for this provider and id.
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                        return ClaimDocState.Unclaimed;

                    // Any 2xx means the token was allowed to read the document, which is taken as
                    // ownership.
                    if (resp.IsSuccessStatusCode)
                        return ClaimDocState.OwnedByYou;

                    // Firestore rule denies/blocks reads for non-owners
                    if (resp.StatusCode == HttpStatusCode.Forbidden || resp.StatusCode == HttpStatusCode.Unauthorized)
                        return ClaimDocState.OwnedByOther;

                    // Statuses such as 5xx or 429 return Error, keeping an outage distinct from
                    // Unclaimed.
                    return ClaimDocState.Error;
                }
            }
            catch
            {
                return ClaimDocState.Error;
            }
        }

        public static async Task MaybePromptAndSyncSubscriptionAfterLoginAsync(string uid, string idToken)
        {
        }

        /// <summary>
        /// A silent restore: every failure path returns without changing login state or reporting
        /// anything.
        /// </summary>
        public static async Task AttemptAutoLogin()
        {
            var stored = UserLocalData.LoggedInUser;
            // Needs both the persisted logged-in flag and a refresh token.
            if (!stored.IsLoggedIn || string.IsNullOrEmpty(stored.RefreshToken))
                return;

            if (!await HasInternetAsync(1500).ConfigureAwait(false))
                return;

            // WithTimeout caps the token exchange at 4000 ms; "securetoken.refresh" labels the
            // operation for WithTimeout.
            var refreshed = await WithTimeout(
                ExchangeRefreshTokenForIdToken(stored.RefreshToken), 4000, "securetoken.refresh")
                .ConfigureAwait(false);

            // With no token the attempt ends, and the stored user keeps its previous LastLogin.
            if (string.IsNullOrEmpty(refreshed))
                return;

            var lastLogin = DateTime.UtcNow;
            stored.LastLogin = lastLogin;
            stored.IsLoggedIn = true;
            // The stored object is updated in place and then assigned back to
            // UserLocalData.LoggedInUser.
            UserLocalData.LoggedInUser = stored;

            // Unlike SignIn, auto-login never shows the migration prompt and never runs the
            // subscription step.
            await PostSignInSetup(stored.Uid, refreshed, lastLogin, clearLocalData: false);
        }
        /// <summary>
        /// For non-staff users, every collection is merged by the same rule: keep local-only items,
        /// keep synced local items whose Id is still in the cloud, and add cloud items whose Id is
        /// absent locally. Synced local items missing from the cloud are dropped. Example: local {1
        /// local-only, 2 synced, 3 synced} and cloud {2, 4} merge to {1, 2, 4}, with 3 removed.
        /// Only classes are merged before the method returns.
        /// </summary>
        private static async Task PostSignInSetup(
    string uid,
    string idToken,
    DateTime loginTimestamp,
    bool clearLocalData = false)
        {
            var swTotal = Stopwatch.StartNew();

            // Set tokens immediately so headers can be added by other calls if needed
            UserLocalData.CurrentIdToken = idToken;
            // Set 55 minutes ahead, five minutes short of the one-hour lifetime of a Firebase ID
            // token, leaving room to refresh before it lapses.
            UserLocalData.TokenExpirationTime = DateTime.UtcNow.AddMinutes(55);
            IsUserLoggedIn = true;
            // A new GUID per setup identifies this session.
            CurrentSessionToken = Guid.NewGuid().ToString();

            // STAFF LICENSE PATH — SMALLER FOOTPRINT
            bool isStaff = UserLocalData.CurrentUserRole == "Staff License";
            // Staff users get only the login timestamp update and watch pairing, run in the
            // background with exceptions swallowed; the user document is never created, read or
            // merged for them.
            if (isStaff)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await UpdateUserLoginTimestampAsync(uid, idToken, loginTimestamp);
                        await WatchPairingService.InitializePinFromUserDocAsync(uid, idToken);
                        await WatchPairingService.StartListening();
                    }
                    catch { }
                });
                return; // <-- exit early for Staff
            }
            // Creating the document before reading it gives first-time users a document for
            // GetUserDocument to return.
            await EnsureUserDocumentExists(uid, idToken).ConfigureAwait(false);
            var userDoc = await GetUserDocument(uid, idToken).ConfigureAwait(false);

            // Classes
            var cloudClasses = ParseClasses(userDoc);
            var localClasses = UserLocalData.CreatedClasses ?? new List<CreatedClassesData>();
            var localOnlyClasses = localClasses.Where(c => c.IsLocal).ToList();
            var incomingClasses = localClasses.Where(c => !c.IsLocal).ToList();

            var cloudIds = new HashSet<int>(cloudClasses.Select(c => c.Id));
            // A synced local class survives only if the cloud still lists its Id, and the local
            // copy is kept rather than the cloud one.
            var updatedClasses = incomingClasses.Where(c => cloudIds.Contains(c.Id)).ToList();
            // Checked against all local classes, local-only included, so a cloud class sharing an
            // Id with a local-only class is not added and the local-only copy wins.
            var newClasses = cloudClasses.Where(c => !localClasses.Any(l => l.Id == c.Id)).ToList();

            var mergedClasses = new List<CreatedClassesData>();
            mergedClasses.AddRange(localOnlyClasses);
            mergedClasses.AddRange(updatedClasses);
            mergedClasses.AddRange(newClasses);
            // Saved and loaded before the background task starts, so classes are merged when
            // PostSignInSetup returns while the other collections arrive later.
            UserLocalData.CreatedClasses = mergedClasses;
            UserLocalData.SaveFile("Merged classes on sign in (hot)");

            await ClassesManager.LoadClassesAsync().ConfigureAwait(false);

            // Not awaited; any exception inside is swallowed by the empty catch, and collections
            // saved before the exception stay saved.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Routines
                    var cloudRt = ParseRoutines(userDoc);
                    // Routines are converted to their Data form so they can be compared by string
                    // Id, and are converted back with ToModel before saving.
                    var localRt = (UserLocalData.CreatedRoutines ?? new List<RoutinesManager.CreatedWeeklyRoutine>())
                        .Select(r => RoutinesManager.CreatedWeeklyRoutineData.FromModel(r))
                        .ToList();
                    var localOnlyRt = localRt.Where(r => r.IsLocal).ToList();
                    var incomingRt = localRt.Where(r => !r.IsLocal).ToList();

                    var rtIds = new HashSet<string>(cloudRt.Select(r => r.Id));
                    var updatedRt = incomingRt.Where(r => rtIds.Contains(r.Id)).ToList();
                    var newRt = cloudRt.Where(r => !localRt.Any(l => l.Id == r.Id)).ToList();

                    var mergedRtData = new List<RoutinesManager.CreatedWeeklyRoutineData>();
                    mergedRtData.AddRange(localOnlyRt);
                    mergedRtData.AddRange(updatedRt);
                    mergedRtData.AddRange(newRt);

                    UserLocalData.CreatedRoutines = mergedRtData.Select(d => d.ToModel()).ToList();
                    UserLocalData.SaveRoutines();

                    // Layouts
                    var cloudLayouts = ParseLayouts(userDoc);
                    var localLayouts = UserLocalData.CreatedLayouts ?? new List<CreatedLayoutData>();
                    var localOnlyLayouts = localLayouts.Where(l => l.IsLocal).ToList();
                    var incomingLayouts = localLayouts.Where(l => !l.IsLocal).ToList();

                    var layoutIds = new HashSet<Guid>(cloudLayouts.Select(l => l.Id));
                    var updatedLayouts = incomingLayouts.Where(l => layoutIds.Contains(l.Id)).ToList();
                    var newLayouts = cloudLayouts.Where(l => !localLayouts.Any(ol => ol.Id == l.Id)).ToList();

                    var mergedLayouts = new List<CreatedLayoutData>();
                    mergedLayouts.AddRange(localOnlyLayouts);
                    mergedLayouts.AddRange(updatedLayouts);
                    mergedLayouts.AddRange(newLayouts);

                    UserLocalData.CreatedLayouts = mergedLayouts;
                    UserLocalData.SaveFile("Merged layouts on sign in (bg)");

                    // Seating Charts
                    var cloudCharts = ParseSeatingCharts(userDoc);
                    var localCharts = UserLocalData.CreatedSeatingCharts ?? new List<CreatedSeatingChartData>();
                    var localOnlyCharts = localCharts.Where(sc => sc.IsLocal).ToList();
                    var incomingCharts = localCharts.Where(sc => !sc.IsLocal).ToList();

                    var chIds = new HashSet<Guid>(cloudCharts.Select(sc => sc.Id));
                    var updatedCharts = incomingCharts.Where(sc => chIds.Contains(sc.Id)).ToList();
                    var newCharts = cloudCharts.Where(sc => !localCharts.Any(lc => lc.Id == sc.Id)).ToList();

                    var mergedCharts = new List<CreatedSeatingChartData>();
                    mergedCharts.AddRange(localOnlyCharts);
                    mergedCharts.AddRange(updatedCharts);
                    mergedCharts.AddRange(newCharts);

                    UserLocalData.CreatedSeatingCharts = mergedCharts;
                    UserLocalData.SaveFile("Merged seating charts on sign in (bg)");

                    // Single PATCH of user doc
                    var patch = new Dictionary<string, object>();
                    // Only kept synced items and cloud-new items are written back, so local-only
                    // items stay out of the cloud copy.
                    var mergedLayoutsList = updatedLayouts.Concat(newLayouts).ToList();
                    var mergedChartsList = updatedCharts.Concat(newCharts).ToList();
                    var mergedRoutinesList = updatedRt.Concat(newRt).ToList();

                    // Layouts and seating charts are written even when empty, as an empty JSON
                    // array, while routinesJson is written only when it has entries.
                    patch["layoutsJson"] = JsonSerializer.Serialize(mergedLayoutsList);
                    patch["seatingChartsJson"] = JsonSerializer.Serialize(mergedChartsList);
                    if (mergedRoutinesList.Count > 0)
                        patch["routinesJson"] = JsonSerializer.Serialize(mergedRoutinesList);

                    // Both keys above are always set, so Count is at least 2 and the PATCH always
                    // runs.
                    if (patch.Count > 0)
                        await PatchUserDocument(uid, idToken, patch).ConfigureAwait(false);

                    // Kick off domain reloads + timestamp/demo
                    RoutinesManager.LoadRoutinesAsync();
                    LayoutsManager.LoadLayoutsAsync();
                    SeatingChartManager.LoadChartsAsync();

                    // The timestamp update and demo sync run in parallel, and WhenAll waits for
                    // both before pairing begins.
                    var tasks = new Task[]
                    {
                UpdateUserLoginTimestampAsync(uid, idToken, loginTimestamp),
                SyncDemoStartAsync(uid, idToken)
                    };
                    await Task.WhenAll(tasks).ConfigureAwait(false);

                    // Pair watch hook after everything
                    await WatchPairingService.InitializePinFromUserDocAsync(uid, idToken).ConfigureAwait(false);
                    await WatchPairingService.StartListening().ConfigureAwait(false);
                }
                catch { }
            });
        }
    }
}
