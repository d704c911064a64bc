using System;
using System.Diagnostics;

namespace eldaTor
{
    /// <summary>
    /// Answers whether sound currently goes to an external speaker (Bluetooth or USB). Only Linux
    /// tells this here, through the default sink of the sound server (`pactl get-default-sink`);
    /// elsewhere, or when the sound server can't be asked, the answer is no.
    /// </summary>
    public static class ExternalSpeakerDetector
    {
        public static bool IsExternalSpeakerDetected()
        {
            if (!OperatingSystem.IsLinux())
                return false;

            try
            {
                using var process = Process.Start(new ProcessStartInfo("pactl", "get-default-sink")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                });
                if (process == null)
                    return false;

                string sink = process.StandardOutput.ReadToEnd();
                process.WaitForExit(1000);
                return sink.Contains("bluez", StringComparison.OrdinalIgnoreCase)
                       || sink.Contains("usb", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
