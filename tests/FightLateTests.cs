using System.Text.RegularExpressions;
using Xunit;

// The late fight, played by typed commands: the finale's banish, the beam struggle, Cocoa's defeat
// with its drops and portals, and the No Fear item.
public class FightLateTests
{
    // Fast-forwards to the given phase past the pup horde, with the gauntlet off.
    private static string Skip(int phase) =>
        $"[Testing]\nSkip To Phase = {phase}\n[Phase 4]\nHorde Time Limit = 1\n[Multiverse]\nEnabled = false\n";

    private static string Repeat(string commands, int times) => string.Concat(Enumerable.Repeat(commands, times));

    [Fact]
    public void TheBanishZoneBanishesHerInTheFinale()
    {
        var (log, _) = Game.Play(Skip(5), Game.ToIslandWith(Enumerable.Repeat("Item_Knurl", 8).ToArray())
            + Repeat("wait 1\ninteract CocoaBanishZone\n", 60) + "quit\n");
        Assert.Contains("you can FLY!", log);
        Assert.Contains("Commando banished ??? Cocoa ???!", log);
    }

    [Fact]
    public void BeamStruggleIsWonByPushesAtThePedestals()
    {
        // From before the struggle begins, the player mashes Interact at a pedestal for 40 s.
        var (log, _) = Game.Play(Skip(7), Game.ToIsland + "wait 50\n" + Repeat("interact CocoaBeamPedestal\n", 2000) + "quit\n");
        Assert.Contains("MASH Interact", log);
        Assert.Contains("Your beam breaks through!", log);
        Assert.DoesNotContain("His beam overpowers yours", log);
        Assert.DoesNotContain("Beam struggle time limit reached", log);
    }

    [Theory]
    [InlineData("CocoaFinishPortal", "Run over: MainEnding")]
    [InlineData("CocoaContinuePortal", "Advancing to ")]
    public void DefeatDropsNoFearAndOpensBothPortals(string portal, string result)
    {
        // Past the struggle, the player shoots the Mini Cocoa turrets and Cocoa until she falls.
        var (log, _) = Game.Play(Skip(9), Game.ToIslandWith("Item_Knurl", "Item_Knurl") + "wait 60\n"
            + Repeat("hit CocoaTurretBody 10000000\nhit CocoaBody 1000000000\nwait 0.2\n", 300)
            + $"interact {portal}\nwait 1\nquit\n");
        Assert.Contains("Grand Supreme Cocoa explodes", log);
        Assert.Contains("Commando picked up No Fear", log);
        string after = log.Substring(log.LastIndexOf($"> interact {portal}"));
        Assert.Contains(result, after);
    }

    [Fact]
    public void NoFearStacksInCombatAddDamageAndClearOutOfIt()
    {
        int Stacks(string screen)
        {
            Match m = Regex.Match(screen, @"bdCocoaNoFear x(\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
        float Damage(string screen) => float.Parse(Regex.Match(screen, @"Commando: .*Damage ([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        // Cocoa is pet to sit still for a long while; then the player fights her for about 2 s,
        // then 2 s more, then stops.
        var (log, _) = Game.Play("[Bark Phase]\nPet Stun Duration = 40\n[No Fear]\nSeconds In Combat Per Stack = 0.5\nDamage Per Stack (%) = 10\n",
            Game.ToIslandWith("Item_CocoaNoFear", "Item_Knurl", "Item_Knurl")
            + "wait 6\nhit CocoaBody 2500\nwait 0.5\nhit CocoaBody 2500\nwait 3\ninteract CocoaPetZone\nwait 7\nscreen\n"
            + Repeat("hit CocoaBody 1\nwait 0.5\n", 4) + "screen\n" + Repeat("hit CocoaBody 1\nwait 0.5\n", 4) + "screen\n"
            + "wait 6\nscreen\nquit\n");
        Assert.Contains("Commando pet Cocoa.", log);
        string[] screens = log.Split("> screen").Skip(1).ToArray();
        Assert.Equal(0, Stacks(screens[0]));
        Assert.InRange(Stacks(screens[1]), 3, 5);
        Assert.InRange(Stacks(screens[2]), 7, 9);
        // Each stack adds 10 % of the damage the player has without them.
        foreach (string screen in screens[1..3])
            Assert.Equal(Damage(screens[0]) * (1f + 0.1f * Stacks(screen)), Damage(screen), 0.05f);
        Assert.DoesNotContain("bdCocoaNoFear", screens[3]);
        Assert.Equal(Damage(screens[0]), Damage(screens[3]));
    }
}
