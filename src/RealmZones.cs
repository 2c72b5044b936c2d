/*
 * Manages two kinds of realm effects on the arena: floor zones and a sky overlay. RealmZones keeps
 * a static list of zones. Add appends a zone and makes sure a ZoneRunner exists under the arena
 * root. The runner's Update pulses and retires expired zones wherever it runs. Its FixedUpdate
 * acts only on the server: every 0.5 s it slows and damages living player bodies standing in zones
 * that are not harmless. RealmSky is a single instance that Show creates. LateUpdate moves Cover
 * toward target, and ApplyCover writes the dome alpha, the screen tint, the suns and the ambient
 * lighting; RestoreSun puts the suns back once Cover and target reach zero, or at once on an
 * instant Hide or on destroy.
 */
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    /// <summary>Phase-scoped zones on the arena floor: <c>Add</c> spawns a colored, breathing disk
    /// (smoke column + light) that lives until its duration ends — drawn on every client. Server-side
    /// zones deal <c>N%</c> max-HP/sec and/or slow anyone standing in them.</summary>
    public static class RealmZones
    {
        /// <summary>
        /// Shared by the static API and the runner; the runner removes expired entries, and its
        /// OnDestroy empties the list.
        /// </summary>
        private static readonly List<RealmZone> zones = new List<RealmZone>();
        /// <summary>
        /// Stays null until EnsureRunner finds an arena root, so zones added earlier sit in the
        /// list with no pulse, expiry or damage until a later Add succeeds.
        /// </summary>
        private static ZoneRunner runner;

        /// <param name="pos">XZ centre; snapped to the arena floor height.</param>
        /// <param name="pctPerSecond">0 without slow ⇒ harmless zone; &gt;0 ⇒ hurts anyone inside.</param>
        /// <param name="visual">Optional custom visual; default is a glowing disk.</param>
        public static RealmZone Add(Vector3 pos, float radius, float duration, Color c, float pctPerSecond = 0f, bool slow = false, int tag = 0, Func<GameObject> visual = null)
        {
            // Only the height comes from the arena centre, e.g. pos (10, 5, 3) with centre y 0
            // becomes (10, 0, 3).
            var floor = CocoaArena.Center;
            var z = new RealmZone
            {
                Pos = new Vector3(pos.x, floor.y, pos.z), Radius = radius, Ends = Time.time + duration,
                Color = c, PctPerSecond = pctPerSecond, Slow = slow, Tag = tag,
                Harmless = pctPerSecond <= 0f && !slow
            };
            // If the visual throws, the warning is logged and the zone is still added, so it keeps
            // resolving on the server with no Vis.
            try
            {
                z.Vis = visual != null ? visual() : DefaultVisual(z);
                if (z.Vis) z.Vis.transform.position = z.Pos;
            }
            catch (Exception e) { Log.Warning("Zone visual failed: " + e.Message); }
            zones.Add(z);
            EnsureRunner();
            return z;
        }

        /// <summary>
        /// Builds a translucent disc 0.12 up, a 0.4-high cylinder rim, a smoke column and a light,
        /// all scaled by radius; e.g. radius 4 gives a smoke value of 14 and a light range of 8.
        /// </summary>
        private static GameObject DefaultVisual(RealmZone z)
        {
            var go = new GameObject("RealmZone");
            new MeshBuilder()
                .Disc(Vector3.up * 0.12f, Quaternion.identity, z.Radius,
                      Fx.Glow(new Color(z.Color.r, z.Color.g, z.Color.b, 0.28f)))
                .Cylinder(Vector3.up * 0.1f, Quaternion.identity, z.Radius, z.Radius, 0.4f,
                      Fx.Glow(new Color(z.Color.r, z.Color.g, z.Color.b, 0.6f)))
                .Spawn("Disc", go.transform);
            Fx.NoShadows(go);
            // smoke column + light
            Vfx.Smoke(go.transform, Vector3.up * 1.2f, new Color(z.Color.r, z.Color.g, z.Color.b, 0.4f),
                8f + z.Radius * 1.5f, new Vector2(z.Radius * 0.35f, z.Radius * 0.6f),
                new Vector2(1.5f, 2.5f), z.Radius * 0.7f, 0.3f);
            Fx.Light(go.transform, Vector3.up * 2f, z.Color, z.Radius * 2f, 1.2f);
            return go;
        }

        /// <summary>True if XZ <paramref name="p"/> is within any zone (or a specific tag).</summary>
        public static bool Inside(Vector3 p, int tag = int.MinValue, float pad = 0f)
        {
            // Expired zones that the runner has not yet removed still count here. The int.MinValue
            // default means any tag.
            foreach (var z in zones)
                if (z.Contains(p, pad) && (tag == int.MinValue || z.Tag == tag)) return true;
            return false;
        }

        /// <summary>
        /// Filters on Alive, so expired zones still in the list are skipped.
        /// </summary>
        public static IEnumerable<RealmZone> All() { foreach (var z in zones) if (z.Alive) yield return z; }
        public static void Clear()
        {
            // Visuals are destroyed at once, with no fade.
            foreach (var z in zones) if (z.Vis) UnityEngine.Object.Destroy(z.Vis);
            zones.Clear();
        }

        #region resolution (server)

        private sealed class ZoneRunner : MonoBehaviour
        {
            float tick;
            void Update()
            {
                // visuals: pulse + retire dead zones
                for (int i = zones.Count - 1; i >= 0; i--)
                {
                    // The loop walks backwards so RemoveAt(i) never shifts an entry that has not
                    // been visited yet.
                    var z = zones[i];
                    if (!z.Alive)
                    {
                        if (z.Vis)
                        {
                            // The fade gets 0.6 s, and destruction waits 0.8 s so the fade can
                            // finish first.
                            z.Vis.AddComponent<FadeAway>().duration = 0.6f;
                            UnityEngine.Object.Destroy(z.Vis, 0.8f);
                        }
                        zones.RemoveAt(i); continue;
                    }
                    // Scale breathes by ±2% at 3 rad/s; adding i offsets the phase so neighbouring
                    // zones do not pulse in step.
                    if (z.Vis) z.Vis.transform.localScale = Vector3.one *
                        (1f + Mathf.Sin(Time.time * 3f + i) * 0.02f);
                }
            }

            void FixedUpdate()
            {
                // Clients only show visuals; damage and slow are applied by the server alone.
                if (!NetworkServer.active || zones.Count == 0) return;
                tick -= Time.fixedDeltaTime;
                if (tick > 0f) return;
                // Resets the countdown, so resolution runs at most every 0.5 s rather than every
                // physics step.
                tick = 0.5f; // resolution interval
                var phase = CocoaPhaseController.Active;
                foreach (var member in TeamComponent.GetTeamMembers(TeamIndex.Player))
                {
                    var body = member ? member.body : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    // Overlapping zones do not stack. The highest rate wins and slow applies if
                    // any zone slows; e.g. zones at 2% and 5% give 5%.
                    float pct = 0f; bool slow = false;
                    // The pad of half the body radius lets a body count as inside when its feet
                    // are just past the edge.
                    foreach (var z in zones)
                        if (!z.Harmless && z.Contains(body.footPosition, body.radius * 0.5f))
                        { pct = Mathf.Max(pct, z.PctPerSecond); slow |= z.Slow; }
                    // 0.7 s is longer than the 0.5 s interval, so a body that stays inside keeps
                    // the slow without gaps.
                    if (slow) body.AddTimedBuff(RoR2.RoR2Content.Buffs.Slow50, 0.7f);
                    if (pct <= 0f) continue;
                    // Scales the per-second rate to one 0.5 s tick; e.g. 1000 full combined health
                    // at 4%/s gives 20 per tick. A proc coefficient of 0 keeps items from
                    // triggering, and BypassArmor leaves armor out.
                    body.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = phase ? phase.gameObject : null,
                        inflictor = phase ? phase.gameObject : null,
                        position = body.corePosition,
                        crit = false, procCoefficient = 0f,
                        damage = body.healthComponent.fullCombinedHealth * pct / 100f * 0.5f, // tick = 0.5s
                        damageColorIndex = DamageColorIndex.Poison,
                        damageType = DamageType.BypassArmor | DamageType.ClayGoo
                    });
                }
            }

            /// <summary>
            /// Only the registered runner clears state, so a stray duplicate being destroyed cannot
            /// wipe another runner's zones.
            /// </summary>
            void OnDestroy() { if (runner == this) { runner = null; zones.Clear(); } }
        }

        /// <summary>Server, at a realm's end: every zone ends now, so none hurts or slows any more;
        /// the runner fades out and removes their visuals on its next update.</summary>
        internal static void ClearServer() { foreach (var z in zones) z.Ends = Mathf.Min(z.Ends, Time.time); }

        /// <summary>
        /// A runner is made only when none exists and an arena root is present. Parenting it to the
        /// root means it is destroyed along with the arena.
        /// </summary>
        private static void EnsureRunner()
        {
            if (runner || !CocoaArena.Root) return;
            var go = new GameObject("RealmZones");
            go.transform.SetParent(CocoaArena.Root, false);
            runner = go.AddComponent<ZoneRunner>();
        }

        #endregion
    }

    /// <summary>Per-realm atmosphere: a giant sky-dome gradient, realm-built sky decor and a
    /// full-screen tint overlay, faded by cover. The scene's directional lights, ambient probe
    /// and ambient colors are tinted toward the palette and the suns are restored afterwards.</summary>
    public class RealmSky : MonoBehaviour
    {
        /// <summary>
        /// The single sky instance; Show creates it on first use and OnDestroy resets it.
        /// </summary>
        private static RealmSky inst;
        private Transform dome, decor;
        private Material domeMat;
        private RealmPalette pal;
        /// <summary>
        /// Original intensity and color of each captured directional light; ApplyCover scales from
        /// these, and RestoreSun writes them back.
        /// </summary>
        private readonly List<(Light l, float baseI, Color baseC)> suns = new List<(Light l, float baseI, Color baseC)>();

        /// <summary>Realm strength 0..1; drives all atmosphere writes.</summary>
        public static float Cover { get; private set; }
        /// <summary>
        /// Cover moves toward this at 1/1.5 per second, so a full fade takes 1.5 s.
        /// </summary>
        private float target;
        /// <summary>
        /// Dome and decor radius; Build recomputes it from the camera's far clip.
        /// </summary>
        private float R = 600f;

        // full-screen tint
        private UnityEngine.UI.Image tint;
        private GameObject tintCanvas;

        public static void Show(Realm realm)
        {
            if (!CocoaArena.Root || realm == null) return;
            if (!inst)
            {
                var go = new GameObject("RealmSky");
                go.transform.SetParent(CocoaArena.Root, false);
                inst = go.AddComponent<RealmSky>();
                inst.Build();
            }
            // Runs on every Show, so an existing sky is reused and switched to the new realm.
            inst.Apply(realm);
        }

        public static void Hide(bool instant = false)
        {
            // Without an instance only Cover is reset, so readers of Cover still see 0.
            if (!inst) { Cover = 0f; return; }
            inst.target = 0f;
            // An instant Hide writes cover 0 and restores the suns now instead of fading out over
            // LateUpdate.
            if (instant) { Cover = 0f; inst.ApplyCover(); inst.RestoreSun(); }
        }

        private void Build()
        {
            var cam = CocoaCosmos.ViewCamera();
            float far = cam ? cam.farClipPlane : 1000f;
            // Keeps the dome inside the far clip; e.g. far 1000 gives R 780, clamped to the range
            // 300 to 880.
            R = Mathf.Clamp(far * 0.78f, 300f, 880f);

            // dome: inside-out sphere; alpha = cover (0 real sky → 1 realm)
            domeMat = Vfx.NewMat(Color.white, Fx.Gradient(Color.black, Color.black, Color.black, 128), 2602);
            // The black gradient is only a placeholder texture, which Apply replaces with the
            // palette's sky gradient.
            dome = new MeshBuilder()
                .Ellipsoid(Vector3.zero, Vector3.one, Quaternion.identity, domeMat, 24, 32)
                .Spawn("RealmDome", transform).transform;
            Fx.NoShadows(dome.gameObject);

            decor = new GameObject("RealmSkyDecor").transform;
            decor.SetParent(transform, false);
            tintCanvas = new GameObject("RealmTint");
            tintCanvas.transform.SetParent(transform, false);
            var canvas = tintCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 90;
            var imgGo = new GameObject("Tint");
            imgGo.transform.SetParent(tintCanvas.transform, false);
            tint = imgGo.AddComponent<UnityEngine.UI.Image>();
            // The overlay does not block raycasts, so it never catches UI clicks.
            tint.raycastTarget = false;
            tint.color = Color.clear;
            var rt = tint.rectTransform;
            // Stretches the image over the whole canvas, covering the full screen.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        private void Apply(Realm realm)
        {
            pal = realm.Palette;
            domeMat.mainTexture = Fx.Gradient(pal.SkyTop, pal.SkyHorizon, pal.SkyBottom, 128);
            // decor
            for (int i = decor.childCount - 1; i >= 0; i--) Destroy(decor.GetChild(i).gameObject);
            // A decor exception is logged, and Apply still captures the suns and sets cover.
            try { realm.BuildSkyDecor(decor, R); }
            catch (Exception e) { Log.Warning("Realm sky decor failed: " + e.Message); }
            Fx.NoShadows(decor.gameObject);
            // Suns are captured only while the list is empty, so a second realm does not store
            // already-tinted values as the baseline. Lights under a CharacterBody are skipped.
            if (suns.Count == 0)  foreach (var l in FindObjectsOfType<Light>())
                    if (l && l.type == LightType.Directional && !l.GetComponentInParent<CharacterBody>())
                        suns.Add((l, l.intensity, l.color));

            // Cover jumps straight to 1, so the sky appears at once; only hiding fades.
            target = 1f; Cover = 1f; ApplyCover();
        }

        private void LateUpdate()
        {
            Cover = Mathf.MoveTowards(Cover, target, Time.deltaTime / 1.5f);
            ApplyCover();
            var cam = CocoaCosmos.ViewCamera();
            if (cam)
            {
                var pos = cam.transform.position;
                // The dome follows the camera at 0.97R, e.g. 756.6 for R 780, so it stays inside
                // the view distance.
                if (dome) { dome.position = pos; dome.localScale = Vector3.one * R * 0.97f; }
                if (decor) decor.position = pos;
            }
            // Once fully faded the suns are restored and the list cleared, so this runs only once
            // per hide.
            if (Cover <= 0f && target <= 0f && suns.Count > 0) RestoreSun();
        }

        private void ApplyCover()
        {
            float c = Cover;
            if (domeMat) Vfx.SetTint(domeMat, new Color(1, 1, 1, c));
            // Decor is switched off below 0.02 cover instead of being drawn nearly invisible.
            if (decor) decor.gameObject.SetActive(c > 0.02f);
            if (tint) tint.color = new Color(pal.Tint.r, pal.Tint.g, pal.Tint.b, pal.Tint.a * c);

            // the realm tints the real sun/ambient, re-asserted every frame
            if (c <= 0f) return;
            // Intensity blends from the base toward base × pal.Sun; e.g. Sun 0.5 at cover 0.5
            // gives 0.75 × base.
            foreach (var (l, baseI, baseC) in suns)
                if (l) { l.intensity = baseI * Mathf.Lerp(1f, pal.Sun, c); l.color = Color.Lerp(baseC, baseC * pal.SunTint, c); }
            if (LightingSnapshot.Has)
            {
                var baseP = LightingSnapshot.Probe;
                var p = baseP;
                // At cover 0 the snapshot probe is scaled per channel by 0.72, 0.78 and 1. At
                // cover 1 it is scaled by the palette ambient.
                var skyMixBase = new Vector3(0.72f, 0.78f, 1f);
                for (int ch = 0; ch < 3; ch++)
                {
                    float k = Mathf.Lerp(skyMixBase[ch], pal.Ambient[ch], c);
                    // Scales all nine spherical-harmonic coefficients of each color channel.
                    for (int i = 0; i < 9; i++) p[ch, i] = baseP[ch, i] * k;
                }
                RenderSettings.ambientProbe = p;
            }
            // Flat ambient blends from a fixed blue-grey toward 55% of the palette ambient. The
            // equator and ground take 80% and 50% of it.
            var amb = Color.Lerp(new Color(0.32f, 0.36f, 0.48f), pal.Ambient * 0.55f, c);
            RenderSettings.ambientLight = amb;
            RenderSettings.ambientSkyColor = amb;
            RenderSettings.ambientEquatorColor = amb * 0.8f;
            RenderSettings.ambientGroundColor = amb * 0.5f;
        }

        /// <summary>Restores the captured suns' original intensity and color.</summary>
        private void RestoreSun()
        {
            foreach (var (l, baseI, baseC) in suns)
                if (l) { l.intensity = baseI; l.color = baseC; }
            // Clearing the list lets the next Apply capture fresh baselines.
            suns.Clear();
        }

        /// <summary>
        /// Suns are restored even when this is not the registered instance. Only the registered one
        /// resets inst and Cover.
        /// </summary>
        private void OnDestroy() { RestoreSun(); if (inst == this) { inst = null; Cover = 0f; } }
    }
}
