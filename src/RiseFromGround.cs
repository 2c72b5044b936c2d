using UnityEngine;

namespace CocoaBoss
{
    /// Starts buried and lifts into place, with a faint shake while rising.
    public class RiseFromGround : MonoBehaviour
    {
        public float duration = 1.4f;
        public float depth = 14f;    // how far below its resting level it starts
        public float delay = 0f;     // for parts that emerge later
        Vector3 final;
        float t0;

        void Start()
        {
            final = transform.position;
            // The delay shifts t0 forward. Until then k stays 0 and the object sits at full depth
            // with no shake.
            t0 = Time.time + delay;
            transform.position = final + Vector3.down * depth;
        }

        void Update()
        {
            var k = Mathf.Clamp01((Time.time - t0) / duration);
            // The shake only runs while rising, never at the start or end.
            var shake = k < 1f && k > 0f
                ? Mathf.Sin(Time.time * 55f) * 0.12f : 0f;
            transform.position = final + Vector3.down * depth * (1f - Mathf.SmoothStep(0f, 1f, k))
                                 + new Vector3(shake, 0f, -shake);
            // keep colliders in step with the moving transform
            Physics.SyncTransforms();
            // Snaps exactly to the final position and disables itself, so it stops syncing physics
            // every frame.
            if (k >= 1f) { transform.position = final; Physics.SyncTransforms(); enabled = false; }
        }
    }
}
