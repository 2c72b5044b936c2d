/*
 * Runs the beam struggle: Cocoa flies to the struggle position, gathers a charge ball, then fires
 * a beam that meets the players' beam at a clash point placed by a balance value from 0 to 1.
 * FixedUpdate, on the server only, moves that balance by the players' push rate and writes it into
 * her health. It throws the players back when the balance reaches zero and ends the struggle when
 * it reaches one or the time limit passes. Update draws the beams from her health fraction, not
 * from the balance field, and OnExit destroys the effects and closes a struggle that is still
 * open.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    public class CocoaBeamStruggle : CocoaBaseState
    {
        /// <summary>
        /// Her position on entry and the struggle position she flies to; both are fixed in OnEnter
        /// and used as the ends of the flight lerp.
        /// </summary>
        private UnityEngine.Vector3 start;
        private UnityEngine.Vector3 far;

        /// <summary>
        /// FlyTime ends the flight and starts the charge ball; ChargeEnd ends the charge and starts
        /// the beams, so the windup ball lasts 2.5 s.
        /// </summary>
        private const float FlyTime = 2.5f;
        private const float ChargeEnd = 5f;

        // Cocoa's beam runs from her mouth and the players' beam from the
        // convergence point; where they meet is set by the balance
        // (struggleS), which the players' push rate moves.
        private float h0 = -1f;
        /// <summary>
        /// shownS is the clash position actually drawn, eased toward the target every frame; lastS
        /// holds the previous frame's target so a sudden jump back from near zero can be spotted.
        /// </summary>
        private float shownS = 0.5f;
        private float lastS = 0.5f;
        /// <summary>
        /// Set once when the players win; it stops the server balance update, turns Firing off and
        /// pins the drawn target to 1.
        /// </summary>
        private bool won;

        /// <summary>
        /// Created together on the first drawn frame past ChargeEnd and destroyed in OnExit; the
        /// null check on cocoaBeam alone gates creation of all of them.
        /// </summary>
        private LineRenderer cocoaBeam, cocoaCore, redBeam, redCore;
        /// <summary>
        /// One thin beam per pedestal, indexed 0 to 3 to match PedestalTip.
        /// </summary>
        private readonly LineRenderer[] pedBeams = new LineRenderer[4];
        private UniverseBall charge, clash;

        private static readonly Color Blue = new Color(0.6f, 0.85f, 1f);
        private static readonly Color Red = new Color(1f, 0.22f, 0.18f);

        /// <summary>
        /// Leaves room for the 5 s charge plus the full BeamMaxTime, with 20 s to spare.
        /// </summary>
        protected override float Watchdog => ModConfig.BeamMaxTime.Value + 25f;
        /// <summary>
        /// True from the end of the charge until the players win.
        /// </summary>
        public bool Firing => fixedAge >= ChargeEnd && !won;

        public override void OnEnter()
        {
            base.OnEnter();
            // Captured before the motor is touched so the flight starts from wherever the previous
            // state left her.
            start = transform.position;
            far = CocoaCosmos.StrugglePosition;
            // Gravity is turned off and she is unground so the motor does not pull her back to the
            // floor while she is placed in the air each tick.
            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
                characterMotor.Motor.ForceUnground(0.1f);
            }
            Anim?.SetPose(CocoaAnimator.Pose.AuraFarm, 999f);
            StopMoving();
            Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
        }

        /// <summary>
        /// Returns the beam origin: the model's Mouth child if the child locator has one, otherwise
        /// 7 units ahead of the body, then in both cases another 2.5 units along her flat forward.
        /// </summary>
        private Vector3 Mouth()
        {
            var cl = GetModelChildLocator();
            var mouth = cl ? cl.FindChild("Mouth") : null;
            return (mouth ? mouth.position : transform.position + FlatForward * 7f) + FlatForward * 2.5f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge;
            float dt = UnityEngine.Time.fixedDeltaTime;
            StopMoving();

            // SmoothStep eases the flight over FlyTime; at t = 1.25 the factor is 0.5, so she is
            // halfway, and after 2.5 s she stays at far. The sine adds a bob of up to 0.5 units
            // either way at all times.
            Vector3 pos = Vector3.Lerp(start, far, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / FlyTime))) + Vector3.up * Mathf.Sin(t * 1.3f) * 0.5f;
            // Only the authority writes the position; velocity is zeroed every tick so nothing
            // builds up between placements.
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.SetPosition(pos, true);
                characterMotor.velocity = Vector3.zero;
            }
            // She turns quickly (360) while flying and slowly (120) once she is in place.
            FaceTowards(CocoaArena.Center, t < FlyTime ? 360f : 120f);

            // Balance and health are server-side; once won is set this block no longer runs.
            if (NetworkServer.active && Phase && healthComponent && healthComponent.alive && !won)
            {
                float full = healthComponent.fullHealth;
                // The health on the first server tick is kept as the start point for the
                // charge-time easing.
                if (h0 < 0f)
                {
                    h0 = healthComponent.health;
                }

                // At t = 2.5 her health is halfway between h0 and the value FracFromS gives for
                // 0.5.
                if (t < ChargeEnd)
                {
                    // During the charge her health eases from its starting
                    // value to the 0.5 equilibrium.
                    healthComponent.Networkhealth = Mathf.Lerp(h0, full * CocoaPhaseController.FracFromS(0.5f), Mathf.Clamp01(t / ChargeEnd));
                    return;
                }

                // The players' push rate against the configured threshold
                // moves the balance toward their side or back toward Cocoa's.
                float rate = Phase.PushRate();
                // The threshold is floored at 1, so a config value of 0 cannot cause a division by
                // zero.
                float threshold = Mathf.Max(1f, ModConfig.BeamPressRate.Value);
                float s = Phase.struggleS;
                if (rate >= threshold)
                {
                    // With threshold 4, a rate of 6 pushes at 1.5 times BeamPushSpeed per second
                    // and any rate of 8 or more is capped at 2 times; a rate of 2 falls back at
                    // half of BeamPushBack, and a rate of 0 falls back at the full BeamPushBack.
                    s += ModConfig.BeamPushSpeed.Value * Mathf.Min(rate / threshold, 2f) * dt;
                }
                else
                {
                    s -= ModConfig.BeamPushBack.Value * (1f - rate / threshold) * dt;
                }

                if (s <= 0f)
                {
                    // Cocoa's beam wins outright: the players are thrown back
                    // and the balance is reset, so losing only extends this phase.
                    s = 0.35f;
                    OverpowerPlayers();
                }

                // When the time limit runs out the players' beam wins.
                bool timedOut = t - ChargeEnd > ModConfig.BeamMaxTime.Value;
                // With BeamMaxTime at 60, the timeout wins once fixedAge passes 65, counting from
                // the end of the charge.
                if (s >= 1f || timedOut)
                {
                    s = 1f;
                    won = true;

                    if (timedOut)
                    {
                        Log.Info("Beam struggle time limit reached; the players' beam wins.");
                    }

                    // The balance is written as exactly 1 before WinStruggle is called.
                    Phase.struggleS = 1f;
                    Phase.WinStruggle();
                    // On the authority the state switches and this method returns; otherwise
                    // control falls through, storing s = 1 and the matching health below.
                    if (isAuthority)
                    {
                        outer.SetNextState(Gauntlet.AfterStruggle(gameObject));
                        return;
                    }
                }

                // The new balance is stored every tick, including just after a reset to 0.35.
                Phase.struggleS = s;
                // Her health mirrors the balance and never drops to zero.
                healthComponent.Networkhealth = Mathf.Max(1f, full * CocoaPhaseController.FracFromS(s));
            }
        }

        /// <summary>
        /// Cocoa's beam wins: every living player takes a share of their
        /// combined health as damage and is knocked away from the
        /// convergence point.
        /// </summary>
        private void OverpowerPlayers()
        {
            // The message token is broadcast once for each time the balance hits zero.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "COCOA_BEAM_LOST"
            });
            // Dead or missing bodies are skipped, so only living players take the hit.
            foreach (var t in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var cb = t ? t.body : null;
                if (!cb || !cb.healthComponent || !cb.healthComponent.alive)
                {
                    continue;
                }

                // With BeamLoseDamagePercent at 30 and a combined health of 1000, a player takes
                // 300 damage; the force points away from the convergence point with an added
                // upward part, and a proc coefficient of 0 triggers no on-hit items.
                cb.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    position = cb.corePosition,
                    crit = false,
                    procCoefficient = 0f,
                    damage = cb.healthComponent.fullCombinedHealth * ModConfig.BeamLoseDamagePercent.Value / 100f,
                    force = (cb.corePosition - CocoaCosmos.ConvergePoint).normalized * 2500f + Vector3.up * 1200f,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.BypassArmor | DamageType.BypassOneShotProtection
                });
            }
        }

        // ---------------- the two beams ----------------

        public override void Update()
        {
            base.Update();
            float age = fixedAge;
            Safe(() => DrawBeams(age));
        }

        /// <summary>
        /// Runs each rendered frame and works only from local data and synced health, so it does
        /// the same on any instance running this state.
        /// </summary>
        private void DrawBeams(float age)
        {
            Vector3 mouth = Mouth();
            Vector3 converge = CocoaCosmos.ConvergePoint;
            // Before FlyTime nothing is drawn; between FlyTime and ChargeEnd only the charge ball
            // shows.
            if (age < ChargeEnd)
            {
                // windup: a ball gathers at the mouth before the beam fires
                if (age >= FlyTime)
                {
                    if (!charge)
                    {
                        // The ball and the gathering effect are made once; the effect's duration
                        // covers the rest of the windup.
                        charge = CosmicFx.Ball(mouth);
                        Vfx.Converge(mouth, Blue, Color.white, 18f, ChargeEnd - FlyTime);
                    }

                    charge.transform.position = mouth;
                    // The size grows from 0.5 to 4 over the 2.5 s window; at age 3.75 it is 2.25.
                    charge.size = Mathf.Lerp(0.5f, 4f, (age - FlyTime) / (ChargeEnd - FlyTime));
                }
                return;
            }

            // The charge ball is removed on the first frame the beams are drawn.
            if (charge)
            {
                Destroy(charge.gameObject);
                charge = null;
            }

            if (!cocoaBeam)
            {
                cocoaBeam = CosmicFx.Beam("CocoaBeam", new Color(Blue.r, Blue.g, Blue.b, 0.8f), 9f);
                cocoaCore = CosmicFx.Beam("CocoaBeamCore", new Color(1f, 1f, 1f, 0.95f), 3.5f);
                redBeam = CosmicFx.Beam("RedBeam", new Color(Red.r, Red.g, Red.b, 0.85f), 8f);
                redCore = CosmicFx.Beam("RedBeamCore", new Color(1f, 0.85f, 0.8f, 0.95f), 3f);
                for (int i = 0; i < 4; i++)
                {
                    pedBeams[i] = CosmicFx.Beam("PedestalBeam", new Color(Red.r, Red.g, Red.b, 0.85f), 1.8f);
                }

                // The clash ball and the start sound happen only with this one-time creation.
                clash = CosmicFx.Ball(converge);
                Util.PlaySound("Play_voidRaid_superLaser_start", gameObject);
            }

            // The clash point follows the balance read back from her health
            // fraction, smoothed toward it.
            float target = healthComponent ? CocoaPhaseController.SFromFrac(healthComponent.combinedHealthFraction) : 0.5f;
            // After a win the beams are drawn fully on the players' side, whatever her health
            // reads.
            if (won)
            {
                target = 1f;
            }

            // A jump like the reset to 0.35 after the balance hits zero moves the target from
            // under 0.05 to over 0.25 in one frame, which sets off the burst.
            if (lastS < 0.05f && target > 0.25f)
            {
                // the players' beam pushes back from the brink
                Safe(() =>
                {
                    Vfx.Burst(converge, Blue, Color.white, 160, new Vector2(15f, 40f), new Vector2(1f, 3f), new Vector2(0.5f, 1.2f));
                    Vfx.Flash(converge, Blue, 120f, 10f, 0.8f);
                });
            }

            lastS = target;
            // The easing does not depend on the frame rate: at 60 fps each frame closes about 15%
            // of the gap, and about 63% of any gap is closed after 0.1 s.
            shownS = Mathf.Lerp(shownS, target, 1f - Mathf.Exp(-10f * UnityEngine.Time.deltaTime));
            // A shownS of 0 puts the clash point at the convergence point, so Cocoa's beam spans
            // the full length; a shownS of 1 puts it at her mouth, so the players' beam spans the
            // full length.
            Vector3 clashPoint = Vector3.Lerp(converge, mouth, shownS);
            CosmicFx.SetBeam(cocoaBeam, mouth, clashPoint, 9f, 0.1f);
            CosmicFx.SetBeam(cocoaCore, mouth, clashPoint, 3.5f, 0.1f);
            CosmicFx.SetBeam(redBeam, converge, clashPoint, 8f, 0.1f);
            CosmicFx.SetBeam(redCore, converge, clashPoint, 3f, 0.1f);
            // The pedestal beams always end at the convergence point and do not move with the
            // balance.
            for (int i = 0; i < 4; i++)
            {
                CosmicFx.SetBeam(pedBeams[i], CocoaCosmos.PedestalTip(i), converge, 1.8f, 0.2f);
            }

            if (clash)
            {
                // the ball marks where the two beams are meeting
                clash.transform.position = clashPoint;
                // The size pulses between 4.2 and 5.8.
                clash.size = 5f + Mathf.Sin(Time.time * 23f) * 0.8f;
                // Extra sparks appear on roughly 30% of frames, split about evenly between the two
                // beam colours.
                if (Random.value < 0.3f)
                {
                    Vfx.Burst(clashPoint, Random.value < 0.5f ? Blue : Red, Color.white, 12, new Vector2(10f, 30f), new Vector2(0.4f, 1.2f), new Vector2(0.3f, 0.7f));
                }
            }
        }

        public override void OnExit()
        {
            // Every effect is checked before being destroyed, since an early exit can leave some
            // of them uncreated.
            foreach (var b in new[] { cocoaBeam, cocoaCore, redBeam, redCore })
            {
                if (b)
                {
                    Destroy(b.gameObject);
                }
            }
            foreach (var b in pedBeams)
            {
                if (b)
                {
                    Destroy(b.gameObject);
                }
            }
            if (charge)
            {
                Destroy(charge.gameObject);
            }
            if (clash)
            {
                Destroy(clash.gameObject);
            }

            // If the phase still reports a struggle, it is closed through WinStruggle, the same
            // call a win makes, so leaving this state by any path ends the struggle on the
            // players' side.
            if (NetworkServer.active && Phase && Phase.struggle)
            {
                Phase.WinStruggle();
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return (InterruptPriority)9;
        }
    }
}
