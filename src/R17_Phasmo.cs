/*
 * Builds and runs a haunted-house boss arena. Client-side code lays out four rooms, three closets,
 * a graveyard and a sky, animates the lamps and a flashlight that follows the camera, and draws
 * the HUD. Server-side code spawns five props, answers interactions and schedules hunts. Three
 * evidence stations report positive or negative for a hidden ghost type, picked from four and
 * stored as bit masks; the Journal cycles a guess and the bell checks it. Results reach clients
 * through net.i, net.f and event codes handled in OnEvent. The static HuntUntil and LightsOutUntil
 * deadlines, set by the Hunt and LightsOut attacks, drive the red and dark visuals.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    // Arena entry 17 - PHASMOFURBIA (Phasmophobia). A haunted house: read the evidence
    // stations (EMF / Spirit Box / Ghost Writing), set the ghost type in the Journal and
    // ring the bell. A wrong guess - or 40 seconds of nothing - starts a HUNT: the dog turns
    // red and chases whoever is closest, and a closet is SAFE. A right guess hurts and
    // stuns him, and a new ghost moves in.
    //
    // Perils: thrown books/portraits/tables, a frost breath, lights out, and the hunt.
    // Sky: a sickly sun and a black cloud.
    public class R17_Phasmo : Realm
    {
        /// <summary>
        /// Bit flags, one per station. A station's slot number 0, 1 or 2 is also its bit position,
        /// so slot s tests bit 1 &lt;&lt; s.
        /// </summary>
        const int EMF = 1, SpiritBox = 2, Writing = 4;
        /// <summary>
        /// Index in net.f where the server mirrors the seconds left until the next timed hunt;
        /// UpdateHud reads it to fill the activity bar.
        /// </summary>
        const int F_NextHunt = 0;
        /// <summary>
        /// Indices in net.i: I_Ev through I_Ev + 2 hold each station's reading (0 unknown, 1
        /// positive, 2 negative), followed by the Journal guess, the identification count, the hunt
        /// count and a flag that is nonzero while the bell is locked.
        /// </summary>
        const int I_Ev = 0, I_Guess = 3, I_Ids = 4, I_Hunts = 5, I_BellLock = 6;
        /// <summary>
        /// Event codes passed to ctx.Event or net.Event and dispatched on each client by OnEvent.
        /// </summary>
        const int EvEvidence = 1, EvJournal = 2, EvIdentified = 3, EvWrong = 4, EvCaught = 5;
        /// <summary>
        /// Seconds: the gap between timed hunts, the warning before the chase, the chase length,
        /// and how long a station shows its result before its prop state returns to 0. A whole hunt
        /// lasts HuntWarm + HuntChase = 11.5 s.
        /// </summary>
        const float HuntEvery = 40f, HuntWarm = 1.5f, HuntChase = 10f, ShowTime = 6f;
        /// <summary>
        /// Rooms sit 80 units from the centre. Each is 24 units square (half 12), with 8-unit walls
        /// and a doorway set by DoorHalf.
        /// </summary>
        const float RoomDist = 80f, RoomHalf = 12f, DoorHalf = 6.6f, WallH = 8f;
        /// <summary>
        /// Closets sit farther out, at 92 units, and are 6 units square. InCloset uses the same
        /// ClosetHalf for its containment test, so the test matches the built walls.
        /// </summary>
        const float ClosetDist = 92f, ClosetHalf = 3f, ClosetDoor = 1.9f;
        static readonly Color GhostGreen = new Color(0.55f, 1f, 0.6f);
        static readonly Color HuntRed = new Color(1f, 0.12f, 0.1f);
        static readonly Color Lamp = new Color(1f, 0.78f, 0.5f);
        static readonly Color Frost = new Color(0.6f, 0.85f, 1f);
        static readonly Color Paper = new Color(0.92f, 0.88f, 0.76f);
        /// <summary>
        /// Ghost types. An index here selects the matching mask in Evidence and is the value the
        /// Journal cycles through.
        /// </summary>
        static readonly string[] Types = { "Banshee", "Poltergeist", "Phantom", "Demon" };
        /// <summary>
        /// Evidence mask for each type, in Types order: Banshee 3, Poltergeist 6, Phantom 5, Demon
        /// 7. Demon reads positive at every station, and each other type has exactly one negative
        /// station.
        /// </summary>
        static readonly int[] Evidence = { EMF | SpiritBox, SpiritBox | Writing, EMF | Writing, EMF | SpiritBox | Writing };
        static readonly string[] EvidenceNames = { "EMF Reader", "Spirit Box", "Ghost Writing" };
        /// <summary>
        /// Compass angles of the four rooms, matched by index to RoomNames. RoomPoint, FurnishRoom
        /// and Setup all index rooms in this order.
        /// </summary>
        static readonly float[] RoomAngles = { 30f, 90f, 150f, 270f };
        static readonly string[] RoomNames = { "KITCHEN", "STUDY", "NURSERY", "FOYER" };
        static readonly float[] ClosetAngles = { 60f, 210f, 330f };
        /// <summary>
        /// Every lamp Light built for the house, with its starting intensity. UpdateSet recomputes
        /// intensity from baseI each frame, so flicker never compounds. The list is static, so
        /// BuildSet clears it before rebuilding.
        /// </summary>
        static readonly List<(Light l, float baseI)> lamps = new List<(Light, float)>();

        /// <summary>
        /// Time.time deadlines shared by all instances. The Hunt and LightsOut attacks set them,
        /// and the per-frame visuals and HUD read them; 0 means inactive.
        /// </summary>
        static float HuntUntil, LightsOutUntil;

        /// <summary>
        /// started makes Setup spawn the props once per run. huntPending queues a hunt after a
        /// wrong guess until the boss can be forced into one. autoWrongDone lets AutoTest make its
        /// deliberate wrong guess only once.
        /// </summary>
        bool started, huntPending, autoWrongDone;
        /// <summary>
        /// Server deadlines in ctx.Time: when the next timed hunt is due and when the bell unlocks.
        /// </summary>
        float nextHunt, bellLockUntil;
        /// <summary>
        /// Stays -1 until NewGhost runs; OnInteract ignores every prop while it is negative.
        /// </summary>
        int ghostType = -1;
        /// <summary>
        /// ctx.Time at which the last hunt began. Starting at -100 puts the first wrong guess far
        /// enough from it to queue a hunt.
        /// </summary>
        float lastHuntStart = -100f;
        /// <summary>
        /// For each station, the ctx.Time at which its prop state returns to 0; 0 means no reset is
        /// pending.
        /// </summary>
        readonly float[] stationReset = new float[3];
        /// <summary>
        /// Red hunt-form meshes attached in BuildCocoaExtras and toggled together by
        /// UpdateCocoaExtras.
        /// </summary>
        readonly List<GameObject> huntShell = new List<GameObject>();
        Light redLight, greenLight;

        // --------------------------------------------------------------- world
        public override string Title => "Phasmofurbia";
        public override string Inspiration => "Phasmophobia";
        public override string BossName => "The Ghost Dog";
        public override string Intro => "Gather evidence at the stations, set your guess in the Journal and ring the bell. During a HUNT, hide in a closet - he can't reach you there.";
        public override Color Theme => GhostGreen;
        public override RealmPalette Palette => RealmPalette.Make(new Color(0.01f, 0.012f, 0.03f), new Color(0.06f, 0.07f, 0.10f), new Color(0.01f, 0.01f, 0.02f), new Color(0.22f, 0.25f, 0.30f), 0.08f, new Color(0.6f, 0.7f, 1f), new Color(0.01f, 0.02f, 0.08f, 0.18f), new Color(0.07f, 0.09f, 0.06f));
        public override float SpeedBonus => 0.5f;

        // Faces any wall/object toward the arena centre (angles are [doorway -> far wall]).
        static Vector3 FlatV(Vector3 v) { v.y = 0f; return v; }
        /// <summary>
        /// Rotation whose forward axis points from the arena centre out through c on the flat
        /// plane. Local -z therefore faces the centre, and Walls puts the doorway on that side.
        /// </summary>
        static Quaternion Facing(Vector3 c) => Quaternion.LookRotation(FlatV(c - CocoaArena.Center));
        /// <summary>
        /// Converts a point in a room's local frame (lx across, lz toward the far wall) into world
        /// space. Example: room 0 with (0, 4) is 4 units past the room centre, away from the arena
        /// centre.
        /// </summary>
        static Vector3 RoomPoint(int room, float lx, float lz)
        {
            Vector3 c = Polar(RoomAngles[room], RoomDist, 0f);
            return c + Facing(c) * new Vector3(lx, 0f, lz);
        }
        /// <summary>
        /// Tests each closet in turn. The flat offset from the closet centre is rotated into the
        /// closet's frame and must lie inside the 6 by 6 square. The point must also be less than 6
        /// units above arena height, which is the closet wall height. The first matching closet
        /// returns true.
        /// </summary>
        static bool InCloset(Vector3 p)
        {
            foreach (float a in ClosetAngles)
            {
                Vector3 c = Polar(a, ClosetDist, 0f);
                Vector3 local = Quaternion.Inverse(Facing(c)) * FlatV(p - c);
                if (Mathf.Abs(local.x) < ClosetHalf && Mathf.Abs(local.z) < ClosetHalf && p.y < CocoaArena.Center.y + 6f)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// World position of each prop slot. Slots 3 and 4 share the foyer and stand 4.5 units
        /// either side of its centre line.
        /// </summary>
        static Vector3 StationPos(int slot) => slot switch
        {
            0 => RoomPoint(0, 0f, 4f),    // EMF - Kitchen
            1 => RoomPoint(2, 0f, 4f),    // Spirit Box - Nursery
            2 => RoomPoint(1, 0f, 4f),    // Ghost Writing - Study
            3 => RoomPoint(3, -4.5f, 3f), // Journal - Foyer
            _ => RoomPoint(3, 4.5f, 3f),  // Bell - Foyer
        };

        /// <summary>
        /// Rebuilds the static scenery under root. It first empties the static lamp list and resets
        /// the shared hunt and lights-out deadlines, then adds the rooms, closets and graveyard.
        /// rng drives the gaps and colours of the books and the placement of trees and gravestones,
        /// so the same seed gives the same layout.
        /// </summary>
        public override void BuildSet(Transform root, System.Random rng)
        {
            lamps.Clear();
            HuntUntil = 0f; LightsOutUntil = 0f;
            Material wall = Fx.Mat(new Color(0.24f, 0.26f, 0.21f), 0.12f);
            Material trim = Fx.Mat(new Color(0.30f, 0.20f, 0.13f), 0.20f);
            Material dark = Fx.Mat(new Color(0.16f, 0.10f, 0.07f), 0.25f);
            Material floor = Fx.Tex("HauntBoards", Fx.Checker(new Color(0.30f, 0.21f, 0.14f), new Color(0.25f, 0.17f, 0.11f), 8, 64), Color.white, 0.30f, 0f);

            // ---------------------------------------------------- the house
            for (int r = 0; r < RoomAngles.Length; r++)
            {
                // Each room gets walls without a lintel, a floor, dark wainscot panels just inside
                // its far and side walls, two tilted trim beams, and its name floating above the
                // doorway side.
                Transform room = Walls(root, RoomAngles[r], RoomDist, RoomHalf, DoorHalf, WallH, wall, RoomNames[r], false);
                Fx.Box(room, new Vector3(0f, 0.09f, 0f), new Vector3(RoomHalf * 2f, 0.1f, RoomHalf * 2f), floor);
                Fx.Box(room, new Vector3(0f, 1.3f, RoomHalf - 0.5f), new Vector3(RoomHalf * 2f - 1f, 2.6f, .2f), dark);   // wainscoting
                Fx.Box(room, new Vector3(-RoomHalf + 0.5f, 1.3f, 0f), new Vector3(.2f, 2.6f, RoomHalf * 2f - 1f), dark);
                Fx.Box(room, new Vector3(RoomHalf - 0.5f, 1.3f, 0f), new Vector3(.2f, 2.6f, RoomHalf * 2f - 1f), dark);
                Fx.Box(room, new Vector3(-3f, WallH - 0.3f, 2f), new Vector3(.6f, .6f, RoomHalf * 2f), trim, Quaternion.Euler(0f, 0f, 8f)); // dark wood coving
                Fx.Box(room, new Vector3(5f, WallH - 0.6f, -1f), new Vector3(.6f, .6f, RoomHalf * 1.6f), trim, Quaternion.Euler(12f, 25f, 0f));
                Fx.Text(room, new Vector3(0f, WallH + 1.2f, -RoomHalf), RoomNames[r], new Color(.7f, .75f, .7f, .8f), 1.3f, true);
                FurnishRoom(room, r, trim, dark, rng);
                // Every room gets a lamp in its far right corner; the foyer (r == 3) gets a second
                // one in the far left corner. Each lamp registers in lamps for flicker.
                StandingLamp(room, new Vector3(RoomHalf - 2.5f, 0f, RoomHalf - 2.5f), 1.6f);
                if (r == 3) StandingLamp(room, new Vector3(-RoomHalf + 2.5f, 0f, RoomHalf - 2.5f), 1.4f);
            }

            // -------------------------------------------------- the closets (3 m boxes, narrow lintel door)
            for (int i = 0; i < ClosetAngles.Length; i++)
            {
                // Closets reuse Walls with a lintel, so their doorway is a low opening. Each
                // closet's blue light is not added to lamps, so it stays steady through hunts and
                // lights-out.
                Transform cl = Walls(root, ClosetAngles[i], ClosetDist, ClosetHalf, ClosetDoor, 6f, Fx.Mat(new Color(.20f, .15f, .11f), .2f), "Closet", true);
                Fx.Box(cl, new Vector3(0f, .09f, 0f), new Vector3(ClosetHalf * 2f, .1f, ClosetHalf * 2f), floor);
                Fx.Text(cl, new Vector3(0f, 6f + 1.2f, -ClosetHalf), "CLOSET", new Color(.6f, .9f, .65f, .85f), 1f, true);
                Fx.Light(cl, new Vector3(0f, 4.5f, 0f), new Color(.4f, .55f, 1f), 7f, .8f);
                // Coat rail + hanging coat.
                Fx.Box(cl, new Vector3(0f, 4.6f, ClosetHalf - 0.7f), new Vector3(ClosetHalf * 2f - 1.2f, .15f, .15f), trim);
                Fx.Box(cl, new Vector3(-.8f, 3.4f, ClosetHalf - 0.7f), new Vector3(.9f, 2.2f, .6f), Fx.Mat(new Color(.25f, .2f, .3f)));
            }

            // ---------------------------------------------------- the graveyard
            Material tree = Fx.Mat(new Color(.12f, .10f, .09f), .1f);
            Material gravestone = Fx.Mat(new Color(.32f, .33f, .34f), .15f);
            for (int i = 0; i < 12; i++)
            {
                // Twelve trees, one per 30-degree sector with up to 8 degrees of jitter, on a ring
                // 108 to 114 units out, just past the closets.
                Vector3 t = Polar(i * 30f + 15f + (float)rng.NextDouble() * 8f, 108f + (float)rng.NextDouble() * 6f, 0f);
                Transform tr = new GameObject("DeadTree").transform;
                tr.SetParent(root, false); tr.position = t;
                float h = 10f + (float)rng.NextDouble() * 6f;
                Fx.Cyl(tr, Vector3.zero, 1f, 0.40f, h, tree, 7, default, true, true);
                // Three branches sit at 50%, 65% and 80% of the trunk height; each is tipped 10
                // degrees more and turned about 130 degrees more than the last.
                for (int b = 0; b < 3; b++)
                    Fx.Cyl(tr, new Vector3(0f, h * (0.5f + b * 0.15f), 0f), 0.35f, .08f, 5f, tree, 5, Quaternion.Euler(50f + b * 10f, b * 130f + (float)rng.NextDouble() * 40f, 0f), false);
            }
            for (int i = 0; i < 16; i++)
            {
                float a = (float)rng.NextDouble() * 360f;
                // Angles between 240 and 300 degrees are pushed on by 70, so no gravestone lands
                // in that band. The foyer sits at 270.
                if (a > 240f && a < 300f) a += 70f;
                Vector3 p = Polar(a, 100f + (float)rng.NextDouble() * 12f, 0f);
                Fx.Box(root, p + Vector3.up, new Vector3(1.6f, 2.0f, .4f), gravestone,
                    Quaternion.Euler((float)rng.NextDouble() * 12f - 6f, a + 90f, (float)rng.NextDouble() * 10f - 5f));
            }
            // Five mist emitters, 72 degrees apart: the first at radius 10 near the centre, the
            // other four on a 55-unit ring.
            for (int i = 0; i < 5; i++)
                Vfx.Smoke(root, Polar(i * 72f, i == 0 ? 10f : 55f, .8f), new Color(.55f, .65f, .6f, .12f), 3f, new Vector2(10, 16), new Vector2(6, 9), 35f, 0.4f, true);
        }

        /// <summary>
        /// Builds a square enclosure centred at angle and dist, facing outward. It has a back wall
        /// widened by the wall thickness to close the corners, two side walls, and a front wall
        /// split in two around the doorway. Every piece is passed the same trailing true flag.
        /// </summary>
        static Transform Walls(Transform root, float angle, float dist, float half, float doorHalf, float h, Material m, string name, bool lintel)
        {
            Vector3 c = Polar(angle, dist, 0f);
            Transform t = new GameObject(name).transform;
            t.SetParent(root, false); t.position = c; t.rotation = Facing(c);
            Fx.Box(t, new Vector3(0, h * .5f, half), new Vector3(half * 2f + .8f, h, .8f), m, null, true);
            Fx.Box(t, new Vector3(-half, h * .5f, 0), new Vector3(.8f, h, half * 2f), m, null, true);
            Fx.Box(t, new Vector3(half, h * .5f, 0), new Vector3(.8f, h, half * 2f), m, null, true);
            // Example for a room: half 12 and doorHalf 6.6 give seg 5.4, so the segments are
            // centred at ±9.3 and are 6.2 wide. Their inner faces sit at ±6.2, leaving a 12.4-unit
            // gap. For a closet the same sum leaves a 3-unit gap.
            float seg = half - doorHalf;
            Fx.Box(t, new Vector3(-(doorHalf + seg * .5f), h * .5f, -half), new Vector3(seg + .8f, h, .8f), m, null, true);
            Fx.Box(t, new Vector3(doorHalf + seg * .5f, h * .5f, -half), new Vector3(seg + .8f, h, .8f), m, null, true);
            // The lintel is 1.6 high and centred 0.8 below the top, so for a 6-unit closet it
            // fills heights 4.4 to 6 over the doorway.
            if (lintel) Fx.Box(t, new Vector3(0f, h - .8f, -half), new Vector3(doorHalf * 2f + .8f, 1.6f, .8f), m, null, true);
            return t;
        }

        /// <summary>
        /// A brass base, a pole and a tilted glowing shade, with a light at the shade height. The
        /// given intensity is stored as the lamp's baseline for UpdateSet.
        /// </summary>
        static void StandingLamp(Transform room, Vector3 at, float intensity)
        {
            Material brass = Fx.Mat(new Color(.45f, .38f, .2f), .6f);
            Fx.Cyl(room, at, .5f, .5f, .2f, brass);
            Fx.Cyl(room, at, .12f, .12f, 5.2f, brass, 6);
            Fx.Cyl(room, at + new Vector3(0, 4.6f, 0), 1.1f, .5f, 1.2f, Fx.Mat(new Color(.55f, .45f, .3f), .2f, Lamp, .6f), 10, Quaternion.Euler(0f, 0f, 14f), false, false);
            Light l = Fx.Light(room, at + new Vector3(0, 4.6f, 0), Lamp, 20f, intensity);
            lamps.Add((l, intensity));
        }

        /// <summary>
        /// Adds furniture by room index, in RoomAngles order: 0 kitchen, 1 study, 2 nursery. Any
        /// other index gets the foyer set.
        /// </summary>
        static void FurnishRoom(Transform room, int kind, Material wood, Material dark, System.Random rng)
        {
            Material velvet = Fx.Mat(new Color(.35f, .15f, .15f), .15f);
            Material brass = Fx.Mat(new Color(.75f, .74f, .7f), .3f);
            Material iron = Fx.Mat(new Color(.3f, .3f, .32f), .6f);
            switch (kind)
            {
                case 0: // KITCHEN: washing machine + oven
                    Fx.Box(room, new Vector3(-6f, 1.4f, RoomHalf - 1.4f), new Vector3(9f, 2.8f, 2.2f), wood, null, true);
                    Fx.Box(room, new Vector3(5f, 1.5f, RoomHalf - 1.5f), new Vector3(3.2f, 3.0f, 2.4f), iron, null, true);
                    Fx.Box(room, new Vector3(RoomHalf - 1.4f, 2.6f, 4f), new Vector3(2.2f, 5.2f, 2.6f), brass, null, true);
                    Fx.Box(room, new Vector3(-6f, 1.2f, -2f), new Vector3(4f, .25f, 2.6f), wood);
                    Fx.Box(room, new Vector3(-7.5f, 0.6f, -5f), new Vector3(1.2f, 1.2f, 1.2f), wood, Quaternion.Euler(80f, 20f, 0f));
                    break;
                case 1: // STUDY: wall of books + reading desk + desk lamp
                    for (int b = 0; b < 3; b++)
                    {
                        float x = -8f + b * 5.5f;
                        Fx.Box(room, new Vector3(x, 2.8f, RoomHalf - 1.1f), new Vector3(4.6f, 5.6f, 1.6f), dark, null, true);
                        var stack = new MeshBuilder();
                        // Each of the three shelf units holds up to 28 books (4 shelves of 7), and
                        // each slot is skipped with chance 0.2. One MeshBuilder per unit collects
                        // that unit's books.
                        for (int shelf = 0; shelf < 4; shelf++)
                            for (int slot = 0; slot < 7; slot++)
                            {
                                if (rng.NextDouble() < 0.2) continue;
                                Color book = new Color(0.25f + (float)rng.NextDouble() * 0.4f, 0.12f + (float)rng.NextDouble() * 0.2f, 0.10f + (float)rng.NextDouble() * 0.15f);
                                stack.Box(new Vector3(x - 2f + slot * .62f, 0.9f + shelf * 1.3f, RoomHalf - 2f),
                                    new Vector3(.45f, .9f + (float)rng.NextDouble() * .2f, .2f), Quaternion.identity, Fx.Mat(book));
                            }
                        stack.Spawn("Books", room);
                    }
                    Fx.Box(room, new Vector3(-10f, 1.2f, -3f), new Vector3(2.4f, .25f, 4.5f), wood);
                    Fx.Box(room, new Vector3(-10.4f, 2.2f, -3.8f), new Vector3(.6f, .5f, .6f), Fx.Mat(new Color(.9f, .85f, .6f), .3f, Lamp, 1f)); // lamp shade
                    break;
                case 2: // NURSERY: music box + rocking doll chair + toys
                    Fx.Box(room, new Vector3(-6f, 0.9f, RoomHalf - 2.5f), new Vector3(5f, .3f, 3f), brass);
                    for (int i = 0; i < 9; i++) // music box teeth
                        Fx.Cyl(room, new Vector3(-8.4f + i * .6f, 0.9f, RoomHalf - 1.1f), .07f, .07f, 1.8f, brass, 5, default, false, true);
                    // A second row of nine teeth, 2.8 units nearer the room centre than the first.
                    for (int i = 0; i < 9; i++)
                        Fx.Cyl(room, new Vector3(-8.4f + i * .6f, 0.9f, RoomHalf - 3.9f), .07f, .07f, 1.8f, brass, 5, default, false, true);
                    Fx.Box(room, new Vector3(RoomHalf - 6f, 1.0f, RoomHalf - 4f), new Vector3(1.8f, .2f, 1.8f), wood, Quaternion.Euler(0f, 30f, 0f)); // rocking chair
                    Fx.Box(room, new Vector3(RoomHalf - 5.6f, 2.2f, RoomHalf - 3.4f), new Vector3(1.8f, 2.2f, .2f), wood, Quaternion.Euler(-12f, 30f, 0f));
                    // The doll is a child object, so its body, head and two eyes move together at
                    // local (10, 0, -4).
                    Transform doll = new GameObject("Doll").transform; doll.SetParent(room, false); doll.localPosition = new Vector3(10f, 0, -4f);
                    Fx.Egg(doll, new Vector3(0, .7f, 0), new Vector3(.5f, .7f, .4f), velvet, null, 8, 12, 0,0);
                    Fx.Ball(doll, new Vector3(0, 1.7f, 0), .45f, brass, 8, 12);
                    Fx.Ball(doll, new Vector3(-.15f, 1.8f, -.38f), .08f, Fx.Mat(Color.black, .9f), 8, 12);
                    Fx.Ball(doll, new Vector3(.15f, 1.8f, -.38f), .08f, Fx.Mat(Color.black, .9f), 8, 12);
                    for (int i = 0; i < 5; i++) // scattered toy blocks
                        Fx.Box(room, new Vector3(-3f + i * 1.3f, .45f, -6f + i % 2 * 1.2f), Vector3.one * .9f, Fx.Mat(new Color(.3f + i * .12f, .25f, .6f - i * .08f), .3f), Quaternion.Euler(0, i * 23, 0));
                    break;
                default: // FOYER: grand staircase + chandelier
                    Fx.Box(room, new Vector3(0f, .16f, 0f), new Vector3(14f, .05f, 9f), velvet); // red runner up the stairs
                    Fx.Box(room, new Vector3(RoomHalf - 1.4f, 3.5f, -4f), new Vector3(1.8f, 7f, 1.6f), dark, null, true); // staircase wall
                    Fx.Disc(room, new Vector3(RoomHalf - 2.35f, 5.5f, -4f), .6f, Fx.Mat(Paper, .3f), 16, Quaternion.Euler(0f, 0f, 90f));
                    for (int i = 0; i < 3; i++) // family portraits
                    {
                        Fx.Box(room, new Vector3(-6f + i * 6f, 4.6f, RoomHalf - 0.6f), new Vector3(2.6f, 3.2f, .2f), Fx.Mat(new Color(.45f, .36f, .15f), .5f), Quaternion.Euler(0, 0, i == 1 ? 9f : 0));
                        Fx.Box(room, new Vector3(-6f + i * 6f, 4.6f, RoomHalf - 0.72f), new Vector3(2.1f, 2.7f, .1f), Fx.Mat(new Color(.12f, .14f, .12f), .3f), Quaternion.Euler(0, 0, i == 1 ? 9f : 0));
                    }
                    Transform chand = new GameObject("Chandelier").transform; chand.SetParent(room, false); chand.localPosition = new Vector3(0, WallH - .5f, 1f);
                    Fx.Hoop(chand, Vector3.zero, 2f, .12f, Fx.Mat(new Color(.45f, .38f, .2f), .6f), Quaternion.Euler(90, 0, 0), 40);
                    for (int i = 0; i < 6; i++) Fx.Ball(chand, Quaternion.Euler(0, i * 60f, 0) * new Vector3(2f, .3f, 0), .2f, Fx.Mat(Lamp, .4f, Lamp, 1.5f));
                    // The chandelier light is not made by StandingLamp, so it is added to lamps by
                    // hand; this lets it flicker and go out like the others.
                    Light cl = Fx.Light(chand, Vector3.down * .5f, Lamp, 22f, 1.3f); lamps.Add((cl, 1.3f));
                    break;
            }
        }

        // ------------------------------------------------------------ sky / per-frame
        static Light flashlight;

        /// <summary>
        /// Runs every frame on each client. A spot light is created once under root, then copies
        /// the view camera's position and rotation each frame so it works as a flashlight.
        /// </summary>
        public override void UpdateSet(Transform root, float t)
        {
            if (!flashlight)
            {
                var go = new GameObject("Flashlight");
                go.transform.SetParent(root, false);
                flashlight = go.AddComponent<Light>();
                flashlight.type = LightType.Spot;
                flashlight.spotAngle = 55f;
                flashlight.range = 55f;
                flashlight.intensity = 2.4f;
                flashlight.color = new Color(1f, 0.95f, 0.85f);
                flashlight.shadows = LightShadows.None;
            }
            bool hunt = Time.time < HuntUntil;
            var view = CocoaCosmos.ViewCamera();
            if (view) { flashlight.transform.position = view.transform.position; flashlight.transform.rotation = view.transform.rotation; }
            // During a hunt the flashlight drops to 0.3 whenever a fast Perlin sample falls below
            // 0.35, which makes it stutter; otherwise it holds at 2.4.
            flashlight.intensity = hunt && Mathf.PerlinNoise(t * 9f, 7.7f) < 0.35f ? 0.3f : 2.4f;

            // Each lamp's intensity is rebuilt from its base every frame. Lights-out forces 0. In
            // a hunt, lamps turn red and use fast noise: 1.8 × base above 0.45, otherwise 0.18 ×
            // base. Outside a hunt the noise is slow: base 1.6 with noise 0.6 gives 1.6 × (0.7 +
            // 0.18) ≈ 1.41, and noise below 0.25 gives 0.08.
            bool outage = Time.time < LightsOutUntil;
            for (int i = 0; i < lamps.Count; i++)
            {
                var (l, baseI) = lamps[i]; if (!l) continue;
                // The second noise coordinate, i × 3.1, gives each lamp its own noise row, so
                // lamps flicker independently.
                float flick = Mathf.PerlinNoise(t * (hunt ? 14f : 3f), i * 3.1f);
                l.color = hunt ? HuntRed : Lamp;
                l.intensity = outage ? 0f : hunt ? baseI * (1.8f * (flick > .45f ? 1f : .1f)) : baseI * (flick > .25f ? 0.7f + 0.3f * flick : .05f);
            }
        }

        /// <summary>
        /// Places a glowing sun disc along one fixed direction, with a larger, faint haze disc
        /// sharing its rotation just beyond it, then ten dark clouds of four balls each. The fixed
        /// seed 17 makes the clouds identical on every build, independent of the arena rng.
        /// </summary>
        public override void BuildSkyDecor(Transform decor, float R)
        {
            // A sickly sun through the black cloud.
            Vector3 sun = new Vector3(0.35f, 0.42f, 0.84f).normalized;
            var orb = Fx.Disc(decor, sun * R * .7f, R * .05f, Fx.Glow(new Color(.85f, .95f, .85f, .95f)), 40);
            orb.transform.rotation = Quaternion.LookRotation(-sun) * Quaternion.Euler(90, 0, 0);
            var haze = Fx.Disc(decor, sun * R * .71f, R * .11f, Fx.Glow(new Color(.5f, .8f, .6f, .12f)), 40);
            haze.transform.rotation = orb.transform.rotation;
            var rng = new System.Random(17);
            Material cloud = Fx.Glow(new Color(.08f, .10f, .12f, .75f));
            for (int c = 0; c < 10; c++)
            {
                // Each cloud gets a random heading and is raised 5 to 30 degrees above the
                // horizon, since a negative X rotation tilts forward upward. Its balls line up
                // along local x with small height jitter.
                Vector3 d = Quaternion.Euler(-(float)rng.NextDouble() * 25f - 5f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
                Transform cl = new GameObject("Cloud").transform; cl.SetParent(decor, false); cl.localPosition = d * R * .66f;
                for (int b = 0; b < 4; b++)
                    Fx.Ball(cl, new Vector3(b * R * .025f, (float)rng.NextDouble() * R * .01f, 0f), R * (.02f + (float)rng.NextDouble() * .015f), cloud, 6, 10);
            }
        }

        // ------------------------------------------------ the spectre + the wolf
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Replaces each boss material according to its part flags. Eyes become emissive green,
            // or white for glints; the mouth, the trim and the rest of the body become translucent
            // glows of falling strength.
            if (info.Eye) return info.Glint ? Fx.Mat(Color.white, .9f, Color.white, 8f) : Fx.Mat(GhostGreen, .9f, GhostGreen, 6f);
            if (info.Mouth) return Fx.Glow(new Color(.2f, .35f, .25f, .5f));      // hollow maw
            if (info.Dark) return Fx.Glow(new Color(.3f, .6f, .4f, .45f));        // ectoplasm trim
            return Fx.Glow(new Color(.8f, 1f, .85f, .35f));                       // translucent body
        }

        /// <summary>
        /// Adds the ghost's green light and rising smoke, then builds the red hunt form. Shells
        /// cover the torso, head and four legs, plus two bright eyes, all kept in huntShell, and a
        /// red light is added. The closing UpdateCocoaExtras call matches the shells and lights to
        /// the current hunt state straight away.
        /// </summary>
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // Cleared first so a rebuild does not toggle shells belonging to an earlier body.
            huntShell.Clear();
            greenLight = Fx.Light(extras, new Vector3(0, 6f, 0), GhostGreen, 30f, 2f);
            var smoke = Vfx.Smoke(extras, new Vector3(0, 4f, 0), new Color(.7f, 1f, .75f, .35f), 8f, new Vector2(1.2f, 2.4f), new Vector2(1.5f, 2.5f), 4f, 0.8f, true);
            { var gm = smoke.main; gm.gravityModifier = -0.05f; } // slow, graceful drift

            Material red = Fx.Mat(new Color(.75f, .06f, .05f), .35f, HuntRed, 1.4f);
            huntShell.Add(OnPart(parts.Torso, Fx.Egg(null, Vector3.zero, new Vector3(3.4f, 3.3f, 5.9f), red), parts.BodyCenter));
            huntShell.Add(OnPart(parts.Head, Fx.Egg(null, Vector3.zero, new Vector3(3.0f, 2.8f, 3.4f), red), parts.HeadCenter + new Vector3(0, 0, .4f)));
            foreach (var leg in new[] { parts.LegFL, parts.LegFR, parts.LegBL, parts.LegBR })
                huntShell.Add(OnPart(leg, Fx.Cyl(null, Vector3.zero, 1.05f, .95f, 3.7f, red), new Vector3(0, -3.5f, 0.3f)));
            Material eye = Fx.Glow(new Color(1f, .95f, .8f, 1f));
            huntShell.Add(OnPart(parts.Head, Fx.Ball(null, Vector3.zero, .55f, eye), parts.HeadCenter + new Vector3(-1.2f, .4f, 3.15f)));
            huntShell.Add(OnPart(parts.Head, Fx.Ball(null, Vector3.zero, .55f, eye), parts.HeadCenter + new Vector3(1.2f, .4f, 3.15f)));
            redLight = Fx.Light(extras, new Vector3(0, 6f, 0), HuntRed, 40f, 4f);
            UpdateCocoaExtras(extras, 0f);
        }

        /// <summary>
        /// Compares Time.time with HuntUntil every frame and toggles only objects whose active
        /// state differs. Exactly one light is enabled: the red one pulses between 1.5 and 4.5, the
        /// green one between 1.0 and 2.2.
        /// </summary>
        public override void UpdateCocoaExtras(Transform extras, float t)
        {
            bool hunt = Time.time < HuntUntil;
            foreach (var g in huntShell)
                if (g && g.activeSelf != hunt) g.SetActive(hunt);
            if (redLight) { redLight.enabled = hunt; redLight.intensity = 3f + Mathf.Sin(t * 20f) * 1.5f; }
            if (greenLight) { greenLight.enabled = !hunt; greenLight.intensity = 1.6f + Mathf.Sin(t * 2f) * 0.6f; }
        }

        // ----------------------------------------------------------- the props
        public override string PropContext(int slot, int state) => slot switch
        {
            0 => "Use the EMF Reader",
            1 => "Ask the Spirit Box",
            2 => "Check the Ghost Writing book",
            3 => "Journal: change guess (" + Types[Mathf.Clamp(state, 0, 3)] + ")",
            _ => "Ring the bell: submit your guess",
        };

        /// <summary>
        /// Nothing is usable without a net. A station is usable while its prop state is 0, which
        /// means before a read or after its ShowTime reset.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            if (!net) return false;
            if (slot <= 2) return state == 0;          // each station once per ghost
            // The bell is usable only while unlocked; the Journal is always usable.
            if (slot == 4) return net.i[I_BellLock] == 0;
            return true;
        }

        /// <summary>
        /// Builds a prop's look from its slot and state. For stations, state 1 is a positive read
        /// and 2 a negative one; for the Journal, state is the guess index. The halo light is
        /// brighter when state is 1, and turns red for a positive EMF or Spirit Box read.
        /// </summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            Material wood = Fx.Mat(new Color(.30f, .20f, .13f), .2f);
            bool on = state == 1, neg = state == 2;
            string title = slot < 3 ? EvidenceNames[slot].ToUpperInvariant() : slot == 3 ? "JOURNAL" : "SUBMIT GUESS";
            Color halo = GhostGreen;

            if (slot != 3) // stations get a little plinth
            {
                Fx.Box(visual, new Vector3(0f, 1.5f, 0f), new Vector3(3f, .2f, 2f), wood);
                foreach (var (x, z) in new[] { (-1.3f, -.8f), (1.3f, -.8f), (-1.3f, .8f), (1.3f, .8f) })
                    Fx.Box(visual, new Vector3(x, 0.7f, z), new Vector3(.2f, 1.4f, .2f), wood);
            }

            string readout = "";
            switch (slot)
            {
                case 0: // EMF reader: dark box, 5 bulbs
                    Fx.Box(visual, new Vector3(0f, 1.75f, 0f), new Vector3(.7f, .25f, 1.3f), Fx.Mat(new Color(.15f, .15f, .15f), .6f));
                    // Five bulbs shade from green to red in steps of b/4. The first bulb is always
                    // lit, and all five light on a positive read.
                    for (int b = 0; b < 5; b++)
                    {
                        Color c = Color.Lerp(new Color(.2f, 1f, .2f), new Color(1f, .1f, .1f), b / 4f);
                        bool lit = on || b == 0;
                        Fx.Ball(visual, new Vector3(0f, 1.92f, -.45f + b * .22f), .1f, lit ? Fx.Mat(c, .6f, c, 5f) : Fx.Mat(c * .25f, .6f));
                    }
                    readout = on ? "EMF 5!" : neg ? "no reading" : "";
                    if (on) halo = HuntRed;
                    break;
                case 1: // Spirit box: old plastic box, whip antenna, word panel
                    Fx.Box(visual, new Vector3(0f, 2.0f, 0f), new Vector3(1.3f, .75f, .45f), Fx.Mat(new Color(.20f, .22f, .25f), .5f));
                    Fx.Cyl(visual, new Vector3(0.45f, 2.35f, 0f), .04f, .03f, 1.6f, Fx.Mat(new Color(.7f, .7f, .7f), .8f), 5, Quaternion.Euler(0, 0, -18f), false, true);
                    Fx.Box(visual, new Vector3(-0.2f, 2.05f, -.24f), new Vector3(.6f, .25f, .05f), on ? Fx.Mat(HuntRed, .5f, HuntRed, 4f) : Fx.Mat(new Color(.3f, .6f, .4f), .5f, GhostGreen, 1f)); // word panel
                    readout = on ? "\"...GET... OUT...\"" : neg ? "...static..." : "";
                    if (on) halo = HuntRed;
                    break;
                case 2: // Ghost writing book: two big pages with a pencil
                    Fx.Box(visual, new Vector3(-.5f, 1.68f, 0f), new Vector3(1f, .08f, 1.3f), Fx.Mat(Paper, .2f), Quaternion.Euler(0, 0, 6f));
                    Fx.Box(visual, new Vector3(.5f, 1.68f, 0f), new Vector3(1f, .08f, 1.3f), Fx.Mat(Paper, .2f), Quaternion.Euler(0, 0, -6f));
                    Fx.Cyl(visual, new Vector3(.9f, 1.72f, -.4f), .05f, .02f, 1.0f, Fx.Mat(new Color(.9f, .75f, .2f), .4f), 6, Quaternion.Euler(90, 30, 0), false, true);
                    if (on) { var blood = Fx.Text(visual, new Vector3(0, 1.76f, 0f), "WOOF", new Color(.5f, .02f, .02f), .45f); blood.transform.localRotation = Quaternion.Euler(90, 0, 0); }
                    readout = on ? "Something wrote in it!" : neg ? "blank..." : "";
                    break;
                case 3: // the Journal: wooden lectern + open book
                    Fx.Cyl(visual, Vector3.zero, .7f, .6f, .2f, wood);
                    Fx.Cyl(visual, Vector3.zero, .18f, .18f, 2.0f, wood, 8);
                    Fx.Box(visual, new Vector3(0f, 2.1f, 0f), new Vector3(1.6f, .15f, 1.2f), wood, Quaternion.Euler(-25f, 0, 0));
                    Fx.Box(visual, new Vector3(0f, 2.22f, 0f), new Vector3(1.3f, .1f, .95f), Fx.Mat(Paper, .2f), Quaternion.Euler(-25f, 0, 0));
                    readout = "Guess: " + Types[Mathf.Clamp(state, 0, 3)];
                    break;
                default: // bell on a plinth - gold and glowing
                    Fx.Cyl(visual, new Vector3(0f, 1.6f, 0f), .55f, .55f, .12f, Fx.Mat(new Color(.25f, .2f, .15f), .5f), 14);
                    Fx.Egg(visual, new Vector3(0f, 1.72f, 0f), new Vector3(.5f, .5f, .5f), Fx.Mat(new Color(.95f, .75f, .3f), .85f, new Color(1f, .8f, .3f), .6f));
                    Fx.Cyl(visual, new Vector3(0f, 2.2f, 0f), .08f, .06f, .25f, Fx.Mat(new Color(.95f, .75f, .3f), .85f), 6);
                    halo = new Color(1f, .85f, .4f);
                    break;
            }

            Fx.Text(visual, new Vector3(0, 4.6f, 0), title, new Color(.75f, .9f, .75f), .75f, true);
            // The readout line appears only when the slot set one, so an unread station shows just
            // its title.
            if (readout.Length > 0)
                Fx.Text(visual, new Vector3(0, 3.6f, 0), readout, on ? HuntRed : slot == 3 ? GhostGreen : new Color(.65f, .65f, .7f), .65f, true);
            Fx.Light(visual, new Vector3(0, 3f, 0), halo, 9f, on ? 3f : 1.4f);
        }

        // --------------------------------------------------------------- the HUD
        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // Runs on each client. It reads the hunt state from the local HuntUntil and everything
            // else from the net. Outside a hunt the bar fills as the clock runs down: with 10 s
            // left, frac = 1 - 10/40 = 0.75, three quarters of the way from green to red.
            bool hunt = Time.time < HuntUntil;
            float frac = 1f - Mathf.Clamp01(net.f[F_NextHunt] / HuntEvery);
            // During a hunt the bar instead shows the time left out of the full 11.5 s hunt.
            if (hunt) { hud.Bar(0, "HUNT IN PROGRESS", Mathf.Clamp01((HuntUntil - Time.time) / (HuntWarm + HuntChase)), HuntRed); hud.Line("<color=#FF3030><b>HUNT!</b> Hide in a closet - he can't follow you in there!</color>"); }
            else { hud.Bar(0, "Ghost activity", frac, Color.Lerp(GhostGreen, HuntRed, frac)); hud.Line($"Ghosts identified: {net.i[I_Ids]}  ·  Gather evidence, set the Journal, ring the bell"); }

            string side = "<b><color=#8CFF99>EVIDENCE</color></b>\n";
            // One line per station from its net reading: 2 shows negative, 1 POSITIVE, anything
            // else a question mark.
            for (int b = 0; b < 3; b++)
            {
                int s = net.i[I_Ev + b];
                side += EvidenceNames[b] + ": " + (s == 2 ? "<color=#8A8A99>negative</color>" : s == 1 ? "<color=#FF5050><b>POSITIVE</b></color>" : "<color=#C8C8C8>?</color>") + "\n";
            }
            side += "\n<b>Journal:</b> <color=#8CFF99>" + Types[Mathf.Clamp(net.i[I_Guess], 0, 3)] + "</color>\n";
            if (net.i[I_BellLock] != 0) side += "<color=#FF6060><size=14>The bell is silent until the hunt ends.</size></color>\n";
            side += "\n<size=15>";
            // Lists each type with the evidence it needs, greyed out when any reading contradicts
            // it: a positive station outside its mask, or a negative one inside it. Example: a
            // negative EMF greys Banshee, Phantom and Demon and leaves Poltergeist bright. Unknown
            // readings rule nothing out.
            for (int t = 0; t < Types.Length; t++)
            {
                bool consistent = true;
                string need = ""; for (int b = 0; b < 3; b++) if ((Evidence[t] & (1 << b)) != 0) need += (need.Length > 0 ? " + " : "") + (b == 0 ? "EMF" : b == 1 ? "Spirit Box" : "Writing");
                for (int b = 0; b < 3; b++)
                {
                    int s = net.i[I_Ev + b]; bool need1 = (Evidence[t] & (1 << b)) != 0;
                    if (s == 1 && !need1 || s == 2 && need1) consistent = false;
                }
                side += consistent ? "<color=#DDFFDD><b>" + Types[t] + "</b>: " + need + "</color>\n" : "<color=#55555F>" + Types[t] + ": " + need + "</color>\n";
            }
            side += "</size>";
            hud.Side(side);
        }

        /// <summary>
        /// True when a live body carries this network id (compared as an int) and this machine has
        /// effective authority over it. OnEvent uses it so only the caught player sees CAUGHT!.
        /// </summary>
        static bool IsLocalPlayer(int netId)
        {
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body && (int)body.netId.Value == netId && body.hasEffectiveAuthority) return true;
            return false;
        }

        // ------------------------------------------------------------------ fx / damage
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            // Client-side effects for each event code. For EvEvidence, a carries the slot and b is
            // 1 for positive. For EvJournal, EvIdentified and EvWrong, b is a type index, clamped
            // before it indexes Types. For EvCaught, b is the caught body's network id.
            switch (kind)
            {
                case EvEvidence:
                {
                    int which = Mathf.Clamp((int)a, 0, 2);
                    string[] pos_ = { "EMF LEVEL 5!", "SPIRIT BOX: \"...GET... OUT...\"", "GHOST WRITING!" };
                    string[] neg_ = { "EMF: no reading", "Spirit Box: only static", "The book stays blank" };
                    GauntletHud.Say(b == 1 ? pos_[which] : neg_[which], b == 1 ? GhostGreen : new Color(.6f, .6f, .7f), 2f);
                    // The burst is red for a positive read and green for a negative one, the
                    // opposite of the message colour.
                    Vfx.Burst(pos + Vector3.up * 2.5f, b == 1 ? HuntRed : GhostGreen, Color.white, 24, new Vector2(2, 6), new Vector2(.2f, .5f), new Vector2(.4f, .9f));
                    break;
                }
                case EvJournal:
                    GauntletHud.Say("Journal: " + Types[Mathf.Clamp(b, 0, 3)], new Color(.8f, .95f, .8f), 1.2f);
                    break;
                case EvIdentified:
                    GauntletHud.Say("GHOST IDENTIFIED: " + Types[Mathf.Clamp(b, 0, 3)].ToUpperInvariant(), GhostGreen, 3f);
                    CosmicFx.Shockwave(pos, GhostGreen, 50f, 1.2f);
                    for (int i = 0; i < 4; i++) Vfx.Burst(pos + Vector3.up * (2f + i * 2f), GhostGreen, Color.white, 50, new Vector2(6, 18), new Vector2(.5f, 1.2f), new Vector2(.6f, 1.3f));
                    break;
                case EvWrong:
                    GauntletHud.Say("IT'S NOT A " + Types[Mathf.Clamp(b, 0, 3)].ToUpperInvariant() + "... IT'S ANGRY!", HuntRed, 3f);
                    Vfx.Flash(pos + Vector3.up * 4f, HuntRed, 80f, 8f, 1f);
                    break;
                case EvCaught:
                    if (IsLocalPlayer(b)) GauntletHud.Say("CAUGHT!", HuntRed, 1.5f);
                    Vfx.Burst(pos, HuntRed, Color.black, 60, new Vector2(5, 14), new Vector2(.4f, 1.1f), new Vector2(.4f, .9f));
                    Vfx.Flash(pos, HuntRed, 25f, 6f, .5f);
                    break;
            }
        }

        // --------------------------------------------------------- server logic
        public override void ServerStart(RealmContext ctx)
        {
            // Resets per-run state, schedules the first timed hunt 40 s out, then tries Setup. If
            // the net is not ready yet, ServerUpdate keeps retrying Setup.
            started = false; huntPending = false; autoWrongDone = false; ghostType = -1; lastHuntStart = -100f;
            nextHunt = ctx.Time + HuntEvery;
            for (int i = 0; i < 3; i++) stationReset[i] = 0f;
            Setup(ctx);
        }

        /// <summary>
        /// Spawns the five props once, each turned like its room so the prop faces the same way as
        /// the room, then picks the first ghost.
        /// </summary>
        void Setup(RealmContext ctx)
        {
            if (started || !ctx.Net) return;
            started = true;
            for (int s = 0; s < 5; s++)
            {
                Vector3 at = StationPos(s);
                // Slot-to-room mapping 0→0, 1→2, 2→1, 3 and 4→3, the same one StationPos uses.
                int room = s == 0 ? 0 : s == 1 ? 2 : s == 2 ? 1 : 3;
                ctx.SpawnProp(s, at, 0, Facing(Polar(RoomAngles[room], RoomDist, 0f)).eulerAngles.y);
            }
            NewGhost(ctx);
        }

        /// <summary>
        /// Draws a type different from the current one, or any type while ghostType is -1. It then
        /// clears all three readings, pending resets and station prop states, so evidence from the
        /// old ghost cannot carry over.
        /// </summary>
        void NewGhost(RealmContext ctx)
        {
            var net = ctx.Net;
            int t;
            do { t = ctx.Rng.Next(Types.Length); } while (t == ghostType);
            ghostType = t;
            for (int b = 0; b < 3; b++) { net.i[I_Ev + b] = 0; stationReset[b] = 0f; ctx.SetPropState(b, 0); }
            net.Dirty();
        }

        /// <summary>
        /// Each server tick: finishes Setup if needed, runs the station resets and the bell unlock,
        /// mirrors the hunt clock into the net, then starts queued or timed hunts.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            var net = ctx.Net;
            if (!net) return;
            if (!started) { Setup(ctx); return; }

            // A station's prop returns to state 0 once its ShowTime ends. The net reading is kept,
            // so the HUD still lists the result while the station becomes usable again.
            for (int s = 0; s < 3; s++)
                if (stationReset[s] > 0f && ctx.Time >= stationReset[s]) { stationReset[s] = 0f; ctx.SetPropState(s, 0); }
            if (net.i[I_BellLock] != 0 && ctx.Time >= bellLockUntil) { net.i[I_BellLock] = 0; net.Dirty(); }

            // The hunt clock, mirrored into the net for the HUD.
            float left = Mathf.Max(0f, nextHunt - ctx.Time);
            // The mirror is written only when it drifts by more than 0.25 s, which limits Dirty
            // calls while keeping the HUD close.
            if (Mathf.Abs(left - net.f[F_NextHunt]) > 0.25f) { net.f[F_NextHunt] = left; net.Dirty(); }

            // A hunt queued by a wrong guess is forced even while the boss is stunned. If
            // StartHunt fails, huntPending stays set and the next tick tries again.
            if (huntPending && (ctx.BossFree || ctx.BossStunned))
            {
                if (StartHunt(ctx, true)) { huntPending = false; return; }
            }
            // The timed hunt waits for the boss to be free. If it cannot start, left stays 0 and
            // it is retried every tick; a successful start pushes nextHunt 51.5 s out.
            if (!huntPending && left <= 0f && ctx.BossFree)
                StartHunt(ctx, false);
        }

        bool StartHunt(RealmContext ctx, bool force)
        {
            // He hunts whoever is closest - but only players OUT of their closet.
            CharacterBody target = null; float best = float.MaxValue;
            foreach (var p in ctx.Players())
            {
                if (InCloset(p.footPosition)) continue;
                float d = (p.footPosition - ctx.BossFoot).sqrMagnitude;
                if (d < best) { best = d; target = p; }
            }
            // If every player is hiding, the target falls back to ctx.NearestPlayer; the Hunt's
            // own chase still skips anyone in a closet.
            if (!target) target = ctx.NearestPlayer(ctx.BossFoot);
            // Kind 3 is the Hunt in MakeAttack. If the request fails, StartHunt returns false
            // before changing any state. On success it records the start, sets nextHunt past the
            // hunt plus a full 40 s gap, counts the hunt and announces it.
            if (!ctx.ForceAttack(3, target, force)) return false;
            lastHuntStart = ctx.Time;
            nextHunt = ctx.Time + HuntWarm + HuntChase + HuntEvery;
            ctx.Net.i[I_Hunts]++;
            ctx.Net.Dirty();
            ctx.Say("<color=#FF2020><size=120%>THE GHOST IS HUNTING!</size></color> <style=cIsUtility>Get into a closet!</style>");
            return true;
        }

        /// <summary>
        /// Server handler for all five props. It does nothing before a ghost exists or without a
        /// net or an interacting body.
        /// </summary>
        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            var net = ctx.Net;
            if (!net || !started || !who || ghostType < 0) return;
            int slot = prop.slot;
            if (slot >= 0 && slot <= 2) // EMF / Spirit Box / Ghost Writing
            {
                if (prop.state != 0) return;
                // A station answers by testing its bit in the current ghost's mask. Example:
                // Poltergeist (mask 6) at slot 0 gives 6 & 1 = 0, so it reads negative: prop state
                // 2, reading 2, and an event with b = 0.
                bool positive = (Evidence[ghostType] & (1 << slot)) != 0;
                ctx.SetPropState(slot, positive ? 1 : 2);
                stationReset[slot] = ctx.Time + ShowTime;
                net.i[I_Ev + slot] = positive ? 1 : 2;
                net.Dirty();
                ctx.Event(EvEvidence, StationPos(slot), slot, positive ? 1 : 0);
            }
            else if (slot == 3) // Journal: cycle the guess
            {
                // The guess advances from the prop's own state and wraps, so state 3 gives 0. The
                // prop state and the net guess are written together, so the Journal model and the
                // HUD agree.
                int next = (prop.state + 1) % Types.Length;
                ctx.SetPropState(3, next);
                net.i[I_Guess] = next;
                net.Dirty();
                ctx.Event(EvJournal, StationPos(3), 0f, next);
            }
            else if (slot == 4) // the bell
            {
                // The lock is rechecked here, so a ring during the lock does nothing even if the
                // prop was reached.
                if (net.i[I_BellLock] != 0) return;
                Submit(ctx, who);
            }
        }

        /// <summary>
        /// Scores the clamped Journal guess against ghostType. A right guess counts an
        /// identification, deals 0.20 damage, stuns for 6 s, applies Expose, brings in a new ghost
        /// and keeps the next timed hunt at least 20 s away. A wrong guess heals the boss 0.03 and
        /// locks the bell for 15.5 s (the 11.5 s hunt plus 4).
        /// </summary>
        void Submit(RealmContext ctx, CharacterBody who)
        {
            var net = ctx.Net;
            int guess = Mathf.Clamp(net.i[I_Guess], 0, 3);
            string who_name = who ? who.GetUserName() : "Someone";
            if (guess == ghostType)
            {
                net.i[I_Ids]++;
                ctx.Event(EvIdentified, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot, 0f, ghostType);
                ctx.Damage(0.20f, $"<color=#8CFF99><size=115%>GHOST IDENTIFIED: {Types[ghostType]}!</size></color> <style=cIsDamage>{who_name} names the ghost - it shrieks and staggers.</style>");
                ctx.Stun(5f + 1f, CocoaAnimator.Pose.Dazed);
                ctx.Expose(8f, 3.5f);
                NewGhost(ctx);
                // Max only ever pushes an earlier deadline back; it never shortens a later one.
                nextHunt = Mathf.Max(nextHunt, ctx.Time + 20f);
                ctx.Say("<color=#8CFF99>A new presence moves into the house...</color> <style=cIsUtility>(the evidence resets)</style>");
            }
            else
            {
                ctx.Event(EvWrong, ctx.BossFoot, 0f, guess);
                ctx.Say("<color=#FF4040>" + who_name + " guessed " + Types[guess] + ". Wrong!</color> <style=cIsHealth>The ghost starts a hunt!</style>");
                ctx.HealBoss(0.03f);
                net.i[I_BellLock] = 1;
                bellLockUntil = ctx.Time + HuntWarm + HuntChase + 4f;
                // A hunt is queued only if the last one began more than 11.5 s ago, so a wrong
                // guess during a running hunt does not stack a second one.
                huntPending = ctx.Time - lastHuntStart > HuntWarm + HuntChase;
            }
            net.Dirty();
        }

        /// <summary>
        /// Clears only the flags that drive Setup and the queued hunt; ServerStart resets the rest
        /// on the next run.
        /// </summary>
        public override void ServerEnd(RealmContext ctx) { started = false; huntPending = false; }

        /// <summary>
        /// Automated run that makes at most one interaction per call. It reads any unread station,
        /// then steps the Journal one notch toward the target, then rings the bell. The first
        /// target is (ghostType + 1) % 4, so the first ring is wrong and starts a hunt; once the
        /// bell has rung, the target is the correct type.
        /// </summary>
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            var net = ctx.Net;
            if (!net || !started) return;
            for (int s = 0; s < 3; s++)
                if (net.i[I_Ev + s] == 0) { var pr = ctx.Prop(s); if (pr && pr.state == 0) { OnInteract(ctx, pr, player); return; } }
            // Dial the guess to the right type, submit it once, then one deliberate wrong
            // guess so the hunt is exercised too.
            int guess = autoWrongDone ? ghostType : (ghostType + 1) % 4;
            if (net.i[I_Guess] != guess)
            {
                var jr = ctx.Prop(3);
                if (jr) OnInteract(ctx, jr, player);
                return;
            }
            // While the bell is locked, the lock is cut to at most 1 s ahead, so the test does not
            // wait out the whole hunt.
            if (net.i[I_BellLock] != 0) { bellLockUntil = Mathf.Min(bellLockUntil, ctx.Time + 1f); return; }
            var bell = ctx.Prop(4);
            if (bell) { OnInteract(ctx, bell, player); autoWrongDone = true; }
        }

        // ------------------------------------------------------------ BOSS ATTACKS
        public override int AttackCount => 4;
        public override int SignatureKind => 0;
        public override float AttackInterval => 3.4f;

        /// <summary>
        /// Chooses only among kinds 0 to 2; the Hunt is started through StartHunt. Within 22 units:
        /// breath 50%, throw 30%, lights-out 20%. Farther away: throw 55% and lights-out 45%, never
        /// the breath.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            float r = UnityEngine.Random.value;
            if (dist < 22f) return r < .5f ? 1 : r < .8f ? 0 : 2;
            return r < .55f ? 0 : 2;
        }

        /// <summary>
        /// Kind 0 is the throw, 1 the breath, 2 lights-out, and any other value, such as the 3
        /// StartHunt requests, is the Hunt.
        /// </summary>
        public override AttackScript MakeAttack(int kind) => kind switch
        {
            0 => new PoltergeistThrow(),
            1 => new GhostBreath(),
            2 => new LightsOut(),
            _ => new Hunt(),
        };

        // A visual-only flying prop (never a hitbox - the strike does the harm).
        static GameObject Thrown(int variant)
        {
            // Builds one of three shapes by variant % 3 around a faint green glow ball of radius
            // 1.4, with shadows turned off.
            var p = new GameObject("Thrown");
            Material wood = Fx.Mat(new Color(.35f, .24f, .15f), .2f);
            switch (variant % 3)
            {
                case 0: // a book
                    Fx.Box(p.transform, Vector3.zero, new Vector3(1.4f, .35f, 1f), Fx.Mat(new Color(.45f, .12f, .1f), .3f));
                    Fx.Box(p.transform, new Vector3(.05f, 0f, 0f), new Vector3(1.32f, .27f, .92f), Fx.Mat(Paper, .2f));
                    break;
                case 1: // a portrait
                    Fx.Cyl(p.transform, Vector3.zero, .85f, .85f, .10f, Fx.Mat(new Color(.95f, .95f, .92f), .7f), 16);
                    Fx.FlatRing(p.transform, new Vector3(0f, .11f, 0f), .85f, .15f, Fx.Mat(new Color(.3f, .45f, .8f), .6f), 16);
                    break;
                default: // a chair
                    Fx.Box(p.transform, Vector3.zero, new Vector3(1.4f, .2f, 1.4f), wood);
                    Fx.Box(p.transform, new Vector3(0f, .85f, .6f), new Vector3(1.4f, 1.5f, .2f), wood);
                    foreach (var (x, z) in new[] { (-.6f, -.6f), (.6f, -.6f), (-.6f, .6f), (.6f, .6f) })
                        Fx.Box(p.transform, new Vector3(x, -.65f, z), new Vector3(.18f, 1.2f, .18f), wood);
                    break;
            }
            Fx.Ball(p.transform, Vector3.zero, 1.4f, Fx.Glow(new Color(GhostGreen.r, GhostGreen.g, GhostGreen.b, .16f)), 6, 10);
            Fx.NoShadows(p);
            // Removed after 10 seconds as a fallback. The throw's Frame normally destroys
            // it at launch.
            UnityEngine.Object.Destroy(p, 10f);
            return p;
        }

        /// <summary>
        /// Builds a flat telegraph for a cone: a translucent fan from the apex through 17 points on
        /// the arc, plus a brighter rim strip 0.7 units deep. With halfAngle 32 and 16 steps, the
        /// arc has a point every 4 degrees. The mesh sits just above arena height at origin and is
        /// destroyed after 12 s if nothing removes it sooner.
        /// </summary>
        static GameObject ConeFan(Vector3 origin, Vector3 dir, float range, float halfAngle, Color c)
        {
            // Only the flat direction counts; a near-zero direction falls back to world forward.
            dir = FlatV(dir); dir = dir.sqrMagnitude > .001f ? dir.normalized : Vector3.forward;
            const int steps = 16;
            var outer = new List<Vector3>(); var o1 = new List<Vector3>(); var o2 = new List<Vector3>();
            outer.Add(Vector3.zero);
            for (int i = 0; i <= steps; i++)
            {
                Vector3 d = Quaternion.Euler(0f, Mathf.Lerp(-halfAngle, halfAngle, i / (float)steps), 0f) * dir;
                outer.Add(d * range); o1.Add(d * range + Vector3.up * .02f); o2.Add(d * (range - .7f) + Vector3.up * .02f);
            }
            var go = new MeshBuilder().Fan(outer, Vector3.up, Fx.Glow(new Color(c.r, c.g, c.b, .22f))).Strip(o1, o2, Fx.Glow(new Color(c.r, c.g, c.b, .85f)), true).Spawn("ConeFan", null);
            go.transform.position = new Vector3(origin.x, CocoaArena.Center.y + 0.15f, origin.z);
            Fx.NoShadows(go); UnityEngine.Object.Destroy(go, 12f);
            return go;
        }

        // --- Peril I: POLTERGEIST THROWS - things rise around him, hover and spin, then fly
        // at each victim in three waves.
        class PoltergeistThrow : AttackScript
        {
            public override float Duration => 4.0f;
            // The hovering visuals and the moment each one is launched.
            readonly List<GameObject> hovering = new List<GameObject>();
            readonly List<float> launch = new List<float>();
            /// <summary>
            /// Creates three throws per entry in Points, or one set aimed at A when Points is
            /// empty. Launch times step 0.55 s per wave and 0.12 s per victim, and impact follows
            /// 0.8 s later. Victim 0 launches at 0.9, 1.45 and 2.0 s and is hit at 1.7, 2.25 and
            /// 2.8 s.
            /// </summary>
            public override void Enter()
            {
                var rng = Rng(0);
                int n = Mathf.Max(1, Points.Length);                // one set per victim
                for (int k = 0; k < n; k++)
                {
                    Vector3 mark = Points.Length > 0 ? Points[k] : A;
                    Vector3 drift = Points.Length > 0 && k < Velocities.Length ? Velocities[k] : Vector3.zero;
                    for (int wave = 0; wave < 3; wave++)
                    {
                        float launched = 0.9f + wave * 0.55f + k * 0.12f;
                        float at = launched + 0.8f;                 // impact once they land
                        // Each throw starts 6 to 10 units out from B in a random direction and 8
                        // to 12 units up.
                        Vector3 start = B + Quaternion.Euler(0f, Range(rng, 0f, 360f), 0f) * Vector3.forward * Range(rng, 6f, 10f) + Vector3.up * Range(rng, 8f, 12f);
                        // The target leads by the matching Velocities entry times 0.35, 0.65 or
                        // 0.95 s, by wave. Up to 3.5 units of scatter is added, then the point is
                        // snapped to ground and platform.
                        Vector3 hit = OnPlatform(Ground(mark + drift * (0.35f + wave * 0.3f) + new Vector3(Range(rng, -3.5f, 3.5f), 0f, Range(rng, -3.5f, 3.5f))), 3f);
                        int variant = rng.Next(3);
                        var go = Keep(R17_Phasmo.Thrown(variant));
                        go.transform.position = start;
                        go.transform.rotation = Quaternion.Euler(Range(rng, 0f, 360f), Range(rng, 0f, 360f), 0f);
                        var bob = go.AddComponent<Bob>(); bob.amplitude = .4f;      // visual only
                        hovering.Add(go); launch.Add(launched);
                        // The Strike builds its own Thrown copy for the flight and shows it 0.2 s
                        // before launch, so the hovering copy is needed only until launch.
                        Strikes.Add(new Strike { At = at, Pos = hit, Radius = 4f, Coef = 2.3f, Color = GhostGreen, Shown = launched - 0.2f,
                            Visual = () => R17_Phasmo.Thrown(variant), From = start, Travel = 0.8f, Arc = 3f, Spin = 420f });
                    }
                }
                Pose(CocoaAnimator.Pose.AuraFarm, 1.2f, .5f);
                Sound("Play_imp_overlord_teleport_start");
            }
            /// <summary>
            /// Destroys each hovering prop at its launch time and nulls its entry so later frames
            /// skip it. Until then it spins 90 degrees per second about world up.
            /// </summary>
            public override void Frame(float t)
            {
                for (int i = 0; i < hovering.Count; i++)
                {
                    var g = hovering[i];
                    if (!g) continue;
                    if (t >= launch[i]) { UnityEngine.Object.Destroy(g); hovering[i] = null; continue; }
                    g.transform.Rotate(Vector3.up, 90f * Time.deltaTime, Space.World);   // still twisting
                }
            }
            public override void Fixed(float t)
            {
                // The boss holds still and turns toward A. The bark is gated on the 0.9 s mark,
                // the first launch time.
                Stop(); Face(A, 200f);
                if (Passed(0.9f))
                {
                    Pose(CocoaAnimator.Pose.Bark, 1.5f, .5f);
                    Bark(0.7f, 0.8f, false);
                }
            }
        }

        // --- Peril II: A GHOST BREATH - a frost cone breathed from him.
        class GhostBreath : AttackScript
        {
            /// <summary>
            /// The cone lands at 1.2 s, reaches 30 units and spans 32 degrees either side of its
            /// axis.
            /// </summary>
            const float At = 1.2f, Reach = 30f, Half = 32f;
            GameObject fan;
            Vector3 origin, dir;
            public override float Duration => 2.4f;
            public override void Enter()
            {
                // Aims from B toward A on the flat plane, using Fwd when A is within 1 unit. The
                // cone starts 4 units ahead of B.
                dir = Flat(A - B); dir = dir.sqrMagnitude > 1f ? dir.normalized : Fwd;
                origin = B + dir * 4f;
                fan = Keep(ConeFan(origin, dir, Reach, Half, Frost));
                Pose(CocoaAnimator.Pose.Cough, 1.8f, 2f / 3f);
                Vfx.Converge(Mouth(), Frost, Color.white, 5f, At);
            }
            public override void Fixed(float t)
            {
                Stop(); Face(origin + dir * 10f, 300f);
                // Nothing is harmed before At. After it, the telegraph fan is removed and HitCone
                // deals the damage.
                if (!Passed(At)) return;
                if (fan) UnityEngine.Object.Destroy(fan);
                HitCone(origin, dir, Reach, Half, 2.6f, 900f, 0f);
                // Everyone inside the cone is also slowed hard for a while.
                if (Server)
                    foreach (var p in Players())
                    {
                        Vector3 to = Flat(p.corePosition - origin);
                        // The slow uses the same cone as the hit: within Reach plus the body
                        // radius, within 12 units of height, and inside Half degrees unless the
                        // player is within 1 unit of the apex.
                        if (to.magnitude > Reach + p.radius || Mathf.Abs(p.corePosition.y - origin.y) > 12f) continue;
                        if (to.sqrMagnitude > 1f && Vector3.Angle(dir, to) > Half) continue;
                        p.AddTimedBuff(RoR2Content.Buffs.Slow80, 3f);
                    }
                // Six frost bursts, one every 4.5 units, cover 4.5 to 27 units along the cone. A
                // lingering frost zone sits at its middle, 15 units out.
                for (int i = 1; i <= 6; i++)                       // frost that stays
                    Vfx.Burst(origin + dir * (i * 4.5f) + Vector3.up * 1.5f, Frost, Color.white, 30, new Vector2(3f, 9f), new Vector2(.8f, 2f), new Vector2(.6f, 1.2f));
                RealmZones.Add(origin + dir * 15f, 7f, 5f, Frost, 0f, true, 17, null);
                Sound("Play_beetle_queen_attack1");
            }
        }

        // --- Peril III: LIGHTS OUT: every lamp dies and falling soulfire lands under each
        // victim.
        class LightsOut : AttackScript
        {
            public override float Duration => 3.6f;
            /// <summary>
            /// Sets the shared LightsOutUntil 2.8 s ahead, which makes UpdateSet drop every lamp to
            /// 0, and fades the screen. Each victim gets four soulfire strikes within 7 units,
            /// landing at 1.4, 1.75, 2.1 and 2.45 s; each later victim's strikes land 0.05 s after
            /// the previous victim's.
            /// </summary>
            public override void Enter()
            {
                LightsOutUntil = Time.time + 2.8f;
                Vfx.ScreenFade(Color.black, .1f, .2f, .45f);
                Pose(CocoaAnimator.Pose.AuraFarm, 1.4f, .5f);
                var rng = Rng(0);
                int n = Mathf.Max(1, Points.Length);
                for (int k = 0; k < n; k++)
                {
                    Vector3 mark = Points.Length > 0 ? Points[k] : A;
                    for (int i = 0; i < 4; i++)        // soulfire rains from a hidden height
                    {
                        Strikes.Add(new Strike { At = 1.4f + i * 0.35f + k * 0.05f, Pos = OnPlatform(Ground(mark) + new Vector3(Range(rng, -7f, 7f), 0f, Range(rng, -7f, 7f)), 3f), Radius = 4f, Coef = 2f,
                            Color = GhostGreen, Shown = 0.35f, Visual = () => Fx.Orb(GhostGreen, .9f, true), FallHeight = 28f, Travel = 0.9f });
                    }
                }
            }
            public override void Fixed(float t)
            {
                Stop();
                if (Passed(0.2f)) Bark(.6f, .6f, false);
            }
            /// <summary>
            /// Exit clears the outage at once when the attack ends.
            /// </summary>
            public override void Exit() { LightsOutUntil = 0f; }
        }

        // --- Peril IV: THE HUNT - after a 1.5 s warning (red light, the ring, the shout) he
        // becomes the red dog and runs down the nearest player outside a closet for 10 s.
        // Anyone he reaches outside a closet is hit once.
        class Hunt : AttackScript
        {
            /// <summary>
            /// Catch radius, also used as the size of the red ring drawn under him.
            /// </summary>
            const float Contact = 7f;
            /// <summary>
            /// Players already hit during this hunt; each player is hit at most once.
            /// </summary>
            readonly HashSet<CharacterBody> caught = new HashSet<CharacterBody>();
            GameObject ring;
            public override float Duration => HuntWarm + HuntChase;
            /// <summary>
            /// Sets HuntUntil for the whole 11.5 s, which turns the lamps red, shows the red shell
            /// and switches the HUD on this machine.
            /// </summary>
            public override void Enter()
            {
                HuntUntil = Time.time + Duration;
                Pose(CocoaAnimator.Pose.Bark, 1.5f, .5f);
                Bark(1.2f, .7f, true);
                Sound("Play_imp_overlord_teleport_end");
                GauntletHud.Say("HUNT! HIDE IN A CLOSET!", HuntRed, 2.5f);
                ring = Keep(CosmicFx.Ring(B, Contact, HuntRed));
            }
            public override void Frame(float t)
            {
                // The ring is moved each frame to Pos on the ground, just above it.
                if (ring) ring.transform.position = Ground(Pos) + Vector3.up * 0.15f;
            }
            public override void Fixed(float t)
            {
                // Chasing runs only on the server; during the 1.5 s warning he stands still.
                if (t < HuntWarm || !Server) { Stop(); return; }
                CharacterBody target = null; float best = float.MaxValue;
                foreach (var p in Players())
                {
                    if (!CocoaCosmos.IsPlayer(p) || InCloset(p.footPosition)) continue;
                    float d2 = Flat(p.footPosition - Foot).sqrMagnitude;
                    if (d2 < best) { best = d2; target = p; }
                }
                if (target)
                {
                    Vector3 to = Flat(target.footPosition - Foot);
                    float d = to.magnitude;
                    // Speed rises from 9 to 11.5 across the chase. Each step moves him toward the
                    // target by speed × fixed delta, but never closer than 3 units; at speed 10
                    // and a 0.02 s step that is 0.2 units.
                    float speed = Mathf.Lerp(9f, 11.5f, (t - HuntWarm) / HuntChase);  // red dogs run
                    Face(target.footPosition, 720f);
                    if (d > 3f)
                        Teleport(Ground(Foot) + to / d * Mathf.Min(speed * Time.fixedDeltaTime, d - 3f));
                }
                else Stop();
                // Any player outside a closet within 7 units plus half their radius on the flat,
                // and within 8 units of height, gets PctHit with 35 and a push away and upward. An
                // EvCaught event carries their network id, so only that player's client shows
                // CAUGHT!.
                foreach (var p in Players())
                    if (!caught.Contains(p) && CocoaCosmos.IsPlayer(p) && !InCloset(p.footPosition))
                    {
                        Vector3 rel = Flat(p.footPosition - Foot);
                        if (rel.magnitude > Contact + p.radius * .5f || Mathf.Abs(p.footPosition.y - Foot.y) > 8f) continue;
                        caught.Add(p);
                        PctHit(p, 35f, (rel.sqrMagnitude > .01f ? rel.normalized : Fwd) * 1500f + Vector3.up * 600f);
                        var net = GauntletNet.Instance;
                        if (net) net.Event(EvCaught, p.corePosition, 0f, (int)p.netId.Value);
                    }
            }
            /// <summary>
            /// Exit clears HuntUntil so the hunt visuals end with the attack.
            /// </summary>
            public override void Exit() { HuntUntil = 0f; }
        }
    }
}
