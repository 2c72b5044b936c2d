/*
 * Plays a timed cutscene driven by fixedAge. OnEnter clears the finale, lifts Cocoa to a float
 * point, makes the boss invulnerable at phase 5 and gives each player body a timed
 * HiddenInvincibility buff. FixedUpdate then fires each beat once, guarded by its own flag, in the
 * order of the timing constants: storm absorb, space, the ball growing and being eaten, the bark,
 * player release, the new name and the landing. Health is eased up to full by LandAt. OnExit
 * repeats the release, platform and naming steps, so an early exit ends in the same place.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace CocoaBoss.States
{
    // AWAKEN (Phase 5): Cocoa floats above the arena, absorbs the storm, gathers a glowing ball and eats it.
    // Players are held in Hidden Invincibility through the cutscene while he heals to full, then he lands
    // and phase 5 begins.
    public class CocoaAwaken : CocoaBaseState
    {
        // Bark lands at 12.8s and the players are released 1.5s later (at 14.3s).
        // NameAt is when "Ultra Instinct Cocoa" appears; the body lands at 16.3s.
        private const float AbsorbAt = 3f, AbsorbTime = 6f, SpaceAt = 4f, BallAt = 9f, EatAt = 12f;
        private const float BarkAt = 12.8f, ReleaseAt = 14.3f, NameAt = 14.8f, LandAt = 16.3f;

        /// <summary>
        /// floatPos sits 21.5 units above CocoaArena.Center (16 plus Rise 5.5) and groundPos sits
        /// 5.8 units above it. Both are set in OnEnter and used as the hover and landing points.
        /// </summary>
        private Vector3 floatPos, groundPos;
        /// <summary>
        /// nextStream is measured against Time.time, not fixedAge, and holds the dust streams to at
        /// most one every 0.12 seconds.
        /// </summary>
        private float nextStream;
        /// <summary>
        /// Each flag is set before its beat's actions run, so that beat fires only once even though
        /// later ticks still pass its time test.
        /// </summary>
        private bool absorbing, spaced, balled, ate, barked, released, named, landed;
        private UniverseBall ball;
        /// <summary>
        /// -1 means the starting health has not been captured yet. The first server tick stores the
        /// current health as the bottom of the heal curve.
        /// </summary>
        private float startHealth = -1f;

        /// <summary>
        /// 26 seconds leaves room past the normal exit at LandAt + 0.2 = 16.5 seconds.
        /// </summary>
        protected override float Watchdog { get { return 26f; } }

        private static readonly Color Pastel = new Color(0.62f, 0.85f, 1f);

        public override void OnEnter()
        {
            base.OnEnter();
            CocoaFinale.Banished = false;   // a fresh pupping resets the rematch
            CocoaFinale.End();
            CocoaCosmos.BeginAwaken();

            const float Rise = 5.5f;
            floatPos = CocoaArena.Center + Vector3.up * (16f + Rise);
            groundPos = CocoaArena.Center + Vector3.up * (Rise + 0.3f);

            if (Anim)
            {
                Anim.ResetForm();
                Anim.SetPose(CocoaAnimator.Pose.AuraFarm, 999f, 0.5f);
            }
            // Full Ultra Instinct look, with his base name above his head for now.
            Safe(delegate { Visuals?.BecomeUltraInstinct(); });
            CocoaSuperVisuals.SetBossName(characterBody, Tokens.BodyName);
            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
                characterMotor.Motor.ForceUnground();
            }
            if (isAuthority && characterMotor) characterMotor.Motor.SetPosition(floatPos);
            StopMoving();

            if (NetworkServer.active)
            {
                if (Phase)
                {
                    Phase.invulnerable = true;
                    Phase.phase = 5;
                    Phase.banished = false;
                }
                if (CocoaContent.AscendedBuff && !characterBody.HasBuff(CocoaContent.AscendedBuff))
                    characterBody.AddBuff(CocoaContent.AscendedBuff);

                // Every player is invincible until well after the bark - no hit, no stun, nothing.
                foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
                {
                    CharacterBody other = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
                    // The buff lasts ReleaseAt + 3 = 17.3 seconds from entry, which still covers
                    // the player release at 14.3 and the landing at 16.3.
                    if (other) other.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, ReleaseAt + 3f);
                }
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = Tokens.AwakenBegin });
            }
            CocoaAudio.Bark(transform.position, 0.7f, 1, 0.75f, true);
        }

        /// <summary>
        /// Uses the model's "Mouth" child when the locator has one. Otherwise it falls back to 7
        /// units ahead of the body and 3 units up. The ball is then held a further 7 units forward
        /// of this point.
        /// </summary>
        private Vector3 Mouth()
        {
            ChildLocator childLocator = GetModelChildLocator();
            Transform t = childLocator ? childLocator.FindChild("Mouth") : null;
            return t ? t.position : transform.position + FlatForward * 7f + Vector3.up * 3f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float time = fixedAge;

            StopMoving();
            // Before NameAt the body bobs 0.4 units around floatPos. After that, SmoothStep of
            // (time − 14.8) / 1.5 eases it down to groundPos: at 15.55 seconds the factor is 0.5,
            // so the body is halfway. SmoothStep clamps, so after 16.3 seconds it stays at
            // groundPos.
            Vector3 hover = time < NameAt
                ? floatPos + Vector3.up * Mathf.Sin(time * 1.4f) * 0.4f
                : Vector3.Lerp(floatPos, groundPos, Mathf.SmoothStep(0f, 1f, (time - NameAt) / (LandAt - NameAt)));
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.SetPosition(hover);
                characterMotor.velocity = Vector3.zero;
            }
            FaceTowards(CocoaArena.Center + Vector3.back * 30f);

            // He heals smoothly up to full health by the time he lands.
            if (NetworkServer.active && healthComponent && healthComponent.alive)
            {
                // The target follows SmoothStep of time / 16.3 from startHealth to full health,
                // and Max keeps any higher current health. For example, with a start of 100 and
                // full health of 1000, at 8.15 seconds the factor is 0.5 and health is raised to
                // 550.
                if (startHealth < 0f) startHealth = healthComponent.health;
                float d = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(time / LandAt));
                healthComponent.Networkhealth = Mathf.Max(healthComponent.health, Mathf.Lerp(startHealth, healthComponent.fullHealth, d));
            }

            if (!absorbing && time >= AbsorbAt)
            {
                absorbing = true;
                Safe(delegate { CocoaCosmos.AbsorbStorm(transform.position, AbsorbTime); });
                Safe(delegate { ArenaSplit.Shake(6f, 1.1f); });
                Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
            }
            // Streams run from 3 to 9 seconds. Each one starts at a random angle on a ring 120 to
            // 260 units from the arena center, at a height between −220 and 140, and ends 3 units
            // above Cocoa. About a quarter of them also flare the aura.
            if (absorbing && time < BallAt && Time.time >= nextStream)
            {
                nextStream = Time.time + 0.12f;
                Safe(delegate
                {
                    float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f), r = UnityEngine.Random.Range(120f, 260f);
                    Vector3 from = CocoaArena.Center + new Vector3(Mathf.Cos(a) * r, UnityEngine.Random.Range(-220f, 140f), Mathf.Sin(a) * r);
                    Vfx.DustStream(from, transform.position + Vector3.up * 3f, 14);
                    if (UnityEngine.Random.value < 0.25f) Visuals?.AuraFlare();
                });
            }
            if (!spaced && time >= SpaceAt)
            {
                spaced = true;
                Safe(delegate { CocoaCosmos.ShowSpace(5f); });
            }

            if (!balled && time >= BallAt)
            {
                balled = true;
                Safe(delegate
                {
                    ball = CosmicFx.Ball(Mouth() + FlatForward * 7f);
                    Vfx.Converge(ball.transform.position, new Color(0.75f, 0.85f, 1f), new Color(1f, 0.7f, 0.95f), 26f, 3f);
                });
            }
            if (ball)
            {
                Vector3 held = Mouth() + FlatForward * 7f;
                // Between 9 and 11 seconds the ball eases from size 0.2 to 3.5. Between 11 and 12
                // seconds it shrinks in a straight line to 0.9, because time − 11 runs from 0 to
                // 1. After 12 seconds it slides into the mouth over 0.35 seconds while its size
                // drops to 0.27.
                if (time < BallAt + 2f)
                {
                    ball.size = Mathf.Lerp(0.2f, 3.5f, Mathf.SmoothStep(0f, 1f, (time - BallAt) / 2f));
                    ball.transform.position = held;
                }
                else if (time < EatAt)
                {
                    ball.size = Mathf.Lerp(3.5f, 0.9f, time - (BallAt + 2f));
                    ball.transform.position = held;
                }
                else
                {
                    float f = Mathf.Clamp01((time - EatAt) / 0.35f);
                    ball.transform.position = Vector3.Lerp(held, Mouth(), f);
                    ball.size = 0.9f * (1f - f * 0.7f);
                }
            }
            if (!ate && time >= EatAt)
            {
                ate = true;
                Anim?.Bark();
                Safe(delegate { Vfx.Flash(Mouth(), Color.white, 60f, 8f, 0.6f); });
                Util.PlaySound("Play_UI_item_pickup", gameObject);
            }
            // The ball is removed 0.4 seconds after EatAt, just after its 0.35-second slide into
            // the mouth has finished.
            if (ate && ball && time >= EatAt + 0.4f)
            {
                Destroy(ball.gameObject);
                ball = null;
                Safe(delegate { Visuals?.AuraFlare(); });
            }

            if (!barked && time >= BarkAt)
            {
                barked = true;
                Anim?.Bark();
                CocoaAudio.Bark(transform.position, 1f, 0, 1f, true);
                Safe(delegate { CosmicFx.Shockwave(transform.position, Pastel, 170f, 1.8f); });
                Safe(delegate { CocoaCosmos.FormPlatform(CocoaArena.Center, 95f); });
                Safe(delegate { ArenaSplit.Shake(1.4f, 2f); });
                Util.PlaySound("Play_vagrant_R_explode", gameObject);
            }

            // Players are released shortly after the bark.
            if (!released && time >= ReleaseAt)
            {
                released = true;
                CocoaCosmos.ReleasePlayers();
            }

            // His new name appears a moment later, as he starts to descend.
            if (!named && time >= NameAt)
            {
                named = true;
                CocoaSuperVisuals.SetBossName(characterBody, Tokens.UltraName);
                if (Anim) Anim.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
                if (NetworkServer.active)
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = Tokens.UltraArrive });
            }

            if (!landed && time >= LandAt)
            {
                landed = true;
                if (NetworkServer.active && Phase && healthComponent)
                {
                    if (healthComponent.fullHealth - healthComponent.health > 0f) healthComponent.Networkhealth = healthComponent.fullHealth;
                    Phase.EnterPhase(5);
                }
            }

            if (isAuthority && time >= LandAt + 0.2f) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Runs on any exit, including the watchdog or an interrupt, so it repeats the cleanup: it
        /// destroys a held ball, restores gravity, releases the players, finishes the platform and
        /// sets the Ultra name. Phase 5 is entered again only while Phase still reports phase 5 and
        /// invulnerable.
        /// </summary>
        public override void OnExit()
        {
            if (ball) Destroy(ball.gameObject);
            if (characterMotor) characterMotor.useGravity = true;
            CocoaCosmos.ReleasePlayers();
            CocoaCosmos.FinishPlatform();
            CocoaSuperVisuals.SetBossName(characterBody, Tokens.UltraName);
            if (Anim) Anim.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
            if (NetworkServer.active && Phase && Phase.phase == 5 && Phase.invulnerable) Phase.EnterPhase(5);
            base.OnExit();
        }

        /// <summary>
        /// Only an interrupt of Death priority can cut the cutscene short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
