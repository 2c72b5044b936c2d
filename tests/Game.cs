using System.Diagnostics;

// Plays the game as a player does: the launcher runs as a child process with its own game folder,
// a settings file holding the given values, and a script of console commands; what it prints is
// returned. Each play boots a fresh game, since the mod keeps static state.
public static class Game
{
    private static readonly string Launcher = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "..", "..", "..", "..", "example", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "CocoaLauncher.dll"));

    public static (string Log, string Settings) Play(string settings, string script, float runOnSeconds = 0f, int timeoutSeconds = 600)
    {
        string root = Path.Combine(Path.GetTempPath(), "cocoa-game-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.selrora.cocoamultiverse.cfg"), settings);
        string scriptPath = Path.Combine(root, "script.txt");
        File.WriteAllText(scriptPath, script);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in new[] { Launcher, "--game", root, "--max-seconds", runOnSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), scriptPath })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(timeoutSeconds * 1000)) p.Kill(true);
        return (output + err.Result, File.ReadAllText(Path.Combine(root, "BepInEx", "config", "com.selrora.cocoamultiverse.cfg")));
    }

    /// <summary>Console commands that take the player from the title to Cocoa's Island through the Fight Cocoa button.</summary>
    public const string ToIsland = "click CocoaQuickFightButton\nclick Button_START FIGHT\nwait 1\npregame_start_run\nwait 3\n";
}
