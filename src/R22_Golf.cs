/*
 * Runs a golf minigame realm for the Cocoa boss fight. The server keeps the ball's position and
 * velocity in private fields and mirrors them into GauntletNet float slots through WriteBall.
 * Clients read those slots to place the ball prop, the hole and the HUD. A player's interaction
 * putts the ball along their aim, and ServerUpdate rolls it with friction, bounces it off the
 * border, windmill and boss, and sinks it. A sink damages the boss by stroke count and calls
 * NewHole. When the ball sits idle near him, Cocoa can carry it off until he is hurt enough or the
 * carry times out, and his MoveGoal and PickAttack choices change while that holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>Realm 2.2 - Golf With Your Dog. Interact with the ball to putt it; sink it for
    /// damage (scaled by strokes). Cocoa sometimes "steals" it and runs, dropped if you hit him.</summary>
    public class R22_Golf : Realm
    {
        /// <summary>
        /// BallR is both the ball's radius and the height its center sits above the ground, so
        /// NetBall, PropFollow and the rolling spin in UpdateProp all depend on it. HoleR is the
        /// radius within which a slow enough ball sinks.
        /// </summary>
        const float BallR = 2.2f, HoleR = 3.4f;
        /// <summary>
        /// Each second a moving ball loses Friction * speed + Drag. A fresh putt at 46 therefore
        /// starts losing 0.55 * 46 + 3.5 = 28.8 per second, and the loss shrinks as the ball slows.
        /// </summary>
        const float PuttSpeed = 46f, Friction = 0.55f, Drag = 3.5f;
        /// <summary>
        /// Slot indices into net.f, the replicated float array; only the X and Z of the ball, its
        /// velocity and the hole are sent.
        /// </summary>
        const int F_BallX = 0, F_BallZ = 1, F_VelX = 2, F_VelZ = 3, F_HoleX = 4, F_HoleZ = 5;
        /// <summary>
        /// Slot indices into net.i: the stroke count for the current hole, the holes sunk so far,
        /// and 1 while Cocoa carries the ball (0 otherwise).
        /// </summary>
        const int I_Strokes = 0, I_Holes = 1, I_Carried = 2;
        /// <summary>
        /// Event kinds sent through ctx.Event on the server and handled by OnEvent on each client.
        /// </summary>
        const int EvPutt = 1, EvSink = 2, EvBonk = 3, EvSteal = 4, EvDrop = 5, EvWater = 6;

        /// <summary>
        /// Shared colors: Turf for the lawn stripes, Sand for the bunker decals and the SandTrap
        /// attack, Brick for the border wall.
        /// </summary>
        static readonly Color Turf = new Color(0.33f, 0.72f, 0.30f);
        static readonly Color Sand = new Color(0.93f, 0.85f, 0.60f);
        static readonly Color Brick = new Color(0.7f, 0.33f, 0.25f);

        public override string Title => "Golf With Your Dog";
        public override string Inspiration => "Golf With Your Friends";
        public override string BossName => "Caddy Cocoa";
        public override string Intro => "Interact with the giant ball to putt it where you're looking. Sink it in the hole - fewer strokes hurt him more. If he steals the ball, hit him until he drops it!";
        public override Color Theme => new Color(0.45f, 0.9f, 0.40f);

        public override RealmPalette Palette => RealmPalette.Make(
            new Color(0.35f, 0.62f, 1f), new Color(0.85f, 0.93f, 1f),
            new Color(0.6f, 0.8f, 0.6f), new Color(1f, 1f, 0.97f), 1.1f,
            new Color(1f, 0.98f, 0.92f), null, new Color(0.33f, 0.72f, 0.30f));
        public override float SpeedBonus => 0.7f;

        // --- course ---
        static readonly Vector3 WindmillPos = new Vector3(-62f, 0f, 30f);

        /// <summary>
        /// Builds the static scenery once under root. UpdateSet later finds the windmill blades and
        /// the hole by their object names, so the names "Windmill", "Blades", "Hole" and "Flag"
        /// must not change.
        /// </summary>
        public override void BuildSet(Transform root, System.Random rng)
        {
            var brick = Fx.Mat(Brick, 0.15f, 0f);
            var white = Fx.Mat(Color.white, 0.4f, 0f);
            var bladeMat = Fx.Mat(new Color(0.55f, 0.38f, 0.25f), 0.15f, 0f);

            // big lawn with alternating stripes so the ground reads as a fairway
            for (int i = 0; i < 6; i++)
                Fx.FlatRing(root, Vector3.up * 0.06f, 110f - i * 18f, 9f,
                    Fx.Mat(i % 2 == 0 ? new Color(0.38f, 0.78f, 0.34f) : Turf, 0.15f, 0f), 48);
            // brick border
            for (int i = 0; i < 48; i++)
            {
                // There are 48 wall segments 7.5 degrees apart, which makes a full 360 degree ring
                // just inside radius R, each rotated by 90 - a.
                float a = i * 7.5f;
                // The wall sits at R - 2.5, while the ball physics clamps the ball at R - 5, so a
                // ball bounces before it visibly reaches the bricks.
                Vector3 p = Polar(a, R - 2.5f, 0f);
                Fx.Box(root, p + Vector3.up * 0.8f, new Vector3(16f, 1.6f, 1.2f), brick, Quaternion.Euler(0, 90 - a, 0));
            }

            // windmill - spinning blades; its base acts as a bumper for the ball
            var mill = new GameObject("Windmill").transform;
            mill.SetParent(root, false);
            mill.localPosition = WindmillPos;
            Fx.Cyl(mill, Vector3.zero, 6f, 4f, 16f, Fx.Mat(new Color(0.95f, 0.92f, 0.85f), 0.2f, 0f), 10, null, true);
            Fx.Cyl(mill, new Vector3(0f, 16f, 0f), 5f, 0.4f, 6f, Fx.Mat(new Color(0.75f, 0.25f, 0.2f), 0.2f, 0f), 10, null, false);
            var blades = new GameObject("Blades").transform;
            blades.SetParent(mill, false);
            blades.localPosition = new Vector3(4.8f, 14f, 0f);
            // This base yaw of 90 degrees is repeated in UpdateSet, which rebuilds the full
            // rotation each frame instead of adding to it.
            blades.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // Four blade arms 90 degrees apart; each wooden holder is placed and rotated by the
            // same angle, and the white sail is a child of the holder.
            for (int i = 0; i < 4; i++)
            {
                var holder = Fx.Box(blades, Quaternion.Euler(0f, 0f, i * 90f) * new Vector3(0f, 6f, 0f),
                    new Vector3(2.4f, 11f, 0.3f), bladeMat, Quaternion.Euler(0f, 0f, i * 90f), false).transform;
                Fx.Box(holder, Vector3.zero, new Vector3(2.2f, 9f, 0.1f), white, null, false);
            }
            Fx.Ball(blades, Vector3.zero, 1f, Fx.Mat(new Color(0.3f, 0.2f, 0.15f), 0.3f, 0f));

            // sand traps
            foreach (var sp in new[] { (new Vector3(40, 0, -45), 11f), (new Vector3(70, 0, 40), 9f),
                (new Vector3(-30, 0, -75), 8f) })
                Fx.Egg(root, sp.Item1 + Vector3.up * 0.02f, new Vector3(sp.Item2, 0.12f, sp.Item2 * 0.75f),
                    Fx.Mat(Sand, 0.05f, 0f), Quaternion.Euler(0f, (float)rng.NextDouble() * 180f, 0f));
            // water pond
            Fx.Egg(root, new Vector3(20f, 0.04f, 70f), new Vector3(14f, 0.1f, 9f),
                Fx.Mat(new Color(0.25f, 0.55f, 0.85f), 0.9f, 0.2f), null);

            // ramps to hop across
            for (int k = 0; k < 3; k++)
            {
                // The three ramps sit at 150, 220 and 290 degrees on a radius of 58, face the
                // center and are tilted 11 degrees.
                Vector3 p = Polar(150f + k * 70f, 58f, 0f);
                Fx.Box(root, p + Vector3.up * 1.1f, new Vector3(9f, 0.6f, 12f),
                    Fx.Mat(new Color(0.85f, 0.25f, 0.3f), 0.3f, 0f),
                    Quaternion.LookRotation(Center - p) * Quaternion.Euler(-11f, 0f, 0f));
            }
            // a hoop to guide the shot
            Fx.Hoop(root, new Vector3(55f, 9f, -5f), 8.5f, 0.7f,
                Fx.Mat(new Color(0.3f, 0.5f, 1f), 0.4f, 0.8f), Quaternion.Euler(0f, 90f, 0f), 40);

            // the hole + flag (position set in update)
            var hole = new GameObject("Hole").transform;
            hole.SetParent(root, false);
            Fx.Disc(hole, Vector3.up * 0.09f, HoleR, Fx.Mat(new Color(0.03f, 0.04f, 0.03f), 0.1f, 0f), 32);
            Fx.FlatRing(hole, Vector3.up * 0.1f, HoleR + 0.5f, 0.5f, white, 32);
            Fx.Cyl(hole, Vector3.zero, 0.18f, 0.18f, 14f, white, 8, null, false);
            Fx.Box(hole, new Vector3(2.3f, 12.5f, 0f), new Vector3(4.4f, 2.6f, 0.1f),
                Fx.Mat(new Color(1f, 0.2f, 0.2f), 0.3f, 0.6f), null, false).name = "Flag";
            Fx.Light(hole, new Vector3(0f, 3f, 0f), new Color(1f, 0.95f, 0.6f), 16f, 2.5f);
            hole.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs every frame with the realm time t. The blades spin at 40 degrees per second about
        /// their own axis after the fixed 90 degree yaw.
        /// </summary>
        public override void UpdateSet(Transform root, float t)
        {
            var blades = root.Find("Windmill/Blades");
            if (blades)
                blades.localRotation = Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(0f, 0f, t * 40f);

            var hole = root.Find("Hole");
            var net = GauntletNet.Instance;
            // The hole stays hidden until the net reports this realm as active, so a stale or
            // missing net never shows it at a wrong place.
            if (hole && net && net.realm == Index)
            {
                hole.gameObject.SetActive(true);
                hole.position = new Vector3(net.f[F_HoleX], CocoaArena.Center.y, net.f[F_HoleZ]);
                var flag = hole.Find("Flag");
                // The flag sways up to 15 degrees of yaw and 4 degrees of roll on two sine waves
                // with different speeds.
                if (flag) flag.localRotation = Quaternion.Euler(0f, Mathf.Sin(t * 2f) * 15f, Mathf.Sin(t * 5f) * 4f);
            }
        }

        /// <summary>
        /// The fixed seed 22 gives the same twelve clouds every time the decor is built.
        /// </summary>
        public override void BuildSkyDecor(Transform decor, float R)
        {
            var rng = new System.Random(22);
            var cloud = Fx.Glow(new Color(1f, 1f, 1f, 0.8f));
            for (int i = 0; i < 12; i++)
            {
                // A pitch of -6 to -31 degrees tilts the forward vector upward, so each cloud sits
                // above the horizon at 0.7 R from the decor origin.
                Vector3 dir = Quaternion.Euler(-(float)rng.NextDouble() * 25f - 6f,
                    (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
                var pt = new GameObject("Cloud").transform;
                pt.SetParent(decor, false);
                pt.localPosition = dir * R * 0.7f;
                // Each cloud is four puffs spaced 0.02 R apart with small random height and size
                // changes.
                for (int j = 0; j < 4; j++)
                    Fx.Ball(pt, new Vector3(j * R * 0.02f, (float)rng.NextDouble() * R * 0.01f, 0),
                        R * (0.018f + (float)rng.NextDouble() * 0.012f), cloud, 6, 10);
            }
        }

        /// <summary>
        /// Eye and mouth materials are kept as they are, dark parts become a near-black brown, and
        /// every other material is blended 40% toward cream.
        /// </summary>
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            if (info.Eye || info.Mouth) return m;
            if (info.Dark) return Fx.Mat(new Color(0.12f, 0.1f, 0.08f), 0.5f, 0f);
            return Fx.Mat(Color.Lerp(info.Color, new Color(1f, 0.97f, 0.9f), 0.4f), 0.25f, 0f);
        }

        /// <summary>
        /// Adds a green visor on the head and a white tee on the chest through OnPart, which takes
        /// each object, its part, its offset and its rotation.
        /// </summary>
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // Golf visor
            var visor = new GameObject("Visor");
            Fx.Cyl(visor.transform, Vector3.zero, 3.4f, 3.4f, 0.9f, Fx.Mat(new Color(0.2f, 0.65f, 0.3f), 0.4f, 0f), 20, null, false, false);
            Fx.Egg(visor.transform, new Vector3(0f, 0.1f, 3.4f - 0.2f), new Vector3(2.8f, 0.15f, 2.2f), Fx.Mat(new Color(0.15f, 0.55f, 0.25f), 0.4f, 0f), null);
            OnPart(parts.Head, visor, parts.HeadCenter + new Vector3(0f, 1.8f, 0f), Quaternion.Euler(-8f, 0f, 0f));

            // small white tee on the chest
            var tee = Fx.Cyl(null, Vector3.zero, 3.1f, 3.3f, 1.2f, Fx.Mat(Color.white, 0.3f, 0f), 18, null, false, false);
            OnPart(parts.Torso, tee, parts.BodyCenter + new Vector3(0f, 0.8f, 4.6f), Quaternion.Euler(70f, 0f, 0f));
        }

        // --- ball ---
        Vector3 ballPos, ballVel;
        /// <summary>
        /// idleSince is the last time the ball was putted, stopped, reset or dropped; the steal
        /// logic and MoveGoal wait for 4 seconds past it.
        /// </summary>
        float idleSince;
        float nextFetch;            // when Cocoa may steal the ball next
        /// <summary>
        /// The drop test in ServerUpdate compares against this value, so damage dealt before the
        /// steal does not count.
        /// </summary>
        float carryHealth;          // Cocoa's health when he stole it (damage while carrying drops it)
        /// <summary>
        /// Time at which Cocoa drops the ball unprompted; it is set to 14 seconds after each steal.
        /// </summary>
        float carryUntil;
        /// <summary>
        /// Per-player time before which that player's interactions are ignored; it is set to 1.2
        /// seconds after each accepted putt.
        /// </summary>
        readonly Dictionary<CharacterBody, float> puttCooldown = new Dictionary<CharacterBody, float>();

        /// <summary>
        /// The ball center on clients comes from the net slots, raised by BallR so it rests on the
        /// ground.
        /// </summary>
        Vector3 NetBall(GauntletNet net) => new Vector3(net.f[F_BallX], CocoaArena.Center.y + BallR, net.f[F_BallZ]);

        public override string PropContext(int slot, int state) => "Putt (aim with your camera)";
        /// <summary>
        /// Putting is offered only while Cocoa is not carrying the ball; OnInteract repeats that
        /// check on the server.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
            => net && net.i[I_Carried] == 0;
        public override float PropRadius(int slot) => 5.4f;

        /// <summary>
        /// Gives the client-side position of the ball prop. It returns false when this realm is not
        /// active so the prop is not moved.
        /// </summary>
        public override bool PropFollow(int slot, int state, GauntletNet net, out Vector3 pos)
        {
            pos = default;
            if (!net || net.realm != Index) return false;
            // The target leads the networked position by 0.05 seconds of velocity, which hides
            // some of the delay between net updates.
            Vector3 target = NetBall(net) + new Vector3(net.f[F_VelX], 0f, net.f[F_VelZ]) * 0.05f;
            if (net.i[I_Carried] == 1)
            {
                var phase = CocoaPhaseController.Active;
                // While carried, the ball is shown 6.5 ahead of the active boss and 1.2 up,
                // whatever the net slots say.
                if (phase) target = phase.transform.position + phase.transform.forward * 6.5f + Vector3.up * 1.2f;
            }
            // If the ball hasn't been shown for a moment, snap to it rather than
            // having it glide across the map.
            if (Time.time - shownAt > 0.5f) shownBall = target;
            // The blend factor 1 - exp(-14 dt) keeps smoothing independent of frame rate: at 60
            // fps it is about 0.21, so roughly a fifth of the gap closes each frame.
            shownBall = Vector3.Lerp(shownBall, target, 1f - Mathf.Exp(-14f * Time.deltaTime));
            shownAt = Time.time;
            // BuildProp puts the ball mesh BallR above the prop origin, so the origin is lowered
            // by the same amount.
            pos = shownBall + Vector3.down * BallR;
            return true;
        }

        // Smoothed display position of the ball and when it was last updated.
        static Vector3 shownBall;
        static float shownAt = -10f;

        public override void BuildProp(Transform visual, int slot, int state)
        {
            // The ball sits BallR above the prop origin, which PropFollow offsets for.
            Fx.Ball(visual, new Vector3(0f, BallR, 0f), BallR,
                Fx.Tex("GolfBall", Fx.Pixels(Color.white, new Color(0.82f, 0.84f, 0.86f), 16, 3), Color.white, 0.6f), 14, 20).name = "Ball";
            Fx.Light(visual, new Vector3(0f, BallR, 0f), Color.white, 9f, 1.2f);
        }

        /// <summary>
        /// Spins the ball to look like it rolls: the axis is up crossed with the velocity, and the
        /// angle is the speed over BallR in radians per second. At 46 that gives 46 / 2.2 ≈ 20.9
        /// rad/s, about 1200 degrees per second.
        /// </summary>
        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            var ball = prop.Find("Visual/Ball");
            if (!ball || !net) return;
            Vector3 vel = new Vector3(net.f[F_VelX], 0f, net.f[F_VelZ]);
            // Below a squared speed of 0.05 the ball is left still, which also avoids normalizing
            // a near-zero vector.
            if (vel.sqrMagnitude > 0.05f)
                ball.Rotate(Vector3.Cross(Vector3.up, vel.normalized), vel.magnitude / BallR * Mathf.Rad2Deg * Time.deltaTime, Space.World);
        }

        /// <summary>
        /// The hole number shown is the count of sunk holes plus one. The bar fills as 1 - distance
        /// / 200, clamped, so 50 m reads 0.75 and 200 m or more reads empty.
        /// </summary>
        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            int strokes = net.i[I_Strokes];
            string h = strokes == 0 ? "on the tee" : strokes + " stroke" + (strokes == 1 ? "" : "s");
            hud.Line("Hole " + (net.i[I_Holes] + 1) + "  ·  " + h + "  ·  Par 3");
            float dist = Vector2.Distance(new Vector2(net.f[F_BallX], net.f[F_BallZ]),
                new Vector2(net.f[F_HoleX], net.f[F_HoleZ]));
            hud.Bar(0, "Ball to hole: " + dist.ToString("0") + " m", 1f - Mathf.Clamp01(dist / 200f), Theme);
            if (net.i[I_Carried] == 1)
                hud.Box("<color=#FFD24D><b>FETCH!</b></color> Cocoa stole the ball! Hit him until he drops it.");
        }

        /// <summary>
        /// Runs client-side effects for server events. For a sink, b is the stroke count capped at
        /// 4 by Sink.
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                case EvPutt:
                    Vfx.Burst(pos, Color.white, Theme, 20, new Vector2(4f, 10f), new Vector2(.3f, .8f), new Vector2(.3f, .6f));
                    RoR2.Util.PlaySound("Play_merc_sword_impact", CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
                    break;
                case EvSink:
                    string[] names = { "", "HOLE IN ONE!", "BIRDIE!", "PAR!", "BOGEY..." };
                    // Clamping b to 1..4 means slot 0 is never chosen; a stroke count of 1 or less
                    // gets the gold color.
                    GauntletHud.Say(names[Mathf.Clamp(b, 1, 4)], b <= 1 ? new Color(1f, .85f, .2f) : Theme, 3f);
                    for (int i = 0; i < 5; i++)
                        Vfx.Burst(pos + Vector3.up * (2f + i * 3f), new Color(1f, .85f, .3f), Theme, 40, new Vector2(6f, 20f), new Vector2(.5f, 1.4f), new Vector2(.8f, 1.6f));
                    Vfx.Flash(pos + Vector3.up * 4f, new Color(1f, .9f, .5f), 70f, 9f, 1f);
                    break;
                case EvBonk:
                    GauntletHud.Say("BONK!", Color.white, 1.5f);
                    Fx.Boom(pos, 6f, Color.white);
                    break;
                case EvSteal:
                    GauntletHud.Say("FETCH!", new Color(1f, .82f, .3f), 2f);
                    break;
                case EvDrop:
                    Fx.Boom(pos, 4f, Theme);
                    break;
                case EvWater:
                    GauntletHud.Say("Out of bounds! +1 stroke", new Color(.6f, .8f, 1f), 2f);
                    break;
            }
        }

        // --- server ---
        public override void ServerStart(RealmContext ctx)
        {
            // Clears cooldowns, spawns the single ball prop in slot 0 at the center, sets up the
            // first hole and holds off any steal for 25 seconds.
            puttCooldown.Clear();
            ctx.SpawnProp(0, Center, 0, 0f);
            NewHole(ctx, first: true);
            nextFetch = ctx.Time + 25f;
        }

        /// <summary>
        /// Picks a tee and a hole and resets the ball, the strokes and the carried flag; the count
        /// of holes sunk is kept. For later holes the tee is redrawn up to 29 more times while it
        /// is near the windmill, then falls back to the first tee point.
        /// </summary>
        void NewHole(RealmContext ctx, bool first)
        {
            var net = ctx.Net;
            Vector3 start = first ? Polar(270f, 55f, 0f) : ctx.RandomPoint(25f, 70f);
            for (int i = 0; !first && NearMill(start) && ++i < 30;) start = ctx.RandomPoint(25f, 70f);
            if (NearMill(start)) start = Polar(270f, 55f, 0f);
            int guard = 0;
            Vector3 hole;
            // The hole is drawn up to 40 times until it is at least 70 from the tee and clear of
            // the windmill. If every draw fails only on distance the last hole stays, even if it
            // is closer than 70.
            do { hole = ctx.RandomPoint(30f, R - 18f); guard++; }
            while (((hole - start).magnitude < 70f
                || NearMill(hole)) && guard < 40);
            if (NearMill(hole)) hole = Polar(90f, 80f, 0f);
            ballPos = start; ballVel = Vector3.zero; idleSince = ctx.Time;
            // The hole coordinates go into the net slots here; WriteBall below marks the net dirty
            // so they are sent as well.
            net.f[F_HoleX] = hole.x; net.f[F_HoleZ] = hole.z;
            net.i[I_Strokes] = 0; net.i[I_Carried] = 0;
            WriteBall(net);
        }

        /// <summary>
        /// A flat distance test using a 13 radius, wider than the 8.2 bumper, so a tee or hole
        /// never sits inside or right against the windmill.
        /// </summary>
        static bool NearMill(Vector3 p)
        {
            Vector3 d = p - WindmillPos; d.y = 0f;
            return d.magnitude < 13f;
        }

        /// <summary>
        /// Only the X and Z of the position and velocity are sent; clients rebuild the height from
        /// Center and BallR.
        /// </summary>
        void WriteBall(GauntletNet net)
        {
            net.f[F_BallX] = ballPos.x; net.f[F_BallZ] = ballPos.z;
            net.f[F_VelX] = ballVel.x; net.f[F_VelZ] = ballVel.z;
            net.Dirty();
        }

        /// <summary>
        /// Replaces any current velocity with a full-speed shot along the flattened direction.
        /// Aiming nearly straight up or down leaves under 0.1 of horizontal length and the putt is
        /// skipped, though OnInteract has already started the cooldown.
        /// </summary>
        void Putt(RealmContext ctx, Vector3 dir, CharacterBody who)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < .01f) return;
            ballVel = dir.normalized * PuttSpeed;
            ctx.Net.i[I_Strokes]++;
            idleSince = ctx.Time;
            ctx.Event(EvPutt, ballPos + Vector3.up, 0f, 0);
            WriteBall(ctx.Net);
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            // Only the ball prop in slot 0 can be putted, and only while Cocoa does not carry it.
            if (prop.slot != 0 || !who || ctx.Net.i[I_Carried] != 0) return;
            if (puttCooldown.TryGetValue(who, out float cd) && ctx.Time < cd) return;
            // The cooldown is stored before putting, so a skipped putt still blocks that player
            // for 1.2 seconds.
            puttCooldown[who] = ctx.Time + 1.2f;
            var bank = who.inputBank;
            Putt(ctx, bank ? bank.aimDirection : who.transform.forward, who);
        }

        /// <summary>
        /// Server simulation for one step. While Cocoa carries the ball it only follows him and
        /// checks the drop rule; otherwise it rolls the ball, sinks it if it can, and may start a
        /// steal.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            var net = ctx.Net;
            if (!net) return;

            // Cocoa carrying the ball
            if (net.i[I_Carried] == 1)
            {
                // The carried ball follows 6.5 in front of the boss's feet, falling back to world
                // forward when there is no boss.
                ballPos = ctx.BossFoot + (ctx.Boss ? ctx.Boss.transform.forward : Vector3.forward) * 6.5f;
                ballPos.y = Center.y;
                // Cocoa drops the ball once his health has fallen 3.5% of his full combined health
                // since the steal; with 10000 total that takes 350 damage. Without a health
                // component, only the timeout can drop it.
                bool hurt = ctx.BossHealth && (carryHealth - ctx.BossHealth.health) >= ctx.BossHealth.fullCombinedHealth * 0.035f;
                if (hurt || ctx.Time >= carryUntil)
                {
                    net.i[I_Carried] = 0;
                    // The drop point is passed through OnPlatform, so the ball is not left where
                    // Cocoa was standing off the course.
                    ballPos = RealmContext.OnPlatform(ballPos, 8f);
                    ballVel = Vector3.zero;
                    net.i[I_Strokes]++;   // dropping it costs you ground (+1 stroke)
                    ctx.Event(EvDrop, ballPos + Vector3.up * 2f, 0f, 0);
                    ctx.Say(hurt
                        ? "<color=#7CE070>Cocoa yelps and drops the ball!</color> <style=cIsUtility>(+1 stroke)</style>"
                        : "<color=#7CE070>Cocoa got bored and dropped the ball.</color> <style=cIsUtility>(+1 stroke)</style>");
                    if (hurt) ctx.Stun(2f, CocoaAnimator.Pose.Dazed);
                    // After a drop no new steal can start for 30 seconds.
                    nextFetch = ctx.Time + 30f;
                    idleSince = ctx.Time;
                }
                WriteBall(net);
                return;
            }

            // physics
            float speed = ballVel.magnitude;
            if (speed > 0.01f)
            {
                // Position moves with the old velocity first, then speed drops. At dt 0.02 a fresh
                // putt goes from 46 to 46 - 28.8 * 0.02 ≈ 45.42.
                ballPos += ballVel * dt;
                float decel = Friction * speed + Drag;
                speed = Mathf.Max(0f, speed - decel * dt);
                ballVel = ballVel.normalized * speed;

                // bounce off the border
                Vector3 fromC = ballPos - Center; fromC.y = 0f;
                // Past R - 5 the ball is put back on that circle and reflected off the inward
                // normal at 70% speed.
                if (fromC.magnitude > R - 5f)
                {
                    var nrm = fromC.normalized;
                    ballPos = Center + nrm * (R - 5f);
                    ballVel = Vector3.Reflect(ballVel, -nrm) * 0.7f;
                }
                // windmill bumper
                Vector3 d = ballPos - WindmillPos; d.y = 0f;
                // The windmill base works as a round bumper of radius 8.2: the ball is pushed out
                // to its edge and reflected at 70% speed.
                if (d.magnitude < 8.2f)
                {
                    ballPos = WindmillPos + d.normalized * 8.2f;
                    ballVel = Vector3.Reflect(ballVel, d.normalized) * 0.7f;
                }
                // bonk Cocoa's head
                if (ctx.Boss && speed > 14f)
                {
                    var to = ctx.BossFoot - ballPos; to.y = 0f;
                    if (to.magnitude < 7.2f)
                    {
                        ctx.Event(EvBonk, ctx.Boss.corePosition, 0f, 0);
                        // A bonk costs Cocoa 4%, stuns him for 1.8 seconds, halves the ball's
                        // speed on the reflection and pushes it to 7.4 from his feet so it cannot
                        // hit twice in a row.
                        ctx.Damage(.04f, "<color=#FFFFFF>BONK!</color> <style=cIsDamage>The ball smacks Cocoa right in the head.</style>");
                        ctx.Stun(1.8f, CocoaAnimator.Pose.Dazed);
                        ballVel = Vector3.Reflect(ballVel, to.normalized) * .5f;
                        ballPos = ctx.BossFoot - to.normalized * (7.2f + 0.2f);
                    }
                }

                // hole
                Vector3 holePos = new Vector3(net.f[F_HoleX], Center.y, net.f[F_HoleZ]);
                Vector3 hd = ballPos - holePos; hd.y = 0f;
                // A ball sinks only below a speed of 34. A fresh putt at 46 needs about half a
                // second (roughly 19 m) to slow that far, so it rolls over a hole closer than
                // that.
                if (hd.magnitude < HoleR && speed < 34f)
                {
                    Sink(ctx);
                    // Sink has already rewritten the ball state through NewHole, so the rest of
                    // this step is skipped.
                    return;
                }

                // idleSince is stamped on the step the ball stops. On later steps speed stays at
                // or under 0.01, this block is skipped, and the stamp holds.
                if (speed <= .01f) idleSince = ctx.Time;
                WriteBall(net);
            }

            // Cocoa steals the ball
            if (ctx.Time >= nextFetch && speed <= .01f && ctx.Time - idleSince > 4f && ctx.BossFree)
            {
                Vector3 d = ballPos - ctx.BossFoot; d.y = 0f;
                if (d.magnitude < 10f)
                {
                    net.i[I_Carried] = 1;
                    // The health at the moment of the steal is the baseline for the drop rule
                    // above.
                    carryHealth = ctx.BossHealth ? ctx.BossHealth.health : 0f;
                    carryUntil = ctx.Time + 14f;
                    ctx.Event(EvSteal, ballPos, 0f, 0);
                    ctx.Say("<color=#FFD24D><size=115%>FETCH!</size></color> <style=cIsHealth>Cocoa grabs the ball and runs!</style> <style=cIsUtility>Hurt him to make him drop it.</style>");
                    WriteBall(net);
                }
            }
        }

        /// <summary>
        /// Damage is set by strokes, with a minimum of one: 1 gives 22%, 2 gives 16%, 3 gives 12%,
        /// and 4 or more gives 8%. Five strokes, for example, deal 8% and use the "Bogey" label.
        /// </summary>
        void Sink(RealmContext ctx)
        {
            var net = ctx.Net;
            int strokes = Mathf.Max(1, net.i[I_Strokes]);
            float dmg = strokes <= 1 ? .22f : strokes == 2 ? .16f : strokes == 3 ? .12f : .08f;
            // The hole position and strokes are read before NewHole overwrites those slots.
            Vector3 holePos = new Vector3(net.f[F_HoleX], Center.y, net.f[F_HoleZ]);
            ctx.Event(EvSink, holePos, 0f, Mathf.Min(strokes, 4));
            string[] names = { "", "HOLE IN ONE", "Birdie", "Par", "Bogey" };
            ctx.Say($"<color=#7CE070><size=115%>{names[Mathf.Min(strokes, 4)]}!</size></color> <style=cIsDamage>Sunk in {strokes} - Cocoa takes {dmg * 100:0}%.</style>");
            net.i[I_Holes]++;
            ctx.Damage(dmg);
            ctx.Stun(3f, CocoaAnimator.Pose.Sit);
            ctx.Expose(5f, 2.5f);
            NewHole(ctx, first: false);
            // At least 12 seconds pass after a sink before a steal, without shortening a longer
            // wait already set.
            nextFetch = Mathf.Max(nextFetch, ctx.Time + 12f);
        }

        // Cocoa walks to the ball when he wants it, and runs from players while carrying it.
        public override Vector3? MoveGoal(RealmContext ctx, CharacterBody target)
        {
            var net = ctx.Net; if (!net) return null;
            if (net.i[I_Carried] == 1)
            {
                var near = ctx.NearestPlayer(ctx.BossFoot);
                Vector3 away = near ? ctx.BossFoot - near.footPosition : ctx.BossFoot - Center;
                // If Cocoa stands almost on the player, the direction falls back to world forward
                // so the normalize below has a real vector.
                away.y = 0f; if (away.sqrMagnitude < 1f) away = Vector3.forward;
                return RealmContext.OnPlatform(ctx.BossFoot + away.normalized * 30f, 14f);
            }
            // This mirrors the timing of the steal test in ServerUpdate, so Cocoa walks into steal
            // range before the steal can fire.
            if (ctx.Time >= nextFetch && ctx.Time - idleSince > 4f && ballVel.sqrMagnitude < .01f)
                return ballPos;
            return null;
        }

        /// <summary>
        /// Returns -1 instead of an attack index while Cocoa carries the ball or is due to fetch
        /// it. Within 16 the odds are 50% for kind 3, 25% for kind 0 and 25% for kind 2; farther
        /// out they are 40% for kind 0, 35% for kind 1 and 25% for kind 2.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            if (ctx.Net.i[I_Carried] == 1) return -1;
            if (ctx.Time >= nextFetch && ctx.Time - idleSince > 4f) return -1;
            float r = UnityEngine.Random.value;
            if (dist < 16f) return r < .5f ? 3 : r < .75f ? 0 : 2;
            return r < .4f ? 0 : r < .75f ? 1 : 2;
        }

        public override void ServerEnd(RealmContext ctx) { puttCooldown.Clear(); }

        /// <summary>
        /// Plays the realm automatically. It forces a drop by making any health look like a large
        /// loss, putts toward the hole whenever the ball is nearly still, and after 12 seconds with
        /// no hole sunk puts a slow ball 1 from the hole so the next update sinks it.
        /// </summary>
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            if (ctx.Net.i[I_Carried] == 1) { carryHealth = float.MaxValue; return; }
            Vector3 hole = new Vector3(ctx.Net.f[F_HoleX], Center.y, ctx.Net.f[F_HoleZ]);
            if (ballVel.sqrMagnitude < 1f) Putt(ctx, hole - ballPos, player);
            if (t > 12f && ctx.Net.i[I_Holes] == 0)
            {
                // simulate a sink for the first hole
                ballPos = hole + Vector3.right * 1f;
                ballVel = Vector3.left * 2f;
            }
        }

        // --- attacks ---
        public override int AttackCount => 4;
        /// <summary>
        /// Kind 1 maps to ForeRain in MakeAttack.
        /// </summary>
        public override int SignatureKind => 1;
        public override float AttackInterval => 3.4f;
        /// <summary>
        /// Kinds 0 to 2 each have their own script; 3 and any other value give PutterSweep.
        /// </summary>
        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case 0: return new DriverShot();
                case 1: return new ForeRain();
                case 2: return new SandTrap();
                default: return new PutterSweep();
            }
        }

        // Golf ball projectile visual, cleaned up after ten seconds.
        static GameObject GolfBall(float r)
        {
            // The texture is built the same way as the prop ball so projectiles match it, and each
            // copy destroys itself after 10 seconds.
            var b = Fx.Ball(null, Vector3.zero, r, Fx.Tex("GolfBall",
                Fx.Pixels(Color.white, new Color(.82f, .84f, .86f), 16, 3), Color.white, 0.6f), 10, 14);
            Fx.NoShadows(b);
            UnityEngine.Object.Destroy(b, 10f);
            return b;
        }

        // --- attack scripts ---
        class DriverShot : AttackScript
        {
            /// <summary>
            /// Fires Points.Length * 2 shots, with a minimum of 3, cycling through the points. Each
            /// shot leads its point by its velocity over 0.9 + 0.2 i seconds, with ±3 jitter, and
            /// lands at 1.6 + 0.25 i. With two points there are four shots, landing at 1.6, 1.85,
            /// 2.1 and 2.35 seconds.
            /// </summary>
            public override float Duration => 3.0f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.GrabCharge, 1f, .5f);
                var rng = Rng(0);
                int lines = Mathf.Max(3, Points.Length * 2);
                for (int i = 0; i < lines; i++)
                {
                    int k = i % Mathf.Max(1, Points.Length);
                    // With no points every shot falls back to A plus jitter.
                    Vector3 target = Points.Length > 0 ? Points[k] + Velocities[k] * (0.9f + 0.2f * i) : A;
                    target += new Vector3(Range(rng, -3f, 3f), 0f, Range(rng, -3f, 3f));
                    float at = 1.6f + i * .25f;
                    Strikes.Add(new Strike
                    {
                        At = at, Pos = OnPlatform(Ground(target), 3f), Radius = 5f, Coef = 3f,
                        Color = Color.white, Shown = 0.8f,
                        Visual = () => GolfBall(1.3f), From = Head(), Travel = 1f, Arc = 22f,
                        Spin = 600f
                    });
                }
            }
            public override void Fixed(float t)
            {
                Stop(); Face(A, 300f);
                // The bark and its sound play once, when the script passes the 1 second mark.
                if (Passed(1f)) { Pose(CocoaAnimator.Pose.Bark, .6f, .5f); Bark(.9f, 1.1f, false); Sound("Play_merc_sword_impact"); }
            }
        }

        class ForeRain : AttackScript
        {
            /// <summary>
            /// Drops five balls from a height of 55 within ±9 of each point, landing between 1.4
            /// and 3.2 seconds. With no points, eight balls fall around A instead, landing every
            /// 0.2 seconds from 1.4.
            /// </summary>
            public override float Duration => 3.8f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.2f, .5f);
                if (Server) Gauntlet.Say("<color=#FFFFFF><size=120%>FORE!</size></color>");
                var rng = Rng(0);
                int n = 0;
                foreach (var p in Points)
                    for (int i = 0; i < 5; i++)
                    {
                        var pt = OnPlatform(Ground(p) + new Vector3(Range(rng, -9f, 9f), 0f, Range(rng, -9f, 9f)), 3f);
                        Strikes.Add(new Strike
                        {
                            At = 1.4f + Range(rng, 0f, 1.8f), Pos = pt, Radius = 3.6f, Coef = 2.2f,
                            Color = new Color(1f, 1f, .9f), Shown = 0.5f, Visual = () => GolfBall(1.1f), FallHeight = 55f,
                            Travel = 0.9f
                        });
                        n++;
                    }
                if (n == 0)
                    for (int i = 0; i < 8; i++)
                        Strikes.Add(new Strike
                        {
                            At = 1.4f + i * .2f,
                            Pos = OnPlatform(Ground(A) + new Vector3(Range(rng, -10f, 10f), 0f, Range(rng, -10f, 10f)), 6f),
                            Radius = 3.6f, Coef = 2.2f, Visual = () => GolfBall(1.1f)
                        });
            }
            public override void Fixed(float t) { Stop(); if (Passed(.3f)) Bark(1f, 1.3f, true); }
        }

        class SandTrap : AttackScript
        {
            /// <summary>
            /// Each point gets one radius-7 strike at 1.1 seconds with no boom; its impact
            /// registers a zone in RealmZones at the landing spot.
            /// </summary>
            public override float Duration => 2.2f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Cough, 1.2f, .8f);
                foreach (var p in Points)
                    Strikes.Add(new Strike
                    {
                        At = 1.1f, Pos = OnPlatform(Ground(p), 6f), Radius = 7f, Coef = 1.4f,
                        Color = Sand, Shown = .2f, Boom = false,
                        OnImpact = pos =>
                        {
                            RealmZones.Add(pos, 7f, 10f, Sand, 1.5f, true, 22, () =>
                            {
                                var z = new GameObject("Bunker");
                                // The factory passed to RealmZones.Add builds the bunker decal and
                                // plays the sand burst.
                                Fx.Egg(z.transform, Vector3.up * .04f, new Vector3(7f, .25f, 7f), Fx.Mat(Sand, .05f, 0), null, 6, 16, .12f, 5);
                                Vfx.Burst(pos + Vector3.up, Sand, new Color(1f, .95f, .8f), 60, new Vector2(4f, 12f), new Vector2(.6f, 1.6f), new Vector2(.6f, 1.2f));
                                return z;
                            });
                        }
                    });
            }
            public override void Fixed(float t) { Stop(); Face(A, 200f); }
        }

        class PutterSweep : AttackScript
        {
            /// <summary>
            /// Wrapped in Keep on creation; Frame checks it before moving it.
            /// </summary>
            GameObject putter;
            public override float Duration => 2.4f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Spin, Duration, .5f);
                putter = Keep(new GameObject("Putter"));
                Fx.Cyl(putter.transform, Vector3.zero, .35f, .35f, 16f, Fx.Mat(new Color(.75f, .75f, .8f), .8f, 0), 8, Quaternion.Euler(0, 0, -90), false);
                Fx.Box(putter.transform, new Vector3(16f, -.6f, 0f), new Vector3(1.4f, 1.6f, 3.4f), Fx.Mat(new Color(.3f, .3f, .35f), .9f, 0), null, false);
                // Two ring waves start from B at 0.7 and 1.4 seconds; at a speed of 26 each one
                // reaches its 22 radius in about 0.85 seconds.
                Waves.Add(new RingWave { At = .7f, Center = B, Speed = 26f, MaxRadius = 22f, Height = 1.8f, Coef = 3f, Color = Color.white });
                Waves.Add(new RingWave { At = 1.4f, Center = B, Speed = 26f, MaxRadius = 22f, Height = 1.8f, Coef = 3f, Color = Color.white });
            }
            public override void Frame(float t)
            {
                // The club hangs 3 below the boss's position and turns 720 degrees per second from
                // the script's start.
                if (putter) { putter.transform.position = Pos + Vector3.down * 3f; putter.transform.rotation = Quaternion.Euler(0f, t * 720f, 0f); }
                // The body spin stops after 1.8 seconds, before the 2.4 second duration ends.
                if (Anim) Anim.spinSpeed = t < 1.8f ? 720f : 0f;
            }
            public override void Fixed(float t) { Stop(); }
            /// <summary>
            /// Resetting spinSpeed here keeps Cocoa from spinning on if the script ends before
            /// Frame sets it to zero.
            /// </summary>
            public override void Exit() { if (Anim) Anim.spinSpeed = 0f; }
        }
    }
}
