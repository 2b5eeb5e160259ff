using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace alreTia.Tests;

/// <summary>
/// Points the program's data root (LocalApplicationData, which follows XDG_DATA_HOME on Linux) at a
/// fresh temporary folder before any test runs, keeps HTTP on this machine, initialises the audio
/// output, and gives tests their own scratch folders and free loopback ports.
/// </summary>
public static class TestEnvironment
{
    public static string DataHome { get; private set; } = "";

    [ModuleInitializer]
    public static void Init()
    {
        DataHome = Path.Combine(Path.GetTempPath(), "alreTia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // Loopback goes direct; the internet hosts the program falls back to (AcoustID, iTunes,
        // Deezer) go to a closed local port, so no test leaves this machine.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", BypassOnLocal: true);
        // The audio engine initialises BASS when the program starts; the decoding services rely on
        // that, so the tests start the engine before any of them runs.
        _ = alreTia.Services.BassAudioEngine.Instance;
    }

    public static string NewTempDir()
    {
        string dir = Path.Combine(DataHome, "scratch", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>
/// Runs a class's tests in the order they are written (metadata order).
/// </summary>
public class DeclarationOrderer : Xunit.Sdk.ITestCaseOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : Xunit.Abstractions.ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
}
