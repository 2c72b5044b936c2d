/*
 * A MonoBehaviour that animates a large floating head each frame. Update raises it from 45 units
 * below its anchor over 2.6 s, adds a small sinusoidal drift and turns it smoothly toward the
 * nearest living player-team body, with twitches and sway on top. Shoot opens the jaw wide and
 * brightens one light, decaying over about 0.6 s. Swallow pulls the head toward a point while
 * spinning and shrinking it. Start creates two child lights and a smoke effect, and OnDestroy
 * removes the smoke.
 */
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>
    /// One colossal floating head drifts around its anchor, turns to watch the
    /// nearest survivor and snaps its jaw when it shoots, smoke wafting off it.
    /// It can also fly into a point while spinning and shrinking away.
    /// </summary>
    public class GiantHead : MonoBehaviour
    {
        public float scale = 5f;
        public Vector3 anchor;
        /// <summary>
        /// Scaled, rotated and subtracted from the hover point, so the head's centre rather than
        /// the model pivot sits on the computed position.
        /// </summary>
        public Vector3 localCenter; // head-centre offset in unscaled model local space
        public Transform jaw;

        private float t0;
        private float shoot;
        /// <summary>
        /// A negative value means no swallow is in progress; Swallow sets it to the start time, and
        /// nothing resets it.
        /// </summary>
        private float swallowAt = -1f;
        private float swallowDur = 1f;
        private Vector3 swallowTo;
        private Light glowG, glowV;
        private ParticleSystem smoke;
        private Quaternion look = Quaternion.identity;

        /// <summary>A point just in front of the jaw.</summary>
        public Vector3 Mouth => jaw
            ? jaw.position + transform.forward * scale * 1.6f
            : transform.position + transform.forward * scale * 4f;

        public void Shoot() { shoot = 1f; }

        public void Swallow(Vector3 to, float duration)
        {
            swallowAt = Time.time;
            swallowTo = to;
            // Floored at 0.1 s so the progress division never divides by zero.
            swallowDur = Mathf.Max(0.1f, duration);
        }

        private void Start()
        {
            t0 = Time.time;
            glowG = MakeLight(new Color(0.4f, 1f, 0.3f), Vector3.down * 3f);
            glowV = MakeLight(new Color(0.8f, 0.3f, 1f), Vector3.forward * 4f);
            // Update moves the smoke each frame to three scale units below the anchor, and
            // OnDestroy destroys its game object.
            smoke = Vfx.Smoke(null, anchor + Vector3.down * 6f * scale * 0.4f,
                new Color(0.30f, 0.12f, 0.40f, 0.7f), 40f,
                new Vector2(6f, 14f) * (scale / 5f), new Vector2(2f, 3.5f),
                8f * scale / 5f, 3f, true);
            // The head faces world -Z until a target is found.
            look = Quaternion.LookRotation(Vector3.back);
        }

        private Light MakeLight(Color c, Vector3 offset)
        {
            var go = new GameObject("HeadGlow");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = offset;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = 40f * scale / 5f;
            l.intensity = 4f;
            l.shadows = LightShadows.None;
            return l;
        }

        private void Update()
        {
            float age = Time.time - t0;
            // A smoothstep from 0 at spawn to 1 at 2.6 s; the same factor fades both lights in.
            float rise = Mathf.SmoothStep(0f, 1f, age / 2.6f);
            float s = scale;

            // Drifting hover around the anchor.
            Vector3 pos = anchor
                + Vector3.down * 45f * (1f - rise)
                + new Vector3(Mathf.Sin(Time.time * 0.7f), Mathf.Sin(Time.time * 1.1f) * 0.8f,
                    Mathf.Cos(Time.time * 0.6f)) * 1.2f;

            if (swallowAt >= 0f)
            {
                float k = Mathf.Clamp01((Time.time - swallowAt) / swallowDur);
                // Squared progress starts the approach slowly and finishes it fast; at half the
                // duration the head has covered a quarter of the distance and is at about 76%
                // scale.
                pos = Vector3.Lerp(pos, swallowTo, k * k);
                s = scale * Mathf.Lerp(1f, 0.05f, k * k); // shrinks as it flies in
            }

            // Track the nearest standing survivor.
            CharacterBody target = null;
            float best = float.MaxValue;
            // Compares squared distances to avoid square roots; dead or missing bodies are
            // skipped, and with no target the last facing is kept.
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody b = tc ? tc.body : null;
                if (b != null && b.healthComponent && b.healthComponent.alive)
                {
                    float d = (b.corePosition - pos).sqrMagnitude;
                    if (d < best) { best = d; target = b; }
                }
            }
            if (target)
            {
                Vector3 to = target.corePosition - pos;
                // Turning is skipped when the target is within 1 unit; the slerp factor 1 −
                // e^(−3·dt) makes the turn rate independent of frame rate.
                if (to.sqrMagnitude > 1f)
                    look = Quaternion.Slerp(look, Quaternion.LookRotation(to.normalized, Vector3.up),
                        1f - Mathf.Exp(-3f * Time.deltaTime));
            }

            // Occasional twitch: a quick roll snap.
            int tick = Mathf.FloorToInt(Time.time * 1.6f);
            // The fractional part of this scaled sine changes per tick (1.6 ticks a second); above
            // 0.7 it selects a roll offset of up to ±20 degrees, held for the whole tick.
            float frac = Mathf.Sin(tick * 12.9898f) * 43758.5453f;
            float blink = (frac - Mathf.Floor(frac)) > 0.7f
                ? (Mathf.Repeat(Mathf.Sin(tick * 78.233f) * 12345.679f, 1f) - 0.5f) * 40f
                : 0f;
            // Once swallowing starts, the head spins at 720 degrees per second about its local up
            // axis.
            float spin = swallowAt >= 0f ? (Time.time - swallowAt) * 720f : 0f;
            transform.rotation = look * Quaternion.Euler(Mathf.Sin(Time.time * 9f) * 1.5f,
                spin, blink + Mathf.Sin(Time.time * 2.3f) * 6f);

            transform.localScale = Vector3.one * s;
            // Applied after scale and rotation so the localCenter offset matches the current size
            // and facing.
            transform.position = pos - transform.rotation * (localCenter * s);

            // A shot opens the jaw wide; otherwise it chatters.
            shoot = Mathf.MoveTowards(shoot, 0f, Time.deltaTime * 1.6f);
            // Jaw angle runs from 6 degrees at rest to 48 right after a shot, plus up to 7 degrees
            // of fast chatter.
            if (jaw)
                jaw.localRotation = Quaternion.Euler(
                    Mathf.Lerp(6f, 48f, shoot) + Mathf.Abs(Mathf.Sin(Time.time * 26f)) * 7f, 0f, 0f);

            float p = 0.5f + 0.5f * Mathf.Sin(Time.time * 3f);
            if (glowG) glowG.intensity = (3f + 3f * p) * rise;
            if (glowV) glowV.intensity = (2f + 6f * shoot) * rise;
            if (smoke) smoke.transform.position = anchor + Vector3.down * scale * 3f;
        }

        private void OnDestroy()
        {
            // Destroys the smoke's game object together with the head.
            if (smoke) UnityEngine.Object.Destroy(smoke.gameObject);
        }
    }
}
