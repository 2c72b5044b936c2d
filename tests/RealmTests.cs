using System.Text.RegularExpressions;
using Xunit;

// Each realm played alone by the automatic run, from the beam struggle on: once Cocoa has landed
// in the realm at full health, the realm's mechanic takes health from her, and the realm ends and
// hands on to the end of the gauntlet and her defeat. A player's own commands may join the
// automatic run's (R07's AutoTest never stands on its control point, so the player does).
public static class RealmRun
{
    public static void Check(int realm, string eachSecond = "")
    {
        var (log, _) = Game.Play($"[Testing]\nAutomatic Test Run = true\nSkip To Phase = 8\n[Multiverse]\nRealms = {realm}\n",
            string.Concat(Enumerable.Repeat("wait 1\nscreen\n" + eachSecond, 200)));
        int start = log.IndexOf("Realm 1/1: ", StringComparison.Ordinal), end = log.IndexOf("[autotest] stage 900", StringComparison.Ordinal);
        Assert.True(start >= 0 && end > start, "the realm did not start and end");
        var bars = Regex.Matches(log.Substring(start, end - start), @"\[Screen\] Boss [^\n]*?: (\d+) / (\d+)")
            .Select(m => (health: int.Parse(m.Groups[1].Value), full: int.Parse(m.Groups[2].Value))).ToList();
        int landed = bars.FindIndex(b => b.health == b.full);
        Assert.True(landed >= 0 && bars.Skip(landed + 1).Any(b => b.health < b.full), "the realm's mechanic took no health from Cocoa");
        Assert.Contains("[autotest] Cocoa defeated - the fight completed.", log);
    }
}

public class RealmTests1 { [Theory, InlineData(1), InlineData(2), InlineData(3), InlineData(4), InlineData(5), InlineData(6)] public void RealmRuns(int realm) => RealmRun.Check(realm); }
public class RealmTests2 { [Theory, InlineData(8), InlineData(9), InlineData(10), InlineData(11), InlineData(12)] public void RealmRuns(int realm) => RealmRun.Check(realm); }
public class RealmTests7 { [Fact] public void OverwatchPointIsCapturedByThePlayer() => RealmRun.Check(7, "goto 0 0 -6\n"); }
public class RealmTests3 { [Theory, InlineData(13), InlineData(14), InlineData(15), InlineData(16), InlineData(18)] public void RealmRuns(int realm) => RealmRun.Check(realm); }
public class RealmTests4 { [Theory, InlineData(19), InlineData(20), InlineData(21), InlineData(22), InlineData(23), InlineData(24)] public void RealmRuns(int realm) => RealmRun.Check(realm); }

public class RealmTimeLimitTests
{
    [Fact]
    public void RealmEndsAtItsTimeLimit()
    {
        var (log, _) = Game.Play("[Testing]\nAutomatic Test Run = true\nSkip To Phase = 8\n[Multiverse]\nRealms = 17\nRealm Time Limit = 12\n", "", runOnSeconds: 3600f);
        Assert.Contains("Realm Phasmofurbia reached its time limit; moving on.", log);
        Assert.DoesNotContain("[autotest] finishing realm", log);
        Assert.Contains("[autotest] Cocoa defeated - the fight completed.", log);
    }
}
