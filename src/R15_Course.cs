/*
 * Builds and runs an obstacle-course realm on a ring: fourteen platforms climb along an arc to a
 * raised finish platform, with rotating sweeper bars, inflatable walls, launch pads and a boss
 * with four attacks. On clients, BuildSet builds the scenery once, UpdateSet spins the sweeper
 * bars from a smoothed copy of the server's course clock, LocalPlayerFixed applies launch pads and
 * salsa slipping to the local body, and UpdateHud and OnEvent show state and effects. The server
 * publishes that clock in net float slot F_Clock and tests players against the sweepers with the
 * same SweepAngle formula the visuals use. It also counts down the FINISH button's rearm and turns
 * prop presses into boss damage. Prop slot 0 is the button (state 1 means armed) and slot 1 is the
 * halfway bell (state 0 means unrung), and pressing the button also resets the bell for the next
 * lap. Static fields cache scene transforms and clock smoothing, and they are reset whenever
 * UpdateSet sees a new root.
 */
using System;
using System.Collections.Generic;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CocoaBoss
{
    /// <summary>
    /// 15. Nachos Crash Course - Doritos Crash Course. A course: the map is a ring
    /// of platforms you can run around, you climb and jump platform to platform
    /// past wall segments, and giant sweeping bars to jump. The FINISH button on
    /// the highest platform is the payoff: a big sound-and-screen moment for the group.
    /// </summary>
    public class R15_Course : Realm
    {
        /// <summary>
        /// Platform indices run 0..13, and index 14 (Platforms itself) is used only to orient the
        /// finish platform and its button through PlatRot.
        /// </summary>
        const int Platforms = 14;
        /// <summary>
        /// Platform 7 sits at angle 262 - 7*11.5 = 181.5 degrees with its top at 0.8 + 7*0.95 =
        /// 7.45, roughly the middle of the climb.
        /// </summary>
        const int BellPlatform = 7;
        const float CourseR = 80f, PlatLen = 12f, PlatWidth = 9f, PlatThick = 1.2f;
        /// <summary>
        /// The finish top at 14.5 is 1.35 above platform 13's top (0.8 + 13*0.95 = 13.15), so the
        /// last step is a short hop up.
        /// </summary>
        const float FinishTop = 14.5f, FinishSize = 20f;
        /// <summary>
        /// Written straight into vertical velocity, replacing whatever vertical speed the body had.
        /// </summary>
        const float PadLaunch = 32f;
        /// <summary>
        /// Seconds the FINISH button stays disarmed after each press, counted down on the server in
        /// ServerUpdate.
        /// </summary>
        const float ButtonRest = 25f;
        /// <summary>
        /// SweepHalf is half the bar length (bars are 13 long), and SweepY is the bar's height
        /// above its platform top, used by both the model and the server hit test.
        /// </summary>
        const float SweepHalf = 6.5f, SweepY = 1.2f;
        const int Pads = 3;

        // net state indices
        const int F_ButtonLeft = 0;   // seconds until the FINISH button rearms
        const int F_Clock = 1;        // shared course clock so sweepers are deterministic
        /// <summary>
        /// Indices into net.i: the completed-run counter and a 0/1 flag for whether the bell has
        /// been rung this lap.
        /// </summary>
        const int I_Runs = 0, I_Bells = 1;

        // events
        const int EvFinish = 1, EvBell = 2, EvButtonReady = 3, EvSweep = 4;

        // zone tags
        const int SalsaTag = 1501, CheeseTag = 1502;

        public override string Title => "Nachos Crash Course";
        public override string Inspiration => "Doritos Crash Course";
        public override string BossName => "Cool Ranch Cocoa";
        public override string Intro => "Climb the obstacle course from the START pad to the finish platform and press the big red FINISH button for a huge hit. Ring the halfway bell on the way. Jump the sweeper bars!";
        public override Color Theme => Nacho;
        public override RealmPalette Palette => RealmPalette.Make(
            new Color(0.2f, 0.6f, 1f), new Color(0.75f, 0.95f, 1f), new Color(0.5f, 0.8f, 0.75f),
            new Color(1.05f, 1.02f, 0.98f), 1.15f, new Color(1f, 0.97f, 0.9f), null,
            new Color(0.35f, 0.72f, 0.55f));
        public override float SpeedBonus => 0.5f;

        static readonly Color Nacho = new Color(1f, 0.55f, 0.1f);
        static readonly Color Teal = new Color(0.1f, 0.78f, 0.75f);
        static readonly Color Cheese = new Color(1f, 0.72f, 0.12f);
        static readonly Color Salsa = new Color(0.85f, 0.12f, 0.08f);
        static readonly Color Chip = new Color(0.95f, 0.62f, 0.2f);

        /// <summary>
        /// Each sweeper k sits on platform SweeperPlats[k] and turns at SweeperSpeed[k]. Both
        /// arrays and sweepBars must stay the same length, because the loops index them with the
        /// same k.
        /// </summary>
        static readonly int[] SweeperPlats = { 4, 8, 11 };
        static readonly float[] SweeperSpeed = { 110f, -130f, 150f };   // deg/sec, mixed directions
        static readonly int[] WallPlats = { 2, 9 };
        /// <summary>
        /// Filled in UpdateSet by finding "Sweeper{k}/Bar" under the set root, so the GameObject
        /// names in BuildSet must match.
        /// </summary>
        static readonly Transform[] sweepBars = new Transform[3];
        /// <summary>
        /// Pad glow columns, pulsed in UpdateSet and re-found by the name "Pad{k}/Glow" whenever
        /// the root changes.
        /// </summary>
        static readonly Transform[] padGlows = new Transform[Pads];
        /// <summary>
        /// The last F_Clock value seen. Starting at -1 lets the first real snapshot count as new.
        /// </summary>
        static float lastClock = -1f;
        /// <summary>
        /// The root that the cached transforms belong to. A different root means the set was
        /// rebuilt and every cache must be refreshed.
        /// </summary>
        static Transform cachedRoot;
        /// <summary>
        /// The smoothed difference between the server clock and local time, added to local time in
        /// Clock.
        /// </summary>
        static float clockOffset;
        /// <summary>
        /// A Time.time stamp before which no launch pad fires. It is a single value rather than per
        /// body, because only the local player is handled.
        /// </summary>
        static float padCooldown;
        /// <summary>
        /// False until the first snapshot after a rebuild, so that snapshot sets the offset
        /// directly instead of easing toward it.
        /// </summary>
        static bool clockInit;

        // Last velocity per body, for the slippery salsa.
        static readonly Dictionary<CharacterBody, Vector3> slipVel = new Dictionary<CharacterBody, Vector3>();

        // ---------- geometry ----------

        static float PlatAngle(int i) => 262f - i * 11.5f;
        /// <summary>
        /// Platform angles go from 262 degrees at index 0 down 11.5 per step to 112.5 at index 13.
        /// The radius wobbles within ±4 of 80, so the path snakes in and out; for example, i = 0
        /// gives exactly 80.
        /// </summary>
        static float PlatRadius(int i) => CourseR + Mathf.Sin(i * 1.3f) * 4f;
        /// <summary>
        /// Tops rise 0.95 per platform, from 0.8 up to 13.15 for platform 13.
        /// </summary>
        static float PlatTopY(int i) => 0.8f + i * 0.95f;
        /// <summary>
        /// This top-centre point is the anchor for platforms, sweeper pivots, wall placement, the
        /// bell and the HUD progress test.
        /// </summary>
        static Vector3 PlatTop(int i) => Polar(PlatAngle(i), PlatRadius(i), PlatTopY(i));
        static Quaternion PlatRot(int i)
        {
            // long axis tangent to the ring
            float a = PlatAngle(i) * Mathf.Deg2Rad;
            // The forward vector (sin a, 0, -cos a) is perpendicular to the radial direction (cos
            // a, 0, sin a), so the platform's long local Z axis runs along the ring.
            return Quaternion.LookRotation(new Vector3(Mathf.Sin(a), 0f, -Mathf.Cos(a)));
        }
        /// <summary>
        /// Placed at 97 degrees, a little past platform 13 at 112.5, continuing the same downward
        /// angle direction as the platforms.
        /// </summary>
        static Vector3 FinishPos => Polar(97f, CourseR, FinishTop);
        /// <summary>
        /// The start pad is at 276 degrees, 14 degrees before platform 0 at 262, on the ground.
        /// </summary>
        static Vector3 StartPos => Polar(276f, CourseR, 0f);
        static Vector3 PadPos(int k)
        {
            // Pads sit beside platforms 3, 6 and 10, 11 units inside their radius at ground level.
            // k must be 0..Pads-1.
            int[] plats = { 3, 6, 10 };
            return Polar(PlatAngle(plats[k]), PlatRadius(plats[k]) - 11f, 0f);
        }

        /// <summary>
        /// The angle is in degrees, and each bar is phase-shifted 60 degrees by its index. For
        /// example, k = 1 at clock 2 gives -130*2 + 60 = -200. Client visuals and the server hit
        /// test both call this with the shared clock, so what players see matches what hits them.
        /// </summary>
        static float SweepAngle(int k, float clock) => SweeperSpeed[k] * clock + k * 60f;

        public override void BuildSet(Transform root, System.Random rng)
        {
            // These materials are shared by every platform. Platforms alternate between surface
            // and side by parity of their index.
            Material surface = Fx.Mat(Nacho, 0.35f);
            Material side = Fx.Mat(Teal, 0.4f);
            Material tape = Fx.Mat(Color.white, 0.5f);
            Material metal = Fx.Mat(new Color(0.85f, 0.85f, 0.9f), 0.3f);

            // START pad
            Fx.Disc(root, StartPos + Vector3.up * 0.1f, 7f, Fx.Mat(Nacho, 0.4f, 0.6f));
            Fx.FlatRing(root, StartPos + Vector3.up * 0.12f, 7.5f, 0.6f, tape);
            Fx.Text(root, StartPos + Vector3.up * 6f, "<b>START</b>", Nacho, 2.2f);
            // The start hoop is oriented like platform 0 so it faces along the course.
            Fx.NoShadows(Fx.Hoop(root, StartPos, 8f, 0.6f, Fx.Mat(Teal, 0.4f, 0.8f), PlatRot(0)));

            // platforms
            for (int i = 0; i < Platforms; i++)
            {
                // Each platform is a pivot at its top centre, rotated along the ring, so children
                // are laid out in platform-local space.
                Transform p = new GameObject("Plat" + i).transform;
                p.SetParent(root, false);
                p.localPosition = PlatTop(i);
                p.localRotation = PlatRot(i);
                // The slab is centred half its thickness below the pivot, which puts its top face
                // exactly at PlatTop.
                Fx.Box(p, new Vector3(0f, -PlatThick * 0.5f, 0f), new Vector3(PlatWidth, PlatThick, PlatLen), i % 2 == 0 ? surface : side, null, true);
                // long-axis edge stripes
                Fx.Box(p, new Vector3(0f, 0.02f, PlatLen * 0.475f), new Vector3(PlatWidth, 0.1f, 0.6f), tape, null, false);
                Fx.Box(p, new Vector3(0f, 0.02f, -PlatLen * 0.475f), new Vector3(PlatWidth, 0.1f, 0.6f), tape, null, false);
                // support column
                float drop = PlatTopY(i) - PlatThick;
                if (drop > 0.3f) Fx.Cyl(p, new Vector3(0f, -PlatTopY(i), 0f), 0.9f, 0.7f, drop, metal, 8);
                // platform number
                Fx.Text(p, new Vector3(PlatWidth * 0.5f + 0.1f, -PlatThick * 0.5f, 0f), (i + 1).ToString(), Color.white, 0.9f);
            }

            // FINISH platform
            Transform fin = new GameObject("Finish").transform;
            fin.SetParent(root, false);
            fin.localPosition = FinishPos;
            fin.localRotation = PlatRot(Platforms);     // long axis along the ring
            // A 20 × 1.5 × 20 slab centred 0.75 down, so its top lies at FinishTop.
            Fx.Box(fin, new Vector3(0f, -FinishSize * 0.0375f, 0f), new Vector3(FinishSize, FinishSize * 0.075f, FinishSize), surface, null, true);
            Material checker = Fx.Tex("CourseFinish", Fx.Checker(Color.white, new Color(0.08f, 0.08f, 0.08f), 8, 64), Color.white, 0.3f);
            Fx.Box(fin, new Vector3(0f, 0.02f, 0f), new Vector3(FinishSize - 1f, 0.06f, FinishSize - 1f), checker, null, false);
            // platform legs down to the ground
            for (int s = -1; s <= 1; s += 2)
            {
                // The two calls per s place legs at (-7,-7), (-7,7), (7,7) and (7,-7), four in
                // all, each reaching from the ground up to 1.5 below the top.
                Fx.Cyl(fin, new Vector3(s * FinishSize * 0.35f, -FinishTop, s * FinishSize * 0.35f), 1.4f, 1.2f, FinishTop - 1.5f, metal, 10);
                Fx.Cyl(fin, new Vector3(s * FinishSize * 0.35f, -FinishTop, -s * FinishSize * 0.35f), 1.4f, 1.2f, FinishTop - 1.5f, metal, 10);
            }
            // finish arch with sign
            Fx.Hoop(fin, new Vector3(0f, 0f, -FinishSize * 0.3f), 8f, 0.9f, Fx.Mat(Nacho, 0.4f, 1.2f));
            // The sign board sits on the arch, 6 units back along local -Z. The text after it is
            // offset 0.25 further so it shows on the sign's face.
            Fx.Box(fin, new Vector3(0f, 8.6f, -FinishSize * 0.3f), new Vector3(10f, 2.2f, 0.4f), Fx.Mat(Salsa, 0.3f, 0.5f), null, false);
            Fx.Text(fin, new Vector3(0f, 8.6f, -FinishSize * 0.3f - 0.25f), "<b>FINISH</b>", Color.white, 1.6f, false);
            Fx.Light(fin, new Vector3(0f, FinishSize * 0.3f, 0f), Nacho, FinishSize * 1.5f, 2.5f);

            // Sweeping bars
            Material barM = Fx.Mat(new Color(0.9f, 0.15f, 0.12f), 0.4f, 0.4f);
            Material footM = Fx.Mat(new Color(0.2f, 0.2f, 0.25f), 0.6f, 0f);
            // The pivot stays still and only the child "Bar" is rotated in UpdateSet. Both names
            // are looked up by path, so they must not change.
            for (int k = 0; k < SweeperPlats.Length; k++)
            {
                Transform piv = new GameObject("Sweeper" + k).transform;
                piv.SetParent(root, false);
                piv.localPosition = PlatTop(SweeperPlats[k]);
                Fx.Cyl(piv, Vector3.zero, 0.8f, 0.6f, SweepY + 0.8f, footM, 10, null, false);
                Transform bar = new GameObject("Bar").transform;
                bar.SetParent(piv, false);
                bar.localPosition = Vector3.up * SweepY;
                Fx.Box(bar, Vector3.zero, new Vector3(SweepHalf * 2f, 0.8f, 0.8f), barM, null, false);
                for (int e = -1; e <= 1; e += 2)
                    Fx.Egg(bar, new Vector3(e * SweepHalf, 0f, 0f), new Vector3(0.7f, 0.7f, 0.7f), Fx.Mat(Color.white, 0.5f), null, 6, 8);
                // White bands at ±2.4 and ±4.8 along the bar; t = 0 is skipped so the centre stays
                // red.
                for (int t = -2; t <= 2; t++)
                    if (t != 0) Fx.Box(bar, new Vector3(t * 2.4f, 0f, 0f), new Vector3(0.6f, 0.84f, 0.84f), Fx.Mat(Color.white, 0.5f), null, false);
            }

            // Inflatable in-your-way walls
            Material wallA = Fx.Mat(Teal, 0.55f), wallB = Fx.Mat(Nacho, 0.55f);
            // Walls span platforms 2 and 9 at platform width. Even platforms use teal with nacho
            // trim and odd ones the reverse, so the two walls look different.
            foreach (int p in WallPlats)
                InflatableWall(root, PlatTop(p), PlatRot(p), PlatWidth, p % 2 == 0 ? wallA : wallB, p % 2 == 0 ? wallB : wallA);
            InflatableWall(root, new Vector3(-18f, 0f, -30f), Quaternion.Euler(0f, 30f, 0f), PlatLen, wallA, wallB);
            InflatableWall(root, new Vector3(30f, 0f, 22f), Quaternion.Euler(0f, -50f, 0f), PlatLen, wallB, wallA);

            // Jump pads beside the course.
            for (int k = 0; k < Pads; k++)
            {
                // The names "Pad{k}" and "Glow" are what UpdateSet searches for after a rebuild.
                Transform padT = new GameObject("Pad" + k).transform;
                padT.SetParent(root, false);
                padT.localPosition = PadPos(k);
                Fx.Cyl(padT, Vector3.zero, 2.6f, 2.4f, 0.35f, Fx.Mat(new Color(0.25f, 0.25f, 0.3f), 0.6f), 20, null, false);
                Fx.Disc(padT, Vector3.up * 0.37f, 2.1f, Fx.Mat(new Color(1f, 0.95f, 0.3f), 0.5f, 2.2f), 24);
                Transform glow = new GameObject("Glow").transform;
                glow.SetParent(padT, false);
                new MeshBuilder()
                    .Cylinder(Vector3.up * 0.4f, Quaternion.identity, 2.1f, 1.6f, 5f, Fx.Glow(new Color(1f, 0.95f, 0.4f, 0.22f)), 20, false)
                    .Spawn("Column", glow, false);
                for (int a = 0; a < 3; a++)
                    Fx.Box(glow, new Vector3(0f, 1.2f + a * 1.3f, 0f), new Vector3(1.6f, 0.25f, 1.6f),
                        Fx.Glow(new Color(1f, 1f, 0.6f, 0.5f)), Quaternion.Euler(0f, 45f, 0f), false);
                Fx.NoShadows(glow.gameObject);
                Fx.Light(padT, Vector3.up * 1.5f, new Color(1f, 0.9f, 0.3f), 10f, 2.5f);
                // Stored right away so the pulse works before UpdateSet has re-found it.
                padGlows[k] = glow;
            }

            // Tortilla chips as set dressing
            for (int i = 0; i < 7; i++)
            {
                // Chips are spread over angles 300 to about 442 (past 360, wrapping round) at
                // radius 70 to 105, with jitter from the supplied rng, so their layout follows
                // that generator's seed.
                Vector3 at = Polar(300f + i * 22f + (float)rng.NextDouble() * 10f, 70f + (float)rng.NextDouble() * 35f, 0f);
                GameObject c = TortillaChip(root, 3f + (float)rng.NextDouble() * 2f);
                c.transform.position = at + Vector3.up * 2f;
                c.transform.rotation = Quaternion.Euler(70f + (float)rng.NextDouble() * 15f, (float)rng.NextDouble() * 360f, 0f);
            }

            // three giant arcade buttons on the far side
            for (int i = 0; i < 3; i++)
            {
                // Three decorative buttons at 330, 355 and 380 (wrapping to 20) degrees, radius
                // 100. The middle one gets the salsa cap.
                Vector3 at = Polar(330f + i * 25f, 100f, 0f);
                Fx.Cyl(root, at, 4f, 6f, 2.4f, Fx.Mat(new Color(0.95f, 0.95f, 0.92f), 0.4f), 20);
                Fx.Disc(root, at + Vector3.up * 2.2f, 5.6f, Fx.Mat(i == 1 ? Salsa : Cheese, 0.6f), 20);
            }

            Fx.Text(root, new Vector3(0f, 26f, CourseR + 32f), "<b>NACHOS CRASH COURSE</b>", Nacho, 4f, false);
        }

        /// <summary>Two inflatable wall halves with a block over a hoop in the middle.</summary>
        static void InflatableWall(Transform root, Vector3 foot, Quaternion rot, float width, Material a, Material b)
        {
            Transform c = new GameObject("InflatableWall").transform;
            c.SetParent(root, false);
            c.localPosition = foot;
            c.localRotation = rot;
            // seg is the width of each wall half after a 3.2-wide central gap. Width 9 gives 2.9,
            // so each half is centred at ±3.05 and reaches the edge at ±4.5.
            float seg = (width - 3.2f) * 0.5f;
            for (int s = -1; s <= 1; s += 2)
            {
                Fx.Box(c, new Vector3(s * (1.6f + seg * 0.5f), 3.5f, 0f), new Vector3(seg, 7f, 1.6f), a);
                Fx.Egg(c, new Vector3(s * (1.6f + seg * 0.5f), 7f, 0f), new Vector3(seg * 0.5f, 0.8f, 0.9f), b);
                // Rounded end posts sit on the outer edges at ±width/2.
                Fx.Egg(c, new Vector3(s * width * 0.5f, 3.5f, 0f), new Vector3(0.8f, 3.5f, 0.9f), b);
            }
            // The block spans heights 3.6 to 7.0 over the gap. The hoop below, radius 1.76 centred
            // at 1.8, fills the opening beneath it.
            Fx.Box(c, new Vector3(0f, 5.3f, 0f), new Vector3(3.4f, 3.4f, 1.6f), a);
            Fx.Hoop(c, new Vector3(0f, 1.8f, 0f), 1.76f, 0.35f, b);
        }

        /// <summary>
        /// Makes a flat three-sided cylinder, a triangle, as a chip. With a null parent the chip is
        /// created unparented, which the hat and thrown-chip callers rely on before they attach or
        /// position it.
        /// </summary>
        static GameObject TortillaChip(Transform parent, float size)
        {
            GameObject g = new GameObject("Chip");
            if (parent) g.transform.SetParent(parent, false);
            Fx.Cyl(g.transform, Vector3.down * size * 0.06f, size, size * 0.96f, size * 0.12f,
                Fx.Tex("CourseChip", Fx.Pixels(Chip, new Color(1f, 0.45f, 0.08f), 16, 15, 0.8f), Color.white, 0.35f), 3, null, false);
            return g;
        }

        // ---------- shared clock ----------

        // The server's course clock as seen here: the offset to the last snapshot
        // is smoothed so network jitter does not jerk the sweepers.
        float Clock(float t, GauntletNet net)
        {
            // Falls back to plain local time when there is no network object or it reports a
            // different active realm.
            if (!net || net.realm != Index) return t;
            float snap = net.f[F_Clock];
            // Work is done only when a new snapshot value arrives; between snapshots the stored
            // offset keeps local time advancing smoothly.
            if (snap != lastClock)
            {
                lastClock = snap;
                float off = snap - t;
                // A real stall jumps the offset; normal network age is continuous.
                clockOffset = !clockInit || Mathf.Abs(off - clockOffset) > 0.5f
                    ? off : Mathf.Lerp(clockOffset, off, 0.3f);
                clockInit = true;
            }
            // The local time shifted onto the server's course timeline.
            return t + clockOffset;
        }

        public override void UpdateSet(Transform root, float t)
        {
            // Rebuild the cached transforms whenever the set is rebuilt.
            if (cachedRoot != root)
            {
                // The clock smoothing and slip history belong to the old set and could mislead the
                // new one, so they are cleared along with the transform caches.
                cachedRoot = root;
                clockInit = false;
                lastClock = -1f;
                slipVel.Clear();
                // root.Find returns null for a missing path. The loops below check each entry
                // before using it.
                for (int i = 0; i < sweepBars.Length; i++) sweepBars[i] = root.Find("Sweeper" + i + "/Bar");
                for (int i = 0; i < Pads; i++) padGlows[i] = root.Find("Pad" + i + "/Glow");
            }
            float clock = Clock(t, GauntletNet.Instance);
            for (int k = 0; k < sweepBars.Length; k++)
                if (sweepBars[k]) sweepBars[k].localRotation = Quaternion.Euler(0f, -SweepAngle(k, clock), 0f);
            for (int i = 0; i < Pads; i++)
                if (padGlows[i])
                {
                    // A sawtooth grows the width from 1 to 1.25 over 1.25 seconds and then snaps
                    // back, offset 0.3 per pad. Height bobs by ±0.1 at 4 rad/s.
                    float p = 1f + Mathf.Repeat(t * 0.8f + i * 0.3f, 1f) * 0.25f;
                    padGlows[i].localScale = new Vector3(p, 1f + Mathf.Sin(t * 4f + i) * 0.1f, p);
                }
        }

        public override void BuildSkyDecor(Transform decor, float R)
        {
            // A fixed seed makes the sky decoration identical on every build and every machine.
            System.Random rng = new System.Random(15);
            for (int i = 0; i < 12; i++)
            {
                // A negative pitch tilts forward upward, so chips sit 6 to 41 degrees above the
                // horizon at 0.68 R, each 0.025 to 0.05 R in size.
                Vector3 dir = Quaternion.Euler(-(float)rng.NextDouble() * 35f - 6f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
                GameObject c = TortillaChip(decor, R * (0.025f + (float)rng.NextDouble() * 0.025f));
                c.transform.localPosition = dir * R * 0.68f;
                c.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, 0f);
                var spin = c.AddComponent<Spin>();
                spin.axis = new Vector3(0.4f, 1f, 0.3f);
                spin.speed = 8f + (float)rng.NextDouble() * 16f;
            }
            Material cloud = Fx.Glow(new Color(1f, 1f, 1f, 0.85f));
            for (int i = 0; i < 8; i++)
            {
                // Clouds sit lower, 5 to 25 degrees up, at 0.72 R. Each is four overlapping balls
                // spaced 0.022 R apart along local X.
                Vector3 dir = Quaternion.Euler(-(float)rng.NextDouble() * 20f - 5f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
                Transform puff = new GameObject("Cloud").transform;
                puff.SetParent(decor, false);
                puff.localPosition = dir * R * 0.72f;
                for (int b = 0; b < 4; b++)
                    Fx.Ball(puff, new Vector3(b * R * 0.022f, (float)rng.NextDouble() * R * 0.01f, 0f),
                        R * (0.02f + (float)rng.NextDouble() * 0.012f), cloud);
            }
        }

        // ---------- Cocoa outfit: shades and a chip hat ----------

        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Checks run in order, so a part flagged as eye keeps its material even if other flags
            // are set. Everything not eye, mouth or dark gets the orange fur texture.
            if (info.Eye) return m;
            if (info.Mouth) return Fx.Mat(new Color(0.9f, 0.3f, 0.2f), 0.5f);
            if (info.Dark) return Fx.Mat(new Color(0.25f, 0.12f, 0.05f), 0.4f);
            return Fx.Tex("CourseFur", Fx.Pixels(new Color(1f, 0.62f, 0.18f), new Color(1f, 0.45f, 0.06f), 32, 151, 0.9f), Color.white, 0.2f, 0.15f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // The shades are built unparented in their own local space and then attached to the
            // head by OnPart.
            GameObject visor = new GameObject("Shades");
            Material frame = Fx.Mat(new Color(0.05f, 0.05f, 0.08f), 0.95f, Teal, 0.25f);
            // Two lenses at ±1.2, a bridge above them, and arms at ±2.25 running 2.4 back from the
            // lenses.
            for (int e = -1; e <= 1; e += 2)   // two lenses
                Fx.Egg(visor.transform, new Vector3(e * 1.2f, 0f, 0f), new Vector3(1f, 0.65f, 0.25f), frame);
            Fx.Box(visor.transform, new Vector3(0f, 0.25f, 0f), new Vector3(1.2f, 0.18f, 0.18f), Fx.Mat(new Color(0.1f, 0.1f, 0.1f), 0.6f), null, false);
            for (int s = -1; s <= 1; s += 2)
                Fx.Box(visor.transform, new Vector3(s * 2.25f, 0.2f, -1.1f), new Vector3(0.15f, 0.15f, 2.4f), Fx.Mat(new Color(0.1f, 0.1f, 0.1f), 0.6f), null, false);
            Realm.OnPart(parts.Head, visor, parts.HeadCenter + new Vector3(0f, 0.5f, 2.55f));

            // a chip perched on his head like a little golden sunhat
            GameObject hat = TortillaChip(null, 3.4f);
            Realm.OnPart(parts.Head, hat, parts.HeadCenter + new Vector3(0f, 2.7f, 0f), Quaternion.Euler(-12f, 30f, 8f));
            var main = Vfx.Smoke(extras, new Vector3(0f, 6f, 0f), new Color(1f, 0.6f, 0.15f, 0.6f), 10f, new Vector2(0.3f, 0.6f), new Vector2(1f, 2f), 4f, 0.5f).main;
            // The main-module struct writes through to its particle system, so changing the copy
            // makes the smoke drift down slightly.
            main.gravityModifier = 0.1f;
        }

        // ---------- interactable parts ----------

        public override string PropContext(int slot, int state) => slot == 0 ? "Press the FINISH button!" : "Ring the halfway bell";
        /// <summary>
        /// The button is usable only when armed (state 1); the bell only when unrung (state 0).
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who) => slot == 0 ? state == 1 : state == 0;
        public override float PropRadius(int slot) => slot == 0 ? 4f : 3.4f;

        public override void BuildProp(Transform visual, int slot, int state)
        {
            if (slot == 0)
            {
                // State 1 is armed: red glowing dome, FINISH label, light and pillar. State 0
                // shows a grey dome and "resetting...".
                bool active = state == 1;
                Fx.Cyl(visual, Vector3.zero, 2.6f, 2.2f, 1.6f, Fx.Mat(new Color(0.85f, 0.85f, 0.88f), 0.5f), 18, null, false);
                Fx.Cyl(visual, Vector3.up * 1.6f, 2.2f, 2.2f, 0.4f, Fx.Mat(Color.yellow, 0.4f), 18, null, false);
                // button dome
                Fx.Egg(visual, Vector3.up * 2.1f, new Vector3(1.8f, 0.8f, 1.8f),
                    active ? Fx.Mat(new Color(1f, 0.1f, 0.08f), 0.7f, 2.2f) : Fx.Mat(new Color(0.35f, 0.3f, 0.3f), 0.4f), null, 8, 14);
                Fx.Text(visual, new Vector3(0f, 5f, 0f), active ? "<b>FINISH</b>" : "resetting...",
                    active ? new Color(1f, 0.3f, 0.2f) : new Color(0.8f, 0.8f, 0.85f), 1.3f, true).name = "Label";
                if (active)
                {
                    Fx.Light(visual, Vector3.up * 3f, new Color(1f, 0.25f, 0.15f), 16f, 3f);
                    Vfx.LightPillar(visual.position, 2f, 1.2f);
                }
            }
            else
            {
                Material wood = Fx.Mat(new Color(0.5f, 0.32f, 0.18f), 0.2f);
                for (int s = -1; s <= 1; s += 2)
                    Fx.Cyl(visual, new Vector3(s * 2f, 0f, 0f), 0.25f, 0.22f, 5f, wood, 8, null, false);
                Fx.Box(visual, new Vector3(0f, 5f, 0f), new Vector3(4.6f, 0.4f, 0.4f), wood, null, false);
                bool rung = state == 1;
                // The bell hangs from a pivot at 4.8 named "Bell", which UpdateProp finds to sway
                // it.
                Transform bell = new GameObject("Bell").transform;
                bell.SetParent(visual, false);
                bell.localPosition = new Vector3(0f, 4.8f, 0f);
                Fx.Cyl(bell, new Vector3(0f, -2f, 0f), 1.3f, 0.6f, 2f,
                    Fx.Mat(rung ? new Color(0.6f, 0.55f, 0.45f) : new Color(1f, 0.8f, 0.25f), 0.85f, rung ? 0f : 0.6f), 14, null, false);
                Fx.Ball(bell, new Vector3(0f, -2.1f, 0f), 0.35f, Fx.Mat(new Color(0.4f, 0.3f, 0.2f), 0.5f), 8, 12);
                if (!rung) Fx.Light(visual, Vector3.up * 3.5f, Cheese, 10f, 2f);
                Fx.Text(visual, new Vector3(0f, 6.6f, 0f), rung ? "rung!" : "HALFWAY", rung ? new Color(0.8f, 0.8f, 0.8f) : Cheese, 0.9f, true);
            }
        }

        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            // Runs only while the button is disarmed. CeilToInt shows, for example, 12.3 seconds
            // left as 13, so it reads 1 until the timer actually ends.
            if (slot == 0 && state == 0 && net)
            {
                Transform lbl = prop.Find("Visual/Label");
                TextMesh tm = lbl ? lbl.GetComponent<TextMesh>() : null;
                if (tm) tm.text = "resetting... " + Mathf.CeilToInt(net.f[F_ButtonLeft]);
            }
            // bells sway while waiting
            if (slot == 1)
            {
                Transform bell = prop.Find("Visual/Bell");
                // An unrung bell swings ±6 degrees at 2 rad/s; a rung bell hangs still.
                if (bell) bell.localRotation = Quaternion.Euler(0f, 0f, state == 0 ? Mathf.Sin(Time.time * 2f) * 6f : 0f);
            }
        }

        // ---------- local player ----------

        public override void LocalPlayerFixed(CharacterBody body, GauntletNet net, float dt)
        {
            // Without a character motor there is nothing to push, so neither pads nor salsa apply.
            CharacterMotor mot = body.characterMotor;
            if (!mot) return;
            Vector3 fp = body.footPosition;

            // launch pads
            if (Time.time >= padCooldown)
                for (int k = 0; k < Pads; k++)
                {
                    // The pad test uses horizontal distance and height separately.
                    Vector3 offH = fp - PadPos(k);
                    float h = offH.y;
                    offH.y = 0f;
                    // Feet must be within 2.4 horizontally and between 0.6 below and 1.6 above the
                    // pad's base, otherwise that pad is skipped.
                    if (offH.magnitude > 2.4f || h < -0.6f || h > 1.6f) continue;
                    // The 0.8 s cooldown stops the same touch launching again on the next fixed
                    // steps.
                    padCooldown = Time.time + 0.8f;
                    if (mot.Motor) mot.Motor.ForceUnground(0.1f);   // KinematicCharacterMotor: jumping from a grounded pose is otherwise vetoed
                    // Horizontal velocity is kept and only the vertical part is replaced, so the
                    // player keeps their run-up direction.
                    Vector3 v = mot.velocity;
                    v.y = PadLaunch;
                    mot.velocity = v;
                    Vfx.Burst(PadPos(k) + Vector3.up, new Color(1f, 0.95f, 0.4f), Color.white, 30, new Vector2(6f, 14f), new Vector2(0.4f, 0.9f), new Vector2(0.4f, 0.8f));
                    Util.PlaySound("Play_merc_m2_uppercut", body.gameObject);
                    // At most one pad fires per step.
                    break;
                }

            // slippery salsa
            if (RealmZones.Inside(fp, SalsaTag, body.radius * 0.5f) && mot.isGrounded)
            {
                // A body with no history gets a zero vector from TryGetValue, so its first salsa
                // step pulls toward standing still.
                slipVel.TryGetValue(body, out Vector3 prev);
                Vector3 v = mot.velocity;
                // Each step keeps 88% of the previous horizontal velocity. For example, a previous
                // x of 10 with input 0 gives 8.8, then 7.74, so the player slides out slowly.
                v.x = Mathf.Lerp(v.x, prev.x, 0.88f);
                v.z = Mathf.Lerp(v.z, prev.z, 0.88f);
                mot.velocity = v;
                slipVel[body] = v;
            }
            else slipVel[body] = mot.velocity;
            // Once there are more than 16 entries, destroyed bodies (which compare false under
            // Unity's object test) are removed.
            if (slipVel.Count > 16)
            {
                List<CharacterBody> dead = new List<CharacterBody>();
                foreach (KeyValuePair<CharacterBody, Vector3> s in slipVel) if (!s.Key) dead.Add(s.Key);
                foreach (var b in dead) slipVel.Remove(b);
            }
        }

        // ---------- HUD ----------

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // A value above 0.05 counts as still resetting. The ceiling makes 0.3 seconds read as
            // 1 s.
            float reset = net.f[F_ButtonLeft];
            string btn = reset > 0.05f
                ? $"FINISH button resets in {Mathf.CeilToInt(reset)}s"
                : "<color=#FF4D33>FINISH button READY</color>";
            string bell = net.i[I_Bells] > 0 ? "<color=#AAAAAA>bell rung</color>" : "<color=#FFB81F>halfway bell ready</color>";
            hud.Line($"Courses completed: <b>{net.i[I_Runs]}</b>  ·  {bell}  ·  {btn}");
            if (me)
            {
                // How far along the course they are: highest platform reached
                float prog = 0f;
                Vector3 fp = me.footPosition;
                // Every platform is tested and later matches overwrite earlier ones, so when areas
                // overlap the highest platform wins.
                for (int i = 0; i < Platforms; i++)
                {
                    Vector3 off = fp - PlatTop(i);
                    float h = off.y;
                    off.y = 0f;
                    // Feet must be within 4.5 + 3.9 = 8.4 horizontally of the platform's top
                    // centre and -0.5 to 4 above it. Standing on platform 6 gives 7/15 ≈ 0.467,
                    // shown as 47%.
                    if (off.magnitude < PlatWidth * 0.5f + 3.9f && h > -0.5f && h < 4f) prog = (i + 1f) / (Platforms + 1);
                }
                Vector3 offF = fp - FinishPos;
                float hF = offF.y;
                offF.y = 0f;
                // The finish area is tested last and overrides any platform, giving exactly 1
                // within 14 horizontally.
                if (offF.magnitude < FinishSize * 0.5f + 4f && hF > -0.5f && hF < 5f) prog = 1f;
                // Three readings: 1 means on the finish, above 0 shows a percentage, and 0 means
                // not on the course.
                hud.Bar(0, prog >= 1f ? "ON THE FINISH PLATFORM - press the button!" : prog > 0f ? $"Course progress {prog * 100f:0}%" : "Head to the START pad (south-west)", prog, Nacho);
            }
        }

        // ---------- network events ----------

        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            // Client-side effects for events the server raises with ctx.Event. Only pos is used;
            // kinds not listed do nothing.
            switch (kind)
            {
                case EvFinish:
                    GauntletHud.Say("COURSE COMPLETE!", Nacho, 3f);
                    CosmicFx.Shockwave(pos + Vector3.up * 2f, Nacho, 50f, 1.2f);
                    for (int i = 0; i < 6; i++)
                        Vfx.Burst(pos + Vector3.up * (4f + i * 3f), i % 2 == 0 ? Nacho : Teal, Color.white, 70, new Vector2(8f, 22f), new Vector2(0.5f, 1.4f), new Vector2(0.8f, 1.6f));
                    Vfx.Flash(pos + Vector3.up * 5f, Nacho, 80f, 9f, 1.0f);
                    break;
                case EvBell:
                    GauntletHud.Say("DING! Halfway!", Cheese, 2f);
                    Vfx.Burst(pos + Vector3.up * 4f, Cheese, Color.white, 50, new Vector2(6f, 14f), new Vector2(0.4f, 1f), new Vector2(0.6f, 1.2f));
                    CosmicFx.Shockwave(pos + Vector3.up * 4f, Cheese, 14f, 0.6f);
                    break;
                case EvButtonReady:
                    GauntletHud.Say("The FINISH button is ready!", new Color(1f, 0.35f, 0.25f), 2f);
                    Vfx.LightPillar(pos, 3f, 1.5f);
                    break;
                case EvSweep:
                    Vfx.Burst(pos, Color.white, new Color(0.9f, 0.15f, 0.12f), 20, new Vector2(4f, 10f), new Vector2(0.4f, 0.9f), new Vector2(0.3f, 0.6f));
                    break;
            }
        }

        // ================= SERVER =================

        readonly Dictionary<CharacterBody, float> sweepCooldown = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// The server time at which the disarmed button rearms. It is set on each press and can be
        /// pulled earlier by AutoTest.
        /// </summary>
        float buttonReadyAt;
        /// <summary>
        /// The next server time at which the clock is pushed to clients.
        /// </summary>
        float clockDirtyAt;

        public override void ServerStart(RealmContext ctx)
        {
            // The rearm timer starts at 0 but is only read while the button is disarmed, and the
            // button starts armed.
            sweepCooldown.Clear();
            buttonReadyAt = 0f;
            clockDirtyAt = 0f;
            // Prop slot 0 is the FINISH button (starting armed, state 1) and slot 1 is the bell
            // (starting unrung, state 0). The button is turned 180 degrees to face back along the
            // course.
            ctx.SpawnProp(0, FinishPos, 1, PlatRot(Platforms).eulerAngles.y + 180f);
            // The bell stands 2.5 to the side across the platform's width (its local right), on
            // platform 7's top, facing along it.
            ctx.SpawnProp(1, PlatTop(BellPlatform) + PlatRot(BellPlatform) * Vector3.right * 2.5f, 0, PlatRot(BellPlatform).eulerAngles.y);
            if (ctx.Net)
            {
                // The clock is seeded at once so clients have a snapshot before the first
                // ServerUpdate.
                ctx.Net.f[F_Clock] = ctx.Time;
                ctx.Net.Dirty();
            }
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            float clock = ctx.Time;
            // The value is written every frame but marked dirty only every 0.5 s. Any other Dirty
            // call in the same frame also carries the latest value.
            net.f[F_Clock] = clock;
            // Push the clock to clients twice a second; they smooth between snapshots.
            if (ctx.Time >= clockDirtyAt)
            {
                clockDirtyAt = ctx.Time + 0.5f;
                net.Dirty();
            }

            // FINISH button rearm timer
            RealmProp fin = ctx.Prop(0);
            if (fin && fin.state == 0)
            {
                float left = Mathf.Max(0f, buttonReadyAt - ctx.Time);
                // The countdown is sent only when it drifts more than 0.25 from what clients have,
                // or when it reaches zero. For example, a stored 10 and an actual 9.7 differ by
                // 0.3 and trigger an update.
                if (Mathf.Abs(left - net.f[F_ButtonLeft]) > 0.25f || left <= 0f) { net.f[F_ButtonLeft] = left; net.Dirty(); }
                if (left <= 0f)
                {
                    // Once the state is 1 this branch stops running, so the ready event fires only
                    // once per rearm.
                    ctx.SetPropState(0, 1);
                    ctx.Event(EvButtonReady, FinishPos);
                }
            }

            // sweepers. Derived from the same net clock as the visual: see Clock().
            foreach (CharacterBody body in ctx.Players())
            {
                // A body hit in the last second is skipped entirely.
                if (sweepCooldown.TryGetValue(body, out float until) && ctx.Time < until) continue;
                Vector3 fp = body.footPosition;
                for (int i = 0; i < SweeperPlats.Length; i++)
                {
                    Vector3 top = PlatTop(SweeperPlats[i]);
                    float height = fp.y - top.y;
                    // The bar is tested only when feet are between 0.6 below and 0.5 + SweepY =
                    // 1.7 above the platform top. Jumping higher than that clears it.
                    if (height < -0.6f || height > 0.5f + SweepY) continue;
                    // The same angle the bars are drawn with. right is the bar's direction in the
                    // horizontal plane.
                    float a = SweepAngle(i, clock) * Mathf.Deg2Rad;
                    Vector3 right = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 off = fp - top;
                    off.y = 0f;
                    // The offset is projected onto the bar and clamped to its half-length, giving
                    // the nearest point on the bar segment.
                    float along = Mathf.Clamp(Vector3.Dot(off, right), -SweepHalf, SweepHalf);
                    // The distance from that nearest point must be within 1.1 + 0.6 × radius; a
                    // radius of 1 allows 1.7.
                    if ((off - right * along).magnitude > 1.1f + body.radius * 0.6f) continue;
                    // (-sin a, 0, cos a) is the direction of increasing angle. Multiplying by the
                    // sign of along × speed matches how the part of the bar at the player is
                    // moving, since the two halves of a spinning bar travel in opposite
                    // directions.
                    Vector3 push = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)) * Mathf.Sign(along * SweeperSpeed[i]);
                    sweepCooldown[body] = ctx.Time + 1f;
                    ctx.HitPlayer(body, 10f, push * 2600f + Vector3.up * 1400f);
                    ctx.Event(EvSweep, body.corePosition);
                    // Only one sweeper can hit a body per update.
                    break;
                }
            }
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            // Used only in the chat messages below.
            string name = who ? who.GetUserName() : "Someone";
            // Presses are ignored unless the prop is in its usable state, so a disarmed button or
            // a rung bell does nothing.
            if (prop.slot == 0 && prop.state == 1)
            {
                net.i[I_Runs]++;
                // Each completed run clears the bell flag and the bell prop, so every lap can ring
                // it again.
                net.i[I_Bells] = 0;
                // The rearm deadline and the displayed countdown start together at 25 seconds.
                buttonReadyAt = ctx.Time + ButtonRest;
                net.f[F_ButtonLeft] = ButtonRest;
                ctx.SetPropState(0, 0);
                ctx.SetPropState(1, 0);
                ctx.Event(EvFinish, FinishPos);
                // The message reports this 0.16 as 16%, and the bell's 0.05 as 5%.
                ctx.Damage(0.16f, $"<color=#FF8C1A><size=120%>COURSE COMPLETE!</size></color> <style=cIsDamage>{name} slams the FINISH button - Cool Ranch Cocoa takes 16%!</style>");
                ctx.Stun(4f, CocoaAnimator.Pose.Dazed);
                ctx.Expose(7f, 3f);
                net.Dirty();
            }
            else if (prop.slot == 1 && prop.state == 0)
            {
                // The flag drives the HUD's "bell rung" text until the next finish.
                net.i[I_Bells] = 1;
                ctx.SetPropState(1, 1);
                ctx.Event(EvBell, prop.transform.position);
                ctx.Damage(0.05f, $"<color=#FFB81F>DING!</color> <style=cIsDamage>{name} rings the halfway bell (5%).</style>");
                net.Dirty();
            }
        }

        // He patrols the arc inside the course nearest the player.
        public override Vector3? MoveGoal(RealmContext ctx, CharacterBody target)
        {
            if (!target) return null;
            Vector3 off = target.footPosition - Center;
            // Points inside radius 60 and below height 2 count as the middle.
            if (off.y < 2f && new Vector2(off.x, off.z).magnitude < CourseR - 20f) return null;   // down in the middle: chase directly
            float ang = Mathf.Atan2(off.z, off.x) * Mathf.Rad2Deg;
            if (ang < 0f) ang += 360f;
            // For example, a player at 300 degrees, near the start, is clamped to 265, and one at
            // 30 degrees to 95. The goal is that angle at radius 56 on the ground.
            ang = Mathf.Clamp(ang, 95f, 265f);          // only the walkway arc
            return Polar(ang, CourseR - 24f, 0f);
        }

        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            // Kinds follow MakeAttack: 0 chip toss, 1 cheese cloud, 2 sweeper spin, 3 salsa
            // splash. Under 15 the odds are 45% spin, 30% salsa and 25% chips. Under 34 they are
            // 35% chips, 25% salsa, 25% cheese and 15% spin. Further out they are 55% chips and
            // 45% cheese.
            float r = UnityEngine.Random.value;
            if (dist < 15f) return r < 0.45f ? 2 : (r < 0.75f ? 3 : 0);
            if (dist < 34f) return r < 0.35f ? 0 : (r < 0.6f ? 3 : (r < 0.85f ? 1 : 2));
            return r < 0.55f ? 0 : 1;
        }

        public override void ServerEnd(RealmContext ctx)
        {
            sweepCooldown.Clear();
        }

        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            // Each call does at most one thing: ring the bell first, then press an armed button.
            RealmProp bell = ctx.Prop(1);
            RealmProp button = ctx.Prop(0);
            if (bell && bell.state == 0) { OnInteract(ctx, bell, player); return; }
            if (button && button.state == 1) { OnInteract(ctx, button, player); return; }
            // let the button rearm early during an automated run
            if (button && button.state == 0 && t > 18f) buttonReadyAt = Mathf.Min(buttonReadyAt, ctx.Time);
        }

        /// <summary>
        /// Matches the four cases of MakeAttack.
        /// </summary>
        public override int AttackCount => 4;
        public override int SignatureKind => 0;
        public override float AttackInterval => 3.1f;

        public override AttackScript MakeAttack(int kind)
        {
            // Any kind other than 0 to 2 falls to SalsaSplash.
            switch (kind)
            {
                case 0: return new ChipToss();
                case 1: return new CheeseCloud();
                case 2: return new SweeperSpin();
                default: return new SalsaSplash();
            }
        }

        // ------- 0: Chip Toss -------
        class ChipToss : AttackScript
        {
            const int Chips = 3;
            Vector3 from;
            readonly Vector3[] ends = new Vector3[Chips];
            readonly float[] outAt = new float[Chips], backAt = new float[Chips];
            readonly GameObject[] chips = new GameObject[Chips];
            public override float Duration => 3.4f;

            public override void Enter()
            {
                // Everything is computed once here from A and B at the start and does not follow
                // later movement.
                from = Ground(B);
                Vector3 d = Flat(A - from);
                // Within 2 units horizontally (squared 4) the direction is undefined, so Fwd at 20
                // is used.
                if (d.sqrMagnitude < 4f) d = Fwd * 20f;
                // Throws reach 15 past the horizontal offset, clamped to 30 to 70. An offset of 10
                // gives 30; an offset of 40 gives 55.
                float dist = Mathf.Clamp(d.magnitude + 15f, 30f, 70f);
                // The ends rise with A's slope, scaled to the throw distance. A 6 units up at
                // offset 20 with dist 35 gives 6/20 × 35 = 10.5, clamped to 0 to 30.
                float drop = Mathf.Clamp((A.y - from.y) / Mathf.Max(1f, d.magnitude) * dist, 0f, 30f);
                for (int k = 0; k < Chips; k++)
                {
                    // The three chips fan out at -24, 0 and +24 degrees.
                    Vector3 dir = Quaternion.Euler(0f, (k - 1) * 24f, 0f) * d.normalized;
                    Vector3 end = OnPlatform(from + dir * dist) + Vector3.up * drop;
                    ends[k] = end;
                    // The outward times 1.15, 1.3 and 1.45 and the return times 2.35, 2.5 and 2.65
                    // are staggered 0.15 s per chip.
                    outAt[k] = 1.15f + k * 0.15f;
                    backAt[k] = 2.35f + k * 0.15f;
                    Lanes.Add(new Lane { From = from, To = end, Width = 3.5f, Coef = 2.2f, At = outAt[k], Shown = 0.15f, Color = Nacho });
                    // Each return lane is shown only after its own outward time.
                    Lanes.Add(new Lane { From = end, To = from, Width = 3.5f, Coef = 2.2f, At = backAt[k], Shown = outAt[k] + 0.05f, Color = Cheese });
                }
                Pose(CocoaAnimator.Pose.GrabCharge, 1.1f, 0.5f);
            }

            public override void Frame(float t)
            {
                for (int k = 0; k < Chips; k++)
                {
                    // A chip exists from 0.35 s before its outward time to 0.35 s after its return
                    // time. Outside that window it is destroyed, so it is rebuilt if the window is
                    // entered again.
                    float a = outAt[k] - 0.35f, b = backAt[k] + 0.35f;
                    if (t < a || t > b) { if (chips[k]) { Object.Destroy(chips[k]); chips[k] = null; } continue; }
                    if (!chips[k])
                    {
                        chips[k] = Keep(TortillaChip(null, 2.2f));
                        Fx.Light(chips[k].transform, Vector3.zero, Nacho, 8f, 2f);
                    }
                    float u;
                    // u eases 0 to 1 over 0.7 s, holds at the end, then eases back. Chip 0 goes
                    // out from 0.8 to 1.5, waits until 2.0 and returns by 2.7.
                    if (t < outAt[k] + 0.35f) u = Mathf.SmoothStep(0f, 1f, (t - a) / (outAt[k] + 0.35f - a));
                    else if (t < backAt[k] - 0.35f) u = 1f;
                    else u = 1f - Mathf.SmoothStep(0f, 1f, (t - (backAt[k] - 0.35f)) / (backAt[k] + 0.35f - (backAt[k] - 0.35f)));
                    chips[k].transform.position = Vector3.Lerp(from, ends[k], u) + Vector3.up * 2f;
                    // The spin is 900 degrees per second about Y.
                    chips[k].transform.rotation = Quaternion.Euler(0f, t * 900f, 0f);
                }
            }

            public override void Fixed(float t)
            {
                // The boss holds still and turns toward A for the whole attack, with cues at 1.0 s
                // and 2.2 s.
                Stop();
                Face(A, 240f);
                if (Passed(1.0f)) { Pose(CocoaAnimator.Pose.Bark, 0.6f); Bark(0.8f, 1.2f); Sound("Play_merc_sword_impact"); }
                if (Passed(2.2f)) Sound("Play_merc_m2_uppercut");
            }
        }

        // ------- 1: Cheese Cloud hack-and-spit -------
        class CheeseCloud : AttackScript
        {
            public override float Duration => 2.4f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Cough, 1.4f, 0.7f);
                System.Random rng = Rng(0);
                // With no Points, a single target at A is used.
                Vector3[] pts = Points.Length > 0 ? Points : new Vector3[] { A };
                for (int i = 0; i < pts.Length; i++)
                {
                    // Targets without a matching velocity get no lead.
                    Vector3 vel = i < Velocities.Length ? Velocities[i] : Vector3.zero;
                    // Each landing leads its target by 0.8 s of velocity, with up to ±3 random
                    // scatter on X and Z, before OnPlatform.
                    Vector3 land = OnPlatform(pts[i] + vel * 0.8f + new Vector3(Range(rng, -3f, 3f), 0f, Range(rng, -3f, 3f)), 6f);
                    // A landing is never below the target's own height.
                    land.y = Mathf.Max(land.y, pts[i].y);
                    Strikes.Add(new Strike
                    {
                        At = 1.4f, Pos = land, Radius = 7f, Coef = 0.8f, Color = Cheese, Shown = 0.4f,
                        Visual = () =>
                        {
                            GameObject g = Fx.Egg(null, Vector3.zero, new Vector3(1.6f, 1.3f, 1.6f), Fx.Mat(Cheese, 0.7f, 0.5f));
                            Fx.NoShadows(g);
                            // The flying glob removes itself after 8 seconds whether or not it was
                            // cleaned up earlier.
                            Object.Destroy(g, 8f);
                            return g;
                        },
                        From = Mouth(), Travel = 0.8f, Arc = 10f,
                        OnImpact = q => {
                            // The puddle is tagged CheeseTag.
                            RealmZones.Add(q, 7f, 9f, Cheese, 2f, true, CheeseTag, () => {
                                GameObject g = new GameObject("CheesePuddle");
                                Fx.Egg(g.transform, Vector3.up * 0.05f, new Vector3(7f, 0.3f, 7f), Fx.Mat(Cheese, 0.8f, 0.4f), null, 6, 16, 0.12f, 3);
                                Vfx.Smoke(g.transform, Vector3.up * 1.5f, new Color(1f, 0.75f, 0.2f, 0.45f), 14f, new Vector2(2f, 3.5f), new Vector2(1.5f, 2.5f), 5f, 0.4f);
                                Vfx.Burst(q + Vector3.up * 1f, Cheese, Color.white, 40, new Vector2(4f, 10f), new Vector2(0.5f, 1.2f), new Vector2(0.5f, 1.0f));
                                return g;
                            });
                        }
                    });
                }
            }

            public override void Fixed(float t) { Stop(); Face(A, 200f); }
        }

        // ------- 2: Sweeper Spin (giant bar shockwave) -------
        class SweeperSpin : AttackScript
        {
            /// <summary>
            /// A wave reaches MaxR after 30/26 ≈ 1.15 s.
            /// </summary>
            const float Speed = 26f, MaxR = 30f;
            GameObject bar, warn;
            /// <summary>
            /// Two waves, fired at 1.0 s and 1.8 s.
            /// </summary>
            static readonly float[] At = { 1f, 1.8f };
            public override float Duration => 3.1f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Spin, Duration, 0.5f);
                foreach (float time in At) Waves.Add(new RingWave { At = time, Center = B, Speed = Speed, MaxRadius = MaxR, Height = 1.6f, Coef = 2.4f, Color = new Color(0.9f, 0.15f, 0.12f) });
                bar = Keep(new GameObject("GiantSweeper"));
                Fx.Box(bar.transform, Vector3.zero, new Vector3(1f, 1f, 1f), Fx.Mat(new Color(0.9f, 0.15f, 0.12f), 0.4f, 0.8f), null, false);
                Fx.NoShadows(bar);
                // The warning ring marks the full wave radius and is removed at 2.4 s.
                warn = Keep(CosmicFx.Ring(B, MaxR, Nacho, 0f));
                Sound("Play_merc_m2_uppercut");
            }

            public override void Frame(float t)
            {
                // The boss spins at 720 degrees per second until 2.6 s, then stops.
                if (Anim) Anim.spinSpeed = t < 2.6f ? 720f : 0f;
                if (bar)
                {
                    float reach = 6f;
                    // The bar's half-length follows the largest wave still inside MaxR, with a
                    // minimum of 6. At t = 1.5, wave 1 is at 13. At t = 2.5, wave 1 is past 30 and
                    // wave 2 is at 0.7 × 26 = 18.2.
                    foreach (float at in At) if (t >= at && (t - at) * Speed <= MaxR) reach = Mathf.Max(reach, (t - at) * Speed);
                    bar.transform.position = Ground(B) + Vector3.up * 0.9f;
                    bar.transform.rotation = Quaternion.Euler(0f, t * 540f, 0f);
                    bar.transform.localScale = new Vector3(reach * 2f, 0.9f, 0.9f);
                }
                if (warn && t > 2.4f) { Object.Destroy(warn); warn = null; }
            }

            public override void Fixed(float t)
            {
                Stop();
                if (Passed(At[0]) || Passed(At[1])) Sound("Play_merc_sword_impact");
            }

            /// <summary>
            /// Clears the spin even when the attack ends before Frame reaches 2.6 s.
            /// </summary>
            public override void Exit() { if (Anim) Anim.spinSpeed = 0f; }
        }

        // ------- 3: Salsa Splash (spray cone) -------
        class SalsaSplash : AttackScript
        {
            /// <summary>
            /// The 35-degree half-angle makes a 70-degree cone, 30 long, hitting at 1.25 s.
            /// </summary>
            const float HitAt = 1.25f, Reach = 30f, Half = 35f;
            Vector3 origin, dir;
            public override float Duration => 2.3f;

            public override void Enter()
            {
                origin = Ground(B);
                dir = Flat(A - origin);
                // If A is within 1 unit horizontally the direction is undefined, so Fwd is used.
                if (dir.sqrMagnitude < 1f) dir = Fwd;
                dir.Normalize();
                // Forward fan showing the spray cone.
                var pts = new List<Vector3> { origin + Vector3.up * 0.17f };
                // Eleven rim points from -35 to +35 degrees in 7-degree steps, plus the apex, make
                // the fan. It is raised 0.17 to sit above the ground.
                for (int k = 0; k <= 10; k++)
                    pts.Add(origin + Vector3.up * 0.17f + Quaternion.Euler(0f, -Half + k * Half * 2f / 10f, 0f) * dir * Reach);
                GameObject s = new MeshBuilder().Fan(pts, Vector3.up, Fx.Glow(new Color(Salsa.r, Salsa.g, Salsa.b, 0.3f))).Spawn("SalsaCone");
                Fx.NoShadows(s);
                Keep(s);
                Pose(CocoaAnimator.Pose.Cough, 1.4f, HitAt / 1.4f);
            }

            public override void Fixed(float t)
            {
                Stop();
                // Aims at the direction fixed in Enter, so the cone does not track the target once
                // started.
                Face(origin + dir * 10f, 300f);
                if (Passed(HitAt))
                {
                    HitCone(Pos, dir, Reach, Half, 2.6f, 1600f);
                    Sound("Play_beetle_queen_attack1");
                    // Bursts at -35, -21, -7, 7, 21 and 35 degrees, at 60% of the reach (18).
                    for (int k = 0; k < 6; k++)
                        Vfx.Burst(origin + Vector3.up * 2f + Quaternion.Euler(0f, -Half + k * Half * 0.4f, 0f) * dir * Reach * 0.6f, Salsa, new Color(1f, 0.5f, 0.3f), 30, new Vector2(4f, 12f), new Vector2(0.5f, 1.2f), new Vector2(0.4f, 0.9f));
                    for (int p = 0; p < 3; p++)
                    {
                        // Three puddles at -22, 0 and +22 degrees, 14, 20 and 14 out. They carry
                        // SalsaTag, which LocalPlayerFixed tests to make the ground slippery.
                        Vector3 ground = OnPlatform(origin + Quaternion.Euler(0f, (p - 1) * 22f, 0f) * dir * (p == 1 ? 20f : 14f));
                        RealmZones.Add(ground, 5.5f, 8f, Salsa, 0f, false, SalsaTag, () => {
                            GameObject g = new GameObject("SalsaPuddle");
                            Fx.Egg(g.transform, Vector3.up * 0.05f, new Vector3(5.5f, 0.25f, 5.5f), Fx.Mat(Salsa, 0.95f, 0.3f), null, 6, 16, 0.15f, 7);
                            return g;
                        });
                    }
                }
            }
        }
    }
}
