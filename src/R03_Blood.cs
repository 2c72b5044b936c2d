/*
 * Defines one boss realm: it builds a ruined arena, sky decoration, the boss's look and healing
 * vial props, then runs server-side rules and four attacks on top of a shared realm framework. On
 * the server, damage reports drive two loops: boss hits on players fill a per-player rally pool
 * and a shared beast meter, and player hits on the boss pay the pool back as healing and, while a
 * window is open, trigger a parry. ServerStart resets state, and ServerUpdate ends frenzy,
 * respawns vials, drains pools and publishes values to the net object every 0.1 s for UpdateHud to
 * read. Visual reactions travel as numbered events handled in OnEvent. The Lunge attack opens the
 * parry window, and the Howl attack feeds the beast meter by reaching back into the active realm
 * instance.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Random = System.Random;
namespace CocoaBoss
{
    // Bloodbark - Bloodborne: a moon-lit ruin with blood cobbles, spires, lamps and tilted coffins under a crimson moon.
    // The boss grows antlers and a mane; hitting players fills his Beasthood until he FRENZIES (faster move, quicker attacks).
    // Parry: he flashes red before a lunge - hit him inside the window to stun and expose him.
    // Rally: part of the damage a player takes can be won back by hitting him. Blood Vials around the arena heal.
    public class R03_Blood : Realm
    {
        public override string Title => "Bloodbark";
        public override string Inspiration => "Bloodborne";
        public override string BossName => "Cocoa, the Cleric Beast";
        public override string Intro => "When he flashes RED before a lunge, shoot him to PARRY (visceral attack!). Hit back right after he hurts you to Rally your health. Blood Vials heal.";
        /// <summary>
        /// Shared colours reused by the set, the boss materials, the HUD and the event effects, so
        /// a change here recolours all of them.
        /// </summary>
        private static readonly Color Crimson = new Color(0.85f, 0.10f, 0.15f), BloodDark = new Color(0.4f, 0.02f, 0.05f), Lamp = new Color(1f, 0.68f, 0.32f), Iron = new Color(0.12f, 0.11f, 0.12f), Slate = new Color(0.17f, 0.15f, 0.17f), Fur = new Color(0.13f, 0.09f, 0.07f);
        public override Color Theme => Crimson;
        public override RealmPalette Palette => RealmPalette.Make(new Color(0.10f, 0.03f, 0.08f), new Color(0.42f, 0.07f, 0.12f), new Color(0.09f, 0.04f, 0.06f), new Color(0.78f, 0.52f, 0.58f), 0.45f, new Color(1f, 0.5f, 0.5f), new Color(0.45f, 0f, 0.05f, 0.07f));

        // --- parry / rally state (server) ---
        struct Rally { public float pool, rate; }
        /// <summary>
        /// One entry per player the boss has hurt. An entry holds the heal still owed and its drain
        /// rate per second, and ServerUpdate removes it once the body is destroyed or dead.
        /// </summary>
        readonly Dictionary<CharacterBody, Rally> rally = new Dictionary<CharacterBody, Rally>();
        /// <summary>
        /// Per-vial time (ctx.Time) after which an empty slot respawns. Zero means the slot may
        /// respawn at once.
        /// </summary>
        readonly float[] vialBackAt = new float[Vials];
        /// <summary>
        /// beast runs 0 to 100, and frenzyUntil, nextSync, nextLunge and nextHowl are on ctx.Time.
        /// lastBeastHit and parryUntil are set and compared on Time.time instead, so those two must
        /// stay on that clock.
        /// </summary>
        float beast, frenzyUntil, lastBeastHit, nextSync, nextLunge, nextHowl, parryUntil;
        /// <summary>
        /// Static so that a new frenzy, or the frenzy-end event, can destroy the aura left by an
        /// earlier one.
        /// </summary>
        static GameObject frenzyAura;
        /// <summary>
        /// Index slots that ServerUpdate writes and UpdateHud reads.
        /// </summary>
        const int F_Beast = 0, F_Frenzy = 1;   // f[]
        const int I_Parries = 0, I_Vials = 1;  // i[]
        /// <summary>
        /// Values stored in the net object's step, switched between by AddBeast and ServerUpdate.
        /// </summary>
        const int StepHunt = 0, StepFrenzy = 1;
        /// <summary>
        /// Kinds passed to ctx.Event on the server and switched on in OnEvent. Zero is not used.
        /// </summary>
        const int EvParry = 1, EvFrenzy = 2, EvFrenzyEnd = 3, EvVial = 4, EvVialBack = 5, EvRally = 6;
        const int Vials = 3;
        /// <summary>
        /// Worked rally: a 100-damage boss hit adds 70 to the pool, the whole pool drains over 6 s,
        /// and hitting him for 80 returns min(pool, 40). Frenzy lasts 12 s, an empty vial returns
        /// after 30 s, and lunges come 15 to 20 s apart.
        /// </summary>
        const float RallyShare = 0.7f, RallyTime = 6f, RallyPerHit = 0.5f, FrenzyTime = 12f, VialRespawn = 30f, LungeEvery = 15f;

        /// <summary>
        /// The angle steps 120° per slot, 150, 270 and 390 (= 30), so the three vials sit evenly
        /// round a radius of 98. The same angle is passed to SpawnProp wherever a vial is placed.
        /// </summary>
        static Vector3 VialPos(int k) => Polar(150f + k * 120f, 98f, 0f);

        public override void BuildSet(Transform root, Random rng)
        {
            // Every random value in the set comes from the passed rng, in a fixed call order.
            // Adding or reordering Rand() calls shifts every later placement.
            float Rand() => (float)rng.NextDouble();
            // Moon-lit ruin floor: wet blood cobblestone disc
            var cobble = Fx.Tex("BloodCobble", Fx.Checker(new Color(0.16f, 0.14f, 0.15f), new Color(0.10f, 0.09f, 0.10f), 2, 8), Color.white, 0.35f);
            // The floor disc stops 0.4 short of R and sits 0.05 up, below the ring (0.07) and the
            // centre stain (0.06), so the layers do not overlap in depth.
            var floor = Fx.Disc(root, Vector3.up * 0.05f, R - 0.4f, cobble);
            // Scales the disc's UVs by 34 so the checker texture tiles many times across the floor
            // instead of stretching once. It writes into that disc's shared mesh.
            var fm = floor.GetComponent<MeshFilter>(); var uv = fm.sharedMesh.uv; for (int i = 0; i < uv.Length; i++) uv[i] *= 34f; fm.sharedMesh.uv = uv;
            Fx.FlatRing(root, Vector3.up * 0.07f, 58f, 1.6f, Fx.Mat(new Color(0.25f, 0.22f, 0.22f), 0.3f), 48);
            Fx.Disc(root, Vector3.up * 0.06f, 10f, Fx.Mat(BloodDark, 0.8f, 0.2f));

            var spireMat = Fx.Mat(Slate, 0.2f); var capMat = Fx.Mat(new Color(0.08f, 0.07f, 0.09f), 0.4f);
            var terraceMat = Fx.Mat(Lamp, 0.6f, 1.6f);
            // Fourteen spires spaced about 25.7° apart, each jittered up to 8° further round and
            // placed 104 to 114 units out.
            for (int i = 0; i < 14; i++)
            {
                var p = Polar(i * (360f / 14f) + Rand() * 8f, 104f + Rand() * 10f);
                var set = new GameObject("Spire").transform; set.SetParent(root, false); set.position = p;
                // Turns each spire so local +z points at the centre. The window boxes below are
                // then on the face turned away from the arena.
                set.rotation = Quaternion.LookRotation(Center - p);
                // Width 5 to 9 and height 20 to 42. The cap cone and both side spikes are placed
                // at height h, so they sit on the box top.
                float w = 5f + Rand() * 4f, h = 20f + Rand() * 22f;
                Fx.Box(set, new Vector3(0, h * 0.5f, 0), new Vector3(w, h, w), spireMat, collider: true);
                Fx.Cyl(set, new Vector3(0, h, 0), w * 0.72f, 0f, w * 2.2f, capMat, 4, Quaternion.Euler(0, 45f, 0), collider: true);
                Fx.Cyl(set, new Vector3(-w * 0.5f, h, -w * 0.5f), 0.5f, 0f, w * 1.2f, capMat, 4, collider: true);
                Fx.Cyl(set, new Vector3(w * 0.5f, h, -w * 0.5f), 0.5f, 0f, w * 1.2f, capMat, 4, collider: true);
                // Up to three lit windows at 30%, 52% and 74% of the height, each kept with 60%
                // chance. They sit 0.05 past the back face so they do not share its plane.
                for (int k = 0; k < 3; k++)
                    if (Rand() < 0.6f) Fx.Box(set, new Vector3((Rand() - 0.5f) * w * 0.5f, h * (0.3f + k * 0.22f), -w * 0.5f - 0.05f), new Vector3(0.9f, 1.8f, 0.2f), terraceMat);
            }
            // Great Yharnam lamps around the arena
            var iron = Fx.Mat(Iron, 0.5f);
            var glassMat = Fx.Mat(Lamp, 0.8f, 2.5f);
            for (int i = 0; i < 10; i++)
            {
                // Ten lamps every 36°, starting at 10°, on a fixed ring of radius 76 inside the
                // spires. They use no randomness.
                var p = Polar(i * 36f + 10f, 76f);
                var set = new GameObject("Lamp").transform; set.SetParent(root, false); set.position = p;
                Fx.Cyl(set, Vector3.zero, 0.5f, 0.4f, 0.8f, iron, 8, null, true);
                Fx.Cyl(set, new Vector3(0, 0.8f, 0), 0.18f, 0.14f, 7f, iron, 8, collider: true);
                Fx.Box(set, new Vector3(0, 8.3f, 0), new Vector3(0.9f, 1.2f, 0.9f), glassMat);
                Fx.Cyl(set, new Vector3(0, 8.9f, 0), 0.75f, 0.05f, 0.9f, iron, 4, Quaternion.Euler(0, 45f, 0), collider: true);
                Fx.Light(set, new Vector3(0, 8.2f, 0), Lamp, 20f, 2.6f);
            }

            // Tilted sealed coffins with brass lines
            var coffinMat = Fx.Mat(new Color(0.2f, 0.12f, 0.08f), 0.3f);
            var bloodLine = Fx.Mat(new Color(0.6f, 0.45f, 0.2f), 0.7f);
            // Nine coffins roughly every 40° with up to 20° of jitter, placed 50 to 90 units out,
            // between the lamps and the centre.
            for (int i = 0; i < 9; i++)
            {
                var p = Polar(i * 40f + Rand() * 20f, 50f + Rand() * 40f);
                // Coffins 0, 3 and 6 stand upright (tilted −75° on x). They get no colliders, so
                // only the flat ones block movement.
                bool upright = i % 3 == 0;
                var set = new GameObject("Coffin").transform; set.SetParent(root, false); set.position = p;
                set.rotation = Quaternion.Euler(upright ? -75f : 0f, Rand() * 360f, 0f);
                Fx.Box(set, new Vector3(0, 0.7f, 0.6f), new Vector3(2.4f, 1.4f, 3.6f), coffinMat, collider: !upright);
                Fx.Box(set, new Vector3(0, 0.7f, -1.9f), new Vector3(1.7f, 1.4f, 1.6f), coffinMat, collider: !upright);
                Fx.Box(set, new Vector3(0, 1.45f, 0), new Vector3(0.25f, 0.1f, 3.2f), bloodLine);
                Fx.Box(set, new Vector3(0, 1.45f, 1f), new Vector3(1.4f, 0.1f, 0.25f), bloodLine);
            }
            // Crimson smoke drifting through the ruin
            for (int i = 0; i < 5; i++)
            {
                // Five smoke sources 72° apart. Gravity is zeroed below so the particles drift
                // rather than fall.
                var p = Polar(i * 72f, 60f, 1.2f);
                var ps = Vfx.Smoke(root, p, new Color(0.7f, 0.08f, 0.12f, 0.16f), 3f, new Vector2(9, 16), new Vector2(6, 10), 36f, 0.35f, world: true).main;
                ps.gravityModifier = 0f;
            }
        }

        public override void BuildSkyDecor(Transform decor, float R)
        {
            // Crimson moon with halo
            var mpos = new Vector3(0.25f, 0.33f, 0.9f).normalized * R * 0.7f;
            var moon = Fx.Disc(decor, mpos, R * 0.15f, Fx.Glow(new Color(0.95f, 0.18f, 0.15f, 0.95f)));
            // The rotation is built from the direction back toward the origin plus a 90° tilt. The
            // halo copies it and sits 1% further out, so it stays parallel behind the moon.
            moon.transform.rotation = Quaternion.LookRotation(-mpos.normalized) * Quaternion.Euler(90f, 0, 0);
            var halo = Fx.Disc(decor, mpos * 1.01f, R * 0.24f, Fx.Glow(new Color(0.8f, 0.1f, 0.12f, 0.22f))); halo.transform.rotation = moon.transform.rotation;
            var sub = Fx.Glow(new Color(0.55f, 0.06f, 0.08f, 0.55f));
            // Fixed seed 3, so the moon spots and sky shapes come out the same on every build,
            // independent of the set's rng.
            var rng = new Random(3);
            // Six darker spots parented to the moon, each scattered within ±0.08 R and sized 0.012
            // to 0.032 R.
            for (int i = 0; i < 6; i++) { var d = Fx.Disc(moon.transform, new Vector3(((float)rng.NextDouble() - 0.5f) * R * 0.16f, 0.5f, ((float)rng.NextDouble() - 0.5f) * R * 0.16f), R * (0.012f + (float)rng.NextDouble() * 0.02f), sub, 16); d.transform.localRotation = Quaternion.identity; }
            // Dark kin shapes scattered across the sky
            var kinMat = Fx.Glow(new Color(0.08f, 0.02f, 0.05f, 0.7f));
            for (int i = 0; i < 9; i++)
            {
                // Pitch between 5° and 35° above the horizon with any heading. Each shape is
                // placed 0.66 R out and turned sideways to its direction.
                var dir = Quaternion.Euler(-(float)rng.NextDouble() * 30f - 5f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
                Fx.Egg(decor, dir * R * 0.66f, new Vector3(0.12f, 0.018f, 0.04f) * R, kinMat, Quaternion.LookRotation(dir) * Quaternion.Euler(0, 90f, 0), 6, 10);
            }
        }

        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Checks run in order: eye, mouth, dark, then everything else. Glint eye parts get a
            // paler colour and stronger emission (5 versus 4).
            if (info.Eye) return Fx.Mat(info.Glint ? new Color(1f, 0.7f, 0.6f) : new Color(1f, 0.1f, 0.08f), 0.95f, Crimson, info.Glint ? 5f : 4f);
            if (info.Mouth) return Fx.Mat(new Color(0.45f, 0.04f, 0.06f), 0.7f);
            if (info.Dark) return Fx.Mat(new Color(0.05f, 0.03f, 0.03f), 0.4f);
            // Any other part keeps 12% of its own colour and takes 88% of the dark fur tone.
            return Fx.Mat(Color.Lerp(info.Color, Fur, 0.88f), 0.12f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            var bone = Fx.Mat(new Color(0.55f, 0.48f, 0.4f), 0.3f);
            var hb = new GameObject("Horns"); var hm = new MeshBuilder();
            // s mirrors each antler: −1 builds the left one and +1 the right, from the same
            // offsets.
            foreach (float s in new[] { -1f, 1f })
            {
                var a = new Vector3(1.5f * s, 2f, -0.3f);
                // Three chained segments a to b to c to d, each rising and sweeping back, with
                // radius tapering from 0.45 to 0.1. The tines below branch off b and c.
                Vector3 b = a + new Vector3(1.4f * s, 2.2f, -0.8f), c = b + new Vector3(0.8f * s, 2.4f, -1.2f), d = c + new Vector3(0.2f * s, 1.6f, -1.2f);
                hm.Limb(a, b, 0.45f, 0.36f, bone, 8).Limb(b, c, 0.36f, 0.26f, bone, 8).Limb(c, d, 0.26f, 0.1f, bone, 8);
                hm.Limb(b, b + new Vector3(1.3f * s, 1.1f, 0.6f), 0.24f, 0.08f, bone, 6);
                hm.Limb(c, c + new Vector3(1.2f * s, 0.9f, 0.4f), 0.2f, 0.06f, bone, 6);
                hm.Limb(c, c + new Vector3(-0.3f * s, 1.4f, 0.8f), 0.18f, 0.05f, bone, 6);
            }
            hm.Spawn("Antlers", hb.transform, collider: false);
            // Kept in a field so UpdateCocoaExtras can sway the antlers each frame.
            horns = OnPart(parts.Head, hb, parts.HeadCenter).transform;
            // Mane down the back
            var mane = new GameObject("Mane"); var mm = Fx.Mat(new Color(0.08f, 0.05f, 0.04f), 0.1f);
            // Nine spikes step 0.9 back from z = 3, alternating x at ±0.6 and tilting ±15° to
            // match. Lengths cycle 1.6, 2.1, 2.6.
            for (int i = 0; i < 9; i++) Fx.Cyl(mane.transform, new Vector3(i % 2 == 0 ? -0.6f : 0.6f, 0, 3f - i * 0.9f), 0.6f, 0, 1.6f + (i % 3) * 0.5f, mm, 5, Quaternion.Euler(-35f, 0, i % 2 == 0 ? -15f : 15f), collider: true);
            OnPart(parts.Torso, mane, parts.BodyCenter + new Vector3(0, 2.6f, 0));
            // Drool
            var drool = new GameObject("Drool"); OnPart(parts.Head, drool, parts.HeadCenter + new Vector3(0, -1.7f, 2.4f));
            // A gravity modifier of 1.2 makes the drool particles fall from the jaw instead of
            // drifting like the arena smoke.
            var ds = Vfx.Smoke(drool.transform, Vector3.zero, new Color(0.6f, 0.02f, 0.05f, 0.95f), 9f, new Vector2(0.15f, 0.35f), new Vector2(0.6f, 1.1f), 0.6f, 0.2f, world: true).main;
            ds.gravityModifier = 1.2f;
            Fx.Light(extras, new Vector3(0f, 8f, 4f), Crimson, 18f, 1.5f);
        }

        Transform horns;
        public override void UpdateCocoaExtras(Transform extras, float t)
        {
            // Slow sway of up to 2° on x and 1.5° on z, at unrelated rates so the motion does not
            // visibly repeat. It is skipped before the antlers exist.
            if (horns) horns.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.9f) * 2f, 0f, Mathf.Sin(t * 1.3f) * 1.5f);
        }

        /// <summary>
        /// Every slot shows the same text. The 40% must be kept in step with the 40 passed to
        /// HealPlayer in OnInteract.
        /// </summary>
        public override string PropContext(int slot, int state) => "Drink Blood Vial (+40% health)";
        public override float PropRadius(int slot) => 3f;
        public override void BuildProp(Transform visual, int slot, int state)
        {
            Fx.Cyl(visual, Vector3.zero, 0.9f, 0.8f, 1f, Fx.Mat(Slate, 0.3f), 8, collider: true);
            var v = new GameObject("Vial").transform; v.SetParent(visual, false); v.localPosition = new Vector3(0f, 1.8f, 0);
            Fx.Cyl(v, Vector3.zero, 0.35f, 0.35f, 0.9f, Fx.Mat(Crimson, 0.9f, 1.5f), 10, collider: true);
            Fx.Cyl(v, new Vector3(0, 0.9f, 0), 0.35f, 0.14f, 0.35f, Fx.Mat(new Color(0.8f, 0.85f, 0.9f), 0.95f), 10, collider: true);
            Fx.Cyl(v, new Vector3(0, 1.25f, 0), 0.12f, 0.12f, 0.3f, Fx.Mat(new Color(0.45f, 0.3f, 0.2f), 0.2f), 6, collider: true);
            // Spin and bob are added to the vial child only, so the pedestal and its light stay
            // still.
            v.gameObject.AddComponent<Spin>().speed = 50f;
            v.gameObject.AddComponent<Bob>().amplitude = 0.15f;
            Fx.Light(visual, new Vector3(0f, 2f, 0f), Crimson, 9f, 2.5f);
        }

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // During frenzy the bar counts down. With 7.3 s left it reads "8s" (CeilToInt) and
            // fills to 7.3 / 12 ≈ 0.61. Otherwise it shows beast out of 100.
            if (net.step == StepFrenzy) hud.Bar(0, "FRENZY!  " + Mathf.CeilToInt(net.f[F_Frenzy]) + "s", net.f[F_Frenzy] / FrenzyTime, new Color(1f, 0.15f, 0.1f));
            else hud.Bar(0, "Beasthood  " + net.f[F_Beast].ToString("0") + "/100", net.f[F_Beast] / 100f, new Color(0.7f, 0.1f, 0.25f));
            // With no local body the rally bar shows as empty.
            float rp = me ? net.PA(me) : 0f;
            // The value is divided by 0.6, the cap AddRally applies as a fraction of full health,
            // so a player at the cap sees a full bar. Below 0.5% only the label shows.
            hud.Bar(1, rp > 0.005f ? "Rally  " + (rp * 100f).ToString("0") + "% - hit him back to win it back!" : "Rally", rp / 0.6f, new Color(1f, 0.55f, 0.25f));
            hud.Line("Parries: " + net.i[I_Parries] + "  ·  Blood Vials: " + net.i[I_Vials] + "/" + Vials + "  ·  <color=#FF5A5A>shoot him when he flashes red</color>");
        }

        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            // The boss controller may be absent. The parry sound then plays with no source object,
            // and the frenzy aura is skipped.
            var cocoa = CocoaPhaseController.Active;
            switch (kind)
            {
                case EvParry:
                    GauntletHud.Say("PARRIED!  VISCERAL ATTACK!", new Color(1f, 0.3f, 0.3f), 2.5f);
                    for (int i = 0; i < 4; i++) Vfx.Burst(pos + Vector3.up * i, Crimson, BloodDark, 100, new Vector2(10, 32), new Vector2(0.4f, 1.5f), new Vector2(0.8f, 2f));
                    CosmicFx.Shockwave(pos, Crimson, 26f, 0.6f);
                    Vfx.Flash(pos, Crimson, 60f, 10f, 0.7f);
                    Util.PlaySound("Play_merc_sword_impact", cocoa ? cocoa.gameObject : null);
                    break;
                case EvFrenzy:
                    GauntletHud.Say("THE BEAST FRENZIES", Crimson, 2.5f);
                    CosmicFx.Shockwave(pos, Crimson, 40f, 0.9f);
                    if (cocoa)
                    {
                        // Only one aura exists at a time. A second frenzy replaces the first
                        // instead of stacking.
                        if (frenzyAura) UnityEngine.Object.Destroy(frenzyAura);
                        var aura = new GameObject("FrenzyAura");
                        frenzyAura = aura;
                        aura.transform.position = cocoa.transform.position;
                        Fx.Ball(aura.transform, Vector3.zero, 9f, Fx.Glow(new Color(1f, 0.08f, 0.1f, 0.12f)), 10, 14);
                        Fx.Light(aura.transform, Vector3.zero, Crimson, 35f, 4f);
                        Vfx.Smoke(aura.transform, Vector3.zero, new Color(0.9f, 0.08f, 0.1f, 0.6f), 30f, new Vector2(1f, 2.5f), new Vector2(0.6f, 1.2f), 5f, 2f, world: true);
                        var follow = aura.AddComponent<Follow>();
                        follow.target = cocoa.transform;
                        follow.offset = Vector3.zero;
                        // a carries FrenzyTime from AddBeast, so the aura lasts about 12 s and at
                        // least 1 s. A parry removes it earlier through the frenzy-end event.
                        UnityEngine.Object.Destroy(aura, Mathf.Max(1f, a));
                    }
                    break;
                case EvFrenzyEnd:
                    if (frenzyAura) UnityEngine.Object.Destroy(frenzyAura);
                    Vfx.Burst(pos, BloodDark, Crimson, 60, new Vector2(4, 12), new Vector2(0.5f, 1.2f), new Vector2(0.6f, 1.2f));
                    break;
                case EvVial:
                    Vfx.Burst(pos + Vector3.up * 2f, Crimson, new Color(1f, 0.6f, 0.6f), 40, new Vector2(3, 9), new Vector2(0.3f, 0.8f), new Vector2(0.6f, 1.2f));
                    break;
                case EvVialBack:
                    Vfx.LightPillar(pos, 1.2f, 1f);
                    break;
                case EvRally:
                    Vfx.Burst(pos, new Color(1f, 0.55f, 0.25f), Color.white, 10, new Vector2(2, 5), new Vector2(0.2f, 0.5f), new Vector2(0.4f, 0.7f));
                    break;
            }
        }

        public override void ServerStart(RealmContext ctx)
        {
            // Runs before the realm starts. Every timer and pool is reset, so state from a
            // previous run cannot leak in.
            rally.Clear();
            // lastBeastHit starts at −10 so the first boss hit passes the 0.4 s throttle.
            beast = 0f; frenzyUntil = 0f; lastBeastHit = -10f; nextSync = 0f; parryUntil = 0f;
            // The first lunge comes no sooner than 8 s and the first howl no sooner than 12 s
            // after start.
            nextLunge = ctx.Time + 8f;
            nextHowl = ctx.Time + 12f;
            for (int k = 0; k < Vials; k++)
            {
                // All three vials start present. A zero timer also lets a vial respawn at once if
                // its prop is gone.
                vialBackAt[k] = 0f;
                ctx.SpawnProp(k, VialPos(k), 0, 150f + k * 120f);
            }
            if (ctx.Net)
            {
                // Published only when a net object exists. AddBeast and Parry also return early
                // without one.
                ctx.Net.step = StepHunt;
                ctx.Net.i[I_Vials] = Vials;
                ctx.Net.Dirty();
            }
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            var net = ctx.Net;
            if (!net) return;
            // Frenzy ends here on the first update past its deadline. A parry forces this by
            // setting frenzyUntil to the current time.
            if (net.step == StepFrenzy && ctx.Time >= frenzyUntil)
            {
                net.step = StepHunt;
                // Restores the multipliers AddBeast raised. ServerEnd does the same if the realm
                // stops mid-frenzy.
                ctx.SpeedMul = 1f;
                ctx.AttackRateMul = 1f;
                ctx.Event(EvFrenzyEnd, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot, 0f, 0);
                ctx.Say("<color=#C04050>The beast's frenzy subsides.</color>");
                net.Dirty();
            }
            // Vials respawn after a while
            int ready = 0;
            for (int k = 0; k < Vials; k++)
            {
                // A vial slot refills only when its prop is gone and its timer has passed. The
                // light-pillar event marks the return.
                if (!ctx.HasProp(k) && ctx.Time >= vialBackAt[k])
                {
                    ctx.SpawnProp(k, VialPos(k), 0, 150f + k * 120f);
                    ctx.Event(EvVialBack, VialPos(k), 0f, 0);
                }
                if (ctx.HasProp(k)) ready++;
            }
            // Counts vials after any respawns and marks the net object dirty only when the count
            // changed.
            if (ready != net.i[I_Vials]) { net.i[I_Vials] = ready; net.Dirty(); }
            // Rally pools drain over time
            List<CharacterBody> gone = null;
            // Walks a copy of the keys so entries can be written back or removed without changing
            // the dictionary being enumerated.
            foreach (var body in new List<CharacterBody>(rally.Keys))
            {
                var r = rally[body];
                // A destroyed body, a body without health or a dead player is collected for
                // removal instead of drained.
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    if (gone == null) gone = new List<CharacterBody>();
                    gone.Add(body);
                }
                else
                {
                    // Linear drain. For example, a 70 pool with rate 70 / 6 ≈ 11.7 empties in 6 s
                    // if never paid back.
                    r.pool = Mathf.Max(0f, r.pool - r.rate * dt);
                    rally[body] = r;
                }
            }
            if (gone != null)
            {
                foreach (var body in gone)
                {
                    // The synced rally value is cleared only while the body object still exists,
                    // since a destroyed key cannot be addressed.
                    if (body) net.SetP(body, 0f, 0f, false);
                    rally.Remove(body);
                }
            }
            if (ctx.Time >= nextSync)
            {
                // Throttles publishing to ten times a second. Pool drain and vial checks still run
                // every update.
                nextSync = ctx.Time + 0.1f;
                foreach (var kv in rally)
                    if (kv.Key) net.SetP(kv.Key, kv.Value.pool / Mathf.Max(1f, kv.Key.healthComponent.fullCombinedHealth), 0f, false);
                net.f[F_Beast] = beast;
                // Seconds left in frenzy, clamped at zero once it has lapsed.
                net.f[F_Frenzy] = Mathf.Max(0f, frenzyUntil - ctx.Time);
                net.Dirty();
            }
        }

        public override void OnDamageDealt(RealmContext ctx, DamageReport report)
        {
            if (report == null || !ctx.Boss) return;
            var victim = report.victimBody;
            var attacker = report.attackerBody;
            // Boss hits a player: the damage feeds both that player's rally pool and the beast
            // meter.
            if (attacker == ctx.Boss && victim && CocoaCosmos.IsPlayer(victim))
            {
                AddRally(victim, report.damageDealt * RallyShare);
                bool poison = report.damageInfo != null && report.damageInfo.damageColorIndex == DamageColorIndex.Poison;
                // Poison ticks never build beast, and other hits count at most once per 0.4 s. A
                // multi-hit swipe therefore adds 10, not 10 per hit.
                if (!poison && Time.time - lastBeastHit > 0.4f)
                {
                    lastBeastHit = Time.time;
                    AddBeast(ctx, 10f);
                }
                return;
            }
            // A player hits the boss: this may parry, and may pay back that player's rally pool.
            if (victim == ctx.Boss && attacker && CocoaCosmos.IsPlayer(attacker))
            {
                bool dot = report.damageInfo != null && report.damageInfo.dotIndex != DotController.DotIndex.None;
                // Damage-over-time ticks are excluded so a lingering effect cannot parry on its
                // own. The window is compared on Time.time, the clock OpenParry used.
                if (!dot && Time.time <= parryUntil) Parry(ctx, attacker);
                if (rally.TryGetValue(attacker, out var r) && r.pool > 0f && attacker.healthComponent && attacker.healthComponent.alive)
                {
                    // Pays back half of the damage dealt, up to what remains. Pool 30 and a hit of
                    // 80 gives min(30, 40) = 30. The drain rate stays as set by AddRally.
                    float back = Mathf.Min(r.pool, report.damageDealt * RallyPerHit);
                    if (back > 0f)
                    {
                        r.pool -= back;
                        rally[attacker] = r;
                        attacker.healthComponent.Heal(back, default(ProcChainMask), true);
                        // The effect plays on about 35% of paying hits, to limit particle spam.
                        if (UnityEngine.Random.value < 0.35f) ctx.Event(EvRally, attacker.corePosition, 0f, 0);
                    }
                }
            }
        }

        void AddRally(CharacterBody body, float amount)
        {
            if (!body || amount <= 0f) return;
            // A missing entry comes back as a zeroed struct, so a first hit starts from an empty
            // pool.
            rally.TryGetValue(body, out var r);
            // Caps the pool at 60% of full combined health. Full 500: 100 + 100 + 150 stops at
            // 300. Without a health component there is no cap.
            r.pool = Mathf.Min(r.pool + amount, body.healthComponent ? body.healthComponent.fullCombinedHealth * 0.6f : r.pool + amount);
            // The rate is recomputed from the whole pool on every addition, so a fresh hit
            // restarts a 6 s drain for everything owed.
            r.rate = r.pool / RallyTime;
            rally[body] = r;
        }

        void AddBeast(RealmContext ctx, float amount)
        {
            var net = ctx.Net;
            // Beast never builds during frenzy, and without a net object the call does nothing.
            if (!net || net.step == StepFrenzy) return;
            beast = Mathf.Clamp(beast + amount, 0f, 100f);
            // Below 100 only the meter moves. Ten counted boss hits, or a howl plus eight hits (25
            // + 80), reach it.
            if (beast < 100f) return;
            // The meter empties when frenzy starts, so the next frenzy needs a full refill after
            // this one ends.
            beast = 0f;
            frenzyUntil = ctx.Time + FrenzyTime;
            net.step = StepFrenzy;
            // Multipliers for the frenzy: 1.4 for speed and 0.6 for attack rate. Both are reset to
            // 1 in ServerUpdate and ServerEnd.
            ctx.SpeedMul = 1.4f;
            ctx.AttackRateMul = 0.6f;
            ctx.Event(EvFrenzy, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot, FrenzyTime, 0);
            ctx.Say("<color=#FF2A30><size=120%>THE BEAST FRENZIES!</size></color> <style=cIsHealth>Faster, angrier - for a while.</style> <style=cIsUtility>(Parry him to calm the beast.)</style>");
            net.Dirty();
        }

        void OpenParry(float seconds)
        {
            // Set on Time.time to match the check in OnDamageDealt. Opening again simply moves the
            // deadline.
            parryUntil = Time.time + seconds;
        }

        void Parry(RealmContext ctx, CharacterBody who)
        {
            var net = ctx.Net;
            if (!net) return;
            // The window closes at once, so one lunge can be parried only once.
            parryUntil = 0f;
            net.i[I_Parries]++;
            // A parry removes 50 beast, clamped at zero, and an active frenzy ends on the next
            // ServerUpdate.
            beast = Mathf.Max(0f, beast - 50f);
            if (net.step == StepFrenzy) frenzyUntil = ctx.Time;
            ctx.Stun(5f, CocoaAnimator.Pose.Dazed);
            ctx.Expose(5f, 3.5f);
            ctx.Event(EvParry, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot, 0f, 0);
            string name = who ? who.GetUserName() : "Someone";
            // 0.08 is passed together with the chat line naming the player who parried. "Someone"
            // is used when the body is gone.
            ctx.Damage(0.08f, "<color=#FF4040><size=115%>PARRIED!</size></color> <style=cIsDamage>" + name + " catches the beast mid-lunge - VISCERAL ATTACK!</style>");
            net.Dirty();
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            // Rejects slots outside 0 to 2 and a missing prop or user, so vialBackAt is never
            // indexed out of range.
            if (!prop || prop.slot < 0 || prop.slot >= Vials || !who) return;
            int slot = prop.slot;
            ctx.HealPlayer(who, 40f);
            ctx.RemoveProp(slot);
            // The vial comes back 30 s after it is drunk, through the respawn check in
            // ServerUpdate.
            vialBackAt[slot] = ctx.Time + VialRespawn;
            ctx.Event(EvVial, VialPos(slot), 0f, 0);
            ctx.Say("<color=#E04050>" + who.GetUserName() + " drinks a Blood Vial.</color> <style=cIsHealing>(+40% health)</style>");
        }

        public override void ServerEnd(RealmContext ctx)
        {
            // Leaves the shared multipliers at normal and clears pools even if the realm ends
            // mid-frenzy.
            ctx.SpeedMul = 1f;
            ctx.AttackRateMul = 1f;
            parryUntil = 0f;
            rally.Clear();
        }

        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            // Each test tick adds 20% of full health to the player's pool, capped as in AddRally.
            AddRally(player, player.healthComponent ? player.healthComponent.fullCombinedHealth * 0.2f : 0f);
            // Cycles every 9 s. With t = 4, (4 / 3) % 3 = 1, so a parry fires if the boss is free.
            // With t = 7.5, (7 / 3) % 3 = 2, so 30 beast is added.
            if ((int)t / 3 % 3 == 1 && ctx.BossFree) Parry(ctx, player);
            else AddBeast(ctx, 30f);
            // Uses the same cycle value as a vial slot. After 6 s the player drinks it if it is
            // present. At t = 7.5 that is slot 2.
            var prop = ctx.Prop((int)t / 3 % 3);
            if (prop && t > 6f) OnInteract(ctx, prop, player);
        }

        // --- attacks ---
        public override int AttackCount => 4;
        public override int SignatureKind => 1;      // blood spray
        public override float AttackInterval => 3.0f;
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            // A lunge wins when ready and the target is within 55, then waits 15 to 20 s. A howl,
            // when off cooldown, is taken only 30% of the time and then waits 18 s.
            if (ctx.Time >= nextLunge && dist < 55f) { nextLunge = ctx.Time + LungeEvery + UnityEngine.Random.value * 5f; return 3; }
            if (ctx.Time >= nextHowl && UnityEngine.Random.value < 0.3f) { nextHowl = ctx.Time + 18f; return 2; }
            float roll = UnityEngine.Random.value;
            // Up close, 60% claws and 40% spray. From 20 out, 65% spray and 35% claws.
            if (dist < 20f) return roll < 0.6f ? 0 : 1;
            return roll < 0.65f ? 1 : 0;
        }
        /// <summary>
        /// Kinds 0 to 2 map directly. Kind 3, and any other value, gives a Lunge.
        /// </summary>
        public override AttackScript MakeAttack(int kind) { switch (kind) { case 0: return new ClawFlurry(); case 1: return new BloodSpray(); case 2: return new Howl(); } return new Lunge(); }

        static GameObject ConeMark(Vector3 origin, Vector3 dir, float range, float halfAngle, Color c)
        {
            // Flattens the cone onto the arena floor 0.16 up and aims it horizontally. A
            // near-vertical direction falls back to world forward.
            origin = new Vector3(origin.x, CocoaArena.Center.y + 0.16f, origin.z); dir.y = 0f; if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward; dir.Normalize();
            // One segment per 3° of half angle, with at least 8. Half 38 gives ceil(12.67) = 13,
            // so 27 points about 2.9° apart. Half 30 gives 10 segments, so 21 points 3° apart.
            int seg = Mathf.Max(8, Mathf.CeilToInt(halfAngle / 3f));
            var inner = new List<Vector3>(); var outer = new List<Vector3>(); var edge = new List<Vector3>();
            // The fill starts 1.5 out from the origin, and the brighter rim is the last 0.8 before
            // the range, lifted 0.01 above the fill.
            for (int i = 0; i <= seg * 2; i++) { var d = Quaternion.Euler(0, -halfAngle + i * (halfAngle / seg), 0) * dir; inner.Add(origin + d * 1.5f); outer.Add(origin + d * range); edge.Add(origin + d * (range - 0.8f) + Vector3.up * 0.01f); }
            var m = new MeshBuilder().Strip(inner, outer, Fx.Glow(new Color(c.r, c.g, c.b, 0.22f))).Strip(edge, outer, Fx.Glow(new Color(c.r, c.g, c.b, 0.85f)));
            // A mark not destroyed by its attack is removed after 12 s.
            var go = m.Spawn("ConeMark"); Fx.NoShadows(go); UnityEngine.Object.Destroy(go, 12f); return go;
        }
        /// <summary>
        /// Horizontal direction to the target. If it is within 1 unit horizontally, the fallback is
        /// used so the result is never a zero vector.
        /// </summary>
        static Vector3 AimDir(Vector3 from, Vector3 to, Vector3 fallback) { var d = to - from; d.y = 0f; return (d.sqrMagnitude > 1f ? d : fallback).normalized; }

        // Claw flurry: three FAST side swipes (cone 38deg x 17)
        class ClawFlurry : AttackScript
        {
            public override float Duration => 2.65f;
            /// <summary>
            /// Hits land at 0.85, 1.40 and 1.95 s. Each cone mark appears 0.65 s ahead (0.20, 0.75,
            /// 1.30), and the bite pose starts 0.2 s before its hit.
            /// </summary>
            const float First = 0.85f, Gap = 0.55f, Reach = 17f, Half = 38f, Lead = 0.65f;
            Vector3 dir; readonly GameObject[] marks = new GameObject[3];
            /// <summary>
            /// The first and third swipes turn 28° left and the middle one 28° right, alternating
            /// sides around the aimed direction.
            /// </summary>
            Vector3 Swipe(int i) => Quaternion.Euler(0, i == 1 ? 28f : -28f, 0) * dir;
            public override void Enter() { dir = AimDir(B, A, Fwd); Pose(CocoaAnimator.Pose.GrabCharge, 0.65f, 0.5f); }
            public override void Fixed(float t)
            {
                Stop(); Face(B + dir * 10f);
                for (int i = 0; i < 3; i++)
                {
                    float at = First + i * Gap;
                    if (Passed(at - Lead)) marks[i] = Keep(ConeMark(B, Swipe(i), Reach, Half, Crimson));
                    if (Passed(at - 0.2f)) Pose(CocoaAnimator.Pose.Bite, 0.45f, 0.4f);
                    if (Passed(at))
                    {
                        HitCone(B, Swipe(i), Reach, Half, 2.4f, 1800f);
                        // The warning mark for a swipe is destroyed as that swipe lands.
                        // ConeMark's 12 s timer covers a mark that never reaches its hit.
                        if (marks[i]) UnityEngine.Object.Destroy(marks[i]);
                        Vfx.Burst(B + Swipe(i) * 9f + Vector3.up * 3f, Crimson, BloodDark, 50, new Vector2(8, 20), new Vector2(0.3f, 0.9f), new Vector2(0.4f, 0.8f));
                        Sound("Play_merc_sword_impact");
                    }
                }
            }
        }

        // Blood spray: a cone of blood plus lobbed gore orbs that leave burning pools
        class BloodSpray : AttackScript
        {
            public override float Duration => 2.4f;
            /// <summary>
            /// The cone hits at 1.15 s, 26 long and 30° either side, and its mark is shown from
            /// Enter.
            /// </summary>
            const float HitAt = 1.15f, Reach = 26f, Half = 30f;
            Vector3 dir; GameObject mark;
            public override void Enter()
            {
                dir = AimDir(B, A, Fwd);
                Pose(CocoaAnimator.Pose.Cough, 1.6f, 0.7f);
                mark = Keep(ConeMark(B, dir, Reach, Half, Crimson));
                var rng = Rng(0);
                for (int i = 0; i < 4; i++)
                {
                    // Each of the four orbs lands within ±24° of the aim and 9 to 32 units out.
                    // The spot is then passed through OnPlatform.
                    float ang = Range(rng, -24, 24), dist = Range(rng, 9f, 32f);
                    var p = OnPlatform(B + Quaternion.Euler(0f, ang, 0) * dir * dist, 4f);
                    // Orbs land at 1.30, 1.42, 1.54 and 1.66 s, each shown 0.9 s before, after a
                    // 0.5 s flight from above and in front of the boss.
                    float at = 1.3f + i * 0.12f;
                    Strikes.Add(new Strike { At = at, Pos = p, Radius = 5f, Coef = 1.2f, Color = Crimson, Shown = at - 0.9f, Boom = false,
                        Visual = () => Fx.Orb(Crimson, 0.9f), From = B + Vector3.up * 8f + dir * 4f, Travel = 0.5f, Arc = 5f, OnImpact = q =>
                        {
                            Vfx.Burst(q + Vector3.up, Crimson, BloodDark, 40, new Vector2(4, 10), new Vector2(0.4f, 1f), new Vector2(0.5f, 1f));
                            // Each impact leaves a zone 5 in radius for 8 s, with a pctPerSecond
                            // of 2 and tag 3. The visual matches that size with a 5-wide pool.
                            RealmZones.Add(q, 5f, 8f, new Color(0.7f, 0.03f, 0.08f), pctPerSecond: 2f, tag: 3, visual: () =>
                            {
                                var go = new GameObject("BloodPool");
                                Fx.Egg(go.transform, Vector3.up * 0.06f, new Vector3(5, 0.12f, 5), Fx.Mat(new Color(0.45f, 0.02f, 0.05f), 0.95f, 0.3f), null, 6, 16, 0.15f, 3);
                                Vfx.Smoke(go.transform, Vector3.up * 0.6f, new Color(0.6f, 0.05f, 0.08f, 0.35f), 6f, new Vector2(1.5f, 3f), new Vector2(1f, 2f), 3.5f, 0.3f, world: true);
                                Fx.Light(go.transform, Vector3.up * 1.5f, Crimson, 10f, 1f);
                                return go;
                            });
                        } });
                }
            }
            public override void Fixed(float t)
            {
                Stop(); Face(B + dir * 10f);
                if (Passed(HitAt))
                {
                    HitCone(B, dir, Reach, Half, 3f, 1400f);
                    if (mark) UnityEngine.Object.Destroy(mark);
                    Bark(0.8f, 0.7f, false);
                    // Four bursts along the cone at 5.5, 11, 16.5 and 22 units, each lower by 0.6,
                    // tracing the spray's fall.
                    for (int i = 1; i <= 4; i++) Vfx.Burst(B + dir * (i * 5.5f) + Vector3.up * (4f - i * 0.6f), Crimson, BloodDark, 40, new Vector2(6, 16), new Vector2(0.5f, 1.4f), new Vector2(0.4f, 0.9f));
                }
            }
        }

        // Howl: slow ring wave that feeds his Beast
        class Howl : AttackScript
        {
            public override float Duration => 2.8f;
            const float HowlAt = 1.2f;
            /// <summary>
            /// The ring starts at 1.2 s and grows at 40 per second, reaching its 115 limit about
            /// 2.9 s later.
            /// </summary>
            public override void Enter() { Pose(CocoaAnimator.Pose.Bark, Duration, 0.45f); Waves.Add(new RingWave { At = HowlAt, Center = B, Speed = 40f, MaxRadius = 115f, Height = 2.6f, Thickness = 3f, Coef = 2.8f, Force = 2200f, Color = Crimson }); Vfx.Converge(Head(), Crimson, BloodDark, 14f, HowlAt); }
            public override void Fixed(float t)
            {
                Stop();
                if (Passed(HowlAt))
                {
                    Bark(1f, 0.6f, true);
                    Vfx.Flash(Head(), Crimson, 80f, 8f);
                    // Adds 25 beast only on the server, and only while this realm is the host's
                    // current one. That way a howl that outlives its realm cannot change a new
                    // run.
                    if (Server && Realm is R03_Blood b) { var net = GauntletNet.Instance; var host = GauntletHost.Instance; if (net && host && host.Ctx != null && host.Current == b) b.AddBeast(host.Ctx, 25f); }
                }
            }
        }

        // Lunge: FLASH + 0.6s parry window, leap at a player, AoE slam (coef 4)
        class Lunge : AttackScript
        {
            public override float Duration => 2.65f;
            /// <summary>
            /// The window equals LeapAt − FlashAt, so the parry chance and the red flash both end
            /// as the leap starts.
            /// </summary>
            const float FlashAt = 0.8f, Window = 0.6f, LeapAt = 1.4f, LandAt = 2.05f, Reach = 46f;
            Vector3 from, to; GameObject flash; Light glow;
            public override void Enter()
            {
                // The target is clamped to 46 units horizontally. If the player is within 1 unit,
                // the boss lunges 12 units forward instead.
                from = B; var d = A - from; d.y = 0f; if (d.sqrMagnitude < 1f) d = Fwd * 12f; to = OnPlatform(from + Vector3.ClampMagnitude(d, Reach), 8f);
                // The landing hit is registered up front at 2.05 s with radius 9, and its marker
                // shows from 0.2 s.
                Strikes.Add(new Strike { At = LandAt, Pos = to, Radius = 9f, Coef = 4f, Force = 2600f, Color = Crimson, Shown = 0.2f });
                Pose(CocoaAnimator.Pose.GrabCharge, LeapAt, 0.5f);
            }
            public override void Frame(float t)
            {
                // The flash is visual only and runs frame by frame from 0.8 s until the leap at
                // 1.4 s.
                bool flashing = t >= FlashAt && t < LeapAt;
                if (flashing && !flash)
                {
                    flash = Keep(Fx.Ball(null, Pos, 8f, Fx.Glow(new Color(1f, 0.1f, 0.1f, 0.3f)), 10, 14));
                    glow = Fx.Light(flash.transform, Vector3.zero, new Color(1f, 0.1f, 0.1f), 45f, 10f);
                }
                if (flash)
                {
                    flash.transform.position = Pos;
                    // ph runs from 0 to 1 over the window and dims the light from 10 to 5. At t =
                    // 1.1, ph = 0.5 and intensity is 7.5.
                    float ph = Mathf.Clamp01((t - FlashAt) / Window);
                    flash.transform.localScale = Vector3.one * (1f + 0.15f * Mathf.Sin(t * 40f));
                    if (glow) glow.intensity = 10f * (1f - ph * 0.5f);
                    // Destroyed on the first frame past the flashing span, after following the
                    // boss up to then.
                    if (!flashing) UnityEngine.Object.Destroy(flash);
                }
            }
            public override void Fixed(float t)
            {
                // The parry window opens only on the server, at the same moment the "!!" warning
                // and sound go out.
                if (Passed(FlashAt)) { GauntletHud.Say("!!", new Color(1f, 0.2f, 0.2f), Window); Sound("Play_imp_overlord_teleport_start"); if (Server && Realm is R03_Blood b) b.OpenParry(Window); }
                // Until the leap the boss stands still and faces the landing point.
                if (t < LeapAt) { Stop(); Face(to); return; }
                if (Passed(LeapAt)) { Pose(CocoaAnimator.Pose.Bite, 1.05f, 0.8f); Bark(1f, 0.8f); Gravity(false); }
                // u maps the 0.65 s flight from 1.4 s to 2.05 s onto 0 to 1.
                float u = Mathf.Clamp01((t - LeapAt) / (LandAt - LeapAt));
                if (u < 1f)
                {
                    if (Auth && S.Motor && S.Motor.Motor) S.Motor.Motor.ForceUnground(0.1f);
                    // 14·4·u(1 − u) is a parabola peaking at 14 units above the straight line when
                    // u = 0.5, and it is zero at both ends.
                    Teleport(Vector3.Lerp(from, to, u) + Vector3.up * 14f * 4f * u * (1f - u));
                }
                // Snaps onto the exact landing point and turns gravity back on, so the flight ends
                // there whatever the last frame's u was.
                if (Passed(LandAt)) { Teleport(to); Gravity(true); Sound("Play_beetle_queen_attack1"); CosmicFx.Shockwave(to + Vector3.up, Crimson, 12f, 0.4f); }
                if (t >= LandAt) Stop();
            }
        }
    }
}
