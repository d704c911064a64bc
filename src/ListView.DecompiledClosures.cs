/*
 * Event handlers and small per-item state objects that ListView wires to its buttons and rows. The
 * static SharedHandlers class holds callbacks that need no captured state: add-item flows for
 * routines, classes, layouts and seating charts, plus key selectors, formatters, style selectors
 * and logging hooks. Each add-item flow creates an entry through its manager, then opens the
 * entry's editor. Each *SettingClick object captures one (name, value) setting tuple, writes the
 * name to NavigationManager.SelectedSetting and opens a ListView on that tool's config page. The
 * matching *OptionClick object later reads SelectedSetting back to choose which settings property
 * receives its captured option string, then navigates back, so the setting click must run first.
 * Seat assignment objects capture a chart and seat index, change that chart's assignments and save
 * all charts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Mixins;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using eldaTor.Models;
using eldaTor.Models.Layouts;
using eldaTor.Models.Tool_Settings;
using Svg;
using Svg.Skia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using Velopack;
using Velopack.Sources;
using System.Formats.Tar;
using System.Windows.Input;
using Avalonia.Controls.Shapes;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Markup.Xaml.Styling;
using AvControl = Avalonia.Controls.Control;
using MyBorder = Avalonia.Controls.Border;
using AvSize = Avalonia.Size;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ManagedBass;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Avalonia.Controls.Primitives;
using System.Net.Http.Json;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;

namespace eldaTor
{
    public partial class ListView : UserControl
    {
        private static partial class SharedHandlers
        {
            /// <summary>
            /// Adds a routine that copies the latest-starting existing routine, or uses defaults
            /// when there is none, makes it the selected routine and opens the routine create page.
            /// </summary>
            internal static void OnAddRoutineClicked(object s, RoutedEventArgs e)
            {
                // Cleared before the limit check, so the ads option is off even when the click
                // adds nothing.
                NavigationManager.showAdsOption = false;
                // Unless IsRoleActiveOrTransition returns true, this handler adds no routine once
                // two exist: with a count of 2 it returns at once.
                if (RoutinesManager.RoutineList.Count >= 2 && !NavigationManager.IsRoleActiveOrTransition())
                {
                    return;
                }

                // Sorting by Time makes Last() the routine with the latest time. For times 7:30,
                // 12:00 and 9:00, the 12:00 routine is copied.
                List<RoutinesManager.CreatedWeeklyRoutine> ordered = RoutinesManager.RoutineList.OrderBy(r => r.Time).ToList();
                RoutinesManager.CreatedWeeklyRoutine routine;
                if (ordered.Any())
                {
                    RoutinesManager.CreatedWeeklyRoutine last = ordered.Last();
                    // The day lists are passed as new lists, so editing the new routine's days
                    // leaves the copied routine's lists unchanged. Only the name and the routine's
                    // identity differ from the source.
                    routine = RoutinesManager.CreateRoutine("New Routine", last.Time, new List<DayOfWeek>(last.Days), new List<int>(last.CustomDays), last.MuteRoutine, last.ResetTools, last.ChangeClassTo);
                }
                else
                {
                    // With no routines at all, the new one starts at 8:00 on Mondays only, with no
                    // custom days, no muting, no tool reset and no class change.
                    routine = RoutinesManager.CreateRoutine("New Routine", TimeSpan.FromHours(8), new List<DayOfWeek> { DayOfWeek.Monday }, new List<int>(), false, false, null);
                }

                // Both static fields are set before navigating, so the routine list built next
                // sees the scroll-to-end request and no saved offset.
                _scrollToEndAfterAddingRoutine = true;
                _savedRoutineListScrollOffset = null;
                // Set before NavigateViews so the RoutinesView being opened can find the routine
                // it is meant to edit.
                NavigationManager.SelectedRoutine = routine;
                NavigationManager.NavigateViews(new RoutinesView(), NavigationManager.CurrentRoomBank.RoutinesCreate, true, true);
            }

            /// <summary>
            /// Leaves the decision to ShowOrRunWithPaywall, passing the notes slide, a fresh
            /// NotesView and the notes tool.
            /// </summary>
            internal static void OpenNotesWithPaywall()
            {
                NavigationManager.ShowOrRunWithPaywall(NavigationManager.CurrentRoomBank.NotesSlide, new NotesView(), NavigationManager.CurrentRoomBank.notesTool, false);
            }

            /// <summary>
            /// Prompts for a name, adds a class and opens its student page. Being async void, it
            /// returns to the event system at the first await, so its caller never sees what
            /// happens after the prompt.
            /// </summary>
            internal static async void OnAddClassClicked(object sender, RoutedEventArgs e)
            {
                // Counted before the prompt. The default name and the later success check both use
                // this count: with 3 classes the default is "Class 4".
                int beforeCount = ClassesManager.ClassesList.Count;
                string defaultName = $"Class {beforeCount + 1}";
                string name = await DesktopOnlyMessage.ShowTextInputPromptAsync("New Class", "Enter a class name:", defaultName);
                // A cancelled prompt or a blank name ends the flow with nothing created.
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }

                ClassesManager.AddClass(name.Trim());
                // If the list did not grow, AddClass added nothing, and the flow stops rather than
                // open an existing class.
                if (ClassesManager.ClassesList.Count <= beforeCount)
                {
                    return;
                }

                List<CreatedClasses> classes = ClassesManager.ClassesList;
                // The new class is taken as the last list entry. It is opened for editing by Id
                // before navigating, so the Students page shows that class.
                ClassesManager.OpenClassForEditing(classes[classes.Count - 1].Id);
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.Students, true, true);
            }

            internal static void OnShowClassesClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.Classes, false, false);
            }

            /// <summary>
            /// Same flow as adding a class: prompt with a default of "Layout N+1", add the trimmed
            /// name, and continue only if the list grew.
            /// </summary>
            internal static async void OnAddLayoutClicked(object sender, RoutedEventArgs e)
            {
                int beforeCount = LayoutsManager.LayoutsList.Count;
                string defaultName = $"Layout {beforeCount + 1}";
                string name = await DesktopOnlyMessage.ShowTextInputPromptAsync("New Layout", "Enter a layout name:", defaultName);
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }

                LayoutsManager.AddLayout(name.Trim());
                if (LayoutsManager.LayoutsList.Count <= beforeCount)
                {
                    return;
                }

                List<CreatedLayout> layouts = LayoutsManager.LayoutsList;
                // The new layout object, assumed to be last in the list, is passed straight into
                // the editor view's constructor.
                NavigationManager.NavigateViews(new LayoutEditorView(layouts[layouts.Count - 1]), NavigationManager.CurrentRoomBank.Layouts, true, true);
            }

            /// <summary>
            /// Same prompt flow for seating charts. The chart object is built here with only its
            /// Name set before being handed to AddChart.
            /// </summary>
            internal static async void OnAddSeatingChartClicked(object sender, RoutedEventArgs e)
            {
                int beforeCount = SeatingChartManager.ChartsList.Count;
                string defaultName = $"Chart {beforeCount + 1}";
                string name = await DesktopOnlyMessage.ShowTextInputPromptAsync("New Seating Chart", "Enter a seating chart name:", defaultName);
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }

                SeatingChartManager.AddChart(new CreatedSeatingChart { Name = name.Trim() });
                // A list that did not grow means AddChart kept nothing, so no editor is opened.
                if (SeatingChartManager.ChartsList.Count <= beforeCount)
                {
                    return;
                }

                List<CreatedSeatingChart> charts = SeatingChartManager.ChartsList;
                NavigationManager.NavigateViews(new SeatingChartEditorView(charts[charts.Count - 1]), NavigationManager.CurrentRoomBank.SeatingChartsEditor, true, true);
            }

            /// <summary>
            /// Hours are not padded: 9 gives "9" and 12 gives "12".
            /// </summary>
            internal static string FormatHour(int h)
            {
                return h.ToString();
            }

            /// <summary>
            /// "D2" pads to at least two digits, so 5 gives "05" and 0 gives "00", which keeps
            /// times such as 8:05 readable.
            /// </summary>
            internal static string FormatMinute(int m)
            {
                return m.ToString("D2");
            }

            /// <summary>
            /// Name key selector. The two below return the same value. A null student throws here.
            /// </summary>
            internal static string SelectStudentName(CreatedStudent s)
            {
                return s.Name;
            }

            internal static string SelectStudentNameForOrder(CreatedStudent s)
            {
                return s.Name;
            }

            internal static string SelectStudentNameForDisplay(CreatedStudent s)
            {
                return s.Name;
            }

            /// <summary>
            /// Setting Handled on a routed event stops handlers further up the tree from treating
            /// this release as their own.
            /// </summary>
            internal static void MarkPointerReleasedHandled(object s, PointerReleasedEventArgs e)
            {
                e.Handled = true;
            }

            /// <summary>
            /// Returns its input unchanged, for use where a projection delegate is required.
            /// </summary>
            internal static int Identity(int x)
            {
                return x;
            }

            /// <summary>
            /// Selects the Border inside the control template of a TextBox that has the
            /// :pointerover pseudo-class, so a style can restyle the hovered box's border.
            /// </summary>
            internal static Selector TextBoxPointerOverBorderSelector(Selector x)
            {
                return x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>();
            }

            /// <summary>
            /// Same template Border as above, but for a TextBox that has keyboard focus.
            /// </summary>
            internal static Selector TextBoxFocusBorderSelector(Selector x)
            {
                return x.OfType<TextBox>().Class(":focus").Template().OfType<Border>();
            }

            /// <summary>
            /// Only writes a log entry. Handled is left false, so the text box still handles the
            /// press itself.
            /// </summary>
            internal static void OnNoteTextBoxPointerPressed(object sender, PointerPressedEventArgs e)
            {
                LogUserAction("User tapped note textbox");
            }

            /// <summary>
            /// Logs once for each key event raised by the note box, not once per edit.
            /// </summary>
            internal static void OnNoteTextBoxKey(object sender, KeyEventArgs e)
            {
                LogUserAction("User typed in note textbox");
            }

            /// <summary>
            /// Targets the ContentPresenter in a Button's template while the pointer is over it.
            /// The selector below does the same for the pressed state.
            /// </summary>
            internal static Selector ButtonPointerOverPresenterSelector(Selector x)
            {
                return x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>();
            }

            internal static Selector ButtonPressedPresenterSelector(Selector x)
            {
                return x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>();
            }

            /// <summary>
            /// A null string throws here. Callers check for text before trimming.
            /// </summary>
            internal static string TrimText(string s)
            {
                return s.Trim();
            }

            /// <summary>
            /// False for null, empty and whitespace-only strings, so "  " counts as no text.
            /// </summary>
            internal static bool HasText(string s)
            {
                return !string.IsNullOrWhiteSpace(s);
            }
        }

        /// <summary>
        /// Filters (name, value) setting tuples against a set of allowed names.
        /// </summary>
        private sealed class SettingsFilter
        {
            /// <summary>
            /// Must be assigned before IsAllowed is called. Matching uses the set's own comparer.
            /// </summary>
            public HashSet<string> allowedSettings;

            internal bool IsAllowed((string, string) setting)
            {
                // Only the name (Item1) is checked. The value in Item2 has no effect on the
                // result.
                return allowedSettings.Contains(setting.Item1);
            }
        }

        /// <summary>
        /// Captures one seat of one chart so button handlers can act on that seat.
        /// </summary>
        private sealed class SeatAssignmentState
        {
            public CreatedSeatingChart chart;
            public int seatIndex;

            internal void OnClearSeatClicked(object sender, RoutedEventArgs e)
            {
                // Clears the seat in both assignment maps, so neither a manual nor a generated
                // entry fills it afterwards. GeneratedAssignments may be null, hence the
                // null-conditional call.
                chart.ManualAssignments.Remove(seatIndex);
                chart.GeneratedAssignments?.Remove(seatIndex);
                // Saved before navigating back, so the previous page works from the updated
                // charts.
                SeatingChartManager.SaveCharts();
                NavigationManager.NavigateBackAsync(true);
            }

            internal bool IsOtherSeat(KeyValuePair<int, int> kvp)
            {
                // True for every entry on a different seat. With seatIndex 5, an entry keyed 3
                // passes and one keyed 5 does not.
                return kvp.Key != seatIndex;
            }
        }

        /// <summary>
        /// Each setting-click class below follows one pattern: remember the setting name, then open
        /// a ListView on that tool's config page, where option clicks read the name back.
        /// </summary>
        private sealed class BrainBreakSettingClick
        {
            /// <summary>
            /// Item1 is the setting name that is passed on. Item2 is not read by this handler.
            /// </summary>
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                // Stored before navigating, because the next page's option handlers use
                // SelectedSetting to decide which property to change.
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.brainBreakConfig, true, true);
            }
        }

        private sealed class TransitionsSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.transitionsConfig, true, true);
            }
        }

        private sealed class TimerSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.timerConfig, true, true);
            }
        }

        private sealed class AiSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.aiConfig, true, true);
            }
        }

        private sealed class BellSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                // Same pattern for bell settings. The option page reached from here is handled by
                // BellOptionClick.
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.bellConifg, true, true);
            }
        }

        private sealed class SticksSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.sticksConfig, true, true);
            }
        }

        private sealed class CoinSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.coinConfig, true, true);
            }
        }

        private sealed class NotesSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.notesConfig, true, true);
            }
        }

        private sealed class GroupsSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                // Spaces are removed before matching, so "Unwanted Pairs" selects the first case.
                // Any other name only updates SelectedSetting and stays on the current page.
                switch (setting.Item1.Replace(" ", ""))
                {
                    case "UnwantedPairs":
                        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.UnwantedClasses, true, true);
                        break;
                    case "Voice":
                        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.groupsConfig, true, true);
                        break;
                }
            }
        }

        private sealed class TalliesSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.talliesConfig, true, true);
            }
        }

        /// <summary>
        /// Assigns one student to the seat captured in the shared SeatAssignmentState.
        /// </summary>
        private sealed class StudentSeatAssignment
        {
            public CreatedStudent currentStudent;
            public SeatAssignmentState seat;

            internal void OnAssignStudentClicked(object sender, RoutedEventArgs e)
            {
                // Finds the seat now manually holding this student. FirstOrDefault yields the
                // default pair (key 0, value 0) when none does.
                KeyValuePair<int, int> existing = seat.chart.ManualAssignments.FirstOrDefault(kvp => kvp.Value == currentStudent.Id);
                // Only a real match is removed, so a student who moves does not keep a second
                // manual seat.
                if (!existing.Equals(default(KeyValuePair<int, int>)))
                {
                    seat.chart.ManualAssignments.Remove(existing.Key);
                }

                if (seat.chart.GeneratedAssignments != null)
                {
                    // The same search runs on the generated map, which may be null when no
                    // arrangement has been generated.
                    KeyValuePair<int, int> generated = seat.chart.GeneratedAssignments.FirstOrDefault(kvp => kvp.Value == currentStudent.Id);
                    if (!generated.Equals(default(KeyValuePair<int, int>)))
                    {
                        seat.chart.GeneratedAssignments.Remove(generated.Key);
                    }
                    // Also frees the target seat in the generated map, so the manual entry below
                    // is the only occupant.
                    seat.chart.GeneratedAssignments.Remove(seat.seatIndex);
                }

                // The indexer sets or replaces the entry. Example: student 7 in seat 2, clicked on
                // seat 5, ends with seat 2 removed and seat 5 mapped to 7.
                seat.chart.ManualAssignments[seat.seatIndex] = currentStudent.Id;
                SeatingChartManager.SaveCharts();
                NavigationManager.NavigateBackAsync(true);
            }
        }

        private sealed class HeartsSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.heartsConfig, true, true);
            }
        }

        private sealed class NoiseMeterSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.noiseMeterConfig, true, true);
            }
        }

        private sealed class MusicBoxSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.musicBoxConfig, true, true);
            }
        }

        private sealed class TimeLostSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.timeLostConfig, true, true);
            }
        }

        private sealed class ScreenDisplaySettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.screenDisplayConfig, true, true);
            }
        }

        /// <summary>
        /// Option-click classes hold one option string. Their handler reads SelectedSetting, set
        /// earlier by the matching setting click, to choose which property to update.
        /// </summary>
        private sealed class ScreenDisplayOptionClick
        {
            public string option;

            internal void OnOptionClicked(object sender, RoutedEventArgs e)
            {
                // Spaces are stripped so display names such as "Progress Bar" match the cases. A
                // name that matches nothing changes no setting but still navigates back.
                switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                {
                    case "AutoAppear":
                        ScreenDisplaySettings.AutoAppear = option;
                        break;
                    case "Background":
                        ScreenDisplaySettings.Background = option;
                        break;
                    case "Time":
                        ScreenDisplaySettings.Time = option;
                        break;
                    case "Date":
                        ScreenDisplaySettings.Date = option;
                        break;
                    case "Routines":
                        ScreenDisplaySettings.Routines = option;
                        break;
                    case "ProgressBar":
                        ScreenDisplaySettings.ProgressBar = option;
                        break;
                    case "RoutineTimes":
                        ScreenDisplaySettings.RoutineTimes = option;
                        break;
                }
                NavigationManager.NavigateBackAsync(true);
            }
        }

        private sealed class BrainBreakOptionClick
        {
            public string option;

            internal void OnOptionClicked(object sender, RoutedEventArgs e)
            {
                // This handler acts on one setting name only. For any other name it just navigates
                // back.
                if (NavigationManager.SelectedSetting.Replace(" ", "") == "MindfulnessVoice")
                {
                    BrainBreakSettings.MindfulnessVoice = option;
                }
                NavigationManager.NavigateBackAsync(true);
            }
        }

        private sealed class TimerOptionClick
        {
            public string option;

            internal void OnOptionClicked(object sender, RoutedEventArgs e)
            {
                switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                {
                    case "Sound":
                        // The option text with spaces removed must exactly match a SoundOptions
                        // member name. Otherwise Enum.Parse throws and the page does not navigate
                        // back.
                        TimerSettings.Sound = Enum.Parse<TimerSettings.SoundOptions>(option.Replace(" ", ""));
                        // The chosen sound is loaded from BaseDirectory/Sounds/Alerts/<member>.mp3
                        // and then played by the same name, so selecting it also previews it.
                        SoundManager.Instance.PreloadSound(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", "Alerts", TimerSettings.Sound.ToString() + ".mp3"));
                        SoundManager.Instance.PlaySound(TimerSettings.Sound.ToString(), 1f);
                        break;
                    case "Increment":
                        // The option is prefixed with "_" before parsing: "10 Seconds" would
                        // become "_10Seconds". The same prefix is used for AutoReset and
                        // DefaultRange below.
                        TimerSettings.Increment = Enum.Parse<TimerSettings.IncrementOptions>("_" + option.Replace(" ", ""));
                        break;
                    case "StopWatch":
                        TimerSettings.StopWatch = Enum.Parse<TimerSettings.StopWatchOptions>(option.Replace(" ", ""));
                        break;
                    case "VoiceAlerts":
                        TimerSettings.VoiceAlerts = Enum.Parse<TimerSettings.VoiceAlertsOptions>(option.Replace(" ", ""));
                        break;
                    case "VocalCountdown":
                        TimerSettings.VocalCountdown = Enum.Parse<TimerSettings.VocalCountdownOptions>(option.Replace(" ", ""));
                        break;
                }
                NavigationManager.NavigateBackAsync(true);
            }
        }

        private sealed class SticksOptionClick
        {
            public string option;

            internal void OnOptionClicked(object sender, RoutedEventArgs e)
            {
                switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                {
                    case "AutoReset":
                        SticksSettings.AutoReset = Enum.Parse<SticksSettings.AutoResetOptions>("_" + option.Replace(" ", ""));
                        break;
                    case "TrueRandom":
                    // Both setting names fall through to the same property, so either page row
                    // writes TrueRandom.
                    case "JarAlwaysFull":
                        SticksSettings.TrueRandom = Enum.Parse<SticksSettings.TrueRandomOptions>(option.Replace(" ", ""));
                        break;
                    case "Voice":
                        SticksSettings.Voice = Enum.Parse<SticksSettings.VoiceOptions>(option.Replace(" ", ""));
                        break;
                }
                NavigationManager.NavigateBackAsync(true);
            }
        }

        private sealed class CoinOptionClick
        {
            public string option;

            internal void OnOptionClicked(object sender, RoutedEventArgs e)
            {
                switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                {
                    case "DefaultRange":
                        CoinSettings.DefaultRange = Enum.Parse<CoinSettings.DefaultRangeOptions>("_" + option.Replace(" ", ""));
                        break;
                    case "Anticipation":
                        CoinSettings.Anticipation = Enum.Parse<CoinSettings.AnticipationOptions>(option.Replace(" ", ""));
                        break;
                }
                NavigationManager.NavigateBackAsync(true);
            }
        }

        private sealed class HallPassSettingClick
        {
            public (string, string) setting;

            internal void OnSettingClicked(object sender, RoutedEventArgs e)
            {
                NavigationManager.SelectedSetting = setting.Item1;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.hallPassConfig, true, true);
            }
        }

        private sealed class AiOptionClick
        {
            public string option;

            internal void OnOptionClicked(object sender, RoutedEventArgs e)
            {
                switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                {
                    case "GradeLevel":
                        // A switch expression maps the three option texts to enum members, because
                        // their parentheses and slash would remain after stripping spaces. Any
                        // other text throws.
                        AISettings.GradeLevelOptions level = option switch
                        {
                            "Off (Normal)" => AISettings.GradeLevelOptions.OffNormal,
                            "Upper Elementary/Middle School" => AISettings.GradeLevelOptions.UpperElementaryMiddleSchool,
                            "Lower Elementary" => AISettings.GradeLevelOptions.LowerElementary,
                            _ => throw new ArgumentException("Unknown grade-level option: " + option)
                        };
                        AISettings.GradeLevel = level;
                        break;
                    case "SpokenResponse":
                        AISettings.SpokenResponse = Enum.Parse<AISettings.SpokenResponseOptions>(option.Replace(" ", ""));
                        break;
                    // An unrecognised setting name throws before NavigateBackAsync, so the option
                    // page stays open.
                    default:
                        throw new ArgumentException("Unknown AI setting: " + NavigationManager.SelectedSetting);
                }
                NavigationManager.NavigateBackAsync(true);
            }
        }

        private sealed class BellOptionClick
        {
            public string option;

            internal void OnOptionClicked(object sender, RoutedEventArgs e)
            {
                switch (NavigationManager.SelectedSetting.Replace(" ", ""))
                {
                    case "Sound":
                        BellSettings.Sound = Enum.Parse<BellSettings.SoundOptions>(option.Replace(" ", ""));
                        SoundManager.Instance.PreloadSound(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", "Alerts", BellSettings.Sound.ToString() + ".mp3"));
                        SoundManager.Instance.PlaySound(BellSettings.Sound.ToString(), 1f);
                        break;
                    case "Sound2":
                        // The second bell sound uses the same SoundOptions enum and the same
                        // preload-then-play preview as the first.
                        BellSettings.Sound2 = Enum.Parse<BellSettings.SoundOptions>(option.Replace(" ", ""));
                        SoundManager.Instance.PreloadSound(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds", "Alerts", BellSettings.Sound2.ToString() + ".mp3"));
                        SoundManager.Instance.PlaySound(BellSettings.Sound2.ToString(), 1f);
                        break;
                }
                NavigationManager.NavigateBackAsync(true);
            }
        }

        private sealed class NotesOptionClick
        {
            public string option;

            internal void OnOptionClicked(object sender, RoutedEventArgs e)
            {
                // Stores the raw option string whatever SelectedSetting holds, because this
                // handler sets only one notes property.
                NotesSettings.DaileyAlerts = option;
                NavigationManager.NavigateBackAsync(true);
            }
        }

        private sealed partial class TimeSelectorState
        {
            /// <summary>
            /// The hour, minute and AM/PM combo boxes, kept together on one state object.
            /// </summary>
            public ComboBox hourSelector;
            public ComboBox minuteSelector;
            public ComboBox ampmSelector;
        }
    }
}
