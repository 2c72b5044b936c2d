/*
 * Checks Gauntlet.BuildOrder in-process. Each case writes its settings to a fresh config file,
 * loads it into ModConfig and compares the zero-based realm order, joined by commas.
 */
using BepInEx.Configuration;
using CocoaBoss;
using Xunit;

[Collection("ModConfig")]
public class GauntletTests
{
    private static string Order(string settings)
    {
        string path = Path.Combine(Path.GetTempPath(), "cocoa-order-" + Guid.NewGuid().ToString("N"), "test.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, settings);
        ModConfig.Init(new ConfigFile(path));
        // The realms are registered only once per test process, after the application object is
        // created.
        if (Gauntlet.All.Count == 0)
        {
            RoR2.RoR2Application.Create();
            Gauntlet.Init();
        }
        return string.Join(",", Gauntlet.BuildOrder());
    }

    /// <summary>
    /// Realms 3 and 5 give "2,4". Empty, non-numeric, repeated and out-of-range entries are
    /// dropped. Skip To Realm 8 starts at realm 8 and keeps only what follows it.
    /// </summary>
    [Theory]
    [InlineData("[Multiverse]\nRealms = all\n", "0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23")]
    [InlineData("[Multiverse]\nRealms = 3,,x 5 3 25\n", "2,4")]
    [InlineData("[Multiverse]\nRealms = 3,5,8,2\n[Testing]\nSkip To Realm = 8\n", "7,1")]
    [InlineData("[Multiverse]\nRealms = 3,5\n[Testing]\nSkip To Realm = 9\n", "2,4")]
    [InlineData("[Multiverse]\nEnabled = false\n", "")]
    [InlineData("[Testing]\nSkip To Phase = 9\n", "")]
    public void RealmOrderFollowsTheSettings(string settings, string order) => Assert.Equal(order, Order(settings));

    [Fact]
    public void ShuffleKeepsTheChosenRealms()
    {
        string shuffled = Order("[Multiverse]\nRealms = 1,2,3,4,5,6\nShuffle Realms = true\n");
        // Sorting must return exactly 0 to 5, so shuffling neither loses nor repeats a realm.
        Assert.Equal("0,1,2,3,4,5", string.Join(",", shuffled.Split(',').Select(int.Parse).OrderBy(i => i)));
    }
}
