/*
 * Runs a military-themed boss realm: it builds the arena, sky and boss costume, keeps a streak
 * score for each player on the server, and supplies four boss attacks. Damage reports go through
 * OnDamageDealt into AddPoints, which calls Reward once for each threshold crossed. A reward
 * raises an event, drops a crate prop or queues a timed action in pending, and ServerUpdate runs
 * that action when it is due. ServerUpdate also lands falling crates and runs the timed enemy
 * airstrike, publishing the countdown through the GauntletNet arrays that UpdateHud reads. OnEvent
 * turns event codes into effects and sounds, and ServerStart resets the timers, crate slots and
 * queue that later server calls depend on.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CocoaBoss;

/// <summary>Realm 4: Call of Doggy. Streak mechanic: hurting Cocoa builds your own streak points;
/// taking a hit from him RESETS your streak (risk/reward). Thresholds unlock killstreak rewards:
/// a UAV that exposes him, Care Packages you open for buffs, a Precision Airstrike and a Tactical Nuke.
/// Cocoa answers with his own arsenal: grenades that blink, a bayonet charge, airstrike lanes and
/// a chopper gunner, plus a timed enemy airstrike.</summary>
public class R04_Duty : Realm
{
    public override string Title => "Call of Doggy: Modern Barkfare";
    public override string Inspiration => "Call of Duty";
    public override string BossName => "Sergeant Cocoa";
    public override string Intro => "Hurt him to build your Killstreak - getting hit resets it. 3: UAV, 5: Care Package, 8: Precision Airstrike, 12: TACTICAL NUKE.";
    public override Color Theme => new Color(0.75f, 0.6f, 0.3f);
    public override RealmPalette Palette => RealmPalette.Make(
        new Color(0.30f, 0.22f, 0.24f), new Color(1f, 0.55f, 0.25f), new Color(0.38f, 0.28f, 0.2f),
        new Color(1.05f, 0.85f, 0.70f), 0.90f, new Color(1f, 0.72f, 0.45f), new Color(1f, 0.5f, 0.1f, 0.05f), new Color(0.42f, 0.42f, 0.40f));

    private static readonly Color Olive = new Color(0.36f, 0.40f, 0.22f);
    private static readonly Color Khaki = new Color(0.72f, 0.64f, 0.45f);
    private static readonly Color Rust = new Color(0.45f, 0.22f, 0.12f);
    private static readonly Color Fire = new Color(1f, 0.55f, 0.15f);
    private static readonly Color Steel = new Color(0.35f, 0.37f, 0.40f);
    private static readonly Color Hud = new Color(1f, 0.72f, 0.25f);

    // Streak thresholds (points). Crossing one grants the next reward and keeps accumulating.
    private static readonly float[] Thresholds = { 3f, 5f, 8f, 12f };
    /// <summary>
    /// Index-aligned with Thresholds; Reward's switch cases 0–3 use the same indices, so reordering
    /// one array means reordering the other and the switch.
    /// </summary>
    private static readonly string[] RewardNames = { "UAV", "Care Package", "Precision Airstrike", "TACTICAL NUKE" };

    /// <summary>
    /// Index into the shared float array net.f: the seconds left until the enemy airstrike, written
    /// by ServerUpdate and read by UpdateHud.
    /// </summary>
    private const int F_EnemyIn = 0;            // seconds to next enemy airstrike
    /// <summary>
    /// Indices into the shared int array net.i: how many nukes fired and how many care packages
    /// were called in.
    /// </summary>
    private const int I_Nukes = 0, I_Packages = 1;
    /// <summary>
    /// Event codes passed to ctx.Event on the server and dispatched by OnEvent; the pos, a and b
    /// arguments mean different things for each code.
    /// </summary>
    private const int EvUav = 1, EvCrateDrop = 2, EvCrateLand = 3, EvCrateOpen = 4,
        EvPrecision = 5, EvPrecisionHit = 6, EvNukeIncoming = 7, EvNuke = 8, EvEnemyAir = 9, EvStreakLost = 10;
    /// <summary>
    /// Number of prop slots used for crates in rotation; a seventh drop reuses slot 0.
    /// </summary>
    private const int CrateSlots = 6;
    /// <summary>
    /// Used by both DropCrate's landing time and UpdateProp's fall animation, so the crate reaches
    /// the ground when its state switches to 1.
    /// </summary>
    private const float CrateFall = 1.5f;
    /// <summary>
    /// Gap between enemy airstrikes after one is launched; the first comes 30 s after ServerStart.
    /// </summary>
    private const float EnemyEvery = 35f;

    /// <summary>
    /// Server time at which each slot's crate lands; 0 means no crate is falling in that slot.
    /// </summary>
    private readonly float[] crateLand = new float[CrateSlots];
    /// <summary>
    /// Delayed reward effects, as (due time, action). ServerUpdate runs them and ServerEnd drops
    /// them.
    /// </summary>
    private readonly List<(float At, Action<RealmContext> Go)> pending = new List<(float, Action<RealmContext>)>();
    /// <summary>
    /// Drum-fire lights collected by BuildSet and flickered by UpdateSet.
    /// </summary>
    private readonly List<Light> fires = new List<Light>();
    private float nextEnemy;
    /// <summary>
    /// nextCrate is the slot the next care package takes; lastKind is the attack PickAttack chose
    /// last time, -1 before any.
    /// </summary>
    private int nextCrate, lastKind = -1;

    public override void BuildSet(Transform root, System.Random rng)
    {
        // Emptied first so a rebuild does not keep flickering lights from an earlier set.
        fires.Clear();
        // Base: gravel parade ground with yellow lane stripes and sandbag revetments.
        Material gravel = Fx.Tex(
            "DutyConcrete",
            Fx.Pixels(new Color(0.46f, 0.46f, 0.44f),
                new Color(0.38f, 0.38f, 0.37f), 32, 4, 1f),
            Color.white, 0.10f, 0f);
        GameObject arenaDisc = Fx.Disc(root, Vector3.up * 0.05f, R - 0.4f, gravel, 72);
        // Tile the UVs so the gravel comes out meters-per-tile instead of stretched once
        // across the platform.
        Mesh ad = arenaDisc.GetComponent<MeshFilter>().sharedMesh;
        // Scales every UV by 18, so a vertex at (1,1) becomes (18,18) and the gravel texture
        // repeats 18 times across the disc.
        Vector2[] uvs = ad.uv;
        for (int i = 0; i < uvs.Length; i++) uvs[i] *= 18f;
        ad.uv = uvs;
        Material paint = Fx.Mat(new Color(0.75f, 0.62f, 0.2f), 0.1f, 0f);
        // Seven stripes at x = -42, -28 … 42, each 150 long along z.
        for (int i = -3; i <= 3; i++)
            Fx.Box(root, new Vector3(i * 14f, 0.08f, 0f), new Vector3(0.6f, 0.04f, 150f), paint);

        Material soil = Fx.Mat(new Color(0.12f, 0.11f, 0.1f), 0.05f, 0f);
        // Nine dark craters at random angles, 20–110 out from the centre, radius 3–7, each with a
        // ring 0.8 wider around it.
        for (int i = 0; i < 9; i++)
        {
            Vector3 p = Polar((float)rng.NextDouble() * 360f, 20f + (float)rng.NextDouble() * 90f, 0f);
            float r = 3f + (float)rng.NextDouble() * 4f;
            Fx.Disc(root, p + Vector3.up * 0.09f, r, soil, 16);
            Fx.FlatRing(root, p + Vector3.up * 0.10f, r + 0.8f, 1f, Fx.Mat(new Color(0.3f, 0.27f, 0.24f), 0.05f, 0f), 16);
        }

        // Sandbag revetments along the home border (gap faces the throne).
        Material khakiM = Fx.Mat(Khaki, 0.05f, 0f);
        // Walls sit every 40° with 0–10° of jitter. Only i = 6 (255–265°) lands in the skipped
        // 250–290° window, so eight walls are built.
        for (int i = 0; i < 9; i++)
        {
            float ang = i * 40f + 15f + (float)rng.NextDouble() * 10f;
            if (ang > 250f && ang < 290f) continue;
            Vector3 p = Polar(ang, 56f + (float)rng.NextDouble() * 10f, 0f);
            Transform bag = new GameObject("Sandbags").transform;
            bag.SetParent(root, false); bag.position = p;
            // Facing the centre turns each 10-long wall tangent to the ring.
            bag.rotation = Quaternion.LookRotation(Center - p);
            Fx.Box(bag, new Vector3(0f, 1.1f, 0f), new Vector3(10f, 2.2f, 1.8f), khakiM, null, true);
            // Second course: eggs broken up so it reads as stacked sacks, not a wall.
            for (int k = 0; k < 7; k++)
                Fx.Egg(bag, new Vector3(-4.3f + k * 1.43f, 2.35f, 0f), new Vector3(0.8f, 0.38f, 0.85f), khakiM,
                    Quaternion.Euler(0f, (float)rng.NextDouble() * 20f - 10f, 0f), 5, 8, 0.12f, i * 11 + k);
        }

        // Shipping containers as cover.
        Color[] contColors = {
            new Color(0.60f, 0.18f, 0.12f), new Color(0.15f, 0.30f, 0.50f),
            new Color(0.25f, 0.42f, 0.25f), new Color(0.70f, 0.45f, 0.15f)
        };
        // Seven containers 51° apart at radius 88–102, each yawed 90–120° from its bearing.
        for (int i = 0; i < 7; i++)
        {
            float ang = i * 51f + 30f;
            Vector3 p = Polar(ang, 88f + (float)rng.NextDouble() * 14f, 0f);
            GameObject c = Container(root, p, ang + 90f + (float)rng.NextDouble() * 30f, Fx.Mat(contColors[i % contColors.Length], 0.2f));
            // One stacked container - a little vertical interest.
            if (i == 2) Container(c.transform,
                new Vector3(0.6f, 5.2f, 0.3f), 8f, Fx.Mat(contColors[(i + 1) % contColors.Length], 0.2f));
        }

        // Wrecked technicals, still smoking.
        Material hulk = Fx.Mat(new Color(0.16f, 0.14f, 0.13f), 0.15f, 0f);
        Material hulkAccent = Fx.Mat(Rust, 0.10f, 0f);
        Material tire = Fx.Mat(new Color(0.06f, 0.06f, 0.06f), 0.10f, 0f);
        // Four hulks at 50°, 140°, 230° and 320°, 74–82 out, with random yaw and up to 6° of roll.
        for (int i = 0; i < 4; i++)
        {
            Vector3 p = Polar(i * 90f + 50f, 74f + (float)rng.NextDouble() * 8f, 0f);
            Transform hk = new GameObject("CarHulk").transform;
            hk.SetParent(root, false); hk.position = p;
            hk.rotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 6f);
            Fx.Box(hk, new Vector3(0f, 1.1f, 0f), new Vector3(4.2f, 1.3f, 8f), hulk, null, true);        // chassis
            Fx.Box(hk, new Vector3(0f, 2.3f, -0.6f), new Vector3(3.8f, 1.2f, 4f), hulkAccent); // cab
            // Each wheel is pulled 0.3 toward the centreline (±2.1 becomes ±1.8) and rolled 90°
            // about z so its axle points sideways.
            foreach (var (wx, wz) in new[] { (-2.1f, 2.6f), (2.1f, 2.6f), (-2.1f, -2.6f), (2.1f, -2.6f) })
                Fx.Cyl(hk, new Vector3(wx - Mathf.Sign(wx) * 0.3f, 0.75f, wz), 0.75f, 0.75f, 0.6f, tire, 10, Quaternion.Euler(0f, 0f, 90f));
            Vfx.Smoke(hk, new Vector3(0f, 3f, 0f), new Color(0.15f, 0.14f, 0.13f, 0.6f), 4f, new Vector2(2f, 4f), new Vector2(4f, 7f), 1f, 1.6f);
        }

        // Burning drums: the battlefield's fire colour.
        Material drum = Fx.Mat(new Color(0.3f, 0.32f, 0.2f), 0.3f, 0f);
        Material flame = Fx.Mat(Fire, 0.2f, 3f);
        // Six drums every 60° at radius 66. Each adds one Light to fires, so UpdateSet flickers
        // six lights.
        for (int i = 0; i < 6; i++)
        {
            Vector3 p = Polar(i * 60f + 5f, 66f, 0f);
            Transform dr = new GameObject("DrumFire").transform;
            dr.SetParent(root, false); dr.position = p;
            Fx.Cyl(dr, Vector3.zero, 0.8f, 0.8f, 1.9f, drum, 10, null, true);
            Fx.Disc(dr, new Vector3(0f, 1.92f, 0f), 0.75f, flame, 10);
            Vfx.Smoke(dr, new Vector3(0f, 2.3f, 0f), new Color(1f, 0.6f, 0.2f, 0.9f), 14f, new Vector2(0.5f, 1.1f), new Vector2(0.35f, 0.7f), 0.5f, 2.5f);
            Vfx.Smoke(dr, new Vector3(0f, 3.5f, 0f), new Color(0.12f, 0.12f, 0.12f, 0.5f), 3f, new Vector2(1.5f, 3f), new Vector2(3f, 5f), 0.6f, 2f);
            fires.Add(Fx.Light(dr, new Vector3(0f, 3f, 0f), Fire, 18f, 3f));
        }

        // Airstrip markings at the platform's rim (clear of navmesh).
        Material concreteLight = Fx.Mat(new Color(0.5f, 0.5f, 0.52f), 0.7f, 0f);
        Material towerM = Fx.Mat(new Color(0.3f, 0.24f, 0.18f), 0.1f, 0f);
        // Four runway patches at radius 106, at 5°, 95°, 185° and 275°. Each has two edge posts
        // 5.5 either side along d and twelve hoops spaced 0.9 apart, each rolled 25° more than the
        // last.
        for (int i = 0; i < 4; i++)
        {
            float ang = i * 90f + 5f;
            Vector3 p = Polar(ang, 106f, 0f);
            Vector3 d = Quaternion.Euler(0f, -ang, 0f) * Vector3.forward;
            for (int s = -1; s <= 1; s += 2)
                Fx.Cyl(root, p + d * s * 5.5f, 0.12f, 0.12f, 1.6f, towerM, 6); // EDGE lights
            for (int k = 0; k < 12; k++)                         // runway dashes
                Fx.Hoop(root, p + d * (-5f + k * 0.9f) + Vector3.up * 0.75f, 0.7f, 0.05f, concreteLight,
                    Quaternion.LookRotation(d) * Quaternion.Euler(0f, 0f, k * 25f), 10);
        }
    }

    /// <summary>
    /// Returns the body box so a caller can parent more geometry to it, as BuildSet does for the
    /// stacked container.
    /// </summary>
    private static GameObject Container(Transform parent, Vector3 pos, float yaw, Material m)
    {
        // Lifts the box by half its 5.2 height so a ground-level pos puts its base on the ground.
        GameObject box = Fx.Box(parent, pos + Vector3.up * 2.6f, new Vector3(12f, 5.2f, 5f), m, Quaternion.Euler(0f, yaw, 0f), true);
        // Corrugations facing outward.
        Material ribs = Fx.Mat(Color.Lerp(m.color, Color.black, 0.3f), 0.2f, 0f);
        // Five rib columns at x = -4.6 … 4.6 on both long faces, at z ±2.55, just outside the 2.5
        // half-depth. The end plate at x 6.05 sits just past the 6 half-length.
        for (int k = -2; k <= 2; k++)
            foreach (float s in new[] { -2.55f, 2.55f })
                Fx.Box(box.transform, new Vector3(k * 2.3f, 0f, s), new Vector3(0.25f, 5f, 0.12f), ribs);
        Fx.Box(box.transform, new Vector3(6.05f, 0f, 0f), new Vector3(0.1f, 4.8f, 4.6f), ribs);
        return box;
    }

    /// <summary>
    /// Intensity runs 2.6 + Perlin·1.8. The i·3.1 offset gives each drum its own noise row so they
    /// do not flicker in step; destroyed lights are skipped.
    /// </summary>
    public override void UpdateSet(Transform root, float t)
    {
        for (int i = 0; i < fires.Count; i++)
            if (fires[i]) fires[i].intensity = 2.6f + Mathf.PerlinNoise(t * 6f, i * 3.1f) * 1.8f;
    }

    public override void BuildSkyDecor(Transform decor, float R)
    {
        // Sky: a big ember sun showing through the dust, smoke columns rising on the
        // horizon, and fighter jets on fixed orbits.
        GameObject sun = Fx.Disc(decor, new Vector3(0.6f, 0.08f, 0.8f) * R * 0.72f, R * 0.09f,
            Fx.Glow(new Color(1f, 0.6f, 0.3f, 0.85f)), 40);
        // Turns the sun disc to face back toward the decor origin.
        sun.transform.rotation = Quaternion.LookRotation(-sun.transform.localPosition.normalized) * Quaternion.Euler(90f, 0f, 0f);

        // Smoke columns: seven rising plumes that curl with each bob.
        var rng = new System.Random(4);
        Material smoke = Fx.Glow(new Color(0.18f, 0.15f, 0.14f, 0.55f));
        for (int c = 0; c < 7; c++)
        {
            Vector3 dir = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
            Transform col = new GameObject("SmokeColumn").transform;
            col.SetParent(decor, false);
            col.localPosition = dir * R * 0.68f + Vector3.down * R * 0.04f;
            // Each puff is R·0.007 bigger, R·0.035 higher and R·0.006 further sideways than the
            // one below, so the column widens and leans. Bob's phase is the puff index, so the
            // puffs sway out of step.
            for (int puff = 0; puff < 6; puff++)
            {
                float sz = R * (0.018f + puff * 0.007f);
                var b = Fx.Ball(col, new Vector3(puff * R * 0.006f, puff * R * 0.035f, 0f), sz, smoke,
                    6, 10).AddComponent<Bob>();
                b.amplitude = R * 0.004f; b.speed = 0.4f; b.phase = puff;
            }
        }

        // Two squadrons of fighter jets on counter-rotating orbits.
        for (int sq = 0; sq < 2; sq++)
        {
            Transform squad = new GameObject("Squadron").transform;
            squad.SetParent(decor, false);
            // Squadron 0 is tilted -4° at yaw 0 and squadron 1 is tilted +4° at yaw 140°. Spin
            // speeds of 9 and -6 make them orbit in opposite directions.
            squad.localRotation = Quaternion.Euler(sq * 8f - 4f, sq * 140f, 0f);
            squad.gameObject.AddComponent<Spin>().speed = sq == 0 ? 9f : -6f;
            for (int j = 0; j < 3; j++)
            {
                GameObject jet = Jet(R * 0.006f);
                jet.transform.SetParent(squad, false);
                // Jets fly in echelon: each is 0.02R further out and 0.025R further back than the
                // one before; squadron 1 flies 0.08R higher.
                jet.transform.localPosition = new Vector3(R * 0.62f + j * R * 0.02f, R * (0.2f + sq * 0.08f), -j * R * 0.025f);
                jet.transform.localRotation = Quaternion.Euler(0f, sq == 0 ? 180f : 0f, 0f);
            }
        }
    }

    /// <summary>
    /// Eyes and mouth keep their material, dark parts become dark brown, and every other part gets
    /// the camo texture.
    /// </summary>
    public override Material CocoaMaterial(Material m, MatInfo info)
    {
        if (info.Eye) return m; // keep the amber eyes
        if (info.Mouth) return m;
        if (info.Dark) return Fx.Mat(new Color(0.18f, 0.14f, 0.08f), 0.4f, 0f);
        return Fx.Tex("DutyCamo", Fx.Pixels(new Color(0.45f, 0.47f, 0.28f), new Color(0.38f, 0.30f, 0.2f), 8, 41, 1f), Color.white, 0.15f, 0f);
    }

    public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
    {
        // Helmet with NVG.
        GameObject helm = new GameObject("Helmet");
        // The helmet is built around the origin of its own object and placed on the head
        // afterwards by OnPart.
        Fx.Egg(helm.transform, Vector3.zero, new Vector3(3.5f, 2.2f, 3.7f), Fx.Mat(Olive, 0.15f, 0f), null, 8, 14, 0f, 0);
        Fx.Cyl(helm.transform, new Vector3(0f, -0.4f, 0f), 3.75f, 3.75f, 0.3f, Fx.Mat(Olive * 0.8f, 0.15f, 0f), 18);
        Fx.Box(helm.transform, new Vector3(0f, 0.2f, 0f), new Vector3(7.1f, 0.35f, 0.4f), Fx.Mat(new Color(0.2f, 0.18f, 0.12f), 0.1f, 0f));
        GameObject nvg = new GameObject("NVG");
        nvg.transform.SetParent(helm.transform, false);
        nvg.transform.localPosition = new Vector3(0f, 0.4f, 3.4f);
        Material nvgM = Fx.Mat(new Color(0.12f, 0.13f, 0.12f), 0.5f, 0f);
        Material lens = Fx.Mat(new Color(0.3f, 1f, 0.35f), 0.9f, 3f);
        Fx.Box(nvg.transform, Vector3.zero, new Vector3(1.6f, 0.7f, 0.8f), nvgM);
        foreach (float ex in new[] { -0.55f, 0.55f })
        {
            Fx.Cyl(nvg.transform, new Vector3(ex, 0f, 0.3f), 0.35f, 0.4f, 1f, nvgM, 10, Quaternion.Euler(90f, 0f, 0f));
            Fx.Disc(nvg.transform, new Vector3(ex, 0f, 1.32f), 0.33f, lens, 12, Quaternion.Euler(90f, 0f, 0f));
        }
        // A green light just ahead of the lenses makes the NVG glow.
        Fx.Light(nvg.transform, new Vector3(0f, 0f, 1.6f), new Color(0.3f, 1f, 0.35f), 6f, 1.5f);
        // Attached to the head at an offset from HeadCenter, pitched 6° back.
        OnPart(parts.Head, helm, parts.HeadCenter + new Vector3(0f, 1.9f, -0.2f), Quaternion.Euler(-6f, 0f, 0f), 1f);

        // Dog tags on a chain.
        GameObject tags = new GameObject("DogTags");
        Material metal = Fx.Mat(new Color(0.8f, 0.8f, 0.82f), 0.9f, 0.4f);
        Fx.Hoop(tags.transform, new Vector3(0f, 1.2f, 0f), 1.4f, 0.06f, metal, Quaternion.Euler(70f, 0f, 0f), 16);
        Fx.Box(tags.transform, new Vector3(-0.25f, -0.4f, 0.1f), new Vector3(0.7f, 1.1f, 0.08f), metal, Quaternion.Euler(0f, 0f, 8f));
        Fx.Box(tags.transform, new Vector3(0.3f, -0.55f, 0.18f), new Vector3(0.7f, 1.1f, 0.08f), metal, Quaternion.Euler(0f, 0f, -10f));
        // The tags hang on the torso, 5.2 forward of BodyCenter and pitched 20°.
        OnPart(parts.Torso, tags, parts.BodyCenter + new Vector3(0f, 0.6f, 5.2f), Quaternion.Euler(-20f, 0f, 0f), 1f);
    }

    public override void UpdateCocoaExtras(Transform extras, float t) { }

    // ---------------------------------------------------------------- the streak rules

    private static int NextReward(float pts)
    {
        // Returns the first threshold not yet reached: 4.2 points gives 1 (5, Care Package). At 12
        // or more it stays on the last index, 3.
        for (int i = 0; i < Thresholds.Length; i++) if (pts < Thresholds[i]) return i;
        return Thresholds.Length - 1;
    }

    public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
    {
        // Without a local body both values read 0, so the HUD shows the UAV as next.
        float mine = me ? net.PA(me) : 0f;
        float best = me ? net.PB(me) : 0f;
        int next = NextReward(mine);
        // lo is the previous threshold. With 4.2 points: next = 1, lo = 3, and the bar fills (4.2
        // − 3) / (5 − 3) = 0.6.
        float lo = next > 0 ? Thresholds[next - 1] : 0f;
        hud.Bar(0, $"Your streak: {mine:0.0}  ·  next: {RewardNames[next]} ({Thresholds[next]:0})",
            (mine - lo) / (Thresholds[next] - lo), Hud);
        // Rounds the countdown up, so 12.3 s shows as 13s.
        hud.Line($"Enemy airstrike in {Mathf.CeilToInt(net.f[F_EnemyIn])}s  ·  Care packages: {net.i[I_Packages]}  ·  Nukes: {net.i[I_Nukes]}");
        var sb = new System.Text.StringBuilder("<b><color=#FFB840>KILLSTREAKS</color></b>\n<size=15>Hit him to build it. Getting hit resets it.</size>\n\n");
        for (int i = 0; i < Thresholds.Length; i++)
        {
            // Earned rewards are gold, the next one is white and later ones grey. Because the
            // earned check runs first, at 12+ points the nuke shows gold even though next is 3.
            string col = mine >= Thresholds[i] ? "#FFB840" : i == next ? "#FFFFFF" : "#8A8A8A";
            sb.Append($"<color={col}>{(mine >= Thresholds[i] ? "> " : i == next ? "- " : "  ")}{Thresholds[i]:0}  {RewardNames[i]}</color>\n");
        }
        sb.Append($"\n<size=15>Best streak: {best:0.0}</size>");
        hud.Side(sb.ToString());
    }

    public override void OnEvent(int kind, Vector3 pos, float a, int b)
    {
        // The active phase controller's object is the sound source for the explosions below; it is
        // null when no controller is active.
        var cam = CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null;
        switch (kind)
        {
            case EvUav:
                GauntletHud.Say("UAV ONLINE", new Color(0.5f, 1f, 0.5f), 2f);
                CosmicFx.Shockwave(pos + Vector3.up, new Color(0.4f, 1f, 0.45f), 120f, 2f);
                var uav = CosmicFx.Ring(pos, 9f, new Color(1f, 0.25f, 0.2f), 5f);
                // A red ring that follows the boss, hung 5.3 below the followed transform.
                if (uav) { var f = uav.AddComponent<Follow>(); f.target = CocoaPhaseController.Active ? CocoaPhaseController.Active.transform : null; }
                if (uav) uav.GetComponent<Follow>().offset = Vector3.down * 5.3f;
                break;
            case EvCrateDrop:
                GauntletHud.Say("Care package inbound!", Hud, 1.8f);
                // A red smoke marker at the drop spot, removed after 6 s by SelfDestruct.
                Vfx.Smoke(null, pos + Vector3.up * 0.5f, new Color(1f, 0.25f, 0.2f, 0.8f), 18f, new Vector2(1f, 2.4f), new Vector2(2f, 3.5f), 0.4f, 2.4f)
                    .gameObject.AddComponent<SelfDestruct>().life = 6f;
                break;
            case EvCrateLand:
                Vfx.Burst(pos + Vector3.up, Khaki, Color.white, 40, new Vector2(4f, 10f), new Vector2(0.6f, 1.4f), new Vector2(0.5f, 1f));
                break;
            case EvCrateOpen:
                Vfx.Burst(pos + Vector3.up * 2f, new Color(0.5f, 1f, 0.5f), Color.white, 50, new Vector2(4f, 12f), new Vector2(0.4f, 1f), new Vector2(0.5f, 1f));
                Vfx.LightPillar(pos, 2f, 1.2f);
                break;
            case EvPrecision:
                GauntletHud.Say("PRECISION AIRSTRIKE", Hud, 2f);
                // a is the yaw in degrees that Reward picked at random, so every client draws the
                // same approach.
                Vector3 dir = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                for (int i = 0; i < 2; i++) // two passes, a beat apart
                {
                    // The two jets fly lanes 5 either side of the boss, from 140 before to 140
                    // past at height 34, taking 2.2 s and 2.3 s.
                    Vector3 lane = Vector3.Cross(Vector3.up, dir) * (i == 0 ? -5f : 5f);
                    Flyby.Launch(Jet(1.4f), pos + lane - dir * 140f + Vector3.up * 34f, pos + lane + dir * 140f + Vector3.up * 34f, 2.2f + i * 0.1f);
                }
                // The red target beam lasts 1.2 s, matching the delay before Reward's queued
                // EvPrecisionHit.
                var mark = Fx.Line(new Color(1f, 0.15f, 0.1f, 0.8f), 0.3f);
                CosmicFx.SetBeam(mark, pos + Vector3.up * 60f, pos, 0.3f, 0.1f);
                UnityEngine.Object.Destroy(mark.gameObject, 1.2f);
                break;
            case EvPrecisionHit:
                // Five blasts on a spiral: angle i·1.3 rad, radius 4, heights 1.5 to 5.5.
                for (int i = 0; i < 5; i++)
                    Fx.Boom(pos + new Vector3(Mathf.Cos(i * 1.3f) * 4f, 1.5f + i, Mathf.Sin(i * 1.3f) * 4f), 7f, Fire);
                Util.PlaySound("Play_vagrant_R_explode", cam);
                break;
            case EvNukeIncoming:
                GauntletHud.Say("TACTICAL NUKE INCOMING", Color.white, 2.5f);
                Util.PlaySound("Play_moonBrother_phase4_transition", cam);
                break;
            case EvNuke:
                GauntletHud.Say("TACTICAL NUKE", new Color(1f, 0.9f, 0.6f), 3f);
                Vfx.ScreenFade(Color.white, 0.12f, 0.5f, 1.8f);
                CosmicFx.Shockwave(pos + Vector3.up * 2f, new Color(1f, 0.75f, 0.4f), 160f, 2.2f);
                Vfx.Burst(pos + Vector3.up * 8f, Fire, Color.white, 300, new Vector2(10f, 45f), new Vector2(1f, 3f), new Vector2(1f, 2.5f));
                // A mushroom cloud: a 40-tall stem and a cap at 44. FadeAway begins after 1.2 s
                // and runs for 3 s.
                GameObject mushroom = new GameObject("Mushroom") { transform = { position = pos } };
                Fx.Cyl(mushroom.transform, Vector3.zero, 6f, 4f, 40f, Fx.Glow(new Color(1f, 0.6f, 0.25f, 0.6f)), 14, null, false, false);
                Fx.Egg(mushroom.transform, new Vector3(0f, 44f, 0f), new Vector3(22f, 12f, 22f), Fx.Glow(new Color(1f, 0.5f, 0.2f, 0.65f)), null, 8, 14, 0.2f, 3);
                Fx.Light(mushroom.transform, new Vector3(0f, 30f, 0f), Fire, 200f, 6f);
                var fade = mushroom.AddComponent<FadeAway>();
                fade.delay = 1.2f; fade.duration = 3f;
                Util.PlaySound("Play_vagrant_R_explode", cam);
                break;
            case EvEnemyAir:
                GauntletHud.Say("ENEMY AIRSTRIKE INBOUND", new Color(1f, 0.3f, 0.2f), 2.5f);
                break;
            case EvStreakLost:
                // b = netId of whoever was hit. Only their own client gets the popup.
                if (a >= 1f && IsMine(b)) GauntletHud.Say($"STREAK LOST ({a:0.0})", new Color(0.75f, 0.75f, 0.75f), 1.5f);
                break;
        }
    }

    /// <summary>
    /// True when the body with this netId has effective authority here, meaning it is this client's
    /// own body.
    /// </summary>
    private static bool IsMine(int netId)
    {
        foreach (var b in CharacterBody.readOnlyInstancesList)
            if (b && (int)b.netId.Value == netId && b.hasEffectiveAuthority) return true;
        return false;
    }

    // ---------------------------------------------------------------- props: care packages

    public override string PropContext(int slot, int state) => "Open Care Package";
    /// <summary>
    /// Only landed crates (state 1) can be opened; crates still falling (state 0) refuse.
    /// </summary>
    public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who) => state == 1;
    public override float PropRadius(int slot) => 3.8f;

    /// <summary>
    /// Builds the crate for either state. The light is green once landed and red while falling, and
    /// state 0 adds the parachute.
    /// </summary>
    public override void BuildProp(Transform visual, int slot, int state)
    {
        Transform crate = new GameObject("Crate").transform;
        crate.SetParent(visual, false);
        Fx.Box(crate, new Vector3(0f, 1.1f, 0f), new Vector3(2.8f, 2.2f, 2.8f), Fx.Mat(new Color(0.32f, 0.36f, 0.22f), 0.15f, 0f));
        // Straps.
        Material strap = Fx.Mat(new Color(0.12f, 0.12f, 0.1f), 0.2f, 0f);
        Fx.Box(crate, new Vector3(0f, 1.1f, 0f), new Vector3(2.9f, 2.3f, 0.3f), strap);
        Fx.Box(crate, new Vector3(0f, 1.1f, 0f), new Vector3(0.3f, 2.3f, 2.9f), strap);
        Fx.Text(crate, new Vector3(0f, 3.1f, 0f), "<b>SUPPLY</b>", Hud, 0.6f, true);
        Fx.Light(crate, new Vector3(0f, 2.6f, 0f), state == 1 ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.3f, 0.2f), 9f, 2.5f);

        if (state == 0) // falling: a chute overhead
        {
            GameObject canopy = Fx.Egg(crate, new Vector3(0f, 9f, 0f), new Vector3(4.5f, 2f, 4.5f), Fx.Mat(new Color(0.55f, 0.55f, 0.4f), 0.1f, 0f), null, 6, 12);
            Material rope = Fx.Mat(Color.white, 0.2f, 0f);
            for (int i = 0; i < 4; i++)
            {
                // Each rope runs from a crate corner (1.8 out, 2.2 up) to the canopy rim (4 out,
                // 8.5 up). The box sits at the midpoint, is as long as the distance, and is
                // rotated from up onto that vector.
                Vector3 c = Quaternion.Euler(0f, i * 90f + 45f, 0f) * new Vector3(0f, 0f, 1.8f);
                Vector3 top = Quaternion.Euler(0f, i * 90f + 45f, 0f) * new Vector3(0f, 0f, 4f) + Vector3.up * 8.5f;
                Fx.Box(crate, (c + Vector3.up * 2.2f + top) * 0.5f, new Vector3(0.05f, (top - c - Vector3.up * 2.2f).magnitude, 0.05f), rope,
                    Quaternion.FromToRotation(Vector3.up, top - c - Vector3.up * 2.2f));
            }
            canopy.name = "Chute";
        }
    }

    /// <summary>
    /// Animates only the falling state. Crates in any other state are snapped back to rest each
    /// frame.
    /// </summary>
    public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
    {
        Transform crate = prop.Find("Visual/Crate");
        if (!crate) return;
        if (state != 0) { crate.localPosition = Vector3.zero; return; }
        var prop2 = prop.GetComponent<RealmProp>();
        // A prop without RealmProp counts as already landed (tt = 1).
        float tt = prop2 ? Mathf.Clamp01((Time.time - prop2.spawnedAt) / CrateFall) : 1f;
        // The drop eases in from 60 up. At tt = 0.5 the crate is 60 · 0.25 = 15 above rest,
        // reaching 0 at tt = 1 after CrateFall seconds.
        crate.localPosition = Vector3.up * 60f * (1f - tt) * (1f - tt);
        crate.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 3f) * 6f, Time.time * 30f, 0f);
    }

    private void DropCrate(RealmContext ctx, CharacterBody who)
    {
        // Takes the next slot in rotation: 0…5, then back to 0.
        int slot = nextCrate; nextCrate = (nextCrate + 1) % CrateSlots;
        // Random direction, 6–10 away from the caller's feet.
        Vector3 offset = Quaternion.Euler(0f, (float)ctx.Rng.NextDouble() * 360f, 0f) * Vector3.forward * (6f + (float)ctx.Rng.NextDouble() * 4f);
        // The spot is kept on the platform with a margin of 8.
        Vector3 spot = RealmContext.OnPlatform(who.footPosition + offset, 8f);
        ctx.SpawnProp(slot, spot, 0, (float)ctx.Rng.NextDouble() * 360f);
        // ServerUpdate switches the slot to state 1 and fires EvCrateLand once ctx.Time reaches
        // this value.
        crateLand[slot] = ctx.Time + CrateFall;
        ctx.Event(EvCrateDrop, spot, 0f);
        // Counts calls, not open crates; it is never decreased when a crate is opened.
        ctx.Net.i[I_Packages]++;
        ctx.Say($"<color=#FFB840>{who.GetUserName()}</color> <style=cIsUtility>called in a Care Package.</style>");
    }

    public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
    {
        // Rejects missing props, crates not yet landed, and slots outside crateLand's range.
        if (!prop || prop.state != 1 || prop.slot < 0 || prop.slot >= CrateSlots) return;
        ctx.Event(EvCrateOpen, prop.transform.position, 0f);
        // With no opener body the crate still bursts and is removed, but nobody gets the reward.
        if (who)
        {
            ctx.HealPlayer(who, 50f);
            ctx.Barrier(who, 30f);
            ctx.Buff(who, RoR2Content.Buffs.FullCrit, 8f);
            ctx.Say($"<color=#FFB840>{who.GetUserName()}</color> <style=cIsHealing>opened a Care Package: heal, barrier and 8 s of crits!</style>");
        }
        // Frees the slot so a later drop can reuse it.
        ctx.RemoveProp(prop.slot);
    }

    // ---------------------------------------------------------------- server flow

    public override void ServerStart(RealmContext ctx)
    {
        lastKind = -1;
        // First enemy airstrike 30 s in, and the shared countdown starts at the same 30 so the HUD
        // agrees.
        nextEnemy = ctx.Time + 30f;
        nextCrate = 0;
        pending.Clear();
        for (int i = 0; i < CrateSlots; i++) crateLand[i] = 0f;
        // Internal state is reset even when Net is absent; only the shared countdown needs it.
        if (ctx.Net)
        {
            ctx.Net.f[F_EnemyIn] = 30f;
            ctx.Net.Dirty();
        }
    }

    // Hits by minions count for their owner (a mithrix clone is still that player).
    private static CharacterBody PlayerOf(DamageReport r)
    {
        // A player's own hit counts for that player. Otherwise the attacker's master's minion
        // owner is used, provided that owner's body is a player.
        var ab = r.attackerBody;
        if (ab && CocoaCosmos.IsPlayer(ab)) return ab;
        var am = r.attackerMaster;
        var owner = am && am.minionOwnership ? am.minionOwnership.ownerMaster : null;
        var ob = owner ? owner.GetBody() : null;
        return ob && CocoaCosmos.IsPlayer(ob) ? ob : null;
    }

    /// <summary>One point per 1% of the boss's health dealt (capped per hit), scaled up with
    /// party size. A hit from the boss on a player resets that player's streak.</summary>
    public override void OnDamageDealt(RealmContext ctx, DamageReport r)
    {
        GauntletNet net = ctx.Net;
        CharacterBody boss = ctx.Boss;
        if (!net || !boss || r == null || !r.victimBody) return;
        if (r.victimBody == boss)
        {
            CharacterBody who = PlayerOf(r);
            HealthComponent hc = ctx.BossHealth;
            if (!who || !hc) return;
            // Damage is measured as the drop in combined health (which counts shield and barrier).
            // Max(0) ignores hits that left it unchanged or higher.
            float dealt = Mathf.Max(0f, r.combinedHealthBeforeDamage - hc.combinedHealth);
            if (dealt <= 0f) return;
            int n = Mathf.Max(1, ctx.Players().Count);
            // One point per 1% of full health, capped at 2.5 per hit, times 1 + 0.6 for each extra
            // player. Example: 3% in a two-player game gives min(3, 2.5) · 1.6 = 4 points; 0.5%
            // solo gives 0.5.
            float pts = Mathf.Min(dealt / (hc.fullCombinedHealth * 0.01f) /* 1 pt per 1% HP */, 2.5f) * (1f + 0.6f * (n - 1));
            AddPoints(ctx, who, pts);
        }
        else if (CocoaCosmos.IsPlayer(r.victimBody) && r.attackerBody == boss && r.damageDealt > 0f)
        {
            // Only a hit whose attacker body is the boss itself and which deals positive damage
            // resets a player's streak.
            ResetStreak(ctx, r.victimBody);
        }
    }

    /// <summary>
    /// Zeroes the victim's current streak and keeps their best, then raises EvStreakLost with the
    /// amount lost.
    /// </summary>
    private static void ResetStreak(RealmContext ctx, CharacterBody victim)
    {
        GauntletNet net = ctx.Net;
        float mine = net ? net.PA(victim) : 0f;
        // No streak means no reset and no popup; a missing Net also ends here, because mine is 0
        // then.
        if (mine <= 0f) return;
        net.SetP(victim, 0f, net.PB(victim)); // best survives - it's a personal record
        // a carries the lost points and b the victim's netId, which OnEvent checks with IsMine.
        ctx.Event(EvStreakLost, victim.corePosition, mine, (int)victim.netId.Value);
    }

    private void AddPoints(RealmContext ctx, CharacterBody who, float pts)
    {
        GauntletNet net = ctx.Net;
        if (!net || !who || pts <= 0f) return;
        // Best is raised to the new total when it is higher.
        float before = net.PA(who);
        float after = before + pts;
        net.SetP(who, after, Mathf.Max(net.PB(who), after)); // also syncs
        // A reward fires for every threshold that lies between before and after. Going from 2.9 to
        // 6.9 in one hit crosses 3 and 5, so the player gets the UAV and a care package together.
        for (int k = 0; k < Thresholds.Length; k++)
            if (before < Thresholds[k] && after >= Thresholds[k]) Reward(ctx, who, k);
    }

    private void Reward(RealmContext ctx, CharacterBody who, int k)
    {
        string name = who.GetUserName();
        switch (k)
        {
            case 0: // UAV
                // ctx.Expose marks the boss, and the event puts the UAV ring at his feet.
                ctx.Expose(5f, 1.8f);
                ctx.Event(EvUav, ctx.BossFoot);
                ctx.Say($"<color=#80FF80>UAV online!</color> <style=cIsUtility>{name}'s UAV has Sergeant Cocoa marked - he's taking extra damage.</style>");
                break;
            case 1: // Care Package
                DropCrate(ctx, who);
                break;
            case 2: // Precision Airstrike
                {
                    // One random approach angle is shared with clients through the event's a
                    // argument.
                    float ang = (float)ctx.Rng.NextDouble() * 360f;
                    ctx.Event(EvPrecision, ctx.BossFoot, ang);
                    ctx.Say($"<color=#FFB840>{name}</color> <style=cIsDamage>called in a Precision Airstrike!</style>");
                    // After 1.2 s the strike lands: blast event, ctx.Damage(0.08) and a 1.5 s
                    // dazed stun.
                    pending.Add((ctx.Time + 1.2f, c =>
                    {
                        c.Event(EvPrecisionHit, c.BossFoot);
                        c.Damage(0.08f);
                        c.Stun(1.5f, CocoaAnimator.Pose.Dazed);
                    }));
                    break;
                }
            case 3: // TACTICAL NUKE - 12 points, everyone's streak resets after
                ctx.Event(EvNukeIncoming, ctx.BossFoot);
                ctx.Say($"<color=#FFFFFF><size=120%>TACTICAL NUKE INCOMING</size></color> <style=cIsDamage>{name} hit a 12 streak!</style>");
                ctx.Net.i[I_Nukes]++;
                // Every player's streak goes to 0 with best kept, the caller's included. The false
                // argument is passed for each player, and a single Dirty follows after the loop.
                foreach (var pl in ctx.Players()) ctx.Net.SetP(pl, 0f, ctx.Net.PB(pl), false);
                ctx.Net.Dirty();
                // The nuke lands 2.5 s after the warning, with ctx.Damage(0.14), a 3.5 s stun and
                // Expose.
                pending.Add((ctx.Time + 2.5f, c =>
                {
                    c.Event(EvNuke, c.BossFoot);
                    c.Damage(0.14f, "<color=#FFE6B0><size=120%>TACTICAL NUKE.</size></color> <style=cIsUtility>Everyone's streak starts over.</style>");
                    c.Stun(3.5f, CocoaAnimator.Pose.Dazed);
                    c.Expose(6f, 2.5f);
                }));
                break;
        }
    }

    public override void ServerUpdate(RealmContext ctx, float dt)
    {
        GauntletNet net = ctx.Net;
        if (!net) return;
        // Walks backward and removes an entry before running it, so an action that adds to pending
        // does not shift the indices still to visit.
        for (int i = pending.Count - 1; i >= 0; i--)
            if (ctx.Time >= pending[i].At) { var go = pending[i].Go; pending.RemoveAt(i); go(ctx); }
        for (int i = 0; i < CrateSlots; i++)
            if (crateLand[i] > 0f && ctx.Time >= crateLand[i])
            {
                crateLand[i] = 0f;
                RealmProp cp = ctx.Prop(i);
                // If the slot's prop is gone by landing time, the timer is just cleared.
                if (cp)
                {
                    ctx.SetPropState(i, 1);
                    ctx.Event(EvCrateLand, cp.transform.position);
                }
            }

        float left = Mathf.Max(0f, nextEnemy - ctx.Time);
        // The shared value is only rewritten when it drifts more than 0.5 s, which limits how
        // often Dirty syncs it.
        if (Mathf.Abs(left - net.f[F_EnemyIn]) > 0.5f) { net.f[F_EnemyIn] = left; net.Dirty(); }
        // Forces attack kind 1, which MakeAttack maps to Airstrike. If the boss is not free or
        // ForceAttack returns false, nextEnemy stays in the past and the countdown sits at 0, so
        // it is retried every update.
        if (left <= 0f && ctx.BossFree && ctx.ForceAttack(1, ctx.RandomPlayer(), false))
        {
            nextEnemy = ctx.Time + EnemyEvery;
            ctx.Event(EvEnemyAir, ctx.BossFoot);
            ctx.Say($"<color=#FF5040><size=115%>ENEMY AIRSTRIKE INBOUND!</size></color> <style=cIsUtility>Get off the marked lanes.</style>");
        }
    }

    public override void ServerEnd(RealmContext ctx)
    {
        // Queued airstrike and nuke damage is dropped so it cannot land after the realm ends;
        // crateLand is cleared in ServerStart instead.
        pending.Clear();
    }

    public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
    {
        // Each call adds 2.6 points, so repeated calls walk through every threshold and its
        // reward.
        AddPoints(ctx, player, 2.6f);
        for (int i = 0; i < CrateSlots; i++)
        {
            RealmProp p = ctx.Prop(i);
            if (p && p.state == 1) OnInteract(ctx, p, player);
        }
        // Pulls the enemy airstrike forward to now during the 9–12 s window.
        if (t > 9f && t < 12f) nextEnemy = ctx.Time; // enemy airstrike at t~10
        // Sets 2 points first so ResetStreak has something to reset instead of returning early.
        if (t > 15f && t < 18f && ctx.Net) { ctx.Net.SetP(player, 2f, ctx.Net.PB(player)); ResetStreak(ctx, player); }
    }

    // ---------------------------------------------------------------- attacks

    public override int AttackCount => 4;
    public override int SignatureKind => 1;
    public override float AttackInterval => 3.2f;

    public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
    {
        float r = UnityEngine.Random.value;
        // Beyond 35: 40% grenades, 25% chopper, 20% airstrike, 15% bayonet. Within 35: 35%
        // bayonet, 35% grenades, 15% airstrike, 15% chopper.
        int k = dist > 35f ? (r < 0.4f ? 0 : r < 0.65f ? 2 : r < 0.85f ? 1 : 3)
                            : (r < 0.35f ? 3 : r < 0.7f ? 0 : r < 0.85f ? 1 : 2);
        // The chopper is never picked twice in a row; a repeat becomes grenades.
        if (k == 2 && lastKind == 2) k = 0;
        lastKind = k;
        return k;
    }

    /// <summary>
    /// Any other kind, 3 included, becomes BayonetRush.
    /// </summary>
    public override AttackScript MakeAttack(int kind) => kind switch
    {
        0 => new FragGrenades(),
        1 => new Airstrike(),
        2 => new ChopperGunner(),
        _ => new BayonetRush()
    };

    // ---------------------------------------------------------------- visuals

    private class Flyby : MonoBehaviour
    {
        public Vector3 from, to;
        public float dur = 2f;
        private float t0;
        /// <summary>
        /// Places and aims the object at from straight away, so it does not flash at its old
        /// position before Start runs.
        /// </summary>
        public static void Launch(GameObject go, Vector3 from, Vector3 to, float dur)
        {
            if (!go) return;
            var f = go.AddComponent<Flyby>();
            f.from = from; f.to = to; f.dur = dur;
            go.transform.position = from;
            go.transform.rotation = Quaternion.LookRotation(to - from);
        }
        void Start() => t0 = Time.time;
        void Update()
        {
            // tt is not clamped, but the object is destroyed in the same frame it reaches 1. dur
            // is held at 0.05 or more so it never divides by zero.
            float tt = (Time.time - t0) / Mathf.Max(0.05f, dur);
            transform.position = Vector3.Lerp(from, to, tt);
            if (tt >= 1f) Destroy(gameObject);
        }
    }

    private class SelfDestruct : MonoBehaviour
    {
        public float life = 5f;
        /// <summary>
        /// Destroys its GameObject life seconds after Start.
        /// </summary>
        void Start() => Destroy(gameObject, life);
    }
    /// <summary>
    /// s scales every part. A 30 s timer removes the jet even if nothing else destroys it.
    /// </summary>
    private static GameObject Jet(float s)
    {
        var root = new GameObject("Jet");
        Material body = Fx.Mat(new Color(0.4f, 0.42f, 0.45f), 0.5f, 0f);
        Fx.Box(root.transform, Vector3.zero, new Vector3(1.1f, 1.1f, 8f) * s, body);          // fuselage
        Fx.Box(root.transform, new Vector3(0f, 0f, -0.5f) * s, new Vector3(9f, 0.18f, 2.4f) * s, body); // wings
        Fx.Box(root.transform, new Vector3(0f, 0.9f, -3.4f) * s, new Vector3(0.18f, 1.8f, 1.4f) * s, body); // fin
        Fx.Box(root.transform, new Vector3(0f, 0.1f, -3.5f) * s, new Vector3(3.4f, 0.15f, 1f) * s, body);   // tailplane
        Fx.Egg(root.transform, new Vector3(0f, 0.55f, 1.9f) * s, new Vector3(0.45f, 0.4f, 1.3f) * s,
            Fx.Mat(new Color(0.2f, 0.3f, 0.4f), 0.9f, 0.3f), null, 8, 12, 0f, 0);             // canopy
        Fx.Ball(root.transform, new Vector3(0f, 0f, -4.1f) * s, 0.45f * s, Fx.Glow(new Color(1f, 0.6f, 0.2f, 0.9f)), 6, 8); // afterburner
        Fx.NoShadows(root);
        UnityEngine.Object.Destroy(root, 30f);
        return root;
    }

    /// <summary>
    /// Used as the falling visual for the Airstrike's bomb strikes and removed after 10 s.
    /// </summary>
    private static GameObject Bomb()
    {
        var root = new GameObject("Bomb");
        Fx.Egg(root.transform, Vector3.zero, new Vector3(0.45f, 1.1f, 0.45f), Fx.Mat(new Color(0.25f, 0.27f, 0.2f), 0.3f, 0f), null, 6, 8, 0f, 0);
        Fx.Box(root.transform, new Vector3(0f, 1f, 0f), new Vector3(1f, 0.5f, 0.08f), Fx.Mat(Steel, 0.3f, 0f)); // tail fins
        Fx.NoShadows(root);
        UnityEngine.Object.Destroy(root, 10f);
        return root;
    }

    private static GameObject Grenade()
    {
        var root = new GameObject("Frag");
        Fx.Egg(root.transform, Vector3.zero, new Vector3(0.55f, 0.7f, 0.55f), Fx.Mat(new Color(0.3f, 0.36f, 0.22f), 0.35f, 0f), null, 6, 8, 0f, 0);
        Fx.Box(root.transform, new Vector3(0.25f, 0.6f, 0f), new Vector3(0.12f, 0.6f, 0.25f), Fx.Mat(Steel, 0.6f, 0f));
        // FragGrenades.Frame finds this light by the name "Blink" to flash it.
        Transform blink = Fx.Light(root.transform, Vector3.up * 0.8f, new Color(1f, 0.25f, 0.15f), 6f, 2f).transform; // the blink
        blink.name = "Blink";
        Fx.NoShadows(root);
        UnityEngine.Object.Destroy(root, 10f);
        return root;
    }

    /// <summary>Duty chopper: fuselage, canopy, skids, tail and a spinning rotor.</summary>
    private static GameObject Chopper()
    {
        var root = new GameObject("Chopper");
        Material body = Fx.Mat(new Color(0.25f, 0.28f, 0.2f), 0.3f, 0f);
        Material dark = Fx.Mat(new Color(0.1f, 0.1f, 0.1f), 0.4f, 0f);
        Fx.Egg(root.transform, Vector3.zero, new Vector3(2.2f, 2f, 4.5f), body, null, 8, 12, 0f, 0);
        Fx.Egg(root.transform, new Vector3(0f, 0.4f, 2.6f), new Vector3(1.5f, 1.3f, 2f),
            Fx.Mat(new Color(0.25f, 0.35f, 0.45f), 0.95f, 0.3f), null, 6, 10, 0f, 0);   // canopy
        // Tail boom + tail fin.
        Fx.Cyl(root.transform, new Vector3(0f, 0.4f, -3f), 0.7f, 0.35f, 7f, body, 8, Quaternion.Euler(-90f, 0f, 0f), false, true);
        Fx.Box(root.transform, new Vector3(0f, 1.4f, -9.6f), new Vector3(0.2f, 2.4f, 1.2f), body);
        foreach (float sx in new[] { -1.6f, 1.6f }) // skids
            Fx.Box(root.transform, new Vector3(sx, -2.2f, 0f), new Vector3(0.25f, 0.2f, 6f), dark);
        Fx.Cyl(root.transform, new Vector3(0f, -1.6f, 3.5f), 0.3f, 0.25f, 2f, dark, 8, Quaternion.Euler(90f, 0f, 0f), false, true); // minigun under-nose
        // Rotor.
        Transform rotor = new GameObject("Rotor").transform;
        // FragGrenades is not involved here; ChopperGunner.Enter finds this child by the name
        // "Rotor" to spin it.
        rotor.SetParent(root.transform, false); rotor.localPosition = new Vector3(0f, 2.3f, 0f);
        Fx.Box(rotor, Vector3.zero, new Vector3(18f, 0.12f, 0.7f), dark);
        Fx.Box(rotor, Vector3.zero, new Vector3(0.7f, 0.12f, 18f), dark);
        Fx.Light(root.transform, new Vector3(0f, -2f, 2f), new Color(1f, 0.95f, 0.8f), 30f, 3f);
        Fx.Ball(root.transform, new Vector3(0f, -2f, 4f), 0.4f, Fx.Glow(new Color(1f, 0.25f, 0.2f, 0.95f)), 6, 8); // tracer tip
        Fx.NoShadows(root);
        // Removed after 20 s, longer than the chopper attack's 7.8 s.
        UnityEngine.Object.Destroy(root, 20f);
        return root;
    }

    // ---------------------------------------------------------------- frag grenades

    private class FragGrenades : AttackScript
    {
        private const float Fuse = 2f;
        private const float Flight = 0.8f;
        private readonly List<(GameObject Obj, Vector3 From, Vector3 To, float Thrown)> nades = new List<(GameObject, Vector3, Vector3, float)>();

        /// <summary>
        /// 4.2 s. The latest blast is at 1.0 + 2.8 = 3.8 s (single target, third grenade), which
        /// ends before this.
        /// </summary>
        public override float Duration => Fuse + Flight + 1.4f;

        public override void Enter()
        {
            Pose(CocoaAnimator.Pose.Bark, 1.6f, 0.4f);
            System.Random rng = Rng(0);
            // Falls back to the single point A when no Points are given. A lone target gets three
            // grenades; several get two each.
            Vector3[] targets = Points.Length > 0 ? Points : new[] { A };
            int perTarget = targets.Length == 1 ? 3 : 2;
            for (int i = 0; i < targets.Length; i++)
                for (int k = 0; k < perTarget; k++)
                {
                    // Lead the target; stagger throws a couple of tenths apart per target.
                    Vector3 vel = i < Velocities.Length ? Velocities[i] : Vector3.zero;
                    // Leads the target by its velocity times 0.5, 0.9 or 1.3 s, then scatters the
                    // aim up to ±5 on x and z.
                    Vector3 target = targets[i] + vel * (0.5f + k * 0.4f) + new Vector3(Range(rng, -5f, 5f), 0f, Range(rng, -5f, 5f));
                    // Example: target 1, second throw gives 0.4 + 0.3 + 0.06 = 0.76; the warning
                    // shows at 1.56 and the blast comes at 3.56.
                    float throwAt = 0.4f + k * 0.3f + (i % 3) * 0.06f;
                    float boom = throwAt + Flight + Fuse;
                    Vector3 land = OnPlatform(Ground(target), 3f);
                    Strikes.Add(new Strike
                    {
                        At = boom, Pos = land, Radius = 6f, Coef = 3f, Color = new Color(1f, 0.35f, 0.15f),
                        Shown = throwAt + Flight, OnImpact = p => Vfx.Burst(p + Vector3.up, new Color(0.3f, 0.28f, 0.25f), Fire,
                            30, new Vector2(4f, 12f), new Vector2(0.8f, 2f), new Vector2(0.6f, 1.4f))
                    });
                    // A null object with a zero From means "not thrown yet"; Frame fills both in
                    // when the throw time comes.
                    nades.Add((null, Vector3.zero, land, throwAt));
                }
        }

        public override void Frame(float t)
        {
            for (int i = 0; i < nades.Count; i++)
            {
                var nd = nades[i];
                if (t < nd.Thrown) continue;
                // Spawns the grenade once, at the mouth. After that From is no longer zero, so a
                // destroyed grenade is not spawned again.
                if (!nd.Obj && t < nd.Thrown + Flight + Fuse && nd.From == Vector3.zero)
                {
                    nd.Obj = Keep(Grenade());
                    nd.From = Mouth();
                    Transform ind = Fx.Text(nd.Obj.transform, Vector3.up * 3f, "<b>(!)</b>", new Color(1f, 0.3f, 0.2f), 1.4f, true).transform;
                    ind.name = "Indicator";
                    nades[i] = nd;
                }
                if (!nd.Obj) continue;
                // Removed at detonation; the blast and its damage come from the Strike added in
                // Enter.
                if (t >= nd.Thrown + Flight + Fuse) { UnityEngine.Object.Destroy(nd.Obj); continue; }
                float tt = Mathf.Clamp01((t - nd.Thrown) / Flight);
                // A straight line from mouth to landing spot plus a parabola that peaks at tt =
                // 0.5, giving 10 · 4 · 0.25 · 0.6 = 6 of height.
                nd.Obj.transform.position = Vector3.Lerp(nd.From, nd.To + Vector3.up * 0.6f, tt) + Vector3.up * 10f * 4f * tt * (1f - tt) * 0.6f;
                if (tt < 1f) nd.Obj.transform.Rotate(Vector3.right, 720f * Time.deltaTime, Space.Self);
                // Blink faster as it goes off.
                Transform blink = nd.Obj.transform.Find("Blink");
                // Rises from 0 at landing to 1 at detonation, so the blink rate goes from sin(8t)
                // to sin(38t).
                float urgency = Mathf.Clamp01((t - nd.Thrown - Flight) / Fuse);
                if (blink) blink.gameObject.SetActive(Mathf.Sin(t * (8f + 30f * urgency)) > 0f);
            }
        }

        public override void Fixed(float t)
        {
            Stop();
            CharacterBody tgt = Target;
            // Stands still and turns toward the current target at up to 240°/s, barking at 0.4 s.
            if (tgt) Face(tgt.corePosition, 240f);
            if (Passed(0.4f)) Bark(0.8f, 1.1f);
        }
    }

    // ---------------------------------------------------------------- precision airstrike

    private class Airstrike : AttackScript
    {
        private const float LaneHalf = 5f;
        private const float Spacing = 16f;
        private const float Length = 150f;
        private const float Pass = 1.6f;
        /// <summary>
        /// One jet per lane. launched keeps a jet from being spawned again once it has been
        /// destroyed.
        /// </summary>
        private readonly List<(GameObject Obj, Vector3 From, Vector3 To, float At)> jets = new List<(GameObject, Vector3, Vector3, float)>();
        private readonly bool[] launched = new bool[3];

        public override float Duration => 4.6f;

        public override void Enter()
        {
            Pose(CocoaAnimator.Pose.Bark, 1.2f, 0.5f);
            // The lanes are stacked along the B→A direction; if that is under 1 long, the boss's
            // forward is used instead.
            Vector3 dir = Flat(A - B);
            if (dir.sqrMagnitude < 1f) dir = Fwd;
            dir.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            // Rng(0) picks which side the jets come from.
            if (Rng(0).Next(2) == 0) right = -right;
            for (int i = 0; i < 3; i++)
            {
                // Three parallel lanes 16 apart, centred on A and running across dir.
                Vector3 center = Ground(A) + dir * (i - 1) * Spacing;
                Vector3 from = center - right * Length * 0.5f, to = center + right * Length * 0.5f;
                // Passes start at 1.5, 2.05 and 2.6 s. Each lane marker shows from 0.25 s until
                // its pass ends at at + 1.6, and the lane itself has Coef 0.
                float at = 1.5f + i * 0.55f;
                Lanes.Add(new Lane { From = from, To = to, Width = LaneHalf, Coef = 0f, At = at + Pass, Shown = 0.25f, Color = new Color(1f, 0.45f, 0.15f), Boom = false });
                // 150 / 10 = 15, so 16 drop points 10 apart. Points within 2 of the platform edge
                // or beyond it are skipped.
                int bombs = Mathf.RoundToInt(Length / 10f);
                for (int k = 0; k <= bombs; k++)
                {
                    Vector3 p = Vector3.Lerp(from, to, k / (float)bombs);
                    if (Flat(p - Center).magnitude > PlatformR - 2f) continue; // no falling off
                    // Bomb k lands at at + k/15 · 1.6 + 0.35. On the first lane that runs from
                    // 1.85 to 3.45 s, each bomb falling from 26 up.
                    Strikes.Add(new Strike { At = at + k / (float)bombs * Pass + 0.35f, Pos = p, Radius = 5.5f, Coef = 2.6f,
                        Color = Fire, Marker = false, Visual = Bomb, FallHeight = 26f, Travel = 0.45f });
                }
                // The jet starts 0.15 s before its lane, 28 up, and flies 20 beyond each end of
                // the lane.
                jets.Add((null, from + Vector3.up * 28f - right * 20f, to + Vector3.up * 28f + right * 20f, at - 0.15f));
            }
        }

        public override void Frame(float t)
        {
            for (int i = 0; i < jets.Count; i++)
            {
                var jet = jets[i];
                if (t < jet.At) continue;
                if (!launched[i])
                {
                    launched[i] = true;
                    jet.Obj = Keep(R04_Duty.Jet(1.5f));
                    jets[i] = jet;
                    Sound("Play_imp_overlord_teleport_start");
                }
                if (!jet.Obj) continue;
                // Covers the 190-long path in 1.6 + 0.432 = 2.032 s.
                float tt = (t - jet.At) / (Pass + 0.432f);
                jet.Obj.transform.position = Vector3.Lerp(jet.From, jet.To, tt);
                // Adds a ±8° roll wobble around the flight heading.
                jet.Obj.transform.rotation = Quaternion.LookRotation(jet.To - jet.From) * Quaternion.Euler(0f, 0f, Mathf.Sin(t * 3f) * 8f);
                if (tt >= 1f) UnityEngine.Object.Destroy(jet.Obj);
            }
        }

        public override void Fixed(float t)
        {
            Stop();
            Face(A, 200f);
            if (Passed(0.5f)) Bark(1f, 0.9f, true);
            // Explosion sounds at 2.2, 2.8 and 3.4 s.
            if (Passed(2.2f) || Passed(2.8f) || Passed(3.4f)) Sound("Play_vagrant_R_explode");
        }
    }

    // ---------------------------------------------------------------- chopper gunner

    private class ChopperGunner : AttackScript
    {
        public override float Duration => 7.8f;
        private GameObject heli;
        private Transform rotor;
        private Vector3 heliPos;
        /// <summary>
        /// Starting orbit angle in degrees, chosen with Rng(0).
        /// </summary>
        private float a0;

        public override void Enter()
        {
            Pose(CocoaAnimator.Pose.Sit, Duration, 0.5f);
            System.Random rng = Rng(0);
            a0 = Range(rng, 0f, 360f);
            heli = Keep(R04_Duty.Chopper());
            rotor = heli.transform.Find("Rotor");
            Vector3[] targets = Points.Length > 0 ? Points : new[] { A };
            // At most six targets, each strafed in two passes.
            int lanes = Mathf.Min(targets.Length, 6);
            for (int t = 0; t < lanes; t++)
            {
                Vector3 vel = t < Velocities.Length ? Velocities[t] : Vector3.zero;
                for (int pass = 0; pass < 2; pass++)
                {
                    // Leads the target by 0.8 s on the first pass (starting 1.1 s) and 3 s on the
                    // second (starting 4.4 s).
                    Vector3 center = Ground(targets[t] + vel * (pass == 0 ? 0.8f : 3f));
                    Vector3 dir = Quaternion.Euler(0f, Range(rng, 0f, 360f), 0f) * Vector3.forward;
                    float at = pass == 0 ? 1.1f : 4.4f;
                    for (int k = 0; k < 12; k++)
                    {
                        // Twelve shots walk along a random direction from +20 to −8.6 through the
                        // aim point, 0.25 s apart, so a pass lasts 2.75 s.
                        Vector3 shot = OnPlatform(center + dir * (20f - k * 2.6f), 2f);
                        float ft = at + k * 0.25f;
                        // Each shot's marker appears 0.7 s before it hits.
                        Strikes.Add(new Strike { At = ft, Pos = shot, Radius = 2.8f, Coef = 1.3f, Force = 600f,
                            Color = new Color(1f, 0.8f, 0.3f), Shown = ft - 0.7f, Boom = false,
                            OnImpact = q => { Vfx.Burst(q + Vector3.up * 0.5f, new Color(0.6f, 0.55f, 0.45f), new Color(1f, 0.85f, 0.4f), 14, new Vector2(3f, 9f), new Vector2(0.3f, 0.8f), new Vector2(0.3f, 0.6f));
                                var tr = Fx.Line(new Color(1f, 0.85f, 0.4f, 0.9f), 0.25f);
                                // The closure reads the heliPos field when the shot hits, so the
                                // tracer starts from where the chopper is at that moment.
                                CosmicFx.SetBeam(tr, heliPos + Vector3.down * 2f, q + Vector3.up * 0.3f, 0.25f, 0.1f);
                                UnityEngine.Object.Destroy(tr.gameObject, 0.08f);
                            } });
                    }
                }
            }
            if (Server) Gauntlet.Say("<color=#FFB840>Sergeant Cocoa:</color> \"CHOPPER GUNNER ONLINE. BARK BARK.\"");
        }

        public override void Frame(float t)
        {
            if (!heli) return;
            // rise goes 0→1 over the first 0.8 s; leave goes 0→1 from 7.2 s to the end at 7.8 s.
            float rise = Mathf.Clamp01(t / 0.8f), leave = Mathf.Clamp01((t - 7.2f) / 0.6f);
            float ang = (a0 + t * 52f) * Mathf.Deg2Rad;
            // Orbits 42 from B at 52°/s, dropping from 70 to 26 high, then climbing 50 as it
            // leaves.
            heliPos = Ground(B) + new Vector3(Mathf.Cos(ang) * 42f, Mathf.Lerp(70f, 26f, rise) + leave * 50f, Mathf.Sin(ang) * 42f);
            heli.transform.position = heliPos;
            // (−sin, cos) is the tangent of the circle, so the nose points along the orbit; the
            // tilt adds nose-down pitch and bank.
            heli.transform.rotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang))) * Quaternion.Euler(10f, 0f, -14f);
            if (rotor) rotor.localRotation = Quaternion.Euler(0f, t * 1400f, 0f);
        }

        public override void Fixed(float t)
        {
            Stop();
            if (Passed(0.3f) || Passed(4f)) Bark(0.9f, 1.2f);
        }
    }

    // ---------------------------------------------------------------- bayonet rush

    private class BayonetRush : AttackScript
    {
        private Vector3 from, to;
        private GameObject blade;
        private const float DashAt = 1.1f, DashTime = 0.42f;

        public override float Duration => 2.1f;

        public override void Enter()
        {
            from = B;
            Vector3 dir = Flat(A - from);
            if (dir.sqrMagnitude < 1f) dir = Fwd;
            // The dash runs past the target by 26, clamped to 40–95 and kept 8 inside the
            // platform. A target 30 away gives a 56-long dash.
            to = OnPlatform(from + dir.normalized * Mathf.Clamp(dir.magnitude + 26f, 40f, 95f), 8f);
            // The lane resolves at 1.31 s, halfway through the 0.42 s dash.
            Lanes.Add(new Lane { From = from, To = to, Width = 6f, Coef = 4f, At = DashAt + 0.21f, Shown = 0.1f, Color = new Color(1f, 0.4f, 0.2f), Boom = false });
            Pose(CocoaAnimator.Pose.GrabCharge, DashAt, 0.5f);
            blade = Keep(new GameObject("Bayonet"));
            Fx.Box(blade.transform, new Vector3(0f, 0f, 1.6f), new Vector3(0.2f, 0.7f, 3.4f), Fx.Mat(new Color(0.8f, 0.82f, 0.85f), 0.95f, 0.5f));
            Fx.Box(blade.transform, Vector3.zero, new Vector3(0.6f, 0.9f, 0.6f), Fx.Mat(new Color(0.2f, 0.16f, 0.1f), 0.3f, 0f));
            if (Server) Gauntlet.Say("<color=#FFB840>Sergeant Cocoa:</color> \"FIX BAYONETS!\"");
        }

        public override void Frame(float t)
        {
            if (blade)
            {
                // The blade follows the mouth each frame, 1.2 below it, pointing along the boss's
                // forward.
                blade.transform.position = Mouth() + Vector3.down * 1.2f;
                blade.transform.rotation = Quaternion.LookRotation(Fwd);
            }
        }

        public override void Fixed(float t)
        {
            // Turns at up to 360°/s while winding up; from the dash onward the rate passed is 0.
            Face(to, t < DashAt ? 360f : 0f);
            if (t < DashAt) { Stop(); if (Passed(0.3f)) Bark(1f, 0.8f); return; }
            float tt = Mathf.Clamp01((t - DashAt) / DashTime);
            // Moves the boss along the line by teleport. At t = 1.31, tt = 0.5 puts him at the
            // midpoint, and dust bursts mark the path until tt reaches 1.
            Teleport(Vector3.Lerp(from, to, tt));
            if (tt < 1f) Vfx.Burst(Vector3.Lerp(from, to, tt) + Vector3.up * 2f, Khaki, new Color(0.5f, 0.45f, 0.35f), 6, new Vector2(2f, 6f), new Vector2(0.6f, 1.2f), new Vector2(0.4f, 0.8f));
        }
    }
}
