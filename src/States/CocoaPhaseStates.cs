/*
 * Holds the entity states that drive the boss's grab attack and her ascension into phase 4.
 * CocoaGrabCharge winds up, then dashes; if the server catches a player near her during the dash,
 * it moves to CocoaGrabHold. CocoaGrabHold pins that player and ticks damage. It ends in
 * CocoaDazed when Phase.discombobulateRequested is set, and otherwise returns to main. CocoaAscend
 * lifts her over the arena centre and starts the horde; once Phase.hordeCleared is set, it hands
 * over to CocoaAssemble, which lands her and calls Phase.EnterPhase(4). Throughout, the server
 * does chat, damage and Phase changes, while the authority moves her and switches states.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;


namespace CocoaBoss.States
{
    // The charge: she stands still and draws a tracking line at the target, then
    // dashes along it and grabs whoever is near her mouth or body.
    public class CocoaGrabCharge : CocoaBaseState
    {
        /// <summary>
        /// The dash lasts 1.1 s and a missed dash rests 0.9 s, so a miss takes windup + 2 s in all.
        /// GrabRadius is the body sphere; the mouth scoop below uses the same 7.5 written out.
        /// </summary>
        const float DashTime    = 1.1f;
        const float RecoverTime = 0.9f;
        const float GrabRadius  = 7.5f;

        float windup;
        /// <summary>
        /// With neither flag set she is winding up, with dashing alone she is dashing, and with
        /// both she is recovering from a miss; dashStart and missAt record fixedAge at each switch
        /// so each stage times itself.
        /// </summary>
        bool  dashing;
        bool  missed;
        float dashStart;
        float missAt;
        Vector3 dashDir;
        CharacterBody target;
        CocoaSuperVisuals visuals;

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Mecha;

        /// <summary>
        /// For example, a 2 s windup gives 7, which is more than the 4 s a full miss takes.
        /// </summary>
        protected override float Watchdog => ModConfig.GrabWindup.Value + 5f;

        public override void OnEnter()
        {
            base.OnEnter();
            windup = ModConfig.GrabWindup.Value;
            Transform model = GetModelTransform();
            if (model) visuals = model.GetComponent<CocoaSuperVisuals>();
            Anim?.SetPose(CocoaAnimator.Pose.GrabCharge, windup, 0.5f);
            // The target is picked here and picked again in FixedUpdate whenever it is lost or
            // dead.
            target = NearestEnemy(transform.position, Team);
            StopMoving();
            if (NetworkServer.active)
            {
                // The cooldown counts from the start of the windup: entering at 100 s with a 12 s
                // cooldown sets the next grab for 112 s.
                if (Phase) Phase.nextGrabTime = Time.time + ModConfig.GrabCooldown.Value;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_GRAB_WARNING" });
            }
            Util.PlaySound("Play_beetle_queen_spawn", gameObject);
        }

        private Vector3 Mouth()
        {
            ChildLocator loc = GetModelChildLocator();
            Transform m = loc ? loc.FindChild("Mouth") : null;
            // Without a Mouth child, the point is 7 units straight ahead at body height;
            // CocoaGrabHold.HoldPoint uses the same fallback.
            return m ? m.position : transform.position + FlatForward * 7f;   // fallback if the bone is missing
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float dt = Time.fixedDeltaTime;
            if (!target || !target.healthComponent || !target.healthComponent.alive)
                target = NearestEnemy(transform.position, Team);

            if (!dashing)
            {
                StopMoving();
                // Charge is the windup fraction fed to the line, e.g. 0.5 s into a 2 s windup
                // gives 0.25.
                float charge = Mathf.Clamp01(fixedAge / windup);

                if (target) FaceTowards(target.corePosition, 150f);

                // With no target the line points 30 units ahead, so the telegraph is still drawn.
                Vector3 liveTarget = target ? target.footPosition : transform.position + FlatForward * 30f;

                // The line starts 5 units ahead and 5.5 below her pivot and follows the target's
                // feet every tick.
                Safe(() => visuals?.DrawLungeLine(true, transform.position + FlatForward * 5f + Vector3.down * 5.5f, liveTarget, charge));
                if (fixedAge >= windup)
                {
                    dashing = true;
                    dashStart = fixedAge;
                    CocoaHover h = GetComponent<CocoaHover>();
                    // Keeps the hover low for the 1.1 s dash plus 0.2 s of margin.
                    if (h) h.lowUntil = Time.time + DashTime + 0.2f;  // dive low through the dash
                    // The heading is flattened to the ground plane; if the target is within 0.1
                    // units horizontally, sqrMagnitude is at most 0.01 and her current forward is
                    // used.
                    Vector3 d = (target ? target.corePosition : transform.position + FlatForward) - transform.position;
                    d.y = 0f;
                    dashDir = d.sqrMagnitude > 0.01f ? d.normalized : FlatForward;
                    Safe(() => visuals?.DrawLungeLine(false, Vector3.zero, Vector3.zero, 0f));
                    Anim?.SetPose(CocoaAnimator.Pose.Bite, DashTime, 0.44f);
                    Util.PlaySound("Play_beetle_queen_attack2_shoot", gameObject);
                }
                return;
            }

            // Dash: the heading turns toward the target at a limited rate.
            if (!missed)
            {
                if (target)
                {
                    Vector3 want = target.corePosition - transform.position;
                    want.y = 0f;
                    if (want.sqrMagnitude > 0.01f)
                        dashDir = Vector3.RotateTowards(dashDir, want.normalized, Mathf.Deg2Rad * 50f * dt, 0f);
                }
                if (isAuthority && characterMotor)
                {
                    // rootMotion takes a displacement, so speed is scaled by dt; her facing
                    // follows the heading.
                    characterMotor.rootMotion += dashDir * ModConfig.GrabDashSpeed.Value * dt;
                    if (characterDirection) characterDirection.forward = dashDir;
                    if (inputBank) inputBank.moveVector = Vector3.zero;   // block realignment
                }

                // Dust is kicked up only during the first 0.2 s of the dash.
                if (fixedAge - dashStart < 0.2f)
                    Vfx.Burst(transform.position + Vector3.down * 4f, new Color(0.9f, 0.85f, 0.7f, 0.7f),
                        new Color(0.6f, 0.55f, 0.45f, 0.5f), 6, new Vector2(2f, 6f), new Vector2(1.5f, 3f), new Vector2(0.4f, 0.8f));

                // Server-side grab: a player near her mouth or her body gets taken.
                if (NetworkServer.active)
                {
                    Vector3 mouth = Mouth();
                    // Only members of the player team are tested, and the first one found inside
                    // either sphere is taken.
                    foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
                    {
                        CharacterBody b = tc ? tc.body : null;
                        if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                        // Squared distances are compared against 7.5² = 56.25 around the mouth
                        // bone.
                        bool inScoop = (b.corePosition - mouth).sqrMagnitude <= 7.5f * 7.5f;
                        // The body sphere is centred half of GroundDrop below her pivot.
                        bool inBody = (b.corePosition - (transform.position + Vector3.down * GroundDrop * 0.5f)).sqrMagnitude <= Mathf.Pow(GrabRadius, 2f);
                        if (inScoop || inBody)
                        {
                            // Victim is set here on the server; CocoaGrabHold serializes it so
                            // other peers know who is held.
                            outer.SetNextState(new CocoaGrabHold { Victim = b });
                            return;
                        }
                    }
                }

                // Only reached when no one was caught this tick; after 1.1 s of dashing she
                // switches to recovery.
                if (fixedAge - dashStart >= DashTime)
                {
                    missed = true;
                    missAt = fixedAge;
                }
                return;
            }

            // Miss: nobody caught by the end of the dash; she rests before moving on.
            StopMoving();
            // Only the authority leaves the state, once the 0.9 s rest has passed.
            if (isAuthority && fixedAge - missAt >= RecoverTime) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The line is hidden on every exit, including a grab that cuts the dash short.
            Safe(() => visuals?.DrawLungeLine(false, Vector3.zero, Vector3.zero, 0f));
            base.OnExit();
        }

        /// <summary>
        /// Only a death-level interrupt can break the charge.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // The grab itself: the victim is pinned to her mouth; the server damages them.
    public class CocoaGrabHold : CocoaBaseState
    {
        /// <summary>
        /// Set by CocoaGrabCharge on the server and restored on other peers through OnDeserialize.
        /// </summary>
        public CharacterBody Victim { get; set; }
        /// <summary>
        /// Tick starts at 0, so the first damage lands on the first server tick.
        /// </summary>
        float tick;
        Transform mouth;

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Mecha;

        protected override float Watchdog => ModConfig.GrabMaxHold.Value + 2f;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // If the victim no longer exists, null is written and the reader gets a null Victim.
            writer.Write(Victim ? Victim.gameObject : null);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            GameObject go = reader.ReadGameObject();
            Victim = go ? go.GetComponent<CharacterBody>() : null;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            ChildLocator loc = GetModelChildLocator();
            mouth = loc ? loc.FindChild("Mouth") : null;
            // The 999 duration keeps the hold pose for as long as the state runs.
            Anim?.SetPose(CocoaAnimator.Pose.Hold, 999f, 0.5f);
            // The spin is reset to 0 in OnExit, whichever way the hold ends.
            if (Anim) Anim.spinSpeed = 540f;
            StopMoving();
            // Runs on the server only; EndGrab in OnExit closes it.
            if (NetworkServer.active && Phase) Phase.BeginGrab(Victim);
            Util.PlaySound("Play_beetle_queen_attack1", gameObject);
        }

        private Vector3 HoldPoint()
        {
            // Forward and down keep her body off the victim, as the comment below notes; this
            // branch is the missing-bone case.
            if (!mouth) return transform.position + FlatForward * 7f;
            // Forward and down keep her body off the victim.
            return mouth.position + mouth.forward * 1.2f + Vector3.down * 0.6f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            // Only the peer with authority over the victim moves it, each tick snapping it to the
            // hold point and zeroing its velocity so it cannot drift or fall.
            if (Victim && Victim.hasEffectiveAuthority && Victim.characterMotor)
            {
                Victim.characterMotor.Motor.SetPosition(HoldPoint(), true);
                Victim.characterMotor.velocity = Vector3.zero;
            }

            if (NetworkServer.active && Victim && Victim.healthComponent && Victim.healthComponent.alive)
            {
                tick -= Time.fixedDeltaTime;
                // Damage comes every 0.25 s at a quarter of the per-second rate, e.g. damageStat
                // 20 and a rate of 3 give 15 per tick, 60 per second.
                if (tick <= 0f)
                {
                    tick = 0.25f;
                    DamageInfo info = new DamageInfo
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        damage = damageStat * ModConfig.GrabDamagePerSecond.Value * 0.25f,
                        crit = false,
                        procCoefficient = 0.3f,
                        position = Victim.corePosition,
                        force = Vector3.zero,
                        damageColorIndex = DamageColorIndex.Default,
                        damageType = DamageType.Generic
                    };
                    Victim.healthComponent.TakeDamage(info);
                }
            }

            // A daze request is checked before the release conditions, so it wins even in the same
            // tick that the hold time runs out.
            if (!isAuthority) return;
            if (Phase && Phase.discombobulateRequested)
            {
                outer.SetNextState(new CocoaDazed());
                return;
            }
            // She lets go when the victim is gone or dead, or when fixedAge reaches GrabMaxHold.
            if (!Victim || !Victim.healthComponent || !Victim.healthComponent.alive || fixedAge >= ModConfig.GrabMaxHold.Value)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (Anim) Anim.spinSpeed = 0f;
            // Throw the victim clear on release.
            if (Victim && Victim.hasEffectiveAuthority && Victim.characterMotor)
            {
                // The throw is 22 horizontally away from her plus 14 upward; a victim directly
                // above or below her pivot is thrown backward along -FlatForward.
                Vector3 away = Victim.corePosition - transform.position;
                away.y = 0f;
                Victim.characterMotor.velocity = (away.sqrMagnitude > 0.01f ? away.normalized : -FlatForward) * 22f + Vector3.up * 14f;
            }
            if (NetworkServer.active && Phase) Phase.EndGrab();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // Discombobulation: stunned, can't act.
    public class CocoaDazed : CocoaBaseState
    {
        float duration;

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Mecha;

        protected override float Watchdog => ModConfig.DazeDuration.Value + 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            // The duration is read once on entry, so a config change takes effect from the next
            // daze.
            duration = ModConfig.DazeDuration.Value;
            Anim?.SetPose(CocoaAnimator.Pose.Dazed, duration, 0.5f);
            StopMoving();
            Util.PlaySound("Play_UI_obj_eclipseLock", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            // The authority returns to main once the daze duration has elapsed.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (NetworkServer.active && Phase)
            {
                // Clearing both fields on exit resets the request however the daze ends, so the
                // next hold is not sent straight back here.
                Phase.discombobulateRequested = false;
                Phase.discombobulatedBy = null;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // Ascension: she rises above the arena centre, turns divine and calls the horde.
    public class CocoaAscend : CocoaBaseState
    {
        /// <summary>
        /// Timeline: she rises over 0–3 s, turns divine at 1.6 s while still rising, starts the
        /// horde at 3.2 s, and can leave after 4.2 s.
        /// </summary>
        const float RiseTime = 3f;
        const float DivineAt = 1.6f;
        const float HordeAt  = 3.2f;

        Vector3 start;
        Vector3 top;
        bool divine;
        bool horde;
        CocoaSuperVisuals visuals;

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();
            if (model) visuals = model.GetComponent<CocoaSuperVisuals>();
            if (Anim)
            {
                Anim.flying = false;
                Anim.spinSpeed = 0f;
                Anim.SetPose(CocoaAnimator.Pose.Spin, 999f, 0.5f);
            }
            start = transform.position;
            // The peak is DeityHeight + 5.5 above the arena centre.
            top = CocoaArena.Center + Vector3.up * (ModConfig.DeityHeight.Value + 5.5f);
            if (characterMotor)
            {
                // Gravity is turned off and she is ungrounded so the motor does not pull her back
                // down; CocoaAssemble.OnExit turns gravity back on.
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
                characterMotor.Motor.ForceUnground(0.1f);
            }
            StopMoving();
            if (NetworkServer.active && Phase)
            {
                // The server makes her invulnerable, ends any grab still running and calls
                // ClearGas with float.MaxValue as its second argument.
                Phase.invulnerable = true;
                Phase.EndGrab();
                Phase.ClearGas(Vector3.zero, float.MaxValue);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_ASCEND_BEGIN" });
            }
            Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge;
            StopMoving();
            // SmoothStep eases the rise, e.g. at 1.5 s she is exactly halfway; after that she bobs
            // ±1.5 units with a period of about 7 s.
            Vector3 pos = t < RiseTime
                ? Vector3.Lerp(start, top, Mathf.SmoothStep(0f, 1f, t / RiseTime))
                : top + Vector3.up * Mathf.Sin(t * 0.9f) * 1.5f;
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.SetPosition(pos, true);
                characterMotor.velocity = Vector3.zero;
            }
            // Her facing turns 18° per second, starting from Vector3.back.
            FaceTowards(transform.position + Quaternion.Euler(0f, t * 18f, 0f) * Vector3.back, 40f);
            // Spin ramps linearly to 500 by 1.6 s, then falls by 400 per second, reaching 0 about
            // 1.25 s later.
            if (Anim)
                Anim.spinSpeed = t < DivineAt
                    ? Mathf.Lerp(0f, 500f, t / DivineAt)
                    : Mathf.MoveTowards(Anim.spinSpeed, 0f, 400f * Time.fixedDeltaTime);

            // The one-shot flags make the divine change and the horde start fire once each; the
            // visuals run on every peer, but only the server starts the horde.
            if (!divine && t >= DivineAt)
            {
                divine = true;
                Safe(() => visuals?.BecomeDivine());
                CocoaSuperVisuals.SetBossName(characterBody, "COCOA_DIVINE_NAME");
                Anim?.SetPose(CocoaAnimator.Pose.Divine, 999f, 0.5f);
                CocoaAudio.Bark(transform.position, 1f, 0, 1.15f, true, false);
            }

            if (!horde && t >= HordeAt)
            {
                horde = true;
                if (NetworkServer.active && Phase)
                {
                    Phase.BeginHorde();
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_DIVINE_ARRIVE" });
                }
            }

            // Until Phase.hordeCleared is set she keeps bobbing at the top.
            if (isAuthority && horde && t > 4.2f && Phase && Phase.hordeCleared)
                outer.SetNextState(new CocoaAssemble());
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // Assembly: she falls to her landing point and pieces herself together into
    // the humanoid form, then hands over to phase 4.
    public class CocoaAssemble : CocoaBaseState
    {
        /// <summary>
        /// The fall ends at 1.4 s and assembly runs to 8.0 s, which matches DoneAt; the hand-off
        /// comes at 8.2 s, under the 14 s Watchdog.
        /// </summary>
        const float FallTime     = 1.4f;
        const float AssembleTime = 6.6f;

        Vector3 start;
        Vector3 land;
        bool landed;
        bool done;
        bool screamed;
        CocoaSuperVisuals visuals;
        int lastBeat = -1;

        protected override float Watchdog => 14f;

        static float DoneAt => 8f;

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();
            if (model) visuals = model.GetComponent<CocoaSuperVisuals>();
            start = transform.position;
            // She lands 26 units along +z from the arena centre and 5.6 units up.
            land = CocoaArena.Center + new Vector3(0f, 5.6f, 26f);
            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
            }
            Anim?.SetPose(CocoaAnimator.Pose.Divine, 999f, 0.5f);
            if (NetworkServer.active)
            {
                if (Phase) Phase.invulnerable = true;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_HORDE_CLEARED" });
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge;
            StopMoving();

            // Falling: accelerate down onto the landing point.
            if (t < FallTime)
            {
                // The f² easing makes the fall accelerate: at 0.7 s, halfway in time, she has
                // covered a quarter of the distance.
                float f = t / FallTime;
                if (isAuthority && characterMotor)
                {
                    characterMotor.Motor.SetPosition(Vector3.Lerp(start, land, f * f), true);
                    characterMotor.velocity = Vector3.zero;
                }
                return;
            }

            if (isAuthority && characterMotor)
            {
                // After the fall she is pinned at the landing point every tick.
                characterMotor.Motor.SetPosition(land, true);
                characterMotor.velocity = Vector3.zero;
            }
            FaceTowards(transform.position + Vector3.back, 360f);

            // The landing effects and the switch to the humanoid form happen once, on the first
            // tick after the fall.
            if (!landed)
            {
                landed = true;
                Safe(() =>
                {
                    Vfx.Burst(land + Vector3.down * 5f, new Color(0.85f, 0.75f, 0.6f, 0.9f),
                        new Color(0.5f, 0.4f, 0.35f, 0.8f), 120,
                        new Vector2(8f, 26f), new Vector2(1.5f, 4f), new Vector2(0.8f, 2f));
                    Vfx.Flash(land, new Color(0.8f, 0.3f, 0.5f), 60f, 6f, 0.6f);
                });
                Util.PlaySound("Play_beetle_queen_spawn", gameObject);
                Safe(() => visuals?.BecomeHumanoid());
                if (Anim)
                {
                    Anim.humanoid = true;
                    Anim.assemble = 0f;
                    Anim.SetPose(CocoaAnimator.Pose.Assemble, 999f, 0.5f);
                }
            }

            // For example, t = 4.7 s gives (4.7 − 1.4) / 6.6 = 0.5.
            float progress = Mathf.Clamp01((t - FallTime) / AssembleTime);
            if (Anim) Anim.assemble = progress;

            // A burst and a sound on each of the assembly beats.
            int beat = Mathf.FloorToInt(progress * 14f);
            if (beat != lastBeat && progress < 0.98f)
            {
                lastBeat = beat;
                Vector3 at = transform.position + Vector3.up * Random.Range(2f, 9f) + Random.insideUnitSphere * 2.5f;
                Safe(() => Vfx.Burst(at, new Color(0.45f, 0.06f, 0.18f, 0.9f),
                    new Color(0.2f, 0.04f, 0.25f, 0.8f), 18,
                    new Vector2(3f, 9f), new Vector2(0.4f, 1.2f), new Vector2(0.4f, 0.9f)));
                Util.PlaySound(beat % 2 == 0 ? "Play_beetle_queen_attack1" : "Play_imp_overlord_teleport_end", gameObject);
            }

            // Progress 0.86 is reached at about 1.4 + 0.86 × 6.6 ≈ 7.08 s.
            if (!screamed && progress >= 0.86f)
            {
                screamed = true;
                CocoaAudio.Bark(transform.position, 1f, 0, 0.55f, true, false);
                CocoaAudio.Bark(transform.position, 0.8f, 2, 0.48f, true, false);
                Safe(() => Vfx.Flash(transform.position + Vector3.up * 14f, new Color(1f, 0.95f, 0.95f), 80f, 7f, 0.5f));
            }

            // At 8 s the assembly is forced to complete and the server enters phase 4.
            if (!done && t >= DoneAt)
            {
                done = true;
                if (Anim)
                {
                    Anim.assemble = 1f;
                    Anim.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
                }
                if (NetworkServer.active && Phase)
                {
                    Phase.EnterPhase(4);
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_ASSEMBLE_DONE" });
                }
            }

            // The 0.2 s gap after DoneAt gives the phase change and the idle pose a moment before
            // returning to main.
            if (isAuthority && t >= DoneAt + 0.2f) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Gravity has been off since CocoaAscend.
            if (characterMotor) characterMotor.useGravity = true;
            if (Anim)
            {
                Anim.humanoid = true;
                Anim.assemble = 1f;
            }
            // If the state ends before DoneAt, the server still enters phase 4 when the phase is
            // below 4, so the phase cannot be skipped.
            if (NetworkServer.active && Phase && Phase.phase < 4) Phase.EnterPhase(4);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

}
