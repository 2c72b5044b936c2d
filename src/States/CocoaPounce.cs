/*
 * Runs a pounce in three phases, keyed off two fields: windup while not flying and landedAt is
 * still its -1 sentinel, flight while flying is true, and recovery once Land has stamped landedAt.
 * During the windup Cocoa tracks the nearest enemy and draws a charging lunge line. Launch then
 * fixes a parabolic path to the floor under the aim point. On the server, each fixed tick of
 * flight runs Ram, and Land fires a blast at touchdown before the state hands back to main after
 * Recover seconds.
 */
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// <summary>Jumps across the arena (crossing the chasm if you're on the other side) and lands in a shockwave.</summary>
    public class CocoaPounce : CocoaBaseState
    {
        private const float Recover = 1.1f;
        private float windup, flightStart, flightTime, arc, landedAt = -1f;
        private bool flying;
        private Vector3 from, to;
        private CharacterBody target;
        private readonly HashSet<HealthComponent> rammed = new HashSet<HealthComponent>();
        private CocoaSuperVisuals visuals;

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Human;
        /// <summary>
        /// The timeout is sized from the configured windup plus 5 seconds, leaving room for a
        /// flight of at most 1.3 s and the 1.1 s recovery.
        /// </summary>
        protected override float Watchdog => ModConfig.PounceWindup.Value + 5f;

        public override void OnEnter()
        {
            base.OnEnter();
            windup = ModConfig.PounceWindup.Value;
            var tr = GetModelTransform();
            if (tr) visuals = tr.GetComponent<CocoaSuperVisuals>();
            target = NearestEnemy(transform.position, Team);
            Anim?.SetPose(CocoaAnimator.Pose.Pounce, windup, 0.5f);
            StopMoving();
            // The cooldown is counted from the end of the windup, not from landing.
            if (NetworkServer.active && Phase) Phase.nextPounceTime = Time.time + windup + ModConfig.PounceCooldown.Value;

            Util.PlaySound("Play_beetle_queen_spawn", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!flying && landedAt < 0f)
            {
                StopMoving();
                // If the target dies or vanishes mid-windup, the nearest living enemy is picked
                // again so the lunge line never points at a corpse.
                if (!target || !target.healthComponent || !target.healthComponent.alive) target = NearestEnemy(transform.position, Team);
                if (target) FaceTowards(target.corePosition, 140f);
                // Runs from 0 to 1 over the windup; the lunge line uses it to show how close the
                // launch is.
                float charge = Mathf.Clamp01(fixedAge / windup);
                Vector3 aim = target ? target.footPosition : transform.position + FlatForward * 30f;
                Safe(() => visuals?.DrawLungeLine(true, transform.position + Vector3.down * 5.2f, aim, charge, new Color(1f, 0.15f, 0.12f)));
                // Launch records the current fixedAge as flightStart, so the flight fraction below
                // starts at 0 on the next tick.
                if (fixedAge >= windup) Launch(aim);
                return;
            }

            if (flying)
            {
                float f = Mathf.Clamp01((fixedAge - flightStart) / flightTime);
                // 4f(1-f) is 0 at both ends and 1 at f = 0.5, so the body rises exactly arc units
                // above the straight from-to line at mid-flight. For example, arc 6.4 gives a
                // 6.4-unit apex.
                Vector3 p = Vector3.Lerp(from, to, f) + Vector3.up * arc * 4f * f * (1f - f);
                if (isAuthority && characterMotor)
                {
                    characterMotor.Motor.SetPosition(p, true);
                    characterMotor.velocity = Vector3.zero;
                }
                Vector3 d = to - from; d.y = 0f;
                if (characterDirection && d.sqrMagnitude > 0.01f) characterDirection.forward = d.normalized;
                // Ram runs every flight tick, but the rammed set lets each player take the
                // half-damage hit only once per pounce.
                if (NetworkServer.active) Ram();
                if (f >= 1f) Land();
                return;
            }

            StopMoving();
            // Only the authority leaves the state, 1.1 seconds after landedAt.
            if (isAuthority && fixedAge - landedAt >= Recover) outer.SetNextStateToMain();
        }

        private void Launch(Vector3 aim)
        {
            flying = true;
            flightStart = fixedAge;
            Safe(() => visuals?.DrawLungeLine(false, Vector3.zero, Vector3.zero, 0f));

            // Land on whatever floor is under the aim point - across the chasm when you're over there.
            Vector3 landing;
            // The ray starts 6 units above the aim and reaches 60 units down. When it finds no
            // floor (the chasm), the point is pushed off the chasm and set to arena height.
            if (Physics.Raycast(aim + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                landing = hit.point;
            else
            {
                landing = ArenaSplit.OffChasm(aim, 4f);
                landing.y = CocoaArena.Center.y;
            }
            from = transform.position;
            // The body is aimed 5.6 units above the floor. Land subtracts 5.5, so the blast centre
            // sits 0.1 units above the ground.
            to = landing + Vector3.up * 5.6f;
            float dist = Vector3.Distance(from, to);
            // For example, at 40 units with a pounce speed of 50 the flight takes 0.8 s, while at
            // 100 units it would take 2 s and is clamped to 1.3. Speeds under 10 count as 10.
            flightTime = Mathf.Clamp(dist / Mathf.Max(10f, ModConfig.PounceSpeed.Value), 0.2f, 1.3f);
            // The arc grows with distance up to a 12-unit cap: 40 units gives 6.4, and anything
            // from 75 units up gives 12.
            arc = Mathf.Min(12f, dist * 0.16f);
            if (characterMotor)
            {
                // Gravity stays off for the whole scripted flight; Land and OnExit are the two
                // places that turn it back on.
                characterMotor.useGravity = false;
                characterMotor.Motor.ForceUnground(0.1f);
            }
            Anim?.SetPose(CocoaAnimator.Pose.PounceFly, flightTime, 0.5f);
            CocoaAudio.Bark(transform.position, 0.9f, 1, pitch: 0.6f);
            Safe(() => Vfx.Burst(from + Vector3.down * 5f, new Color(0.85f, 0.75f, 0.6f, 0.8f), new Color(0.5f, 0.4f, 0.35f, 0.6f), 30, new Vector2(4f, 12f), new Vector2(1f, 3f), new Vector2(0.5f, 1.2f)));
        }

        private void Ram()
        {
            foreach (var member in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var body = member ? member.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (rammed.Contains(body.healthComponent)) continue;
                // The hit radius is 7 units around the body position, compared squared to avoid a
                // square root.
                if ((body.corePosition - transform.position).sqrMagnitude > 7f * 7f) continue;
                rammed.Add(body.healthComponent);
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = gameObject, inflictor = gameObject,
                    damage = damageStat * ModConfig.PounceDamage.Value * 0.5f,
                    crit = RollCrit(), procCoefficient = 0.5f, position = body.corePosition,
                    force = (to - from).normalized * 3000f + Vector3.up * 1000f,
                    damageColorIndex = DamageColorIndex.Default, damageType = DamageType.Generic,
                });
            }
        }

        private void Land()
        {
            flying = false;
            landedAt = fixedAge;
            if (characterMotor) characterMotor.useGravity = true;
            Anim?.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
            Vector3 foot = to + Vector3.down * 5.5f;

            if (isAuthority)
            {
                // Only the authority fires the landing blast. It deals full pounce damage, falling
                // off linearly across a 10-unit radius, and never hits Cocoa.
                new BlastAttack
                {
                    attacker = gameObject, inflictor = gameObject, teamIndex = Team,
                    baseDamage = damageStat * ModConfig.PounceDamage.Value,
                    baseForce = 2500f, bonusForce = Vector3.up * 1200f,
                    position = foot, radius = 10f, falloffModel = BlastAttack.FalloffModel.Linear,
                    crit = RollCrit(), procCoefficient = 1f, attackerFiltering = AttackerFiltering.NeverHitSelf,
                }.Fire();
            }

            Safe(() =>
            {
                Vfx.Burst(foot + Vector3.up, new Color(0.85f, 0.75f, 0.6f, 0.9f), new Color(0.45f, 0.08f, 0.2f, 0.8f), 90, new Vector2(8f, 24f), new Vector2(1.2f, 3.5f), new Vector2(0.6f, 1.4f));
                Vfx.Flash(foot + Vector3.up * 2f, new Color(1f, 0.4f, 0.35f), 30f, 6f, 0.4f);
            });
            Util.PlaySound("Play_beetle_queen_attack1", gameObject);
        }

        public override void OnExit()
        {
            // Restoring gravity and hiding the lunge line here also covers a pounce cut off during
            // the windup or in mid-air.
            if (characterMotor) characterMotor.useGravity = true;
            Safe(() => visuals?.DrawLungeLine(false, Vector3.zero, Vector3.zero, 0f));
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
