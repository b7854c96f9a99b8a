using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ReachQ.Tests;

/// <summary>
/// Points the program's data folder (LocalApplicationData) at a fresh temporary folder before any
/// app code runs, so no test reads or writes the real profile.
/// </summary>
internal static class TestProfile
{
    public static string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "ReachQ.Tests", Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(DataFolder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(DataFolder, recursive: true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        if (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) != DataFolder)
            throw new InvalidOperationException("The tests need a temporary LocalApplicationData folder (XDG_DATA_HOME).");
    }
}
