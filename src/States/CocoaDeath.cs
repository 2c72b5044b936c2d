/*
 * Runs the boss's death state along one of two paths chosen on entry. If the finale was banished,
 * the body is made inert at once, the server announces the defeat, and the object is destroyed
 * after one second. Otherwise the body rises over RiseTime with eased height and a spin that
 * speeds up. At the top it bursts and vanishes, the world is restored (behind a white fade if she
 * died in the cosmos), and the server announces the defeat. The object is destroyed once
 * LingerTime has passed.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2;

namespace CocoaBoss.States
{
    /// <summary>
    /// Phase IV death: Cocoa rises (bloom growing, then a purple burst),
    /// the boss audio is silenced, and the body lingers before it is destroyed.
    /// </summary>
    public class CocoaDeath : CocoaBaseState
    {
        /// <summary>
        /// Length of the rise in seconds; the burst fires on the first fixed tick where fixedAge
        /// reaches this value.
        /// </summary>
        private const float RiseTime = 2.8f;
        private const float RiseHeight = 48f;
        private const float LingerTime = 12f;

        /// <summary>
        /// Makes sure the burst block runs only once.
        /// </summary>
        private bool exploded;
        /// <summary>
        /// Set only on the banished path, so FixedUpdate skips the rise and just waits to destroy
        /// the body.
        /// </summary>
        private bool banishedDeath;
        /// <summary>
        /// Read from CocoaCosmos.Active on entry. It is used at the burst to pick the fade path,
        /// the chat token and the defeat position.
        /// </summary>
        private bool cosmic;
        private CocoaSuperVisuals visuals;

        public override void OnEnter()
        {
            base.OnEnter();
            // Banished: no rise and no burst. Snap the body inert and let it go.
            if (CocoaFinale.Banished)
            {
                banishedDeath = true;
                CocoaAudio.MuteAll();
                var deadModel = GetModelTransform();
                var v = deadModel ? deadModel.GetComponent<CocoaSuperVisuals>() : null;
                if (v) Safe(v.Vanish);
                var h = deadModel ? deadModel.GetComponent<HurtBoxGroup>() : null;
                // The counter is raised and never lowered in this state, so the body can no longer
                // be hit.
                if (h) h.hurtBoxesDeactivatorCounter++;
                // Stops the body from falling or sliding during the one second before it is
                // destroyed.
                if (characterMotor) { characterMotor.useGravity = false; characterMotor.velocity = Vector3.zero; }
                if (NetworkServer.active)
                {
                    if (Phase) { Phase.EndBarkPhase(); Phase.EndGrab(); Phase.ClearGas(Vector3.zero, float.MaxValue); }
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_EXPLODE" });
                    // The defeat point is a fixed spot 22 units along negative z from the arena
                    // centre, not the body's position.
                    CocoaArena.OnCocoaDefeated(CocoaArena.Center + new Vector3(0, 0, -22));
                }
                return;
            }

            // If she died in the cosmos she rises without gravity and the cosmic phase ends.
            cosmic = CocoaCosmos.Active;
            var model = GetModelTransform();
            if (model) visuals = model.GetComponent<CocoaSuperVisuals>();
            // The pose runs for RiseTime so it matches the scripted rise in FixedUpdate.
            Anim?.SetPose(CocoaAnimator.Pose.DeathRise, RiseTime);
            if (cosmic)
            {
                if (Anim) Anim.humanoid = false;
                if (characterMotor) characterMotor.useGravity = false;
                if (NetworkServer.active && Phase) Phase.EndCosmic();
            }
            if (Anim) Anim.spinSpeed = 0f;
            if (visuals) Safe(visuals.ClearRitual);
            // Mecha bodies also lose gravity here, even outside the cosmos.
            if (characterMotor) { characterMotor.velocity = Vector3.zero; if (CocoaHover.IsMecha(gameObject)) characterMotor.useGravity = false; }
            StopMoving();
            var hb = model ? model.GetComponent<HurtBoxGroup>() : null;
            // Same one-way increment as on the banished path: once the rise begins, the body
            // cannot be hit.
            if (hb) hb.hurtBoxesDeactivatorCounter++;
            if (NetworkServer.active && Phase)
            {
                Phase.EndBarkPhase();
                Phase.EndGrab();
                Phase.ClearGas(Vector3.zero, float.MaxValue);
            }
            Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Silence the boss audio once the burst is well past.
            if (!banishedDeath && fixedAge >= 4.1f) CocoaAudio.MuteAll();
            // Banished: gone after a second.
            if (banishedDeath)
            {
                // Only the server destroys the object.
                if (NetworkServer.active && fixedAge >= 1.0f) EntityStates.EntityState.Destroy(gameObject);
                return;
            }
            StopMoving();
            // t goes from 0 to 1 over the rise and then stays at 1.
            float t = Mathf.Clamp01(fixedAge / RiseTime);

            if (!exploded)
            {
                if (Anim)
                {
                    // Smoothstep easing. At t = 0.5 the factor is 0.25 × (3 − 1) = 0.5, giving a
                    // rise of 24; the motion starts and ends with zero speed.
                    Anim.rise = RiseHeight * (t * t * (3f - 2f * t));
                    // Spin grows with t squared and reaches 360 at the end of the rise.
                    Anim.spinSpeed = 360f * t * t;
                }
                Safe(() => visuals?.DeathGlow(t));
                if (fixedAge >= RiseTime)
                {
                    exploded = true;
                    // The burst point is 6 units above the pose root, or 6 above the full rise
                    // height over the body when there is no pose root.
                    Vector3 at = (Anim && Anim.poseRoot ? Anim.poseRoot.position
                        : transform.position + Vector3.up * RiseHeight) + Vector3.up * 6f;
                    // The body itself becomes the burst, then she is gone.
                    Safe(() => Vfx.PurpleFireball(at));
                    Safe(() => visuals?.Vanish());
                    if (cosmic)
                    {
                        // Fade to white and restore the world behind it.
                        Safe(() => CosmicFx.Shockwave(at, new Color(1f, 0.75f, 1f), 260f, 1.4f));
                        // The restore steps run in the fade callback inside one try block. If one
                        // step throws, a warning is logged and the steps after it are skipped.
                        Vfx.ScreenFade(Color.white, 0.9f, 1.4f, 1.8f, () =>
                        {
                            try
                            {
                                Gauntlet.LocalShutdown(); RealmSky.Hide(true);
                                CocoaCosmos.EndInstant(); CocoaFinale.End();
                                CocoaArena.RestoreWorldInstant(); CocoaFinale.ReturnEveryoneToArena();
                                // One slow cloud drifts over the restored sky.
                                Vfx.PurpleSkyCloud(CocoaArena.Center + new Vector3(0, 170, 150), 2.4f);
                            }
                            catch (Exception e) { Log.Warning("World restore after Grand Supreme Cocoa failed: " + e); }
                        });
                    }
                    else Safe(CocoaArena.RestoreWorld);
                    CocoaAudio.Bark(at, 1f, default, 0.92f, true);
                    if (Anim) Anim.spinSpeed = 0f;
                    Util.PlaySound("Play_vagrant_R_explode", gameObject);
                    if (NetworkServer.active)
                    {
                        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = cosmic ? "COCOA_SUPREME_EXPLODE" : "COCOA_EXPLODE" });
                        // A cosmic death reports the same fixed arena point as the banished path;
                        // any other death reports the body's own position.
                        CocoaArena.OnCocoaDefeated(cosmic ? CocoaArena.Center + new Vector3(0, 0, -22) : transform.position);
                    }
                }
            }
            // A normal death removes the body at 12 s, about 9.2 s after the burst.
            if (NetworkServer.active && fixedAge >= LingerTime) EntityStates.EntityState.Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
