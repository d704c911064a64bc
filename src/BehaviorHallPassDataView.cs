using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using eldaTor.Models;

namespace eldaTor;

/// <summary>
/// Constructor, state and filter handlers of the logs view whose layout ClassLogs.axaml.cs builds.
/// The BehaviorData room shows the class's behavior totals; the HallPassData room shows the hall
/// pass totals, the per-student picker and the pass log.
/// </summary>
public partial class BehaviorHallPassDataView : UserControl
{
    private readonly NavigationManager.CurrentRoomBank _room;
    private CreatedClasses? _selectedClass;
    private HallPassStudentOption? _selectedStudentOption;
    private ClassesManager.HistoryRange _selectedRange = ClassesManager.HistoryRange.Today;
    private bool _isLookupMode;
    private string _selectedHallPassType = "Combined";
    private string _selectedBehaviorType = "GoodTallies";
    private bool _isInitializing;

    private TextBlock HallPassResultTitle = null!, HallPassAmountValue = null!, HallPassTimeValue = null!;
    private TextBlock BehaviorMetricLabel = null!, BehaviorTotalValue = null!, DataTypeTitle = null!;
    private ItemsControl HallPassRows = null!;
    private StackPanel EmptyLogsPanel = null!, StudentSelectorPanel = null!, ClassSelectorPanel = null!, BehaviorResultPanel = null!;
    private Grid RangeToggleGrid = null!, BehaviorToggleGrid = null!, HallPassToggleGrid = null!, HallPassResultPanel = null!;
    private Border LookupDatePanel = null!, HallPassLogsContainer = null!;
    private ComboBox ClassComboBox = null!, StudentComboBox = null!;
    private DatePicker LookupDatePicker = null!;

    public BehaviorHallPassDataView(NavigationManager.CurrentRoomBank room)
    {
        _room = room;
        InitializeComponent();

        bool isHallPass = IsHallPassRoom;
        BehaviorToggleGrid.IsVisible = BehaviorResultPanel.IsVisible = !isHallPass;
        HallPassToggleGrid.IsVisible = HallPassResultPanel.IsVisible = isHallPass;
        HallPassLogsContainer.IsVisible = StudentSelectorPanel.IsVisible = isHallPass;
        DataTypeTitle.Text = isHallPass ? "Hall Pass Type" : "Behavior Type";

        if (isHallPass)
        {
            // The class picker leaves its centred two-column slot so the student picker fits
            // beside it instead of underneath it.
            Grid.SetColumn(ClassSelectorPanel, 1);
            Grid.SetColumnSpan(ClassSelectorPanel, 1);
            ClassSelectorPanel.Width = double.NaN;
            ClassSelectorPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        PopulateClasses();
        RefreshData();
    }

    private bool IsHallPassRoom => _room == NavigationManager.CurrentRoomBank.HallPassData;

    /// <summary>
    /// Stands in for the generated loader: builds the layout in code, then reads back the named
    /// controls the handlers use.
    /// </summary>
    private void InitializeComponent()
    {
        PopulateLayout(null!, this);
        T Get<T>(string name) where T : Control => this.FindControl<T>(name)!;
        (HallPassResultTitle, HallPassAmountValue, HallPassTimeValue) = (Get<TextBlock>("HallPassResultTitle"), Get<TextBlock>("HallPassAmountValue"), Get<TextBlock>("HallPassTimeValue"));
        (BehaviorMetricLabel, BehaviorTotalValue, DataTypeTitle) = (Get<TextBlock>("BehaviorMetricLabel"), Get<TextBlock>("BehaviorTotalValue"), Get<TextBlock>("DataTypeTitle"));
        HallPassRows = Get<ItemsControl>("HallPassRows");
        (EmptyLogsPanel, StudentSelectorPanel) = (Get<StackPanel>("EmptyLogsPanel"), Get<StackPanel>("StudentSelectorPanel"));
        (ClassSelectorPanel, BehaviorResultPanel) = (Get<StackPanel>("ClassSelectorPanel"), Get<StackPanel>("BehaviorResultPanel"));
        (RangeToggleGrid, BehaviorToggleGrid) = (Get<Grid>("RangeToggleGrid"), Get<Grid>("BehaviorToggleGrid"));
        (HallPassToggleGrid, HallPassResultPanel) = (Get<Grid>("HallPassToggleGrid"), Get<Grid>("HallPassResultPanel"));
        (LookupDatePanel, HallPassLogsContainer) = (Get<Border>("LookupDatePanel"), Get<Border>("HallPassLogsContainer"));
        (ClassComboBox, StudentComboBox) = (Get<ComboBox>("ClassComboBox"), Get<ComboBox>("StudentComboBox"));
        LookupDatePicker = Get<DatePicker>("LookupDatePicker");
    }

    private void PopulateClasses()
    {
        // Keeps the selection handlers from refreshing while the lists are filled in.
        _isInitializing = true;
        List<CreatedClasses> classes = ClassesManager.ClassesList.Where(c => !c.IsDeleted).ToList();
        ClassComboBox.ItemsSource = classes;
        ClassComboBox.DisplayMemberBinding = new Binding("ClassName");
        StudentComboBox.DisplayMemberBinding = new Binding("Name");

        _selectedClass = classes.FirstOrDefault(c => c == ClassesManager.GetSelectedClass()) ?? classes.FirstOrDefault();
        ClassComboBox.SelectedItem = _selectedClass;
        ClassComboBox.IsEnabled = classes.Count > 0;
        PopulateStudents();
        _isInitializing = false;
    }

    private void PopulateStudents()
    {
        // The first option has no student id and stands for the whole class.
        var options = new List<HallPassStudentOption> { new() { Name = "All Students" } };

        if (_selectedClass != null)
        {
            options.AddRange(_selectedClass.Students
                .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                .OrderBy(s => s.Name)
                .Select(s => new HallPassStudentOption { StudentId = s.Id, Name = s.Name }));
        }

        StudentComboBox.ItemsSource = options;
        _selectedStudentOption = options[0];
        StudentComboBox.SelectedItem = _selectedStudentOption;
    }

    private void OnClassSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing)
            return;

        _selectedClass = ClassComboBox.SelectedItem as CreatedClasses;

        // A new class brings its own students, so the student choice goes back to all students.
        _isInitializing = true;
        PopulateStudents();
        _isInitializing = false;

        RefreshData();
    }

    private void OnStudentSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing)
            return;

        _selectedStudentOption = StudentComboBox.SelectedItem as HallPassStudentOption;
        RefreshData();
    }

    private void OnRangeToggleClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle || toggle.Tag is not string tag)
            return;

        CheckOnly(RangeToggleGrid, toggle);

        // The tag names either "Lookup" or a HistoryRange member.
        _isLookupMode = tag == "Lookup";
        if (!_isLookupMode)
            _selectedRange = Enum.Parse<ClassesManager.HistoryRange>(tag);
        else if (LookupDatePicker.SelectedDate == null)
            LookupDatePicker.SelectedDate = new DateTimeOffset(DateTime.Today);

        LookupDatePanel.IsVisible = _isLookupMode;

        // A looked-up day lists every hall pass of that day, so the pass type filter is set aside.
        if (IsHallPassRoom)
            DataTypeTitle.IsVisible = HallPassToggleGrid.IsVisible = !_isLookupMode;

        RefreshData();
    }

    private void OnLookupDateChanged(object? sender, DatePickerSelectedValueChangedEventArgs e)
    {
        if (_isLookupMode)
            RefreshData();
    }

    private void OnBehaviorToggleClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle || toggle.Tag is not string tag)
            return;

        CheckOnly(BehaviorToggleGrid, toggle);
        _selectedBehaviorType = tag;
        RefreshBehaviorData();
    }

    private void OnHallPassToggleClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle || toggle.Tag is not string tag)
            return;

        CheckOnly(HallPassToggleGrid, toggle);
        _selectedHallPassType = tag;
        RefreshHallPassData();
    }

    /// <summary>
    /// The toggles of one row act as a single choice; a click on the checked toggle keeps it
    /// checked.
    /// </summary>
    private static void CheckOnly(Panel group, ToggleButton chosen)
    {
        foreach (ToggleButton toggle in group.Children.OfType<ToggleButton>())
            toggle.IsChecked = toggle == chosen;
    }

    private void RefreshData()
    {
        if (IsHallPassRoom)
            RefreshHallPassData();
        else
            RefreshBehaviorData();
    }

    private void RefreshBehaviorData()
    {
        // A looked-up day is read as "Today" as seen from that day, which bounds the records to
        // that single date.
        ClassesManager.BehaviorHistorySummary summary = _selectedClass == null
            ? new ClassesManager.BehaviorHistorySummary()
            : _isLookupMode
                ? ClassesManager.GetBehaviorHistorySummary(
                    _selectedClass.Id,
                    ClassesManager.HistoryRange.Today,
                    LookupDatePicker.SelectedDate?.LocalDateTime.Date ?? DateTime.Today)
                : ClassesManager.GetBehaviorHistorySummary(_selectedClass.Id, _selectedRange);

        (BehaviorMetricLabel.Text, BehaviorTotalValue.Text) = _selectedBehaviorType switch
        {
            "BadTallies" => ("X", summary.BadTallies.ToString()),
            "TimeLost" => ("Time Lost", FormatDuration(TimeSpan.FromSeconds(summary.TimeLostSeconds))),
            "NoiseMeter" => ("Noise Meter", summary.NoiseMarks.ToString()),
            "Hearts" => ("Hearts", summary.HeartsLost.ToString()),
            _ => ("Stars", summary.GoodTallies.ToString())
        };
    }

    private static string FormatLocalDate(DateTime utcTime)
    {
        // Uses the same UTC normalisation as FormatLocalTime, so the date and times on a row
        // agree. The date renders like "Mon. 03/04" on every culture.
        return EnsureUtc(utcTime).ToLocalTime().ToString("ddd'.' MM/dd", CultureInfo.InvariantCulture);
    }
}
