/*
 * Defines three boss states used around realm changes of a gauntlet, all built on CocoaBaseState
 * with a Watchdog time. CocoaRealmStunned holds a pose for Duration and then returns to main.
 * CocoaRealmShift lifts the boss, moves it above the next realm's start and drops it there while a
 * screen fade applies the realm on each peer; it heals the boss on the server and has the host
 * start the realm on exit. CocoaGauntletEnd shuts the gauntlet down, leaves the boss invulnerable
 * at 5% health and chains to CocoaSupremeAscend. Only the authority moves the body or changes
 * state, and health and phase are written only on the server.
 */
using System;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// <summary>
    /// Holds the boss in place in a chosen pose for a while, then returns to the main state.
    /// </summary>
    public class CocoaRealmStunned : CocoaBaseState
    {
        public float Duration = 4f;
        public int PoseIndex = 11;
        /// <summary>
        /// Allows 3 s of slack past Duration.
        /// </summary>
        protected override float Watchdog => Duration + 3f;

        /// <summary>
        /// PoseIndex travels as a single byte, so it must stay within 0–255 to arrive unchanged.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(Duration); w.Write((byte)PoseIndex); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Duration = r.ReadSingle(); PoseIndex = r.ReadByte(); }

        public override void OnEnter()
        {
            base.OnEnter();
            StopMoving();
            Anim?.SetPose((CocoaAnimator.Pose)PoseIndex, Duration, 0.5f);
            try { Fx.Boom(transform.position + Vector3.up * 4f, 6f, Color.white); } catch { }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            if (!isAuthority) return;
            if (fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Returns to idle on any exit, including an interruption.
            if (Anim) Anim.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Rises above the arena, fades through the realm's colour while the new realm is applied,
    /// then drops onto the realm's start point and is healed to full by the landing.
    /// </summary>
    public class CocoaRealmShift : CocoaBaseState
    {
        /// <summary>
        /// Index selects the realm through Gauntlet.Get, while Number and Total are only passed on
        /// to the Gauntlet calls. All three are sent as bytes.
        /// </summary>
        public int Index;
        public int Number, Total;

        /// <summary>
        /// Timeline: rise 0–1.4 s, hover until 2.1 s, wait above the landing spot until 3.6 s,
        /// descend 3.6–5.2 s, and hand back at 5.6 s.
        /// </summary>
        private const float FadeAt = 1.4f;
        private const float FadeIn = 0.7f;
        private const float Hold = 0.6f;
        private const float FadeOut = 1.1f;
        private const float LandStart = 3.6f;
        private const float LandEnd = 5.2f;
        private const float EndAt = 5.6f;

        private Vector3 start, top, land;
        private bool faded;
        private bool landed;
        private float healFrom = -1f;
        protected override float Watchdog => 14f;

        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)Index); w.Write((byte)Number); w.Write((byte)Total); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Index = r.ReadByte(); Number = r.ReadByte(); Total = r.ReadByte(); }

        private Realm Realm => Gauntlet.Get(Index);

        public override void OnEnter()
        {
            base.OnEnter();
            start = transform.position;
            // liftOff raises both ends: the hover point is 31.5 above the arena centre and the
            // landing is 5.8 above the realm's start.
            float liftOff = 5.5f;
            top = CocoaArena.Center + Vector3.up * (26f + liftOff);
            land = (Realm != null ? Realm.BossStart : CocoaArena.Center) + Vector3.up * (liftOff + 0.3f);

            if (characterMotor)
            {
                characterMotor.useGravity = false; // the drop is choreographed, not gravity
                characterMotor.velocity = Vector3.zero;
                // Gravity is off and the motor is unground so the scripted positions set each tick
                // are not pulled back down.
                characterMotor.Motor.ForceUnground(0.1f);
            }
            Anim?.SetPose(CocoaAnimator.Pose.AuraFarm, 999f, 0.5f);
            StopMoving();
            // All hits rejected from the first frame of the rise.
            if (NetworkServer.active && Phase) Phase.invulnerable = true;
            Gauntlet.BeginShiftLocal(Index, Number, Total, transform.position);
            // The fade is the realm colour mixed 35% toward white. Its callback marks faded and
            // applies the new realm locally.
            Vfx.ScreenFade(Color.Lerp(Realm != null ? Realm.Theme : Color.white, Color.white, 0.35f), FadeIn, Hold, FadeOut, () => { faded = true; Gauntlet.ApplyRealmLocal(Index, Number, Total); });
            CocoaAudio.Bark(transform.position, 0.9f, 1, 0.85f, true, false);
            Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float age = fixedAge;
            StopMoving();

            Vector3 p;
            if (age < FadeAt)
            {
                // rise above the arena
                float k = Mathf.SmoothStep(0f, 1f, age / FadeAt);
                p = Vector3.Lerp(start, top, k);
            }
            else if (age < LandStart)
            {
                // hover while the screen fades
                p = top + Vector3.up * Mathf.Sin(age * 2f) * 0.4f;
            }
            else
            {
                float k = Mathf.SmoothStep(0f, 1f, (age - LandStart) / (LandEnd - LandStart));
                // Drops straight down from hover height at the landing spot's x and z.
                p = Vector3.Lerp(new Vector3(land.x, top.y, land.z), land, k);
            }
            // once the screen is covered, wait right above the landing spot
            if (age >= FadeAt + FadeIn && age < LandStart) p = new Vector3(land.x, top.y, land.z);
            if (isAuthority && characterMotor)
            {
                // Position is set by the authority; zeroing velocity stops the motor drifting
                // between ticks.
                characterMotor.Motor.SetPosition(p, true);
                characterMotor.velocity = Vector3.zero;
            }
            FaceTowards(CocoaArena.Center + Vector3.back * 60f, 120f);

            // heal up over the landing
            if (NetworkServer.active && healthComponent && healthComponent.alive)
            {
                // Starting health is captured on the first server tick. Health then eases toward
                // full over 0–5.2 s, and Max stops it from ever dropping. For example, from 300 of
                // 1000, halfway along the curve gives at least 650.
                if (healFrom < 0f) healFrom = healthComponent.health;
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / LandEnd));
                healthComponent.Networkhealth = Mathf.Max(healthComponent.health, Mathf.Lerp(healFrom, healthComponent.fullHealth, k));
            }

            // The landing flash, pose and bark fire once.
            if (!landed && age >= LandEnd)
            {
                landed = true;
                Safe(() => Fx.Boom(land + Vector3.down * 5f, 18f, Realm != null ? Realm.Theme : Color.white));
                Anim?.SetPose(CocoaAnimator.Pose.Bark, 1f, 0.5f);
                Anim?.Bark();
            }

            if (isAuthority && age >= EndAt) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // If the state ends before the fade callback ran, the realm is still applied, before
            // the host starts it below.
            if (!faded) { faded = true; Gauntlet.ApplyRealmLocal(Index, Number, Total); }
            if (characterMotor) characterMotor.useGravity = true;
            if (Anim) Anim.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
            // Tops health to full whatever point the heal curve reached.
            if (NetworkServer.active && healthComponent && healthComponent.alive) healthComponent.Networkhealth = healthComponent.fullHealth;
            // The host starts the new realm.
            if (NetworkServer.active) GauntletHost.Instance?.StartRealm(Index);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Vehicle;
    }

    /// <summary>
    /// Ends the gauntlet: every realm closes at once behind a white flash, the boss is left
    /// nearly dead but invulnerable, then moves on to the supreme ascent.
    /// </summary>
    public class CocoaGauntletEnd : CocoaBaseState
    {
        private const float FadeIn = 0.8f;
        private const float Hold = 0.8f;
        private const float FadeOut = 1.4f;
        /// <summary>
        /// Handoff time, also used as the length of the DeathRise pose.
        /// </summary>
        private const float EndAt = 3.4f;

        private bool faded;
        protected override float Watchdog => 10f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) { characterMotor.useGravity = false; characterMotor.velocity = Vector3.zero; }
            Anim?.SetPose(CocoaAnimator.Pose.DeathRise, EndAt, 0.5f);
            StopMoving();
            if (NetworkServer.active)
            {
                if (Phase) { Phase.phase = 6; Phase.invulnerable = true; }
                // Health drops to 5% of full but never below 1; for example, full 20 gives 1.
                if (healthComponent) healthComponent.Networkhealth = Mathf.Max(1f, healthComponent.fullHealth * 0.05f);
                GauntletHost.Instance?.Shutdown();
                Gauntlet.Say("<color=#FFE6FF><size=125%>Every realm shatters at once.</size></color> <style=cIsUtility>The stars come back... and Cocoa is still standing.</style>");
            }
            Safe(() => CosmicFx.Shockwave(transform.position, Color.white, 160f, 1.6f));
            // The fade callback shuts the gauntlet down on each peer, and OnExit repeats this if
            // the callback has not run yet.
            Vfx.ScreenFade(Color.white, FadeIn, Hold, FadeOut, () => { faded = true; Gauntlet.LocalShutdown(); });
            Util.PlaySound("Play_vagrant_R_explode", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            if (isAuthority && characterMotor) characterMotor.velocity = Vector3.zero;
            // Goes straight into the ascent rather than back to main.
            if (isAuthority && fixedAge >= EndAt) outer.SetNextState(new CocoaSupremeAscend());
        }

        public override void OnExit()
        {
            if (!faded) { faded = true; Gauntlet.LocalShutdown(); }
            // The Ultra look is applied on any exit, interrupted or not.
            Safe(() => { Visuals?.ShowLook(CocoaSuperVisuals.Look.Ultra); });
            base.OnExit();
        }

        /// <summary>
        /// Vehicle priority keeps ordinary interrupts from cutting the ending short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Vehicle;
    }
}
