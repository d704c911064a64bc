using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using eldaTor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using Image = Avalonia.Controls.Image;
using eldaTor.Models;

namespace eldaTor;

public partial class DisplayClockRoutinesView : UserControl
{
    /// <summary>
    /// Handles a tap on a waiting queue cell. A ready entry starts its pass at once; otherwise,
    /// with bypass enabled, the first tap only marks the student and a second tap on the same
    /// student issues a bypassed pass.
    /// </summary>
    private async Task ProcessHallPassQueueAsync(HallPassQueueEntry entry, Border cell, TextBlock status)
    {
        if (_isTransitioning) return;

        // The entry may already have been removed by an earlier tap or a cleared queue, so a stale
        // cell does nothing.
        if (!_hallPassQueue.Contains(entry)) return;

        // Find student in the selected hall pass class only
        CreatedClassesData? expectedSelectedClass = GetSelectedHallPassClassData();

        if (expectedSelectedClass?.Id != entry.ClassId)
            expectedSelectedClass = null;

        CreatedStudentData? student =
           expectedSelectedClass?.Students.FirstOrDefault(s => s.Id == entry.StudentId);

        // An entry whose class is no longer selected or whose student is gone is dropped and the
        // view is rebuilt.
        if (expectedSelectedClass == null || student == null)
        {
            _hallPassQueue.Remove(entry);
            LoadRoutines();
            return;
        }

        // READY STUDENT
        if (entry.IsReady)
        {
            _hallPassQueue.Remove(entry);

            // Clearing the queue class once empty lets a different class start queuing.
            if (_hallPassQueue.Count == 0)
                _hallPassQueueClassId = null;

            AddActiveHallPass(student, entry.ClassId, entry.PassType, entry.WasBypassed);

            if (entry.WasBypassed)
                PlayHallPassBypassSound();
            else
                PlayHallPassStartSoundAsync(entry.PassType);

            LoadRoutines();
            UpdateHallPassButtonEnabledState();
            return;
        }

        // NOT READY
        // Single click enables temporary bypass for this student only if bypass is enabled.
        if (!IsHallPassBypassEnabled()) return;

        // First click: tint this student's waiting slot but do not issue a timed pass yet.
        if (_hallPassQueueBypassStudentId != entry.StudentId)
        {
            // Marking a different student replaces the previous mark, so only one student can be
            // pending bypass at a time.
            _hallPassQueueBypassStudentId = entry.StudentId;
            StartHallPassQueueBypassResetTimer(entry.StudentId);

            cell.Background = CreateSubtleTint("#E5D8F7", "#D4C1ED");
            status.Text = "(Bypass?)";

            return;
        }

        // Second click on the same student: issue the pass.
        CancelHallPassQueueBypassResetTimer();
        _hallPassQueueBypassStudentId = null;

        _hallPassQueue.Remove(entry);

        if (_hallPassQueue.Count == 0)
            _hallPassQueueClassId = null;

        AddActiveHallPass(student, entry.ClassId, entry.PassType, true);
        PlayHallPassBypassSound();

        LoadRoutines();
        UpdateHallPassButtonEnabledState();
        await Task.CompletedTask;
    }

    /// <summary>
    /// The queue is cleared before the overlay check so a routine that disables hall passes always
    /// empties it.
    /// </summary>
    private async Task FadeOutInRoutinesAndAdvanceAsync(RoutinesManager.CreatedWeeklyRoutine routine)
    {
        if (routine.DisableHallPass)
            ClearHallPassQueue();

        // Don't update while hall pass overlay open as these UI elements are not visible anyway
        if (_isHallPassOverlayOpen)
            return;

        // Fade out components
        await FadeOutInAsync(RoutinesTargets(), () =>
        {
            // Runs between the fade-out and fade-in, so the new routine content appears only while
            // hidden.
            LoadRoutines();
            UpdateProgressBar(true);
        }, 200, 200);
    }
}
