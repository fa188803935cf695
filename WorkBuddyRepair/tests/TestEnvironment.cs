using System;
using System.IO;
using System.Runtime.CompilerServices;
using WorkBuddyRepair.Config;
using Xunit;

// The helper keeps its config folder and logs in process-wide state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkBuddyRepair.Tests;

/// <summary>Points the helper's folders at one temporary root before any of its code runs.</summary>
internal static class TestEnvironment
{
    public static readonly string Root = Directory.CreateTempSubdirectory("wb-repair-").FullName;
    public static string ConfigDir => Path.Combine(Root, "cfg");
    public static string Home => Path.Combine(Root, "home");
    public static string InstallDir => Path.Combine(Root, "install");
    public static string LocalAppData => Path.Combine(Root, "local");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("WORKBUDDY_CONFIG_DIR", ConfigDir);
        Environment.SetEnvironmentVariable("USERPROFILE", Home);
        Environment.SetEnvironmentVariable("WB_REPAIR_INSTALL_DIR", InstallDir);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", LocalAppData);
        Environment.SetEnvironmentVariable("WORKBUDDY_APP_NAME", null);
        Environment.SetEnvironmentVariable("WORKBUDDY_FALLBACK_HOME", null);
    }

    /// <summary>Empties the root, as on a machine where nothing has been created yet.</summary>
    public static void Reset()
    {
        Directory.Delete(Root, recursive: true);
        Directory.CreateDirectory(Root);
    }

    public static void WriteAppConfig(string json)
    {
        var path = DirPolicyConfig.GetAppConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    public static T WithEnvironment<T>(string name, string? value, Func<T> action)
    {
        var saved = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try { return action(); }
        finally { Environment.SetEnvironmentVariable(name, saved); }
    }
}
