/*
 * Handles the day-navigation and hall-pass input for the clock routines view, and supplies the
 * data and sounds the hall-pass flow uses. The day buttons move the current block day back or
 * forward by one. A press on the hall-pass shell opens the queue overlay only when no transition
 * or other overlay is active. The selected class is copied into a fresh data object along with its
 * students, and the sound helpers read the hall-pass settings to choose clips and volumes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace eldaTor;

public partial class DisplayClockRoutinesView : UserControl
{
    private void prevDayButton_Click(object? sender, RoutedEventArgs e)
    {
        // Marking the event handled stops the click from bubbling up to parent controls.
        e.Handled = true;
        ChangeCurrentBlockDay(-1);
    }

    private void nextDayButton_Click(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ChangeCurrentBlockDay(1);
    }

    private async void HallPassButtonShell_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        e.Handled = true;

        // A press during a transition, or while any hall-pass or routines overlay is open, is
        // ignored, so the queue overlay is never opened on top of another one.
        if (_isTransitioning
            || _isHallPassOverlayOpen
            || _isAllRoutinesOpen
            || _isHallPassQueueOverlayOpen)
            return;

        await ShowHallPassQueueOverlayAsync();
    }

    private static Avalonia.Media.LinearGradientBrush CreateWhiteGradient()
    {
        // Relative start and end points make this a top-to-bottom gradient that scales with the
        // target's bounds, going from white to light grey.
        return new Avalonia.Media.LinearGradientBrush
        {
            StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
            EndPoint = new Avalonia.RelativePoint(0, 1, Avalonia.RelativeUnit.Relative),
            GradientStops =
            {
                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#FFFFFF"), 0),
                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#F0F0F0"), 1)
            }
        };
    }

    private static CreatedClassesData? GetSelectedHallPassClassData()
    {
        CreatedClasses? selectedClass = ClassesManager.GetSelectedClass();
        // With no selected class, or one flagged deleted, there is no class data to hand out.
        if (selectedClass == null || selectedClass.IsDeleted)
            return null;

        // The snapshot is marked as the current selection, and null student names and
        // pronunciations become empty strings.
        return new CreatedClassesData
        {
            Id = selectedClass.Id,
            ClassName = selectedClass.ClassName,
            IsCurrentlySelectedClass = true,
            IsLocal = selectedClass.IsLocal,
            IsDeleted = false,
            LastModified = selectedClass.LastModified,
            Students = selectedClass.Students.Select(student => new CreatedStudentData
            {
                Id = student.Id,
                Name = student.Name ?? "",
                Pronunciation = student.Pronunciation ?? ""
            }).ToList()
        };
    }

    private async Task PlayHallPassStartSoundAsync(string passType)
    {
        // Maps the chime choice to a clip name. Any other value yields null, and no chime plays.
        var pronunciationSound = Tool_Settings.HallPassSettings.HallPassVolume switch
        {
            "Basic Chime" => "hallpass_alert",
            "Violin" => "hallpass_alert2",
            "Pretty Chime" => "hallpass_alert3",
            _ => null
        };

        if (!string.IsNullOrWhiteSpace(pronunciationSound))
            SoundManager.Instance.PlaySound(pronunciationSound, 0.25f);

        if (Tool_Settings.HallPassSettings.Voice.Equals("Off", StringComparison.OrdinalIgnoreCase))
            return;

        // Bathroom passes get only the chime and no spoken announcement.
        if (passType.Equals("Bathroom", StringComparison.OrdinalIgnoreCase))
            return;

        // Waiting one second lets the announcement follow the chime. The voice setting is checked
        // again after the wait because it may have been turned off in the meantime.
        await Task.Delay(1000);

        if (Tool_Settings.HallPassSettings.Voice.Equals("Off", StringComparison.OrdinalIgnoreCase))
            return;

        // Both "L&F" and "Lost and Found" map to one clip. Unlike the Bathroom check, this match
        // is case-sensitive, so a pass type that differs only in case plays nothing.
        var passTypeSound = passType switch
        {
            "Water" => "hallpass_water",
            "Office" => "hallpass_office",
            "Nurse" => "hallpass_nurse",
            "Library" => "hallpass_library",
            "Teacher" => "hallpass_teacher",
            "L&F" => "hallpass_lostandfound",
            "Lost and Found" => "hallpass_lostandfound",
            "Other" => "hallpass_other",
            _ => null
        };

        if (!string.IsNullOrWhiteSpace(passTypeSound))
            SoundManager.Instance.PlaySound(passTypeSound, 0.5f);
    }

    private void PlayHallPassBypassSound()
    {
        SoundManager.Instance.PlaySound(
            "hallpass_bypass",
            GetHallPassVolume()
        );
    }

    private void PlayHallPassQueueSound()
    {
        SoundManager.Instance.PlaySound(
            "hallpass_queue",
            1f
        );
    }

    private void PlayHallPassStudentUpSound()
    {
        SoundManager.Instance.PlaySound(
            "hallpass_student_up",
            1f
        );
    }

    private float GetHallPassVolume()
    {
        // This fixed volume is shared by the bypass and warning sounds, while the queue and
        // student-up sounds play at full volume.
        return 0.25f;
    }

    /// <summary>
    /// Because the list is static, every instance of the view shares one queue.
    /// </summary>
    private readonly static List<HallPassQueueEntry> _hallPassQueue = [];

    private void PlayHallPassWarningSound()
    {
        // The warning plays only when the setting is exactly "On", and the match is
        // case-sensitive.
        if (Tool_Settings.HallPassSettings.WarningSound == "On")
        {
            SoundManager.Instance.PlaySound(
                "hallpass_warning",
                GetHallPassVolume()
            );
        }
    }
}
