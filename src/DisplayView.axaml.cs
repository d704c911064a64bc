using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using eldaTor.Models;
using eldaTor.Models.Tool_Settings;
using eldaTor.Views;

namespace eldaTor;

/// <summary>
/// Posters: the selected displays (DisplaySettings.SelectedDisplays, presets and the teacher's own
/// images) full screen, one at a time. A click or ClickAction shows the next, a right click or the
/// left arrow the previous one.
/// </summary>
public partial class DisplayView : UserControl
{
    /// <summary>
    /// Set by the Watch, like the other tools: the window gets 2 s instead of 1 s to settle before
    /// the posters are fitted to it again.
    /// </summary>
    public bool ExtraWait;

    /// <summary>
    /// True when opened from the Tools menu tile, whose handler puts the window in full screen (and
    /// topmost); leaving then restores the window. Shortcuts (false) leave the window to the
    /// shortcut handling, and the view only stretches the host to it.
    /// </summary>
    private readonly bool _openedFromToolsMenu;

    private List<string> _posters = new();
    private int _index;

    public DisplayView(bool openedFromToolsMenu)
    {
        _openedFromToolsMenu = openedFromToolsMenu;
        InitializeComponent();
    }

    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Presets first, then the teacher's images, as the settings list shows them.
        var selected = DisplaySettings.SelectedDisplays;
        _posters = DisplaySettings.PossibleDisplays.Where(selected.Contains).ToList();
        _index = Math.Clamp(_index, 0, Math.Max(0, _posters.Count - 1));
        ShowPoster();
        Focus();

        if (!_openedFromToolsMenu)
        {
            NavigationManager.MainViewInstance?.EnableFullscreenMode();
            await Task.Delay(ExtraWait ? 2000 : 1000);
            NavigationManager.MainViewInstance?.EnableFullscreenMode();
            NavigationManager.MainViewInstance?.InvalidateMeasure();
        }
    }

    public void ClickAction()
    {
        Step(1);
    }

    private void OnViewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is Button)
            return;

        Step(e.GetCurrentPoint(this).Properties.IsRightButtonPressed ? -1 : 1);
    }

    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left:
                Step(-1);
                e.Handled = true;
                break;
            case Key.Right:
            case Key.Space:
                Step(1);
                e.Handled = true;
                break;
        }
    }

    private void Step(int delta)
    {
        if (_posters.Count == 0)
            return;

        _index = (_index + delta + _posters.Count) % _posters.Count;
        ShowPoster();
    }

    private void ShowPoster()
    {
        if (_posters.Count == 0)
        {
            PosterImage.Source = null;
            PosterNameLabel.Text = "No posters are selected.\nChoose them in Settings > Tool Settings > Posters.";
            PageLabel.Text = "";
            return;
        }

        string name = _posters[_index];
        PosterNameLabel.Text = name;
        PageLabel.Text = $"{_index + 1} / {_posters.Count}";
        PosterImage.Source = LoadPoster(name);
    }

    /// <summary>
    /// A preset comes from Assets/Images/Posters/&lt;name in lower case, words joined by _&gt;.png.
    /// A teacher's display is the image the Posters settings' Upload copied to
    /// LauncherPaths.UploadsPath as &lt;name&gt;.customRockPaper.
    /// </summary>
    private static Bitmap? LoadPoster(string name)
    {
        try
        {
            if (DisplaySettings.PresetDisplays.Contains(name))
            {
                string file = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
                return new Bitmap(AssetLoader.Open(new Uri($"avares://eldaTor/Assets/Images/Posters/{file}.png")));
            }

            string upload = Path.Combine(LauncherPaths.UploadsPath, name + ".customRockPaper");
            return File.Exists(upload) ? new Bitmap(upload) : null;
        }
        catch (Exception)
        {
            // A missing or unreadable image leaves the poster's name on screen.
            return null;
        }
    }

    private async void OnBackButtonClick(object? sender, RoutedEventArgs e)
    {
        await NavigationManager.NavigateBackAsync(false);

        var window = MainWindow.Instance;
        if (window == null)
            return;

        // Going back may already have minimized the window (IsWindowMaximizedByGamepad, which the
        // tile sets); otherwise the tile's full screen is undone here.
        if (_openedFromToolsMenu)
        {
            window.Topmost = false;
            if (window.WindowState != WindowState.Minimized)
                window.ExitFullscreenMode();
        }

        // Back in a boxed room, the host returns to the window's aspect box.
        window.ResizeHostView(Math.Max(1, (int)window.ClientSize.Width), Math.Max(1, (int)window.ClientSize.Height));
    }
}
