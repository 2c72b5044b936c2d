/*
 * Runs three kinds of minion through an entity state machine. On the authority, MinionMain picks
 * the nearest living body on the opposite team every physics tick. It then steers or stops
 * according to the minion's kind and hands off to MinionFuse for bombers, MinionShoot for ranged
 * minions or PupBite for melee minions. The attack states hold the minion in place and show
 * effects on every peer, but BlastAttack damage is dealt only on the server. The shared attack
 * cooldown is stored per state machine in a weak table when MinionMain exits and restored when it
 * is entered again.
 */
using System.Runtime.CompilerServices;
using CocoaBoss.States;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    public enum MinionKind { Melee, Bomber, Ranged }
}

namespace CocoaBoss.States
{
    /// <summary>Common minion state: walk toward the nearest ENEMY (a living interlude, not a parked turret).</summary>
    public class MinionMain : GenericCharacterMain
    {
        private float retarget;
        private CharacterBody target;
        private Vector3? turnTowards;
        /// <summary>
        /// Read from MinionTag on entry; a minion without the tag behaves as Melee.
        /// </summary>
        private MinionKind kind;
        private float cooldown = 0.8f;
        /// <summary>
        /// Each return to the main state builds a new MinionMain, which would reset cooldown to
        /// 0.8. Keying by the state machine carries the value across attacks, and the weak table
        /// lets entries go when the machine is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityStateMachine, StrongBox<float>> savedCooldown =
            new ConditionalWeakTable<EntityStateMachine, StrongBox<float>>();

        public override void OnEnter()
        {
            base.OnEnter();
            MinionTag tag = GetComponent<MinionTag>();
            kind = tag ? tag.kind : MinionKind.Melee;
            // On the first entry no box exists yet, so the field initialiser's 0.8 s is used.
            if (outer && savedCooldown.TryGetValue(outer, out var box)) cooldown = box.Value;
        }

        public override void OnExit()
        {
            // Cooldown ticks only inside Think. For example, after a shot sets 2.6, the 1.3 s
            // spent in MinionShoot does not count, so 2.6 s remain on return.
            if (outer) savedCooldown.GetOrCreateValue(outer).Value = cooldown;
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            // Cleared every tick, so the turn below happens only on ticks where Think asked for
            // it.
            turnTowards = null;
            // Targeting and inputs are decided only where this body has authority.
            if (isAuthority) Think();
            base.FixedUpdate();
            // After the base update: turn smoothly toward the foe while parked.
            if (turnTowards.HasValue && characterDirection)
                characterDirection.forward = Vector3.RotateTowards(characterDirection.forward, turnTowards.Value, 3f * Mathf.PI * Time.fixedDeltaTime, 0f);
        }

        private CharacterBody FindTarget()
        {
            // Player minions hunt the Monster team. Any other team, or a body with no
            // TeamComponent, hunts the Player team.
            TeamIndex opposite = (teamComponent ? teamComponent.teamIndex : TeamIndex.Monster) == TeamIndex.Player
                ? TeamIndex.Monster : TeamIndex.Player;
            CharacterBody best = null;
            float bestD = float.MaxValue;
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(opposite))
            {
                var b = tc ? tc.body : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive || b == characterBody) continue;
                // Squared distance gives the same nearest-first order without a square root.
                float d = (b.corePosition - transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        private void Think()
        {
            cooldown -= Time.fixedDeltaTime;
            retarget -= Time.fixedDeltaTime;
            // Target is refreshed every 0.6 s, or at once when it is gone or dead, so a closer foe
            // is picked up within 0.6 s.
            if (retarget <= 0f || !target || !target.healthComponent || !target.healthComponent.alive)
            {
                retarget = 0.6f;
                target = FindTarget();
            }
            if (!target)
            {
                // With no foe, movement is zeroed so the minion stands instead of keeping its last
                // input.
                inputBank.moveVector = Vector3.zero;
                return;
            }
            // Actually walk toward them.
            Vector3 to = target.corePosition - transform.position;
            to.y = 0f;
            // Horizontal distance to the foe's surface. For example, a centre 5 away with radius 1
            // gives 4, which is inside the bomber's 4.5 trigger.
            float dist = Mathf.Max(0f, to.magnitude - target.radius); // distance to their surface, not their center
            // Aim keeps the height difference, while movement uses the flattened vector.
            inputBank.aimDirection = (target.corePosition - transform.position).normalized;
            // When the foe is almost straight above or below, world forward is used instead of
            // normalising a near-zero vector.
            Vector3 dir = to.sqrMagnitude > 0.01f ? to.normalized : Vector3.forward;

            switch (kind)
            {
                case MinionKind.Bomber:
                    // Bombers check no cooldown: the first tick inside range starts the fuse.
                    if (dist < 4.5f) outer.SetNextState(new MinionFuse());
                    else inputBank.moveVector = dir;
                    break;
                case MinionKind.Ranged:
                    if (cooldown <= 0f && dist < 34f)
                    {
                        cooldown = 2.6f;
                        Vector3 aim = target.footPosition;
                        // Leads by 0.6 s of horizontal velocity. For example, a foe running 10
                        // units/s sideways is aimed 6 units ahead of its feet.
                        if (target.characterMotor) aim += new Vector3(target.characterMotor.velocity.x, 0f, target.characterMotor.velocity.z) * 0.6f; // lead a moving target
                        outer.SetNextState(new MinionShoot { Aim = aim });
                    }
                    else
                    {
                        // Stay 13-22 away; park between and keep facing the enemy.
                        inputBank.moveVector = dist > 22f ? dir : dist < 13f ? -dir : Vector3.zero;
                        // Only a minion parked inside the 13–22 band turns to face the foe.
                        if (inputBank.moveVector == Vector3.zero) turnTowards = dir;
                    }
                    break;
                default: // Melee
                    // Inside 2.6 it stops and faces the foe. It bites only when the cooldown has
                    // run out, then waits 1.1 s of main-state time before the next bite.
                    if (dist < 2.6f)
                    {
                        inputBank.moveVector = Vector3.zero;
                        turnTowards = dir;
                        if (cooldown <= 0f) { cooldown = 1.1f; outer.SetNextState(new PupBite()); }
                    }
                    else inputBank.moveVector = dir;
                    break;
            }
        }
    }

    /// <summary>The bomber's visible fuse; at the end it hurts what's around it and dies.</summary>
    public class MinionFuse : BaseState
    {
        /// <summary>
        /// Seconds from entry to detonation; Radius is shared by the effect and the blast.
        /// </summary>
        private const float Fuse = 1.3f;
        private const float Radius = 7f;
        private GameObject glow;
        private bool blown;
        private Transform model;

        public override void OnEnter()
        {
            base.OnEnter();
            model = GetModelTransform();
            if (inputBank) inputBank.moveVector = Vector3.zero;
            // A failure while creating the effect is swallowed so the fuse still runs.
            try { glow = Fx.Ball(null, transform.position, 1.6f, Fx.Glow(new Color(1f, 1f, 1f, 0.35f)), 8, 12); } catch { }
            Util.PlaySound("Play_beetle_queen_attack1", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (inputBank) inputBank.moveVector = Vector3.zero;
            // Horizontal velocity is zeroed each tick, but vertical velocity is kept so the minion
            // can still fall.
            if (characterMotor) characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
            // blown makes the detonation happen once, even if ticks continue before death lands.
            if (!blown && fixedAge >= Fuse)
            {
                blown = true;
                try { Fx.Boom(transform.position, Radius, new Color(1f, 0.7f, 0.3f)); } catch { }
                Util.PlaySound("Play_vagrant_R_explode", gameObject);
                // Damage and death happen only on the server; other peers see only the flash and
                // sound. The blast deals four times the damage stat with linear falloff over 7
                // units.
                if (NetworkServer.active)
                {
                    new BlastAttack
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = teamComponent ? teamComponent.teamIndex : TeamIndex.Monster,
                        baseDamage = damageStat * 4f,
                        baseForce = 1600f,
                        bonusForce = Vector3.up * 800f,
                        position = transform.position,
                        radius = Radius,
                        falloffModel = BlastAttack.FalloffModel.Linear,
                        crit = RollCrit(),
                        procCoefficient = 1.0f,
                        attackerFiltering = AttackerFiltering.NeverHitSelf
                    }.Fire();
                    // The minion kills itself after the blast fires.
                    if (healthComponent && healthComponent.alive) healthComponent.Suicide();
                }
            }
        }

        public override void Update()
        {
            base.Update();
            // t runs 0→1 over the fuse. Scale grows from 0.32 to 0.32×1.35 with a ±5% wobble whose
            // rate climbs from 10 to 50 rad/s.
            float t = Mathf.Clamp01(fixedAge / Fuse);
            if (model) model.localScale = Vector3.one * 0.32f * (1f + t * 0.35f + Mathf.Sin(Time.time * (10f + 40f * t)) * 0.05f);
            if (glow)
            {
                glow.transform.position = transform.position;
                // The glow grows from 0.6 to 3.0 and blinks between full and 70% size, faster as t
                // rises.
                glow.transform.localScale = Vector3.one * (0.6f + 2.4f * t) * (Mathf.Sin(Time.time * (8f + 30f * t)) > 0f ? 1f : 0.7f);
            }
        }

        public override void OnExit()
        {
            if (glow) Object.Destroy(glow);
            base.OnExit();
        }

        /// <summary>
        /// Vehicle is near the top of InterruptPriority, so pain and stun cannot cut the fuse
        /// short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Vehicle;
    }

    /// <summary>The caster: plants and fires a confetti orb at a position chosen now.</summary>
    public class MinionShoot : BaseState
    {
        /// <summary>
        /// Target point chosen by MinionMain on the authority.
        /// </summary>
        public Vector3 Aim;
        private const float FireAt = 0.35f;
        private const float Travel = 0.8f;
        private const float EndAt = 1.3f;
        private const float Radius = 3.2f;
        private GameObject orb;
        private GameObject marker;
        private Vector3 from;
        private bool fired;
        private bool landed;

        /// <summary>
        /// Aim is sent so every peer draws the marker and arc at the same point.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(Aim); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Aim = r.ReadVector3(); }

        public override void OnEnter()
        {
            base.OnEnter();
            if (inputBank) inputBank.moveVector = Vector3.zero;
            var m = GetModelTransform();
            var a = m ? m.GetComponent<CocoaAnimator>() : null;
            a?.SetPose(CocoaAnimator.Pose.Cough, EndAt, FireAt);
            Aim = RealmContext.OnPlatform(Aim, 3f); // never chase a fall through the floor
            try { marker = Fx.Marker(Aim, Radius, new Color(1f, 0.4f, 0.3f)); } catch { }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (inputBank) inputBank.moveVector = Vector3.zero;
            if (characterDirection)
            {
                Vector3 to = Aim - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f)
                    characterDirection.forward = Vector3.RotateTowards(characterDirection.forward, to.normalized, 12f * Time.fixedDeltaTime, 0f);
            }
            // At 0.35 s the orb appears 0.8 above the caster, once, coloured by team.
            if (!fired && fixedAge >= FireAt)
            {
                fired = true;
                // The orb starts 0.8 above the caster.
                from = transform.position + Vector3.up * 0.8f;
                var team = teamComponent ? teamComponent.teamIndex : TeamIndex.Monster;
                Color c = team == TeamIndex.Player ? new Color(0.4f, 1f, 0.9f) : new Color(1f, 0.45f, 0.3f);
                try { orb = Fx.Orb(c, 0.7f, true); orb.transform.position = from; } catch { }
            }
            // Lands at 0.35 + 0.8 = 1.15 s. Visuals are cleared and, on the server, a 3.2-radius
            // blast with no falloff deals 1.8× the damage stat.
            if (fired && !landed && fixedAge >= FireAt + Travel)
            {
                landed = true;
                if (orb) Object.Destroy(orb);
                if (marker) Object.Destroy(marker);
                try { Fx.Boom(Aim + Vector3.up * 0.5f, Radius, new Color(1f, 0.5f, 0.3f)); } catch { }
                if (NetworkServer.active)
                {
                    new BlastAttack
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = teamComponent ? teamComponent.teamIndex : TeamIndex.Monster,
                        baseDamage = damageStat * 1.8f,
                        baseForce = 600f,
                        position = Aim + Vector3.up * 0.5f,
                        radius = Radius,
                        falloffModel = BlastAttack.FalloffModel.None,
                        crit = RollCrit(),
                        procCoefficient = 1.0f,
                        attackerFiltering = AttackerFiltering.NeverHitSelf
                    }.Fire();
                }
            }
            // Only the authority ends the state, at 1.3 s, shortly after the landing.
            if (isAuthority && fixedAge >= EndAt) outer.SetNextStateToMain();
        }

        public override void Update()
        {
            base.Update();
            if (!orb) return;
            // t goes 0→1 over the 0.8 s flight. The 24·t·(1−t) term lifts the orb into an arc that
            // peaks 6 units up at t = 0.5.
            float t = Mathf.Clamp01((fixedAge - FireAt) / Travel);
            orb.transform.position = Vector3.Lerp(from, Aim + Vector3.up * 0.5f, t) + Vector3.up * 24f * t * (1f - t);
        }

        public override void OnExit()
        {
            // Clears the visuals if the state is interrupted before the orb lands.
            if (orb) Object.Destroy(orb);
            if (marker) Object.Destroy(marker);
            base.OnExit();
        }

        /// <summary>
        /// Lower than the fuse's Vehicle, so pain or stun can break the cast.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
