using System.Runtime.CompilerServices;

namespace GallaLor.Tests;

// Every test run gets its own settings database: ProgramConfig.DatabaseFilePath lies under
// ApplicationData, which on Linux is $XDG_CONFIG_HOME.
internal static class TestEnvironment
{
    /// <summary>
    /// A fresh GUID per run keeps concurrent runs apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "gallalor-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs once when the test assembly loads, before any test code, so the variables below are set
    /// before anything reads them.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        // The notifier's pipe lies in the temp folder on Linux: keep it private to this test run.
        Environment.SetEnvironmentVariable("TMPDIR", Root);
        Environment.SetEnvironmentVariable("GALLALOR_GALVATRA_MODEL_ROOT", Path.Combine(Root, "models"));
        // No test reaches the product's own hosts: until a test starts the portal stand-in, the endpoints point at a closed loopback port.
        PortalStandIn.PointSettingsAt("http://127.0.0.1:9");
    }

    public static string NewFolder()
    {
        // Each call yields a new empty folder under Root.
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
