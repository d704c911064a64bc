/*
 * Builds this view's control tree in code and exposes the named parts as fields. BuildLayout
 * creates a textured root grid with back and settings buttons on top, and a centred 580-wide
 * column holding large time and date text, the current routine panel, a progress bar, a scrolling
 * list of upcoming routines and a hall pass button. It also adds a hidden hall pass overlay in the
 * same root row. Named controls go into one NameScope attached to the view. InitializeComponent
 * must call BuildLayout before it resolves the fields, because the lookups only succeed once that
 * scope is attached.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using eldaTor.Services;

namespace eldaTor;

public partial class DisplayClockRoutinesView : UserControl
{
    /// <summary>
    /// Application resource key that ApplyFont looks up; each text block that ApplyFont is called
    /// on depends on this key.
    /// </summary>
    private const string FontResourceKey = "FredokaFontSemiBold";

    /// <summary>
    /// Creates every control, wires the click and pointer handlers, and registers the controls that
    /// need a field under the same string as their Name. A control that is not registered cannot be
    /// found by InitializeComponent, even though its Name is set.
    /// </summary>
    private void BuildLayout()
    {
        var nameScope = new NameScope();
        // Handlers added with this mask run for events raised on the element itself or bubbled up
        // from its children. Because handledEventsToo is left false, events already marked handled
        // by a child do not reach them.
        var directAndBubble = RoutingStrategies.Direct | RoutingStrategies.Bubble;

        // Rows are Auto, star, Auto. The main layout and the hall pass overlay both sit in the
        // star row, so they share the space between the top and bottom auto rows.
        var root = new Grid
        {
            Name = "Root",
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            ClipToBounds = true,
            Background = new ImageBrush
            {
                Source = LoadBitmap("avares://eldaTor/Assets/Images/newUI/white_texture_background.png"),
                Stretch = Stretch.UniformToFill
            }
        };
        nameScope.Register("Root", root);
        // Registered on the root, so presses anywhere in the view that bubble up unhandled end in
        // OnBackgroundClick.
        root.AddHandler(InputElement.PointerPressedEvent, OnBackgroundClick, directAndBubble);
        // Assigning Content makes the root the view's single child; all later children are added
        // to the root or its descendants.
        Content = root;

        // Back button, top left
        var backButton = new Button
        {
            Name = "BackButton",
            Width = 50,
            Height = 50,
            IsVisible = false,
            Background = Brush(0xFFF0F0F0),
            BorderBrush = Brush(0xFFE2E2E2),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(25),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10),
            ZIndex = 10,
            Content = new Image
            {
                Source = LoadBitmap("avares://eldaTor/Assets/Images/Icons/icon_drawn_big.png"),
                Stretch = Stretch.Uniform
            }
        };
        nameScope.Register("BackButton", backButton);
        backButton.AddHandler(Button.ClickEvent, OnBack, directAndBubble);
        // These styles override the button template's ContentPresenter background on hover and
        // press. Setting Background on the Button alone would be replaced by the theme's own state
        // styles.
        backButton.Styles.Add(PresenterBackgroundStyle(":pointerover", 0xFFE6E6E6));
        backButton.Styles.Add(PresenterBackgroundStyle(":pressed", 0xFFD8D8D8));
        root.Children.Add(backButton);

        // Settings button, top right
        var settingsButton = new Button
        {
            Width = 50,
            Height = 50,
            IsVisible = false,
            Background = Brush(0x00FFFFFF),
            CornerRadius = new CornerRadius(25),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10),
            ZIndex = 10,
            Content = new Image
            {
                Source = LoadBitmap("avares://eldaTor/Assets/Images/Icons/gear_icon.png"),
                Width = 28,
                Height = 28,
                Stretch = Stretch.Uniform
            }
        };
        // The settings button is not registered in the name scope and has no field, so its click
        // handler is the only link to it after construction.
        settingsButton.AddHandler(Button.ClickEvent, OnSettingsClick, directAndBubble);
        root.Children.Add(settingsButton);

        // Main layout
        var mainLayout = new Grid
        {
            Name = "MainLayout",
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 580,
            ZIndex = 1,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,10")
        };
        // With no row set, the back and settings buttons default to row 0. Their ZIndex of 10
        // keeps them drawn above this layout, which has ZIndex 1.
        Grid.SetRow(mainLayout, 1);
        nameScope.Register("MainLayout", mainLayout);
        root.Children.Add(mainLayout);

        // Rows of the main layout: 0 time and date, 1 current routine, 2 progress bar, 3 the
        // star-sized scroll area, 4 hall pass button, 5 a fixed 10-pixel gap.
        var timeDateWrapper = new Grid
        {
            Name = "TimeDateWrapper",
            Margin = new Thickness(0, 60, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        Grid.SetRow(timeDateWrapper, 0);
        nameScope.Register("TimeDateWrapper", timeDateWrapper);
        mainLayout.Children.Add(timeDateWrapper);

        // The negative top and bottom margins pull the 220-point text into the space around it, so
        // the glyph box's built-in padding does not push the date far down.
        var timeText = new TextBlock
        {
            Name = "TimeText",
            FontSize = 220,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = true,
            Margin = new Thickness(0, -70, 0, -10),
            ZIndex = 5
        };
        Grid.SetRow(timeText, 0);
        ApplyFont(timeText);
        nameScope.Register("TimeText", timeText);
        timeDateWrapper.Children.Add(timeText);

        var dateText = new TextBlock
        {
            Name = "DateText",
            FontSize = 40,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, -20, 0, 36)
        };
        Grid.SetRow(dateText, 1);
        ApplyFont(dateText);
        nameScope.Register("DateText", dateText);
        timeDateWrapper.Children.Add(dateText);

        // The negative top margin tucks this panel up under the date text's bottom margin.
        var currentRoutinePanel = new StackPanel
        {
            Name = "CurrentRoutinePanel",
            Margin = new Thickness(0, -20, 0, 0)
        };
        Grid.SetRow(currentRoutinePanel, 1);
        nameScope.Register("CurrentRoutinePanel", currentRoutinePanel);
        mainLayout.Children.Add(currentRoutinePanel);

        // Progress bar of the current routine
        var progressFill = new Border
        {
            Name = "ProgressFill",
            Background = Brush(0xFF9ACB90),
            CornerRadius = new CornerRadius(3)
        };
        // The fill sits in column 0 of the progress grid; the share of width that column gets is
        // the shown progress.
        Grid.SetColumn(progressFill, 0);
        nameScope.Register("ProgressFill", progressFill);

        // With weights *,0* column 0 takes the full width, so the fill covers the whole bar.
        // Weights of 3* and 1* would give column 0 three quarters of the width, which is 75
        // percent.
        var progressGrid = new Grid
        {
            Name = "ProgressGrid",
            ColumnDefinitions = new ColumnDefinitions("*,0*")
        };
        progressGrid.Children.Add(progressFill);
        nameScope.Register("ProgressGrid", progressGrid);

        // The grey track behind the fill. It starts hidden, so the bar takes no space in row 2
        // until it is made visible.
        var progressBarContainer = new Border
        {
            Name = "ProgressBarContainer",
            Background = Brush(0xFFE0E0E0),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(20, 4, 20, 10),
            Height = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsVisible = false,
            Child = progressGrid
        };
        Grid.SetRow(progressBarContainer, 2);
        nameScope.Register("ProgressBarContainer", progressBarContainer);
        mainLayout.Children.Add(progressBarContainer);

        // Upcoming routines
        var futureRoutinesPanel = new StackPanel
        {
            Name = "FutureRoutinesPanel",
            Spacing = 12
        };
        nameScope.Register("FutureRoutinesPanel", futureRoutinesPanel);

        // Horizontal scrolling is disabled so items are measured to the column's width and wrap
        // rather than extend sideways. Row 3 is star-sized, so this viewer gets whatever height
        // the other rows leave.
        var futureRoutinesScroll = new ScrollViewer
        {
            Name = "FutureRoutinesScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 10, 0, 0),
            Content = futureRoutinesPanel
        };
        Grid.SetRow(futureRoutinesScroll, 3);
        nameScope.Register("FutureRoutinesScroll", futureRoutinesScroll);
        mainLayout.Children.Add(futureRoutinesScroll);

        // Hall pass button
        var hallPassButtonText = new TextBlock
        {
            Name = "HallPassButtonText",
            Text = "Hall Pass",
            Foreground = Brush(0xFF000000),
            FontSize = 28,
            LineHeight = 34,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplyFont(hallPassButtonText);
        nameScope.Register("HallPassButtonText", hallPassButtonText);

        var hallPassContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8
        };
        hallPassContent.Children.Add(new Image
        {
            Width = 30,
            Height = 33,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Source = new SvgImage
            {
                Source = SvgSource.Load("avares://eldaTor/Assets/Images/newUI/hallpass_vector.svg", null)
            }
        });
        hallPassContent.Children.Add(hallPassButtonText);

        // The extra grid stretches to fill the button, which lets the stack panel inside centre
        // itself in the full button area.
        var hallPassContentGrid = new Grid();
        hallPassContentGrid.Children.Add(hallPassContent);

        // The button is transparent and stretched to fill the shell exactly. The shell draws the
        // gradient, border and shadow. Both use corner radius 50, so the hover and press tints
        // follow the rounded shape.
        var hallPassButton = new Button
        {
            Name = "HallPassButton",
            Background = Brush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(50),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = hallPassContentGrid
        };
        nameScope.Register("HallPassButton", hallPassButton);
        hallPassButton.AddHandler(Button.ClickEvent, OnHallPassClick, directAndBubble);
        // These tints are semi-transparent black, so they darken whatever the shell's gradient
        // shows beneath them.
        hallPassButton.Styles.Add(PresenterBackgroundStyle(":pointerover", 0x14000000));
        hallPassButton.Styles.Add(PresenterBackgroundStyle(":pressed", 0x22000000));

        // Fixed at 297 by 71. The shell, not the button, is what occupies row 4 of the main
        // layout.
        var hallPassButtonShell = new Border
        {
            Name = "HallPassButtonShell",
            Width = 297,
            Height = 71,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 0, 36),
            CornerRadius = new CornerRadius(50),
            BorderBrush = Brush(0xFFE5E5EA),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 4 10 0 #26000000"),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0xFFFFFFFF), 0),
                    new GradientStop(Color.FromUInt32(0xFFF0F0F0), 1)
                }
            },
            Child = hallPassButton
        };
        Grid.SetRow(hallPassButtonShell, 4);
        nameScope.Register("HallPassButtonShell", hallPassButtonShell);
        mainLayout.Children.Add(hallPassButtonShell);

        // Hall pass overlay
        var hallPassOverlay = new Grid
        {
            Name = "HallPassOverlay",
            Width = 580,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 30, 0, 10),
            Opacity = 0,
            IsVisible = false,
            ZIndex = 5,
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        Grid.SetRow(hallPassOverlay, 1);
        nameScope.Register("HallPassOverlay", hallPassOverlay);
        root.Children.Add(hallPassOverlay);

        // Row 0 of the overlay holds a horizontal row of type buttons; row 1 holds the scrolling
        // list of students.
        var hallPassTypeButtonsPanel = new StackPanel
        {
            Name = "HallPassTypeButtonsPanel",
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12,
            Margin = new Thickness(0, 0, 0, 14)
        };
        Grid.SetRow(hallPassTypeButtonsPanel, 0);
        nameScope.Register("HallPassTypeButtonsPanel", hallPassTypeButtonsPanel);
        hallPassOverlay.Children.Add(hallPassTypeButtonsPanel);

        var hallPassStudentsPanel = new StackPanel
        {
            Name = "HallPassStudentsPanel",
            Spacing = 12,
            Margin = new Thickness(20, 0, 20, 20)
        };
        nameScope.Register("HallPassStudentsPanel", hallPassStudentsPanel);

        var hallPassStudentsScroll = new ScrollViewer
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = hallPassStudentsPanel
        };
        Grid.SetRow(hallPassStudentsScroll, 1);
        hallPassOverlay.Children.Add(hallPassStudentsScroll);

        // Attaching the scope to the view is what lets FindControl on this control resolve the
        // names registered above.
        NameScope.SetNameScope(this, nameScope);
        // Completing the scope seals it; no name can be registered in it after this call.
        nameScope.Complete();
    }

    /// <summary>
    /// These fields start as null-forgiven placeholders and stay null until InitializeComponent
    /// assigns them. Any use before that call gets null.
    /// </summary>
    private Grid Root = null!, MainLayout = null!, TimeDateWrapper = null!, HallPassOverlay = null!;
    private TextBlock TimeText = null!, DateText = null!, HallPassButtonText = null!;
    private StackPanel CurrentRoutinePanel = null!, FutureRoutinesPanel = null!, HallPassTypeButtonsPanel = null!, HallPassStudentsPanel = null!;
    private Border ProgressBarContainer = null!, HallPassButtonShell = null!;
    private ScrollViewer FutureRoutinesScroll = null!;
    private Button BackButton = null!, HallPassButton = null!;

    /// <summary>
    /// Stands in for the generated loader: builds the layout, then reads the named controls the
    /// other partial files use back out of the scope BuildLayout attached.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
        T Get<T>(string name) where T : Control => this.FindControl<T>(name)!;
        (Root, MainLayout, TimeDateWrapper, HallPassOverlay) = (Get<Grid>("Root"), Get<Grid>("MainLayout"), Get<Grid>("TimeDateWrapper"), Get<Grid>("HallPassOverlay"));
        (TimeText, DateText, HallPassButtonText) = (Get<TextBlock>("TimeText"), Get<TextBlock>("DateText"), Get<TextBlock>("HallPassButtonText"));
        (CurrentRoutinePanel, FutureRoutinesPanel) = (Get<StackPanel>("CurrentRoutinePanel"), Get<StackPanel>("FutureRoutinesPanel"));
        (HallPassTypeButtonsPanel, HallPassStudentsPanel) = (Get<StackPanel>("HallPassTypeButtonsPanel"), Get<StackPanel>("HallPassStudentsPanel"));
        (ProgressBarContainer, HallPassButtonShell) = (Get<Border>("ProgressBarContainer"), Get<Border>("HallPassButtonShell"));
        FutureRoutinesScroll = Get<ScrollViewer>("FutureRoutinesScroll");
        (BackButton, HallPassButton) = (Get<Button>("BackButton"), Get<Button>("HallPassButton"));
    }

    /// <summary>
    /// Interprets the value as ARGB. For example, 0x00FFFFFF has zero alpha and draws nothing,
    /// which is why the settings and hall pass buttons look transparent.
    /// </summary>
    private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Opens the embedded asset at construction time; a URI that does not resolve makes BuildLayout
    /// fail at this call.
    /// </summary>
    private static Bitmap LoadBitmap(string uri) => new Bitmap(AssetLoader.Open(new Uri(uri)));

    /// <summary>
    /// Selects a Button carrying the given pseudo-class, then the ContentPresenter inside its
    /// template. For example, ":pressed" with 0x22000000 darkens the presenter only while the
    /// button is held.
    /// </summary>
    private static Style PresenterBackgroundStyle(string pseudoClass, uint argb) =>
        new Style(x => x.OfType<Button>().Class(pseudoClass).Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush(argb)) }
        };

    /// <summary>
    /// Leaves the text on its default font when there is no running application, the key is
    /// missing, or the resource is not a FontFamily. None of these cases throws.
    /// </summary>
    private static void ApplyFont(TextBlock text)
    {
        if (Application.Current != null
            && Application.Current.TryFindResource(FontResourceKey, out var value)
            && value is FontFamily family)
        {
            text.FontFamily = family;
        }
    }
}
