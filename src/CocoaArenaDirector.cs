using System.Collections;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    /// Drives the arena fight: pulls bodies that fell into the void back onto the platform
    /// (Cocoa's own summons are killed instead), spawns Cocoa after a short delay, and on her
    /// defeat rains NoFear drops and spawns the exit portals (return / finish run).
    public class CocoaArenaDirector : MonoBehaviour
    {
        float timer;
        bool spawned;
        bool defeated;
        GameObject bossGroupObj;

        void FixedUpdate()
        {
            // Counts every body walked so far, including skipped ones, so each rescued body gets
            // its own safe spot index.
            int n = 0;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                n++;
                // Once the finale is active, the loop stops and no body is moved at all.
                if (CocoaFinale.Active) break; // the finale owns placement now
                // Only the side with authority over a body moves it, so each body is teleported by
                // exactly one peer.
                if (!body || !body.hasEffectiveAuthority) continue;
                // Only bodies that fell through the floor get pulled back from the void.
                if (body.footPosition.y > CocoaArena.FallLimitY) continue;
                // The summon checks run before the Cocoa check, so a summon that falls off is
                // never given her spawn spot.
                if (CocoaContent.PupBodyPrefab && body.bodyIndex == BodyCatalog.FindBodyIndex(CocoaContent.PupBodyPrefab)
                    || CocoaContent.TurretBodyPrefab && body.bodyIndex == BodyCatalog.FindBodyIndex(CocoaContent.TurretBodyPrefab)
                    || Minions.IsMinion(body))
                {
                    // Cocoa's summons that fall off are killed rather than rescued.
                    if (NetworkServer.active && body.healthComponent && body.healthComponent.alive)
                        body.healthComponent.Suicide();
                    // On clients the summon is just left alone; only the server kills it.
                    continue;
                }

                bool isCocoa = body.bodyIndex == BodyCatalog.FindBodyIndex(CocoaContent.BodyPrefab);
                bool asMecha = isCocoa && CocoaHover.IsMecha(body.gameObject);
                bool cosmos = CocoaCosmos.Active;
                // With the arena split and no cosmos, Cocoa returns 28 units forward of the
                // centre. In mecha form she returns at hover height instead of 0.5.
                var spot = isCocoa
                    ? CocoaArena.Center + new Vector3(0f, asMecha ? CocoaHover.Lift : 0.5f, ArenaSplit.IsSplit && !cosmos ? 28f : 0f)
                    : cosmos ? CocoaCosmos.SafeSpot(n) : CocoaArena.SafeSpot(n);
                TeleportHelper.TeleportBody(body, spot);
            }

            // Falling bodies are handled on every peer, but the spawn timer only runs on the
            // server.
            if (!NetworkServer.active) return;
            timer += Time.fixedDeltaTime;
            // The spawned flag makes Cocoa spawn only once, on the first server tick past 4
            // seconds where a stage exists.
            if (!spawned && timer > 4f && Stage.instance) { spawned = true; SpawnCocoa(); }
        }

        void SpawnCocoa()
        {
            // The boss group is spawned before the master, so the squad exists to take her as a
            // member.
            bossGroupObj = Object.Instantiate(CocoaContent.BossGroupPrefab);
            NetworkServer.Spawn(bossGroupObj);
            var squad = bossGroupObj.GetComponent<CombatSquad>();

            var pos = CocoaArena.Center + new Vector3(0f, 6.5f, 22f);
            var master = new MasterSummon
            {
                masterPrefab = CocoaContent.MasterPrefab,
                position = pos,
                rotation = Quaternion.LookRotation(Vector3.back),
                ignoreTeamMemberLimit = true,
                teamIndexOverride = TeamIndex.Monster,
                useAmbientLevel = true,
            }.Perform();

            if (!master)
            {
                // A failed summon still ends the fight, so players can leave the arena.
                Log.Error("Failed to spawn Cocoa; opening the exit portals so the run isn't stuck.");
                OnDefeated(CocoaArena.Center);
                return;
            }

            // Extra players toughen the boss: more health per player above the first.
            var playerCount = Mathf.Max(1, Run.instance ? Run.instance.participatingPlayerCount : 1);
            // Ten points of the percentage make one BoostHp stack. For example, 50 percent with 3
            // players gives 50/10*2 = 10 stacks.
            int extra = Mathf.RoundToInt(ModConfig.ExtraPlayerHealthPercent.Value / 10f * (playerCount - 1));
            if (extra > 0) master.inventory.GiveItem(RoR2Content.Items.BoostHp, extra);

            squad.AddMember(master);
            // Her defeat drops the rewards 22 units forward of the centre, where she spawned.
            squad.onDefeatedServer += () => OnDefeated(CocoaArena.Center + new Vector3(0f, 0f, 22f));
        }

        public void OnDefeated(Vector3 where)
        {
            // Guards against a second call, such as the failed-spawn path and a squad defeat both
            // firing.
            if (defeated) return;
            defeated = true;
            AutoTestRunner.OnFightOver();
            StartCoroutine(RewardsAndPortals(where));
        }

        IEnumerator RewardsAndPortals(Vector3 where)
        {
            yield return new WaitForSeconds(1.5f);

            // Rain NoFear drops, arcing down onto the platform (one per player per config).
            var noFear = PickupCatalog.FindPickupIndex(CocoaContent.NoFearItem.itemIndex);
            // If per-player drops are off, or no run exists, exactly one drop is made.
            int count = ModConfig.NoFearDropPerPlayer.Value
                ? Mathf.Max(1, Run.instance ? Run.instance.participatingPlayerCount : 1) : 1;
            var dropPoint = new Vector3(where.x, CocoaArena.Center.y + 6f, where.z);
            // The x offset is clamped to plus or minus 22, and z is fixed 27 behind the centre.
            if (ArenaSplit.IsSplit) // keep them on the platform, in front of the safe doorway
                dropPoint = new Vector3(Mathf.Clamp(where.x, -22f, 22f), CocoaArena.Center.y + 6f, CocoaArena.Center.z - 27f);
            for (int i = 0; i < count; i++)
            {
                // spread around a circle so they don't all land in a heap
                var impulse = Quaternion.AngleAxis(360f / count * i, Vector3.up) * new Vector3(0f, 22f, 9f);
                // For example, with count 4 the impulses point 0, 90, 180 and 270 degrees around,
                // each 22 up and 9 out.
                PickupDropletController.CreatePickupDroplet(noFear, dropPoint, impulse);
            }

            yield return new WaitForSeconds(2.5f);

            // the two exit portals, a little apart
            SpawnPortal(CocoaContent.ContinuePortalPrefab, CocoaArena.Center + new Vector3(-11f, 0f, -24f));
            SpawnPortal(CocoaContent.FinishPortalPrefab, CocoaArena.Center + new Vector3(11f, 0f, -24f));
        }

        static void SpawnPortal(GameObject prefab, Vector3 pos)
        {
            // A missing prefab skips only that portal; the other portal still spawns.
            if (!prefab) return;
            NetworkServer.Spawn(Object.Instantiate(prefab, pos, Quaternion.LookRotation(Vector3.back)));
        }
    }
}
