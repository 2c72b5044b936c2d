/*
 * Small self-driving visual components: each takes a start time in Start and then, every frame,
 * animates scale, rotation, light intensity, image alpha or particle emission from the time
 * elapsed. They share no state with one another. Outside code only sets their public fields and
 * calls Pulse, Close or Compress. ForcefieldBubble and ScreenFader destroy their own GameObject
 * when their timeline ends, and StopEmittingAfter disables itself after one stop. ShrinkAway,
 * MeteorVisual and MarkerPulse keep running until something else removes them.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using UnityEngine.AddressableAssets;
using RoR2.Skills;

namespace CocoaBoss
{
    /// <summary>
    /// Bubble that grows in over 0.35 s and tracks `follow` if one is set. Pulse briefly swells it;
    /// Close shrinks it over another 0.35 s and then destroys it.
    /// </summary>
    public class ForcefieldBubble : MonoBehaviour
    {
        public Transform follow, inner, outer;
        public float radius;
        public Light glow;
        /// <summary>
        /// Negative means "not closing"; Close stamps the time once, so repeated calls do not
        /// restart the shrink.
        /// </summary>
        private float closeAt = -1;
        private float t0;
        private float pulse;

        private void Start()
        {
            t0 = Time.time;
            Vfx.Flash(transform.position, new Color(1, .9f, .5f), radius * 3, 5f, .4f);
        }
        public void Pulse() { pulse = 1; }
        public void Close()
        {
            if (closeAt < 0) closeAt = Time.time;
        }

        private void LateUpdate()
        {
            if (follow) transform.position = follow.position;
            // Grow-in factor from 0 to 1 over 0.35 s with eased ends; for example, 0.175 s after
            // Start the clamp gives 0.5 and SmoothStep gives 0.5.
            float grow = Mathf.SmoothStep(0, 1, Mathf.Clamp01((Time.time - t0) / .35f));
            if (closeAt >= 0)
            {
                float f = Mathf.Clamp01((Time.time - closeAt) / .35f);
                // Multiplies the grow factor down to zero over 0.35 s, so a bubble closed mid-grow
                // shrinks from its current size.
                grow *= 1 - f;
                if (f >= 1f) { Destroy(gameObject); return; }
            }
            // A pulse of 1 decays at 3 per second, so it is gone about 0.33 s after Pulse.
            pulse = Mathf.MoveTowards(pulse, 0, Time.deltaTime * 3);
            // A constant ±1.5 % breathing plus up to 8 % extra from a fresh pulse.
            float wob = 1 + Mathf.Sin(Time.time * 5) * 0.015f + pulse * 0.08f;
            if (inner)
            {
                inner.localScale = Vector3.one * radius * grow * wob;
                inner.localRotation = Quaternion.Euler(0, Time.time * 25, 0);
            }
            if (outer) outer.localScale = Vector3.one * radius * grow * (1 + pulse * 0.15f);
            if (glow) glow.intensity = (2 + pulse * 6) * grow;
        }
    }

    public class ShrinkAway : MonoBehaviour
    {
        public float duration = 1.0f;
        private float t0;
        private Vector3 s0;
        private void Start()
        {
            t0 = Time.time;
            s0 = transform.localScale;
        }
        private void Update()
        {
            // Fraction of duration elapsed; the 0.01 floor avoids dividing by zero when duration
            // is 0.
            float f = Mathf.Clamp01((Time.time - t0) / Mathf.Max(0.01f, duration));
            // Only x and z collapse, toward zero, while y keeps its start value. The object stays
            // at zero width and is never destroyed here.
            transform.localScale = new Vector3(s0.x * (1 - f), s0.y, s0.z * (1 - f));
        }
    }

    /// <summary>The incoming comet: spinning rock with a glow and a trail.</summary>
    public class MeteorVisual : MonoBehaviour
    {
        public Transform rock;
        public Light glow;
        public ParticleSystem trail, smoke;
        private float squeeze;
        /// <summary>
        /// Clamped to 0..1; 0 leaves the rock at normal size and spin, and 1 is fully compressed.
        /// </summary>
        public void Compress(float c) { squeeze = Mathf.Clamp01(c); }
        private void Update()
        {
            if (rock)
            {
                // Spin speeds up with squeeze, reaching 7x at squeeze 1.
                rock.Rotate(new Vector3(40, 65, 20) * Time.deltaTime * (1 + squeeze * 6), Space.Self);
                float j = squeeze > 0 ? 1 + Mathf.Sin(Time.time * 60) * 0.06f * squeeze : 1f;
                // The squared curve keeps early compression gentle: squeeze 0.5 gives Lerp(1,
                // 0.14, 0.25) = 0.785 scale, before the up-to-6 % jitter.
                rock.localScale = Vector3.one * Mathf.Lerp(1f, 0.14f, squeeze * squeeze) * j;
            }
            if (glow) glow.intensity = 6 + squeeze * 14;
            if (squeeze > 0 && trail)
            {
                var e = trail.emission;
                // Trail rate falls from 90 toward 20 per second as squeeze approaches 1. It is
                // only written once squeeze is above zero, so the authored rate stands until
                // Compress is called.
                e.rateOverTime = 70f * (1 - squeeze) + 20f;
            }
        }
    }

    public class MarkerPulse : MonoBehaviour
    {
        public Transform fill;
        public Light glow;
        private float t0;
        private void Start() { t0 = Time.time; }
        private void Update()
        {
            float e = Time.time - t0;
            // The sine's argument is elapsed time times a speed that itself grows with time, so
            // the glow flickers faster the longer the marker has existed.
            float speed = 3f + e * 2.5f;
            float p = 0.5f + 0.5f * Mathf.Sin(e * speed);
            // Fill starts at 0.15 and reaches full size after (1 - 0.15) * 4 = 3.4 s.
            if (fill) fill.localScale = Vector3.one * Mathf.Clamp01(0.15f + e / 4f);
            if (glow) glow.intensity = 1.5f + 3f * p;
        }
    }

    /// <summary>Full-screen flash.</summary>
    public class ScreenFader : MonoBehaviour
    {
        public UnityEngine.UI.Image img;
        public Color color;
        public float fadeIn, hold, fadeOut;
        public System.Action onFull;
        private float t0;
        private bool fired;
        /// <summary>
        /// Unscaled time keeps the fade running even when the game's time scale is zero.
        /// </summary>
        private void Start() { t0 = Time.unscaledTime; }
        private void Update()
        {
            float e = Time.unscaledTime - t0;
            float a;
            // Alpha ramps 0→1 over fadeIn, holds at 1, then falls over fadeOut. For example, with
            // 0.2/0.5/0.3 at e = 0.85 the alpha is 1 - 0.15/0.3 = 0.5.
            if (e < fadeIn) a = e / Mathf.Max(0.01f, fadeIn);
            else if (e < fadeIn + hold) a = 1;
            else a = 1 - (e - fadeIn - hold) / Mathf.Max(0.01f, fadeOut);
            // onFull runs exactly once, on the first frame the screen reaches full opacity; an
            // exception inside it is logged so the fade still finishes.
            if (!fired && e >= fadeIn)
            {
                fired = true;
                try { onFull?.Invoke(); } catch (System.Exception ex) { Log.Warning("Fade callback failed: " + ex); }
            }
            if (img) img.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(a));
            if (e >= fadeIn + hold + fadeOut) Destroy(gameObject);
        }
    }

    /// <summary>Particle stop after a delay, while letting living ones finish.</summary>
    public class StopEmittingAfter : MonoBehaviour
    {
        public float seconds = 5;
        private float t0;
        private void Start() { t0 = Time.time; }
        private void Update()
        {
            // Stops the emitter on this same object once `seconds` have passed; disabling the
            // component afterwards makes that a one-time action.
            if (Time.time - t0 < seconds) return;
            var p = GetComponent<ParticleSystem>();
            if (p) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            enabled = false;
        }
    }
}
