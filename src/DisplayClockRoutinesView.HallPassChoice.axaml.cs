/*
 * Handles a student tap in the hall pass overlay. The tap is refused, becomes an active pass, or
 * joins a waiting queue when the limit is reached. A bathroom pass past the daily limit needs two
 * taps on the same student to confirm a bypass. The armed student is kept in a field that a reset
 * timer clears. Queue cells use the same two-tap bypass to move a waiting student straight to an
 * active pass. Each queue removal reloads routines, updates the hall pass button state and tries
 * to mark the next queued student ready.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using eldaTor.Models;
using static eldaTor.Models.UserLocalData;

namespace eldaTor;

public partial class DisplayClockRoutinesView : UserControl
{
    /// <summary>
    /// One waiting student in the hall pass queue. Identity, pass type and bypass flag are fixed
    /// when the entry is enqueued; only the ready fields change later.
    /// </summary>
    private sealed class HallPassQueueEntry
    {
        public int ClassId { get; init; }
        public int StudentId { get; init; }
        public string StudentName { get; init; } = "";
        public string Pronunciation { get; init; } = "";
        public string PassType { get; init; } = "Bathroom";
        public bool WasBypassed { get; init; }

        /// <summary>
        /// Ready entries show a green cell and ignore taps in TryHandleHallPassStudentTapAsync.
        /// </summary>
        public bool IsReady { get; set; }
        public DateTime? ReadyStartedUtc { get; set; }
    }

    /// <summary>
    /// Checks run in order: the capacity gate, then a duplicate active pass, then the daily
    /// bathroom limit with its bypass confirmation. Only after those does the student go to the
    /// queue or get an active pass.
    /// </summary>
    private async Task HandleHallPassChoiceAsync(int classId, CreatedStudentData student)
    {
        // At max, only allow if we're explicitly trying to join queue
        var allowAddWhenAtMax =
            _hallPassSessionIsQueueJoin
            || (IsHallPassAtMax()
                && IsHallPassQueueEnabled()
                && !IsHallPassDisabledByCurrentRoutine());

        // A session already using bypass skips this gate. It falls through and can add an active
        // pass even at max.
        if (IsHallPassAtMax() && !allowAddWhenAtMax && !_hallPassSessionUsesBypass)
        {
            await CloseHallPassOverlayAndReturnAsync();
            return;
        }

        // Already out / already being tracked for this class
        var existingActive = ActiveHallPasses
            .Any(p => p.ClassId == classId && p.StudentId == student.Id);

        // A student cannot hold two active passes in the same class. The overlay stays open and
        // only the buttons re-render.
        if (existingActive)
        {
            RenderHallPassStudentButtons();
            return;
        }

        // The daily limit is checked only for the Bathroom type, compared case-insensitively.
        // Other types are never blocked here.
        var isDailyLimitBathroom =
            _selectedHallPassType.Equals("Bathroom", StringComparison.OrdinalIgnoreCase)
            && HasReachedHallPassDailyLimit(classId, student.Id);

        var bypassedDailyLimit = false;

        if (isDailyLimitBathroom)
        {
            // If bypass is not enabled in this routine,
            // stay on this same type and just refresh to disabled buttons.
            if (!IsHallPassBypassEnabled())
            {
                RenderHallPassStudentButtons();
                return;
            }

            // Require a second tap to confirm the bypass
            if (_hallPassDailyLimitBypassStudentId != student.Id)
            {
                _hallPassDailyLimitBypassStudentId = student.Id;
                StartHallPassStudentBypassResetTimer(student.Id);
                RenderHallPassStudentButtons(); // shows purple/enabled state
                return;
            }

            bypassedDailyLimit = true;

            // Disarm once the bypass is used, so the next limited student must confirm again.
            CancelHallPassStudentBypassResetTimer();
            _hallPassDailyLimitBypassStudentId = null;
        }

        // If this student was already chosen as bypass on an earlier tap,
        // remember that for the rest of this hall pass session too.
        var bypassForThisHallPass = _hallPassSessionUsesBypass || bypassedDailyLimit;

        // Queue mode
        if (allowAddWhenAtMax)
        {
            // The bypass flag is stored on the queue entry so it survives until the student leaves
            // the queue.
            EnqueueHallPassStudent(student, classId, _selectedHallPassType, bypassForThisHallPass);
            PlayHallPassQueueSound();

            await CloseHallPassOverlayAndReturnAsync();
            return;
        }

        // Normal mode
        AddActiveHallPass(student, classId, _selectedHallPassType, bypassForThisHallPass);

        // A bypassed pass plays the bypass sound. Otherwise a type-specific start sound is started
        // fire-and-forget.
        if (bypassForThisHallPass)
        {
            PlayHallPassBypassSound();
        }
        else
        {
            _ = PlayHallPassStartSoundAsync(_selectedHallPassType);
        }

        await CloseHallPassOverlayAndReturnAsync();
    }

    /// <summary>
    /// Changing the type disarms any pending bypass, so an arm made for one type cannot be
    /// confirmed under another.
    /// </summary>
    private void HallPassTypeButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string type)
        {
            _selectedHallPassType = type;
            CancelHallPassStudentBypassResetTimer();
            _hallPassDailyLimitBypassStudentId = null;
            RenderHallPassTypeButtons();
            RenderHallPassStudentButtons(); // refresh enabled/disabled immediately
        }
    }

    /// <summary>
    /// Builds a flat button with hover shading. A click marks the event handled, switches to the
    /// pressed shade and then awaits the callback. The pressed shade stays until the pointer leaves
    /// the button.
    /// </summary>
    private static Button CreateClockPressButton(
        Control content,
        double widthPx,
        double heightPx,
        double cornerRadius,
        Func<Task> onClick)
    {
        var button = new Button
        {
            Content = content,
            Width = widthPx,
            Height = heightPx,
            Background = new SolidColorBrush(Color.Parse("#F0F0F0")),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(cornerRadius)
        };

        button.PointerEntered += (_, _) =>
        {
            button.Background = new SolidColorBrush(Color.Parse("#E6E6E6"));
        };

        button.PointerExited += (_, _) =>
        {
            button.Background = new SolidColorBrush(Color.Parse("#F0F0F0"));
        };

        button.Click += async (_, e) =>
        {
            e.Handled = true;
            button.Background = new SolidColorBrush(Color.Parse("#D8D8D8"));
            await onClick();
        };

        return button;
    }

    /// <summary>
    /// Wraps content in a border that runs the action only on a tap. The pointer must not move
    /// beyond the threshold at any point while pressed, nor be released beyond it. Distances are
    /// compared squared. With a threshold of 10, a move of (6,8) gives 100 and still counts as a
    /// tap; a move of (8,8) gives 128 and does not.
    /// </summary>
    private static Border CreateAnimatedClockPressCell(
        Control content,
        double widthPx,
        double heightPx,
        double cornerRadius,
        double movementThreshold,
        Func<Task> action)
    {
        var control = new Border
        {
            Width = widthPx,
            Height = heightPx,
            CornerRadius = new CornerRadius(cornerRadius),
            ClipToBounds = false,
            Child = content
        };

        Point? pressPoint = null;
        var movedTooFar = false;

        control.PointerPressed += (_, e) =>
        {
            pressPoint = e.GetPosition(control);
            movedTooFar = false;
        };

        control.PointerMoved += (_, e) =>
        {
            if (!pressPoint.HasValue)
                return;

            var position = e.GetPosition(control);
            var dx = position.X - pressPoint.Value.X;
            var dy = position.Y - pressPoint.Value.Y;

            if (dx * dx + dy * dy > movementThreshold * movementThreshold)
                movedTooFar = true;
        };

        control.PointerReleased += async (_, e) =>
        {
            // A release with no press recorded in this cell is ignored.
            if (!pressPoint.HasValue)
                return;

            var position = e.GetPosition(control);
            var dx = position.X - pressPoint.Value.X;
            var dy = position.Y - pressPoint.Value.Y;

            var isTap = !movedTooFar && dx * dx + dy * dy <= movementThreshold * movementThreshold;

            // State is reset before the tap check, so each press is judged on its own.
            pressPoint = null;
            movedTooFar = false;

            if (!isTap)
                return;

            e.Handled = true;
            await action();
        };

        // Losing pointer capture drops the press, so a later release cannot count as a tap.
        control.PointerCaptureLost += (_, _) =>
        {
            pressPoint = null;
            movedTooFar = false;
        };

        return control;
    }

    /// <summary>
    /// Handles a tap on a queue cell. Stale or ready entries only refresh the overlay. Otherwise
    /// the first tap arms a bypass for the student, and a second tap removes the entry and gives
    /// the student an active bypassed pass.
    /// </summary>
    private async Task TryHandleHallPassStudentTapAsync(
        HallPassQueueEntry entry,
        Border cell,
        TextBlock status)
    {
        if (_isTransitioning) return;

        // The entry may already have left the queue while its cell was still on screen.
        if (!_hallPassQueue.Contains(entry))
        {
            RefreshHallPassQueueOverlayIfOpen();
            return;
        }

        // Ready cells should NOT react to taps
        if (entry.IsReady)
        {
            RefreshHallPassQueueOverlayIfOpen();
            return;
        }

        // Only allow bypass interaction when daily bypass is enabled
        if (!IsHallPassBypassEnabled())
            return;

        var selectedClass = GetSelectedHallPassClassData();
        // A student is looked up only when the selected class matches the entry's class. Any
        // mismatch counts as missing.
        if (selectedClass?.Id != entry.ClassId)
            selectedClass = null;

        var currentStudent = selectedClass?.Students
            .FirstOrDefault(s => s.Id == entry.StudentId);

        // The class or student can no longer be found, so the entry is dropped instead of
        // promoted.
        if (selectedClass == null || currentStudent == null)
        {
            _hallPassQueue.Remove(entry);
            LoadRoutines();
            UpdateHallPassButtonEnabledState();
            RefreshHallPassQueueOverlayIfOpen();
            return;
        }

        // Arming recolours this cell in place without a full re-render. The reset timer later
        // disarms it if no second tap comes.
        if (_hallPassQueueBypassStudentId != entry.StudentId)
        {
            _hallPassQueueBypassStudentId = entry.StudentId;
            StartHallPassQueueBypassResetTimer(entry.StudentId);

            cell.Background = CreateSubtleTint("#E5D8F7", "#D4C1ED");
            cell.Opacity = 0.98;
            status.Text = "(Bypass?)";
        }
        else
        {
            CancelHallPassQueueBypassResetTimer();
            _hallPassQueueBypassStudentId = null;

            _hallPassQueue.Remove(entry);

            // An empty queue no longer belongs to any class.
            if (_hallPassQueue.Count == 0)
                _hallPassQueueClassId = null;

            AddActiveHallPass(currentStudent, entry.ClassId, entry.PassType, true);
            PlayHallPassBypassSound();

            LoadRoutines();
            UpdateHallPassButtonEnabledState();
            RefreshHallPassQueueOverlayIfOpen();
            // Promoting one student frees a queue spot, so the next entry may become ready.
            _ = TryMarkNextHallPassQueueStudentReadyAsync();
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// Returns the purple armed tint or the plain grey tint, based only on the flag.
    /// </summary>
    private static IBrush GetHallPassQueueCellBackground(bool bypassArmed)
    {
        return bypassArmed
            ? CreateSubtleTint("#E5D8F7", "#D4C1ED")   // purple bypass highlight
            : CreateSubtleTint("#ECECEC", "#DDDDDD");
    }

    /// <summary>
    /// Priority is ready (green) first, then armed bypass (purple), then plain grey.
    /// </summary>
    private IBrush GetHallPassQueueCellBackground(HallPassQueueEntry entry)
    {
        if (entry.IsReady)
            return CreateSubtleTint("#DDF3D7", "#C8E9BF");

        if (_hallPassQueueBypassStudentId == entry.StudentId)
            return CreateSubtleTint("#E5D8F7", "#D4C1ED");

        return CreateSubtleTint("#ECECEC", "#DDDDDD");
    }

    /// <summary>
    /// Marking the press handled stops it from bubbling to parent controls. After the removal this
    /// clears the queue class when empty and disarms a bypass belonging to this student. It then
    /// reloads state, refreshes the overlay and tries to ready the next student.
    /// </summary>
    private void RemoveHallPassQueueEntryAndRefresh(HallPassQueueEntry entry, PointerPressedEventArgs e)
    {
        e.Handled = true;

        _hallPassQueue.Remove(entry);
        if (_hallPassQueue.Count == 0)
            _hallPassQueueClassId = null;

        if (_hallPassQueueBypassStudentId == entry.StudentId)
        {
            _hallPassQueueBypassStudentId = null;
            CancelHallPassQueueBypassResetTimer();
        }

        LoadRoutines();
        UpdateHallPassButtonEnabledState();
        RefreshHallPassQueueOverlayIfOpen();
        _ = TryMarkNextHallPassQueueStudentReadyAsync();
    }

    /// <summary>
    /// Same removal as RemoveHallPassQueueEntryAndRefresh, except it does not refresh the queue
    /// overlay.
    /// </summary>
    private void RemoveHallPassQueueEntry(HallPassQueueEntry entry, PointerPressedEventArgs e)
    {
        e.Handled = true;

        _hallPassQueue.Remove(entry);
        if (_hallPassQueue.Count == 0)
            _hallPassQueueClassId = null;

        if (_hallPassQueueBypassStudentId == entry.StudentId)
        {
            _hallPassQueueBypassStudentId = null;
            CancelHallPassQueueBypassResetTimer();
        }

        LoadRoutines();
        UpdateHallPassButtonEnabledState();
        _ = TryMarkNextHallPassQueueStudentReadyAsync();
    }
}
