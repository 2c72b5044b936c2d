using UnityEngine;

namespace CocoaBoss
{
    /// Slow floating bob around a start position.
    public class SlowBob : MonoBehaviour
    {
        Vector3 start;
        void Start() => start = transform.localPosition;
        /// <summary>
        /// Moves 1.5 up and down over a period of about 25 seconds.
        /// </summary>
        void Update() => transform.localPosition =
            start + Vector3.up * (Mathf.Sin(Time.time * 0.25f) * 1.5f);
    }

    /// Gentle back-and-forth drift from a start position.
    public class WaveMover : MonoBehaviour
    {
        public float offset;
        Vector3 start;
        void Start() => start = transform.localPosition;
        void Update() => transform.localPosition =
            start + Vector3.back * ((Mathf.Sin(Time.time * 0.45f + offset) * 0.5f + 0.5f) * 9f);
    }
}
