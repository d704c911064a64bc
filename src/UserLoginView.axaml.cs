using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor
{
    /// <summary>
    /// Sign in, sign up and password reset by email. The service returns the message to show
    /// (MapFirebaseError's text on a failure); on success the role is checked and the view returns.
    /// </summary>
    public partial class UserLoginView : UserControl
    {
        public UserLoginView()
        {
            InitializeComponent();
        }

        private async void OnBackButtonClick(object sender, RoutedEventArgs e)
        {
            await NavigationManager.NavigateBackAsync();
        }

        private async void OnSignInClick(object? sender, RoutedEventArgs e)
        {
            // The whole view is disabled during the call, so a second click cannot start another
            // request. The finally block enables it again even if the call throws.
            IsEnabled = false;
            try
            {
                await SignInAndReturnAsync();
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private async void OnSignUpClick(object? sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            try
            {
                // The email is trimmed, but the password is kept exactly as typed, spaces
                // included.
                string result = await FirebaseAuthService.SignUp(EmailTextBox.Text?.Trim() ?? "", PasswordTextBox.Text ?? "");
                // SignUp only creates the account; the new user is then signed in the usual way.
                if (result == "Account created. Signing in.")
                {
                    ShowInfo(result, Brushes.Blue);
                    await SignInAndReturnAsync();
                }
                else
                {
                    ShowInfo(result, Brushes.Red);
                }
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private async void OnResetPasswordClick(object? sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            try
            {
                string result = await FirebaseAuthService.ResetPassword(EmailTextBox.Text?.Trim() ?? "");
                // The colour is chosen by the start of the text, so any other reply is shown in
                // red.
                ShowInfo(result, result.StartsWith("Password reset email sent") ? Brushes.Blue : Brushes.Red);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private async Task SignInAndReturnAsync()
        {
            string result = await FirebaseAuthService.SignIn(EmailTextBox.Text?.Trim() ?? "", PasswordTextBox.Text ?? "");
            // Success is recognised only by this exact text. Anything else is shown as an error,
            // and the view stays open.
            if (result != "Login successful!")
            {
                ShowInfo(result, Brushes.Red);
                return;
            }

            // The role is checked before navigating back, so it is current when the previous view
            // shows again.
            await FirebaseAuthService.CheckUserSubscriptionRoleAsync();
            await NavigationManager.NavigateBackAsync();
        }

        private void ShowInfo(string message, IBrush color)
        {
            InfoText.Text = message;
            InfoText.Foreground = color;
            InfoText.IsVisible = true;
        }
    }
}
