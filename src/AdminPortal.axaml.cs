/*
 * Shows an admin's licenses as numbered rows of editable email boxes, lets the admin bulk-import
 * emails into those rows, saves changed emails back through FirebaseAuthService, and starts a
 * Stripe checkout to buy more. Rows are rebuilt from a fresh license fetch when the view is
 * attached to the visual tree and when the post-purchase refresh prompt is clicked. Import and
 * save both walk the same TextBoxContainer rows by position, so row order and each row's child
 * layout are shared state among these handlers. Status messages go to InfoText, and most of them
 * then fade out through one shared cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor
{
    public partial class AdminPortalView : UserControl
    {
        /// <summary>
        /// Belongs to the most recent fade; starting a new fade cancels it so two fades never
        /// animate InfoText at once.
        /// </summary>
        private CancellationTokenSource _fadeCts;
        private readonly FontFamily _fontFamilyRegular = new FontFamily("avares://eldaTor/Assets/Fonts/Fredoka-Medium.ttf#Fredoka");

        public AdminPortalView()
        {
            InitializeComponent();
            // Loading is tied to attachment rather than construction, so the license list is
            // fetched again each time the view is put back into the visual tree.
            this.AttachedToVisualTree += AdminPortalView_AttachedToVisualTree;
        }

        private async void AdminPortalView_AttachedToVisualTree(object sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            var infoText = this.FindControl<TextBlock>("InfoText");
            infoText.Text = "Grabbing Licenses...";
            infoText.Foreground = Brushes.Blue;

            string firebaseUid = FirebaseAuthService.GetCurrentUserId();
            List<FirebaseAuthService.License> licenses = await FirebaseAuthService.GetLicensesForCurrentAdmin();
            // A null result from the service counts as zero licenses, which clears the container
            // and reports "Found 0 licenses."
            int neededRows = (licenses != null) ? licenses.Count : 0;
            AddDynamicTextBoxes(Math.Max(neededRows, 0), licenses);
            infoText.Text = $"Found {neededRows} licenses.";
            infoText.Foreground = Brushes.Green;
            _ = FadeOutInfoTextAsync(infoText);
        }

        /// <summary>
        /// Clears the container and builds one row per license, numbered from 1. Each row's
        /// children are always in the order index label, email TextBox, info button; import and
        /// save read Children[1] as the TextBox, so reordering these adds breaks both.
        /// </summary>
        private void AddDynamicTextBoxes(int count, List<FirebaseAuthService.License> licenses)
        {
            var container = this.FindControl<StackPanel>("TextBoxContainer");
            container.Children.Clear();

            for (int i = 1; i <= count; i++)
            {
                // The for-loop variable is shared by every iteration, so without this copy each
                // click handler would see the final value count + 1 and open "No details
                // available."
                int localIndex = i;
                StackPanel rowPanel = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 5,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };

                TextBlock indexText = new TextBlock
                {
                    Text = $"{i}.",
                    Width = 30,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    FontSize = 16,
                    FontFamily = _fontFamilyRegular
                };

                TextBox emailTextBox = new TextBox
                {
                    Width = 300,
                    Height = 30,
                    Watermark = "Add Email...",
                    FontSize = 16,
                    FontFamily = _fontFamilyRegular
                };

                // Pre-fill with license email if available.
                if (licenses != null && (i - 1) < licenses.Count)
                {
                    emailTextBox.Text = licenses[i - 1].Email;
                }

                Button infoButtonItem = new Button
                {
                    Width = 30,
                    Height = 30,
                    Background = Brushes.LightGray,
                    CornerRadius = new CornerRadius(15),
                    Padding = new Thickness(0),
                    Content = new Image
                    {
                        Source = new Bitmap(AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/Icons/info_icon.png"))),
                        Stretch = Avalonia.Media.Stretch.Uniform
                    }
                };

                // The handler captures the same list used to build the rows, so the dialog shows
                // data as of the last fetch, not a fresh one.
                infoButtonItem.Click += (s, e) => { OpenLicenseInfoDialog(localIndex, licenses); };

                rowPanel.Children.Add(indexText);
                rowPanel.Children.Add(emailTextBox);
                rowPanel.Children.Add(infoButtonItem);
                container.Children.Add(rowPanel);
            }
        }

        /// <summary>
        /// Builds a plain text summary for the 1-based row index and shows it in a modal window
        /// owned by the hosting window; an out-of-range index or null list gives "No details
        /// available."
        /// </summary>
        private async void OpenLicenseInfoDialog(int index, List<FirebaseAuthService.License> licenses)
        {
            string infoMessage = "";

            if (licenses != null && index - 1 < licenses.Count && index > 0)
            {
                var license = licenses[index - 1];
                infoMessage += $"License ID: {license.LicenseId}\n\n";
                infoMessage += $"Email: {license.Email}\n\n";

                // An expiration that is missing or fails to parse shows "N/A" and no
                // remaining-time line.
                if (!string.IsNullOrEmpty(license.ExpirationTimestamp) &&
                    DateTime.TryParse(license.ExpirationTimestamp, out DateTime expirationDate))
                {
                    infoMessage += $"Expiration: {expirationDate:MM/dd/yyyy}\n\n";

                    TimeSpan timeLeft = expirationDate - DateTime.UtcNow;
                    // Any time already past, even seconds, counts as expired.
                    if (timeLeft.TotalSeconds > 0)
                    {
                        // Months are whole 30-day blocks and the day count is the Days component
                        // modulo 30: with 75.5 days left, TotalDays / 30 = 2.51 gives 2 months and
                        // Days 75 % 30 gives 15 days.
                        int months   = (int)(timeLeft.TotalDays / 30);
                        int remainder = timeLeft.Days % 30;
                        infoMessage += $"Time Remaining: {months} month(s) and {remainder} day(s)";
                    }
                    else
                    {
                        infoMessage += "License expired.";
                    }
                }
                else
                {
                    infoMessage += "Expiration: N/A\n\n";
                }
            }
            else
            {
                infoMessage += "No details available.";
            }

            var infoDialog = new Window
            {
                Title        = "License Information",
                Width        = 300,
                Height       = 200,
                Content      = new TextBlock
                {
                    Text       = infoMessage,
                    Margin     = new Thickness(10),
                    FontSize   = 16,
                    FontFamily = _fontFamilyRegular,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            await infoDialog.ShowDialog(GetOwnerWindow());
        }

        /// <summary>
        /// Yields null when the view is not hosted in a Window (its visual root is the window's
        /// host, so the window is found as its top level).
        /// </summary>
        private Avalonia.Controls.Window GetOwnerWindow() => TopLevel.GetTopLevel(this) as Avalonia.Controls.Window;

        /// <summary>
        /// Passes true to the navigation manager when going back.
        /// </summary>
        private async void OnBackButtonClick(object sender, RoutedEventArgs e)
        {
            await NavigationManager.NavigateBackAsync(true);
        }

        /// <summary>
        /// Validates the quantity, enforces the first-purchase minimum, creates a checkout session,
        /// waits for its URL and opens it in the default browser. Each failing step sets a red
        /// message and returns, and red messages are never faded out.
        /// </summary>
        private async void OnPurchaseLicensesClick(object sender, RoutedEventArgs e)
        {
            var     infoText     = this.FindControl<TextBlock>("InfoText");
            TextBox quantityTextBox = this.FindControl<TextBox>("QuantityTextBox");

            // Rejects a missing box, blank text, non-integers and zero or negatives; surrounding
            // spaces are trimmed, so " 5 " is accepted.
            if (quantityTextBox == null
                || string.IsNullOrWhiteSpace(quantityTextBox.Text)
                || !int.TryParse(quantityTextBox.Text.Trim(), out int quantity)
                || quantity <= 0)
            {
                infoText.Text       = "Enter the number of licenses you would like to purchase.";
                infoText.Foreground = Brushes.Red;
                return;
            }

            var existingLicenses = await FirebaseAuthService.GetLicensesForCurrentAdmin();
            int owned = existingLicenses?.Count ?? 0;
            // Only an admin with no licenses is held to the minimum: owned 0 and quantity 1 is
            // refused, while owned 3 and quantity 1 goes ahead.
            if (owned == 0 && quantity < 2)
            {
                infoText.Text       = "First purchase must be 2 or more licenses.";
                infoText.Foreground = Brushes.Red;
                return;
            }

            infoText.Text       = "Loading Stripe...";
            infoText.Foreground = Brushes.Blue;

            const string FirebaseProjectId = "YOUR_FIREBASE_PROJECT_ID";
            string uid       = FirebaseAuthService.GetCurrentUserId();
            // The refresh token of the logged-in user is exchanged for an ID token, which
            // authorizes the session creation and the polling below.
            string idToken   = await FirebaseAuthService.ExchangeRefreshTokenForIdToken(UserLocalData.LoggedInUser.RefreshToken);

            const string PriceId    = "price_PLACEHOLDER";
            const string SuccessUrl = "https://www.learning-portal.example/copy-of-payment-successful";
            const string CancelUrl  = "https://checkout.stripe.com/pay";

            // Only the document id of the created session is used; an empty id means the request
            // failed.
            var (sessionDocId, _) = await FirebaseAuthService.CreateCheckoutSessionDocAsync(
                FirebaseProjectId, idToken, uid, PriceId, SuccessUrl, CancelUrl, quantity, trialPeriodDays: 0);

            if (string.IsNullOrEmpty(sessionDocId))
            {
                infoText.Text       = "Couldn't open Stripe, please check your internet connection and try again.";
                infoText.Foreground = Brushes.Red;
                return;
            }

            // Must match where the session document was created, under the current user's id.
            string sessionDocPath = $"customers/{uid}/checkout_sessions/{sessionDocId}";

            // Poll the session document for the url field
            string checkoutUrl = await FirebaseAuthService.WaitForUrlFieldAsync(
                FirebaseProjectId, idToken, sessionDocPath, 10);

            if (!string.IsNullOrEmpty(checkoutUrl))
            {
                // UseShellExecute makes the OS open the URL with its default handler instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo { FileName = checkoutUrl, UseShellExecute = true });
            }
            else
            {
                infoText.Text       = "Couldn't open Stripe, please check your internet connection and try again.";
                infoText.Foreground = Brushes.Red;
                return;
            }

            // Waits a fixed five seconds after opening checkout before offering the refresh
            // prompt; nothing here waits for the payment to finish.
            await Task.Delay(5000);

            infoText.Text       = "Click here to refresh the page and see new licenses.";
            infoText.Foreground = Brushes.Blue;
            infoText.Cursor     = new Cursor(StandardCursorType.Hand);

            // Removing before adding keeps exactly one handler attached when the purchase button
            // is used more than once, so one click does not trigger several refreshes.
            infoText.PointerPressed -= InfoTextOnPointerPressed;
            infoText.PointerPressed += InfoTextOnPointerPressed;
        }

        /// <summary>
        /// Repeats the attach-time load so licenses bought in checkout show up; the handler stays
        /// attached, so later clicks on InfoText also reload.
        /// </summary>
        private async void InfoTextOnPointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            if (sender is not TextBlock infoText) return;
            infoText.Text = "Searching for licenses...";
            infoText.Foreground = Brushes.Blue;

            string firebaseUid = FirebaseAuthService.GetCurrentUserId();
            List<FirebaseAuthService.License> licenses = await FirebaseAuthService.GetLicensesForCurrentAdmin();
            int neededRows = (licenses != null) ? licenses.Count : 0;
            AddDynamicTextBoxes(Math.Max(neededRows, 0), licenses);
            infoText.Text = $"Found {neededRows} licenses.";
            infoText.Foreground = Brushes.Green;
            _ = FadeOutInfoTextAsync(infoText);
        }

        // Import Emails functionality.
        private async void OnImportEmailsClick(object sender, RoutedEventArgs e)
        {
            TextBox inputTextBox = new TextBox
            {
                AcceptsReturn = true,
                Height = 180,
                Watermark = "Enter one email per line",
                FontSize = 16,
                FontFamily = _fontFamilyRegular
            };

            TextBlock label = new TextBlock
            {
                Text = "Please enter one email per line.",
                FontSize = 16,
                FontFamily = _fontFamilyRegular,
                Margin = new Thickness(0, 0, 0, 10)
            };

            Button cancelButton = new Button
            {
                Content = "Cancel",
                Width = 80,
                FontFamily = _fontFamilyRegular,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            Button importGoButton = new Button
            {
                Content = "Import",
                Width = 80,
                FontFamily = _fontFamilyRegular,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            StackPanel actionButtons = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 10,
                Children = { cancelButton, importGoButton }
            };

            StackPanel dialogPanel = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(10),
                Children = { label, inputTextBox, actionButtons }
            };

            Window dialog = new Window
            {
                Title = "Import License Emails",
                Width = 400,
                Height = 300,
                Content = dialogPanel,
                FontFamily = _fontFamilyRegular,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            cancelButton.Click += (s, args) => { dialog.Close(); };
            importGoButton.Click += (s, args) =>
            {
                // Splitting on both '\r' and '\n' with empty entries removed handles Windows and
                // Unix line endings and drops blank lines, so they do not use up a row.
                string[] emails = (inputTextBox.Text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var container = this.FindControl<StackPanel>("TextBoxContainer");
                if (container != null)
                {
                    for (int i = 0; i < container.Children.Count; i++)
                    {
                        if (container.Children[i] is StackPanel row && row.Children.Count >= 2)
                        {
                            if (row.Children[1] is TextBox tb)
                            {
                                // Emails are matched to rows by position: with 3 rows and 2 emails
                                // the third row is cleared, and with 2 rows and 3 emails the third
                                // email is dropped.
                                tb.Text = i < emails.Length ? emails[i].Trim() : string.Empty;
                            }
                        }
                    }
                }
                dialog.Close();
            };

            await dialog.ShowDialog(GetOwnerWindow());
        }

        /// <summary>
        /// Pairs each row with the license at the same position in a freshly fetched list and sends
        /// only those whose email changed. The pairing assumes the fresh list is in the same order
        /// as the one used to build the rows.
        /// </summary>
        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            var infoText = this.FindControl<TextBlock>("InfoText");
            infoText.Text = "Saving...";
            infoText.Foreground = Brushes.Blue;

            var container = this.FindControl<StackPanel>("TextBoxContainer");
            if (container == null)
                return;

            string firebaseUid = FirebaseAuthService.GetCurrentUserId();
            List<FirebaseAuthService.License> licenses = await FirebaseAuthService.GetLicensesForCurrentAdmin();

            List<FirebaseAuthService.License> licensesToUpdate = new List<FirebaseAuthService.License>();
            int index = 0;

            foreach (Control child in container.Children)
            {
                if (child is StackPanel rowPanel && rowPanel.Children.Count >= 2)
                {
                    if (rowPanel.Children[1] is TextBox emailTextBox)
                    {
                        // Emails are stored trimmed and lowercased; the comparison below also
                        // ignores case, so changing only letter case counts as no change.
                        string email = emailTextBox.Text.Trim().ToLowerInvariant();
                        // Rows beyond the fetched license count are skipped, so text typed there
                        // is never saved.
                        if (licenses != null && index < licenses.Count)
                        {
                            FirebaseAuthService.License license = licenses[index];
                            if (!string.Equals(email, license.Email, StringComparison.OrdinalIgnoreCase))
                            {
                                // The fetched license object is changed in place and then sent in
                                // one batch call.
                                license.Email = email;
                                licensesToUpdate.Add(license);
                            }
                        }
                    }
                    // Counts every well-formed row, not only changed ones, so the index stays in
                    // step with the license list.
                    index++;
                }
            }

            if (licensesToUpdate.Count > 0)
            {
                await FirebaseAuthService.UpdateLicenseEmails(licensesToUpdate);
                infoText.Text = "Emails Updated!";
            }
            else
            {
                infoText.Text = "No changes detected.";
            }
            infoText.Foreground = Brushes.Blue;

            // Awaited here, unlike the fire-and-forget calls elsewhere, so this handler finishes
            // only after the fade ends or is cancelled.
            await FadeOutInfoTextAsync(infoText);
        }

        /// <summary>
        /// Waits 4 seconds, lowers opacity in 20 steps of 0.05 s (0.95, 0.90, … down to 0), then
        /// clears the text and restores opacity to 1 so the next message is visible.
        /// </summary>
        private async Task FadeOutInfoTextAsync(TextBlock infoText)
        {
            // Red error messages are left on screen and do not cancel a fade already running.
            if (infoText.Foreground is SolidColorBrush brush && brush.Color == Colors.Red)
                return;

            // Cancelling the earlier fade ends its loop through the catch below, leaving only the
            // new fade to change InfoText.
            _fadeCts?.Cancel();
            var cts = new CancellationTokenSource();
            _fadeCts = cts;

            try
            {
                await Task.Delay(4000, cts.Token);
                TimeSpan stepDelay = TimeSpan.FromSeconds(0.05);
                for (int i = 1; i <= 20; i++)
                {
                    // Checks before each step so a cancel that lands between delays stops the loop
                    // before it changes opacity.
                    cts.Token.ThrowIfCancellationRequested();
                    await Task.Delay(stepDelay, cts.Token);
                    double newOpacity = 1 - (i / 20.0);
                    // Opacity is set through the UI dispatcher because the code after an awaited
                    // delay may not resume on the UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() => { infoText.Opacity = newOpacity; });
                }
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    infoText.Text = "";
                    infoText.Opacity = 1;
                });
            }
            catch (OperationCanceledException)
            {
                // Do nothing.
            }
        }
    }
}
