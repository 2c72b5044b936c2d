using System.Diagnostics;

// Plays the game as a player does: the launcher runs as a child process with its own game folder,
// a settings file holding the given values, and a script of console commands; what it prints is
// returned. Each play boots a fresh game, since the mod keeps static state.
public static class Game
{
    private static readonly string Launcher = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "..", "..", "..", "..", "example", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "CocoaLauncher.dll"));

    public static (string Log, string Settings) Play(string settings, string script, float runOnSeconds = 0f, int timeoutSeconds = 600, int players = 1)
    {
        string root = Folder(settings);
        string scriptPath = Path.Combine(root, "script.txt");
        File.WriteAllText(scriptPath, script);
        using var p = Start(root, runOnSeconds, scriptPath, players);
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(timeoutSeconds * 1000)) p.Kill(true);
        return (output + err.Result, File.ReadAllText(Path.Combine(root, "BepInEx", "config", "com.selrora.cocoamultiverse.cfg")));
    }

    /// <summary>Plays as a player who reacts to what they see: <paramref name="play"/> is handed a
    /// <c>type</c> that types console commands and returns what they printed. Once it returns the input
    /// ends and the game runs on; the whole log is returned.</summary>
    public static string PlayLive(string settings, Action<Func<string, string>> play, float runOnSeconds = 0f, int timeoutSeconds = 600)
    {
        using var p = Start(Folder(settings), runOnSeconds, null, 1);
        var err = p.StandardError.ReadToEndAsync();
        var log = new System.Text.StringBuilder();
        play(commands =>
        {
            // "wait 0" after the commands marks where their output ends; at the end of the output
            // (the game quit) what there is is returned.
            var said = new System.Text.StringBuilder();
            try { p.StandardInput.Write(commands.TrimEnd('\n') + "\nwait 0\n"); p.StandardInput.Flush(); } catch (IOException) { }
            for (string line; (line = p.StandardOutput.ReadLine()) != null && line != "> wait 0";) said.AppendLine(line);
            log.Append(said);
            return said.ToString();
        });
        p.StandardInput.Close();
        log.Append(p.StandardOutput.ReadToEnd());
        if (!p.WaitForExit(timeoutSeconds * 1000)) p.Kill(true);
        return log + err.Result;
    }

    private static string Folder(string settings)
    {
        string root = Path.Combine(Path.GetTempPath(), "cocoa-game-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.selrora.cocoamultiverse.cfg"), settings);
        return root;
    }

    private static Process Start(string root, float runOnSeconds, string scriptPath, int players)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = scriptPath == null, UseShellExecute = false };
        foreach (string a in new[] { Launcher, "--game", root, "--max-seconds", runOnSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "--players", players.ToString() })
            psi.ArgumentList.Add(a);
        if (scriptPath != null) psi.ArgumentList.Add(scriptPath);
        return Process.Start(psi)!;
    }

    /// <summary>Console commands that take the player from the title to Cocoa's Island through the Fight Cocoa button.</summary>
    public const string ToIsland = "click CocoaQuickFightButton\nclick Button_START FIGHT\nwait 1\npregame_start_run\nwait 3\n";

    /// <summary>As <see cref="ToIsland"/>, with the given item slots picked in the picker.</summary>
    public static string ToIslandWith(params string[] slots) =>
        ToIsland.Replace("click Button_START FIGHT\n", string.Concat(slots.Select(s => $"click {s}\n")) + "click Button_START FIGHT\n");
}
