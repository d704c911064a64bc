namespace eldaTor
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Media.Immutable;
    using Avalonia.Platform;
    using Avalonia.Styling;

    public partial class RoutinesView : global::Avalonia.Controls.UserControl
    {
        private void InitializeComponent() => PopulateLayout(null!, this);

        // The named controls the code-behind uses, looked up in the name scope PopulateLayout registers;
        // null while PopulateLayout is still building (the handlers check for that).
        private T Find<T>(string name) where T : Control => NameScope.GetNameScope(this)?.Find<T>(name)!;
        internal ComboBox AmPmSelector => Find<ComboBox>(nameof(AmPmSelector));
        internal ComboBox HourSelector => Find<ComboBox>(nameof(HourSelector));
        internal ComboBox MinuteSelector => Find<ComboBox>(nameof(MinuteSelector));
        internal ComboBox DaysTypeSelector => Find<ComboBox>(nameof(DaysTypeSelector));
        internal Border CustomBorder => Find<Border>(nameof(CustomBorder));
        internal TextBox CustomRoutineNameTextBox => Find<TextBox>(nameof(CustomRoutineNameTextBox));
        internal StackPanel DaysOfTheWeekStackPanel1 => Find<StackPanel>(nameof(DaysOfTheWeekStackPanel1));
        internal StackPanel DaysOfTheWeekStackPanel2 => Find<StackPanel>(nameof(DaysOfTheWeekStackPanel2));
        internal StackPanel DayRotationsStackPanel1 => Find<StackPanel>(nameof(DayRotationsStackPanel1));
        internal StackPanel DayRotationsStackPanel2 => Find<StackPanel>(nameof(DayRotationsStackPanel2));
        internal Button TtsPreviewButton => Find<Button>(nameof(TtsPreviewButton));

        private static void PopulateLayout(IServiceProvider serviceProvider, RoutinesView view)
        {
            var nameScope = new NameScope();

            var rootGrid = new Grid { ClipToBounds = true };
            view.Content = rootGrid;

            rootGrid.Children.Add(new Image
            {
                Source = LoadBitmap("avares://eldaTor/Assets/Images/newUI/white_texture_background.png"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Stretch = Stretch.UniformToFill,
                ZIndex = 0
            });

            rootGrid.Children.Add(new Border
            {
                Background = new ImmutableSolidColorBrush(2013265919u),
                ZIndex = 0
            });

            var contentGrid = new Grid { ClipToBounds = true };
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rootGrid.Children.Add(contentGrid);

            var backButton = Named(nameScope, "BackButton", new Button
            {
                Background = new ImmutableSolidColorBrush(16777215u),
                Width = 50,
                Height = 50,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10, 10, 0, 0),
                CornerRadius = new CornerRadius(25),
                ZIndex = 3
            });
            backButton.Click += view.OnBackButtonClick;
            AddButtonStateStyles(backButton);
            backButton.Content = new Image
            {
                Source = LoadBitmap("avares://eldaTor/Assets/Images/Icons/icon_drawn_big.png"),
                Stretch = Stretch.Uniform
            };
            contentGrid.Children.Add(backButton);

            var topImage = Named(nameScope, "TopImage", new Image
            {
                Source = LoadBitmap("avares://eldaTor/Assets/Images/TopBorderSmall/white_border_small.png"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0),
                ZIndex = 1
            });
            Grid.SetRow(topImage, 0);
            contentGrid.Children.Add(topImage);

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid.SetRow(scrollViewer, 1);
            contentGrid.Children.Add(scrollViewer);

            var mainPanel = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 17,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            scrollViewer.Content = mainPanel;

            // Routine name
            var routineBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(4292978362u),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 10, 20, 10),
                MinWidth = 300,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var routinePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            routineBorder.Child = routinePanel;

            var routineLabel = new TextBlock { Text = "Routine:" };
            SetFontResource(routineLabel, TextBlock.FontFamilyProperty, view, "FredokaFontSemiBold");
            routineLabel.FontSize = 20;
            routineLabel.VerticalAlignment = VerticalAlignment.Center;
            routinePanel.Children.Add(routineLabel);

            var routineNameSelector = Named(nameScope, "RoutineNameSelector", new ComboBox());
            ((ISupportInitialize)routineNameSelector).BeginInit();
            routineNameSelector.MinWidth = 150;
            routineNameSelector.SelectedIndex = 0;
            routineNameSelector.BorderThickness = new Thickness(0);
            SetFontResource(routineNameSelector, TemplatedControl.FontFamilyProperty, view, "FredokaFontRegular");
            routineNameSelector.FontSize = 20;
            routineNameSelector.SelectionChanged += view.OnRoutineNameSelectionChanged;
            AddItems(routineNameSelector,
                "Custom", "Attendance", "Check Email", "Pick Up Students", "Reading", "Phonics",
                "Writing", "Math", "Science", "Social Studies", "Lunch", "Recess", "Specials",
                "Library", "Gym", "Music", "Art", "Morning Meeting", "Pack Up", "Rotate");
            routinePanel.Children.Add(routineNameSelector);
            ((ISupportInitialize)routineNameSelector).EndInit();
            mainPanel.Children.Add(routineBorder);

            // Custom routine name
            var customBorder = Named(nameScope, "CustomBorder", new Border
            {
                Background = new ImmutableSolidColorBrush(4293848814u),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                MinWidth = 350,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsVisible = false
            });
            var customPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10
            };
            customBorder.Child = customPanel;

            var customRoutineNameTextBox = Named(nameScope, "CustomRoutineNameTextBox", new TextBox { MinWidth = 280 });
            SetFontResource(customRoutineNameTextBox, TemplatedControl.FontFamilyProperty, view, "FredokaFontRegular");
            customRoutineNameTextBox.FontSize = 20;
            customRoutineNameTextBox.BorderBrush = new ImmutableSolidColorBrush(4292072403u);
            customRoutineNameTextBox.Watermark = "Enter custom routine name...";
            customRoutineNameTextBox.IsVisible = false;
            customRoutineNameTextBox.TextChanged += view.OnCustomRoutineNameTextChanged;
            customPanel.Children.Add(customRoutineNameTextBox);

            var ttsPreviewButton = Named(nameScope, "TtsPreviewButton", new Button
            {
                IsVisible = false,
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(50),
                Background = new ImmutableSolidColorBrush(4292072403u),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            });
            ttsPreviewButton.Click += view.OnTtsPreviewButtonClick;
            AddButtonStateStyles(ttsPreviewButton);
            ttsPreviewButton.Content = new Image
            {
                Source = LoadBitmap("avares://eldaTor/Assets/Images/Icons/volume.png"),
                Opacity = 90,
                Stretch = Stretch.Uniform
            };
            customPanel.Children.Add(ttsPreviewButton);
            mainPanel.Children.Add(customBorder);

            // Days type
            var daysTypeBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(4293848814u),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                MinWidth = 230,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var daysTypePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            daysTypeBorder.Child = daysTypePanel;

            var daysTypeSelector = Named(nameScope, "DaysTypeSelector", new ComboBox());
            ((ISupportInitialize)daysTypeSelector).BeginInit();
            daysTypeSelector.MinWidth = 200;
            daysTypeSelector.SelectedIndex = 0;
            daysTypeSelector.BorderThickness = new Thickness(0);
            SetFontResource(daysTypeSelector, TemplatedControl.FontFamilyProperty, view, "FredokaFontRegular");
            daysTypeSelector.FontSize = 20;
            daysTypeSelector.HorizontalAlignment = HorizontalAlignment.Center;
            daysTypeSelector.SelectionChanged += view.OnDaysTypeSelectionChanged;
            AddItems(daysTypeSelector, "Days of the Week", "Block Rotations");
            daysTypePanel.Children.Add(daysTypeSelector);
            ((ISupportInitialize)daysTypeSelector).EndInit();
            mainPanel.Children.Add(daysTypeBorder);

            // Days of the week
            var daysOfTheWeekStackPanel1 = Named(nameScope, "DaysOfTheWeekStackPanel1", CreateTogglePanel());
            daysOfTheWeekStackPanel1.Children.Add(CreateCircleToggle(view, nameScope, "CircleToggleM", "M", view.OnCircleTogglePressed));
            daysOfTheWeekStackPanel1.Children.Add(CreateCircleToggle(view, nameScope, "CircleToggleT", "T", view.OnCircleTogglePressed));
            daysOfTheWeekStackPanel1.Children.Add(CreateCircleToggle(view, nameScope, "CircleToggleW", "W", view.OnCircleTogglePressed));
            daysOfTheWeekStackPanel1.Children.Add(CreateCircleToggle(view, nameScope, "CircleToggleTh", "Th", view.OnCircleTogglePressed));
            daysOfTheWeekStackPanel1.Children.Add(CreateCircleToggle(view, nameScope, "CircleToggleF", "F", view.OnCircleTogglePressed));
            mainPanel.Children.Add(daysOfTheWeekStackPanel1);

            var daysOfTheWeekStackPanel2 = Named(nameScope, "DaysOfTheWeekStackPanel2", CreateTogglePanel());
            daysOfTheWeekStackPanel2.Children.Add(CreateCircleToggle(view, nameScope, "CircleToggleSa", "Sa", view.OnCircleTogglePressed));
            daysOfTheWeekStackPanel2.Children.Add(CreateCircleToggle(view, nameScope, "CircleToggleSu", "Su", view.OnCircleTogglePressed));
            mainPanel.Children.Add(daysOfTheWeekStackPanel2);

            // Rotation days
            var dayRotationsStackPanel1 = Named(nameScope, "DayRotationsStackPanel1", CreateTogglePanel());
            for (int day = 1; day <= 5; day++)
            {
                string dayText = day.ToString(CultureInfo.InvariantCulture);
                dayRotationsStackPanel1.Children.Add(CreateCircleToggle(view, nameScope, "CustomDay" + dayText, dayText, view.OnCustomDayTogglePressed));
            }
            mainPanel.Children.Add(dayRotationsStackPanel1);

            var dayRotationsStackPanel2 = Named(nameScope, "DayRotationsStackPanel2", CreateTogglePanel());
            for (int day = 6; day <= 9; day++)
            {
                string dayText = day.ToString(CultureInfo.InvariantCulture);
                dayRotationsStackPanel2.Children.Add(CreateCircleToggle(view, nameScope, "CustomDay" + dayText, dayText, view.OnCustomDayTogglePressed));
            }
            mainPanel.Children.Add(dayRotationsStackPanel2);

            // Time
            var timeBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(4293848814u),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var timePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            timeBorder.Child = timePanel;

            var hourSelector = CreateTimeSelector(view, nameScope, "HourSelector", view.OnHourSelectionChanged);
            for (int hour = 1; hour <= 12; hour++)
            {
                hourSelector.Items.Add(new ComboBoxItem { Content = hour.ToString(CultureInfo.InvariantCulture) });
            }
            timePanel.Children.Add(hourSelector);
            ((ISupportInitialize)hourSelector).EndInit();

            var separator = new TextBlock
            {
                Text = ":",
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 20
            };
            SetFontResource(separator, TextBlock.FontFamilyProperty, view, "FredokaFontRegular");
            timePanel.Children.Add(separator);

            var minuteSelector = CreateTimeSelector(view, nameScope, "MinuteSelector", view.OnMinuteSelectionChanged);
            for (int minute = 0; minute < 60; minute++)
            {
                minuteSelector.Items.Add(new ComboBoxItem { Content = minute.ToString("00", CultureInfo.InvariantCulture) });
            }
            timePanel.Children.Add(minuteSelector);
            ((ISupportInitialize)minuteSelector).EndInit();

            var amPmSelector = CreateTimeSelector(view, nameScope, "AmPmSelector", view.OnAmPmSelectionChanged);
            AddItems(amPmSelector, "AM", "PM");
            timePanel.Children.Add(amPmSelector);
            ((ISupportInitialize)amPmSelector).EndInit();
            mainPanel.Children.Add(timeBorder);

            // Class
            var classBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(4293848814u),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(15),
                MinWidth = 306,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var classPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            classBorder.Child = classPanel;

            var classLabel = new TextBlock { Text = "Switch Class:" };
            SetFontResource(classLabel, TextBlock.FontFamilyProperty, view, "FredokaFontMedium");
            classLabel.FontSize = 20;
            classLabel.VerticalAlignment = VerticalAlignment.Center;
            classPanel.Children.Add(classLabel);

            var classSelector = Named(nameScope, "ClassSelector", new ComboBox());
            ((ISupportInitialize)classSelector).BeginInit();
            classSelector.MinWidth = 150;
            classSelector.SelectedIndex = 0;
            classSelector.BorderThickness = new Thickness(0);
            SetFontResource(classSelector, TemplatedControl.FontFamilyProperty, view, "FredokaFontRegular");
            classSelector.FontSize = 20;
            classSelector.SelectionChanged += view.OnClassSelectorChanged;
            classPanel.Children.Add(classSelector);
            ((ISupportInitialize)classSelector).EndInit();
            mainPanel.Children.Add(classBorder);

            // Options
            var optionsPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 20
            };
            var optionsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 20
            };
            optionsPanel.Children.Add(optionsRow);

            var resetToggle = CreateOptionToggle(view, nameScope, "ResetToggle", "Reset all Tools", 4291611852u, view.OnResetAllToolsClicked);
            optionsRow.Children.Add(resetToggle);

            var muteToggle = CreateOptionToggle(view, nameScope, "MuteToggle", "Mute Routine", 4290493371u, view.OnMuteRoutineClicked);
            muteToggle.HorizontalAlignment = HorizontalAlignment.Center;
            optionsRow.Children.Add(muteToggle);

            var disableHallPassToggle = CreateOptionToggle(view, nameScope, "DisableHallPassToggle", "Disable Hall Pass", 4290493371u, view.OnDisableHallPassClicked);
            disableHallPassToggle.Margin = new Thickness(0);
            disableHallPassToggle.HorizontalAlignment = HorizontalAlignment.Center;
            optionsPanel.Children.Add(disableHallPassToggle);
            mainPanel.Children.Add(optionsPanel);

            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        private static T Named<T>(NameScope nameScope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        private static Bitmap LoadBitmap(string uri)
        {
            using var stream = AssetLoader.Open(new Uri(uri));
            return new Bitmap(stream);
        }

        private static object? FindStaticResource(RoutinesView view, string key)
        {
            if (view.TryFindResource(key, out var value))
            {
                return value;
            }

            if (Application.Current is { } application && application.TryFindResource(key, out value))
            {
                return value;
            }

            return null;
        }

        private static void SetFontResource(AvaloniaObject target, StyledProperty<FontFamily> property, RoutinesView view, string key)
        {
            if (FindStaticResource(view, key) is FontFamily fontFamily)
            {
                target.SetValue(property, fontFamily);
            }
        }

        private static void AddButtonStateStyles(Button button)
        {
            button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4293256677u)) }
            });
            button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4291611852u)) }
            });
        }

        private static void AddItems(ComboBox comboBox, params string[] items)
        {
            foreach (var item in items)
            {
                comboBox.Items.Add(new ComboBoxItem { Content = item });
            }
        }

        private static ComboBox CreateTimeSelector(RoutinesView view, NameScope nameScope, string name,
            EventHandler<SelectionChangedEventArgs> selectionChanged)
        {
            var selector = Named(nameScope, name, new ComboBox());
            ((ISupportInitialize)selector).BeginInit();
            selector.MinWidth = 80;
            selector.SelectedIndex = 0;
            selector.BorderThickness = new Thickness(0);
            SetFontResource(selector, TemplatedControl.FontFamilyProperty, view, "FredokaFontRegular");
            selector.FontSize = 20;
            selector.SelectionChanged += selectionChanged;
            selector.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
            {
                Setters = { new Setter(Layoutable.MinWidthProperty, 80d) }
            });
            return selector;
        }

        private static StackPanel CreateTogglePanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10
            };
        }

        private static Border CreateCircleToggle(RoutinesView view, NameScope nameScope, string name, string text,
            EventHandler<PointerPressedEventArgs> pressed)
        {
            var toggle = Named(nameScope, name, new Border
            {
                Background = new ImmutableSolidColorBrush(4286611584u),
                MinWidth = 70,
                Height = 70,
                CornerRadius = new CornerRadius(35),
                Cursor = new Cursor(StandardCursorType.Hand)
            });
            toggle.PointerPressed += pressed;

            var label = new TextBlock
            {
                Text = text,
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                FontSize = 20,
                FontWeight = FontWeight.Bold
            };
            SetFontResource(label, TextBlock.FontFamilyProperty, view, "FredokaFontRegular");
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            toggle.Child = label;
            return toggle;
        }

        private static Border CreateOptionToggle(RoutinesView view, NameScope nameScope, string name, string text,
            uint background, EventHandler<PointerPressedEventArgs> pressed)
        {
            var toggle = Named(nameScope, name, new Border
            {
                Background = new ImmutableSolidColorBrush(background),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(15),
                Cursor = new Cursor(StandardCursorType.Hand)
            });
            toggle.PointerPressed += pressed;

            var label = new TextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue)
            };
            SetFontResource(label, TextBlock.FontFamilyProperty, view, "FredokaFontMedium");
            label.FontSize = 20;
            toggle.Child = label;
            return toggle;
        }
    }
}
