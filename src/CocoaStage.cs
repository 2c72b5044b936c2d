using System;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace CocoaBoss
{
    /// Wires Cocoa's Island: its SceneDef, the entry portal that appears beside a charged
    /// teleporter, and world setup for the arena scene.
    internal static class CocoaStage
    {
        public static void Init()
        {
            // Without the scene bundle nothing is registered, including the teleporter hook, so no
            // entry portal ever appears.
            if (!Assets.SceneBundle)
            {
                Log.Error("Cocoa's Island disabled: scene bundle not loaded.");
                return;
            }

            // The arena's SceneDef: never picked at random, not listed in the logbook.
            var sd = ScriptableObject.CreateInstance<SceneDef>();
            sd.name = "sdCocoaIsland";
            // This must match the scene name checked in OnSceneLoaded, or the arena is never
            // built.
            sd.cachedName = "cocoaisland";
            sd.sceneType = SceneType.Stage;
            sd.isOfflineScene = false;
            sd.nameToken = "COCOA_STAGE_NAME";
            sd.subtitleToken = "COCOA_STAGE_SUBTITLE";
            sd.stageOrder = 99;
            sd.validForRandomSelection = false;
            sd.shouldIncludeInLogbook = false;
            sd.blockOrbitalSkills = false;
            CocoaContent.ArenaScene = sd;

            // The entry portal leads into the arena.
            var exit = CocoaContent.EntryPortalPrefab
                ? CocoaContent.EntryPortalPrefab.GetComponent<SceneExitController>() : null;
            if (exit)
            {
                // This stops the portal from using the run's next stage, so it always leads to
                // this SceneDef.
                exit.useRunNextStageScene = false;
                exit.destinationScene = sd;
            }
            // The arena borrows Skymeadow's destinations and music once the catalog is loaded.
            RoR2Application.onLoad += () =>
            {
                var skymeadow = SceneCatalog.FindSceneDef("skymeadow");
                if (skymeadow)
                {
                    sd.destinationsGroup = skymeadow.destinationsGroup;
                    // Both the main and boss slots get Skymeadow's boss track when it has one.
                    sd.mainTrack = skymeadow.bossTrack ? skymeadow.bossTrack : skymeadow.mainTrack;
                    sd.bossTrack = skymeadow.bossTrack;
                }
                else Log.Warning("skymeadow SceneDef not found; Cocoa's Island continue-portal may not know where to go.");
            };

            TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;
            // Resets the once-per-stage flag, so each new stage can spawn one portal again.
            Stage.onServerStageBegin += _ => portalSpawned = false;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// On a portal stage, a charged teleporter drops the entry portal (when configured,
        /// only once the golden bone was found).
        static void OnTeleporterCharged(TeleporterInteraction tp)
        {
            if (!NetworkServer.active || !GoldenBoneRoute.IsPortalStage()) return;
            if (ModConfig.GoldenBoneRequired.Value && !GoldenBoneRoute.BoneFound) return;
            SpawnPortal(tp);
        }

        static bool portalSpawned;

        /// Server-side: drops the entry portal beside the teleporter, once per stage,
        /// and announces it in chat.
        public static void SpawnPortal(TeleporterInteraction tp)
        {
            if (!NetworkServer.active || !tp || !CocoaContent.EntryPortalPrefab || portalSpawned) return;
            // The flag is set before spawning, so a failed spawn still counts as this stage's
            // portal.
            portalSpawned = true;
            var castFrom = (tp.transform.position + tp.transform.right * 9f)
                      + Vector3.up * 25f;
            Vector3 pos;
            // Casts down from 25 above a point 9 units to the teleporter's right, up to 60 units,
            // to land the portal on the ground. On a miss it uses the point at teleporter height.
            if (Physics.Raycast(castFrom, Vector3.down, out var hit, 60f, LayerIndex.world.mask))
                pos = hit.point;
            else
                pos = tp.transform.position + tp.transform.right * 9f;
            var go = UnityEngine.Object.Instantiate(CocoaContent.EntryPortalPrefab, pos,
                Quaternion.LookRotation(tp.transform.position - pos));
            NetworkServer.Spawn(go);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_PORTAL_MESSAGE" });
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "cocoaisland") return;
            CocoaArena.Build(scene);
        }
    }
}
