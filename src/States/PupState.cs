/*
 * Four entity states for the small pup: spawn, main, bite and death. PupSpawn plays an entrance,
 * gives brief invincibility on the server, and hands over to main after 1.1 s. PupMain steers
 * toward the nearest living player and switches to PupBite when close and off cooldown. PupBite
 * lands one blast at 0.45 s and returns to main at 0.8 s. The bite cooldown is stored per state
 * machine so it survives the round trip through the bite. PupDeath hides the model, plays a burst,
 * and lets the server destroy the object after 0.3 s.
 */
using System;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace CocoaBoss.States
{
    /// <summary>Annoyance pup entrance: drops in with a yellow dust burst and a bark.</summary>
    public class PupSpawn : BaseState
    {
        private const float Duration = 1.1f;
        private CocoaAnimator anim;

        public override void OnEnter()
        {
            base.OnEnter();
            var model = GetModelTransform();
            if (model) anim = model.GetComponent<CocoaAnimator>();
            anim?.SetPose(CocoaAnimator.Pose.Bark, Duration);
            anim?.Bark();
            // The invincibility lasts the same 1.1 s as the entrance. Only the server adds the
            // buff.
            if (NetworkServer.active && characterBody) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, Duration);
            Vector3 at = characterBody ? characterBody.footPosition : transform.position;
            try
            {
                // A warm flash, a yellow dust burst and a column of light as the pup appears.
                Vfx.Flash(at + Vector3.up * 2f, new Color(1f, 0.92f, 0.6f), 14f, 6f, 0.6f);
                Vfx.Burst(at + Vector3.up * 1f, new Color(1f, 0.95f, 0.7f), new Color(1f, 0.8f, 0.4f),
                    24, new Vector2(3f, 8f), new Vector2(0.3f, 0.8f), new Vector2(0.5f, 1f));
                Vfx.LightPillar(at, 2.2f, Duration);
            }
            catch { }
            CocoaAudio.Bark(at, 0.45f, pitch: 1.35f, voice: CocoaAudio.Voice.Pup);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Holds the pup still for the whole entrance.
            if (inputBank) inputBank.moveVector = Vector3.zero;
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>Seeks a living player and bites when close.</summary>
    public class PupMain : GenericCharacterMain
    {
        /// <summary>
        /// Starts at 0, so the first Think picks a target right away.
        /// </summary>
        private float retarget = 0f;
        private CharacterBody target;
        /// <summary>
        /// Delay before the first bite can happen.
        /// </summary>
        private float cooldown = 0.6f;
        private Vector3? turnTowards;
        /// <summary>
        /// Weakly keyed by state machine, so the saved value goes away with the machine. Because
        /// Think only runs in PupMain, the cooldown does not tick during a bite. A bite sets it to
        /// 1.1, and the pup then needs another 1.1 s in main before it can bite again.
        /// </summary>
        private static readonly ConditionalWeakTable<EntityStateMachine, StrongBox<float>> savedCooldown =
            new ConditionalWeakTable<EntityStateMachine, StrongBox<float>>();

        public override void OnEnter()
        {
            base.OnEnter();
            // Restores the value left by the last PupMain on this machine; on first entry the
            // cooldown stays at 0.6.
            if (outer && savedCooldown.TryGetValue(outer, out var box)) cooldown = box.Value;
        }

        public override void OnExit()
        {
            if (outer) savedCooldown.GetOrCreateValue(outer).Value = cooldown;
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            // Cleared each tick, so the pup turns only on ticks where Think asks for it.
            turnTowards = null;
            // Think runs before the base update, so this tick's move and aim input are already set
            // when it runs.
            if (isAuthority) Think();
            base.FixedUpdate();
            // Turns at most 540 degrees per second, scaled by the fixed step.
            if (turnTowards != null && characterDirection)
                characterDirection.forward = Vector3.RotateTowards(characterDirection.forward,
                    turnTowards.Value, 540f * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
        }

        private void Think()
        {
            cooldown -= Time.fixedDeltaTime;
            retarget -= Time.fixedDeltaTime;
            // Rescans every 0.6 s, or at once if the target is gone or dead.
            if (retarget <= 0f || !target || !target.healthComponent || !target.healthComponent.alive)
            {
                retarget = 0.6f;
                target = null;
                float best = float.MaxValue;
                foreach (var tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
                {
                    var b = tc ? tc.body : null;
                    if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                    // Compares squared distances between core positions. On a tie the first player
                    // found is kept.
                    float d = (b.corePosition - transform.position).sqrMagnitude;
                    if (d < best) { best = d; target = b; }
                }
            }
            // With no living player, the pup stands still.
            if (!target) { inputBank.moveVector = Vector3.zero; return; }

            // Bite range uses horizontal distance, while the aim uses the full 3D direction.
            Vector3 to = target.corePosition - transform.position; to.y = 0f;
            float dist = to.magnitude;
            inputBank.aimDirection = (target.corePosition - transform.position).normalized;
            if (dist < 3.4f)
            {
                inputBank.moveVector = Vector3.zero;
                // Skips turning when the target is almost straight above or below, where the flat
                // vector is nearly zero.
                if (to.sqrMagnitude > 0.01f) turnTowards = to.normalized;
                // The new cooldown is set before the switch so OnExit saves 1.1.
                if (cooldown <= 0f) { cooldown = 1.1f; outer.SetNextState(new PupBite()); }
            }
            else
            {
                // Walks toward an ArenaSplit waypoint rather than straight at the player. Within
                // 0.2 units of it (0.04 squared) the pup stops.
                Vector3 h = ArenaSplit.Waypoint(transform.position, target.footPosition) - transform.position;
                h.y = 0f;
                inputBank.moveVector = h.sqrMagnitude > 0.04f ? h.normalized : Vector3.zero;
            }
        }
    }

    /// <summary>Short lunge snap; bite lands on its swing.</summary>
    public class PupBite : BaseState
    {
        private const float Duration = 0.8f;
        /// <summary>
        /// The hit lands on the first fixed tick at or after 0.45 s.
        /// </summary>
        private const float HitAt = 0.45f;
        private bool fired;
        private CocoaAnimator anim;

        public override void OnEnter()
        {
            base.OnEnter();
            var model = GetModelTransform();
            if (model) anim = model.GetComponent<CocoaAnimator>();
            anim?.SetPose(CocoaAnimator.Pose.Bite, Duration, HitAt);
            if (inputBank) inputBank.moveVector = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (inputBank) inputBank.moveVector = Vector3.zero;
            if (!fired && fixedAge >= HitAt)
            {
                fired = true;
                // Every peer sets fired, but only the authority fires the blast.
                if (isAuthority)
                {
                    Vector3 fwd = characterDirection ? characterDirection.forward : transform.forward;
                    // Flattened so the bite and its push stay horizontal.
                    fwd.y = 0f; fwd.Normalize();
                    // No falloff and 1.6 times damageStat. Centred 1.9 ahead with radius 2.3, so
                    // it reaches about 4.2 units in front. Push is 300 base plus 400 along the
                    // forward direction.
                    new BlastAttack
                    {
                        // Falls back to the Monster team when there is no team component.
                        attacker = gameObject, inflictor = gameObject, teamIndex = teamComponent ? teamComponent.teamIndex : TeamIndex.Monster,
                        baseDamage = damageStat * 1.6f, baseForce = 300f, bonusForce = fwd * 400f,
                        position = transform.position + fwd * 1.9f, radius = 2.3f,
                        falloffModel = BlastAttack.FalloffModel.None, crit = RollCrit(), procCoefficient = 1f,
                        attackerFiltering = AttackerFiltering.NeverHitSelf
                    }.Fire();
                }
            }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>Pup pop: burst out and vanish.</summary>
    public class PupDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Vector3 at = characterBody ? characterBody.corePosition : transform.position;
            try
            {
                // A yellow spark burst and a short flash, then nothing.
                Vfx.Burst(at, new Color(1f, 0.95f, 0.7f), new Color(1f, 0.75f, 0.35f),
                    30, new Vector2(3f, 9f), new Vector2(0.3f, 0.8f), new Vector2(0.4f, 1f));
                Vfx.Flash(at, new Color(1f, 0.9f, 0.6f), 10f, 4f, 0.3f);
            }
            catch { }
            var model = GetModelTransform();
            // The model is hidden instead of the object being destroyed at once, so the burst can
            // play.
            if (model) model.gameObject.SetActive(false);
            if (characterMotor) characterMotor.velocity = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The server removes the object after 0.3 s.
            if (NetworkServer.active && fixedAge >= 0.3f) EntityStates.EntityState.Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
