/*
 * Fills CustomCellContainer with the cells of several list rooms: wanted and unwanted student
 * pairs, per-student seating zones, layouts, seating charts, the class roster editor and absences.
 * A group list stores the tapped group in RulesContext or UnwantedContextManager and opens a new
 * ListView on the matching picker room. That picker reads the same context, toggles students in
 * the group and calls NavigateBackAsync once the group holds two. Chart rules are saved through
 * SeatingChartManager.SaveCharts and class data through ClassesManager.SaveClasses. A right-press
 * deletes an item and calls PopulateTestCells to rebuild the room, while roster name edits set a
 * pending flag and restart a one-second timer so a burst of typing ends in one cloud save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;

namespace eldaTor;

public partial class ListView : UserControl
{
    /// <summary>
    /// Lists every student of the current class as a picker for RulesContext.CurrentGroup, and
    /// returns without adding cells if no group or class is set. Membership is matched by Id, so a
    /// student object loaded separately still counts as a member.
    /// </summary>
    void PopulateUnwantedSeatingStudents()
    {
        var selectedGroup = RulesContext.CurrentGroup;
        if (selectedGroup == null || RulesContext.CurrentClass == null) return;

        foreach (var currentStudent in RulesContext.CurrentClass.Students)
        {
            var studentCell = StudentListRenderer.CreateStudentCell(currentStudent, "avares://eldaTor/Assets/Images/Icons/volume.png").Cell;
            // Pink marks students already in the group when the room opens, and the tap handler
            // keeps the same color in step afterwards.
            if (selectedGroup.Students.Any(s => s.Id == currentStudent.Id)) studentCell.Background = new SolidColorBrush(Color.Parse("#ffcccb"), 1);
            studentCell.Tapped += (_, _) =>
            {
                // A tap on a member removes it, and a tap on a non-member adds it only while the
                // group has fewer than two, so this handler never lets a group grow past two.
                // Example: with one member, a tap adds the second and enters the lock-and-return
                // branch below; with two members, a tap on a third student matches neither branch
                // and does nothing.
                var removed = selectedGroup.Students.FirstOrDefault(s => s.Id == currentStudent.Id);
                if (removed != null)
                {
                    selectedGroup.Students.Remove(removed);
                    SeatingChartManager.SaveCharts();
                    studentCell.Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 1);
                    studentCell.IsEnabled = true;
                    studentCell.Opacity = 1;
                    // After a removal the group has room again, so every border in the container
                    // is re-enabled, including any disabled when the pair was completed.
                    foreach (var b in CustomCellContainer.Children.OfType<Border>())
                    {
                        b.IsEnabled = true;
                        b.Opacity = 1;
                    }
                }
                else if (selectedGroup.Students.Count < 2)
                {
                    selectedGroup.Students.Add(currentStudent);
                    SeatingChartManager.SaveCharts();
                    studentCell.Background = new SolidColorBrush(Color.Parse("#ffcccb"), 1);
                    // The second member completes the pair: every other border is disabled so no
                    // third student can be tapped, then NavigateBackAsync is called without
                    // awaiting its task.
                    if (selectedGroup.Students.Count >= 2)
                    {
                        foreach (var b in CustomCellContainer.Children.OfType<Border>().Where(b => !ReferenceEquals(b, studentCell)))
                        {
                            b.IsEnabled = false;
                            b.Opacity = 1;
                        }
                        NavigationManager.NavigateBackAsync(true);
                    }
                }
            };
            CustomCellContainer.Children.Add(studentCell);
        }
    }

    /// <summary>
    /// Shows the wanted pairs of the current class within the current chart: an Add Pair cell, one
    /// cell per pair, then a cell for each pair member whose Id has no row in
    /// StudentListRenderer.RowByStudent yet.
    /// </summary>
    void PopulateWantedSeatingGroups()
    {
        var currentChart = RulesContext.CurrentChart;
        var currentClassId = RulesContext.CurrentClassId;
        // GetOrAdd yields this class's wanted list, creating an empty one if none exists.
        var groupsForThisClass = currentChart.WantedPairsByClass
            .GetOrAdd(currentClassId);

        var addPairCell = UiUtils.CreateSameSizeCellForWantedSeating("Add Pair", new SolidColorBrush(Color.Parse("LightGreen")));
        // A new pair starts empty, is saved at once and becomes the current group, then a fresh
        // ListView opens on the wanted-students picker to fill it.
        addPairCell.Click += (_, _) =>
        {
            var newPair = new UnwantedPair("Empty Pair");
            groupsForThisClass.Add(newPair);
            SeatingChartManager.SaveCharts();
            RulesContext.CurrentGroup = newPair;
            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.WantedSeatingStudents);
        };
        CustomCellContainer.Children.Add(addPairCell);

        // The index i is handed to WantedGroupCell.Create while the cell is built, and group is a
        // local of each iteration, so every handler acts on its own pair.
        for (var i = 0; i < groupsForThisClass.Count; i++)
        {
            var group = groupsForThisClass[i];
            var button = WantedGroupCell.Create(i, group);
            button.Click += (_, _) =>
            {
                RulesContext.CurrentGroup = group;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.WantedSeatingStudents);
            };
            button.PointerPressed += (_, e) =>
            {
                // Only a right-button press deletes; any other press returns at once, leaving the
                // button's Click to open the picker.
                if (!e.GetCurrentPoint(button).Properties.IsRightButtonPressed) return;
                RemoveGroup();
                e.Handled = true;
            };
            CustomCellContainer.Children.Add(button);

            void RemoveGroup()
            {
                groupsForThisClass.Remove(group);
                // When the last pair goes, the class entry itself is dropped from
                // WantedPairsByClass, and GetOrAdd creates a fresh empty list the next time this
                // room opens.
                if (groupsForThisClass.Count == 0)
                    currentChart.WantedPairsByClass.Remove(currentClassId);
                SeatingChartManager.SaveCharts();
                // The whole room is rebuilt from the changed data, so the indices passed to the
                // remaining cells are renumbered from zero.
                PopulateTestCells();
            }
        }

        foreach (var group in groupsForThisClass)
            foreach (var student in group.Students.Where(student => !StudentListRenderer.RowByStudent.ContainsKey(student.Id)))
                CreateStudentCell(student, "avares://eldaTor/Assets/Images/Icons/volume.png");

        // Scrolls the surrounding ScrollViewer, if one is found, back to the top so the list
        // starts at Add Pair.
        FindParentScrollViewer(CustomCellContainer)?.ScrollToHome();
    }

    /// <summary>
    /// The same picker as the unwanted-seating one above, for the wanted group held in
    /// RulesContext, with light green marking members and every change saved through
    /// SeatingChartManager.
    /// </summary>
    void PopulateWantedSeatingStudents()
    {
        var selectedGroup = RulesContext.CurrentGroup;
        if (selectedGroup == null || RulesContext.CurrentClass == null) return;

        foreach (var currentStudent in RulesContext.CurrentClass.Students)
        {
            var studentCell = StudentListRenderer.CreateStudentCell(currentStudent, "avares://eldaTor/Assets/Images/Icons/volume.png").Cell;
            if (selectedGroup.Students.Any(s => s.Id == currentStudent.Id)) studentCell.Background = new SolidColorBrush(Colors.LightGreen, 1);
            studentCell.Tapped += (_, _) =>
            {
                var removed = selectedGroup.Students.FirstOrDefault(s => s.Id == currentStudent.Id);
                if (removed != null)
                {
                    selectedGroup.Students.Remove(removed);
                    SeatingChartManager.SaveCharts();
                    studentCell.Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 1);
                    studentCell.IsEnabled = true;
                    studentCell.Opacity = 1;
                    foreach (var b in CustomCellContainer.Children.OfType<Border>())
                    {
                        b.IsEnabled = true;
                        b.Opacity = 1;
                    }
                }
                else if (selectedGroup.Students.Count < 2)
                {
                    // A student is added only while the group holds fewer than two; reaching two
                    // disables the other borders and calls NavigateBackAsync, as in the unwanted
                    // picker.
                    selectedGroup.Students.Add(currentStudent);
                    SeatingChartManager.SaveCharts();
                    studentCell.Background = new SolidColorBrush(Colors.LightGreen, 1);
                    if (selectedGroup.Students.Count >= 2)
                    {
                        foreach (var b in CustomCellContainer.Children.OfType<Border>().Where(b => !ReferenceEquals(b, studentCell)))
                        {
                            b.IsEnabled = false;
                            b.Opacity = 1;
                        }
                        NavigationManager.NavigateBackAsync(true);
                    }
                }
            };
            CustomCellContainer.Children.Add(studentCell);
        }
    }

    /// <summary>
    /// Builds one row per student of the current class: a rule cell, a zero-width divider and eight
    /// zone toggles bound to that student's StudentSeatingRule.
    /// </summary>
    void PopulateLocationRules()
    {
        var classId = RulesContext.CurrentClassId;
        var allRules = RulesContext.CurrentChart.StudentRules;
        // Every student of the class gets a rule (all zones allowed) the first time it is listed.
        foreach (var student in RulesContext.CurrentClass!.Students.Where(s => !allRules.Any(r => r.ClassId == classId && r.Student?.Id == s.Id)).ToList())
            allRules.Add(new StudentSeatingRule { ClassId = classId, Student = student });
        // Allowed zones use the theme's success background and disallowed ones the plain surface
        // color; both brushes are shared by every zone border built below.
        var allowedColor = new SolidColorBrush(Color.Parse(Themes.CurrentTheme.Success.Background), 1);
        var disallowedColor = new SolidColorBrush(Color.Parse(Themes.CurrentTheme.Surface), 1);
        // The order of this list is the on-screen order of each row's eight toggles.
        var zones = new List<RelativePosition>
        {
            RelativePosition.Left,
            RelativePosition.Right,
            RelativePosition.Front,
            RelativePosition.Back,
            RelativePosition.FrontLeft, 
            RelativePosition.FrontRight,
            RelativePosition.BackLeft,
            RelativePosition.BackRight
        };

        // The chart keeps the rules of all its classes; the ClassId filter keeps this class's.
        // Rules whose student is no longer in the class are skipped.
        foreach (var rule in allRules.Where(r => r.ClassId == classId).ToList())
        {
            var currentStudent = RulesContext.CurrentClass?.Students.FirstOrDefault(s => s.Id == rule.Student?.Id);
            if (currentStudent == null)
                continue;
            // At most three of the rule's unwanted pairs are passed to the rule cell, so any
            // further ones are not shown there.
            CreateLocationRuleCell(rule, rule.UnwantedPairs.Take(3));
            // The divider has width 0 and a NaN height, which lets Avalonia size its height
            // automatically.
            CustomCellContainer.Children.Add(new Border { 
                Width = 0, Height = double.NaN, 
                Background = new SolidColorBrush(Color.Parse(Themes.CurrentTheme.Divider), 1) 
            });
            foreach (var zone in zones)
                CustomCellContainer.Children.Add(CreateZoneBorder(rule, zone));
        }

        // Posted to the UI dispatcher so the scroll runs after this method has returned and the
        // added rows can be laid out.
        Dispatcher.UIThread.Post(() => FindParentScrollViewer(CustomCellContainer)?.ScrollToHome());
        return;

        // Builds a 40-by-40 circle, corner radius 20, labeled with the first letter of the zone
        // name. Front, FrontLeft and FrontRight therefore all read F, and Back, BackLeft and
        // BackRight all read B, so only their place in the row tells them apart.
        Border CreateZoneBorder(StudentSeatingRule rule, RelativePosition zone)
        {
            var border = new Border
            {
                Width = 40, Height = 40, Margin = new Thickness(5, 0),
                CornerRadius = new CornerRadius(20),
                Child = new TextBlock { Text = zone.ToString().First().ToString(), FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            border.PointerPressed += (_, _) =>
            {
                // Toggles the zone in the rule, but a zone is removed only while another stays
                // allowed, so a rule with at least one allowed zone keeps at least one. Example:
                // with AllowedZones {Left}, tapping Left leaves it unchanged; with {Left, Back},
                // it leaves {Back}.
                if (rule.AllowedZones.Contains(zone))
                {
                    if (rule.AllowedZones.Count > 1)
                        rule.AllowedZones.Remove(zone);
                }
                else
                {
                    rule.AllowedZones.Add(zone);
                }
                // The color is reread from the rule, so a refused removal keeps the allowed color,
                // and the chart is saved after every press.
                UpdateBackground();
                SeatingChartManager.SaveCharts();
            };
            // Sets the starting color before the border is returned.
            UpdateBackground();
            return border;

            void UpdateBackground()
            {
                border.Background = rule.AllowedZones.Contains(zone) ? allowedColor : disallowedColor;
            }
        }
    }

    /// <summary>
    /// Lists the unwanted groups kept on UnwantedContextManager.CurrentClass, plus an Add Group
    /// cell. CurrentClass must be set before this runs, since it is used without a null check.
    /// </summary>
    void PopulateUnwantedGroups()
    {
        var selectedClass = UnwantedContextManager.CurrentClass;
        var addPairCell = UiUtils.CreateSameSizeCellForWantedSeating("Add Group", new SolidColorBrush(Color.Parse("LightGreen")));
        // The new group is appended to the class, becomes the current group, and a fresh ListView
        // opens on the unwanted-student picker to fill it.
        addPairCell.Click += (_, _) =>
        {
            var group = new UnwantedPair("Empty Group");
            selectedClass.UnwantedPairs.Add(group);
            UnwantedContextManager.CurrentGroup = group;
            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.UnwantedStudentList);
        };
        CustomCellContainer.Children.Add(addPairCell);
        // Each cell gets its index for display and captures its own group, as in the wanted-pair
        // list.
        for (var i = 0; i < selectedClass.UnwantedPairs.Count; i++)
        {
            var group = selectedClass.UnwantedPairs[i];
            var button = UnwantedGroupCell.Create(i, group);
            button.Click += (_, _) =>
            {
                UnwantedContextManager.CurrentGroup = group;
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.UnwantedStudentList);
            };
            button.PointerPressed += (_, e) =>
            {
                // A right-press deletes the group and marks the event handled; other buttons fall
                // through to Click.
                if (!e.GetCurrentPoint(button).Properties.IsRightButtonPressed) return;
                RemoveGroup();
                e.Handled = true;
            };
            CustomCellContainer.Children.Add(button);

            void RemoveGroup()
            {
                // Removing a group saves the classes and rebuilds the list.
                selectedClass.UnwantedPairs.Remove(group);
                ClassesManager.SaveClasses(pushToCloud: true);
                PopulateTestCells();
            }
        }
    }

    /// <summary>
    /// Student picker for UnwantedContextManager.CurrentGroup within
    /// UnwantedContextManager.CurrentClass. It is built like the seating pickers, but marks members
    /// with #CBC3E3 and calls ClassesManager.SaveClasses(pushToCloud: true) on every change.
    /// </summary>
    void PopulateUnwantedStudentList()
    {
        var selectedGroup = UnwantedContextManager.CurrentGroup;
        if (selectedGroup == null || UnwantedContextManager.CurrentClass == null) return;

        foreach (var currentStudent in UnwantedContextManager.CurrentClass.Students)
        {
            var studentCell = StudentListRenderer.CreateStudentCell(currentStudent, "avares://eldaTor/Assets/Images/Icons/volume.png").Cell;
            if (selectedGroup.Students.Any(s => s.Id == currentStudent.Id)) studentCell.Background = new SolidColorBrush(Color.Parse("#CBC3E3"), 1);
            studentCell.Tapped += (_, _) =>
            {
                // Membership is looked up by Id. A tap on a non-member while the group already
                // holds two falls through both branches and does nothing.
                var removed = selectedGroup.Students.FirstOrDefault(s => s.Id == currentStudent.Id);
                if (removed != null)
                {
                    selectedGroup.Students.Remove(removed);
                    ClassesManager.SaveClasses(pushToCloud: true);
                    studentCell.Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 1);
                    studentCell.IsEnabled = true;
                    studentCell.Opacity = 1;
                    foreach (var b in CustomCellContainer.Children.OfType<Border>())
                    {
                        b.IsEnabled = true;
                        b.Opacity = 1;
                    }
                }
                else if (selectedGroup.Students.Count < 2)
                {
                    selectedGroup.Students.Add(currentStudent);
                    ClassesManager.SaveClasses(pushToCloud: true);
                    studentCell.Background = new SolidColorBrush(Color.Parse("#CBC3E3"), 1);
                    if (selectedGroup.Students.Count >= 2)
                    {
                        foreach (var b in CustomCellContainer.Children.OfType<Border>().Where(b => !ReferenceEquals(b, studentCell)))
                        {
                            b.IsEnabled = false;
                            b.Opacity = 1;
                        }
                        NavigationManager.NavigateBackAsync(true);
                    }
                }
            };
            CustomCellContainer.Children.Add(studentCell);
        }
    }

    /// <summary>
    /// Called by every remove handler in this file after the data changes. The task from
    /// LoadListAsync is discarded, so this returns before the list is reloaded and any exception
    /// from that task is not observed here.
    /// </summary>
    private void PopulateTestCells(bool isInit = true)
    {
        // Callers use this to refresh whatever room is shown, and LoadListAsync builds every room.
        // The class list below is the older form of the Classes room and is no longer reached.
        _ = LoadListAsync();
        return;

        if (ClassesManager.ClassesList is not { } received)
        {
            CustomCellContainer.Children.Add(CreateSimpleCell("No connection"));
            return;
        }

        var addButton = new Border
        {
            Width = 0, Height = double.NaN,
            Margin = new Thickness(0, 0),
            Child = new Button
            {
                Content = new Image
                {
                    Source = new SvgImage
                        { Source = SvgSource.Load("avares://eldaTor/Assets/Images/create.svg", null) },
                    Width = 70, Height = 70
                },
                Width = double.NaN, Height = double.NaN, Margin = new Thickness(0), Padding = new Thickness(0)
            }
        };
        addButton.Margin = new Thickness(6, 5);
        ((Avalonia.Controls.Button)addButton.Child).Click += (_, _) =>
        {
            SubscriptionManager.RequestClassCreation(Add);
        };

        CustomCellContainer.Children.Add(addButton);
        foreach (var createdClass in received)
        {
            var styles = StudentListRenderer.CreateClassCellStyles();
            var theme = Themes.CurrentTheme;
            var toggle = new Border
            {
                Child = new TextBlock { Text = createdClass.ClassName, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5) },
                Width = double.NaN, Height = double.NaN,
                Background = new SolidColorBrush(Color.Parse(theme.Surface), 1),
                Margin = new Thickness(6, 5), CornerRadius = styles.CornerRadius,
                BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(Color.Parse(theme.Divider), 1)
            };

            toggle.PointerPressed += (_, e) =>
            {
                // The press is marked handled at once. The release is a separate event, so the
                // release handler below still runs, and the right-button handler registered later
                // still runs because it takes handled events too.
                e.Handled = true;
                if (ReferenceEquals(toggle, _currentlySelectedToggleBorder)) return;
                if (_currentlySelectedToggleBorder != null)
                {
                    _currentlySelectedToggleBorder.Background = new SolidColorBrush(Color.Parse("#E8E8E8"), 1);
                    if (_currentlySelectedToggleBorder.Child is TextBlock oldTb)
                        oldTb.Foreground = new SolidColorBrush(Color.Parse("#808080"), 1);
                }

                toggle.Background = new SolidColorBrush(Color.Parse("#a2caa9"), 1);
                if (toggle.Child is TextBlock tb) tb.Foreground = Brushes.Black;

                _currentlySelectedToggleBorder = toggle;
                try { ClassesManager.SelectClass(createdClass.Id); } 
                catch (Exception exception)
                {
                    Console.WriteLine($"[Error] Failed to select class: {exception.Message}"); return;
                }
                SticksSettings.ResetSticks();

                if (!RoutinesManager.HasAutoSwitchRoutines) return;
                RoutinesManager.AutoSwitchPausedUntil = DateTime.Now.AddHours(1);
                DesktopOnlyMessage.ShowPlatformMessage(
                    "You have one or more routines that automatically switch classes. Auto-switching will be disabled for 1 hour.");
            };

            // This opens the editor unless the release was already handled or ends a right-click,
            // which belongs to the delete confirmation.
            toggle.PointerReleased += (_, e) =>
            {
                if (e.Handled || e.InitialPressMouseButton == MouseButton.Right) return;
                e.Handled = true;
                ClassesManager.OpenClassForEditing(createdClass.Id);
                NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.Students);
            };

            toggle.AddHandler(PointerPressedEvent, (_, e) =>
            {
                if (!e.GetCurrentPoint(toggle).Properties.IsRightButtonPressed) return;
                ShowDeleteConfirmation();
                e.Handled = true;
            }, handledEventsToo: true);

            CustomCellContainer.Children.Add(toggle);

            async void ShowDeleteConfirmation()
            {
                bool shouldDelete = await DesktopOnlyMessage.ShowDeleteConfirmationAsync("Delete Class?",
                        "Are you sure you would like to delete this class? All behavior and Hall Pass data associated with this class will be lost.",
                        "Delete", "Cancel");
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!shouldDelete)
                        PopulateTestCells();
                    else
                    {
                        ClassesManager.RemoveClass(createdClass);
                        PopulateTestCells();
                    }
                });
            }
        }
        FindParentScrollViewer(this)?.ScrollToHome();
        SticksSettings.ResetSticks();
        return;

        void Add()
        {
            ClassesManager.AddClass($"Class {ClassesManager.ClassesList.Count + 1}");
            _ = ClassesManager.LoadClassesAsync();
            PopulateTestCells(false);
        }
    }

    /// <summary>
    /// Lists layouts behind a Create Layout cell. Pressing that cell adds an "Empty Layout", takes
    /// the last entry of LayoutsList as that layout and opens it in LayoutEditorView.
    /// </summary>
    void PopulateLayouts()
    {
        var createLayout = LayoutEditorGridUi.CreateGroup("Create Layout...", new SolidColorBrush(Color.Parse("LightGreen")));
        createLayout.PointerPressed += (@this, _) =>
        {
            LayoutsManager.AddLayout("Empty Layout");
            var layout = LayoutsManager.LayoutsList[^1];
            NavigationManager.NavigateViews(new LayoutEditorView(layout), NavigationManager.CurrentRoomBank.Layouts);
        };
        CustomCellContainer.Children.Add(createLayout);
        foreach (var createdLayout in LayoutsManager.LayoutsList)
        {
            var layout = new Button
            {
                Content = new TextBlock { Text = createdLayout.Name, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                Width = double.NaN, Height = 75,
                Background = new SolidColorBrush(Color.Parse(Themes.CurrentTheme.Surface), 1),
                Margin = new Thickness(6, 5),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(Color.Parse(Themes.CurrentTheme.Divider), 1)
            };
            // A right-press removes the layout through LayoutsManager and rebuilds the room, while
            // a normal click opens this layout's editor.
            layout.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(layout).Properties.IsRightButtonPressed) return;
                RemoveLayout();
                e.Handled = true;
            };
            layout.Click += (_, _) => NavigationManager.NavigateViews(new LayoutEditorView(createdLayout), NavigationManager.CurrentRoomBank.Layouts);
            CustomCellContainer.Children.Add(layout);

            void RemoveLayout()
            {
                LayoutsManager.RemoveLayout(createdLayout);
                PopulateTestCells();
            }
        }
    }

    /// <summary>
    /// Lists every seating chart as a button, with no create cell. A click opens
    /// SeatingChartEditorView for that chart, and a right-press removes it and rebuilds.
    /// </summary>
    void PopulateSeatingCharts()
    {
        foreach (var chart in SeatingChartManager.ChartsList)
        {
            var chartCell = new Button
            {
                Content = new TextBlock { Text = chart.Name, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                Width = double.NaN, Height = 75,
                Background = new SolidColorBrush(Color.Parse(Themes.CurrentTheme.Surface), 1),
                Margin = new Thickness(6, 5),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(Color.Parse(Themes.CurrentTheme.Divider), 1)
            };
            chartCell.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(chartCell).Properties.IsRightButtonPressed) return;
                RemoveChart();
                e.Handled = true;
            };
            chartCell.Click += (_, _) => NavigationManager.NavigateViews(new SeatingChartEditorView(chart), NavigationManager.CurrentRoomBank.SeatingChartsEditor);
            CustomCellContainer.Children.Add(chartCell);

            void RemoveChart()
            {
                SeatingChartManager.RemoveChart(chart);
                PopulateTestCells();
            }
        }
    }

    /// <summary>
    /// Debounce timer for cloud saves of roster edits. QueueCloudSave restarts it, and each Tick
    /// runs FlushPendingCloudSave, which stops it, so it fires once per start.
    /// </summary>
    private readonly DispatcherTimer _cloudSaveTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Adds the Add Student cell to the roster editor of RulesContext.CurrentClass and connects the
    /// debounce timer's Tick to FlushPendingCloudSave.
    /// </summary>
    void PopulateEditRoomCells()
    {
        var addStudentCell = StudentListRenderer.CreateGroup("Add Student...", new SolidColorBrush(Color.Parse(Themes.CurrentTheme.Success.Background)));
        addStudentCell.PointerPressed += (_, _) =>
        {
            // The classes are saved before the new student is added.
            ClassesManager.SaveClasses();
            
            if(RulesContext.CurrentClass == null) return;
            // The student is appended with empty names and then read back as the last entry of
            // Students.
            RulesContext.CurrentClass.AddStudent("", "");
            var lastStudent = RulesContext.CurrentClass.Students[^1];
            // Posted at Render priority, so adding the cell, scrolling to the end and resetting
            // the sticks happen after the press handler has finished.
            Dispatcher.UIThread.Post(() =>
            {
                CustomCellContainer.Children.Add(CreateStudentCell(lastStudent,
                    "avares://eldaTor/Assets/Images/Icons/volume.png"));
                ScrollViewer.ScrollToEnd();
                SticksSettings.ResetSticks();
            }, DispatcherPriority.Render);
        };
        CustomCellContainer.Children.Add(addStudentCell);
        _cloudSaveTimer.Tick += (_, _) => FlushPendingCloudSave();
    }

    /// <summary>
    /// Set when a roster edit is waiting for the debounced cloud save. It is cleared when that save
    /// runs or when a delete cancels it.
    /// </summary>
    private bool _pendingCloudSave;

    /// <summary>
    /// Runs the queued cloud save at once if one is pending. HandleStudentSubmitted also calls it
    /// directly, so a typed name is saved before Enter adds the next student.
    /// </summary>
    private void FlushPendingCloudSave()
    {
        _cloudSaveTimer.Stop();
        if (!_pendingCloudSave)
            return;

        // The flag is cleared before saving, so a later Tick or flush with no new edit does
        // nothing.
        _pendingCloudSave = false;
        ClassesManager.SaveClasses(pushToCloud: true);
    }

    /// <summary>
    /// Each call restarts the one-second wait, so a save happens only after a pause in edits.
    /// Example: edits at 0, 0.4 and 0.9 seconds give one save near 1.9 seconds.
    /// </summary>
    private void QueueCloudSave()
    {
        _pendingCloudSave = true;
        _cloudSaveTimer.Stop();
        _cloudSaveTimer.Start();
    }

    /// <summary>
    /// Deletes the student through ClassesManager and removes its cell from whichever panel holds
    /// it, falling back to CustomCellContainer. A student with no ParentClass is left alone.
    /// </summary>
    private void RemoveInMemoryStudent(CreatedStudent student, Border studentBorder)
    {
        var ownerClass = student.ParentClass;
        if (ownerClass == null) return;

        // Cancel any debounced cloud writes and prevent a stale student snapshot
        // from being written back after the delete completes.
        _cloudSaveTimer.Stop();
        _pendingCloudSave = false;
        ClassesManager.RemoveStudent(ownerClass, student.Id);
        var panel = studentBorder.Parent as Panel ?? CustomCellContainer;
        panel.Children.Remove(studentBorder);
        SticksSettings.ResetSticks();
    }

    /// <summary>
    /// Takes the edited text box, looks the student up again in its parent class by Id, and returns
    /// if it is no longer there.
    /// </summary>
    private void HandleStudentNameChanged(CreatedStudent student, TextBox firstTextBoxControl)
    {
        var ownerClass = student.ParentClass;
        var current = ownerClass?.Students.FirstOrDefault(s => s.Id == student.Id);
        if (current == null) return;

        var name = firstTextBoxControl.Text ?? string.Empty;
        // An unchanged name is ignored, so text events that leave the name as it was queue no
        // save.
        if (current.Name == name)
            return;

        current.Name = name;
        ownerClass!.MarkModified(false);
        QueueCloudSave();
    }

    /// <summary>
    /// On Enter, this saves pending edits, appends an empty student to the same class and inserts
    /// its cell right after the submitted one. Example: a submitted cell at index 3 puts the new
    /// one at 4; a cell not found gives index -1 and the new one goes at the end.
    /// </summary>
    private void HandleStudentSubmitted(CreatedStudent student, Border studentBorder, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the Enter press is not processed further by the text box or its
        // parents.
        e.Handled = true;
        FlushPendingCloudSave();

        var ownerClass = student.ParentClass;
        if (ownerClass == null) return;

        ownerClass.AddStudent("", "");
        var lastStudent = ownerClass.Students[^1];
        var newCell = CreateStudentCell(lastStudent, "avares://eldaTor/Assets/Images/Icons/volume.png");

        var studentPanel = studentBorder.Parent as Panel ?? CustomCellContainer;
        var studentIndex = studentPanel.Children.IndexOf(studentBorder);
        var insertIndex = studentIndex >= 0 ? studentIndex + 1 : studentPanel.Children.Count;
        studentPanel.Children.Insert(insertIndex, newCell);

        // Posted at Background priority, below layout and render, so the new cell has been laid
        // out and its TextBox is in the visual tree before it gets focus and select-all.
        Dispatcher.UIThread.Post(() =>
        {
            ScrollViewer.ScrollToEnd();
            var newTextBox = newCell.GetVisualDescendants()
                .OfType<TextBox>()
                .FirstOrDefault();
            if (newTextBox != null)
            {
                newTextBox.Focus();
                newTextBox.SelectAll();
            }
            SticksSettings.ResetSticks();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Shows the selected class's students for marking absence, headed by a Clear Absences cell.
    /// Absence is kept in ClassesManager.AbsentStudents, not on the students.
    /// </summary>
    void PopulateAbsencesStudentList()
    {
        // Clear Absences
        var clearAbsencesCell = StudentListRenderer.CreateGroup("Clear Absences", new SolidColorBrush(Color.Parse(Themes.CurrentTheme.Error.Background)));
        clearAbsencesCell.Tapped += (_, _) =>
        {
            ClassesManager.AbsentStudents.Clear();
            // reset colors for all student boxes
            foreach (var child in CustomCellContainer.Children)
            {
                // Resets every border in the container to white except the Clear Absences cell
                // itself; children that are not borders are left as they are.
                if (child is not Border border || ReferenceEquals(border, clearAbsencesCell)) continue;
                border.Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 1);
            }
        };
        CustomCellContainer.Children.Add(clearAbsencesCell);
        // The selected class must be non-null here; the null-forgiving operator means a null class
        // throws.
        foreach (var student in ClassesManager.GetSelectedClass()!.Students)
        {
            var studentCell = StudentListRenderer.CreateStudentCell(student, "avares://eldaTor/Assets/Images/Icons/volume.png").Cell;
            // Students already absent when the room opens start with the red-tinted background,
            // matched by Id.
            if (ClassesManager.AbsentStudents.Any(a => a.Id == student.Id))
                studentCell.Background = new SolidColorBrush(Color.Parse("#ff8a82"), 1);
            // Each tap toggles the student in AbsentStudents, sets the background to match and
            // resets the sticks; nothing is saved here.
            studentCell.Tapped += (_, _) =>
            {
                // toggle presence
                if (ClassesManager.AbsentStudents.Contains(student))
                {
                    ClassesManager.AbsentStudents.Remove(student);
                    studentCell.Background = new SolidColorBrush(Color.Parse("#FFFFFF"), 1);
                }
                else
                {
                    ClassesManager.AbsentStudents.Add(student);
                    studentCell.Background = new SolidColorBrush(Color.Parse("#ff8a82"), 1);
                }
                SticksSettings.ResetSticks();
            };
            CustomCellContainer.Children.Add(studentCell);
        }

        // Scrolls the ScrollViewer found from this control back to the top.
        FindParentScrollViewer(this)?.ScrollToHome();
    }
}
