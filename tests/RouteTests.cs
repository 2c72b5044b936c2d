/*
 * Checks both ways onto Cocoa's Island: the title menu's Fight Cocoa button with its item picker,
 * and the Golden Bone portal in a normal run. Each test reads the log and, where it matters, the
 * settings file saved by the game.
 */
using Xunit;

public class RouteTests
{
    [Fact]
    public void FightCocoaButtonGivesThePickedItemsOnTheIsland()
    {
        var (log, settings) = Game.Play("", "click CocoaQuickFightButton\nclick Item_Crowbar\nclick Item_Crowbar\n"
            + "click Button_START FIGHT\nwait 1\npregame_start_run\nwait 15\nscreen\nquit\n");
        Assert.Contains("Fight Cocoa button added to the title menu.", log);
        // The two Crowbar clicks count as two items.
        Assert.Contains("Fight Cocoa: Monsoon, 2 item(s) given", log);
        Assert.Contains("Cocoa's Island built.", log);
        Assert.Contains("HAHAHAHA", log.Substring(log.LastIndexOf("> screen")));
        // The pick is written back to the settings file as a name and a count.
        Assert.Contains("Last Selection = Crowbar:2", settings);
    }

    [Fact]
    public void PickerAddsRemovesAndStopsAtTheItemLimit()
    {
        var (log, _) = Game.Play("[Fight Cocoa]\nItem Limit = 2\n", "click CocoaQuickFightButton\n"
            + "click Item_Crowbar\nclick Item_Hoof\nclick Item_Crowbar\nscreen\n"
            + "click Item_Hoof right\nkey LeftShift\nclick Item_Crowbar\nclick Item_Hoof right\nscreen\nclick Button_Clear\nscreen\nquit\n");
        string[] screens = log.Split("> screen").Skip(1).ToArray();
        // Under a limit of 2, the third click, on Crowbar, leaves the count at 2.
        Assert.Contains("Items: 2 / 2", screens[0]);
        // The right clicks and the shifted click bring the count down to 0, and Clear leaves it
        // there.
        Assert.Contains("Items: 0 / 2", screens[1]);
        Assert.Contains("Items: 0 / 2", screens[2]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GoldenBoneOpensThePortalToTheIsland(bool found)
    {
        var (log, _) = Game.Play("[Access]\nPortal Stage Number = 1\n", "transition_command \"gamemode ClassicRun; host 0;\"\n"
            + "pregame_start_run\nwait 3\n" + (found ? "interact CocoaGoldenBone\n" : "") + "goto 0 0 55\nwait 95\n"
            + "interact CocoaEntryPortal\nwait 3\nquit\n");
        Assert.Contains("Something golden glints somewhere on this stage", log);
        Assert.Contains("The Teleporter is charged.", log);
        // Equal with found checks both ways: without the bone there is no message and no island.
        Assert.Equal(found, log.Contains("found the Golden Bone!"));
        Assert.Equal(found, log.Contains("Cocoa's Island built."));
    }
}
