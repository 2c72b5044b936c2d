using System.Collections.Generic;
using UnityEngine;

namespace CocoaBoss {

/// <summary>
/// Big, cosmic, first-class effects for the super. Everything here is primitive
/// meshes + additive glow + Smoke (atmospheric particles) so it reads as space
/// and energy — and stays cheap enough to stack dozens at once.
/// </summary>
static class CosmicFx {

    // ------------------------------------------------------------------
    // Colour language (shared with the world effects)
    public static readonly Color Pastel = new Color(0.62f, 0.85f, 1f);
    public static readonly Color Violet = new Color(0.78f, 0.45f, 1f);

    // ------------------------------------------------------------------
    // Expanding shockwave: a flat bright ring racing across the floor, a domed
    // shell over it, and an innocuous flash + burst at the epicentre.
    public static void Shockwave(Vector3 at, Color c, float radius, float duration = 1f) {
        // The root owns every piece of the effect; destroying it after duration + 0.2 s also runs
        // WaveGrow.OnDestroy, which destroys the tinted materials.
        var root = new GameObject("CocoaShockwave");
        root.transform.position = at;

        // Both cylinders are unit-sized and sit half a unit down, so WaveGrow's localScale sets
        // the world radius and band height directly.
        var ring = new MeshBuilder()
            .Cylinder(new Vector3(0f, -0.5f, 0f), Quaternion.identity, 1f, 1f, 1f, Vfx.GlowMat(new Color(c.r, c.g, c.b, 0.75f)), 64, false)
            .Cylinder(new Vector3(0f, -0.5f, 0f), Quaternion.identity, 0.985f, 0.985f, 1f, Vfx.GlowMat(new Color(1f, 1f, 1f, 0.5f)), 64, false)
            .Spawn("Ring", root.transform);

        var shell = new MeshBuilder()
            .Sphere(Vector3.zero, 1f, Vfx.GlowMat(new Color(c.r, c.g, c.b, 0.12f)), 16, 28)
            .Spawn("Shell", root.transform);

        // These are pure glow, so shadows are switched off on every child, including each mesh
        // MeshBuilder spawned.
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>()) {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // WaveGrow reads its fields in Start, so they must be set before the next frame. Setting
        // them right after AddComponent does that.
        var grow = root.AddComponent<WaveGrow>();
        grow.ring = ring.transform; grow.shell = shell.transform;
        grow.radius = radius; grow.duration = duration; grow.color = c;

        // The flash reaches 1.4 times the wave radius, so the epicentre lights up past the final
        // band.
        Vfx.Flash(at, c, radius * 1.4f, 9f, duration);
        Vfx.Burst(at, c, Color.white, 220, new Vector2(radius * 0.5f, radius), new Vector2(1f, 3f), new Vector2(0.6f, duration));

        // The extra 0.2 s lets the last frame of the fade, at k = 1 and alpha 0, draw before
        // removal.
        GameObject.Destroy(root, duration + 0.2f);
    }

    // ------------------------------------------------------------------
    // Afterimage: a faint, purely visual, additive ghost of the fighter that
    // fades over `life`. World-space only — nothing interacts with it.
    public static void Afterimage(Vector3 bodyCenter, Quaternion rot, Color c, float scale = 1f, float life = 0.55f) {
        // This material is owned by GhostFade, which tints it each frame and destroys it with the
        // ghost.
        var glow = Vfx.GlowMat(new Color(c.r, c.g, c.b, 0.42f));
        var mb = new MeshBuilder();
        // Stand-in body pieces, all in the renderer's local space (body offsets
        // mirror Cocoa's own build so the ghost reads as the same silhouette).
        var off = new Vector3(0f, -5.5f, 0f);
        // The offsets below are in unscaled units; the whole ghost is then scaled by `scale` from
        // bodyCenter.
        mb.Ellipsoid(off + new Vector3(0f, 4.4f, 0f), new Vector3(3.2f, 3.0f, 5.6f), Quaternion.identity, glow, 8, 12);
        mb.Sphere(off + new Vector3(0f, 8.2f, 4.6f), 2.9f, glow, 8, 12);
        mb.Ellipsoid(off + new Vector3(-2.4f, 8.0f, 4.1f), new Vector3(0.8f, 2.1f, 1.2f), Quaternion.Euler(0f, 0f, -18f), glow, 5, 8);
        mb.Ellipsoid(off + new Vector3(+2.4f, 8.0f, 4.1f), new Vector3(0.8f, 2.1f, 1.2f), Quaternion.Euler(0f, 0f, 18f), glow, 5, 8);
        // Four legs, one per corner at x = ±1.6 and z = ±3.0.
        foreach (var (lx, lz) in new[] { (-1.6f, 3.0f), (1.6f, 3.0f), (-1.6f, -3.0f), (1.6f, -3.0f) }) {
            mb.Cylinder(off + new Vector3(lx, 0f, lz), Quaternion.identity, 0.9f, 0.9f, 2.6f, glow, 8, false);
        }
        mb.Ellipsoid(off + new Vector3(0f, 6.2f, -5.6f), new Vector3(1.1f, 1.1f, 2.4f), Quaternion.Euler(-35f, 0f, 0f), glow, 5, 8);

        var root = mb.Spawn("CocoaAfterimage");
        root.transform.position = bodyCenter;
        root.transform.rotation = rot;
        root.transform.localScale = Vector3.one * scale;
        var mr = root.GetComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;

        // GhostFade records t0 in Start, so the fade begins on the first frame it updates.
        var gf = root.AddComponent<GhostFade>();
        gf.mat = glow; gf.color = c; gf.life = life;
        // Destroyed 0.1 s after the fade reaches zero alpha.
        GameObject.Destroy(root, life + 0.1f);
    }

    // ------------------------------------------------------------------
    // Persistent glowing ring at `at` (world-space, on the floor plane).
    public static GameObject Ring(Vector3 at, float radius, Color c, float life = 0f) {
        var root = new GameObject("CosmicRing");
        // Lifted 0.15 units so the disc doesn't z-fight with the floor.
        root.transform.position = at + Vector3.up * 0.15f;
        // Disc plus thin tube rings to read as a band.
        new MeshBuilder()
            .Disc(Vector3.zero, Quaternion.identity, radius, Fx.Glow(new Color(c.r, c.g, c.b, 0.18f)), 40)
            .Cylinder(Vector3.zero, Quaternion.identity, radius, radius, 0.4f, Fx.Glow(new Color(c.r, c.g, c.b, 0.8f)), 48, false)
            .Cylinder(Vector3.zero, Quaternion.identity, radius - 0.35f, radius - 0.35f, 0.4f, Fx.Glow(new Color(c.r, c.g, c.b, 0.8f)), 48, false)
            .Spawn("Ring", root.transform);
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>()) {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        // The point light sits 2 units above the ring and reaches twice the radius, so the floor
        // around the band is lit too.
        var l = new GameObject("RingLight").AddComponent<Light>();
        l.transform.SetParent(root.transform, false); l.transform.localPosition = Vector3.up * 2f;
        l.type = LightType.Point; l.color = c; l.range = radius * 2f; l.intensity = 2.5f;
        l.shadows = LightShadows.None;
        // RingPulse overwrites the root's localScale every frame, so scaling the root from outside
        // doesn't last.
        root.AddComponent<RingPulse>();
        // With life at zero or less the ring stays until the caller destroys it.
        if (life > 0f) GameObject.Destroy(root, life);
        return root;
    }

    // ------------------------------------------------------------------
    // LineRenderer-based energy beam (no light glow: the beam itself is the
    // glow).
    static Material beamMat;
    /// <summary>
    /// Every beam shares one lazily built material, so per-beam colour goes through vertex colours
    /// (startColor and endColor), not the material.
    /// </summary>
    public static LineRenderer Beam(string name, Color c, float width) {
        // `!beamMat` is Unity's null check, so the material is rebuilt if it was destroyed, such
        // as on a scene unload.
        if (!beamMat) beamMat = Vfx.NewMat(Color.white, Vfx.SoftCircle, 3062);
        var go = new GameObject(name);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true; lr.positionCount = 2; lr.numCapVertices = 8;
        lr.sharedMaterial = beamMat;
        lr.textureMode = LineTextureMode.Stretch;
        lr.startColor = lr.endColor = c; lr.startWidth = lr.endWidth = width;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
        return lr;
    }

    /// <summary>
    /// A destroyed or null renderer is ignored, so callers can keep calling after the beam is gone.
    /// </summary>
    public static void SetBeam(LineRenderer lr, Vector3 a, Vector3 b, float width, float flicker = 0.10f) {
        if (!lr) return;
        lr.SetPosition(0, a); lr.SetPosition(1, b);
        // Flicker is a cheap sine on width (no per-frame allocation).
        float f = 1f + Mathf.Sin(Time.time * 47f + lr.GetInstanceID()) * flicker;
        // The end is drawn 10% narrower than the start, so the beam tapers from a to b.
        lr.startWidth = width * f; lr.endWidth = width * f * 0.9f;
    }

    // ------------------------------------------------------------------
    // The Universe orb: a glowing white-pink sphere with a swirl of star
    // particles, pulsing with a sine wave (described in its MonoBehaviour).
    public static UniverseBall Ball(Vector3 at) {
        var root = new GameObject("UniverseBall");
        root.transform.position = at;
        var core = new MeshBuilder()
            .Sphere(Vector3.zero, 0.55f, Vfx.GlowMat(new Color(1f, 1f, 1f, 0.95f)), 12, 18)
            .Sphere(Vector3.zero, 0.8f, Vfx.GlowMat(new Color(0.75f, 0.55f, 1f, 0.45f)), 12, 18)
            .Sphere(Vector3.zero, 1.0f, Vfx.GlowMat(new Color(0.45f, 0.75f, 1f, 0.22f)), 12, 18)
            .Spawn("Core", root.transform);
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>()) {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        // The particle system is parented to the root, so it moves with the orb and is destroyed
        // with it.
        var swirl = Vfx.Smoke(root.transform, Vector3.zero, new Color(1f, 0.85f, 1f, 0.9f),
            rate: 120, size: new Vector2(0.2f, 0.6f), life: new Vector2(0.4f, 0.9f),
            shapeRadius: 1.0f, speed: 0.2f);
        var light = root.AddComponent<Light>();
        light.type = LightType.Point; light.color = new Color(0.85f, 0.75f, 1f);
        light.range = 30f; light.intensity = 4f; light.shadows = LightShadows.None;

        // The orb starts at size 0.01; callers raise `size` to grow it.
        var ball = root.AddComponent<UniverseBall>();
        ball.core = core.transform; ball.swirl = swirl; ball.glow = light;
        return ball;
    }
}

/// <summary>Pulses the ball: visible scale + light intensity + particle counts
/// all read a sine wave simultaneously (the player sees size changes).</summary>
public class UniverseBall : MonoBehaviour {
    public Transform core;
    public ParticleSystem swirl;
    public Light glow;

    public float size = 0.01f;        // 1 = full final size
    void Update() {
        // Size is floored at 0.01 so scale never reaches zero, and the sine adds a ±5% breathing
        // motion.
        float s = Mathf.Max(0.01f, size) * (1f + Mathf.Sin(Time.time * 9f) * 0.05f);
        if (core) { core.localScale = Vector3.one * s; core.Rotate(30f * Time.deltaTime, 140f * Time.deltaTime, 0f); }
        if (swirl) {
            // The emitter radius follows the core, floored at 0.05.
            var sh = swirl.shape; sh.radius = Mathf.Max(0.05f, s * 1.1f);
            var m = swirl.main; m.startSize = new ParticleSystem.MinMaxCurve(0.15f * s, 0.45f * s);
        }
        if (glow) {
            // At s = 1 the light reaches 22 units at intensity 5; at the 0.01 floor it's about 10
            // and 3.
            glow.range = 10f + 12f * s;
            glow.intensity = 3f + 2f * s;
        }
    }
}

/// <summary>Shockwave band grows out for its full duration, ease-out quadratic.</summary>
public class WaveGrow : MonoBehaviour {
    public Transform ring, shell;
    public float radius = 140f, duration = 1.6f;
    public Color color;
    float t0;

    void Start() {
        // The timer starts at Start, not at spawn, so a wave created while inactive waits before
        // it grows.
        t0 = Time.time;
        // Capture each child mesh's shared material current alpha (so fade is per-child).
        foreach (var r in GetComponentsInChildren<MeshRenderer>()) {
            // Each material's starting tint is recorded once, so every frame's alpha is scaled
            // from the original and doesn't compound.
            foreach (var m in r.sharedMaterials) if (m) mats.Add((m, Vfx.GetTint(m)));
        }
    }
    readonly List<(Material m, Color c)> mats = new List<(Material, Color)>();

    void Update() {
        // k runs from 0 to 1 and is clamped, so frames after the duration hold the final state.
        float k = Mathf.Clamp01((Time.time - t0) / duration);
        // Ease-out: 1-(1-k)² covers 75% of the distance by half time. With radius 140 at k = 0.5,
        // r = 2 + 138 × 0.75 = 105.5.
        float r = Mathf.Lerp(2f, radius, 1f - (1f - k) * (1f - k));
        // The band thins from 6 to 1.5 units high as it spreads.
        if (ring)  ring.localScale  = new Vector3(r, Mathf.Lerp(6f, 1.5f, k), r);
        if (shell) shell.localScale = new Vector3(r, r * 0.35f, r);
        // Alpha falls as 1-k², slowly at first: at k = 0.5 it keeps 75%.
        foreach (var (m, c) in mats) Vfx.SetTint(m, new Color(c.r, c.g, c.b, c.a * (1f - k * k)));
    }

    void OnDestroy() {
        // These materials came from Vfx.GlowMat for this wave alone, so they are destroyed with
        // it.
        foreach (var (m, _) in mats) if (m) Destroy(m);
    }
}

/// <summary>A translucent body ghost that scales up and fades by tinting its
/// shared material. OnDestroy destroys that material.</summary>
public class GhostFade : MonoBehaviour {
    public Material mat;
    public Color color;
    public float life = 0.5f;
    float t0;

    void Start() { t0 = Time.time; }
    void Update() {
        float k = Mathf.Clamp01((Time.time - t0) / life);
        // 0.42 matches the alpha the ghost material was made with, so the fade starts with no
        // jump.
        Vfx.SetTint(mat, new Color(color.r, color.g, color.b, 0.42f * (1f - k)));
        // The growth compounds by frame time, about 15% per second.
        transform.localScale *= 1f + Time.deltaTime * 0.15f;
    }
    void OnDestroy() { if (mat) Destroy(mat); }
}

/// <summary>Subtle pulsing of a cosmic trail ring.</summary>
public class RingPulse : MonoBehaviour {
    void Update() {
        // ±3% horizontal pulse only; Y stays at 1.
        float p = 1f + Mathf.Sin(Time.time * 14f) * 0.03f;
        transform.localScale = new Vector3(p, 1f, p);
    }
}
}
