using CommunityToolkit.Mvvm.ComponentModel;

namespace eldaTor.ViewModels
{
    // Data context of the main window and the host view; the screens keep their own state.
    public class HostViewModel : ObservableObject
    {
    }
}
