/*
 * Runs a control-point boss fight. The server counts players and the boss on a hexagonal point,
 * fills the players' capture meter, Cocoa's capture meter and an ultimate meter, and stores them
 * in GauntletNet slots. The client set, HUD and sky decor only read those slots, and effects are
 * sent through event codes. A full player meter damages and stuns the boss; a full Cocoa meter
 * starts a 10 s overtime buff. Either one moves the point, which resets both meters. A full
 * ultimate meter forces the HighWoof attack, which only hits players the boss can see.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HG;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace CocoaBoss
{
    // Overwoof - capture the point, hide behind cover from the ultimate.
    public class R07_Overwatch : Realm
    {
        /// <summary>
        /// Capture radius in metres. Players must be within it flat; the boss counts from up to 3 m
        /// further out.
        /// </summary>
        const float PointR = 13;
        /// <summary>
        /// Meter rates per second. With one player the player meter fills in about 15.4 s (100 /
        /// 6.5), and Cocoa's meter fills in 12.5 s (100 / 8). Cocoa's meter drains at 3/s only
        /// while he is off the point.
        /// </summary>
        const float PlayerRate = 6.5f, CocoaRate = 8f, CocoaDecay = 3f;

        /// <summary>
        /// Indices into net.f: the point's X and Z, the two capture meters (0 to 100), and the
        /// ultimate meter (0 to 100).
        /// </summary>
        const int F_PointX = 0, F_PointZ = 1, F_Players = 2, F_Cocoa = 3, F_Ult = 4;
        /// <summary>
        /// Indices into net.i: the current point state, the capture count, how many players are on
        /// the point, and the overtime count.
        /// </summary>
        const int I_State = 0, I_Captures = 1, I_Inside = 2, I_Overtimes = 3;

        /// <summary>
        /// Point states stored in net.i[I_State]. UpdateSet and UpdateHud pick their colour and
        /// text from these.
        /// </summary>
        const int PtNeutral = 0, PtPlayers = 1, PtCocoa = 2, PtContested = 3;
        /// <summary>
        /// Event codes passed to ctx.Event and handled in OnEvent.
        /// </summary>
        const int EvCaptured = 1, EvOvertime = 2, EvMoved = 3, EvUltReady = 4, EvOvertimeOver = 5;

        /// <summary>
        /// Attack kinds used by MakeAttack; Count is reported as AttackCount.
        /// </summary>
        const int AtkCharge = 0, AtkChainHook = 1, AtkEarthshatter = 2, AtkHighWoof = 3, Count = 4;

        static readonly Color Orange = new Color(1f, 0.6f, 0.15f), Blue = new Color(0.25f, 0.65f, 1f),
                              White = new Color(0.94f, 0.95f, 0.97f), Slate = new Color(0.22f, 0.26f, 0.32f);

        // Cover positions - barriers and walls on three rings around the middle.
        static readonly Vector3[] Cover = BuildCoverList();

        /// <summary>
        /// Builds 15 cover positions on three rings: 4 at radius 36 (45°, 135°, 225°, 315°), 5 at
        /// radius 64 (every 72° from 18°), and 6 at radius 94 (every 60° from 30°). MovePoint keeps
        /// the point 19 m away from each of them.
        /// </summary>
        static Vector3[] BuildCoverList()
        {
            List<Vector3> list = new List<Vector3>();
            for (int i = 0; i < 4; i++) list.Add(Polar(45 + i * 90, 36, 0));
            for (int i = 0; i < 5; i++) list.Add(Polar(18 + i * 72, 64, 0));
            for (int i = 0; i < 6; i++) list.Add(Polar(i * 60 + 30, 94, 0));
            return list.ToArray();
        }

        /// <summary>
        /// Server time when overtime ends; 0 means no overtime is running.
        /// </summary>
        float overtimeUntil;

        public override string Title => "Overwoof";
        public override string Inspiration => "Overwatch";
        public override string BossName => "Cocoa (Tank)";
        public override string Intro => "Stand on the Control Point (without Cocoa) to capture it and hurt him. Don't let him capture it. When his ult is ready, hide behind cover!";
        public override Color Theme => new Color(1f, 0.6f, 0.15f);

        public override RealmPalette Palette => RealmPalette.Make(
            new Color(0.35f, 0.6f, 1f), new Color(0.9f, 0.95f, 1f), new Color(0.75f, 0.82f, 0.9f),
            new Color(1.05f, 1.05f, 1.1f), 1.15f, new Color(1f, 0.98f, 0.95f), null, new Color(0.78f, 0.8f, 0.84f));

        // ---- set ----
        Transform point; Transform fillP, fillC;
        List<Renderer> pointGlow = new List<Renderer>();
        /// <summary>
        /// Cached key of the last colour drawn on the point; -1 forces the first UpdateSet to
        /// recolour.
        /// </summary>
        int shownState = -1;

        /// <summary>
        /// Builds the static arena: floor rings, radial stripes, a wall or barrier at each cover
        /// position, a payload prop, banners, and the hidden control point. UpdateSet later reveals
        /// and moves the point.
        /// </summary>
        public override void BuildSet(Transform root, System.Random rng)
        {
            // Reset so a rebuild does not keep renderers from an earlier set or skip the first
            // recolour.
            pointGlow.Clear(); shownState = -1;
            Material white = Fx.Mat(White, 0.75f), slate = Fx.Mat(Slate, 0.5f);
            Material blue = Fx.Mat(Blue, 0.6f, 2.5f), orange = Fx.Mat(Orange, 0.6f, 2.5f);
            Fx.FlatRing(root, Vector3.up * 0.07f, R - 3, 1.2f, blue, 64);
            Fx.FlatRing(root, Vector3.up * 0.07f, 80, 0.5f, Fx.Mat(new Color(0.6f, 0.7f, 0.85f), 0.6f), 64);
            for (int k = 0; k < 12; k++)
                Fx.Box(root, Polar(k * 30, 98, 0) + Vector3.up * 0.07f, new Vector3(0.4f, 0.04f, 30), Fx.Mat(new Color(0.6f, 0.7f, 0.85f), 0.6f), Quaternion.Euler(0, 90 - k * 30f, 0), false);

            Material glow = Fx.Glow(new Color(0.35f, 0.7f, 1f, 0.35f));
            // Cover entries whose index is 1 mod 3 (1, 4, 7, 10, 13) become see-through barriers;
            // the other ten become solid walls. Walls at even indices get blue trim, odd ones
            // orange.
            foreach (var c in Cover)
            {
                Transform g = new GameObject((Array.IndexOf(Cover, c) % 3 == 1) ? "Barrier" : "Wall").transform;
                g.SetParent(root, false);
                // Each piece is turned to face the arena centre.
                g.position = c; g.rotation = Quaternion.LookRotation(Center - c);
                bool barrier = (Array.IndexOf(Cover, c) % 3 == 1);
                if (barrier)
                {
                    Fx.Box(g, new Vector3(0, 0.4f, 0), new Vector3(8.4f, 0.8f, 1.4f), slate, null, false);
                    Fx.Box(g, new Vector3(0, 3.3f, 0), new Vector3(8, 5, 0.4f), glow, null, true);
                    Fx.Box(g, new Vector3(0, 5.9f, 0), new Vector3(8.4f, 0.25f, 0.6f), blue, null, false);
                    foreach (float s in new float[] { -4.2f, 4.2f })
                        Fx.Box(g, new Vector3(s, 3, 0), new Vector3(0.5f, 6, 0.7f), white, null, false);
                }
                else
                {
                    Fx.Box(g, new Vector3(0, 3, 0), new Vector3(9, 6, 1.6f), white, null, true);
                    Fx.Box(g, new Vector3(0, 6.15f, 0), new Vector3(9.2f, 0.3f, 1.8f), slate, null, false);
                    Fx.Box(g, new Vector3(0, 1.2f, -0.82f), new Vector3(8, 0.25f, 0.05f), (Array.IndexOf(Cover, c) % 2 == 0) ? blue : orange, null, false);
                    Fx.Box(g, new Vector3(0, 1.2f, 0.82f), new Vector3(8, 0.25f, 0.05f), (Array.IndexOf(Cover, c) % 2 == 0) ? blue : orange, null, false);
                }
            }

            // big payload-like pod near the rim
            Transform pod = new GameObject("Payload").transform; pod.SetParent(root, false);
            // Rails and pod sit on the rim at 200° and radius 104, aligned by rotating
            // Vector3.right by -200°.
            pod.position = Polar(200, 104, 0); pod.rotation = Quaternion.LookRotation(Quaternion.Euler(0, -200, 0) * Vector3.right);
            Material steel = Fx.Mat(new Color(0.5f, 0.52f, 0.55f), 0.8f);
            foreach (float ss in new float[] { -1.8f, 1.8f })
                Fx.Box(pod, new Vector3(ss, 0.15f, 0), new Vector3(0.3f, 0.3f, 36), steel, null, false); // rail
            Fx.Box(pod, new Vector3(0, 1.8f, 0), new Vector3(4.5f, 2.4f, 7), white, null, true);
            Fx.Box(pod, new Vector3(0, 3.1f, 0), new Vector3(4.7f, 0.3f, 7.2f), Fx.Mat(Orange, 0.4f, 0.6f), null, false);
            foreach (float zz in new float[] { -2.3f, 2.3f })
                foreach (float xx in new float[] { -2.3f, 2.3f })
                    Fx.Cyl(pod, new Vector3(xx, 0.8f, zz), 0.8f, 0.8f, 0.4f, slate, 12, Quaternion.Euler(0, 0, 90), false);
            Fx.Ball(pod, new Vector3(0, 4.6f, 0), 1.3f, Fx.Mat(Orange, 0.8f, 4), 10, 14).name = "Core";
            Fx.Hoop(pod, new Vector3(0, 4.6f, 0), 1.9f, 0.15f, white, null, 24).name = "CoreRing";
            Fx.Light(pod, new Vector3(0, 5, 0), Orange, 18, 3);
            // banners
            for (int k = 0; k < 8; k++)
            {
                Vector3 p = Polar(k * 45 + 22.5f, 112, 0);
                Transform b = new GameObject("Banner").transform; b.SetParent(root, false); b.position = p; b.rotation = Quaternion.LookRotation(Center - p);
                Fx.Cyl(b, Vector3.zero, 0.3f, 0.25f, 16, white, 8, null, false);
                Fx.Box(Fx.Box(b, new Vector3(0, 11.5f, 0.3f), new Vector3(4, 7, 0.12f), Fx.Mat((k % 2 == 0) ? Orange : Blue, 0.3f, 0.4f), null, false).transform,
                       new Vector3(0, 1.4f, -0.08f), new Vector3(2.4f, 2.4f, 0.05f), Fx.Mat(White, 0.4f), Quaternion.Euler(0, 0, 45), false);
                Fx.Box(b, new Vector3(0, 15.2f, 0), new Vector3(4.6f, 0.3f, 0.3f), slate, null, false);
            }

            // the Control Point: big glow ground circle + holo "A" + light
            point = new GameObject("ControlPoint").transform; point.SetParent(root, false);
            // pointGlow gets four renderers in this order: outer ring, rim cylinder, floor disc,
            // and (later) the holo hoop. The alphas array in UpdateSet follows the same order
            // (0.9, 0.45, 0.12, 0.9).
            pointGlow.Add(Fx.FlatRing(point, Vector3.up * 0.1f, PointR, 1.2f, Fx.Glow(new Color(1, 1, 1, 0.9f)), 6).GetComponent<Renderer>());
            pointGlow.Add(Fx.Cyl(point, Vector3.up * 0.1f, PointR, PointR, 0.8f, Fx.Glow(new Color(1, 1, 1, 0.45f)), 6, null, false, false).GetComponent<Renderer>());
            pointGlow.Add(Fx.Disc(point, Vector3.up * 0.08f, PointR - 1.2f, Fx.Glow(new Color(1, 1, 1, 0.12f)), 6).GetComponent<Renderer>());
            // Two fill discs, blue for players and orange for Cocoa. UpdateSet scales each one by
            // its meter.
            fillP = Fx.Disc(point, Vector3.up * 0.11f, PointR - 1.3f, Fx.Glow(new Color(Blue.r, Blue.g, Blue.b, 0.35f)), 6).transform;
            fillC = Fx.Disc(point, Vector3.up * 0.12f, PointR - 1.3f, Fx.Glow(new Color(Orange.r, Orange.g, Orange.b, 0.35f)), 6).transform;
            Transform holo = new GameObject("Holo").transform; holo.SetParent(point, false); holo.localPosition = Vector3.up * 7f;
            pointGlow.Add(Fx.Hoop(holo, Vector3.zero, 2.2f, 0.18f, Fx.Glow(new Color(1, 1, 1, 0.9f)), Quaternion.identity, 6).GetComponent<Renderer>());
            Fx.Text(holo, Vector3.zero, "<b>A</b>", Color.white, 2.4f);
            holo.gameObject.AddComponent<Bob>().amplitude = 0.4f;
            Fx.Light(point, Vector3.up * 4, Color.white, 30, 2.5f).name = "PointLight";
            Fx.NoShadows(point.gameObject);
            // Hidden until UpdateSet sees this realm active in GauntletNet.
            point.gameObject.SetActive(false);
        }

        /// <summary>
        /// Animates the payload core every frame, then mirrors the networked point state. It places
        /// the point, scales the fill discs and recolours the glow only when the state key changes.
        /// </summary>
        public override void UpdateSet(Transform root, float t)
        {
            Transform c = root.Find("Payload/Core");
            if (c) c.localScale = Vector3.one * (1 + Mathf.Sin(t * 3) * 0.08f);
            Transform ring = root.Find("Payload/CoreRing");
            if (ring) ring.localRotation = Quaternion.Euler(t * 40, t * 70, 0);

            GauntletNet net = GauntletNet.Instance;
            // Stops before touching the point when the set was not built, no GauntletNet exists,
            // or another realm is active.
            if (point == null || !fillP || !fillC || net == null || net.realm != Index) return;
            point.gameObject.SetActive(true);
            // Uses the networked X/Z with the arena's centre height, so the point sits flat on the
            // floor.
            point.position = new Vector3(net.f[F_PointX], CocoaArena.Center.y, net.f[F_PointZ]);
            // A meter of 50 gives a disc half the point's radius; the 0.01 floor keeps the scale
            // above zero at 0%.
            fillP.localScale = new Vector3(1, 1, 1) * Mathf.Max(0.01f, net.f[F_Players] / 100f);
            fillC.localScale = new Vector3(1, 1, 1) * Mathf.Max(0.01f, net.f[F_Cocoa] / 100f);
            int st = net.i[I_State];
            // While contested, the glow flips between orange and blue each half of a sin(t*10)
            // cycle, about every 0.31 s.
            bool contestedFlash = st == PtContested && Mathf.Sin(t * 10f) > 0;
            // Key combines state and flash phase, for example contested with the flash on is 3*2+1
            // = 7. New glow materials are built only when the key changes, not every frame.
            int ls = st * 2 + (contestedFlash ? 1 : 0);
            if (ls != shownState)
            {
                shownState = ls;
                Color cc = st == PtContested ? (contestedFlash ? Orange : Blue)
                         : st == PtCocoa ? Orange : st == PtPlayers ? Blue : Color.white;
                // Alpha for each pointGlow entry by index; any extra renderer reuses the last
                // alpha.
                float[] alphas = { 0.9f, 0.45f, 0.12f, 0.9f };
                for (int i = 0; i < pointGlow.Count; i++)
                    if (pointGlow[i]) pointGlow[i].sharedMaterial = Fx.Glow(new Color(cc.r, cc.g, cc.b, alphas[Mathf.Min(i, 3)]));
                Transform pl = point.Find("PointLight");
                if (pl) pl.GetComponent<Light>().color = cc;
            }
        }

        /// <summary>
        /// Decorates the sky with 14 towers on a ring at 0.7 R and a sun disc. The fixed seed 7
        /// gives the same towers on every build.
        /// </summary>
        public override void BuildSkyDecor(Transform decor, float R)
        {
            System.Random rg = new System.Random(7);
            Material win = Fx.Glow(new Color(0.92f, 0.95f, 1f, 0.75f)), gold = Fx.Glow(new Color(1f, 0.65f, 0.25f, 0.9f)),
                     blue = Fx.Glow(new Color(0.35f, 0.7f, 1f, 0.8f));
            for (int k = 0; k < 14; k++)
            {
                // Towers are spaced every 360/14 ≈ 25.7° with up to 10° of random extra turn.
                float ang = k * (360f / 14f) + (float)rg.NextDouble() * 10f;
                Vector3 u = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                Transform tower = new GameObject("Tower").transform; tower.SetParent(decor, false);
                // Placed at 0.7 R out and 0.08 R below the decor origin; height is 0.12 R to 0.28
                // R and radius is 0.012 R to 0.022 R.
                tower.localPosition = u * R * 0.7f + Vector3.down * R * 0.08f;
                float th = R * (0.12f + (float)rg.NextDouble() * 0.16f), tr = R * (0.012f + (float)rg.NextDouble() * 0.01f);
                Fx.Cyl(tower, Vector3.zero, tr, tr * 0.55f, th, win, 6, null, false);
                Fx.Cyl(tower, new Vector3(0, th * 0.6f, 0), tr * 1.15f, tr * 1.1f, th * 0.03f, blue, 6, null, false);
                Fx.Ball(tower, new Vector3(0, th, 0), tr * 0.7f, gold, 6, 8);
            }
            GameObject sun = Fx.Disc(decor, new Vector3(0.4f, 0.55f, 0.73f) * R * 0.7f, R * 0.05f, Fx.Glow(new Color(1f, 0.98f, 0.9f, 0.95f)), 32);
            // Turns the sun disc to face back toward the decor origin; the extra 90° on X
            // presumably matches the disc's facing.
            sun.transform.rotation = Quaternion.LookRotation(-sun.transform.localPosition.normalized) * Quaternion.Euler(90, 0, 0);
        }

        /// <summary>
        /// Reskins the boss: eyes glow blue, the mouth keeps its material, dark parts become slate,
        /// and every other part is blended halfway toward white.
        /// </summary>
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            if (info.Eye) return Fx.Mat(new Color(0.4f, 0.8f, 1f), 0.95f, Blue, 3f);
            if (info.Mouth) return m;
            if (info.Dark) return Fx.Mat(Slate, 0.6f);
            return Fx.Mat(Color.Lerp(info.Color, White, 0.5f), 0.35f);
        }

        /// <summary>
        /// Adds tank gear to the boss model: armour on the torso, a glowing visor on the head, and
        /// a round shield on the front-left leg. Each piece is passed to OnPart with an offset.
        /// </summary>
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            Material white = Fx.Mat(White, 0.8f), orange = Fx.Mat(Orange, 0.5f, 0.6f);
            GameObject arm = new GameObject("Armour");
            Fx.Egg(arm.transform, new Vector3(0, 0.6f, 2.2f), new Vector3(3.5f, 3.1f, 2.6f), white, null, 8, 12);
            Fx.Egg(arm.transform, new Vector3(0, 1.2f, -1.8f), new Vector3(3.4f, 2.6f, 3f), white, null, 8, 12);
            Fx.Box(arm.transform, new Vector3(0, 2.9f, 0.2f), new Vector3(1.2f, 0.5f, 7f), orange, null, false);
            foreach (float s in new float[] { -3.3f, 3.3f })
                Fx.Box(arm.transform, new Vector3(s, 0.6f, 0.3f), new Vector3(0.3f, 1.4f, 5), orange, null, false);
            Fx.Ball(arm.transform, new Vector3(0, 0.8f, 4.7f), 0.6f, Fx.Mat(Blue, 0.9f, 3), 8, 10);
            OnPart(parts.Torso, arm, parts.BodyCenter);
            GameObject vis = new GameObject("Visor");
            Fx.Box(vis.transform, Vector3.zero, new Vector3(4.6f, 0.9f, 0.5f), Fx.Mat(new Color(0.3f, 0.75f, 1f), 0.95f, 3), null, false);
            Fx.Box(vis.transform, new Vector3(0, 0.6f, -0.1f), new Vector3(4.9f, 0.3f, 0.7f), white, null, false);
            Fx.Box(vis.transform, new Vector3(0, -0.6f, -0.1f), new Vector3(4.9f, 0.3f, 0.7f), white, null, false);
            Fx.Light(vis.transform, new Vector3(0, 0, 1), Blue, 8, 2);
            OnPart(parts.Head, vis, parts.HeadCenter + new Vector3(0, 0.35f, 2.6f));
            GameObject sh = new GameObject("Shield");
            Fx.Cyl(sh.transform, Vector3.zero, 3f, 3f, 0.5f, white, 24, Quaternion.Euler(0, 0, 90));
            Fx.Cyl(sh.transform, new Vector3(-0.05f, 0, 0), 3.2f, 3.2f, 0.35f, orange, 24, Quaternion.Euler(0, 0, 90), false, false);
            Fx.Disc(sh.transform, new Vector3(-0.55f, 0, 0), 1.2f, Fx.Mat(Blue, 0.9f, 2), 6, Quaternion.Euler(0, 0, 90));
            OnPart(parts.LegFL, sh, new Vector3(-1.4f, -1.2f, 0.4f));
        }

        /// <summary>
        /// Shows three meters and one status line from the networked slots. Reading net values here
        /// needs no server.
        /// </summary>
        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            hud.Bar(0, $"Your capture  {net.f[F_Players]:0}%", net.f[F_Players] / 100f, Blue);
            hud.Bar(1, $"Cocoa's capture  {net.f[F_Cocoa]:0}%", net.f[F_Cocoa] / 100f, Orange);
            float ult = net.f[F_Ult];
            // The bar reads ULTIMATE READY from 99.5 up, so a value that rounds to 100 already
            // shows as ready.
            hud.Bar(2, ult >= 99.5f ? "ULTIMATE READY" : $"Cocoa's ultimate  {ult:0}%", ult / 100f, ult >= 99.5f ? new Color(1f, 0.25f, 0.2f) : new Color(1f, 0.85f, 0.3f));
            int st = net.i[I_State], inside = net.i[I_Inside];
            // The players' state also shows the capture speed multiplier used on the server: x1.0
            // for one player, x1.5 for two, x2.0 for three or more.
            string state = st == PtContested ? $"<color=#FFA040><b>CONTESTED</b></color> - he's on the point!"
                        : st == PtCocoa ? $"<color=#FFA040><b>COCOA IS CAPTURING</b></color> - get on the point!"
                        : st == PtPlayers ? $"<color=#60B0FF><b>CAPTURING</b></color>  x{Mathf.Min(2f, 1f + 0.5f * (inside - 1)):0.0}"
                        : "Point A is unclaimed - stand in the hexagon";
            hud.Line($"{state}  ·  Captures: {net.i[I_Captures]}");
        }

        /// <summary>
        /// Plays the visible and audible feedback for each event code. Sounds come from the active
        /// boss object, or from no object when there is no boss. Unknown codes do nothing.
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            // src stays null when no CocoaPhaseController is active.
            GameObject src = CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null;
            switch (kind)
            {
                case EvCaptured:
                    GauntletHud.Say("POINT CAPTURED", Blue, 2.5f);
                    CosmicFx.Shockwave(pos + Vector3.up, Blue, 50f);
                    for (int k = 0; k < 4; k++) Vfx.Burst(pos + Vector3.up * (2 + k * 3), Blue, Color.white, 40, new Vector2(6, 18), new Vector2(0.5f, 1.3f), new Vector2(0.8f, 1.5f));
                    Vfx.LightPillar(pos, 7.8f, 1.5f);
                    Util.PlaySound("Play_UI_item_pickup", src);
                    break;
                case EvOvertime:
                    GauntletHud.Say("OVERTIME", Orange, 3f);
                    CosmicFx.Shockwave(pos + Vector3.up, Orange, 60f);
                    Util.PlaySound("Play_moonBrother_phase4_transition", src);
                    break;
                case EvOvertimeOver:
                    Vfx.Burst(pos + Vector3.up * 5, Color.white, Orange, 30, new Vector2(3, 8), new Vector2(0.4f, 1f), new Vector2(0.5f, 1f));
                    break;
                case EvMoved:
                    GauntletHud.Say("The point has moved!", Color.white, 1.8f);
                    Vfx.LightPillar(pos, PointR - 7, 2f);
                    break;
                case EvUltReady:
                    GauntletHud.Say("Cocoa's ultimate is ready...", new Color(1f, 0.35f, 0.25f), 2f);
                    break;
            }
        }

        // ---- server ----
        Vector3 NetPoint(GauntletNet net) => new Vector3(net.f[F_PointX], Center.y, net.f[F_PointZ]);
        /// <summary>
        /// Places the control point and resets both capture meters. The first call puts it 6 m from
        /// the centre on -Z. Later calls try up to 60 random spots between 25 and 82 m out that are
        /// at least 40 m from the old point and 19 m from every cover. If no try succeeds, the
        /// point stays where it was but the meters still reset.
        /// </summary>
        void MovePoint(RealmContext ctx, bool first)
        {
            GauntletNet net = ctx.Net;
            // p starts at the old point, so a move with no valid candidate leaves the point in
            // place.
            Vector3 oldp = NetPoint(net), p = first ? Center + new Vector3(0, 0, -6) : oldp;
            if (!first)
                for (int t = 0; t < 60; t++)
                {
                    Vector3 cand = ctx.RandomPoint(25, 82);
                    if ((cand - oldp).magnitude < 40f) continue;
                    bool ok = true;
                    foreach (var cv in Cover) if (Flat(cand - cv).magnitude < (19f)) { ok = false; break; }
                    if (ok) { p = cand; break; }
                }
            // Zeroing both meters here is what stops Captured or Overtime from firing again on the
            // next tick.
            net.f[F_PointX] = p.x; net.f[F_PointZ] = p.z;
            net.f[F_Players] = 0; net.f[F_Cocoa] = 0;
            net.Dirty();
            // No EvMoved on the first placement, so the start of the fight has no "moved" message.
            if (!first) ctx.Event(EvMoved, p, 0, 0);
        }
        /// <summary>
        /// Drops height so distances are measured on the ground plane only.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        /// <summary>
        /// Resets overtime and places the point at its start spot. The ultimate meter starts at 10,
        /// about 100 s from full at 0.9/s without hits.
        /// </summary>
        public override void ServerStart(RealmContext ctx)
        {
            overtimeUntil = 0;
            if (!ctx.Net) return;
            MovePoint(ctx, true);
            ctx.Net.f[F_Ult] = 10f;
            ctx.Net.Dirty();
        }

        /// <summary>
        /// Each server tick: end overtime if due, count players on the point, find the point state,
        /// update the meters, sync only on real change, then handle capture, overtime and the
        /// ultimate, in that order.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net; if (!net) return;
            // Ends overtime by restoring both multipliers to 1 and sending the burst event at the
            // boss's feet.
            if (overtimeUntil > 0 && ctx.Time >= overtimeUntil) { overtimeUntil = 0; ctx.AttackRateMul = 1f; ctx.SpeedMul = 1f; ctx.Event(EvOvertimeOver, ctx.BossFoot, 0, 0); }
            Vector3 pt = NetPoint(net);
            int inside = 0;
            foreach (var b in ctx.Players())
            {
                Vector3 d = b.footPosition - pt;
                // A player counts only within 8 m of the point's height and within 13 m flat.
                if (Mathf.Abs(d.y) < 8 && Flat(d).magnitude <= PointR) inside++;
            }
            // The boss has no height check and counts within 16 m flat (PointR + 3).
            bool cocoa = ctx.Boss && Flat(ctx.BossFoot - pt).magnitude <= PointR + 3;
            // The boss with any player is contested, the boss alone is Cocoa, players alone is
            // Players, and an empty point is Neutral.
            int state = cocoa && inside > 0 ? PtContested : cocoa ? PtCocoa : inside > 0 ? PtPlayers : PtNeutral;
            // Packs both meters into one number (players + cocoa*1000) so a single comparison
            // below catches a change in either.
            float oldCap = net.f[F_Players] + net.f[F_Cocoa] * 1000;
            // Only an uncontested players' state raises the players' meter; it never drains.
            // Example: 2 players for 1 s add 6.5 * 1.5 = 9.75.
            if (state == PtPlayers) net.f[F_Players] = Mathf.Min(100, net.f[F_Players] + PlayerRate * Mathf.Min(2f, 1f + 0.5f * (inside - 1)) * dt);
            // While contested, Cocoa's meter neither fills nor drains, because the drain only runs
            // when the boss is off the point.
            if (state == PtCocoa) net.f[F_Cocoa] = Mathf.Min(100, net.f[F_Cocoa] + CocoaRate * dt);
            else if (!cocoa) net.f[F_Cocoa] = Mathf.Max(0, net.f[F_Cocoa] - CocoaDecay * dt);
            float oldUlt = net.f[F_Ult];
            // Passive ultimate gain of 0.9 per second, capped at 100. EvUltReady is sent only on
            // the tick it first reaches 100.
            net.f[F_Ult] = Mathf.Min(100, net.f[F_Ult] + 0.9f * dt);
            if (oldUlt < 100 && net.f[F_Ult] >= 100) ctx.Event(EvUltReady, ctx.BossFoot, 0, 0);
            // Compares against the old stored state and player count, so this must run before they
            // are overwritten on the next line.
            bool changed = state != net.i[I_State] || inside != net.i[I_Inside] || Mathf.Abs(oldCap - (net.f[F_Players] + net.f[F_Cocoa] * 1000)) > 0.01f;
            net.i[I_State] = state; net.i[I_Inside] = inside;
            // Ultimate growth alone syncs only when its whole-number part changes, about once
            // every 1.1 s, instead of every tick.
            if (changed || Mathf.Abs(oldUlt - net.f[F_Ult]) > 0.0001f && (int)oldUlt != (int)net.f[F_Ult]) net.Dirty();

            // The players' meter is checked first, so if both reach 100 on the same tick only
            // Captured runs, and its reset clears Cocoa's meter too.
            if (net.f[F_Players] >= 100) Captured(ctx);
            else if (net.f[F_Cocoa] >= 100) Overtime(ctx);

            // Fires only when the meter is full, the boss is free, and ForceAttack accepts the
            // attack. If it is refused, the meter stays at 100 and this is retried next tick.
            if (net.f[F_Ult] >= 100f && ctx.BossFree && ctx.ForceAttack(AtkHighWoof, ctx.RandomPlayer(), false))
            {
                // Emptying the meter only after ForceAttack succeeds means a refused attack costs
                // nothing.
                net.f[F_Ult] = 0;
                net.Dirty();
                ctx.Say("<color=#FF5040><size=120%>IT'S HIGH WOOF!</size></color> <style=cIsUtility>Break line of sight - get behind cover!</style>");
            }
        }

        /// <summary>
        /// Rewards a full players' meter: counts the capture, damages the boss by 14%, stuns him
        /// for 3 s, calls Expose, and moves the point.
        /// </summary>
        void Captured(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            net.i[I_Captures]++;
            // The event is sent at the point's current spot, before MovePoint changes it.
            ctx.Event(EvCaptured, NetPoint(net), 0, 0);
            ctx.Damage(0.14f, $"<color=#60B0FF><size=115%>POINT CAPTURED!</size></color> <style=cIsDamage>Cocoa (Tank) takes 14% and is stunned.</style>");
            ctx.Stun(3f, CocoaAnimator.Pose.Dazed);
            ctx.Expose(4, 2);
            // Must come last: it resets the meters and sends EvMoved.
            MovePoint(ctx, false);
        }

        /// <summary>
        /// Punishes a full Cocoa meter: heals the boss by 6% and for 10 s sets attack rate to 0.6
        /// and speed to 1.35, then moves the point. Another overtime during one just pushes the end
        /// time out to 10 s from now.
        /// </summary>
        void Overtime(RealmContext ctx)
        {
            ctx.Net.i[I_Overtimes]++;
            ctx.Event(EvOvertime, ctx.BossFoot, 0, 0);
            ctx.Say("<color=#FFA040><size=115%>OVERTIME!</size></color> <style=cIsHealth>Cocoa captured the point - he heals and gets faster for 10 s.</style>");
            ctx.HealBoss(0.06f);
            // ServerUpdate reads this to restore both multipliers once the time passes.
            overtimeUntil = ctx.Time + 10f;
            ctx.AttackRateMul = 0.6f; ctx.SpeedMul = 1.35f;
            MovePoint(ctx, false);
        }

        /// <summary>
        /// Each damaging boss hit on a player adds 4 to the ultimate meter, capped at 100. Hits
        /// while the meter is already full add nothing and send no event.
        /// </summary>
        public override void OnDamageDealt(RealmContext ctx, DamageReport r)
        {
            GauntletNet net = ctx.Net;
            if (!net || r == null || !r.victimBody || !ctx.Boss) return;
            if (r.attackerBody == ctx.Boss && CocoaCosmos.IsPlayer(r.victimBody) && r.damageDealt > 0 && net.f[F_Ult] < 100)
            {
                float old = net.f[F_Ult];
                net.f[F_Ult] = Mathf.Min(100, old + 4f);
                if (net.f[F_Ult] >= 100) ctx.Event(EvUltReady, ctx.BossFoot, 0, 0);
                net.Dirty();
            }
        }

        /// <summary>
        /// Sends the boss to the point once players pass 40% or Cocoa has any progress. Otherwise
        /// it returns null and leaves movement to the caller.
        /// </summary>
        public override Vector3? MoveGoal(RealmContext ctx, CharacterBody target)
        {
            GauntletNet net = ctx.Net;
            if (!net) return null;
            if (net.f[F_Players] > 40 || net.f[F_Cocoa] > 0) return NetPoint(net);
            return null;
        }

        /// <summary>
        /// Clears the overtime buffs so they do not carry into the next realm.
        /// </summary>
        public override void ServerEnd(RealmContext ctx)
        {
            ctx.AttackRateMul = 1f; ctx.SpeedMul = 1f;
            overtimeUntil = 0;
        }

        /// <summary>
        /// Forces each outcome in turn by time: players near capture before 8 s, Cocoa near capture
        /// from 8 to 14 s, and a full ultimate from 14 to 20 s. ServerUpdate then finishes each
        /// one.
        /// </summary>
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            GauntletNet net = ctx.Net; if (!net) return;
            // 99.9 rather than 100 lets the normal tick push the meter over and run the usual
            // path.
            if (t < 8f) net.f[F_Players] = Mathf.Max(net.f[F_Players], 99.9f);
            else if (t < 14f) net.f[F_Cocoa] = Mathf.Max(net.f[F_Cocoa], 99.9f);
            else if (t < 20f) net.f[F_Ult] = 100;
            net.Dirty();
        }

        // ---- attacks ----
        public override int AttackCount => Count;
        public override int SignatureKind => AtkChainHook;
        public override float AttackInterval => 3.2f;

        /// <summary>
        /// HighWoof is never picked here; only ServerUpdate forces it.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            float r = UnityEngine.Random.value;
            // Beyond 30 m: 45% chain hook, 35% charge, 20% earthshatter.
            if (dist > 30) return r < 0.45f ? AtkChainHook : (r < 0.8f ? AtkCharge : AtkEarthshatter);
            // Within 30 m: 45% earthshatter, 25% charge, 30% chain hook.
            return r < 0.45f ? AtkEarthshatter : (r < 0.7f ? AtkCharge : AtkChainHook);
        }

        /// <summary>
        /// Any kind outside the first three, including AtkHighWoof, gets a HighWoof.
        /// </summary>
        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case AtkCharge: return new Charge();
                case AtkChainHook: return new ChainHook();
                case AtkEarthshatter: return new Earthshatter();
                default: return new HighWoof();
            }
        }

        /// <summary>
        /// Flat distance from p to segment ab. It projects p onto the line and clamps to the ends.
        /// Example: p=(5,0,5), a=(0,0,0), b=(10,0,0) gives u=0.5, closest point (5,0,0), distance
        /// 5. A near-zero segment measures from a.
        /// </summary>
        static float FlatDistToSeg(Vector3 p, Vector3 a, Vector3 b)
        {
            p.y = 0; a.y = 0; b.y = 0;
            Vector3 ab = b - a;
            float u = ab.sqrMagnitude > 0.001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
            return (p - (a + ab * u)).magnitude;
        }

        /// <summary>
        /// Living player bodies this machine has authority over. Attacks use these to move players
        /// directly through their motors.
        /// </summary>
        static IEnumerable<CharacterBody> LocalPlayers()
        {
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                if (b && b.hasEffectiveAuthority && b.characterMotor && b.healthComponent && b.healthComponent.alive && CocoaCosmos.IsPlayer(b)) yield return b;
        }

        /// <summary>
        /// All living player bodies, whatever their authority. Used for server buffs and for the
        /// HighWoof reticles and hits.
        /// </summary>
        static IEnumerable<CharacterBody> AllPlayers()
        {
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                if (b && b.healthComponent && b.healthComponent.alive && CocoaCosmos.IsPlayer(b)) yield return b;
        }

        /// <summary>
        /// Winds up for 1.1 s, then slides the boss in a straight line for 0.7 s to a spot past the
        /// target. Players in front are carried along and slammed down at the end.
        /// </summary>
        class Charge : AttackScript
        {
            /// <summary>
            /// The dash runs from 1.1 s to 1.8 s; the lane damage is timed to 1.45 s and the end
            /// strike to 1.85 s.
            /// </summary>
            const float DashAt = 1.1f, DashTime = 0.7f;
            HashSet<CharacterBody> carried = new HashSet<CharacterBody>();
            Vector3 from, to, dir;
            public override float Duration => 2.5f;

            public override void Enter()
            {
                from = B;
                // A target closer than 1 m flat falls back to the boss's forward direction.
                dir = Flat(A - from); if (dir.sqrMagnitude < 1) dir = Fwd; dir.Normalize();
                // land 30 m past the target, ploughing through everything on the way
                to = OnPlatform(from + dir * Mathf.Clamp(Flat(A - from).magnitude + 30f, 45, 100f), 10f);
                // Dash length is target distance + 30, clamped to 45..100 m. Example: a target 20
                // m away gives 50 m; one 5 m away gives 45.
                Lanes.Add(new Lane { From = from, To = to, Width = 6f, Coef = 2.5f, At = DashAt + 0.35f, Shown = 0.1f, Color = Orange, Boom = false });
                // The end strike lands 6 m past the dash end, just after the slide stops.
                Strikes.Add(new Strike { At = DashAt + DashTime + 0.05f, Pos = OnPlatform(to + dir * 6f, 3f), Radius = 7.5f, Coef = 3.5f,
                                         Color = Orange, Shown = 0.3f, OnImpact = p => CosmicFx.Shockwave(p + Vector3.up, Orange, 14, 0.5f) });
                Pose(CocoaAnimator.Pose.GrabCharge, DashAt, 0.5f);
            }

            public override void Fixed(float t)
            {
                // Turns to the destination only during the windup; the turn rate is 0 while
                // dashing.
                Face(to, t < DashAt ? 360 : 0);
                if (t < DashAt)
                {
                    Stop();
                    if (Passed(0.3f)) Bark(1f, 0.75f);
                    return;
                }
                // u runs from 0 to 1 over the 0.7 s dash. Each tick the boss is teleported along
                // the line, and stopped once u reaches 1.
                float u = Mathf.Clamp01((t - DashAt) / DashTime);
                if (u < 1) Teleport(Vector3.Lerp(from, to, u)); else Stop();
                if (Passed(DashAt)) Sound("Play_beetle_queen_attack1");
                // carry everyone caught in front along
                Vector3 front = Foot + Fwd * 7f;
                foreach (CharacterBody p in LocalPlayers())
                {
                    // Grabs a player once, while dashing, if their feet are within 6.5 m flat of a
                    // spot 7 m ahead and within 6 m of height.
                    if (u < 1 && !carried.Contains(p) && Flat(p.footPosition - front).magnitude < 6.5f && Mathf.Abs(p.footPosition.y - Foot.y) < 6)
                        carried.Add(p);
                    if (carried.Contains(p) && u < 1)
                    {
                        // Pins each carried player 3 m above the spot ahead and clears their
                        // momentum, so they ride along with the boss.
                        p.characterMotor.Motor.SetPosition(front + Vector3.up * 3, true);
                        p.characterMotor.velocity = Vector3.zero;
                    }
                }
                // At the end of the dash, carried players are thrown down at 30 m/s and the set is
                // emptied, so this happens only once.
                if (u >= 1 && carried.Count > 0)
                {
                    foreach (CharacterBody p in carried) if (p && p.characterMotor) p.characterMotor.velocity = Vector3.down * 30f;
                    carried.Clear();
                }
                if (u < 1) Vfx.Burst(Foot + Vector3.up * 2, White, Orange, 5, new Vector2(2, 6), new Vector2(0.6f, 1.2f), new Vector2(0.3f, 0.6f));
            }
            /// <summary>
            /// Clears the set so a later charge starts with no carried players.
            /// </summary>
            public override void Exit() { carried.Clear(); }
        }

        /// <summary>
        /// Throws a hook along a line toward the target. Players on the line when it lands are
        /// yanked to a bite spot 9 m in front of the boss, who bites there at 1.95 s.
        /// </summary>
        class ChainHook : AttackScript
        {
            /// <summary>
            /// Timeline in seconds: throw at 0.7, land at 1.15, hook back at the mouth at 1.6, pull
            /// ends at 1.6, bite strike at 1.95.
            /// </summary>
            const float ThrowAt = 0.7f, LandAt = 1.15f, PullTime = 0.45f, BiteAt = 1.95f;
            Vector3 start, end, dir, bite;
            GameObject hook;
            LineRenderer chain;
            HashSet<CharacterBody> hooked = new HashSet<CharacterBody>();
            public override float Duration => 2.6f;

            public override void Enter()
            {
                start = Ground(B);
                dir = Flat(A - B); if (dir.sqrMagnitude < 1) dir = Fwd;
                // Uses the length before it is normalised: target distance + 3, clamped to 12..60
                // m.
                float dist = Mathf.Clamp(dir.magnitude + 3f, 12, 60f);
                dir.Normalize();
                end = OnPlatform(start + dir * dist, 2f);
                bite = OnPlatform(start + dir * 9f, 3f);
                // The damage lane starts 6 m out, so the bite area near the boss is left to the
                // bite strike.
                Lanes.Add(new Lane { From = start + dir * 6f, To = end, Width = 3f, Coef = 1.2f, Force = 0, At = LandAt, Shown = 0.05f,
                                     Color = new Color(0.4f, 0.9f, 0.6f), Boom = false });
                Strikes.Add(new Strike { At = BiteAt, Pos = bite, Radius = 6.5f, Coef = 3.5f, Color = Orange, Shown = 0.95f,
                                          OnImpact = p => Vfx.Burst(p + Vector3.up * 3, Color.white, Orange, 40, new Vector2(5, 14), new Vector2(0.5f, 1.2f), new Vector2(0.4f, 0.8f)) });
                Pose(CocoaAnimator.Pose.GrabCharge, ThrowAt, 0.5f);
            }

            /// <summary>
            /// Hook position by time: at the mouth before the throw, flying out in an arc until
            /// landing, then reeled back.
            /// </summary>
            Vector3 HookPos(float t)
            {
                if (t < ThrowAt) return Mouth();
                // The throw spans 0.45 s, which equals PullTime, so u reaches 1 exactly at LandAt.
                // The arc 3u(1-u) peaks 0.75 m high at u = 0.5.
                if (t < LandAt) { float u = (t - ThrowAt) / PullTime; return Vector3.Lerp(Mouth(), end + Vector3.up, u) + Vector3.up * 3f * u * (1 - u); }
                // Eased reel-in (st squared) that reaches the mouth at LandAt + PullTime = 1.6 s.
                float st = Mathf.Clamp01((t - LandAt) / PullTime);
                return Vector3.Lerp(end + Vector3.up, Mouth(), st * st);
            }

            public override void Frame(float t)
            {
                // Outside 0.7..1.7 s the hook and chain are destroyed if they exist, then nothing
                // is drawn.
                if (t < ThrowAt || t > LandAt + PullTime + 0.1f) { if (hook) { UnityEngine.Object.Destroy(hook); UnityEngine.Object.Destroy(chain.gameObject); } return; }
                if (!hook) { hook = Keep(new GameObject("Hook")); Material m = Fx.Mat(new Color(0.55f, 0.58f, 0.6f), 0.8f);
                    Fx.Box(hook.transform, Vector3.zero, new Vector3(0.6f, 0.6f, 1.4f), m, null, false);
                    foreach (float s in new float[] { -1, 1 }) Fx.Box(hook.transform, new Vector3(s * 0.7f, 0, 0.8f), new Vector3(0.25f, 0.3f, 1.4f), m, Quaternion.Euler(0, -s * 35, 0), false);
                    Fx.Light(hook.transform, Vector3.zero, new Color(0.4f, 0.9f, 0.6f), 6, 2);
                    chain = Fx.Line(new Color(0.75f, 0.78f, 0.8f, 1f), 0.25f); Keep(chain.gameObject); }
                Vector3 hp = HookPos(t);
                hook.transform.position = hp; hook.transform.rotation = Quaternion.LookRotation(dir);
                CosmicFx.SetBeam(chain, Mouth(), hp, 0.25f);
            }

            /// <summary>
            /// Keeps the boss still and turns it toward the target until the throw. It hooks
            /// players at landing, pulls them until 1.6 s, then stops them for the bite.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                if (t < ThrowAt) Face(A, 360);
                if (Passed(ThrowAt)) { Pose(CocoaAnimator.Pose.Bark, 0.6f, 0.2f); Sound("Play_merc_m2_uppercut"); }
                if (Passed(LandAt))
                {
                    // Players count as hooked if they are within 3 m plus their radius of the
                    // thrown line and within 8 m of its end's height.
                    foreach (CharacterBody p in LocalPlayers())
                        if (FlatDistToSeg(p.footPosition, start + dir * 6f, end) <= 3 + p.radius && Mathf.Abs(p.footPosition.y - end.y) < 8) hooked.Add(p);
                    Sound("Play_merc_sword_impact");
                }
                if (t >= LandAt && t < BiteAt - 0.35f)
                {
                    // yank the hooked ones towards him, arriving just before he bites
                    foreach (CharacterBody p in hooked)
                        if (p && p.characterMotor)
                        {
                            // The pull aims half a metre above the bite spot.
                            Vector3 want = (bite + Vector3.up * 0.5f) - p.footPosition;
                            // Time left before the pull ends, at least 0.05 s so the division
                            // stays bounded.
                            float left = Mathf.Max(0.05f, (BiteAt - 0.35f) - t);
                            // Sets the speed needed to arrive on time, capped at 70 m/s. Example:
                            // 20 m away with 0.4 s left gives 50 m/s, plus a small upward push.
                            p.characterMotor.velocity = Vector3.ClampMagnitude(want / left, 70f) + Vector3.up * 2f;
                        }
                }
                // At 1.6 s the pulled players are stopped in place and released, 0.35 s before the
                // bite strike lands.
                if (Passed(BiteAt - 0.35f))
                { foreach (CharacterBody p in hooked) if (p && p.characterMotor) p.characterMotor.velocity = Vector3.zero; hooked.Clear(); }
                if (Passed(BiteAt - 0.25f)) { Pose(CocoaAnimator.Pose.Bite, 0.6f, 0.4f); Bark(1, 0.9f); }
            }
            public override void Exit() { hooked.Clear(); }
        }

        /// <summary>
        /// Sends a 75 m line of rock from just ahead of the boss at 1.25 s. Players on it take the
        /// lane hit and, on the server, are rooted for 1.2 s.
        /// </summary>
        class Earthshatter : AttackScript
        {
            const float SlamAt = 1.25f, Width = 7f;
            Vector3 from, to;
            public override float Duration => 2.6f;

            public override void Enter()
            {
                // A target closer than 1 m flat falls back to the boss's forward direction.
                Vector3 d = Flat(A - B); if (d.sqrMagnitude < 1) d = Fwd; d.Normalize();
                from = Ground(B) + d * 4f;
                to = OnPlatform(Ground(B) + d * 75f, 2f);
                Lanes.Add(new Lane
                {
                    From = from, To = to, Width = Width, Coef = 3f, At = SlamAt, Shown = 0.15f, Color = new Color(1f, 0.55f, 0.2f),
                    OnFire = (a, b) =>
                    {
                        Material m = Fx.Mat(new Color(0.55f, 0.5f, 0.45f), 0.1f);
                        // About one rock every 4 m, at least 2 segments. Example: a 71 m line
                        // gives n = 18, so 19 rocks including both ends.
                        int n = Mathf.Max(2, Mathf.RoundToInt((b - a).magnitude / 4f));
                        // The seed depends only on n, so the same line length gives the same rock
                        // sizes and tilts on every machine.
                        System.Random rg = new System.Random(n * 31);
                        for (int i = 0; i <= n; i++)
                        {
                            Vector3 p = Vector3.Lerp(a, b, i / (float)n);
                            Keep(Fx.Box(null, p + Vector3.up * 0.6f, new Vector3(2.4f, 1.8f + (float)rg.NextDouble() * 2f, 2.4f), m,
                                 Quaternion.Euler((float)rg.NextDouble() * 40 - 20, (float)rg.NextDouble() * 90, (float)rg.NextDouble() * 40 - 20), false));
                        }
                        CosmicFx.Shockwave(a + Vector3.up, Orange, 16f, 0.5f);
                    }
                });
                Pose(CocoaAnimator.Pose.GrabCharge, SlamAt, 0.9f);
            }

            public override void Fixed(float t)
            {
                Stop();
                if (t < SlamAt) Face(to, 240);
                if (Passed(0.3f)) Bark(0.9f, 0.7f);
                // The root check uses the full Width plus player radius from the line's centre and
                // a 6 m height window. It runs only where Server is true.
                if (Passed(SlamAt))
                {
                    Pose(CocoaAnimator.Pose.Bark, 0.8f, 0.1f);
                    Sound("Play_vagrant_R_explode");
                    // rooted in place for 1.2 s (server)
                    if (Server)
                        foreach (CharacterBody p in AllPlayers())
                            if (FlatDistToSeg(p.footPosition, from, to) <= Width + p.radius && Mathf.Abs(p.footPosition.y - from.y) < 6)
                                p.AddTimedBuff(RoR2.RoR2Content.Buffs.Entangle, 1.2f);
                }
            }
        }

        /// <summary>
        /// The ultimate: charges for 3 s with a shrinking reticle on each player, then fires from
        /// the head at every player with a clear line of sight.
        /// </summary>
        class HighWoof : AttackScript
        {
            const float FireAt = 3.0f;
            /// <summary>
            /// Pairs each reticle with the player it follows. Reticles are made once in Enter, so
            /// players who arrive later get none.
            /// </summary>
            List<(GameObject o, CharacterBody p)> reticles = new List<(GameObject, CharacterBody)>();
            /// <summary>
            /// Lasts 0.9 s past the shot so the beams and explosions can play out.
            /// </summary>
            public override float Duration => FireAt + 0.9f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Beam, 3.4f, 0.95f);
                GauntletHud.Say("IT'S HIGH WOOF", new Color(1f, 0.3f, 0.2f), 2.5f);
                Sound("Play_voidRaid_superLaser_start");
                Material red = Fx.Glow(new Color(1f, 0.15f, 0.1f, 0.9f));
                foreach (CharacterBody p in AllPlayers())
                {
                    GameObject rt = new GameObject("Reticle");
                    Fx.Hoop(rt.transform, Vector3.zero, 2.2f, 0.12f, red, null, 24);
                    for (int k = 0; k < 4; k++)
                        Fx.Box(rt.transform, Quaternion.Euler(0, 0, k * 90) * new Vector3(0, 2.6f, 0), new Vector3(0.18f, 1.2f, 0.1f), red, Quaternion.Euler(0, 0, k * 90), false);
                    rt.AddComponent<FaceCamera>(); Fx.NoShadows(rt);
                    reticles.Add((Keep(rt), p));
                }
            }

            public override void Frame(float t)
            {
                // Charge fraction 0..1 over the 3 s, fed to the animator and to the reticle size.
                float f = Mathf.Clamp01(t / FireAt);
                if (Anim) Anim.beamCharge = f;
                foreach ((GameObject o, CharacterBody p) in reticles)
                    if (o)
                    {
                        // A reticle is removed when its player is gone or 0.3 s after the shot.
                        if (!p || t > FireAt + 0.3f) { UnityEngine.Object.Destroy(o); continue; }
                        o.transform.position = p.corePosition;
                        // Shrinks from 2.5 to 0.7 as the charge fills.
                        o.transform.localScale = Vector3.one * Mathf.Lerp(2.5f, 0.7f, f);   // CLOSES IN
                        o.transform.Rotate(Vector3.forward, 200f * Time.deltaTime, Space.Self);
                    }
            }

            /// <summary>
            /// Keeps the boss still, turning at 90 per second toward the current target. When
            /// Passed reports FireAt, it resolves the shot against every living player.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                CharacterBody tgt = Target; if (tgt) Face(tgt.corePosition, 90f);
                if (Passed(FireAt))
                {
                    Bark(1.2f, 0.8f, true);
                    Vector3 m = Head();
                    Fx.Boom(m, 6f, new Color(1f, 0.3f, 0.2f));
                    foreach (CharacterBody p in AllPlayers())
                    {
                        // Any world geometry between the head and a player's core blocks the shot
                        // for that player, who only gets a blue burst.
                        if (Physics.Linecast(m, p.corePosition, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        { Vfx.Burst(p.corePosition, Blue, Color.white, 12, new Vector2(2, 5), new Vector2(0.3f, 0.6f), new Vector2(0.3f, 0.6f)); continue; }
                        LineRenderer lr = Fx.Line(new Color(1f, 0.3f, 0.2f, 0.95f), 0.8f);
                        CosmicFx.SetBeam(lr, m, p.corePosition, 0.8f, 0.1f);
                        UnityEngine.Object.Destroy(lr.gameObject, 0.25f);
                        Fx.Boom(p.corePosition, 3f, new Color(1f, 0.3f, 0.2f));
                        // Exposed players take PctHit with 55 and a push of 800 along the line
                        // from the head to them.
                        PctHit(p, 55f, (p.corePosition - m).normalized * 800f);
                    }
                }
            }
            /// <summary>
            /// Resets the beam charge so the animator does not stay in the charged pose.
            /// </summary>
            public override void Exit() { if (Anim) Anim.beamCharge = 0; }
        }
    }
}
