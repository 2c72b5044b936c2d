using System.Text.RegularExpressions;
using Xunit;

// Each realm played alone by the automatic run, from the beam struggle on: once Cocoa has landed
// in the realm at full health, the realm's mechanic takes health from her, and the realm ends and
// hands on to the end of the gauntlet and her defeat. A player's own commands may join the
// automatic run's (R07's AutoTest never stands on its control point, so the player does).
public static class RealmRun
{
    public static string Settings(int realm) => $"[Testing]\nAutomatic Test Run = true\nSkip To Phase = 8\n[Multiverse]\nRealms = {realm}\n";

    public static void Check(int realm, string eachSecond = "") =>
        Verify(Game.Play(Settings(realm), string.Concat(Enumerable.Repeat("wait 1\nscreen\n" + eachSecond, 200))).Log);

    /// <summary>The boss bar's readings on screen from the realm's start to its end.</summary>
    public static List<(int health, int full)> Bars(string log)
    {
        int start = log.IndexOf("Realm 1/1: ", StringComparison.Ordinal), end = log.IndexOf("[autotest] stage 900", StringComparison.Ordinal);
        Assert.True(start >= 0 && end > start, "the realm did not start and end");
        return Regex.Matches(log.Substring(start, end - start), @"\[Screen\] Boss [^\n]*?: (\d+) / (\d+)")
            .Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).ToList();
    }

    public static void Verify(string log)
    {
        var bars = Bars(log);
        int landed = bars.FindIndex(b => b.health == b.full);
        Assert.True(landed >= 0 && bars.Skip(landed + 1).Any(b => b.health < b.full), "the realm's mechanic took no health from Cocoa");
        Assert.Contains("[autotest] Cocoa defeated - the fight completed.", log);
    }
}

public class RealmTests1 { [Theory, InlineData(1), InlineData(2), InlineData(3), InlineData(4), InlineData(5), InlineData(6)] public void RealmRuns(int realm) => RealmRun.Check(realm); }
public class RealmTests2 { [Theory, InlineData(8), InlineData(9), InlineData(10), InlineData(11), InlineData(12)] public void RealmRuns(int realm) => RealmRun.Check(realm); }
public class RealmTests7 { [Fact] public void OverwatchPointIsCapturedByThePlayer() => RealmRun.Check(7, "goto 0 0 -6\n"); }
// R17's AutoTest guesses wrong first, so the player names the ghost: reads the three evidence
// stations, reads the evidence on the HUD, dials the Journal to the one type whose needs match
// it exactly (the Journal steps through the types in the order the HUD lists them) and rings the
// bell, all before the automatic run's first turn.
public class RealmTests17
{
    [Fact]
    public void GhostIsNamedByThePlayer()
    {
        string log = Game.PlayLive(RealmRun.Settings(17), type =>
        {
            string screen = "";
            for (int i = 0; i < 150 && !screen.Contains("EVIDENCE"); i++) screen = type("wait 1\nscreen");
            // The stations stand at 4 m into the Kitchen (30 deg), Nursery (150 deg) and Study (90 deg), 80 m out.
            screen = type("goto 72.75 0 42\ninteract CocoaRealmProp\ngoto -72.75 0 42\ninteract CocoaRealmProp\ngoto 0 0 84\ninteract CocoaRealmProp\nscreen");
            var readings = Regex.Matches(screen, @"^(EMF Reader|Spirit Box|Ghost Writing): (POSITIVE|negative)$", RegexOptions.Multiline)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value == "POSITIVE");
            Assert.Equal(3, readings.Count);
            var types = Regex.Matches(screen, @"^(\w+): ((?:EMF|Spirit Box|Writing)(?: \+ [\w ]+)*)$", RegexOptions.Multiline)
                .Select(m => (name: m.Groups[1].Value, needs: m.Groups[2].Value.Split(" + "))).ToList();
            int ghost = types.FindIndex(t => readings.All(r => t.needs.Any(n => r.Key.Contains(n)) == r.Value));
            int dialled = types.FindIndex(t => screen.Contains("\nJournal: " + t.name + "\n"));
            Assert.True(types.Count == 4 && ghost >= 0 && dialled >= 0, "the HUD does not show the evidence and the Journal");
            // The Journal is on the left of the Foyer's far wall, the bell on the right (270 deg, 80 m out).
            type("goto 4.5 0 -83\n" + string.Concat(Enumerable.Repeat("interact CocoaRealmProp\n", (ghost - dialled + 4) % 4)) + "goto -4.5 0 -83\ninteract CocoaRealmProp");
            for (int i = 0; i < 200 && !type("wait 1\nscreen").Contains("[autotest] stage 900"); i++) { }
        }, runOnSeconds: 3600f);
        Assert.Contains("GHOST IDENTIFIED", log);
        Assert.DoesNotContain("Wrong!", log.Substring(0, log.IndexOf("GHOST IDENTIFIED", StringComparison.Ordinal)));
        RealmRun.Verify(log);
    }
}
// Three hits of more than 6 % of her health take 40 points each (the most a hit takes) and wear
// R14's shield down: the HUD's bar reads SHIELDS DOWN and the pop is announced in the same words.
public class RealmTests14
{
    [Fact]
    public void ShieldWornDownByHitsIsAnnounced()
    {
        string screen = "";
        Game.PlayLive(RealmRun.Settings(14), type =>
        {
            for (int i = 0; i < 150 && !screen.Contains("shield  100%"); i++) screen = type("wait 1\nscreen");
            screen = type(string.Concat(Enumerable.Repeat("hit CocoaBody 5000\n", 3)) + "wait 0.1\nscreen");
        });
        Assert.Equal(2, Regex.Matches(screen, @"^\[Screen\] SHIELDS DOWN$", RegexOptions.Multiline).Count);
    }
}
public class RealmTests3 { [Theory, InlineData(13), InlineData(14), InlineData(15), InlineData(16), InlineData(18)] public void RealmRuns(int realm) => RealmRun.Check(realm); }
public class RealmTests4 { [Theory, InlineData(19), InlineData(20), InlineData(21), InlineData(22), InlineData(23), InlineData(24)] public void RealmRuns(int realm) => RealmRun.Check(realm); }

public class GauntletRuleTests
{
    // The player hits Cocoa each second for far more than her health while R07's own mechanic
    // leaves her alone (the automatic run never stands on its point): only what the damage budget
    // allows gets through (none at a rate of 0).
    [Theory]
    [InlineData(0f)]
    [InlineData(1f)]
    public void DamageBudgetCapsThePlayersHits(float ratePercent)
    {
        var (log, _) = Game.Play(RealmRun.Settings(7) + $"Damage Limit (% per second) = {ratePercent}\n",
            string.Concat(Enumerable.Repeat("wait 1\nscreen\nhit CocoaBody 100000000\n", 150)));
        var bars = RealmRun.Bars(log);
        var after = bars.Skip(bars.FindIndex(b => b.health == b.full)).ToList();
        float[] drops = after.Zip(after.Skip(1), (a, b) => (float)(a.health - b.health) / a.full).ToArray();
        Assert.True(drops.Length > 5);
        Assert.All(drops, d => Assert.True(d <= 0.015f));
        Assert.Equal(ratePercent > 0f, drops.Count(d => d > 0f) > 5);
    }

    [Fact]
    public void RealmEndsAtItsTimeLimit()
    {
        var (log, _) = Game.Play("[Testing]\nAutomatic Test Run = true\nSkip To Phase = 8\n[Multiverse]\nRealms = 17\nRealm Time Limit = 12\n", "", runOnSeconds: 3600f);
        Assert.Contains("Realm Phasmofurbia reached its time limit; moving on.", log);
        Assert.DoesNotContain("[autotest] finishing realm", log);
        Assert.Contains("[autotest] Cocoa defeated - the fight completed.", log);
    }
}
