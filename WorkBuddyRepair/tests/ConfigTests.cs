/*
 * Tests how the workspace root is read from app-config.json, with fallback to the Home default,
 * and how the data folder name is read from the install's product.json. Each test resets the
 * shared temp root first.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using WorkBuddyRepair.Config;
using Xunit;

namespace WorkBuddyRepair.Tests;

public class ConfigTests
{
    private static string ClawChildPath() =>
        DirPolicyConfig.ResolveTargetPath(DirPolicyConfig.Entries.Single(e => e.Kind == "claw-workspace-child"));

    [Fact]
    public void WorkspaceRootComesFromAppConfigElseDefault()
    {
        TestEnvironment.Reset();
        Assert.Null(DirPolicyConfig.ResolveConfiguredWorkspaceRoot(out var missingReason));
        Assert.Null(missingReason);
        Assert.Equal(Path.Combine(TestEnvironment.Home, "WorkBuddy", "Claw"), ClawChildPath());

        var configured = Path.Combine(TestEnvironment.Root, "workspace");
        // The value is padded with spaces to show it is trimmed before use.
        TestEnvironment.WriteAppConfig(JsonConvert.SerializeObject(new { defaultWorkspacePath = " " + configured + " " }));
        Assert.Equal(configured, DirPolicyConfig.ResolveConfiguredWorkspaceRoot(out var validReason));
        Assert.Null(validReason);
        Assert.Equal(Path.Combine(configured, "Claw"), ClawChildPath());
    }

    /// <summary>
    /// Each bad config gives a null root, a reason starting with the given text and the default
    /// Claw path. For unparsable JSON only the prefix is fixed, because the parser's message
    /// follows it.
    /// </summary>
    [Theory]
    [InlineData(@"{""defaultWorkspacePath"": ""relative\\ws""}", @"defaultWorkspacePath 非绝对路径或含 ..：relative\ws")]
    [InlineData(@"{""defaultWorkspacePath"": ""/data/../ws""}", "defaultWorkspacePath 非绝对路径或含 ..：/data/../ws")]
    [InlineData("null", "app-config.json 解析为空")]
    [InlineData("{not json", "读取 app-config.json 失败：")]
    public void InvalidWorkspaceConfigFallsBackWithReason(string json, string reasonPrefix)
    {
        TestEnvironment.Reset();
        TestEnvironment.WriteAppConfig(json);

        Assert.Null(DirPolicyConfig.ResolveConfiguredWorkspaceRoot(out var reason));
        Assert.StartsWith(reasonPrefix, reason);
        Assert.Equal(Path.Combine(TestEnvironment.Home, "WorkBuddy", "Claw"), ClawChildPath());
    }

    /// <summary>
    /// A padded name is trimmed. A name containing .., unparsable JSON and a missing product.json
    /// all fall back to .workbuddy.
    /// </summary>
    [Theory]
    [InlineData(@"{""dataFolderName"": "" .codebuddy ""}", ".codebuddy")]
    [InlineData(@"{""dataFolderName"": ""..\\elsewhere""}", ".workbuddy")]
    [InlineData("{broken", ".workbuddy")]
    [InlineData(null, ".workbuddy")]
    public void DataFolderNameComesFromProductJson(string? productJson, string expectedFolder)
    {
        TestEnvironment.Reset();
        if (productJson != null)
        {
            var cli = Directory.CreateDirectory(Path.Combine(TestEnvironment.InstallDir, "app.asar.unpacked", "cli"));
            File.WriteAllText(Path.Combine(cli.FullName, "product.json"), productJson);
        }
        // ConfigDir is resolved once per process, so the resolver itself is called here.
        var resolve = typeof(WorkbuddyDataDir).GetMethod("Resolve", BindingFlags.NonPublic | BindingFlags.Static)!;

        // WORKBUDDY_CONFIG_DIR is cleared for this call so the resolver derives the folder from
        // Home and product.json, not from the override set when the module starts.
        var dir = TestEnvironment.WithEnvironment("WORKBUDDY_CONFIG_DIR", null, () => (string)resolve.Invoke(null, null)!);

        Assert.Equal(Path.Combine(TestEnvironment.Home, expectedFolder), dir);
    }
}
