/*
 * Builds the entire visual tree of the behavior and hall pass data view in code: shared toggle
 * styles, a layered background, the student and class selectors, date-range, behavior-type and
 * hall-pass toggle rows, a totals card, a hall pass log list and a back button. PopulateLayout
 * drives the construction and relies on small static helpers for toggles, headers, brushes,
 * bitmaps and resource fonts. Every control that needs to be found later goes through the local
 * Named function, which registers it in a single NameScope. That scope is attached to the view and
 * completed only after all registrations are done. Selection, click and date events are wired to
 * instance handlers on the view, so the markup-free tree is live as soon as construction finishes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor;

public partial class BehaviorHallPassDataView : UserControl
{
    /// <summary>
    /// Key of the heavier font in application resources, read through FindStaticResource and
    /// ResourceFont; if the key is absent, the default font family is used instead.
    /// </summary>
    private const string SemiBoldFontKey = "FredokaFontSemiBold";
    private const string RegularFontKey = "FredokaFontRegular";
    /// <summary>
    /// Style class that ties the three toggle styles below to every toggle made by
    /// CreateDataToggle; renaming it in one place only would leave the toggles unstyled.
    /// </summary>
    private const string DataToggleClass = "dataToggle";

    /// <summary>
    /// Assigns view.Content and view.Styles and registers names on view, so it works on one freshly
    /// created view whose own names are not yet set.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, BehaviorHallPassDataView view)
    {
        // Collects every control passed through Named; it is attached to the view only at the end,
        // once the whole tree exists.
        var nameScope = new NameScope();

        // Sets the control's Name and registers it under the same string, then returns the control
        // so creation, naming and adding can happen in one expression; each name used here must be
        // unique within this scope.
        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        // Shared look of the range, behavior and hall pass toggles.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class(DataToggleClass))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFEDEDED)),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFF000000)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFFD8D8D8)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(13)),
                new Setter(Layoutable.HeightProperty, 44d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(5, 3)),
                new Setter(Layoutable.MarginProperty, new Thickness(3)),
                new Setter(TemplatedControl.FontFamilyProperty, FindStaticResource(SemiBoldFontKey)),
                new Setter(TemplatedControl.FontSizeProperty, 15d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // Added after the base style so its background wins while the pointer is over an unchecked
        // toggle.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class(DataToggleClass).Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFE3E3E3)),
            }
        });
        // Added last, so when a toggle is both checked and hovered this background overrides the
        // hover one, and the thicker 2-pixel border replaces the base 1-pixel border.
        view.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class(DataToggleClass).Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFDDEED9)),
                new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF8EB987)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
            }
        });

        // ClipToBounds keeps the UniformToFill background and the scaled top image from drawing
        // outside the view.
        var rootGrid = new Grid { ClipToBounds = true };
        view.Content = rootGrid;

        // UniformToFill keeps the texture's aspect ratio and crops whatever overflows, so the
        // whole area is covered at any window size.
        rootGrid.Children.Add(new Image
        {
            Source = LoadBitmap("avares://eldaTor/Assets/Images/newUI/white_texture_background.png"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Stretch = Stretch.UniformToFill,
            ZIndex = 0
        });

        // Shares ZIndex 0 with the image but is added after it, so it draws on top; the alpha byte
        // 0x77 makes it a translucent white wash over the texture.
        rootGrid.Children.Add(new Border
        {
            Background = Solid(0x77FFFFFF),
            ZIndex = 0
        });

        // ZIndex 1 lifts the content above both background layers; LastChildFill lets contentGrid
        // take all the height left under the top image.
        var outerDock = new DockPanel { LastChildFill = true, ZIndex = 1 };
        rootGrid.Children.Add(outerDock);

        // RenderTransform scaling does not change layout size, so the 1.2 scale together with the
        // negative margins makes the image overlap its neighbours instead of pushing them down.
        var topImage = Named(new Image
        {
            Source = LoadBitmap("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, -5, 0, -10),
            RenderTransform = new ScaleTransform { ScaleX = 1.2, ScaleY = 1.2 }
        }, "TopImage");
        DockPanel.SetDock(topImage, Dock.Top);
        outerDock.Children.Add(topImage);

        // Margins inset the content from the window edges, the top one smaller because the border
        // image already sits above.
        var contentGrid = new Grid
        {
            Margin = new Thickness(20, 12, 20, 20),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        outerDock.Children.Add(contentGrid);

        // The filters panel is docked to the top and the hall pass log container is added last, so
        // the log list fills whatever height the filters leave.
        var contentDock = new DockPanel { LastChildFill = true };
        contentGrid.Children.Add(contentDock);

        var filtersPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 7
        };
        DockPanel.SetDock(filtersPanel, Dock.Top);
        contentDock.Children.Add(filtersPanel);

        // Hidden at start and registered by name, so it takes no space until something looks it up
        // and shows it.
        filtersPanel.Children.Add(Named(new TextBlock
        {
            Text = "Behavior Data",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 31,
            IsVisible = false,
            Foreground = Solid(0xFF000000),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 3)
        }, "PageTitle"));

        // Student / class selection card.
        var selectorBorder = new Border
        {
            Background = Solid(0xFFF5F5F5),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16, 11),
            BorderBrush = Solid(0xFFE5E5E5),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 3 12 0 #18000000")
        };
        filtersPanel.Children.Add(selectorBorder);

        // Two equal columns: the student panel sits in column 0 while the class panel spans both,
        // so both occupy the same cells.
        var selectorGrid = new Grid
        {
            ColumnSpacing = 16,
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        selectorBorder.Child = selectorGrid;

        // Hidden at start; a hidden StackPanel takes no layout space, which leaves the class
        // selector alone and centred.
        var studentSelectorPanel = Named(new StackPanel { Spacing = 3, IsVisible = false }, "StudentSelectorPanel");
        Grid.SetColumn(studentSelectorPanel, 0);
        selectorGrid.Children.Add(studentSelectorPanel);

        studentSelectorPanel.Children.Add(new TextBlock
        {
            Text = "Student",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 20,
            Foreground = Solid(0xFF000000)
        });

        var studentComboBox = Named(new ComboBox
        {
            Height = 46,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontFamily = ResourceFont(RegularFontKey),
            FontSize = 20
        }, "StudentComboBox");
        studentComboBox.SelectionChanged += view.OnStudentSelectionChanged;
        studentSelectorPanel.Children.Add(studentComboBox);

        // Fixed width 340 with centre alignment keeps the class selector narrow and in the middle
        // of the two-column span.
        var classSelectorPanel = Named(new StackPanel
        {
            Width = 340,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 3
        }, "ClassSelectorPanel");
        Grid.SetColumn(classSelectorPanel, 0);
        Grid.SetColumnSpan(classSelectorPanel, 2);
        selectorGrid.Children.Add(classSelectorPanel);

        classSelectorPanel.Children.Add(new TextBlock
        {
            Text = "Class",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 20,
            Foreground = Solid(0xFF000000)
        });

        var classComboBox = Named(new ComboBox
        {
            Height = 46,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontFamily = ResourceFont(RegularFontKey),
            FontSize = 20
        }, "ClassComboBox");
        classComboBox.SelectionChanged += view.OnClassSelectionChanged;
        classSelectorPanel.Children.Add(classComboBox);

        // Date range.
        filtersPanel.Children.Add(new TextBlock
        {
            Text = "Date Range",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 18,
            Foreground = Solid(0xFF000000),
            Margin = new Thickness(4, 0, 0, -4)
        });

        // Six equal columns, one per range toggle below; the column index passed to each
        // CreateDataToggle call must match its slot here.
        var rangeToggleGrid = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*")
        }, "RangeToggleGrid");
        filtersPanel.Children.Add(rangeToggleGrid);

        // The label is what the user sees and the Tag string is the value the shared click handler
        // can read. Only Today starts checked, and these ToggleButtons are independent, so nothing
        // built here unchecks one when another is checked.
        rangeToggleGrid.Children.Add(Named(CreateDataToggle("Lookup", "Lookup", 0, view.OnRangeToggleClick), "LookupToggle"));
        rangeToggleGrid.Children.Add(Named(CreateDataToggle("Today", "Today", 1, view.OnRangeToggleClick, true), "TodayToggle"));
        rangeToggleGrid.Children.Add(Named(CreateDataToggle("Yesterday", "Yesterday", 2, view.OnRangeToggleClick), "YesterdayToggle"));
        rangeToggleGrid.Children.Add(Named(CreateDataToggle("7 Days", "Last7Days", 3, view.OnRangeToggleClick), "SevenDaysToggle"));
        rangeToggleGrid.Children.Add(Named(CreateDataToggle("30 Days", "Last30Days", 4, view.OnRangeToggleClick), "ThirtyDaysToggle"));
        rangeToggleGrid.Children.Add(Named(CreateDataToggle("All Time", "AllTime", 5, view.OnRangeToggleClick), "AllTimeToggle"));

        // The date picker's card is hidden at start, so the filter stack shows no gap until the
        // card is made visible.
        var lookupDatePanel = Named(new Border
        {
            Background = Solid(0xFFF5F5F5),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 8),
            BorderBrush = Solid(0xFFE5E5E5),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsVisible = false
        }, "LookupDatePanel");
        filtersPanel.Children.Add(lookupDatePanel);

        var lookupDatePicker = Named(new DatePicker
        {
            Height = 46,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontFamily = ResourceFont(RegularFontKey),
            FontSize = 26,
            VerticalAlignment = VerticalAlignment.Center
        }, "LookupDatePicker");
        // The picker raises its own change event, separate from the range toggles' click handler.
        lookupDatePicker.SelectedDateChanged += view.OnLookupDateChanged;
        lookupDatePanel.Child = lookupDatePicker;

        // Data type selection.
        filtersPanel.Children.Add(Named(new TextBlock
        {
            Text = "Behavior Type",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 18,
            Foreground = Solid(0xFF000000),
            Margin = new Thickness(4, 0, 0, -4)
        }, "DataTypeTitle"));

        // Five equal columns for the five behavior toggles; Stars is the only one checked at
        // start.
        var behaviorToggleGrid = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*")
        }, "BehaviorToggleGrid");
        filtersPanel.Children.Add(behaviorToggleGrid);

        behaviorToggleGrid.Children.Add(Named(CreateDataToggle("Stars", "GoodTallies", 0, view.OnBehaviorToggleClick, true), "GoodTalliesToggle"));
        behaviorToggleGrid.Children.Add(Named(CreateDataToggle("X", "BadTallies", 1, view.OnBehaviorToggleClick), "BadTalliesToggle"));
        behaviorToggleGrid.Children.Add(Named(CreateDataToggle("Time Lost", "TimeLost", 2, view.OnBehaviorToggleClick), "TimeLostToggle"));
        behaviorToggleGrid.Children.Add(Named(CreateDataToggle("Noise Meter", "NoiseMeter", 3, view.OnBehaviorToggleClick), "NoiseMeterToggle"));
        behaviorToggleGrid.Children.Add(Named(CreateDataToggle("Hearts", "Hearts", 4, view.OnBehaviorToggleClick), "HeartsToggle"));

        // Hidden at start and placed right after the behavior grid in the same stack, so showing
        // one grid and hiding the other swaps them without leaving empty space.
        var hallPassToggleGrid = Named(new Grid
        {
            IsVisible = false,
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*")
        }, "HallPassToggleGrid");
        filtersPanel.Children.Add(hallPassToggleGrid);

        // "All" carries the tag Combined and starts checked; the other three tags match their
        // labels.
        hallPassToggleGrid.Children.Add(Named(CreateDataToggle("All", "Combined", 0, view.OnHallPassToggleClick, true), "CombinedToggle"));
        hallPassToggleGrid.Children.Add(Named(CreateDataToggle("Bathroom", "Bathroom", 1, view.OnHallPassToggleClick), "BathroomToggle"));
        hallPassToggleGrid.Children.Add(Named(CreateDataToggle("Water", "Water", 2, view.OnHallPassToggleClick), "WaterToggle"));
        hallPassToggleGrid.Children.Add(Named(CreateDataToggle("Other", "Other", 3, view.OnHallPassToggleClick), "OtherToggle"));

        // Totals card.
        var totalsContainer = Named(new Border
        {
            Background = Solid(0xFFFFFFFF),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(15, 8),
            MinHeight = 110,
            BorderBrush = Solid(0xFFE4E4E4),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 4 14 0 #1C000000"),
            Margin = new Thickness(0, 0, 0, 3)
        }, "TotalsContainer");
        filtersPanel.Children.Add(totalsContainer);

        // A single-cell grid: the behavior and hall pass result panels are both placed in it and
        // overlap, with the hall pass panel hidden at start.
        var totalsGrid = new Grid();
        totalsContainer.Child = totalsGrid;

        var behaviorResultPanel = Named(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 0
        }, "BehaviorResultPanel");
        totalsGrid.Children.Add(behaviorResultPanel);

        // Starts as Stars to match the initially checked behavior toggle; the label is registered
        // by name so it can be changed later.
        behaviorResultPanel.Children.Add(Named(new TextBlock
        {
            Text = "Stars",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 20,
            Foreground = Solid(0xFF000000),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        }, "BehaviorMetricLabel"));

        behaviorResultPanel.Children.Add(new TextBlock
        {
            Text = "Total Amount",
            FontFamily = ResourceFont(RegularFontKey),
            FontSize = 15,
            Foreground = Solid(0xFF666666),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        // Initial total of 0 until data is loaded into it by name.
        behaviorResultPanel.Children.Add(Named(new TextBlock
        {
            Text = "0",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 40,
            Foreground = Solid(0xFF000000),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        }, "BehaviorTotalValue"));

        // Columns "*,1,*" split the width into two equal halves around a 1-pixel column for the
        // divider; row 0 holds the title and row 1 the two figures.
        var hallPassResultPanel = Named(new Grid
        {
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,1,*")
        }, "HallPassResultPanel");
        totalsGrid.Children.Add(hallPassResultPanel);

        var hallPassResultTitle = Named(new TextBlock
        {
            Text = "Bathroom",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 19,
            Foreground = Solid(0xFF000000),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 3)
        }, "HallPassResultTitle");
        Grid.SetRow(hallPassResultTitle, 0);
        Grid.SetColumn(hallPassResultTitle, 0);
        // Spanning all three columns centres the title over both halves rather than over the
        // amount alone.
        Grid.SetColumnSpan(hallPassResultTitle, 3);
        hallPassResultPanel.Children.Add(hallPassResultTitle);

        var amountPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 0
        };
        Grid.SetRow(amountPanel, 1);
        Grid.SetColumn(amountPanel, 0);
        hallPassResultPanel.Children.Add(amountPanel);

        amountPanel.Children.Add(new TextBlock
        {
            Text = "Amount",
            FontFamily = ResourceFont(RegularFontKey),
            FontSize = 15,
            Foreground = Solid(0xFF666666),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        amountPanel.Children.Add(Named(new TextBlock
        {
            Text = "0",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 33,
            Foreground = Solid(0xFF000000),
            HorizontalAlignment = HorizontalAlignment.Center
        }, "HallPassAmountValue"));

        // Width 1 fills the 1-pixel middle column; the vertical margin keeps the line a little
        // shorter than the figures beside it.
        var resultDivider = new Border
        {
            Width = 1,
            Background = Solid(0xFFDDDDDD),
            Margin = new Thickness(0, 3)
        };
        Grid.SetRow(resultDivider, 1);
        Grid.SetColumn(resultDivider, 1);
        hallPassResultPanel.Children.Add(resultDivider);

        var timePanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 0
        };
        Grid.SetRow(timePanel, 1);
        Grid.SetColumn(timePanel, 2);
        hallPassResultPanel.Children.Add(timePanel);

        timePanel.Children.Add(new TextBlock
        {
            Text = "Time",
            FontFamily = ResourceFont(RegularFontKey),
            FontSize = 15,
            Foreground = Solid(0xFF666666),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        // Shown as "0s" before any data, with the unit included in the text.
        timePanel.Children.Add(Named(new TextBlock
        {
            Text = "0s",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 27,
            Foreground = Solid(0xFF000000),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        }, "HallPassTimeValue"));

        // Hall pass log list.
        var hallPassLogsContainer = Named(new Border
        {
            Background = Solid(0xFFFFFFFF),
            CornerRadius = new CornerRadius(20),
            BorderBrush = Solid(0xFFE4E4E4),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 4 14 0 #1C000000"),
            MinHeight = 125,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsVisible = false
        }, "HallPassLogsContainer");
        contentDock.Children.Add(hallPassLogsContainer);

        var logsDock = new DockPanel { LastChildFill = true };
        hallPassLogsContainer.Child = logsDock;

        // Only the top corners are rounded, matching the container's radius of 20 so the header
        // follows its outline.
        var headerBorder = new Border
        {
            Background = Solid(0xFFF1F1F1),
            CornerRadius = new CornerRadius(20, 20, 0, 0),
            Padding = new Thickness(12, 8)
        };
        DockPanel.SetDock(headerBorder, Dock.Top);
        logsDock.Children.Add(headerBorder);

        // Star weights divide the width left after spacing: 4 gaps of 8 take 32 pixels, and the
        // rest is split 1.6:1.1:1.1:1.3:1.2 out of 6.3 parts, so Name gets about 25% and each of
        // Date and Time Left about 17%.
        var headerGrid = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions = new ColumnDefinitions("1.6*,1.1*,1.1*,1.3*,1.2*")
        };
        headerBorder.Child = headerGrid;

        // Name is built inline because it is left-aligned, unlike the centred headers from
        // CreateColumnHeader.
        var nameHeader = new TextBlock
        {
            Text = "Name",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 15,
            Foreground = Solid(0xFF000000),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameHeader, 0);
        headerGrid.Children.Add(nameHeader);

        // Only the two time headers wrap, since their longer labels may not fit a narrow column on
        // one line.
        headerGrid.Children.Add(CreateColumnHeader("Date", 1, false));
        headerGrid.Children.Add(CreateColumnHeader("Time Left", 2, true));
        headerGrid.Children.Add(CreateColumnHeader("Time Returned", 3, true));
        headerGrid.Children.Add(CreateColumnHeader("Type", 4, false));

        // The scroll viewer and the empty-state panel are both placed in this single cell and
        // overlap.
        var logsGrid = new Grid();
        logsDock.Children.Add(logsGrid);

        // With horizontal scrolling disabled, the viewer limits its content to its own width, so
        // Stretch rows match the header width instead of growing sideways.
        var logsScrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        logsGrid.Children.Add(logsScrollViewer);

        // The item template builds a fresh row control for every entry; its cells bind to the
        // HallPassLogRow that becomes the row's DataContext.
        var hallPassRows = Named(new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<HallPassLogRow>((item, scope) => view.BuildHallPassLogRow())
        }, "HallPassRows");
        logsScrollViewer.Content = hallPassRows;

        // Sits over the list in the same cell and is visible from the start, so the empty message
        // shows before any rows exist.
        var emptyLogsPanel = Named(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        }, "EmptyLogsPanel");
        logsGrid.Children.Add(emptyLogsPanel);

        emptyLogsPanel.Children.Add(new TextBlock
        {
            Text = "No Hall Pass Logs",
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 20,
            Foreground = Solid(0xFF000000),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });

        emptyLogsPanel.Children.Add(new TextBlock
        {
            Text = "No matching hall passes were found.",
            FontFamily = ResourceFont(RegularFontKey),
            FontSize = 15,
            Foreground = Solid(0xFF666666),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });

        // Back button.
        var backButton = new Button
        {
            Background = Solid(0x00FFFFFF),
            Width = 50,
            Height = 50,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10),
            CornerRadius = new CornerRadius(25),
            ZIndex = 2
        };
        backButton.Click += view.OnBackButtonClick;
        // These styles are attached to the button itself, so they affect only this button and not
        // others in the view.
        backButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFE5E5E5)),
            }
        });
        // Added after the hover style, so the pressed background wins while the button is both
        // hovered and pressed.
        backButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFCCCCCC)),
            }
        });
        backButton.Content = new Image
        {
            Source = LoadBitmap("avares://eldaTor/Assets/Images/Icons/icon_drawn_big.png"),
            Stretch = Stretch.Uniform
        };
        rootGrid.Children.Add(backButton);

        // Attaching and completing the scope only after the last Named call means every registered
        // control is in place; any further Named call belongs before these two lines.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds one styled toggle: the visible label goes in Content, the identifier in Tag, and the
    /// column index places it within the caller's grid. The click handler is shared by a whole row,
    /// so it must tell toggles apart by sender, for example by Tag.
    /// </summary>
    private static ToggleButton CreateDataToggle(string content, string tag, int column, EventHandler<RoutedEventArgs> onClick, bool isChecked = false)
    {
        var toggle = new ToggleButton
        {
            Content = content,
            Tag = tag,
            IsChecked = isChecked
        };
        toggle.Classes.Add(DataToggleClass);
        Grid.SetColumn(toggle, column);
        toggle.Click += onClick;
        return toggle;
    }

    /// <summary>
    /// Builds a centred, bold header for a given column of the log header grid; wrap lets a long
    /// label break onto two lines instead of being clipped.
    /// </summary>
    private static TextBlock CreateColumnHeader(string text, int column, bool wrap)
    {
        var header = new TextBlock
        {
            Text = text,
            FontFamily = ResourceFont(SemiBoldFontKey),
            FontSize = 15,
            Foreground = Solid(0xFF000000),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        if (wrap)
        {
            header.TextWrapping = TextWrapping.Wrap;
        }
        Grid.SetColumn(header, column);
        return header;
    }

    /// <summary>
    /// The uint is packed ARGB with alpha in the top byte; for example 0x77FFFFFF is white at 0x77
    /// = 119 of 255, about 47% opacity.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Opens the asset stream for an avares URI from the application's embedded assets and decodes
    /// it into a bitmap.
    /// </summary>
    private static Bitmap LoadBitmap(string uri) => new Bitmap(AssetLoader.Open(new Uri(uri)));

    /// <summary>
    /// Looks the key up for the theme variant active at call time and returns null when there is no
    /// current Application or the key is not found. The result is read once, so a later theme
    /// change does not update values already copied into setters or controls.
    /// </summary>
    private static object? FindStaticResource(string key)
    {
        var app = Application.Current;
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var value))
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// Falls back to FontFamily.Default both when the lookup returns null and when the resource
    /// exists but is not a FontFamily, so a control never receives a null font.
    /// </summary>
    private static FontFamily ResourceFont(string key) => FindStaticResource(key) as FontFamily ?? FontFamily.Default;
}
