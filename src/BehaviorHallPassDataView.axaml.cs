/*
 * Builds the hall pass summary and log for the selected class. RefreshHallPassData takes the
 * class's history and narrows it by the chosen student, time period and pass type. It then sums a
 * capped duration per pass and fills the count, total time and row list. The filters read the
 * control's fields _selectedClass, _selectedStudentOption, _isLookupMode, _selectedRange and
 * _selectedHallPassType. Every timestamp goes through EnsureUtc before it is compared or shown in
 * local time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using eldaTor.Models;
using Svg.Skia;

namespace eldaTor
{
    public partial class BehaviorHallPassDataView : UserControl
    {
        private void RefreshHallPassData()
        {
            // The title is set before the class check, so it shows the chosen type even when no
            // class is selected.
            HallPassResultTitle.Text = GetHallPassTypeDisplayName();

            // With no class, the counters reset to zero and the empty panel replaces the list.
            if (_selectedClass == null)
            {
                HallPassAmountValue.Text = "0";
                HallPassTimeValue.Text = "0s";
                HallPassRows.ItemsSource = new List<HallPassLogRow>();
                ShowEmptyLogs();
                return;
            }

            IEnumerable<HallPassHistoryRecordData> records =
                _selectedClass.HallPassHistory ?? new List<HallPassHistoryRecordData>();

            // The pattern only matches a non-null student id, so a missing option or id leaves all
            // students' records in.
            if (_selectedStudentOption?.StudentId is { } selectedStudentId)
            {
                records = records.Where(record => record.StudentId == selectedStudentId);
            }

            // Newest passes come first in the log.
            List<HallPassHistoryRecordData> filteredRecords = records
                .Where(RecordIsInSelectedTimePeriod)
                .Where(RecordMatchesSelectedPassType)
                .OrderByDescending(record => record.StartedUtc)
                .ToList();

            // The current time is read once, so the duration caps and the "No Return" labels judge
            // every record against the same instant.
            DateTime nowUtc = DateTime.UtcNow;
            // A returned pass counts at most 20 minutes; for example, leaving at 9:00 and
            // returning at 9:35 adds 20m.
            TimeSpan maximumCountedDuration = TimeSpan.FromMinutes(20);
            // A pass with no return counts at most 10 minutes; one still open after 30 minutes
            // adds 10m.
            TimeSpan neverReturnedThreshold = TimeSpan.FromMinutes(10);

            TimeSpan totalDuration = TimeSpan.Zero;

            foreach (HallPassHistoryRecordData record in filteredRecords)
            {
                DateTime startedUtc = EnsureUtc(record.StartedUtc);
                TimeSpan recordDuration;

                if (record.ReturnedUtc.HasValue)
                {
                    DateTime returnedUtc = EnsureUtc(record.ReturnedUtc.Value);

                    // A return stamped before its start counts as zero time rather than a negative
                    // amount.
                    if (returnedUtc < startedUtc)
                    {
                        returnedUtc = startedUtc;
                    }

                    recordDuration = returnedUtc - startedUtc;

                    if (recordDuration > maximumCountedDuration)
                    {
                        recordDuration = maximumCountedDuration;
                    }
                }
                else
                {
                    recordDuration = nowUtc - startedUtc;

                    // A start time later than now gives zero instead of reducing the total.
                    if (recordDuration < TimeSpan.Zero)
                    {
                        recordDuration = TimeSpan.Zero;
                    }

                    if (recordDuration > neverReturnedThreshold)
                    {
                        recordDuration = neverReturnedThreshold;
                    }
                }

                totalDuration += recordDuration;
            }

            // The count includes every filtered record, even those that added zero time.
            HallPassAmountValue.Text = filteredRecords.Count.ToString();
            HallPassTimeValue.Text = FormatDuration(totalDuration);

            List<HallPassLogRow> rows = filteredRecords
                .Select(record =>
                {
                    DateTime startedUtc =
                        EnsureUtc(record.StartedUtc);

                    // The same 10-minute threshold as the duration cap decides between "No Return
                    // (+10m)" and "Still Out" for open passes.
                    bool noReturn =
                        record.ReturnedUtc == null &&
                        nowUtc - startedUtc >= neverReturnedThreshold;

                    return new HallPassLogRow
                    {
                        StudentName =
                            string.IsNullOrWhiteSpace(record.StudentName)
                                ? "Unknown Student"
                                : record.StudentName,

                        Date =
                            FormatLocalDate(record.StartedUtc),

                        TimeLeft =
                            FormatLocalTime(record.StartedUtc),

                        TimeReturned =
                            record.ReturnedUtc.HasValue
                                ? FormatLocalTime(record.ReturnedUtc.Value)
                                : noReturn
                                    ? "No Return (+10m)"
                                    : "Still Out",

                        PassType =
                            string.IsNullOrWhiteSpace(record.PassType)
                                ? "Other"
                                : record.PassType
                    };
                })
                .ToList();

            // A new list is assigned on each refresh, so the grid always shows the latest filtered
            // rows.
            HallPassRows.ItemsSource = rows;

            if (rows.Count == 0)
            {
                ShowEmptyLogs();
            }
            else
            {
                HallPassRows.IsVisible = true;
                EmptyLogsPanel.IsVisible = false;
            }
        }

        private void ShowEmptyLogs()
        {
            HallPassRows.IsVisible = false;
            EmptyLogsPanel.IsVisible = true;
        }

        /// <summary>
        /// Compares local calendar dates, not instants. In lookup mode the record must fall on the
        /// picked date, or on today if none is picked. Last7Days spans today and the six days
        /// before, so on the 15th it covers the 9th to the 15th. Last30Days likewise covers 30
        /// days, and any unlisted range behaves like Today.
        /// </summary>
        private bool RecordIsInSelectedTimePeriod(HallPassHistoryRecordData record)
        {
            DateTime recordDate =
                EnsureUtc(record.StartedUtc)
                    .ToLocalTime()
                    .Date;

            if (_isLookupMode)
            {
                DateTime selectedDate =
                    LookupDatePicker.SelectedDate?.LocalDateTime.Date
                    ?? DateTime.Today;

                return recordDate == selectedDate;
            }

            DateTime today =
                DateTime.Now.Date;

            return _selectedRange switch
            {
                ClassesManager.HistoryRange.Today =>
                    recordDate == today,

                ClassesManager.HistoryRange.Yesterday =>
                    recordDate == today.AddDays(-1),

                ClassesManager.HistoryRange.Last7Days =>
                    recordDate >= today.AddDays(-6) &&
                    recordDate <= today,

                ClassesManager.HistoryRange.Last30Days =>
                    recordDate >= today.AddDays(-29) &&
                    recordDate <= today,

                ClassesManager.HistoryRange.AllTime =>
                    true,

                _ =>
                    recordDate == today
            };
        }

        /// <summary>
        /// Lookup mode and "Combined" accept every type. Otherwise the bypass markers are stripped
        /// so bypassed passes count under their base type: "Bypass: Water (Bypassed)" becomes
        /// "Water". "Other" accepts anything that is neither Bathroom nor Water, including a blank
        /// type.
        /// </summary>
        private bool RecordMatchesSelectedPassType(
            HallPassHistoryRecordData record)
        {
            if (_isLookupMode ||
                _selectedHallPassType.Equals(
                    "Combined",
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string passType =
                (record.PassType ?? string.Empty).Trim();

            if (passType.StartsWith(
                "Bypass:",
                StringComparison.OrdinalIgnoreCase))
            {
                passType =
                    passType.Substring("Bypass:".Length).Trim();
            }

            if (passType.EndsWith(
                " (Bypassed)",
                StringComparison.OrdinalIgnoreCase))
            {
                passType =
                    passType.Substring(
                        0,
                        passType.Length -
                        " (Bypassed)".Length)
                    .Trim();
            }

            if (_selectedHallPassType.Equals(
                "Other",
                StringComparison.OrdinalIgnoreCase))
            {
                return
                    !passType.Equals(
                        "Bathroom",
                        StringComparison.OrdinalIgnoreCase) &&
                    !passType.Equals(
                        "Water",
                        StringComparison.OrdinalIgnoreCase);
            }

            return passType.Equals(
                _selectedHallPassType,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any value not listed, as well as "Combined", shows as "All".
        /// </summary>
        private string GetHallPassTypeDisplayName()
        {
            return _selectedHallPassType switch
            {
                "Combined" => "All",
                "Bathroom" => "Bathroom",
                "Water" => "Water",
                "Other" => "Other",
                _ => "All"
            };
        }

        /// <summary>
        /// A value with unspecified kind is relabelled as UTC without shifting its clock time,
        /// while a local value is converted.
        /// </summary>
        private static DateTime EnsureUtc(DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Utc)
            {
                return dateTime;
            }

            if (dateTime.Kind == DateTimeKind.Local)
            {
                return dateTime.ToUniversalTime();
            }

            return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        }

        private static string FormatLocalTime(DateTime utcTime)
        {
            DateTime normalizedUtc = EnsureUtc(utcTime);
            DateTime localTime = normalizedUtc.ToLocalTime();

            return localTime.ToString("h:mm tt");
        }

        /// <summary>
        /// Negative spans show as 0s. Units are dropped from the left only: 3725 seconds gives "1h
        /// 2m 5s", 65 seconds gives "1m 5s", and 45 seconds gives "45s".
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            if (duration < TimeSpan.Zero)
            {
                duration = TimeSpan.Zero;
            }

            // The cast truncates, so 59m 59s stays in the minutes branch.
            int wholeHours = (int)duration.TotalHours;

            if (wholeHours > 0)
            {
                return $"{wholeHours}h {duration.Minutes}m {duration.Seconds}s";
            }

            int wholeMinutes = (int)duration.TotalMinutes;

            if (wholeMinutes > 0)
            {
                return $"{wholeMinutes}m {duration.Seconds}s";
            }

            return $"{(int)duration.TotalSeconds}s";
        }

        private void OnBackButtonClick(
            object sender,
            RoutedEventArgs e)
        {
            // The returned task is discarded, so the click handler returns without waiting for
            // navigation to finish.
            _ = NavigationManager.NavigateBackAsync(true);
        }
    }
}
