/*
 * Shows seven controller key tiles (four arrows, two brackets and the forward slash), each with a
 * background colour and icon picked from the shortcut currently assigned to that key in the static
 * ShortcutsManager properties. Whenever the control joins the visual tree, UpdateShortcutVisuals
 * reads those assignments. For each tile, UpdateBorder combines the colour from
 * GetColorForShortcut with the asset path from GetImageForShortcut. Clicking a tile stores which
 * key is being edited in ShortcutsManager.ShortcutToEdit and then navigates to
 * ShortcutsSelectView. The back button returns through NavigationManager.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using eldaTor.Models;
using System;
using Avalonia.VisualTree;

namespace eldaTor;

public partial class KeyboardView : UserControl
{
    /// <summary>
    /// Refreshing on AttachedToVisualTree rather than once here means the tiles are redrawn every
    /// time this control is attached again, so they show the assignments as they stand at that
    /// moment.
    /// </summary>
    public KeyboardView()
    {
        // Must run before any handler touches the named tiles and images, because it creates those
        // controls from the markup.
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        UpdateShortcutVisuals();
    }

    /// <summary>
    /// Each tile is updated by its own call, so the order of calls does not matter and a failure on
    /// one tile leaves the others untouched.
    /// </summary>
    private void UpdateShortcutVisuals()
    {
        // Update Arrow Keys
        UpdateBorder(UpArrowKey, UpArrowImage, ShortcutsManager.UpArrowShortcut);
        UpdateBorder(DownArrowKey, DownArrowImage, ShortcutsManager.DownArrowShortcut);
        UpdateBorder(RightArrowKey, RightArrowImage, ShortcutsManager.RightArrowShortcut);
        UpdateBorder(LeftArrowKey, LeftArrowImage, ShortcutsManager.LeftArrowShortcut);

        // Update Brackets and Slash
        UpdateBorder(LeftBracketKey, LeftBracketImage, ShortcutsManager.LeftBracketShortcut);
        UpdateBorder(RightBracketKey, RightBracketImage, ShortcutsManager.RightBracketShortcut);
        UpdateBorder(ForwardSlashKey, ForwardSlashImage, ShortcutsManager.ForwardSlashShortcut);
    }

    /// <summary>
    /// The background is always set first, so an option with no image still gets its colour. The
    /// default arms give an unmapped option the grey #E5E5E5 background and an empty path, which
    /// leaves the tile without an icon.
    /// </summary>
    private void UpdateBorder(Border border, Image image, ShortcutsManager.ShortcutOptions shortcut)
    {
        // The second argument is the brush opacity, so 1.0 makes the tile fully opaque.
        border.Background = new SolidColorBrush(GetColorForShortcut(shortcut), 1.0);

        string imagePath = GetImageForShortcut(shortcut);
        // An empty path comes from the default arm of GetImageForShortcut. Clearing Source here
        // removes any icon left over from an earlier assignment.
        if (string.IsNullOrEmpty(imagePath))
        {
            image.Source = null;
            return;
        }

        try
        {
            Console.WriteLine("[INFO] Loading Image: " + imagePath);
            // The case-insensitive extension check picks the loader. For example,
            // "bell_vector.svg" is rendered as a vector through SvgSource, while
            // "shortcuts_wkey.png" is decoded as a bitmap.
            if (imagePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                // If Load returns null, the image is cleared rather than left showing a stale
                // icon.
                var svgSource = SvgSource.Load(imagePath, baseUri: null);
                image.Source = svgSource != null ? new SvgImage { Source = svgSource } : null;
            }
            else
            {
                // Both the Uri constructor and AssetLoader.Open can throw, on a malformed string
                // or a missing resource, and the catch below handles either case.
                var uri = new Uri(imagePath);
                var bitmap = new Bitmap(AssetLoader.Open(uri));
                image.Source = bitmap;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ERROR] Failed to load image: " + ex.Message);
            image.Source = null;
        }
    }

    /// <summary>
    /// Options without an arm here, such as the arrow keys, None and Clock, fall through to the
    /// grey default.
    /// </summary>
    private Color GetColorForShortcut(ShortcutsManager.ShortcutOptions shortcut) => shortcut switch
    {
        ShortcutsManager.ShortcutOptions.Bell => Color.Parse("#edecd0"),
        ShortcutsManager.ShortcutOptions.Notes => Color.Parse("#e8d5c5"),
        ShortcutsManager.ShortcutOptions.Timer => Color.Parse("#c3d6e5"),
        ShortcutsManager.ShortcutOptions.Coin => Color.Parse("#c3e5da"),
        ShortcutsManager.ShortcutOptions.Sticks => Color.Parse("#c8e8c5"),
        ShortcutsManager.ShortcutOptions.Groups => Color.Parse("#d8c5e8"),
        ShortcutsManager.ShortcutOptions.Tallies => Color.Parse("#e8e0c3"),
        ShortcutsManager.ShortcutOptions.TimeLost => Color.Parse("#f2d4ce"),
        ShortcutsManager.ShortcutOptions.Hearts => Color.Parse("#efdae6"),
        ShortcutsManager.ShortcutOptions.NoiseMeter => Color.Parse("#e2e5c3"),
        ShortcutsManager.ShortcutOptions.MusicBox => Color.Parse("#c3c9e5"),
        ShortcutsManager.ShortcutOptions.Displays => Color.Parse("#D4DBD4"),
        ShortcutsManager.ShortcutOptions.Transition => Color.Parse("#F2D2D3"),
        ShortcutsManager.ShortcutOptions.BrainBreaks => Color.Parse("#c7e3ea"),
        ShortcutsManager.ShortcutOptions.AITool => Color.Parse("#F0ECF3"),
        _ => Color.Parse("#E5E5E5"), // Default color
   };

    private string GetImageForShortcut(ShortcutsManager.ShortcutOptions shortcut) => shortcut switch
    {
        ShortcutsManager.ShortcutOptions.Bell => "avares://eldaTor/Assets/Images/newUI/bell_vector.svg",
        ShortcutsManager.ShortcutOptions.Notes => "avares://eldaTor/Assets/Images/newUI/notes_vector.svg",
        ShortcutsManager.ShortcutOptions.Timer => "avares://eldaTor/Assets/Images/newUI/timer_vector.svg",
        ShortcutsManager.ShortcutOptions.Coin => "avares://eldaTor/Assets/Images/newUI/coin_and_dice_vector.svg",
        ShortcutsManager.ShortcutOptions.Sticks => "avares://eldaTor/Assets/Images/newUI/sticks_vector.svg",
        ShortcutsManager.ShortcutOptions.Groups => "avares://eldaTor/Assets/Images/newUI/groups_vector.svg",
        ShortcutsManager.ShortcutOptions.Tallies => "avares://eldaTor/Assets/Images/newUI/tallies_vector.svg",
        ShortcutsManager.ShortcutOptions.TimeLost => "avares://eldaTor/Assets/Images/newUI/time_loss_vector.svg",
        ShortcutsManager.ShortcutOptions.Hearts => "avares://eldaTor/Assets/Images/newUI/hearts_vector.svg",
        ShortcutsManager.ShortcutOptions.NoiseMeter => "avares://eldaTor/Assets/Images/newUI/noise_meter_vector.svg",
        ShortcutsManager.ShortcutOptions.MusicBox => "avares://eldaTor/Assets/Images/newUI/musiv_box_vector.svg",
        ShortcutsManager.ShortcutOptions.Transition => "avares://eldaTor/Assets/Images/newUI/transitions_vector.svg",
        ShortcutsManager.ShortcutOptions.BrainBreaks => "avares://eldaTor/Assets/Images/newUI/brain_break_vector.svg",
        ShortcutsManager.ShortcutOptions.AITool => "avares://eldaTor/Assets/Images/newUI/ai_vector.svg",
        ShortcutsManager.ShortcutOptions.Displays => "avares://eldaTor/Assets/Images/newUI/posters_vector.svg",
        ShortcutsManager.ShortcutOptions.LeftArrowKey => "avares://eldaTor/Assets/Images/Icons/icon_leftarrow.png",
        ShortcutsManager.ShortcutOptions.SpaceBarKey => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_spacekey.png",
        ShortcutsManager.ShortcutOptions.RightArrowKey => "avares://eldaTor/Assets/Images/Icons/icon_rightarrow.png",
        ShortcutsManager.ShortcutOptions.WKey => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_wkey.png",
        ShortcutsManager.ShortcutOptions.BKey => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_bkey.png",
        ShortcutsManager.ShortcutOptions.VolumeUp => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_volumeupkey.png",
        ShortcutsManager.ShortcutOptions.VolumeDown => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_volumedownkey.png",
        ShortcutsManager.ShortcutOptions.Mirror => "avares://eldaTor/Assets/Images/shortcuts/shortcuts_mirror.png",
        ShortcutsManager.ShortcutOptions.None => "avares://eldaTor/Assets/Images/Icons/BlankImage.png",
        ShortcutsManager.ShortcutOptions.Clock => "avares://eldaTor/Assets/Images/Icons/displayscreen_icon.png",
        _ => ""
    };

    /// <summary>
    /// The click handlers all follow one pattern: record the key being edited, then open the
    /// selection view. ShortcutToEdit is set before ShortcutsSelectView is constructed, so the
    /// value is already in place when that view is created and shown.
    /// </summary>
    private void OnDownArrowClick(object sender, RoutedEventArgs e)
    {
        ShortcutsManager.ShortcutToEdit = ShortcutsManager.ShortcutToEditOptions.ArrowDown;
        NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect);
    }

    /// <summary>
    /// Same pattern as the down arrow, with ArrowUp recorded as the key to edit.
    /// </summary>
    private void OnUpArrowClick(object sender, RoutedEventArgs e)
    {
        ShortcutsManager.ShortcutToEdit = ShortcutsManager.ShortcutToEditOptions.ArrowUp;
        NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect);
    }

    /// <summary>
    /// Same pattern, with ArrowLeft recorded as the key to edit.
    /// </summary>
    private void OnLeftArrowClick(object sender, RoutedEventArgs e)
    {
        ShortcutsManager.ShortcutToEdit = ShortcutsManager.ShortcutToEditOptions.ArrowLeft;
        NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect);
    }

    /// <summary>
    /// Same pattern, with ArrowRight recorded as the key to edit.
    /// </summary>
    private void OnRightArrowClick(object sender, RoutedEventArgs e)
    {
        ShortcutsManager.ShortcutToEdit = ShortcutsManager.ShortcutToEditOptions.ArrowRight;
        NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect);
    }

    /// <summary>
    /// Same pattern, with LeftBracket recorded as the key to edit.
    /// </summary>
    private void OnLeftBracketClick(object sender, RoutedEventArgs e)
    {
        ShortcutsManager.ShortcutToEdit = ShortcutsManager.ShortcutToEditOptions.LeftBracket;
        NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect);
    }

    /// <summary>
    /// Same pattern, with RightBracket recorded as the key to edit.
    /// </summary>
    private void OnRightBracketClick(object sender, RoutedEventArgs e)
    {
        ShortcutsManager.ShortcutToEdit = ShortcutsManager.ShortcutToEditOptions.RightBracket;
        NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect);
    }

    /// <summary>
    /// Same pattern, with ForwardSlash recorded as the key to edit.
    /// </summary>
    private void OnForwardSlashClick(object sender, RoutedEventArgs e)
    {
        ShortcutsManager.ShortcutToEdit = ShortcutsManager.ShortcutToEditOptions.ForwardSlash;
        NavigationManager.NavigateViews(new ShortcutsSelectView(), NavigationManager.CurrentRoomBank.ControllerShortcutsSelect);
    }

    /// <summary>
    /// Leaves ShortcutToEdit unchanged and asks NavigationManager to return to the previous view.
    /// </summary>
    private void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateBackAsync();
    }
}//end of class
