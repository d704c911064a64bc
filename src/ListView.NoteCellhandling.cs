/*
 * Connects one note's cell controls to its note model. Typing copies the text into the note in
 * memory, and losing focus also saves all notes. The speaker button plays the note's audio file.
 * The first time the border joins the visual tree, a new note is marked seen, saved, and the alert
 * ping loop is stopped. A right mouse press on the border deletes the note, saves, and removes the
 * cell from its nearest Panel ancestor, rebuilding all cells when there is none.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Services;
using System;
using MenuItem = Avalonia.Controls.MenuItem;

namespace eldaTor;

public partial class ListView
{
    #region Note Cell Handling
    private void NoteCellHandlingContainer(CreatedNotes note, TextBox notesTextBox, Border notesBorder, Button speakerButton)
    {
        // --- Ping cancel wiring -------------------------------------------------------------
        // Stops the local “new note updated” ping loop once the note cell is attached to the
        // visual tree.
        void MarkNoteSeen(string why)
        {
            // Repeated attach events after the first find IsNew already false and do nothing, so
            // the save and StopPingLoop run at most once per note object.
            if (!note.IsNew) return;      // do our best… only “see” once

            note.IsNew = false;
            NotesManager.SaveNotes();
            NotesAlertsService.StopPingLoop("Marked note not-new (" + why + ")");
        }

        // Keystrokes only update the model; writes to disk happen on LostFocus or on deletion.
        notesTextBox.TextChanged += (_, _) => note.UserText = notesTextBox.Text;
        notesTextBox.LostFocus += (_, _) =>
        {
            note.UserText = notesTextBox.Text;
            NotesManager.SaveNotes();
        };
        speakerButton.Click += (_, _) =>
        {
            DebugLog("User tapped speaker button");
            AudioRecorderManager.PlayAudio(note.AudioFilePath);
        };

        notesBorder.AttachedToVisualTree += (_, _) => MarkNoteSeen("cell attached to visual tree");

        Action removeNoteCell = () =>
        {
            NotesManager.NotesList.Remove(note);
            // Persist the deletion to disk immediately.
            NotesManager.SaveNotes();

            Control cell = notesBorder;
            // Climbs through non-Panel parents so the element removed is the outermost wrapper
            // sitting directly in a Panel, not just the inner border.
            while (cell.Parent is Control parent && parent is not Panel)
            {
                cell = parent;
            }
            if (cell.Parent is Panel panel)
            {
                panel.Children.Remove(cell);
                return;
            }
            // Reached only when no Panel ancestor exists, in which case the whole list is rebuilt
            // from the updated notes.
            PopulateTestCells();
        };
        notesBorder.PointerPressed += (_, e) =>
        {
            // Mouse right-click fallback
            if (e.GetCurrentPoint(notesBorder).Properties.IsRightButtonPressed)
            {
                removeNoteCell();
                e.Handled = true;
            }
        };
    }
    #endregion
}
