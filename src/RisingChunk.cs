/*
 * Animates arena pieces frame by frame from Time.time: floor chunks rise from below, path slabs
 * gather dust and then assemble, and debris trembles, drifts and shrinks away. Each piece measures
 * its progress against a start time set in Start or by its spawner. At the end it sets its exact
 * end pose once, may fire a Vfx effect, and disables or destroys itself. RejoinFinisher calls
 * ArenaSplit.FinishRejoin once when its deadline passes. ArenaStorm is a static switch that
 * creates a StormDirector under the arena root and forwards later calls to it.
 */
using UnityEngine;

namespace CocoaBoss
{
    // A floor piece rushing up from the well below: fast at first, then settling onto its seat,
    // with the occasional bit of dust on arrival.
    public class RisingChunk : MonoBehaviour
    {
        public const float Rise       = 2.4f;
        public const float MaxArrival = 3.5f;

        /// <summary>
        /// Seconds added to Time.time in Start. Until they pass, Update clamps k to 0, so the chunk
        /// waits at its starting pose.
        /// </summary>
        public float delay;

        Vector3 home, from;
        Quaternion spin;
        float t0;
        bool landed;

        void Start()
        {
            // The position placed by the spawner becomes the target. The chunk is then moved 90 to
            // 150 units below it, with up to 10 units of sideways offset and a random rotation.
            home = transform.position;
            t0 = Time.time + delay;
            from = home + Vector3.down * Random.Range(90f, 150f) + new Vector3(Random.Range(-10f, 10f), 0f, Random.Range(-10f, 10f));
            spin = Random.rotation;
            transform.position = from;
            transform.rotation = spin;
        }

        void Update()
        {
            float k = Mathf.Clamp01((Time.time - t0) / Rise);
            // This is a cubic ease-out. At k = 0.5, eased = 1 - 0.125 = 0.875, so 87.5% of the
            // distance is covered in the first 1.2 s of Rise.
            float eased = 1f - (1f - k) * (1f - k) * (1f - k);          // arrives fast, settles last
            transform.position = Vector3.LerpUnclamped(from, home, eased);
            transform.rotation = Quaternion.Slerp(spin, Quaternion.identity, eased);

            // The landed flag makes the snap, the dust and the disable happen once.
            if (k >= 1f && !landed)
            {
                landed = true;
                transform.position = home;
                transform.rotation = Quaternion.identity;
                if (Random.value < 0.5f)      // dust on about half the arrivals
                    Vfx.Burst(home + Vector3.up * 0.4f, new Color(0.88f, 0.78f, 0.6f, 0.8f),
                              new Color(1f, 0.9f, 0.7f, 0.6f), 12, new Vector2(2f, 6f), new Vector2(1f, 2.5f), new Vector2(0.6f, 1.2f));
                // Disabling stops Update, so a landed chunk does no further work.
                enabled = false;
            }
        }
    }

    // Waits until doneAt, then hands the halves and paths over to ArenaSplit.FinishRejoin.
    public class RejoinFinisher : MonoBehaviour
    {
        public float doneAt;
        public Transform[] halves;
        public Transform paths;

        void Update()
        {
            // Once the deadline passes, FinishRejoin runs a single time, because disabling stops
            // later Update calls.
            if (Time.time < doneAt)
                return;
            ArenaSplit.FinishRejoin(halves, paths, transform);
            enabled = false;
        }
    }

    // A path slab forming: dust gathers toward its spot, then the visual swells up from below,
    // untumbles into place and the collider switches on with a burst of dust.
    public class PathChunk : MonoBehaviour
    {
        public const float Gather   = 1.4f;
        public const float Assemble = 1.6f;

        /// <summary>
        /// Example with formAt = 10: nothing happens before 8.6. From 8.6 to 10 the converge effect
        /// fires once. From 10 to 11.6 the slab assembles, and at 11.6 or later it finalizes.
        /// </summary>
        public float formAt;
        public BoxCollider col;
        public Transform visual;
        public int seed;

        static readonly Color Dust  = new Color(0.88f, 0.78f, 0.6f, 0.9f);
        static readonly Color Spark = new Color(0.8f, 0.4f, 1f, 0.9f);

        Quaternion tumble;
        bool gathering, done;

        void Start()
        {
            // Seeding with seed makes the tumble repeatable for a given seed: up to ±60° on x and
            // z and ±90° on y.
            var rng = new System.Random(seed);
            tumble = Quaternion.Euler(((float)rng.NextDouble() - 0.5f) * 120f,
                                      ((float)rng.NextDouble() - 0.5f) * 180f,
                                      ((float)rng.NextDouble() - 0.5f) * 120f);
            // The visual and collider stay off until the slab forms, so the spot is neither seen
            // nor solid early.
            if (visual) visual.gameObject.SetActive(false);
            if (col) col.enabled = false;
        }

        void Update()
        {
            float age = Time.time - formAt;
            if (age < -Gather)
                return;

            // Dust pulled in toward the spot before the slab forms.
            if (age < 0f)
            {
                if (!gathering)
                {
                    gathering = true;
                    Vfx.Converge(transform.position + Vector3.down * 0.8f, Dust, Spark, 6f, 1.7f);
                }
                return;
            }

            // No visual: nothing to assemble.
            if (!visual)
            {
                // Without a visual the collider is never enabled, because the component stops
                // here.
                enabled = false;
                return;
            }

            if (age < Assemble)
            {
                if (!visual.gameObject.activeSelf)
                    visual.gameObject.SetActive(true);
                float k = Mathf.SmoothStep(0f, 1f, age / Assemble);
                // At k = 0.5 the visual sits 14 × 0.25 = 3.5 units below its spot at scale 0.6.
                // The squared term slows the rise near the end.
                visual.position = transform.position + Vector3.down * 14f * (1f - k) * (1f - k);
                visual.rotation = Quaternion.Slerp(transform.rotation * tumble, transform.rotation, k);
                visual.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, k);
            }
            else if (!done)
            {
                done = true;
                visual.position = transform.position;
                visual.rotation = transform.rotation;
                visual.localScale = Vector3.one;
                if (col) col.enabled = true;
                Vfx.Burst(transform.position + Vector3.down * 0.3f, Dust, Spark, 16,
                          new Vector2(2f, 6f), new Vector2(0.8f, 1.8f), new Vector2(0.6f, 1.2f));
                enabled = false;
            }
        }
    }

    // A debris piece being swept toward a point: it trembles, drifts toward it, turns to dust
    // as it goes, and burns out in the air.
    public class DustAway : MonoBehaviour
    {
        public float delay = 0f;
        public float duration = 1.9f;
        public Vector3 toward;

        float t0;
        Vector3 start, s0, axis;
        bool dusted;

        void Start()
        {
            t0 = Time.time + delay;
            start = transform.position;
            s0 = transform.localScale;
            axis = Random.onUnitSphere;
        }

        void Update()
        {
            // k is negative during the delay. In the last 0.6 of a duration before the start (1.14
            // s with the default 1.9), the piece jitters within 0.12 units of its start.
            float k = (Time.time - t0) / duration;
            if (k < 0f)
            { if (k > -0.6f) transform.position = start + Random.insideUnitSphere * 0.12f; return; }   // tremble before the pull
            if (!dusted)
            {
                dusted = true;
                // The dust stream starts once, from the first child renderer's bounds center, or
                // from the transform when there is no renderer.
                var r = GetComponentInChildren<Renderer>();
                Vfx.DustStream(r ? r.bounds.center : transform.position, toward, 26);
            }
            // The piece travels only 45% of the way to toward. Because k is squared, at k = 0.5 it
            // has covered about 11% of the full distance.
            transform.position = Vector3.Lerp(start, Vector3.Lerp(start, toward, 0.45f), k * k);   // eases out of its place
            // Scale falls linearly to zero by k = 1 with a 4% sine flicker. Max keeps the scale
            // from going negative on the final frame.
            transform.localScale = s0 * Mathf.Max(0f, 1f - k) * (1f + Mathf.Sin(Time.time * 40f) * 0.04f);
            transform.Rotate(axis, 90f * Time.deltaTime, Space.World);
            if (k >= 1f) Object.Destroy(gameObject);
        }
    }
}
namespace CocoaBoss
{
    internal static class ArenaStorm
    {
        /// <summary>
        /// Active stays true after an accepted Begin even when storm effects are off and no
        /// director exists. In that case the forwarding methods do nothing.
        /// </summary>
        public static bool Active { get; private set; }
        static StormDirector director;

        /// <summary>
        /// Reset drops the director reference without restoring anything.
        /// </summary>
        public static void Reset() { Active = false; director = null; }

        public static void Intensify() { if (director) director.Intensify(); }

        public static void Absorb(Vector3 into, float duration) { if (director) director.Absorb(into, duration); }

        /// <summary>
        /// EndInstant calls RestoreNow while End calls Restore. Both clear Active even when there
        /// is no director.
        /// </summary>
        public static void EndInstant() { if (director) director.RestoreNow(); Active = false; }

        public const float EyeY = -330f;

        public static void End() { if (director) director.Restore(); Active = false; }

        public static void Begin()
        {
            // While Active, repeated Begin calls create no second director.
            if (Active || !CocoaArena.Root) return;     // no arena -> nothing to dissolve
            Active = true;
            if (!ModConfig.StormEffects.Value)
            { Log.Info("Storm effects are turned off in the config."); return; }
            var go = new GameObject("CocoaStorm");
            // Parented under the arena root, so the director is destroyed along with the arena.
            go.transform.SetParent(CocoaArena.Root, false);
            director = go.AddComponent<StormDirector>();
        }
    }
}
