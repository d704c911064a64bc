/*
 * Shows small prompt windows on desktop and hands the user's answer back to callers through tasks.
 * On iOS and Android, every method shows nothing, and the task-returning ones complete at once
 * with false or null. Elsewhere, most methods post the window's construction to the UI thread, so
 * they can be called from any thread and the window appears later. Button handlers set the task's
 * result and close the window, and a Closed handler supplies the dismissal answer; only the first
 * TrySetResult takes effect, so the Closed event cannot overwrite a button's answer. Some methods
 * also raise the shared MainWindow.SuppressAutoMinimize flag while their window is open.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia;
using eldaTor.Views;
using System;
using System.Diagnostics;
using System.Linq;

namespace eldaTor.Models {
  public static class DesktopOnlyMessage {
    /// <summary>
    /// Fire-and-forget: the caller gets no task, so it cannot wait for the notice to be dismissed.
    /// </summary>
    public static void ShowDesktopOnlyMessage() {
      if (OperatingSystem.IsIOS()) return;
      if (OperatingSystem.IsAndroid()) return;

      // Post only queues the work, so this method returns before the window exists.
      Dispatcher.UIThread.Post(() => {
        // The main window is found only under a classic desktop lifetime; otherwise owner is null
        // and the notice opens as a free-standing, non-modal window.
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var dlg = new Window {
          Title = "Not Supported",
          Width = 360,
          Height = 140,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          Content = new StackPanel {
            Margin = new Thickness(12),
            Spacing = 8,
            Children = {
              new TextBlock { Text = "This feature is only available on the Desktop Edition (Windows/Mac).", TextWrapping = TextWrapping.Wrap },
              new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Center }
            }
          }
        };
        // The OK button was created inline in the initializer, so it is fetched back by type; it
        // is the panel's only Button, so First always finds it.
        var okBtn = ((StackPanel)dlg.Content).Children.OfType<Button>().First();
        okBtn.Click += (_, _) => dlg.Close();
        // The task returned by ShowDialog is not awaited; closing is handled entirely by the Click
        // handler.
        if (owner != null) dlg.ShowDialog(owner);
        else dlg.Show();
      });
    }

    /// <summary>
    /// The flag is raised before the platform checks, so it is set on every platform; on desktop it
    /// is cleared only by the Closed handler below.
    /// </summary>
    public static void ShowPlatformMessage(string message) {
      MainWindow.SuppressAutoMinimize = true;
      if (OperatingSystem.IsIOS()) return;
      if (OperatingSystem.IsAndroid()) return;

      Dispatcher.UIThread.Post(() => {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var dlg = new Window {
          Title = "Notice",
          Width = 360,
          Height = 140,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          Content = new StackPanel {
            Margin = new Thickness(12),
            Spacing = 8,
            Children = {
              new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
              new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Center }
            }
          }
        };
        var okBtn = ((StackPanel)dlg.Content).Children.OfType<Button>().First();
        okBtn.Click += (_, _) => dlg.Close();
        MainWindow.SuppressAutoMinimize = true;
        // Closed fires for both the OK button and the title-bar close, so either way clears the
        // flag once the notice is gone.
        dlg.Closed += (_, _) => MainWindow.SuppressAutoMinimize = false;
        if (owner != null) dlg.ShowDialog(owner);
        else dlg.Show();
      });
    }

    /// <summary>
    /// Yes answers true; No and closing the window answer false.
    /// </summary>
    public static Task<bool> ShowLocalDataMigrationPromptAsync() {
      // Created without RunContinuationsAsynchronously, so code awaiting this task may resume
      // inside the Click handler, before dlg.Close() runs.
      var tcs = new TaskCompletionSource<bool>();
      if (OperatingSystem.IsIOS()) { tcs.TrySetResult(false); return tcs.Task; }
      if (OperatingSystem.IsAndroid()) { tcs.TrySetResult(false); return tcs.Task; }

      Dispatcher.UIThread.Post(() => {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var yesBtn = new Button { Content = "Yes", HorizontalAlignment = HorizontalAlignment.Stretch };
        var noBtn = new Button { Content = "No", HorizontalAlignment = HorizontalAlignment.Stretch };
        var dlg = new Window {
          Title = "Local Data Found",
          Width = 400,
          Height = 180,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          Content = new StackPanel {
            Margin = new Thickness(16),
            Spacing = 12,
            Children = {
              new TextBlock {
                Text = "You have Routines and/or Classes saved locally on this device.\n\nWould you like to move them to your account instead?",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
              },
              new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
                Children = { yesBtn, noBtn }
              }
            }
          }
        };
        yesBtn.Click += (_, _) => { tcs.TrySetResult(true); dlg.Close(); };
        noBtn.Click += (_, _) => { tcs.TrySetResult(false); dlg.Close(); };
        // After a Yes click, Close raises Closed, but this TrySetResult(false) does nothing
        // because the result is already true.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        if (owner != null) dlg.ShowDialog(owner);
        else dlg.Show();
      });

      return tcs.Task;
    }

    /// <summary>
    /// Completes with false on every platform and never shows a window; the iOS branch and the
    /// fallthrough give the same answer.
    /// </summary>
    public static Task<bool> ShowExternalSpeakerPromptAsync() {
      var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      if (OperatingSystem.IsIOS()) {
        tcs.TrySetResult(false);
        return tcs.Task;
      }
      tcs.TrySetResult(false);
      return tcs.Task;
    }

    /// <summary>
    /// Only the delete button answers true. Cancel, the title-bar close and the mobile early
    /// returns all answer false.
    /// </summary>
    public static Task<bool> ShowDeleteConfirmationAsync(string title, string message, string deleteText = "Delete", string cancelText = "Cancel") {
      var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      if (OperatingSystem.IsIOS()) {
        tcs.TrySetResult(false);
        return tcs.Task;
      }
      if (OperatingSystem.IsAndroid()) {
        tcs.TrySetResult(false);
        return tcs.Task;
      }

      Dispatcher.UIThread.Post(() => {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var cancelBtn = new Button { Content = cancelText, MinWidth = 100 };
        var deleteBtn = new Button { Content = deleteText, MinWidth = 100 };
        var dlg = new Window {
          Title = title,
          Width = 460,
          Height = 220,
          CanResize = false,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          Content = new StackPanel {
            Margin = new Thickness(18),
            Spacing = 14,
            Children = {
              new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
              new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { cancelBtn, deleteBtn }
              }
            }
          }
        };

        // Records that a button already answered, so the Closed handler skips its own
        // TrySetResult. For example, clicking Delete sets true, then Close raises Closed with
        // completed true and nothing changes. Closing from the title bar leaves completed false
        // and yields false.
        var completed = false;
        cancelBtn.Click += (_, _) => { completed = true; tcs.TrySetResult(false); dlg.Close(); };
        deleteBtn.Click += (_, _) => { completed = true; tcs.TrySetResult(true); dlg.Close(); };
        dlg.Closed += (_, _) => { if (!completed) tcs.TrySetResult(false); };

        if (owner != null) dlg.ShowDialog(owner);
        else dlg.Show();
      });

      return tcs.Task;
    }

    public static Task<bool> ShowOkayDontShowAgainPromptAsync(string title, string message) {
      // This source is used only on the iOS path. Other platforms return the delete dialog's task
      // instead, and on Android that task is already false.
      var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      if (OperatingSystem.IsIOS()) {
        tcs.TrySetResult(false);
        return tcs.Task;
      }
      // Only "Don't Show Again" answers true; Okay and closing the window answer false.
      return ShowDeleteConfirmationAsync(title, message, "Don't Show Again", "Okay");
    }

    /// <summary>
    /// OK answers with the box's text, which may be an empty string. Cancel, closing the window and
    /// the mobile returns answer null.
    /// </summary>
    public static Task<string> ShowTextInputPromptAsync(string title, string message, string defaultText = "") {
      var tcs = new TaskCompletionSource<string>();
      if (OperatingSystem.IsIOS()) { tcs.TrySetResult(null); return tcs.Task; }
      if (OperatingSystem.IsAndroid()) { tcs.TrySetResult(null); return tcs.Task; }

      Dispatcher.UIThread.Post(() => {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // The watermark is fixed and does not follow the title or message passed in.
        var input = new TextBox { Text = defaultText, Watermark = "Class Name", MinWidth = 260 };
        var okBtn = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Stretch };
        var cancelBtn = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Stretch };
        var dlg = new Window {
          Title = title,
          Width = 380,
          Height = 190,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          Content = new StackPanel {
            Margin = new Thickness(16),
            Spacing = 10,
            Children = {
              new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
              input,
              new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { okBtn, cancelBtn }
              }
            }
          }
        };
        // The text is read when OK is clicked, so it reflects the user's edits, not defaultText.
        okBtn.Click += (_, _) => { tcs.TrySetResult(input.Text); dlg.Close(); };
        cancelBtn.Click += (_, _) => { tcs.TrySetResult(null); dlg.Close(); };
        dlg.Closed += (_, _) => tcs.TrySetResult(null);
        // Selecting all on open means typing replaces the default text instead of appending to it.
        dlg.Opened += (_, _) => { input.Focus(); input.SelectAll(); };

        if (owner != null) dlg.ShowDialog(owner);
        else dlg.Show();
      });

      return tcs.Task;
    }

    /// <summary>
    /// Accept answers true; Not Now, closing the window and the mobile returns answer false.
    /// </summary>
    public static Task<bool> ShowAIPermissionPromptAsync() {
      var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      if (OperatingSystem.IsIOS()) {
        tcs.TrySetResult(false);
        return tcs.Task;
      }
      if (OperatingSystem.IsAndroid()) {
        tcs.TrySetResult(false);
        return tcs.Task;
      }

      Dispatcher.UIThread.Post(() => {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var acceptBtn = new Button { Content = "Accept", MinWidth = 100 };
        var notNowBtn = new Button { Content = "Not Now", MinWidth = 100 };
        var privacyLink = new Button { Content = "Privacy Policy", HorizontalAlignment = HorizontalAlignment.Left };

        var dlg = new Window {
          Title = "AI Permission",
          Width = 520,
          Height = 300,
          CanResize = false,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          Content = new StackPanel {
            Margin = new Thickness(20),
            Spacing = 14,
            Children = {
              new TextBlock {
                Text = "Text you enter, or speech converted to text, will be sent to OpenAI to generate a response.\n\nNo audio is shared, and eldaTor does not store your AI conversation history.\n\nRead eldaTor's Privacy Policy for more details.",
                TextWrapping = TextWrapping.Wrap
              },
              privacyLink,
              new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { notNowBtn, acceptBtn }
              }
            }
          }
        };

        var completed = false;
        acceptBtn.Click += (_, _) => { completed = true; tcs.TrySetResult(true); dlg.Close(); };
        notNowBtn.Click += (_, _) => { completed = true; tcs.TrySetResult(false); dlg.Close(); };
        // The privacy button neither answers nor closes the dialog, so the user can read the
        // policy and still choose.
        privacyLink.Click += (_, _) => {
          try {
            // UseShellExecute lets the operating system open the address with its default handler
            // instead of treating it as a program to run. Any launch failure is swallowed, leaving
            // the dialog and its result untouched.
            Process.Start(new ProcessStartInfo { FileName = "https://www.teachapp.example/terms-and-conditions", UseShellExecute = true });
          } catch { }
        };
        dlg.Closed += (_, _) => { if (!completed) tcs.TrySetResult(false); };

        if (owner != null) dlg.ShowDialog(owner);
        else dlg.Show();
      });

      return tcs.Task;
    }

    /// <summary>
    /// Completes with false on every platform without showing any window.
    /// </summary>
    public static Task<bool> ShowIOSVoiceQualityPromptAsync() {
      var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      tcs.TrySetResult(false);
      return tcs.Task;
    }

    /// <summary>
    /// Sync answers true; Not Now and closing the window answer false.
    /// </summary>
    public static Task<bool> ShowSubscriptionSyncPromptAsync() {
      // Like the migration prompt, continuations may run inline inside the button handler that
      // sets the result.
      var tcs = new TaskCompletionSource<bool>();
      if (OperatingSystem.IsIOS()) { tcs.TrySetResult(false); return tcs.Task; }
      if (OperatingSystem.IsAndroid()) { tcs.TrySetResult(false); return tcs.Task; }

      Dispatcher.UIThread.Post(() => {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var syncBtn   = new Button { Content = "Sync",    HorizontalAlignment = HorizontalAlignment.Stretch };
        var noNowBtn  = new Button { Content = "Not Now", HorizontalAlignment = HorizontalAlignment.Stretch };
        var dlg = new Window {
          Title = "Sync Subscription?", Width = 420, Height = 220,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
          Content = new StackPanel {
            Margin = new Thickness(16), Spacing = 12,
            Children = {
              new TextBlock { Text = "There is an active subscription on this device.\n\nWould you like to link it to this account?", TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12) },
              new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
                Children = { syncBtn, noNowBtn } }
            }
          }
        };
        syncBtn.Click  += (_, _) => { tcs.TrySetResult(true);  dlg.Close(); };
        noNowBtn.Click += (_, _) => { tcs.TrySetResult(false); dlg.Close(); };
        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        if (owner != null) dlg.ShowDialog(owner);
        else dlg.Show();
      });

      return tcs.Task;
    }

    // Returns the selected delay ("After 1 Minute" or "Off"), or null if the user dismissed.
    public static Task<string> ShowAutoAppearPromptAsync() {
      var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
      // The flag is raised on entry, and every exit path calls complete, the only place that
      // clears it.
      MainWindow.SuppressAutoMinimize = true;

      // Clears the flag before publishing the result. RunContinuationsAsynchronously makes
      // awaiting code resume afterwards, not inside this call, so it never sees the flag still
      // raised.
      void complete(string? result) {
        MainWindow.SuppressAutoMinimize = false;
        tcs.TrySetResult(result);
      }

      if (OperatingSystem.IsIOS()) {
        complete(null);
        return tcs.Task;
      }
      if (OperatingSystem.IsAndroid()) {
        complete(null);
        return tcs.Task;
      }

      Dispatcher.UIThread.Post(() => {
        // If building or opening the window throws, the catch still completes the task with null
        // and clears the flag, so the caller is not left waiting.
        try {
          var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
          var onBtn = new Button { Content = "On", MinWidth = 120 };
          var offBtn = new Button { Content = "Off", MinWidth = 120 };

          var dlg = new Window {
            Title = "Auto Appear",
            Width = 560,
            Height = 250,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel {
              Margin = new Thickness(18),
              Spacing = 16,
              Children = {
                new TextBlock {
                  Text = "This screen will automatically appear after being on the Tools Menu for one minute. This is best if you plan on controlling the app with a wireless device, or if you prioritize routines or hall pass over the tools.\n\nWould you like to turn on auto appear? This can be changed later in Settings.",
                  TextWrapping = TextWrapping.Wrap
                },
                new StackPanel {
                  Orientation = Orientation.Horizontal,
                  HorizontalAlignment = HorizontalAlignment.Center,
                  Spacing = 8,
                  Children = { onBtn, offBtn }
                }
              }
            }
          };

          var completed = false;
          // Guards against a second completion. Clicking On calls complete("After 1 Minute"),
          // which clears the flag, and then Close raises Closed. Because completed is already
          // true, that handler does nothing.
          void completeFromDialog(string value) {
            if (completed) return;
            completed = true;
            complete(value);
            dlg.Close();
          }
          onBtn.Click += (_, _) => completeFromDialog("After 1 Minute");
          offBtn.Click += (_, _) => completeFromDialog("Off");
          // A title-bar close reaches here with completed false, so the caller gets null as the
          // dismissal answer.
          dlg.Closed += (_, _) => {
            if (!completed) complete(null);
          };

          if (owner != null) dlg.ShowDialog(owner);
          else dlg.Show();
        } catch (Exception) {
          complete(null);
        }
      });

      return tcs.Task;
    }
  }
}
