using System.Runtime.CompilerServices;

namespace LormeVio.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The connector keeps its data under LocalAppData; off Windows that folder follows
    /// XDG_DATA_HOME, so the tests get a fresh one of their own.
    /// </summary>
    public static readonly string LocalAppData = Directory.CreateTempSubdirectory("lormevio-tests-appdata-").FullName;

    [ModuleInitializer]
    internal static void Initialize() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
}
