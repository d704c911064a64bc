/*
 * Edits the routine held in NavigationManager.SelectedRoutine. When the view is attached to the
 * visual tree, it copies that routine's name, day schedule, flags and time into the controls, and
 * then fills the class selector. After that, each control's handler writes changes straight back
 * into the same routine object. The toggles are Borders whose background colour is also their
 * on/off state: "#b26c88" means on and "#B0B0B0" means off. Changes reach storage through
 * RoutinesManager.SaveRoutines when the back button is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using eldaTor.Models;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace eldaTor
{
    public partial class RoutinesView : UserControl
    {
        #region Variables

        /// <summary>
        /// These are looked up by name once in the constructor. They stay null if the markup has no
        /// control with that name, so the handlers check them before use.
        /// </summary>
        private ComboBox? _routineNameSelector;
        private ComboBox? _classSelector;
        private TextBox? _customRoutineNameTextBox;

        #endregion
        #region Setup

        public RoutinesView()
        {
            InitializeComponent();

            _routineNameSelector = this.FindControl<ComboBox>("RoutineNameSelector");
            _classSelector = this.FindControl<ComboBox>("ClassSelector");
            _customRoutineNameTextBox = this.FindControl<TextBox>("CustomRoutineNameTextBox");

            // This runs on every attach, not only once, so opening the view again for a different
            // SelectedRoutine refreshes the controls. The routine fields are applied before the
            // class list is filled.
            AttachedToVisualTree += (s, e) =>
            {
                UpdateUIFromCurrentRoutine();
                PopulateClassSelector();
            };
        }

        #endregion
        #region Routines

        // This function updates the UI based on the currently selected routine in NavigationManager.SelectedRoutine
        private void UpdateUIFromCurrentRoutine()
        {
            // With no selected routine the method returns early and the controls keep whatever
            // they already show.
            var routine = NavigationManager.SelectedRoutine;
            if (routine == null) return;

            // ─── NAME ───────────────────────────────────────────────────────
            var nameSelector = this.FindControl<ComboBox>("RoutineNameSelector")!;
            var customNameBox = this.FindControl<TextBox>("CustomRoutineNameTextBox")!;

            // A routine whose Name exactly matches one of these strings (case-sensitive) is shown
            // as a standard pick. Any other name, including "New Routine", is shown as Custom. The
            // strings must match the ComboBoxItem contents in the markup, or no item gets
            // selected.
            var standardRoutines = new[] {
        "Off","Custom","Attendance","Check Email","Pick Up Students","Reading","Phonics","Writing",
        "Math","Science","Social Studies","Lunch","Recess","Specials","Library","Gym","Music","Art",
        "Morning Meeting","Pack Up","Rotate"
        };

            // Setting SelectedItem below raises the selector's SelectionChanged. Any handler
            // attached to it therefore runs during this refresh and can write the same value back
            // into the routine.
            if (standardRoutines.Contains(routine.Name))
            {
                // Standard routine -> select its ComboBoxItem (match by ToString because inline items are ComboBoxItem)
                foreach (var item in ((IEnumerable<object?>)nameSelector.Items!))
                {
                    if (item is ComboBoxItem cbi && cbi.Content?.ToString() == routine.Name)
                    {
                        nameSelector.SelectedItem = cbi;
                        break;
                    }
                }
                customNameBox.IsVisible = false;
                CustomBorder.IsVisible = false;
                TtsPreviewButton.IsVisible = false;
            }
            else
            {
                // Custom routine -> pick the "Custom" item and show the textbox
                foreach (var item in ((IEnumerable<object?>)nameSelector.Items!))
                {
                    if (item is ComboBoxItem cbi && cbi.Content?.ToString() == "Custom")
                    {
                        nameSelector.SelectedItem = cbi;
                        break;
                    }
                }
                customNameBox.IsVisible = true;
                CustomBorder.IsVisible = true;
                TtsPreviewButton.IsVisible = true;
                // The placeholder name "New Routine" is shown as an empty box, so the teacher
                // types a name instead of editing it. The routine itself still holds the
                // placeholder until text is typed (the box starts out null, so null sets no text).
                customNameBox.Text = routine.Name == "New Routine" ? null : routine.Name;
            }

            // ─── DAYS TYPE / TOGGLES ───────────────────────────────────────
            var daysTypeSelector = this.FindControl<ComboBox>("DaysTypeSelector")!;
            var daysOfWeekPanel1 = this.FindControl<StackPanel>("DaysOfTheWeekStackPanel1")!;
            var daysOfWeekPanel2 = this.FindControl<StackPanel>("DaysOfTheWeekStackPanel2")!;
            var rotationsPanel1 = this.FindControl<StackPanel>("DayRotationsStackPanel1")!;
            var rotationsPanel2 = this.FindControl<StackPanel>("DayRotationsStackPanel2")!;

            // This picks the schedule mode by comparing the two lists. Block Rotations wins when
            // there are more custom days than weekdays, or when the counts tie and are non-zero.
            // For example, 2 custom days and 2 weekdays gives Block Rotations, 1 custom day and 3
            // weekdays gives Days of the Week, and two empty lists give Days of the Week.
            if (routine.CustomDays.Count > routine.Days.Count ||
                (routine.CustomDays.Count == routine.Days.Count && routine.CustomDays.Count > 0))
            {
                // Block Rotations
                foreach (var item in ((IEnumerable<object?>)daysTypeSelector.Items!))
                {
                    if (item is ComboBoxItem cbi && cbi.Content?.ToString() == "Block Rotations")
                    {
                        daysTypeSelector.SelectedItem = cbi;
                        break;
                    }
                }

                daysOfWeekPanel1.IsVisible = false;
                daysOfWeekPanel2.IsVisible = false;
                rotationsPanel1.IsVisible = true;
                rotationsPanel2.IsVisible = true;
            }
            else
            {
                // Days of the Week
                foreach (var item in ((IEnumerable<object?>)daysTypeSelector.Items!))
                {
                    if (item is ComboBoxItem cbi && cbi.Content?.ToString() == "Days of the Week")
                    {
                        daysTypeSelector.SelectedItem = cbi;
                        break;
                    }
                }

                daysOfWeekPanel1.IsVisible = true;
                daysOfWeekPanel2.IsVisible = true;
                rotationsPanel1.IsVisible = false;
                rotationsPanel2.IsVisible = false;
            }

            // Day toggles
            UpdateDayToggle("CircleToggleM", routine.Days.Contains(DayOfWeek.Monday));
            // Both sets of toggles are painted whatever the visible mode, so switching modes later
            // shows correct colours without another refresh.
            UpdateDayToggle("CircleToggleT", routine.Days.Contains(DayOfWeek.Tuesday));
            UpdateDayToggle("CircleToggleW", routine.Days.Contains(DayOfWeek.Wednesday));
            UpdateDayToggle("CircleToggleTh", routine.Days.Contains(DayOfWeek.Thursday));
            UpdateDayToggle("CircleToggleF", routine.Days.Contains(DayOfWeek.Friday));
            UpdateDayToggle("CircleToggleSa", routine.Days.Contains(DayOfWeek.Saturday));
            UpdateDayToggle("CircleToggleSu", routine.Days.Contains(DayOfWeek.Sunday));

            // Rotation days are the numbers 1 to 10, each painted on the control named CustomDay
            // followed by that number. A value outside that range can sit in the list but has no
            // toggle to show it.
            for (int i = 1; i <= 10; i++)
                UpdateDayToggle($"CustomDay{i}", routine.CustomDays.Contains(i));

            // The three option flags reuse the day-toggle painting, so they share the same on and
            // off colours.
            UpdateDayToggle("ResetToggle", routine.ResetTools);
            UpdateDayToggle("MuteToggle", routine.MuteRoutine);
            UpdateDayToggle("DisableHallPassToggle", routine.DisableHallPass);

            // ─── TIME ───────────────────────────────────────────────────
            var hourSelectorCb = this.FindControl<ComboBox>("HourSelector")!;
            var minuteSelectorCb = this.FindControl<ComboBox>("MinuteSelector")!;
            var ampmSelectorCb = this.FindControl<ComboBox>("AmPmSelector")!;

            // This converts the 24-hour TimeSpan hour to a 12-hour label. 0 becomes 12 AM, 12
            // stays 12 PM, and 13 to 23 become 1 to 11 PM. For example, 14:30 gives hour12 = 2
            // with isPM true.
            int hour12 = routine.Time.Hours;
            bool isPM = hour12 >= 12;
            if (isPM && hour12 > 12) hour12 -= 12;
            if (!isPM && hour12 == 0) hour12 = 12;

            foreach (var item in ((IEnumerable<object?>)hourSelectorCb.Items!))
            {
                if (item is ComboBoxItem cbi && cbi.Content?.ToString() == hour12.ToString())
                {
                    hourSelectorCb.SelectedItem = cbi;
                    break;
                }
            }

            // The "D2" format pads to two digits, so 5 minutes becomes "05". The minute items must
            // use that two-digit form, or nothing is selected and the old selection stays.
            string minuteStr = routine.Time.Minutes.ToString("D2");
            foreach (var item in ((IEnumerable<object?>)minuteSelectorCb.Items!))
            {
                if (item is ComboBoxItem cbi && cbi.Content?.ToString() == minuteStr)
                {
                    minuteSelectorCb.SelectedItem = cbi;
                    break;
                }
            }

            // AM/PM is set last. If the hour handler runs first with a stale AM selection, it can
            // store 2:30 for a 14:30 routine. The AM/PM handler then adds 12 again when PM is
            // selected, which brings the time back to 14:30.
            foreach (var item in ((IEnumerable<object?>)ampmSelectorCb.Items!))
            {
                if (item is ComboBoxItem cbi)
                {
                    if (cbi.Content?.ToString() == (isPM ? "PM" : "AM"))
                    {
                        ampmSelectorCb.SelectedItem = cbi;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// This flips the routine's flag, marks the routine modified, and repaints the pressed
        /// Border to match the new value. It does not read the Border's current colour.
        /// </summary>
        private void OnDisableHallPassClicked(object sender, PointerPressedEventArgs e)
        {
            var r = NavigationManager.SelectedRoutine;
            if (r != null)
            {
                r.DisableHallPass = !r.DisableHallPass;
                r.MarkModified();
                Console.WriteLine($"DisableHallPass toggled to {r.DisableHallPass}");

                if (sender is Border border)
                    border.Background = r.DisableHallPass
                        ? new SolidColorBrush(Color.Parse("#b26c88"))
                        : new SolidColorBrush(Color.Parse("#B0B0B0"));
            }
        }
        /// <summary>
        /// A name with no matching Border is silently skipped. Each call creates a fresh brush
        /// rather than sharing one.
        /// </summary>
        private void UpdateDayToggle(string controlName, bool isActive)
        {
            var toggle = this.FindControl<Border>(controlName);
            if (toggle != null)
            {
                toggle.Background = isActive
                    ? new SolidColorBrush(Color.Parse("#b26c88"))
                    : new SolidColorBrush(Color.Parse("#B0B0B0"));
            }
        }
        /// <summary>
        /// Routines are saved before leaving the view. The navigation task is discarded rather than
        /// awaited, so this handler returns while navigation is still in progress.
        /// </summary>
        private void OnBackButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            RoutinesManager.SaveRoutines();
            _ = NavigationManager.NavigateBackAsync();
        }
        /// <summary>
        /// Picking Custom changes only visibility and leaves Name as it was. The new name arrives
        /// through OnCustomRoutineNameTextChanged as the user types. Any other pick overwrites Name
        /// with the item's text.
        /// </summary>
        private void OnRoutineNameSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_routineNameSelector?.SelectedItem is ComboBoxItem pick)
            {
                var pickText = pick.Content?.ToString();

                if (pickText == "Custom")
                {
                    // Show the textbox so the user can type a new name
                    if (_customRoutineNameTextBox != null)
                    {
                        _customRoutineNameTextBox.IsVisible = true;
                        CustomBorder.IsVisible = true;
                        TtsPreviewButton.IsVisible = true;
                    }
                }
                else
                {
                    // Hide the textbox and (re)assign the chosen predefined name to SelectedRoutine
                    if (_customRoutineNameTextBox != null)
                    {
                        _customRoutineNameTextBox.IsVisible = false;
                        CustomBorder.IsVisible = false;
                        TtsPreviewButton.IsVisible = false;
                    }

                    if (NavigationManager.SelectedRoutine != null)
                    {
                        NavigationManager.SelectedRoutine.Name = pickText!;
                    }
                }
            }
        }


        /// <summary>
        /// Switching mode empties the other mode's list on the routine. For example, choosing Block
        /// Rotations removes every stored weekday, and switching back does not restore them. The
        /// handler then repaints the toggles for the mode now shown.
        /// </summary>
        private void OnDaysTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DaysTypeSelector?.SelectedItem is ComboBoxItem selectedItem)
            {
                string? selectedType = selectedItem.Content?.ToString();

                if (NavigationManager.SelectedRoutine != null)
                {
                    if (selectedType == "Days of the Week")
                    {
                        DaysOfTheWeekStackPanel1.IsVisible = true;
                        DaysOfTheWeekStackPanel2.IsVisible = true;
                        DayRotationsStackPanel1.IsVisible = false;
                        DayRotationsStackPanel2.IsVisible = false;
                        NavigationManager.SelectedRoutine.CustomDays.Clear();
                        UpdateDayToggle("CircleToggleM", NavigationManager.SelectedRoutine.Days.Contains(DayOfWeek.Monday));
                        UpdateDayToggle("CircleToggleT", NavigationManager.SelectedRoutine.Days.Contains(DayOfWeek.Tuesday));
                        UpdateDayToggle("CircleToggleW", NavigationManager.SelectedRoutine.Days.Contains(DayOfWeek.Wednesday));
                        UpdateDayToggle("CircleToggleTh", NavigationManager.SelectedRoutine.Days.Contains(DayOfWeek.Thursday));
                        UpdateDayToggle("CircleToggleF", NavigationManager.SelectedRoutine.Days.Contains(DayOfWeek.Friday));
                        UpdateDayToggle("CircleToggleSa", NavigationManager.SelectedRoutine.Days.Contains(DayOfWeek.Saturday));
                        UpdateDayToggle("CircleToggleSu", NavigationManager.SelectedRoutine.Days.Contains(DayOfWeek.Sunday));
                    }
                    else if (selectedType == "Block Rotations")
                    {
                        DaysOfTheWeekStackPanel1.IsVisible = false;
                        DaysOfTheWeekStackPanel2.IsVisible = false;
                        DayRotationsStackPanel1.IsVisible = true;
                        DayRotationsStackPanel2.IsVisible = true;
                        NavigationManager.SelectedRoutine.Days.Clear();
                        for (int i = 1; i <= 10; i++)
                        {
                            UpdateDayToggle($"CustomDay{i}", NavigationManager.SelectedRoutine.CustomDays.Contains(i));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This copies the box text into Name on every change, as it stands. Clearing the box
        /// therefore leaves an empty or null Name, not the previous one.
        /// </summary>
        private void OnCustomRoutineNameTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_customRoutineNameTextBox != null && NavigationManager.SelectedRoutine != null)
            {
                NavigationManager.SelectedRoutine.Name = _customRoutineNameTextBox.Text;
            }
        }
        /// <summary>
        /// The class selector's items are plain strings. An empty selection or "Off" clears both
        /// the class reference and its Id. Any other value is looked up by ClassName, taking the
        /// first match. With no match, both fields also end up null.
        /// </summary>
        private void OnClassSelectorChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NavigationManager.SelectedRoutine != null && _classSelector != null)
            {
                string? selected = _classSelector.SelectedItem as string;
                var selectedRoutine = NavigationManager.SelectedRoutine;

                if (string.IsNullOrEmpty(selected) || selected == "Off")
                {
                    // Clear the selection
                    selectedRoutine.ChangeClassTo = null;
                    selectedRoutine.ChangeClassToId = null;
                }
                else
                {
                    // Assign the selected class
                    var selectedClass = ClassesManager.ClassesList.FirstOrDefault(c => c.ClassName == selected);
                    selectedRoutine.ChangeClassTo = selectedClass;
                    selectedRoutine.ChangeClassToId = selectedClass?.Id;
                }
            }
        }
        /// <summary>
        /// The on/off state is read from the Border's colour, not from the routine. Grey turns the
        /// toggle on and adds the day number parsed from the child TextBlock. Any other background
        /// removes the day. A child whose text is not a number leaves everything unchanged.
        /// </summary>
        private void OnCustomDayTogglePressed(object sender, PointerPressedEventArgs e)
        {
            if (sender is Border toggle)
            {
                if (toggle.Child is TextBlock dayTextBlock && int.TryParse(dayTextBlock.Text, out int day))
                {
                    if (toggle.Background is SolidColorBrush brush && brush.Color == Color.Parse("#B0B0B0"))
                    {
                        toggle.Background = new SolidColorBrush(Color.Parse("#b26c88"));
                        NavigationManager.SelectedRoutine?.CustomDays.Add(day);
                    }
                    else
                    {
                        toggle.Background = new SolidColorBrush(Color.Parse("#B0B0B0"));
                        NavigationManager.SelectedRoutine?.CustomDays.Remove(day);
                    }
                }
            }
        }
        /// <summary>
        /// The colour flip and the list update are decided separately: one by the current
        /// background, the other by whether Days contains the day. They stay in step only because
        /// UpdateUIFromCurrentRoutine painted the colours from the list.
        /// </summary>
        private void OnCircleTogglePressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            if (sender is Border circleToggle)
            {
                // Toggle UI
                if (circleToggle.Background is SolidColorBrush brush && brush.Color == Color.Parse("#B0B0B0"))
                {
                    circleToggle.Background = new SolidColorBrush(Color.Parse("#b26c88"));
                }
                else
                {
                    circleToggle.Background = new SolidColorBrush(Color.Parse("#B0B0B0"));
                }

                // Update routine data
                if (NavigationManager.SelectedRoutine != null)
                {
                    if (circleToggle.Child is TextBlock label)
                    {
                        string dayLabel = label.Text;

                        // These labels must match the TextBlock text of each circle toggle. An
                        // unknown label maps to null and changes no data.
                        var day = dayLabel switch
                        {
                            "M" => DayOfWeek.Monday,
                            "T" => DayOfWeek.Tuesday,
                            "W" => DayOfWeek.Wednesday,
                            "Th" => DayOfWeek.Thursday,
                            "F" => DayOfWeek.Friday,
                            "Sa" => DayOfWeek.Saturday,
                            "Su" => DayOfWeek.Sunday,
                            _ => (DayOfWeek?)null
                        };

                        if (day != null)
                        {
                            if (NavigationManager.SelectedRoutine.Days.Contains(day.Value))
                                NavigationManager.SelectedRoutine.Days.Remove(day.Value);
                            else
                                NavigationManager.SelectedRoutine.Days.Add(day.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This converts the 12-hour pick back to 24 hours and keeps the stored minute. 12 AM
        /// becomes 0, 12 PM stays 12, and 3 PM becomes 15. With nothing selected in AmPmSelector,
        /// isPM is false, so the hour is treated as AM.
        /// </summary>
        private void OnHourSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (HourSelector == null || AmPmSelector == null || NavigationManager.SelectedRoutine == null)
                return;

            int selectedHour = int.Parse(((HourSelector.SelectedItem as ComboBoxItem).Content).ToString());
            bool isPM = (AmPmSelector.SelectedItem as ComboBoxItem)?.Content.ToString() == "PM";

            if (isPM && selectedHour != 12)
                selectedHour += 12;
            else if (!isPM && selectedHour == 12)
                selectedHour = 0;

            int minute = NavigationManager.SelectedRoutine.Time.Minutes;
            NavigationManager.SelectedRoutine.Time = new TimeSpan(selectedHour, minute, 0);
        }
        /// <summary>
        /// This replaces only the minute and keeps the stored 24-hour hour. The AM/PM half is
        /// therefore unaffected.
        /// </summary>
        private void OnMinuteSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MinuteSelector == null || NavigationManager.SelectedRoutine == null)
                return;

            int selectedMinute = int.Parse(((MinuteSelector.SelectedItem as ComboBoxItem).Content).ToString());
            int hour = NavigationManager.SelectedRoutine.Time.Hours;

            NavigationManager.SelectedRoutine.Time = new TimeSpan(hour, selectedMinute, 0);
        }
        /// <summary>
        /// This shifts the stored hour by 12 only when it lies in the other half of the day. For
        /// example, 9:15 switched to PM becomes 21:15, and 21:15 switched to AM becomes 9:15. A
        /// time already in the chosen half is stored unchanged.
        /// </summary>
        private void OnAmPmSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AmPmSelector == null || HourSelector == null || NavigationManager.SelectedRoutine == null)
                return;

            bool isPM = (AmPmSelector.SelectedItem as ComboBoxItem).Content.ToString() == "PM";
            int hour = NavigationManager.SelectedRoutine.Time.Hours;
            int minute = NavigationManager.SelectedRoutine.Time.Minutes;

            if (isPM && hour < 12)
                hour += 12;
            else if (!isPM && hour >= 12)
                hour -= 12;

            NavigationManager.SelectedRoutine.Time = new TimeSpan(hour, minute, 0);
        }
        /// <summary>
        /// This uses the same flip-and-repaint pattern as the hall pass toggle, but does not call
        /// MarkModified.
        /// </summary>
        private void OnResetAllToolsClicked(object sender, PointerPressedEventArgs e)
        {
            var r = NavigationManager.SelectedRoutine;
            if (r != null)
            {
                r.ResetTools = !r.ResetTools;
                Console.WriteLine($"ResetTools toggled to {r.ResetTools}");

                if (sender is Border border)
                {
                    border.Background = r.ResetTools
                        ? new SolidColorBrush(Color.Parse("#b26c88"))
                        : new SolidColorBrush(Color.Parse("#B0B0B0"));
                }
            }
        }
        /// <summary>
        /// This also flips and repaints without calling MarkModified.
        /// </summary>
        private void OnMuteRoutineClicked(object sender, PointerPressedEventArgs e)
        {
            var r = NavigationManager.SelectedRoutine;
            if (r != null)
            {
                r.MuteRoutine = !r.MuteRoutine;
                Console.WriteLine($"MuteRoutine toggled to {r.MuteRoutine}");

                if (sender is Border border)
                {
                    border.Background = r.MuteRoutine
                        ? new SolidColorBrush(Color.Parse("#b26c88"))
                        : new SolidColorBrush(Color.Parse("#B0B0B0"));
                }
            }
        }
        /// <summary>
        /// This reads the text box directly rather than the routine's Name, and skips empty or
        /// whitespace-only text. The same text is passed as both the first and the second argument,
        /// together with a fixed voice and speaking style.
        /// </summary>
        private async void OnTtsPreviewButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            string text = CustomRoutineNameTextBox.Text;
            if (!string.IsNullOrWhiteSpace(text))
            {
                await TextToSpeechManager.Instance.CheckOrSynthesizeAudioAsync(text, text, "en-US-SaraNeural", "cheerful");
            }
        }
        #endregion
    }
}
