/*
 * Runs an unattended Cocoa fight when the AutoTest setting is on. Init hooks scene loads and
 * server stage starts, and starts a watchdog coroutine. Loading the title starts a run, through
 * QuickFight.TestStart or else a console transition. Loading the lobby launches that run, and a
 * later server stage start sends it to the arena scene unless it is already there or a quick fight
 * is pending. The static flags runStarted, jumped and quitting are shared by these callbacks, so
 * starting a run, jumping and quitting each happen at most once. The game quits 25 s after
 * OnFightOver or once the watchdog's real-time limit passes.
 */
using BepInEx.Configuration;
using System.Collections;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace CocoaBoss
{
    /// <summary>
    /// Automatic fight test. When the config AutoTest is on, the game starts a run, goes to Cocoa's arena
    /// and quits once she is defeated or a time limit is reached.
    /// </summary>
    internal static class AutoTestRunner
    {
        /// <summary>
        /// Set when the delayed title start first goes ahead, so later title loads cannot start
        /// another run.
        /// </summary>
        private static bool runStarted;
        /// <summary>
        /// Set once the run is in, heading to, or sent to the arena; after that every stage start
        /// is ignored.
        /// </summary>
        private static bool jumped;
        /// <summary>
        /// Shared by OnFightOver and the watchdog so only one of them schedules a quit.
        /// </summary>
        private static bool quitting;
        /// <summary>
        /// Real-time stamp the watchdog measures its limit from.
        /// </summary>
        private static float startedAt;

        public static void Init()
        {
            // With AutoTest off nothing is hooked, so the test stays idle.
            if (!ModConfig.AutoTest.Value)
            {
                return;
            }

            Log.Warning("[autotest] Automatic Test Run is ON: the game will play the Cocoa fight by itself and then quit.");
            SceneManager.sceneLoaded += OnSceneLoaded;
            Stage.onServerStageBegin += OnServerStageBegin;
            startedAt = Time.realtimeSinceStartup;
            CocoaPlugin.Instance.StartCoroutine(Watchdog());
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Log.Info("[autotest] scene loaded: " + scene.name);
            if (scene.name == "title" && !runStarted)
            {
                CocoaPlugin.Instance.StartCoroutine(StartRun());
            }

            // There is no flag here, so every lobby load starts another Launch.
            if (scene.name == "lobby")
            {
                CocoaPlugin.Instance.StartCoroutine(Launch());
            }
        }

        private static IEnumerator StartRun()
        {
            // The wait uses real time, so it ignores time scale; runStarted is checked again
            // afterwards because another title load may have queued a second StartRun.
            yield return new WaitForSecondsRealtime(6f);
            if (runStarted)
            {
                yield break;
            }

            runStarted = true;
            // done stays false if TestStart throws, so a failed button falls through to the
            // console command.
            bool done = false;
            try
            {
                done = QuickFight.TestStart();
            }
            catch (System.Exception e)
            {
                Log.Warning("[autotest] Fight Cocoa button failed: " + e);
            }
            if (done)
            {
                Log.Info("[autotest] started through the Fight Cocoa button");
                yield break;
            }
            Log.Info("[autotest] starting a singleplayer run");
            Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
        }

        private static IEnumerator Launch()
        {
            // Polls up to 60 times at 0.5 s (about 30 s) for the lobby controller, then waits 4 s
            // more before using it.
            for (int i = 0; i < 60 && !PreGameController.instance; i++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return new WaitForSecondsRealtime(4f);

            PreGameController pgc = PreGameController.instance;
            if (!pgc)
            {
                Log.Warning("[autotest] no PreGameController in the lobby");
                yield break;
            }

            // The console command is only a fallback when StartRun cannot be found.
            MethodInfo start = typeof(PreGameController).GetMethod("StartRun",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Log.Info("[autotest] launching the run (" + (start != null ? "StartRun" : "console") + ")");
            if (start != null)
            {
                start.Invoke(pgc, null);
            }
            else
            {
                Console.instance.SubmitCmd(null, "pregame_start_run", false);
            }
        }

        private static void OnServerStageBegin(Stage stage)
        {
            // Only the server with a live run redirects stages.
            if (!NetworkServer.active || !Run.instance || jumped)
            {
                return;
            }

            // Already in Cocoa's arena, or a quick fight is on its way there: stop hopping.
            if (CocoaContent.ArenaScene && stage.sceneDef == CocoaContent.ArenaScene)
            {
                jumped = true;
                return;
            }
            if (QuickFight.Pending)
            {
                jumped = true;
                return;
            }

            CocoaPlugin.Instance.StartCoroutine(JumpToCocoa());
        }

        private static IEnumerator JumpToCocoa()
        {
            // This is scaled game time, unlike the real-time waits elsewhere; jumped is checked
            // again because several stage starts may each have queued this coroutine.
            yield return new WaitForSeconds(3f);
            if (!Run.instance || jumped)
            {
                yield break;
            }
            jumped = true;
            Log.Info("[autotest] jumping to Cocoa's Island");
            Run.instance.AdvanceStage(CocoaContent.ArenaScene);
        }

        /// <summary>
        /// Called when Cocoa is defeated: the auto-test quits the game 25 s later.
        /// </summary>
        public static void OnFightOver()
        {
            // A defeat after the timeout has begun quitting, or a second defeat, schedules nothing
            // more.
            if (!ModConfig.AutoTest.Value || quitting)
            {
                return;
            }

            quitting = true;
            Log.Info("[autotest] Cocoa defeated - the fight completed. Quitting in 25 s.");
            CocoaPlugin.Instance.StartCoroutine(QuitAfter(25f, "complete"));
        }

        private static IEnumerator Watchdog()
        {
            // The limit is re-read on each pass: 50 min (3000 s) with Gauntlet on, or 25 min (1500
            // s) otherwise. Checking every 5 s means the quit can come up to about 6 s after the
            // limit.
            while ((Time.realtimeSinceStartup - startedAt) < (ModConfig.GauntletEnabled.Value ? 50f : 25f) * 60f)
            {
                yield return new WaitForSecondsRealtime(5f);
            }

            if (!quitting)
            {
                Log.Warning("[autotest] time limit reached before the fight finished.");
                quitting = true;
                yield return QuitAfter(1f, "timeout");
            }
        }

        private static IEnumerator QuitAfter(float seconds, string why)
        {
            yield return new WaitForSecondsRealtime(seconds);
            Log.Info("[autotest] quitting (" + why + ").");
            Application.Quit();
        }
    }
}
