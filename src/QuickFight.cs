using BepInEx;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Stats;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CocoaBoss
{
    // "Fight Cocoa" button on the title menu: a copy of the Singleplayer button.
    // Clicking it opens the item picker; once the run starts, the chosen items are given, the run
    // jumps straight to Cocoa's Island, and the difficulty bar is raised to its top level.
    // Enabled by ModConfig.QuickFightButton.
    static class QuickFight
    {
        const string TitleSingleplayerToken = "TITLE_SINGLEPLAYER";

        // Item picks waiting to be applied once the run is up (null = no pending jump).
        static Dictionary<ItemIndex, int> pending;
        // Raise the difficulty bar to its top level once the arena stage is up (for Hahaha).
        static bool raiseTimer;
        // True while the title→Cocoa jump is in progress (keeps the pick around until stage start).
        static bool jumping;

        public static void Init()
        {
            // With the option off, neither handler is registered, so no button appears and no jump
            // happens.
            if (!ModConfig.QuickFightButton.Value)
                return;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Stage.onServerStageBegin += OnServerStageBegin;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "title")   // the title menu scene
                return;
            // Leaving a run for the title clears all three flags, so an abandoned pick never
            // carries into the next run.
            pending = null;   // back on the menu: clear any unfinished pick
            raiseTimer = false;
            jumping = false;
            CocoaPlugin.Instance.StartCoroutine(AddButtonWhenReady());
        }

        static IEnumerator AddButtonWhenReady()
        {
            // The title menu builds its buttons over a few frames; wait for the Singleplayer button.
            for (int tries = 0; tries < 300; tries++)
            {
                if (TryAddButton())
                    yield break;
                yield return null;
            }
            Log.Warning("Couldn't find the Singleplayer button; the Fight Cocoa button wasn't added.");
        }

        static bool TryAddButton()
        {
            LanguageTextMeshController[] labels = UnityEngine.Object.FindObjectsOfType<LanguageTextMeshController>(true);
            LanguageTextMeshController sp = labels.FirstOrDefault(l => l && l.token == TitleSingleplayerToken);
            if (!sp)
                return false;
            Button single = sp.GetComponentInParent<Button>(true);
            if (!single)
                return false;
            // Looking up the copy by name under the same parent keeps repeat calls from adding a
            // second button.
            if (single.transform.parent.Find("CocoaQuickFightButton"))
                return true;   // already added (menu rebuilt while back in the title scene)

            GameObject go = UnityEngine.Object.Instantiate(single.gameObject, single.transform.parent);
            go.name = "CocoaQuickFightButton";
            go.transform.SetSiblingIndex(single.transform.GetSiblingIndex() + 1);   // right below Singleplayer

            // Label + hover description come from this mod's language files.
            LanguageTextMeshController lbl = go.GetComponentInChildren<LanguageTextMeshController>(true);
            if (lbl)
                lbl.token = Tokens.QuickFightButton;
            HGButton hg = go.GetComponent<HGButton>();
            if (hg)
            {
                // The hover token is set through reflection and only when it is a public string
                // field; otherwise the copy keeps the Singleplayer description.
                System.Reflection.FieldInfo hoverToken = typeof(HGButton).GetField("hoverToken",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (hoverToken != null && hoverToken.FieldType == typeof(string))
                    hoverToken.SetValue(hg, Tokens.QuickFightDesc);
            }

            // Wire it directly: open the item picker; once the pick is made, press Singleplayer.
            Button btn = go.GetComponent<Button>();
            // A fresh event drops the listeners cloned from Singleplayer, so clicking the copy
            // doesn't start a normal run directly.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() => ItemPicker.Open(selection =>
            {
                // The selection is stored before Singleplayer is pressed so it is there when the
                // first stage begins.
                pending = selection;
                single.onClick.Invoke();
            }));

            Log.Info("Fight Cocoa button added to the title menu.");
            return true;
        }

        // True while a title→Cocoa jump is queued or in progress (counts items as "set").
        public static bool Pending => pending != null || jumping;

        // Test hook: press the installed Fight Cocoa button, then run the picker's pick-and-start path.
        internal static bool TestStart()
        {
            GameObject go = GameObject.Find("CocoaQuickFightButton");
            Button btn = go ? go.GetComponent<Button>() : null;
            if (!btn)
                return false;
            btn.onClick.Invoke();   // opens the item picker
            return ItemPicker.TestPickAndStart();
        }

        static void OnServerStageBegin(Stage stage)
        {
            if (!NetworkServer.active || !Run.instance)
                return;
            // The arena check comes before the pending check: AdvanceStage to the arena fires this
            // event again, and that second stage begin must raise the bar rather than start
            // another jump.
            if (CocoaContent.ArenaScene && stage.sceneDef == CocoaContent.ArenaScene)
            {
                // Cocoa's Island is up for this jump: raise the bar.
                jumping = false;
                if (raiseTimer)
                {
                    raiseTimer = false;
                    CocoaPlugin.Instance.StartCoroutine(RaiseTimerToHahaha());
                }
                return;
            }
            if (pending == null)
                return;

            // Pending is cleared before the coroutine starts so a later stage begin in the same
            // run can't hand out the items a second time; jumping keeps Pending true in the
            // meantime.
            Dictionary<ItemIndex, int> items = pending;
            pending = null;
            jumping = true;
            CocoaPlugin.Instance.StartCoroutine(JumpToCocoa(items));
        }

        static IEnumerator JumpToCocoa(Dictionary<ItemIndex, int> items)
        {
            // Let the first stage settle before handing out items.
            yield return new WaitForSeconds(0.5f);
            if (!Run.instance)
                yield break;

            // The jump always runs on Monsoon.
            Run.instance.selectedDifficulty = DifficultyIndex.Hard;

            int given = 0;
            int skipped = 0;
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                // Masters without an inventory, or controllers already destroyed, are passed over.
                Inventory inv = pcmc && pcmc.master ? pcmc.master.inventory : null;
                if (!inv)
                    continue;
                foreach (KeyValuePair<ItemIndex, int> pick in items)
                {
                    // Zero or negative counts are skipped, never given.
                    if (pick.Value <= 0)
                        continue;
                    // Skip items from an expansion that's disabled in this run.
                    if (Run.instance.IsItemExpansionLocked(pick.Key))
                    {
                        // Counted per player, so with several players the skipped total is the
                        // count times the number of players with an inventory.
                        skipped += pick.Value;
                        continue;
                    }
                    inv.GiveItem(pick.Key, pick.Value);
                    given += pick.Value;
                }
            }
            if (skipped > 0)
                Chat.AddMessage($"<style=cIsUtility>Fight Cocoa: {skipped} picked item(s) belong to an expansion that's turned off in this run and were left out.</style>");
            Log.Info($"Fight Cocoa: Monsoon, {given} item(s) given ({skipped} skipped: expansion off); jumping to Cocoa's Island.");

            // Set before AdvanceStage so the flag is already up when the arena's stage begin is
            // raised.
            raiseTimer = true;
            Run.instance.AdvanceStage(CocoaContent.ArenaScene);   // jump straight to the arena
        }

        // Wait for the difficulty bar, then raise the timer a minute at a time until the bar reports
        // its last segment (Hahaha shows at the top).
        static IEnumerator RaiseTimerToHahaha()
        {
            DifficultyBarController bar = null;
            // Polls for up to 100 × 0.1 s, about ten seconds, since the bar may appear after the
            // stage begins.
            for (int i = 0; i < 100 && !bar; i++)
            {
                bar = UnityEngine.Object.FindObjectOfType<DifficultyBarController>();
                if (!bar)
                    yield return new WaitForSeconds(0.1f);
            }
            System.Reflection.FieldInfo segmentDefsField = typeof(DifficultyBarController).GetField("segmentDefs",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            System.Reflection.FieldInfo idxField = typeof(DifficultyBarController).GetField("currentSegmentIndex",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            int last = -1;
            if (bar && segmentDefsField != null && segmentDefsField.GetValue(bar) is Array defs)
                last = defs.Length - 1;
            if (!Run.instance)
                yield break;
            // Without the segment list or the index field there is nothing to compare against, so
            // the timer is set to a fixed 60 minutes instead, never lowering a later time.
            if (last < 0 || idxField == null)
            {
                Log.Warning("Fight Cocoa: difficulty bar not found; setting the timer to 60 minutes.");
                Run.instance.SetRunStopwatch(Mathf.Max(Run.instance.GetRunStopwatch(), 60f * 60f));
                yield break;
            }

            // Starts from at least one minute, so the first step already lands at two minutes or
            // more; a run already past that keeps its own time and only moves forward.
            float t = Mathf.Max(Run.instance.GetRunStopwatch(), 60f);
            // The loop ends early if the run ends or the bar is destroyed; 600 one-minute steps
            // bounds the timer at about ten hours past its start even if the index never reaches
            // the last segment.
            for (int i = 0; i < 600 && Run.instance && bar; i++)   // hard cap: 600 steps of one minute
            {
                // The bar updates its segment index from the stopwatch, so the index is read after
                // each step rather than computed from the time; two frames are yielded per step so
                // the bar has caught up before the next read.
                int idx = (int)idxField.GetValue(bar);
                if (idx >= last)
                    break;
                t += 60f;
                Run.instance.SetRunStopwatch(t);
                yield return null;   // let the difficulty and the bar update
                yield return null;
            }
            if (Run.instance)
                Log.Info($"Fight Cocoa: timer set to {Run.instance.GetRunStopwatch() / 60f:0} min (difficulty bar at its last level).");
        }
    }
}
