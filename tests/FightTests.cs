/*
 * Plays whole Cocoa fights through Game.Play with console scripts and checks the printed log. It
 * covers her arrival, the health floor under a huge hit, stopping her bark by petting or a treat,
 * the cough infection, a grab broken by a second player, and an automatic run to her defeat.
 * Screen dumps are found by splitting the log on the echoed "> screen" command, and Boss reads her
 * bar from one dump. Each Play boots a fresh game.
 */
using System.Text.RegularExpressions;
using Xunit;

public class FightTests
{
    private static (int health, int full) Boss(string screen)
    {
        // The lazy match stays on one line and takes the first bar on the screen, e.g. "Boss
        // Cocoa: 1200 / 4800" gives (1200, 4800).
        Match m = Regex.Match(screen, @"Boss [^\n]*?: (\d+) / (\d+)");
        Assert.True(m.Success, "no boss bar on screen");
        return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
    }

    [Fact]
    public void CocoaIsSummonedWithHerBossGroup()
    {
        var (log, _) = Game.Play("", Game.ToIsland + "screen\nwait 6\nscreen\nquit\n");
        // Skip(1) drops everything before the first echoed screen command, so screens[0] is the
        // first dump's output.
        string[] screens = log.Split("> screen").Skip(1).ToArray();
        Assert.DoesNotContain("Boss ", screens[0]);
        // After the 6 s wait she must be on screen at full health.
        var (health, full) = Boss(screens[1]);
        Assert.Equal(full, health);
    }

    [Fact]
    public void HitFarPastTheFloorStopsAtItAndStartsTheNextTransform()
    {
        // The hit is far beyond any health she has, so she must survive a second later.
        var (log, _) = Game.Play("", Game.ToIsland + "wait 6\nhit CocoaBody 100000000\nwait 1\nscreen\nquit\n");
        var (health, full) = Boss(log.Substring(log.LastIndexOf("> screen")));
        // The range of 1 to full - 1 proves both that damage landed and that she did not die.
        Assert.InRange(health, 1, full - 1);
        Assert.Contains("Cocoa rises into the sky", log);
    }

    // The treats lie 22-45 m around the island's centre; the player walks a 3 m grid over that
    // ring until one is under foot.
    private static readonly string SearchForTreats = string.Concat(
        from x in Enumerable.Range(-16, 33) from z in Enumerable.Range(-16, 33)
        let r = Math.Sqrt(x * x + z * z) * 3 where r >= 20 && r <= 47
        select $"goto {x * 3} 0.5 {z * 3}\n");

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PettingOrATreatStopsTheBark(bool treat)
    {
        // A treat cell is kept when 3 * sqrt(x² + z²) lies between 20 and 47 m, e.g. x = 7, z = 0
        // gives goto 21 0.5 0 at 21 m.
        var (log, _) = Game.Play("", Game.ToIsland + "wait 6\nhit CocoaBody 2500\nwait 0.5\nhit CocoaBody 2500\nwait 3\n"
            + (treat ? SearchForTreats : "interact CocoaPetZone\n") + "wait 1\nquit\n");
        Assert.Contains("Cocoa is barking!", log);
        Assert.Contains(treat ? "Commando found a treat! Cocoa stops barking." : "Commando pet Cocoa.", log);
    }

    [Fact]
    public void CoughGasInfectsThePlayer()
    {
        // The test skips straight to phase 3, and 90 one-second waits give the automatic run time
        // to cough.
        var (log, _) = Game.Play("[Testing]\nSkip To Phase = 3\nAutomatic Test Run = true\n", string.Concat(Enumerable.Repeat("wait 1\nscreen\n", 90)));
        Assert.Contains("[autotest] CocoaCough", log);
        // The infection buff must appear after the first cough line, not merely somewhere in the
        // log.
        Assert.Contains("bdCocoaInfection", log.Substring(log.IndexOf("[autotest] CocoaCough", StringComparison.Ordinal)));
    }

    [Fact]
    public void AnotherPlayerFreesTheGrabbedOneAndDazesHer()
    {
        // Two players keep far from her, side by side, jumping across the chasm every 2 s; each half
        // second player 1, then player 2, tries the Discombobulate zone. With no grab cooldown she
        // lunges again as soon as she can act.
        string play = string.Concat(Enumerable.Range(0, 80).Select(i =>
        {
            // i / 4 % 2 flips every four half-second steps: i = 0 to 3 stand at (16, 40), and i =
            // 4 to 7 at (-16, -40).
            string at = i / 4 % 2 == 0 ? "16 0.5 40" : "-16 0.5 -40";
            return $"player 1\ngoto {at}\nplayer 2\ngoto {at}\nwait 0.5\nplayer 1\ninteract CocoaDiscombobulateZone\nplayer 2\ninteract CocoaDiscombobulateZone\n";
        }));
        var (log, _) = Game.Play("[Testing]\nSkip To Phase = 3\n[Phase 3]\nGrab Cooldown = 0\nGrab Damage (x damage stat per second) = 0.1\n[Multiverse]\nEnabled = false\n",
            Game.ToIslandWith(Enumerable.Repeat("Item_Knurl", 8).ToArray()) + "wait 20\n" + play + "quit\n", players: 2);
        // Each piece holds what happened after one grab, up to the next grab.
        string[] grabs = log.Split("Cocoa grabbed Commando!").Skip(1).ToArray();
        Assert.True(grabs.Length >= 2, log);
        foreach (string grab in grabs.Take(2))
        {
            // The grabbed player is refused; the other frees him and she is dazed for 10 s.
            int refused = grab.IndexOf("CocoaDiscombobulateZone(Clone) is not available for interaction (Disabled).", StringComparison.Ordinal);
            int freed = grab.IndexOf("Commando discombobulated Cocoa!", StringComparison.Ordinal);
            // If either message is missing (index -1) or the refusal comes after the freeing, the
            // range check fails.
            Assert.InRange(refused, 0, freed);
            string dazed = grab.Substring(freed).Split("Cocoa is winding up a lunge!")[0];
            // Fourteen half-second waits between the freeing and her next wind-up make at least 7
            // s.
            Assert.True(Regex.Matches(dazed, "> wait 0.5").Count >= 14, dazed);
        }
    }

    [Fact]
    public void AutomaticRunWithoutTheGauntletReachesTheDefeatAndQuits()
    {
        // The empty script with runOnSeconds of 3600 lets the automatic run play the whole fight
        // alone.
        var (log, _) = Game.Play("[Testing]\nAutomatic Test Run = true\n[Multiverse]\nEnabled = false\n", "", runOnSeconds: 3600f);
        Assert.Contains("[autotest] Cocoa defeated - the fight completed. Quitting in 25 s.", log);
        Assert.Contains("picked up No Fear", log);
        Assert.Contains("[autotest] quitting (complete).", log);
        // With the multiverse disabled, no realm may start.
        Assert.DoesNotContain("Realm 1/", log);
    }
}
