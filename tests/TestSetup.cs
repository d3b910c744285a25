using System.Runtime.CompilerServices;
using StubProvider;

namespace BeastXtreamPlayer.Tests;

static class TestSetup
{
    // Settings.Dir lives under the user's application data; the tests get a folder of their own.
    [ModuleInitializer]
    internal static void UseTempDataFolder()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("bxp-tests").FullName);

    static readonly Lazy<StubServer> Shared = new(() => StartStub());

    /// <summary>The stand-in provider, started once on a free loopback port.</summary>
    public static StubServer Stub => Shared.Value;

    public static StubServer StartStub()
    {
        var s = new StubServer(Path.Combine(AppContext.BaseDirectory, "provider.json"));
        s.Start();
        return s;
    }

    public static SourceConfig Xtream(string user = "demo", string pass = "demo", string format = "ts")
        => new() { Kind = "xtream", Server = Stub.Url, Username = user, Password = pass, Format = format };
}
