using System.Runtime.CompilerServices;

namespace AutoPT.Tests;

/// <summary>
/// Points LocalApplicationData at a temporary folder before any test runs, so device ids, update
/// staging and logs stay out of the user's profile.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "autopt-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public static string NewFolder()
    {
        var path = Path.Combine(DataHome, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
