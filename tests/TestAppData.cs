/*
 * Points the application-data folder at a fresh temporary directory before any test runs, so the
 * tests never read or write the real settings, accounts or audit logs. On Linux .NET takes that
 * folder from XDG_CONFIG_HOME.
 */
using System.Runtime.CompilerServices;

namespace BriveRen.Tests;

internal static class TestAppData
{
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable(
            "XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("briveren-tests-").FullName);
}
