/*
 * Holds per-cell handlers for a student's name and pronunciation cell. A pronunciation edit finds
 * the student in its parent class by Id, stores the text only if it differs, marks the class
 * modified and calls blt. Losing focus, attaching to the visual tree and the speaker click each
 * call bls first. The speaker uses the pronunciation, or the name if that is blank, through the
 * text-to-speech manager, and shows an internet notice when synthesis fails and no cached MP3
 * exists. FocusNewCell scrolls to the end, focuses and selects the new cell's first text box, and
 * resets the stick settings.
 */
#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using eldaTor.Controls;
using eldaTor.Models;
using eldaTor.Services;
using SDL2;
using Svg;
using Svg.Skia;
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using MenuItem = Avalonia.Controls.MenuItem;

namespace eldaTor
{
    public partial class ListView : UserControl
    {
        #region NoteCell Handling
        #region Student Cell Handling
        // Name + Pronunciation cell: editable first name, editable pronunciation, SAFE speaker.
        private sealed partial class iy
        {
            internal void OnPronunciationTextChanged(object? sender, TextChangedEventArgs e)
            {
                CreatedClasses parentClass = student.ParentClass;
                // blr ??= IsSameStudent creates the delegate once and reuses it on later edits;
                // matching by Id updates the instance held in the class list, and a null
                // ParentClass or no match ends the handler.
                CreatedStudent? match = parentClass != null ? parentClass.Students.FirstOrDefault(blr ??= IsSameStudent) : null;
                if (match == null)
                    return;

                string pronunciation = secondTextBoxControl.Text ?? string.Empty;
                // Equal text returns early, so re-setting the same value neither writes nor marks
                // the class modified.
                if (match.Pronunciation == pronunciation)
                    return;

                match.Pronunciation = pronunciation;
                // parentClass cannot be null here, because match is found only when it is
                // non-null.
                parentClass!.MarkModified(false);
                blt();
            }

            internal bool IsSameStudent(CreatedStudent s)
            {
                return s.Id == student.Id;
            }

            internal void OnPronunciationLostFocus(object? sender, FocusChangedEventArgs e)
            {
                bls();
            }

            internal async void OnSpeakerClick(object? sender, RoutedEventArgs e)
            {
                bls();
                // Reads the fields of student, not the class-list match; a pronunciation of "  "
                // falls back to a name such as "Ann", and if both are blank nothing is spoken.
                string textToSpeak = string.IsNullOrWhiteSpace(student.Pronunciation) ? student.Name : student.Pronunciation;
                if (string.IsNullOrWhiteSpace(textToSpeak))
                    return;

                textToSpeak = textToSpeak.Trim();
                TextToSpeechManager tts = TextToSpeechManager.Instance;
                // The trimmed text is passed as both of the first two arguments;
                // ConfigureAwait(true) resumes on the UI context before the message is shown. The
                // message appears only when the call returns false and no cached MP3 exists.
                if (!await tts.TryCheckOrSynthesizeAudioAsync(textToSpeak, textToSpeak, "en-US-SaraNeural", "cheerful", null, default).ConfigureAwait(true)
                    && !tts.HasCachedMp3(textToSpeak))
                {
                    DesktopOnlyMessage.ShowPlatformMessage("Internet is needed to fetch the Text to Speech. After the audio has been fetched, it is saved to your device and internet is no longer need for the name.");
                }
            }

            internal void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
            {
                bls();
            }

            // Brings a freshly added cell into view and puts the caret in its first text box.
            internal void FocusNewCell(Control newCell)
            {
                blp.ScrollViewer.ScrollToEnd();
                // The first TextBox in visual-tree order is chosen; if the cell has none, only the
                // scroll and the stick reset happen.
                TextBox? textBox = newCell.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
                if (textBox != null)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
                Tool_Settings.SticksSettings.ResetSticks();
            }
        }
        #endregion
        #endregion
    }
}
