/*
 * Small behaviours that animate or manage props built elsewhere: turning toward the view camera,
 * spinning, bobbing, fading out and following a target. RealmZone is a plain data class for a
 * timed circular ground zone. Each behaviour works only on its own transform or renderers in
 * per-frame callbacks and is set up only through its public fields. FadeAway and Follow destroy
 * their own GameObject when the fade ends or the target is gone.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
#pragma warning disable CS0618
namespace CocoaBoss
{
    /// <summary>Keeps a prop facing the view camera (world texts).</summary>
    public class FaceCamera : MonoBehaviour
    {
        void LateUpdate()
        {
            var cam = CocoaCosmos.ViewCamera(); if (!cam) return;
            // Points the object's forward axis away from the camera, the way a TextMesh reads the
            // right way round.
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
        }
    }
    public class Spin : MonoBehaviour
    {
        public Vector3 axis = Vector3.up;
        public float speed = 90f;
        public bool world;
        /// <summary>
        /// speed is in degrees per second, about the local or world axis depending on world.
        /// </summary>
        void Update() => transform.Rotate(axis, speed * Time.deltaTime, world ? Space.World : Space.Self);
    }
    public class Bob : MonoBehaviour
    {
        public float amplitude = 0.5f, speed = 1.5f;
        public float phase;
        Vector3 rest; bool init;
        void Update()
        {
            // The rest position is taken on the first Update rather than in Awake, so a position
            // set right after AddComponent is used.
            if (!init) { rest = transform.localPosition; init = true; }
            transform.localPosition = rest + Vector3.up * (Mathf.Sin(Time.time * speed + phase) * amplitude);
        }
    }
    public class FadeAway : MonoBehaviour
    {
        public float duration = 1f, delay;
        readonly List<(Material, Color)> mats = new List<(Material, Color)>();
        float t0;
        void Start()
        {
            t0 = Time.time + delay;
            // The fade starts after delay; until then f clamps to 0 and alpha stays full.
            foreach (var r in GetComponentsInChildren<Renderer>())
                foreach (var m in r.materials) mats.Add((m, Vfx.GetTint(m)));
        }
        void Update()
        {
            // With duration 2, one second into the fade f is 0.5 and alpha is halved; duration is
            // floored at 0.01.
            float f = Mathf.Clamp01((Time.time - t0) / Mathf.Max(0.01f, duration));
            foreach (var mt in mats)
            { var c = mt.Item2; Vfx.SetTint(mt.Item1, new Color(c.r, c.g, c.b, c.a * (1f - f))); }
            if (f >= 1f) Destroy(gameObject);
        }
        void OnDestroy()
        {
            foreach (var mt in mats) if (mt.Item1) Destroy(mt.Item1);
        }
    }
    public class Follow : MonoBehaviour
    {
        public Transform target;
        public Vector3 offset;
        void LateUpdate()
        {
            // The object removes itself once its target is gone.
            if (target) transform.position = target.position + offset;
            else Destroy(gameObject);
        }
    }

    /// <summary>A timed ground zone: where it is, how big, how long it lasts and what it does.</summary>
    public class RealmZone
    {
        public int Tag;
        public Vector3 Pos;
        public float Radius;
        public float Ends;
        public float PctPerSecond;
        public bool Slow;
        public bool Harmless;
        public Color Color;
        public GameObject Vis;
        /// <summary>
        /// The zone is alive until Time.time reaches Ends.
        /// </summary>
        public bool Alive => Time.time < Ends;
        public bool Contains(Vector3 p, float pad = 0f)
        {
            // Only horizontal distance is measured, within a vertical band from 4 below to 10
            // above the zone. A point 3 up and 5 out is inside a radius-4 zone when pad is 1.
            var d = p - Pos; float y = d.y; d.y = 0;
            return Alive && d.magnitude <= Radius + pad && y > -4f && y < 10f;
        }
    }
}
