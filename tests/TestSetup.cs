// Keeps AppInfo.DataFolder (settings, token, event log) in a temporary folder instead of the real
// home, and runs the tests one at a time since AppSettings and EventLog are process-wide.
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Obdavel.Scada.Tests;

internal static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        string home = Path.Combine(Path.GetTempPath(), "obdavel-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }
}
