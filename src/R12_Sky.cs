using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using EntityStates;
using HG;
using RoR2;

namespace CocoaBoss {

// ========================= R12: Skyrrim =====================================
//
// Run to the Word Wall north of the arena and shout JOOR ZAH FRUL - DRAGONREND
// - to make Cocoaahkiin crash down. He flies on his own every so often, and
// then barely takes damage.
public class R12_Sky : Realm {
    public override string Title      => "The Elder Bones: Skyrrim";
    public override string Inspiration => "Skyrim";
    public override string BossName   => "Cocoaahkiin, the World-Fetcher";
    public override string Intro      => "When he takes flight he barely takes damage. Run to the Word Wall (north) and Interact three times to shout DRAGONREND and bring him crashing down!";
    public override Color Theme       => Ice;
    public override RealmPalette Palette => RealmPalette.Make(new Color(0.33f, 0.40f, 0.52f), new Color(0.76f, 0.81f, 0.88f), new Color(0.62f, 0.67f, 0.74f),
        new Color(0.92f,0.97f,1.10f), 0.75f, new Color(0.85f, 0.92f, 1.0f), new Color(0.7f, 0.8f, 1.0f, 0.04f), new Color(0.88f, 0.9f, 0.95f));

    static readonly Color Ice  = new Color(0.6f, 0.8f, 1.0f);
    static readonly Color Snow = new Color(0.93f, 0.95f, 1.0f);
    static readonly Color Rock = new Color(0.42f, 0.43f, 0.46f);
    static readonly Color Pine = new Color(0.12f, 0.24f, 0.18f);
    static readonly Color Fire = new Color(1.0f, 0.5f, 0.15f);
    static readonly Color Rune = new Color(0.55f, 0.85f, 1.0f);

    // Synced
    const int F_Words = 0, F_FlyLeft = 1, F_NextFlight = 2;
    const int I_Rends = 0, I_Landings = 1;
    const int StepGround = 0, StepFlying = 1;
    const int EvWord = 1, EvDragonrend = 2, EvRoar = 3;
    const int SlotWall = 0;

    // Attack kinds
    const int C_Breath = 0, C_Roar = 1, C_Tail = 2, C_Flight = 3;

    const float FlightEvery = 35f;       // seconds of ground-bound boss before the next flight
    const float WordGap = 0.8f;          // spacing between the three words
    const float FlyHeight = 24f;

    bool flying;
    bool landPending;
    float flightStart;
    float nextFlight;
    float nextWord;
    float nextSync;
    int words;
    Transform wingL, wingR;

    static Vector3 WallCenter => Polar(90f, 86f);
    static Vector3 WallPropPos => Polar(90f, 76f);

    public override void BuildSet(Transform root, System.Random rng) {
        float Rand() => (float)rng.NextDouble();
        var rock = Fx.Mat(Rock, 0.2f, 0f);
        var snow = Fx.Mat(Snow, 0.4f, 0.08f);

        // Frozen lake patches.
        var ice = Fx.Mat(new Color(0.7f, 0.85f, 1f), 0.95f, 0.15f);
        for (int i = 0; i < 7; i++)
            Fx.Egg(root, Polar(Rand() * 360f, 20f + Rand() * 70f, 0.03f),
                new Vector3(5f + Rand() * 6f, 0.06f, 3f + Rand() * 4f),
                ice, Quaternion.Euler(0, Rand() * 180f, 0), 8, 12);

        // Pines - trunks and tiered snow in one mesh.
        var trunk = Fx.Mat(new Color(0.30f, 0.20f, 0.14f), 0.1f, 0f);
        var green = Fx.Mat(Pine, 0.15f, 0f);
        var pb = new MeshBuilder();
        for (int i = 0; i < 34; i++) {
            // The first 24 trees form an outer ring at 15-degree steps and a radius of 104-114.
            // The remaining 10 are scattered inside, at a radius of 70-90.
            float ang = i < 24 ? i * 15f + Rand() * 8f : Rand() * 360f;
            // This keeps the arc around 90 degrees (north) free of trees, so the Word Wall stones
            // at 70-110 degrees stay visible and reachable.
            if (ang > 62f && ang < 118f) continue;
            float rad = i < 24 ? 104f + Rand() * 10f : 70f + Rand() * 20f, sc = 0.8f + Rand() * 0.6f;
            var p = Polar(ang, rad);
            pb.Cylinder(p, Quaternion.identity, 0.7f * sc, 0.5f * sc, 3f * sc, trunk, 6, true);
            for (int k = 0; k < 3; k++) {
                float cy = (2.5f + k * 3.2f) * sc, span = (5f - k * 1.3f) * sc;
                pb.Cylinder(p + Vector3.up * cy, Quaternion.identity, span, 0.2f, 4.6f * sc, green, 8, true);
                pb.Cylinder(p + Vector3.up * (cy + 2.2f * sc), Quaternion.identity, span * 0.55f, 0.1f, 2.6f * sc, snow, 8, true);
            }
        }
        Fx.NoShadows(pb.Spawn("Pines", root));

        // Standing stones.
        for (int i = 0; i < 12; i++) {
            float a = i * 30f + Rand() * 15f;
            // Standing stones skip the same northern gap, keeping the approach to the wall clear.
            if (a > 66f && a < 114f) continue;
            var p = Polar(a, 64f + Rand() * 36f);
            var size = new Vector3(4f + Rand() * 5f, 2.5f + Rand() * 4f, 4f + Rand() * 4f);
            var stone = Fx.Egg(root, p, size, rock, Quaternion.Euler(0, Rand() * 360f, 0), 7, 10, 0.25f, i);
            Fx.Egg(stone.transform, new Vector3(0, size.y * 0.75f, 0), new Vector3(size.x * 0.8f, size.y * 0.3f, size.z * 0.8f),
                snow, null, 6, 10, 0.2f, i + 50);
            if (i % 2 == 0) {
                // Even stones are colliders too - cover from the breath.
                stone.layer = LayerIndex.world.intVal;
                stone.AddComponent<BoxCollider>().size = size * 1.5f;
            }
        }

        var castleStone = Fx.Mat(new Color(0.5f, 0.5f, 0.52f), 0.15f, 0f);
        for (int i = 0; i < 7; i++) {
            float a = i * 51.42857f + 200f;
            // Towers are spaced at 360/7 degrees. Any tower within 30 degrees of north is dropped
            // so it does not overlap the wall.
            if (Mathf.DeltaAngle(a, 90f) is > -30f and < 30f) continue;
            var pos = Polar(a, 58f);
            var tower = Fx.Box(root, pos + Vector3.up * 4f, new Vector3(2.6f, 8f, 1.4f), castleStone, Quaternion.LookRotation(Center - pos), true);
            Fx.Box(tower.transform, new Vector3(0, 4.3f, 0), new Vector3(2.9f, 0.6f, 1.7f), snow, null, false);
            Fx.Box(tower.transform, new Vector3(0, 0.5f, -0.72f), new Vector3(1.2f, 4f, .08f), rock, null, false);
            Fx.Box(tower.transform, new Vector3(0, 1.6f, -0.72f), new Vector3(2f, 0.25f, .08f), rock, null, false);
        }

        var wall = new GameObject("WordWall").transform;
        wall.SetParent(root, false);
        var carve = Fx.Mat(Rune, 0.6f, 2f);
        for (int i = 0; i < 9; i++) {
            var p = Polar(70f + i * 5f, 88f);
            // End stones are 3 lower and every third stone, starting from the second, is 2.5
            // higher, which gives the wall a ragged top.
            float h = 9f + (i == 0 || i == 8 ? -3f : i % 3 == 1 ? 2.5f : 0f) + Rand() * 1.5f;
            var s = Fx.Box(wall, p + Vector3.up * h * 0.5f, new Vector3(8.2f, h, 2.4f), rock, Quaternion.LookRotation(Center - p), true);
            Fx.Box(s.transform, new Vector3(0, h * 0.5f + 0.25f, 0), new Vector3(8.4f, 0.5f, 2.6f), snow, null, false);
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    if (Rand() < 0.75f)
                        Fx.Box(s.transform, new Vector3(-3f + c * 2f, h * 0.5f - 2f - r * 1.8f, 1.25f),
                            new Vector3(0.18f + Rand() * 0.3f, 1f, 0.06f), carve, Quaternion.Euler(0, 0, Rand() * 60f - 30f), false);
        }
        Fx.Box(wall, WallCenter + Vector3.up * 0.4f, new Vector3(30f, 0.8f, 8f), rock, Quaternion.LookRotation(Center - WallCenter), true);
        Fx.Light(wall, WallCenter + Vector3.up * 5f + (Center - WallCenter).normalized * 4f, Rune, 30f, 1f).name = "Glow";
        var wind = Vfx.Smoke(wall, WallCenter + Vector3.up * 4f + (Center - WallCenter).normalized * 3f,
            new Color(0.7f, 0.9f, 1f, 0.8f), 30, new Vector2(0.2f, 0.5f), new Vector2(1f, 2f), 10, 2f, true);
        wind.name = "Wind";
        // The wind starts hidden. UpdateSet turns it on only while he is airborne.
        wind.gameObject.SetActive(false);

        // Drifting snow overhead.
        for (int i = 0; i < 3; i++) {
            var main = Vfx.Smoke(root, Polar(i * 120f, 50f, 34f), new Color(1, 1, 1, 0.9f), 45, new Vector2(0.15f, 0.35f),
                new Vector2(6f, 9f), 70f, 0.4f, true).main;
            main.gravityModifier = 0.04f;   // gentle
        }
    }

    public override void UpdateSet(Transform root, float t) {
        var net = GauntletNet.Instance;
        // Reads the synced step instead of the server-only flag, so every client lights the wall
        // and the wind in step with the host.
        bool airborne = net && net.realm == Index && net.step == StepFlying;
        var glow = root.Find("WordWall/Glow")?.GetComponent<Light>();
        if (glow) glow.intensity = airborne ? 5f + Mathf.Sin(t * 6f) * 2f : 1f;   // the wall wakes when he flies
        var wind = root.Find("WordWall/Wind");
        if (wind && wind.gameObject.activeSelf != airborne) wind.gameObject.SetActive(airborne);
    }

    // =========================== sky ===============================

    public override void BuildSkyDecor(Transform decor, float R) {
        // Northern lights.
        var aurora = new[] {
            new Color(0.30f, 1.0f, 0.60f, 0.22f), new Color(0.65f, 0.40f, 1.0f, 0.18f), new Color(0.35f, 0.95f, 0.8f, 0.16f) };
        for (int b = 0; b < 3; b++) {
            var top = new List<Vector3>(); var bot = new List<Vector3>();
            for (int i = 0; i <= 24; i++) {
                float a = -70f + i * 140f / 24f + b * 25f;
                Vector3 v = Quaternion.Euler(-(22f + b * 6f + Mathf.Sin(i * 0.7f + b) * 4f), a, 0f) * Vector3.forward * R * 0.7f
                    + Vector3.right * Mathf.Sin(i * 0.9f + b * 2f) * R * 0.02f;
                top.Add(v); bot.Add(v + Vector3.up * R * (0.10f + 0.03f * Mathf.Sin(i * 1.3f)));
            }
            new MeshBuilder().Strip(top, bot, Fx.Glow(aurora[b]), true).Spawn("Aurora", decor);
        }

        // Jagged ridges on the horizon, each peak with its own height and width.
        {
            var light = Fx.Mat(new Color(0.45f, 0.5f, 0.6f), 0.1f, 0.25f);
            var snow  = Fx.Mat(Snow, 0.3f, 0.35f);
            // A fixed seed keeps the horizon ridges the same on every run and on every client.
            var noise = new System.Random(12);
            int peaks = 16;
            for (int i = 0; i < peaks; i++) {
                float ang = i * (360f / peaks) + (float)noise.NextDouble() * 10f;
                Vector3 along = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                float h = R * (0.14f + (float)noise.NextDouble() * 0.12f);
                float r = h * (0.9f + (float)noise.NextDouble() * 0.5f);
                Vector3 basePos = along * R * 0.74f + Vector3.down * R * 0.08f;
                Fx.Cyl(decor, basePos, r, 0f, h, light, 7, Quaternion.Euler(0, ang, 0), false, true);
                Fx.Cyl(decor, basePos + Vector3.up * h * 0.62f, r * 0.38f * 1.02f, 0f, h * 0.38f * 1.01f, snow, 7,
                    Quaternion.Euler(0, ang, 0), false, true);
            }
        }
    }

    public override Material CocoaMaterial(Material m, MatInfo info) {
        if (info.Eye)
            return Fx.Mat(info.Glint ? new Color(1f, 0.9f, 0.6f) : new Color(1f, 0.55f, 0.1f), 0.95f, Fire, info.Glint ? 5f : 4f);
        if (info.Mouth) return Fx.Mat(new Color(0.5f, 0.15f, 0.08f), 0.5f, 0f);
        if (info.Dark)  return Fx.Mat(new Color(0.06f, 0.05f, 0.05f), 0.6f, 0f);
        return Fx.Tex("SkyScales", Fx.Pixels(new Color(0.3f, 0.27f, 0.24f), new Color(0.2f, 0.19f, 0.18f), 24, 1212),
            Color.white, 0.45f, 0f);
    }

    public override void BuildCocoaExtras(Transform extras, CocoaParts parts) {
        var bone = Fx.Mat(new Color(0.62f, 0.58f, 0.5f), 0.3f, 0f);

        // Curved horns.
        var horns = new GameObject("Horns");
        var hb = new MeshBuilder();
        foreach (float side in new[] { -1f, 1f }) {
            var h0 = new Vector3(1.6f * side, 2f, -0.2f);
            var h1 = h0 + new Vector3(0.8f * side, 1.4f, -1.6f);
            var h2 = h1 + new Vector3(0.4f * side, 0.4f, -2.2f);
            var h3 = h2 + new Vector3(0f, -0.6f, -1.4f);
            hb.Limb(h0, h1, 0.6f, 0.45f, bone, 8).Limb(h1, h2, 0.45f, 0.28f, bone, 8).Limb(h2, h3, 0.28f, 0.05f, bone, 8);
        }
        hb.Spawn("Horns", horns.transform);
        OnPart(parts.Head, horns, parts.HeadCenter);

        // Wings - finger bones with a leather membrane between them.
        wingL = OnPart(parts.Torso, Wing(-1f), parts.BodyCenter + new Vector3(-2.6f, 2.4f, 1.6f)).transform;
        wingR = OnPart(parts.Torso, Wing(1f), parts.BodyCenter + new Vector3(2.6f, 2.4f, 1.6f)).transform;

        // Spine ridge.
        var ridge = new GameObject("Ridge");
        var spikeMat = Fx.Mat(new Color(0.15f, 0.13f, 0.12f), 0.4f, 0f);
        for (int i = 0; i < 8; i++)
            Fx.Cyl(ridge.transform, new Vector3(0, 0, 4f - i * 1.15f), 0.55f - i * 0.03f, 0f, 1.8f - i * 0.1f, spikeMat, 5,
                Quaternion.Euler(-30, 0, 0), false, true);
        OnPart(parts.Torso, ridge, parts.BodyCenter + new Vector3(0, 2.9f, 0));

        // Fire tucked in the chest.
        Fx.Light(extras, new Vector3(0f, 7.5f, 6f), Fire, 16f, 1.5f);
    }

    static GameObject Wing(float side) {
        Vector3 S(float x, float y, float z) => new Vector3(x * side, y, z);
        var wing = new GameObject(side < 0 ? "WingL" : "WingR");
        var bone = Fx.Mat(new Color(0.22f, 0.20f, 0.18f), 0.3f, 0f);
        var leather = Fx.Mat(new Color(0.35f, 0.24f, 0.2f), 0.2f, 0f);
        var root = Vector3.zero;
        var elbow = S(4.5f, 2.0f, -0.5f);
        var tips = new[] { S(10f, 3f, -1.5f), S(9.5f, 0.8f, -4.5f), S(7f, -0.5f, -6.5f) };
        var mb = new MeshBuilder();
        mb.Limb(root, elbow, 0.35f, 0.25f, bone, 6);
        foreach (var t in tips) mb.Limb(elbow, t, 0.18f, 0.05f, bone, 5);
        var thumb = S(2f, -0.4f, -5f);
        var loop = new List<Vector3> { root, elbow, tips[0], tips[1], tips[2], thumb };
        mb.Fan(loop, Vector3.up, leather).Fan(loop, Vector3.down, leather);
        mb.Spawn("Wing", wing.transform);
        return wing;
    }

    public override void UpdateCocoaExtras(Transform extras, float t) {
        var net = GauntletNet.Instance;
        bool flying = net && net.realm == Index && net.step == StepFlying;
        // In flight the wings beat plus or minus 38 degrees. On the ground they stay folded,
        // around -18 degrees, with a slow sway of plus or minus 8.
        float flap = flying ? Mathf.Sin(t * 7f) * 38f : Mathf.Sin(t * 1.4f) * 8f - 18f;
        if (wingL) wingL.localRotation = Quaternion.Euler(0, 10f, flap);
        if (wingR) wingR.localRotation = Quaternion.Euler(0, -10f, -flap);
    }

    // ============================ props ============================
      // Word order comes from the net.
    public override string PropContext(int slot, int state) {
        var net = GauntletNet.Instance;
        // The synced count can reach 3 after a rend, so it is clamped to 2 to stay inside Words.
        int idx = net ? Mathf.Clamp(Mathf.RoundToInt(net.f[F_Words]), 0, 2) : 0;
        return "Learn: Dragonrend - shout \"" + Words[idx] + "\"";
    }
    public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who) {
        return net && net.step == StepFlying;   // the wall wakes when he takes off
    }
    public override float PropRadius(int slot) => 5f;

    public override void BuildProp(Transform visual, int slot, int state) {
        Fx.Cyl(visual, Vector3.zero, 2f, 1.8f, 1f, Fx.Mat(Rock, 0.2f), 8);
        var glyph = new GameObject("Glyph").transform;
        glyph.SetParent(visual, false); glyph.localPosition = new Vector3(0, 3, 0);
        var gmat = Fx.Glow(new Color(0.6f, 0.9f, 1f, 0.9f));
        Fx.Box(glyph, Vector3.zero, new Vector3(0.2f, 2.2f, 0.2f), gmat);                       // dragon rune
        Fx.Box(glyph, new Vector3(0.45f, 0.5f, 0), new Vector3(0.2f, 1.2f, 0.2f), gmat, Quaternion.Euler(0, 0, 40));
        Fx.Box(glyph, new Vector3(-0.45f, -0.4f, 0), new Vector3(0.2f, 1.2f, 0.2f), gmat, Quaternion.Euler(0, 0, 40));
        glyph.gameObject.AddComponent<Spin>().speed = 40f;
        glyph.gameObject.AddComponent<Bob>().amplitude = 0.2f;
        Fx.Text(visual, new Vector3(0, 5.4f, 0), "WORD WALL", new Color(0.75f, 0.9f, 1f), 0.8f);
        Fx.Light(visual, new Vector3(0, 3, 0), Rune, 12f, 2.5f);
    }

    static readonly string[] Words = { "JOOR", "ZAH", "FRUL" };

    public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me) {
        // Clamped to 0..3 because the value is a synced float and may round outside that range.
        int words = Mathf.Clamp(Mathf.RoundToInt(net.f[F_Words]), 0, 3);
        string w = "";
        for (int i = 0; i < 3; i++) w += (i < words ? "<color=#9FE0FF><b>" + Words[i] + "</b></color>" : "<color=#607080>" + Words[i] + "</color>") + (i < 2 ? " " : "");
        if (net.step == StepFlying) {
            hud.Line("<color=#FFB060><b>COCOAAHKIIN IS AIRBORNE</b></color> (" + Mathf.CeilToInt(net.f[F_FlyLeft])
                + "s) - he barely feels your hits. <color=#9FE0FF>Shout at the Word Wall (north)!</color>");
            hud.Bar(0, "Dragonrend:  " + w, words / 3f, Ice);
        } else {
            hud.Line("Grounded  ·  next flight in ~" + Mathf.CeilToInt(net.f[F_NextFlight])
                + "s  ·  Dragonrends: " + net.i[I_Rends]);
            hud.Bar(0, "Dragonrend (the Word Wall wakes when he flies)", 0f, Ice);
        }
    }

    public override void OnEvent(int kind, Vector3 pos, float a, int b) {
        switch (kind) {
            case EvWord:
                GauntletHud.Say(Words[Mathf.Clamp(b, 0, 2)] + "!", Ice, 1.4f);
                Vfx.Burst(pos + Vector3.up * 3f, Rune, Color.white, 50, new Vector2(6f, 16f), new Vector2(0.3f, 0.9f), new Vector2(0.5f, 1f));
                CosmicFx.Shockwave(pos + Vector3.up * 2f, Rune, 14f, 0.5f);
                break;
            case EvDragonrend:
                GauntletHud.Say("JOOR ZAH FRUL!", new Color(0.7f, 0.9f, 1f), 3f);
                CosmicFx.Shockwave(pos, Rune, 60f, 1.0f);
                for (int i = 0; i < 4; i++)
                    Vfx.Burst(pos + Vector3.up * (i * 4), Snow, Rune, 120, new Vector2(8f, 30f), new Vector2(0.5f, 2f), new Vector2(1f, 2.2f));
                Util.PlaySound("Play_moonBrother_phase4_transition", CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
                break;
            case EvRoar:
                GauntletHud.Say("Cocoaahkiin lands... and roars.", Fire, 2.2f);
                CosmicFx.Shockwave(pos, Fire, 30f, 0.8f);
                CocoaAudio.Bark(pos, 1f, -1, 0.6f, true);
                break;
        }
    }

    static Vector3 AimDir(Vector3 from, Vector3 to, Vector3 fallback) {
        var d = to - from; d.y = 0;
        // The aim is flattened to the ground plane. If the target is within 1 unit horizontally,
        // the fallback direction is used, which avoids normalizing a near-zero vector.
        return (d.sqrMagnitude > 1 ? d : fallback).normalized;
    }

    // ========================= server state =========================

    static float FlightLength => LandStart + LandTime + 0.4f;

    // Flight timeline: takeoff, four strafing passes, then the landing.
    const float TakeoffEnd = 2f, PassTime = 2.4f, TurnTime = 0.5f, LandTime = 1.4f;
    const int Passes = 4;
    /// <summary>
    /// Each pass starts 2.9 s after the previous one: 2.0, 4.9, 7.8 and 10.7 s.
    /// </summary>
    static float PassStart(int k) => TakeoffEnd + k * (PassTime + TurnTime);
    /// <summary>
    /// LandStart = 10.7 + 2.4 + 0.2 = 13.3 s, so the descent runs from 13.3 to 14.7 s.
    /// </summary>
    static float LandStart => PassStart(3) + PassTime + 0.2f;

    public override void ServerStart(RealmContext ctx) {
        flying = false;
        landPending = false;
        words = 0;
        nextWord = 0f;
        nextSync = 0f;
        // The first flight comes after 24 s instead of the usual 35.
        nextFlight = ctx.Time + 24f;   // grounded for a bit at the start
        ctx.SpawnProp(SlotWall, WallPropPos, 0, 180f);
        if (ctx.Net) { ctx.Net.step = StepGround; ctx.Net.Dirty(); }
    }

    // Called by the attack once it's actually airborne (server-side Enter).
    void FlightBegan() {
        flying = true;
        words = 0;
        flightStart = Time.time;
        var net = GauntletNet.Instance;
        if (net && net.realm == Index) {
            net.step = StepFlying;
            net.f[F_Words] = 0f;
            net.Dirty();
        }
    }

    /// <summary>
    /// The guard makes this run once per flight. Dragonrend calls it first with false, so the
    /// Flight attack's later Exit finds flying already false and cannot queue a landing roar as
    /// well.
    /// </summary>
    void FlightEnded(bool landed) {
        if (!flying) return;
        flying = false;
        // Only a natural landing queues the roar and heal. Being shouted down goes through
        // Dragonrend instead.
        if (landed) landPending = true;
        var net = GauntletNet.Instance;
        if (net && net.realm == Index) { net.step = StepGround; net.Dirty(); }
    }

    public override void ServerUpdate(RealmContext ctx, float dt) {
        var net = ctx.Net;
        if (!net) return;

        // The landing is handled here, not inside FlightEnded, because FlightEnded runs from the
        // attack's Exit. Deferring it to the next update lets the heal, roar and timer reset run
        // with a RealmContext.
        if (landPending) {
            landPending = false;
            // This overrides the longer timer set by PickAttack. The next flight is counted from
            // the moment he touches down.
            nextFlight = ctx.Time + FlightEvery;
            net.i[I_Landings]++;
            ctx.HealBoss(0.04f);   // nobody shouted him down, so he recovers a little
            ctx.Event(EvRoar, ctx.BossFoot);
            ctx.Say("<color=#FFB060>Cocoaahkiin lands and ROARS.</color> <style=cIsHealth>Nobody shouted him down - he recovers a little.</style>");
            net.Dirty();
        }
        // The countdowns are pushed to clients at most every 0.2 s, not every frame, to limit
        // network dirtying.
        if (ctx.Time >= nextSync) {
            nextSync = ctx.Time + 0.2f;
            // Both values come from Time.time, matching the clock FlightBegan stamps. The result
            // is clamped so the HUD never shows a negative number of seconds.
            net.f[F_FlyLeft] = flying ? Mathf.Max(0f, FlightLength - (Time.time - flightStart)) : 0f;
            net.f[F_NextFlight] = Mathf.Max(0f, nextFlight - ctx.Time);
            net.f[F_Words] = words;
            net.Dirty();
        }
    }

    public override void OnIncomingDamage(RealmContext ctx, DamageInfo di) {
        // While flying he takes only 35% of incoming damage.
        if (flying && di != null) di.damage *= 0.35f;   // safest he ever is
    }

    // Shouting
    public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who) {
        // Shouts only count against the wall slot while airborne. WordGap spaces the words out, so
        // one rapid burst of interacts cannot speak all three at once.
        if (!prop || !ctx.Net || prop.slot != SlotWall || !flying || ctx.Time < nextWord) return;
        nextWord = ctx.Time + WordGap;
        string who2 = who ? who.GetUserName() : "Someone";
        // The event carries the index of the word being spoken, so words is incremented only after
        // the event and the chat line. While the boss is flying, words stays in 0..2, because
        // reaching 3 triggers Dragonrend, which resets it to 0 and grounds him.
        ctx.Event(EvWord, WallPropPos, 0f, words);
        ctx.Say("<color=#9FE0FF>" + who2 + " shouts: <b>" + Words[words] + "!</b></color>");
        words++;
        ctx.Net.f[F_Words] = words;
        ctx.Net.Dirty();
        if (words >= 3) Dragonrend(ctx);
    }

    /// <summary>
    /// Order matters here. Ending the flight first drops the damage reduction and sets the step to
    /// ground before the stun, the expose and the 10% burst land.
    /// </summary>
    void Dragonrend(RealmContext ctx) {
        var net = ctx.Net;
        FlightEnded(false);
        words = 0;
        // The synced count is held at 3 rather than 0, so the HUD shows all three words lit after
        // a successful rend. The next flight's FlightBegan clears it.
        net.f[F_Words] = 3f;
        net.i[I_Rends]++;
        nextFlight = ctx.Time + FlightEvery;
        ctx.Stun(6f, CocoaAnimator.Pose.Dazed);
        ctx.Expose(6f, 4f);
        var pos = ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot;
        ctx.Event(EvDragonrend, new Vector3(pos.x, Center.y, pos.z));
        ctx.Damage(0.10f, "<color=#9FE0FF><size=120%>JOOR ZAH FRUL!</size></color> <style=cIsDamage>DRAGONREND tears Cocoaahkiin out of the sky!</style>");
        net.Dirty();
    }

    public override void ServerEnd(RealmContext ctx) {
        flying = false; landPending = false;
    }

    public override void AutoTest(RealmContext ctx, CharacterBody player, float t) {
        // Alternates on the total number of rends and landings, so automated runs exercise both
        // outcomes in turn.
        bool pick = ctx.Net && (ctx.Net.i[I_Rends] + ctx.Net.i[I_Landings]) % 2 == 0;
        if (flying) {
            // Every other flight: shout him down; otherwise let him land.
            if (pick) { nextWord = 0f; OnInteract(ctx, ctx.Prop(SlotWall), player); }
        } else if (ctx.Time > 4f) {
            // Pulls the next flight forward to now once the first 4 s have passed, so test runs do
            // not wait out the timer.
            nextFlight = Mathf.Min(nextFlight, ctx.Time);
        }
    }

    public override int AttackCount => 4;
    public override int SignatureKind => C_Roar;
    public override float AttackInterval => 3.2f;

    public override int PickAttack(RealmContext ctx, CharacterBody target, float dist) {
        if (ctx.Time >= nextFlight && !flying) {
            // The flight's own length is added so the timer is still in the future while he is
            // airborne. Landing or Dragonrend then replaces it with time plus 35 s.
            nextFlight = ctx.Time + FlightEvery + FlightLength;
            return C_Flight;
        }
        float r = UnityEngine.Random.value;
        if (dist < 15f) return r < 0.45f ? C_Tail : r < 0.75f ? C_Breath : C_Roar;
        return r < 0.5f ? C_Breath : C_Roar;
    }

    public override AttackScript MakeAttack(int kind) {
        switch (kind) {
            case C_Breath: return new FireBreath();
            case C_Roar:   return new UnrelentingForce();
            case C_Tail:   return new TailSweep();
            default:       return new Flight();
        }
    }

    // =================== the attacks ===================

    static GameObject ConeMark(Vector3 origin, Vector3 dir, float range, float halfAngle, Color c) {
        origin = new Vector3(origin.x, CocoaArena.Center.y + 0.16f, origin.z);
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
        dir.Normalize();
        // There is one segment per 3 degrees of half-angle, with at least 8, so narrow cones still
        // draw a smooth arc.
        int segs = Mathf.Max(8, Mathf.CeilToInt(halfAngle / 3f));
        var a = new List<Vector3>(); var b = new List<Vector3>(); var near = new List<Vector3>();
        for (int i = 0; i <= segs * 2; i++) {
            Vector3 d = Quaternion.Euler(0, -halfAngle + i * halfAngle / segs, 0) * dir;
            a.Add(origin + d * 1.5f); b.Add(origin + d * range); near.Add(origin + d * (range - 0.8f) + Vector3.up * 0.01f);
        }
        var g = new MeshBuilder().Strip(a, b, Fx.Glow(new Color(c.r, c.g, c.b, 0.22f)), true)
            .Strip(near, b, Fx.Glow(new Color(c.r, c.g, c.b, 0.85f)), true).Spawn("ConeMark");
        Fx.NoShadows(g);
        // The mark is destroyed after 12 s as a fallback, even if the attack never removes it
        // itself.
        GameObject.Destroy(g, 12f);
        return g;
    }

    // ---- Fire breath ----
    class FireBreath : AttackScript {
        const float Start = 1.0f, Sweep = 2.0f, Reach = 27f, Arc = 45f, Half = 11f;
        Vector3 dir;
        float side;
        GameObject mark;
        LineRenderer core, outer;
        int lastTick = -1;

        Vector3 DirAt(float t) {
            // The sweep runs from -45 to +45 degrees about the aim over 2 s. A random side flips
            // the direction.
            float p = Mathf.Clamp01((t - Start) / Sweep);
            return Quaternion.Euler(0, side * (-Arc + 2f * Arc * p), 0) * dir;
        }

        public override float Duration => Start + Sweep + 0.6f;
        public override void Enter() {
            dir = AimDir(B, A, Fwd);
            side = Rng(0).Next(2) == 0 ? 1f : -1f;
            mark = Keep(ConeMark(B, dir, Reach, 56f, Fire));
            Pose(CocoaAnimator.Pose.Beam, Start + Sweep, 0.5f);
            Vfx.Converge(Mouth(), Fire, Color.white, 6f, Start);
        }
        public override void Frame(float t) {
            if (Anim) Anim.beamCharge = Mathf.Clamp01(t / Start);
            bool on = t >= Start && t < Start + Sweep;
            if (on && !core) {
                core = Fx.Line(new Color(1f, 0.9f, 0.6f, 0.9f), 1.2f);
                outer = Fx.Line(new Color(1f, 0.4f, 0.1f, 0.6f), 3.5f);
                Keep(core.gameObject); Keep(outer.gameObject);
            }
            if (core) {
                var end = B + DirAt(t) * Reach + Vector3.up * 0.5f;
                CosmicFx.SetBeam(core, Mouth(), end, 1.2f, 0.2f);
                CosmicFx.SetBeam(outer, Mouth(), end, 3.5f, 0.25f);
                // The beams are destroyed when the sweep ends and are not reused. If it were on
                // again, a new pair would be created.
                if (!on) { UnityEngine.Object.Destroy(core.gameObject); UnityEngine.Object.Destroy(outer.gameObject); core = null; }
            }
        }

        public override void Fixed(float t) {
            Stop();
            Face(B + DirAt(t) * 10f, 400f);
            if (t < Start || t >= Start + Sweep) return;
            // Damage ticks every 0.2 s, which gives 10 ticks over the sweep. The lastTick check
            // ensures each tick hits only once, even with several fixed steps in the same window.
            int tick = Mathf.FloorToInt((t - Start) / 0.2f);
            if (tick == lastTick) return;
            lastTick = tick;
            var d = DirAt(t);
            HitCone(B, d, Reach, 13f, 1.1f, 600f);
            for (int k = 1; k <= 3; k++)
                Vfx.Burst(B + d * (k * 8f) + Vector3.up * 1.5f, Fire, new Color(1f, 0.85f, 0.4f), 18,
                    new Vector2(3f, 9f), new Vector2(0.8f, 2f), new Vector2(0.3f, 0.7f));
            // Burning patches are left on ticks 1, 4 and 7.
            if (tick % 3 == 1)
                RealmZones.Add(OnPlatform(B + d * 17f, 3f), 4f, 4f, Fire, 3f, false, 12, null);
            if (tick == 0) {
                Sound("Play_voidRaid_superLaser_start");
                // The warning cone is kept for 2 s after the fire starts, then removed.
                if (mark) GameObject.Destroy(mark, 2f);
            }
        }
        public override void Exit() { if (Anim) Anim.beamCharge = 0f; }
    }

    // ---- Unrelenting Force ----
    class UnrelentingForce : AttackScript {
        const float ShoutAt = 1.15f, Reach = 34f, Half = 28f;
        Vector3 dir;
        GameObject mark;
        TextMesh words;
        public override float Duration => ShoutAt + 1.1f;

        public override void Enter() {
            dir = AimDir(B, A, Fwd);
            mark = Keep(ConeMark(B, dir, Reach, Half, Ice));
            Pose(CocoaAnimator.Pose.GrabCharge, ShoutAt - 0.1f, 0.5f);
            Vfx.Converge(Head(), Ice, Color.white, 9f, ShoutAt);
            if (Server) Gauntlet.Say("<color=#9FE0FF><size=120%>WOOF... RO... DAH!</size></color>");
        }
        public override void Frame(float t) {
            if (t >= ShoutAt && !words) {
                words = Fx.Text(null, Head() + dir * 4f, "WOOF RO DAH!", new Color(0.75f, 0.92f, 1f), 2.4f);
                Keep(words.gameObject);
            }
            // The words roll out in the direction of the blast.
            if (words) words.transform.position = Head() + dir * (4f + (t - ShoutAt) * 30f) + Vector3.up;
        }

        public override void Fixed(float t) {
            Stop();
            Face(B + dir * 10f, 300f);
            if (!Passed(ShoutAt)) return;
            Pose(CocoaAnimator.Pose.Bark, 0.9f, 0.2f);
            HitCone(B, dir, Reach, Half, 3.2f, 7000f);
            if (mark) GameObject.Destroy(mark);
            Bark(1f, 0.55f, true);
            Sound("Play_vagrant_R_explode");
            for (int i = 1; i <= 5; i++) CosmicFx.Shockwave(B + dir * (i * 6f) + Vector3.up * 3f, Ice, 3f + i * 1.6f, 0.45f);
        }
    }

    // ---- Tail sweep ----
    class TailSweep : AttackScript {
        public override float Duration => 2.4f;
        public override void Enter() {
            Pose(CocoaAnimator.Pose.Spin, Duration, 0.5f);
            Keep(CosmicFx.Ring(B, 26f, Ice, Duration));
            // Two waves, one after the other.
            Waves.Add(new RingWave { At = 0.85f, Center = B, Speed = 28f, MaxRadius = 26f, Height = 1.7f, Coef = 2.8f, Force = 2400f, Color = Ice });
            Waves.Add(new RingWave { At = 1.6f,  Center = B, Speed = 28f, MaxRadius = 26f, Height = 1.7f, Coef = 2.8f, Force = 2400f, Color = Snow });
        }
        public override void Frame(float t) { if (Anim) Anim.spinSpeed = t > 0.5f && t < 2.0f ? 600f : 0f; }
        public override void Fixed(float t) {
            Stop();
            // There is one impact burst per ring wave, matching the wave times 0.85 and 1.6.
            if (Passed(0.85f) || Passed(1.6f)) {
                Sound("Play_merc_m2_uppercut");
                Vfx.Burst(B + Vector3.up, Snow, Ice, 60, new Vector2(8f, 20f), new Vector2(0.5f, 1.5f), new Vector2(0.5f, 1.2f));
            }
        }
        public override void Exit() { if (Anim) Anim.spinSpeed = 0; }
    }

    // ---- Flight ----
    class Flight : AttackScript {
        Vector3[] pts;
        Vector3 land;
        LineRenderer flame;
        public override float Duration => FlightLength;

        public override void Enter() {
            var r = Rng(0);
            // The route starts from wherever Cocoaahkiin is standing when he takes off.
            pts = new Vector3[5];
            // If he is within 2 units of the centre, there is no usable bearing, so a random start
            // angle is used instead.
            var off = Flat(B - Center);
            float ang = off.sqrMagnitude > 4f ? Mathf.Atan2(off.z, off.x) * Mathf.Rad2Deg : Range(r, 0, 360);
            pts[0] = Realm.Polar(ang, 92f, 0f);
            for (int i = 1; i <= 4; i++) {
                // Each leg turns 180 degrees plus or minus 38, so every pass crosses the arena,
                // roughly through the middle, between points on the radius-92 ring.
                ang += 180f + Range(r, -38f, 38f);
                pts[i] = Realm.Polar(ang, 92f, 0f);
            }
            land = OnPlatform(Vector3.Lerp(pts[4], Center, 0.35f), 10f);

            for (int k = 0; k < Passes; k++) {
                float t0 = PassStart(k);
                // Each pass is split into lanes about 14 units long, with at least 4 of them. A
                // full 184-unit diameter gives 14 lanes.
                int n = Mathf.Max(4, Mathf.CeilToInt((pts[k + 1] - pts[k]).magnitude / 14f));
                for (int s = 0; s < n; s++) {
                    var a = Vector3.Lerp(pts[k], pts[k + 1], (float)s / n);
                    var b = Vector3.Lerp(pts[k], pts[k + 1], (float)(s + 1) / n);
                    // Lanes appear 1.1 s before their pass begins. Each one fires when the boss
                    // reaches the middle of its segment.
                    Lanes.Add(new Lane { From = a, To = b, Width = 4.5f, Coef = 2.6f, Shown = t0 - 1.1f, At = t0 + PassTime * (s + 0.5f) / n, Color = Fire });
                }
            }
            Strikes.Add(new Strike { At = LandStart + LandTime, Pos = land, Radius = 11f, Coef = 3f, Force = 2600f, Color = Ice,
                Shown = LandStart - 0.4f });
            Pose(CocoaAnimator.Pose.AuraFarm, LandStart + LandTime, 0.5f);
            Bark(1f, 0.6f, true);
            Sound("Play_imp_overlord_teleport_start");

            // Damage reduction and the Word Wall switch on from here, when the attack starts, and
            // only on the server.
            if (Server && Realm is R12_Sky q) q.FlightBegan();
        }

        Vector3 FootAt(float t) {
            var up = Vector3.up * FlyHeight;
            // During the 2 s takeoff, height and travel use the same eased factor, so he rises
            // while he drifts out to the first point.
            if (t < TakeoffEnd) { float k = Mathf.SmoothStep(0, 1, t / TakeoffEnd); return Vector3.Lerp(B, pts[0], k) + up * k; }
            if (t >= LandStart) { float k = Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - LandStart) / LandTime)); return Vector3.Lerp(pts[4], land, k) + up * (1f - k); }
            for (int i = 0; i < Passes; i++) {
                float s = PassStart(i);
                if (t < s + PassTime) return t < s ? pts[i] + up : Vector3.Lerp(pts[i], pts[i + 1], (t - s) / PassTime) + up;
                // Between passes, and after the last one until landing starts, he hovers over the
                // end of the pass he just finished.
                if (i == 3 || t < PassStart(i + 1)) return pts[i + 1] + up;
            }
            return pts[4] + up;
        }

        bool Strafing(float t, out int pass) {
            for (int i = 0; i < Passes; i++) if (t >= PassStart(i) && t < PassStart(i) + PassTime) { pass = i; return true; }
            pass = -1; return false;
        }

        public override void Frame(float t) {
            bool on = Strafing(t, out int k);
            if (on && !flame) { flame = Fx.Line(new Color(1f, 0.55f, 0.15f, 0.75f), 2.5f); Keep(flame.gameObject); }
            if (flame) {
                var end = Ground(Pos) + Fwd * 5f;
                CosmicFx.SetBeam(flame, Mouth(), end, 2.5f, 0.3f);
                flame.enabled = on;
            }
        }

        public override void Fixed(float t) {
            Stop();
            // Gravity stays off until touchdown. ForceUnground is re-applied every step, because
            // otherwise the character motor would snap him back to the floor.
            if (t < LandStart + LandTime) {
                Gravity(false);
                if (Auth && S.Motor && S.Motor.Motor) S.Motor.Motor.ForceUnground(0.1f);
            }
            var foot = FootAt(t);
            Teleport(foot);

            if (Strafing(t, out int pass)) {
                Face(pts[pass + 1] + Vector3.up * FlyHeight, 720f);
                if (Mathf.FloorToInt(t * 10f) % 2 == 0)
                    Vfx.Burst(Ground(foot) + Fwd * 5f + Vector3.up, Fire, new Color(1f, 0.85f, 0.4f), 14,
                        new Vector2(4f, 10f), new Vector2(1f, 2.5f), new Vector2(0.3f, 0.7f));
            } else if (t >= TakeoffEnd && t < LandStart) {
                // During the turn after pass i this gives i+1, so he turns toward the end point of
                // the coming pass. For example, at t = 4.5, cur is 1 and he faces pts[2].
                int cur = Mathf.Clamp(Mathf.FloorToInt((t - TakeoffEnd) / (PassTime + TurnTime)) + 1, 0, 3);
                Face(pts[Mathf.Min(cur + 1, 4)], 360f);
            }

            for (int i = 0; i < Passes; i++)
                if (Passed(PassStart(i))) { Bark(0.9f, 0.7f, false); Sound("Play_voidRaid_superLaser_start"); }
            if (Passed(LandStart + LandTime)) {
                Gravity(true);
                Bark(1f, 0.6f, true);
                Sound("Play_beetle_queen_attack1");
            }
        }

        public override void Exit() {
            // A flight counts as landed only if it lasted to within 0.05 s of touchdown, which is
            // 14.7 s into the 15.1 s flight. An earlier interrupt counts as not landed.
            if (Server && Realm is R12_Sky q) q.FlightEnded(T >= LandStart + LandTime - 0.05f);
        }
    }
}
}
