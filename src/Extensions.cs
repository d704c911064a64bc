namespace Germ;

public static class Extensions
{
    // Time of day as the app shows it elsewhere, e.g. "3:26 PM".
    public static string ToUserTimeString(DateTime time) => time.ToString("h:mm tt");
}
