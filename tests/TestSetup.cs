using System.Runtime.CompilerServices;

namespace TelbeRen.Tests;

static class TestSetup
{
    /// <summary>
    /// Runs when the test assembly loads, before any test reaches ProfileService, whose Root is
    /// read from ApplicationData ($XDG_CONFIG_HOME on Linux) on first use.
    /// </summary>
#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Init()
    {
        var dir = Directory.CreateTempSubdirectory("telberen-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        // server.json names a server, so the licence tests show that it alone turns nothing on.
        Directory.CreateDirectory(Path.Combine(dir, "TelbeRen"));
        File.WriteAllText(Path.Combine(dir, "TelbeRen", "server.json"), """{ "ApiUrl": "http://127.0.0.1:9/" }""");
    }
}
