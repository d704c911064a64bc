/*
 * Reports whether the device is a phone; as written, it returns false in every case.
 */
using Avalonia.Controls;

namespace eldaTor.Models
{
    public static class PhoneCheck
    {
        public static bool IsDevicePhone()
        {
            if (Design.IsDesignMode)
                return false;
            return false;
        }
    }
}
