using UnityEngine;

namespace CocoaBoss
{
    // Gentle breathing pulse with a slow spin for the corruption arena visuals.
    public class CorruptionPulse : MonoBehaviour
    {
        Vector3 s0;
        /// <summary>
        /// Base scale is captured once so each frame multiplies it instead of compounding the
        /// previous frame's scale.
        /// </summary>
        void Start() { s0 = transform.localScale; }
        void Update()
        {
            // Two sines sum to a scale factor between 0.89 and 1.11 (1 ± 0.08 ± 0.03).
            float s = 1f + Mathf.Sin(Time.time * 3.1f) * 0.08f + Mathf.Sin(Time.time * 7.7f) * 0.03f;
            transform.localScale = s0 * s;
            transform.Rotate(0, 40f * Time.deltaTime, 0);
        }
    }
}
