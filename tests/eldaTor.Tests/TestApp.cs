using Avalonia;
using Avalonia.Headless;
using eldaTor.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace eldaTor.Tests;

// Runs the program's own App headless; its saved data goes to a fresh folder, not the user's.
public static class TestApp
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "eldaTor-tests-" + Guid.NewGuid().ToString("N"));

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("HOME", DataHome);
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
