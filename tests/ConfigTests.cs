/*
 * Checks that ModConfig.Init writes a settings file with its defaults, and that an edited value in
 * that file is read back when Init runs again.
 */
using BepInEx.Configuration;
using CocoaBoss;
using Xunit;

/// <summary>
/// xunit runs tests that share a collection one at a time, which matters because ModConfig keeps
/// its settings in static members that Init replaces.
/// </summary>
[Collection("ModConfig")]
public class ConfigTests
{
    [Fact]
    public void SettingsFileIsWrittenWithDefaultsAndAUserEditIsReadBack()
    {
        string path = Path.Combine(Path.GetTempPath(), "cocoa-cfg-" + Guid.NewGuid().ToString("N"), "test.cfg");
        ModConfig.Init(new ConfigFile(path));
        string text = File.ReadAllText(path);
        Assert.Contains("[Testing]", text);
        Assert.Contains("Skip To Phase = 1", text);
        Assert.Contains("[No Fear]", text);

        File.WriteAllText(path, text.Replace("Skip To Phase = 1", "Skip To Phase = 4"));
        ModConfig.Init(new ConfigFile(path));
        Assert.Equal(4, ModConfig.TestStartPhase.Value);
    }
}
