using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace eldaTor;

/// <summary>
/// Turns an image path (an avares:// address or a file on disk) into a bitmap; null when there is none.
/// </summary>
public class StringToBitmapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path))
            return null;
        if (path.StartsWith("avares://", StringComparison.Ordinal))
            return new Bitmap(AssetLoader.Open(new Uri(path)));
        return File.Exists(path) ? new Bitmap(path) : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Gives the height that keeps a width at the aspect ratio in the parameter (width / height, e.g. "1.7778").
/// </summary>
public class AspectRatioConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not double width)
            return null;
        double ratio = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && r > 0 ? r : 16.0 / 9.0;
        return width / ratio;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
