/*
 * Drives the look of the instantiated boss model: it rewrites the CharacterModel's per-renderer
 * materials and hangs procedural meshes, lights, particle systems and line renderers off the rig
 * for each form. Bind must run first, because it captures the rig transforms and the original
 * materials that the other methods use. There are two ways to change form. The older Become*
 * methods convert whichever materials are current, so their effects stack. ShowLook tears down the
 * previous look's extras and applies a cached conversion of the originals from MatsFor/ConvertMat.
 * Vanish and Reappear hide and restore the model and reset the form flags. Update animates
 * whatever extras the current flags and currentLook enable.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace CocoaBoss
{
    /// <summary>Attached to the instantiated Cocoa model. Holds references to its rigged parts
    /// so the brain can drive poses, and handles the golden form + eye glow.</summary>
    public class CocoaSuperVisuals : MonoBehaviour
    {
        /// <summary>
        /// Source of the renderer slots whose defaultMaterial every swap rewrites; while it is null
        /// or has no renderer infos, all material changes are skipped.
        /// </summary>
        [SerializeField] private CharacterModel characterModel;
        // Saved original per-renderer materials; every look is converted from these.
        [SerializeField] private Material[] originalMats;

        /// <summary>
        /// Filled by Bind from the builder's parts table. Every use checks for null first, so a rig
        /// missing a part simply loses that part's effects.
        /// </summary>
        [SerializeField] private Transform head, eyeL, eyeR, poseRoot;
        [SerializeField] private Transform legFL, legFR, legBL, legBR;
        /// <summary>
        /// Filled by other code; ClearRitual destroys the meteors that still exist and empties the
        /// list.
        /// </summary>
        public readonly List<MeteorVisual> HeldMeteors = new List<MeteorVisual>();
        public ForcefieldBubble RitualShield;
        /// <summary>
        /// Created lazily by EnsureSuperExtras, BecomeCorrupted or BecomeDivine and reused
        /// afterwards. Reappear destroys aura and eyeLight so that the next creation starts fresh.
        /// </summary>
        private Light aura, flash, eyeLight;
        private Transform halo;
        private LineRenderer beamL, beamR;
        private bool isSuper;
        private bool isCorrupted;
        /// <summary>
        /// Starts far in the past so the fade in Update is already over: with flashTime = -10 at t
        /// = 0 the flash intensity is max(0, 40 * (1 - 10 / 1.2)), which is 0.
        /// </summary>
        private float flashTime = -10f;
        private ParticleSystem corruptSmoke;
        private Light corruptLight;

        /// <summary>
        /// Mecha state: booster flames and lights are created together per leg, and lastPos plus
        /// thrustSmoothed carry the frame-to-frame speed that UpdateBoosters uses.
        /// </summary>
        private bool isMecha;
        private readonly List<ParticleSystem> flames = new List<ParticleSystem>();
        private readonly List<Light> boosterLights = new List<Light>();
        private Vector3 lastPos;
        private float thrustSmoothed;

        // ---------------- Holy Disco Ball + Human forms ----------------
        private bool isDivine, isHuman;
        /// <summary>
        /// Roots of the divine disco rig and the three halo rings; both sit on this transform, not
        /// on the rig, so they do not follow the pose.
        /// </summary>
        private Transform divineRig, haloRings;
        private readonly List<Light> discoSpots = new List<Light>();
        private readonly List<Transform> spikes = new List<Transform>();
        private readonly List<Transform> claws = new List<Transform>();
        /// <summary>
        /// Rest rotation of each claw, index-aligned with claws, so the per-frame twitch is applied
        /// on top of a fixed base instead of accumulating.
        /// </summary>
        private readonly List<Quaternion> clawRest = new List<Quaternion>();
        private readonly List<Transform> ribs = new List<Transform>();
        private readonly List<Transform> extraEyes = new List<Transform>();
        private readonly List<ParticleSystem> ichor = new List<ParticleSystem>();
        /// <summary>
        /// Never cleared in this class, so the human extras are built once and afterwards only
        /// hidden or regrown through their scale.
        /// </summary>
        private bool humanPartsBuilt;
        /// <summary>
        /// Per-look material arrays built by MatsFor; entries are never removed here, so each look
        /// keeps the set built from the originals present at its first request.
        /// </summary>
        private readonly Dictionary<Look, Material[]> lookMats = new Dictionary<Look, Material[]>();
        private LineRenderer lungeLine;
        private Transform realmExtras;
        /// <summary>
        /// Time the current realm costume was built; Update passes the elapsed time since then to
        /// the realm's per-frame update.
        /// </summary>
        private float realmLookSince;
        /// <summary>
        /// None means no look has been applied or the model was reset; ShowLook then has nothing to
        /// tear down and plays no transition burst.
        /// </summary>
        private Look currentLook = Look.None;
        private bool supreme;                      // currently wearing the Supreme identity?
        private bool revertPending;                // Go Back once pressed while Supreme

        // ===================== ULTRA / SUPREME (the cosmic pair) =====================
        private Transform cosmicExtras;            // aura + galaxies host
        /// <summary>
        /// Created only for the Supreme variant in BuildCosmicExtras; UpdateCosmic spins it while
        /// it exists.
        /// </summary>
        private Transform galaxyOrbit;             // galaxies orbiting the Supreme form
        private Light cosmicLight, cosmicEyes;
        private ParticleSystem cosmicWisps;        // rising silver / galaxy-pink smoke
        private float auraFlare;
        /// <summary>
        /// Pose of the previous frame, used by UpdateAfterimages to measure per-frame movement.
        /// </summary>
        private Vector3 lastPos2;
        /// <summary>
        /// Position and rotation at the frame before a dash began; the afterimage is placed there
        /// when the dash ends.
        /// </summary>
        private Vector3 streakFrom;
        private Quaternion lastRot2, streakRot;
        /// <summary>
        /// False until the afterimage tracker has recorded one frame, so the first measured step is
        /// never a jump from a stale position.
        /// </summary>
        private bool trailInit;
        private bool streaking;

        // Cached beam material (unlit where supported).
        private static Material beamMat;

        /// <summary>
        /// Tints shared by materials, lights and bursts; LookColor and the cosmic effects reuse
        /// them so each form keeps one palette.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.82f, 0.32f);
        private static readonly Color Toxic = new Color(0.35f, 1f, 0.25f);
        private static readonly Color Holy = new Color(1f, 0.93f, 0.72f);
        private static readonly Color UltraBlue = new Color(0.45f, 0.8f, 1f);
        private static readonly Color UltraSilver = new Color(0.85f, 0.92f, 1f);
        private static readonly Color SupremePink = new Color(1f, 0.55f, 0.95f);
        private static readonly Color SupremeViolet = new Color(0.62f, 0.32f, 1f);

        /// <summary>
        /// Named values stop at 6; realm costumes are passed as casts of 100 plus the realm index
        /// and have no names.
        /// </summary>
        public enum Look { None, Normal, Super, Mecha, Human, Ultra, Supreme }

        /// <summary>
        /// Captures the model and rig; call it before any look change, since MatsFor returns null
        /// while originalMats is unset.
        /// </summary>
        internal void Bind(CocoaModelBuilder.Result r, CharacterModel cm)
        {
            characterModel = cm;
            if (cm && cm.baseRendererInfos != null)
            {
                originalMats = new Material[cm.baseRendererInfos.Length];
                // Copies each slot's defaultMaterial as it is at bind time; these are the sources
                // for every ShowLook conversion.
                for (int i = 0; i < originalMats.Length; i++) originalMats[i] = cm.baseRendererInfos[i].defaultMaterial;
            }
            // The parts table is indexed by the model data's part keys; each lookup must succeed
            // for the binding to complete.
            head = r.parts[CocoaModelData.P.Head];
            eyeL = r.parts[CocoaModelData.P.EyeL];
            eyeR = r.parts[CocoaModelData.P.EyeR];
            poseRoot = r.parts[CocoaModelData.P.Root];
            legFL = r.parts[CocoaModelData.P.LegFL];
            legFR = r.parts[CocoaModelData.P.LegFR];
            legBL = r.parts[CocoaModelData.P.LegBL];
            legBR = r.parts[CocoaModelData.P.LegBR];
        }

        public bool IsSuper => isSuper;

        /// <summary>
        /// Destroys every held meteor that still exists, empties the list and closes the ritual
        /// shield if one is assigned.
        /// </summary>
        public void ClearRitual()
        {
            foreach (var m in HeldMeteors) if (m) Destroy(m.gameObject);
            HeldMeteors.Clear();
            if (RitualShield) RitualShield.Close();
        }

        // ---------------- MECHA FORM ----------------
        public bool IsMecha => isMecha;

        /// <summary>
        /// Adds one rocket booster, with its flame and light, to every leg that exists; the isMecha
        /// guard keeps repeated calls from stacking boosters.
        /// </summary>
        public void BecomeMecha()
        {
            if (isMecha) return;
            isMecha = true;

            // Named materials from Assets.Mat; the last two add an emission colour and strength
            // for the glowing trim and nozzle.
            Material steel = Assets.Mat("MechaSteel", new Color(0.34f, 0.36f, 0.4f), 0.85f);
            Material dark = Assets.Mat("MechaDark", new Color(0.12f, 0.12f, 0.14f), 0.7f);
            Material trim = Assets.Mat("MechaTrim", new Color(0.3f, 0.85f, 0.25f), 0.6f, new Color(0.4f, 1f, 0.3f), 3f);
            Material glow = Assets.Mat("MechaNozzleGlow", new Color(1f, 0.6f, 0.25f), 0.5f, new Color(1f, 0.55f, 0.2f), 6f);

            // One rocket booster per leg.
            var legs = new[] { (legFL, CocoaModelData.P.LegFL), (legFR, CocoaModelData.P.LegFR), (legBL, CocoaModelData.P.LegBL), (legBR, CocoaModelData.P.LegBR) };
            // Pairs each leg transform with its pivot key; missing legs are skipped, so fewer
            // boosters appear.
            foreach (var (leg, key) in legs)
            {
                if (!leg) continue;
                Vector3 pivot = CocoaModelData.Pivots[key].pos;
                // Booster position in model space: the leg's x, a fixed height of 0.55 and 0.25
                // forward of the pivot. For a pivot at (2, 3, 1) this gives (2, 0.55, 1.25), and
                // the local offset becomes (0, -2.45, 0.25).
                Vector3 local = new Vector3(pivot.x, 0.55f, pivot.z + 0.25f);
                Transform pod = new GameObject("RocketBooster").transform;
                pod.SetParent(leg, false);
                // The booster's position is given in model space and then made relative to the
                // leg pivot, because the pod is a child of the leg.
                pod.localPosition = local - pivot;

                MeshBuilder m = new MeshBuilder();
                // Builds, top to bottom: the tapered casing, a trim band, a dark band, four fins,
                // a nozzle bell, and a glow disc flipped to face downward.
                m.Cylinder(new Vector3(0f, -0.9f, 0f), Quaternion.identity, 1.5f, 1.4f, 2f, steel, 18, true);
                m.Cylinder(new Vector3(0f, 0.95f, 0f), Quaternion.identity, 1.56f, 1.56f, 0.28f, trim, 18);
                m.Cylinder(new Vector3(0f, -0.35f, 0f), Quaternion.identity, 1.53f, 1.53f, 0.18f, dark, 18);
                for (int f = 0; f < 4; f++)
                {
                    // The fins sit at 45, 135, 225 and 315 degrees, each pushed out to the casing
                    // radius.
                    Quaternion r = Quaternion.Euler(0f, f * 90f + 45f, 0f);
                    m.Box(r * new Vector3(0f, 0.2f, 1.48f), new Vector3(0.5f, 0.9f, 0.15f), r, dark);
                }
                m.Cylinder(new Vector3(0f, -1.85f, 0f), Quaternion.identity, 1.15f, 0.85f, 0.95f, dark, 18);
                m.Disc(new Vector3(0f, -1.6f, 0f), Quaternion.Euler(180f, 0f, 0f), 0.85f, glow, 18);
                // The combined mesh is spawned under the pod and forced to cast shadows.
                m.Spawn("BoosterBody", pod, false, -1).GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

                // The flame sits at -1.9, just below the nozzle, and is a child of the pod. This
                // lets teardown remove the pod through the flame's parent.
                flames.Add(Flame(pod, new Vector3(0f, -1.9f, 0f)));
                // Exhaust light mounted on the pod.
                Light lt = new GameObject("BoosterLight").AddComponent<Light>();
                lt.transform.SetParent(pod, false);
                lt.transform.localPosition = new Vector3(0f, -3f, 0f);
                lt.type = LightType.Point;
                lt.color = new Color(1f, 0.6f, 0.3f);
                lt.range = 10f;
                lt.intensity = 3f;
                lt.shadows = LightShadows.None;
                boosterLights.Add(lt);
                // One-off spark burst at the pod when the booster appears.
                Vfx.Burst(pod.position, new Color(1f, 0.8f, 0.4f), new Color(0.6f, 0.6f, 0.65f), 30, new Vector2(4f, 12f), new Vector2(0.5f, 1.4f), new Vector2(0.4f, 0.9f));
            }
            // Reset so that the first UpdateBoosters after mecha starts does not read the whole
            // distance since the last mecha form as one frame of movement.
            lastPos = transform.position;
        }

        /// <summary>
        /// Creates a looping downward cone of short, fast, shrinking particles that fade from white
        /// through orange to dark red; UpdateBoosters later scales its rate and speed.
        /// </summary>
        private static ParticleSystem Flame(Transform parent, Vector3 localPos)
        {
            GameObject go = new GameObject("RocketFlame");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            // Rotate around X so the flame points straight down.
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing, so it is stopped and cleared here; it
            // starts again with these settings at the Play call below.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.maxParticles = 160;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.16f, 0.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(16f, 26f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.1f, 1.9f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.95f, 0.8f), new Color(1f, 0.7f, 0.3f));
            // World-space simulation leaves emitted particles behind when the boss moves, which
            // stretches the exhaust into a trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            // Starting rate only; UpdateBoosters overwrites it every frame while mecha is active.
            emission.rateOverTime = 90f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 7f;
            shape.radius = 0.55f;

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each particle shrinks linearly to a quarter of its start size over its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.25f));

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Colour goes from near-white to orange at 40% to dark red; alpha drops to 0.8 at
            // mid-life and to 0 at the end.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(1f, 1f, 0.9f), 0f), new GradientColorKey(new Color(1f, 0.55f, 0.15f), 0.4f), new GradientColorKey(new Color(0.8f, 0.2f, 0.1f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var rend = go.GetComponent<ParticleSystemRenderer>();
            // Per-particle colour comes from startColor and the gradient, so the particle material
            // is white.
            rend.sharedMaterial = Vfx.ParticleMat(Color.white);
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Turns the model's own movement into exhaust strength: speed is measured from the
        /// position change, smoothed, and applied to every flame and booster light.
        /// </summary>
        private void UpdateBoosters()
        {
            if (!isMecha) return;
            // Clamping dt keeps the speed division finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 vel = (transform.position - lastPos);
            lastPos = transform.position;
            // Speed in world units per second, derived from the position change over the last
            // frame.
            float spd = vel.magnitude / dt;
            // Speed is normalised so that 30 units/s or more counts as full thrust, then eased
            // with a frame-rate-independent factor. At 60 fps this is 1 - e^-0.1, about 0.095, so
            // roughly a tenth of the gap closes each frame.
            thrustSmoothed = Mathf.Lerp(thrustSmoothed, Mathf.Clamp01(spd / 30f), 1f - Mathf.Exp(-6f * dt));
            // Perlin flicker of about 0.85 to 1.15, applied to both the emission rate and the
            // light intensity so they pulse together.
            float flick = 0.85f + Mathf.PerlinNoise(Time.time * 18f, 0.3f) * 0.3f;

            foreach (var ps in flames)
            {
                if (!ps) continue;
                var em = ps.emission;
                // For example, at half thrust the rate is (80 + 60) * flick, which is 140
                // particles/s before flicker.
                em.rateOverTime = (80f + 120f * thrustSmoothed) * flick;
                var main = ps.main;
                main.startSpeed = new ParticleSystem.MinMaxCurve(16f + 14f * thrustSmoothed, 26f + 18f * thrustSmoothed);
            }
            // Light intensity runs from 2.5 at rest to 5.5 at full thrust, times the flicker.
            foreach (var l in boosterLights)
                if (l) l.intensity = (2.5f + 3f * thrustSmoothed) * flick;
        }

        /// <summary>Runs every renderer's default material through <paramref name="convert"/>.</summary>
        private void SwapMaterials(System.Func<Material, Material> convert)
        {
            // Converts each slot's current material, not the originals, and writes it to both the
            // renderer info and the live renderer.
            if (!characterModel || characterModel.baseRendererInfos == null) return;
            var infos = characterModel.baseRendererInfos;
            for (int i = 0; i < infos.Length; i++)
            {
                infos[i].defaultMaterial = convert(infos[i].defaultMaterial);
                if (infos[i].renderer) infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
            }
            // Writes the array back, then sets the CharacterModel field named materialsDirty
            // through reflection. If no such field exists, the null-conditional skips the write
            // silently.
            characterModel.baseRendererInfos = infos;
            typeof(CharacterModel).GetField("materialsDirty", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(characterModel, true);
        }

        /// <summary>
        /// Removes the boosters and the corrupted smoke and light, and switches off the super aura
        /// and halo without destroying them, so EnsureSuperExtras can re-enable them later.
        /// </summary>
        private void DropMechaAndAura()
        {
            // Destroying the flame's parent removes the whole pod: body mesh, light and flame
            // together. That is why the light list is only cleared, not destroyed, one by one.
            foreach (var ps in flames) if (ps) Destroy(ps.transform.parent ? ps.transform.parent.gameObject : ps.gameObject);
            flames.Clear();
            boosterLights.Clear();
            isMecha = false;
            if (corruptSmoke) Destroy(corruptSmoke.gameObject);
            if (corruptLight) Destroy(corruptLight.gameObject);
            if (aura) aura.enabled = false;
            if (halo) halo.gameObject.SetActive(false);
            isCorrupted = false;
            isSuper = false;
        }

        /// <summary>
        /// Holy form: gives the body gold-white materials, adds three spinning halo rings, a
        /// rotating disco ball of light shafts with spotlights, a glow sphere, sparkles and a
        /// light, and plays a burst.
        /// </summary>
        public void BecomeDivine()
        {
            if (isDivine) return;
            isDivine = true;
            DropMechaAndAura();
            // Per-call cache, so a source material shared by several renderers is converted once
            // and all those slots receive the same result.
            var cache = new Dictionary<Material, Material>();
            SwapMaterials(m =>
            {
                if (!m) return m;
                if (cache.TryGetValue(m, out Material cached)) return cached;
                Color b = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                // Grayscale threshold for dark parts. For example, a _Color of (0.2, 0.2, 0.2) has
                // grayscale 0.2 and counts as dark; materials without _Color count as white.
                bool dark = b.grayscale < 0.3f;
                bool glint = m.name.Contains("Eye") || m.name.Contains("Glint");
                // Eye and glint materials turn bright gold, dark materials a muted gold, and
                // everything else an off-white shifted a quarter of the way to Holy.
                Color c = glint ? new Color(1f, 0.85f, 0.45f) : (dark ? new Color(0.85f, 0.7f, 0.4f) : Color.Lerp(new Color(1f, 0.98f, 0.94f), Holy, 0.25f));
                // The name prefix keeps each converted material distinct in Assets.Mat; glints get
                // a much stronger emission (5 against 1.1).
                cached = Assets.Mat("Divine_" + m.name, c, 0.92f, glint ? Holy : Holy * 0.9f, glint ? 5f : 1.1f);
                cache[m] = cached;
                return cached;
            });
            flashTime = Time.time;
            // The flash light is created once with zero intensity and reused by every
            // transformation, which only recolour it.
            if (!flash) flash = NewLight("TransformFlash", poseRoot, new Vector3(0f, 7f, 0f), Color.white, 160f, 0f);
            flash.color = Holy;

            Vector3 center = new Vector3(0f, 6f, 0f);
            // Three golden halo rings around the body.
            haloRings = new GameObject("DivineHalos").transform;
            haloRings.SetParent(transform, false);
            haloRings.localPosition = center;
            Material ringMat = Assets.Mat("DivineRing", Holy, 0.95f, Holy, 5f);
            // Ring radii are 8.5, 10.1 and 11.7. Each ring is two concentric cylinders 0.25 apart,
            // giving it an inner and an outer wall, and each is tilted differently so they do not
            // overlap.
            for (int i = 0; i < 3; i++)
            {
                float radius = 8.5f + i * 1.6f;
                new MeshBuilder()
                    .Cylinder(new Vector3(0f, -0.2f, 0f), Quaternion.identity, radius, radius, 0.4f, ringMat, 48)
                    .Cylinder(new Vector3(0f, -0.2f, 0f), Quaternion.identity, radius - 0.25f, radius - 0.25f, 0.4f, ringMat, 48)
                    .Spawn("Halo" + i, haloRings, false, -1).transform.localRotation = Quaternion.Euler(i * 55f, i * 30f, i * 20f);
            }

            // The disco ball: pastel shafts of light fanning out, with a spotlight on every third one.
            divineRig = new GameObject("HolyDiscoBall").transform;
            divineRig.SetParent(transform, false);
            divineRig.localPosition = center;
            Color[] tints = { new Color(1f, 0.95f, 0.8f), new Color(0.88f, 0.94f, 1f), new Color(1f, 0.88f, 0.98f), new Color(0.92f, 1f, 0.9f) };
            // Eighteen shafts. Yaw steps 20 degrees, with an extra 9 on odd indices; pitch cycles
            // through 22, 38 and 54. For example, i = 4 gives yaw 80 and pitch 38. Each shaft is a
            // 190-long cone widening from 0.5 to 11, rotated so its up axis follows the direction.
            for (int i = 0; i < 18; i++)
            {
                float yaw = i * 20f + i % 2 * 9f;
                Vector3 dir = Quaternion.Euler(22f + i % 3 * 16f, yaw, 0f) * Vector3.forward;
                Color tint = tints[i % tints.Length];
                // Very low alpha (0.09) keeps the overlapping shafts faint, and shadows are turned
                // off below because the cones would otherwise block light.
                GameObject beam = new MeshBuilder().Cylinder(Vector3.zero, Quaternion.identity, 0.5f, 11f, 190f, Vfx.GlowMat(new Color(tint.r, tint.g, tint.b, 0.09f)), 14).Spawn("HolyBeam" + i, divineRig, false, -1);
                beam.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
                MeshRenderer beamRend = beam.GetComponent<MeshRenderer>();
                beamRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                beamRend.receiveShadows = false;
                // Every third shaft (i = 0, 3, ..., 15, six in all) gets a narrow spotlight aimed
                // along the shaft; UpdateDivineAndHuman pulses their intensity.
                if (i % 3 == 0)
                {
                    Light spot = new GameObject("HolySpot").AddComponent<Light>();
                    spot.transform.SetParent(divineRig, false);
                    spot.transform.localRotation = Quaternion.LookRotation(dir);
                    spot.type = LightType.Spot;
                    spot.spotAngle = 9f;
                    spot.range = 240f;
                    spot.intensity = 9f;
                    spot.color = tint;
                    spot.shadows = LightShadows.None;
                    discoSpots.Add(spot);
                }
            }
            new MeshBuilder().Sphere(Vector3.zero, 7.5f, Vfx.GlowMat(new Color(1f, 0.95f, 0.8f, 0.16f)), 14, 20, 0f, 0).Spawn("DivineGlow", divineRig, false, -1).GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Sparkles are simulated in local space so they turn with the spinning rig like
            // reflections on a mirror ball.
            var mirror = Vfx.Smoke(divineRig, Vector3.zero, new Color(1f, 0.97f, 0.85f, 0.9f), 50f, new Vector2(0.25f, 0.7f), new Vector2(0.6f, 1.4f), 11f, 2f, true).main;
            mirror.simulationSpace = ParticleSystemSimulationSpace.Local;
            NewLight("DivineLight", divineRig, Vector3.zero, Holy, 90f, 7f);
            Vfx.Burst(transform.position + center, Color.white, Holy, 200, new Vector2(10f, 40f), new Vector2(0.6f, 2f), new Vector2(0.8f, 2.0f));
        }

        /// <summary>
        /// Creature form: clears the divine rig and halos, drops mecha, corruption and aura, gives
        /// the body pale-grey or near-black materials with white glowing eyes, and makes sure the
        /// body-horror parts exist.
        /// </summary>
        public void BecomeHumanoid()
        {
            if (isHuman) return;
            isHuman = true;
            // Leaving the divine form here matters because UpdateDivineAndHuman would otherwise
            // keep spinning a destroyed rig's references.
            isDivine = false;
            if (divineRig) Destroy(divineRig.gameObject);
            if (haloRings) Destroy(haloRings.gameObject);
            discoSpots.Clear();
            DropMechaAndAura();
            // Same per-call caching as the divine conversion, so shared source materials map to a
            // single converted material.
            var cache = new Dictionary<Material, Material>();
            SwapMaterials(m =>
            {
                if (!m) return m;
                if (cache.TryGetValue(m, out Material cached)) return cached;
                bool glint = m.name.Contains("Eye") || m.name.Contains("Glint");
                Color b = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                // This form uses a higher threshold (0.45) than the others, so mid-tone fur also
                // goes black; eye materials are excluded first.
                bool dark = b.grayscale < 0.45f && !glint;
                cached = glint
                    ? Assets.Mat("Human_" + m.name, Color.white, 0.95f, Color.white, 4f)
                    : (dark
                        ? Assets.Mat("Human_" + m.name, new Color(0.08f, 0.06f, 0.07f), 0.6f)
                        : Assets.Mat("Human_" + m.name, new Color(0.7f, 0.68f, 0.67f), 0.15f, new Color(0.45f, 0.12f, 0.6f), 0.35f));
                cache[m] = cached;
                return cached;
            });
            // The parts start at zero scale. They grow in from CocoaAnimator.assemble in
            // UpdateDivineAndHuman, and stay fully grown if no animator is present.
            EnsureHumanParts();
            Vfx.Burst(transform.position + Vector3.up * 5f, new Color(0.5f, 0.1f, 0.25f, 0.9f), new Color(0.25f, 0.05f, 0.3f, 0.8f), 120, new Vector2(6f, 20f), new Vector2(0.6f, 1.8f), new Vector2(0.6f, 1.5f));
        }

        /// <summary>Builds the body-horror extras once (spine spikes, claws, ribs, extra eyes, dripping ichor),
        /// all starting at zero scale; UpdateDivineAndHuman grows them in.</summary>
        private void EnsureHumanParts()
        {
            // Built only once for the lifetime of the component; later human looks reuse the same
            // objects.
            if (humanPartsBuilt) return;
            humanPartsBuilt = true;
            spikes.Clear();
            claws.Clear();
            clawRest.Clear();
            ribs.Clear();
            extraEyes.Clear();
            ichor.Clear();

            Material bone = Assets.Mat("Bone", new Color(0.93f, 0.9f, 0.82f), 0.4f);
            // The torso is found by child name; without it the spikes, ribs and body eyes are
            // skipped, while claws, leg eyes and ichor still build.
            Transform torso = poseRoot ? poseRoot.Find("Torso") : null;

            // Bone spikes along the spine.
            if (torso)
            {
                for (int i = 0; i < 7; i++)
                {
                    // Seven spikes spread along z from -0.5 to 6.2 and alternate sides. Radius
                    // shrinks by 0.03 per spike, and height peaks at 2.6 for the middle spike (i =
                    // 3), dropping to 1.85 at both ends.
                    float z = Mathf.Lerp(-0.5f, 6.2f, i / 6f);
                    GameObject spike = new MeshBuilder().Cylinder(Vector3.zero, Quaternion.identity, 0.55f - i * 0.03f, 0.03f, 2.6f - Mathf.Abs(i - 3) * 0.25f, bone, 8, true).Spawn("BoneSpike" + i, torso, false, -1);
                    spike.transform.localPosition = new Vector3(i % 2 == 0 ? 0.35f : -0.35f, 3.7f, z);
                    spike.transform.localRotation = Quaternion.Euler(-25f, 0f, i % 2 == 0 ? -12f : 12f);
                    spike.transform.localScale = Vector3.zero;
                    spikes.Add(spike.transform);
                }
            }

            // Claws on the front paws.
            foreach (var (leg, key) in new[] { (legFL, CocoaModelData.P.LegFL), (legFR, CocoaModelData.P.LegFR) })
            {
                if (!leg) continue;
                Vector3 pivot = CocoaModelData.Pivots[key].pos;
                // Paw position in model space (pivot x, height 0.25, 0.6 forward), made relative
                // to the leg pivot because the claws are children of the leg.
                Vector3 paw = new Vector3(pivot.x, 0.25f, pivot.z + 0.6f) - pivot;
                for (int i = 0; i < 4; i++)
                {
                    GameObject claw = new MeshBuilder().Cylinder(Vector3.zero, Quaternion.identity, 0.16f, 0.01f, 1.15f, bone, 6, true).Spawn("Claw" + i, leg, false, -1);
                    // Four claws per paw at x offsets of -0.675, -0.225, 0.225 and 0.675, all 0.4
                    // further forward.
                    claw.transform.localPosition = paw + new Vector3((i - 1.5f) * 0.45f, 0f, 0.4f);
                    // Flipped 165 degrees about X and fanned from -9 to 9 degrees about Z; this
                    // rotation is saved below as the twitch base.
                    claw.transform.localRotation = Quaternion.Euler(165f, 0f, (i - 1.5f) * 6f);
                    claw.transform.localScale = Vector3.zero;
                    claws.Add(claw.transform);
                    clawRest.Add(claw.transform.localRotation);
                }
            }

            // Exposed rib cage with raw flesh between the bones.
            if (torso)
            {
                Material ribMat = Assets.Mat("Rib", new Color(0.9f, 0.86f, 0.78f), 0.35f);
                Material flesh = Assets.Mat("RawFlesh", new Color(0.45f, 0.08f, 0.12f), 0.7f, new Color(0.35f, 0.02f, 0.06f), 0.4f);
                // Body centre in model space, converted to torso-local space like the other torso
                // attachments.
                Vector3 bodyCenter = new Vector3(0f, 4.3f, -0.4f) - CocoaModelData.Pivots[CocoaModelData.P.Torso].pos;
                for (int i = 0; i < 6; i++)
                {
                    Transform rib = new GameObject("Rib" + i).transform;
                    rib.SetParent(torso, false);
                    // Six ribs from z = -1.4 to 2.85 in steps of 0.85, each on its own transform
                    // so it can be scaled independently.
                    rib.localPosition = bodyCenter + new Vector3(0f, 0f, -1.4f + i * 0.85f);
                    MeshBuilder mb = new MeshBuilder();
                    Vector3 prev = Vector3.zero;
                    for (int s = 0; s <= 6; s++)
                    {
                        // Seven points on an arc from -62 to 62 degrees below the centre, on an
                        // ellipse with radii 3.55 by 3.4. At s = 0 the point is about (-3.13,
                        // -1.60). Each consecutive pair is joined by a limb segment, six in all.
                        float ang = Mathf.Lerp(-62f, 62f, s / 6f) * Mathf.Deg2Rad;
                        Vector3 p = new Vector3(Mathf.Sin(ang) * 3.55f, -Mathf.Cos(ang) * 3.4f, 0f);
                        if (s > 0) mb.Limb(prev, p, 0.16f, 0.16f, ribMat, 6);
                        prev = p;
                    }
                    // A flattened flesh ellipsoid at the bottom of the arch; the rib index is
                    // passed as the last argument.
                    mb.Ellipsoid(new Vector3(0f, -3.1f, 0f), new Vector3(2.4f, 0.5f, 0.35f), Quaternion.identity, flesh, 5, 10, 0.25f, i);
                    mb.Spawn("RibBone", rib, false, -1);
                    rib.localScale = Vector3.zero;
                    ribs.Add(rib);
                }
            }

            // Extra eyes scattered over the body and front legs.
            Material eyeMat = Assets.Mat("ExtraEye", Color.white, 0.95f, new Color(1f, 0.95f, 0.9f), 2.5f);
            Material pupil = Assets.Mat("ExtraPupil", new Color(0.02f, 0.01f, 0.01f), 0.9f);
            // Local helper that builds one eye (white sphere plus dark pupil pushed forward) under
            // a parent, at zero scale, and registers it for the blink animation.
            void AddEye(Transform parent, Vector3 local, float size, int seed)
            {
                if (!parent) return;
                GameObject eye = new MeshBuilder()
                    .Sphere(Vector3.zero, size, eyeMat, 8, 10, 0f, 0)
                    .Sphere(new Vector3(0f, 0f, size * 0.75f), size * 0.4f, pupil, 6, 8, 0f, 0)
                    .Spawn("ExtraEye" + seed, parent, false, -1);
                eye.transform.localPosition = local;
                // The seed fixes each eye's gaze. For example, seed 4 gives pitch -30 + (68 mod
                // 60) = -22 and yaw 188 mod 360 = 188.
                eye.transform.localRotation = Quaternion.Euler(-30f + seed * 17f % 60f, seed * 47f % 360f, 0f);
                eye.transform.localScale = Vector3.zero;
                extraEyes.Add(eye.transform);
            }
            if (torso)
            {
                AddEye(torso, new Vector3(1.1f, 2.6f, 6.4f), 0.32f, 1);
                AddEye(torso, new Vector3(-1.3f, 2.2f, 5.9f), 0.26f, 2);
                AddEye(torso, new Vector3(2.4f, 0.9f, 5.2f), 0.3f, 3);
                AddEye(torso, new Vector3(-2.6f, 1.4f, 4.6f), 0.22f, 4);
            }
            // The leg eyes only need their leg, so they appear even when the torso is missing.
            if (legFL) AddEye(legFL, new Vector3(-0.9f, -1.2f, 0.6f), 0.25f, 5);
            if (legFR) AddEye(legFR, new Vector3(0.9f, -0.6f, 0.7f), 0.28f, 6);

            // Dark ichor dripping from every leg.
            foreach (var (leg, offset) in new[] { (legFL, new Vector3(0f, 0.2f, 0f)), (legFR, new Vector3(0f, 0.2f, 0f)), (legBL, Vector3.zero), (legBR, Vector3.zero) })
            {
                // Each drip emitter is parented to its leg; the front legs use an offset 0.2
                // higher.
                if (!leg) continue;
                ParticleSystem drip = Vfx.Smoke(leg, offset, new Color(0.18f, 0.02f, 0.05f, 0.95f), 7f, new Vector2(0.18f, 0.4f), new Vector2(1.2f, 2f), 0.6f, 0.2f, true);
                var dripMain = drip.main;
                // A gravity modifier of 2.2 makes the smoke fall as drops, and the size curve
                // below shrinks each one to 60% as it falls.
                dripMain.gravityModifier = 2.2f;
                var dripSize = drip.sizeOverLifetime;
                dripSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.6f));
                ichor.Add(drip);
            }
        }

        /// <summary>
        /// Collapses every built part to zero scale and stops the ichor, leaving the objects in
        /// place for the next human look.
        /// </summary>
        private void HideHumanParts()
        {
            foreach (Transform t in spikes) if (t) t.localScale = Vector3.zero;
            foreach (Transform t in claws) if (t) t.localScale = Vector3.zero;
            foreach (Transform t in ribs) if (t) t.localScale = Vector3.zero;
            foreach (Transform t in extraEyes) if (t) t.localScale = Vector3.zero;
            foreach (ParticleSystem ps in ichor)
            {
                if (!ps) continue;
                var em = ps.emission;
                em.enabled = false;
            }
        }

        /// <summary>
        /// Per-frame motion for the divine rig while it exists, and for the human parts, whose
        /// growth follows the animator's assemble value.
        /// </summary>
        private void UpdateDivineAndHuman()
        {
            if (isDivine && divineRig)
            {
                // Spins at 32 degrees/s about Y while wobbling up to 8 degrees about X and Z at
                // different rates.
                divineRig.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 0.6f) * 8f, Time.time * 32f, Mathf.Cos(Time.time * 0.5f) * 8f);
                // Spot intensity swings between 6 and 10, and the sibling index offsets each
                // spot's phase so they do not pulse in step.
                foreach (Light spot in discoSpots)
                    if (spot) spot.intensity = 8f + Mathf.Sin(Time.time * 3f + spot.transform.GetSiblingIndex()) * 2f;
                if (haloRings)
                {
                    // Ring 0 spins at 50 degrees/s about Y; ring 1 at 40 about X and 15 about Y;
                    // ring 2 at 15 about Y and 45 about Z.
                    for (int i = 0; i < haloRings.childCount; i++)
                        haloRings.GetChild(i).Rotate(new Vector3(i == 1 ? 40f : 0f, i == 0 ? 50f : 15f, i == 2 ? 45f : 0f) * Time.deltaTime, Space.Self);
                }
            }
            if (isHuman)
            {
                CocoaAnimator anim = GetComponent<CocoaAnimator>();
                // Without a CocoaAnimator the parts are treated as fully assembled.
                float assemble = anim ? anim.assemble : 1f;
                // Each part grows within its own assemble window. For example, assemble 0.535
                // gives spikeGrow 0.5 * 1.15 = 0.575, so spike 0 reaches 0.805 and spike 6 reaches
                // 0.445, which staggers them along the spine.
                float spikeGrow = Mathf.Clamp01(Mathf.InverseLerp(0.45f, 0.62f, assemble) * 1.15f);
                float clawGrow = Mathf.Clamp01(Mathf.InverseLerp(0.6f, 0.72f, assemble) * 1.1f);
                for (int i = 0; i < spikes.Count; i++)
                    if (spikes[i]) spikes[i].localScale = Vector3.one * Mathf.Clamp01(spikeGrow * 1.4f - i * 0.06f);
                foreach (Transform c in claws)
                    if (c) c.localScale = Vector3.one * clawGrow;
                // Ribs use the earliest window (0.36 to 0.5), a steeper per-rib stagger, and a 3%
                // breathing pulse.
                float ribGrow = Mathf.Clamp01(Mathf.InverseLerp(0.36f, 0.5f, assemble) * 1.2f);
                for (int i = 0; i < ribs.Count; i++)
                    if (ribs[i]) ribs[i].localScale = Vector3.one * Mathf.Clamp01(ribGrow * 1.5f - i * 0.08f) * (1f + Mathf.Sin(Time.time * 1.7f + i) * 0.03f);
                // The eyes open last, between assemble 0.75 and 0.95.
                float eyeOpen = Mathf.Clamp01(Mathf.InverseLerp(0.75f, 0.95f, assemble));
                for (int i = 0; i < extraEyes.Count; i++)
                {
                    Transform eye = extraEyes[i];
                    if (!eye) continue;
                    // Each eye has its own cycle of 1 / (0.35 + 0.07i) seconds and is squashed to
                    // 8% height for the first 6% of it. Eye 0 closes for about 0.17 s every 2.86
                    // s.
                    float blink = Mathf.Repeat(Time.time * (0.35f + i * 0.07f) + i * 0.31f, 1f) < 0.06f ? 0.08f : 1f;
                    eye.localScale = new Vector3(1f, blink, 1f) * eyeOpen;
                }
                // The loop is bounded by both lists so that a length mismatch cannot index past
                // clawRest; the twitch is a Perlin angle of up to ±20 degrees about X.
                for (int i = 0; i < claws.Count && i < clawRest.Count; i++)
                    if (claws[i]) claws[i].localRotation = clawRest[i] * Quaternion.Euler((Mathf.PerlinNoise(Time.time * 6f, i * 3.1f) - 0.5f) * 40f, 0f, 0f);
                foreach (ParticleSystem ps in ichor)
                {
                    if (!ps) continue;
                    var em = ps.emission;
                    // The ichor only drips once the body is more than half assembled.
                    em.enabled = assemble > 0.5f;
                }
            }
        }

        /// <summary>Renames the boss and updates the name shown on any boss bar.</summary>
        public static void SetBossName(CharacterBody body, string token)
        {
            // Sets the name token on the body, then pushes the resolved display text into every
            // BossGroup in the scene.
            if (!body) return;
            body.baseNameToken = token;
            try
            {
                // The property setter may be non-public, hence GetSetMethod(true). If the property
                // is missing the setter is null and nothing is invoked; any exception is logged as
                // a warning instead of propagating.
                System.Reflection.MethodInfo setter = typeof(BossGroup).GetProperty("bestObservedName")?.GetSetMethod(true);
                foreach (BossGroup group in FindObjectsOfType<BossGroup>())
                    if (group && setter != null) setter.Invoke(group, new object[] { RoR2.Language.GetString(token) });
            }
            catch (System.Exception e) { Log.Warning("Boss bar rename failed: " + e.Message); }
        }

        public bool IsCorrupted => isCorrupted;

        /// <summary>Clones the head into a free-standing giant head (no hurtboxes, colliders, lights or effects).</summary>
        public GiantHead BuildGiantHead(Vector3 at, float scale)
        {
            // Returns null when no head is bound.
            if (!head) return null;
            bool wasActive = head.gameObject.activeSelf;
            // The source is deactivated while cloning so the copy is created inactive, and none of
            // its components start running before the stripping below. The source's own active
            // state is then restored.
            head.gameObject.SetActive(false);
            GameObject copy = Instantiate(head.gameObject);
            head.gameObject.SetActive(wasActive);
            copy.name = "GiantCocoaHead";
            // The copy is detached to the scene root, keeping its local values as world values.
            copy.transform.SetParent(null, false);
            // DestroyImmediate removes the stripped components before the copy is activated,
            // whereas Destroy would leave them alive until the end of the frame.
            foreach (HurtBox hb in copy.GetComponentsInChildren<HurtBox>(true)) DestroyImmediate(hb);
            foreach (Collider col in copy.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col);
            foreach (Light l in copy.GetComponentsInChildren<Light>(true)) DestroyImmediate(l);
            foreach (LineRenderer lr in copy.GetComponentsInChildren<LineRenderer>(true)) DestroyImmediate(lr);
            // Removes each particle system's whole GameObject, not just the component.
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                if (ps) DestroyImmediate(ps.gameObject);
            // Removes halo objects by name prefix (the super halo is named "Halo") and the daze
            // stars. The null check covers children already destroyed together with a removed
            // parent.
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                if (t && (t.name.StartsWith("Halo") || t.name == "DazeStars")) DestroyImmediate(t.gameObject);
            GiantHead giant = copy.AddComponent<GiantHead>();
            giant.anchor = at;
            giant.scale = scale;
            giant.jaw = copy.transform.Find("Jaw");
            // The head centre in model space, made relative to the head pivot, matching the
            // HeadCenter passed to realm costumes.
            giant.localCenter = new Vector3(0f, 8.4f, 4.6f) - CocoaModelData.Pivots[CocoaModelData.P.Head].pos;
            copy.SetActive(true);
            return giant;
        }

        /// <summary>
        /// Scales the whole pose rig; the 0.0001 floor keeps the scale from reaching zero.
        /// </summary>
        public void SetModelScale(float s)
        {
            if (poseRoot) poseRoot.localScale = Vector3.one * Mathf.Max(0.0001f, s);
        }

        public void SetHidden(bool hidden)
        {
            // Hiding shrinks the rig instead of deactivating it, so its GameObjects stay active;
            // showing resets the scale to exactly one.
            if (poseRoot) poseRoot.localScale = hidden ? Vector3.one * 0.0001f : Vector3.one;
        }

        /// <summary>Hides the model and all its effects and drops every form.</summary>
        public void Vanish()
        {
            // Hides the rig, raises the CharacterModel's invisibility count, switches off every
            // non-particle renderer and every light, and stops all emitters, then clears the form
            // flags and the realm and cosmic extras.
            SetHidden(true);
            // Reappear lowers this count only while it is above zero, so each Vanish is matched by
            // one decrement there.
            if (characterModel) characterModel.invisibilityCount++;
            // Particle renderers stay on so already-emitted particles can finish, since the
            // systems below only stop emitting.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer)) r.enabled = false;
            foreach (Light l in GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (halo) halo.gameObject.SetActive(false);
            if (beamL) beamL.enabled = false;
            if (beamR) beamR.enabled = false;
            if (lungeLine) lungeLine.enabled = false;
            isSuper = false;
            isCorrupted = false;
            isMecha = false;
            isDivine = false;
            if (cosmicExtras) Destroy(cosmicExtras.gameObject);
            ClearRealmExtras();
            RemoveRealmParts();
            cosmicExtras = null;
            supreme = false;
            // With currentLook reset to None, the next ShowLook has no previous look to tear down
            // and will rebuild even the look that was shown before.
            currentLook = Look.None;
            revertPending = false;
        }

        /// <summary>
        /// Overload that uses the default green.
        /// </summary>
        public void DrawLungeLine(bool enabled, Vector3 from, Vector3 to, float charge)
        {
            DrawLungeLine(enabled, from, to, charge, new Color(0.4f, 1f, 0.3f));
        }

        public void DrawLungeLine(bool enabled, Vector3 from, Vector3 to, float charge, Color color)
        {
            // Created on first use. The beam material is replaced by a white particle material and
            // the texture is stretched along the whole length.
            if (!lungeLine)
            {
                lungeLine = NewBeam("LungeLine");
                lungeLine.sharedMaterial = Vfx.ParticleMat(Color.white);
                lungeLine.textureMode = LineTextureMode.Stretch;
            }
            lungeLine.enabled = enabled;
            if (!enabled) return;
            // Both ends are raised 0.3 so the line sits just above the given points.
            from.y += 0.3f;
            to.y += 0.3f;
            lungeLine.SetPosition(0, from);
            lungeLine.SetPosition(1, to);
            // The pulse runs from 0.4 to 1.0 and speeds up with charge. For example, at charge 0.5
            // the width is 3.5 * pulse and the alpha is 0.55.
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * (8f + 20f * charge));
            lungeLine.startWidth = lungeLine.endWidth = Mathf.Lerp(2f, 5f, charge) * pulse;
            Color c = new Color(color.r, color.g, color.b, Mathf.Lerp(0.25f, 0.85f, charge));
            lungeLine.startColor = lungeLine.endColor = c;
        }

        /// <summary>
        /// Converts the current materials to a dark toxic green and adds a flickering green light,
        /// rising smoke and a burst. The isCorrupted guard makes a repeat call do nothing.
        /// </summary>
        public void BecomeCorrupted()
        {
            if (isCorrupted) return;
            isCorrupted = true;
            flashTime = Time.time;
            // Per-call cache, so shared source materials are converted once.
            var cache = new Dictionary<Material, Material>();
            Material Corrupt(Material m)
            {
                if (!m) return m;
                if (cache.TryGetValue(m, out Material cached)) return cached;
                Color b = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                bool dark = b.grayscale < 0.3f;
                // Dark parts become near-black green. Other parts blend a dull green 40% toward a
                // dimmed copy of their own colour, so some of the original tint survives.
                Color c = dark ? new Color(0.05f, 0.12f, 0.04f) : Color.Lerp(new Color(0.22f, 0.3f, 0.16f), b * 0.35f, 0.4f);
                // Dark parts get the full Toxic emission at strength 3, so the eyes and trim glow;
                // the rest get a faint 0.35 Toxic at 0.9.
                cached = Assets.Mat("Corrupt_" + m.name, c, dark ? 0.9f : 0.2f, dark ? Toxic : Toxic * 0.35f, dark ? 3f : 0.9f);
                cache[m] = cached;
                return cached;
            }
            if (characterModel && characterModel.baseRendererInfos != null)
            {
                var infos = characterModel.baseRendererInfos;
                for (int i = 0; i < infos.Length; i++)
                {
                    infos[i].defaultMaterial = Corrupt(infos[i].defaultMaterial);
                    if (infos[i].renderer) infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
                }
                characterModel.baseRendererInfos = infos;
                typeof(CharacterModel).GetField("materialsDirty", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(characterModel, true);
            }
            // Hides the golden halo and recolours any existing aura and eye light rather than
            // creating new ones.
            if (halo) halo.gameObject.SetActive(false);
            if (aura) aura.color = Toxic;
            if (eyeLight) eyeLight.color = Toxic;
            if (!flash) flash = NewLight("TransformFlash", poseRoot, new Vector3(0f, 7f, 0f), Toxic, 120f, 0f);
            flash.color = Toxic;
            // The name CorruptAura is what Update checks before applying its flicker, so other
            // lights stored in this field keep the intensity they are given.
            corruptLight = NewLight("CorruptAura", poseRoot, new Vector3(0f, 3f, 0f), new Color(0.3f, 0.9f, 0.2f), 30f, 4f);
            corruptSmoke = Vfx.Smoke(poseRoot, new Vector3(0f, 5f, 0f), new Color(0.25f, 0.85f, 0.2f, 0.45f), 35f, new Vector2(2.5f, 5f), new Vector2(1.2f, 2.4f), 6f, 1.2f, true);
            Vfx.Burst(poseRoot.position + Vector3.up * 6f, Toxic, new Color(0.1f, 0.3f, 0.05f), 220, new Vector2(10f, 35f), new Vector2(0.6f, 2.5f), new Vector2(1f, 2.5f));
        }

        /// <summary>Death glow: shifts from toxic green to magenta and brightens as <paramref name="k"/> goes to 1.</summary>
        public void DeathGlow(float k)
        {
            // Reuses the corrupted light when it exists, or else creates one named DeathGlow,
            // which Update's flicker never touches.
            if (!corruptLight) corruptLight = NewLight("DeathGlow", poseRoot, new Vector3(0f, 6f, 0f), Color.magenta, 40f, 0f);
            // For example, k = 0.5 gives a colour halfway from green to magenta, intensity 4 + 30
            // * 0.25 = 11.5, range 60, and a smoke rate of 17.5; at k = 1 the smoke stops
            // emitting.
            corruptLight.color = Color.Lerp(new Color(0.4f, 1f, 0.3f), new Color(1f, 0.3f, 1f), k);
            corruptLight.intensity = 4f + 30f * k * k;
            corruptLight.range = 30f + 60f * k;
            // When the existing light is the CorruptAura one and isCorrupted is set, Update also
            // writes its intensity every frame.
            if (corruptSmoke)
            {
                var em = corruptSmoke.emission;
                em.rateOverTime = 35f * (1f - k);
            }
        }

        /// <summary>
        /// The eye's model-space position is made relative to the eye pivot, then transformed to
        /// world space, so beam origins follow the animated eye; without an eye bone it falls back
        /// to the object's position.
        /// </summary>
        public Vector3 EyeL => eyeL
            ? eyeL.TransformPoint(new Vector3(-1.2f, 8.75f, 6.6f) - CocoaModelData.Pivots[CocoaModelData.P.EyeL].pos)
            : transform.position;

        public Vector3 EyeR => eyeR
            ? eyeR.TransformPoint(new Vector3(1.2f, 8.75f, 6.6f) - CocoaModelData.Pivots[CocoaModelData.P.EyeR].pos)
            : transform.position;

        /// <summary>
        /// Golden form: lightens each current material toward gold, then creates or re-enables the
        /// aura, eye light, flash and head halo. The isSuper guard makes a repeat call do nothing.
        /// </summary>
        public void BecomeSuper()
        {
            if (isSuper) return;
            isSuper = true;
            flashTime = Time.time;
            var cache = new Dictionary<Material, Material>();
            Material Goldify(Material m)
            {
                if (!m) return m;
                if (cache.TryGetValue(m, out Material cached)) return cached;
                Color b = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                bool dark = b.grayscale < 0.3f;
                // Light parts move 55% of the way to gold and dark parts only 15%, so the eyes and
                // markings stay distinguishable.
                Color c = dark ? Color.Lerp(b, Gold, 0.15f) : Color.Lerp(b, Gold, 0.55f);
                cached = Assets.Mat("Super_" + m.name, c, dark ? 0.9f : 0.35f, dark ? Gold * 0.4f : Gold * 0.55f, dark ? 0.6f : 1.2f);
                cache[m] = cached;
                return cached;
            }
            if (characterModel && characterModel.baseRendererInfos != null)
            {
                var infos = characterModel.baseRendererInfos;
                for (int i = 0; i < infos.Length; i++)
                {
                    infos[i].defaultMaterial = Goldify(infos[i].defaultMaterial);
                    if (infos[i].renderer) infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
                }
                characterModel.baseRendererInfos = infos;
                typeof(CharacterModel).GetField("materialsDirty", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(characterModel, true);
            }
            // Restarting flashTime above makes Update fade the flash from 40 to 0 over 1.2 s,
            // because isSuper is now set.
            EnsureSuperExtras();
        }

        /// <summary>
        /// Creates each super light and the halo only if missing, then enables them and resets
        /// their colours, undoing the toxic recolour from BecomeCorrupted.
        /// </summary>
        private void EnsureSuperExtras()
        {
            if (!aura) aura = NewLight("SuperAura", poseRoot, new Vector3(0f, 7f, 0f), Gold, 45f, 6f);
            aura.enabled = true;
            aura.color = Gold;
            // The eye light is parented to the head so it follows head animation; DrawBeams also
            // drives its colour and intensity.
            if (!eyeLight) eyeLight = NewLight("EyeGlow", head, new Vector3(0f, 2.5f, 3.5f), new Color(1f, 0.95f, 0.75f), 18f, 3f);
            eyeLight.enabled = true;
            eyeLight.color = new Color(1f, 0.95f, 0.75f);
            if (!flash) flash = NewLight("TransformFlash", poseRoot, new Vector3(0f, 7f, 0f), Color.white, 120f, 0f);
            flash.enabled = true;
            if (!halo)
            {
                Material haloMat = Assets.Mat("Halo", Gold, 0.9f, Gold, 4f);
                // The halo is two concentric rings, with radii 2.6 and 2.2, forming one band.
                GameObject go = new MeshBuilder()
                    .Cylinder(Vector3.zero, Quaternion.identity, 2.6f, 2.6f, 0.35f, haloMat, 32)
                    .Cylinder(Vector3.zero, Quaternion.identity, 2.2f, 2.2f, 0.35f, haloMat, 32)
                    .Spawn("Halo", head, false, -1);
                // Sits above and in front of the head, tilted back 12 degrees; Update keeps that
                // tilt while spinning it at 60 degrees/s.
                go.transform.localPosition = new Vector3(0f, 6.2f, 1.2f);
                go.transform.localRotation = Quaternion.Euler(-12f, 0f, 0f);
                halo = go.transform;
            }
            halo.gameObject.SetActive(true);
        }

        /// <summary>True for the realm-costume looks (values 100 and up).</summary>
        public static bool IsRealmLook(Look l) { return (int)l >= 100; }

        /// <summary>
        /// Destroys the current realm costume root, with everything built under it, and forgets it.
        /// </summary>
        private void ClearRealmExtras()
        {
            if (realmExtras) Destroy(realmExtras.gameObject);
            realmExtras = null;
        }

        /// <summary>
        /// Rebuilds the costume for one realm under a fresh child of the rig and hands the realm
        /// the rig parts plus head and body centres in each part's local space.
        /// </summary>
        private void BuildRealmExtras(int realmIndex)
        {
            ClearRealmExtras();
            Realm r = Gauntlet.Get(realmIndex);
            // An unknown realm or a missing rig leaves no costume; realmLookSince is then not
            // updated.
            if (r == null || !poseRoot) return;
            GameObject go = new GameObject("RealmLook_" + realmIndex);
            go.transform.SetParent(poseRoot, false);           // animations keep driving their own rig parts
            realmExtras = go.transform;
            realmLookSince = Time.time;
            Transform body = poseRoot.Find("Torso");
            CocoaParts cp = new CocoaParts
            {
                Root = poseRoot, Head = head, Torso = body,
                LegFL = legFL, LegFR = legFR, LegBL = legBL, LegBR = legBR,
                HeadCenter = new Vector3(0f, 8.4f, 4.6f) - CocoaModelData.Pivots[CocoaModelData.P.Head].pos,
                BodyCenter = new Vector3(0f, 4.3f, -0.4f) - CocoaModelData.Pivots[CocoaModelData.P.Torso].pos
            };
            // A failing costume builder is logged and leaves whatever it built so far, without
            // aborting the surrounding look change.
            try { r.BuildCocoaExtras(realmExtras, cp); }
            catch (System.Exception e) { Log.Warning("Realm " + r.Title + " costume failed: " + e.Message); }
        }

        // ===================== ULTRA INSTINCT / SUPREME =====================
        public bool IsSupreme => supreme;
        public Look CurrentLook => currentLook;

        /// <summary>
        /// Resets the model fully through Reappear, then forces ShowLook to build the Ultra look
        /// even if it was already current, and plays its own burst because ShowLook skips the burst
        /// when coming from None.
        /// </summary>
        public void BecomeUltraInstinct()
        {
            Reappear();
            supreme = false;
            currentLook = Look.None;          // force the build path in Show…
            ShowLook(Look.Ultra);
            // The burst is centred 5 above the rig root, or above this object when no rig is
            // bound.
            Vfx.Burst((poseRoot ? poseRoot.position : transform.position) + Vector3.up * 5f, UltraSilver, UltraBlue, 200, new Vector2(8f, 30f), new Vector2(0.5f, 1.8f), new Vector2(0.6f, 1.6f));
        }

        /// <summary>
        /// Marks the Supreme identity, which keeps afterimages active and lets RequestRevert return
        /// here. ShowLook tears down whatever was shown; if Supreme is already current, only the
        /// burst plays.
        /// </summary>
        public void BecomeSupreme()
        {
            supreme = true;
            ShowLook(Look.Supreme);
            Vfx.Burst((poseRoot ? poseRoot.position : transform.position) + Vector3.up * 5f, SupremePink, SupremeViolet, 260, new Vector2(10f, 40f), new Vector2(0.6f, 2.2f), new Vector2(0.8f, 2f));
        }

        /// <summary>Go Back while Supreme → return to the Supreme look on the next frame.</summary>
        public void RequestRevert()
        {
            // Only acts while the Supreme identity is held and another look is showing; the flag
            // is cleared by the next ShowLook call, or consumed at the start of Update.
            if (supreme && currentLook != Look.Supreme) revertPending = true;   // picked up by Update
        }

        /// <summary>Restores the normal cocoa silhouette and tears down every form's extras.</summary>
        private void Reappear()
        {
            // Restores full rig scale and lowers the invisibility count raised by Vanish.
            if (poseRoot) poseRoot.localScale = Vector3.one;
            if (characterModel && characterModel.invisibilityCount > 0) characterModel.invisibilityCount--;
            // Disables the aura and halo first, then destroys them and the other lazily created
            // lights, nulling the references so the next form creates new ones.
            DropMechaAndAura();               // clears the boosters AND the Super aura if active
            if (halo) { Destroy(halo.gameObject); halo = null; }
            if (aura) { Destroy(aura.gameObject); aura = null; }
            if (eyeLight) { Destroy(eyeLight.gameObject); eyeLight = null; }
            if (corruptLight) { Destroy(corruptLight.gameObject); corruptLight = null; }
            if (divineRig) Destroy(divineRig.gameObject);
            if (haloRings) Destroy(haloRings.gameObject);
            discoSpots.Clear();
            isDivine = false; isHuman = false;
            // The human parts are hidden rather than destroyed, because EnsureHumanParts will not
            // build them a second time.
            HideHumanParts();
            ClearRitual();
            ClearCosmicExtras();
            ClearRealmExtras();
            RemoveRealmParts();
            if (beamL) beamL.enabled = false;
            if (beamR) beamR.enabled = false;
            // Vanish disabled every renderer; only mesh renderers under the rig are re-enabled
            // below, while the line renderers stay off until their Draw methods run.
            if (lungeLine) lungeLine.enabled = false;
            // Make sure the model rig is actually visible again.
            if (poseRoot)
                foreach (Renderer r in poseRoot.GetComponentsInChildren<MeshRenderer>(true)) if (r) r.enabled = true;
        }

        /// <summary>Switches to a look: the cosmic pair, a realm costume, or the costume set
        /// (normal/super/mecha/human — pass Normal to restore the plain boss).</summary>
        public void ShowLook(Look look)
        {
            // Any look change, even an ignored one, cancels a pending revert.
            revertPending = false;
            // None and the already-current look are both no-ops, so repeated calls with the same
            // look do not rebuild anything.
            if (look == Look.None || look == currentLook) return;
            Look previous = currentLook;
            // currentLook is updated before the try block, so a failed build still records the new
            // look.
            currentLook = look;
            // Any exception during teardown or build is caught and logged as a warning, which
            // leaves the model partly switched instead of throwing to the caller.
            try
            {
                // Only the costume that was showing is torn down. For example, leaving Super only
                // hides the halo, disables the aura and clears isSuper.
                CocoaAnimator anim = GetComponent<CocoaAnimator>();
                // Tear down the outgoing costume (every form flips a different set of extras).
                if (previous == Look.Super) { if (halo) halo.gameObject.SetActive(false); if (aura) aura.enabled = false; isSuper = false; }
                // DropMecha also clears the corruption smoke and light, which the Mecha look adds.
                if (previous == Look.Mecha) DropMecha();
                if (previous == Look.Human) { isHuman = false; HideHumanParts(); if (anim) anim.humanoid = false; }
                if (previous == Look.Ultra || previous == Look.Supreme) ClearCosmicExtras();
                if (IsRealmLook(previous)) { ClearRealmExtras(); RemoveRealmParts(); }
                // …and build the incoming one.
                ApplyMats(MatsFor(look));
                // The materials have already been switched at this point; for looks without an
                // original material set, MatsFor returns null and the materials stay as they were.
                switch (look)
                {
                    case Look.Super:
                        EnsureSuperExtras();
                        isSuper = true;
                        break;
                    case Look.Mecha:
                        // BecomeMecha returns early if isMecha is still set, so the boosters are
                        // rebuilt only after DropMecha has run.
                        BecomeMecha();
                        // The Mecha look also wears the corrupted aura and smoke; setting
                        // isCorrupted lets Update flicker that light.
                        if (!corruptLight) corruptLight = NewLight("CorruptAura", poseRoot, new Vector3(0f, 3f, 0f), new Color(0.3f, 0.9f, 0.2f), 30f, 4f);
                        if (!corruptSmoke) corruptSmoke = Vfx.Smoke(poseRoot, new Vector3(0f, 5f, 0f), new Color(0.25f, 0.85f, 0.2f, 0.45f), 35f, new Vector2(2.5f, 5f), new Vector2(1.2f, 2.4f), 6f, 1.2f, true);
                        isCorrupted = true;
                        break;
                    case Look.Human:
                        EnsureHumanParts();
                        isHuman = true;
                        // The animator is switched to the humanoid pose and assemble is set to 1,
                        // so every part appears fully grown at once.
                        if (anim) { anim.humanoid = true; anim.assemble = 1f; }
                        break;
                    case Look.Ultra: BuildCosmicExtras(false); break;
                    case Look.Supreme: BuildCosmicExtras(true); break;
                    default:
                        if (IsRealmLook(look)) BuildRealmExtras((int)look - 100);
                        break;
                }
                flashTime = Time.time;
                // A transition burst in the new look's colour plays only when switching from a
                // real look.
                if (previous != Look.None)
                    Vfx.Burst((poseRoot ? poseRoot.position : transform.position) + Vector3.up * 5f,
                        LookColor(look), Color.white, 50, new Vector2(6f, 18f), new Vector2(0.5f, 1.4f), new Vector2(0.4f, 0.9f));
            }
            catch (System.Exception e) { Log.Warning("Cocoa look change failed: " + e.Message); }
        }

        /// <summary>
        /// Burst colour per look; realm looks use their realm's theme colour, and anything else
        /// gets a warm white.
        /// </summary>
        private static Color LookColor(Look look)
        {
            switch (look)
            {
                case Look.Super: return Gold;
                case Look.Mecha: return Toxic;
                case Look.Human: return new Color(0.6f, 0.15f, 0.35f);
                case Look.Ultra: return UltraBlue;
                case Look.Supreme: return SupremePink;
                default:
                    if (IsRealmLook(look) && Gauntlet.Get((int)look - 100) != null)
                        return Gauntlet.Get((int)look - 100).Theme;
                    return new Color(1f, 0.95f, 0.85f);
            }
        }

        /// <summary>
        /// Mecha-only teardown. Unlike DropMechaAndAura it leaves the super aura, halo and isSuper
        /// alone, and it nulls the corruption references.
        /// </summary>
        private void DropMecha()
        {
            foreach (var ps in flames) if (ps) Destroy(ps.transform.parent ? ps.transform.parent.gameObject : ps.gameObject);
            flames.Clear();
            boosterLights.Clear();
            isMecha = false;
            isCorrupted = false;
            if (corruptSmoke) Destroy(corruptSmoke.gameObject);
            if (corruptLight) Destroy(corruptLight.gameObject);
            corruptSmoke = null; corruptLight = null;
        }

        /// <summary>Converts the original cocoa materials into the target look's material set (cached).</summary>
        private Material[] MatsFor(Look look)
        {
            // Built once per look and then reused; the returned array is shared, not copied.
            if (lookMats.TryGetValue(look, out Material[] cached)) return cached;
            Material[] src = originalMats;
            // Without captured originals, null is returned and nothing is cached, so a later Bind
            // still allows the set to be built.
            if (src == null || src.Length == 0) return null;
            Material[] mats = new Material[src.Length];
            for (int i = 0; i < src.Length; i++) mats[i] = ConvertMat(look, src[i]);
            lookMats[look] = mats;
            return mats;
        }

        private void ApplyMats(Material[] mats)
        {
            // Pairs slots with materials up to the shorter length. With 5 slots and 4 materials,
            // only the first 4 change.
            if (mats == null || !characterModel || characterModel.baseRendererInfos == null) return;
            var infos = characterModel.baseRendererInfos;
            for (int i = 0; i < infos.Length && i < mats.Length; i++)
            {
                infos[i].defaultMaterial = mats[i];
                if (infos[i].renderer) infos[i].renderer.sharedMaterial = mats[i];
            }
            characterModel.baseRendererInfos = infos;
            typeof(CharacterModel).GetField("materialsDirty", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(characterModel, true);
        }

        /// <summary>Maps a base cocoa material to a look's material. Eyes + mouth/tongue stay recognizable.</summary>
        private static Material ConvertMat(Look look, Material m)
        {
            // Classifies the source material by name (eye and glint, or tongue, mouth and pad) and
            // by the grayscale of its _Color, then maps it per look. None and Normal return the
            // source unchanged, which restores the plain boss.
            if (!m) return m;
            Color b = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
            bool isEye = m.name.Contains("Eye") || m.name.Contains("Glint");
            bool isMouth = m.name.Contains("Tongue") || m.name.Contains("Mouth") || m.name.Contains("Pad");
            bool dark = b.grayscale < 0.3f;
            switch (look)
            {
                case Look.Super:
                {
                    Color c = dark ? Color.Lerp(b, Gold, 0.15f) : Color.Lerp(b, Gold, 0.55f);
                    return Assets.Mat("Super_" + m.name, c, dark ? 0.9f : 0.35f, dark ? Gold * 0.4f : Gold * 0.55f, dark ? 0.6f : 1.2f);
                }
                // Reproduces a BecomeSuper followed by a BecomeCorrupted: the gold version is made
                // first and then corrupted, so the result is named "Corrupt_Super_" plus the
                // source name.
                case Look.Mecha:
                {
                    Material g = ConvertMat(Look.Super, m);
                    Color gc = g && g.HasProperty("_Color") ? g.GetColor("_Color") : b;
                    bool gd = gc.grayscale < 0.3f;
                    Color c = gd ? new Color(0.05f, 0.12f, 0.04f) : Color.Lerp(new Color(0.22f, 0.3f, 0.16f), gc * 0.35f, 0.4f);
                    return Assets.Mat("Corrupt_" + g.name, c, gd ? 0.9f : 0.2f, gd ? Toxic : Toxic * 0.35f, gd ? 3f : 0.9f);
                }
                case Look.Human:
                {
                    // Same mapping as BecomeHumanoid, including the 0.45 dark threshold that
                    // excludes eyes.
                    bool darkFur = b.grayscale < 0.45f && !isEye;
                    if (isEye) return Assets.Mat("Human_" + m.name, Color.white, 0.95f, Color.white, 4f);
                    if (darkFur) return Assets.Mat("Human_" + m.name, new Color(0.08f, 0.06f, 0.07f), 0.6f);
                    return Assets.Mat("Human_" + m.name, new Color(0.7f, 0.68f, 0.67f), 0.15f, new Color(0.45f, 0.12f, 0.6f), 0.35f);
                }
                case Look.Ultra:
                    // The mouth materials keep their original look, eyes glow ice blue (glints
                    // white), light surfaces turn silver-white and dark surfaces near-black.
                    if (isMouth) return m;
                    if (isEye) return Assets.Mat("Ultra_" + m.name, m.name.Contains("Glint") ? Color.white : new Color(0.55f, 0.88f, 1f), 0.95f, m.name.Contains("Glint") ? Color.white : UltraBlue, 6f);
                    if (!dark) return Assets.Mat("Ultra_" + m.name, new Color(0.97f, 0.98f, 1f), 0.35f, UltraSilver, 0.35f);
                    return Assets.Mat("Ultra_" + m.name, new Color(0.06f, 0.07f, 0.1f), 0.7f);
                case Look.Supreme:
                    // Mouth parts are dimmed to 60% with a faint pink glow, eyes become strongly
                    // glowing white, and the fur turns deep violet with a violet emission.
                    if (isMouth) return Assets.Mat("Supreme_" + m.name, b * 0.6f, 0.6f, SupremePink, 0.6f);
                    if (isEye) return Assets.Mat("Supreme_" + m.name, Color.white, 0.95f, new Color(1f, 0.92f, 1f), 8f);
                    if (!dark) return Assets.Mat("Supreme_" + m.name, new Color(0.12f, 0.08f, 0.24f), 0.6f, SupremeViolet, 0.7f);
                    return Assets.Mat("Supreme_" + m.name, new Color(0.03f, 0.01f, 0.06f), 0.8f, SupremeViolet, 0.8f);
                default:
                    // Realm looks ask the gauntlet for the material for realm index look - 100.
                    return IsRealmLook(look) ? Gauntlet.CocoaMat((int)look - 100, m) : m;
            }
        }

        /// <summary>
        /// Removes costume pieces attached directly to the head, torso or legs by name prefix;
        /// these live outside the realm root, so ClearRealmExtras does not catch them.
        /// </summary>
        private void RemoveRealmParts()
        {
            Transform body = poseRoot ? poseRoot.Find("Torso") : null;
            foreach (Transform t in new[] { head, body, legFL, legFR, legBL, legBR })
            {
                if (!t) continue;
                // Only direct children are checked, walking from the last one down.
                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    Transform c = t.GetChild(i);
                    if (c && c.name.StartsWith("RealmPart")) Destroy(c.gameObject);
                }
            }
        }

        /// <summary>
        /// Builds the aura for the cosmic pair under one root on the rig: rising wisps, fine white
        /// strands, a faint glow shell, an aura light and eye light, and, for Supreme only, three
        /// orbiting galaxies.
        /// </summary>
        private void BuildCosmicExtras(bool sup)
        {
            ClearCosmicExtras();
            if (!poseRoot) return;
            GameObject go = new GameObject(sup ? "SupremeAura" : "UltraAura");
            go.transform.SetParent(poseRoot, false);
            cosmicExtras = go.transform;
            Color tint = sup ? SupremeViolet : UltraBlue;
            Color wisp = sup ? SupremePink : UltraSilver;
            // Rising wisps around the cocoa
            cosmicWisps = Vfx.Smoke(cosmicExtras, new Vector3(0f, 4.5f, 0f), new Color(wisp.r, wisp.g, wisp.b, 0.45f), 60f, new Vector2(2f, 4.5f), new Vector2(0.6f, 1.2f), 5.5f, 3.5f, true);
            var main = cosmicWisps.main;
            // Negative gravity makes the wisps rise without any upward start speed.
            main.gravityModifier = -0.8f;               // rises all by itself
            // Fine white wisps
            var hair = Vfx.Smoke(cosmicExtras, new Vector3(0f, 5f, 0f), new Color(1f, 1f, 1f, 0.95f), 40f, new Vector2(0.15f, 0.4f), new Vector2(0.5f, 1.1f), 6.5f, 6f, true);
            var hp = hair.main;
            hp.gravityModifier = -1.2f;
            // soft glow shell around the whole body
            MeshRenderer shell = new MeshBuilder().Ellipsoid(new Vector3(0f, 5f, 0f), new Vector3(6f, 6.5f, 8.5f), Quaternion.identity, Vfx.GlowMat(new Color(tint.r, tint.g, tint.b, 0.07f)), 12, 18, 0f, 0).Spawn("AuraShell", cosmicExtras, false, -1).GetComponent<MeshRenderer>();
            shell.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shell.receiveShadows = false;
            // Supreme uses a wider, brighter light (range 70, intensity 5) than Ultra (40, 4);
            // UpdateCosmic overwrites the intensity every frame.
            cosmicLight = NewLight("CosmicAura", cosmicExtras, new Vector3(0f, 5f, 0f), tint, sup ? 70f : 40f, sup ? 5f : 4f);
            // The eye light hangs off the head, not the aura root, which is why ClearCosmicExtras
            // destroys it separately.
            if (head) cosmicEyes = NewLight("CosmicEyes", head, new Vector3(0f, 2.5f, 3.5f), sup ? Color.white : UltraBlue, 16f, 4f);
            // Supreme: three galaxies orbit the cocoa
            if (sup)
            {
                galaxyOrbit = new GameObject("Galaxies").transform;
                galaxyOrbit.SetParent(cosmicExtras, false);
                galaxyOrbit.localPosition = new Vector3(0f, 6f, 0f);
                for (int i = 0; i < 3; i++)
                {
                    Color c = i == 0 ? SupremePink : (i == 1 ? new Color(0.55f, 0.75f, 1f) : new Color(1f, 0.85f, 0.55f));
                    GameObject gal = new MeshBuilder()
                        .Ellipsoid(Vector3.zero, new Vector3(1.7f, 0.22f, 1.7f), Quaternion.identity, Vfx.GlowMat(new Color(c.r, c.g, c.b, 0.45f)), 6, 16, 0f, 0)
                        .Sphere(Vector3.zero, 0.45f, Vfx.GlowMat(new Color(1f, 1f, 1f, 0.9f)), 6, 8, 0f, 0)
                        .Spawn("Galaxy" + i, galaxyOrbit, false, -1);
                    // Galaxies are 120 degrees apart on a radius of 11. For example, i = 1 sits at
                    // about (9.53, 0, -5.5) from the orbit centre.
                    gal.transform.localPosition = Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 11f;
                    gal.transform.localRotation = Quaternion.Euler(30f + i * 20f, 0f, 10f);
                    foreach (MeshRenderer mr in gal.GetComponentsInChildren<MeshRenderer>()) { mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false; }
                    // Each galaxy trails its own coloured smoke.
                    Vfx.Smoke(gal.transform, Vector3.zero, new Color(c.r, c.g, c.b, 0.8f), 18f, new Vector2(0.2f, 0.5f), new Vector2(0.6f, 1.2f), 1.6f, 0.3f, false);
                }
            }
        }

        private void ClearCosmicExtras()
        {
            // Destroying the root also removes the aura light, wisps and galaxies, so their
            // references are only nulled below.
            if (cosmicExtras) Destroy(cosmicExtras.gameObject);
            if (cosmicEyes) Destroy(cosmicEyes.gameObject);
            cosmicExtras = null;
            cosmicEyes = null; cosmicLight = null; cosmicWisps = null; galaxyOrbit = null;
        }

        /// <summary>Called per attack the cocoa uses: the aura visibly FLARES for it.</summary>
        public void AuraFlare()
        {
            // Sets the flare to full; UpdateCosmic decays it and adds it to the light intensity
            // and wisp rate.
            auraFlare = 1f;
            if (poseRoot) Vfx.Burst(poseRoot.position + Vector3.up * 5f, currentLook == Look.Supreme ? SupremePink : UltraSilver, Color.white, 40, new Vector2(4f, 12f), new Vector2(0.3f, 0.9f), new Vector2(0.4f, 0.9f));
        }

        private void UpdateCosmic()
        {
            // The flare decays at 1.2 per second, so a full flare fades in about 0.83 s.
            auraFlare = Mathf.MoveTowards(auraFlare, 0f, Time.deltaTime * 1.2f);
            // For Supreme, the light sits around 5 * (1 ± 0.15), and right after a flare about 10
            // more; Ultra uses a base of 4.
            if (cosmicLight) cosmicLight.intensity = (currentLook == Look.Supreme ? 5f : 4f) * (1f + Mathf.Sin(Time.time * 7f) * 0.15f) + 10f * auraFlare;
            if (cosmicWisps) { var em = cosmicWisps.emission; em.rateOverTime = 60f + 160f * auraFlare; }
            // At 45 degrees/s the galaxies complete one orbit every 8 seconds.
            if (galaxyOrbit) galaxyOrbit.Rotate(0f, 45f * Time.deltaTime, 0f, Space.Self);
            // Afterimages run every frame, including while no cosmic extras exist, as long as the
            // look or the Supreme identity allows them.
            UpdateAfterimages();
        }

        /// <summary>Ultra Instinct / Supreme technique: after any fast dash the cocoa leaves a pastel
        /// silver / galaxy-pink afterimage where the dash began.</summary>
        private void UpdateAfterimages()
        {
            // Outside Ultra and Supreme, and without the Supreme identity, the tracker is reset so
            // that a later look starts clean.
            if (currentLook != Look.Ultra && currentLook != Look.Supreme && !supreme) { trailInit = false; streaking = false; return; }
            Vector3 pos = transform.position;
            // The first tracked frame only records the pose.
            if (!trailInit) { trailInit = true; lastPos2 = pos; lastRot2 = transform.rotation; return; }
            float moved = (pos - lastPos2).magnitude;
            // A frame counts as dashing when it moves more than 1.2 units at over 140 units/s. At
            // 60 fps the speed test needs about 2.3 units, so it decides; at 10 fps, 14 units are
            // needed.
            bool dashing = moved > 1.2f && moved / Mathf.Max(Time.deltaTime, 0.0001f) > 140f;
            // The dash start is the pose from the frame before the first fast frame.
            if (dashing && !streaking) { streaking = true; streakFrom = lastPos2; streakRot = lastRot2; }
            if (!dashing && streaking)
            {
                streaking = false;
                // When the dash ends, an afterimage appears only if the whole dash covered more
                // than 5 units.
                if ((pos - streakFrom).magnitude > 5f)
                {
                    // The afterimage and flash float 5.5 above the ground position.
                    const float floatH = 5.5f;
                    Color c = currentLook == Look.Supreme ? SupremePink : CosmicFx.Pastel;
                    CosmicFx.Afterimage(streakFrom + Vector3.up * floatH, streakRot, c, 1f, 0.55f);
                    Vfx.Flash(pos + Vector3.up * floatH, c, 25f, 4f, 0.25f);
                    RoR2.Util.PlaySound("Play_imp_overlord_teleport_end", gameObject);
                }
            }
            // The pose is stored every tracked frame, so each step is measured against the
            // previous frame.
            lastPos2 = pos;
            lastRot2 = transform.rotation;
        }

        /// <summary>
        /// Point light without shadows, placed at a local offset under the parent (or at the scene
        /// root when the parent is null).
        /// </summary>
        private static Light NewLight(string name, Transform parent, Vector3 localPos, Color c, float range, float intensity)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            return l;
        }

        private static Material BeamMat()
        {
            // Static, so the beam material is created once and shared by every instance.
            if (beamMat) return beamMat;
            bool unlit = Vfx.Unlit;
            // The unlit path is taken when Vfx reports unlit support; otherwise a named emissive
            // material is used.
            beamMat = unlit ? Vfx.NewMat(Color.white, null, 3060) : Assets.Mat("Beam", Color.white, 0.5f, Color.white, 4f);
            return beamMat;
        }

        /// <summary>
        /// World-space, two-point, capped line renderer under this object, created disabled until a
        /// Draw method enables it.
        /// </summary>
        private LineRenderer NewBeam(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.numCapVertices = 6;
            lr.sharedMaterial = BeamMat();
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.enabled = false;
            return lr;
        }

        public void DrawBeams(bool enabled, Vector3 endL, Vector3 endR, float charge, bool firing)
        {
            // Both beams are created on first use and reused afterwards.
            if (!beamL) beamL = NewBeam("EyeBeamL");
            if (!beamR) beamR = NewBeam("EyeBeamR");
            beamL.enabled = beamR.enabled = enabled;
            // The eye light is brightest when firing (14). While charging it rises from 3 to 13
            // with charge, and it returns to 3 when the beams are off.
            if (eyeLight) eyeLight.intensity = enabled ? (firing ? 14f : 3f + 10f * charge) : 3f;
            // Charging glows red, firing turns bright gold.
            if (eyeLight) eyeLight.color = firing ? new Color(1f, 0.95f, 0.75f)
                                                  : Color.Lerp(new Color(1f, 0.25f, 0.15f), Color.white, charge);
            // Disabling skips all geometry updates, leaving the old positions in place until the
            // next enabled call.
            if (!enabled) return;

            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * (firing ? 60f : 25f));
            // For example, charging at 0.5 gives a start width of about 0.205 * pulse that narrows
            // to 60% at the far end; firing gives 1.4 * pulse, widening to 120%.
            float width = firing ? 1.4f * pulse : Mathf.Lerp(0.06f, 0.35f, charge) * pulse;
            Color c = firing ? Color.Lerp(Gold, Color.white, 0.6f) : new Color(1f, 0.2f, 0.12f, Mathf.Lerp(0.35f, 0.95f, charge));

            // The eye positions are re-evaluated on every call, so the beams track the animated
            // eyes.
            foreach (var (lr, from, to) in new[] { (beamL, EyeL, endL), (beamR, EyeR, endR) })
            {
                lr.SetPosition(0, from);
                lr.SetPosition(1, to);
                lr.startWidth = width;
                lr.endWidth = width * (firing ? 1.2f : 0.6f);
                lr.startColor = c;
                lr.endColor = c;
            }
        }

        private void Update()
        {
            // A pending revert is handled first, so the Supreme look is rebuilt before this
            // frame's effect updates run.
            if (revertPending) { revertPending = false; ShowLook(Look.Supreme); }
            // Each sub-update checks its own flags, so calling all of them every frame is harmless
            // when a form is inactive.
            UpdateBoosters();
            UpdateDivineAndHuman();
            UpdateCosmic();
            if (realmExtras && IsRealmLook(currentLook))
            {
                Realm re = Gauntlet.Get((int)currentLook - 100);
                // A failing realm update is swallowed silently, so it runs again and fails again
                // on every frame.
                try { if (re != null) re.UpdateCocoaExtras(realmExtras, Time.time - realmLookSince); } catch { }
            }
            // The corrupted aura flickers.
            if (isCorrupted && corruptLight && corruptLight.name == "CorruptAura")
                corruptLight.intensity = 3f + Mathf.Sin(Time.time * 4f) * 1.5f + (Mathf.PerlinNoise(Time.time * 6f, 0f) - 0.5f) * 2f;
            // The remaining animation is only for the golden form.
            if (!isSuper) return;
            float t = Time.time;
            if (aura) aura.intensity = 5f + Mathf.Sin(t * 2.2f) * 1.5f;
            // The flash fades linearly from 40 to 0 over 1.2 s; for example, 0.6 s after the
            // change it is at 20.
            if (flash) flash.intensity = Mathf.Max(0f, 40f * (1f - (t - flashTime) / 1.2f));
            // The halo keeps its 12-degree tilt while spinning at 60 degrees per second.
            if (halo) halo.localRotation = Quaternion.Euler(-12f, t * 60f, 0f);
        }
    }
}
