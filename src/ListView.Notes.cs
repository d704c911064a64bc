using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor;

public partial class ListView
{
    // Builds one note card: the date, time and routine labels on the left, the
    // editable note on the right, an optional audio playback button, all wrapped
    // for swipe-to-delete.
    private Control CreateNotesCell(CreatedNotes note)
    {
        // Warm cream fill for the card and a lighter panel behind the text
        var lightCream = Color.FromRgb(241, 211, 153);
        // The alpha of 230 lets the card's cream tint show slightly through the text panel.
        var previewPanelColor = Color.FromArgb(230, 247, 223, 174);

        var cell = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1*,5*"),
            Margin = new Thickness(0),
            RowDefinitions = new RowDefinitions("20,20,20,20,20")
        };

        // Timestamp label
        var timestampLabel = new TextBlock
        {
            Text = note.CreatedRoutine,
            FontFamily = _fontFamily,
            FontSize = 14,
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        cell.Children.Add(timestampLabel);
        Grid.SetColumn(timestampLabel, 0);
        Grid.SetRow(timestampLabel, 2);

        // Date of note label
        var dateOfNoteLabel = new TextBlock
        {
            Text = $"{note.CreatedDate:ddd MMM d}",
            FontFamily = _fontFamily,
            FontSize = 14,
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        cell.Children.Add(dateOfNoteLabel);
        Grid.SetColumn(dateOfNoteLabel, 0);
        Grid.SetRow(dateOfNoteLabel, 0);

        // Note time
        var noteTimeLabel = new TextBlock
        {
            Text = $"{note.CreatedTime:h:mm tt}",
            FontFamily = _fontFamily,
            FontSize = 14,
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        cell.Children.Add(noteTimeLabel);
        Grid.SetColumn(noteTimeLabel, 0);
        Grid.SetRow(noteTimeLabel, 1);

        // Notes textBox
        var notesTextBox = new TextBox
        {
            Text = note.UserText,
            FontFamily = _fontFamilyRegular,
            FontSize = 14,
            CornerRadius = new CornerRadius(7),
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10),
            Background = Brushes.Transparent,
            Foreground = Brushes.Black,
            Watermark = "Add notes...",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Tag = note
        };
        
        // These styles target the template's Border, since the TextBox background stays
        // transparent so the cream panel behind shows through. Hover and focus swap in white.
        notesTextBox.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>())
        {
            Setters = { new Setter(Border.BackgroundProperty, Brushes.White) }
        });

        notesTextBox.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>())
        {
            Setters = { new Setter(Border.BackgroundProperty, Brushes.White) }
        });

        // Record user activity when the textbox is tapped or typed in
        notesTextBox.AddHandler(InputElement.PointerPressedEvent, (_, _) =>
        {
            // Tunnel routing with handledEventsToo lets activity be recorded before the TextBox
            // handles the pointer or key itself. Without it, TextBox's own handling would swallow
            // these events.
            RecordUserActivity("User tapped note textbox");
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        notesTextBox.AddHandler(InputElement.KeyDownEvent, (_, _) =>
        {
            RecordUserActivity("User typed in note textbox");
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        notesTextBox.TextChanged += TextBox_TextChanged;
        notesTextBox.LostFocus += OnNotesTextBoxLostFocus;
        
        // Notes preview panel for text
        // Light background
        var panelBackground = new Border
        {
            Background = new SolidColorBrush(previewPanelColor),
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(0),
            IsHitTestVisible = false
        };
        
        // The panel is added first so it sits under the TextBox. The panel ignores hit tests, so
        // taps reach the text.
        var textAndPanelContainer = new Grid { Margin = new Thickness(5) };
        textAndPanelContainer.Children.Add(panelBackground);
        textAndPanelContainer.Children.Add(notesTextBox);
        cell.Children.Add(textAndPanelContainer);
        Grid.SetColumn(textAndPanelContainer, 1);
        Grid.SetRow(textAndPanelContainer, 0);
        // The text area spans all five 20-high rows of the right column. The left column holds
        // date in row 0, time in row 1, routine in row 2 and audio in row 3.
        Grid.SetRowSpan(textAndPanelContainer, 5);

        // If the note has an audio file attached to it, show the playback button.
        if (!string.IsNullOrEmpty(note.AudioFilePath))
        {
            var audioIcon = new Button
            {
                Background = new SolidColorBrush(Color.FromArgb(128, 255,255,255)),
                CornerRadius = new CornerRadius(50),
                Width = 40,
                Height = 40,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = new Image
                {
                    Stretch = Stretch.Uniform,
                    Source = new Avalonia.Media.Imaging.Bitmap(
                        AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/Icons/volume.png")))
                }
            };

            // Attach the click handler 
            audioIcon.Click += (_, _) =>
            {
                // The stored audio path is the full path of the recording. A second tap goes
                // through PlayOrStopSound on the same path and stops it.
                SoundManager.Instance.PlayOrStopSound(note.AudioFilePath);
            };

            cell.Children.Add(audioIcon);
            Grid.SetColumn(audioIcon, 0);
            Grid.SetRow(audioIcon, 3);
        }
        
        // We MUST make sure the swipe-to-delete logic uses
        // the same object reference that the Margin-updater uses.
        var notesBorder = new Border
        {
            Background = new SolidColorBrush(lightCream),
            CornerRadius = _cornerRadius,
            Padding = new Thickness(10),
            Tag = note
        };
        notesBorder.AttachedToVisualTree += (s, e) =>
        {
            // Only a border whose child is the swipe wrapper gets the margin update. The child is
            // assigned before this border is returned, so the check holds once the card reaches
            // the visual tree.
            if (s is Border border && border.Child is Grid wrapper)
            {
                // Skip the first sample (it's actually 0, not the true width)
                var sub = notesBorder.GetPropertyChangedObservable(Border.BoundsProperty)
                    .Where(args => args.Sender is Border)
                    .Select(args => ((Border)args.Sender).Bounds.Width)
                    .Where(width => width >= 10)
                    .Take(2)
                    .Subscribe(width =>
                    {
                        // The wrapper's right margin follows the card's measured width less a
                        // fixed 97. For example, a 400-wide card gives a right margin of 303.
                        // Take(2) stops after two usable widths, so later resizes don't move the
                        // margin.
                        var marginValue = width - 97;
                        wrapper.Margin = new Thickness(0, 0, marginValue, 0);
                    });
            }
        };

        // Wrap the cell in a swipe-to-delete.
        var swipeableOutput = SwipeToDelete.Wrap(cell, () =>
        {
            // The delete callback removes this exact note instance from the notes and saves them.
            // It then forces a rebuild so the removed card disappears even if the rebuild would
            // otherwise be skipped.
            NotesManager.NotesList.Remove(note);
            NotesManager.SaveNotes();
            RefreshNotesColumnIfNeeded(force: true);
        });
        notesBorder.Child = swipeableOutput;
        notesBorder.PointerPressed += OnNotesCellPointerPressed;
        return notesBorder;
    }

    // Handles the back arrow: tidies up whatever the current room left behind,
    // then navigates back.
    private void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        // Leaving the class editor — save the classes and close the class
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Students)
        {
            // Classes are saved before the class is closed, so edits made in the student room are
            // written first.
            ClassesManager.SaveClasses(true);
            ClassesManager.CloseClassForEditing();
        }

        // Leaving the class list — pre-cache the selected class's speech
        if (eldaTor.Models.NavigationManager.CurrentRoomState == eldaTor.Models.NavigationManager.CurrentRoomBank.Classes)
        {
            // This call is not awaited; navigation proceeds while caching runs.
            eldaTor.Models.TextToSpeechManager.Instance.PreCacheSelectedClassAsync("en-US-SaraNeural", "cheerful");
        }

        // Leaving the seating-pair rooms — drop a pair that ended up with fewer than
        // two students so backing out doesn't leave an incomplete pair in the list
        if ((NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.UnwantedSeatingStudents
             || NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.WantedSeatingStudents)
            && RulesContext.CurrentChart is { } currentChart
            && RulesContext.CurrentGroup is { } currentGroup
            && currentChart.SelectedClass != null
            && currentGroup.Students.Count < 2)
        {
            // The pair is removed only from the list for its own class, and only if that class has
            // a list. Charts are saved even when nothing was found to remove.
            var classId = currentChart.SelectedClass.Id;
            if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.UnwantedSeatingStudents)
            {
                if (currentChart.UnwantedPairsByClass.TryGetValue(classId, out var unwantedList))
                    unwantedList.Remove(currentGroup);
            }
            else
            {
                if (currentChart.WantedPairsByClass.TryGetValue(classId, out var wantedList))
                    wantedList.Remove(currentGroup);
            }
            SeatingChartManager.SaveCharts();
        }

        // Leaving the Settings room — stop any test sounds it started so preloaded settings sounds don't linger
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.TransitionsSettings)
        {
            eldaTor.Models.SoundManager.Instance.StopAllSounds();
        }
        
        // Leaving the notes room — stop the alert ping loop
        if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.Notes)
        {
            NotesAlertsService.StopPingLoop("Unknown");

        }

        // This is fire-and-forget, so exceptions from the navigation are not observed here.
        _ = NavigationManager.NavigateBackAsync(true);
    }

    // Builds a card-style action button with a symbol over a caption that runs the
    // given action when tapped.
    private Control CreateNotesActionCell(string symbol, string text, Action action)
    {
        var cardBorder = new Border
        {
            CornerRadius = new CornerRadius(18),
            BoxShadow = BoxShadows.Parse("0 3 10 0 #16000000"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 74
        };

        // Soft white-to-grey vertical gradient
        var cardGradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
        };
        cardGradient.GradientStops.Add(new GradientStop(Color.Parse("#FFFFFFFF"), 0));
        cardGradient.GradientStops.Add(new GradientStop(Color.Parse("#FFF3F3F3"), 1));
        cardBorder.Background = cardGradient;

        // The button is transparent so the card's gradient shows. Hover and press darken the
        // content presenter with translucent black.
        var actionButton = new Button
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10),
            MinHeight = 74,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        actionButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#14000000"))) }
        });

        actionButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#22000000"))) }
        });

        var contentPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        contentPanel.Children.Add(new TextBlock
        {
            Text = symbol,
            FontFamily = _fontFamily,
            FontSize = 22,
            Foreground = new SolidColorBrush(Color.Parse("#6F6256")),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        contentPanel.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = _fontFamilyRegular,
            FontSize = 16,
            Foreground = new SolidColorBrush(Color.Parse("#6F6256")),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        actionButton.Content = contentPanel;
        actionButton.Click += (_, _) => action();

        cardBorder.Child = actionButton;
        return cardBorder;
    }

    // Builds the rounded "Import From Google Classroom" button with the Classroom logo.
    private Button CreateGoogleImportCell(string text, EventHandler<RoutedEventArgs> clickEvent = null)
    {
        var contentPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        contentPanel.Children.Add(new Image
        {
            Source = new Avalonia.Media.Imaging.Bitmap(
                AssetLoader.Open(new Uri("avares://eldaTor/Assets/Images/Logos/googleclassroomlogo.png"))),
            Width = 24,
            Height = 24,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        });
        contentPanel.Children.Add(new TextBlock
        {
            Text = "Import From Google Classroom",
            FontFamily = _fontFamilyRegular,
            FontSize = 20,
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });

        var importButton = new Button
        {
            Content = contentPanel,
            Background = _background,
            CornerRadius = new CornerRadius(999),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(10, 10, 10, 10),
            Padding = new Thickness(20, 12),
            MinHeight = 0
        };

        // With no handler, the button still shows but does nothing when clicked.
        if (clickEvent != null)
            importButton.Click += clickEvent;

        return importButton;
    }

    // Signs in to Google, keeps the import session, fetches the user's courses and
    // opens the course picker screen.
    private async Task StartGoogleClassroomImportAsync()
    {
        try
        {
            var signIn = new GoogleSignIn();
            _googleImportService = await signIn.SignInAndCreateImportServiceAsync();

            // Sign-in can take long enough that the picker room is already showing, as when the
            // button was tapped twice. In that case the second run stops here rather than
            // navigating again.
            if (NavigationManager.CurrentRoomState == NavigationManager.CurrentRoomBank.GoogleClassroomImportClasses)
                return;

            // Courses are stored in a field before navigating, so the new ListView can build the
            // picker from them.
            _googleCourses = await _googleImportService.GetCoursesAsync();
            NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.GoogleClassroomImportClasses, true, false);
        }
        catch (Exception ex)
        {
            // Any failure in sign-in, course fetch or navigation ends up as a single message, and
            // the user stays where they were.
            DesktopOnlyMessage.ShowPlatformMessage("Google Classroom sign-in/import failed: " + ex.Message);
        }
    }

    // Imports every ticked course as a local class with its students, saves, and
    // returns to the class list.
    private async Task ImportSelectedGoogleClassesAsync()
    {
        // With no session from a prior sign-in, or no ticked course, nothing is imported or saved.
        if (_googleImportService == null)
            return;

        var selectedCourses = _googleCourseSelections
            .Where(x => x.Item1.IsChecked == true)
            .Select(x => x.Item2)
            .ToList();
        if (selectedCourses.Count == 0)
            return;

        foreach (var course in selectedCourses)
        {
            // A course with a section is named like "Math - 2B"; one with a blank or whitespace
            // section uses the bare name.
            var className = string.IsNullOrWhiteSpace(course.Section) ? course.Name : course.Name + " - " + course.Section;
            var countBefore = ClassesManager.ClassesList.Count;
            SubscriptionManager.RequestClassCreation(() => ClassesManager.AddClass(className));

            // AddClass may add nothing, for instance for a rejected name. Comparing counts detects
            // this, and those courses are skipped without fetching students.
            if (ClassesManager.ClassesList.Count > countBefore)
            {
                var classes = ClassesManager.ClassesList;
                // This assumes AddClass appends the new class at the end of the list.
                var createdClass = classes[classes.Count - 1];
                // Students are fetched one course at a time. A failure here shows a message and
                // stops importing further courses; classes added so far are still saved below.
                try
                {
                    var students = await _googleImportService.GetStudentsForCourseAsync(course.Id);
                    foreach (var studentName in BuildImportedStudentNames(students))
                        createdClass.AddStudent(studentName, "");
                }
                catch (Exception ex)
                {
                    DesktopOnlyMessage.ShowPlatformMessage("Google Classroom sign-in/import failed: " + ex.Message);
                    break;
                }
            }
        }

        // Saving happens once after all courses are processed, then the view returns to the class
        // list.
        ClassesManager.SaveClasses(true);
        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.Classes, false, false);
    }
}
