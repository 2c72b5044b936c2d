using UnityEngine;

namespace CocoaBoss
{
    /// Sinks into the ground with a shake, over 1.6 seconds after a small random delay.
    public class SinkIntoGround : MonoBehaviour
    {
        Vector3 start;
        float t0;
        void Start() { start = transform.position; t0 = Time.time + Random.value * 0.4f; }
        void Update()
        {
            // This never finishes or disables itself. After 1.6 seconds it stays 16 units down and
            // keeps syncing physics.
            var k = Mathf.Clamp01((Time.time - t0) / 1.6f);
            var shake = k > 0 && k < 1 ? Mathf.Sin(Time.time * 60f) * 0.15f : 0f;
            // The k squared term makes the sink start slowly and speed up.
            transform.position = start + Vector3.down * 16f * k * k + new Vector3(shake, 0, shake);
            Physics.SyncTransforms();
        }
    }
}
