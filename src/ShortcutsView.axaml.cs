/*
 * Shows which action each controller button (D-pad, A, B, X, Y, L, R, Select) is bound to, and
 * lets the user pick a new binding. When the control enters the visual tree, it paints every
 * button's border colour and icon from the static ShortcutsManager bindings and shows the
 * double-press setting from AppSettingsManager. It also sizes the button cluster from the
 * control's height and resizes it on each later size change. Clicking a button records which one
 * is being edited in ShortcutsManager.ShortcutToEdit, then navigates to ShortcutsSelectView. Other
 * handlers flip the double-press setting, open a SlideView or navigate back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using eldaTor.Models;
using System;

namespace eldaTor;

public partial class ShortcutsView : UserControl
{
    // The host height drives how large the controller cluster grows.
    private const double HostHeightLow = 800;
    private const double HostHeightHigh = 1100;
    /// <summary>
    /// Side length of the square Face and D-Pad grids at or below a host height of 800 and at or
    /// above 1100; heights in between are interpolated linearly by ApplyClusterSizing.
    /// </summary>
    private const double ClusterAtLowHeight = 200;
    private const double ClusterAtHighHeight = 300;

    /// <summary>
    /// Only wires up the attach handler; visuals, the toggle state and sizing are all applied on
    /// attach, not here.
    /// </summary>
    public ShortcutsView()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    /// <summary>
    /// Runs on each attach, so the icons and the toggle reflect whatever ShortcutsManager and
    /// AppSettingsManager hold at that moment, including changes made in ShortcutsSelectView.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        UpdateShortcutVisuals();
        
        // Normalises the setting: Off stays Off, and every other value is written back as On, so
        // the toggle label always matches the stored value; the colours must stay in step with
        // DoublePressToggle.
        if (AppSettingsManager.AppSettings.ControllerDoublePress == AppSettingsManager.AppSettings.ControllerPressOptions.Off)
        {
            AppSettingsManager.AppSettings.ControllerDoublePress = AppSettingsManager.AppSettings.ControllerPressOptions.Off;
            DoubleBorder.Background = new SolidColorBrush(Color.Parse("#E2E2E2"));
            DoubleText.Foreground = new SolidColorBrush(Color.Parse("#b8b6b6"));
            DoubleText.Text = "Controller Double Press: Off";
        }
        else
        {
            AppSettingsManager.AppSettings.ControllerDoublePress = AppSettingsManager.AppSettings.ControllerPressOptions.On;
            DoubleBorder.Background = new SolidColorBrush(Color.Parse("#e38a8a"));
            DoubleText.Foreground = new SolidColorBrush(Color.Parse("#ffffff"));
            DoubleText.Text = "Controller Double Press: On";
        }

        // Apply the sizing once for the current height, then keep tracking resizes.
        ApplyClusterSizing(Bounds.Height);
        SizeChanged += (_, ev) => ApplyClusterSizing(ev.NewSize.Height);
    }

    // Grow / shrink the controller cluster (Face, D-Pad, Shoulders, double-press
    // toggle) with the available host height.
    private void ApplyClusterSizing(double hostHeight)
    {
        // Maps the height to a 0..1 fraction: 0 at or below 800, 1 at or above 1100, else the
        // height above 800 divided by 300; e.g. 875 gives 75 / 300 = 0.25.
        double t = hostHeight <= HostHeightLow ? 0
                 : hostHeight >= HostHeightHigh ? 1
                 : (hostHeight - HostHeightLow) / (ClusterAtHighHeight);

        // The fraction is inverted and then interpolated from the high size to the low size, which
        // nets out to growing with height: 875 gives t = 0.75 and 300 + (200 - 300) * 0.75 = 225,
        // while 800 gives 200 and 1100 gives 300.
        t = 1 - t;
        double size = Lerp(ClusterAtHighHeight, ClusterAtLowHeight, t);

        // Keep each grid square (both rows equal) so the rounded image corners
        // stay intact as the cluster scales.
        FaceGrid.Width = FaceGrid.Height = size;
        DPadGrid.Width = DPadGrid.Height = size;

        // The shoulder row and the double-press toggle share the cluster width but keep fixed
        // aspect ratios; at size 200 they are 140 and 70 high.
        ShoulderGrid.Width = size;
        ShoulderGrid.Height = size * 0.7;

        DoubleBorder.Width = size;
        DoubleBorder.Height = size * 0.35;
    }

    /// <summary>
    /// Returns from at t = 0 and to at t = 1; t is not clamped here, so callers keep it within
    /// 0..1.
    /// </summary>
    private static double Lerp(double from, double to, double t) => from + (to - from) * t;

    private void UpdateShortcutVisuals()
    {
        // The eleven buttons are painted from their current bindings; this runs only on attach, so
        // the view does not react to binding changes while it stays on screen.
        UpdateBorder(UpBorder, UpImage, ShortcutsManager.UpShortcut);
        UpdateBorder(DownBorder, DownImage, ShortcutsManager.DownShortcut);
        UpdateBorder(LeftBorder, LeftImage, ShortcutsManager.LeftShortcut);
        UpdateBorder(RightBorder, RightImage, ShortcutsManager.RightShortcut);
        UpdateBorder(ABorder, AImage, ShortcutsManager.AShortcut);
        UpdateBorder(BBorder, BImage, ShortcutsManager.BShortcut);
        UpdateBorder(XBorder, XImage, ShortcutsManager.XShortcut);
        UpdateBorder(YBorder, YImage, ShortcutsManager.YShortcut);
        UpdateBorder(LBorder, LImage, ShortcutsManager.LShortcut);
        UpdateBorder(RBorder, RImage, ShortcutsManager.RShortcut);
        UpdateBorder(SelectBorder, SelectImage, ShortcutsManager.SelectShortcut);
    }

    /// <summary>
    /// Sets the border fill from the colour table, then loads the matching icon, choosing the
    /// loader by file extension.
    /// </summary>
    private void UpdateBorder(Border border, Image image, ShortcutsManager.ShortcutOptions shortcut)
    {
        border.Background = new SolidColorBrush(GetColorForShortcut(shortcut));
        
        var imagePath = GetImageForShortcut(shortcut);
        // The empty string returned for unmapped options leaves the button with its colour but no
        // icon.
        if (string.IsNullOrEmpty(imagePath))
        {
            image.Source = null;
            return;
        }

        try
        {
            Console.WriteLine($"[INFO] Loading Image: {imagePath}");
            // SVG assets go through the Skia SVG loader; if that returns null, the image keeps
            // whatever source it already had.
            if (imagePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var svgSource = SvgSource.Load(imagePath);
                if (svgSource != null)
                {
                    var svgImage = new SvgImage { Source = svgSource };
                    image.Source = svgImage;
                }
            }
            else
            {
                // Non-SVG paths are avares URIs opened as embedded resources through AssetLoader
                // and decoded into a Bitmap.
                var bitmap = new Bitmap(AssetLoader.Open(new Uri(imagePath)));
                image.Source = bitmap;
            }
        }
        catch (Exception ex)
        {
            // Any load failure, such as a missing asset or a malformed URI, is logged and clears
            // the icon, so one bad asset does not stop the other buttons from being painted.
            Console.WriteLine($"[ERROR] Failed to load image: {ex.Message}");
            image.Source = null;
        }
    }

    private Color GetColorForShortcut(ShortcutsManager.ShortcutOptions shortcut)
    {
        // Each tool option has its own pastel fill; keyboard keys, volume, mirror, None, Clock and
        // any other option fall back to the neutral grey.
        return shortcut switch
        {
            ShortcutsManager.ShortcutOptions.Bell => Color.Parse("#F9F6B7"),
            ShortcutsManager.ShortcutOptions.Notes => Color.Parse("#F9E5C0"),
            ShortcutsManager.ShortcutOptions.Timer => Color.Parse("#D4E6FE"),
            ShortcutsManager.ShortcutOptions.Coin => Color.Parse("#D8F6F1"),
            ShortcutsManager.ShortcutOptions.Sticks => Color.Parse("#D4EBCF"),
            ShortcutsManager.ShortcutOptions.Groups => Color.Parse("#EBDCF3"),
            ShortcutsManager.ShortcutOptions.Tallies => Color.Parse("#E5E1CC"),
            ShortcutsManager.ShortcutOptions.TimeLost => Color.Parse("#F8DCDC"),
            ShortcutsManager.ShortcutOptions.Hearts => Color.Parse("#F6DEF3"),
            ShortcutsManager.ShortcutOptions.NoiseMeter => Color.Parse("#E7EDD5"),
            ShortcutsManager.ShortcutOptions.MusicBox => Color.Parse("#E0E1EF"),
            ShortcutsManager.ShortcutOptions.Displays => Color.Parse("#D4DBD4"),
            ShortcutsManager.ShortcutOptions.Transition => Color.Parse("#F6DCE7"),
            ShortcutsManager.ShortcutOptions.BrainBreaks => Color.Parse("#DAEEF0"),
            ShortcutsManager.ShortcutOptions.AITool => Color.Parse("#F0ECF3"),
            _ => Color.Parse("#E5E5E5"),
        };
    }

    /// <summary>
    /// Tool options map to SVG vector icons and key-style options to PNGs; the extension decides
    /// how UpdateBorder loads each one. Options with no case return an empty string, meaning no
    /// icon.
    /// </summary>
    private string GetImageForShortcut(ShortcutsManager.ShortcutOptions shortcut)
    {
        switch (shortcut)
        {
            case ShortcutsManager.ShortcutOptions.Bell: return "avares://eldaTor/Assets/Images/newUI/bell_vector.svg";
            case ShortcutsManager.ShortcutOptions.Notes: return "avares://eldaTor/Assets/Images/newUI/notes_vector.svg";
            case ShortcutsManager.ShortcutOptions.Timer: return "avares://eldaTor/Assets/Images/newUI/timer_vector.svg";
            case ShortcutsManager.ShortcutOptions.Coin: return "avares://eldaTor/Assets/Images/newUI/coin_and_dice_vector.svg";
            case ShortcutsManager.ShortcutOptions.Sticks: return "avares://eldaTor/Assets/Images/newUI/sticks_vector.svg";
            case ShortcutsManager.ShortcutOptions.Groups: return "avares://eldaTor/Assets/Images/newUI/groups_vector.svg";
            case ShortcutsManager.ShortcutOptions.Tallies: return "avares://eldaTor/Assets/Images/newUI/tallies_vector.svg";
            case ShortcutsManager.ShortcutOptions.TimeLost: return "avares://eldaTor/Assets/Images/newUI/time_loss_vector.svg";
            case ShortcutsManager.ShortcutOptions.Hearts: return "avares://eldaTor/Assets/Images/newUI/hearts_vector.svg";
            case ShortcutsManager.ShortcutOptions.NoiseMeter: return "avares://eldaTor/Assets/Images/newUI/noise_meter_vector.svg";
            case ShortcutsManager.ShortcutOptions.MusicBox: return "avares://eldaTor/Assets/Images/newUI/musiv_box_vector.svg";
            case ShortcutsManager.ShortcutOptions.Displays: return "avares://eldaTor/Assets/Images/newUI/posters_vector.svg";
            case ShortcutsManager.ShortcutOptions.Transition: return "avares://eldaTor/Assets/Images/newUI/transitions_vector.svg";
            case ShortcutsManager.ShortcutOptions.BrainBreaks: return "avares://eldaTor/Assets/Images/newUI/brain_break_vector.svg";
            case ShortcutsManager.ShortcutOptions.AITool: return "avares://eldaTor/Assets/Images/newUI/ai_vector.svg";
            case ShortcutsManager.ShortcutOptions.LeftArrowKey: return "avares://eldaTor/Assets/Images/Icons/icon_leftarrow.png";
            case ShortcutsManager.ShortcutOptions.SpaceBarKey: return "avares://eldaTor/Assets/Images/shortcuts/shortcuts_spacekey.png";
            case ShortcutsManager.ShortcutOptions.RightArrowKey: return "avares://eldaTor/Assets/Images/Icons/icon_rightarrow.png";
            case ShortcutsManager.ShortcutOptions.WKey: return "avares://eldaTor/Assets/Images/shortcuts/shortcuts_wkey.png";
            case ShortcutsManager.ShortcutOptions.BKey: return "avares://eldaTor/Assets/Images/shortcuts/shortcuts_bkey.png";
            case ShortcutsManager.ShortcutOptions.VolumeUp: return "avares://eldaTor/Assets/Images/shortcuts/shortcuts_volumeupkey.png";
            case ShortcutsManager.ShortcutOptions.VolumeDown: return "avares://eldaTor/Assets/Images/shortcuts/shortcuts_volumedownkey.png";
            case ShortcutsManager.ShortcutOptions.Mirror: return "avares://eldaTor/Assets/Images/shortcuts/shortcuts_mirror.png";
            case ShortcutsManager.ShortcutOptions.None: return "avares://eldaTor/Assets/Images/Icons/BlankImage.png";
            case ShortcutsManager.ShortcutOptions.Clock: return "avares://eldaTor/Assets/Images/Icons/displayscreen_icon.png";
            default: return "";
        }
    }

    /// <summary>
    /// The eleven click handlers differ only in which button they pass as the edit target.
    /// </summary>
    private void OnUpClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.Up);
    private void OnLeftClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.Left);
    private void OnRightClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.Right);
    private void OnDownClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.Down);
    private void OnAClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.A);
    private void OnBClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.B);
    private void OnXClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.X);
    private void OnYClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.Y);
    private void OnRClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.R);
    private void OnLClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.L);
    private void OnSelectClick(object? sender, RoutedEventArgs e) => NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions.Select);

    /// <summary>
    /// The button to edit travels to the select view only through the static
    /// ShortcutsManager.ShortcutToEdit, so it must be assigned before navigating; any later
    /// navigation that does not set it leaves the previous target in place.
    /// </summary>
    private void NavigateToShortcutSelect(ShortcutsManager.ShortcutToEditOptions target)
    {
        ShortcutsManager.ShortcutToEdit = target;
        NavigationManager.NavigateViews(
            new ShortcutsSelectView(),
            NavigationManager.CurrentRoomBank.ControllerShortcutsSelect,
            true, true);
    }

    /// <summary>
    /// Opens a SlideView built from the room bank's CSlides, with a fresh ShortcutsView passed to
    /// it.
    /// </summary>
    private void OnXInputModeClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateViews(
            new SlideView(NavigationManager.CurrentRoomBank.CSlides, new ShortcutsView(), NavigationManager.CurrentRoomBank.CSlides),
            NavigationManager.CurrentRoomBank.ShortcutSlide,
            true, true
        );
    }

    /// <summary>
    /// Flips the double-press setting and repaints the toggle with the same colours and text that
    /// OnAttachedToVisualTree uses, so both places must change together.
    /// </summary>
    private void DoublePressToggle(object? sender, RoutedEventArgs e)
    {
        // Only an exact On turns it Off; any other stored value becomes On.
        if (AppSettingsManager.AppSettings.ControllerDoublePress == AppSettingsManager.AppSettings.ControllerPressOptions.On)
        {
            AppSettingsManager.AppSettings.ControllerDoublePress = AppSettingsManager.AppSettings.ControllerPressOptions.Off;
            DoubleBorder.Background = new SolidColorBrush(Color.Parse("#E2E2E2"));
            DoubleText.Foreground = new SolidColorBrush(Color.Parse("#b8b6b6"));
            DoubleText.Text = "Controller Double Press: Off";
        }
        else
        {
            AppSettingsManager.AppSettings.ControllerDoublePress = AppSettingsManager.AppSettings.ControllerPressOptions.On;
            DoubleBorder.Background = new SolidColorBrush(Color.Parse("#e38a8a"));
            DoubleText.Foreground = new SolidColorBrush(Color.Parse("#ffffff"));
            DoubleText.Text = "Controller Double Press: On";
        }
    }

    /// <summary>
    /// The returned task is not awaited, so this handler finishes before the navigation does.
    /// </summary>
    private void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        NavigationManager.NavigateBackAsync(true);
    }
}
