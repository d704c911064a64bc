/*
 * Shows the signed-in user's account page. When first attached it refreshes the auth token and
 * subscription role, then fills in the email and subscription labels and the sign-in/out buttons.
 * The label and button logic is shared with the subscription sync button, which calls the same
 * render method after syncing. Account deletion uses a three-click confirmation held in one
 * counter field, and a timer rolls it back if the user stops clicking.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor
{
    public partial class UserAcountView : UserControl
    {
        private int _deleteClickState = 0; // 0=idle, 1=armed, 2=confirm, 3=delete

        public UserAcountView()
        {
            InitializeComponent();
            // The handler removes itself on its first run, so the token and role refresh happens
            // once per instance, not on every re-attach.
            AttachedToVisualTree += OnAttachedToVisualTreeAsync;
        }


        private async void OnAttachedToVisualTreeAsync(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            AttachedToVisualTree -= OnAttachedToVisualTreeAsync;
            try
            {
                // If we appear to be authenticated, ensure we have claim-based token refreshed so UI reflects subscription.
                var token = await FirebaseAuthService.GetValidIdTokenAsync();
                // The role check runs only when a non-empty token came back; otherwise the labels
                // use whatever role is already stored locally.
                if (!string.IsNullOrEmpty(token))
                {
                    await FirebaseAuthService.CheckUserSubscriptionRoleAsync();
                }
                RenderUserState();
                MainBox.IsVisible = true;
            }
            catch (Exception x)
            {
                throw;
            }

            // Reached only when the try block completes, because the catch rethrows.
            SyncSubNote.IsVisible = true;
        }

        /// <summary>
        /// Works out whether a user is shown from the live auth state, falling back to the locally
        /// cached login, and then sets labels and button states from that.
        /// </summary>
        private void RenderUserState()
        {
            try
            {
                // Determine user state
                string? email = FirebaseAuthService.GetCurrentUserEmail();
                bool loggedIn = FirebaseAuthService.IsUserLoggedIn;

                // Fallback to last local cached login if not yet materialized
                if (!loggedIn)
                {
                    var localUser = UserLocalData.LoggedInUser;
                    // The cached user counts only if it is flagged as logged in and has an email,
                    // so a cached record with an empty email still leaves the view logged out.
                    if (localUser != null && localUser.IsLoggedIn && !string.IsNullOrEmpty(localUser.Email))
                    {
                        loggedIn = true;
                        email = localUser.Email;
                    }
                }

                string role = UserLocalData.CurrentUserRole;
                // The email label and the manage-plan button need both a login and an email, while
                // the sign-in and sign-out buttons depend on the login flag alone.
                bool hasUser = loggedIn && !string.IsNullOrEmpty(email);

                // Update labels
                if (hasUser)
                {
                    EmailLabel.Text = $"Email: {email}";
                    SubLabel.Text = $"Subscription: {role}";
                }
                else
                {
                    EmailLabel.Text = "Email:";
                    // The stored role is shown even when no user is signed in.
                    SubLabel.Text = $"Subscription: {role}";
                }

                // Gate ManagePlanButton based on login state
                ManagePlanButton.IsEnabled = hasUser;
                SignInButton.IsVisible = !loggedIn;
                SignOutButton.IsVisible = loggedIn;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
        }

        private async void OnBackButtonClick(object sender, RoutedEventArgs e)
        {
            await NavigationManager.NavigateBackAsync();
        }

        private async void OnLogoutClick(object? sender, RoutedEventArgs e)
        {
            await FirebaseAuthService.SignOut();  
            // Navigation starts only after sign-out has finished.
            NavigationManager.NavigateBackAsync();
        }

        private async void OnSignInClick(object? sender, RoutedEventArgs e)
        {
            NavigationManager.NavigateViews(new UserLoginView(), NavigationManager.CurrentRoomBank.Login);
        }

        private async void OnDeleteAccountClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            // Reset helper for the rollback task
            void ResetDeleteButton()
            {
                button.Content = "Delete Account and Data";
                _deleteClickState = 0;
            }
            // Only the first click of a sequence starts the 7-second rollback. For example,
            // clicking once and waiting returns the button to its idle text with the counter at 0,
            // but clicking three times inside 7 seconds reaches deletion first.
            if (_deleteClickState == 0)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(7000);
                    // Only reset if still armed 
                    if (_deleteClickState > 0 && _deleteClickState < 3)
                        Dispatcher.UIThread.Post(() => ResetDeleteButton());
                });
            }
            // advance state
            _deleteClickState++;

            if (_deleteClickState == 1) { button.Content = "Deletion is irreversible. Click again to confirm."; return; }
            if (_deleteClickState == 2) { button.Content = "Click one final time to delete."; return; }
            // Counter values 1 and 2 already returned above, so execution continues past here only
            // when the counter has reached 3.
            if (_deleteClickState < 3)
            {
                return;
            }
            // Final confirmation reached - perform deletion
            _deleteClickState = 0; // reset for future clicks if cancel later

            // The button is disabled for the whole request so it cannot start a second deletion.
            button.IsEnabled = false;
            button.Content = "Deleting...";
            var result = await FirebaseAuthService.DeleteAccountAndDataAsync();
            bool success = result.Success;
            NavigationManager.NavigateBackAsync();
            // Navigation back has already started; the button is restored only when the delete
            // result reports failure.
            if (!success)
            {
                button.IsEnabled = true;
                button.Content = "Delete Account and Data";
            }
        }

        private async void OnManageSubscriptionButtonClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Users whose role is "None" or "Demo" go to the payment view with the ads option
                // turned on, and any other role opens the billing portal page through the system
                // shell.
                if (UserLocalData.CurrentUserRole == "None" || UserLocalData.CurrentUserRole == "Demo")
                {
                    IsEnabled = false;
                    NavigationManager.showAdsOption = true;
                    NavigationManager.NavigateViews(new PaymentView(), NavigationManager.CurrentRoomBank.Payments);
                }
                else
                {
                    string portalUrl = "https://billing.stripe.com/p/login/YOUR_PORTAL_ID";

                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(portalUrl) { UseShellExecute = true });
                }
            }
            finally
            {
                // Runs on both paths, so the whole control is enabled again right after navigation
                // begins.
                IsEnabled = true;
            }
        }

        private void OnAdminPortalButtonClick(object sender, RoutedEventArgs e)
        {
        }

        private async void OnSyncSubscriptionClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // The original content is saved so the finally block can put it back after the
            // temporary "Checking…" text.
            var oldText = btn.Content;
            btn.IsEnabled = false;
            btn.Content = "Checking…";

            try
            {
                await FirebaseAuthService.SyncSubscriptionToAccountAsync(verbose: true);
                RenderUserState(); // refresh labels/controls
            }
            catch (Exception x)
            {
                // Errors from the sync are shown to the user rather than thrown, and the finally
                // block still restores the button.
                DesktopOnlyMessage.ShowPlatformMessage($"Something went wrong.\n\n{x.Message}");
            }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = oldText;
            }
        }
    }
}
