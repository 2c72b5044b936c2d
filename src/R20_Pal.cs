/*
 * Runs a capture mini-game in which the boss calls wild minions ("pals") that players weaken,
 * capture through interaction markers and then keep as allies that hurt the boss on a timer. On
 * the server, ServerUpdate runs every tick: it scans the wild and ally summon lists, opens a
 * marker prop for each wild pal below half health, sends unmarked pals home after a wait, resolves
 * throws that OnInteract queued, and fires the partner damage window. Shared state travels to
 * clients only through GauntletNet: counters in net.i, one pal netId per marker in net.i[4..11],
 * and the partner countdown in net.f[0], each marked dirty when it changes. Clients use that data
 * for the HUD, for markers that follow their pal, and for effects in OnEvent, keyed by the Ev
 * codes the server sends through ctx.Event. The boss's four attacks come from PickAttack, which
 * chooses an index, and MakeAttack, which turns it into one of the nested AttackScript classes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using Object = UnityEngine.Object;

namespace CocoaBoss
{
    // Realm 20 - Palworld
    //
    // Weaken a wild pal below half health, then Interact with its marker to throw a Pal Sphere (75%). A throw lands 0.9 s
    // later and captured pals join your party. Every 15 s each pal in your party hits Cocoapal for 1.5%. A pal left wild
    // for 35 s runs home and heals Cocoapal 2%.

    public class R20_Pal : Realm
    {
        // ---------- tuning ----------------------------------------------------------------------
        private const int Slots = 8;             // weakened-pal markers
        /// <summary>
        /// Land compares the live ally count against this: a capture below the cap summons an ally,
        /// and a capture at the cap deals 3% boss damage instead. The HUD shows it as the party
        /// size.
        /// </summary>
        private const int MaxAllies = 6;
        /// <summary>
        /// CallPals summons only up to this many wild pals. PickAttack has its own separate
        /// threshold of 6 wild pals before it stops choosing that attack.
        /// </summary>
        private const int MaxWild = 8;
        /// <summary>
        /// OnInteract compares a uniform roll in [0,1) against this value, so rolls below 0.75
        /// capture. A pending forceCapture replaces the roll.
        /// </summary>
        private const float CaptureChance = 0.75f;
        /// <summary>
        /// Seconds between partner windows. It is also the denominator of the HUD bar fill.
        /// </summary>
        private const float PartnerEvery = 15f;
        /// <summary>
        /// ctx.Damage receives PartnerDamage times the ally count, but the chat text formats 1.5f
        /// times the count on its own, so the two numbers must be changed together.
        /// </summary>
        private const float PartnerDamage = 0.015f;   // per pal, 6 pals = 9% per window
        /// <summary>
        /// A wild pal with no marker and no pending throw that was first seen more than this many
        /// seconds ago is killed and heals the boss. Its clock starts when it is first seen and
        /// does not reset while it is marked, so a pal whose marker lapses late can run home on the
        /// very next tick.
        /// </summary>
        private const float WildPatience = 35f;
        /// <summary>
        /// Cooldown after a sphere breaks. Until it passes, ServerUpdate opens no new marker for
        /// that pal.
        /// </summary>
        private const float RetryAfter = 5f;

        // net.i: [0] allies, [1] captures, [2] wild, [3] unused, [4..11] pal bodyId per marker
        // net.f[0] = partner timer
        // prop slots 10..17 = pal markers
        private const int I_Allies = 0, I_Captures = 1, I_Wild = 2, I_PalId = 4;
        /// <summary>
        /// net.f[F_Partner] holds the seconds left until the next partner window. It is written
        /// only when the rounded-up value changes.
        /// </summary>
        private const int F_Partner = 0;
        /// <summary>
        /// Marker m uses prop slot SlotBase + m and net.i[I_PalId + m]. For example, prop slot 13
        /// is marker 3, and its pal id sits in net.i[7].
        /// </summary>
        private const int SlotBase = 10;

        /// <summary>
        /// These codes go from the server through ctx.Event and are matched in OnEvent, so a new
        /// code needs a case on both sides.
        /// </summary>
        private const int EvThrow = 1, EvCaptured = 2, EvBreak = 3, EvPartner = 4, EvReturn = 5, EvBoxFull = 6;

        private static readonly Color Sky = new Color(0.35f, 0.75f, 1f);
        private static readonly Color Grass = new Color(0.42f, 0.76f, 0.34f);
        private static readonly Color Alpha = new Color(1f, 0.8f, 0.25f);
        private static readonly Color Sphere = new Color(0.3f, 0.7f, 1f);
        private static readonly Color Enraged = new Color(1f, 0.3f, 0.25f);
        private static readonly Vector3 PalBoxPos = new Vector3(0f, 0f, -92f);

        /// <summary>
        /// Indexed by the numeric MinionKind value. The marker state that SpawnProp receives is
        /// also a kind, so PropContext uses this table to name the pal. PalFur and PalDark share
        /// the same index.
        /// </summary>
        private static readonly string[] PalNames = { "Chompkin", "Kabloomie", "Sparkit" };
        private static readonly Color[] PalFur = { new Color(1f, 0.7f, 0.3f), new Color(1f, 0.55f, 0.78f), new Color(0.55f, 1f, 0.72f) };
        private static readonly Color[] PalDark = { new Color(0.45f, 0.2f, 0.05f), new Color(0.42f, 0.1f, 0.25f), new Color(0.1f, 0.35f, 0.2f) };

        // ---------- state -----------------------------------------------------------------------
        private readonly Dictionary<uint, float> wildSince = new Dictionary<uint, float>();
        /// <summary>
        /// Maps a pal's netId to the earliest ctx.Time at which it may get a marker again after
        /// breaking free.
        /// </summary>
        private readonly Dictionary<uint, float> retryAt = new Dictionary<uint, float>();
        /// <summary>
        /// Throws waiting to land. While a throw is pending, its pal gets no new marker and cannot
        /// run home.
        /// </summary>
        private readonly List<Throw> throws = new List<Throw>();
        /// <summary>
        /// Absolute ctx.Time of the next partner window, kept only on the server. Clients see its
        /// remainder through net.f.
        /// </summary>
        private float partnerAt;
        /// <summary>
        /// Set to -1 to roll normally, 0 to force a break and 1 to force a capture. OnInteract uses
        /// it once and resets it to -1. Only AutoTest sets it.
        /// </summary>
        private int forceCapture = -1;
        /// <summary>
        /// Pos is a snapshot used if the pal is dead by landing time. Id is the netId used to look
        /// up throws and write retryAt.
        /// </summary>
        private class Throw { public CharacterBody Pal, Who; public MinionKind Kind; public Vector3 Pos; public bool Success; public float At; public uint Id; }

        // ---------- pitch -----------------------------------------------------------------------
        public override string Title { get { return "Pawlworld"; } }
        public override string Inspiration { get { return "Palworld"; } }
        public override string BossName { get { return "Cocoapal (Alpha)"; } }
        public override string Intro
        {
            get { return "Weaken his wild pals below half health, then Interact to throw a Pal Sphere and capture them. Every 15 s each pal in your party hits Cocoa with its Partner Skill."; }
        }
        public override Color Theme { get { return Sky; } }
        public override RealmPalette Palette
        {
            get { return RealmPalette.Make(new Color(0.28f, 0.58f, 1f), new Color(0.82f, 0.94f, 1f), new Color(0.55f, 0.82f, 0.55f), new Color(1.05f, 1.05f, 1f), 1.15f, new Color(1f, 0.97f, 0.9f), null, Grass); }
        }
        public override float SpeedBonus { get { return 0.55f; } }

        // ---------- helpers ---------------------------------------------------------------------
        private static MinionKind KindOf(CharacterBody b) { MinionTag t = b ? b.GetComponent<MinionTag>() : null; return t ? t.kind : MinionKind.Melee; }

        /// <summary>
        /// Does a linear scan over all live CharacterBody instances. It returns null for id 0, for
        /// a body that is not found, and for a body that is found but dead. It is used on both
        /// client and server.
        /// </summary>
        private static CharacterBody FindBody(uint id)
        {
            if (id == 0) return null;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                if (b && b.netId.Value == id) return b.healthComponent && b.healthComponent.alive ? b : null;
            return null;
        }

        // ---------- set pieces ------------------------------------------------------------------
        public override void BuildSet(Transform root, System.Random rng)
        {
            // Every random draw comes from the rng that is passed in, so the same seed always
            // produces the same layout.
            Material grass = Fx.Mat(new Color(0.38f, 0.7f, 0.3f), 0.15f, 0f), dirt = Fx.Mat(new Color(0.5f, 0.82f, 0.38f), 0.15f, 0f);

            // Grass tufts
            for (int i = 0; i < 9; i++)
            {
                // Tufts sit about every 40 degrees with up to 15 degrees of jitter. Any azimuth
                // between 245 and 295 is skipped, which keeps that arc clear. For example, i = 6
                // lands between 240 and 255 and survives only below 245.
                float az = i * 40f + (float)rng.NextDouble() * 15f;
                if (az > 245f && az < 295f) continue;
                Vector3 p = Polar(az, 96f + (float)rng.NextDouble() * 12f);
                Fx.Egg(root, p, new Vector3(16f, 1.6f, 11f) * (0.8f + (float)rng.NextDouble() * 0.5f), grass, Quaternion.Euler(0, (float)rng.NextDouble() * 180f, 0), 8, 14, 0.08f, i);
            }
            // Seven flat dirt patches at fixed 51-degree steps, each 30 to 80 units out, sit
            // almost flush with the floor.
            for (int i = 0; i < 7; i++)
                Fx.Egg(root, Polar(i * 51f + 20f, 30f + (float)rng.NextDouble() * 50f, 0.03f),
                    new Vector3(10f, 0.05f, 7f), dirt, Quaternion.Euler(0, (float)rng.NextDouble() * 180f, 0), 4, 14, 0f);

            // Pine trees
            Material trunk = Fx.Mat(new Color(0.5f, 0.33f, 0.2f), 0.1f, 0f);
            Material[] needle = { Fx.Mat(new Color(0.3f, 0.66f, 0.28f), 0.2f, 0f), Fx.Mat(new Color(0.42f, 0.75f, 0.3f), 0.2f, 0f), Fx.Mat(new Color(0.55f, 0.8f, 0.35f), 0.2f, 0f) };
            for (int i = 0; i < 15; i++)
            {
                // With 24-degree steps starting at 7, only i = 11 (at 271) falls inside the 250 to
                // 290 gap. Its neighbours at 247 and 295 are kept, so 14 trees are built.
                float az = i * 24f + 7f;
                if (az > 250f && az < 290f) continue;
                Vector3 p = Polar(az, 100f + (float)rng.NextDouble() * 12f);
                // Each tree gets its own transform at its spot, so the trunk and crown are placed
                // with local offsets.
                Transform t = new GameObject("Tree").transform; t.SetParent(root, false); t.position = p;
                float h = 6f + (float)rng.NextDouble() * 3f;
                Fx.Cyl(t, Vector3.zero, 0.9f, 0.6f, h, trunk, 8);
                // The crown sits 3 units above the trunk top, whose height is 6 to 9. Needle
                // materials cycle through the three shades by i % 3.
                Fx.Egg(t, new Vector3(0, h + 3f, 0), new Vector3(5f, 4.4f, 5f) * (0.85f + (float)rng.NextDouble() * 0.4f), needle[i % 3], null, 8, 12, 0.12f, i);
            }

            // Fences
            Material fence = Fx.Mat(new Color(0.72f, 0.52f, 0.32f), 0.15f, 0f);
            for (int i = 0; i < 9; i++)
            {
                // Nine 10-degree segments span -40 to 50 degrees at radius 78, and each iteration
                // puts a post at its start. For i = 8, the segment runs from 40 to 50.
                float a = -40f + i * 10f, b = a + 10f;
                Vector3 p0 = Polar(a, 78f), p1 = Polar(b, 78f);
                Fx.Cyl(root, p0, 0.3f, 0.3f, 2.2f, fence, 6);
                Vector3 c = (p0 + p1) * 0.5f; Vector3 d = p1 - p0;
                // The rails are oriented along the segment, and their z length equals the
                // post-to-post distance. Two rails sit at heights 1.0 and 1.8.
                Quaternion rot = Quaternion.LookRotation(d.normalized);
                Fx.Box(root, c + Vector3.up * 1.0f, new Vector3(0.2f, 0.3f, d.magnitude), fence, rot);
                Fx.Box(root, c + Vector3.up * 1.8f, new Vector3(0.2f, 0.3f, d.magnitude), fence, rot);
            }
            // This adds the closing post at 50 degrees, the end of the last segment, which the
            // loop does not place.
            Fx.Cyl(root, Polar(50f, 78f), 0.3f, 0.3f, 2.2f, fence, 6);

            // Pal box
            Transform box = new GameObject("PalBox").transform; box.SetParent(root, false); box.position = PalBoxPos;
            // Berry bushes keep 8 units clear of PalBoxPos so they do not grow through this base.
            Fx.Cyl(box, Vector3.zero, 4.5f, 3.8f, 1.6f, Fx.Mat(new Color(0.6f, 0.6f, 0.65f), 0.2f, 0f));
            Fx.Cyl(box, new Vector3(0, 1.6f, 0), 3f, 2.6f, 0.8f, Fx.Mat(new Color(0.5f, 0.5f, 0.55f), 0.2f, 0f), 8, null, false);
            // The crystal is a separate child so that Spin and Bob move only it, not the base.
            Transform crystal = new GameObject("Crystal").transform; crystal.SetParent(box, false); crystal.localPosition = new Vector3(0, 6.5f, 0);
            Fx.Egg(crystal, Vector3.zero, new Vector3(2f, 3.8f, 2f), Fx.Mat(Sphere, 0.9f, 2f), null, 4, 6);
            Fx.Egg(crystal, Vector3.zero, new Vector3(2.6f, 4.4f, 2.6f), Fx.Glow(new Color(Sphere.r, Sphere.g, Sphere.b, 0.18f)), null, 6, 8);
            crystal.gameObject.AddComponent<Spin>().speed = 35f;
            crystal.gameObject.AddComponent<Bob>().amplitude = 0.4f;
            Fx.Light(box, new Vector3(0, 6f, 0), Sphere, 22f, 3f);
            Fx.Text(box, new Vector3(0, 12f, 0), "PAL BOX", Sphere, 1.4f);

            // Campfire
            Transform fire = new GameObject("Campfire").transform; fire.SetParent(root, false); fire.position = new Vector3(-58f, 0, -42f);
            // Eight stones at 45-degree steps ring the fire at radius 2.2.
            for (int i = 0; i < 8; i++)
                Fx.Ball(fire, Quaternion.Euler(0, i * 45f, 0) * Vector3.forward * 2.2f, 0.55f, Fx.Mat(new Color(0.55f, 0.55f, 0.58f), 0.2f, 0f), 5, 7);
            // The 90-degree z rotation lays each log flat, and the three logs sit 60 degrees apart
            // so they cross.
            for (int i = 0; i < 3; i++)
                Fx.Cyl(fire, new Vector3(0, 0.4f, 0), 0.3f, 0.3f, 3.2f, trunk, 6, Quaternion.Euler(0, i * 60f, 90f), false);
            Vfx.Smoke(fire, new Vector3(0, 0.8f, 0), new Color(1f, 0.55f, 0.15f, 0.9f), 18f, new Vector2(0.6f, 1.3f), new Vector2(0.5f, 1.0f), 0.6f, 2.2f);
            Vfx.Smoke(fire, new Vector3(0, 3f, 0), new Color(0.6f, 0.6f, 0.6f, 0.35f), 4f, new Vector2(1.5f, 3f), new Vector2(2.0f, 4.0f), 0.5f, 1.5f);
            // UpdateSet finds this light by the path Campfire/FireLight, so renaming either object
            // stops the flicker.
            Fx.Light(fire, new Vector3(0, 1.5f, 0), new Color(1f, 0.6f, 0.25f), 22f, 3f).name = "FireLight";
            for (int i = 0; i < 3; i++)
            {
                float a = i * 120f + 30f;
                // Three benches at 30, 150 and 270 degrees sit 5 units from the fire, each rotated
                // to face it.
                Vector3 seat = fire.position + Quaternion.Euler(0, a, 0) * Vector3.forward * 5f;
                Fx.Box(root, seat + Vector3.up * 0.4f, new Vector3(2.4f, 0.8f, 0.9f), fence,
                    Quaternion.LookRotation(fire.position - seat), true);
            }

            // Berry bushes in the grass
            Material berry = Fx.Mat(new Color(0.25f, 0.55f, 0.2f), 0.1f, 0f);
            Color[] bc = { new Color(1f, 0.95f, 0.4f), new Color(1f, 0.55f, 0.7f), Color.white, new Color(0.65f, 0.55f, 1f), new Color(1f, 0.6f, 0.3f) };
            // There are 45 attempts at radius 18 to 110. Any that land within 8 units of the pal
            // box are skipped, so fewer bushes may appear.
            for (int i = 0; i < 45; i++)
            {
                float az = (float)rng.NextDouble() * 360f, r = 18f + (float)rng.NextDouble() * 92f;
                Vector3 pos = Polar(az, r);
                if (Vector3.Distance(pos, PalBoxPos) < 8f) continue;
                Fx.Cyl(root, pos, 0.06f, 0.06f, 0.7f, berry, 4, null, false, false);
                // The berry colour follows the loop index, skipped attempts included, through the
                // five colours.
                Fx.Ball(root, pos + Vector3.up * 0.8f, 0.28f, Fx.Mat(bc[i % bc.Length], 0.3f, 0.3f), 4, 6);
            }
        }

        public override void UpdateSet(Transform root, float t)
        {
            // The light is looked up by path on every call, so a missing light only skips the
            // flicker. Perlin noise keeps the intensity at about 2.6 to 4.2.
            Transform fl = root.Find("Campfire/FireLight");
            if (fl) { Light l = fl.GetComponent<Light>(); if (l) l.intensity = 2.6f + Mathf.PerlinNoise(t * 4f, 0.3f) * 1.6f; }
        }

        // ---------- sky -------------------------------------------------------------------------
        public override void BuildSkyDecor(Transform decor, float R)
        {
            // Uses a fixed seed, so the sky decor is the same on every build, independent of the
            // set's rng.
            System.Random rng = new System.Random(20);
            Material isl = Fx.Glow(new Color(0.55f, 0.42f, 0.32f, 0.95f)), plat = Fx.Glow(new Color(0.45f, 0.8f, 0.4f, 0.95f)), cloud = Fx.Glow(new Color(1, 1, 1, 0.85f));

            for (int i = 0; i < 6; i++)
            {
                // The negative pitch raises each island about 6 to 24 degrees above the horizon.
                // Yaw takes one 60-degree sector per island plus up to 30 degrees of jitter, which
                // spreads six islands around the sky.
                Vector3 dir = Quaternion.Euler(-(float)rng.NextDouble() * 18f - 6f, i * 60f + (float)rng.NextDouble() * 30f, 0) * Vector3.forward;
                Transform island = new GameObject("Island").transform; island.SetParent(decor, false); island.localPosition = dir * R * 0.68f;
                // Island size is 3% to 5.5% of R. Islands sit at 0.68 R and clouds at 0.74 R, so
                // clouds are placed farther out.
                float s = R * (0.03f + (float)rng.NextDouble() * 0.025f);
                Fx.Cyl(island, Vector3.down * s * 1.6f, s * 0.15f, s, s * 1.6f, isl, 9, null, false);
                Fx.Egg(island, Vector3.zero, new Vector3(s * 1.02f, s * 0.18f, s * 1.02f), plat, null, 6, 10);
                Fx.Ball(island, new Vector3(s * 0.3f, s * 0.5f, 0), s * 0.3f, plat, 5, 8);
                island.gameObject.AddComponent<Bob>().amplitude = R * 0.006f;
            }
            for (int i = 0; i < 12; i++)
            {
                Vector3 dir = Quaternion.Euler(-(float)rng.NextDouble() * 28f - 4f, (float)rng.NextDouble() * 360f, 0) * Vector3.forward;
                Transform c = new GameObject("Cloud").transform; c.SetParent(decor, false); c.localPosition = dir * R * 0.74f;
                // Five puffs are spaced along local x at (k - 2) steps, so the middle puff (k = 2)
                // is centred on the cloud's origin.
                for (int k = 0; k < 5; k++)
                    Fx.Ball(c, new Vector3((k - 2) * R * 0.022f, (float)rng.NextDouble() * R * 0.012f, 0), R * (0.02f + (float)rng.NextDouble() * 0.014f), cloud, 6, 10);
            }
        }

        // ---------- boss ------------------------------------------------------------------------
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Eye and mouth materials pass through unchanged. Dark parts get one fixed dark blue,
            // and every other part is blended 65% toward a pale blue.
            if (info.Eye || info.Mouth) return m;
            if (info.Dark) return Fx.Mat(new Color(0.12f, 0.16f, 0.3f), 0.5f);
            return Fx.Mat(Color.Lerp(info.Color, new Color(0.72f, 0.86f, 1f), 0.65f), 0.15f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            Material white = Fx.Mat(new Color(0.85f, 0.93f, 1f), 0.1f, 0f);

            // Breast egg
            OnPart(parts.Torso, Fx.Egg(null, Vector3.zero, new Vector3(3.8f, 3.2f, 2.4f), white, null, 8, 12, 0.3f, 20),
                parts.BodyCenter + new Vector3(0f, 1.2f, 4.0f));

            // Pal-style passenger saddle with a rifle resting in it
            {
                // The saddle is built under its own root at the origin, so every child offset is
                // relative to the saddle. OnPart attaches the whole group to the torso at the end.
                GameObject saddleGo = new GameObject("Saddle");
                Material leather = Fx.Mat(new Color(0.48f, 0.28f, 0.14f), 0.3f, 0f);
                Material gun = Fx.Mat(new Color(0.18f, 0.19f, 0.21f), 0.7f, 0f);
                Material strap = Fx.Mat(new Color(0.3f, 0.18f, 0.1f), 0.2f, 0f);
                Fx.Box(saddleGo.transform, Vector3.zero, new Vector3(5.2f, 0.6f, 4.4f), leather);                      // pad
                Fx.Box(saddleGo.transform, new Vector3(0, 0.6f, -2.0f), new Vector3(4f, 1.2f, 0.6f), leather);        // backrest
                Fx.Box(saddleGo.transform, new Vector3(0, 0.5f, 2.0f), new Vector3(1.4f, 1f, 0.6f), leather);         // front lip
                Fx.Box(saddleGo.transform, new Vector3(0, -1.8f, 0), new Vector3(7.4f, 0.3f, 0.8f), strap);           // belly strap
                // the rifle: body, stock, barrel, grip, scope
                Transform rifle = new GameObject("Rifle").transform; rifle.SetParent(saddleGo.transform, false);
                // The rifle sits beside the pad, offset 2.9 along local x.
                rifle.localPosition = new Vector3(2.9f, 0.4f, 0);
                Fx.Box(rifle, Vector3.zero, new Vector3(0.6f, 0.9f, 4.4f), gun);
                Fx.Box(rifle, new Vector3(0, -0.1f, -3.0f), new Vector3(0.5f, 1.1f, 1.8f), Fx.Mat(new Color(0.4f, 0.28f, 0.18f), 0.3f, 0f));
                // The 90-degree x rotation lays the barrel cylinder along the rifle's z axis, in
                // front of the body.
                Fx.Cyl(rifle, new Vector3(0, 0.15f, 2.2f), 0.18f, 0.18f, 2.6f, gun, 8, Quaternion.Euler(90f, 0, 0), false);
                Fx.Box(rifle, new Vector3(0, -0.9f, 0.6f), new Vector3(0.4f, 1.2f, 0.6f), gun, Quaternion.Euler(-15f, 0, 0));
                Fx.Box(rifle, new Vector3(0, 0.7f, 0.2f), new Vector3(0.3f, 0.5f, 1.2f), gun);
                OnPart(parts.Torso, saddleGo, parts.BodyCenter + new Vector3(0f, 3.1f, -0.6f));
            }

            // Alpha ring
            Transform ring = new GameObject("AlphaRing").transform; ring.SetParent(extras, false); ring.localPosition = new Vector3(0, 1.2f, 0);
            Fx.Hoop(ring, Vector3.zero, 9f, 0.3f, Fx.Glow(new Color(Alpha.r, Alpha.g, Alpha.b, 0.75f)), Quaternion.Euler(90, 0, 0), 48);
            // Six beads at 60-degree steps sit at radius 9, the same radius as the hoop, so they
            // ride on the ring.
            for (int k = 0; k < 6; k++)
                Fx.Ball(ring, Quaternion.Euler(0, k * 60f, 0) * Vector3.forward * 9f, 0.6f, Fx.Glow(new Color(1f, 0.95f, 0.6f, 0.9f)), 5, 7);
            Fx.Text(extras, new Vector3(0f, 16.5f, 0f), "ALPHA", Alpha, 1.6f);
            Vfx.Smoke(extras, new Vector3(0, 1f, 0), new Color(1f, 0.85f, 0.35f, 0.4f), 8f, new Vector2(1f, 2f), new Vector2(1f, 2f), 7f, 1.2f);
            Fx.Light(extras, new Vector3(0, 4f, 0), Alpha, 24f, 2f);
        }

        public override void UpdateCocoaExtras(Transform extras, float t)
        {
            // Found by the name AlphaRing given in BuildCocoaExtras. It spins at 45 degrees per
            // second and bobs 0.4 around the same 1.2 height it was built at.
            Transform r = extras.Find("AlphaRing");
            if (r) { r.localRotation = Quaternion.Euler(0, t * 45f, 0); r.localPosition = new Vector3(0, 1.2f + Mathf.Sin(t * 2f) * 0.4f, 0); }
        }

        // ---------- minions ---------------------------------------------------------------------
        public override void DressMinion(Transform model, MinionKind kind, int variant, bool ally)
        {
            // The kind's numeric value selects fur and dark colours from the shared tables.
            // variant % 3 picks the headgear, and allies get a different retint amount plus a
            // sphere collar.
            int i = (int)kind;
            Fx.Retint(model, PalFur[i], PalDark[i], ally ? 0.5f : 0f);
            Material dark = Fx.Mat(PalDark[i]);
            switch (variant % 3)
            {
                case 0: // tuft + petal
                    Fx.Cyl(model, new Vector3(0, 11f, 4.4f), 0.25f, 0.2f, 1.6f, Fx.Mat(new Color(0.3f, 0.6f, 0.2f), 0.2f), 6, null, false);
                    Fx.Egg(model, new Vector3(0.9f, 12.6f, 4.4f), new Vector3(1.2f, 0.3f, 0.7f), Fx.Mat(new Color(0.4f, 0.85f, 0.3f)), Quaternion.Euler(0, 0, 25));
                    break;
                case 1: // antennae
                    Fx.Cyl(model, new Vector3(-1.3f, 10.6f, 4.4f), 0.5f, 0.05f, 2.2f, dark, 6, Quaternion.Euler(0, 0, 20), false);
                    Fx.Cyl(model, new Vector3(1.3f, 10.6f, 4.4f), 0.5f, 0.05f, 2.2f, dark, 6, Quaternion.Euler(0, 0, -20), false);
                    break;
                default: // bigger crest egg
                    Fx.Egg(model, new Vector3(0, 11.2f, 4.0f), new Vector3(1.6f, 1.2f, 1.6f), Fx.Mat(Color.Lerp(PalFur[i], Color.white, 0.5f), 0.1f), null, 6, 8, 0.3f, variant);
                    break;
            }
            if (ally)
            {
                // The collar ring is tilted 60 degrees so it sits around the neck. A small Pal
                // Sphere and a light are placed with it.
                Fx.Cyl(model, new Vector3(0, 6.4f, 3.4f), 2.4f, 2.5f, 0.7f, Fx.Mat(Sphere, 0.6f, 1.2f), 14, Quaternion.Euler(60, 0, 0), false, false);
                PalSphere(model, new Vector3(0, 5.4f, 5.4f), 0.6f);
                Fx.Light(model, new Vector3(0, 6f, 0), Sphere, 8f, 1.2f);
            }
        }

        // A Pal Sphere: blue top half, white bottom half, dark centre band, glowing button.
        private static GameObject PalSphere(Transform parent, Vector3 pos, float r)
        {
            // A null parent is allowed, which leaves the sphere at scene root. OnEvent's thrown
            // sphere and SphereThrow's projectile use this.
            GameObject g = new GameObject("PalSphere"); if (parent) g.transform.SetParent(parent, false); g.transform.localPosition = pos;
            Fx.Egg(g.transform, new Vector3(0, r * 0.02f, 0), new Vector3(r, r, r), Fx.Mat(Sphere, 0.8f, 0.8f), null, 8, 12);          // top half
            // The white lower half is flattened to 0.55 r and widened slightly so it covers the
            // blue egg's lower part. The band is wider again so it shows over both halves.
            Fx.Egg(g.transform, new Vector3(0, -r * 0.05f, 0), new Vector3(r * 1.01f, r * 0.55f, r * 1.01f), Fx.Mat(Color.white, 0.7f), null, 6, 12);   // bottom half
            Fx.Cyl(g.transform, new Vector3(0, -r * 0.08f, 0), r * 1.03f, r * 1.03f, r * 0.16f, Fx.Mat(new Color(0.12f, 0.12f, 0.15f), 0.5f), 14, null, false);       // band
            Fx.Ball(g.transform, new Vector3(0, 0f, r), r * 0.22f, Fx.Mat(Color.white, 0.9f, 1.5f), 5, 7);                              // emissive light button
            Fx.NoShadows(g);
            return g;
        }

        // ---------- pal markers -----------------------------------------------------------------
        public override string PropContext(int slot, int state) { return "Throw a Pal Sphere at the weakened " + PalNames[Mathf.Clamp(state, 0, 2)] + " (75%)"; }

        /// <summary>
        /// Availability depends only on the slot being in 10..17 and on its net entry holding a
        /// nonzero pal id.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            return net && slot >= SlotBase && slot < SlotBase + Slots && net.i[I_PalId + slot - SlotBase] != 0;
        }

        public override float PropRadius(int slot) { return 5f; }

        // The marker follows its pal
        public override bool PropFollow(int slot, int state, GauntletNet net, out Vector3 pos)
        {
            // The out parameter is assigned before any early return, as C# requires.
            pos = default;
            // Returns false unless this realm is the one active on the net object, so stale slots
            // from another realm do not move.
            if (!net || net.realm != Index || slot < SlotBase || slot >= SlotBase + Slots) return false;
            CharacterBody pal = FindBody((uint)net.i[I_PalId + slot - SlotBase]);
            if (!pal) return false;
            // Uses the foot position so the ring stays on the ground under a moving pal.
            pos = pal.footPosition;
            return true;
        }

        public override void BuildProp(Transform visual, int slot, int state)
        {
            // UpdateProp looks this child up as Visual/Mark, so it must keep the name Mark.
            Transform h = new GameObject("Mark").transform; h.SetParent(visual, false);
            GameObject ball = PalSphere(h, new Vector3(0, 5.2f, 0), 0.8f);
            ball.AddComponent<Spin>().speed = 120f;
            ball.AddComponent<Bob>().amplitude = 0.3f;
            Fx.FlatRing(h, Vector3.up * 0.2f, 3f, 0.35f, Fx.Glow(new Color(Sphere.r, Sphere.g, Sphere.b, 0.8f)), 32);
            Fx.Text(h, new Vector3(0, 7.2f, 0), "CAPTURE!", Sphere, 0.9f);
            Fx.Light(h, new Vector3(0, 4f, 0), Sphere, 10f, 2f);
        }

        // Hide the marker when its pal is gone
        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            Transform m = prop.Find("Visual/Mark");
            if (!m || !net || slot < SlotBase || slot >= SlotBase + Slots) return;
            // Hides the marker as soon as the pal is gone or dead on this machine, before the
            // server clears the slot. It toggles only when the state actually changes.
            bool alive = FindBody((uint)net.i[I_PalId + slot - SlotBase]) != null;
            if (m.gameObject.activeSelf != alive) m.gameObject.SetActive(alive);
        }

        // ---------- HUD -------------------------------------------------------------------------
        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // The HUD only reads values the server wrote into net.
            int allies = net.i[I_Allies];
            float t = net.f[F_Partner];
            // Fill is 1 - t / 15. At t = 15 the bar is empty, and at t = 3 it is 0.8 full. The
            // text rounds t up to whole seconds.
            hud.Bar(0, allies > 0 ? string.Format("Partner Skill in {0}s  ·  {1} pal{2} x 1.5%", Mathf.CeilToInt(t), allies, allies == 1 ? "" : "s")
                                  : "Partner Skill: capture a pal first!", 1f - Mathf.Clamp01(t / PartnerEvery), allies > 0 ? Sky : new Color(0.5f, 0.6f, 0.7f));
            hud.Line(string.Format("Party {0}/{1}  ·  Captured: {2}  ·  Wild pals: {3}", allies, MaxAllies, net.i[I_Captures], net.i[I_Wild]));
            bool weak = false;
            // Any nonzero marker id shows the capture prompt.
            for (int i = 0; i < Slots; i++) weak |= net.i[I_PalId + i] != 0;
            if (weak) hud.Box("<color=#5AC8FF><b>A wild pal is weakened!</b></color>  Walk up to it and press <b>Interact</b> to throw a Pal Sphere (75%).");
        }

        // ---------- events ----------------------------------------------------------------------
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            // Purely cosmetic. The a and b arguments mean different things per code: EvThrow reads
            // b as the thrower's netId, and EvPartner reads a as the flag for showing the banner.
            switch (kind)
            {
                case EvThrow:
                    // If b is 0 or the thrower is gone, the lob starts 6 units above the target.
                    CharacterBody who = FindBody((uint)b);
                    GameObject ball = PalSphere(null, Vector3.zero, 0.7f);
                    Lob lob = ball.AddComponent<Lob>();
                    lob.from = who ? who.corePosition + Vector3.up : pos + Vector3.up * 6;
                    lob.to = pos + Vector3.up * 0.7f;
                    Util.PlaySound("Play_UI_item_pickup", ball);
                    break;
                case EvCaptured:
                    GauntletHud.Say("CAPTURED!", Sphere, 2.2f);
                    Vfx.Burst(pos + Vector3.up * 1.5f, Sphere, Color.white, 80, new Vector2(4f, 14f), new Vector2(0.4f, 1.2f), new Vector2(0.6f, 1.2f));
                    Vfx.Flash(pos + Vector3.up * 2f, Sphere, 30f, 6f, 0.6f);
                    for (int i = 0; i < 5; i++)
                        Vfx.Burst(pos + Vector3.up * (2f + i), Alpha, Color.white, 10, new Vector2(2f, 6f), new Vector2(0.3f, 0.6f), new Vector2(0.4f, 0.8f));
                    break;
                case EvBreak:
                    GauntletHud.Say("It broke free!  The pal is ENRAGED!", Enraged, 2.2f);
                    Vfx.Burst(pos + Vector3.up * 1.5f, Enraged, Color.white, 60, new Vector2(4f, 12f), new Vector2(0.3f, 0.9f), new Vector2(0.4f, 0.9f));
                    break;
                case EvPartner:
                    CocoaPhaseController c = CocoaPhaseController.Active;
                    Vector3 tgt = c ? c.transform.position : Center + Vector3.up * 5f;
                    // The blue beam shrinks away over 0.6 s and is destroyed at 0.7 s. The white
                    // core inside it is destroyed at 0.5 s.
                    LineRenderer bl = Fx.Line(Sphere, 1.4f); CosmicFx.SetBeam(bl, pos, tgt, 1.4f, 0.1f);
                    bl.gameObject.AddComponent<ShrinkAway>().duration = 0.6f;
                    Object.Destroy(bl.gameObject, 0.7f);
                    LineRenderer core = Fx.Line(Color.white, 0.5f); CosmicFx.SetBeam(core, pos, tgt, 0.5f, 0.1f);
                    Object.Destroy(core.gameObject, 0.5f);
                    Vfx.Burst(tgt, Sphere, Alpha, 30, new Vector2(4f, 12f), new Vector2(0.4f, 1f), new Vector2(0.4f, 0.8f));
                    Vfx.Burst(pos, Sphere, Color.white, 16, new Vector2(2f, 6f), new Vector2(0.3f, 0.7f), new Vector2(0.4f, 0.7f));
                    // ServerUpdate sends a = 1 only for the first ally, so one window shows one
                    // banner however many pals fire.
                    if (a > 0.5f) GauntletHud.Say("PARTNER SKILL!", Sky, 1.6f);
                    break;
                case EvReturn:
                    Vfx.Burst(pos + Vector3.up, Alpha, Color.white, 40, new Vector2(3f, 10f), new Vector2(0.4f, 1f), new Vector2(0.5f, 1f));
                    Vfx.LightPillar(pos, 1.5f, 0.8f);
                    break;
                case EvBoxFull:
                    GauntletHud.Say("Party full - sent to the Pal Box!", Sphere, 2f);
                    break;
            }
        }

        // A thrown sphere: arcs from the thrower to the pal, then wobbles until the throw lands.
        private class Lob : MonoBehaviour
        {
            public Vector3 from, to;
            private float t0;

            /// <summary>
            /// The flight is timed from Start, not from creation.
            /// </summary>
            private void Start() { t0 = Time.time; transform.position = from; }

            private void Update()
            {
                float e = Time.time - t0;
                // In the first 0.5 s the sphere follows a parabola of height 8 u (1 - u) added to
                // a straight line. That peaks 2 units above the line at u = 0.5, while the sphere
                // tumbles at 900 degrees per second.
                if (e < 0.5f)
                {
                    float u = e / 0.5f;
                    transform.position = Vector3.Lerp(from, to, u) + Vector3.up * 8f * u * (1f - u);
                    transform.Rotate(Vector3.right, 900f * Time.deltaTime, Space.Self);
                }
                else
                {
                    transform.position = to;
                    // After landing it rocks up to 25 degrees about z, like a sphere deciding.
                    transform.rotation = Quaternion.Euler(0, 0, Mathf.Sin((e - 0.5f) * 22f) * 25f);
                }
                // It is destroyed at 0.95 s, just after the server's 0.9 s landing delay.
                if (e >= 0.95f) Object.Destroy(gameObject);
            }
        }

        // ---------- server ----------------------------------------------------------------------
        public override void ServerStart(RealmContext ctx)
        {
            // Resets every piece of per-run server state, including any leftover forced result.
            wildSince.Clear(); retryAt.Clear(); throws.Clear(); forceCapture = -1;
            partnerAt = ctx.Time + PartnerEvery;
            GauntletNet net = ctx.Net;
            if (!net) return;
            // Seeds the countdown so the HUD shows a full timer from the start.
            net.f[F_Partner] = PartnerEvery;
            net.Dirty();
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            // Both lists are fetched once per tick. Landings below query the ally count again
            // instead of reusing this list.
            List<CharacterBody> wild = ctx.SummonBodies(false);
            List<CharacterBody> allies = ctx.SummonBodies(true);

            // Markers whose pal is gone come off
            for (int i = 0; i < Slots; i++)
            {
                // A nonzero id that is missing from the wild list (dead, captured or sent home)
                // has its slot cleared and its prop removed.
                uint id = (uint)net.i[I_PalId + i];
                if (id != 0 && wild.Find(w => w.netId.Value == id) == null)
                {
                    net.i[I_PalId + i] = 0; ctx.RemoveProp(SlotBase + i); net.Dirty();
                }
            }
            // Offer captures
            foreach (CharacterBody w in wild)
            {
                uint id = w.netId.Value;
                // Records when a pal is first seen. Entries are not removed per pal, only cleared
                // at start and end.
                if (!wildSince.ContainsKey(id)) wildSince[id] = ctx.Time;
                bool hasMarker = MarkerOf(net, id) >= 0;
                bool thrown = throws.Exists(x => x.Id == id);
                float rt;
                // A marker opens only when all four conditions hold. For example, a pal at 40%
                // health that broke free at time 100 has retryAt 105 and gets its marker on the
                // first tick at or after 105.
                if (!hasMarker && !thrown && w.healthComponent.combinedHealthFraction < 0.5f && (!retryAt.TryGetValue(id, out rt) || ctx.Time >= rt))
                {
                    // If all eight slots are taken, this pal waits and is checked again on the
                    // next tick.
                    int slot = FreeMarker(net);
                    if (slot >= 0)
                    {
                        // The id is stored as an int. The prop state is the pal's kind, which
                        // PropContext and the marker name use.
                        net.i[I_PalId + slot] = (int)id; ctx.SpawnProp(SlotBase + slot, w.footPosition, (int)KindOf(w)); net.Dirty();
                        // Updated here so that a pal marked in this same tick is not sent home
                        // below.
                        hasMarker = true;
                    }
                }
                // Wild too long - the pal runs home and heals Cocoapal
                if (!hasMarker && !thrown && ctx.Time - wildSince[id] > WildPatience)
                {
                    // The event is sent before Suicide, while the foot position is still valid.
                    ctx.Event(EvReturn, w.footPosition, 0f);
                    w.healthComponent.Suicide();
                    ctx.HealBoss(0.02f);
                    ctx.Say("<color=#FFCC40>A wild pal ran home to its Alpha.</color> <style=cIsHealth>Cocoapal heals 2%.</style> <style=cIsUtility>Capture them before they leave!</style>");
                }
            }
            // Pending throws land
            for (int i = throws.Count - 1; i >= 0; i--)
                if (ctx.Time >= throws[i].At) { Throw th = throws[i]; throws.RemoveAt(i); Land(ctx, th, ctx.SummonBodies(true).Count); }

            // Partner skill
            float t = Mathf.Max(0f, partnerAt - ctx.Time);
            if (t <= 0f)
            {
                // The timer restarts even with an empty party, so windows keep coming every 15 s.
                partnerAt = ctx.Time + PartnerEvery;
                t = PartnerEvery;
                if (allies.Count > 0)
                {
                    for (int i = 0; i < allies.Count; i++) ctx.Event(EvPartner, allies[i].corePosition, i == 0 ? 1f : 0f);
                    // Damage is 0.015 per ally. For example, 4 allies deal 0.06, the text reads
                    // 6%, and 4 or more allies also stun the boss for 1.5 s.
                    ctx.Damage(PartnerDamage * allies.Count, string.Format("<color=#5AC8FF>Partner Skill!</color> <style=cIsDamage>{0} pal{1} blast Cocoapal for {2:0.#}%.</style>", allies.Count, allies.Count == 1 ? "" : "s", 1.5f * allies.Count));
                    if (allies.Count >= 4) ctx.Stun(1.5f, CocoaAnimator.Pose.Dazed);
                }
            }
            // The net value is written only when the whole displayed second changes. For example,
            // going from 14.6 to 14.2 leaves it alone, but dropping to 13.9 updates it to show 14.
            if (Mathf.CeilToInt(t) != Mathf.CeilToInt(net.f[F_Partner])) { net.f[F_Partner] = t; net.Dirty(); }
            // Counts are mirrored for the HUD only when they differ, which avoids marking net
            // dirty every tick.
            if (net.i[I_Allies] != allies.Count || net.i[I_Wild] != wild.Count)
            {
                net.i[I_Allies] = allies.Count; net.i[I_Wild] = wild.Count; net.Dirty();
            }
        }

        private static int MarkerOf(GauntletNet net, uint id)
        {
            // Compares against the id cast to int, the same way ServerUpdate stores it.
            for (int i = 0; i < Slots; i++) if (net.i[I_PalId + i] == (int)id) return i;
            return -1;
        }
        private static int FreeMarker(GauntletNet net)
        {
            // Returns the lowest free marker index, or -1 when all eight are in use.
            for (int i = 0; i < Slots; i++) if (net.i[I_PalId + i] == 0) return i;
            return -1;
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            // Ignores props outside the marker slot range.
            if (!net || prop.slot < SlotBase || prop.slot >= SlotBase + Slots) return;
            int m = prop.slot - SlotBase;
            uint id = (uint)net.i[I_PalId + m];
            CharacterBody pal = FindBody(id);
            // The slot and prop are cleared before the pal check, so a marker whose pal has died
            // simply vanishes with no throw.
            net.i[I_PalId + m] = 0;
            ctx.RemoveProp(prop.slot);
            net.Dirty();
            if (!pal) return;
            // The roll always happens first, and a pending forced result then replaces it and is
            // cleared.
            bool ok = ctx.Rng.NextDouble() < CaptureChance;
            if (forceCapture >= 0) { ok = forceCapture == 1; forceCapture = -1; }
            // The throw resolves in Land at least 0.9 s later. Pos saves where the pal stood in
            // case it dies in flight.
            throws.Add(new Throw { Pal = pal, Who = who, Kind = KindOf(pal), Pos = pal.footPosition, Success = ok, At = ctx.Time + 0.9f, Id = id });
            // Passes the thrower's netId in b so clients can start the lob at the thrower, or 0
            // when there is none.
            ctx.Event(EvThrow, pal.footPosition, 0f, who ? (int)who.netId.Value : 0);
        }

        private void Land(RealmContext ctx, Throw th, int allyCount)
        {
            GauntletNet net = ctx.Net;
            // Liveness is checked at landing time. A successful throw still counts, and still
            // summons or deals damage, even if the pal died in flight, using the saved position.
            bool palAlive = th.Pal && th.Pal.healthComponent && th.Pal.healthComponent.alive;
            Vector3 at = palAlive ? th.Pal.footPosition : th.Pos;
            string who = th.Who ? th.Who.GetUserName() : "Someone";
            // The pal's name is taken from the kind captured at throw time.
            string what = PalNames[(int)th.Kind];
            if (th.Success)
            {
                // The wild body is removed, and a new ally of the same kind owned by the thrower
                // is summoned in its place.
                if (palAlive) th.Pal.healthComponent.Suicide();
                ctx.Event(EvCaptured, at, 0f);
                net.i[I_Captures]++; net.Dirty();
                // With 5 allies a sixth is summoned. With 6 the pal goes to the box and the boss
                // takes 3%.
                if (allyCount < MaxAllies)
                {
                    ctx.Summon(th.Kind, at, true, th.Who);
                    ctx.Say("<color=#5AC8FF>CAPTURED!</color> <style=cIsHealing>" + who + " caught a " + what + ". It joins your party!</style>");
                }
                else
                {
                    ctx.Event(EvBoxFull, at, 0f);
                    ctx.Damage(0.03f, "<color=#5AC8FF>CAPTURED!</color> <style=cIsUtility>Party full - the " + what + " goes to the Pal Box,</style> <style=cIsDamage>and Cocoapal takes 3% from the shame.</style>");
                }
            }
            else
            {
                ctx.Event(EvBreak, at, 0f);
                // A pal still alive on a break gets WarCryBuff for 12 s and a 5 s retry delay. A
                // dead pal gets neither.
                if (palAlive) { ctx.Buff(th.Pal, RoR2Content.Buffs.WarCryBuff, 12f); retryAt[th.Id] = ctx.Time + RetryAfter; }
                ctx.Say("<color=#FF6050>The sphere breaks!</color> <style=cIsHealth>" + who + "'s " + what + " broke free and is enraged.</style> <style=cIsUtility>Try again in a moment.</style>");
            }
        }

        public override void ServerEnd(RealmContext ctx)
        {
            // partnerAt and forceCapture are left as they are here. ServerStart resets them.
            throws.Clear(); wildSince.Clear(); retryAt.Clear();
        }

        // Auto-test: summon a trio, weaken one, run a throw, let the partner skill fire
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            // Each call moves the scenario one step. It spawns three pals if none are wild, throws
            // at the first live marker, pushes wild[0] below half health, pulls the partner window
            // close once there are allies, and after 20 s makes every wild pal overdue to run
            // home.
            GauntletNet net = ctx.Net;
            if (!net) return;
            List<CharacterBody> wild = ctx.SummonBodies(false);
            if (wild.Count == 0)
            {
                for (int i = 0; i < 3; i++) ctx.Summon((MinionKind)i, player.footPosition + Quaternion.Euler(0, i * 120f, 0) * Vector3.forward * 12f, false);
                return;
            }
            for (int i = 0; i < Slots; i++)
            {
                RealmProp m = ctx.Prop(SlotBase + i);
                // The first forced throw (no captures and no retries yet) breaks. That adds a
                // retry entry, so later forced throws capture.
                if (m && net.i[I_PalId + i] != 0) { forceCapture = net.i[I_Captures] == 0 && retryAt.Count == 0 ? 0 : 1; OnInteract(ctx, m, player); break; }
            }
            CharacterBody w0 = wild[0];
            // Setting health to 40% puts the pal under the 0.5 marker threshold.
            if (w0.healthComponent.combinedHealthFraction >= 0.5f) w0.healthComponent.Networkhealth = w0.healthComponent.fullHealth * 0.4f;
            // Once allies exist, the next partner window is at most 1 s away.
            if (net.i[I_Allies] > 0) partnerAt = Mathf.Min(partnerAt, ctx.Time + 1f);
            // A first-seen time of -100 puts the elapsed time far past WildPatience.
            if (t > 20f) foreach (CharacterBody w in wild) wildSince[w.netId.Value] = -100f;
        }

        /// <summary>
        /// Matches the four cases in MakeAttack, indices 0 to 3.
        /// </summary>
        public override int AttackCount { get { return 4; } }
        public override int SignatureKind { get { return 0; } }
        public override float AttackInterval { get { return 3.1f; } }

        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            // One roll drives every branch below.
            float r = UnityEngine.Random.value;
            int wild = ctx.SummonBodies(false).Count;
            // With fewer than 2 wild pals, 40% of picks call more so there is something to
            // capture.
            if (wild < 2 && r < 0.4f) return 2;
            // Up close (under 14 units) the odds are 50% Stomp, 30% RifleBurst and 20%
            // SphereThrow. Farther out they are 45% RifleBurst, 30% SphereThrow, 15% CallPals and
            // 10% Stomp. For example, r = 0.6 at range picks 1.
            int pick = dist < 14f ? (r < 0.5f ? 3 : (r < 0.8f ? 0 : 1)) : (r < 0.45f ? 0 : (r < 0.75f ? 1 : (r < 0.9f ? 2 : 3)));
            // With 6 or more wild pals, a CallPals pick becomes RifleBurst.
            if (pick == 2 && wild >= 6) pick = 0;
            return pick;
        }

        /// <summary>
        /// Any index other than 0, 1 or 2 falls through to Stomp.
        /// </summary>
        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case 0: return new RifleBurst();
                case 1: return new SphereThrow();
                case 2: return new CallPals();
                default: return new Stomp();
            }
        }

        // --- 0: Rifle - three-shot bursts toward each target. ---------------------------------
        private class RifleBurst : AttackScript
        {
            public override float Duration { get { return 3.0f; } }
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.GrabCharge, 0.9f);
                System.Random rng = Rng(0);
                // Always fires at least one volley. With no tracked points it aims at A.
                int n = Mathf.Max(1, Points.Length);
                for (int w = 0; w < n; w++)
                {
                    Vector3 pt = Points.Length > 0 ? Points[w] : A;
                    Vector3 v = Velocities.Length > w ? Velocities[w] : Vector3.zero;
                    for (int burst = 0; burst < 3; burst++)
                    {
                        // Each shot leads the target by 0.35 s of its velocity per burst index, so
                        // burst 2 aims at pt + v * 0.7, measured flat from B.
                        Vector3 dir = Flat((pt + v * (0.35f * burst)) - B);
                        // A target almost on top of the boss would give a near-zero direction, so
                        // the boss's forward is used instead.
                        if (dir.sqrMagnitude < 1f) dir = Fwd;
                        dir = Quaternion.Euler(0, Range(rng, -4f, 4f), 0) * dir.normalized;
                        // Shots arrive at 1.05, 1.5 and 1.95 s, plus 0.08 s per extra target. Each
                        // lane is shown 0.85 s before it fires.
                        float arrive = 1.05f + burst * 0.45f + w * 0.08f;
                        Lanes.Add(new Lane
                        {
                            From = B + dir * 5f, To = OnPlatform(B + dir * 95f, 2f), Width = 1.8f, Coef = 1.8f,
                            Color = new Color(1f, 0.85f, 0.3f), Shown = arrive - 0.85f, At = arrive, Boom = false,
                            OnFire = (from, to) =>
                            {
                                // Three tracers from 3.5 units above the boss are stacked 0.3
                                // apart and fade within about 0.2 s.
                                Vector3 muzzle = Pos + Vector3.up * 3.5f;
                                for (int d = 0; d < 3; d++)
                                {
                                    LineRenderer bolt = Fx.Line(new Color(1f, 0.9f, 0.45f), 0.35f);
                                    CosmicFx.SetBeam(bolt, muzzle + Vector3.up * d * 0.3f, to + Vector3.up * (1f + d * 0.3f), 0.35f, 0.1f);
                                    Object.Destroy(bolt.gameObject, 0.12f + d * 0.04f);
                                }
                                Fx.LaneFlash(from, to, 1.2f, new Color(1f, 0.8f, 0.3f));
                                Vfx.Flash(muzzle, new Color(1f, 0.8f, 0.4f), 18f, 6f, 0.15f);
                            },
                        });
                    }
                }
            }
            public override void Fixed(float t)
            {
                Stop();
                CharacterBody tgt = Target;
                if (tgt) Face(tgt.corePosition, 160f);
                // These times match the first target's three shot arrivals.
                if (Passed(1.05f) || Passed(1.5f) || Passed(1.95f)) { Sound("Play_merc_sword_impact"); if (Anim) Anim.Bark(); }
            }
        }

        // --- 1: Pal Sphere - lobbed spheres that root players where they land. ----------------
        private class SphereThrow : AttackScript
        {
            /// <summary>
            /// Shared by the strike's damage radius and the root check in OnImpactServer.
            /// </summary>
            private const float Radius = 3.6f;
            public override float Duration { get { return 3.2f; } }
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 2.0f);
                System.Random rng = Rng(0);
                int n = Mathf.Max(1, Points.Length);
                for (int w = 0; w < n; w++)
                {
                    Vector3 pt = Points.Length > 0 ? Points[w] : A;
                    Vector3 v = Velocities.Length > w ? Velocities[w] : Vector3.zero;
                    for (int k = 0; k < 2; k++)
                    {
                        // Two spheres per target arrive at 1.4 and 2.0 s, plus 0.1 s per extra
                        // target. They lead by 0.5 and 0.9 s of velocity with up to 2.5 units of
                        // jitter.
                        float arrive = 1.4f + k * 0.6f + w * 0.1f;
                        Vector3 at = pt + v * (0.5f + k * 0.4f) + new Vector3(Range(rng, -2.5f, 2.5f), 0, Range(rng, -2.5f, 2.5f));
                        Strikes.Add(new Strike
                        {
                            At = arrive, Pos = OnPlatform(Ground(at), 3f), Radius = Radius, Coef = 1.6f,
                            Color = Sphere, Shown = arrive - 1f,
                            Visual = () => { GameObject g = PalSphere(null, Vector3.zero, 0.9f); Object.Destroy(g, 6f); return g; },
                            From = Mouth(), Travel = 0.9f, Arc = 10f, Spin = 600f,
                            OnImpact = p =>
                            {
                                Vfx.Burst(p + Vector3.up, Sphere, Color.white, 30, new Vector2(3f, 9f), new Vector2(0.3f, 0.8f), new Vector2(0.4f, 0.9f));
                            },
                            OnImpactServer = p =>
                            {
                                foreach (CharacterBody body in Players())
                                {
                                    // The check is horizontal distance within Radius plus the
                                    // body's radius, and height within 6. For example, a body of
                                    // radius 1 standing 4.2 away is inside 4.6 and is rooted for
                                    // 2.5 s.
                                    Vector3 d = body.footPosition - p;
                                    d.y = 0;
                                    if (d.magnitude <= Radius + body.radius && Mathf.Abs(body.footPosition.y - p.y) < 6f)
                                        body.AddTimedBuff(RoR2Content.Buffs.Entangle, 2.5f);   // rooted inside the sphere
                                }
                            },
                        });
                    }
                }
            }
            public override void Fixed(float t)
            {
                Stop();
                CharacterBody tgt = Target;
                if (tgt) Face(tgt.corePosition, 220f);
                if (Passed(0.5f)) Bark(0.9f, 1.15f, false);
            }
        }

        // --- 2: Call Pals - three wild pals around Cocoapal (capped at MaxWild). ---------------
        private class CallPals : AttackScript
        {
            /// <summary>
            /// Spots and kinds are chosen in Enter and reused in Fixed, so the telegraph markers
            /// and the summoned pals match.
            /// </summary>
            private readonly Vector3[] spots = new Vector3[3];
            private readonly MinionKind[] kinds = new MinionKind[3];
            public override float Duration { get { return 2.2f; } }
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.6f);
                System.Random rng = Rng(0);
                // Three spots 120 degrees apart, starting at a random angle, each 11 to 16 units
                // out.
                float a0 = Range(rng, 0f, 360f);
                for (int i = 0; i < 3; i++)
                {
                    spots[i] = OnPlatform(B + Quaternion.Euler(0, a0 + i * 120f, 0) * Vector3.forward * Range(rng, 11f, 16f), 8f);
                    kinds[i] = (MinionKind)rng.Next(3);
                    Keep(Fx.Marker(spots[i], 3f, PalFur[(int)kinds[i]]));
                }
            }
            public override void Fixed(float t)
            {
                Stop();
                if (Passed(0.3f)) Bark(1f, 0.9f, true);
                // Nothing below runs unless Passed(1.2f). The bursts then play on every machine,
                // and summoning continues only on the server.
                if (!Passed(1.2f)) return;
                foreach (Vector3 p in spots) Vfx.Burst(p + Vector3.up, Alpha, Color.white, 30, new Vector2(3f, 9f), new Vector2(0.4f, 1f), new Vector2(0.5f, 1f));
                if (!Server) return;
                GauntletHost h = GauntletHost.Instance;
                RealmContext ctx = h ? h.Ctx : null;
                if (ctx == null) return;
                // room is 8 minus the current wild count. With 6 wild only 2 of the 3 are
                // summoned, and with 8 or more none are.
                int room = MaxWild - ctx.SummonBodies(false).Count;
                for (int i = 0; i < 3 && i < room; i++) ctx.Summon(kinds[i], spots[i], false);
            }
        }

        // --- 3: Stomp leap - leaps toward the target and lands with a shockwave. ----------------
        private class Stomp : AttackScript
        {
            /// <summary>
            /// Wind-up lasts until 0.8 s, the boss is airborne until 1.45 s, and the impact lands
            /// at 1.45 s.
            /// </summary>
            private const float LeapAt = 0.8f, LandAt = 1.45f;
            private Vector3 land;
            public override float Duration { get { return 2.6f; } }
            public override void Enter()
            {
                Vector3 toMe = Flat(A - B);
                // The landing point lies toward A but is capped at 38 units from B.
                land = OnPlatform(B + Vector3.ClampMagnitude(toMe, 38f), 8f);
                Pose(CocoaAnimator.Pose.GrabCharge, LeapAt);
                // Shown = 0 telegraphs the landing circle from the start. The shockwave ring
                // starts at the same landing time.
                Strikes.Add(new Strike { At = LandAt, Pos = land, Radius = 8f, Coef = 3.5f, Color = Alpha, Shown = 0f });
                Waves.Add(new RingWave { At = LandAt, Center = land, Speed = 30f, MaxRadius = 60f, Height = 2f, Coef = 2.2f, Color = Alpha });
            }
            public override void Fixed(float t)
            {
                if (t < LeapAt) { Stop(); Face(land, 300f); return; }
                if (t < LandAt)
                {
                    // u runs from 0 to 1 across the air time. The height 18 * 4 * u * (1 - u)
                    // peaks at 18 when u = 0.5.
                    float u = (t - LeapAt) / (LandAt - LeapAt);
                    // Gravity is off while the position is set directly each step, so the arc is
                    // not pulled down.
                    Gravity(false);
                    Teleport(Vector3.Lerp(B, land, u) + Vector3.up * 18f * 4f * u * (1f - u));   // peaks mid-leap
                    return;
                }
                Gravity(true);
                Stop();
                if (Passed(LandAt)) { Sound("Play_beetle_queen_attack1"); Pose(CocoaAnimator.Pose.Bark, 0.6f); }
            }
            /// <summary>
            /// Restores gravity in case the attack ends before the step that lands.
            /// </summary>
            public override void Exit() { Gravity(true); }
        }
    }
}
