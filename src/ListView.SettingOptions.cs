/*
 * Builds the dynamic parts of ListView and handles what the user picks in them. Loaders fill
 * scroll viewers with created-class buttons, unwanted-seating group buttons and student toggle
 * cells, and a display-icon picker fills DisplayMenu. The options handlers read
 * NavigationManager.SelectedSetting, which SettingsButton_Click or
 * ScreenDisplaySettingsButton1_Click stores before navigating, so one of those must run before the
 * option list is shown. The handlers parse the picked option string into a settings value,
 * sometimes preload and play its sound, and navigate back. RulesContext.CurrentClass and
 * CurrentGroup carry the selection from the groups view into the students view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace eldaTor;

public partial class ListView : UserControl
{
    /// <summary>
    /// Returns at once when the created-classes scroll viewer field is null. Otherwise it waits,
    /// reads the field again and appends one horizontal row per entry of createdClasses, in list
    /// order. Because the method is async void, the caller is not held up and cannot await its
    /// completion.
    /// </summary>
    private async void LoadCreatedClasses()
    {
        var scrollViewer = _createdClassesScrollViewer;
        if (scrollViewer == null) return;

        // The await lets the caller continue first; the rest of the method runs at least 4 ms
        // later.
        await Task.Delay(4);
        ScrollViewer viewer = _createdClassesScrollViewer;

        // The rows go into the viewer's StackPanel; any other kind of content ends the method
        // without adding rows.
        var stackPanel = viewer.Content as StackPanel;
        if (stackPanel == null) return;

        var count = createdClasses.Count;
        for (int i = 0; i < count; i++)
        {
            // The variable is declared inside the loop body, so each click handler below captures
            // its own class, not the last one.
            var createdClass = createdClasses[i];

            var nameTitle = createdClass.ClassName;
            // Background choice: DarkGray when SetAccentToGray is on; otherwise the "myAccent"
            // resource if it is found and is an IBrush; otherwise DarkOliveGreen. The text is
            // black on gray and white on the accent.
            var createdClassButton = new Button
            {
                FontSize = 22,
                Content = nameTitle,
                Background = SetAccentToGray ? Brushes.DarkGray : TryFindResource("myAccent", out var c) && c is IBrush b ? b : Brushes.DarkOliveGreen,
                Foreground = SetAccentToGray ? Brushes.Black : Brushes.White,
                Margin = new Thickness(5),
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Width = 200,
                Height = 150,
            };

            // The info button has no click handler; its tooltip shows the class Id, the student
            // count, LastModified converted to local time, and IsLocal.
            var infoButton = new Button
            {
                FontSize = 26,
                Content = "i", // Info icon
                Background = Brushes.LightGray,
                Foreground = Brushes.Black,
                Margin = new Thickness(0, 5, 5, 5),
                Cursor = new Cursor(StandardCursorType.Help),
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Width = 50,
                Height = 50,
                [ToolTip.TipProperty] = new ToolTip
                {
                    BorderThickness = new Thickness(5),
                    BorderBrush = Brushes.LightGray,
                    Content = new TextBlock
                    {
                        FontSize = 18,
                        FontWeight = Avalonia.Media.FontWeight.Normal,
                        Text =
                        $"Class ID: {createdClass.Id}\n" +
                        $"Students: {createdClass.Students.Count}\n" +
                        $"Last Modified: {createdClass.LastModified.ToLocalTime()}\n" +
                        $"Stored on this device only: {createdClass.IsLocal}"
                    }
                }
            };

            // A click stores the class in UnwantedContextManager.CurrentClass, then opens a new
            // ListView in the UnwantedGroups state.
            createdClassButton.Click += ((a, __) =>
            {
                UnwantedContextManager.CurrentClass = createdClass;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.UnwantedGroups, true, true);
            });

            // Each row puts the class button on the left and its info button on the right.
            var createdClassSectionPanel = new StackPanel
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Children = {
            createdClassButton,
            infoButton
            }
            };

            stackPanel.Children.Add(createdClassSectionPanel);
        }
    }

    /// <summary>
    /// Lists the unwanted-seating groups that the current chart keeps for the current class, one
    /// button per group, followed by a "+" button. If the viewer content is not a StackPanel it
    /// throws instead of returning. With no current class it returns before adding anything,
    /// including the "+" button.
    /// </summary>
    private async void LoadUnwantedSeatingGroups()
    {
        await Task.Delay(4);
        ScrollViewer viewer = _unwantedSeatingGroupsScrollViewer;

        var stackPanel = viewer.Content as StackPanel;
        if (stackPanel == null) throw new NullReferenceException("StackPanel is null");

        // The chart and class come from the seating chart editor (RulesContext); a chart with no
        // class yet has no groups to show.
        var section = RulesContext.CurrentClass;
        if (section == null) return;

        var currentChart = RulesContext.CurrentChart!;
        var currentClassId = section.Id;
        // Every handler below captures this one list and the class Id, so adding and removing
        // happen on the same list the buttons were built from.
        var groupsForThisClass = currentChart.UnwantedPairsByClass.GetOrAdd(currentClassId);

        // The count is read once, so the loop covers only the groups present when the view was
        // built.
        var count = groupsForThisClass.Count;
        for (int i = 0; i < count; i++)
        {
            var group = groupsForThisClass[i];
            // Labels come from the list position, not from the group: index 0 becomes "Group 1".
            // After a removal the remaining groups are renumbered when the list is rebuilt.
            var groupButton = new Button
            {
                FontSize = 22,
                Content = $"Group {i + 1}",
                Background = SetAccentToGray ? Brushes.DarkGray : TryFindResource("myAccent", out var c) && c is IBrush b ? b : Brushes.DarkOliveGreen,
                Foreground = SetAccentToGray ? Brushes.Black : Brushes.White,
                Margin = new Thickness(5),
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Width = 200,
                Height = 150,
            };

            // A click makes this group the current one, then opens the student picker for it.
            groupButton.Click += ((a, __) =>
            {
                RulesContext.CurrentGroup = group;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.UnwantedSeatingStudents, true, true);
            });

            // A right-button press deletes the group. When that empties the list, the class's
            // entry is removed from UnwantedPairsByClass as well. Charts are then saved,
            // PopulateTestCells rebuilds the view, and the event is marked handled so the press
            // goes no further.
            groupButton.PointerPressed += (s, e) =>
            {
                var pointer = e.GetCurrentPoint(groupButton);
                if (pointer.Properties.IsRightButtonPressed)
                {
                    groupsForThisClass.Remove(group);
                    if (groupsForThisClass.Count == 0)
                    {
                        currentChart.UnwantedPairsByClass.Remove(currentClassId);
                    }
                    SeatingChartManager.SaveCharts();
                    PopulateTestCells();
                    e.Handled = true;
                }
            };

            stackPanel.Children.Add(groupButton);
        }

        // The "+" button uses the same colors and size as the group buttons.
        var addGroupButton = new Button
        {
            FontSize = 22,
            Content = "+",
            Background = SetAccentToGray ? Brushes.DarkGray : TryFindResource("myAccent", out var accent) && accent is IBrush accentBrush ? accentBrush : Brushes.DarkOliveGreen,
            Foreground = SetAccentToGray ? Brushes.Black : Brushes.White,
            Margin = new Thickness(5),
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Width = 200,
            Height = 150,
        };

        // Adds a new group named "Empty Group", saves, and selects it. It then opens the student
        // picker right away so the group can be filled.
        addGroupButton.Click += ((a, __) =>
        {
            var newGroup = new UnwantedPair("Empty Group");
            groupsForThisClass.Add(newGroup);
            SeatingChartManager.SaveCharts();

            RulesContext.CurrentGroup = newGroup;
            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.UnwantedSeatingStudents, true, true);

        });

        stackPanel.Children.Add(addGroupButton);
    }

    /// <summary>
    /// Shows one cell per student of the current class, highlighted when the selected group has a
    /// student with the same Id. A left press toggles that membership. Throws
    /// InvalidOperationException when the content is not a StackPanel, and NullReferenceException
    /// when no class is selected. RulesContext.CurrentGroup is assumed to be set.
    /// </summary>
    private async void LoadUnwantedSeatingStudents()
    {
        var scrollViewer = _unwantedSeatingStudentsScrollViewer;
        if (scrollViewer == null) return;
        await Task.Delay(4);
        ScrollViewer viewer = _unwantedSeatingStudentsScrollViewer;

        var stackPanel = viewer.Content as StackPanel;
        if (stackPanel == null) throw new InvalidOperationException("StackPanel is null");

        // The class and the group come from the seating chart editor (RulesContext).
        var section = RulesContext.CurrentClass;
        if (section == null) throw new NullReferenceException("Section is null");

        var selectedGroup = RulesContext.CurrentGroup!;

        var count = section.Students.Count;
        for (int i = 0; i < count; i++)
        {
            var currentStudent = section.Students[i];
            // Membership is tested by Id, not by reference, so a group member loaded as a separate
            // object still shows as selected.
            var studentCell = new Border
            {
                Width = 225,
                Height = 75,
                Background = selectedGroup.Students.Any(s => s.Id == currentStudent.Id) ? (SetAccentToGray ? Brushes.DarkGray : TryFindResource("myAccent", out var c) && c is IBrush b ? b : Brushes.DarkOliveGreen) : (IBrush)Brushes.White,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(5),
                Child = new TextBlock
                {
                    Text = currentStudent.Name,
                    FontSize = 22,
                    FontWeight = FontWeight.Normal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Foreground = selectedGroup.Students.Any(s => s.Id == currentStudent.Id) ? (SetAccentToGray ? Brushes.Black : Brushes.White) : (IBrush)Brushes.Black,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }
            };

            // Only the left button acts; other presses leave the group unchanged.
            studentCell.PointerPressed += ((s, e) =>
            {
                if (e.GetCurrentPoint((Visual)studentCell).Properties.IsLeftButtonPressed)
                {
                    // RemoveAll drops every entry with this Id, duplicates included. Add appends
                    // the class's own student object.
                    if (selectedGroup.Students.Any(s => s.Id == currentStudent.Id))
                    {
                        selectedGroup.Students.RemoveAll(s => s.Id == currentStudent.Id);
                        studentCell.Background = Brushes.White;
                        ((TextBlock)studentCell.Child).Foreground = Brushes.Black;
                    }
                    else
                    {
                        selectedGroup.Students.Add(currentStudent);
                        studentCell.Background = SetAccentToGray ? Brushes.DarkGray : TryFindResource("myAccent", out var c) && c is IBrush b ? b : Brushes.DarkOliveGreen;
                        ((TextBlock)studentCell.Child).Foreground = SetAccentToGray ? Brushes.Black : Brushes.White;
                    }
                    // Charts are saved after every toggle, so each click persists on its own.
                    SeatingChartManager.SaveCharts();
                }

            });
            stackPanel.Children.Add(studentCell);
        }
        return;
    }

    /// <summary>
    /// Wires one shared local function to all three selectors, so a change in any of them
    /// recomputes NotesSettings.AlertTime from all three.
    /// </summary>
    private static void AttachAlertTimeHandlers(ComboBox hourSelector, ComboBox minuteSelector, ComboBox ampmSelector)
    {
        void UpdateAlertTime()
        {
            // Nothing is written until all three have a string selection and hour and minute parse
            // as integers. A half-filled picker keeps the previous time.
            if (hourSelector.SelectedItem is not string hourText) return;
            if (minuteSelector.SelectedItem is not string minuteText) return;
            if (ampmSelector.SelectedItem is not string ampmText) return;
            if (!int.TryParse(hourText, out int hour)) return;
            if (!int.TryParse(minuteText, out int minute)) return;

            // 12-hour to 24-hour conversion: "3", "45", "PM" gives 15:45; "12", "05", "AM" gives
            // 0:05; "12" with "PM" stays 12. Any text other than "PM" counts as AM.
            bool isPm = ampmText == "PM";
            int hour24 = hour;
            if (isPm && hour24 != 12) hour24 += 12;
            else if (!isPm && hour24 == 12) hour24 = 0;

            NotesSettings.AlertTime = new TimeSpan(hour24, minute, 0);
        }

        hourSelector.SelectionChanged += (a, __) => UpdateAlertTime();
        minuteSelector.SelectionChanged += (a, __) => UpdateAlertTime();
        ampmSelector.SelectionChanged += (a, __) => UpdateAlertTime();
    }

    /// <summary>
    /// The setting name has its spaces stripped before matching, e.g. "Vocal Countdown" becomes
    /// "VocalCountdown". An unmatched name changes nothing but still navigates back.
    /// </summary>
    private void TransitionOptions_Click(string option)
    {
        switch (NavigationManager.SelectedSetting.Replace(" ", ""))
        {
            case "TransitionSong":
                // The song is parsed by TransitionsSettings.ParseOption. Its mp3 under
                // Sounds/Transitions in the app's base directory is preloaded and then played by
                // name as a preview.
                TransitionsSettings.TransitionSong = TransitionsSettings.ParseOption(option);
                var fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", "Transitions", TransitionsSettings.TransitionSong + ".mp3");
                SoundManager.Instance.PreloadSound(fullPath);
                SoundManager.Instance.PlaySound(TransitionsSettings.TransitionSong.ToString(), 1F);
                break;
            case "VocalCountdown":
                // Spaces are removed so the text matches an enum member name; Enum.Parse throws
                // ArgumentException when none matches.
                TransitionsSettings.VocalCountdown = Enum.Parse<TransitionsSettings.VocalCountdownOptions>(option.Replace(" ", "")!);
                break;
            default:
                break;
        }
        NavigationManager.NavigateBackAsync(true);
    }

    /// <summary>
    /// Only "Voice" is accepted. Any other setting throws before navigation, so the view stays
    /// open.
    /// </summary>
    private void GroupsOptions_Click(string option)
    {
        switch (NavigationManager.SelectedSetting.Replace(" ", ""))
        {
            case "Voice":
                GroupsSettings.Voice = Enum.Parse<GroupsSettings.VoiceOptions>(option.Replace(" ", ""));
                break;
            default:
                throw new ArgumentException("Invalid Groups setting: " + NavigationManager.SelectedSetting);
        }
        NavigationManager.NavigateBackAsync(true);
    }

    /// <summary>
    /// Sets the chosen Tallies value; unknown settings throw before navigating back.
    /// </summary>
    private void TalliesOptions_Click(string option)
    {
        switch (NavigationManager.SelectedSetting.Replace(" ", ""))
        {
            case "Mode":
                TalliesSettings.Mode = Enum.Parse<TalliesSettings.ModeOptions>(option.Replace(" ", ""));
                break;
            case "GoodSound":
                TalliesSettings.GoodSound = Enum.Parse<TalliesSettings.GoodSoundOptions>(option.Replace(" ", ""));

                // A sound is previewed only when it is not Off. The file path is built by
                // concatenating the base directory with a backslash-separated Sounds\Alerts folder
                // and the enum name plus ".mp3".
                if (TalliesSettings.GoodSound != TalliesSettings.GoodSoundOptions.Off)
                {
                    SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + @"Sounds\Alerts\Good Sounds\" + TalliesSettings.GoodSound + ".mp3");
                    SoundManager.Instance.PlaySound(TalliesSettings.GoodSound.ToString(), 1F);
                }
                break;
            case "BadSound":
                TalliesSettings.BadSound = Enum.Parse<TalliesSettings.BadSoundOptions>(option.Replace(" ", ""));
                if (TalliesSettings.BadSound != TalliesSettings.BadSoundOptions.Off)
                {
                    SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + @"Sounds\Alerts\Bad Sounds\" + TalliesSettings.BadSound + ".mp3");
                    SoundManager.Instance.PlaySound(TalliesSettings.BadSound.ToString(), 1F);
                }
                break;
            default:
                throw new ArgumentException("Invalid Tallies setting: " + NavigationManager.SelectedSetting);
        }
        NavigationManager.NavigateBackAsync(true);
    }

    /// <summary>
    /// Sets the chosen Hearts value; unknown settings just navigate back.
    /// </summary>
    private void HeartsOptions_Click(string option)
    {
        switch (NavigationManager.SelectedSetting.Replace(" ", ""))
        {
            case "BadSound":
                HeartsSettings.BadSound = Enum.Parse<HeartsSettings.BadSoundOptions>(option.Replace(" ", ""));
                SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + @"Sounds\Alerts\Bad Sounds\" + HeartsSettings.BadSound + ".mp3");
                SoundManager.Instance.PlaySound(HeartsSettings.BadSound.ToString(), 1F);
                break;
            case "Amount":
                // The "_" prefix lets an option that begins with a digit, such as "5", match a
                // member named _5, because C# identifiers cannot start with a digit. Changing the
                // amount then calls ResetHearts.
                HeartsSettings.Amount = Enum.Parse<HeartsSettings.AmountOptions>("_" + option.Replace(" ", ""));
                HeartsSettings.ResetHearts();
                break;
            case "AutoReplenish":
                HeartsSettings.AutoReplenish = Enum.Parse<HeartsSettings.AutoReplenishOptions>("_" + option.Replace(" ", ""));
                break;
            case "ReplenishSound":
                HeartsSettings.ReplenishSound = Enum.Parse<HeartsSettings.ReplenishSoundOptions>(option.Replace(" ", ""));
                break;
            default:
                break;
        }
        NavigationManager.NavigateBackAsync(true);
    }

    /// <summary>
    /// Same pattern for the noise meter. BadSound is previewed, and Buffer needs the "_" prefix for
    /// a numeric option.
    /// </summary>
    private void NoiseMeterOptions_Click(string option)
    {
        switch (NavigationManager.SelectedSetting.Replace(" ", ""))
        {
            case "BadSound":
                NoiseMeterSettings.BadSound = Enum.Parse<NoiseMeterSettings.BadSoundOptions>(option.Replace(" ", ""));
                SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + @"Sounds\Alerts\Bad Sounds\" + NoiseMeterSettings.BadSound + ".mp3");
                SoundManager.Instance.PlaySound(NoiseMeterSettings.BadSound.ToString(), 1F);
                break;
            case "Buffer":
                NoiseMeterSettings.Buffer = Enum.Parse<NoiseMeterSettings.BufferOptions>("_" + option.Replace(" ", ""));
                break;
            default:
                break;
        }
        NavigationManager.NavigateBackAsync(true);
    }

    /// <summary>
    /// Only "Volume" is handled. Any other selected setting returns to the previous view with
    /// nothing changed.
    /// </summary>
    private void MusicBoxOptions_Click(string option)
    {
        if (NavigationManager.SelectedSetting.Replace(" ", "") == "Volume")
        {
            MusicBoxSettings.Volume = Enum.Parse<MusicBoxSettings.VolumeOptions>("_" + option.Replace(" ", ""));
        }
        NavigationManager.NavigateBackAsync(true);
    }

    /// <summary>
    /// Sounds are previewed from the Good Sounds or Bad Sounds folder. RemindAlert uses the "_"
    /// prefix.
    /// </summary>
    private void TimeLostOptions_Click(string option)
    {
        switch (NavigationManager.SelectedSetting.Replace(" ", ""))
        {
            case "GoodSound":
                TimeLostSettings.GoodSound = Enum.Parse<TimeLostSettings.GoodSoundOptions>(option.Replace(" ", ""));
                SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + @"Sounds\Alerts\Good Sounds\" + TimeLostSettings.GoodSound + ".mp3");
                SoundManager.Instance.PlaySound(TimeLostSettings.GoodSound.ToString(), 1F);
                break;
            case "BadSound":
                TimeLostSettings.BadSound = Enum.Parse<TimeLostSettings.BadSoundOptions>(option.Replace(" ", ""));
                SoundManager.Instance.PreloadSound(AppDomain.CurrentDomain.BaseDirectory + @"Sounds\Alerts\Bad Sounds\" + TimeLostSettings.BadSound + ".mp3");
                SoundManager.Instance.PlaySound(TimeLostSettings.BadSound.ToString(), 1F);
                break;
            case "RemindAlert":
                TimeLostSettings.RemindAlert = Enum.Parse<TimeLostSettings.RemindAlertOptions>(("_" + option.Replace(" ", "")));
                break;
            case "TickingSound":
                // The ticking sound is kept as the raw option text, with no parsing or preview.
                TimeLostSettings.TickingSound = option;
                break;
            default:
                break;
        }
        NavigationManager.NavigateBackAsync(true);
    }

    /// <summary>
    /// Both sides of each test go through NormalizeSettingName, so a match ignores whatever
    /// differences that function removes. The first equal name wins; a name that matches none
    /// throws before navigation.
    /// </summary>
    private void HallPassOptions_Click(string option)
    {
        string normalizedSetting = HallPassSettings.NormalizeSettingName(NavigationManager.SelectedSetting);

        // Most settings store the option string as is.
        if (normalizedSetting == HallPassSettings.NormalizeSettingName("Bypass")) HallPassSettings.Bypass = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Voice")) HallPassSettings.Voice = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Display Total Hall Time")) HallPassSettings.DisplayTotalHallTime = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Warning Sound")) HallPassSettings.WarningSound = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Initial Alert Sound")) HallPassSettings.HallPassVolume = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("MaxStudents"))
        {
            // A non-integer option leaves MaxStudents unchanged, and the view still navigates
            // back.
            if (int.TryParse(option, out int newMax)) HallPassSettings.MaxStudents = newMax;
        }
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Queue Student Annoucement")) HallPassSettings.QueueAnnouncement = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Queue Confirm Auto-Dismiss")) HallPassSettings.QueueReadyTime = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Queue")) HallPassSettings.Queue = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("First_Warning")) HallPassSettings.First_Warning = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Second_Warning")) HallPassSettings.Second_Warning = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Auto Remove After 2nd Warning")) HallPassSettings.AutoDismiss = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Bathroom Daily Limit")) HallPassSettings.BathroomDailyLimit = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("ReturnSound")) HallPassSettings.ReturnSound = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Choice 2")) HallPassSettings.Slot2 = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Choice 3")) HallPassSettings.Slot3 = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Choice 4")) HallPassSettings.Slot4 = option;
        else if (normalizedSetting == HallPassSettings.NormalizeSettingName("Choice 5")) HallPassSettings.Slot5 = option;
        else throw new ArgumentException("Invalid setting: " + NavigationManager.SelectedSetting);
        NavigationManager.NavigateBackAsync(true);
        return;
    }

    /// <summary>
    /// Wires the routine-list controls straight to RoutinesManager: filter, mute mode, rotation
    /// length, current rotation day, and a button that shows or hides the settings grid.
    /// </summary>
    private void AttachRoutineSettingsHandlers(ComboBox comboFilter, ComboBox comboMute, ComboBox comboRotationLength, ComboBox comboCurrentDay, Grid dropdownGrid, Button settingsButton)
    {
        comboFilter.SelectionChanged += (sender, args) =>
        {
            // No selection, or a non-string item, falls back to "All". The list is rebuilt at once
            // so the filter applies.
            RoutinesManager.Filter = comboFilter.SelectedItem as string ?? "All";
            PopulateTestCells();
        };

        comboMute.SelectionChanged += (sender, args) =>
        {
            RoutinesManager.RoutineMuteOptions muteMode;
            // Index mapping: 1 is MuteAll, 2 MuteWeekly, 3 MuteBlockDays; 0, -1 or any other index
            // means Off. Only this handler calls SaveRoutines.
            switch (comboMute.SelectedIndex)
            {
                case 1:
                    muteMode = RoutinesManager.RoutineMuteOptions.MuteAll;
                    break;
                case 2:
                    muteMode = RoutinesManager.RoutineMuteOptions.MuteWeekly;
                    break;
                case 3:
                    muteMode = RoutinesManager.RoutineMuteOptions.MuteBlockDays;
                    break;
                default:
                    muteMode = RoutinesManager.RoutineMuteOptions.Off;
                    break;
            }
            RoutinesManager.RoutineMuteMode = muteMode;
            RoutinesManager.SaveRoutines();
        };

        comboRotationLength.SelectionChanged += (sender, args) =>
        {
            // -1 means the selection was cleared and is ignored. Otherwise index 0 means a
            // rotation of 2, e.g. index 3 gives 5.
            if (comboRotationLength.SelectedIndex < 0) return;
            RoutinesManager.LengthOfRotation = comboRotationLength.SelectedIndex + 2;
        };

        comboCurrentDay.SelectionChanged += (sender, args) =>
        {
            // Day numbers are 1-based: index 0 is day 1.
            if (comboCurrentDay.SelectedIndex < 0) return;
            RoutinesManager.CurrentRotationDay = comboCurrentDay.SelectedIndex + 1;
        };

        settingsButton.Click += (sender, args) =>
        {
            // The button label follows the new visibility, so it always names the action the next
            // click performs.
            dropdownGrid.IsVisible = !dropdownGrid.IsVisible;
            settingsButton.Content = dropdownGrid.IsVisible ? "Hide Settings" : "Show Settings";
        };
    }

    /// <summary>
    /// Only the first tuple item, the setting name, is used. It is stored for the options handler
    /// before the app config list opens.
    /// </summary>
    private void SettingsButton_Click((string, string) setting)
    {
        NavigationManager.SelectedSetting = setting.Item1;
        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.appConfig, true, true);
    }

    /// <summary>
    /// Same as SettingsButton_Click, but opens the screen display config list.
    /// </summary>
    private void ScreenDisplaySettingsButton1_Click((string, string) setting)
    {
        NavigationManager.SelectedSetting = setting.Item1;
        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.screenDisplayConfig, true, true);
    }

    /// <summary>
    /// Both "PreventSpeakerSleep" and "BrownNoise" write the BrownNoise value as raw text.
    /// VolumeOverride takes the "_" prefix. An unknown setting throws before navigating back.
    /// </summary>
    private void AppSettingsOptions_Click(string option)
    {   
        switch (NavigationManager.SelectedSetting.Replace(" ", ""))
        {
            case "PreventSpeakerSleep" or "BrownNoise": 
                AppSettingsManager.AppSettings.BrownNoise = option;
                break;
            case "ControllerDoublePress":
                AppSettingsManager.AppSettings.ControllerDoublePress = Enum.Parse<AppSettingsManager.AppSettings.ControllerPressOptions>(option.Replace(" ", ""));
                break;
            case "PopUpScreenMonitor":
                AppSettingsManager.AppSettings.PopUpScreenMonitor = Enum.Parse<AppSettingsManager.AppSettings.PopUpScreenMonitorOptions>(option.Replace(" ", ""));
                break;
            case "VolumeOverride":
                AppSettingsManager.AppSettings.VolumeOverride = Enum.Parse<AppSettingsManager.AppSettings.VolumeOverrideOptions>("_" + option.Replace(" ", ""));
                break;
            case "PopUpScreenCorner":
                AppSettingsManager.AppSettings.PopUpScreenCorner = Enum.Parse<AppSettingsManager.AppSettings.PopUpScreenCornerOptions>(option.Replace(" ", ""));
                break;
            default:
                throw new ArgumentException("Unknown setting: " + NavigationManager.SelectedSetting);
        }
        NavigationManager.NavigateBackAsync(true);
    }

    /// <summary>
    /// Runs on the UI thread at Background priority, after pending higher-priority work. It scrolls
    /// the outer ScrollViewer to the end, then focuses the new cell's first TextBox and selects its
    /// text so typing replaces it. A cell without a TextBox is only scrolled to.
    /// </summary>
    public async Task ScrollToNewRoutineAsync(Control newCell)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ScrollViewer.ScrollToEnd();

            var textBox = newCell.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
            if (textBox != null)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Restores the routine list's position after the next layout pass. Either the trailing plus
    /// cell is brought into view, or a saved vertical offset is reapplied. The restore is dropped
    /// if the view has left RoutinesList by then.
    /// </summary>
    private void RestoreRoutineListScroll(bool scrollToPlus, double savedOffset)
    {
        // The handler starts as null so the lambda can refer to itself and unsubscribe; without
        // this it would run after every later layout pass.
        EventHandler? handler = null;
        handler = (sender, args) =>
        {
            this.LayoutUpdated -= handler;

            void ScrollAfterLayout()
            {
                // Also returns when the routine viewer field is null. These early returns skip the
                // flag reset at the end.
                if (NavigationManager.CurrentRoomState != NavigationManager.CurrentRoomBank.RoutinesList)
                    return;

                var viewer = this._routineListScrollViewer;
                if (viewer is null)
                    return;

                if (scrollToPlus)
                {
                    if (viewer.Content is StackPanel stackPanel)
                    {
                        // The plus cell is taken to be the StackPanel's last child.
                        var plusCell = stackPanel.Children.LastOrDefault();
                        if (plusCell is not null)
                        {
                            void ScrollPlusCellIntoView()
                            {
                                if (NavigationManager.CurrentRoomState != NavigationManager.CurrentRoomBank.RoutinesList)
                                    return;
                                viewer.ScrollToEnd();
                                ScrollViewer.ScrollToEnd();
                                plusCell.BringIntoView();
                            };

                            // It scrolls now and again at Background priority, so a layout that
                            // changes in between still ends with the plus cell visible. Both the
                            // routine viewer and the outer ScrollViewer are moved to the end.
                            ScrollPlusCellIntoView();
                            Dispatcher.UIThread.Post(ScrollPlusCellIntoView, Avalonia.Threading.DispatcherPriority.Background);
                        }
                    }
                }
                else
                {
                    // The saved offset is clamped to the current scroll range. With extent 1200
                    // and viewport 500, max is 700: a saved 900 becomes 700, -10 becomes 0. The
                    // horizontal offset is kept.
                    var extent = viewer.Extent.Height;
                    var viewport = viewer.Viewport.Height;
                    var max = Math.Max(0, extent - viewport);

                    var target = Math.Clamp(savedOffset, 0, max);
                    viewer.Offset = new Vector(viewer.Offset.X, target);
                }

                // Both pending-restore fields are cleared once a restore has run, even when no
                // plus cell was found.
                _scrollToEndAfterAddingRoutine = false;
                _savedRoutineListScrollOffset = null;
            };
            // Delay past layout completion
            Dispatcher.UIThread.Post(ScrollAfterLayout, Avalonia.Threading.DispatcherPriority.Loaded);
        };

        this.LayoutUpdated += handler;
    }

    /// <summary>
    /// Builds the display picker as a WrapPanel and replaces DisplayMenu's content with it. The
    /// Upload cell comes first, then the display_icons files, the large_icons files, the preset
    /// names not yet shown, and the user uploads. A name in DisplaySettings.SelectedDisplays is
    /// shown with activeBrush.
    /// </summary>
    private void PopulateDisplayIcons()
    {
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        var displayIconsPath = Path.Combine(baseDirectory, "Assets", "icons", "display_icons");

        WrapPanel wrapPanel = new()
        {
            ItemWidth = 90,
            ItemHeight = 90,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Orientation = Avalonia.Layout.Orientation.Horizontal,
        };

        // Helper function to create and add a cell
        void AddCell(string name, bool isUserCustom = false)
        {
            // The cell's text is the display name, and that same name is the key toggled in
            // SelectedDisplays.
            var cell = new Border
            {
                Width = 80,
                Height = 80,
                Background = DisplaySettings.SelectedDisplays.Contains(name) ? activeBrush : inactiveBrush,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(5),
                Child = new TextBlock
                {
                    Text = name,
                    FontSize = 11.5,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                }
            };

            cell.PointerPressed += (s, e) =>
            {
                if (e.GetCurrentPoint((Visual?)cell).Properties.IsLeftButtonPressed)
                {
                    // The list is read, changed and assigned back through the SelectedDisplays
                    // setter. The cell color is then taken from the value read back.
                    var updatedDisplays = DisplaySettings.SelectedDisplays;

                    if (updatedDisplays.Contains(name))
                        updatedDisplays.Remove(name);
                    else
                        updatedDisplays.Add(name);

                    DisplaySettings.SelectedDisplays = updatedDisplays;
                    cell.Background = DisplaySettings.SelectedDisplays.Contains(name) ? activeBrush : inactiveBrush;
                }
                else if(e.GetCurrentPoint((Visual?)cell).Properties.IsRightButtonPressed && isUserCustom)
                {
                    // Right-press deletion applies only to cells added with isUserCustom; built-in
                    // cells ignore the right button.
                    DeleteUserUploadedImage(name);
                }
            };

            wrapPanel.Children.Add(cell);
        }

        // Add the upload button first
        var uploadCell = new Border
        {
            Width = 80,
            Height = 80,
            Background = inactiveBrush,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(5),
            Child = new TextBlock
            {
                Text = "Upload",
                FontSize = 11.5,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
            }
        };

        // A left press on the Upload cell passes its sender and event args to
        // UploadImageButton_Click.
        uploadCell.PointerPressed += (sender, e) =>
        {
            if (e.GetCurrentPoint(sender as Visual).Properties.IsLeftButtonPressed)
            {
                UploadImageButton_Click(sender, e);
            }
        };

        wrapPanel.Children.Add(uploadCell);

        var directory = new DirectoryInfo(displayIconsPath);
        if (directory.Exists)
        {
            foreach (var file in directory.GetFiles())
            {
                // The name is cut at the last dot: "clock.png" becomes "clock" and "a.b.png"
                // becomes "a.b". A name found in both icon folders gets two cells.
                string fileName = file.Name.Substring(0, file.Name.LastIndexOf('.')); // Remove extension
                AddCell(fileName);
            }
        }

        string LargeIconsPath = Path.Combine(baseDirectory, "Assets", "icons", "large_icons");
        DirectoryInfo LargePath = new DirectoryInfo(LargeIconsPath);

        if (LargePath.Exists)
        {                                                                                      
            foreach (var file in LargePath.GetFiles())
            {
                string fileName = file.Name.Substring(0, file.Name.LastIndexOf('.')); // Remove extension
                AddCell(fileName);
            }
        }

        // Built-in displays that have no icon file are listed by name.
        foreach (var preset in DisplaySettings.PresetDisplays.Where(p => !wrapPanel.Children.OfType<Border>().Any(c => (c.Child as TextBlock)?.Text == p)).ToList())
            AddCell(preset);

        // Now add custom ones, always available even if directories don't exist
        if (Directory.GetFiles(LauncherPaths.UploadsPath, "*.customRockPaper") is string[] customFiles)
        {
            foreach (var file in customFiles)
            {
                // Only the .customRockPaper extension is dropped. These cells pass isUserCustom,
                // so a right press deletes them.
                string fileName = Path.GetFileNameWithoutExtension(file); // Remove extension
                AddCell(fileName, true);
            }
        }

        // Finally, populate the display menu
        DisplayMenu.Children.Clear();
        // Clearing first makes each call replace the picker rather than add a second one.
        DisplayMenu.Children.Add(wrapPanel);
    }
}
