/*
 * Builds and spawns Cocoa's three pup kinds as enemies or player-team allies. Init registers the
 * minion entity states, builds one body prefab per kind, then wraps each body in a master prefab.
 * Summon runs on the server only: it picks the master for a kind and spawns it through
 * MasterSummon. MinionTag stores the kind on each body, so IsMinion and MinionDress can read it.
 * MinionDress recolours each spawned pup once, shortly after it appears.
 */
using System;
using System.Collections.Generic;
using CocoaBoss.States;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    // Cocoa's pups as real enemies, in three kinds:
    //
    //   Melee   chase + short-range chop.
    //   Bomber  the fuse one.
    //   Ranged  the shooting one.
    //
    // An ally version of each can be summoned on the player team.
    internal static class Minions
    {
        public const float Scale = 0.32f;
        public const float Radius = 1.5f;
        public const float Height = 3.4f;

        public static GameObject MeleeBody;
        public static GameObject MeleeMaster;
        public static GameObject BomberBody;
        public static GameObject BomberMaster;
        public static GameObject RangedBody;
        public static GameObject RangedMaster;

        public static void Init()
        {
            CocoaContent.EntityStates.AddRange(new[]
            {
                typeof(MinionMain), typeof(MinionFuse), typeof(MinionShoot)
            });

            // Only health and move speed differ by kind. Bomber health is 0.7× the configured
            // minion health and ranged is 0.8×, so a configured 100 gives 100, 70 and 80. Speeds
            // are 12, 10.5 and 9.
            MeleeBody = Build("CocoaMinionMeleeBody", MinionKind.Melee, 1f, 12f);
            BomberBody = Build("CocoaMinionBomberBody", MinionKind.Bomber, 0.7f, 10.5f);
            RangedBody = Build("CocoaMinionRangedBody", MinionKind.Ranged, 0.8f, 9f);

            // The masters must be built after the bodies because each master is made from its body
            // prefab. Until Init has run, Summon finds a null prefab and returns null.
            MeleeMaster = CocoaPupFactory.BuildMaster("CocoaMinionMeleeMaster", MeleeBody);
            BomberMaster = CocoaPupFactory.BuildMaster("CocoaMinionBomberMaster", BomberBody);
            RangedMaster = CocoaPupFactory.BuildMaster("CocoaMinionRangedMaster", RangedBody);
        }

        static GameObject Build(string name, MinionKind kind, float healthMul, float speed)
        {
            // All kinds share the same scale, collider size and configured damage. PupSpawn and
            // MinionMain are handed to the factory alongside the stats.
            var body = CocoaPupFactory.BuildBody(name, Tokens.MinionName, Scale, Radius, Height,
                ModConfig.MinionHealth.Value * healthMul, ModConfig.MinionDamage.Value, speed,
                typeof(PupSpawn), typeof(MinionMain));
            // The tag goes on the prefab, so every spawned copy carries its kind.
            body.AddComponent<MinionTag>().kind = kind;
            body.AddComponent<MinionDress>();
            return body;
        }

        /// <summary>
        /// Each read allocates a new array. The entries are null before Init.
        /// </summary>
        public static GameObject[] Bodies => new[] { MeleeBody, BomberBody, RangedBody };
        public static GameObject[] Masters => new[] { MeleeMaster, BomberMaster, RangedMaster };

        /// <summary>
        /// False for a null body. True for any body that carries a MinionTag, whichever team it is
        /// on.
        /// </summary>
        public static bool IsMinion(CharacterBody b) =>
            b && b.GetComponent<MinionTag>();

        /// <summary>
        /// Server-only. Places a minion on the current realm. Picks the
        /// enemy or the ally master.
        /// </summary>
        public static CharacterMaster Summon(MinionKind kind, Vector3 foot, bool ally, CharacterBody owner)
        {
            // Clients always get null.
            if (!NetworkServer.active) return null;
            // Any kind other than Ranged or Bomber falls through to Melee.
            var prefab = kind == MinionKind.Ranged ? RangedMaster
                       : kind == MinionKind.Bomber ? BomberMaster
                       : MeleeMaster;
            if (!prefab) return null;
            // The spawn point is clamped onto the platform with the default 6-unit margin and
            // snapped to arena floor height. The pup is then placed 2 units above it.
            foot = RealmContext.OnPlatform(foot);
            // The pup faces the arena centre horizontally. If the foot is within 0.1 units of the
            // centre, the direction is too short to normalise and the pup faces forward instead.
            var look = CocoaArena.Center - foot; look.y = 0;
            return new MasterSummon
            {
                masterPrefab = prefab,
                position = foot + Vector3.up * 2f,
                rotation = Quaternion.LookRotation(look.sqrMagnitude > 0.01f ? look.normalized : Vector3.forward),
                ignoreTeamMemberLimit = true,
                teamIndexOverride = ally ? TeamIndex.Player : TeamIndex.Monster,
                useAmbientLevel = true,
                summonerBodyObject = owner ? owner.gameObject : null
            }.Perform();
        }
    }

    public class MinionTag : MonoBehaviour
    {
        public MinionKind kind;
    }

    // Every client paints the pup's clothes the same way (seed = the
    // networked id, so it matches) and tints it to its kind.
    public class MinionDress : MonoBehaviour
    {
        float t0; bool done;

        void Start() { t0 = Time.time; }

        void Update()
        {
            // Dressing waits 0.15 s after Start, then runs once. done is set before any work, so a
            // missing model or a thrown error is never retried.
            if (done || Time.time - t0 < 0.15f) return;
            done = true;
            var b = GetComponent<CharacterBody>();
            var model = b && b.modelLocator ? b.modelLocator.modelTransform : null;
            if (!model) return;
            var tag = GetComponent<MinionTag>();
            // A body without a tag is dressed as Melee.
            var kind = tag ? tag.kind : MinionKind.Melee;
            bool ally = b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Player;
            // The seed comes from the networked id, so it is identical on every client. It falls
            // in the range 0 to 9972.
            int seed = (int)(b.netId.Value % 9973u);
            try
            {
                // The ally tint takes priority over the kind tint. Enemy melee pups keep their
                // original colours. Any exception here is logged as a warning and not rethrown.
                if (ally)
                    Fx.Retint(model, new Color(0.75f, 1f, 0.95f), new Color(0.1f, 0.35f, 0.32f), 0.6f);
                else if (kind == MinionKind.Bomber)
                    Fx.Retint(model, new Color(0.55f, 0.85f, 0.4f), new Color(0.1f, 0.2f, 0.08f), 0f);
                else if (kind == MinionKind.Ranged)
                    Fx.Retint(model, new Color(0.6f, 0.75f, 1f), new Color(0.1f, 0.12f, 0.30f), 0f);
                // Nothing further happens when no gauntlet is current.
                Gauntlet.Current?.DressMinion(model, kind, seed, ally);
            }
            catch (Exception e) { Log.Warning("Minion dress failed: " + e.Message); }
        }
    }
}
