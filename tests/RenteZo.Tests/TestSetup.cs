using System.Runtime.CompilerServices;
using Xunit;

// The app keeps static state (the IM SDK, the signed-in user, LocalKv's cache), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenteZo.Tests;

static class TestSetup
{
    /// <summary>LocalApplicationData (and with it LocalKv, the session and E2E keys) goes to a fresh folder per run.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rentezo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
