/*
 * Keeps a macOS machine from idle-sleeping by holding one IOKit power assertion, made through
 * P/Invoke calls into IOKit and CoreFoundation. The assertion ID lives in a static field that also
 * works as the on/off flag. PreventSleep creates an assertion only while that field is zero.
 * AllowSleep releases the assertion and sets the field back to zero, so either call can be
 * repeated safely in any order.
 */
using System;
using System.Runtime.InteropServices;

public static class SleepPreventer
{
    private const uint kIOPMAssertionLevelOn = 255;
    private static IntPtr assertionID = IntPtr.Zero;
    /// <summary>
    /// Created once when the class is first used, and shared by every assertion request.
    /// </summary>
    private static readonly IntPtr kIOPMAssertionTypeNoIdleSleep = GetNoIdleSleepType();

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    private static extern int IOPMAssertionCreateWithName(
        IntPtr AssertionType,
        uint AssertionLevel,
        IntPtr AssertionName,
        out IntPtr AssertionID);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    private static extern int IOPMAssertionRelease(IntPtr AssertionID);

    // IOKit takes its assertion type and name as CFStrings.
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern IntPtr CFStringCreateWithCString(IntPtr alloc, string cStr, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRelease(IntPtr cf);

    private const uint kCFStringEncodingUTF8 = 0x08000100;

    // Get the kIOPMAssertionTypeNoIdleSleep constant
    private static IntPtr GetNoIdleSleepType()
    {
        return CFStringCreateWithCString(IntPtr.Zero, "NoIdleSleepAssertion", kCFStringEncodingUTF8);
    }

    public static void PreventSleep()
    {
        if (assertionID != IntPtr.Zero)
            return; // Already preventing sleep

        var reasonForActivity = CFStringCreateWithCString(IntPtr.Zero,
            "eldaTor requires continuous gamepad input processing.", kCFStringEncodingUTF8);

        int result = IOPMAssertionCreateWithName(
            kIOPMAssertionTypeNoIdleSleep,
            kIOPMAssertionLevelOn,
            reasonForActivity,
            out assertionID);

        // Released whether or not creation succeeded, since this method created the reason string.
        CFRelease(reasonForActivity);

        if (result == 0)
        {
            Console.WriteLine($"Sleep prevented with assertion ID: {assertionID}");
        }
        else
        {
            Console.WriteLine($"Failed to create sleep prevention assertion. Error: {result}");
        }
    }

    public static void AllowSleep()
    {
        if (assertionID != IntPtr.Zero)
        {
            IOPMAssertionRelease(assertionID);
            // Resetting to zero lets a later PreventSleep create a new assertion and makes a
            // repeated AllowSleep do nothing.
            assertionID = IntPtr.Zero;
            Console.WriteLine("Sleep allowed again.");
        }
    }
}
