/*
 * Shows one class's hall pass records for a chosen local date as list rows, or an empty-state
 * message when no class is selected or nothing was recorded. The constructor fills the class
 * picker from ClassesManager, sets the date picker to today and then builds the rows. Class and
 * date change handlers rebuild the rows through RefreshLogs. Record times are treated as UTC and
 * turned into local text only for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using eldaTor.Models;

namespace eldaTor;

public partial class HallPassLookupView : UserControl
{
    private CreatedClasses? _selectedClass;
    /// <summary>
    /// True only while PopulateClasses assigns the picker, so the change events those assignments
    /// raise are ignored.
    /// </summary>
    private bool _isInitializing;

    public HallPassLookupView()
    {
        InitializeComponent();
        PopulateClasses();

        LogDatePicker.SelectedDate = new DateTimeOffset(DateTime.Today);
        RefreshLogs();
    }

    private void PopulateClasses()
    {
        _isInitializing = true;
        ClassComboBox.ItemsSource = ClassesManager.ClassesList;
        ClassComboBox.DisplayMemberBinding = new Avalonia.Data.Binding("ClassName");

        // Falls back to the first class; with an empty list this stays null, which RefreshLogs
        // shows as the select-a-class message.
        _selectedClass = ClassesManager.GetSelectedClass() ?? ClassesManager.ClassesList.FirstOrDefault();
        ClassComboBox.SelectedItem = _selectedClass;
        ClassComboBox.IsEnabled = ClassesManager.ClassesList.Count > 0;

        _isInitializing = false;
    }

    private void OnClassSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        _selectedClass = ClassComboBox.SelectedItem as CreatedClasses;
        RefreshLogs();
    }

    private void OnSelectedDateChanged(object? sender, DatePickerSelectedValueChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        RefreshLogs();
    }

    private void RefreshLogs()
    {
        var selectedOffset = LogDatePicker.SelectedDate;
        // A cleared picker falls back to today, and taking .Date drops the time so the lookup
        // covers a whole local day.
        var selectedDate = selectedOffset.HasValue
            ? selectedOffset.Value.LocalDateTime.Date
            : DateTime.Today;

        if (_selectedClass is null)
        {
            HallPassRows.ItemsSource = new List<HallPassLogRow>();
            ShowEmptyState("Select a class to view its hall pass logs.");
            return;
        }

        // Rows are ordered by start time, blank names and pass types get placeholder text, and a
        // pass with no return time shows "Still Out".
        var passesForDate = ClassesManager
            .GetHallPassRecordsForLocalDate(_selectedClass.Id, selectedDate)
            .OrderBy(record => record.StartedUtc)
            .Select(record => new HallPassLogRow
            {
                StudentName = string.IsNullOrWhiteSpace(record.StudentName)
                    ? "Unknown Student"
                    : record.StudentName,
                Date = FormatLocalDate(record.StartedUtc),
                TimeLeft = FormatLocalTime(record.StartedUtc),
                TimeReturned = record.ReturnedUtc.HasValue
                    ? FormatLocalTime(record.ReturnedUtc.Value)
                    : "Still Out",
                PassType = string.IsNullOrWhiteSpace(record.PassType) ? "Other" : record.PassType
            })
            .ToList();

        HallPassRows.ItemsSource = passesForDate;

        if (passesForDate.Count == 0)
        {
            ShowEmptyState("No hall passes were recorded for this class on this date.");
            return;
        }

        // The list and the message panel are always toggled as a pair here and in ShowEmptyState,
        // so only one of them is visible.
        HallPassRows.IsVisible = true;
        EmptyStatePanel.IsVisible = false;
    }

    private void ShowEmptyState(string message)
    {
        HallPassRows.IsVisible = false;
        EmptyStatePanel.IsVisible = true;
        EmptyStateMessage.Text = message;
    }

    private static string FormatLocalTime(DateTime utcTime)
    {
        // SpecifyKind relabels an Unspecified or Local value as UTC without moving it, so
        // ToLocalTime shifts it; 14:30 at UTC-5 gives "9:30 AM".
        var utc = utcTime.Kind == DateTimeKind.Utc
            ? utcTime
            : DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);

        return utc.ToLocalTime().ToString("h:mm tt");
    }

    private void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateBackAsync(useTransition: true);
    }

    private static string FormatLocalDate(DateTime utcTime)
    {
        var utc = utcTime.Kind == DateTimeKind.Utc
            ? utcTime
            : DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);
        // The invariant culture keeps the English day abbreviation, giving text such as "Mon.
        // 03/04".
        return utc.ToLocalTime().ToString("ddd'.' MM/dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Display-only row; every field is preformatted text bound by the list.
    /// </summary>
    private sealed class HallPassLogRow
    {
        public string StudentName { get; set; } = "";
        public string Date { get; set; } = "";
        public string TimeLeft { get; set; } = "";
        public string TimeReturned { get; set; } = "";
        public string PassType { get; set; } = "";
    }
}
