/*
 * Runs the finale's flight and the banish prompt. CocoaFinale holds static flags: Begin sets
 * Active, and GrantFlight gives flight to player bodies and makes other bodies with a motor hover,
 * skipping Cocoa's body. End clears both flags and destroys those components, and their OnDestroy
 * turns gravity back on. GuardFalls acts only while Active, and ReturnEveryoneToArena teleports
 * the bodies this instance controls to numbered safe spots. BanishZone is an interactable that
 * passes the activator's body to the active CocoaPhaseController's RequestBanish.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    // ===================== Flight ====================================================================
    internal static class CocoaFinale
    {
        /// <summary>
        /// Gates GuardFalls; Begin sets it, and End and Reset clear it.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// AnthemFlight reads this every physics step. When it is false the component stops
        /// steering but stays attached until End destroys it.
        /// </summary>
        public static bool FlightActive { get; private set; }
        public static bool Banished;

        /// <summary>
        /// Reset is the only method here that clears Banished.
        /// </summary>
        public static void Reset() { Active = false; FlightActive = false; Banished = false; }
        public static void Begin() { Active = true; }

        public static void GrantFlight()
        {
            // A second call returns at once. Bodies that spawn after the first call get no flight
            // component.
            if (FlightActive) return;
            FlightActive = true;
            var cocoaIndex = BodyCatalog.FindBodyIndex(CocoaContent.BodyPrefab);
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                // Skips destroyed entries as well as Cocoa's own body, which is matched by body
                // index.
                if (!b || b.bodyIndex == cocoaIndex) continue;
                if (b.isPlayerControlled)
                {
                    // The GetComponent checks stop a body from ever getting two copies of either
                    // component.
                    if (!b.GetComponent<AnthemFlight>()) b.gameObject.AddComponent<AnthemFlight>();
                }
                else if (b.characterMotor && !b.GetComponent<FinaleSuspend>())
                    b.gameObject.AddComponent<FinaleSuspend>();     // minions just hover in place
            }
        }

        public static void End()
        {
            FlightActive = false;
            Active = false;
            // Destroying the components runs their OnDestroy, which restores gravity on the bodies
            // this instance has authority over.
            foreach (var f in Object.FindObjectsOfType<AnthemFlight>())  if (f) Object.Destroy(f);
            foreach (var f in Object.FindObjectsOfType<FinaleSuspend>()) if (f) Object.Destroy(f);
        }

        /// <summary>Every survivor and minion back into the ring — Banish means everyone.</summary>
        public static void ReturnEveryoneToArena()
        {
            var cocoaIndex = BodyCatalog.FindBodyIndex(CocoaContent.BodyPrefab);
            // The slot counts every list entry, skipped ones included, so each body's safe spot
            // follows its list position from 1; the third body in the list goes to SafeSpot(3).
            int slot = 0;
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                slot++;
                if (!b || !b.hasEffectiveAuthority || b.bodyIndex == cocoaIndex) continue;
                // Clears flight momentum and restores gravity so the body does not keep drifting
                // after the teleport.
                if (b.characterMotor) { b.characterMotor.velocity = Vector3.zero; b.characterMotor.useGravity = true; }
                TeleportHelper.TeleportBody(b, CocoaArena.SafeSpot(slot));
            }
        }

        /// <summary>Safety net: anyone who slips over the edge floats back up.</summary>
        public static void GuardFalls()
        {
            if (!Active) return;
            // The brim sits 470 below the arena centre. With Center.y at 1000 the brim is 530, and
            // a body whose feet reach 529 is moved to y 710.
            float brim = CocoaArena.Center.y - 330f - 140f;
            var cocoaIndex = BodyCatalog.FindBodyIndex(CocoaContent.BodyPrefab);
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || !b.hasEffectiveAuthority) continue;
                if (b.bodyIndex == cocoaIndex) continue;       // Cocoa gets no safety net
                if (b.footPosition.y > brim) continue;
                TeleportHelper.TeleportBody(b, CocoaArena.Center + new Vector3(0f, -290f, -30f));
            }
        }
    }

    /// <summary>Grants flight to the player while the finale runs:
    /// speed driven by the look direction, jump to go up, sprint to boost.</summary>
    public class AnthemFlight : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest input;
        /// <summary>
        /// Own smoothed velocity, seeded from the motor at Start, eased toward a target each step
        /// and then written back to the motor.
        /// </summary>
        private Vector3 vel;
        private readonly List<ParticleSystem> jets = new List<ParticleSystem>();
        private Light jetLight;

        void Start()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
            if (motor) vel = motor.velocity;

            // Two engines on the ankles: blue propeller wash and a steady glow.
            foreach (float dx in new[] { -0.25f, 0.25f })
            {
                var p = Vfx.Smoke(transform, Vector3.zero,
                    new Color(0.6f, 0.85f, 1f, 0.9f), 60f, new Vector2(0.35f, 0.8f),
                    new Vector2(0.15f, 0.3f), 0.15f, 6f, true);
                // Half the capsule height puts each jet at the feet; without a capsule the offset
                // falls back to 1.
                float reach = motor && motor.capsuleCollider ? motor.capsuleCollider.height * 0.5f : 1f;
                p.transform.localPosition = new Vector3(dx, -reach, -0.2f);
                p.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);  // point the wash downward
                var shape = p.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 8f;
                shape.radius = 0.1f;
                jets.Add(p);
            }
            jetLight = new GameObject("JetLight").AddComponent<Light>();
            jetLight.transform.SetParent(transform, false);
            jetLight.transform.localPosition = Vector3.down;
            jetLight.type = LightType.Point;
            jetLight.color = new Color(0.6f, 0.85f, 1f);
            jetLight.range = 6f;
            jetLight.intensity = 2f;
            jetLight.shadows = LightShadows.None;
        }

        void FixedUpdate()
        {
            // Only the body's authority steers, and only while FlightActive is set.
            if (!body || !motor || !input || !body.hasEffectiveAuthority || !CocoaFinale.FlightActive) return;
            float dt = Time.fixedDeltaTime;
            // Gravity is switched off on every step and is only restored in OnDestroy.
            motor.useGravity = false;

            Vector3 aim = input.aimDirection;
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);
            // When the aim is nearly straight up or down its flat part vanishes, so the body's
            // forward is used instead to keep the side axis defined.
            if (flat.sqrMagnitude < 0.0001f) flat = transform.forward;
            flat.Normalize();
            // Up crossed with a forward vector gives the horizontal rightward axis.
            Vector3 side = Vector3.Cross(Vector3.up, flat);
            Vector3 m = input.moveVector;                    // WASD, screen-relative
            // Projecting the world-space move vector onto flat and side recovers the forward and
            // strafe amounts.
            float fwd = Vector3.Dot(m, flat), str = Vector3.Dot(m, side);
            Vector3 dir = aim * fwd + side * str;            // full 3D: climb/dive with your eyes
            if (input.jump.down) dir += Vector3.up;
            // Length is capped only above 1. Pressing forward with a level aim while jumping gives
            // (flat + up), length 1.414, which scales to 0.707 on each axis.
            if (dir.sqrMagnitude > 1f) dir.Normalize();

            bool boosting = input.sprint.down && dir.sqrMagnitude > 0.01f;
            float speed = ModConfig.FinaleFlySpeed.Value * (boosting ? 1.6f : 1f);
            // With no input the target is a gentle vertical bob of ±0.6 instead of a dead stop.
            Vector3 target = dir * speed + (dir.sqrMagnitude < 0.01f
                ? Vector3.up * Mathf.Sin(Time.time * 2f) * 0.6f : Vector3.zero);
            // Acceleration is capped at 55 units/s², or 90 while boosting. At a 0.02 s step that
            // is 1.1 or 1.8 per step, so reaching 30 from rest takes about 0.55 s.
            vel = Vector3.MoveTowards(vel, target, (boosting ? 90f : 55f) * dt);
            motor.velocity = vel;
            // Ungrounds briefly so the ground check does not pin a body that is climbing off the
            // floor.
            if (motor.isGrounded && vel.y > 0.1f) motor.Motor.ForceUnground(0.1f);
        }

        void Update()
        {
            // Runs on every instance with no authority check. At speed 20, t is 0.5, which gives
            // 90 particles per second and a light intensity of 3.
            float t = motor ? Mathf.Clamp01(motor.velocity.magnitude / 40f) : 0.3f;
            foreach (var p in jets)
                if (p)
                {
                    var em = p.emission;
                    em.rateOverTime = 30f + 120f * t;
                }
            if (jetLight) jetLight.intensity = 1.5f + 3f * t;
        }

        void OnDestroy()
        {
            foreach (var p in jets) if (p) Object.Destroy(p.gameObject);
            if (jetLight) Object.Destroy(jetLight.gameObject);
            if (motor && body && body.hasEffectiveAuthority)
            {
                motor.useGravity = true;
                motor.velocity = Vector3.zero;
            }
        }
    }

    /// <summary>Minions just hover while the finale runs.</summary>
    public class FinaleSuspend : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterMotor motor;

        void Start() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); }

        void FixedUpdate()
        {
            if (!body || !motor || !body.hasEffectiveAuthority) return;
            motor.useGravity = false;
            // Keeps 80% of the velocity each physics step, so 10 becomes 8 and then 6.4, settling
            // into a hover.
            motor.velocity = Vector3.Lerp(motor.velocity, Vector3.zero, 0.2f);
        }

        void OnDestroy() { if (motor && body && body.hasEffectiveAuthority) motor.useGravity = true; }
    }

    // ===================== Banish =====================================================================

    /// <summary>The wish prompt that follows Cocoa and asks for the banish.</summary>
    public class BanishZone : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// The prompt carries its own FollowCocoa so it moves with Cocoa.
        /// </summary>
        void Awake() { gameObject.AddComponent<FollowCocoa>(); }

        public string GetContextString(Interactor activator) => Language.GetString("COCOA_BANISH_CONTEXT");
        public Interactability GetInteractability(Interactor activator)
        {
            var phase = CocoaPhaseController.Active;
            // Available only while a phase controller exists and no banish has been requested yet,
            // so the prompt greys out after one use.
            return phase != null && !phase.banishRequested ? Interactability.Available : Interactability.Disabled;
        }
        public void OnInteractionBegin(Interactor activator)
        {
            var phase = CocoaPhaseController.Active;
            if (phase) phase.RequestBanish(activator ? activator.GetComponent<CharacterBody>() : null);
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => false;
    }
}
