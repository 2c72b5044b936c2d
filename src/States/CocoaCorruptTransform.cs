using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// The transformation: Cocoa rises above the arena and blinks around a ring
    /// eight times, then returns to the top, turns into the Mecha and drops back
    /// down into the arena. Phase 3 begins once the boss is healed.
    /// Invulnerable throughout.
    public class CocoaCorruptTransform : CocoaBaseState
    {
        const float RiseEnd = 2f;          // pure vertical rise, steady eyes
        const float BlinkEvery = 0.4f;
        const float RingRadius = 40f;
        const float CorruptAt = 6.0f;      // corrupts in visible mid-air pose
        const float LandAt = 7.5f;         // then the slam drop
        const float HealedAt = 9.5f;       // health fully restored by here
        /// <summary>
        /// ReturnAt works out to 2 + 8 * 0.4 = 5.2 s, which is after the last blink and before
        /// CorruptAt (6.0), so the boss holds at the top for about 0.8 s before the switch.
        /// </summary>
        const float ReturnAt = RiseEnd + Blinks * BlinkEvery;  // back at the top, the cover sinks
        const int Blinks = 8;

        static readonly Color Toxic = new Color(0.4f, 1f, 0.3f);
        static readonly Color Violet = new Color(0.7f, 0.25f, 1f);

        Vector3 start, top, ground;
        int lastBlink = -1;
        bool hidden, corrupted, sunk, healed;
        float healPerSecond;
        CocoaSuperVisuals visuals;

        /// <summary>
        /// This must stay above the exit at HealedAt + 0.1 s, or the base state could end the
        /// transform before Phase 3 starts.
        /// </summary>
        protected override float Watchdog => HealedAt + 3.5f;

        static float BlinkTime(int i) => RiseEnd + i * BlinkEvery;

        // Eight points on a circle higher up over the arena, visited in star order.
        Vector3 RingPoint(int i)
        {
            // A step of 135 degrees goes round the circle three times in eight steps, and since
            // 135 * 8 = 1080, the eight points are all different and 45 degrees apart.
            float a = (i * 135f + 20f) * Mathf.Deg2Rad;
            return new Vector3(CocoaArena.Center.x + Mathf.Cos(a) * RingRadius,
                top.y - 3f, CocoaArena.Center.z + Mathf.Sin(a) * RingRadius);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            var model = GetModelTransform();
            if (model) visuals = model.GetComponent<CocoaSuperVisuals>();
            Anim?.SetPose(CocoaAnimator.Pose.Spin, 999f, 0.5f);

            // The same carry is added to both top and ground, so the boss ends up the same height
            // above those two points.
            float carry = 5.5f;
            start = transform.position;
            top = CocoaArena.Center + Vector3.up * (ModConfig.SuperHoverHeight.Value + carry);
            ground = CocoaArena.Center + new Vector3(0f, CocoaHover.Lift + carry, 30f);
            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
                characterMotor.Motor.ForceUnground(0.1f);
            }
            StopMoving();

            if (NetworkServer.active)
            {
                if (Phase) { Phase.invulnerable = true; Phase.EndBarkPhase(); }
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_CORRUPT_BEGIN" });
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float age = fixedAge;
            StopMoving();

            // Vertical carry: rise to the top, tour the ring, wait, land.
            Vector3 pos;
            // The ring index is capped at Blinks - 1 so that float rounding just under ReturnAt
            // can never give a ninth point.
            if (age < RiseEnd)
                pos = Vector3.Lerp(start, top, Mathf.SmoothStep(0f, 1f, age / RiseEnd));
            else if (age < ReturnAt)
                pos = RingPoint(Mathf.Min(Blinks - 1, (int)((age - RiseEnd) / BlinkEvery)));
            else if (age < LandAt && age < CorruptAt + 0.01f)
                pos = top;                                // hold at the top for the switch
            else if (age < LandAt)
                pos = Vector3.Lerp(top, ground, Mathf.SmoothStep(0f, 1f, (age - CorruptAt) / (LandAt - CorruptAt)));
            else
                pos = ground;
            // Only the authority moves the motor. SetPosition with interpolation and zero velocity
            // stops the motor from adding its own motion on top of the scripted path.
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.SetPosition(pos, true);
                characterMotor.velocity = Vector3.zero;
            }
            FaceTowards(transform.position + Vector3.back, 360f);

            // Blinks: each step flashes out of the old spot and into the new one;
            // the last one returns to the top.
            int cur = age < RiseEnd ? -1 : (age < ReturnAt ? (int)((age - RiseEnd) / BlinkEvery) : Blinks);
            if (cur != lastBlink && cur >= 0)
            {
                // On the first blink lastBlink is -1, so it flashes out at the top, where the rise
                // has just ended.
                Vector3 from = lastBlink < 0 ? top
                    : (lastBlink >= Blinks ? top : RingPoint(lastBlink));   // start position
                Vector3 to = cur >= Blinks ? top : RingPoint(cur);          // end position
                Safe(() => Vfx.Flash(from, Violet, 35f, 8f, BlinkEvery));        // on disappearance
                Safe(() => Vfx.Burst(from, Toxic, Violet, 60, new Vector2(6f, 20f), new Vector2(0.5f, 1.6f), new Vector2(BlinkEvery, 0.9f)));
                Safe(() => Vfx.Flash(to, Toxic, 35f, 8f, 0.5f));                // on reappearance
                Safe(() => Vfx.Burst(to, Violet, Toxic, 60, new Vector2(6f, 20f), new Vector2(0.5f, 1.6f), new Vector2(BlinkEvery, 0.9f)));
                Util.PlaySound("Play_imp_overlord_teleport_end", gameObject);
                lastBlink = cur;
            }
            // Example: blink 3 happens at 2 + 3 * 0.4 = 3.2 s, so the model is hidden from 3.2 s
            // to 3.35 s. During the rise cur is negative, the 99 value applies, and the model
            // stays visible.
            float sinceBlink = cur >= 0 && cur <= Blinks ? age - (cur >= Blinks ? ReturnAt : BlinkTime(cur)) : 99f;
            bool away = sinceBlink >= 0f && sinceBlink < 0.15f;  // hidden briefly after each blink
            // The check runs only when the value changes, so SetHidden is called once per edge and
            // not every tick.
            if (away != hidden) { hidden = away; visuals?.SetHidden(away); }
            if (Anim)
                Anim.spinSpeed = age < RiseEnd ? 200f * (age / RiseEnd)
                    : age < CorruptAt ? 600f                                                           // full spin on the ring
                    : Mathf.Lerp(600f, 0f, Mathf.Clamp01((age - CorruptAt) / (LandAt - CorruptAt)));      // winds down during the drop

            // The ring tour is over: the cover sinks and the crack begins.
            if (!sunk && age >= ReturnAt)
            {
                sunk = true;
                CocoaArena.SinkCover();
                // ArenaSplit.BeginCrack goes through Safe, but ArenaSplit.Split below does not, so
                // an exception from Split would stop the rest of this tick.
                Safe(ArenaSplit.BeginCrack);
            }

            // The switch: swap to the Mecha body — same place, new shell.
            if (!corrupted && age >= CorruptAt)
            {
                corrupted = true;
                Safe(() => visuals?.BecomeCorrupted());
                Safe(() => visuals?.BecomeMecha());
                if (Anim) Anim.flying = true;
                CocoaSuperVisuals.SetBossName(characterBody, "COCOA_MECHA_NAME");
                ArenaSplit.Split();             // arena changes with the boss
                if (NetworkServer.active)
                {
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_CORRUPT_ARRIVE" });
                    Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
                }
            }

            // Healing restores the boss's full health: from the current HP to
            // full, spread over the time after landing, then Phase 3 begins.
            if (NetworkServer.active && age >= LandAt && !healed && healthComponent)
            {
                // The rate is fixed on the first tick after landing. Example: 6000 HP missing over
                // 2 s gives 3000 HP/s. The 1 HP/s floor means a boss already at full health still
                // gets a rate above zero.
                if (healPerSecond <= 0f) healPerSecond = Mathf.Max(1f, (healthComponent.fullHealth - healthComponent.health) / (HealedAt - LandAt));
                if (age < HealedAt) healthComponent.Heal(healPerSecond * Time.fixedDeltaTime, default, false);
                else
                {
                    healed = true;
                    // Per-tick heals can fall short, for example from a changed full health or
                    // damage taken, so whatever is still missing is healed all at once at
                    // HealedAt.
                    float missing = healthComponent.fullHealth - healthComponent.health;
                    if (missing > 0f) healthComponent.Heal(missing, default, false);
                    Phase?.EnterPhase(3);
                }
            }

            // The 0.1 s wait gives the server's heal-and-phase branch a tick to run before the
            // authority leaves.
            if (isAuthority && age >= HealedAt + 0.1f)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (characterMotor) characterMotor.useGravity = true;
            Safe(() => visuals?.SetHidden(false));
            if (Anim) { Anim.spinSpeed = 0f; Anim.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f); }
            // If the state ends early, the boss still reaches Phase 3. The phase check keeps it
            // from entering twice after the normal finish.
            if (NetworkServer.active && Phase && Phase.phase < 3) Phase.EnterPhase(3);
            base.OnExit();
        }

        /// <summary>
        /// Only death can interrupt this, so the scripted position, invulnerability and phase
        /// change cannot be broken off by other skills.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
