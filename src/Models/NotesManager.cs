/*
 * Creates and saves user notes, each coloured by weekday and tied to the routine that last fired.
 * AddCurrentNoteAsync stops any running recording into a file, replaces the note text with a
 * transcription when there is audio, and appends the note to the list held in UserLocalData. It
 * then saves the file and raises NotesChanged for listeners.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using eldaTor.Services;

namespace eldaTor.Models
{
    public static class NotesManager
    {
        /// <summary>
        /// Raised after each save and after each added note, so one added note raises it twice.
        /// </summary>
        public static event Action? NotesChanged;

        private static void RaiseNotesChanged()
        {
            // A handler that throws is swallowed here, which also skips any handlers after it, so
            // saving never fails because of a listener.
            try { NotesChanged?.Invoke(); } catch { }
        }

        public static async Task AddCurrentNoteAsync(string userText = "", string? audioFilePath = null)
        {
            // The colour comes from the local weekday; the default arm is not reached because all
            // seven days are listed.
            string colorForToday = DateTime.Now.DayOfWeek switch
            {
                DayOfWeek.Monday => "#FFF3A3",
                DayOfWeek.Tuesday => "#A9D8B8",
                DayOfWeek.Wednesday => "#ADD8E6",
                DayOfWeek.Thursday => "#FFC0CB",
                DayOfWeek.Friday => "#CBC3E3",
                DayOfWeek.Saturday => "#F5F5F5",
                DayOfWeek.Sunday => "#F5F5F5",
                _ => "#F5F5F5"
            };

            // A running recording takes priority over any audioFilePath the caller passed: the
            // recording is stopped and saved, and its path is used.
            if (AudioRecorderManager.IsRecording)
            {
                var documentsDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // When the documents folder is unavailable, the code falls back to local app data
                // and then to the temp folder; the file name carries the local time to the second.
                if (string.IsNullOrWhiteSpace(documentsDir))
                {
                    documentsDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                if (string.IsNullOrWhiteSpace(documentsDir))
                {
                    documentsDir = System.IO.Path.GetTempPath();
                }
                var audioDir = System.IO.Path.Combine(documentsDir, "EldaTorAudio");
                System.IO.Directory.CreateDirectory(audioDir);
                var filename = $"note_audio_{DateTime.Now:yyyyMMdd_HHmmss}.wav";
                var savedPath = await AudioRecorderManager.StopRecordingAndSave(System.IO.Path.Combine(audioDir, filename));
                audioFilePath = savedPath;
            }

            // With audio, the transcription replaces the text passed in, even when that text was
            // not empty.
            if (!string.IsNullOrEmpty(audioFilePath))
            {
                var transcribedText = await TextToSpeechManager.Instance.TranscribeAudioAsync(audioFilePath);
                userText = transcribedText;
            }

            // CreatedDate keeps only the date part and CreatedTime keeps the full moment; the
            // constructor marks the note as new.
            NotesList.Add(new CreatedNotes(
                DateTime.Now.Date,
                DateTime.Now,
                UserLocalData.LastRoutineToFire,
                colorForToday)
            {
                UserText = userText,
                AudioFilePath = audioFilePath
            });

            SaveNotes();
            RaiseNotesChanged();
        }

        public static void SaveNotes()
        {
            UserLocalData.SaveFile("CreatedNotes");
            RaiseNotesChanged(); // <-- Shouts out the update!
        }

        /// <summary>
        /// The notes saved in the user file (UserLocalData.CreatedNotes), so SaveNotes writes them
        /// and they load with it at start.
        /// </summary>
        public static List<CreatedNotes> NotesList { get => UserLocalData.CreatedNotes; set => UserLocalData.CreatedNotes = value; }
    }

    /// <summary>
    /// The parameterless constructor leaves IsNew false; only the four-argument one sets it.
    /// </summary>
    public class CreatedNotes
    {
        public CreatedNotes() { }
        public DateTime CreatedDate { get; set; }
        public DateTime CreatedTime { get; set; }
        public string CreatedRoutine { get; set; } = null!;
        public string UserText { get; set; } = null!;
        public string Color { get; set; } = null!;
        public string? AudioFilePath { get; set; } = null!;
        public bool IsNew { get; set; }

        public CreatedNotes(DateTime date, DateTime time, string routine, string color)
        {
            CreatedDate = date;
            CreatedTime = time;
            CreatedRoutine = routine;
            UserText = "";
            Color = color;
            AudioFilePath = null!;
            IsNew = true;
        }
    }
}
