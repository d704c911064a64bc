/*
 * Wires the paste-in box for importing students into a chosen class. Enter keeps the surrounding
 * scroll area at its end and refocuses the box. Cancel rebuilds the cells with nothing added.
 * Confirm adds each trimmed, non-blank line as a student, shows the import button again, rebuilds
 * the cells and switches the room state to Students. A posted callback focuses the box with the
 * caret after any existing text; AttachClickAction binds a parameterless action to a button's
 * Click.
 */
#nullable enable
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using eldaTor.Models;
using System;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using static RoutinesManager;

namespace eldaTor
{
    public partial class ListView : UserControl
    {
        #region Student Import Input
        // Pasted student list: one name per line. Enter keeps the caret in view, importing adds
        // every non-blank line as a student of the selected class.
        private void WireImportStudentsInput(ScrollViewer containerScroll, TextBox inputTextBox, CreatedClasses selectedClass, Button cancelButton, Button confirmButton)
        {
            inputTextBox.KeyUp += (_, e) =>
            {
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    // The Enter work is posted to the UI dispatcher, so it runs after this handler
                    // returns; the plain ScrollToEnd below runs at once on every key release.
                    Dispatcher.UIThread.Post(() =>
                    {
                        containerScroll.ScrollToEnd();
                        if (!inputTextBox.IsFocused)
                            inputTextBox.Focus();
                    });
                }
                containerScroll.ScrollToEnd();
            };

            cancelButton.Click += (_, _) => PopulateTestCells();

            confirmButton.Click += (_, _) =>
            {
                // Splitting on both CR and LF with RemoveEmptyEntries leaves no blank entries from
                // "\r\n" endings, and the Where drops whitespace-only lines after trimming; for
                // example "Ann\r\n  Bo \r\n\r\n" yields "Ann" and "Bo", while null or empty text
                // adds nobody.
                var names = (inputTextBox.Text ?? string.Empty)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s));
                foreach (var name in names)
                {
                    // Duplicate names are not filtered here; each line is passed on with an empty
                    // second argument.
                    selectedClass.AddStudent(name, "");
                }
                ImportButton.IsVisible = true;
                PopulateTestCells();
                NavigationManager.CurrentRoomState = NavigationManager.CurrentRoomBank.Students;
                ScrollViewer?.ScrollToEnd();
            };

            // Posting defers focus and caret placement until this wiring call has finished on the
            // UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                inputTextBox.Focus();
                inputTextBox.CaretIndex = inputTextBox.Text?.Length ?? 0;
            });
        }
        #endregion

        #region Button Helpers
        private static void AttachClickAction(Button button, Action action)
        {
            button.Click += (_, _) => action();
        }
        #endregion
    }
}
