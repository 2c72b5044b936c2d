/*
 * Builds a neon-city boss arena and runs a four-terminal code puzzle alongside four boss attack
 * scripts. BuildSet, UpdateSet and BuildSkyDecor make and animate the set, and CocoaMaterial and
 * BuildCocoaExtras restyle the boss. On the server, ServerStart calls Setup, which spawns four
 * terminals; NewSequence writes a four-code sequence into GauntletNet and gives each terminal one
 * of its codes in shuffled order. OnInteract then advances or resets the progress counter, and a
 * full sequence calls Breach, whose reboot countdown ServerUpdate runs until NewSequence starts
 * again. Clients only read GauntletNet in UpdateProp and UpdateHud, while OnEvent plays effects
 * and fills the static upload fields that UpdateHud uses for the quickhack warning.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    // R11 - CYBER METROPOLIS. Breach protocol terminals, ICE countermeasures and a quickhack.
    public class R11_Cyber : Realm
    {
        public override string Title { get { return "Cyberpup 2077"; } }
        public override string Inspiration { get { return "Cyberpunk 2077"; } }
        public override string BossName { get { return "Cocoa.exe"; } }
        public override string Intro
        {
            get { return "Breach Protocol: jack into the terminals (Interact) in the order the HUD shows. A full sequence takes his ICE down. When he quickhacks you, break line of sight behind a building!"; }
        }
        /// <summary>
        /// The same cyan also colours the terminals, the breach bar and most hit effects below.
        /// </summary>
        public override Color Theme { get { return Cyan; } }
        public override RealmPalette Palette { get { return RealmPalette.Make(new Color(0.07f, 0.02f, 0.14f), new Color(0.62f, 0.08f, 0.48f), new Color(0.08f, 0.02f, 0.10f), new Color(0.72f, 0.66f, 1f), 0.35f, new Color(0.85f, 0.6f, 1f), new Color(0.25f, 0.05f, 0.35f, 0.08f)); } }
        public override float SpeedBonus { get { return 0.7f; } }

        static readonly Color Cyan = new Color(0.1f, 0.95f, 1f);
        static readonly Color Magenta = new Color(1f, 0.1f, 0.8f);
        static readonly Color NeonYellow = new Color(1f, 0.86f, 0.15f);
        static readonly Color Overheat = new Color(1f, 0.45f, 0.1f);
        static readonly Color Chrome = new Color(0.74f, 0.77f, 0.83f);
        /// <summary>
        /// Terminal codes: an index into this array is what prop state and net.i[0..3] hold, and
        /// Code() turns it back into a label.
        /// </summary>
        static readonly string[] Codes = { "1C", "BD", "55", "E9", "7A", "FF" };
        static readonly string[] Ads = { "WOOF CORP", "KIBBLETECH", "BARKASAKA", "NIGHT CITY PAWN", "BONE-O-MATIC", "SQUEAKY TOYS 24/7", "GOOD BOY INC.", "TREAT DEALER" };
        /// <summary>
        /// Static list of every flickering ad panel. BuildSet clears and refills it, and UpdateSet
        /// toggles its entries.
        /// </summary>
        static readonly List<GameObject> signs = new List<GameObject>();

        // net ints: 0..3 sequence, 4 progress, 5 breaches, 6 missteps
        const int F_Reboot = 0;
        /// <summary>
        /// Indices into the replicated arrays: net.i[0..3] hold the sequence, net.i[4] how many
        /// codes are accepted, net.i[5] completed breaches and net.i[6] wrong jacks; S_Seq indexes
        /// net.s for the readable sequence string.
        /// </summary>
        const int I_Seq = 0, I_Progress = 4, I_Breaches = 5, I_Ices = 6, S_Seq = 0;
        /// <summary>
        /// Values of net.step: terminals accept codes only in StepHack, and StepReboot is the
        /// countdown after a breach.
        /// </summary>
        const int StepHack = 0, StepReboot = 1;
        // events
        const int EvStep = 1, EvBreach = 2, EvIce = 3, EvUpload = 4, EvOverheat = 5, EvHackLost = 6, EvOnline = 7;
        /// <summary>
        /// Seconds from a breach to the next sequence; also the denominator of the HUD reboot bar.
        /// </summary>
        const float RebootTime = 10f;
        /// <summary>
        /// The quickhack beam appears at 0.6 s and grows for 3 s, so it is full at 3.6 s, the same
        /// moment as Quickhack.Resolve and the duration sent with EvUpload.
        /// </summary>
        const float UploadStart = 0.6f;
        const float UploadTime = 3f;

        /// <summary>
        /// Client-side quickhack state written by OnEvent. UpdateHud shows a bar only when uploadId
        /// matches the local body and Time.time is before uploadUntil; the fill is 1 -
        /// remaining/total, so 0.9 s left of 3.6 s gives 0.75.
        /// </summary>
        static uint uploadId;
        static float uploadUntil;
        /// <summary>
        /// Starts at 1 so the HUD division is defined before the first EvUpload; UpdateHud also
        /// clamps it to at least 0.1.
        /// </summary>
        static float uploadTotal = 1f;

        /// <summary>
        /// Drops the vertical component so LookRotation calls built from it only yaw; Vector3 is a
        /// struct, so the caller's vector is unchanged.
        /// </summary>
        static Vector3 FlatV(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        // ------------------------------------------------------------ set ---
        public override void BuildSet(Transform root, System.Random rng)
        {
            // Clearing first keeps only this build's panels in the flicker list.
            signs.Clear();
            // Zeroing the upload end time stops a warning bar carried over from an earlier run.
            uploadUntil = 0;

            // Dark dancefloor.
            Fx.Disc(root, Vector3.up * 0.07f, R - 0.5f, Fx.Mat(new Color(0.035f, 0.035f, 0.06f), 0.97f, 0f), 72);
            // The yellow ring at radius 50 is the same radius TerminalPos uses, so the terminals
            // stand on it.
            Fx.FlatRing(root, Vector3.up * 0.09f, 50f, 0.5f, Fx.Mat(NeonYellow, 0.6f, 1.2f), 48);
            Fx.FlatRing(root, Vector3.up * 0.09f, 97f, 0.6f, Fx.Mat(Cyan, 0.6f, 1.8f), 48);

            // ELLIPTICAL light strips between the rings.
            Color[] stripC = { Cyan, Magenta, NeonYellow };
            // Sixteen faint glow ovals, cycling cyan, magenta and yellow, scattered at random
            // angles and radii from 18 to 90.
            for (int i = 0; i < 16; i++)
            {
                Color c = stripC[i % 3];
                float ang = (float)rng.NextDouble() * 360f;
                float r = 18f + (float)rng.NextDouble() * 72f;
                Fx.Egg(root, Polar(ang, r, 0.09f), new Vector3(3f + (float)rng.NextDouble() * 5f, 0.020f, 1.2f + (float)rng.NextDouble() * 2f),
                    Fx.Glow(new Color(c.r, c.g, c.b, 0.16f)), Quaternion.Euler(0, (float)rng.NextDouble() * 180f, 0), 4, 14);
            }

            // Skyscrapers on a ring at r=108 with neon stripes and ad holograms facing the arena.
            Material towerMat = Fx.Mat(new Color(0.07f, 0.07f, 0.11f), 0.75f, 0f);
            // Sixteen towers spaced 22.5 degrees apart and offset by half a step, so tower 0 sits
            // at 11.25 degrees.
            for (int t = 0; t < 16; t++)
            {
                float yaw = t * 22.5f + 11.25f;
                float w = 15f + (float)rng.NextDouble() * 6f;
                float d = 14f;
                float h = 38f + (float)rng.NextDouble() * 55f;
                Vector3 pos = Polar(yaw, 108f, 0f);
                Transform tw = new GameObject("Tower").transform;
                tw.SetParent(root, false);
                tw.position = pos;
                // Facing the outward direction puts each tower's local -z toward the arena, which
                // is why seams and signs below are placed at negative z.
                tw.rotation = Quaternion.LookRotation(FlatV(pos - Center));

                Fx.Box(tw, new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h, d), towerMat, null, true);
                // Horizontal floor seams on the facing side and two vertical corner stripes,
                // merged into one mesh.
                Color band = stripC[t % 3];
                Material stripeMat = Fx.Mat(band, 0.5f, band, 3f);
                Material seamMat = Fx.Mat(band * 0.5f, 0.5f, band, 1f);
                MeshBuilder mb = new MeshBuilder();
                // Floor seams every 3.2 m from y = 5 up to 3 m below the roof; each appears with
                // 82% chance and uses the bright stripe material 70% of the time.
                for (float y = 5f; y < h - 3f; y += 3.2f)
                    if (rng.NextDouble() < 0.82)
                        mb.Box(new Vector3(0f, y, -d * 0.5f - 0.08f), new Vector3(w * 0.82f, 0.55f, 0.12f), Quaternion.identity, rng.NextDouble() < 0.7 ? stripeMat : seamMat);
                // The two corner stripes take the next colour in the cycle so they contrast with
                // the seams.
                mb.Box(new Vector3(-w * 0.5f, h * 0.5f, -d * 0.5f), new Vector3(0.35f, h, 0.35f), Quaternion.identity, Fx.Mat(stripC[(t + 1) % 3], 0.5f, stripC[(t + 1) % 3], 3f));
                mb.Box(new Vector3(w * 0.5f, h * 0.5f, -d * 0.5f), new Vector3(0.35f, h, 0.35f), Quaternion.identity, Fx.Mat(stripC[(t + 1) % 3], 0.5f, stripC[(t + 1) % 3], 3f));
                // All seams and stripes are merged into one mesh per tower instead of separate
                // objects.
                Fx.NoShadows(mb.Spawn("Windows", tw));

                // Only towers 0, 3, 6, 9, 12 and 15 get an ad panel, which picks Ads entries 0 to
                // 5 through t / 3.
                if (t % 3 == 0)
                {
                    GameObject sp = Fx.Panel(tw, new Vector3(0f, h * 0.62f, -d * 0.5f - 1.2f), w * 0.85f, 8f, Fx.Glow(new Color(band.r, band.g, band.b, 0.42f)), null, 0.15f);
                    Fx.NoShadows(sp);

                    signs.Add(sp);
                    // The text sits 0.3 m further toward the arena than its panel so it draws in
                    // front of it.
                    Fx.Text(tw, new Vector3(0f, h * 0.62f, -d * 0.5f - 1.5f), Ads[(t / 3) % Ads.Length], Color.white, 2.2f, false);
                }
            }

            // Low-rise shops with neon trims and rooftop billboards on the r=84 ring.
            Material shopMat = Fx.Mat(new Color(0.1f, 0.09f, 0.14f), 0.6f, 0f);
            // Eight shop blocks every 45 degrees starting at 22.5, on radius 84.
            for (int s = 0; s < 8; s++)
            {
                Vector3 pos = Polar(22.5f + s * 45f, 84f, 0);
                float h = 13f + (float)rng.NextDouble() * 12f;
                Transform sh = new GameObject("Block").transform;
                sh.SetParent(root, false);
                sh.position = pos;
                sh.rotation = Quaternion.LookRotation(FlatV(pos - Center));
                Fx.Box(sh, new Vector3(0f, h * 0.5f, 0f), new Vector3(13f, h, 13f), shopMat, null, true);
                Color c = stripC[(s + 2) % 3];
                Fx.Box(sh, new Vector3(0f, 2.6f, -6.6f), new Vector3(8f, 0.3f, 0.3f), Fx.Mat(c, 0.5f, c, 3f), null, false);
                Fx.Box(sh, new Vector3(0f, h + 0.2f, -6.6f), new Vector3(13.2f, 0.3f, 0.3f), Fx.Mat(c, 0.5f, c, 3f), null, false);

                // The rooftop billboard joins the same flicker list as the tower panels.
                GameObject bp = Fx.Panel(sh, new Vector3(0f, h + 3.6f, -1f), 12f, 4.5f, Fx.Glow(new Color(c.r, c.g, c.b, 0.5f)), null, 0.15f);
                Fx.NoShadows(bp);

                signs.Add(bp);
                Fx.Text(sh, new Vector3(0f, h + 3.6f, -1.3f), Ads[s % Ads.Length], Color.white, 1.4f, false);
                // The light at local z -9 sits in front of the shop, on the arena side.
                Fx.Light(sh, new Vector3(0f, 3f, -9f), c, 18f, 1.6f);
            }

            // Food kiosks on the inner ring (r=40).
            for (int k = 0; k < 6; k++)
            {
                // Six kiosks every 60 degrees on radius 40, facing the centre like the towers.
                Vector3 pos = Polar(k * 60f, 40f, 0);
                Transform kk = new GameObject("Kiosk").transform;
                kk.SetParent(root, false);
                kk.position = pos;
                kk.rotation = Quaternion.LookRotation(FlatV(pos - Center));
                Color c = stripC[k % 3];
                Fx.Box(kk, new Vector3(0f, 3.5f, 0f), new Vector3(8f, 7f, 5f), shopMat, null, true);
                Fx.Box(kk, new Vector3(0f, 7.2f, -0.6f), new Vector3(9f, 0.4f, 6.4f), Fx.Mat(new Color(0.15f, 0.12f, 0.2f), 0.5f, 0f), null, false);
                Fx.Box(kk, new Vector3(0f, 6.9f, -3.2f), new Vector3(9f, 0.25f, 0.25f), Fx.Mat(c, 0.5f, c, 3f), null, false);
                Fx.Box(kk, new Vector3(0f, 0.3f, 0f), new Vector3(8.2f, 0.2f, 5.2f), Fx.Mat(c, 0.5f, c, 2f), null, false);
                // Even kiosks show one label and odd kiosks the other.
                Fx.Text(kk, new Vector3(0f, 5.5f, -2.7f), k % 2 == 0 ? "NOODLES" : "CHROME", c, 1.1f, false);
            }

            // Steam vents.
            Material ventMat = Fx.Mat(new Color(0.15f, 0.15f, 0.17f), 0.6f, 0f);
            for (int v = 0; v < 6; v++)
            {
                // Vents at 30, 90, 150 and so on, alternating between radius 36 and 56.
                Vector3 pos = Polar(v * 60f + 30f, v % 2 == 0 ? 36f : 56f, 0);
                Fx.Box(root, pos + Vector3.up * 0.12f, new Vector3(3.2f, 0.12f, 3.2f), ventMat, null, false);
                Transform vn = new GameObject("Vent").transform;
                vn.SetParent(root, false);
                vn.position = pos;
                Vfx.Smoke(vn, Vector3.up * 0.8f, new Color(0.85f, 0.82f, 0.95f, 0.35f), 7f, new Vector2(1.6f, 3.2f), new Vector2(2f, 3.5f), 1f, 2.4f, true);
            }

            // Falling data rain.
            ParticleSystem dataFog = Vfx.Smoke(root, new Vector3(0f, 58f, 0f), new Color(0.7f, 0.82f, 1f, 0.5f), 900f, new Vector2(0.06f, 0.12f), new Vector2(1f, 1.2f), 1f, 0f, true);
            // Start speed is zero, so all motion comes from the velocity-over-lifetime settings
            // below; up to 1400 streaks at once.
            var dm = dataFog.main; dm.maxParticles = 1400; dm.startSpeed = 0f;
            var dfs = dataFog.shape; dfs.shapeType = ParticleSystemShapeType.Box;
            // Particles spawn across a 230 by 230 box at height 58, covering the whole arena.
            dfs.scale = new Vector3(230f, 1f, 230f);
            // World-space velocity of 55 down and 3 along -x makes the streaks fall with a slight
            // slant.
            var dv = dataFog.velocityOverLifetime;
            dv.enabled = true; dv.space = ParticleSystemSimulationSpace.World;
            dv.x = new ParticleSystem.MinMaxCurve(-3f);
            dv.y = new ParticleSystem.MinMaxCurve(-55f);
            dv.z = new ParticleSystem.MinMaxCurve(0f);
            ParticleSystemRenderer dr = dataFog.GetComponent<ParticleSystemRenderer>();
            // The renderer component is checked before use.
            if (dr)
            {
                // Stretch mode draws each particle as a streak whose length scales with its speed.
                dr.renderMode = ParticleSystemRenderMode.Stretch;
                dr.velocityScale = 0.035f; dr.lengthScale = 1.5f;
            }

            // Spinning hologram above the far side.
            Transform holo = new GameObject("Hologram").transform;
            holo.SetParent(root, false);
            // The hologram floats 46 up and 72 along +z from the set root, over the far side.
            holo.localPosition = new Vector3(0f, 46f, 72f);
            Fx.NoShadows(Fx.Hoop(holo, Vector3.zero, 9f, 0.35f, Fx.Glow(new Color(Cyan.r, Cyan.g, Cyan.b, 0.7f)), null, 40));
            Fx.NoShadows(Fx.Hoop(holo, Vector3.zero, 7.5f, 0.2f, Fx.Glow(new Color(Magenta.r, Magenta.g, Magenta.b, 0.7f)), Quaternion.Euler(0, 90, 0), 40));
            Fx.Text(holo, Vector3.zero, "WOOF CORP", Cyan, 3.2f, true);
            holo.gameObject.AddComponent<Spin>().speed = 40f;
            Fx.Light(holo, Vector3.zero, Cyan, 40f, 2f);
        }

        /// <summary>
        /// Each sign is on while Perlin noise sampled at (2.5t, 1.7i) is above 0.2; the per-index
        /// row keeps signs flickering out of step, and destroyed entries are skipped.
        /// </summary>
        public override void UpdateSet(Transform root, float t)
        {
            for (int i = 0; i < signs.Count; i++)
            {
                if (!signs[i]) continue;
                bool on = Mathf.PerlinNoise(t * 2.5f, i * 1.7f) > 0.2f;
                signs[i].SetActive(on);
            }
        }

        // ------------------------------------------------------- skyline ---
        public override void BuildSkyDecor(Transform decor, float R)
        {
            // A fixed seed makes the skyline the same on every build, independent of the set's
            // random generator.
            System.Random rk = new System.Random(11);
            Color[] stripC = { Cyan, Magenta, NeonYellow, new Color(1, 0.95f, 0.8f) };
            Material winMat = Fx.Glow(new Color(0.05f, 0.02f, 0.09f, 1f));
            // 34 skyline towers evenly spaced with up to 6 degrees of jitter, at 0.60 to 0.72 of
            // R, each 0.08 to 0.30 of R tall.
            for (int t = 0; t < 34; t++)
            {
                float ang = t * (360f / 34f) + (float)rk.NextDouble() * 6f;
                Vector3 dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;

                float dist = R * (0.6f + (float)rk.NextDouble() * 0.12f);

                float h = R * (0.08f + (float)rk.NextDouble() * 0.22f);
                float half = R * (0.03f + (float)rk.NextDouble() * 0.04f);
                MeshBuilder mb = new MeshBuilder();
                // Centre (h - 0.15R) / 2 and height h + 0.15R make the box run from -0.15R to h,
                // so its base sinks below the horizon.
                mb.Box(new Vector3(0f, (h - R * 0.15f) * 0.5f, 0f), new Vector3(half, h + R * 0.15f, half), Quaternion.identity, winMat);
                // Sixteen lit windows per tower in random colours, sitting just outside the
                // arena-facing side of the box.
                for (int w = 0; w < 16; w++)
                {
                    Color c = stripC[rk.Next(stripC.Length)];
                    mb.Box(new Vector3(((float)rk.NextDouble() - 0.5f) * half * 0.8f, (float)rk.NextDouble() * h * 0.95f, -half * 0.5f - 0.5f), new Vector3(half * 0.08f, half * 0.05f, 0.5f), Quaternion.identity, Fx.Glow(new Color(c.r, c.g, c.b, 0.9f)));
                }
                GameObject sk = mb.Spawn("Skyline", decor, false);
                sk.transform.localPosition = dir * dist;
                sk.transform.localRotation = Quaternion.LookRotation(dir);
            }
            // Twelve car lanes: each pivot carries one glowing box at 0.3 to 0.5 of R and spins it
            // around the centre.
            for (int l = 0; l < 12; l++)
            {
                Transform lane = new GameObject("CarLane").transform;
                lane.SetParent(decor, false);
                lane.localPosition = Vector3.up * (R * (0.04f + (float)rk.NextDouble() * 0.12f));
                lane.localRotation = Quaternion.Euler(0, (float)rk.NextDouble() * 360f, 0);
                // l % 3 uses only the first three colours, so car lights are never the warm white.
                Color c = stripC[l % 3];
                Fx.Box(lane, new Vector3(0f, 0f, R * (0.3f + (float)rk.NextDouble() * 0.2f)), new Vector3(R * 0.006f, R * 0.003f, R * 0.012f), Fx.Glow(new Color(c.r, c.g, c.b, 0.95f)), null, false);
                // Each lane spins one way or the other at 4 to 10 by random choice.
                lane.gameObject.AddComponent<Spin>().speed = (rk.NextDouble() < 0.5 ? -1f : 1f) * (4f + (float)rk.NextDouble() * 6f);
            }
        }

        // ------------------------------------------------------- boss cosmetics ---
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Flags are checked in order eye, mouth, dark, so a part with several flags gets the
            // first match; Glint only matters for eyes.
            if (info.Eye)
                return info.Glint
                    ? Fx.Mat(Color.white, 0.95f, Color.white, 6f)
                    : Fx.Mat(new Color(1f, 0.08f, 0.08f), 0.95f, new Color(1f, 0.05f, 0.05f), 5f);
            if (info.Mouth) return Fx.Mat(new Color(0.2f, 0.05f, 0.12f), 0.6f, Magenta, 0.6f);
            if (info.Dark) return Fx.Mat(new Color(0.06f, 0.06f, 0.08f), 0.92f, 0f);
            // Chrome plating tinted slightly toward the original colour.
            return Fx.Mat(Color.Lerp(Chrome, info.Color, 0.15f), 0.93f, 0f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            Material blue = Fx.Mat(Cyan, 0.5f, Cyan, 4f);
            // Each feature in the loop is built twice, mirrored by the sign in s.
            float[] sides = { -1f, 1f };
            foreach (float s in sides)
            {
                // Optic arrays along both flanks.
                Realm.OnPart(parts.Torso, Fx.Box(null, Vector3.zero, new Vector3(0.18f, 0.18f, 8.5f), blue, null, false),
                    parts.BodyCenter + new Vector3(s * 3.05f, 0.6f, 0.2f), null, 1f);
                // A shorter, lower strip under each upper flank strip.
                Realm.OnPart(parts.Torso, Fx.Box(null, Vector3.zero, new Vector3(0.16f, 0.16f, 6.5f), blue, null, false),
                    parts.BodyCenter + new Vector3(s * 2.7f, -1.1f, 0f), null, 1f);
                // Head visor.
                Realm.OnPart(parts.Head, Fx.Box(null, Vector3.zero, new Vector3(0.15f, 0.15f, 2.4f), blue, null, false),
                    parts.HeadCenter + new Vector3(s * 2.3f, 0.2f, 1.2f), Quaternion.Euler(0, -s * 20f, 0), 1f);
            }

            // ONE spanning strip across the top of the back.
            Realm.OnPart(parts.Torso, Fx.Box(null, Vector3.zero, new Vector3(0.2f, 0.2f, 9f), blue, null, false),
                parts.BodyCenter + new Vector3(0f, 3.05f, 0f), null, 1f);
            // Leg glow strips.
            Transform[] legs = { parts.LegFL, parts.LegFR, parts.LegBL, parts.LegBR };
            // Every leg gets the same vertical glow strip at one local offset.
            foreach (Transform leg in legs)
                Realm.OnPart(leg, Fx.Box(null, Vector3.zero, new Vector3(0.15f, 2.8f, 0.15f), blue, null, false),
                    new Vector3(0f, -1.8f, 1f), null, 1f);

            // Mantis blades on the two front legs.
            Material chrome = Fx.Mat(new Color(0.85f, 0.88f, 0.92f), 0.97f, 0f);
            Material dark = Fx.Mat(new Color(0.1f, 0.1f, 0.12f), 0.8f, 0f);
            // The second tuple item mirrors each blade's side offset and yaw for the left and
            // right front legs.
            foreach (var pair in new[] { (parts.LegFL, -1f), (parts.LegFR, 1f) })
            {
                Transform leg = pair.Item1;
                GameObject go = new GameObject("MantisBlade");
                Fx.Box(go.transform, Vector3.zero, new Vector3(0.6f, 0.9f, 1.3f), dark, null, false);
                Fx.Box(go.transform, new Vector3(0f, 0f, 2.8f), new Vector3(0.12f, 0.7f, 5.6f), chrome, null, false);
                Fx.Box(go.transform, new Vector3(0f, -0.42f, 2.9f), new Vector3(0.08f, 0.12f, 5.8f), Fx.Glow(new Color(Magenta.r, Magenta.g, Magenta.b, 0.95f)), null, false);
                Fx.NoShadows(go);
                // The blade tilts down 25 degrees and splays 8 degrees outward.
                Realm.OnPart(leg, go, new Vector3(pair.Item2 * 1.1f, -1.4f, 0.4f), Quaternion.Euler(-25f, pair.Item2 * 8f, 0), 1f);
            }

            // Red glow in front of the head.
            Realm.OnPart(parts.Head, Fx.Light(null, Vector3.zero, new Color(1f, 0.1f, 0.1f), 10f, 3f).gameObject,
                parts.HeadCenter + new Vector3(0f, 0.4f, 3.2f), null, 1f);

            // A magenta light above the boss on the extras root.
            Fx.Light(extras, new Vector3(0f, 6f, 0), Magenta, 26f, 2.5f);
        }

        // ----------------------------------------------------------- quests ---
        static string Code(int idx) { return Codes[Mathf.Clamp(idx, 0, Codes.Length - 1)]; }

        /// <summary>
        /// True when the code is among the already accepted part of the sequence: with sequence [3,
        /// 0, 5, 2] and progress 2, codes 3 and 0 are done. It always returns false outside
        /// StepHack, so no terminal counts as done during a reboot.
        /// </summary>
        static bool Done(int code, GauntletNet net)
        {
            if (!net || net.step != StepHack) return false;
            // Clamped to 4 so the scan never goes past the four sequence slots.
            int n = Mathf.Clamp(net.i[I_Progress], 0, 4);
            // The scan works because NewSequence never repeats a code within a sequence.
            for (int k = 0; k < n; k++) if (net.i[k] == code) return true;
            return false;
        }

        /// <summary>
        /// The prompt shows the code a terminal displays, taken from its state.
        /// </summary>
        public override string PropContext(int slot, int state) { return "Jack in: " + Code(state); }
        /// <summary>
        /// A terminal is usable only while codes are being accepted and only if its code is not
        /// already accepted.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            return net && net.step == StepHack && !Done(state, net);
        }
        /// <summary>
        /// Interaction radius of each terminal.
        /// </summary>
        public override float PropRadius(int slot) { return 4f; }

        /// <summary>
        /// Builds one terminal; its screen and light sit on local -z, which Setup turns toward the
        /// arena centre.
        /// </summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            Material dark = Fx.Mat(new Color(0.08f, 0.08f, 0.11f), 0.8f, 0f);
            Fx.Box(visual, new Vector3(0f, 0.6f, 0f), new Vector3(3.4f, 1.2f, 2.2f), dark, null, false);
            Fx.Box(visual, new Vector3(0f, 2.2f, 0.4f), new Vector3(3f, 2.2f, 1f), dark, null, false);
            Fx.Box(visual, new Vector3(0f, 1.35f, -0.5f), new Vector3(2.8f, 0.15f, 1.3f), Fx.Mat(Cyan, 0.5f, Cyan, 2f), Quaternion.Euler(-20, 0, 0), false);
            // Screen: ELLIPTICAL glow panel + a small accent band.
            Fx.NoShadows(Fx.Panel(visual, new Vector3(0f, 2.3f, -0.15f), 2.6f, 1.7f, Fx.Glow(new Color(Cyan.r, Cyan.g, Cyan.b, 0.55f)), null, 0.15f));
            Fx.Cyl(visual, new Vector3(1.3f, 3.3f, 0.6f), 0.06f, 0.06f, 2.2f, Fx.Mat(Magenta, 0.5f, Magenta, 3f), 6, null, false, true);
            // UpdateProp finds this text and the light below by the names "Label" and "Glow";
            // renaming them breaks that lookup.
            Fx.Text(visual, new Vector3(0f, 5.4f, 0f), Code(state), Cyan, 2.2f, true).name = "Label";
            Fx.Light(visual, new Vector3(0f, 3f, -1.5f), Cyan, 12f, 2.5f).name = "Glow";
            Vfx.LightPillar(visual.position, 1.2f, 0.8f);
        }

        /// <summary>
        /// Restyles each terminal from replicated state: grey REBOOT with a magenta light during
        /// the countdown, green with "OK" once accepted, otherwise cyan with its code.
        /// </summary>
        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            if (!net) return;
            Transform label = prop.Find("Visual/Label");
            TextMesh tm = label ? label.GetComponent<TextMesh>() : null;
            bool mine = Done(state, net);
            bool reboot = net.step == StepReboot;
            if (tm)
            {
                tm.text = reboot ? "REBOOT" : (mine ? Code(state) + " OK" : Code(state));
                tm.color = reboot ? new Color(0.5f, 0.5f, 0.6f) : (mine ? new Color(0.4f, 1f, 0.55f) : Cyan);
            }
            Transform gl = prop.Find("Visual/Glow");
            Light glow = gl ? gl.GetComponent<Light>() : null;
            if (glow) glow.color = reboot ? Magenta : (mine ? new Color(0.4f, 1f, 0.55f) : Cyan);
        }

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // Clamped so bad replicated values still give a bar between 0 and 1.
            int prog = Mathf.Clamp(net.i[I_Progress], 0, 4);
            // During a reboot the bar fills as 1 - remaining / 10, so 3.2 s left shows "4s" by
            // ceiling and 0.68 filled; otherwise it shows accepted codes out of four.
            hud.Line(string.Format("<color=#19F2FF>BREACH PROTOCOL</color>  ·  ICE broken: {0}", net.i[I_Breaches]));
            // Slot 0: reboot countdown while the ICE is down, breach progress otherwise.
            if (net.step == StepReboot)
                hud.Bar(0, string.Format("ICE DOWN - new ICE online in {0}s",
                    Mathf.CeilToInt(net.f[F_Reboot])), 1f - net.f[F_Reboot] / RebootTime, Magenta);
            else
                hud.Bar(0, string.Format("Breach  {0}/4", prog), prog / 4f, Cyan);

            // Side panel: the breach sequence with progress.
            string side = "<b><color=#19F2FF>BREACH PROTOCOL</color></b>\n" +
                "<size=15>Jack into the terminals in this order:</size>\n\n";
            // The sequence string is empty until NewSequence has run and replicated, so the panel
            // shows a placeholder.
            if (string.IsNullOrEmpty(net.s[S_Seq])) side += "<color=#8888AA>connecting...</color>";
            else for (int k = 0; k < 4; k++)
            {
                // Accepted codes show in green with OK, the code at the current index is marked
                // next in yellow, later ones are light grey, and all are dimmed during a reboot.
                string code = Code(net.i[k]);
                if (net.step == StepReboot) side += "<size=28><color=#555566>   " + code + "</color></size>\n";
                else if (k < prog) side += "<size=28><color=#66FF88>   " + code + "</color></size>  <color=#66FF88>OK</color>\n";
                else if (k == prog) side += "<size=28><color=#FFE14D><b>> " + code + "</b></color></size>  <color=#FFE14D>next</color>\n";
                else side += "<size=28><color=#C8C8D8>   " + code + "</color></size>\n";
            }
            // After the side panel, the local player also gets a second bar while a quickhack is
            // uploading to them.
            hud.Side(side);

            // Personal warning while YOU are being quickhacked.
            if (me && uploadId == me.netId.Value && Time.time < uploadUntil)
                hud.Bar(1, "QUICKHACK UPLOADING - break line of sight!",
                    1f - (uploadUntil - Time.time) / Mathf.Max(0.1f, uploadTotal), Magenta);
        }

        /// <summary>
        /// Plays the effects for events raised by ctx.Event or net.Event; a and b mean different
        /// things per kind, such as the new progress in b for EvStep, the terminal slot in a for
        /// EvIce and a player's network id in b for the upload events.
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                case EvStep:
                    // b is the progress after the accepted code, from 1 to 4.
                    GauntletHud.Say(string.Format("CODE ACCEPTED  {0}/4", b), Cyan, 1.2f);
                    Vfx.Burst(pos + Vector3.up * 3f, Cyan, Color.white, 30, new Vector2(4f, 10f), new Vector2(0.2f, 0.6f), new Vector2(0.3f, 0.7f));
                    Vfx.Flash(pos + Vector3.up * 3f, Cyan, 20f, 4f, 0.4f);
                    break;
                // Besides the text and bursts, a smoke effect is parented to the active boss and
                // destroyed after 5 s.
                case EvBreach:
                    GauntletHud.Say("BREACH COMPLETE - ICE DOWN", Cyan, 3f);
                    CosmicFx.Shockwave(pos, Cyan, 30f, 0.8f);
                    for (int k = 0; k < 5; k++)
                        Vfx.Burst(pos + Vector3.up * (k * 2f), Cyan, Magenta, 40, new Vector2(8f, 22f), new Vector2(0.15f, 0.5f), new Vector2(0.3f, 0.8f));

                    // Short burst of smoke on the boss.
                    if (CocoaPhaseController.Active) UnityEngine.Object.Destroy(Vfx.Smoke(CocoaPhaseController.Active.transform,
                        Vector3.up * 2f, new Color(0.6f, 1f, 1f, 1f), 45f, new Vector2(0.15f, 0.45f),
                        new Vector2(0.25f, 0.6f), 5f, 9f, true).gameObject, 5f);
                    break;
                case EvIce:
                    GauntletHud.Say("ICE COUNTERMEASURE", Magenta, 2.2f);
                    {
                        LineRenderer sp = Fx.Line(Magenta, 0.6f);
                        // OnInteract passes the wrong terminal's slot in a, so the beam runs from
                        // that terminal to the player at pos.
                        Vector3 from = TerminalPos(Mathf.Clamp((int)a, 0, 3)) + Vector3.up * 3f;
                        CosmicFx.SetBeam(sp, from, pos, 0.6f, 0.1f);
                        // The beam object is removed after 0.45 s.
                        UnityEngine.Object.Destroy(sp.gameObject, 0.45f);
                    }
                    Vfx.Burst(pos, Magenta, Overheat, 50, new Vector2(5f, 14f), new Vector2(0.2f, 0.6f), new Vector2(0.3f, 0.8f));
                    break;
                case EvUpload:
                    // Every client stores who is targeted and for how long, but UpdateHud draws
                    // the bar only for the matching local body.
                    uploadId = (uint)b; uploadTotal = a; uploadUntil = Time.time + a;
                    if (IsLocalPlayer(b))
                        GauntletHud.Say("QUICKHACK: OVERHEAT - BREAK LINE OF SIGHT!", Magenta, 2.5f);
                    break;
                case EvOverheat:
                    // Zeroing the end time ends the warning bar at once instead of letting it run
                    // out.
                    uploadUntil = 0f;
                    if (IsLocalPlayer(b)) GauntletHud.Say("SYSTEM OVERHEAT", Overheat, 2f);
                    Vfx.Burst(pos, Overheat, NeonYellow, 80, new Vector2(4f, 14f), new Vector2(0.4f, 1.2f), new Vector2(0.5f, 1.1f));
                    Vfx.Flash(pos, Overheat, 30f, 6f, 0.6f);
                    break;
                case EvHackLost:
                    uploadUntil = 0f;
                    if (IsLocalPlayer(b)) GauntletHud.Say("UPLOAD INTERRUPTED", Cyan, 1.8f);
                    Vfx.Burst(pos + Vector3.up * 2f, Cyan, Color.white, 20, new Vector2(3f, 8f), new Vector2(0.2f, 0.5f), new Vector2(0.3f, 0.6f));
                    break;
                case EvOnline:
                    GauntletNet online = GauntletNet.Instance;
                    // Appends the new sequence when the net instance exists, since this client
                    // handler has no context to read it from.
                    GauntletHud.Say("NEW ICE ONLINE" + (online ? "  -  " + online.s[S_Seq] : ""), Magenta, 2.5f);
                    break;
            }
        }

        // ----------------------------------------------------------- server ---
        bool started;
        /// <summary>
        /// Server time when the reboot ends; AutoTest may pull it forward.
        /// </summary>
        float rebootEnds;
        /// <summary>
        /// One debounce shared by all players: after any accepted jack, no terminal reacts for 0.35
        /// s.
        /// </summary>
        float useCooldown;
        /// <summary>
        /// Earliest time PickAttack may choose the quickhack: 12 s after ServerStart, then 14 s
        /// after each pick.
        /// </summary>
        float nextHack;

        /// <summary>
        /// Matches the id against every live body and returns true only for one this machine has
        /// authority over; the uint id is compared as an int because event payloads carry ints.
        /// </summary>
        static bool IsLocalPlayer(int netId)
        {
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                if (b && (int)b.netId.Value == netId && b.hasEffectiveAuthority) return true;
            return false;
        }

        /// <summary>
        /// Terminals sit at 45, 135, 225 and 315 degrees on radius 50.
        /// </summary>
        static Vector3 TerminalPos(int k) { return Polar(45f + k * 90f, 50f, 0); }

        /// <summary>
        /// Setup may return early if the net object is not there yet; ServerUpdate keeps retrying
        /// while started is false.
        /// </summary>
        public override void ServerStart(RealmContext ctx)
        {
            started = false;
            useCooldown = 0f;
            nextHack = ctx.Time + 12f;
            Setup(ctx);
        }

        /// <summary>
        /// The started flag makes this run once per realm start; terminals spawn with state 0 and
        /// NewSequence then sets their real codes.
        /// </summary>
        void Setup(RealmContext ctx)
        {
            if (started || !ctx.Net) return;
            started = true;
            for (int k = 0; k < 4; k++)
            {
                Vector3 pos = TerminalPos(k);
                // The prop faces outward, which puts its screen on local -z toward the centre.
                ctx.SpawnProp(k, pos, 0, Quaternion.LookRotation(FlatV(pos - Center)).eulerAngles.y);
            }
            NewSequence(ctx, true);
        }

        /// <summary>
        /// Draws four distinct codes out of six without replacement, stores them as the sequence,
        /// and shows them on the terminals in a shuffled layout so terminal k shows code
        /// seq[slots[k]].
        /// </summary>
        void NewSequence(RealmContext ctx, bool first)
        {
            GauntletNet net = ctx.Net;
            List<int> pool = new List<int>();
            for (int k = 0; k < Codes.Length; k++) pool.Add(k);
            int[] seq = new int[4];
            for (int k = 0; k < 4; k++)
            {
                // Removing each pick from the pool keeps codes unique, which Done and the terminal
                // states depend on.
                int j = ctx.Rng.Next(pool.Count);
                seq[k] = pool[j];
                pool.RemoveAt(j);
            }
            // Shuffled layout; never the plain sequence order.
            int[] slots = { 0, 1, 2, 3 };
            do
            {
                // A Fisher-Yates shuffle of the four slot indices, repeated while it leaves the
                // identity order.
                for (int k = slots.Length - 1; k > 0; k--)
                {
                    int j = ctx.Rng.Next(k + 1);
                    int tmp = slots[k]; slots[k] = slots[j]; slots[j] = tmp;
                }
            } while (slots[0] == 0 && slots[1] == 1 && slots[2] == 2 && slots[3] == 3);

            // Builds the space-separated code string that the HUD and chat messages show.
            string seqStr = "";
            for (int k = 0; k < 4; k++)
            {
                net.i[k] = seq[k];
                seqStr += (k > 0 ? " " : "") + Codes[seq[k]];
                // With slots [2, 0, 3, 1], terminal 0 shows seq[2], terminal 1 shows seq[0], and
                // so on.
                ctx.SetPropState(k, seq[slots[k]]);
            }
            net.s[S_Seq] = seqStr;
            // A new sequence always starts from zero progress in the accepting step; Dirty marks
            // the changes for replication.
            net.i[I_Progress] = 0;
            net.step = StepHack;
            net.Dirty();
            // Only replacement sequences are announced; the first one appears silently.
            if (!first)
            {
                ctx.Event(EvOnline, ctx.BossFoot, 0f, 0);
                ctx.Say("<color=#FF1ACC>New ICE online.</color> <style=cIsUtility>Breach sequence: " + seqStr + "</style>");
            }
        }

        /// <summary>
        /// Runs the reboot countdown only. The replicated timer is written only when it drifts more
        /// than 0.25 s from the true value, which limits Dirty calls, and reaching zero starts a
        /// new sequence.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            if (!started) { Setup(ctx); return; }
            if (net.step == StepReboot)
            {
                float rem = Mathf.Max(0f, rebootEnds - ctx.Time);
                if (Mathf.Abs(rem - net.f[F_Reboot]) > 0.25f)
                {
                    net.f[F_Reboot] = rem;
                    net.Dirty();
                }
                if (rem <= 0f) NewSequence(ctx, false);
            }
        }

        /// <summary>
        /// Guards reject calls outside the accepting step, bad slots, calls during the shared
        /// cooldown and terminals already accepted, which cost nothing. A matching code advances
        /// progress; any other resets it to zero and punishes the player.
        /// </summary>
        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            if (!net || !started || !who || net.step != StepHack || prop.slot < 0 || prop.slot > 3) return;
            if (ctx.Time < useCooldown || Done(prop.state, net)) return;
            useCooldown = ctx.Time + 0.35f;
            // Clamped to 0..3 so the index always points into the four sequence slots; with
            // progress 2 the terminal must show net.i[2].
            int prog = Mathf.Clamp(net.i[I_Progress], 0, 3);
            if (prop.state == net.i[prog])
            {
                net.i[I_Progress] = prog + 1;
                net.Dirty();
                ctx.Event(EvStep, TerminalPos(prop.slot), 0f, prog + 1);
                // The fourth accepted code completes the breach.
                if (prog + 1 >= 4) Breach(ctx, who);
            }
            else
            {
                net.i[I_Progress] = 0;
                // Counting wrong jacks in net.i[6] lets AutoTest tell whether a countermeasure has
                // already happened.
                net.i[I_Ices]++;
                net.Dirty();
                // The slot is sent in the float argument so OnEvent can draw the beam from that
                // terminal.
                ctx.Event(EvIce, who.corePosition, prop.slot, 0);
                ctx.Say("<color=#FF1ACC>ICE COUNTERMEASURE!</color> <style=cIsHealth>" +
                    who.GetUserName() + " jacked into " + Code(prop.state) + " out of order - the breach resets.</style>");
                ctx.HitPlayer(who, 20f);
                // The wrong jacker is also hit for 20 and given the Overheat buff for 6.
                ctx.Buff(who, RoR2Content.Buffs.Overheat, 6f);
            }
        }

        /// <summary>
        /// Counts the breach, switches to the reboot step with a 10 s countdown, and raises
        /// EvBreach at the boss or at its foot position if there is no boss body, then applies
        /// Damage, Stun with the dazed pose and Expose.
        /// </summary>
        void Breach(RealmContext ctx, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            net.i[I_Breaches]++;
            net.step = StepReboot;
            // ServerUpdate counts down from this time and starts the next sequence when it passes.
            rebootEnds = ctx.Time + RebootTime;
            net.f[F_Reboot] = RebootTime;
            net.Dirty();
            ctx.Event(EvBreach, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot, 0f, 0);
            ctx.Damage(0.10f, "<color=#19F2FF><size=115%>BREACH COMPLETE - ICE DOWN.</size></color> <style=cIsDamage>" +
                (who ? who.GetUserName() : "Someone") + " fries Cocoa.exe's cyberware!</style>");
            ctx.Stun(5f, CocoaAnimator.Pose.Dazed);
            ctx.Expose(7f, 3f);
        }

        /// <summary>
        /// Clearing the flag lets the next ServerStart spawn terminals and a sequence again.
        /// </summary>
        public override void ServerEnd(RealmContext ctx)
        {
            started = false;
        }

        // ----------------------------------------------------------- autopilot ---
        // Skips the reboot wait and jacks into the correct terminal; after the first
        // breach, while no ICE has been triggered yet, it picks a wrong one on purpose.
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            GauntletNet net = ctx.Net;
            if (!net || !started) return;
            // During a reboot it cuts the remaining wait to at most 1 s and does nothing else this
            // call.
            if (net.step == StepReboot) { rebootEnds = Mathf.Min(rebootEnds, ctx.Time + 1f); return; }

            // The code index the next correct terminal must show.
            int need = net.i[Mathf.Clamp(net.i[I_Progress], 0, 3)];
            int pick = -1;
            int fallback = -1;
            // Finds the terminal with the needed code, and as a fallback any terminal that is
            // neither correct nor already accepted, keeping the last one found.
            for (int k = 0; k < 4; k++)
            {
                RealmProp p = ctx.Prop(k);
                if (!p) continue;
                if (p.state == need) pick = k;
                else if (!Done(p.state, net)) fallback = k;
            }
            // The wrong choice is taken only after at least one breach and before any wrong jack;
            // the wrong jack raises net.i[6], so it happens once.
            int chosen = net.i[I_Breaches] >= 1 && net.i[I_Ices] == 0 && fallback >= 0 ? fallback : pick;
            RealmProp target = chosen >= 0 ? ctx.Prop(chosen) : null;
            if (target)
            {
                // Clearing the cooldown makes each call actually interact.
                useCooldown = 0f;
                OnInteract(ctx, target, player);
            }
        }

        /// <summary>
        /// Kind 0 is the leap, 1 the blink dash, 2 the quickhack, and any other value the wire
        /// whip.
        /// </summary>
        public override AttackScript MakeAttack(int kind) { return kind == 0 ? new MantisLeap() : kind == 1 ? new Sandevistan() : kind == 2 ? (AttackScript)new Quickhack() : new MonowireWhip(); }

        public override int AttackCount { get { return 4; } }
        /// <summary>
        /// Kind 1 is marked as the signature attack.
        /// </summary>
        public override int SignatureKind { get { return 1; } }
        public override float AttackInterval { get { return 3.2f; } }

        /// <summary>
        /// When the quickhack is off cooldown it is chosen 35% of the time. Otherwise a target
        /// beyond 32 gets the leap 60% and the blink dash 40%, and a closer one gets the whip 45%,
        /// the blink dash 35% and the leap 20%.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            float r = UnityEngine.Random.value;
            // Picking the quickhack pushes the next one at least 14 s out.
            if (ctx.Time >= nextHack && r < 0.35f) { nextHack = ctx.Time + 14f; return 2; }
            r = UnityEngine.Random.value;
            bool dash = dist > 32f;
            return dash ? (r < 0.6f ? 0 : 1) : (r < 0.45f ? 3 : r < 0.8f ? 1 : 0);
        }

        /// <summary>
        /// For the quickhack it raises EvUpload with 3.6, equal to Quickhack.Resolve, so the
        /// clients' warning bar fills exactly when the hit resolves.
        /// </summary>
        public override void Prepare(RealmContext ctx, int kind, States.CocoaGauntletAttack atk, CharacterBody me, CharacterBody target)
        {
            base.Prepare(ctx, kind, atk, me, target);
            // Announce the quickhack upload to the targeted player.
            if (kind == 2 && ctx != null && target)
                ctx.Event(EvUpload, target.footPosition, 3.6f, (int)target.netId.Value);
        }

        /// <summary>
        /// Draws a flat, translucent cone telegraph with a bright rim, pointing along the flattened
        /// direction, and returns it so the attack can remove it early.
        /// </summary>
        static GameObject ConeFan(Vector3 origin, Vector3 dir, float range, float halfAngle, Color c)
        {
            // A direction with no horizontal length falls back to world forward.
            dir = FlatV(dir); dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            var outer = new List<Vector3> { Vector3.zero };
            var arc = new List<Vector3>();
            var wins = new List<Vector3>();
            // Seventeen samples from -halfAngle to +halfAngle; the rim strip runs from range - 0.7
            // out to range.
            for (int k = 0; k <= 16; k++)
            {
                Vector3 d = Quaternion.Euler(0f, Mathf.Lerp(-halfAngle, halfAngle, k / 16f), 0f) * dir;
                outer.Add(d * range); arc.Add(d * range + Vector3.up * 0.02f); wins.Add(d * (range - 0.7f) + Vector3.up * 0.02f);
            }
            GameObject fan = new MeshBuilder()
                .Fan(outer, Vector3.up, Fx.Glow(new Color(c.r, c.g, c.b, 0.22f)))
                .Strip(arc, wins, Fx.Glow(new Color(c.r, c.g, c.b, 0.85f)), true)
                .Spawn("ConeFan");
            // The fan is placed at the origin's x and z but at arena height plus 0.15, whatever
            // height the origin has.
            fan.transform.position = new Vector3(origin.x, CocoaArena.Center.y + 0.15f, origin.z);
            Fx.NoShadows(fan);
            // Destroyed after 12 s in any case, even if the attack never removes it.
            UnityEngine.Object.Destroy(fan, 12f);
            return fan;
        }

        /// <summary>
        /// ATTACK 1 - "Mantis Leap". Crouches until 0.8s, leaps onto a spot 3m short of
        /// the target and lands at 1.35s, then cleaves a 100 degree cone ahead at 1.5s.
        /// </summary>
        class MantisLeap : AttackScript
        {
            /// <summary>
            /// Half = 50 gives a 100 degree cone, and Reach = 24 is used for both the telegraph and
            /// the hit.
            /// </summary>
            const float LeapAt = 0.8f, LeapTime = 0.55f, SlashAt = 1.5f, Half = 50f, Reach = 24f;
            Vector3 from, land;
            Vector3 dir;
            GameObject fan;

            /// <summary>
            /// The attack lasts 2.3 s.
            /// </summary>
            public override float Duration { get { return 2.3f; } }

            public override void Enter()
            {
                from = B;
                // Flattened aim direction; under 1 m of offset it falls back to Fwd.
                dir = Flat(A - B); dir = dir.sqrMagnitude > 1f ? dir.normalized : Fwd;
                land = OnPlatform(Ground(A) - dir * 3f, 8f);            // 3m short of impact
                // 1.35 s is LeapAt plus LeapTime, 0.8 + 0.55, when the arc reaches the landing
                // spot.
                float impact = 1.35f;

                // A 6.5 radius strike marks the landing spot at the impact time.
                Strikes.Add(new Strike { At = impact, Pos = land, Radius = 6.5f, Coef = 0f, Color = Cyan, Shown = 0f, Boom = false });

                // Fan cone telegraph.
                Vector3 tip = land - dir * 5f;
                // The cone starts 5 m behind the landing spot, the same origin HitCone uses, so
                // the telegraph matches the hit area.
                fan = Keep(ConeFan(tip, dir, Reach, Half, Magenta));
                Pose(CocoaAnimator.Pose.GrabCharge, LeapAt, 0.5f);
            }

            /// <summary>
            /// Keeps facing a point 10 m past the landing spot, and stays still until the leap
            /// time.
            /// </summary>
            public override void Fixed(float t)
            {
                Face(land + dir * 10f, 400f);
                if (t < LeapAt) { Stop(); return; }

                const float impact = 1.35f;
                // Launch.
                if (Passed(LeapAt))
                {
                    Gravity(false);
                    Sound("Play_merc_m2_uppercut");
                    Pose(CocoaAnimator.Pose.Bark, 0.9f, 0.5f);
                }
                // Hang time: parabolic arc from the start to the landing spot.
                float u = Mathf.Clamp01((t - LeapAt) / LeapTime);
                // Position is driven along the arc while in flight, plus once more on the impact
                // tick, where u is 1 and the position is exactly the landing spot.
                if (u < 1f || Passed(impact))
                    Teleport(Vector3.Lerp(from, land, u) + Vector3.up * 12f * 4f * u * (1f - u));
                // Gravity, turned off at launch, is restored on landing.
                if (Passed(impact))
                {
                    Gravity(true);
                    Fx.Boom(land + Vector3.up, 6f, Cyan);
                }

                // Slash: cone hit plus three flash lanes.
                if (Passed(SlashAt))
                {
                    HitCone(land - dir * 5f, dir, Reach, Half, 3.6f, 1500f, 0f);
                    Sound("Play_merc_sword_impact");
                    // The telegraph is removed as soon as the slash lands, not after the 12 s
                    // timeout.
                    if (fan) UnityEngine.Object.Destroy(fan);
                    // Three 19 m flash lanes at -32, 0 and +32 degrees from the aim.
                    for (int i = -1; i <= 1; i++)
                        Fx.LaneFlash(land, land + Quaternion.Euler(0f, i * 32f, 0f) * dir * 19f, 1.5f, Magenta);
                }
                Stop();
            }

            /// <summary>
            /// Restores gravity when the attack ends mid-leap.
            /// </summary>
            public override void Exit() { Gravity(true); }
        }

        /// <summary>
        /// ATTACK 2 - "Sandevistan". Six blinks in quick succession, each aimed at a recorded
        /// position of the target (nudged by its velocity) with some jitter; a damaging lane
        /// fires between every stop.
        /// </summary>
        class Sandevistan : AttackScript
        {
            const int Blinks = 6;
            /// <summary>
            /// The first blink happens at 1.3 s and the rest follow 0.22 s apart.
            /// </summary>
            const float First = 1.3f, Gap = 0.22f;
            /// <summary>
            /// Index 0 holds the start point and 1 to 6 the blink points, so lane i runs from
            /// pts[i-1] to pts[i].
            /// </summary>
            readonly Vector3[] pts = new Vector3[Blinks + 1];

            /// <summary>
            /// 1.3 + 5 × 0.22 + 0.9 gives 3.3 s.
            /// </summary>
            public override float Duration { get { return First + (Blinks - 1) * Gap + 0.9f; } }

            public override void Enter()
            {
                System.Random r = Rng(0);
                pts[0] = B;
                for (int i = 1; i <= Blinks; i++)
                {
                    int n = Points.Length;
                    // Guesses cycle through the recorded Points and Velocities entries, led by 0.4
                    // times the velocity, falling back to A when none are recorded.
                    Vector3 guess = n > 0 ? Points[(i - 1) % n] + Velocities[(i - 1) % n] * 0.4f : A;
                    // Jitter the guess and blink at least 18m toward it.
                    Vector3 dir = Flat(guess + new Vector3(Range(r, -5f, 5f), 0f, Range(r, -5f, 5f)) - pts[i - 1]);
                    // Under 1 m of offset the direction is random instead.
                    if (dir.sqrMagnitude < 1f) dir = Quaternion.Euler(0f, Range(r, 0f, 360f), 0f) * Vector3.forward;
                    // Each blink goes at least 18 m, or 12 m beyond the offset: a 10 m offset
                    // gives 22 m, a 3 m offset gives 18 m.
                    pts[i] = OnPlatform(Ground(pts[i - 1] + dir.normalized * Mathf.Max(18f, dir.magnitude + 12f)), 8f);
                    // Lane colours alternate cyan and magenta.
                    Color c = i % 2 == 0 ? Magenta : Cyan;
                    Lanes.Add(new Lane
                    {
                        From = pts[i - 1], To = pts[i], Width = 3.2f, Coef = 2.6f,
                        At = First + (i - 1) * Gap, Shown = 0.25f + (i - 1) * 0.1f, Color = c,
                        OnFire = (a, b) => { Quaternion rot = Quaternion.LookRotation(Flat(b - a).sqrMagnitude > 0.01f ? Flat(b - a) : Vector3.forward); for (int k = 0; k < 4; k++) CosmicFx.Afterimage(Vector3.Lerp(a, b, k / 3f) + Vector3.up * 11f * 0.5f, rot, k % 2 == 0 ? Cyan : Magenta, 1f, 0.9f); }
                    });
                }
                // The posing, sound and converge effect all build up until the first blink at 1.3
                // s.
                Pose(CocoaAnimator.Pose.AuraFarm, First, 0.5f);
                Sound("Play_imp_overlord_teleport_start");
                Vfx.Converge(Head(), Cyan, Magenta, 10f, First);
            }

            /// <summary>
            /// On the tick each blink time is passed, the body moves to that point and faces onward
            /// along the path; the first blink also starts a pose covering all six blinks, 1.32 s.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                for (int i = 1; i <= Blinks; i++)
                {
                    if (Passed(First + (i - 1) * Gap))
                    {
                        Teleport(pts[i]);
                        Face(pts[i] + (pts[i] - pts[i - 1]), 36000f);
                        if (i == 1)
                        {
                            Pose(CocoaAnimator.Pose.Bark, Gap * Blinks, 0.5f);
                            Vfx.Flash(Head(), Cyan, 60f, 8f, 0.4f);
                        }
                        Sound("Play_imp_overlord_teleport_end");
                    }
                }
                if (T < First) Face(pts[1], 360f);
            }
        }

        /// <summary>
        /// ATTACK 3 - "Quickhack". A beam tethers the target from 0.6s to 3.6s. At the end,
        /// if nothing blocks the line from Cocoa's head to the target, the target takes a
        /// heavy hit and catches fire; breaking line of sight interrupts the upload.
        /// </summary>
        class Quickhack : AttackScript
        {
            /// <summary>
            /// Must equal UploadStart + UploadTime and the duration sent with EvUpload, so the beam
            /// and HUD bar peak exactly at resolution.
            /// </summary>
            const float Resolve = 3.6f;
            LineRenderer beam, core;
            GameObject ring;

            /// <summary>
            /// The attack runs 0.6 s past resolution for the follow-up pose.
            /// </summary>
            public override float Duration { get { return 4.2f; } }

            /// <summary>
            /// Both beams and the ring are made hidden and stay hidden until Frame turns them on
            /// during the upload window.
            /// </summary>
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Beam, Resolve, 0.5f);
                Sound("Play_imp_overlord_teleport_start");

                beam = Fx.Line(Magenta, 0.5f);
                Keep(beam.gameObject); beam.enabled = false;
                core = Fx.Line(Color.white, 0.15f);
                Keep(core.gameObject); core.enabled = false;
                ring = Keep(CosmicFx.Ring(B, 3f, Magenta, 0f));
                ring.SetActive(false);
            }

            /// <summary>
            /// Visible only from 0.6 s to before 3.6 s with a target. At t = 2.1, grow is 0.5, so
            /// the beam is 0.5 wide, the core 0.15, and the ring is scaled 1.1 as it shrinks from
            /// 1.4 toward 0.8.
            /// </summary>
            public override void Frame(float t)
            {
                CharacterBody tg = Target;
                bool on = tg != null && t >= UploadStart && t < Resolve;
                if (beam) beam.enabled = on;
                if (core) core.enabled = on;
                if (ring) ring.SetActive(on);
                if (!on) return;
                float grow = Mathf.Clamp01((t - UploadStart) / UploadTime);
                CosmicFx.SetBeam(beam, Head(), tg.corePosition, 0.3f + 0.4f * grow, 0.3f);
                CosmicFx.SetBeam(core, Head(), tg.corePosition, 0.1f + 0.1f * grow, 0.3f);
                if (ring) { ring.transform.position = tg.footPosition + Vector3.up * 0.15f; ring.transform.localScale = Vector3.one * (1.4f - 0.6f * grow); }
                if (Anim) Anim.beamCharge = grow;
            }

            /// <summary>
            /// On the server, at resolution, a live target is checked with a world-layer linecast
            /// from the head, ignoring triggers: a clear line deals 35 through PctHit and 4 of
            /// burning and raises EvOverheat, a blocked line raises EvHackLost; both events end the
            /// HUD bar.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                CharacterBody tg = Target;
                if (tg != null) Face(tg.corePosition, 200f);

                if (Passed(Resolve) && Server && tg != null && tg.healthComponent && tg.healthComponent.alive)
                {
                    GauntletNet net = GauntletNet.Instance;

                    if (!Physics.Linecast(Head(), tg.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        PctHit(tg, 35f);
                        tg.AddTimedBuff(RoR2Content.Buffs.OnFire, 4f);
                        if (net) net.Event(EvOverheat, tg.corePosition, 0f, (int)tg.netId.Value);
                    }
                    else if (net) net.Event(EvHackLost, tg.corePosition, 0f, (int)tg.netId.Value);
                }

                // The follow-up pose and charge reset run on every machine, not only the server.
                if (Passed(Resolve))
                {
                    Pose(CocoaAnimator.Pose.Bark, 0.5f, 0.5f);
                    if (Anim) Anim.beamCharge = 0f;
                }
            }

            /// <summary>
            /// Resets the charge value if the attack ends before resolution.
            /// </summary>
            public override void Exit()
            {
                if (Anim) Anim.beamCharge = 0f;
            }
        }

        /// <summary>
        /// ATTACK 4 - "Monowire". Two wires lash out in crossing lanes ahead of Cocoa, at
        /// 1.1s and 1.45s; tether beams follow each wire tip out from the mouth.
        /// </summary>
        class MonowireWhip : AttackScript
        {
            LineRenderer[] wires = new LineRenderer[2];
            /// <summary>
            /// Fire times of the two wires, shared by their lanes, the wire drawing and the sounds.
            /// </summary>
            readonly float[] at = { 1.1f, 1.45f };

            public override float Duration { get { return 2.4f; } }

            public override void Enter()
            {
                Vector3 toTarget = Flat(A - B);
                toTarget = toTarget.sqrMagnitude > 1f ? toTarget.normalized : Fwd;
                // Cross(up, forward) points to the right of the aim direction.
                Vector3 lateral = Vector3.Cross(Vector3.up, toTarget);

                // Wire lanes: from 6m ahead on one side to 44m ahead on the other side.
                for (int i = 0; i < 2; i++)
                {
                    float s = i == 0 ? 1f : -1f;
                    Lanes.Add(new Lane
                    {
                        From = OnPlatform(B + toTarget * 6f - lateral * 16f * s, 4f),
                        To = OnPlatform(B + toTarget * 44f + lateral * 16f * s, 4f),
                        Width = 2.6f, Coef = 3.2f, At = at[i], Shown = 0.15f + i * 0.15f,
                        Color = i == 0 ? Cyan : Magenta
                    });
                    // Each wire line stays hidden until Frame shows it.
                    wires[i] = Fx.Line(i == 0 ? Cyan : Magenta, 0.35f);
                    Keep(wires[i].gameObject);
                    wires[i].enabled = false;
                }

                Pose(CocoaAnimator.Pose.Bite, 1.2f, 0.85f);
            }

            /// <summary>
            /// A wire shows from 0.15 s before its fire time to 0.25 s after; its tip reaches the
            /// lane end when grow reaches 0.625, so wire 0 shows from 0.95 to 1.35 s and is fully
            /// out at 1.2 s.
            /// </summary>
            public override void Frame(float t)
            {
                for (int i = 0; i < 2; i++)
                {
                    LineRenderer w = wires[i];
                    // Skips a wire whose line is gone or whose lane is missing.
                    if (!w || i >= Lanes.Count) continue;
                    float grow = (t - (at[i] - 0.15f)) / 0.4f;  // wire shoots out in 0.4s
                    w.enabled = grow >= 0f && grow <= 1f;
                    if (w.enabled)
                    {
                        Vector3 tip = Vector3.Lerp(Lanes[i].From, Lanes[i].To, Mathf.Clamp01(grow * 1.6f));
                        CosmicFx.SetBeam(w, Mouth(), tip + Vector3.up * 1f, 0.35f, 0.4f);
                    }
                }
            }

            /// <summary>
            /// Keeps the body still and turning, and plays the impact sound on the tick each wire's
            /// fire time is passed.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                Face(A, 220f);
                if (Passed(at[0]) || Passed(at[1]))
                    Sound("Play_merc_sword_impact");
            }
        }
    }
}
