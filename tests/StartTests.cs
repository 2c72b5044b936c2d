/*
 * Boots the game, starts a classic run from the console, and checks the startup log for the
 * plugin, its bark clips, the health floor hook, the 24 realms and its content pack, and then that
 * a stage begins.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginLoadsWithItsContentAndHookAndATypedRunStarts()
    {
        var (log, _) = Game.Play("", "screen\ntransition_command \"gamemode ClassicRun; host 0;\"\npregame_start_run\nwait 2\nquit\n");
        Assert.Contains("CocoaMultiverse 1.0.0 loaded. Cocoa is ready for pets - in 24 universes.", log);
        Assert.Contains("Cocoa bark clips loaded: 3", log);
        // The pattern requires a count of at least 1.
        Assert.Matches(@"Health floor hook: [1-9]\d* health write\(s\) guarded in TakeDamageProcess", log);
        Assert.Contains("Multiverse gauntlet: 24 realms registered.", log);
        Assert.DoesNotContain("Scene bundle missing", log);
        Assert.Matches("Pack com.selrora.cocoamultiverse: bodies CocoaBody .*; masters CocoaMaster .*entity states CocoaSpawn CocoaMain .*; items CocoaNoFear; .*scenes sdCocoaIsland", log);
        Assert.Contains("[Screen] Singleplayer", log);
        Assert.Contains("Stage begins: ", log);
    }
}
