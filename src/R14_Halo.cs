/*
 * Runs a boss realm in which the boss sits behind a shield that rejects incoming damage until it
 * is worn down or popped. The realm also builds the set, the sky, the armour and the prop visuals,
 * and defines four attack scripts. Server code (ServerStart, OnIncomingDamage, ServerUpdate,
 * OnInteract, FireLaser) keeps its timers in private fields, writes values into net.f and net.i at
 * the indices named by the F_ and I_ constants, changes prop states and raises numbered events.
 * Client code reads those same indices to drive the shield shell, the laser emplacement and the
 * HUD, and OnEvent turns each event into text, particles and sounds. A grenade runs a fixed server
 * sequence (throw, stick after ThrowFlight, explode after Fuse), and the laser steps through prop
 * states 0, 1 and 2; both end by calling PopShield and dealing damage.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    /// <summary>
    /// 14. Howlo 3 (Halo 3): the boss in olive Spartan armour behind an energy
    /// shield that rejects all incoming damage until it is worn down, then
    /// recharges after a quiet spell. Players take Plasma Grenades from two
    /// crates (thrown automatically when near him; they stick, pop the shield
    /// and stagger him) and charge the Spartan Laser by staying close to it.
    /// </summary>
    public class R14_Halo : Realm
    {
        /// <summary>
        /// Indices into net.f (F_) and net.i (I_), used by both the server rules and the client
        /// visuals. F_Shield holds 0-100, F_LaserCharge holds 0-1 and F_LaserCd holds the remaining
        /// cooldown in seconds. I_Recharging is a 0/1 flag, and the other I_ slots are counters
        /// that are only ever incremented.
        /// </summary>
        const int F_Shield = 0;
        const int F_LaserCharge = 1;
        const int F_LaserCd = 2;
        const int I_Recharging = 0;
        const int I_Pops = 1;
        const int I_Sticks = 2;
        const int I_Lasers = 3;

        /// <summary>
        /// Event kinds passed to ctx.Event on the server and switched on in OnEvent; each value
        /// must differ from the others.
        /// </summary>
        const int EvShieldsDown = 1;
        const int EvRecharge = 2;
        const int EvGotGrenade = 3;
        const int EvThrow = 4;
        const int EvStick = 5;
        const int EvStickBoom = 6;
        const int EvLaserStart = 7;
        const int EvLaserFire = 8;
        const int EvLaserLost = 9;
        const int EvShieldFull = 10;

        /// <summary>
        /// Prop slot numbers, which are also the indices into PropPos and, for the two crates, into
        /// crateCd; OnInteract treats any slot above SlotCrateB as not a crate.
        /// </summary>
        const int SlotCrateA = 0;
        const int SlotCrateB = 1;
        const int SlotLaser = 2;

        /// <summary>
        /// Times are in seconds and rates in shield points per second. After RechargeDelay without
        /// damage the shield refills at RechargeRate, so an empty shield is full again 4 s after
        /// refilling starts. ThrowFlight is also the client flight time passed to Homing, and Fuse
        /// is the time from stick to explosion.
        /// </summary>
        const float RechargeDelay = 4f;
        const float RechargeRate = 25f;
        const float ThrowRange = 30f;
        const float CrateCooldown = 12f;
        /// <summary>
        /// LaserCharge is the number of seconds a player must stay within LaserReach of the laser
        /// position; the LaserCooldown seconds start when it fires.
        /// </summary>
        const float LaserCharge = 3f;
        const float LaserReach = 8f;
        const float LaserCooldown = 40f;
        const float Fuse = 2f;
        const float ThrowFlight = 0.6f;

        /// <summary>
        /// Colours shared by the set, the armour, the props and the event effects.
        /// </summary>
        static readonly Color Olive = new Color(0.33f, 0.40f, 0.22f);
        static readonly Color Visor = new Color(1f, 0.75f, 0.25f);
        static readonly Color Plasma = new Color(0.35f, 0.60f, 1f);
        static readonly Color ShieldBlue = new Color(0.45f, 0.70f, 1f);
        static readonly Color Needle = new Color(1f, 0.35f, 0.85f);
        static readonly Color Metal = new Color(0.45f, 0.50f, 0.52f);
        static readonly Color Teal = new Color(0.25f, 0.45f, 0.45f);
        static readonly Color Cyan = new Color(0.30f, 0.95f, 1f);

        public override string Title => "Howlo 3";
        public override string Inspiration => "Halo 3";
        public override string BossName => "Spartan Cocoa";
        public override string Intro => "His energy shield blocks all damage - break it and keep the pressure on. Grab Plasma Grenades from the crates (thrown automatically near him) and charge the Spartan Laser!";
        public override Color Theme => new Color(0.4f, 0.7f, 0.3f);

        public override RealmPalette Palette => RealmPalette.Make(
            new Color(0.22f, 0.42f, 0.9f), new Color(0.78f, 0.88f, 0.98f), new Color(0.5f, 0.6f, 0.6f),
            new Color(1f, 1.02f, 1.05f), 1.1f, new Color(1f, 0.98f, 0.92f), null, new Color(0.4f, 0.52f, 0.33f));

        /// <summary>
        /// Fixed prop positions. The two crates share the second Polar argument, 52, and differ
        /// only in angle (210 and 330); the laser uses 90 and 92. ServerStart spawns the props from
        /// this array, and the laser reach check measures from the last entry.
        /// </summary>
        static readonly Vector3[] PropPos = { Polar(210f, 52f, 0f), Polar(330f, 52f, 0f), Polar(90f, 92f, 0f) };
        /// <summary>
        /// Raised 3.4, the same height BuildProp gives the Gun child, so laser events start where
        /// the gun is drawn.
        /// </summary>
        static Vector3 LaserMuzzle => PropPos[SlotLaser] + Vector3.up * 3.4f;

        // =============================================================
        //  SET: green patches on the ground, scattered crates, eight
        //  alien ruins, two flat rings on the floor and a distant spire
        //  with a glowing beacon.
        // =============================================================
        public override void BuildSet(Transform root, System.Random rng)
        {
            // Builds the static set from the supplied rng. Every part draws from it in a fixed
            // order, so adding or removing a single draw shifts every later position and rotation
            // for the same seed. Ground patches cycle through these three greens by i % 3.
            Color[] snow = { new Color(0.36f, 0.55f, 0.25f), new Color(0.30f, 0.48f, 0.22f), new Color(0.45f, 0.6f, 0.3f) };
            for (int i = 0; i < 16; i++)
            {
                // Random angle across 0-360 and a distance argument from 15 to 110; patches are 5
                // to 13 wide and 0.7 of that deep.
                Vector3 p = Polar((float)rng.NextDouble() * 360f, 15f + (float)rng.NextDouble() * 95f, 0f);
                float s = 5f + (float)rng.NextDouble() * 8f;
                // Lifted 0.03 above the floor so the flat patches sit just over it.
                Fx.Egg(root, p + Vector3.up * 0.03f, new Vector3(s, 0.12f, s * 0.7f), Fx.Mat(snow[i % 3], 0.1f, 0f), Quaternion.Euler(0f, (float)rng.NextDouble() * 180f, 0f), 5, 12, 0.2f, i);
            }
            Material crate = Fx.Mat(new Color(0.5f, 0.5f, 0.47f), 0.15f, 0f);
            for (int i = 0; i < 8; i++)
            {
                // Eight crates, one per 45-degree step starting at 10 degrees, at a distance of
                // 100 to 112 and scaled by 0.8 to 1.4.
                Vector3 p = Polar(i * 45f + 10f, 100f + (float)rng.NextDouble() * 12f, 0f);
                Fx.Egg(root, p + Vector3.up * 0.8f, new Vector3(2.5f, 1.6f, 2f) * (0.8f + (float)rng.NextDouble() * 0.6f), crate, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f), 5, 8, 0.3f, i + 50);
            }
            // Eight ruins - half slab walls, half arches.
            Material stone = Fx.Mat(Metal, 0.6f, 0f);
            Material teal0 = Fx.Mat(Teal, 0.5f, 0f);
            // Emissive cyan shared by every glow strip on the ruins, by the wide floor ring and by
            // the spire strip.
            Material glowR = Fx.Mat(Cyan, 0.8f, 3f);
            for (int i = 0; i < 8; i++)
            {
                // Ruins sit halfway between the crate angles (a 22.5-degree offset) and alternate
                // between distance 60 for even i and 82 for odd i; the same parity picks the wall
                // or arch shape below.
                Vector3 p = Polar(i * 45f + 22.5f, i % 2 == 0 ? 60f : 82f, 0f);
                Transform r = new GameObject("AlienRuin").transform;
                r.SetParent(root, false);
                r.position = p;
                // Each ruin faces Center, so its local +z points inward and the glow strips placed
                // at negative z sit on the outer face.
                r.rotation = Quaternion.LookRotation(Center - p);
                if (i % 2 == 0)
                {
                    // The wall, its glow strips and the teal crest share the same -8-degree x
                    // tilt; the two teal slabs also lean by +18 and -18 degrees to form a peak.
                    Fx.Box(r, new Vector3(0f, 3.5f, 0f), new Vector3(10f, 7f, 1.6f), stone, Quaternion.Euler(-8f, 0f, 0f), true);
                    Fx.Box(r, new Vector3(-2.8f, 7.6f, 0.5f), new Vector3(5.6f, 1.2f, 1.8f), teal0, Quaternion.Euler(-8f, 0f, 18f));
                    Fx.Box(r, new Vector3(2.8f, 7.6f, 0.5f), new Vector3(5.6f, 1.2f, 1.8f), teal0, Quaternion.Euler(-8f, 0f, -18f));
                    Fx.Box(r, new Vector3(0f, 3.3f, -0.9f), new Vector3(8.6f, 0.2f, 0.1f), glowR, Quaternion.Euler(-8f, 0f, 0f));
                    Fx.Box(r, new Vector3(0f, 1.5f, -0.65f), new Vector3(0.2f, 3f, 0.1f), glowR, Quaternion.Euler(-8f, 0f, 0f));
                }
                else
                {
                    Fx.Box(r, new Vector3(0f, 1.5f, 0f), new Vector3(8f, 3f, 4f), teal0, null, true);
                    // The two pillars at x = -5 and 5 lean by -s * 1.6 degrees (+8 and -8). Each
                    // glow strip is moved 12% toward the middle (to 4.4) so it stays on its
                    // pillar.
                    foreach (float s in new[] { -5f, 5f })
                    {
                        Fx.Box(r, new Vector3(s, 5.5f, 0f), new Vector3(2f, 11f, 2f), stone, Quaternion.Euler(0f, 0f, -s * 1.6f), true);
                        Fx.Box(r, new Vector3(s - s * 0.12f, 6f, -1.05f), new Vector3(0.25f, 8f, 0.1f), glowR, Quaternion.Euler(0f, 0f, -s * 1.6f));
                    }
                    // A glowing slab across the top of the base block, at 3.1 just above its
                    // 3-unit height.
                    Fx.Box(r, new Vector3(0f, 3.1f, 0f), new Vector3(8.2f, 0.25f, 4.2f), glowR);
                }
            }
            // Two flat rings on the floor.
            Fx.FlatRing(root, Vector3.up * 0.08f, 22f, 0.8f, glowR, 6);
            Fx.FlatRing(root, Vector3.up * 0.08f, 18f, 0.4f, Fx.Mat(Metal, 0.6f, 0f), 6);
            // A distant spire with a glowing beacon.
            Transform spire = new GameObject("Spire").transform;
            spire.SetParent(root, false);
            // Placed 112 along root's local z, beyond the crate ring. The beacon ball at height 43
            // bobs with amplitude 0.8, and a light sits at the same height.
            spire.localPosition = new Vector3(0f, 0f, 112f);
            Fx.Box(spire, new Vector3(0f, 18f, 0f), new Vector3(6f, 36f, 6f), stone, Quaternion.Euler(0f, 45f, 0f), true);
            Fx.Box(spire, new Vector3(0f, 38f, 0f), new Vector3(4f, 6f, 4f), teal0, Quaternion.Euler(0f, 45f, 0f));
            Fx.Box(spire, new Vector3(0f, 18f, -4.3f), new Vector3(0.4f, 30f, 0.1f), glowR);
            Fx.Ball(spire, new Vector3(0f, 43f, 0f), 1.4f, Fx.Mat(Cyan, 0.9f, 4f), 8, 10)
                .AddComponent<Bob>().amplitude = 0.8f;
            Fx.Light(spire, new Vector3(0f, 43f, 0f), Cyan, 40f, 3f);
        }

        /// <summary>
        /// The set needs no per-frame work; the beacon moves through its own Bob component.
        /// </summary>
        public override void UpdateSet(Transform root, float t) { }

        // =============================================================
        //  SKY: a ringed world, a pale moon and white cloud puffs
        // =============================================================
        public override void BuildSkyDecor(Transform decor, float R)
        {
            // Every size and distance is a multiple of R, so the decor keeps its proportions for
            // any sky radius. The ring world is tilted 62 degrees about x and then turned 25
            // degrees about y. Its three hoops are offset 0.004 R apart along its local z with
            // slightly different radii and colours.
            Transform saturn = new GameObject("RingWorld").transform;
            saturn.SetParent(decor, false);
            saturn.localPosition = new Vector3(0.25f, 0.2f, 0.92f).normalized * R * 0.55f;
            saturn.localRotation = Quaternion.Euler(0f, 25f, 0f) * Quaternion.Euler(62f, 0f, 0f);
            Fx.Hoop(saturn, Vector3.zero, R * 0.36f, R * 0.012f, Fx.Glow(new Color(0.55f, 0.6f, 0.68f, 0.85f)), null, 72);
            Fx.Hoop(saturn, new Vector3(0f, 0f, R * 0.004f), R * 0.355f, R * 0.008f, Fx.Glow(new Color(0.5f, 0.75f, 0.55f, 0.75f)), null, 72);
            Fx.Hoop(saturn, new Vector3(0f, 0f, -R * 0.004f), R * 0.355f, R * 0.007f, Fx.Glow(new Color(0.6f, 0.75f, 1f, 0.6f)), null, 72);
            // Pale moon with a small crater.
            GameObject moon = Fx.Ball(decor, new Vector3(-0.6f, 0.45f, 0.4f).normalized * R * 0.7f, R * 0.045f, Fx.Glow(new Color(0.9f, 0.92f, 0.95f, 0.85f)), 12, 16);
            // The crater is a child of the moon, so it stays on the moon's surface relative to the
            // moon's position.
            Fx.Ball(moon.transform, new Vector3(R * 0.01f, R * 0.01f, -R * 0.03f), R * 0.012f, Fx.Glow(new Color(0.7f, 0.72f, 0.78f, 0.7f)), 6, 8);
            // White cloud puffs.
            System.Random rng = new System.Random(14);
            // The seed is fixed at 14, so the clouds come out the same on every build, unlike the
            // set, whose rng is supplied. Each cloud direction is pitched up 5 to 25 degrees at a
            // random heading and placed at 0.68 R, flattened and turned to face along that
            // direction.
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(-(float)rng.NextDouble() * 20f - 5f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
                Fx.Egg(decor, dir * R * 0.68f, new Vector3(R * 0.06f, R * 0.008f, R * 0.025f),
                    Fx.Glow(new Color(1f, 1f, 1f, 0.55f)), Quaternion.LookRotation(dir), 6, 10);
            }
        }

        // =============================================================
        //  THE WEARER: olive armour, gold visor, helmet, chest plate,
        //  shoulder pads and a blue energy shield shell.
        // =============================================================
        GameObject shell;
        /// <summary>
        /// shell is the shield ellipsoid made in BuildCocoaExtras. shellLevel is the 1-4 level
        /// whose material the shell last received; -1 forces the next UpdateCocoaExtras to assign
        /// one.
        /// </summary>
        int shellLevel = -1;

        /// <summary>
        /// Recolours body materials by MatInfo. Eyes become the gold visor and the mouth is kept as
        /// it is. Dark parts become near black. Every other part is 75% olive mixed with 25% of its
        /// own colour times olive, so some of the original shading survives.
        /// </summary>
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            if (info.Eye) return Fx.Mat(Visor, 0.95f, Visor, 1.5f);
            if (info.Mouth) return m;
            if (info.Dark) return Fx.Mat(new Color(0.12f, 0.13f, 0.1f), 0.5f, 0f);
            return Fx.Mat(Color.Lerp(Olive, info.Color * Olive, 0.25f), 0.5f, 0f);
        }

        /// <summary>
        /// Each piece is built under a new GameObject at the origin and then handed to Realm.OnPart
        /// with a body part and a position, so the offsets inside each piece are relative to the
        /// piece itself.
        /// </summary>
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            Material armor = Fx.Mat(new Color(0.3f, 0.37f, 0.2f), 0.55f, 0f);
            Material stripe = Fx.Mat(new Color(0.12f, 0.12f, 0.12f), 0.4f, 0f);
            // Helmet with a crest, and a gold visor.
            GameObject helmet = new GameObject("Helmet");
            Fx.Egg(helmet.transform, Vector3.zero, new Vector3(3.3f, 2.4f, 3.5f), armor, null, 8, 14);
            Fx.Box(helmet.transform, new Vector3(0f, 1.6f, 0f), new Vector3(0.5f, 0.6f, 5.6f), armor);
            Realm.OnPart(parts.Head, helmet, parts.HeadCenter + new Vector3(0f, 1.3f, -0.3f));
            GameObject visor = new GameObject("Visor");
            Fx.Egg(visor.transform, Vector3.zero, new Vector3(2.6f, 0.95f, 0.8f), Fx.Mat(Visor, 0.98f, Visor, 2f), null, 8, 12);
            Fx.Box(visor.transform, new Vector3(0f, -0.95f, -0.2f), new Vector3(5f, 0.3f, 0.7f), stripe);
            Realm.OnPart(parts.Head, visor, parts.HeadCenter + new Vector3(0f, 0.35f, 2.35f));
            // Chest plate with a dark band.
            GameObject chest = new GameObject("ChestPlate");
            Fx.Egg(chest.transform, Vector3.zero, new Vector3(3.4f, 3.1f, 2.5f), armor, null, 8, 12);
            Fx.Box(chest.transform, new Vector3(0f, -0.4f, 2.3f), new Vector3(2.4f, 1.6f, 0.4f), stripe);
            Realm.OnPart(parts.Torso, chest, parts.BodyCenter + new Vector3(0f, 0.4f, 2.4f));
            // Shoulder pads.
            foreach ((Transform shoulder, float side) in new[] { (parts.LegFL, -1f), (parts.LegFR, 1f) })
            {
                // The pads go on LegFL and LegFR. side is -1 or 1 and mirrors the offset, the
                // stripe tilt and the mount tilt, so one loop builds both pads.
                GameObject pad = Fx.Egg(null, Vector3.zero, new Vector3(1.9f, 1.3f, 2.2f), armor, null, 6, 10);
                Fx.Box(pad.transform, new Vector3(side * 0.4f, 0.4f, 0f), new Vector3(1.8f, 0.3f, 2.6f), stripe, Quaternion.Euler(0f, 0f, side * -15f));
                Realm.OnPart(shoulder, pad, new Vector3(side * 0.7f, 0.3f, 0.1f), Quaternion.Euler(0f, 0f, side * -18f));
            }
            // Blue energy shield shell.
            shell = new MeshBuilder().Ellipsoid(Vector3.zero, new Vector3(6.4f, 6.6f, 8.6f), Quaternion.identity,
                Fx.Glow(new Color(ShieldBlue.r, ShieldBlue.g, ShieldBlue.b, 0.15f)), 12, 18).Spawn("ShieldShell", extras, false);
            // Raised and pushed forward to enclose the body, with shadows turned off. shellLevel
            // is reset so this new shell gets its level material on the next update.
            shell.transform.localPosition = new Vector3(0f, 5.6f, 0.6f);
            Fx.NoShadows(shell);
            shellLevel = -1;
        }

        public override void UpdateCocoaExtras(Transform extras, float t)
        {
            // Runs per frame on each client; before BuildCocoaExtras has made a shell there is
            // nothing to update.
            if (shell == null) return;
            GauntletNet net = GauntletNet.Instance;
            // Values are read only while the net object reports this realm's Index; otherwise the
            // shield counts as 0 and the shell stays hidden.
            float shield = net && net.realm == Index ? net.f[F_Shield] : 0f;
            bool recharging = net && net.realm == Index && net.i[I_Recharging] == 1;
            // Maps the shield to four steps: 0.5 or less gives 0, anything else gives ceil(shield
            // / 25) clamped to 1-4. For example, 60 gives ceil(2.4) = 3 and 100 gives 4.
            int level = shield <= 0.5f ? 0 : Mathf.Clamp(Mathf.CeilToInt(shield / 25f), 1, 4);
            // While recharging, sin(t * 30) drives a fast flicker. Above 0.3 the level is lifted
            // to at least 1, so even an empty shell appears; below -0.3 the next line hides the
            // shell, so it blinks.
            if (recharging && Mathf.Sin(t * 30f) > 0.3f) level = Mathf.Max(1, level);
            shell.SetActive(level > 0 && (!recharging || Mathf.Sin(t * 30f) >= -0.3f));
            // The material is swapped only when the level changes and is above 0, so a hidden
            // shell keeps its last material. Alpha is 0.05 + 0.045 * level, from 0.095 at level 1
            // to 0.23 at level 4.
            if (level != shellLevel && level > 0)
            {
                shellLevel = level;
                Renderer r = shell.GetComponent<Renderer>();
                if (r)
                    r.sharedMaterial = Fx.Glow(new Color(ShieldBlue.r, ShieldBlue.g, ShieldBlue.b, 0.05f + 0.045f * level));
            }
            // A slow breathing pulse of plus or minus 1.5% in scale.
            shell.transform.localScale = Vector3.one * (1f + Mathf.Sin(t * 4f) * 0.015f);
        }

        // =============================================================
        //  THE PROPS
        // =============================================================
        public override string PropContext(int slot, int state) =>
            slot == SlotLaser ? "Charge the Spartan Laser (stay close)" : "Take a Plasma Grenade";

        /// <summary>
        /// Crates are offered only when stocked, and only to a player whose grenade count (net.PA)
        /// is below 1.5, the same limit OnInteract enforces, so a player holding two is not offered
        /// a third. With no net or no player that count check is skipped. The laser is offered
        /// whenever its state is 0.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            if (slot == SlotLaser) return state == 0;
            return state == 0 && (net == null || who == null || net.PA(who) < 1.5f);
        }

        /// <summary>
        /// Interaction radii: 3.6 for the laser emplacement and 3.4 for each crate.
        /// </summary>
        public override float PropRadius(int slot) => slot == SlotLaser ? 3.6f : 3.4f;

        /// <summary>
        /// Builds the visual for one slot in one state. A crate shows its three plasma balls, light
        /// and PLASMA label only in state 0, and "restocking..." in any other state.
        /// </summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            Material metal = Fx.Mat(Metal, 0.6f, 0f);
            Material blue = Fx.Mat(Teal, 0.5f, 0f);
            if (slot != SlotLaser)
            {
                Material pod = Fx.Mat(new Color(0.42f, 0.22f, 0.55f), 0.8f, 0.3f);
                Fx.Egg(visual, new Vector3(0f, 0.9f, 0f), new Vector3(2.2f, 0.9f, 1.4f), pod);
                Fx.Box(visual, new Vector3(0f, 1.5f, 0f), new Vector3(3.6f, 0.2f, 0.4f), Fx.Mat(Cyan, 0.8f, 2f));
                if (state == 0)
                {
                    for (int i = -1; i <= 1; i++)
                        Fx.Ball(visual, new Vector3(i * 0.9f, 2.1f, 0f), 0.45f, Fx.Glow(new Color(Plasma.r, Plasma.g, Plasma.b, 0.9f)), 6, 8);
                    Fx.Light(visual, new Vector3(0f, 2.4f, 0f), Plasma, 10f, 2.5f);
                    Fx.Text(visual, new Vector3(0f, 3.6f, 0f), "PLASMA", Plasma, 0.6f, true);
                }
                else Fx.Text(visual, new Vector3(0f, 3f, 0f), "restocking...", new Color(0.7f, 0.7f, 0.8f), 0.5f, true);
                return;
            }
            // The Spartan Laser emplacement.
            Fx.Cyl(visual, Vector3.zero, 2.4f, 2f, 0.8f, metal, 6, null, false, true);
            Fx.Cyl(visual, new Vector3(0f, 0.8f, 0f), 0.9f, 0.7f, 1.8f, blue, 6, null, false, true);
            Fx.FlatRing(visual, new Vector3(0f, 0.82f, 0f), 2.1f, 0.25f, Fx.Mat(Cyan, 0.8f, 2.5f), 6);
            // Gun body on a turning mount.
            Transform gun = new GameObject("Gun").transform;
            gun.SetParent(visual, false);
            gun.localPosition = new Vector3(0f, 3.4f, 0f);
            // The gun head is red and emissive in states 0 and 1, and grey with no emission in
            // state 2, the cooldown. The light starts dimmer in state 1 because UpdateProp raises
            // it with the charge, from 1 to 7.
            Color c = state == 2 ? new Color(0.4f, 0.4f, 0.45f) : new Color(1f, 0.15f, 0.1f);
            Fx.Box(gun, Vector3.zero, new Vector3(0.9f, 1f, 4.6f), Fx.Mat(new Color(0.35f, 0.37f, 0.38f), 0.6f, 0f));
            Fx.Box(gun, new Vector3(0f, 0.6f, -0.6f), new Vector3(0.6f, 0.4f, 2f), Fx.Mat(new Color(0.15f, 0.15f, 0.15f), 0.5f, 0f));
            Fx.Box(gun, new Vector3(0f, 0f, 2.4f), new Vector3(1.1f, 1.1f, 0.4f), Fx.Mat(c, 0.9f, state == 2 ? 0f : 2.5f));
            // UpdateProp looks up GunLight, Aim and Label by these names under a child called
            // Visual; if any of them is renamed, that part of the update is skipped because every
            // lookup is null-checked.
            Fx.Light(gun, new Vector3(0f, 0f, 2.8f), c, 10f, state == 1 ? 1f : 2f).name = "GunLight";
            // The aim line exists only in state 1; UpdateProp sets its end points every frame.
            if (state == 1)
            {
                LineRenderer aim = Fx.Line(new Color(1f, 0.15f, 0.1f, 0.6f), 0.15f);
                aim.transform.SetParent(visual, false);
                aim.name = "Aim";
                aim.enabled = true;
            }
            Fx.Text(visual, new Vector3(0f, 5.8f, 0f), state == 2 ? "recharging" : "<b>SPARTAN LASER</b>",
                state == 2 ? new Color(0.7f, 0.7f, 0.75f) : c, 0.6f, true).name = "Label";
        }

        /// <summary>
        /// Only the laser prop animates. The gun turns toward the boss by a factor of 1 - exp(-6
        /// dt), which eases at the same rate at any frame rate; at 60 fps that is about 0.095 of
        /// the remaining angle per frame.
        /// </summary>
        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            if (slot != SlotLaser || net == null) return;
            Transform gun = prop.Find("Visual/Gun");
            CocoaPhaseController ccp = CocoaPhaseController.Active;
            if (gun != null && ccp != null)
            {
                // The gun always turns to track him.
                Vector3 to = ccp.transform.position - gun.position;
                // Skips the turn when the boss is within 1 unit, where LookRotation would get a
                // near-zero vector.
                if (to.sqrMagnitude > 1f)
                    gun.rotation = Quaternion.Slerp(gun.rotation, Quaternion.LookRotation(to), 1f - Mathf.Exp(-6f * Time.deltaTime));
            }
            if (state == 1 && gun != null)
            {
                // p is the 0-1 charge; the aim beam widens from 0.1 to 0.4 as it fills.
                float p = net.f[F_LaserCharge];
                Transform gl = gun.Find("GunLight");
                if (gl) gl.GetComponent<Light>().intensity = 1f + p * 6f;
                Transform am = prop.Find("Visual/Aim");
                LineRenderer lr = am ? am.GetComponent<LineRenderer>() : null;
                if (lr && ccp != null)
                    CosmicFx.SetBeam(lr, gun.position + gun.forward * 2.6f, ccp.transform.position, 0.1f + 0.3f * p, 0.3f);
            }
            if (state == 2)
            {
                Transform label = prop.Find("Visual/Label");
                TextMesh tm = label ? label.GetComponent<TextMesh>() : null;
                // Rounds up, so 0.2 s left still reads "1s".
                if (tm) tm.text = $"recharging {Mathf.CeilToInt(net.f[F_LaserCd])}s";
            }
        }

        // =============================================================
        //  HUD
        // =============================================================
        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // Bar 0 always shows the shield as a fraction of 100, in red with "SHIELDS DOWN" at
            // 0.5 or less. Bar 1 appears only while the charge is above 0, which is why OnInteract
            // seeds the charge with 0.001.
            float shield = net.f[F_Shield];
            string what = shield <= 0.5f ? "SHIELDS DOWN" : (net.i[I_Recharging] == 1 ? $"Shield recharging  {shield:0}%" : $"Spartan Cocoa's shield  {shield:0}%");
            hud.Bar(0, what, shield / 100f, shield <= 0.5f ? new Color(1f, 0.35f, 0.3f) : ShieldBlue);
            if (net.f[F_LaserCharge] > 0f)
                hud.Bar(1, $"Spartan Laser charging  {net.f[F_LaserCharge] * 100f:0}%  (stay close!)",
                    net.f[F_LaserCharge], new Color(1f, 0.25f, 0.2f));
            // Without a local body the count reads 0; the "/2" in the text matches the cap of 2
            // applied in OnInteract.
            int nades = me ? Mathf.RoundToInt(net.PA(me)) : 0;
            // The cooldown takes priority over the charge, and "READY" shows only when neither is
            // running.
            string laser = net.f[F_LaserCd] > 0f ? $"{Mathf.CeilToInt(net.f[F_LaserCd])}s" : (net.f[F_LaserCharge] > 0f ? "charging" : "READY");
            hud.Line($"Plasma grenades: {nades}/2 (auto-throw within {ThrowRange:0} m)  ·  Spartan Laser: {laser}  ·  Sticks: {net.i[I_Sticks]}");
        }

        // =============================================================
        //  VISUAL EVENTS
        // =============================================================
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            // Plays the client side of each event kind raised by the server: text, particles,
            // sounds and short-lived objects. Sounds are played on the boss object when one
            // exists. pos is the point the server passed, mostly the boss foot. b is used only by
            // EvGotGrenade, where it carries the taker's net id.
            CocoaPhaseController boss = CocoaPhaseController.Active;
            GameObject bossGo = boss ? boss.gameObject : null;
            switch (kind)
            {
                case EvShieldsDown:
                    GauntletHud.Say("SHIELDS DOWN", new Color(1f, 0.4f, 0.3f), 1.8f);
                    Vfx.Burst(pos + Vector3.up * 5f, ShieldBlue, Color.white, 80, new Vector2(8f, 20f), new Vector2(0.4f, 1.1f), new Vector2(0.4f, 0.9f));
                    RoR2.Util.PlaySound("Play_imp_overlord_teleport_end", bossGo);
                    break;
                case EvRecharge:
                    Vfx.Converge(pos + Vector3.up * 5f, ShieldBlue, Color.white, 10f, 1.2f);
                    RoR2.Util.PlaySound("Play_imp_overlord_teleport_start", bossGo);
                    break;
                case EvShieldFull:
                    Vfx.Flash(pos + Vector3.up * 5f, ShieldBlue, 30f, 4f, 0.5f);
                    break;
                case EvGotGrenade:
                    Vfx.Burst(pos + Vector3.up * 2f, Plasma, Color.white, 20, new Vector2(3f, 7f), new Vector2(0.3f, 0.7f), new Vector2(0.4f, 0.8f));
                    // Only the player who took the grenade gets the text; everyone sees the burst.
                    if (IsMine(b)) GauntletHud.Say("+1 PLASMA GRENADE", Plasma, 1.4f);
                    break;
                case EvThrow:
                    // The ball flies for ThrowFlight, the same delay the server waits before the
                    // stick, so it arrives about when EvStick fires.
                    if (boss)
                        Homing.Launch(PlasmaBall(ThrowFlight), pos, boss.transform, ThrowFlight);
                    break;
                case EvStick:
                    GauntletHud.Say("STUCK!", Plasma, 1.6f);
                    if (boss)
                    {
                        // The stuck ball rides 3.5 up and 2 in front of the boss, and is destroyed
                        // just after Fuse, about when EvStickBoom arrives.
                        GameObject ball = PlasmaBall(0.9f);
                        Follow f = ball.AddComponent<Follow>();
                        f.target = boss.transform;
                        f.offset = Vector3.up * 3.5f + boss.transform.forward * 2f;
                        UnityEngine.Object.Destroy(ball, Fuse + 0.05f);
                    }
                    break;
                case EvStickBoom:
                    Fx.Boom(pos + Vector3.up * 4f, 8f, Plasma);
                    RoR2.Util.PlaySound("Play_vagrant_R_explode", bossGo);
                    break;
                case EvLaserStart:
                    Vfx.Converge(pos, new Color(1f, 0.2f, 0.15f), Color.white, 4f, 3f);
                    break;
                case EvLaserLost:
                    GauntletHud.Say("Laser charge lost - stay close to it!", new Color(0.8f, 0.8f, 0.85f), 1.8f);
                    break;
                case EvLaserFire:
                    GauntletHud.Say("SPARTAN LASER", new Color(1f, 0.3f, 0.2f), 2f);
                    if (boss)
                    {
                        // A wide red beam and a thin bright core run from the muzzle to the boss;
                        // each is removed after 0.5 s.
                        LineRenderer lr = Fx.Line(new Color(1f, 0.2f, 0.15f, 0.85f), 2.4f);
                        CosmicFx.SetBeam(lr, pos, boss.transform.position, 2.4f, 0.1f);
                        LineRenderer core = Fx.Line(new Color(1f, 0.9f, 0.85f, 1f), 0.8f);
                        CosmicFx.SetBeam(core, pos, boss.transform.position, 0.8f, 0.1f);
                        UnityEngine.Object.Destroy(lr.gameObject, 0.5f);
                        UnityEngine.Object.Destroy(core.gameObject, 0.5f);
                        Fx.Boom(boss.transform.position, 7f, new Color(1f, 0.3f, 0.2f));
                    }
                    RoR2.Util.PlaySound("Play_voidRaid_superLaser_start", bossGo);
                    break;
            }
        }

        /// <summary>
        /// Returns true when the body with this net id is the one this client has effective
        /// authority over, comparing after the same int cast the server used when it raised
        /// EvGotGrenade. It scans every listed body and returns false when none matches.
        /// </summary>
        static bool IsMine(int netId)
        {
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                if (b && (int)b.netId.Value == netId && b.hasEffectiveAuthority) return true;
            return false;
        }

        /// <summary>A glowing ball thrown in an arc from a position to the boss,
        /// removed on arrival. Visual-only, every client.</summary>
        class Homing : MonoBehaviour
        {
            /// <summary>
            /// Set once by Launch, which also adds the component and moves the ball to the start
            /// point; a null go is ignored.
            /// </summary>
            Vector3 from;
            Transform to;
            float dur;
            float t0;
            public static void Launch(GameObject go, Vector3 from, Transform to, float dur)
            {
                if (!go) return;
                Homing h = go.AddComponent<Homing>();
                h.from = from;
                h.to = to;
                h.dur = dur;
                h.t0 = Time.time;
                go.transform.position = from;
            }

            void Update()
            {
                // f is the elapsed time over the duration, with the duration floored at 0.05 so
                // there is no division by zero.
                float f = (Time.time - t0) / Mathf.Max(0.05f, dur);
                Vector3 target = to ? to.position + Vector3.up * 3f : from;
                // A straight line plus an arc of 8 * f * (1 - f), which is 0 at both ends and
                // peaks 2 units up halfway.
                transform.position = Vector3.Lerp(from, target, f) + Vector3.up * 8f * f * (1f - f);
                // If the boss transform is gone, the target falls back to the start point and the
                // ball is removed in that frame.
                if (f >= 1f || !to) Destroy(gameObject);
            }
        }

        /// <summary>
        /// A spinning orb used for the thrown grenade, the stuck grenade and PlasmaSpam's balls.
        /// </summary>
        static GameObject PlasmaBall(float size)
        {
            GameObject o = Fx.Orb(Plasma, size, true);
            o.AddComponent<Spin>().speed = 400f;
            return o;
        }

        // =============================================================
        //  RULES
        // =============================================================
        float stickAt = -1f;
        /// <summary>
        /// Server grenade timers. stickAt is when the thrown grenade sticks and boomAt is when it
        /// explodes; -1 means idle, and a new throw waits until both are idle. crateCd holds each
        /// crate's restock time, with 0 meaning none is pending.
        /// </summary>
        float boomAt = -1f;
        readonly float[] crateCd = new float[2];

        /// <summary>
        /// Resets the grenade and throw timers, the laser user, the cooldown and the recharge flag.
        /// Spawns the three props in state 0 facing Center and fills the shield to 100. With the
        /// shield full, the far-past lastHurt starts no recharge.
        /// </summary>
        public override void ServerStart(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            lastHurt = -100f;
            nextThrowCheck = 0f;
            nextThrowAllowed = 0f;
            stickAt = -1f;
            boomAt = -1f;
            laserUser = null;
            laserCdEnds = 0f;
            recharging = false;
            crateCd[0] = crateCd[1] = 0f;
            for (int i = 0; i < PropPos.Length; i++)
            {
                Vector3 p = PropPos[i];
                ctx.SpawnProp(i, p, 0, Quaternion.LookRotation(Center - p).eulerAngles.y);
            }
            if (net)
            {
                net.f[F_Shield] = 100f;
                net.Dirty();
            }
        }

        // ---- the shield: full damage rejection while up ----

        /// <summary>Drop the shield to zero and restart the recharge delay.</summary>
        void PopShield(RealmContext ctx)
        {
            // Counts a pop and raises EvShieldsDown only when some shield was left, so a grenade
            // or laser against an already empty shield just restarts the delay. It also ends any
            // recharge and stamps lastHurt, so refilling begins RechargeDelay after this call.
            GauntletNet net = ctx.Net;
            if (net.f[F_Shield] > 0f)
            {
                net.i[I_Pops]++;
                ctx.Event(EvShieldsDown, ctx.BossFoot);
            }
            net.f[F_Shield] = 0f;
            net.i[I_Recharging] = 0;
            recharging = false;
            lastHurt = ctx.Time;
            net.Dirty();
        }

        /// <summary>
        /// Damage that is already rejected is ignored entirely. Any other hit stamps lastHurt even
        /// when the shield is down, so steady damage keeps the shield from recharging; the hit also
        /// cancels a recharge in progress.
        /// </summary>
        public override void OnIncomingDamage(RealmContext ctx, DamageInfo di)
        {
            GauntletNet net = ctx.Net;
            if (net == null || di == null || di.rejected) return;
            lastHurt = ctx.Time;
            if (recharging)
            {
                recharging = false;
                net.i[I_Recharging] = 0;
                net.Dirty();
            }
            // While up (even recharging) every hit is rejected outright and
            // wears the shield down instead.
            if (net.f[F_Shield] <= 0f || ctx.BossHealth == null) return;
            di.rejected = true;
            // Each hit soaks by its damage against 6% of his health, at most 40 per hit.
            float soak = Mathf.Min(40f, di.damage / (ctx.BossHealth.fullCombinedHealth * 0.06f) * 100f);
            // A hit at least as large as what remains pops the shield through PopShield, so the
            // counter and event fire; the whole hit is still rejected, and none of it carries
            // over.
            if (net.f[F_Shield] <= soak) PopShield(ctx);
            else net.f[F_Shield] -= soak;
            net.Dirty();
        }

        /// <summary>
        /// lastHurt is the last damage or pop time checked against RechargeDelay. nextThrowCheck
        /// paces the throw scan to once a second, and nextThrowAllowed holds throws back 3 s after
        /// an explosion. laserUser and laserStart describe the current charge. laserCdEnds is the
        /// cooldown end time, 0 when none. recharging mirrors net.i[I_Recharging].
        /// </summary>
        float lastHurt;
        float nextThrowCheck;
        float nextThrowAllowed;
        float laserStart;
        float laserCdEnds;
        CharacterBody laserUser;
        bool recharging;

        /// <summary>
        /// Runs each server tick in a fixed order: shield recharge, crate restock, grenade throw,
        /// stick, explosion, laser charge, then laser cooldown.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (net == null) return;
            // Recharge.
            if (net.f[F_Shield] < 100f && ctx.Time - lastHurt >= RechargeDelay)
            {
                // The flag and EvRecharge are raised once at the start of each refill.
                if (!recharging)
                {
                    recharging = true;
                    net.i[I_Recharging] = 1;
                    ctx.Event(EvRecharge, ctx.BossFoot);
                }
                float before = net.f[F_Shield];
                net.f[F_Shield] = Mathf.Min(100f, before + RechargeRate * dt);
                // Reaching 100 ends the refill, and the outer check stops running on later ticks.
                if (net.f[F_Shield] >= 100f)
                {
                    recharging = false;
                    net.i[I_Recharging] = 0;
                    ctx.Event(EvShieldFull, ctx.BossFoot);
                }
                // Dirty is called only when the shield crosses a multiple of 2 or the refill has
                // ended. For example, 11.9 to 12.3 gives 5 then 6 and marks it; 10.3 to 10.8 stays
                // at 5 and does not.
                if ((int)(before / 2f) != (int)(net.f[F_Shield] / 2f) || !recharging) net.Dirty();
            }
            // Crates.
            for (int i = 0; i < 2; i++)
                if (crateCd[i] > 0f && ctx.Time >= crateCd[i])
                {
                    // Restock time reached: clear the timer and show the crate as stocked again.
                    crateCd[i] = 0f;
                    ctx.SetPropState(i, 0);
                }
            // Throwing: once per second, if someone who has one is within range
            // (and a throw is not already in flight).
            if (ctx.Time >= nextThrowCheck)
            {
                nextThrowCheck = ctx.Time + 1f;
                // Only one grenade can be in the air or on its fuse at a time. The first player in
                // ctx.Players order with at least one grenade and feet within ThrowRange of the
                // boss foot throws, and the loop stops, so there is at most one throw per check.
                if (stickAt < 0f && boomAt < 0f && ctx.Time >= nextThrowAllowed && ctx.Boss)
                    foreach (CharacterBody p in ctx.Players())
                    {
                        if (net.PA(p) < 1f) continue;
                        if ((p.footPosition - ctx.BossFoot).magnitude > ThrowRange) continue;
                        // The count drops by one at the throw, not at the stick; the second value
                        // is passed back unchanged.
                        net.SetP(p, net.PA(p) - 1f, net.PB(p));
                        ctx.Event(EvThrow, p.corePosition);
                        stickAt = ctx.Time + ThrowFlight;
                        ctx.Say($"<color=#60A0FF>{p.GetUserName()}</color> <style=cIsUtility>throws a Plasma Grenade!</style>");
                        break;
                    }
            }
            // After ThrowFlight the grenade sticks whatever happened in between: the fuse starts
            // and the stick counter rises.
            if (stickAt > 0f && ctx.Time >= stickAt)
            {
                stickAt = -1f;
                boomAt = ctx.Time + Fuse;
                net.i[I_Sticks]++;
                net.Dirty();
                ctx.Event(EvStick, ctx.BossFoot);
            }
            // Explosion: throws stay blocked for 3 s more, the shield is popped, ctx.Damage is
            // called with 0.04, and he is stunned for 1.5 s in the Dazed pose.
            if (boomAt > 0f && ctx.Time >= boomAt)
            {
                boomAt = -1f;
                nextThrowAllowed = ctx.Time + 3f;
                ctx.Event(EvStickBoom, ctx.BossFoot);
                PopShield(ctx);
                ctx.Damage(0.04f, $"<color=#60A0FF>Plasma grenade!</color> <style=cIsDamage>Shield popped - Spartan Cocoa takes 4% and staggers.</style>");
                ctx.Stun(1.5f, CocoaAnimator.Pose.Dazed);
            }
            // Spartan Laser.
            if ((object)laserUser != null)
            {
                // The charge is lost if the user is destroyed, has no health component, is dead,
                // or stands more than LaserReach from the laser position; the prop then returns to
                // state 0.
                if (!laserUser || !laserUser.healthComponent || !laserUser.healthComponent.alive ||
                    (laserUser.footPosition - PropPos[SlotLaser]).magnitude > LaserReach)
                {
                    laserUser = null;
                    net.f[F_LaserCharge] = 0f;
                    net.Dirty();
                    ctx.SetPropState(SlotLaser, 0);
                    ctx.Event(EvLaserLost, PropPos[SlotLaser]);
                }
                else
                {
                    // charge is the elapsed share of LaserCharge; 1.5 s after the start it is 0.5.
                    // It is written only when it has moved more than 0.03 or is full, which limits
                    // calls to Dirty.
                    float charge = Mathf.Clamp01((ctx.Time - laserStart) / LaserCharge);
                    if (Mathf.Abs(charge - net.f[F_LaserCharge]) > 0.03f || charge >= 1f)
                    {
                        net.f[F_LaserCharge] = charge;
                        net.Dirty();
                    }
                    // FireLaser clears laserUser, so this branch fires once per charge.
                    if (charge >= 1f) FireLaser(ctx);
                }
            }
            if (laserCdEnds > 0f)
            {
                // rem is written when it drifts more than 0.5 s from the stored value, or when it
                // reaches 0; at 0 the timer clears and the laser returns to state 0.
                float rem = Mathf.Max(0f, laserCdEnds - ctx.Time);
                if (Mathf.Abs(rem - net.f[F_LaserCd]) > 0.5f || rem <= 0f)
                {
                    net.f[F_LaserCd] = rem;
                    net.Dirty();
                }
                if (rem <= 0f)
                {
                    laserCdEnds = 0f;
                    ctx.SetPropState(SlotLaser, 0);
                }
            }
        }

        /// <summary>
        /// Ends the charge, starts the 40 s cooldown in both laserCdEnds and net, moves the prop to
        /// state 2, raises EvLaserFire at the muzzle, pops the shield and calls ctx.Damage with
        /// 0.12. The user's name is read before laserUser is cleared; a missing user reads
        /// "Someone".
        /// </summary>
        void FireLaser(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            string user = laserUser ? laserUser.GetUserName() : "Someone";
            laserUser = null;
            net.f[F_LaserCharge] = 0f;
            net.i[I_Lasers]++;
            laserCdEnds = ctx.Time + LaserCooldown;
            net.f[F_LaserCd] = LaserCooldown;
            ctx.SetPropState(SlotLaser, 2);
            ctx.Event(EvLaserFire, LaserMuzzle);
            PopShield(ctx);
            ctx.Damage(0.12f, $"<color=#FF5040><size=115%>SPARTAN LASER!</size></color> <style=cIsDamage>{user} burns straight through his shield - 12%!</style>");
            net.Dirty();
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            // Only props in state 0 respond, so a restocking crate or a charging or cooling laser
            // ignores the interaction.
            if (prop == null || who == null || net == null || prop.state != 0) return;
            if (prop.slot == SlotLaser)
            {
                // Refused while someone is already charging or the cooldown is running.
                if (laserUser != null || laserCdEnds > 0f) return;
                laserUser = who;
                laserStart = ctx.Time;
                // 0.001 rather than 0, so the HUD shows the charge bar and the "charging" text at
                // once.
                net.f[F_LaserCharge] = 0.001f;
                net.Dirty();
                ctx.SetPropState(SlotLaser, 1);
                ctx.Event(EvLaserStart, LaserMuzzle);
                ctx.Say($"<color=#FF5040>{who.GetUserName()}</color> <style=cIsUtility>is charging the Spartan Laser - stay within {LaserReach:0} m!</style>");
                return;
            }
            // A player at 1.5 or more is turned away, so a pickup adds 1 and Min caps the count at
            // 2. The crate then restocks CrateCooldown seconds later through crateCd and
            // ServerUpdate.
            if (prop.slot > SlotCrateB || net.PA(who) >= 1.5f) return;
            net.SetP(who, Mathf.Min(2f, net.PA(who) + 1f), net.PB(who));
            crateCd[prop.slot] = ctx.Time + CrateCooldown;
            ctx.SetPropState(prop.slot, 1);
            // The taker's net id goes in b so that IsMine can pick out that player's client.
            ctx.Event(EvGotGrenade, prop.transform.position, 0f, (int)who.netId.Value);
        }

        /// <summary>
        /// Clears the laser user and the grenade timers; the remaining fields are reset by the next
        /// ServerStart.
        /// </summary>
        public override void ServerEnd(RealmContext ctx)
        {
            laserUser = null;
            stickAt = -1f;
            boomAt = -1f;
        }

        /// <summary>
        /// A scripted run against the time t. On every call it takes from both crates, with
        /// OnInteract enforcing stock and the cap. Between 5 and 9 s it spends a grenade and sets
        /// stickAt to now, so the stick and fuse follow without a throw event or range check. From
        /// 9 to 12 s it starts the laser; from 12 to 15 s it forces a shot if no cooldown is
        /// running. From 18 to 21 s it back-dates lastHurt so the recharge can begin.
        /// </summary>
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            GauntletNet net = ctx.Net;
            if (net == null) return;
            // Two grenades, a throw, then the laser.
            for (int i = 0; i <= 1; i++)
            {
                RealmProp crate = ctx.Prop(i);
                if (crate && crate.state == 0) OnInteract(ctx, crate, player);
            }
            if (t > 5f && t < 9f && net.PA(player) >= 1f && stickAt < 0f && boomAt < 0f)
            {
                net.SetP(player, net.PA(player) - 1f, net.PB(player));
                stickAt = ctx.Time;
            }
            if (t > 9f && t < 12f)
            {
                RealmProp laser = ctx.Prop(SlotLaser);
                if (laser) OnInteract(ctx, laser, player);
            }
            if (t > 12f && t < 15f && laserCdEnds <= 0f)
            {
                laserUser = player;
                FireLaser(ctx);
            }
            if (t > 18f && t < 21f) lastHurt = ctx.Time - RechargeDelay;
        }

        // =============================================================
        //  ATTACKS
        // =============================================================
        public override int AttackCount => 4;
        /// <summary>
        /// SignatureKind 0 is the SwordLunge in MakeAttack.
        /// </summary>
        public override int SignatureKind => 0;
        public override float AttackInterval => 3.1f;

        /// <summary>
        /// Beyond 25 units: 40% SwordLunge (0), 30% PlasmaSpam (1), 30% NeedlerVolley (3), and
        /// never GroundPound. Within 25: 40% GroundPound (2), 25% SwordLunge, 20% NeedlerVolley,
        /// 15% PlasmaSpam. For example, r = 0.7 at long range gives 3, because 0.7 is not below
        /// 0.7.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            float r = UnityEngine.Random.value;
            bool inSword = dist <= 25f;
            if (!inSword)
                return r < 0.4f ? 0 : (r < 0.7f ? 1 : 3);
            return r < 0.4f ? 2 : (r < 0.65f ? 0 : (r < 0.85f ? 3 : 1));
        }

        public override AttackScript MakeAttack(int kind)
        {
            // Any kind other than 0-2 falls through to NeedlerVolley.
            switch (kind)
            {
                case 0: return new SwordLunge();
                case 1: return new PlasmaSpam();
                case 2: return new GroundPound();
                default: return new NeedlerVolley();
            }
        }

        // ---- 0: "the signature" - Energy sword: the dash lunge plus a slash ----
        class SwordLunge : AttackScript
        {
            /// <summary>
            /// Timeline in seconds: wind-up until 0.9, dash for 0.3 to 1.2, slash at 1.5, end at
            /// 2.1.
            /// </summary>
            const float DashAt = 0.9f;
            const float DashTime = 0.3f;
            const float SlashAt = 1.5f;
            const float MaxLunge = 35f;

            UnityEngine.Vector3 from;
            UnityEngine.Vector3 to;
            UnityEngine.Vector3 dir;
            GameObject sword;

            public override float Duration => SlashAt + 0.6f;

            public override void Enter()
            {
                from = B;
                dir = Flat(A - from);
                if (dir.sqrMagnitude < 1f) dir = Fwd;
                // The lunge is the flat distance to the target minus 6, clamped to 8-35: a target
                // 20 away gives 14, one 4 away gives 8, one 50 away gives 35. dir is normalised
                // only after its length has been used.
                float lunge = Mathf.Clamp(dir.magnitude - 6f, 8f, MaxLunge);
                dir.Normalize();
                to = OnPlatform(from + dir * lunge);
                // The lane hits along the dash path at its midpoint, 1.05 s. The slash strike
                // lands 6 past the dash end at SlashAt.
                Lanes.Add(new Lane { From = from, To = to, Width = 4f, Coef = 2.5f, At = DashAt + 0.5f * DashTime,
                    Shown = 0.05f, Color = new Color(0.45f, 0.75f, 1f), Boom = false });
                Strikes.Add(new Strike { At = SlashAt, Pos = OnPlatform(to + dir * 6f, 3f), Radius = 8f, Coef = 3.8f,
                    Color = new Color(0.45f, 0.75f, 1f), Shown = 0.2f, Boom = false, OnImpact = p =>
                    {
                        CosmicFx.Shockwave(p + Vector3.up * 2f, new Color(0.45f, 0.75f, 1f), 10f, 0.35f);
                        Vfx.Burst(p + Vector3.up * 2f, new Color(0.45f, 0.75f, 1f), Color.white, 40,
                            new Vector2(8f, 20f), new Vector2(0.2f, 0.6f), new Vector2(0.3f, 0.6f));
                    }});
                Pose(CocoaAnimator.Pose.GrabCharge, DashAt, 0.5f);
                sword = Keep(EnergySword());
                Sound("Play_merc_m2_uppercut");
            }

            public override void Frame(float t)
            {
                if (sword == null) return;
                // Held in front of him, swings across at the slash.
                float swing = t < SlashAt - 0.15f ? -60f : Mathf.Lerp(-60f, 70f, Mathf.Clamp01((t - SlashAt + 0.15f) / 0.2f));
                sword.transform.position = Mouth() + Vector3.down * 0.5f;
                sword.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, swing, 0f) * Fwd);
            }

            public override void Fixed(float t)
            {
                // Before the dash he turns at 360 and stands still. From DashAt, Teleport moves
                // him along from-to by p, reaching the end at 1.2 s, after which he stops.
                Face(to, t < DashAt ? 360f : 0f);
                if (t < DashAt) { Stop(); return; }
                float p = Mathf.Clamp01((t - DashAt) / DashTime);
                if (p < 1f)
                {
                    Teleport(Vector3.Lerp(from, to, p));
                    Vfx.Burst(Pos, new Color(0.45f, 0.75f, 1f), Color.white, 6, new Vector2(2f, 5f), new Vector2(0.4f, 0.9f), new Vector2(0.2f, 0.5f));
                }
                else Stop();
                // The bite pose, sound and bark fire at 1.35 s, the same moment the sword begins
                // its sweep.
                if (Passed(SlashAt - 0.15f))
                {
                    Pose(CocoaAnimator.Pose.Bite, 0.5f, DashTime);
                    Sound("Play_merc_sword_impact");
                    Anim?.Bark();
                }
            }
        }

        // ---- 1: three Plasma Grenades per target, random spots, sticking to whoever stands there ----
        class PlasmaSpam : AttackScript
        {
            /// <summary>
            /// Flight is the time of the client arc and Pop is the delay from landing to the
            /// strike. nades holds one entry per grenade (landing spot, landing time, ball, throw
            /// origin); stuck maps a grenade index to the player it stuck to.
            /// </summary>
            const float Flight = 0.9f;
            const float Pop = 0.8f;
            readonly List<(Vector3 spot, float land, GameObject ball, Vector3 from)> nades = new List<(Vector3, float, GameObject, Vector3)>();
            readonly Dictionary<int, CharacterBody> stuck = new Dictionary<int, CharacterBody>();

            public override float Duration => 3.4f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.6f, 0.3f);
                System.Random rng = Rng(0);
                // Uses up to six aim points, or A alone when Points is empty, with three grenades
                // each. Throw n of base i leaves at 0.4 + 0.3 n + 0.05 (i % 3), lands Flight later
                // and strikes Pop after that. For example, base 2's last grenade throws at 1.1,
                // lands at 2.0 and strikes at 2.8, inside the 3.4 s Duration.
                Vector3[] bases = Points.Length > 0 ? Points : new[] { A };
                for (int i = 0; i < Mathf.Min(bases.Length, 6); i++)
                {
                    Vector3 ahead = i < Velocities.Length ? Velocities[i] : Vector3.zero;
                    for (int n = 0; n < 3; n++)
                    {
                        // A throw every ~0.3s, each at its own random spot.
                        float t0 = 0.4f + n * 0.3f + (i % 3) * 0.05f;
                        float land = t0 + Flight;
                        // The spot leads the base by its velocity times (ThrowFlight + 0.35 n),
                        // plus up to 3 units of random offset in x and z.
                        Vector3 spot = OnPlatform(Ground(bases[i] + ahead * (ThrowFlight + n * 0.35f) + new Vector3(Range(rng, -3f, 3f), 0f, Range(rng, -3f, 3f))), 3f);
                        // idx is the index this grenade takes in nades, captured for the callback.
                        // It matches the index Fixed uses for stuck, because exactly one entry is
                        // added per strike, in the same order.
                        int idx = nades.Count;
                        Strikes.Add(new Strike { At = land + Pop, Pos = spot, Radius = 5f, Coef = 2.2f, Color = Plasma, Shown = t0,
                            OnImpactServer = q =>
                            {
                                // If the grenade stuck to someone who is still there, the server
                                // also calls HitBody on them with 3 and an upward force of 800.
                                if (!stuck.TryGetValue(idx, out CharacterBody victim) || victim == null) return;
                                HitBody(victim, 3f, Vector3.up * 800f);
                            }});
                        nades.Add((spot, land, null, Vector3.zero));
                    }
                }
            }

            public override void Frame(float t)
            {
                for (int i = 0; i < nades.Count; i++)
                {
                    var n = nades[i];
                    float throwAt = n.land - Flight;
                    if (t < throwAt) continue;
                    // A from still at zero with no ball marks a grenade that has not been thrown.
                    // Once thrown, from is set, so a destroyed ball is never made again. The tuple
                    // is a copy, which is why it is written back.
                    if (n.from == Vector3.zero && n.ball == null)
                    {
                        n.ball = Keep(PlasmaBall(0.55f));
                        n.from = Mouth();
                        nades[i] = n;
                    }
                    if (n.ball == null) continue;
                    // After Pop the ball is destroyed. Between landing and Pop it follows its
                    // stuck player's core, or rests on the spot when nobody is stuck.
                    if (t >= n.land + Pop) UnityEngine.Object.Destroy(n.ball);
                    else if (t < n.land)
                    {
                        float p = (t - throwAt) / Flight;
                        // The arc peaks 10 * 0.25 = 2.5 above the straight line, halfway through
                        // the flight.
                        n.ball.transform.position = Vector3.Lerp(n.from, n.spot + Vector3.up * 0.5f, p) + Vector3.up * 10f * p * (1f - p);
                    }
                    else n.ball.transform.position = stuck.TryGetValue(i, out var victim) && victim ? victim.corePosition + Vector3.up * 0.6f : n.spot + Vector3.up * 0.5f;
                }
            }

            public override void Fixed(float t)
            {
                // He stands still and turns toward the target at 240, barking at 0.4, 0.7 and 1.0,
                // the first three throw times.
                Stop();
                CharacterBody target = Target;
                if (target != null) Face(target.corePosition, 240f);
                if (Passed(0.4f) || Passed(0.7f) || Passed(1f)) Anim?.Bark();
                // When a grenade lands it sticks to whoever stands right on it.
                for (int i = 0; i < nades.Count; i++)
                {
                    // On the tick a grenade's landing time passes, the first living player whose
                    // feet are within 2.2 flat and 3 vertical of the spot becomes its victim;
                    // players who arrive later are not stuck.
                    if (!Passed(nades[i].land)) continue;
                    CharacterBody hit = null;
                    foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                    {
                        if (!b || !CocoaCosmos.IsPlayer(b) || !b.healthComponent || !b.healthComponent.alive) continue;
                        if (Flat(b.footPosition - nades[i].spot).magnitude < 2.2f && Mathf.Abs(b.footPosition.y - nades[i].spot.y) < 3f) { hit = b; break; }
                    }
                    if (hit != null)
                    {
                        stuck[i] = hit;
                        // Only the stuck player's client shows the message.
                        if (hit.hasEffectiveAuthority) GauntletHud.Say("STUCK!", Plasma, 1f);
                    }
                }
            }
        }

        // ---- 2: ground pound - a leap up and a crash to a shockwave ----
        class GroundPound : AttackScript
        {
            /// <summary>
            /// The leap starts at 0.5 s and lands at 1.4 s; the attack lasts 1 s after landing.
            /// </summary>
            const float LeapAt = 0.5f;
            const float LandAt = 1.4f;

            UnityEngine.Vector3 from;
            UnityEngine.Vector3 to;

            public override float Duration => LandAt + 1f;

            public override void Enter()
            {
                from = B;
                UnityEngine.Vector3 d = Flat(A - from);
                // The landing point is toward A but at most 32 away. A radius-9 strike and a ring
                // wave both start there at LandAt; the wave spreads at 30 to a radius of 60, which
                // takes 2 s.
                to = OnPlatform(from + UnityEngine.Vector3.ClampMagnitude(d, 32f));
                Strikes.Add(new Strike { At = LandAt, Pos = to, Radius = 9f, Coef = 4f,
                    Color = new Color(0.55f, 0.85f, 0.4f), Shown = 0.1f,
                    OnImpact = p => CosmicFx.Shockwave(p + UnityEngine.Vector3.up, new Color(0.55f, 0.85f, 0.4f), 22f, 0.5f) });
                Waves.Add(new RingWave { At = LandAt, Center = to, Speed = 30f, MaxRadius = 60f, Height = 2f, Coef = 2.5f,
                    Color = new Color(0.55f, 0.85f, 0.4f) });
                Pose(CocoaAnimator.Pose.GrabCharge, LeapAt, 0.5f);
            }

            public override void Fixed(float t)
            {
                Face(to, 360f);
                if (t < LeapAt) { Stop(); return; }
                if (t < LandAt)
                {
                    // Gravity is off in flight so it does not pull against the teleported arc; the
                    // height 88 p (1 - p) peaks at 22 halfway.
                    Gravity(false);
                    float p = (t - LeapAt) / (LandAt - LeapAt);
                    Teleport(UnityEngine.Vector3.Lerp(from, to, p) + UnityEngine.Vector3.up * 22f * 4f * p * (1f - p));
                }
                else
                {
                    Gravity(true);
                    Stop();
                    // The landing pose, sound and bark fire once, on the tick LandAt passes.
                    if (Passed(LandAt))
                    {
                        Pose(CocoaAnimator.Pose.Bark, 0.7f, 0.1f);
                        Sound("Play_vagrant_R_explode");
                        Bark(1f, 0.8f, false);
                    }
                }
            }

            /// <summary>
            /// Restores gravity if the attack ends while he is still in the air.
            /// </summary>
            public override void Exit() => Gravity(true);
        }

        // ---- 3: Needler volley - eight needles to scattered spots, then a burst ----
        class NeedlerVolley : AttackScript
        {
            public override float Duration => 3.2f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 2f, 0.2f);
                System.Random rng = Rng(0);
                // For each of up to six aim points, a centre is led by velocity times ThrowFlight.
                // Eight needles hit random spots within 4 units of it at 0.9 + 0.12 n + 0.03 i, so
                // base 0's last needle lands at 1.74. Each is shown 0.6 s earlier and travels 0.35
                // s from the mouth position taken at Enter. A radius-6.5 burst then hits each
                // centre at 2.55.
                Vector3[] bases = Points.Length > 0 ? Points : new[] { A };
                for (int i = 0; i < Mathf.Min(bases.Length, 6); i++)
                {
                    Vector3 ahead = i < Velocities.Length ? Velocities[i] : Vector3.zero;
                    Vector3 center = OnPlatform(Ground(bases[i] + ahead * ThrowFlight), 4f);
                    for (int n = 0; n < 8; n++)
                    {
                        float t = 0.9f + n * 0.12f + i * 0.03f;
                        Vector3 spot = OnPlatform(center + new Vector3(Range(rng, -4f, 4f), 0f, Range(rng, -4f, 4f)), 2f);
                        Strikes.Add(new Strike { At = t, Pos = spot, Radius = 1.8f, Coef = 0.8f, Force = 300f,
                            Color = Needle, Shown = t - 0.6f, Boom = false,
                            Visual = NeedleVis, From = Mouth(), Travel = 0.35f, KeepVisual = true,
                            OnImpact = q => Vfx.Burst(q + Vector3.up * 0.5f, Needle, Color.white, 8, new Vector2(2f, 5f), new Vector2(0.2f, 0.4f), new Vector2(0.2f, 0.4f)) });
                    }
                    Strikes.Add(new Strike { At = 2.55f, Pos = center, Radius = 6.5f, Coef = 3.5f,
                        Color = Needle, Shown = 1.2f,
                        OnImpact = q => CosmicFx.Shockwave(q + Vector3.up, Needle, 12f, 0.4f) });
                }
            }

            public override void Fixed(float t)
            {
                Stop();
                CharacterBody target = Target;
                if (target != null) Face(target.corePosition, 240f);
                // Barks at 0.9, 1.15, 1.4 and 1.65 s during the needle stream.
                for (int n = 0; n < 4; n++)
                    if (Passed(0.9f + n * 0.25f)) Anim?.Bark();
                if (Passed(2.55f)) Sound("Play_vagrant_R_explode");
            }
        }

        /// <summary>
        /// Two glowing blades at x = -0.35 and 0.35, each turned by x * 12 degrees (4.2 either way)
        /// so they splay apart, with a light near their middle and shadows off.
        /// </summary>
        static GameObject EnergySword()
        {
            GameObject go = new GameObject("EnergySword");
            Material hilt = Fx.Mat(new Color(0.25f, 0.25f, 0.3f), 0.7f, 0f);
            Material blade = Fx.Glow(new Color(0.45f, 0.75f, 1f, 0.9f));
            Fx.Box(go.transform, Vector3.zero, new Vector3(1.2f, 0.5f, 0.8f), hilt);
            foreach (float x in new[] { -0.35f, 0.35f })
                Fx.Egg(go.transform, new Vector3(x, 0f, 2.6f), new Vector3(0.25f, 0.18f, 2.6f), blade, Quaternion.Euler(0f, x * 12f, 0f), 6, 8);
            Fx.Light(go.transform, new Vector3(0f, 0f, 2.5f), new Color(0.45f, 0.75f, 1f), 12f, 3f);
            Fx.NoShadows(go);
            return go;
        }

        static GameObject NeedleVis()
        {
            GameObject go = new GameObject("Needle");
            Fx.Egg(go.transform, Vector3.zero, new Vector3(0.18f, 0.9f, 0.18f), Fx.Glow(new Color(Needle.r, Needle.g, Needle.b, 0.95f)), Quaternion.Euler(70f, 0f, 0f), 4, 6);
            Fx.Light(go.transform, Vector3.zero, Needle, 4f, 2f);
            Fx.NoShadows(go);
            // Each needle removes itself after 3 s, whatever the strike does with it.
            UnityEngine.Object.Destroy(go, 3f);
            return go;
        }
    }
}
