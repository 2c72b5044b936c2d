/*
 * Runs one boss realm: a wasteland set with a hazmat-suited boss, where players collect three code
 * fragments from radiation zones, arm a silo, and launch a nuke that lands on the boss ten seconds
 * later. The server side is a three-step loop kept in net.step (hunt, armed, nuke), driven by
 * ServerUpdate and OnInteract, and NukeHits returns it to hunt. The server writes shared numbers
 * into net.f, net.i and net.s at the F_, I_ and S_ indices and calls Dirty. UpdateSet, UpdateProp
 * and UpdateHud read those same slots on each client, and OnEvent plays the effects for each Ev
 * code sent through ctx.Event. Four nested attack scripts make up the boss's moves, and the rad
 * grenade feeds back into the radiation system through AddRads and RadTag zones.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    // ── R23 - FETCHOUT 76 ──────────────────────────────────────────────────
    // Irradiated wasteland. Collect the THREE nuke code fragments from
    // radiation zones, then launch the nuke at the silo - it lands 10s later
    // where Cocoa is. Be 30m away. Rad-Away dispensers flush 600 rads.

    public class R23_Fallout : Realm
    {
        public override string Title => "Fetchout 76";
        public override string Inspiration => "Fallout 76";
        public override string BossName => "Scorchbark Cocoa";
        public override string Intro => "Collect the three nuke code fragments inside the radiation zones, then Interact with the Nuke Silo to launch. The nuke lands on Cocoa - be 30 m away! Rad-Away dispensers flush your Rads.";
        public override Color Theme => Toxic;
        public override RealmPalette Palette => RealmPalette.Make(new Color(0.42f, 0.48f, 0.22f), new Color(0.82f, 0.84f, 0.45f), new Color(0.40f, 0.37f, 0.20f), new Color(1f, 1.05f, 0.8f), 0.8f, new Color(1f, 0.95f, 0.65f), new Color(0.4f, 0.5f, 0.1f, 0.08f), new Color(0.46f, 0.38f, 0.26f));

        /// <summary>
        /// These colours are shared by the scenery, HUD, events and nested attack classes. Being
        /// static, they can be read from inside the nested AttackScript types without an instance.
        /// </summary>
        static readonly Color Toxic = new Color(0.75f, 0.9f, 0.2f);
        static readonly Color Rust = new Color(0.55f, 0.3f, 0.15f);
        static readonly Color RadGreen = new Color(0.45f, 1f, 0.25f);
        static readonly Color Steel = new Color(0.5f, 0.52f, 0.55f);
        static readonly Color Fire = new Color(1f, 0.5f, 0.12f);
        static readonly Color NukeRed = new Color(1f, 0.3f, 0.15f);
        static readonly Color VatsGreen = new Color(0.35f, 1f, 0.45f);

        /// <summary>
        /// Zone tag for radiation; the per-tick check and the grenade's zones both rely on this
        /// value.
        /// </summary>
        public const int RadTag = 2300;
        /// <summary>
        /// Rads gained per second while inside a RadTag zone.
        /// </summary>
        const float RadPerSec = 60f;
        /// <summary>
        /// Rads lost per second outside every RadTag zone. At the 0.5 s tick this is 2 rads, so 900
        /// rads drops to 898 after one tick.
        /// </summary>
        const float RadDecay = 4f;
        /// <summary>
        /// Subtracted through AddRads, which clamps at 0, so a player on 300 rads ends at 0 rather
        /// than -300. The same value appears in the prop prompt and the Rad-Away message.
        /// </summary>
        const float RadAwayAmount = 600f;
        /// <summary>
        /// Per-dispenser cooldown in seconds. Each of the two dispensers keeps its own deadline in
        /// radAwayReady.
        /// </summary>
        const float RadAwayCooldown = 25f;
        /// <summary>
        /// Countdown from launch to impact.
        /// </summary>
        const float NukeTime = 10f;
        /// <summary>
        /// Horizontal blast radius used for player damage in NukeHits. It is also the landing
        /// marker's disc radius and the minimum spacing between fragments in SpawnFragments.
        /// </summary>
        const float NukeRadius = 30f;
        /// <summary>
        /// Seconds after a nuke lands before the next set of fragments appears. UpdateHud also uses
        /// it as the full length of the countdown bar.
        /// </summary>
        const float NextCycle = 25f;

        /// <summary>
        /// Indices into net.f. F_RadAway is a base: the two dispenser cooldowns sit at F_RadAway +
        /// 0 and F_RadAway + 1, which takes index 4, so the next-fragments timer starts at 5.
        /// </summary>
        const int F_NukeT = 0, F_NukeX = 1, F_NukeZ = 2, F_RadAway = 3, F_NextFrags = 5;
        /// <summary>
        /// Indices into net.i. Bit k of I_Mask is set when fragment k (slot 3 + k) has been taken,
        /// and the HUD uses that bit to reveal code k.
        /// </summary>
        const int I_Frags = 0, I_Mask = 1, I_Nukes = 2;
        /// <summary>
        /// Base index into net.s, where the three fragment codes are stored at 0, 1 and 2.
        /// </summary>
        const int S_Code = 0;

        /// <summary>
        /// Values of net.step. The same numbers are used as the silo prop's state, so state 1
        /// (StepArmed) is what PropAvailable and BuildSilo treat as armed.
        /// </summary>
        const int StepHunt = 0, StepArmed = 1, StepNuke = 2;

        /// <summary>
        /// These fixed positions are used for spawning props and as keep-out points for cars in
        /// BuildSet and for fragments in SpawnFragments.
        /// </summary>
        static readonly Vector3 SiloPos = new Vector3(34f, 0f, -68f);
        static readonly Vector3[] RadAwayPos = { new Vector3(-86f, 0f, -8f), new Vector3(86f, 0f, -8f) };

        // EVENTS
        const int EvZone = 1, EvFrag = 2, EvArmed = 3, EvLaunch = 4, EvNukeHit = 5, EvRadAway = 6, EvFragsOut = 7;

        /// <summary>
        /// Server countdown to the next radiation tick. It is reset to 0.5 each time it runs out.
        /// </summary>
        float radTick;
        /// <summary>
        /// Server time when the current nuke lands; the countdown written to F_NukeT is derived
        /// from it.
        /// </summary>
        float nukeEnds;
        /// <summary>
        /// Server-time deadlines for the west (0) and east (1) dispensers. ServerUpdate turns them
        /// into remaining seconds in net.f for clients.
        /// </summary>
        readonly float[] radAwayReady = { 0f, 0f };
        /// <summary>
        /// Server time at which the next fragment set spawns, checked only while hunting with no
        /// fragments out.
        /// </summary>
        float fragsAt;
        /// <summary>
        /// True from SpawnFragments until NukeHits. It stops a second set from spawning while one
        /// is still in play.
        /// </summary>
        bool fragsOut;
        /// <summary>
        /// Client-side smoothed marker position, static so it persists between UpdateSet calls.
        /// shownNukeAt starts at -10 so the first active frame snaps rather than slides.
        /// </summary>
        static Vector3 shownNuke;
        static float shownNukeAt = -10f;

        /// <summary>
        /// Reads net.PA for the body and falls back to 0 when no net exists, so the HUD still draws
        /// an empty bar.
        /// </summary>
        static float Rads(GauntletNet net, CharacterBody b) => !net ? 0f : net.PA(b);

        // ---------------------------------------------------------- WASTELAND

        public override void BuildSet(Transform root, System.Random rng)
        {
            // scattered broken walls
            var wall = Fx.Mat(new Color(0.25f, 0.2f, 0.13f), 0.05f);
            // Forty broken walls, each made of three connected segments that turn randomly as they
            // go.
            for (int i = 0; i < 40; i++)
            {
                // Random start angle (0–360) and distance between 10 and 115 from the centre.
                var at = Realm.Polar((float)rng.NextDouble() * 360f, 10f + (float)rng.NextDouble() * 105f, 0.07f);
                float dir = (float)rng.NextDouble() * 180f;
                for (int j = 0; j < 3; j++)
                {
                    // Each segment turns by up to ±35° from the previous one, so walls zig-zag
                    // instead of running straight.
                    dir += ((float)rng.NextDouble() - 0.5f) * 70f;
                    var d = Quaternion.Euler(0f, dir, 0f) * Vector3.forward;
                    float len = 2f + (float)rng.NextDouble() * 4f;
                    // The box is centred halfway along the segment. The next line then moves the
                    // start point to the segment's far end, so segments join end to end.
                    Fx.Box(root, at + d * len * 0.5f, new Vector3(0.25f, 0.04f, len), wall, Quaternion.Euler(0, dir, 0), false);
                    at += d * len;
                }
            }

            // craters / glowing pits
            var crater = Fx.Mat(new Color(0.38f, 0.31f, 0.2f), 0.1f);
            var pitGlow = Fx.Mat(new Color(0.2f, 0.17f, 0.10f), 0.05f);
            // Five fixed craters, each given as (centre, radius). The radius sizes the mound, the
            // glowing pit and the smoke spread.
            foreach (var (c, r) in new[] { (new Vector3(-40f, 0, 40f), 9f), (new Vector3(55f, 0, 25f), 7f), (new Vector3(-20f, 0, -85f), 6f), (new Vector3(70f, 0, 70f), 8f), (new Vector3(-75f, 0, -55f), 7f) })
            {
                Fx.Egg(root, c, new Vector3(r + 1.5f, 0.6f, r + 1.5f), crater, null, 6, 16, 0.15f, (int)r);
                Fx.Disc(root, c + Vector3.up * 0.62f, r, pitGlow, 20);
                Vfx.Smoke(root, c + Vector3.up * 0.8f, new Color(0.6f, 0.65f, 0.4f, 0.2f), 1.5f, new Vector2(2f, 4f), new Vector2(3f, 5f), r * 0.5f, 0.3f);
            }

            // dead trees
            var treeMat = Fx.Mat(new Color(0.30f, 0.25f, 0.2f), 0.05f);
            // Twelve trees spaced 30° apart, each with up to 20° of jitter, placed 92–112 from the
            // centre.
            for (int i = 0; i < 12; i++)
            {
                float ang = i * 30f + (float)rng.NextDouble() * 20f;
                // Trees are skipped when the angle lands between 70 and 110 degrees. For example,
                // i = 3 always gives 90–110 and is skipped, while i = 2 (60–80) is skipped only if
                // its jitter pushes it past 70.
                if (ang > 70f && ang < 110f) continue;
                var at = Realm.Polar(ang, 92f + (float)rng.NextDouble() * 20f, 0f);
                var tree = new GameObject("DeadTree").transform;
                tree.SetParent(root, false);
                tree.position = at;
                var h = 7f + (float)rng.NextDouble() * 5f;
                Fx.Cyl(tree, Vector3.zero, 0.7f, 0.25f, h, treeMat, 6, Quaternion.Euler(((float)rng.NextDouble() - 0.5f) * 10f, 0f, ((float)rng.NextDouble() - 0.5f) * 10f), true);
                for (int b = 0; b < 3; b++)
                    Fx.Cyl(tree, new Vector3(0, h * (0.45f + b * 0.17f), 0), 0.3f, 0.06f, 3f + (float)rng.NextDouble() * 2f, treeMat, 5, Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0) * Quaternion.Euler(0, 0, 50f + (float)rng.NextDouble() * 25f), false);
            }
            // Local helper with a strict less-than, used only for the car keep-out checks below.
            bool Near(Vector3 a, Vector3 b, float d) => Vector3.Distance(a, b) < d;

            // crashed cars
            var carBody = Fx.Mat(Rust, 0.15f);
            var carGlass = Fx.Mat(new Color(0.42f, 0.3f, 0.22f), 0.1f);
            var tireMat = Fx.Mat(new Color(0.1f, 0.1f, 0.1f), 0.2f);
            // Seven car slots roughly 51° apart, 62–96 from the centre. Any slot that falls near
            // the silo (16) or either dispenser (14) is dropped, so fewer than seven cars can
            // appear.
            for (int i = 0; i < 7; i++)
            {
                var at = Realm.Polar(i * 51f + 15f + (float)rng.NextDouble() * 20f, 62f + (float)rng.NextDouble() * 34f, 0f);
                if (Near(at, SiloPos, 16f) || Near(at, RadAwayPos[0], 14f) || Near(at, RadAwayPos[1], 14f)) continue;
                var car = new GameObject("CarHulk").transform;
                car.SetParent(root, false);
                car.position = at;
                car.rotation = Quaternion.Euler(0, (float)rng.NextDouble() * 360f, ((float)rng.NextDouble() - 0.5f) * 8f);
                Fx.Box(car, new Vector3(0, 1.3f, 0), new Vector3(4.2f, 1.6f, 9.0f), carBody, null, true);
                Fx.Box(car, new Vector3(0, 2.7f, -0.6f), new Vector3(3.6f, 1.3f, 4.4f), carGlass, null, true);
                Fx.Box(car, new Vector3(0, 1.9f, 4.6f), new Vector3(3.8f, 0.6f, 0.4f), Fx.Mat(new Color(0.55f, 0.55f, 0.5f), 0.6f));
                foreach (var (dx, dz) in new[] { (-2.1f, 3f), (2.1f, 3f), (-2.1f, -3f), (2.1f, -3f) })
                    Fx.Cyl(car, new Vector3(dx, 0.8f, dz), 0.8f, 0.8f, 0.5f, tireMat, 10, Quaternion.Euler(0, 0, 90), false);
            }

            // ------------------------------------------------ WASTE BARRELS
            var metal = Fx.Mat(new Color(0.45f, 0.5f, 0.15f), 0.3f);
            var glow = Fx.Mat(RadGreen, 0.6f, 2.5f);
            // Six barrel clusters at 60° steps offset by 35°, each with three barrels scattered
            // within ±2.5 of the cluster centre.
            for (int i = 0; i < 6; i++)
            {
                var c = Realm.Polar(i * 60f + 35f, 70f + (float)rng.NextDouble() * 30f, 0f);
                for (int j = 0; j < 3; j++)
                {
                    var at = c + new Vector3(((float)rng.NextDouble() - 0.5f) * 5f, 0f, ((float)rng.NextDouble() - 0.5f) * 5f);
                    bool fallen = j == 2;
                    // The third barrel (j == 2) lies on its side: it is raised by its 0.9 radius
                    // and turned 90° about X. It gets a glowing puddle instead of a glowing lid.
                    Fx.Cyl(root, fallen ? at + Vector3.up * 0.9f : at, 0.9f, 0.9f, 2.2f, metal, 10, fallen ? (Quaternion?)(Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0f) * Quaternion.Euler(90f, 0f, 0f)) : null, !fallen);
                    if (!fallen) Fx.Disc(root, at + Vector3.up * 2.22f, 0.75f, glow, 12);
                    else Fx.Egg(root, at + Vector3.up * 0.05f, new Vector3(2.4f, 0.06f, 1.8f), glow, null, 3, 12, 0f, 0);
                }
                // One green light per cluster, placed above its centre rather than per barrel.
                Fx.Light(root, c + Vector3.up * 2.5f, RadGreen, 14f, 2.5f);
            }

            // The vault wall and door sit at the far edge of the set, 114 along local Z.
            var vault = new GameObject("Vault").transform;
            vault.SetParent(root, false);
            vault.localPosition = new Vector3(0, 0, 114);
            var vaultMat = Fx.Mat(new Color(0.48f, 0.47f, 0.43f), 0.1f);
            Fx.Box(vault, new Vector3(0, 17f, 3.2f), new Vector3(46, 34f, 4), vaultMat, null, true);

            var door = new GameObject("Door").transform;
            door.SetParent(vault, false); door.localPosition = new Vector3(0, 16f, 0.6f);
            var hatch = Fx.Mat(new Color(0.55f, 0.56f, 0.5f), 0.5f);
            var warn = Fx.Mat(new Color(0.95f, 0.78f, 0.15f), 0.4f, 0.3f);
            Fx.Disc(door, Vector3.zero, 14.5f, hatch, 36, Quaternion.Euler(-90, 0, 0));
            // Eighteen blocks every 20° on a 15-unit circle form the cog-like rim around the door
            // disc.
            for (int i = 0; i < 18; i++)
            {
                float a = i * 20f * Mathf.Deg2Rad;
                Fx.Box(door, new Vector3(Mathf.Cos(a) * 15f, Mathf.Sin(a) * 15f, 0f), new Vector3(2.4f, 2.2f, 1.6f), hatch, Quaternion.Euler(0, 0, i * 20f));
            }
            Fx.Hoop(door, new Vector3(0, 0, -0.3f), 11f, 0.5f, warn, null, 36);
            Fx.Hoop(door, new Vector3(0, 0, -0.3f), 6f, 0.4f, hatch, null, 24);
            Fx.Text(door, new Vector3(0, 0, -0.9f), "76", new Color(0.98f, 0.82f, 0.2f), 9f, false);
            Fx.Light(vault, new Vector3(0, 30f, -6f), new Color(1f, 0.9f, 0.6f), 30f, 1.6f);

            // the landing marker - hidden until a nuke is in the air
            var marker = new GameObject("NukeMarker").transform;
            marker.SetParent(root, false);
            // The red disc matches NukeRadius, so its edge shows exactly where the blast stops
            // hurting players.
            Fx.Disc(marker, Vector3.up * 0.2f, NukeRadius, Fx.Glow(new Color(NukeRed.r, NukeRed.g, NukeRed.b, 0.16f)), 48);
            Fx.FlatRing(marker, Vector3.up * 0.25f, NukeRadius, 1.2f, Fx.Glow(new Color(1f, 0.35f, 0.15f, 0.85f)), 64);
            // Inner ring at 15, half of NukeRadius.
            Fx.FlatRing(marker, Vector3.up * 0.25f, 15f, 0.6f, Fx.Glow(new Color(1f, 0.85f, 0.2f, 0.6f)), 48);
            var wh = new GameObject("Warhead").transform;
            wh.SetParent(marker, false);
            Fx.Egg(wh, Vector3.zero, new Vector3(1.8f, 4f, 1.8f), Fx.Mat(new Color(0.35f, 0.38f, 0.32f), 0.5f), null, 8, 12, 0f, 0);
            for (int i = 0; i < 4; i++)
                Fx.Box(wh, Quaternion.Euler(0, i * 90f, 0) * new Vector3(1.4f, 3.6f, 0f), new Vector3(1.6f, 1.6f, 0.15f), Fx.Mat(Steel, 0.5f), Quaternion.Euler(0, i * 90f, 0));
            Fx.Light(wh, Vector3.zero, NukeRed, NukeRadius, 3f);
            Fx.Light(marker, Vector3.up * 6f, NukeRed, 60f, 2.5f).name = "NukeGlow";
            // The label starts empty; UpdateSet fills it with the seconds left each frame. The
            // marker is found by these names, so renaming them breaks the lookups.
            Fx.Text(marker, new Vector3(0, 14f, 0), "", new Color(1f, 0.45f, 0.2f), 3f, true).name = "NukeLabel";
            Fx.NoShadows(marker.gameObject);
            // Starts hidden. UpdateSet switches it on only while this realm is in StepNuke.
            marker.gameObject.SetActive(false);
        }

        public override void UpdateSet(Transform root, float t)
        {
            // The marker is looked up by name every frame. If it is missing the method exits
            // before touching any net data.
            var marker = root.Find("NukeMarker");
            var net = GauntletNet.Instance;
            if (!marker) return;
            // Active only when the net exists, this realm is the running one, and the step is
            // StepNuke.
            bool active = net && net.realm == Index && net.step == StepNuke;
            if (marker.gameObject.activeSelf != active) marker.gameObject.SetActive(active);
            if (!active) return;

            // Target is the server-written boss foot X/Z at the arena centre's height, so the
            // marker follows the boss as the server updates it.
            var target = new Vector3(net.f[F_NukeX], CocoaArena.Center.y, net.f[F_NukeZ]);
            // If no frame showed the marker for over 0.5 s (first frame of a new launch, or after
            // the first call), it jumps straight to the target instead of sliding from the old
            // spot.
            if (Time.time - shownNukeAt > 0.5f) shownNuke = target;
            // Frame-rate-independent smoothing. At 60 fps (dt ≈ 0.0167) the factor is 1 −
            // e^(−0.133) ≈ 0.125, so about an eighth of the remaining gap closes each frame.
            shownNuke = Vector3.Lerp(shownNuke, target, 1f - Mathf.Exp(-8f * Time.deltaTime));
            shownNukeAt = Time.time;
            marker.position = shownNuke;
            float time = net.f[F_NukeT];
            // The pulse speeds up as the countdown runs out. With 10 s left the sine runs at 6
            // rad/s; at 0 s it runs at 6 + 30 = 36 rad/s. Scale swings ±3% on X and Z only.
            float pulse = 1f + 0.03f * Mathf.Sin(Time.time * (6f + (NukeTime - time) * 3f));
            marker.localScale = new Vector3(pulse, 1f, pulse);

            var wh = marker.Find("Warhead");
            // Warhead height is 6 + 16 × seconds left: 166 at launch, 86 at 5 s, and 6 at impact.
            // It is flipped nose-down and spun 90°/s.
            if (wh) { wh.localPosition = Vector3.up * (6f + time * 16f); wh.localRotation = Quaternion.Euler(180f, Time.time * 90f, 0f); }
            var glow = marker.Find("NukeGlow");
            if (glow)
            {
                var l = glow.GetComponent<Light>();
                // Glow intensity swings between 2 and 4, and flickers faster as time runs out.
                if (l) l.intensity = 2f + 2f * Mathf.Abs(Mathf.Sin(Time.time * (3f + (NukeTime - time))));
            }
            var lab = marker.Find("NukeLabel") ? marker.Find("NukeLabel").GetComponent<TextMesh>() : null;
            // Rounded up so the label reads 10 at 9.2 s and only reaches 0 at exactly 0.
            if (lab) lab.text = $"NUKE  {Mathf.CeilToInt(time)}";
        }

        public override void BuildSkyDecor(Transform decor, float R)
        {
            // Sun disc placed along a fixed direction at 72% of R.
            var sun = Fx.Disc(decor, new Vector3(0.4f, 0.32f, 0.86f) * R * 0.72f, R * 0.06f, Fx.Glow(new Color(1f, 0.95f, 0.7f, 0.45f)), 32);
            // Turned to face the sky centre, then tilted 90° to match the disc's orientation.
            sun.transform.rotation = Quaternion.LookRotation(-sun.transform.localPosition.normalized) * Quaternion.Euler(90f, 0f, 0f);

            // a distant mushroom cloud
            var dir = Quaternion.Euler(0, -50f, 0) * Vector3.forward;
            var cloud = new GameObject("MushroomCloud").transform;
            cloud.SetParent(decor, false);
            // Mushroom cloud sits at 72% of R in a direction rotated −50° in yaw, and is lowered
            // by 6% of R so its base sinks below the horizon.
            cloud.localPosition = dir * R * 0.72f + Vector3.down * R * 0.06f;
            var smoke = Fx.Glow(new Color(0.55f, 0.42f, 0.28f, 0.55f));
            var fire = Fx.Glow(new Color(1f, 0.6f, 0.25f, 0.35f));
            Fx.Cyl(cloud, Vector3.zero, R * 0.035f, R * 0.022f, R * 0.22f, smoke, 12, null, false, false);
            Fx.Egg(cloud, new Vector3(0, R * 0.08f, 0), new Vector3(R * 0.06f, R * 0.012f, R * 0.06f), smoke, null, 6, 16, 0f, 0);
            Fx.Egg(cloud, new Vector3(0, R * 0.24f, 0), new Vector3(R * 0.10f, R * 0.055f, R * 0.10f), smoke, null, 8, 16, 0.12f, 76);
            Fx.Egg(cloud, new Vector3(0, R * 0.225f, 0), new Vector3(R * 0.07f, R * 0.030f, R * 0.07f), fire, null, 6, 12, 0f, 0);
            Fx.Egg(cloud, Vector3.zero, new Vector3(R * 0.08f, R * 0.015f, R * 0.08f), smoke, null, 6, 16, 0.2f, 7);
            // Five haze plumes, 72° apart, ring the sky at 60% of R.
            for (int i = 0; i < 5; i++)
                Vfx.Smoke(decor, Quaternion.Euler(-4f, i * 72f, 0) * Vector3.forward * R * 0.60f, new Color(0.75f, 0.8f, 0.4f, 0.25f), 3f, new Vector2(R * 0.05f,R * 0.1f), new Vector2(6,10f), R * 0.10f, 0.4f, false);
        }

        // ------------------------------------------------------ COCO: HAZMAT

        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Eye parts become glowing yellow, and glint parts white with stronger emission (6
            // versus 3.5).
            if (info.Eye) return Fx.Mat(info.Glint ? Color.white : new Color(1f, 0.9f, 0.2f), 0.9f, new Color(1f, 0.85f, 0.15f), info.Glint ? 6f : 3.5f);
            // The mouth keeps its incoming material unchanged.
            if (info.Mouth) return m;
            if (info.Dark) return Fx.Mat(new Color(0.14f, 0.14f, 0.13f), 0.6f, 0f);
            // Every other part is blended 80% toward Steel, so the original tint shows only
            // faintly through the suit.
            return Fx.Mat(Color.Lerp(info.Color, Steel, 0.8f), 0.55f, 0f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            var armour = Fx.Mat(new Color(0.42f, 0.44f, 0.46f), 0.6f);
            var rubber = Fx.Mat(new Color(0.2f, 0.2f, 0.2f), 0.5f);
            var rust = Fx.Mat(Rust, 0.3f);

            // POWER ARMOUR - stiff metal plates
            var pa = new GameObject("Armour");
            Fx.Box(pa.transform, new Vector3(0, 0, 0), new Vector3(6.6f, 1.2f, 8.4f), armour, Quaternion.Euler(0, 0, 0), false);
            Fx.Box(pa.transform, new Vector3(-3.3f, -1.4f, 0), new Vector3(0.8f, 3f, 8f), armour, Quaternion.Euler(0, 0, -12));
            Fx.Box(pa.transform, new Vector3(3.3f, -1.4f, 0), new Vector3(0.8f, 3f, 8f), armour, Quaternion.Euler(0, 0, 12));
            // fist pads
            Fx.Egg(pa.transform, new Vector3(-3.4f, 0.2f, 3f), new Vector3(1.8f, 1.4f, 1.8f), rust, null, 8, 12, 0, 0);
            Fx.Egg(pa.transform, new Vector3(3.4f, 0.2f, 3f), new Vector3(1.8f, 1.4f, 1.8f), rust, null, 8, 12, 0, 0);
            // oxygen tank harness
            Fx.Cyl(pa.transform, new Vector3(-1.4f, 0.4f, -2.6f), 0.7f, 0.7f, 2.4f, rubber, 8);
            Fx.Cyl(pa.transform, new Vector3(1.4f, 0.4f, -2.6f), 0.7f, 0.7f, 2.4f, rubber, 8);
            // yellow stripe
            Fx.Box(pa.transform, new Vector3(0, 0.7f, 0), new Vector3(1.4f, 0.2f, 5f), Fx.Mat(new Color(0.95f, 0.78f, 0.15f), 0.4f), null, false);
            // The armour group is attached to the torso part, offset from the body centre.
            Realm.OnPart(parts.Torso, pa, parts.BodyCenter + new Vector3(0, 2.9f, -0.4f));

            // GAS MASK + vault helmet
            var helm = new GameObject("Helmet");
            Fx.Egg(helm.transform, Vector3.zero, new Vector3(3.2f, 2.2f, 3.3f), armour, null, 8, 14, 0, 0);
            Fx.Box(helm.transform, new Vector3(0, -0.3f, 2.6f), new Vector3(4.2f, 1f, 1.2f), rubber, null, false);
            Fx.Box(helm.transform, new Vector3(0, 1.9f, 0), new Vector3(0.6f, 0.6f, 4f), Fx.Mat(new Color(0.95f, 0.78f, 0.15f), 0.4f), null, false);
            Fx.Cyl(helm.transform, new Vector3(0, 1.1f, 3.1f), 0.55f, 0.55f, 0.6f, rubber, 10, Quaternion.Euler(90, 0, 0));
            Fx.Ball(helm.transform, new Vector3(0, 1.1f, 3.75f), 0.42f, Fx.Mat(new Color(1f, 0.97f, 0.8f), 0.9f, 4f), 6, 8);
            // A spot lamp, angled 18° downward, adds a forward headlight beam. The small point
            // light after it lights the lens itself.
            var lamp = Fx.Light(helm.transform, new Vector3(0, 1.1f, 3.9f), new Color(1f, 0.95f, 0.75f), 45f, 5f);
            lamp.type = LightType.Spot; lamp.spotAngle = 55f; lamp.transform.localRotation = Quaternion.Euler(18f, 0f, 0f);
            Fx.Light(helm.transform, new Vector3(0, 1.1f, 4.4f), new Color(1f, 0.95f, 0.75f), 8f, 2f);
            // The helmet group is attached to the head part, offset from the head centre.
            Realm.OnPart(parts.Head, helm, parts.HeadCenter + new Vector3(0, 1.4f, -0.3f));

            // a swirl of green rads
            Vfx.Smoke(extras, new Vector3(0f, 1f, 0f), new Color(0.6f, 0.9f, 0.3f, 0.25f), 6f, new Vector2(1.5f, 3f), new Vector2(1.5f, 2.5f), 6f, 0.4f);
        }

        // ------------------------------------------------------ INTERACTABLES

        public override string PropContext(int slot, int state)
        {
            // Slot layout: 0 is the silo, 1 and 2 are the west and east Rad-Away dispensers, and
            // 3–5 are the three fragments.
            if (slot == 0) return "LAUNCH THE NUKE";
            if (slot == 1 || slot == 2) return $"Use Rad-Away (-{RadAwayAmount:0} rads)";
            return "Pick up the nuke code fragment";
        }
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            if (!net) return false;
            // The silo can be used only when its prop state is 1 and the realm step is StepArmed.
            // Both are set together when the third fragment is taken.
            if (slot == 0) return state == 1 && net.step == StepArmed;
            // Slot 1 reads the cooldown at F_RadAway and slot 2 reads F_RadAway + 1. A dispenser
            // is usable once its remaining time is 0.
            if (slot == 1 || slot == 2) return net.f[F_RadAway + slot - 1] <= 0f;
            // Fragments can be picked up only during StepHunt, so none can be taken while armed or
            // during a nuke.
            return net.step == StepHunt;
        }
        /// <summary>
        /// Interaction radius: 6 for the silo, 4.5 for the dispensers, 3.6 for fragments.
        /// </summary>
        public override float PropRadius(int slot) => slot == 0 ? 6f : slot <= 2 ? 4.5f : 3.6f;

        public override void BuildProp(Transform visual, int slot, int state)
        {
            // The silo's prop state drives its look: state 1 builds the armed variant.
            if (slot == 0) { BuildSilo(visual, state == 1); return; }
            if (slot <= 2) { BuildRadAway(visual); return; }
            // Slots 3, 4 and 5 become fragment indices 0, 1 and 2.
            BuildFragment(visual, slot - 3);
        }

        static void BuildSilo(Transform v, bool armed)
        {
            var concrete = Fx.Mat(new Color(0.40f, 0.42f, 0.38f), 0.5f);
            var warn = Fx.Mat(new Color(0.15f, 0.15f, 0.14f), 0.4f);
            Fx.Box(v, new Vector3(0f, 1.4f, 0f), new Vector3(5f, 2.8f, 2.6f), concrete, null, true);
            Fx.Box(v, new Vector3(0f, 3.4f, -0.4f), new Vector3(4.6f, 1.6f, 0.5f), warn, Quaternion.Euler(-20f, 0f, 0f), false);
            // The console screen is red when armed and green otherwise.
            Fx.Box(v, new Vector3(0f, 3.4f, -0.1f), new Vector3(4.0f, 1.2f, 0.2f), Fx.Mat(armed ? NukeRed : RadGreen, 0.8f, 2f), Quaternion.Euler(-20f, 0f, 0f), false);
            // big red button
            Fx.Cyl(v, new Vector3(0f, 2.8f, 1f), 0.6f, 0.6f, 0.4f, Fx.Mat(armed ? new Color(1f, 0.15f, 0.1f) : new Color(0.35f, 0.1f, 0.1f), 0.8f, armed ? 3f : 0f), 12).name = "Button";
            // launch pad with a warhead
            Fx.Cyl(v, new Vector3(-8f, 0f, 0), 4.5f, 4.5f, 0.6f, Fx.Mat(new Color(0.95f, 0.78f, 0.15f), 0.4f), 16, null, true);
            Fx.Disc(v, new Vector3(-8f, 0.62f, 0f), 3.6f, warn, 16);
            Fx.Egg(v, new Vector3(-8f, 1.2f, 0), new Vector3(1.6f, 2.4f, 1.6f), Fx.Mat(new Color(0.35f, 0.38f, 0.32f), 0.5f), null, 8, 12, 0f, 0);
            Fx.Text(v, new Vector3(-3f, 7.5f, 0f), armed ? "NUKE SILO - ARMED" : "NUKE SILO", armed ? NukeRed : Toxic, 1.2f, true);
            Fx.Light(v, new Vector3(0f, 4.5f, 1.5f), armed ? NukeRed : RadGreen, 14f, armed ? 4f : 1.5f).name = "SiloLight";
            // The light pillar appears only on the armed build, marking the silo as the next goal.
            if (armed) Vfx.LightPillar(v.position, 2f, 1.2f);
        }

        static void BuildRadAway(Transform v)
        {
            var paint = Fx.Mat(new Color(0.85f, 0.55f, 0.15f), 0.4f);
            var charcoal = Fx.Mat(new Color(0.2f, 0.2f, 0.2f), 0.4f);
            Fx.Box(v, new Vector3(0f, 2.4f, 0f), new Vector3(3.2f, 4.8f, 2.2f), paint, null, true);
            Fx.Box(v, new Vector3(0f, 3.0f, 1.15f), new Vector3(2.4f, 2.4f, 0.1f), Fx.Glow(new Color(0.8f, 0.95f, 1f, 0.4f)));
            for (int i = 0; i < 3; i++)
                Fx.Cyl(v, new Vector3(-0.7f + i * 0.7f, 2.2f, 0.7f), 0.25f, 0.25f, 0.9f, Fx.Mat(new Color(1f, 0.55f, 0.2f), 0.8f, 1.5f), 8, null, false);
            Fx.Box(v, new Vector3(0f, 0.9f, 1.15f), new Vector3(1.6f, 0.6f, 0.2f), charcoal);
            Fx.Ball(v, new Vector3(0f, 5.2f, 0f), 0.45f, Fx.Mat(Color.white, 0.8f, 1f), 6, 8).name = "Bulb";
            Fx.Light(v, new Vector3(0f, 5.4f, 0.8f), RadGreen, 10f, 2.5f).name = "Lamp";
            Fx.Text(v, new Vector3(0f, 6.6f, 0f), "RAD-AWAY", new Color(1f, 0.65f, 0.2f), 0.9f, true);
        }

        static void BuildFragment(Transform v, int k)
        {
            var card = new GameObject("Card").transform;
            card.SetParent(v, false); card.localPosition = new Vector3(0f, 2.4f, 0f);
            Fx.Panel(card, Vector3.zero, 1.6f, 1.0f, Fx.Mat(new Color(0.95f, 0.85f, 0.45f), 0.3f, 0.8f), null, 0.06f);
            // barcode of dashes
            for (int i = 0; i < 6; i++)
                Fx.Box(card, new Vector3(-0.6f + i * 0.24f, ((i * 7 + k) % 3 - 1) * 0.25f, 0.04f), new Vector3(0.1f, 0.18f, 0.02f), Fx.Mat(new Color(0.2f, 0.15f, 0.05f), 0.2f));
            card.gameObject.AddComponent<Spin>().speed = 90f;
            card.gameObject.AddComponent<Bob>().amplitude = 0.25f;
            Fx.Cyl(v, Vector3.zero, 0.5f, 0.2f, 14f, Fx.Glow(new Color(1f, 0.85f, 0.3f, 0.2f)), 10, null, false, false);
            Fx.Light(v, new Vector3(0f, 2.4f, 0f), new Color(1f, 0.85f, 0.35f), 9f, 2.5f);
            // Index 0, 1, 2 becomes the label CODE A, B or C.
            Fx.Text(v, new Vector3(0f, 4f, 0f), $"CODE {(char)('A' + k)}", new Color(1f, 0.85f, 0.35f), 0.8f);
        }

        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            if (!net) return;
            if (slot == 1 || slot == 2)
            {
                bool ready = net.f[F_RadAway + slot - 1] <= 0f;
                // The lamp is found under the prop's Visual child. It turns green when the
                // dispenser is ready and red while it is cooling down.
                var l = prop.Find("Visual/Lamp") ? prop.Find("Visual/Lamp").GetComponent<Light>() : null;
                if (l) l.color = ready ? RadGreen : NukeRed;
            }
            else if (slot == 0 && state == 1)
            {
                var l = prop.Find("Visual/SiloLight") ? prop.Find("Visual/SiloLight").GetComponent<Light>() : null;
                // The armed silo light blinks: bright (5) for the first 0.3 s of every 0.6 s, dim
                // (1) for the rest.
                if (l) l.intensity = Mathf.Repeat(Time.time, 0.6f) < 0.3f ? 5f : 1f;
            }
        }

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // Zero when this client has no body, so the bar shows empty.
            float r = me ? Rads(net, me) : 0f;
            // Local helper for dispenser k: READY when the remaining time is 0, otherwise the
            // seconds left, rounded up.
            string ra(int k) => net.f[F_RadAway + k] <= 0f ? "<color=#7CFF5A>READY</color>" : $"<color=#FF7050>{Mathf.CeilToInt(net.f[F_RadAway + k])}s</color>";
            // Warning thresholds match ServerUpdate's damage thresholds: above 500 rads the player
            // takes light hits, above 800 heavier ones.
            string scare = r > 800f ? "  ·  <color=#FF5040>CRITICAL!</color>" : r > 500f ? "  ·  <color=#FFB040>radiation sickness</color>" : "";
            // The fill is rads out of 1000, the same cap that AddRads and the tick clamp to.
            hud.Bar(0, $"Your Rads  {r:0}/1000{scare}", r / 1000f, r > 800f ? NukeRed : r > 500f ? new Color(1f, 0.65f, 0.2f) : RadGreen);

            var codes = "";
            // Each set bit in the mask reveals the matching code. For example, mask 0b101 shows
            // codes 0 and 2 and leaves the middle as ???.
            for (int i = 0; i < 3; i++)
                codes += (net.i[I_Mask] & (1 << i)) != 0 ? $"<color=#FFD966>{net.s[i]}</color> " : "<color=#808070>???</color> ";
            hud.Line($"Code fragments {net.i[I_Frags]}/3   {codes}  ·  Nukes launched: {net.i[I_Nukes]}");
            // During the nuke, the second bar drains from full at launch (10/10) to empty at
            // impact.
            if (net.step == StepNuke)
            {
                float time = net.f[F_NukeT];
                hud.Bar(1, $"NUKE INCOMING  {time:0.0}s", time / NukeTime, NukeRed);
                hud.Box($"<color=#FF5030><b>NUKE INCOMING!</b></color>  It lands wherever Cocoa is in <b>{Mathf.CeilToInt(time)}</b>s.\nGet at least <b>{NukeRadius:0} m</b> away from him!");
            }
            else if (net.step == StepArmed)
                hud.Box("<color=#FF5030><b>SILO ARMED.</b></color>  Interact with the Nuke Silo console to launch.");
            else if (net.i[I_Frags] == 0 && net.f[F_NextFrags] > 0f)
                hud.Bar(1, $"New code fragments in {Mathf.CeilToInt(net.f[F_NextFrags])}s", 1f - net.f[F_NextFrags] / NextCycle, Toxic);
            hud.Side($"<b>RAD-AWAY</b>\nWest: {ra(0)}\nEast: {ra(1)}");
        }

        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                // Radiation zones are tagged with RadTag, and ServerUpdate adds rads only inside
                // zones with that tag. The two numbers passed with the event are forwarded to the
                // zone unchanged.
                case EvZone: RealmZones.Add(pos, a, b, RadGreen, 0f, false, RadTag); break;
                // Event codes match the Ev constants the server sends through ctx.Event. Every
                // case here only plays effects and messages; no game state changes in this method.
                case EvFragsOut: GauntletHud.Say("Nuke code fragments detected!", Toxic, 2.2f); break;
                case EvFrag:
                    GauntletHud.Say($"Code fragment {b}/3", new Color(1f, 0.85f, 0.35f), 1.6f);
                    Vfx.Burst(pos + Vector3.up * 2f, new Color(1f, 0.85f, 0.35f), Color.white, 40, new Vector2(3f, 9f), new Vector2(0.3f, 0.8f), new Vector2(0.5f, 1.0f));
                    break;
                case EvArmed:
                    GauntletHud.Say("SILO ARMED - LAUNCH THE NUKE!", NukeRed, 2.6f);
                    Vfx.Flash(pos + Vector3.up * 4f, NukeRed, 40f, 6f, 1f);
                    break;
                case EvLaunch:
                    GauntletHud.Say("NUKE LAUNCHED!  RUN FROM COCOA!", NukeRed, 3f);
                    Vfx.Burst(pos + Vector3.up * 2f, Fire, new Color(0.7f, 0.7f, 0.7f), 120, new Vector2(10f, 30f), new Vector2(1f, 2.5f), new Vector2(1f, 2.0f));
                    Vfx.LightPillar(pos, 4f, 1.5f);
                    Util.PlaySound("Play_voidRaid_superLaser_start", CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
                    break;
                case EvNukeHit:
                    GauntletHud.Say("KABOOM.", new Color(1f, 0.85f, 0.4f), 2.5f);
                    CosmicFx.Shockwave(pos + Vector3.up * 2f, Fire, 66f, 1.6f);
                    Fx.Boom(pos + Vector3.up * 4f, 22f, Fire);
                    Vfx.Burst(pos + Vector3.up * 12f, new Color(1f, 0.9f, 0.5f), Fire, 260, new Vector2(10f, 45f), new Vector2(2f, 6f), new Vector2(1.2f, 2.8f));
                    Vfx.Flash(pos + Vector3.up * 15f, new Color(1f, 0.95f, 0.75f), 220f, 14f, 2f);
                    Vfx.LightPillar(pos, 10f, 2f);
                    Util.PlaySound("Play_vagrant_R_explode", CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
                    break;
                case EvRadAway:
                    Vfx.Burst(pos + Vector3.up * 1.5f, new Color(1f, 0.6f, 0.2f), Color.white, 40, new Vector2(3f, 8f), new Vector2(0.3f, 0.8f), new Vector2(0.5f, 1.0f));
                    // For EvRadAway, b carries the user's netId. Only the client whose local body
                    // has that id shows the "-600 rads" message; everyone sees the burst.
                    var me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                    if (me && (int)me.netId.Value == b) GauntletHud.Say($"Rad-Away: -{RadAwayAmount:0} rads", new Color(1f, 0.65f, 0.2f), 1.6f);
                    break;
            }
        }

        // ----------------------------------------------------------- SERVER

        public override void ServerStart(RealmContext ctx)
        {
            // Clears the per-run instance fields so nothing from earlier state leaks into this
            // start.
            radTick = 0; fragsOut = false;
            // First fragments arrive 10 s after start. The net timer is set to the same 10 so the
            // HUD bar agrees from the first frame.
            fragsAt = ctx.Time + 10f;
            radAwayReady[0] = radAwayReady[1] = 0f;

            // The silo spawns in the unarmed state (StepHunt, 0). Each dispenser is turned to face
            // Realm.Center.
            ctx.SpawnProp(0, SiloPos, StepHunt, 200f);
            for (int i = 0; i < 2; i++)
                ctx.SpawnProp(1 + i, RadAwayPos[i], StepHunt, Quaternion.LookRotation(Realm.Center - RadAwayPos[i]).eulerAngles.y);

            var net = ctx.Net;
            // Props are spawned even without a net, but all shared-state writes below need it.
            if (!net) return;
            net.step = StepHunt;
            net.f[F_NextFrags] = 10f;
            // Each player's values are reset to zero through SetP before the realm begins.
            foreach (var b in ctx.Players()) net.SetP(b, 0, 0, false);
            net.Dirty();
        }

        /// <summary>
        /// Public so RadGrenade's server impact can raise rads. The total is clamped to 0–1000, so
        /// adding 150 at 950 gives 1000, and subtracting 600 from 300 gives 0.
        /// </summary>
        public void AddRads(CharacterBody b, float amount)
        {
            var net = GauntletNet.Instance;
            // Does nothing unless this realm is the active one, so a stray grenade impact cannot
            // change rads elsewhere.
            if (!net || net.realm != Index || !b) return;
            net.SetP(b, Mathf.Clamp(net.PA(b) + amount, 0f, 1000f), net.PB(b), true);
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            var net = ctx.Net;
            if (!net) return;

            // RADS
            radTick -= dt;
            if (radTick <= 0f)
            {
                // The timer is reset to 0.5 rather than having 0.5 added, so a long frame delays
                // the next tick instead of causing catch-up ticks.
                radTick = 0.5f;
                foreach (var b in ctx.Players())
                {
                    float rads = net.PA(b);
                    bool inside = RealmZones.Inside(b.footPosition, RadTag, b.radius * 0.5f);
                    // Rates are per second and halved for the 0.5 s tick: +30 inside a zone, −2
                    // outside. From 0, a player inside passes 500 after 17 ticks (510 rads, 8.5
                    // s).
                    rads = Mathf.Clamp(rads + (inside ? RadPerSec : -RadDecay) * 0.5f, 0f, 1000f);
                    // The net is written only when the value really changed, so players resting at
                    // 0 cause no writes.
                    if (Mathf.Abs(rads - net.PA(b)) > 0.01f) net.SetP(b, rads, net.PB(b), false);
                    // Damage is applied every tick, twice a second: 1.25 above 800 rads, 0.5 above
                    // 500, and none at or below 500.
                    if (rads > 800f) ctx.HitPlayer(b, 1.25f);
                    else if (rads > 500f) ctx.HitPlayer(b, 0.5f);
                }

                // Converts the server deadlines into remaining seconds, floored at 0, for the HUD
                // and prop lamps.
                for (int i = 0; i < 2; i++) net.f[F_RadAway + i] = Mathf.Max(0f, radAwayReady[i] - ctx.Time);
                // The next-fragments timer is published only while hunting with nothing out, and
                // is 0 otherwise so the HUD hides its bar.
                net.f[F_NextFrags] = net.step == StepHunt && !fragsOut ? Mathf.Max(0f, fragsAt - ctx.Time) : 0f;
                net.Dirty();
            }

            // fragments
            if (net.step == StepHunt && !fragsOut && ctx.Time >= fragsAt)
                SpawnFragments(ctx);

            // NUKE COUNTDOWN
            if (net.step == StepNuke)
            {
                // Remaining time is floored at 0 so clients never see a negative countdown.
                float time = Mathf.Max(0f, nukeEnds - ctx.Time);
                // The target is re-read from the boss's foot on every update, so the nuke follows
                // the boss until impact and lands wherever he stands then.
                var foot = ctx.BossFoot;
                net.f[F_NukeT] = time; net.f[F_NukeX] = foot.x; net.f[F_NukeZ] = foot.z; net.Dirty();
                // NukeHits sets the step back to StepHunt, so this branch fires the impact only
                // once per launch.
                if (time <= 0f) NukeHits(ctx, foot);
            }
        }

        void SpawnFragments(RealmContext ctx)
        {
            var net = ctx.Net;
            // Set first so the spawn check in ServerUpdate stays false from now until the next
            // impact.
            fragsOut = true;
            net.i[I_Frags] = 0; net.i[I_Mask] = 0;

            var spots = new List<Vector3>();
            for (int i = 0; i < 3; i++)
            {
                // Each spot is drawn 25–95 from the centre. Up to 25 redraws try to keep it over
                // 20 from the boss, over 14 from the silo, and over NukeRadius from earlier
                // fragments. If every check fails, the final redraw is used unchecked.
                var at = ctx.RandomPoint(25f, 95f);
                for (int t = 0; t < 25; t++)
                {
                    bool ok = Vector3.Distance(at, ctx.BossFoot) > 20f && Vector3.Distance(at, SiloPos) > 14f;
                    foreach (var q in spots) ok &= Vector3.Distance(at, q) > NukeRadius;
                    if (ok) break;
                    at = ctx.RandomPoint(25f, 95f);
                }
                spots.Add(at);
                // Code format is a letter from the 22-letter set, a digit 0–9, then another
                // letter, for example K7P. It is stored at the fragment's index so the HUD and
                // pickup message can show it.
                net.s[S_Code + i] = $"{"ABCDEFHJKLMNPRSTUVWXYZ"[ctx.Rng.Next(22)]}{ctx.Rng.Next(10)}{"ABCDEFHJKLMNPRSTUVWXYZ"[ctx.Rng.Next(22)]}";
                // The zone centre is moved 3 in a random direction, so the fragment lies inside
                // the zone but off its centre.
                var zone = at + Quaternion.Euler(0, ctx.Rng.Next(360), 0) * Vector3.forward * 3f;
                // The zone's radius is 10 m; the last argument is passed straight to the zone.
                ctx.Event(EvZone, zone, 10f, 50);
                // Fragments take slots 3, 4 and 5, in the same order as their codes.
                ctx.SpawnProp(3 + i, at, StepHunt, 0f);
            }
            net.Dirty();
            ctx.Event(EvFragsOut, Realm.Center);
            ctx.Say($"<color=#C0E640>Nuke code fragments detected</color> <style=cIsUtility>in three radiation zones. Grab all three and launch from the silo.</style>");
        }

        void NukeHits(RealmContext ctx, Vector3 at)
        {
            var net = ctx.Net;
            // The hit event and a lasting 18-radius radiation zone are both placed at the impact
            // point, so the crater keeps raising rads afterwards.
            ctx.Event(EvNukeHit, at);
            ctx.Event(EvZone, at, 18f, 12);

            int near = 0;
            foreach (var b in ctx.Players())
            {
                // Distance is measured flat on the ground. Height is ignored, so jumping does not
                // escape the blast.
                Vector3 away = b.footPosition - at; away.y = 0;
                if (away.magnitude > NukeRadius) continue;
                near++;
                // Players in range take 60 and are thrown outward at 4000 with 2000 upward. A
                // player standing exactly at the centre is pushed along world forward instead of
                // an undefined direction.
                ctx.HitPlayer(b, 60f, (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 4000f + Vector3.up * 2000f);
            }

            // The boss takes 20% damage whether or not players were caught. The message adds a
            // count of players who were too close, using singular or plural wording.
            ctx.Damage(0.20f, $"<color=#FFB040><size=120%>NUKE HIT!</size></color> <style=cIsDamage>Scorchbark Cocoa takes 20%.</style>" + (near > 0 ? $" <style=cIsHealth>{near} player{(near == 1 ? " was" : "s were")} too close...</style>" : ""));
            ctx.Stun(5f, CocoaAnimator.Pose.Dazed);
            ctx.Expose(6f, 3f);

            // Undoes the slow-down applied at launch.
            ctx.SpeedMul = 1f;
            ctx.AttackRateMul = 1f;

            // Returns to hunting, increments the launch counter, clears the fragment count and
            // mask, and schedules the next set NextCycle (25 s) from now.
            net.step = StepHunt; net.i[I_Nukes]++; net.i[I_Frags] = 0; net.i[I_Mask] = 0;
            fragsOut = false; fragsAt = ctx.Time + NextCycle;
            net.Dirty();
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            var net = ctx.Net;
            if (!net) return;
            // Falls back to "Someone" when no body is given, for the chat messages.
            string name = who ? who.GetUserName() : "Someone";

            if (prop.slot == 1 || prop.slot == 2)
            {
                int k = prop.slot - 1;
                // Ignored while the dispenser is cooling down or when there is no body. The
                // deadline is set before AddRads, so a repeat call in the same frame is refused.
                if (ctx.Time < radAwayReady[k] || !who) return;
                radAwayReady[k] = ctx.Time + RadAwayCooldown;
                AddRads(who, -RadAwayAmount);
                // The cooldown is written to the net immediately, so the HUD and lamp turn red
                // without waiting for the next 0.5 s tick.
                net.f[F_RadAway + k] = RadAwayCooldown; net.Dirty();
                ctx.Event(EvRadAway, who.footPosition, 0f, (int)who.netId.Value);
                return;
            }

            if (prop.slot >= 3 && prop.slot <= 5)
            {
                // Fragments count only while hunting. This server check mirrors PropAvailable.
                if (net.step != StepHunt) return;
                int k = prop.slot - 3;
                // The prop is removed before counting, so the same fragment cannot be collected
                // twice.
                ctx.RemoveProp(prop.slot);
                net.i[I_Mask] |= 1 << k;
                net.i[I_Frags]++;
                // The event's b is the new count, which OnEvent shows as "Code fragment b/3".
                ctx.Event(EvFrag, prop.transform.position, 0f, net.i[I_Frags]);
                ctx.Say($"<color=#FFD966>{name} found code fragment {net.s[k]}</color> <style=cIsUtility>({net.i[I_Frags]}/3)</style>");
                // The third pickup arms the silo. Both the step and the silo prop state become
                // StepArmed, which together make PropAvailable allow the launch.
                if (net.i[I_Frags] >= 3)
                {
                    net.step = StepArmed;
                    ctx.SetPropState(0, StepArmed);
                    ctx.Event(EvArmed, SiloPos);
                    ctx.Say("<color=#FF5030><size=115%>SILO ARMED.</size></color> <style=cIsUtility>Interact with the Nuke Silo to launch - then get away from Cocoa!</style>");
                }
                net.Dirty();
                return;
            }

            // The silo launches only in StepArmed. Other steps fall through with no effect.
            if (prop.slot == 0 && net.step == StepArmed)
            {
                net.step = StepNuke;
                // The impact time is fixed here; ServerUpdate counts down to it and re-aims each
                // update.
                nukeEnds = ctx.Time + NukeTime;
                net.f[F_NukeT] = NukeTime;
                var foot = ctx.BossFoot;
                // The starting target is the boss's current foot, so clients have a valid marker
                // position before the next update.
                net.f[F_NukeX] = foot.x; net.f[F_NukeZ] = foot.z;
                // The silo goes back to the unarmed state, so it cannot be launched again during
                // the countdown.
                ctx.SetPropState(0, StepHunt);
                // During the countdown the boss moves at 55% speed, and its attack rate is divided
                // by 1.4 (≈0.71). NukeHits and ServerEnd both reset these multipliers to 1.
                ctx.SpeedMul = 0.55f; ctx.AttackRateMul = 1f / 1.4f;
                net.Dirty();
                ctx.Event(EvLaunch, SiloPos);
                ctx.Say($"<color=#FF5030><size=120%>{name} LAUNCHED THE NUKE!</size></color> <style=cIsHealth>It lands on Cocoa in {NukeTime:0} seconds - get {NukeRadius:0} m away from him!</style>");
            }
        }

        public override void ServerEnd(RealmContext ctx)
        {
            // Resets the boss multipliers so that leaving during a countdown does not keep the
            // boss slowed.
            ctx.SpeedMul = 1f; ctx.AttackRateMul = 1f;
        }

        // ---------------------------------------------------------- AUTO TEST
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            var net = ctx.Net;
            if (!net) return;

            // build up rads at first, then use the west Rad-Away
            if (t < 8f) AddRads(player, 450f);
            else
            {
                // spam Rad-Away once ready
                var rad = ctx.Prop(1);
                if (rad && net.f[F_RadAway + 0] <= 0f) OnInteract(ctx, rad, player);
            }

            if (net.step == StepHunt)
            {
                // Pulls the spawn time forward to now, so the next ServerUpdate spawns fragments,
                // then waits for them.
                if (!fragsOut) { fragsAt = Mathf.Min(fragsAt, ctx.Time); return; }
                // Picks up at most one fragment per call, the first one still present.
                for (int i = 0; i < 3; i++)
                {
                    var c = ctx.Prop(3 + i);
                    if (c) { OnInteract(ctx, c, player); return; }
                }
            }
            else if (net.step == StepArmed)
            {
                // Launches as soon as the silo is armed, taking the run through a full nuke cycle.
                var silo = ctx.Prop(0);
                if (silo) OnInteract(ctx, silo, player);
            }
        }

        // ---------------------------------------------------------- COCO ATTACKS
        public override int AttackCount => 4;
        public override int SignatureKind => 0;
        public override float AttackInterval => 3.3f;

        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            // Close range (under 16): 40% Flamer, 30% Power Fist, 15% V.A.T.S., 15% Rad Grenade.
            // Otherwise: 40% V.A.T.S., 35% grenade, 15% fist, 10% Flamer. The roll uses
            // UnityEngine.Random, not the context's generator.
            float r = UnityEngine.Random.value;
            if (dist < 16f) return r < 0.4f ? 3 : r < 0.7f ? 2 : r < 0.85f ? 0 : 1;
            return r < 0.4f ? 0 : r < 0.75f ? 1 : r < 0.9f ? 2 : 3;
        }

        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case 0: return new Vats();
                case 1: return new RadGrenade();
                case 2: return new PowerFist();
                // Kind 3 and any unknown kind both map to Flamer.
                default: return new Flamer();
            }
        }

        static void FloatText(Vector3 pos, string text, Color c, float height, float life)
        {
            // Unparented text that drifts with a bob and is destroyed after life seconds.
            var t = Fx.Text(null, pos, text, c, height);
            t.gameObject.AddComponent<Bob>().amplitude = 0.3f;
            UnityEngine.Object.Destroy(t.gameObject, life);
        }

        // ---------------------------------------------------------- V.A.T.S.
        // Marks each target with a hit chance; every shot hits or misses by
        // that chance.
        class Vats : AttackScript
        {
            /// <summary>
            /// Up to this time the boss turns toward its target; at this time it switches pose and
            /// plays the shot sound.
            /// </summary>
            const float ShootAt = 1.5f;

            public override float Duration => 3.4f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Hold, 1.5f, 0.5f);
                var salvo = Rng(0);
                // With no Points, a single target at A is used, so there is always at least one
                // reticle.
                var chosen = Points.Length > 0 ? Points : new[] { A };
                reticles = new GameObject[chosen.Length];
                lastShot = new float[chosen.Length];

                for (int t = 0; t < chosen.Length; t++)
                {
                    // hit chance for this target
                    float pct = Mathf.Round(Range(salvo, 0.45f, 0.95f) * 100f) / 100f;
                    var c = OnPlatform(Ground(chosen[t]), 3f);
                    reticles[t] = Keep(Fx.Marker(c, 4.2f, VatsGreen));
                    Keep(Fx.Text(null, c + Vector3.up * 5f, $"{pct * 100f:0}%", VatsGreen, 2.2f).gameObject);

                    for (int k = 0; k < 3; k++)
                    {
                        // Three shots per target at 1.7, 2.02 and 2.34 s, each delayed another
                        // 0.06 s per target index. For example, target 2's last shot fires at
                        // 2.46, well within the 3.4 s duration.
                        float at = 1.7f + k * 0.32f + t * 0.06f;
                        var p = OnPlatform(c + new Vector3(Range(salvo, -1.2f, 1.2f), 0, Range(salvo, -1.2f, 1.2f)), 3f);
                        // Each shot's outcome is rolled here, at the start. Only hits become
                        // Strikes that deal damage; misses exist only as MISS text in Fixed.
                        bool hit = salvo.NextDouble() < pct;
                        shots.Add(new Shot { At = at, Pos = p, Hit = hit, Target = t });
                        // Records each target's last shot time, so its reticle can be removed 0.05
                        // s after it.
                        lastShot[t] = Mathf.Max(lastShot[t], at);
                        if (hit) Strikes.Add(new Strike
                        {
                            At = at, Pos = p, Radius = 4f, Coef = 2.4f, Color = VatsGreen, Marker = false, Boom = false,
                            OnImpact = pos => { var l = Fx.Line(VatsGreen, 0.5f); CosmicFx.SetBeam(l, Head(), pos + Vector3.up, 0.5f, 0.1f); UnityEngine.Object.Destroy(l.gameObject, 0.12f); Fx.Boom(pos + Vector3.up, 4f, VatsGreen); }
                        });
                    }
                }

                Keep(Fx.Text(null, Head() + Vector3.up * 6f, "V.A.T.S.", VatsGreen, 2.4f).gameObject);
                Vfx.Flash(Head(), VatsGreen, 80f, 4f, 1.5f);
                if (Server) Gauntlet.Say("<color=#5AFF70>V.A.T.S. engaged.</color>");
            }

            public override void Fixed(float t)
            {
                // The boss is held in place on every fixed step for the whole attack.
                Stop();
                var p = Target;
                if (p && t < ShootAt) Face(p.corePosition, 200f);

                if (Passed(ShootAt)) { Pose(CocoaAnimator.Pose.Bark, 1.6f, 0.5f); Sound("Play_merc_sword_impact"); }

                foreach (var s in shots)
                {
                    // Shots are timed by Passed against their stored time. Hits are handled by the
                    // Strike's OnImpact, so this loop only barks and shows MISS text.
                    if (!Passed(s.At)) continue;
                    Anim?.Bark();
                    if (!s.Hit) FloatText(s.Pos + Vector3.up * 2.5f, "MISS", new Color(0.7f, 0.75f, 0.7f), 1.4f, 0.8f);
                }

                // A reticle is destroyed once its last shot time has passed. The null check skips
                // ones that are already gone.
                for (int i = 0; i < reticles.Length; i++)
                    if (Passed(lastShot[i] + 0.05f) && reticles[i]) UnityEngine.Object.Destroy(reticles[i]);
            }

            struct Shot { public float At; public Vector3 Pos; public bool Hit; public int Target; }
            readonly List<Shot> shots = new List<Shot>();
            GameObject[] reticles;
            float[] lastShot;
        }

        // ---------------------------------------------------------- RAD GRENADE
        class RadGrenade : AttackScript
        {
            /// <summary>
            /// Shared by the Strike damage radius and the server rad check, so the damage area and
            /// rad area match.
            /// </summary>
            const float Radius = 5f;
            public override float Duration => 3.0f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.8f, 0.5f);
                var flight = Rng(0);
                // At least one throw, aimed at A, even when there are no Points.
                int n = Mathf.Max(1, Points.Length);
                for (int t = 0; t < n; t++)
                {
                    var c = Points.Length > 0 ? Points[t] : A;
                    // Uses the target's velocity when one exists, so landings lead a moving
                    // player; otherwise it aims at the current spot.
                    var toss = Velocities.Length > t ? Velocities[t] : Vector3.zero;
                    for (int k = 0; k < 2; k++)
                    {
                        // Two grenades per target at 1.3 and 1.85 s, plus 0.08 s per target index.
                        // Each is shown 1 s early and spends 0.95 s in flight.
                        float at = 1.3f + k * 0.55f + t * 0.08f;
                        // The first grenade leads the target by 0.6 × velocity and the second by
                        // 1.0 ×, each with up to ±3 of random scatter before being snapped to the
                        // platform.
                        var p = OnPlatform(Ground(c + toss * (0.6f + 0.4f * k)) + new Vector3(Range(flight, -3f, 3f), 0, Range(flight, -3f, 3f)), 4f);
                        Strikes.Add(new Strike
                        {
                            At = at, Pos = p, Radius = Radius, Coef = 2f, Color = RadGreen, Shown = at - 1.0f, Visual = Grenade,
                            From = Mouth(), Travel = 0.95f, Arc = 9f, Spin = 500f,
                            OnImpact = pos => { RealmZones.Add(pos, 7f, 10f, RadGreen, 0f, false, RadTag); },
                            OnImpactServer = pos =>
                            {
                                // Rads go through the realm instance's AddRads. The cast returns
                                // early if the running realm is not this type.
                                var r = Realm as R23_Fallout;
                                if (r == null) return;
                                foreach (var b in Players())
                                {
                                    Vector3 away = b.footPosition - pos; away.y = 0;
                                    // Players within Radius plus their own body radius, measured
                                    // flat, get an instant 150 rads on top of any zone exposure.
                                    if (away.magnitude <= Radius + b.radius && CocoaCosmos.IsPlayer(b)) r.AddRads(b, 150f);
                                }
                            }
                        });
                    }
                }
            }

            /// <summary>
            /// Each grenade visual destroys itself after 8 s, whatever happens to the strike.
            /// </summary>
            static GameObject Grenade()
            {
                var root = new GameObject("RadGrenade");
                Fx.Cyl(root.transform, new Vector3(0f, -0.5f, 0f), 0.45f, 0.45f, 1f, Fx.Mat(new Color(0.35f, 0.4f, 0.2f), 0.4f), 8, null, false);
                Fx.Ball(root.transform, new Vector3(0f, 0.55f, 0f), 0.3f, Fx.Mat(RadGreen, 0.6f, 2.5f), 5, 7);
                Fx.Light(root.transform, Vector3.zero, RadGreen, 8f, 3f);
                Fx.NoShadows(root);
                UnityEngine.Object.Destroy(root, 8f);
                return root;
            }

            public override void Fixed(float t)
            {
                Stop();
                var p = Target;
                if (p) Face(p.corePosition, 220f);
                // The bark lands at 0.35 s, when the first grenade leaves (its 1.3 s impact minus
                // 0.95 s of travel).
                if (Passed(1.3f - 0.95f)) Anim?.Bark();
            }
        }

        // ---------------------------------------------------------- POWER FIST
        class PowerFist : AttackScript
        {
            /// <summary>
            /// Crouch until LeapAt, fly along an arc until LandAt, then land with a strike and
            /// shockwaves.
            /// </summary>
            const float LeapAt = 0.9f, LandAt = 1.55f;
            Vector3 land;
            GameObject fist;
            float nextPuff;

            public override float Duration => 2.9f;

            public override void Enter()
            {
                var to = Flat(A - B);
                // The landing point is toward A but no more than 32 from B, so distant targets get
                // a leap cut short.
                land = OnPlatform(B + Vector3.ClampMagnitude(to, 32f), 8f);
                Pose(CocoaAnimator.Pose.GrabCharge, LeapAt, 0.5f);
                // Landing strike of radius 9 and coef 4. Shown = 0 makes it visible from the start
                // of the attack.
                Strikes.Add(new Strike { At = LandAt, Pos = land, Radius = 9f, Coef = 4f, Color = Rust, Shown = 0 });
                // Two expanding rings: one at landing (1.55 s) and a second at 2.0 s, so players
                // must jump both.
                Waves.Add(new RingWave { At = LandAt, Center = land, Speed = 28f, MaxRadius = 55f, Height = 2.2f, Coef = 2.4f, Color = Fire });
                Waves.Add(new RingWave { At = 2f, Center = land, Speed = 28f, MaxRadius = 55f, Height = 2.2f, Coef = 2.4f, Color = Toxic });

                fist = Keep(new GameObject("PowerFist"));
                Fx.Box(fist.transform, Vector3.zero, new Vector3(3f, 2.6f, 3f), Fx.Mat(Steel, 0.6f));
                Fx.Box(fist.transform, new Vector3(0, 0, 1.8f), new Vector3(3.2f, 1f, 0.8f), Fx.Mat(Rust, 0.4f));
                for (int i = 0; i < 3; i++)
                    Fx.Cyl(fist.transform, new Vector3(-1 + i, 1.3f, 0), 0.3f, 0.3f, 1f, Fx.Mat(new Color(0.2f, 0.2f, 0.2f), 0.5f), 6);
                Fx.NoShadows(fist);
            }

            public override void Frame(float t)
            {
                if (fist)
                {
                    // The fist model is kept in front of and below the mouth on every frame.
                    fist.transform.position = Mouth() + Fwd * 1.5f + Vector3.down * 1.5f;
                    fist.transform.rotation = Quaternion.LookRotation(Fwd);
                }
                // Exhaust puffs every 0.05 s from the crouch until landing.
                if (t > 0.45f && t < LandAt && Time.time >= nextPuff)
                {
                    nextPuff = Time.time + 0.05f;
                    Vfx.Burst(Pos + Vector3.down * 2f - Fwd * 4f, Fire, new Color(0.6f, 0.6f, 0.6f), 3, new Vector2(2f, 5f), new Vector2(0.5f, 1.2f), new Vector2(0.3f, 0.6f));
                }
            }

            public override void Fixed(float t)
            {
                // Before the leap the boss stands still and turns toward the landing point at
                // 300°/s.
                if (t < LeapAt) { Stop(); Face(land, 300f); return; }
                if (t < LandAt)
                {
                    // e runs from 0 to 1 over the 0.65 s flight, and height is 64·e·(1−e), peaking
                    // at 16 when e = 0.5. At e = 0.25 the boss is 12 up. Gravity is off so it
                    // follows the arc exactly.
                    float e = (t - LeapAt) / (LandAt - LeapAt);
                    Gravity(false);
                    Teleport(Vector3.Lerp(B, land, e) + Vector3.up * (16f * 4f * e * (1f - e)));
                }
                else
                {
                    // Gravity comes back on after landing, and the impact sound and shockwave fire
                    // once, at LandAt.
                    Gravity(true); Stop();
                    if (Passed(LandAt)) { Sound("Play_vagrant_R_explode"); Pose(CocoaAnimator.Pose.Bark, 0.6f, 0.5f); CosmicFx.Shockwave(land + Vector3.up, Fire, 20f, 0.6f); }
                }
            }

            /// <summary>
            /// Gravity is turned back on when the attack exits, so ending mid-leap does not leave
            /// it off.
            /// </summary>
            public override void Exit() => Gravity(true);
        }

        // ---------------------------------------------------------- FLAMER
        // Sweeps a cone of fire across 110 degrees in 1.5 seconds, leaving
        // burning patches along the way.
        class Flamer : AttackScript
        {
            /// <summary>
            /// The sweep turns from −55° to +55° (110°) between 1.1 and 2.6 s, and reaches 32.
            /// </summary>
            const float SweepStart = 1.1f, SweepEnd = 2.6f, Reach = 32f, Half = 55f;
            /// <summary>
            /// Half-angle of the damage cone. The visual cone's end radius is 32 × tan(13°) ≈ 7.4,
            /// matching it.
            /// </summary>
            const float ConeHalf = 13f;

            Vector3 dir0;
            float sign;
            /// <summary>
            /// Stores the last hit time per player, so each one is hit at most once every 0.35 s.
            /// </summary>
            readonly Dictionary<CharacterBody, float> lastHit = new Dictionary<CharacterBody, float>();
            GameObject cone;
            float nextPuff;

            public override float Duration => 3.2f;

            Vector3 DirAt(float t)
            {
                // Direction is clamped at both ends: before the sweep it points at the start edge,
                // afterward at the end edge. At t = 1.85, e = 0.5 and the angle is 0, straight
                // along dir0.
                float e = Mathf.Clamp01((t - SweepStart) / (SweepEnd - SweepStart));
                return Quaternion.Euler(0f, sign * Mathf.Lerp(-Half, Half, e), 0f) * dir0;
            }

            public override void Enter()
            {
                dir0 = Flat(A - B);
                // If the target is within 1 flat unit, the boss's forward direction is used
                // instead. Only that reassignment is conditional; normalising always runs.
                if (dir0.sqrMagnitude < 1f) dir0 = Fwd; dir0 = dir0.normalized;
                // The seed's parity picks whether the sweep goes left-to-right or right-to-left.
                sign = (Seed & 1) == 0 ? 1f : -1f;
                Pose(CocoaAnimator.Pose.Cough, Duration, 0.35f);

                // scorch stripes mark the arc of the sweep
                for (int i = 0; i <= 8; i++)
                {
                    var d = Quaternion.Euler(0f, Mathf.Lerp(-Half, Half, i / 8f), 0f) * dir0;
                    Keep(Fx.Strip(B + d * 4f, B + d * Reach, 3.2f, new Color(Fire.r, Fire.g, Fire.b, 0.28f)));
                }
                // The cone is hidden until the sweep; Frame shows it and aims it.
                cone = Keep(Fx.Cyl(null, Vector3.zero, 0.6f, Reach * Mathf.Tan(ConeHalf * Mathf.Deg2Rad), Reach, Fx.Glow(new Color(1f, 0.55f, 0.15f, 0.3f)), 16, null, false, false));
                Fx.NoShadows(cone);
                cone.SetActive(false);
            }

            public override void Frame(float t)
            {
                // The visual stays on 0.1 s after SweepEnd, but damage in Fixed stops exactly at
                // SweepEnd.
                bool on = t >= SweepStart && t <= SweepEnd + 0.1f;
                if (cone)
                {
                    cone.SetActive(on);
                    if (on)
                    {
                        cone.transform.position = B + Vector3.up * 2.5f;
                        cone.transform.rotation = Quaternion.LookRotation(DirAt(t)) * Quaternion.Euler(90f, 0f, 0f);
                    }
                }
                if (on && Time.time >= nextPuff)
                {
                    nextPuff = Time.time + 0.07f;
                    var d = DirAt(t);
                    // Three flame bursts along the current direction, at about 9.1, 18.3 and 27.4
                    // (Reach × i / 3.5).
                    for (int i = 1; i <= 3; i++)
                        Vfx.Burst(B + Vector3.up * 2f + d * (Reach * i / 3.5f), Fire, new Color(1f, 0.9f, 0.4f), 6, new Vector2(2f, 6f), new Vector2(0.8f, 2.0f), new Vector2(0.3f, 0.6f));
                }
            }

            public override void Fixed(float t)
            {
                // stand still and turn with the sweep
                Stop();
                // The boss turns slowly (200°/s) while winding up, then fast (400°/s) to keep pace
                // with the sweep.
                Face(B + DirAt(t) * 10f, t < SweepStart ? 200f : 400f);

                if (Passed(SweepStart)) Sound("Play_voidRaid_superLaser_start");
                // Three burning patches 20 out along the sweep. They use tag 2301 rather than
                // RadTag, so they do not add rads.
                foreach (float at in new[] { 1.4f, 1.85f, 2.3f })
                    if (Passed(at)) RealmZones.Add(B + DirAt(at) * 20f, 5f, 6f, Fire, 3f, false, 2301);

                // Damage is dealt only on the server and only within the sweep window.
                if (!Server || t < SweepStart || t > SweepEnd) return;
                var d = DirAt(t);
                foreach (var c in Players())
                {
                    // Horizontal distance is measured from B to each player's core, and players
                    // more than 10 above or below are skipped.
                    Vector3 away = c.corePosition - B; float up = away.y; away.y = 0;
                    if (away.magnitude > Reach + c.radius || Mathf.Abs(up) > 10f) continue;
                    // The angle test is skipped within 1 unit, so a player right at the boss is
                    // always in the cone.
                    if (away.sqrMagnitude > 1f && Vector3.Angle(d, away) > ConeHalf) continue;
                    // With the 0.35 s gap, a player who stays in the flame for the whole 1.5 s
                    // sweep takes at most five hits.
                    if (lastHit.TryGetValue(c, out float last) && t - last < 0.35f) continue;
                    lastHit[c] = t;
                    // Knockback pushes directly away from the boss on the flat, at 600.
                    HitBody(c, 0.9f, away.normalized * 600f);
                }
            }
        }
    }
}
