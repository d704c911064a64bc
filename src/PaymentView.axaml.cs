using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor
{
    /// <summary>
    /// Purchase for an individual account: a Stripe subscription or lifetime checkout opened in
    /// the browser, or an access code. The role is only granted by the role check afterwards.
    /// </summary>
    public partial class PaymentView : UserControl
    {
        private const string FirebaseProjectId = "YOUR_FIREBASE_PROJECT_ID";
        private const string SubscriptionPriceId = "price_PLACEHOLDER_SUBSCRIPTION";
        private const string LifetimePriceId = "price_PLACEHOLDER_LIFETIME";
        private const string SuccessUrl = "https://www.learning-portal.example/copy-of-payment-successful";
        private const string CancelUrl = "https://checkout.stripe.com/pay";
        // CreateCheckoutSessionDocAsync drops the trial once UserLocalData.HasUsedFreeTrial is set.
        private const int FreeTrialDays = 7;

        public PaymentView()
        {
            InitializeComponent();
        }

        private async void OnBackButtonClick(object sender, RoutedEventArgs e)
        {
            await NavigationManager.NavigateBackAsync();
        }

        private async void OnSubscribeClick(object? sender, RoutedEventArgs e)
        {
            await StartCheckoutAsync(lifetime: false);
        }

        private async void OnLifetimeClick(object? sender, RoutedEventArgs e)
        {
            await StartCheckoutAsync(lifetime: true);
        }

        private async Task StartCheckoutAsync(bool lifetime)
        {
            string uid = FirebaseAuthService.GetCurrentUserId();
            string idToken = await FirebaseAuthService.GetValidIdTokenAsync();
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken))
            {
                ShowInfo("Please sign in or create a eldaTor account first.", Brushes.Red);
                return;
            }

            IsEnabled = false;
            try
            {
                ShowInfo("Loading Stripe...", Brushes.Blue);

                string? sessionDocId = lifetime
                    ? (await FirebaseAuthService.CreateOneTimeCheckoutSessionDocAsync(
                        FirebaseProjectId, idToken, uid, LifetimePriceId, SuccessUrl, CancelUrl)).Id
                    : (await FirebaseAuthService.CreateCheckoutSessionDocAsync(
                        FirebaseProjectId, idToken, uid, SubscriptionPriceId, SuccessUrl, CancelUrl, 1, FreeTrialDays)).sessionDocId;

                // The checkout URL appears later as a field on the session document, so it is
                // polled by the document's path.
                string? checkoutUrl = string.IsNullOrEmpty(sessionDocId)
                    ? null
                    : await FirebaseAuthService.WaitForUrlFieldAsync(
                        FirebaseProjectId, idToken, $"customers/{uid}/checkout_sessions/{sessionDocId}", 10);

                if (string.IsNullOrEmpty(checkoutUrl))
                {
                    ShowInfo("Couldn't open Stripe, please check your internet connection and try again.", Brushes.Red);
                    return;
                }

                // UseShellExecute opens the URL in the default browser.
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = checkoutUrl, UseShellExecute = true });
                }
                catch (Exception)
                {
                    ShowInfo("Couldn't open your browser. Open a browser and try again.", Brushes.Red);
                    return;
                }

                ShowInfo("Finish paying in your browser, then click here to update your plan.", Brushes.Blue);
                InfoText.Cursor = new Cursor(StandardCursorType.Hand);
                InfoText.PointerPressed -= InfoTextOnPointerPressed;
                InfoText.PointerPressed += InfoTextOnPointerPressed;
            }
            finally
            {
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Checks the role again after a purchase in the browser; a paid role returns from the
        /// view.
        /// </summary>
        private async void InfoTextOnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            ShowInfo("Checking your plan...", Brushes.Blue);
            string role = await FirebaseAuthService.CheckUserSubscriptionRoleAsync();
            if (role == "None" || role == "Demo")
            {
                ShowInfo("No payment found yet. Finish paying in your browser, then click here again.", Brushes.Red);
                return;
            }

            InfoText.PointerPressed -= InfoTextOnPointerPressed;
            await NavigationManager.NavigateBackAsync();
        }

        private async void OnRedeemClick(object? sender, RoutedEventArgs e)
        {
            string code = AccessCodeTextBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(code))
            {
                ShowInfo("Enter your access code.", Brushes.Red);
                return;
            }

            IsEnabled = false;
            try
            {
                ShowInfo("Checking access code...", Brushes.Blue);
                // Null means the code was not found (or nobody is signed in).
                string? newRole = await FirebaseAuthService.RedeemAccessCodeAsync(code);
                if (newRole == null)
                {
                    ShowInfo("That access code isn't valid. Check the code and that you are signed in.", Brushes.Red);
                    return;
                }

                string role = await FirebaseAuthService.CheckUserSubscriptionRoleAsync();
                ShowInfo($"Access code redeemed. Subscription: {role}", Brushes.Green);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        private void TermsClick(object sender, RoutedEventArgs e)
        {
            var url = "https://www.eldator.example/terms-and-conditions";
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception) { }
        }

        private void ShowInfo(string message, IBrush color)
        {
            InfoText.Text = message;
            InfoText.Foreground = color;
            InfoText.IsVisible = true;
        }
    }
}
