using eldaTor.Models;

namespace eldaTor.Views
{
    /// <summary>
    /// NSWindow calls through the Objective-C runtime, macOS only. Each takes the NSWindow pointer.
    /// </summary>
    public static class MacOSInterop
    {
        // [window setLevel:level]
        public static void SetWindowLevel(nint nsWindow, int level)
        {
            ObjCRuntime.objc_msgSend_Void(nsWindow, ObjCRuntime.sel_registerName("setLevel:"), level);
        }

        // [window setCollectionBehavior:behavior]
        public static void SetCollectionBehavior(nint nsWindow, int behavior)
        {
            ObjCRuntime.objc_msgSend_Void(nsWindow, ObjCRuntime.sel_registerName("setCollectionBehavior:"), behavior);
        }

        // [window orderFrontRegardless]
        public static void OrderFrontRegardless(nint nsWindow)
        {
            ObjCRuntime.objc_msgSend(nsWindow, ObjCRuntime.sel_registerName("orderFrontRegardless"));
        }
    }
}
