/*
 * Runs a racing boss realm in which the team and the boss each advance through a ring of eight
 * checkpoint gates. BuildSet builds the track, the gates (each with a hidden "Lit" child), a beam
 * and a boss marker. UpdateSet finds those objects by name, caches them per root, and shows and
 * moves them every frame from the networked GauntletNet slots. On the server, ServerUpdate detects
 * gate passes and turns accumulated boss damage into spin-outs; PassGate and CocoaGate advance the
 * shared counters and resolve laps. UpdateHud and OnEvent read the same slots and events on every
 * client, and the four AttackScript classes are picked by PickAttack and built by MakeAttack.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>Realm 5: FURZA HORIZON 6. A street race around an open track. Eight checkpoint
    /// gates in a ring: passing one scores your team a checkpoint; eight is a lap, which deals a
    /// big hit to him. Cocoa races too: damage him hard and he spins out, dropping a
    /// checkpoint of his own; finish a lap and he gets NITRO. No trivial kill - beat his lap.</summary>
    public class R05_Horizon : Realm
    {
        static readonly Color Pink = new Color(1f, 0.3f, 0.6f);
        static readonly Color Cyan = new Color(0.2f, 0.9f, 1f);
        static readonly Color Asphalt = new Color(0.11f, 0.11f, 0.13f);
        static readonly Color ToriiRed = new Color(0.85f, 0.18f, 0.12f);
        static readonly Color Lantern = new Color(1f, 0.62f, 0.25f);
        static readonly Color Nitro = new Color(1f, 0.55f, 0.15f);
        /// <summary>
        /// Shared palette for ambient bursts, lap bursts, sky blooms and the fireworks attack;
        /// every use indexes it modulo its length, so entries can be added or removed freely.
        /// </summary>
        static readonly Color[] FireworkColors = { new Color(1f, 0.3f, 0.6f), new Color(0.2f, 0.9f, 1f), new Color(1f, 0.85f, 0.2f), new Color(0.55f, 1f, 0.35f), new Color(0.7f, 0.45f, 1f) };

        /// <summary>
        /// TrackIn and TrackOut are the barrier radii, and both barriers are inset 0.6 toward the
        /// asphalt. TrackMid is the radius where every gate, the beam and the boss marker sit.
        /// </summary>
        const float TrackIn = 72, TrackOut = 92, TrackMid = 82;
        /// <summary>
        /// Gates is a float so that pLap / Gates in the HUD gives a fractional bar fill; every
        /// index and modulo use casts it to int.
        /// </summary>
        const float Gates = 8;
        /// <summary>
        /// Horizontal pass radii. The player check in ServerUpdate also needs a vertical window,
        /// while the boss check is horizontal only.
        /// </summary>
        const float PlayerGateR = 7f, CocoaGateR = 10f;
        /// <summary>
        /// Worked example: with fullCombinedHealth 10000, each 250 points of accumulated damage
        /// triggers one spin-out.
        /// </summary>
        const float SpinOutEvery = 0.025f;       // cumulative fraction of full HP per spin-out
        const float NitroTime = 15f;

        /// <summary>
        /// Slots in net.i. PGate and CGate hold the next gate index (0..7), PCount and CCount hold
        /// the gates passed in the current lap, PLaps and CLaps count laps won, and Nitro is a 0/1
        /// flag read by the HUD.
        /// </summary>
        const int I_PGate = 0, I_PCount = 1, I_CGate = 2, I_CCount = 3, I_PLaps = 4, I_CLaps = 5, I_Nitro = 6;
        /// <summary>
        /// Slot in net.f holding the seconds of nitro left, mirrored to clients for the HUD
        /// countdown.
        /// </summary>
        const int F_NitroLeft = 0;
        /// <summary>
        /// Event kinds raised through ctx.Event on the server and handled by OnEvent.
        /// </summary>
        const int EvGate = 1, EvLap = 2, EvCocoaLap = 3, EvNitroOff = 4, EvCocoaGate = 5, EvSpinOut = 6;

        public override string Title { get { return "Furza Horizon 6"; } }
        public override string Inspiration { get { return "Forza Horizon 6"; } }
        public override string BossName { get { return "Speed Demon Cocoa"; } }
        public override string Intro
        {
            get
            {
                return "Race! Run through the glowing checkpoint gates around the track - 8 gates is a lap and a huge hit on him. Cocoa races too: hurt him to make him spin out, and don't let him finish a lap first.";
            }
        }
        public override Color Theme { get { return Pink; } }

        public override RealmPalette Palette
        {
            get { return RealmPalette.Make(new Color(0.26f, 0.14f, 0.42f), new Color(1f, 0.56f, 0.44f), new Color(0.42f, 0.24f, 0.36f), new Color(1.05f, 0.86f, 0.86f), 0.85f, new Color(1f, 0.72f, 0.55f), new Color(1f, 0.45f, 0.4f, 0.05f), new Color(0.3f, 0.42f, 0.28f)); }
        }
        public override float SpeedBonus { get { return 0f; } }

        // ---- buildings -------------------------------------------------

        static readonly GameObject[] litGates = new GameObject[8];
        /// <summary>
        /// Index of the last ambient firework burst. It is reset to -1 whenever the root changes,
        /// so the next frame always fires a burst.
        /// </summary>
        static int lastFirework = -1;
        /// <summary>
        /// Lookups of the objects BuildSet created, refreshed only when UpdateSet is handed a
        /// different root.
        /// </summary>
        static Transform cachedRoot, nextBeam, cocoaMark;

        /// <summary>
        /// Gate 0 sits at 270 degrees and each following gate 45 degrees further on. The double
        /// modulo maps any k, negative included, into 0..7: k = -1 gives ((-1 % 8) + 8) % 8 = 7, so
        /// 270 + 315 = 585 degrees.
        /// </summary>
        static float GateAngle(int k) { return 270f + 45f * (((k % 8) + 8) % 8); }
        static Vector3 GatePos(int k) { return Polar(GateAngle(k), TrackMid, 0f); }
        /// <summary>
        /// Unit vector in the ground plane perpendicular to (cos a, 0, sin a), used as the
        /// direction of travel at angle deg.
        /// </summary>
        static Vector3 Tangent(float deg) { float a = deg * Mathf.Deg2Rad; return new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)); }

        /// <summary>
        /// UpdateSet finds the names "Gate{k}/Lit", "NextBeam" and "CocoaMark" given here by path,
        /// so renaming any of them silently disables the live gate, beam or marker.
        /// </summary>
        public override void BuildSet(Transform root, System.Random rng)
        {
            // Track: a thick asphalt ribbon between the two barriers, with a centre line.
            Fx.FlatRing(root, Vector3.up * 0.07f, TrackOut, 20f, Fx.Mat(Asphalt, 0.35f), 96);

            Material barM = Fx.Mat(new Color(0.9f, 0.15f, 0.2f), 0.3f, 0f);
            Material whiteM = Fx.Mat(new Color(0.95f, 0.95f, 0.95f), 0.3f, 0f);
            var track = new MeshBuilder();
            // 72 segments around the ring. Each barrier box is one circumference divided by n long
            // so the boxes close the ring, e.g. 2π·72/72 ≈ 6.28 for the inner barrier. Red and
            // white alternate by the parity of k.
            int n = 72;
            for (int k = 0; k < n; k++)
            {
                float a = k * 360f / n;
                Quaternion rot = Quaternion.LookRotation(Tangent(a));
                float segIn = 2f * Mathf.PI * TrackIn / n, segOut = 2f * Mathf.PI * TrackOut / n;
                track.Box(Polar(a, TrackIn + 0.6f, 0.12f), new Vector3(1.2f, 0.12f, segIn), rot, k % 2 == 0 ? barM : whiteM);
                track.Box(Polar(a, TrackOut - 0.6f, 0.12f), new Vector3(1.2f, 0.12f, segOut), rot, k % 2 == 0 ? barM : whiteM);
                // Centre dashes are placed on even segments only, offset 2.5 degrees, which leaves
                // gaps between the 3.6-long stripes.
                if (k % 2 == 0) track.Box(Polar(a + 2.5f, TrackMid, 0.1f), new Vector3(0.45f, 0.06f, 3.6f), Quaternion.LookRotation(Tangent(a + 2.5f)), whiteM);
            }
            // All barrier and centre-line boxes go into one spawned mesh rather than separate
            // objects.
            Fx.NoShadows(track.Spawn("TrackLines", root));

            // Start/finish line for the player (gate 0 side).
            Material checkM = Fx.Tex("HorizonStart", Fx.Checker(Color.white, new Color(0.05f, 0.05f, 0.05f), 8, 64), Color.white, 0.3f);
            // The start line sits 3 units back along gate 0's travel direction, just before the
            // START arch.
            Fx.Box(root, GatePos(0) + Vector3.up * 0.1f + Tangent(GateAngle(0)) * -3f, new Vector3(20f, 0.06f, 3f), checkM, Quaternion.LookRotation(Tangent(GateAngle(0))), false);

            // Eight checkpoint gates around the track.
            Material gateM = Fx.Mat(new Color(0.92f, 0.92f, 0.95f), 0.6f, Pink, 0.35f);
            Material postM = Fx.Mat(new Color(0.08f, 0.08f, 0.1f), 0.5f, 0f);
            for (int k = 0; k < Gates; k++)
            {
                var gate = new GameObject("Gate" + k).transform;
                gate.SetParent(root, false);
                gate.localPosition = GatePos(k);
                // The gate's local X runs across the track, so the arch spans x = -11..11 and the
                // posts stand at its feet.
                gate.localRotation = Quaternion.LookRotation(Tangent(GateAngle(k)));   // arch faces tangent = the track direction
                // Arch with a post at each foot
                Arch(gate, Vector3.zero, Quaternion.identity, 11f, 0.55f, gateM, 16);
                Fx.Cyl(gate, new Vector3(-11f, 0f, 0f), 0.9f, 0.7f, 2.2f, postM, 8, null, false, true);
                Fx.Cyl(gate, new Vector3(11f, 0f, 0f), 0.9f, 0.7f, 2.2f, postM, 8, null, false, true);
                Fx.Box(gate, new Vector3(0f, 12.6f, 0f), new Vector3(7f, 2.4f, 0.3f), postM);
                Fx.Text(gate, new Vector3(0f, 12.6f, -0.25f), GateName(k), Color.white, 1.5f, false);
                // Bulbs along the arch
                var bulbs = new MeshBuilder();
                // Eleven bulbs over the half-circle with s = 1..11, skipping the ends where the
                // posts stand. h = s·π/12, so s = 6 puts a bulb at the apex (0, 11).
                for (int s = 1; s < 12; s++)
                {
                    float h = s * Mathf.PI / 12f;
                    bulbs.Sphere(new Vector3(Mathf.Cos(h) * 11f, Mathf.Sin(h) * 11f, -0.6f), 0.32f, Fx.Mat(Pink, 0.5f, 2f), 5, 8);
                }
                bulbs.Spawn("Bulbs", gate);

                // Lit parts, hidden until this is the next gate
                var lit = new GameObject("Lit");
                lit.transform.SetParent(gate, false);
                Arch(lit.transform, Vector3.zero, Quaternion.identity, 10.2f, 0.45f, Fx.Glow(new Color(Cyan.r, Cyan.g, Cyan.b, 0.85f)), 16);
                Fx.Disc(lit.transform, new Vector3(0f, 0.12f, 0f), 7f, Fx.Glow(new Color(Cyan.r, Cyan.g, Cyan.b, 0.18f)), 32);
                // Three chevrons stacked back along -z, bobbing with phases 0, 0.8 and 1.6 so they
                // ripple in sequence.
                for (int j = 0; j < 3; j++)
                {
                    Fx.Box(lit.transform, new Vector3(0f, 6f, -4f - j * 3f), new Vector3(3f, 0.4f, 0.4f), Fx.Glow(new Color(Cyan.r, Cyan.g, Cyan.b, 0.7f)), Quaternion.Euler(0, 0, 0)).AddComponent<Bob>().phase = j * 0.8f;
                }
                Fx.Light(lit.transform, new Vector3(0f, 6f, 0f), Cyan, 26f, 4f);
                Fx.NoShadows(lit);
                // Hidden at build time so no gate glows before UpdateSet has read the network
                // state.
                lit.SetActive(false);
            }

            // Beam of light over the players' next gate.
            GameObject beam = new MeshBuilder().Cylinder(Vector3.zero, Quaternion.identity, 2.2f, 1.2f, 70f, Fx.Glow(new Color(Cyan.r, Cyan.g, Cyan.b, 0.22f)), 16, false).Spawn("NextBeam", root);
            Fx.NoShadows(beam);
            beam.SetActive(false);

            // Cocoa's gate marker (a hovering egg with his name)
            var mark = new GameObject("CocoaMark");
            mark.transform.SetParent(root, false);
            Fx.Egg(mark.transform, Vector3.zero, new Vector3(1.6f, 2.2f, 1.6f), Fx.Glow(new Color(Pink.r, Pink.g, Pink.b, 0.75f)));
            Fx.Text(mark.transform, new Vector3(0f, 3.2f, 0f), "COCOA", Pink, 1.4f);
            Fx.Light(mark.transform, Vector3.zero, Pink, 18f, 3f);
            Fx.NoShadows(mark);
            mark.SetActive(false);

            // ---- decoration: torii gates away from the track ----
            for (int k = 0; k < 8; k++)
            {
                // Headings 22.5, 67.5 … 337.5. The 112.5 and 157.5 headings fall in the skipped
                // window beside the grandstand at 135, so six torii are built at radius 106.
                float hd = k * 45f + 22.5f;
                if (hd > 110f && hd < 160f) continue;   // grandstand side stays clear
                Vector3 tp = Polar(hd, 106f, 0f);
                Torii(root, tp, Quaternion.LookRotation(Center - tp), 1.0f);
            }
            Torii(root, new Vector3(-34f, 0f, 22f), Quaternion.Euler(0, 120, 0), 0.8f);
            Torii(root, new Vector3(36f, 0f, -18f), Quaternion.Euler(0, -60, 0), 0.8f);

            // Hanging lanterns on posts inside the track
            Material lanM = Fx.Mat(new Color(0.25f, 0.16f, 0.1f), 0.2f, 0f), lantM = Fx.Mat(Lantern, 0.2f, 2.2f), lantR = Fx.Mat(new Color(1f, 0.3f, 0.25f), 0.2f, 2.2f);
            var lanterns = new MeshBuilder();
            // 28 lantern posts at radius 67, just inside TrackIn. Every third lantern uses the red
            // material, and every fourth gets a point light, giving 7 lights.
            for (int k = 0; k < 28; k++)
            {
                Vector3 lp = Polar(k * 360f / 28f + 6f, 67f, 0f);
                lanterns.Cylinder(lp, Quaternion.identity, 0.18f, 0.15f, 4.6f, lanM, 6, true);
                lanterns.Ellipsoid(lp + Vector3.up * 5.4f, new Vector3(0.75f, 1f, 0.75f), Quaternion.identity, (k % 3 == 0) ? lantR : lantM, 6, 10);
                lanterns.Cylinder(lp + Vector3.up * 6.3f, Quaternion.identity, 0.45f, 0.3f, 0.3f, lanM, 8, true);
                if (k % 4 == 0) Fx.Light(root, lp + Vector3.up * 5.4f, Lantern, 16f, 2.2f);
            }
            lanterns.Spawn("Lanterns", root);

            // Banners outside the track
            Material[] banner = { Fx.Mat(Pink, 0.2f, 0.3f), Fx.Mat(Cyan, 0.2f, 0.3f), Fx.Mat(new Color(1f, 0.85f, 0.25f), 0.2f, 0.3f), Fx.Mat(Color.white, 0.2f, 0f) };
            var banners = new MeshBuilder();
            // Banners every 18 degrees from 9. Headings 117, 135 and 153 fall in the grandstand
            // gap, so 17 banners are built at radius 97, outside TrackOut.
            for (int k = 0; k < 20; k++)
            {
                float h = k * 18f + 9f;
                if (h > 112f && h < 158f) continue;
                Vector3 bp = Polar(h, 97f, 0f);
                Quaternion rot = Quaternion.LookRotation(Center - bp);
                banners.Cylinder(bp, Quaternion.identity, 0.15f, 0.12f, 10f, lanM, 6, true);
                // The cloth hangs 0.9 to the side of its pole along the banner's own right axis,
                // facing the centre.
                banners.Box(bp + Vector3.up * 6.6f + rot * Vector3.right * 0.9f, new Vector3(1.7f, 6f, 0.08f), rot, banner[k % banner.Length]);
                banners.Box(bp + Vector3.up * 9.7f + rot * Vector3.right * 0.9f, new Vector3(1.9f, 0.14f, 0.14f), rot, lanM);
            }
            banners.Spawn("Banners", root);

            // The grandstand
            var stand = new GameObject("Grandstand").transform;
            stand.SetParent(root, false);
            // The grandstand sits at 135 degrees, 14 beyond the outer barrier (radius 106), facing
            // the centre.
            Vector3 standP = Polar(135f, TrackOut + 14f, 0f);
            stand.localPosition = standP;
            stand.localRotation = Quaternion.LookRotation(Center - standP);
            Material seatM = Fx.Mat(new Color(0.62f, 0.6f, 0.62f), 0.2f, 0f);
            // Five rows, each 1.6 higher and 2.2 further back, with box heights doubling the step
            // so each row reaches the ground.
            for (int row = 0; row < 5; row++)
                Fx.Box(stand, new Vector3(0f, 0.8f + row * 1.6f, -row * 2.2f), new Vector3(36f, 1.6f + row * 3.2f, 2.2f), seatM, null, true);
            var crowd = new MeshBuilder();
            Material[] cm = { Fx.Mat(Pink, 0.3f), Fx.Mat(Cyan, 0.3f), Fx.Mat(new Color(1f, 0.9f, 0.3f), 0.3f), Fx.Mat(Color.white, 0.3f), Fx.Mat(new Color(0.3f, 0.3f, 0.35f), 0.3f) };
            // 5 rows × 14 seats, each filled with a 75% chance. All randomness comes from the
            // passed rng, so the crowd layout repeats for the same seed.
            for (int row = 0; row < 5; row++)
                for (int j = 0; j < 14; j++)
                    if (rng.NextDouble() < 0.75) crowd.Box(new Vector3(-16f + j * 2.4f + (float)rng.NextDouble() * 0.6f, 1.6f + row * 3.2f + 0.9f, -row * 2.2f), new Vector3(0.9f, 1.8f, 0.7f), Quaternion.identity, cm[rng.Next(cm.Length)]);
            crowd.Spawn("Crowd", stand);
            // Stand roof overhang + "FURZA HORIZON 6" sign
            Fx.Box(stand, new Vector3(0f, 18f, -5f), new Vector3(38f, 0.5f, 13f), Fx.Mat(Pink, 0.4f, 0.4f), Quaternion.Euler(-8, 0, 0));
            for (int s = -1; s <= 1; s += 2) Fx.Cyl(stand, new Vector3(s * 17f, 0f, -10f), 0.4f, 0.4f, 18f, postM, 8, null, false, true);
            Fx.Text(stand, new Vector3(0f, 21.5f, -2f), "<b>FURZA HORIZON 6</b>", Pink, 2.6f, false);
            Fx.Text(stand, new Vector3(0f, 19.5f, -2f), "SUMMER FESTIVAL", Cyan, 1.4f, false);
        }

        /// <summary>
        /// Builds a semicircle of radius r in the local XY plane from angle 0 to π out of seg
        /// straight limbs, then places the whole arch with pos and rot.
        /// </summary>
        static GameObject Arch(Transform parent, Vector3 pos, Quaternion rot, float r, float thick, Material m, int seg)
        {
            var mb = new MeshBuilder();
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI / seg, a1 = (i + 1) * Mathf.PI / seg;
                mb.Limb(new Vector3(Mathf.Cos(a0) * r, Mathf.Sin(a0) * r, 0), new Vector3(Mathf.Cos(a1) * r, Mathf.Sin(a1) * r, 0), thick, thick, m, 6);
            }
            GameObject go = mb.Spawn("Arch", parent);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            return go;
        }

        /// <summary>
        /// All parts are built at unit size under one transform, and scale s is applied to that
        /// transform.
        /// </summary>
        static void Torii(Transform root, Vector3 pos, Quaternion rot, float s)
        {
            Transform g = new GameObject("Torii").transform;
            g.SetParent(root, false);
            g.localPosition = pos;
            g.localRotation = rot;
            g.localScale = Vector3.one * s;
            Material red = Fx.Mat(ToriiRed, 0.3f);
            Material blk = Fx.Mat(new Color(0.07f, 0.06f, 0.06f), 0.3f);
            Fx.Cyl(g, new Vector3(-6.5f, 0f, 0f), 0.85f, 0.7f, 14f, red, 10, null, true, true);
            Fx.Cyl(g, new Vector3(6.5f, 0f, 0f), 0.85f, 0.7f, 14f, red, 10, null, true, true);
            Fx.Cyl(g, new Vector3(-6.5f, 0f, 0f), 1.05f, 1.05f, 1.2f, blk, 10, null, false, true);
            Fx.Cyl(g, new Vector3(6.5f, 0f, 0f), 1.05f, 1.05f, 1.2f, blk, 10, null, false, true);
            Fx.Box(g, new Vector3(0f, 11f, 0f), new Vector3(16f, 0.9f, 0.9f), red);   // nuki
            Fx.Box(g, new Vector3(0f, 14.3f, 0f), new Vector3(19f, 1f, 1.6f), red);   // shimaki
            Fx.Box(g, new Vector3(0f, 15.1f, 0f), new Vector3(20.5f, 0.7f, 2f), blk);   // kasagi
            Fx.Box(g, new Vector3(0f, 12.7f, 0f), new Vector3(1.6f, 2.6f, 0.5f), blk);  // gakuzuka
        }

        /// <summary>
        /// Gate 0 is labelled START and the rest "CP k", on the gate signs and in the HUD text.
        /// </summary>
        static string GateName(int k) { return k == 0 ? "START" : ("CP " + k); }
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// Runs every frame. When the root changes, the lit gates, beam and marker are found again.
        /// When this realm is not active, everything is hidden and the fallback indices (0 for the
        /// players, 4 for the boss) only position hidden objects.
        /// </summary>
        public override void UpdateSet(Transform root, float t)
        {
            if (cachedRoot != root)
            {
                cachedRoot = root;
                for (int k = 0; k < litGates.Length; k++)
                {
                    Transform lt = root.Find("Gate" + k + "/Lit");
                    litGates[k] = lt ? lt.gameObject : null;
                }
                nextBeam = root.Find("NextBeam");
                cocoaMark = root.Find("CocoaMark");
                lastFirework = -1;
            }
            GauntletNet net = GauntletNet.Instance;
            // Active only while a GauntletNet instance exists and its current realm equals this
            // realm's Index.
            bool on = net && net.realm == Index;
            int nextGate = on ? net.i[I_PGate] : 0, cocoaGate = on ? net.i[I_CGate] : (int)Gates / 2;
            for (int k = 0; k < litGates.Length; k++)
                if (litGates[k]) if (litGates[k].activeSelf != (on && k == nextGate)) litGates[k].SetActive(on && k == nextGate);
            if (nextBeam)
            {
                nextBeam.gameObject.SetActive(on);
                nextBeam.position = GatePos(nextGate);
                // Pulses the beam width between 0.88 and 1.12 of normal, at 5 radians per second.
                float p = 1f + Mathf.Sin(t * 5f) * 0.12f;
                nextBeam.localScale = new Vector3(p, 1f, p);
            }
            if (cocoaMark)
            {
                cocoaMark.gameObject.SetActive(on);
                // Hovers 16 above Cocoa's next gate, bobbing ±0.8 while turning 90 degrees per
                // second.
                cocoaMark.position = GatePos(cocoaGate) + Vector3.up * (16f + Mathf.Sin(t * 2.5f) * 0.8f);
                cocoaMark.rotation = Quaternion.Euler(0f, t * 90f, 0f);
            }
            // Fireworks around the arena
            int burst = Mathf.FloorToInt(t / 1.6f);
            if (burst != lastFirework)
            {
                lastFirework = burst;
                System.Random r = new System.Random(burst * 31 + 5);
                // Random heading, distance 135..185 from the centre and height 55..90, which keeps
                // bursts well outside the track.
                Vector3 fp = Polar((float)r.NextDouble() * 360f, 135f + (float)r.NextDouble() * 50f, 55f + (float)r.NextDouble() * 35f);
                Color c = FireworkColors[r.Next(FireworkColors.Length)];
                Vfx.Burst(fp, c, Color.white, 70, new Vector2(10f, 22f), new Vector2(0.8f, 1.8f), new Vector2(0.9f, 1.6f));
                Vfx.Flash(fp, c, 90f, 3f, 0.7f);
            }
        }

        // ---- sky shows + Cocoa's race gear ------------------------------

        // The sky is fireworks here (fireworks over the Furza festival): a big launch glow with
        // a cluster of firework blooms around it.
        public override void BuildSkyDecor(Transform decor, float R)
        {
            Material glowM = Fx.Mat(new Color(0.22f, 0.16f, 0.32f), 0.1f, 0f);
            Material diskM = Fx.Mat(new Color(1f, 0.88f, 0.92f), 0.2f, 0.4f);
            Vector3 dir = new Vector3(0.25f, 0f, 0.97f).normalized;
            // The glow column stands along dir at 0.7 R and is sunk slightly below the horizon
            // line.
            Vector3 center = dir * R * 0.7f + Vector3.down * R * 0.05f;
            float topW = R * 0.3f, botW = R * 0.035f, len = R * 0.22f;
            Fx.Cyl(decor, center, topW, botW, len, glowM, 32, null, false, true);
            float frac = 0.72f;     // height where the diminishing glow meets the little firework disk
            // The cap starts at frac of the column height, with a radius lerped between the top
            // and bottom widths so it meets the column's taper, and runs to the end plus 0.5.
            Fx.Cyl(decor, center + Vector3.up * len * frac, Mathf.Lerp(topW, botW, frac) * 1.02f, botW * 1.05f, len * (1f - frac) + 0.5f, diskM, 32, null, false, true);
            // bright "ignited" shot at the base
            var shot = Fx.Disc(decor, new Vector3(-0.6f, 0.06f, 0.8f).normalized * R * 0.74f, R * 0.08f, Fx.Glow(new Color(1f, 0.6f, 0.35f, 0.9f)), 40);
            // Turns the disc to face back toward the origin. The extra 90-degree X turn accounts
            // for the disc's own facing.
            shot.transform.rotation = Quaternion.LookRotation(-shot.transform.localPosition.normalized) * Quaternion.Euler(90f, 0f, 0f);

            // a cluster of fireworks in the sky, each a glowing confetti bloom
            System.Random r = new System.Random(5);
            for (int i = 0; i < 10; i++)
            {
                // Random heading, pitched upward between 12 and 42 degrees. A negative X rotation
                // of forward tilts it up.
                Vector3 ppos = Quaternion.Euler(-(float)r.NextDouble() * 30f - 12f, (float)r.NextDouble() * 360f, 0f) * Vector3.forward;
                Color c = FireworkColors[i % FireworkColors.Length];
                Transform burstT = new GameObject("Firework").transform;
                burstT.SetParent(decor, false);
                burstT.localPosition = ppos * R * 0.66f;
                var mb = new MeshBuilder();
                float rb = R * (0.03f + (float)r.NextDouble() * 0.025f);
                for (int s = 0; s < 12; s++)
                {
                    float a = s * Mathf.PI * 2f / 12f;
                    // Twelve tapered spokes radiate in the bloom's local XY plane, each at 60%
                    // alpha of its colour.
                    mb.Limb(Vector3.zero, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * rb, rb * 0.03f, rb * 0.012f, Fx.Glow(new Color(c.r, c.g, c.b, 0.6f)), 4);
                }
                mb.Sphere(Vector3.zero, rb * 0.12f, Fx.Glow(new Color(1f, 1f, 1f, 0.7f)), 5, 8);
                mb.Spawn("Bloom", burstT);
                burstT.gameObject.AddComponent<FaceCamera>();
                burstT.gameObject.AddComponent<Bob>().amplitude = R * 0.005f;
            }
        }

        /// <summary>
        /// Eyes become emissive cyan, or brighter white where the glint flag is set. The mouth
        /// keeps its material, dark parts turn near-black, and everything else is lerped 85% toward
        /// white.
        /// </summary>
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            if (info.Eye) return Fx.Mat(info.Glint ? Color.white : Cyan, 0.95f, info.Glint ? Color.white : Cyan, info.Glint ? 6f : 2.5f);
            if (info.Mouth) return m;
            if (info.Dark) return Fx.Mat(new Color(0.07f, 0.07f, 0.09f), 0.75f, 0f);
            return Fx.Mat(Color.Lerp(info.Color, Color.white, 0.85f), 0.65f, 0f);
        }

        /// <summary>
        /// Each piece is built on a fresh GameObject at local zero and handed to OnPart with a
        /// position offset from the body or head centre.
        /// </summary>
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            Material pink = Fx.Mat(Pink, 0.6f, 2f);
            // Neon side racing stripes on the body
            for (int s = -1; s <= 1; s += 2)
            {
                var st = new GameObject("Stripe");
                Fx.Box(st.transform, Vector3.zero, new Vector3(0.65f, 0.25f, 9.5f), pink);
                OnPart(parts.Torso, st, parts.BodyCenter + new Vector3(s * 0.75f, 2.95f, -0.2f), null);
            }
            // Racing helmet on the head: translucent shell with the stripe running over it
            var helmet = new GameObject("Helmet");
            new MeshBuilder().Ellipsoid(Vector3.zero, new Vector3(3.2f, 2.6f, 3.3f), Quaternion.identity, Fx.Mat(Color.white, 0.85f, Pink, 0.3f), 10, 16).Clip(p => p.y > 0.3f).Spawn("Shell", helmet.transform);
            Fx.Box(helmet.transform, new Vector3(0f, 1.1f, 0f), new Vector3(0.7f, 0.2f, 6.4f), pink);
            Fx.Cyl(helmet.transform, new Vector3(0f, 0.25f, 0f), 3.25f, 3.25f, 0.4f, Fx.Mat(Cyan, 0.8f, 1.5f), 20, null, false, false);
            OnPart(parts.Head, helmet, parts.HeadCenter + new Vector3(0f, 1.1f, -0.2f), null);
            // Big rear spoiler plate with a neon edge
            var spoiler = new GameObject("Spoiler");
            Material sp = Fx.Mat(new Color(0.08f, 0.08f, 0.1f), 0.8f, 0f);
            Fx.Box(spoiler.transform, new Vector3(-1.4f, 0.7f, 0f), new Vector3(0.25f, 1.4f, 0.6f), sp);
            Fx.Box(spoiler.transform, new Vector3(1.4f, 0.7f, 0f), new Vector3(0.25f, 1.4f, 0.6f), sp);
            Fx.Box(spoiler.transform, new Vector3(0f, 1.5f, -0.2f), new Vector3(5.2f, 0.22f, 1.5f), sp, Quaternion.Euler(-10, 0, 0));
            Fx.Box(spoiler.transform, new Vector3(-2.65f, 1.4f, -0.2f), new Vector3(0.12f, 0.9f, 1.6f), pink);
            Fx.Box(spoiler.transform, new Vector3(2.65f, 1.4f, -0.2f), new Vector3(0.12f, 0.9f, 1.6f), pink);
            OnPart(parts.Torso, spoiler, parts.BodyCenter + new Vector3(0f, 2.3f, -4.4f), null);
            // Race decals on the body sides
            for (int side = -1; side <= 1; side += 2)
            {
                var dec = new GameObject("Decal");
                Fx.Box(dec.transform, Vector3.zero, new Vector3(0.1f, 2.6f, 2.6f), Fx.Mat(Color.white, 0.5f));
                // The number text is turned 90 degrees to face outward on the left side (side =
                // -1) and -90 on the right.
                Fx.Text(dec.transform, new Vector3(side * 0.08f, 0f, 0f), "<b>6</b>", Pink, 2.2f, false).transform.localRotation = Quaternion.Euler(0, side < 0 ? 90 : -90, 0);
                OnPart(parts.Torso, dec, parts.BodyCenter + new Vector3(side * 3.1f, 0.4f, -0.6f), null);
            }
            // Smoke is emitted behind and above the body, parented to extras instead of a body
            // part.
            Vfx.Smoke(extras, new Vector3(0f, 4.5f, -7f), new Color(1f, 0.5f, 0.75f, 0.5f), 10f, new Vector2(0.6f, 1.2f), new Vector2(0.5f, 0.9f), 0.6f, 2f);
            Fx.Light(extras, new Vector3(0f, 6f, 0f), Pink, 28f, 2.2f);
        }

        // ---- race HUD ---------------------------------------------------

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            int pLap = net.i[I_PCount], cLap = net.i[I_CCount];
            // The bar fills with gates passed over 8, e.g. 3 gates gives 0.375.
            hud.Bar(0, "YOUR LAP  " + pLap + "/" + (int)Gates + " gates   (laps won: " + net.i[I_PLaps] + ")", pLap / Gates, Cyan);
            hud.Bar(1, "COCOA'S LAP  " + cLap + "/" + (int)Gates + " gates   (laps won: " + net.i[I_CLaps] + ")", cLap / Gates, Pink);
            string dist = "";
            // Distance is measured in the ground plane with height dropped, and only when a local
            // body exists; otherwise the text omits it.
            if (me) { float d = Vector3.Distance(Flat(me.footPosition), Flat(GatePos(net.i[I_PGate]))); dist = "  ·  " + d.ToString("0") + " m"; }
            // The countdown rounds up. F_NitroLeft is only resent when it drifts more than 0.25 s,
            // so the shown second can lag by up to that much.
            if (net.i[I_Nitro] == 1) hud.Line("<color=#FF8C26><b>NITRO!</b></color> Speed Demon Cocoa is boosted for " + Mathf.CeilToInt(net.f[F_NitroLeft]) + "s  ·  next gate: " + GateName(net.i[I_PGate]) + dist);
            else hud.Line("Run through the <color=#33E6FF>glowing gate</color> (" + GateName(net.i[I_PGate]) + ")" + dist + "  ·  hurt Cocoa to make him spin out");
        }

        /// <summary>
        /// Runs on clients for events raised by ctx.Event. For EvGate, b carries the players' gate
        /// count after the pass (1..8).
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                case EvGate:
                    GauntletHud.Say("CHECKPOINT  " + b + "/" + (int)Gates, Cyan, 1.2f);
                    Vfx.Burst(pos + Vector3.up * 6f, Cyan, Color.white, 60, new Vector2(6f, 16f), new Vector2(0.4f, 1f), new Vector2(0.5f, 1f));
                    Vfx.Flash(pos + Vector3.up * 5f, Cyan, 40f, 6f, 0.5f);
                    break;
                case EvLap:
                    GauntletHud.Say("LAP COMPLETE!", Cyan, 3f);
                    CosmicFx.Shockwave(pos + Vector3.up * 2f, Cyan, 40f, 1f);
                    // Five bursts stacked from 14 to 30 high and spread from -12 to +12 along X.
                    for (int i = 0; i < 5; i++)
                    {
                        Color c = FireworkColors[i % FireworkColors.Length];
                        Vfx.Burst(pos + Vector3.up * (14f + i * 4f) + Vector3.right * (i - 2) * 6f, c, Color.white, 90, new Vector2(8f, 22f), new Vector2(0.6f, 1.6f), new Vector2(0.8f, 1.6f));
                    }
                    break;
                case EvCocoaLap:
                    GauntletHud.Say("COCOA WINS THE LAP - NITRO!", Pink, 3f);
                    Vfx.Burst(pos + Vector3.up * 5f, Nitro, Pink, 160, new Vector2(10f, 30f), new Vector2(0.8f, 2f), new Vector2(0.6f, 1.4f));
                    Vfx.Flash(pos + Vector3.up * 5f, Nitro, 70f, 8f, 1f);
                    break;
                case EvNitroOff:
                    GauntletHud.Say("Nitro burnt out.", new Color(0.8f, 0.8f, 0.9f), 1.6f);
                    break;
                case EvCocoaGate:
                    Vfx.Burst(pos + Vector3.up * 6f, Pink, Color.white, 30, new Vector2(4f, 12f), new Vector2(0.4f, 0.9f), new Vector2(0.4f, 0.8f));
                    break;
                case EvSpinOut:
                    GauntletHud.Say("SPIN OUT! Cocoa loses a checkpoint", new Color(1f, 0.9f, 0.4f), 1.6f);
                    Vfx.Burst(pos, new Color(0.7f, 0.7f, 0.75f), Color.white, 50, new Vector2(4f, 12f), new Vector2(1.2f, 2.6f), new Vector2(0.6f, 1.2f));
                    break;
            }
        }

        // ---- gameplay --------------------------------------------------

        float nitroUntil, lastHealth, spinAcc;

        public override void ServerStart(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            // The health baseline is taken now, so damage from before this realm never counts
            // toward a spin-out.
            nitroUntil = 0f; spinAcc = 0f; lastHealth = ctx.BossHealth ? ctx.BossHealth.health : 0f;
            ctx.SpeedMul = 1f; ctx.AttackRateMul = 1f;
            if (!net) return;
            // The players start at gate 0 and the boss at gate 4, which is GateAngle 450, directly
            // across the ring.
            net.i[I_PGate] = 0; net.i[I_CGate] = (int)Gates / 2;
            net.Dirty();
        }

        /// <summary>
        /// Each tick runs gate checks first, then spin-out accounting, then the nitro countdown.
        /// Nothing runs without a network object.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;

            // Player passing the next gate.
            Vector3 want = GatePos(net.i[I_PGate]);
            foreach (CharacterBody p in ctx.Players())
            {
                Vector3 d = p.footPosition - want;
                float up = d.y; d.y = 0f;
                // The vertical window of -3..14 around the gate base accepts runners on the ground
                // and jumpers under the arch of radius 11.
                if (d.magnitude <= PlayerGateR && up > -3f && up < 14f) { PassGate(ctx, p); break; }  // one at a time
            }
            // Cocoa passing his gate
            if (ctx.Boss)
            {
                // Only the ground-plane distance counts, and at most one boss gate is passed per
                // tick.
                Vector3 dc = ctx.BossFoot - GatePos(net.i[I_CGate]); dc.y = 0f;
                if (dc.magnitude <= CocoaGateR) CocoaGate(ctx);
            }
            // Cocoa spinning out: lose a checkpoint whenever he's taken enough damage.
            HealthComponent boss = ctx.BossHealth;
            if (boss)
            {
                // Only drops in health are added; heals just move the baseline. Example with a 250
                // threshold: drops of 100, 100 and 60 reach 260, the accumulator resets to 0
                // discarding the extra 10, and the boss loses a checkpoint.
                if (boss.health < lastHealth) spinAcc += lastHealth - boss.health;
                lastHealth = boss.health;
                if (spinAcc >= boss.fullCombinedHealth * SpinOutEvery)
                {
                    spinAcc = 0f;
                    // The accumulator resets even when CCount is already 0, in which case nothing
                    // is lost and no event fires.
                    if (net.i[I_CCount] > 0) { net.i[I_CCount]--; net.Dirty(); ctx.Event(EvSpinOut, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot); }
                }
            }
            // Nitro countdown
            if (nitroUntil > 0f)
            {
                // Clamped at 0, so the final tick writes 0 and the branch below ends the nitro.
                float left = Mathf.Max(0f, nitroUntil - ctx.Time);
                // Resyncs only when the value drifts more than 0.25 s, which limits how often the
                // state is marked dirty.
                if (Mathf.Abs(left - net.f[F_NitroLeft]) > 0.25f) { net.f[F_NitroLeft] = left; net.Dirty(); }
                // Speed and attack rate return to 1 here and in ServerEnd.
                if (left <= 0f) { nitroUntil = 0f; ctx.SpeedMul = 1f; ctx.AttackRateMul = 1f; net.i[I_Nitro] = 0; net.Dirty(); ctx.Event(EvNitroOff, ctx.BossFoot); }
            }
        }

        /// <summary>
        /// The passed gate's position is read before the index advances, so the event plays at the
        /// gate just crossed. PCount then climbs 1..8; on reaching 8, both lap counts reset to 0
        /// and the lap hit follows.
        /// </summary>
        void PassGate(RealmContext ctx, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            Vector3 g = GatePos(net.i[I_PGate]);
            net.i[I_PGate] = (net.i[I_PGate] + 1) % (int)Gates;
            net.i[I_PCount]++;
            // The buffs go only to the body that crossed, when one is given.
            if (who) { ctx.Buff(who, RoR2Content.Buffs.CloakSpeed, 3.5f); ctx.Buff(who, RoR2Content.Buffs.Energized, 3f); }
            ctx.Event(EvGate, g, 0f, net.i[I_PCount]);
            if (net.i[I_PCount] >= (int)Gates)
            {
                net.i[I_PCount] = 0; net.i[I_CCount] = 0;     // start a fresh lap (and a clean one for Cocoa)
                net.i[I_PLaps]++;
                ctx.Event(EvLap, g);
                // Falls back to "The team" when who is null.
                string who2 = who ? who.GetUserName() : "The team";
                ctx.Damage(0.12f, "<color=#33E6FF><size=115%>LAP COMPLETE!</size></color> <style=cIsDamage>" + who2 + " crosses the line - Speed Demon Cocoa takes 12%!</style>");
                ctx.Stun(3f, CocoaAnimator.Pose.Dazed);
                ctx.Expose(6f, 3f);
                // Health is re-read as the new baseline, so a drop already applied by the lap hit
                // is not counted toward a spin-out.
                if (ctx.BossHealth) lastHealth = ctx.BossHealth.health;
            }
            net.Dirty();
        }

        /// <summary>
        /// Mirrors PassGate for the boss. When his count reaches 8, both laps reset, nitro starts
        /// for NitroTime seconds, the boss heals 5%, and both multipliers change until the
        /// countdown in ServerUpdate or ServerEnd restores them.
        /// </summary>
        void CocoaGate(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            Vector3 g = GatePos(net.i[I_CGate]);
            net.i[I_CGate] = (net.i[I_CGate] + 1) % (int)Gates;
            net.i[I_CCount]++;
            ctx.Event(EvCocoaGate, g);
            if (net.i[I_CCount] >= (int)Gates)
            {
                net.i[I_CCount] = 0; net.i[I_PCount] = 0;
                net.i[I_CLaps]++;
                net.i[I_Nitro] = 1;
                // The deadline is measured on ctx.Time, the same clock the countdown in
                // ServerUpdate compares against.
                nitroUntil = ctx.Time + NitroTime;
                net.f[F_NitroLeft] = NitroTime;
                ctx.SpeedMul = 1.5f; ctx.AttackRateMul = 0.7f;
                ctx.HealBoss(0.05f);
                if (ctx.BossHealth) lastHealth = ctx.BossHealth.health;
                ctx.Event(EvCocoaLap, ctx.BossFoot);
                ctx.Say("<color=#FF4D99><size=115%>COCOA WINS THE LAP!</size></color> <style=cIsHealth>NITRO! He's faster and angrier for 15s, and heals a little.</style> <style=cIsUtility>Both laps start over.</style>");
            }
            net.Dirty();
        }

        /// <summary>
        /// Steers the boss to his next gate. It returns null without a network object.
        /// </summary>
        public override Vector3? MoveGoal(RealmContext ctx, CharacterBody target)
        {
            GauntletNet net = ctx.Net;
            if (!net) return null;
            return GatePos(net.i[I_CGate]);
        }

        /// <summary>
        /// Returns -1 (no attack) beyond 28. Under 14: 40% Burnout, 30% DriftRam, 15% NitroBoost,
        /// 15% fireworks. From 14 to 28: 35% DriftRam, 25% NitroBoost, 25% fireworks, 15% Burnout.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            if (dist > 28f) return -1;
            float roll = UnityEngine.Random.value;
            if (dist < 14f) return roll < 0.4f ? 3 : (roll < 0.7f ? 0 : (roll < 0.85f ? 1 : 2));   // close -> mostly the burnout
            return roll < 0.35f ? 0 : (roll < 0.6f ? 1 : (roll < 0.85f ? 2 : 3));                  // far -> mostly drift rams / nitro boosts
        }

        /// <summary>
        /// Restores both multipliers and clears the deadline, so nitro never outlives the realm.
        /// </summary>
        public override void ServerEnd(RealmContext ctx) { ctx.SpeedMul = 1f; ctx.AttackRateMul = 1f; nitroUntil = 0f; }

        /// <summary>
        /// Drives a scripted race. Each call passes three player gates, so the first lap completes
        /// on the third call. Once the players hold a lap and the boss none, his count is set to 7
        /// and his gate to 3, and CocoaGate then completes his lap at gate 4. After that, a count
        /// of 2 plus a huge accumulator forces a spin-out on the next ServerUpdate.
        /// </summary>
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            if (net.i[I_PLaps] >= 1 && net.i[I_CLaps] == 0) { net.i[I_CCount] = (int)Gates - 1; net.i[I_CGate] = 3; CocoaGate(ctx); return; }
            if (net.i[I_CLaps] >= 1 && net.i[I_CCount] == 0) { net.i[I_CCount] = 2; spinAcc = float.MaxValue / 2f; }
            for (int k = 0; k < 3; k++) PassGate(ctx, player);
        }

        // ---- attacks ---------------------------------------------------

        public override int AttackCount { get { return 4; } }
        public override int SignatureKind { get { return 0; } }
        public override float AttackInterval { get { return 3f; } }

        /// <summary>
        /// Kinds 0..2 map to their classes and any other value to Burnout, which covers
        /// PickAttack's range 0..3.
        /// </summary>
        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case 0: return new DriftRam();
                case 1: return new NitroBoost();
                case 2: return new FestivalFireworks();
                default: return new Burnout();
            }
        }

        /// <summary>
        /// Quadratic Bézier from a to b pulled toward c. At u = 0.5 the result is 0.25a + 0.5c +
        /// 0.25b.
        /// </summary>
        static Vector3 Bezier(Vector3 a, Vector3 c, Vector3 b, float u)
        {
            return (1f - u) * (1f - u) * a + 2f * (1f - u) * u * c + u * u * b;
        }

        // 0 Drift Ram (evadable): a drifting slide THROUGH where the target is - a closing AOE you can step off
        class DriftRam : AttackScript
        {
            const float SlideAt = 1.25f, SlideTime = 0.9f;
            Vector3[] pts = new Vector3[5];
            Vector3 ctrl;
            float sign;
            public override float Duration { get { return 2.8f; } }
            public override void Enter()
            {
                Vector3 a = Ground(B);
                Vector3 dir = Flat(A - a);
                // If A is within 2 units of the start in the ground plane, the slide falls back to
                // 20 along Fwd so the direction is never near zero.
                if (dir.sqrMagnitude < 4f) dir = Fwd * 20f;
                // The slide overshoots A by 18, clamped to 32..85: a gap of 10 gives 32, and a gap
                // of 70 gives 85.
                float len = Mathf.Clamp(dir.magnitude + 18f, 32f, 85f);
                Vector3 d = dir.normalized;
                Vector3 lat = Vector3.Cross(Vector3.up, d);
                sign = (Rng(0).Next(2) == 0) ? 1f : -1f;
                Vector3 end = OnPlatform(a + d * len, 8f);
                // The control point is pushed sideways by 0.35 of the length to a random side, so
                // the slide bows into a drift arc.
                ctrl = OnPlatform(Vector3.Lerp(a, end, 0.5f) + lat * sign * len * 0.35f, 8f);
                // Five grounded samples at u = 0, 0.25, 0.5, 0.75 and 1 define four lane segments
                // that follow the curve.
                for (int i = 0; i <= 4; i++) pts[i] = Ground(Bezier(a, ctrl, end, i / 4f));
                for (int i = 0; i < 4; i++)
                    Lanes.Add(new Lane { From = pts[i], To = pts[i + 1], Width = 5f, Coef = 3.2f, At = SlideAt + SlideTime * (i + 0.6f) / 4f, Shown = 0.1f, Color = Pink, Boom = false });
                Pose(CocoaAnimator.Pose.GrabCharge, SlideAt, 0.5f);
                Sound("Play_merc_m2_uppercut");
            }
            public override void Fixed(float t)
            {
                // During the windup the boss holds still, turns toward the first bend, and barks
                // once at 0.5 s.
                if (t < SlideAt) { Stop(); Face(pts[1], 420f); if (Passed(0.5f)) Bark(0.8f, 1.3f, false); return; }
                float u = Mathf.Clamp01((t - SlideAt) / SlideTime);
                // For example, u = 0.25 gives an ease of 0.156, so p = 0.078 + 0.125 ≈ 0.203,
                // while u = 0.5 gives p = 0.5.
                float p = u * u * (3f - 2f * u) * 0.5f + u * 0.5f;     // matches the lane front (ease * 0.5 + linear * 0.5)
                Vector3 pos = Bezier(pts[0], ctrl, pts[4], p);
                // Once the slide ends, the boss stays where the last teleport left him.
                if (u >= 1f) { Stop(); return; }
                Teleport(pos);
                // A short look-ahead along the curve gives the heading. Facing is yawed 40 degrees
                // against the bow side, which angles the body like a drift.
                Vector3 vel = Flat(Bezier(pts[0], ctrl, pts[4], Mathf.Min(1f, p + 0.05f)) - pos);
                if (vel.sqrMagnitude > 0.001f)
                    Face(pos + Quaternion.Euler(0, -sign * 40f, 0) * vel.normalized * 10f, 2000f);
                if (Passed(1.27f)) { Pose(CocoaAnimator.Pose.Hold, 1.2f, 0.5f); Sound("Play_merc_sword_impact"); }
                // Smoke puffs on every other 1/50-second tick of t.
                if ((int)(t * 50f) % 2 == 0)
                    Vfx.Burst(pos + Vector3.up * 0.8f, new Color(0.75f, 0.75f, 0.8f), Color.white, 6, new Vector2(1f, 4f), new Vector2(1.2f, 2.4f), new Vector2(0.6f, 1.1f));
            }
        }

        // 1 Nitro Boost (evadable): a telegraphed full-speed dash along a lane - a fast bus.
        class NitroBoost : AttackScript
        {
            const float DashAt = 1.3f, DashTime = 0.55f;
            Vector3 from, to;
            int segments;
            public override float Duration { get { return 2.4f; } }
            public override void Enter()
            {
                from = Ground(B);
                Vector3 dir = Flat(A - from);
                if (dir.sqrMagnitude < 4f) dir = Fwd * 20f;
                // The dash overshoots A by 35, clamped to 55..110.
                to = OnPlatform(from + dir.normalized * Mathf.Clamp(dir.magnitude + 35f, 55f, 110f), 8f);
                // One zone per 9 units of dash, with at least 3: an 80-unit dash gives 8.
                segments = Mathf.Max(3, Mathf.FloorToInt((to - from).magnitude / 9f));
                Lanes.Add(new Lane { From = from, To = to, Width = 6f, Coef = 3.5f, At = DashAt + DashTime * 0.5f, Color = Nitro });
                Pose(CocoaAnimator.Pose.GrabCharge, DashAt, 0.5f);
                Vfx.Converge(Pos - Fwd * 6f + Vector3.up * 2f, Cyan, Color.white, 8f, DashAt);
            }
            public override void Fixed(float t)
            {
                // Turns at 360 during the windup. The rate drops to 0 once the dash starts,
                // locking the heading.
                Face(to, t < DashAt ? 360f : 0f);
                if (Passed(0.6f)) Sound("Play_imp_overlord_teleport_start");
                // A zone is dropped at fraction i / segments of the path as the dash reaches it,
                // e.g. with 8 segments zone 4 lands at DashAt + 0.275.
                for (int i = 1; i <= segments; i++)
                    if (Passed(DashAt + DashTime * i / segments))
                        RealmZones.Add(Vector3.Lerp(from, to, (float)i / segments), 3.4f, 5f, Nitro, 3f);
                if (t < DashAt) { Stop(); return; }
                float u = Mathf.Clamp01((t - DashAt) / DashTime);
                if (u >= 1f) { Stop(); return; }
                // Position is interpolated straight from the start to the end point over DashTime,
                // matching the zone timing above.
                Vector3 pos = Vector3.Lerp(from, to, u);
                Teleport(pos);
                Vfx.Burst(pos - (to - from).normalized * 6f + Vector3.up * 3f, Cyan, Nitro, 8, new Vector2(2f, 8f), new Vector2(0.8f, 1.6f), new Vector2(0.3f, 0.6f));
            }
        }

        // 2 Festival Fireworks (overlap): stars burst in stacked waves under and around you.
        class FestivalFireworks : AttackScript
        {
            public override float Duration { get { return 3.4f; } }
            /// <summary>
            /// For each point, or A alone when Points is empty, four waves of strikes land 0.5,
            /// 0.75, 1.0 and 1.25 times that point's velocity ahead, jittered ±6. Two points give
            /// eight strikes.
            /// </summary>
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.4f, 0.5f);
                System.Random r = Rng(0);
                Vector3[] pts = Points.Length > 0 ? Points : new[] { A };
                List<Color> cols = new List<Color>();
                int ci = 0;
                for (int k = 0; k < pts.Length; k++)
                    for (int wave = 0; wave < 4; wave++)
                    {
                        Vector3 vel = k < Velocities.Length ? Velocities[k] : Vector3.zero;
                        Vector3 p = OnPlatform(Ground(pts[k]) + vel * (0.5f + wave * 0.25f) + new Vector3(Range(r, -6f, 6f), 0f, Range(r, -6f, 6f)), 3f);
                        cols.Add(FireworkColors[ci++ % FireworkColors.Length]);
                        // Waves land 0.35 s apart from 1.5 s, plus up to 0.2 s of jitter, and each
                        // is shown 1.1 s before impact.
                        float at = 1.5f + wave * 0.35f + Range(r, 0f, 0.2f);
                        // Declared inside the loop, so each strike's Visual and OnImpact lambdas
                        // capture that strike's own colour.
                        Color c = cols[cols.Count - 1];
                        Strikes.Add(new Strike { At = at, Pos = p, Radius = 4.5f, Coef = 2.2f, Color = c, Shown = at - 1.1f, Visual = () => Fx.Orb(c, 0.9f), FallHeight = 60f, Travel = 0.9f, Boom = false,
                            OnImpact = q => { Vfx.Burst(q + Vector3.up * 2f, c, Color.white, 70, new Vector2(8f, 20f), new Vector2(0.5f, 1.3f), new Vector2(0.6f, 1.2f)); Vfx.Flash(q + Vector3.up * 3f, c, 30f, 6f, 0.4f); } });
                    }
            }
            public override void Fixed(float t)
            {
                Stop();
                // Turns only when A differs from B.
                if (A != B) Face(A, 240f);
                // Three barks at 0.4, 0.75 and 1.1 s, each with a burst above the head whose
                // colour is picked from t·10.
                if (Passed(0.4f) || Passed(0.75f) || Passed(1.1f)) { Bark(0.7f, 1.4f, false); Color c = FireworkColors[(int)(t * 10f) % FireworkColors.Length]; Vfx.Burst(Head() + Vector3.up * 3f, c, Color.white, 30, new Vector2(10f, 25f), new Vector2(0.4f, 0.9f), new Vector2(0.4f, 0.9f)); Sound("Play_beetle_queen_attack1"); }
            }
        }

        // 3 Burnout (broadcast): he spins up, twin shockwaves burst OUT as he spins - evadable
        class Burnout : AttackScript
        {
            GameObject smoke, warn;
            public override float Duration { get { return 3f; } }
            /// <summary>
            /// Two ring waves leave B at 1.1 s and 1.9 s. At speed 28 each reaches the warning
            /// ring's radius of 32 about 1.14 s after it starts.
            /// </summary>
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Spin, Duration, 0.5f);
                Waves.Add(new RingWave { At = 1.1f, Center = B, Speed = 28f, MaxRadius = 32f, Height = 1.6f, Coef = 2.4f, Color = new Color(0.8f, 0.75f, 0.85f) });
                Waves.Add(new RingWave { At = 1.9f, Center = B, Speed = 28f, MaxRadius = 32f, Height = 1.6f, Coef = 2.4f, Color = Pink });
                smoke = Keep(new GameObject("BurnoutSmoke"));
                smoke.transform.position = B;
                Vfx.Smoke(smoke.transform, Vector3.up * 1.5f, new Color(0.8f, 0.8f, 0.85f, 0.7f), 40f, new Vector2(2.5f, 5f), new Vector2(1f, 2f), 5f, 3f);
                warn = Keep(CosmicFx.Ring(B, 32f, Pink));
                Sound("Play_merc_m2_uppercut");
            }
            public override void Frame(float t)
            {
                // Spin ramps linearly to 400 over the first 0.9 s (t = 0.45 gives 200), holds at
                // 900 until 2.5 s, then stops.
                if (Anim) Anim.spinSpeed = t < 0.9f ? (t / 0.9f) * 400f : (t < 2.5f ? 900f : 0f);
                // The warning ring is destroyed at 2.2 s, after the second wave has left.
                if (warn && t > 2.2f) { UnityEngine.Object.Destroy(warn); warn = null; }
            }
            public override void Fixed(float t)
            {
                Stop();
                if (Passed(1.1f) || Passed(1.9f)) Sound("Play_merc_sword_impact");
            }
            /// <summary>
            /// Spin speed is reset on exit, so an interrupted Burnout does not leave the animator
            /// spinning.
            /// </summary>
            public override void Exit() { if (Anim) Anim.spinSpeed = 0f; }
        }
    }
}
