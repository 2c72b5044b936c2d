/*
 * Spawns short-lived lightning bolts around the arena center on a randomized timer. Update picks
 * when to strike and whether to hit the outer ring or the point below the center. Each strike
 * builds a temporary object holding jagged LineRenderer bolts and a point light, then attaches
 * BoltFade and destroys the object after 0.6 seconds. BoltFade flickers the widths and light of
 * everything under that object. The bolt material is static, created on the first strike and
 * shared by all instances.
 */
using UnityEngine;

namespace CocoaBoss
{
    public class StormLightning : MonoBehaviour
    {
        public bool eyeFocus;            // strikes home in on the spirits/eye

        float next;
        static Material boltMat;

        /// <summary>
        /// The first strike waits 1.2 seconds after Start.
        /// </summary>
        void Start() { next = Time.time + 1.2f; }

        void Update()
        {
            if (Time.time < next) return;
            // With eyeFocus the 0.35–1.6 s gap shrinks to about 0.16–0.72 s.
            next = Time.time + Random.Range(0.35f, 1.6f) * (eyeFocus ? 0.45f : 1f);

            // With eyeFocus, half the strikes go to the eye point instead. Otherwise a 30% roll
            // adds a second ring bolt in the same frame.
            if (eyeFocus && Random.value < 0.5f) { StrikeEye(); return; }
            Strike();
            if (Random.value < 0.3f) Strike();
        }

        void Strike()
        {
            if (!boltMat) boltMat = Vfx.NewMat(Color.white, Vfx.SoftCircle, 3070);
            float ang = Random.Range(0, Mathf.PI * 2);
            // The bolt starts on a horizontal circle 115–165 units from the center and 40–150
            // units up. It then drops 70–190 units with up to 30 units of sideways drift.
            float rad = Random.Range(115f, 165f);
            Vector3 center = CocoaArena.Center;
            Vector3 fromDir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            Vector3 start = center + fromDir * rad + Vector3.up * Random.Range(40f, 150f);
            Vector3 end = start + Vector3.down * Random.Range(70f, 190f) + new Vector3(Random.Range(-30f, 30f), 0, Random.Range(-30f, 30f));

            var go = new GameObject("Bolt");
            go.transform.SetParent(transform, false);
            MakeBolt(go.transform, start, end, 3.2f, 14);

            // a second, thinner branch off the bolt
            Vector3 mid = Vector3.Lerp(start, end, Random.Range(0.3f, 0.6f));
            // The branch starts 30–60% along the main bolt and runs 50 units in its direction,
            // scattered by up to 35 units.
            Vector3 bEnd = mid + (end - start).normalized * 50f + Random.insideUnitSphere * 35f;
            MakeBolt(go.transform, mid, bEnd, 1.6f, 8);

            var gl = new GameObject("BoltLight");
            gl.transform.SetParent(go.transform, false);
            // The light sits at the bolt's midpoint, pulled 30 units toward the center.
            gl.transform.position = Vector3.Lerp(start, end, 0.5f) - fromDir * 30f;
            var l = gl.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(0.85f, 0.6f, 1f);
            l.range = 400f; l.intensity = 7f; l.shadows = LightShadows.None;

            go.AddComponent<BoltFade>();
            Object.Destroy(go, 0.6f);
        }

        // A bolt that blazes right down at the trapped souls above the Eye.
        void StrikeEye()
        {
            if (!boltMat) boltMat = Vfx.NewMat(Color.white, Vfx.SoftCircle, 3070);
            Vector3 c = CocoaArena.Center;
            Vector3 eye = c + Vector3.up * -324f;   // spirit cloud ring (arena-relative)
            Vector3 start = eye + new Vector3(Random.Range(-60f, 60f), Random.Range(70f, 140f), Random.Range(-60f, 60f));

            var go = new GameObject("EyeBolt");
            go.transform.SetParent(transform, false);
            // This bolt ends within 10 units of the eye point and is wider and finer-segmented
            // than ring bolts.
            MakeBolt(go.transform, start, eye + Random.insideUnitSphere * 10f, 4f, 16);

            var gl = new GameObject("BoltLight");
            gl.transform.SetParent(go.transform, false);
            gl.transform.position = eye + Vector3.up * 20f;
            var l = gl.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = Random.value < 0.5f ? new Color(0.5f, 1f, 0.4f) : new Color(0.85f, 0.5f, 1f);
            l.range = 300f; l.intensity = 7f; l.shadows = LightShadows.None;

            go.AddComponent<BoltFade>();
            Object.Destroy(go, 0.6f);
        }

        static void MakeBolt(Transform parent, Vector3 a, Vector3 b, float width, int segments)
        {
            var go = new GameObject("Segment");
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            // Using segments+1 points makes the endpoints land exactly on a and b, and only the
            // interior points are jittered.
            lr.positionCount = segments + 1;

            Vector3 dir = (b - a);
            // The jitter axis is horizontal and perpendicular to the bolt. For a perfectly
            // vertical bolt the cross product is zero, so only the ±4 vertical jitter remains.
            Vector3 perp = Vector3.Cross(dir.normalized, Vector3.up).normalized;
            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                Vector3 p = Vector3.Lerp(a, b, t);
                if (i > 0 && i < segments)
                    p += perp * Random.Range(-9f, 9f) + Vector3.up * Random.Range(-4f, 4f);
                lr.SetPosition(i, p);
            }
            lr.sharedMaterial = boltMat;
            lr.startWidth = width; lr.endWidth = width * 0.4f;
            lr.startColor = new Color(1f, 0.9f, 1f, 1f);
            lr.endColor = new Color(0.85f, 0.4f, 1f, 0.9f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    // Flashy frame-ish flicker then fade for a bolt.
    public class BoltFade : MonoBehaviour
    {
        float t0;
        LineRenderer[] lines;
        Light l;
        /// <summary>
        /// The children are cached once. They already exist because the strike methods add this
        /// component after building them.
        /// </summary>
        void Start() { t0 = Time.time; lines = GetComponentsInChildren<LineRenderer>(); l = GetComponentInChildren<Light>(); }
        void Update()
        {
            float t = Time.time - t0;
            // Inside the windows 0–0.08 s and 0.14–0.3 s, k decays linearly over 0.55 s. Between
            // and after those windows it falls to 0.1, giving a double flash. For example, t = 0.2
            // gives 1 − 0.2/0.55 ≈ 0.64.
            float k = (t < 0.08f || (t > 0.14f && t < 0.3f)) ? Mathf.Clamp01(1 - t / 0.55f) : 0.1f;
            foreach (var lr in lines) if (lr) lr.widthMultiplier = k;
            // The 7 matches the intensity the strike methods set, so k scales the light from full
            // brightness.
            if (l) l.intensity = 7f * k;
        }
    }
}
