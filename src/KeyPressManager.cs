using eldaTor.Models;

namespace eldaTor;

/// <summary>
/// Acts on a keyboard shortcut of the main window the way a clap is acted on: it opens the tool
/// set in the key's slot, presses the slot's key, or runs the current tool's ClickAction.
/// </summary>
public static class KeyPressManager
{
    public static void HandleNavigation(ShortcutsManager.ShortcutOptions shortcut)
    {
        ClapManager.NavigateBasedOnShortcut(shortcut);
    }
}
