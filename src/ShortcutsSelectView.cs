/*
 * Saves the name of the chosen shortcut collection as the shared default whenever a selection
 * picks a ShortcutCollectionView item.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace eldaTor
{
    public partial class ShortcutsSelectView : UserControl
    {
        void onSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first added item is used, so clearing the selection or picking another item
            // type leaves the saved default as it was.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is ShortcutCollectionView viewModel)
            {
                Helper.SaveSharedKey("defaultShortcutCollection", viewModel.thisSC.Name);
            }
        }
    }
}
