/*
 * Runs one boss realm: the server fills a stance meter from player hits on the boss, a per-second
 * budget limits how fast it can fill, and at 100 the boss is stunned, the net step switches to
 * broken, and a Critical Strike prop is spawned that tracks a spot ahead of him. Recovery comes
 * either when the stun time runs out or when the stun ends early. It zeroes the stance, removes
 * the strike prop and starts a poise lock during which AddStance ignores everything. Two Grace
 * props heal when lit, turn cold, and are relit by ServerUpdate once their cooldown passes.
 * Server-only fields are copied into net slots every 0.15 s for UpdateHud, and ctx.Event kinds
 * drive the effects in OnEvent. The rest builds scenery, sky decor, boss looks and four attack
 * scripts, which PickAttack chooses between by distance.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    // Elden Ring: every hit that lands on him fills his STANCE. When it breaks he
    // drops, dazed, and a Critical Strike is offered to the player who can reach his
    // head. After he recovers his poise holds for a while and nothing builds his
    // stance. Two Sites of Grace heal, then go cold for a time before relighting.
    public class R02_Elden : Realm
    {
        // synced state slots
        private const int F_Stance = 0;
        /// <summary>
        /// Seconds of poise lock left, clamped at 0 by the sync in ServerUpdate; the HUD divides it
        /// by PoiseLock.
        /// </summary>
        private const int F_Lock = 1;
        /// <summary>
        /// Each grace index k writes its remaining cooldown to slot F_Grace + k.
        /// </summary>
        private const int F_Grace = 2;             // 2,3
        /// <summary>
        /// Counters in net.i, raised in Break and in the Critical Strike branch of OnInteract.
        /// </summary>
        private const int I_Breaks = 0;
        private const int I_Crits = 1;
        /// <summary>
        /// Values of net.step; PropAvailable and OnInteract only allow the strike while the step is
        /// StepBroken.
        /// </summary>
        private const int StepFight = 0;
        private const int StepBroken = 1;
        /// <summary>
        /// Kinds passed to ctx.Event and matched by the switch in OnEvent.
        /// </summary>
        private const int EvBreak = 1;
        private const int EvCrit = 2;
        private const int EvGrace = 3;
        private const int EvGraceLit = 4;
        private const int EvPoise = 5;
        /// <summary>
        /// The two Graces use slots 0 and 1, and OnInteract uses prop.slot directly as the
        /// graceReadyAt index, so that holds only while SlotGrace is 0; SlotCrit sits well apart
        /// from both.
        /// </summary>
        private const int SlotGrace = 0;
        private const int SlotCrit = 10;
        /// <summary>
        /// With a full budget of 14 and 1.6 per hit, one second takes 8 full hits plus 1.2 from a
        /// ninth. From zero, with the budget starting full, about 14 + 14·T ≥ 100 gives roughly 6.1
        /// s of steady hitting as the quickest break.
        /// </summary>
        private const float PerHit = 1.6f;          // each landed hit pushes his stance this far
        private const float CapPerSecond = 14f;     // but only this much building happens per second,
        // so you can't instantly make him vulnerable out of nowhere
        private const float DecayDelay = 3f;
        /// <summary>
        /// Decay starts 3 s after the last stance gain and drains 8 per second, so a full 100
        /// empties in 12.5 s.
        /// </summary>
        private const float DecayRate = 8f;
        /// <summary>
        /// Used as both the stun and the expose length in Break, and as the longest time
        /// ServerUpdate keeps him broken.
        /// </summary>
        private const float BreakStun = 6f;
        private const float PoiseLock = 12f;        // after recovering, he is unmoved for a time
        /// <summary>
        /// Seconds a used Grace stays cold before ServerUpdate relights it.
        /// </summary>
        private const float GraceCooldown = 40f;

        /// <summary>
        /// Server-side stance in the range 0 to 100; clients see it only through net.f[F_Stance].
        /// </summary>
        private float stance;
        /// <summary>
        /// How much stance this second can still add; refilled in ServerUpdate and spent in
        /// OnDamageDealt.
        /// </summary>
        private float stanceBudget;
        /// <summary>
        /// Time of the last stance gain; decay waits DecayDelay past it.
        /// </summary>
        private float lastHit;
        /// <summary>
        /// Time of the last break; recovery is measured from it.
        /// </summary>
        private float breakAt;
        /// <summary>
        /// AddStance refuses stance gains until ctx.Time reaches this.
        /// </summary>
        private float lockUntil;
        /// <summary>
        /// Next time the server copies its state into the net slots.
        /// </summary>
        private float nextSync;
        /// <summary>
        /// True from Break until recovery in ServerUpdate; while set, decay and stance gain both
        /// stop.
        /// </summary>
        private bool broken;
        /// <summary>
        /// Time at which each grace index may relight; 0 means it is ready now.
        /// </summary>
        private readonly float[] graceReadyAt = new float[2];

        /// <summary>
        /// Set in BuildCocoaExtras and animated in UpdateCocoaExtras; both checks there skip them
        /// while they are missing.
        /// </summary>
        private Transform halo;
        private Transform cape;
        private static readonly Color Gold = new Color(1f, 0.82f, 0.35f);
        private static readonly Color PaleGold = new Color(1f, 0.93f, 0.66f);
        private static readonly Color Tarnish = new Color(0.66f, 0.52f, 0.28f);
        private static readonly Color Stone = new Color(0.58f, 0.54f, 0.47f);
        private static readonly Color DarkStone = new Color(0.33f, 0.30f, 0.27f);
        private static readonly Color Grass = new Color(0.82f, 0.68f, 0.3f);
        private static readonly Color Blood = new Color(0.95f, 0.72f, 0.2f);      // gold sparks

        public override string Title => "Elden Bone";
        public override string Inspiration => "Elden Ring";
        public override string BossName => "Cocoa, Elden Lord of Fetch";
        public override string Intro => "Keep hitting him to fill his Stance. When it BREAKS, run to his head and press Interact for a Critical Strike. Sites of Grace heal you.";
        public override Color Theme => Gold;
        public override RealmPalette Palette => RealmPalette.Make(new Color(0.3f, 0.2f, 0.3f), new Color(1f, 0.7f, 0.36f), new Color(0.42f, 0.3f, 0.2f), new Color(1.05f, 0.88f, 0.66f), 0.85f, new Color(1f, 0.78f, 0.5f), new Color(1f, 0.75f, 0.35f, 0.05f), new Color(0.4f, 0.36f, 0.28f));

        /// <summary>
        /// Gives the fixed spot for grace index 0 or 1. The same spot is used for spawning, for
        /// their events and for keeping pillars away; the HUD calls index 0 west and index 1 east.
        /// </summary>
        private static Vector3 GracePos(int k)
        {
            return Realm.Polar(k == 0 ? 205f : 335f, 84f, 0f);
        }

        // ================= the Lands Between =================
        public override void BuildSet(Transform root, System.Random rng)
        {
            // All scenery randomness comes from rng in call order, so adding, removing or
            // reordering a Rand call shifts every piece built after it.
            float Rand() { return (float)rng.NextDouble(); }
            Material stoneM = Fx.Mat(Stone, 0.15f);
            Material darkM = Fx.Mat(DarkStone, 0.1f);
            Material goldM = Fx.Mat(new Color(0.7f, 0.65f, 0.55f), 0.2f);

            // two pale rings on the ground, the inner one at the distance of the Sites of Grace
            Fx.FlatRing(root, Vector3.up * 0.07f, 66f, 2.6f, goldM);
            Fx.FlatRing(root, Vector3.up * 0.07f, 40f, 1.2f, goldM);
            // the golden rune ring he orbits, on the ground around the boss
            Fx.FlatRing(root, Vector3.up * 0.08f, 18f, 0.8f, Fx.Mat(Tarnish, 0.4f, 0.5f));
            // old stone roads radiating outward
            for (int s = 0; s < 8; s++)
            {
                // Eight roads, one every 45 degrees, each 22 long and centred 29 out.
                Fx.Box(root, Realm.Polar(s * 45f, 29f, 0.07f), new Vector3(0.7f, 0.06f, 22f),
                    Fx.Mat(Tarnish, 0.4f, 0.4f), Quaternion.Euler(0f, 90f - s * 45f, 0f));
            }
            // ruined stone arches ringing the field, all facing the centre
            for (int s = 0; s < 10; s++)
            {
                // Ten arches, 36 degrees apart, offset by 18 degrees so they fall between the road
                // angles.
                float a = s * 36f + 18f;
                Vector3 at = Realm.Polar(a, 101f + Rand() * 7f, 0f);
                Transform arch = new GameObject("Arch").transform;
                arch.SetParent(root, false);
                arch.position = at;
                // Facing the centre puts each arch's local x axis across the field, so the pillars
                // at ±6.5 in x flank the opening.
                arch.rotation = Quaternion.LookRotation(Realm.Center - at);
                float h = 14f + Rand() * 5f;
                // With s % 3 == 1, the fallen arches are s = 1, 4 and 7.
                bool short_ = s % 3 == 1;       // every third arch has fallen
                // The broken pillar keeps 42% of the height, so a 16-unit arch gets a 6.72-unit
                // stump.
                float h2 = short_ ? h * 0.42f : h;   // its right pillar is broken off
                Fx.Box(arch, new Vector3(-6.5f, h * 0.5f, 0f), new Vector3(2.8f, h, 2.8f), stoneM, null, true);
                Fx.Box(arch, new Vector3(6.5f, h2 * 0.5f, 0f), new Vector3(2.8f, h2, 2.8f), stoneM, null, true);
                Fx.Box(arch, new Vector3(-6.5f, 0.6f, 0f), new Vector3(3.6f, 1.2f, 3.6f), darkM);
                Fx.Box(arch, new Vector3(6.5f, 0.6f, 0f), new Vector3(3.6f, 1.2f, 3.6f), darkM);
                if (!short_)
                {
                    Fx.Box(arch, new Vector3(0f, h + 1.1f, 0f), new Vector3(16.5f, 2.2f, 3.2f), stoneM);
                    Fx.Box(arch, new Vector3(0f, h - 0.5f, 0f), new Vector3(10.2f, 1f, 2.6f), darkM);
                    Fx.Box(arch, new Vector3(0f, h + 2.6f, 0f), new Vector3(3f, 1f, 3.3f), Fx.Mat(Tarnish, 0.4f, 0.6f));
                }
                else
                {
                    // A fallen arch gets no lintel on top; a tilted slab lies on the ground beside
                    // it.
                    Fx.Box(arch, new Vector3(2.5f, 1.2f, 5f), new Vector3(10f, 2.2f, 3f), stoneM, Quaternion.Euler(0f, 28f, 7f), true);
                }
            }
            // broken pillars scattered over the field, kept clear of the Sites of Grace
            for (int k = 0; k < 16; k++)
            {
                // Sixteen slots, 22.5 degrees apart with up to 12 degrees of jitter, at radius 62
                // to 90.
                float a = k * 22.5f + Rand() * 12f;
                float r = 62f + Rand() * 28f;
                Vector3 at = Realm.Polar(a, r, 0f);
                // Anything within 12 units of either Grace is skipped, so fewer than 16 pillars
                // may stand. The skipped slot's later Rand calls never happen, which changes the
                // values every following item draws.
                if ((at - GracePos(0)).magnitude < 12f || (at - GracePos(1)).magnitude < 12f)
                {
                    continue;
                }
                // k = 3, 7, 11 and 15 lie flat; the rest stand.
                if (k % 4 == 3)
                {
                    // a pillar lying flat on its side
                    float l = Rand() * 180f;
                    Fx.Cyl(root, at + Vector3.up * 1.3f, 1.3f, 1.3f, 8f + Rand() * 4f, stoneM, 10,
                        Quaternion.Euler(0f, l, 90f), true, true);
                }
                else
                {
                    // Standing height ranges from 3 to 11; the block on top appears only when it
                    // is over 7.
                    float l = 3f + Rand() * 8f;
                    Fx.Cyl(root, at, 1.6f, 1.6f, 0.8f, darkM, 10, null, true, true);           // dark plinth
                    Fx.Cyl(root, at + Vector3.up * 0.8f, 1.25f, 1.15f, l, stoneM, 10,
                        Quaternion.Euler(Rand() * 6f - 3f, 0f, Rand() * 6f - 3f), true, true);
                    if (l > 7f)
                    {
                        // a broken block resting askew on the taller ones
                        Fx.Box(root, at + Vector3.up * (l + 1.2f), new Vector3(1.4f, 1f, 1.1f),
                            stoneM, Quaternion.Euler(20f, Rand() * 90f, 30f));
                    }
                }
            }
            // the golden grass over the field, built into one mesh
            Material g0 = Fx.Mat(Grass, 0.2f, 0.15f);
            Material g1 = Fx.Mat(new Color(0.62f, 0.55f, 0.25f), 0.2f);
            MeshBuilder grass = new MeshBuilder();
            for (int i = 0; i < 260; i++)
            {
                // Taking the square root of a uniform value before the lerp spreads tufts evenly
                // over the ring area between 16 and 116, instead of crowding the inner edge.
                float a = Rand() * 360f, r = Mathf.Lerp(16f, 116f, Mathf.Sqrt(Rand()));
                Vector3 p = Realm.Polar(a, r, 0f);
                // Three blades per tuft, 780 in all, merged into one mesh; the first blade of each
                // uses the darker g1.
                for (int b = 0; b < 3; b++)
                {
                    float h = 0.7f + Rand() * 0.9f;
                    grass.Box(p + new Vector3(Rand() - 0.5f, h * 0.5f, Rand() - 0.5f), new Vector3(0.12f, h, 0.12f),
                        Quaternion.Euler(Rand() * 30f - 15f, Rand() * 180f, Rand() * 30f - 15f), b == 0 ? g1 : g0);
                }
            }
            // Shadows are turned off on the single grass object.
            Fx.NoShadows(grass.Spawn("GoldenGrass", root));

            // golden motes and slow clouds - the lands are always a little lit
            for (int c = 0; c < 4; c++)
            {
                // Four cloud emitters at 45, 135, 225 and 315 degrees. Setting properties through
                // the returned main module copy still changes the particle system.
                var m = Vfx.Smoke(root, Realm.Polar(c * 90f + 45f, 70f, 1.5f), new Color(1f, 0.82f, 0.5f, 0.18f), 3f, new Vector2(8f, 14f), new Vector2(6f, 9f), 34f, 0.3f, true).main;
                // Zero gravity keeps the clouds hanging in place.
                m.gravityModifier = 0f;
            }
            // cinders rising from the broken earth round him
            var cm = Vfx.Smoke(root, new Vector3(0f, 4f, 0f), new Color(1f, 0.88f, 0.45f, 0.9f), 14f, new Vector2(0.15f, 0.35f), new Vector2(4f, 7f), 75f, 0.4f, true).main;
            // Slightly negative gravity makes the cinders drift upward.
            cm.gravityModifier = -0.03f;
        }

        // ================= the Erdtree, distant, behind gold cloud =================
        public override void BuildSkyDecor(Transform decor, float R)
        {
            // Every size and offset in the sky decor is a fraction of R, so the whole tree scales
            // with the sky radius.
            Transform tr = new GameObject("ErdboneTree").transform;
            tr.SetParent(decor, false);
            tr.localPosition = new Vector3(0f, -0.12f * R, 0.72f * R);
            Material lit = Fx.Glow(new Color(1f, 0.86f, 0.5f, 0.75f));
            MeshBuilder tree = new MeshBuilder();
            // three trunks wind about each other as they climb
            for (int s = 0; s < 3; s++)
            {
                // Three trunks start 120 degrees apart at 0.02·R. Each climbs in six segments that
                // twist 2.4 radians in total while the radius shrinks.
                float sa = s * 120f * Mathf.Deg2Rad;
                Vector3 a = new Vector3(Mathf.Cos(sa), 0f, Mathf.Sin(sa)) * 0.02f * R;
                for (int k = 1; k <= 6; k++)
                {
                    float u = k / 6f;
                    Vector3 b = new Vector3(Mathf.Cos(sa + u * 2.4f), 0f, Mathf.Sin(sa + u * 2.4f))
                        * 0.018f * R * (1f - u * 0.4f) + Vector3.up * u * 0.42f * R;
                    // The end radius is computed from u + 0.16, so each segment narrows slightly
                    // toward its top.
                    tree.Limb(a, b, 0.012f * R * (1f - u * 0.35f), 0.012f * R * (1f - (u + 0.16f) * 0.35f), lit, 8);
                    a = b;
                }
            }
            // branches fanning out near the top
            for (int q = 0; q < 7; q++)
            {
                // q from 0 to 6 spreads the branches from −70 to +70 degrees about vertical, all
                // in the tree's x–y plane.
                float sa = (q / 6f - 0.5f) * 140f * Mathf.Deg2Rad;
                Vector3 root = Vector3.up * 0.38f * R;
                Vector3 at = root + new Vector3(Mathf.Sin(sa) * 0.16f * R, Mathf.Cos(sa) * 0.09f * R, 0f);
                tree.Limb(root, at, 0.008f * R, 0.003f * R, lit, 6);
            }
            tree.Spawn("Trunk", tr);
            // glowing golden clusters of foliage across the crown
            Material gold = Fx.Glow(new Color(1f, 0.8f, 0.35f, 0.35f));
            // Fixed seeds 2 and 12 give the same crown and motes every time, independent of the
            // rng passed to BuildSet.
            System.Random rr = new System.Random(2);
            for (int q = 0; q < 9; q++)
            {
                Vector3 at = new Vector3(((float)rr.NextDouble() - 0.5f) * 0.32f * R,
                    0.47f * R + (float)rr.NextDouble() * 0.08f * R,
                    ((float)rr.NextDouble() - 0.5f) * 0.05f * R);
                Fx.Egg(tr, at, new Vector3(0.09f, 0.05f, 0.05f) * R * (0.8f + (float)rr.NextDouble() * 0.5f), gold);
            }
            // a faint golden disc behind the tree that always faces the camera
            Fx.Disc(tr, new Vector3(0f, 0.45f, -0.02f) * R, 0.26f * R, Fx.Glow(new Color(1f, 0.75f, 0.3f, 0.16f)),
                40, Quaternion.Euler(-90f, 0f, 0f)).AddComponent<FaceCamera>();
            // motes drifting through the golden air
            Material dustM = Fx.Glow(new Color(1f, 0.9f, 0.55f, 0.6f));
            System.Random r = new System.Random(12);
            for (int d = 0; d < 30; d++)
            {
                // A negative x rotation tips forward upward, so motes sit between 4 and 44 degrees
                // above the horizon at 0.64·R.
                Vector3 dir = Quaternion.Euler(-(float)r.NextDouble() * 40f - 4f, (float)r.NextDouble() * 360f, 0f) * Vector3.forward;
                GameObject dust = Fx.Ball(decor, dir * R * 0.64f, R * (0.002f + (float)r.NextDouble() * 0.003f),
                    dustM, 5, 6);
                Bob b = dust.AddComponent<Bob>();
                // Using the index as the phase keeps the motes from bobbing in step.
                b.amplitude = R * 0.006f; b.speed = 0.4f + (float)r.NextDouble() * 0.5f; b.phase = d;
            }
        }

        // his markings are gold and pale gold, never red, to read as the Elden Lord
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // The checks run in order: eye, mouth, dark, then everything else. An eye with Glint
            // set turns white with stronger emission instead of gold.
            if (info.Eye)
            {
                return Fx.Mat(info.Glint ? Color.white : Gold, 0.95f, info.Glint ? Color.white : Gold,
                    info.Glint ? 6f : 4f);
            }
            if (info.Mouth)
            {
                return Fx.Mat(new Color(0.35f, 0.14f, 0.1f), 0.4f);
            }
            if (info.Dark)
            {
                return Fx.Mat(new Color(0.12f, 0.09f, 0.06f), 0.5f);
            }
            // Every other part keeps 28% of its own colour and takes 72% from Tarnish.
            return Fx.Mat(Color.Lerp(info.Color, Tarnish, 0.72f), 0.45f, Gold, 0.12f);
        }

        // the Elden Ring on his head and a tattered cape
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // a golden rune ring behind his head, with a gap in it
            GameObject haloGo = new GameObject("RuneHalo");
            Material haloM = Fx.Mat(Gold, 0.8f, Gold, 2.5f);
            MeshBuilder b = new MeshBuilder();
            // Thirty 12-degree segments make a full circle. Skipping d = 22 to 25 leaves a
            // 48-degree gap.
            for (int d = 0; d < 30; d++)
            {
                if (d >= 22 && d <= 25)
                {
                    continue;       // the gap of the Elden Ring
                }
                float a0 = d * 12f * Mathf.Deg2Rad, a1 = (d + 1) * 12f * Mathf.Deg2Rad;
                b.Limb(new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f) * 3.6f, new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f) * 3.6f, 0.14f, 0.14f, haloM, 6);
                // Spikes sit at every third segment, 4.3 out from the 3.6 ring. d = 24 falls in
                // the gap, so 9 spikes are built.
                if (d % 3 == 0)
                {
                    b.Box(new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f) * 4.3f, new Vector3(0.35f, 0.9f, 0.12f),
                        Quaternion.Euler(0f, 0f, d * 12f - 90f), haloM);
                }
            }
            b.Spawn("Ring", haloGo.transform);
            Fx.NoShadows(haloGo);
            // The stored transform is what UpdateCocoaExtras spins, and the −10 tilt set here is
            // kept there.
            halo = OnPart(parts.Head, haloGo, parts.HeadCenter + new Vector3(0f, 1.6f, -2.8f), Quaternion.Euler(-10f, 0f, 0f)).transform;

            // a cape, and the faint gold light around him
            GameObject capeGo = new GameObject("Cape");
            Material capeM = Fx.Mat(new Color(0.22f, 0.12f, 0.08f), 0.15f);
            Material gild = Fx.Mat(Tarnish, 0.5f, Gold, 0.4f);
            Fx.Box(capeGo.transform, Vector3.zero, new Vector3(6.4f, 0.6f, 1.2f), gild); // his back, gilded
            System.Random rr = new System.Random(3);
            for (int c = 0; c < 7; c++)
            {
                // Seven strips from x = −2.7 to 2.7, 0.9 apart, each 4.5 to 7 long; seed 3 keeps
                // the ragged edge the same each build.
                float x = -2.7f + c * 0.9f;
                float hh = 4.5f + (float)rr.NextDouble() * 2.5f;
                Fx.Box(capeGo.transform, new Vector3(x, -hh * 0.5f, -0.2f), new Vector3(0.95f, hh, 0.15f), capeM,
                    Quaternion.Euler(0f, 0f, ((float)rr.NextDouble() - 0.5f) * 6f));
            }
            // UpdateCocoaExtras sways the cape around this same −70 degree base.
            cape = OnPart(parts.Torso, capeGo, parts.BodyCenter + new Vector3(0f, 3f, 1f), Quaternion.Euler(-70f, 0f, 0f)).transform;
            Fx.Light(extras, new Vector3(0f, 9f, 2f), Gold, 26f, 2.2f);
            var b2 = Vfx.Smoke(extras, new Vector3(0f, 6f, 0f), new Color(1f, 0.85f, 0.4f, 0.8f), 5f, new Vector2(0.15f, 0.35f), new Vector2(1.5f, 2.5f), 4f, 0.8f, true).main;
            b2.gravityModifier = -0.1f;
        }

        public override void UpdateCocoaExtras(Transform extras, float t)
        {
            if (halo)
            {
                // Spins 25 degrees per second about its own z while keeping the −10 tilt.
                halo.localRotation = Quaternion.Euler(-10f, 0f, t * 25f);
            }
            if (cape)
            {
                // Two sine waves with different rates move the pitch by ±6 and the roll by ±3.
                cape.localRotation = Quaternion.Euler(-70f + Mathf.Sin(t * 1.7f) * 6f, 0f, Mathf.Sin(t * 1.1f) * 3f);
            }
        }

        // ============ the props ============
        public override string PropContext(int slot, int state)
        {
            // Any slot that is not SlotCrit gets the Grace prompt.
            if (slot == SlotCrit)
            {
                return "Critical Strike (visceral attack)";
            }
            return "Rest at the Site of Grace";
        }

        // the Critical Strike is only offered while his stance is broken
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            if (slot == SlotCrit)
            {
                // Returns false when net is missing.
                return net && net.step == StepBroken;
            }
            return state == 1;      // only a lit Grace is a Grace
        }

        /// <summary>
        /// A radius of 6 for the strike and 3.4 for a Grace.
        /// </summary>
        public override float PropRadius(int slot)
        {
            // the Critical Strike has a wider reach than a Grace
            return slot == SlotCrit ? 6f : 3.4f;
        }

        // the Critical Strike spot follows him, a few paces in front of his feet
        public override bool PropFollow(int slot, int state, GauntletNet net, out Vector3 pos)
        {
            // Only the strike moves; returning false leaves Graces where they were spawned.
            pos = default(Vector3);
            if (slot != SlotCrit)
            {
                return false;
            }
            CocoaPhaseController cpc = CocoaPhaseController.Active;
            if (!cpc)
            {
                // no boss yet: keep the one it spawned by
                return false;
            }
            Vector3 f = cpc.transform.forward;
            f.y = 0f;
            // If the boss faces almost straight up or down, the flattened forward is near zero, so
            // world forward is used instead.
            if (f.sqrMagnitude < 0.01f)
            {
                f = Vector3.forward;
            }
            // Example: boss at (10, 20, 0) facing +x gives foot (10, 14.5, 0), then pos (17.5,
            // CocoaArena.Center.y, 0).
            Vector3 foot = cpc.transform.position + Vector3.down * 5.5f;
            pos = new Vector3(foot.x, CocoaArena.Center.y, foot.z) + f.normalized * 7.5f;
            return true;
        }

        public override void BuildProp(Transform visual, int slot, int state)
        {
            if (slot == SlotCrit)
            {
                // the Golden Rune glowing in the dark
                Fx.FlatRing(visual, Vector3.up * 0.12f, 4.5f, 0.6f, Fx.Glow(new Color(1f, 0.85f, 0.4f, 0.85f)));
                Fx.Disc(visual, Vector3.up * 0.1f, 4.5f, Fx.Glow(new Color(1f, 0.85f, 0.4f, 0.2f)));
                Fx.Hoop(visual, new Vector3(0f, 8f, -1.5f), 1.6f, 0.18f, Fx.Glow(new Color(1f, 0.9f, 0.5f, 0.95f)),
                    null, 40).AddComponent<Spin>().axis = Vector3.forward;
                Fx.Text(visual, new Vector3(0f, 4.5f, 0f), "CRITICAL STRIKE", PaleGold, 0.9f, true);
                Fx.Light(visual, new Vector3(0f, 3f, 0f), Gold, 14f, 3f);
            }
            else
            {
                Material darkM = Fx.Mat(DarkStone, 0.1f), stoneM = Fx.Mat(new Color(0.5f, 0.48f, 0.45f), 0.7f);
                for (int c = 0; c < 6; c++)
                {
                    Fx.Box(visual, Quaternion.Euler(0f, c * 60f, 0f) * new Vector3(0f, 0.25f, 1.6f), new Vector3(0.8f, 0.5f, 0.6f),
                        darkM, Quaternion.Euler(0f, c * 60f, 0f));     // the ring of rocks
                }
                Fx.Box(visual, new Vector3(0.3f, 1.2f, 0f), new Vector3(0.14f, 2.4f, 0.4f), stoneM,
                    Quaternion.Euler(0f, 0f, 12f));                // a broken one standing cockeyed
                // State 1 builds the lit Grace with flame, smoke, light and label; any other state
                // builds the cold ember.
                if (state == 1)
                {
                    // lit: the golden flame over the tarnished bowl
                    GameObject flame = Fx.Ball(visual, new Vector3(0f, 1.6f, 0f), 0.3f, Fx.Glow(new Color(1f, 0.97f, 0.85f, 0.95f)), 6, 8);
                    Fx.Ball(flame.transform, Vector3.zero, 0.6f, Fx.Glow(new Color(1f, 0.8f, 0.35f, 0.4f)), 6, 8);
                    // The halo ball is a child of the flame, so it bobs with it.
                    flame.AddComponent<Bob>().amplitude = 0.25f;
                    var fm = Vfx.Smoke(visual, new Vector3(0f, 1.5f, 0f), new Color(1f, 0.85f, 0.4f, 0.9f), 18f, new Vector2(0.15f, 0.4f), new Vector2(0.8f, 1.4f), 0.3f, 1.2f, true).main;
                    fm.gravityModifier = -0.2f;
                    Fx.Light(visual, new Vector3(0f, 2f, 0f), Gold, 16f, 3.5f);
                    Fx.Text(visual, new Vector3(0f, 3.4f, 0f), "Site of Grace", PaleGold, 0.6f, true);
                }
                else
                {
                    // unlit and spent: cold
                    Fx.Ball(visual, new Vector3(0f, 0.6f, 0f), 0.2f, Fx.Glow(new Color(1f, 0.6f, 0.3f, 0.5f)), 5, 6);
                    Fx.Light(visual, new Vector3(0f, 1f, 0f), new Color(1f, 0.55f, 0.25f), 5f, 0.8f);
                }
            }
        }

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // Clients read only the synced net values, because the stance fields live on the
            // server.
            float stance = net.f[F_Stance], poise = net.f[F_Lock];
            // Priority runs broken, then poise lock, then the normal meter.
            if (net.step == StepBroken)
            {
                hud.Bar(0, "STANCE BROKEN - Critical Strike at his head!", 1f, new Color(1f, 0.55f, 0.2f));
            }
            else if (poise > 0f)
            {
                // The fill rises as the lock runs out. With 9 s left it shows 1 − 9/12 = 0.25, and
                // CeilToInt turns 8.2 s into 9s.
                hud.Bar(0, "Stance - his poise is restored (" + Mathf.CeilToInt(poise) + "s)", 1f - poise / PoiseLock, new Color(0.55f, 0.5f, 0.45f));
            }
            else
            {
                // The meter fills in proportion to stance over 100, so 42 shows as 0.42.
                hud.Bar(0, "Stance  " + stance.ToString("0") + "/100", stance / 100f, Gold);
            }
            // The line shows both counters and both Grace timers.
            hud.Line("Stance breaks: " + net.i[I_Breaks] + "  ·  Critical strikes: " + net.i[I_Crits] + "  ·  Grace: west " + G(net, 0) + "  east " + G(net, 1));
        }

        private string G(GauntletNet net, int k)
        {
            // The label comes from the synced cooldown, not the prop state. Both turn over at the
            // same graceReadyAt, so they differ by at most one 0.15 s sync.
            float r = net.f[F_Grace + k];
            // Zero or less shows "lit"; otherwise the seconds left, rounded up.
            return r <= 0f ? "<color=#FFD87A>lit</color>" : "<color=#A09080>" + Mathf.CeilToInt(r) + "s</color>";
        }

        /// <summary>
        /// Effects only: no realm state changes here. Only pos is used; a and b are ignored by
        /// every case.
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                case EvBreak:
                    GauntletHud.Say("STANCE BROKEN", Gold, 2.5f);
                    CosmicFx.Shockwave(pos, Gold, 30f, 0.8f);
                    Vfx.Burst(pos + Vector3.up * 3f, Gold, Color.white, 120, new Vector2(8f, 24f),
                        new Vector2(0.4f, 1.4f), new Vector2(0.6f, 1.4f));
                    // The sound is tied to the active boss object when there is one, and to null
                    // otherwise.
                    Util.PlaySound("Play_merc_m2_uppercut", CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
                    break;
                case EvCrit:
                    GauntletHud.Say("CRITICAL STRIKE!", new Color(1f, 0.7f, 0.25f), 2.5f);
                    for (int i = 0; i < 4; i++)
                    {
                        Vfx.Burst(pos + Vector3.up * i, Blood, new Color(1f, 0.95f, 0.7f), 90, new Vector2(10f, 30f),
                            new Vector2(0.4f, 1.6f), new Vector2(0.8f, 1.8f));
                    }
                    // A flash and a shockwave follow the four stacked bursts, which rise 1 unit
                    // apart.
                    Vfx.Flash(pos, Gold, 70f, 10f, 0.8f);
                    CosmicFx.Shockwave(pos, Blood, 22f, 0.6f);
                    Util.PlaySound("Play_merc_sword_impact", CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
                    break;
                case EvGrace:
                    // a Site of Grace used: a pillar of light and a golden burst
                    Vfx.LightPillar(pos, 2.2f, 1.4f);
                    Vfx.Burst(pos + Vector3.up * 2f, Gold, Color.white, 50, new Vector2(3f, 8f), new Vector2(0.3f, 0.8f), new Vector2(0.8f, 1.6f));
                    break;
                case EvGraceLit:
                    Vfx.Burst(pos + Vector3.up * 1.6f, Gold, Color.white, 30, new Vector2(2f, 6f), new Vector2(0.3f, 0.7f), new Vector2(0.6f, 1.2f));
                    break;
                case EvPoise:
                    // The grey-gold burst plays at the boss when he recovers from a break.
                    Vfx.Burst(pos, new Color(0.8f, 0.75f, 0.65f), Gold, 40, new Vector2(4f, 10f), new Vector2(0.3f, 0.8f), new Vector2(0.5f, 1f));
                    break;
            }
        }

        // ================= server =================
        public override void ServerStart(RealmContext ctx)
        {
            // Resets every server field, so a realm that is run again starts clean.
            stance = 0f;
            // The budget starts full, so the first second can add the whole 14 at once.
            stanceBudget = CapPerSecond;
            // A last-hit time 10 s in the past means the decay condition is already met.
            lastHit = -10f;
            breakAt = -10f;
            lockUntil = 0f;
            broken = false;
            nextSync = 0f;
            for (int k = 0; k < 2; k++)
            {
                graceReadyAt[k] = 0f;
                // Both Graces spawn in state 1, lit.
                ctx.SpawnProp(k, GracePos(k), 1, k == 0 ? 30f : -30f);
            }
            // The step is reset only when a net object exists.
            if (ctx.Net)
            {
                ctx.Net.step = StepFight;
                ctx.Net.Dirty();
            }
        }

        /// <summary>
        /// Each tick runs in order: budget refill, decay, break recovery, Grace relighting, then
        /// the throttled sync.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net)
            {
                return;
            }
            // Refill is capped at one second's worth. At dt = 0.02 a tick adds 0.28.
            stanceBudget = Mathf.Min(CapPerSecond, stanceBudget + CapPerSecond * dt);
            // his stance settles back when nothing is hitting him
            if (!broken && stance > 0f && ctx.Time - lastHit > DecayDelay)
            {
                stance = Mathf.Max(0f, stance - DecayRate * dt);
            }
            if (broken)
            {
                // The 0.6 s floor keeps the BossStunned test from ending the break in its first
                // moments; after that, the stun ending early also ends the break.
                if (ctx.Time >= breakAt + BreakStun || (ctx.Time > breakAt + 0.6f && !ctx.BossStunned))
                {
                    // the stun ran out, or the blow was taken and he is back on his feet
                    broken = false;
                    stance = 0f;
                    // Starts the poise lock: AddStance refuses gains for the next 12 s.
                    lockUntil = ctx.Time + PoiseLock;
                    // The strike prop is removed whether or not anyone used it.
                    ctx.RemoveProp(SlotCrit);
                    net.step = StepFight;
                    ctx.Event(EvPoise, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot);
                    net.Dirty();
                }
            }
            // A Grace relights only if its prop exists, is in state 0 and its cooldown has passed.
            for (int k = 0; k < 2; k++)
            {
                RealmProp g = ctx.Prop(k);
                if (g && g.state == 0 && ctx.Time >= graceReadyAt[k])
                {
                    ctx.SetPropState(k, 1);        // the cold Grace wakes gold again
                    ctx.Event(EvGraceLit, GracePos(k));
                }
            }
            if (ctx.Time >= nextSync)
            {
                // Syncing happens at most every 0.15 s; while broken the meter is pinned at 100.
                nextSync = ctx.Time + 0.15f;
                net.f[F_Stance] = broken ? 100f : stance;
                // Remaining lock and Grace cooldowns are clamped at 0, which is what the HUD
                // treats as "lit" or "no lock".
                net.f[F_Lock] = Mathf.Max(0f, lockUntil - ctx.Time);
                for (int k = 0; k < 2; k++)
                {
                    net.f[F_Grace + k] = Mathf.Max(0f, graceReadyAt[k] - ctx.Time);
                }
                net.Dirty();
            }
        }

        public override void OnDamageDealt(RealmContext ctx, DamageReport report)
        {
            // Only damage to the current boss counts.
            if (report == null || !ctx.Boss || report.victimBody != ctx.Boss)
            {
                return;
            }
            // Only damage from player bodies counts.
            if (!report.attackerBody || !CocoaCosmos.IsPlayer(report.attackerBody))
            {
                return;
            }
            // each hit adds a little, limited by what is left of this second's budget
            float add = Mathf.Min(PerHit, stanceBudget);
            if (add <= 0f)
            {
                return;
            }
            // The budget is spent before AddStance checks broken or lock state, so hits during
            // those times still draw it down.
            stanceBudget -= add;
            AddStance(ctx, add);
        }

        /// <summary>
        /// Every stance gain passes through here; AutoTest calls it directly and skips the budget.
        /// </summary>
        private void AddStance(RealmContext ctx, float amount)
        {
            // Nothing is added without a net, while broken, or during the poise lock.
            if (!ctx.Net || broken || ctx.Time < lockUntil)
            {
                return;
            }
            // Stance is clamped at 100, and reaching 100 breaks him in the same call.
            stance = Mathf.Min(100f, stance + amount);
            lastHit = ctx.Time;
            if (stance >= 100f)
            {
                Break(ctx);
            }
        }

        /// <summary>
        /// Break sets the server flag and the net step together, which the strike prop's
        /// availability and OnInteract both check.
        /// </summary>
        private void Break(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            broken = true;
            breakAt = ctx.Time;
            stance = 100f;
            net.step = StepBroken;
            net.i[I_Breaks]++;
            // The meter is written right away instead of waiting for the next sync.
            net.f[F_Stance] = 100f;
            net.Dirty();
            ctx.Stun(BreakStun, CocoaAnimator.Pose.Dazed);
            ctx.Expose(BreakStun, 4f);
            // Spawned in state 0 at the boss foot; PropFollow then keeps moving it in front of
            // him.
            ctx.SpawnProp(SlotCrit, ctx.BossFoot, 0);
            ctx.Event(EvBreak, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot);
            ctx.Say("<color=#FFD25A><size=120%>STANCE BROKEN!</size></color> <style=cIsUtility>Get to his head and press Interact for a Critical Strike!</style>");
        }

        /// <summary>
        /// Handles both prop kinds: the strike and the two Graces.
        /// </summary>
        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            if (!prop || !net)
            {
                return;
            }
            // "Someone" is used in messages when there is no body.
            string name = who ? who.GetUserName() : "Someone";
            if (prop.slot == SlotCrit)
            {
                // Both the server flag and the net step must show a break.
                if (!broken || net.step != StepBroken)
                {
                    return;
                }
                // The prop is removed before the counter and damage, ending the strike window for
                // this break.
                ctx.RemoveProp(SlotCrit);
                net.i[I_Crits]++;
                net.Dirty();
                ctx.Event(EvCrit, ctx.Boss ? ctx.Boss.corePosition + Vector3.up * 3f : ctx.BossFoot);
                ctx.Damage(0.1f, "<color=#FFD25A><size=115%>CRITICAL STRIKE!</size></color> <style=cIsDamage>" + name + " drives a visceral attack into the Elden Lord.</style>");
            }
            else if (prop.slot == SlotGrace || prop.slot == SlotGrace + 1)
            {
                // The slot doubles as the grace index.
                int k = prop.slot;
                // Only a lit Grace touched by a real body works.
                if (prop.state != 1 || !who)
                {
                    return;
                }
                // Heals 60 (the message calls it +60% health) and gives 4 s of ArmorBoost.
                ctx.HealPlayer(who, 60f);
                ctx.Buff(who, RoR2Content.Buffs.ArmorBoost, 4f);
                // State 0 makes PropAvailable false until ServerUpdate relights it at
                // graceReadyAt.
                ctx.SetPropState(prop.slot, 0);     // lit -> spent
                graceReadyAt[k] = ctx.Time + GraceCooldown;
                ctx.Event(EvGrace, GracePos(k));
                ctx.Say("<color=#FFD87A>" + name + " rests at a Site of Grace.</color> <style=cIsHealing>(+60% health, armour)</style>");
            }
        }

        /// <summary>
        /// Clears the break flag and the strike prop; the Graces are left as they are.
        /// </summary>
        public override void ServerEnd(RealmContext ctx)
        {
            broken = false;
            ctx.RemoveProp(SlotCrit);
        }

        /// <summary>
        /// A scripted run: take the strike while broken, otherwise push stance and use whichever
        /// Grace is on the current turn.
        /// </summary>
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            if (broken)
            {
                RealmProp c = ctx.Prop(SlotCrit);
                if (c)
                {
                    OnInteract(ctx, c, player);
                }
                return;
            }
            // Pushes lockUntil one second ahead of each call that arrives during the lock.
            if (ctx.Time < lockUntil)
            {
                lockUntil = ctx.Time + 1f;      // hold the poise window open for the test
                return;
            }
            // 45 per call breaks him on the third call from zero: 45, 90, then clamped to 100.
            AddStance(ctx, 45f);
            // The cast applies to t first, so the Grace alternates every 6 s. For example, t =
            // 13.5 gives 13 / 6 = 2, then 2 % 2 = 0, which is the west Grace.
            int k = (int)t / 6 % 2;
            RealmProp g = ctx.Prop(k);
            if (g && g.state == 1)
            {
                OnInteract(ctx, g, player);
            }
        }

        // ================= Cocoa's attacks =================
        public override int AttackCount => 4;
        /// <summary>
        /// Kind 1 is GoldenLances in MakeAttack.
        /// </summary>
        public override int SignatureKind => 1;
        public override float AttackInterval => 3.1f;

        /// <summary>
        /// Within 22 units: 40% slam, 20% rings, 20% lances, 20% dash. Farther: 40% lances, 30%
        /// dash, 15% rings, 15% slam.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            float roll = UnityEngine.Random.value;
            // up close is his short work; across his field are the Golden Lances and the dash
            if (dist < 22f)
            {
                return roll < 0.4f ? 0 : roll < 0.6f ? 2 : roll < 0.8f ? 1 : 3;
            }
            return roll < 0.4f ? 1 : roll < 0.7f ? 3 : roll < 0.85f ? 2 : 0;
        }

        /// <summary>
        /// Kind 3, or any value outside 0 to 2, gives RuneDash.
        /// </summary>
        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case 0:
                    return new DelayedSlam();
                case 1:
                    return new GoldenLances();
                case 2:
                    return new HaloRings();
                default:
                    return new RuneDash();
            }
        }

        private static GameObject ConeMark(Vector3 origin, Vector3 dir, float range, float halfAngle, Color c)
        {
            // The mark is flattened to just above arena height, whatever height origin has.
            origin = new Vector3(origin.x, CocoaArena.Center.y + 0.16f, origin.z);
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = Vector3.forward;
            }
            dir.Normalize();
            // At least 8 steps per side, more for wide cones. Half = 35 gives ceil(11.67) = 12, so
            // 25 rays across 70 degrees.
            int seg = Mathf.Max(8, Mathf.CeilToInt(halfAngle / 3f));
            List<Vector3> outer = new List<Vector3>();
            List<Vector3> inner = new List<Vector3>();
            List<Vector3> mid = new List<Vector3>();
            for (int i = 0; i <= seg * 2; i++)
            {
                Vector3 d = Quaternion.Euler(0f, -halfAngle + (i * halfAngle / seg), 0f) * dir;
                // The outer list holds points 1.5 from the origin, the inner list points at full
                // range, and mid points 0.8 short of range.
                outer.Add(origin + d * 1.5f);
                inner.Add(origin + d * range);
                mid.Add(origin + (d * (range - 0.8f)) + Vector3.up * 0.01f);
            }
            MeshBuilder b = new MeshBuilder();
            // A faint fill across the whole cone and a bright band along its far edge.
            b.Strip(outer, inner, Fx.Glow(new Color(c.r, c.g, c.b, 0.22f)), true);
            b.Strip(mid, inner, Fx.Glow(new Color(c.r, c.g, c.b, 0.85f)), true);
            GameObject go = b.Spawn("ConeMark");
            Fx.NoShadows(go);
            // Destroyed after 12 s no matter what the attack does.
            Object.Destroy(go, 12f);
            return go;
        }

        private static GameObject Lance()
        {
            GameObject go = new GameObject("GoldenLance");
            Material m = Fx.Mat(Gold, 0.85f, Gold, 3f);
            Fx.Cyl(go.transform, Vector3.zero, 0.02f, 0.45f, 2.2f, m, 8, null, false, true);
            Fx.Cyl(go.transform, new Vector3(0f, 2.2f, 0f), 0.2f, 0.2f, 9f, m, 8, null, false, true);
            Fx.Box(go.transform, new Vector3(0f, 2.4f, 0f), new Vector3(1.6f, 0.25f, 0.25f), m);
            Fx.Cyl(go.transform, Vector3.zero, 0.7f, 0.1f, 11f, Fx.Glow(new Color(1f, 0.85f, 0.4f, 0.18f)), 8, null, false, true);
            Fx.Light(go.transform, new Vector3(0f, 2f, 0f), Gold, 12f, 3f);
            Fx.NoShadows(go);
            // Each lance visual removes itself after 10 s.
            Object.Destroy(go, 10f);
            return go;
        }

        // DELAYED SLAM: a marked cone, a random wait, then the strike
        private class DelayedSlam : AttackScript
        {
            private const float Rise = 0.5f;
            private const float Reach = 24f;
            private const float Half = 35f;
            private float hitAt;
            private Vector3 dir;
            private GameObject glow;
            private GameObject cone;
            private Light light;

            public override float Duration => hitAt + 0.9f;

            public override void Enter()
            {
                // The strike lands between 1.7 and 2.9 s in, and the attack lasts 0.9 s longer.
                hitAt = Rise + Range(Rng(0), 1.2f, 2.4f);
                // dir runs flat from B toward A; under 1 unit apart, Fwd is used instead.
                dir = Flat(A - B);
                if (dir.sqrMagnitude < 1f)
                {
                    dir = Fwd;
                }
                dir.Normalize();
                Pose(CocoaAnimator.Pose.GrabCharge, hitAt, Rise);
                cone = Keep(R02_Elden.ConeMark(B, dir, Reach, Half, Gold));
                glow = Keep(Fx.Orb(Gold, 1.2f, false));
                light = Fx.Light(glow.transform, Vector3.zero, Gold, 20f, 1f);
                Sound("Play_imp_overlord_teleport_start");
            }

            public override void Frame(float t)
            {
                if (!glow)
                {
                    return;
                }
                // f climbs from 0 to 1 by the hit: the orb grows from 0.5 to 1.7 scale and the
                // light from 1 to 7.
                float f = Mathf.Clamp01(t / hitAt);
                // Shaking only happens between the rise and the hit, and grows with f.
                Vector3 shake = t > Rise && t < hitAt
                    ? new Vector3(Mathf.Sin(t * 71f), Mathf.Sin(t * 53f), Mathf.Sin(t * 67f)) * 0.25f * f
                    : Vector3.zero;
                glow.transform.position = Head() + Fwd * 2.5f + Vector3.up * 1.5f + shake;
                glow.transform.localScale = Vector3.one * (0.5f + f * 1.2f);
                if (light)
                {
                    light.intensity = 1f + f * 6f;
                }
                if (t > hitAt)
                {
                    Object.Destroy(glow);
                }
            }

            public override void Fixed(float t)
            {
                // He holds position every tick, and turns only during the first 0.5 s.
                Stop();
                if (t < Rise)
                {
                    Face(B + dir * 10f, 360f);
                }
                // The bite pose starts 0.25 s before the hit so it peaks on the strike.
                if (Passed(hitAt - 0.25f))
                {
                    Pose(CocoaAnimator.Pose.Bite, 0.8f, 0.3f);
                }
                if (Passed(hitAt))
                {
                    // The hit uses the same reach and half-angle as the cone mark drawn in Enter.
                    HitCone(B, dir, Reach, Half, 4.5f, 2600f, 0f);
                    if (cone)
                    {
                        Object.Destroy(cone);
                    }
                    Bark(1f, 0.75f, false);
                    Sound("Play_beetle_queen_attack1");
                    // Four blasts 5.5 apart, from 5.5 to 22, all inside the 24 reach.
                    for (int k = 1; k <= 4; k++)
                    {
                        Fx.Boom(B + dir * (k * 5.5f) + Vector3.up, 3f + k, Gold);
                    }
                }
            }
        }

        // GOLDEN LANCES: volleys thrown upward that fall where you stand
        private class GoldenLances : AttackScript
        {
            private GameObject[] lances;
            public override float Duration => 4.4f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.AuraFarm, 1.4f, 0.5f);
                System.Random rr = Rng(0);
                // Next(3) gives 0 to 2, so 4 to 6 lances.
                int n = 4 + rr.Next(3);
                lances = new GameObject[n];
                for (int i = 0; i < n; i++)
                {
                    // k is a per-iteration copy, so each closure refers to its own lance.
                    int k = i;
                    Vector3 mark;
                    if (Points != null && Points.Length > 0)
                    {
                        int j = i % Points.Length;
                        // Each mark leads along the matching velocity. The lead uses integer
                        // division: with 2 points, i = 0 and 1 lead by 0.5 while i = 2 and 3 lead
                        // by 0.75. A random ±4 offset is added.
                        mark = Points[j] + (j < Velocities.Length ? Velocities[j] : Vector3.zero) * (0.5f + 0.25f * (i / Points.Length))
                            + new Vector3(Range(rr, -4f, 4f), 0f, Range(rr, -4f, 4f));
                    }
                    else
                    {
                        // Without points, marks scatter within ±10 of A.
                        mark = A + new Vector3(Range(rr, -10f, 10f), 0f, Range(rr, -10f, 10f));
                    }
                    Vector3 point = OnPlatform(Ground(mark), 4f);
                    // Lances land 0.28 s apart starting at 1.5; the sixth lands at 2.9.
                    float at = 1.5f + i * 0.28f;
                    // each spear's mark shows a second before it lands; its blast follows a second later
                    Strikes.Add(new Strike()
                    {
                        At = at, Pos = point, Radius = 3.6f, Coef = 2.5f, Color = Gold, Shown = at - 1f,
                        Visual = () => lances[k] = Lance(), FallHeight = 50f, Travel = 0.55f, KeepVisual = true,
                        OnImpact = (Vector3 p) =>
                        {
                            Vfx.Burst(p + Vector3.up, Gold, Color.white, 30, new Vector2(4f, 12f), new Vector2(0.3f, 0.9f), new Vector2(0.4f, 0.9f));
                        }
                    });
                    // The second blast, radius 7.5, comes 1 s after the fall and clears that
                    // lance's visual; the last one ends at 3.9, inside the 4.4 duration.
                    Strikes.Add(new Strike()
                    {
                        At = at + 1f, Pos = point, Radius = 7.5f, Coef = 3f, Color = new Color(1f, 0.65f, 0.2f), Shown = at,
                        OnImpact = (Vector3 p) =>
                        {
                            if (lances[k])
                            {
                                Object.Destroy(lances[k]);
                            }
                            CosmicFx.Shockwave(p + Vector3.up, Gold, 9f, 0.4f);
                        }
                    });
                }
            }

            /// <summary>
            /// He stays in place and turns toward the target at 200.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                CharacterBody tb = Target;
                if (tb)
                {
                    Face(tb.corePosition, 200f);
                }
                // At 0.4 s he barks and gold converges above his head.
                if (Passed(0.4f))
                {
                    Bark(0.9f, 0.9f, false);
                    Vfx.Converge(Head() + Vector3.up * 6f, Gold, Color.white, 10f, 0.9f);
                }
            }
        }

        // HALO RINGS: three expanding golden rings - the cast of the Elden Ring
        private class HaloRings : AttackScript
        {
            private GameObject flare;
            public override float Duration => 3.4f;

            public override void Enter()
            {
                // The bark pose is held for the whole attack.
                Pose(CocoaAnimator.Pose.Bark, Duration, 0.5f);
                for (int i = 0; i < 3; i++)
                {
                    // Rings launch at 1.0, 1.45 and 1.9 s from B. At 30 per second each takes 3.5
                    // s to reach 105.
                    Waves.Add(new RingWave()
                    {
                        At = 1f + i * 0.45f, Center = B, Speed = 30f, MaxRadius = 105f,
                        Height = 1.8f, Coef = 2.2f, Color = Gold
                    });
                }
                flare = Keep(Fx.Hoop(null, Head() + Vector3.up * 3f, 2f, 0.3f, Fx.Glow(new Color(1f, 0.85f, 0.4f, 0.9f)),
                    Quaternion.Euler(90f, 0f, 0f), 40));
                Vfx.Converge(Head(), Gold, Color.white, 12f, 0.9f);
            }

            public override void Frame(float t)
            {
                if (!flare)
                {
                    return;
                }
                flare.transform.position = Head() + Vector3.up * 3f;
                // The flare grows over the first second to 3.5 times scale and is removed after
                // 2.4 s.
                flare.transform.localScale = Vector3.one * (1f + Mathf.Clamp01(t / 1f) * 2.5f);
                if (t > 2.4f)
                {
                    Object.Destroy(flare);
                }
            }

            public override void Fixed(float t)
            {
                Stop();
                // The three Passed checks match the wave start times set in Enter.
                if (Passed(1f) || Passed(1f + 0.45f) || Passed(1f + 0.9f))
                {
                    Bark(0.8f, 1.1f, false);
                    Sound("Play_vagrant_R_explode");
                }
            }
        }

        // RUNE DASH: he winds up, then dashes through and past his target, and the
        // runes left along his path burst behind him
        private class RuneDash : AttackScript
        {
            /// <summary>
            /// The dash starts at 1.1 s and lasts 0.45 s; each rune bursts 0.75 s after he passes
            /// it.
            /// </summary>
            private const float DashAt = 1.1f;
            private const float DashTime = 0.45f;
            private const float RuneDelay = 0.75f;
            private Vector3 from;
            private Vector3 to;

            public override float Duration => 2.8f;

            public override void Enter()
            {
                from = B;
                Vector3 d = Flat(A - from);
                if (d.sqrMagnitude < 1f)
                {
                    d = Fwd;
                }
                // The end point lies 24 past A, clamped to 40–90 from the start. Example: 10 away
                // gives 40, 30 gives 54, and 80 gives 90.
                to = OnPlatform(from + d.normalized * Mathf.Clamp(d.magnitude + 24f, 40f, 90f), 8f);
                // The lane hits once, at the dash's midpoint in time, 1.325 s.
                Lanes.Add(new Lane()
                {
                    From = from, To = to, Width = 6f, Coef = 3.5f, At = DashAt + DashTime * 0.5f, Color = Gold, Boom = false
                });
                float len = (to - from).magnitude;
                // One rune every 9 units, at least 3. A 54-unit path gives 6 runes, the last
                // bursting at 2.3 s, inside the 2.8 duration.
                int n = Mathf.Max(3, Mathf.FloorToInt(len / 9f));
                for (int j = 1; j <= n; j++)
                {
                    float u = j / (float)n, s = DashAt + DashTime * u;
                    Strikes.Add(new Strike()
                    {
                        At = s + RuneDelay, Pos = Vector3.Lerp(from, to, u), Radius = 4.6f, Coef = 2.2f,
                        Color = new Color(1f, 0.75f, 0.3f), Shown = s,
                        OnImpact = (Vector3 p) => { Fx.Hoop(null, p + Vector3.up * 2.5f, 2.2f, 0.2f, Fx.Glow(new Color(1f, 0.9f, 0.5f, 0.9f)), Quaternion.Euler(90f, 0f, 0f), 40).AddComponent<FadeAway>().duration = 0.6f; }
                    });
                }
                Pose(CocoaAnimator.Pose.GrabCharge, DashAt, 0.5f);
            }

            public override void Fixed(float t)
            {
                // He turns freely before the dash and is given 0 after it.
                Face(to, t < DashAt ? 360f : 0f);
                if (t < DashAt)
                {
                    Stop();
                    return;
                }
                float u = Mathf.Clamp01((t - DashAt) / DashTime);
                // He moves along the path by direct placement; u clamps at 1, so he stays at the
                // end point after the dash.
                Teleport(Vector3.Lerp(from, to, u));
                if (Passed(DashAt))
                {
                    Bark(0.9f, 1.2f, false);
                    Sound("Play_merc_m2_uppercut");
                }
                // Sparks trail him only while the dash is in progress.
                if (u < 1f)
                {
                    Vfx.Burst(Vector3.Lerp(from, to, u) + Vector3.up * 2f, Gold, Color.white, 6, new Vector2(2f, 6f),
                        new Vector2(0.4f, 0.9f), new Vector2(0.4f, 0.8f));
                }
            }
        }
    }
}
