using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// Awakening cutscene pieces: the starry sky, the stone platform that grows
    /// out of the arena, and the hold that keeps players in place while it plays.
    internal static class CocoaCosmos
    {
        public static void Prepare() => SpaceTextures.Prepare();

        public static bool Active { get; private set; }
        /// <summary>
        /// Drops the references without destroying the objects.
        /// </summary>
        public static void Reset() { Active = false; HoldActive = false; root = null; sky = null; platform = null; }

        /// Tears the cosmos down at once and releases the players.
        public static void EndInstant()
        {
            // Players are released before the root is destroyed, so no one stays frozen in the
            // cutscene.
            ReleasePlayers();
            if (root) MonoBehaviour.Destroy(root);
            root = null; sky = null; platform = null;
            Active = false;
        }

        // Direction the cosmos pieces are laid out along.
        public static Vector3 Forward => Vector3.forward;
        // pedestals in a row across Forward, 22 apart.
        public static Vector3 PedestalPos(int i) => CocoaArena.Center + Forward * 86f + Vector3.right * ((i - 1.5f) * 22f);
        public static Vector3 PedestalTip(int i) => PedestalPos(i) + Vector3.up * 3.6f;
        public static Vector3 ConvergePoint => CocoaArena.Center + Forward * 114f + Vector3.up * 12f;
        // the struggle point, far ahead and high up.
        public static Vector3 StrugglePosition => CocoaArena.Center + Forward * 220f + Vector3.up * 35.5f;

        public static bool IsPlayer(CharacterBody b) =>
            b && (b.isPlayerControlled || (b.master && b.master.playerCharacterMasterController));

        static GameObject root;
        static SpaceSky sky;
        static StonePlatform platform;

        public static void BeginAwaken()
        {
            // A second call while active, or a call with no arena root, does nothing.
            if (Active || !CocoaArena.Root) return;
            Active = true;
            root = new GameObject("CocoaCosmos");
            root.transform.SetParent(CocoaArena.Root, false);
            // A failed platform build is logged and ignored, so players are still held. The
            // platform methods then do nothing.
            try { platform = StonePlatform.Build(root.transform); }
            catch (Exception e) { Log.Warning($"Stone platform failed to build: {e}"); }
            HoldPlayers();
            Log.Info("Cosmos: awakening begins.");
        }

        /// Players are spread along an arc in front of the centre, 12 degrees apart.
        static Vector3 HoldSpot(int i, int n)
        {
            // The arc is centred on 270 degrees at radius 34. For example, with n = 3 the angles
            // are 258, 270 and 282 degrees.
            var a = (270f + (i - (n - 1) * 0.5f) * 12f) * Mathf.Deg2Rad;
            return CocoaArena.Center + new Vector3(Mathf.Cos(a) * 34f, 4f, Mathf.Sin(a) * 34f);
        }

        public static bool HoldActive { get; private set; }

        public static void HoldPlayers()
        {
            HoldActive = true;
            // Only players are held, never minions.
            var players = new List<CharacterBody>();
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body && IsPlayer(body)) players.Add(body);
            for (int i = 0; i < players.Count; i++)
            {
                var body = players[i];
                // only the body's authority moves it; everyone gets the hold.
                if (body.hasEffectiveAuthority) TeleportHelper.TeleportBody(body, HoldSpot(i, players.Count));
                AddHold(body);
            }
        }

        public static void AddHold(CharacterBody b)
        {
            // Keeps at most one hold per body.
            if (b && !b.GetComponent<AuraHold>()) b.gameObject.AddComponent<AuraHold>();
        }

        public static void ReleasePlayers()
        {
            HoldActive = false;
            foreach (var h in UnityEngine.Object.FindObjectsOfType<AuraHold>())
                if (h) MonoBehaviour.Destroy(h);
        }

        /// Pulls the arena storm into a point over the given time.
        public static void AbsorbStorm(Vector3 into, float duration) => ArenaStorm.Absorb(into, duration);

        /// Fades in the space sky, creating it if needed.
        public static void ShowSpace(float fade)
        {
            if (!root) return;
            if (!sky) sky = SpaceSky.Create(root.transform);
            if (sky) sky.FadeIn(fade);
        }

        /// Draws the space sky into a point over the given time, creating it if needed.
        public static void AbsorbUniverse(Vector3 into, float duration)
        {
            if (!root) return;
            if (!sky) sky = SpaceSky.Create(root.transform);
            if (sky) sky.Absorb(into, duration);
        }

        /// Grows the stone platform from a point at the given speed.
        public static void FormPlatform(Vector3 from, float speed)
        {
            if (platform) platform.Form(from, speed);
        }

        public static void FinishPlatform()
        {
            if (platform) platform.FormNow();
        }

        // spots on an arc in front of the centre, for bodies pulled back from the void
        public static Vector3 SafeSpot(int i)
        {
            // Indexes wrap every 8, so the ninth body shares the first body's spot. The angles run
            // from 242 to 298 degrees, 8 apart.
            var a = (270f + (i % 8 - 3.5f) * 8f) * Mathf.Deg2Rad;
            return CocoaArena.Center + new Vector3(Mathf.Cos(a) * 34f, 1f, Mathf.Sin(a) * 34f);
        }

        /// Clamps a point horizontally to within the platform's radius (less a margin),
        /// keeping its height.
        public const float PlatformRadius = 120f;

        public static Vector3 OnPlatform(Vector3 p, float margin)
        {
            var c = CocoaArena.Center;
            var o = p - c; o.y = 0f;
            // For example, a margin of 10 limits the point to 110 horizontal units from the
            // centre.
            var lim = PlatformRadius - margin;
            // The height is ignored, so only the horizontal distance is clamped.
            if (o.magnitude > lim) o = o.normalized * lim;
            return new Vector3(c.x + o.x, p.y, c.z + o.z);
        }

        /// The first active scene camera of a camera rig, else the main camera.
        public static Camera ViewCamera()
        {
            var rigs = CameraRigController.readOnlyInstancesList;
            if (rigs != null)
                foreach (var rig in rigs)
                    if (rig && rig.sceneCam && rig.sceneCam.isActiveAndEnabled) return rig.sceneCam;
            return Camera.main;
        }
    }

    /// Freezes a body in place for the cutscene, wrapped in a glowing bubble.
    public class AuraHold : MonoBehaviour
    {
        CharacterBody body;
        CharacterMotor motor;
        Vector3 hold;
        bool captured;
        GameObject bubble;
        UnityEngine.Light glow;

        static readonly UnityEngine.Color Pastel = new Color(0.62f, 0.85f, 1f);

        void Start()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            try
            {
                // Translucent pastel shell with a bright rim (two concentric shells)
                // and a soft light inside.
                bubble = new MeshBuilder()
                    .Sphere(Vector3.zero, 1f, Vfx.GlowMat(new Color(Pastel.r, Pastel.g, Pastel.b, 0.14f)), 12, 18)
                    .Sphere(Vector3.zero, 1.06f, Vfx.GlowMat(new Color(1f, 1f, 1f, 0.05f)), 12, 18)
                    .Spawn("AuraHold");
                foreach (var r in bubble.GetComponentsInChildren<MeshRenderer>())
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
                glow = bubble.AddComponent<UnityEngine.Light>();
                glow.type = LightType.Point;
                glow.color = Pastel;
                glow.range = 8f;
                glow.intensity = 1.5f;
                glow.shadows = LightShadows.None;
            }
            catch (Exception e) { Log.Warning($"Aura hold visual failed: {e.Message}"); }
        }

        void FixedUpdate()
        {
            // Only the authority pins the body. Other peers just show the bubble.
            if (!body || !motor || !body.hasEffectiveAuthority) return;
            if (!captured)
            {
                // The hold position is taken on the first pinned tick, not when the hold is added,
                // so a teleport made just before is kept.
                hold = motor.Motor ? motor.Motor.TransientPosition : transform.position;
                captured = true;
            }
            // Gravity and velocity are cleared on every tick, so nothing builds up while the body
            // is held.
            motor.useGravity = false;
            motor.velocity = Vector3.zero;
            if (motor.Motor) motor.Motor.SetPosition(hold, true);
        }

        /// Follows the body's core, scaled to its size and gently breathing.
        void LateUpdate()
        {
            if (!bubble) return;
            var centre = body ? body.corePosition : transform.position;
            // The bubble's diameter is at least 1.4, and grows as 2.2 times the body radius.
            float baseSize = body ? Mathf.Max(1.4f, body.radius * 2.2f) : 2f;
            float breathe = 1f + Mathf.Sin(Time.time * 3f) * 0.04f;
            bubble.transform.position = centre;
            bubble.transform.localScale = Vector3.one * (baseSize * breathe);
            if (glow) glow.intensity = 1.2f + Mathf.Sin(Time.time * 4f) * 0.4f;
        }

        void OnDestroy()
        {
            if (bubble) MonoBehaviour.Destroy(bubble);
            // Restores gravity, assuming the body had it before the hold.
            if (motor && body && body.hasEffectiveAuthority) { motor.useGravity = true; motor.velocity = Vector3.zero; }
        }
    }

}
