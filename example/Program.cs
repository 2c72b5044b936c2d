// The launcher: plays the host's part for the mod. It lays out a game folder, has the stand-in mod
// loader load the built plugin, runs the stand-in game's frame loop and takes console commands
// from standard input (or from a file given as argument).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;
using Console = System.Console;

namespace CocoaLauncher
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string script = null, gameRoot = Path.Combine(Directory.GetCurrentDirectory(), "game");
            float maxSeconds = 3600f;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--game") gameRoot = Path.GetFullPath(args[++i]);
                else if (args[i] == "--max-seconds") maxSeconds = float.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--players") LocalUserManager.SetLocalUserCount(Math.Clamp(int.Parse(args[++i]), 1, 4));
                else script = args[i];
            }
            Boot(gameRoot);
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            string line;
            while (!Application.isQuitting && (line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try { Execute(line.Trim()); }
                catch (Exception e) { Console.WriteLine("Command failed: " + e.Message); }
                // A pressed key stays down until the frame after the next command (so `key LeftShift`
                // then `click ...` is a shift-click).
                if (!Application.isQuitting && !line.TrimStart().StartsWith("key ")) EngineLoop.Step();
            }
            // Once the input ends the game keeps running until it quits by itself (the mod's
            // automatic test run does) or the time limit passes.
            if (!Application.isQuitting) EngineLoop.Run(maxSeconds);
            Console.Out.Flush();
            return 0;
        }

        /// <summary>Lays out the game folder, loads the plugin and starts the game at its title screen.</summary>
        public static void Boot(string gameRoot)
        {
            string pluginDir = Path.Combine(gameRoot, "BepInEx", "plugins", "CocoaMultiverse");
            Directory.CreateDirectory(pluginDir);
            Directory.CreateDirectory(Path.Combine(gameRoot, "BepInEx", "config"));
            foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "plugin")))
                File.Copy(f, Path.Combine(pluginDir, Path.GetFileName(f)), true);
            RoR2Application.Create();
            Chainloader.LoadPlugins(Path.Combine(pluginDir, "CocoaMultiverse.dll"), gameRoot);
            RoR2Application.StartGame();
            EngineLoop.Step();
        }

        public static void Execute(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "wait": EngineLoop.Run(F(1)); break;
                case "click":
                    // A name may hold spaces; a last word "right" makes it a right click.
                    bool right = w.Length > 2 && w[w.Length - 1] == "right";
                    string name = string.Join(" ", w.Skip(1).Take(w.Length - (right ? 2 : 1)));
                    if (!UIInput.Click(name, right)) Console.WriteLine("Nothing to click named " + name);
                    break;
                case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
                case "screen": foreach (string t in UIInput.ScreenTexts()) Console.WriteLine("[Screen] " + t); break;
                case "goto": TeleportHelper.TeleportBody(Player(), new Vector3(F(1), F(2), F(3))); break;
                case "interact": Interact(w[1]); break;
                case "hit": Hit(w[1], F(2)); break;
                case "player":
                    int k = int.Parse(w[1]);
                    if (k < 1 || k > LocalUserManager.readOnlyLocalUsersList.Count) Console.WriteLine("No local player " + k);
                    else player = k - 1;
                    break;
                case "quit": Application.Quit(); break;
                default: RoR2.Console.Submit(line); break;
            }
        }

        // The local player that goto, interact and hit act as (set by `player K`).
        private static int player;

        private static CharacterBody Player() =>
            LocalUserManager.readOnlyLocalUsersList[player].cachedBody ?? throw new InvalidOperationException("no player body");

        private static string Bare(string name) => name.Replace("(Clone)", "");

        private static void Interact(string name)
        {
            CharacterBody p = Player();
            GameObject target = UnityEngine.Object.FindObjectsOfType<GameObject>()
                .Where(g => Bare(g.name) == name && g.GetComponent<IInteractable>() != null)
                .OrderBy(g => (g.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
            if (!target) { Console.WriteLine("Nothing to interact with named " + name); return; }
            p.GetComponent<Interactor>().AttemptInteraction(target);
        }

        private static void Hit(string name, float damage)
        {
            CharacterBody p = Player();
            CharacterBody target = CharacterBody.readOnlyInstancesList.Where(b => b && Bare(b.name) == name)
                .OrderBy(b => (b.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
            if (!target) { Console.WriteLine("No body named " + name); return; }
            target.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = p.gameObject, inflictor = p.gameObject, damage = damage,
                position = target.corePosition, procCoefficient = 1f,
            });
        }
    }
}
