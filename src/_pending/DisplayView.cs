// TEMPORARY declaration so the compiler reaches method bodies; the tool-views helper replaces it with the real view.
namespace eldaTor
{
    public class DisplayView : Avalonia.Controls.UserControl { }
}
