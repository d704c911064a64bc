/*
 * Drives the headless Avalonia program through its views against the CloudStandIn server started
 * by the class fixture. Buttons are clicked by raising their click events, and Until, UntilAsync
 * and Shown poll until the expected view or text appears. Each test begins with StartAsync, which
 * signs out, clears per-device data and opens a fresh MainWindow, while the constructor resets
 * ProgramState. The cloud is seeded and checked over the Firestore-shaped REST paths under
 * Documents with the owner bearer token. Tests that change PATH or ELDATOR_CLOUD_URL, both
 * process-wide, restore them in finally blocks.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Services;
using eldaTor.Views;
using Xunit;

namespace eldaTor.Tests;

// Sign-in, account, purchase, licences, cloud sync, banner and error log, against the cloud stand-in.
public class CloudTests : IClassFixture<CloudStandInFixture>
{
    /// <summary>
    /// Firestore REST document root; CloudDocAsync and WriteCloudDocAsync append a collection or
    /// document path such as customers/{uid} to it.
    /// </summary>
    private const string Documents = "/firestore/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/";
    /// <summary>
    /// Test-side client, used for cloud document reads and writes and for fetching the checkout
    /// pages the program opened.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly CloudStandInFixture _cloud;

    // Every window the program opens (its notices and prompts).
    private static readonly List<Window> Opened = new();

    /// <summary>
    /// Registered once for the class and never cleared, so Opened also holds windows from earlier
    /// tests; OpenedWith takes the last match.
    /// </summary>
    static CloudTests() => Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));

    public CloudTests(CloudStandInFixture cloud)
    {
        // xUnit builds a new instance per test, so ProgramState is reset before every test while
        // the fixture's server is shared by all of them.
        ProgramState.Reset();
        _cloud = cloud;
    }

    // The program as started, signed out, on its main menu (a fresh device: no data, no accounts made).
    private static async Task<MainMenuView> StartAsync()
    {
        // Signing out first keeps a user from an earlier test from carrying over into this one.
        await FirebaseAuthService.SignOut();
        // A count left at 4 or more would make the next sign-up be refused, as
        // A_fifth_account_on_one_device_is_refused shows.
        UserLocalData.AccountsCreated = 0;
        UserLocalData.CreatedClasses = new();
        UserLocalData.CreatedRoutines = new();
        UserLocalData.CreatedLayouts = new();
        UserLocalData.CreatedSeatingCharts = new();
        new MainWindow().Show();
        // Runs the queued dispatcher work so the main menu is the current view before the cast;
        // the cast throws if another view is current.
        Dispatcher.UIThread.RunJobs();
        return (MainMenuView)NavigationManager.GetCurrentView();
    }

    /// <summary>
    /// Checks done before each 50 ms wait, and fails the test through Assert once ms (20 s by
    /// default) have passed without success.
    /// </summary>
    private static async Task Until(Func<bool> done, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
            await Task.Delay(50);
        }
    }

    private static async Task<T> Shown<T>() where T : UserControl
    {
        // Waiting for navigation to be unblocked as well means a running view transition has
        // finished before the view is used.
        await Until(() => NavigationManager.GetCurrentView() is T && !NavigationManager.IsNavigationBlocked);
        return (T)NavigationManager.GetCurrentView();
    }

    /// <summary>
    /// Works like Until, but with an async check and 100 ms between tries; it is used where each
    /// try reads a cloud document over HTTP.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> done, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (!await done())
        {
            Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Searches every TextBlock in each opened window's logical tree for the text, and gives null
    /// when none matches.
    /// </summary>
    private static Window? OpenedWith(string text) => Opened.LastOrDefault(w =>
        w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true));

    // A browser on PATH (xdg-open), as the program opens checkout pages through the shell; it
    // writes down the address it was given.
    private static string FakeBrowser()
    {
        // Writes an executable xdg-open script that saves its first argument to the opened file,
        // so a test can read the checkout address the program handed to the shell.
        string dir = Path.Combine(TestApp.DataHome, "browser"), opened = Path.Combine(dir, "opened");
        Directory.CreateDirectory(dir);
        string script = Path.Combine(dir, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > \"{opened}\"\n");
        // Mode 0b111_101_101 is rwxr-xr-x, so the shell can run the script.
        File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
        // The prefix check keeps repeated calls from adding the folder to PATH again.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(dir))
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Removing the last address means a test waiting for the file sees only an address written
        // after this call; File.Delete does nothing for a missing file.
        File.Delete(opened);
        return opened;
    }

    /// <summary>
    /// Firestore typed value for a string field, serialized as {"stringValue": value}.
    /// </summary>
    private static object S(string value) => new { stringValue = value };

    /// <summary>
    /// Raises the routed Click event directly, so the button's handlers run without pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A new GUID in N format (32 hex digits) per call keeps accounts apart on the server that all
    /// tests share.
    /// </summary>
    private static string NewEmail() => $"t{Guid.NewGuid():N}@school.example";

    // From the main menu's login button: the login view, filled in and submitted.
    private static async Task<UserLoginView> SubmitLoginAsync(MainMenuView menu, string email, string password, Func<UserLoginView, Button> button)
    {
        // The click waits until the login button is visible on the menu.
        await Until(() => menu.LoginButton.IsVisible);
        Click(menu.LoginButton);
        var login = await Shown<UserLoginView>();
        login.EmailTextBox.Text = email;
        login.PasswordTextBox.Text = password;
        // The selector chooses sign in, sign up or password reset on the same filled-in form.
        Click(button(login));
        return login;
    }

    private static async Task SignUpAsync(MainMenuView menu, string email)
    {
        // Every account in these tests uses the password secret1, and later sign-ins rely on it.
        await SubmitLoginAsync(menu, email, "secret1", v => v.SignUpButton);
        await Shown<MainMenuView>();
        Assert.True(FirebaseAuthService.IsUserLoggedIn);
    }

    // The stand-in read and written as the Stripe extension or an admin would ("Bearer owner").
    private async Task<JsonObject?> CloudDocAsync(string path)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _cloud.BaseUrl + Documents + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "owner");
        using var resp = await Http.SendAsync(req);
        // Any failure status, including a missing document, gives null; the deletion checks rely
        // on this through Assert.Null.
        return resp.IsSuccessStatusCode ? JsonNode.Parse(await resp.Content.ReadAsStringAsync())!.AsObject() : null;
    }

    private async Task WriteCloudDocAsync(string path, object fields)
    {
        // Sends a PATCH whose body is {"fields": fields}; EnsureSuccessStatusCode makes a refused
        // write fail the test.
        using var req = new HttpRequestMessage(HttpMethod.Patch, _cloud.BaseUrl + Documents + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { fields }), Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "owner");
        (await Http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Reads fields.{name}.stringValue, giving null when the document or the field is absent.
    /// </summary>
    private static string? Field(JsonObject? doc, string name) => (string?)doc?["fields"]?[name]?["stringValue"];

    [AvaloniaFact]
    public async Task Sign_up_from_the_main_menu_signs_in_and_the_login_button_opens_the_account()
    {
        var menu = await StartAsync();
        string email = NewEmail();

        await SignUpAsync(menu, email);

        // A new account starts with the role None, and its customer document exists in the cloud
        // under its uid.
        Assert.Equal(email, UserLocalData.LoggedInUser.Email);
        Assert.Equal("None", UserLocalData.CurrentUserRole);
        Assert.NotNull(await CloudDocAsync("customers/" + FirebaseAuthService.GetCurrentUserId()));
        // The label change to Account marks that the login button now leads to the account view.
        await Until(() => (string?)menu.LoginButton.Content == "Account");
        Click(menu.LoginButton);
        var account = await Shown<UserAcountView>();
        // MainBox is waited for before its labels are read.
        await Until(() => account.MainBox.IsVisible);
        Assert.Equal($"Email: {email}", account.EmailLabel.Text);
        Assert.Equal("Subscription: None", account.SubLabel.Text);
    }

    [AvaloniaFact]
    public async Task Account_signs_out_and_the_login_view_signs_in_again()
    {
        var menu = await StartAsync();
        string email = NewEmail();
        await SignUpAsync(menu, email);
        // The uid is kept to show that signing in again reaches the same account.
        string uid = FirebaseAuthService.GetCurrentUserId();
        Click(menu.LoginButton);
        var account = await Shown<UserAcountView>();

        Click(account.SignOutButton);
        await Shown<MainMenuView>();
        Assert.False(FirebaseAuthService.IsUserLoggedIn);
        Assert.False(UserLocalData.LoggedInUser.IsLoggedIn);
        await Until(() => (string?)menu.LoginButton.Content == "Sign In");

        await SubmitLoginAsync(menu, email, "secret1", v => v.SignInButton);
        await Shown<MainMenuView>();
        Assert.True(FirebaseAuthService.IsUserLoggedIn);
        Assert.Equal(uid, UserLocalData.LoggedInUser.Uid);
    }

    [AvaloniaFact]
    public async Task Reset_password_is_sent_for_an_account()
    {
        var menu = await StartAsync();
        string email = NewEmail();
        await SignUpAsync(menu, email);
        // Signed out through the service so the menu offers the login view again; the reset uses
        // only the email, so the password is left empty.
        await FirebaseAuthService.SignOut();

        var login = await SubmitLoginAsync(menu, email, "", v => v.ResetPasswordButton);

        await Until(() => login.InfoText.Text == "Password reset email sent! Check Spam Folder.");
    }

    // Each refusal comes back as MapFirebaseError's message and leaves the user signed out.
    [AvaloniaTheory]
    [InlineData(true, "Incorrect password. Please try again.")]
    [InlineData(false, "No account found with this email.")]
    public async Task Sign_in_refusals_show_the_mapped_message(bool knownEmail, string message)
    {
        var menu = await StartAsync();
        string email = NewEmail();
        // When knownEmail is true, an account is made first so the wrong password is refused as
        // such; when false, the email stays unknown to the server.
        if (knownEmail)
        {
            await SignUpAsync(menu, email);
            await FirebaseAuthService.SignOut();
        }

        var login = await SubmitLoginAsync(menu, email, "wrong-password", v => v.SignInButton);

        await Until(() => login.InfoText.Text == message);
        // A refusal leaves the user signed out and still on the login view.
        Assert.False(FirebaseAuthService.IsUserLoggedIn);
        Assert.IsType<UserLoginView>(NavigationManager.GetCurrentView());
    }

    [AvaloniaFact]
    public async Task Unreachable_server_is_reported_as_a_connection_problem()
    {
        await StartAsync();
        // The request to loopback port 1 is expected to fail to connect; the client turns such
        // failures into FirebaseAuthException with AuthErrorReason.Unknown.
        Environment.SetEnvironmentVariable("ELDATOR_CLOUD_URL", "http://127.0.0.1:1");
        try
        {
            Assert.Equal("Unable to connect to the server. Please check your internet connection.",
                await FirebaseAuthService.ResetPassword(NewEmail()));
        }
        finally
        {
            // The variable is process-wide, so the fixture's address is put back for later tests
            // even if the assertion fails.
            Environment.SetEnvironmentVariable("ELDATOR_CLOUD_URL", _cloud.BaseUrl);
        }
    }

    [AvaloniaFact]
    public async Task A_fifth_account_on_one_device_is_refused()
    {
        var menu = await StartAsync();
        // Four accounts already made on this device make this sign-up the fifth.
        UserLocalData.AccountsCreated = 4;

        var login = await SubmitLoginAsync(menu, NewEmail(), "secret1", v => v.SignUpButton);

        await Until(() => login.InfoText.Text == "You have created too many accounts on this device. Please contact support.");
        Assert.False(FirebaseAuthService.IsUserLoggedIn);
    }

    private static async Task<UserAcountView> OpenAccountAsync(MainMenuView menu)
    {
        // The click comes after the label has changed to Account, and the view is used only once
        // MainBox is visible.
        await Until(() => (string?)menu.LoginButton.Content == "Account");
        Click(menu.LoginButton);
        var account = await Shown<UserAcountView>();
        await Until(() => account.MainBox.IsVisible);
        return account;
    }

    // Account > Manage Plan with no role: the purchase view.
    private static async Task<PaymentView> OpenPaymentAsync(MainMenuView menu)
    {
        var account = await OpenAccountAsync(menu);
        Click(account.ManagePlanButton);
        return await Shown<PaymentView>();
    }

    [AvaloniaFact]
    public async Task Delete_account_removes_the_account_and_its_data()
    {
        var menu = await StartAsync();
        string email = NewEmail();
        await SignUpAsync(menu, email);
        string uid = FirebaseAuthService.GetCurrentUserId();
        var account = await OpenAccountAsync(menu);

        // Three clicks in a row; the test then expects sign-out, the customer document deleted and
        // the email unknown to the server.
        for (int i = 0; i < 3; i++) Click(account.DeleteAccountButton);

        await Until(() => !FirebaseAuthService.IsUserLoggedIn);
        Assert.Null(await CloudDocAsync("customers/" + uid));
        // SignIn returns the user-facing message, here the one for an email with no account.
        Assert.Equal("No account found with this email.", await FirebaseAuthService.SignIn(email, "secret1"));
    }

    // Sync Subscription links a subscription only once the Stripe extension has written one.
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Sync_subscription_links_only_an_active_Stripe_subscription(bool subscribed)
    {
        var menu = await StartAsync();
        await SignUpAsync(menu, NewEmail());
        string uid = FirebaseAuthService.GetCurrentUserId();
        // Written as the Stripe extension would: an active subscription whose period ends 30 days
        // from now, given as an ISO 8601 timestampValue.
        if (subscribed)
            await WriteCloudDocAsync($"customers/{uid}/subscriptions/sub_1", new
            {
                status = S("active"),
                current_period_end = new { timestampValue = DateTime.UtcNow.AddDays(30).ToString("o") }
            });
        var account = await OpenAccountAsync(menu);

        Click(account.SyncSubButton);

        if (subscribed)
        {
            await Until(() => account.SubLabel.Text == "Subscription: Active (Stripe)");
            // Linking also writes GlobalRole on the customer document.
            Assert.Equal("Active (Stripe)", Field(await CloudDocAsync("customers/" + uid), "GlobalRole"));
        }
        else
        {
            // Without a subscription, a notice window opens and the label stays None.
            await Until(() => OpenedWith("Couldn't find an active subscription") != null);
            Assert.Equal("Subscription: None", account.SubLabel.Text);
        }
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Checkout_opens_an_unpaid_checkout_and_the_role_stays_None(bool lifetime)
    {
        var menu = await StartAsync();
        await SignUpAsync(menu, NewEmail());
        string uid = FirebaseAuthService.GetCurrentUserId();
        // The fake browser is put in place before the purchase click so the opened address is
        // captured.
        string opened = FakeBrowser();
        var payment = await OpenPaymentAsync(menu);

        Click(lifetime ? payment.LifetimeButton : payment.SubscribeButton);

        await Until(() => payment.InfoText.Text == "Finish paying in your browser, then click here to update your plan.");
        // This is the checkout address the program passed to xdg-open.
        string url = File.ReadAllText(opened).Trim();
        // CloudStandIn's checkout page takes no payment, so the session stays unpaid.
        Assert.Contains("Payment is not available", await Http.GetStringAsync(url));
        // The last path segment of the address is the checkout session id, and the session
        // document is read under it.
        var session = await CloudDocAsync($"customers/{uid}/checkout_sessions/{url.Split('/')[^1]}");
        // The lifetime button opens a one-time payment session; the subscribe button opens a
        // subscription session.
        Assert.Equal(lifetime ? "payment" : "subscription", Field(session, "mode"));
        // With nothing paid, the role read back from the cloud is still None.
        Assert.Equal("None", await FirebaseAuthService.CheckUserSubscriptionRoleAsync());
    }

    [AvaloniaFact]
    public async Task Checkout_with_no_browser_tells_the_teacher_and_the_program_keeps_running()
    {
        var menu = await StartAsync();
        await SignUpAsync(menu, NewEmail());
        var payment = await OpenPaymentAsync(menu);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // PATH is replaced by an empty folder, so no xdg-open can be found and opening the browser
        // fails.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateDirectory(Path.Combine(TestApp.DataHome, "no-browser")).FullName);
        try
        {
            Click(payment.SubscribeButton);
            await Until(() => payment.InfoText.Text == "Couldn't open your browser. Open a browser and try again.");
        }
        finally
        {
            // PATH is process-wide, so it is restored even if the wait times out.
            Environment.SetEnvironmentVariable("PATH", path);
        }
        // The failed browser start leaves the role at None.
        Assert.Equal("None", await FirebaseAuthService.CheckUserSubscriptionRoleAsync());
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task An_access_code_is_redeemed_only_when_the_cloud_holds_it(bool known)
    {
        var menu = await StartAsync();
        await SignUpAsync(menu, NewEmail());
        // 1M followed by eight upper-case hex digits from a new GUID gives a code that no other
        // test uses.
        string code = "1M" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        if (known)
            await WriteCloudDocAsync("accessCodes/" + code, new { code = S(code), duration = S("1month"), role = S("Personal") });
        var payment = await OpenPaymentAsync(menu);

        payment.AccessCodeTextBox.Text = code;
        Click(payment.RedeemButton);

        if (known)
        {
            await Until(() => payment.InfoText.Text == "Access code redeemed. Subscription: Active (Access Code)");
            // After redemption, the code's document is gone from the cloud.
            Assert.Null(await CloudDocAsync("accessCodes/" + code));
        }
        else
        {
            await Until(() => payment.InfoText.Text == "That access code isn't valid. Check the code and that you are signed in.");
            // An unknown code leaves the role at None.
            Assert.Equal("None", UserLocalData.CurrentUserRole);
        }
    }

    private static async Task<AdminPortalView> OpenAdminPortalAsync()
    {
        // Goes straight to SchoolPaymentView through NavigationManager without a transition and
        // runs the dispatcher's queued jobs; its Schools button then leads to the admin portal.
        var school = new SchoolPaymentView();
        NavigationManager.NavigateViews(school, NavigationManager.CurrentRoomBank.Payments, useTransition: false);
        Dispatcher.UIThread.RunJobs();
        Click(school.SchoolsButton);
        return await Shown<AdminPortalView>();
    }

    /// <summary>
    /// Each row of TextBoxContainer is a StackPanel whose second child is the email box; the casts
    /// throw if that layout changes.
    /// </summary>
    private static TextBox EmailBox(AdminPortalView portal, int row) =>
        (TextBox)((StackPanel)portal.TextBoxContainer.Children[row]).Children[1];

    // A school admin with a two-seat staff subscription (written as the Stripe extension would)
    // gets two licences, fills them from an imported list and saves; the staff member then signs
    // in with the Staff License role, and their classes stay on the device.
    [AvaloniaFact]
    public async Task Admin_portal_assigns_licences_and_licensed_staff_stay_local()
    {
        var menu = await StartAsync();
        await SignUpAsync(menu, NewEmail());
        string adminUid = FirebaseAuthService.GetCurrentUserId();
        // A staffLicense subscription with quantity 2 gives the admin two licence rows.
        await WriteCloudDocAsync($"customers/{adminUid}/subscriptions/sub_staff",
            new { role = S("staffLicense"), status = S("active"), quantity = new { integerValue = "2" } });
        var portal = await OpenAdminPortalAsync();
        await Until(() => portal.TextBoxContainer.Children.Count == 2);

        string staff = NewEmail(), other = NewEmail();
        Click(portal.ImportEmailsButton);
        await Until(() => OpenedWith("Please enter one email per line.") != null);
        var dialog = OpenedWith("Please enter one email per line.")!;
        // One email per line with a trailing newline; Import fills the rows in order, so the
        // second email lands in the second row.
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = $"{staff}\n{other}\n";
        Click(dialog.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Import"));
        Assert.Equal(other, EmailBox(portal, 1).Text);
        Click(portal.SaveButton);
        await Until(() => portal.InfoText.Text == "Emails Updated!");
        // Both lists are sorted, so the check ignores the order the licences come back in.
        Assert.Equal(new[] { staff, other }.Order(), (await FirebaseAuthService.GetLicensesForCurrentAdmin()).Select(l => l.Email).Order());

        // StartAsync signs the admin out; the staff member then signs up with the licensed email.
        await SignUpAsync(await StartAsync(), staff);
        Assert.Equal("Staff License", UserLocalData.CurrentUserRole);
        ClassesManager.AddClass("Staff room 4");
        Assert.True(ClassesManager.ClassesList.Single(c => c.ClassName == "Staff room 4").IsLocal);
        // Gives any cloud push a second, then checks that the staff member's class did not reach
        // their customer document; a missing classesJson counts as empty.
        await Task.Delay(1000);
        Assert.DoesNotContain("Staff room 4", Field(await CloudDocAsync("customers/" + FirebaseAuthService.GetCurrentUserId()), "classesJson") ?? "");
    }

    [AvaloniaTheory]
    [InlineData("1")]
    [InlineData("2")]
    public async Task The_first_licence_purchase_needs_two_and_stays_unpaid(string quantity)
    {
        var menu = await StartAsync();
        await SignUpAsync(menu, NewEmail());
        string opened = FakeBrowser();
        var portal = await OpenAdminPortalAsync();

        // A quantity of 1 is refused on the first licence purchase; 2 opens a checkout.
        portal.QuantityTextBox.Text = quantity;
        Click(portal.PurchaseLicensesButton);

        if (quantity == "1")
        {
            await Until(() => portal.InfoText.Text == "First purchase must be 2 or more licenses.");
            return;
        }
        // The script writes the file only when the program opens the checkout address.
        await Until(() => File.Exists(opened));
        string url = File.ReadAllText(opened).Trim();
        Assert.Contains("Payment is not available", await Http.GetStringAsync(url));
        var session = await CloudDocAsync($"customers/{FirebaseAuthService.GetCurrentUserId()}/checkout_sessions/{url.Split('/')[^1]}");
        // The session document keeps the requested quantity as a Firestore integerValue string.
        Assert.Equal("2", (string?)session?["fields"]?["quantity"]?["integerValue"]);
        // An unpaid checkout gives the admin no licences.
        Assert.Empty(await FirebaseAuthService.GetLicensesForCurrentAdmin());
    }

    // A class and a routine made while signed in go to the account's cloud document; after the
    // device's copy is gone (sign out, restart), signing in again brings them back.
    [AvaloniaFact]
    public async Task Classes_and_routines_made_signed_in_are_kept_in_the_cloud_and_fetched_after_a_restart()
    {
        var menu = await StartAsync();
        string email = NewEmail();
        await SignUpAsync(menu, email);
        string uid = FirebaseAuthService.GetCurrentUserId();

        ClassesManager.AddClass("Room 12");
        RoutinesManager.CreateRoutine("Morning bell", new TimeSpan(8, 0, 0), new() { DayOfWeek.Monday }, new(), false, false, null);

        // The pushes finish in the background, so the test polls the customer document until both
        // names appear.
        await UntilAsync(async () => Field(await CloudDocAsync("customers/" + uid), "classesJson")?.Contains("Room 12") == true);
        await UntilAsync(async () => Field(await CloudDocAsync("customers/" + uid), "routinesJson")?.Contains("Morning bell") == true);
        // Restarting through StartAsync signs out and clears the device's lists, so neither item
        // is on the device any more.
        menu = await StartAsync();
        Assert.DoesNotContain(ClassesManager.ClassesList, c => c.ClassName == "Room 12");
        Assert.DoesNotContain(RoutinesManager.RoutineList, r => r.Name == "Morning bell");
        await SubmitLoginAsync(menu, email, "secret1", v => v.SignInButton);
        await Shown<MainMenuView>();
        // After sign-in, the class is back from the cloud and marked as not local; the routine may
        // arrive later, so it is waited for.
        Assert.False(ClassesManager.ClassesList.Single(c => c.ClassName == "Room 12").IsLocal);
        await Until(() => RoutinesManager.RoutineList.Any(r => r.Name == "Morning bell" && !r.IsLocal));

        // A student added and pushed, then deleted, stays deleted in the cloud.
        var room = ClassesManager.ClassesList.Single(c => c.ClassName == "Room 12");
        room.AddStudent("Ada", "");
        // Pushes the new student explicitly, and the test waits until the cloud document holds it.
        ClassesManager.SaveClasses(pushToCloud: true);
        await UntilAsync(async () => Field(await CloudDocAsync("customers/" + uid), "classesJson")?.Contains("Ada") == true);
        // No explicit save follows RemoveStudent; the test expects the removal to reach the cloud
        // on its own.
        ClassesManager.RemoveStudent(room, room.Students.Single(s => s.Name == "Ada").Id);
        await UntilAsync(async () => Field(await CloudDocAsync("customers/" + uid), "classesJson")?.Contains("Ada") == false);
    }

    [AvaloniaFact]
    public async Task A_local_class_moves_to_the_cloud_when_the_sign_in_prompt_is_accepted()
    {
        var menu = await StartAsync();
        ClassesManager.AddClass("Local 3B");
        // Made while signed out, the class is local.
        Assert.True(ClassesManager.ClassesList.Single(c => c.ClassName == "Local 3B").IsLocal);

        await SubmitLoginAsync(menu, NewEmail(), "secret1", v => v.SignUpButton);
        await Until(() => OpenedWith("move them to your account") != null);
        // Accepts the prompt that offers to move the device's data to the new account.
        Click(OpenedWith("move them to your account")!.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Yes"));
        await Shown<MainMenuView>();

        string uid = FirebaseAuthService.GetCurrentUserId();
        await UntilAsync(async () => Field(await CloudDocAsync("customers/" + uid), "classesJson")?.Contains("Local 3B") == true);
        // Once moved, the class is in the cloud document and no longer marked local.
        Assert.False(ClassesManager.ClassesList.Single(c => c.ClassName == "Local 3B").IsLocal);
    }

    [AvaloniaFact]
    public async Task An_announcement_written_to_the_cloud_shows_on_the_main_menu()
    {
        // Written before StartAsync so the main menu finds the announcement as it starts; its id 7
        // becomes the flag key UpdateDismissed_7.
        await WriteCloudDocAsync("appConfig/mainMenuUpdate", new
        {
            id = new { integerValue = "7" }, color = S("red"),
            desktopMessage = S("New posters are here"), destinationUrl = S("https://www.eldator.example/posters")
        });

        var menu = await StartAsync();

        await Until(() => menu.UpdatePanel.IsVisible);
        Assert.Equal("New posters are here", menu.NewUpdateText.Text);
        Click(menu.DismissButton);
        // Dismissing hides the panel at once and records the id in SlideViewedFlags.
        Assert.False(menu.UpdatePanel.IsVisible);
        Assert.True(UserLocalData.SlideViewedFlags["UpdateDismissed_7"]);
    }

    [AvaloniaFact]
    public async Task The_error_log_is_written_to_the_cloud()
    {
        // A GUID in the message picks out this test's entry among all logged errors.
        string marker = "boom " + Guid.NewGuid();

        await FirestoreLogger.LogErrorAsync(new InvalidOperationException(marker), "during a test");

        // Reading the errorLogs collection returns its entries in a documents array.
        var logs = (await CloudDocAsync("errorLogs"))!["documents"]!.AsArray();
        Assert.Contains(logs, d => Field(d!.AsObject(), "Message") == marker && Field(d.AsObject(), "AdditionalData") == "during a test");
    }

    // The paywall's gate: with no role it refuses, sending a signed-out user to sign in and a
    // signed-in one to the purchase view.
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task With_no_role_the_gate_asks_to_sign_in_or_to_buy(bool signedIn)
    {
        var menu = await StartAsync();
        if (signedIn) await SignUpAsync(menu, NewEmail());

        // With no role the gate refuses; its navigation then ends on the purchase view when signed
        // in, or on the login view when signed out.
        Assert.False(NavigationManager.IsRoleActiveOrTransition());

        if (signedIn) await Shown<PaymentView>();
        else await Shown<UserLoginView>();
    }
}
