using System.Runtime.InteropServices;

namespace eldaTor.Models
{
    /// <summary>
    /// Raw calls into the Objective-C runtime (libobjc), macOS only.
    /// </summary>
    public static class ObjCRuntime
    {
        private const string LibObjC = "/usr/lib/libobjc.dylib";

        [DllImport(LibObjC)]
        public static extern nint objc_getClass(string name);

        [DllImport(LibObjC)]
        public static extern nint sel_registerName(string name);

        [DllImport(LibObjC)]
        public static extern nint objc_msgSend(nint receiver, nint selector);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        public static extern nint objc_msgSend_IntPtr(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        public static extern nint objc_msgSend_IntPtr_UInt64_IntPtr(nint receiver, nint selector, ulong arg1, nint arg2);

        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        public static extern void objc_msgSend_Void(nint receiver, nint selector, nint arg);
    }

    // NSProcessInfo activity options (Foundation's NSActivityOptions).
    [Flags]
    public enum NSActivityOptions : ulong
    {
        IdleDisplaySleepDisabled = 1UL << 40,
        IdleSystemSleepDisabled = 1UL << 20,
        UserInitiated = 0x00FFFFFFUL | IdleSystemSleepDisabled
    }
}
