/*
 * Server-side context for one realm run. It holds the host and realm, a seeded random generator,
 * speed and attack multipliers, and two registries: props keyed by slot, and every summoned
 * master. Boss actions forward to the host and do nothing, or return false, when the host is gone.
 * Player helpers work only on living members of the player team that CocoaCosmos counts as
 * players. Cleanup destroys the tracked props, kills every summon still alive and forgets them
 * all.
 */
using System;
using System.Collections.Generic;
using CocoaBoss.States;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    /// <summary>
    /// Server-side handle a realm uses to do things to the world.
    /// </summary>
    public class RealmContext
    {
        public readonly GauntletHost Host;
        public readonly Realm Realm;
        /// <summary>
        /// Time counts seconds from when this context was constructed.
        /// </summary>
        readonly float start;
        public readonly System.Random Rng;
        public bool BossHold;

        // How quick Cocoa is moving on her feet and on her clock.
        public float SpeedMul = 1f;
        public float AttackRateMul = 1f;

        /// <summary>
        /// Each slot holds at most one prop. Entries can point at objects that have already been
        /// destroyed, so readers check them.
        /// </summary>
        internal readonly Dictionary<int, RealmProp> props = new Dictionary<int, RealmProp>();
        /// <summary>
        /// Masters stay in this list after death. Readers skip null masters and dead bodies.
        /// </summary>
        internal readonly List<CharacterMaster> summons = new List<CharacterMaster>();

        public RealmContext(GauntletHost host, Realm realm)
        {
            Host = host; Realm = realm; start = UnityEngine.Time.time;
            // The seed is drawn from Unity's random generator, between 1 and int.MaxValue − 1.
            // Picks made with Rng are therefore not shared with other systems.
            Rng = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
        }

        public GauntletNet Net => GauntletNet.Instance;
        public CharacterBody Boss => Host ? Host.Body : null;
        public HealthComponent BossHealth => Host ? Host.Health : null;
        public CocoaPhaseController Phase => Host ? Host.PhaseCtrl : null;
        public float Time => UnityEngine.Time.time - start;
        public Vector3 Center => CocoaArena.Center;
        public float R => CocoaCosmos.PlatformRadius;

        // ---------------- acting

        public void Damage(float frac, string why = null)
        {
            // The reason is still said even when there is no host.
            if (Host) Host.MechanicDamage(frac);
            if (!string.IsNullOrEmpty(why)) Say(why);
        }
        public void HealBoss(float frac) { if (Host) Host.MechanicHeal(frac); }
        // Opens damage for a beat.
        public void Expose(float seconds, float mult = 3f) { if (Host) Host.Expose(seconds, mult); }
        // Dazed is the default face.
        public void Stun(float seconds, CocoaAnimator.Pose pose = CocoaAnimator.Pose.Dazed)
        { if (Host) Host.Stun(seconds, pose); }
        public bool BossFree => Host && Host.BossFree;
        public bool BossStunned => Host && Host.BossStunned;
        public bool ForceAttack(int kind, CharacterBody target = null, bool force = false)
            => Host && Host.ForceAttack(kind, target, force);
        /// <summary>
        /// Falls back to the arena centre when the boss body is missing.
        /// </summary>
        public Vector3 BossFoot => Boss ? Boss.footPosition : Center;
        public void Say(string richText) => Gauntlet.Say(richText);
        public void Event(int kind, Vector3 pos, float a = 0f, int b = 0)
        { if (Net) Net.Event(kind, pos, a, b); }

        // ---------------- people

        public List<CharacterBody> Players()
        {
            // A new list is built on every call, so the result reflects who is alive right now.
            var list = new List<CharacterBody>();
            foreach (var tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var b = tc ? tc.body : null;
                if (b && b.healthComponent && b.healthComponent.alive && CocoaCosmos.IsPlayer(b)) list.Add(b);
            }
            return list;
        }
        public CharacterBody NearestPlayer(Vector3 p)
        {
            // Distances are compared squared. On a tie the earlier player wins, and the result is
            // null when no player is alive.
            CharacterBody best = null; float d = float.MaxValue;
            foreach (var b in Players())
            {
                float dd = (b.footPosition - p).sqrMagnitude;
                if (dd < d) { d = dd; best = b; }
            }
            return best;
        }
        public CharacterBody RandomPlayer()
        {
            var ps = Players();
            // Returns null when no player is alive. The pick uses Rng, not Unity's random
            // generator.
            return ps.Count > 0 ? ps[Rng.Next(ps.Count)] : null;
        }
        public void HitPlayer(CharacterBody b, float pctMax, Vector3 force = default)
        {
            if (!b || !b.healthComponent || !b.healthComponent.alive) return;
            // Damage is a percentage of full combined health. For example, pctMax 25 on 400
            // combined health deals 100. It bypasses armor and one-shot protection and has proc
            // coefficient 0, so it triggers no item procs.
            b.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = Boss ? Boss.gameObject : null,
                inflictor = Boss ? Boss.gameObject : null,
                position = b.corePosition, crit = false, procCoefficient = 0,
                damage = b.healthComponent.fullCombinedHealth * pctMax / 100f,
                force = force, damageColorIndex = DamageColorIndex.Default,
                damageType = DamageType.BypassArmor | DamageType.BypassOneShotProtection
            });
        }
        public void HealPlayer(CharacterBody b, float pctMax)
        {
            // pctMax is a percent, so 30 heals 30% of max health. Dead or missing players are
            // skipped.
            if (b && b.healthComponent && b.healthComponent.alive)
                b.healthComponent.HealFraction(pctMax / 100f, default);
        }
        public void Barrier(CharacterBody b, float pctMax)
        {
            if (b && b.healthComponent && b.healthComponent.alive)
                b.healthComponent.AddBarrier(b.healthComponent.fullCombinedHealth * pctMax / 100f);
        }
        public void Buff(CharacterBody b, BuffDef buff, float seconds)
        { if (b && buff) b.AddTimedBuff(buff, seconds); }

        // ---------------- props

        public RealmProp SpawnProp(int slot, Vector3 foot, int state = 0, float yaw = 0)
        {
            // Any earlier prop in the slot is destroyed first. If the spawn fails, the slot is
            // left empty.
            RemoveProp(slot);
            var p = RealmProp.Spawn(Realm.Index, slot, state, foot, yaw);
            if (p) props[slot] = p;
            return p;
        }
        /// <summary>
        /// Returns null both for an unused slot and for a prop that has been destroyed.
        /// </summary>
        public RealmProp Prop(int slot) => props.TryGetValue(slot, out var p) && p ? p : null;
        public bool HasProp(int slot) => Prop(slot);
        public void SetPropState(int slot, int state)
        { var p = Prop(slot); if (p) p.SetState(state); }
        public void RemoveProp(int slot)
        {
            // The key is removed even when its object was already destroyed.
            if (props.TryGetValue(slot, out var p) && p) NetworkServer.Destroy(p.gameObject);
            props.Remove(slot);
        }
        public void ClearProps()
        {
            foreach (var p in props.Values) if (p) NetworkServer.Destroy(p.gameObject);
            props.Clear();
        }
        public IEnumerable<RealmProp> AllProps()
        {
            // Destroyed props are skipped as the sequence is enumerated, not removed from the map.
            foreach (var p in props.Values) if (p) yield return p;
        }

        // ---------------- minions

        public CharacterMaster Summon(MinionKind kind, Vector3 foot, bool ally = false, CharacterBody owner = null)
        {
            // Only successful summons are tracked. Client calls and missing prefabs return null
            // and are not recorded.
            var m = Minions.Summon(kind, foot, ally, owner);
            if (m) summons.Add(m);
            return m;
        }
        public List<CharacterBody> SummonBodies(bool allies = false)
        {
            var list = new List<CharacterBody>();
            foreach (var m in summons)
            {
                var b = m ? m.GetBody() : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                // A body counts as an ally only when it is on the player team. allies false
                // returns every other living summon.
                if ((b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Player) == allies) list.Add(b);
            }
            return list;
        }
        public void KillSummons(bool? allies = null)
        {
            foreach (var m in summons)
            {
                var b = m ? m.GetBody() : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                bool isAlly = b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Player;
                // Passing null kills both sides. true or false kills only allies or only enemies.
                if (allies == null || allies.Value == isAlly) b.healthComponent.Suicide();
            }
        }

        // ---------------- geometry

        public Vector3 RandomPoint(float minR, float maxR)
        {
            float a = (float)(Rng.NextDouble() * Math.PI * 2.0);
            // Taking the square root of the random value pushes points outward, which makes them
            // uniform over the disc when minR is 0. For example, minR 10, maxR 20 and a draw of
            // 0.25 give sqrt 0.5, so d is 15.
            float d = Mathf.Lerp(minR, maxR, Mathf.Sqrt((float)Rng.NextDouble()));
            return Center + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
        }
        public static Vector3 OnPlatform(Vector3 p, float margin = 6f)
        {
            // The default margin of 6 matches the one Minions.Summon relies on.
            var q = CocoaCosmos.OnPlatform(p, margin);
            // Keep Y on the arena floor.
            q.y = CocoaArena.Center.y;
            return q;
        }

        internal void Cleanup()
        {
            ClearProps();
            // Summons are killed before the list is cleared, while they are still tracked.
            KillSummons();
            summons.Clear();
        }
    }
}
