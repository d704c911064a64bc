using System;

namespace eldaTor.Models
{
    /// <summary>
    /// Builds Objective‑C NSString objects through the raw runtime, for macOS interop.
    /// </summary>
    public static class NSStringHelper
    {
        // Creates and returns a pointer to an NSString using UTF8 encoding.
        public static nint CreateNSString(string str)
        {
            Console.WriteLine($"[NSStringHelper] Creating NSString from C# string: '{str}'");
            // Get the NSString class pointer.
            nint nsStringClass = ObjCRuntime.objc_getClass("NSString");
            Console.WriteLine($"[NSStringHelper] Obtained NSString class pointer: {nsStringClass}");

            // Get the alloc selector.
            nint allocSel = ObjCRuntime.sel_registerName("alloc");
            Console.WriteLine($"[NSStringHelper] Obtained selector for 'alloc': {allocSel}");
            // Get the initWithUTF8String: selector.
            nint initSel = ObjCRuntime.sel_registerName("initWithUTF8String:");
            Console.WriteLine($"[NSStringHelper] Obtained selector for 'initWithUTF8String:': {initSel}");

            // Allocate an NSString instance.
            nint allocatedPtr = ObjCRuntime.objc_msgSend(nsStringClass, allocSel);
            Console.WriteLine($"[NSStringHelper] After alloc, pointer: {allocatedPtr}");
            // Initialize it with the UTF8 string.
            allocatedPtr = ObjCRuntime.objc_msgSend_IntPtr(allocatedPtr, initSel, str);
            Console.WriteLine($"[NSStringHelper] After initWithUTF8String, NSString pointer: {allocatedPtr}");

            // Return the pointer to the NSString instance.
            return allocatedPtr;
        }
    }

    /// <summary>
    /// Wraps the NSProcessInfo activity API. The token from BeginActivity must be passed to
    /// EndActivity to end the activity.
    /// </summary>
    public static class AppNapHelper
    {
        // Start an activity with the specified options and reason.
        // Returns the activity token.
        public static nint BeginActivity(NSActivityOptions options, string reason)
        {
            Console.WriteLine($"[AppNapHelper] BeginActivity called with options: {options}, reason: {reason}");
            // Get the NSProcessInfo class.
            nint processInfoClass = ObjCRuntime.objc_getClass("NSProcessInfo");
            Console.WriteLine($"[AppNapHelper] Obtained NSProcessInfo class pointer: {processInfoClass}");
            // Get the "processInfo" selector.
            nint processInfoSel = ObjCRuntime.sel_registerName("processInfo");
            Console.WriteLine($"[AppNapHelper] Obtained selector for 'processInfo': {processInfoSel}");
            // Retrieve the shared processInfo instance.
            nint processInfo = ObjCRuntime.objc_msgSend(processInfoClass, processInfoSel);
            Console.WriteLine($"[AppNapHelper] Obtained shared processInfo instance pointer: {processInfo}");

            // Get the selector for beginActivityWithOptions:reason:
            nint beginActivitySel = ObjCRuntime.sel_registerName("beginActivityWithOptions:reason:");
            Console.WriteLine($"[AppNapHelper] Obtained selector for 'beginActivityWithOptions:reason:': {beginActivitySel}");

            // Convert the reason to an NSString pointer.
            nint nsReason = NSStringHelper.CreateNSString(reason);
            Console.WriteLine($"[AppNapHelper] Converted reason to NSString pointer: {nsReason}");
            // Call the Objective‑C method.
            nint token = ObjCRuntime.objc_msgSend_IntPtr_UInt64_IntPtr(
                processInfo,
                beginActivitySel,
                (ulong)options,
                nsReason);
            Console.WriteLine($"[AppNapHelper] Activity started, token: {token}");
            // The token comes back autoreleased and the activity ends when it is freed, so it is
            // kept until EndActivity releases it.
            ObjCRuntime.objc_msgSend(token, ObjCRuntime.sel_registerName("retain"));
            return token;
        }

        // End a previously started activity.
        public static void EndActivity(nint token)
        {
            Console.WriteLine($"[AppNapHelper] EndActivity called with token: {token}");
            // Get the NSProcessInfo class.
            nint processInfoClass = ObjCRuntime.objc_getClass("NSProcessInfo");
            Console.WriteLine($"[AppNapHelper] Obtained NSProcessInfo class pointer: {processInfoClass}");
            // Get the "processInfo" selector.
            nint processInfoSel = ObjCRuntime.sel_registerName("processInfo");
            Console.WriteLine($"[AppNapHelper] Obtained selector for 'processInfo': {processInfoSel}");
            // Retrieve the shared processInfo instance.
            nint processInfo = ObjCRuntime.objc_msgSend(processInfoClass, processInfoSel);
            Console.WriteLine($"[AppNapHelper] Obtained shared processInfo instance pointer: {processInfo}");

            // Get the selector for endActivity:
            nint endActivitySel = ObjCRuntime.sel_registerName("endActivity:");
            Console.WriteLine($"[AppNapHelper] Obtained selector for 'endActivity:': {endActivitySel}");

            // Call the Objective‑C method.
            ObjCRuntime.objc_msgSend_Void(processInfo, endActivitySel, token);
            ObjCRuntime.objc_msgSend(token, ObjCRuntime.sel_registerName("release"));
            Console.WriteLine("[AppNapHelper] Activity ended.");
        }
    }
}
