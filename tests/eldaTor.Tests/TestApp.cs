using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using eldaTor.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// The program keeps its state in static classes, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eldaTor.Tests;

// Runs the program's own App headless; its saved data goes to a fresh folder, not the user's.
public static class TestApp
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "eldaTor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void UseFreshDataFolder()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataHome);
        // A fresh account: its data folder (~/.local/share) not made yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataHome, "share"));
        Environment.SetEnvironmentVariable("HOME", DataHome);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
