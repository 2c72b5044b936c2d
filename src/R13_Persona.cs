/*
 * Runs a boss realm as alternating turns. The server opens with a short intro, then swaps between
 * a player turn and an enemy turn. In the player turn each player spends one action at four
 * command pedestals; in the enemy turn the boss is released and forced into one attack. Turn state
 * lives in the shared GauntletNet (step, the float countdown and the integer slots named by the I_
 * constants), while per-player actions live in the server-only actions and oneMore collections and
 * are mirrored to clients through SetP. OnInteract resolves each command, raises numbered events
 * that OnEvent turns into client effects, and spawns the all-out prop once enough knock-downs
 * land. The rest builds the arena, sky, boss dress-up, props and HUD, and the four nested attack
 * scripts the enemy turn draws from.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using static CocoaBoss.Gauntlet;

namespace CocoaBoss
{
    /// <summary>
    /// REALM 13 - Pawsona 5: shadow Cocoa is WEAK. Elemental weakness is the mechanic - and this is
    /// a TURN-BASED fight proper: on the PLAYER'S TURN each of you picks one command at the pedestals
    /// (find his weakness to knock him DOWN and earn one MORE), then the ENEMY TURN plays out with
    /// Eiga / Megidolaon / Rampage. Knock him down enough times and you get the ALL-OUT ATTACK pedestal.
    /// </summary>
    public class R13_Persona : Realm
    {
        /// <summary>
        /// Shared palette; CommandColors below is indexed by command slot, so its order must match
        /// Commands and the prop slots 0 to 4.
        /// </summary>
        static readonly Color Red = new Color(0.9f, 0.05f, 0.1f), Black = new Color(0.05f, 0.04f, 0.05f), Gold = new Color(1f, 0.8f, 0.2f);
        static readonly Color Curse = new Color(0.75f, 0.05f, 0.25f), Almighty = new Color(0.85f, 0.75f, 1f);
        /// <summary>
        /// Index 0 is the plain attack, 1 to 3 the elements that can be drawn as the weakness, 4
        /// the all-out prop; HUD codes use these indexes plus one.
        /// </summary>
        static readonly string[] Commands = { "ATTACK", "AGI", "BUFU", "ZIO", "ALL-OUT" };
        static readonly Color[] CommandColors = { new Color(0.95f, 0.95f, 0.95f), new Color(1f, 0.45f, 0.1f), new Color(0.45f, 0.85f, 1f), new Color(1f, 0.92f, 0.25f), Red };

        /// <summary>
        /// Slot in net.f holding the seconds left in the current step, replicated to clients for
        /// the HUD countdown.
        /// </summary>
        const int F_TurnLeft = 0;
        /// <summary>
        /// Slots in net.i: I_Weak holds 1 to 3, I_WeakKnown and I_AllOut are 0/1 flags, I_Down
        /// counts knock-downs this turn, I_Turn counts player turns and I_DownNeed is the
        /// knock-downs that unlock the all-out.
        /// </summary>
        const int I_Weak = 0, I_WeakKnown = 1, I_Down = 2, I_AllOut = 3, I_Turn = 4, I_DownNeed = 5;
        /// <summary>
        /// Values of net.step; the intro runs once, after which ServerUpdate flips between the
        /// player and enemy steps.
        /// </summary>
        const int StepIntro = 0, StepPlayer = 1, StepEnemy = 2;
        /// <summary>
        /// Event kinds passed to ctx.Event on the server and dispatched by OnEvent on clients.
        /// </summary>
        const int EvPlayerTurn = 1, EvEnemyTurn = 2, EvAttack = 3, EvWeak = 4, EvResist = 5, EvAllOutReady = 6, EvAllOut = 7;
        const int SlotAllOut = 4;
        /// <summary>
        /// Turn lengths in seconds. The damage values below are fractions passed to ctx.Damage: a
        /// weakness hit deals eight times a resisted cast, and the all-out 3.5 times a weakness
        /// hit.
        /// </summary>
        const float PlayerTurn = 14f, EnemyTurn = 9f, IntroTime = 4f;
        const float AttackDmg = 0.02f, WeakDmg = 0.04f, ResistDmg = 0.005f, AllOutDmg = 0.14f;

        public override string Title    { get { return "Pawsona 5"; } }
        public override string Inspiration { get { return "Persona 5"; } }
        public override string BossName { get { return "Shadow Cocoa"; } }
        public override Color Theme     { get { return new Color(0.9f, 0.05f, 0.1f); } }
        public override string Intro    { get { return "Turn-based! On the PLAYER TURN each of you picks one command at the pedestals. " +
                "Find his elemental WEAKNESS to knock him down and earn 1 MORE - then hit the ALL-OUT ATTACK!"; } }

        public override RealmPalette Palette
        {
            get
            {
                return RealmPalette.Make(
                    new Color(0.20f, 0f, 0.02f), new Color(0.85f, 0.08f, 0.1f), new Color(0.08f, 0f, 0.01f), new Color(1.05f, 0.82f, 0.82f),
                    0.9f, new Color(1f, 0.85f, 0.85f), new Color(0.6f, 0f, 0.05f, 0.06f));
            }
        }

        /// <summary>
        /// turnEnds is the server time the current step ends; enemyAttackAt is the earliest time
        /// the enemy turn may start its attack.
        /// </summary>
        float turnEnds, enemyAttackAt;
        /// <summary>
        /// Kind of the last forced attack, so the next enemy turn never repeats it; -1 lets any
        /// kind be picked first.
        /// </summary>
        int lastEnemyKind = -1;
        /// <summary>
        /// enemyAttacked limits each enemy turn to one forced attack; allOutUsed stops a second
        /// all-out prop from spawning in the same player turn.
        /// </summary>
        bool enemyAttacked, allOutUsed;
        /// <summary>
        /// Last value of I_Turn that AutoTest acted on, so it plays each player turn only once.
        /// </summary>
        int testTurn;
        /// <summary>
        /// Server-side count of actions each player has left this turn, normally 0 or 1.
        /// </summary>
        readonly Dictionary<CharacterBody, int> actions = new Dictionary<CharacterBody, int>();
        /// <summary>
        /// Players who already earned their 1 MORE this turn; HashSet.Add returning false is what
        /// stops a second weakness hit from refunding another action.
        /// </summary>
        readonly HashSet<CharacterBody> oneMore = new HashSet<CharacterBody>();

        /// <summary>
        /// Uniform float in [lo, hi) from the given generator, so seeded builds stay reproducible.
        /// </summary>
        static float Rf(System.Random r, float lo, float hi) { return lo + (float)r.NextDouble() * (hi - lo); }
        /// <summary>
        /// The four pedestals sit on a radius-34 arc at bearings 225, 255, 285 and 315 for slots 0
        /// to 3.
        /// </summary>
        static Vector3 PedestalPos(int slot) { return Polar(225f + slot * 30f, 34f); }

        // ------------------------------------------------------------------ arena

        static Texture2D halftone;

        /// <summary>
        /// Builds the 64x64 repeating halftone once and caches it in the static field; later calls
        /// return the cached texture while it still exists.
        /// </summary>
        static Texture2D Halftone()
        {
            if (halftone) return halftone;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false); t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Bilinear;
            halftone = t;
            var px = new Color[64 * 64];
            Color ink = new Color(0.72f, 0.03f, 0.07f), paper = new Color(0.08f, 0.01f, 0.02f);
            // Two dot lattices: d1 is the distance to the nearest of the centres at 16 and 48 on
            // each axis, d2 the distance to the nearest multiple-of-32 corner.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                // dots centered on the quadrant edges, so the tile meets itself across wraps
                float d1 = Vector2.Distance(new Vector2(x, y), new Vector2(16f, 16f) + new Vector2(Mathf.Round((x - 16f) / 32f) * 32f, Mathf.Round((y - 16f) / 32f) * 32f));
                float d2 = Vector2.Distance(new Vector2(x, y), new Vector2(Mathf.Round(x / 32f) * 32f, Mathf.Round(y / 32f) * 32f));
                float d = Mathf.Min(d1, d2);
                // Pixels within 6.5 of a centre get the paper colour, pixels beyond 8 get ink,
                // with a blend in between; so (16,16) is paper, while (8,8), about 11.3 from both
                // lattices, is ink.
                px[y * 64 + x] = Color.Lerp(paper, ink, Mathf.Clamp01((d - 6.5f) / 1.5f));
            }
            halftone.SetPixels(px); halftone.Apply(); return halftone;
        }

        /// <summary>
        /// Scales every UV in place and returns the same array.
        /// </summary>
        static Vector2[] ScaleUVs(Vector2[] uv, float k)
        {
            for (int i = 0; i < uv.Length; i++) uv[i] *= k;
            return uv;
        }

        /// <summary>
        /// Builds the static arena under root; every random choice comes from rng, so the layout
        /// follows its seed.
        /// </summary>
        public override void BuildSet(Transform root, System.Random rng)
        {
            // comic-book halftone floor; the mesh UVs are scaled up so the dot pattern stays small
            Transform floor = Fx.Disc(root, Vector3.up * 0.05f, R - 0.4f, Fx.Tex("R13_Halftone", Halftone(), Color.white, 0.35f), 72).transform;
            // The scaled array must be assigned back for the mesh to change; multiplying the UVs
            // by 36 makes the repeating texture tile many times over the disc.
            Mesh m = floor.GetComponent<MeshFilter>().sharedMesh; m.uv = ScaleUVs(m.uv, 36f);
            Fx.FlatRing(root, Vector3.up * 0.07f, R - 0.4f, 5f, Fx.Mat(Black, 0.5f), 72);
            // speech-bubble rings
            Fx.FlatRing(root, Vector3.up * 0.08f, 44f, 1.2f, Fx.Mat(Color.white, 0.4f), 60);
            Fx.FlatRing(root, Vector3.up * 0.08f, 41.5f, 0.6f, Fx.Mat(Black, 0.4f), 60);

            // calling cards standing around the edge, alternating black and white
            Material white = Fx.Mat(new Color(0.97f, 0.95f, 0.92f), 0.3f), blk = Fx.Mat(Black, 0.5f), red = Fx.Mat(Red, 0.4f, 0.3f);
            // Ten bearings 36 degrees apart starting at 18; only 90 falls inside the skipped arc,
            // so nine cards stand at radius 104.
            for (int i = 0; i < 10; i++)
            {
                float bearing = i * 36f + 18f;
                if (bearing > 60f && bearing < 120f) continue;   // the letters own this arc
                Vector3 p = Polar(bearing, 104f);
                Transform card = new GameObject("Card").transform; card.SetParent(root, false); card.position = p + Vector3.up * 7f;
                // Each card faces the centre, tilted back 4 to 12 degrees and rolled up to 18
                // degrees either way.
                card.rotation = Quaternion.LookRotation(Center - p) * Quaternion.Euler(Rf(rng, -12f, -4f), 0f, Rf(rng, -18f, 18f));
                // Even cards are dark with red stripes and white text, odd ones white with black
                // stripes and red text; the panels at growing negative z stack border, red band
                // and face.
                bool dark = (i % 2 == 0);
                Fx.Panel(card, Vector3.zero, 9f, 14f, dark ? blk : white, null, 0.15f);
                Fx.Panel(card, new Vector3(0f, 0f, -0.1f), 7.6f, 12.6f, red, null, 0.05f);
                Fx.Panel(card, new Vector3(0f, 0f, -0.14f), 6.6f, 11.6f, dark ? blk : white, null, 0.05f);
                for (int d = 0; d < 3; d++) Fx.Panel(card, new Vector3(0f, -3f + d * 3f, -0.18f), 7f, 0.5f, dark ? red : blk, Quaternion.Euler(0, 0, 30), 0.04f);
                Fx.Text(card, new Vector3(0f, 0f, -0.22f), dark ? "PHANTOM\nPAWS" : "TREAT\nTHIEF", dark ? Color.white : Red, 1.6f, false).fontStyle = FontStyle.Bold;
            }

            // the title: one floating card per letter on a thin post, ransom-note style
            Color[] colors = { Color.white, Black, Red, new Color(1f, 0.9f, 0.2f), new Color(0.95f, 0.95f, 0.85f) };
            // Fifteen characters spaced 4.8 apart: x0 = -14 * 2.4 = -33.6, so the first letter
            // sits at -33.6 and the last at +33.6, centred on the arena.
            string title = "TAKE YOUR TREAT";
            float x0 = -(title.Length - 1) * 2.4f;
            for (int i = 0; i < title.Length; i++)
            {
                // Spaces make no card but still advance i, leaving a word gap.
                if (title[i] == ' ') continue;
                Color col = colors[rng.Next(colors.Length)];
                Transform card = new GameObject("Letter").transform; card.SetParent(root, false);
                card.position = Center + new Vector3(x0 + i * 4.8f, 9f + Rf(rng, -1.2f, 1.2f), 98f + Rf(rng, -1f, 1f));
                card.rotation = Quaternion.Euler(0f, Rf(rng, -10f, 10f), Rf(rng, -14f, 14f));
                Fx.Panel(card, Vector3.zero, Rf(rng, 3.4f, 4.4f), Rf(rng, 4.2f, 5.4f), Fx.Mat(col, 0.3f), null, 0.2f);
                // Light cards (grayscale above 0.5) get black or red text and dark ones white, so
                // each letter contrasts with its card.
                Fx.Text(card, new Vector3(0f, 0f, -0.14f), title[i].ToString(), col.grayscale > 0.5f ? (rng.Next(2) == 0 ? Black : Red) : Color.white, 3.4f,
                    false).fontStyle = rng.Next(2) == 0 ? FontStyle.Bold : FontStyle.Italic;
                // The post is parented to root at the card's world x and z and spans from the
                // floor up to height 7, just under the card.
                Fx.Box(root, new Vector3(card.position.x, 3.5f, card.position.z + 0.3f), new Vector3(0.3f, 7f, 0.3f), blk);
            }

            // lamp pillars around the ring: black columns with gold caps, a red band and a red light
            for (int i = 0; i < 8; i++)
            {
                // Eight pillars at 45-degree steps, radius 82.
                Vector3 p = Polar(i * 45f, 82f);
                Fx.Cyl(root, p, 2.6f, 2.2f, 16f, blk, 10, null, true, true);
                Fx.Cyl(root, p + Vector3.up * 15.5f, 3.2f, 3.2f, 1.2f, Fx.Mat(Gold, 0.6f, 0.5f), 10, null, false, true);
                Fx.Cyl(root, p + Vector3.up * 3f, 2.65f, 2.6f, 0.8f, red, 10, null, false, true);
                Fx.Light(root, p + Vector3.up * 17f, Red, 20f, 2.5f);
            }
        }

        /// <summary>
        /// Sky dressing sized by R: a bobbing calling card, a jagged ring of dark blocks as a
        /// skyline, and small cross-shaped stars.
        /// </summary>
        public override void BuildSkyDecor(Transform decor, float R)
        {
            Transform card = new GameObject("CallingCard").transform; card.SetParent(decor, false);
            Vector3 dir = new Vector3(0.15f, 0.45f, 0.88f).normalized;
            card.localPosition = dir * R * 0.62f; card.localRotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0, 0, -12f);
            Fx.Panel(card, Vector3.zero, R * 0.16f, R * 0.1f, Fx.Glow(new Color(0.90f, 0.05f, 0.10f, 0.95f)), null, 1f);
            Fx.Panel(card, new Vector3(0f, 0f, -0.6f), R * 0.15f, R * 0.09f, Fx.Glow(new Color(0.05f, 0.02f, 0.03f, 0.95f)), null, 0.5f);
            Fx.Text(card, new Vector3(0f, R * 0.012f, -1f), "TAKE YOUR TREAT", Color.white, R * 0.016f, false).fontStyle = FontStyle.Bold;
            Fx.Text(card, new Vector3(0f, -R * 0.022f, -1f), "- the Phantom Paws", new Color(1f, 0.3f, 0.35f), R * 0.008f, false);
            card.gameObject.AddComponent<Bob>().amplitude = R * 0.006f;

            // Fixed seed 13, so the skyline and stars come out the same on every build.
            System.Random r = new System.Random(13);
            Material rim = Fx.Glow(new Color(0.02f, 0f, 0.01f, 0.97f));
            for (int i = 0; i < 70; i++)
            {
                // Seventy blocks evenly spaced by 360/70 degrees with up to 2 degrees of jitter;
                // each is centred so its base sits 0.04R below the horizon line.
                float yaw = i * 360f / 70f + Rf(r, -2f, 2f);
                Vector3 dd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                float h = R * Rf(r, 0.03f, 0.12f), wd = R * Rf(r, 0.03f, 0.055f);
                Fx.Box(decor, dd * R * 0.72f + Vector3.up * (h * 0.5f - R * 0.04f), new Vector3(wd, h, wd), rim, Quaternion.LookRotation(dd));
            }
            // a few stars peeking through
            Material star = Fx.Glow(new Color(1f, 0.92f, 0.92f, 0.95f));
            for (int i = 0; i < 26; i++)
            {
                // A negative pitch of 20 to 80 degrees turns forward upward, placing every star
                // above the horizon.
                Vector3 dd = Quaternion.Euler(-Rf(r, 20f, 80f), Rf(r, 0f, 360f), 0f) * Vector3.forward;
                Transform t = new GameObject("Star").transform; t.SetParent(decor, false); t.localPosition = dd * R * 0.7f; t.localRotation = Quaternion.LookRotation(dd);
                float s = R * Rf(r, 0.006f, 0.012f);
                Fx.Box(t, Vector3.zero, new Vector3(s * 0.25f, s * 2f, 0.2f), star); Fx.Box(t, Vector3.zero, new Vector3(s * 2f, s * 0.25f, 0.2f), star);
            }
        }

        // ------------------------------------------------------------------ the Cocoakira

        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Checks run in order, so a part flagged both eye and dark gets the eye material;
            // glinting eyes get emission 7 instead of 4.
            if (info.Eye) return Fx.Mat(Gold, 0.9f, Gold, info.Glint ? 7f : 4f);
            if (info.Mouth) return Fx.Mat(new Color(0.55f, 0.02f, 0.06f), 0.5f);
            if (info.Dark) return Fx.Mat(Red, 0.5f, Red, 0.6f);
            // Body parts keep a hint of their own colour: near-black lerped 30% toward 12% of
            // info.Color, with a faint red emission.
            return Fx.Mat(Color.Lerp(new Color(0.06f, 0.05f, 0.06f), info.Color * 0.12f, 0.3f), 0.45f, new Color(0.6f, 0.02f, 0.06f), 0.35f);
        }

        /// <summary>
        /// Mask and hat attach to the head through OnPart, placed relative to HeadCenter, while the
        /// light and rising smoke are parented to extras.
        /// </summary>
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            Vector3 head = parts.HeadCenter;
            // the Phantom mask plus a tall top hat - and a trail of dark red smoke rising from him
            GameObject mask = new GameObject("Mask"); Material lace = Fx.Mat(new Color(0.97f, 0.97f, 0.95f), 0.6f);
            // s runs -1 then 1, mirroring the eye hoops and the side flares.
            for (int s = -1; s <= 1; s += 2)
            {
                Fx.Hoop(mask.transform, new Vector3(1.2f * s, 0.35f, 2.05f), 0.95f, 0.3f, lace, Quaternion.Euler(0, 12f * s, 0), 20);
                Fx.Box(mask.transform, new Vector3(2.35f * s, 0.95f, 1.75f), new Vector3(1.2f, 0.45f, 0.3f), lace, Quaternion.Euler(0, 25f * s, 35f * s));
            }
            Fx.Box(mask.transform, new Vector3(0f, 0.6f, 2.55f), new Vector3(0.9f, 0.4f, 0.3f), lace);
            Realm.OnPart(parts.Head, mask, head);
            GameObject top = new GameObject("TopHat"); Material silk = Fx.Mat(new Color(0.04f, 0.03f, 0.04f), 0.5f);
            Fx.Cyl(top.transform, Vector3.zero, 2.6f, 2.6f, 0.25f, silk, 18, null, false, true);
            Fx.Cyl(top.transform, new Vector3(0f, 0.25f, 0f), 1.7f, 1.85f, 3.3f, silk, 18, null, false, true);
            Fx.Cyl(top.transform, new Vector3(0f, 0.4f, 0f), 1.75f, 1.8f, 0.55f, Fx.Mat(Red, 0.5f, 0.5f), 18, null, false, false);
            Realm.OnPart(parts.Head, top, head + new Vector3(0.5f, 2.6f, -0.3f), Quaternion.Euler(-8f, 0f, -10f));

            Fx.Light(extras, new Vector3(0f, 6f, 0f), Red, 30f, 3f);
            var smoke = Vfx.Smoke(extras, new Vector3(0f, 4f, 0f), new Color(0.25f, 0f, 0.04f, 0.6f), 10f, new Vector2(1.2f, 2.4f), new Vector2(1f, 1.8f), 5f, 1.2f);
            var main = smoke.main;
            main.gravityModifier = -0.15f;     // sin-darkness rising
        }

        // ------------------------------------------------------------------ HUD & FX

        static string CommandName(int code) { return code >= 1 && code <= Commands.Length ? Commands[code - 1] : "-"; }

        /// <summary>
        /// Returns the hex digits without '#', which is why callers prepend "&lt;color=#".
        /// </summary>
        static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }

        /// <summary>
        /// Redraws the HUD from replicated state only: the countdown, the step, the I_ slots and
        /// each player's PA/PB values.
        /// </summary>
        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // need is at least 1 so the bar fraction never divides by zero, for example while
            // I_DownNeed is still 0 during the intro.
            int left = Mathf.CeilToInt(net.f[F_TurnLeft]), down = net.i[I_Down], need = Mathf.Max(1, net.i[I_DownNeed]);
            if (net.step == StepPlayer)
            {
                hud.Line("<size=26><b><color=#FF2A3A>PLAYER TURN</color></b></size>  ·  " + left + "s");
                hud.Bar(0, "DOWN  " + down + "/" + need, (float)down / need, Red);
                // I_Weak is 1 to 3 and indexes both Commands and CommandColors, so a revealed
                // weakness shows in its element colour; until someone hits it the HUD shows "???".
                string weak = net.i[I_WeakKnown] == 1 ? "<color=#" + Hex(CommandColors[net.i[I_Weak]]) + ">" + Commands[net.i[I_Weak]] + "</color>" : "???";
                string line = "<b>Choose a command at the pedestals!</b>  Attack · <color=#FF7A1A>Agi</color> · <color=#73D9FF>Bufu</color> · <color=#FFEB40>Zio</color>\n<size=18>Weakness this turn: " +
                    weak + "  ·  hit it to knock him DOWN and act again</size>";
                if (net.i[I_AllOut] == 1) line = "<color=#FF2A3A><b>ALL-OUT ATTACK is ready!</b></color> Hit the red prop next to him!\n" + line;
                hud.Box(line);
            }
            else if (net.step == StepEnemy) hud.Line("<size=26><b>ENEMY TURN</b></size>  ·  Shadow Cocoa acts  ·  " + left + "s");
            else hud.Line("<b>Get ready...</b>  " + left + "s");

            System.Text.StringBuilder sb = new System.Text.StringBuilder("<b><color=#FF2A3A>PHANTOM PAWS</color></b>\n");
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                // Only living players are listed.
                if (!b || !CocoaCosmos.IsPlayer(b) || !b.healthComponent || !b.healthComponent.alive) continue;
                // PA is the actions left, PB the last command code: 0 for none, command slot plus
                // one, plus 10 on a weakness hit. An Agi weakness hit gives 1+1+10 = 12, so forced
                // is true and 12 % 10 = 2 names AGI.
                int n = Mathf.RoundToInt(net.PA(b)), code = Mathf.RoundToInt(net.PB(b));
                bool forced = code >= 10; int c = code % 10;
                // Outside the player turn the column is empty. A player with no action left shows
                // their command in grey; with an action left, a weakness hit shows 1 MORE! and
                // otherwise ready. A second weakness hit leaves n at 0, so it falls back to the
                // grey name.
                string act = net.step != StepPlayer ? "" : n <= 0 ? "<color=#999999>" + CommandName(c) + "</color>"
                    : (forced ? "<color=#FFD24D>1 MORE!</color>" : "<color=#9AFF9A>ready</color>");
                sb.Append(b.GetUserName()).Append("  ").Append(act).Append('\n');
            }
            hud.Side(sb.ToString());
        }

        /// <summary>
        /// Client-side effects for the server's event kinds; pos is the spot given to ctx.Event,
        /// while a and b carry the extra values.
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                case EvPlayerTurn: GauntletHud.Say("PLAYER TURN", Red, 2f); Vfx.ScreenFade(new Color(0.85f, 0.02f, 0.08f), 0.05f, 0.05f, 0.3f); break;
                case EvEnemyTurn: GauntletHud.Say("ENEMY TURN", Color.white, 2f); Vfx.Burst(pos + Vector3.up * 6f, Black, Red, 80, new Vector2(6f, 18f), new Vector2(0.8f, 2f), new Vector2(0.6f, 1.2f)); break;
                case EvAttack: GauntletHud.Say("Attack!", Color.white, 1f); Fx.Boom(pos + Vector3.up * 5f, 5f, Color.white); break;
                // For weakness and resist events b carries the command slot, clamped to the three
                // elements; a above 0.5 marks that player's first weakness hit this turn.
                case EvWeak: Element(Mathf.Clamp(b, 1, 3), pos, true); GauntletHud.Say(a > 0.5f ? "WEAKNESS!  1 MORE!" : "WEAKNESS!", Gold, 2f); break;
                case EvResist: Element(Mathf.Clamp(b, 1, 3), pos, false); GauntletHud.Say("Resist", new Color(0.7f, 0.7f, 0.75f), 1.2f); break;
                case EvAllOutReady: GauntletHud.Say("ALL-OUT ATTACK READY!", Red, 2.5f); Vfx.LightPillar(pos, 2.5f, 2f); break;
                case EvAllOut:
                    Vfx.ScreenFade(new Color(0.9f, 0.03f, 0.08f), 0.06f, 0.12f, 0.45f);
                    GauntletHud.Say("ALL-OUT ATTACK!", Color.white, 3f);
                    CosmicFx.Shockwave(pos + Vector3.up * 3f, Red, 60f, 1.2f);
                    // Eight bursts stacked one unit apart with random scatter, alternating black
                    // and white.
                    for (int i = 0; i < 8; i++) Vfx.Burst(pos + Vector3.up * (2f + i) + Random.insideUnitSphere * 5f, i % 2 == 0 ? Black : Color.white, Red, 50, new Vector2(8f, 24f), new Vector2(1f, 2.6f), new Vector2(0.6f, 1.4f));
                    Vfx.Flash(pos + Vector3.up * 6f, Red, 80f, 10f, 1f);
                    break;
            }
        }

        /// <summary>
        /// Plays the effect for element e (1 Agi, 2 Bufu, anything else Zio); weak scales sizes and
        /// counts by 1.4 against 0.8, so an Agi burst has 112 particles on a weakness and 64 on a
        /// resist.
        /// </summary>
        static void Element(int e, Vector3 pos, bool weak)
        {
            float s = weak ? 1.4f : 0.8f; Color c = CommandColors[e]; Vector3 at = pos + Vector3.up * 5f;
            switch (e)
            {
                case 1: // Agi: a ring of fire
                    GameObject ring = Fx.Cyl(null, pos, 6f * s, 2f * s, 22f, Fx.Glow(new Color(1f, 0.5f, 0.1f, 0.6f)), 16, null, false, false);
                    Fx.NoShadows(ring); ring.AddComponent<FadeAway>().duration = 0.7f;
                    Vfx.Burst(at, c, new Color(1f, 0.85f, 0.3f), (int)(80 * s), new Vector2(6f, 18f), new Vector2(0.8f, 2f), new Vector2(0.5f, 1.2f));
                    break;
                case 2: // Bufu: ice shards around you
                    // Seven shards 51 degrees apart, 357 degrees in all, nearly closing a ring
                    // five units out.
                    for (int i = 0; i < 7; i++)
                    {
                        GameObject sh = Fx.Box(null, pos + Quaternion.Euler(0, i * 51f, 0) * Vector3.forward * 5f + Vector3.up * 2f,
                            new Vector3(1.4f, 6f * s, 1.4f), Fx.Glow(new Color(0.6f, 0.9f, 1f, 0.75f)), Quaternion.Euler(Random.Range(-25f, 25f), i * 51f, Random.Range(-25f, 25f)));
                        Fx.NoShadows(sh); FadeAway f = sh.AddComponent<FadeAway>(); f.delay = 0.6f; f.duration = 0.5f;
                    }
                    Vfx.Burst(at, c, Color.white, (int)(70 * s), new Vector2(5f, 14f), new Vector2(0.4f, 1f), new Vector2(0.6f, 1.2f));
                    break;
                default: // Zio: lightning
                    for (int i = 0; i < 3; i++)
                    {
                        LineRenderer l = Fx.Line(c, 1.2f * s);
                        CosmicFx.SetBeam(l, pos + new Vector3(Random.Range(-6f, 6f), 60f, Random.Range(-6f, 6f)), pos + Vector3.up * Random.Range(1f, 6f), 1.2f * s, 0.4f);
                        // Each bolt runs from 60 units up down to the target and is destroyed
                        // after 0.3 s.
                        l.enabled = true; Object.Destroy(l.gameObject, 0.3f);
                    }
                    Vfx.Flash(at, c, 50f, 10f, 0.4f);
                    Vfx.Burst(at, c, Color.white, (int)(60 * s), new Vector2(8f, 20f), new Vector2(0.3f, 0.8f), new Vector2(0.3f, 0.7f));
                    break;
            }
            // Weak and resisted casts use different sounds; with no active phase controller the
            // sound is given a null object.
            Util.PlaySound(weak ? "Play_vagrant_R_explode" : "Play_merc_sword_impact", CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
        }

        /// <summary>
        /// Hover text by slot alone; any slot outside 0 to 3 reads as the all-out prop.
        /// </summary>
        public override string PropContext(int slot, int state)
        {
            switch (slot)
            {
                case 0: return "Command: Attack";
                case 1: return "Cast Agi (fire)";
                case 2: return "Cast Bufu (ice)";
                case 3: return "Cast Zio (electric)";
                default: return "ALL-OUT ATTACK!";
            }
        }

        // a player with an empty command list can't cast more spells - only the ALL-OUT prop still works
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            // Nothing can be used outside the player turn; state is ignored.
            if (!net || net.step != StepPlayer) return false;
            if (slot == SlotAllOut) return net.i[I_AllOut] == 1;
            // PA is a replicated float, so 0.5 separates zero actions left from one.
            return who && net.PA(who) >= 0.5f;
        }

        /// <summary>
        /// The all-out prop has a wider use radius than the pedestals.
        /// </summary>
        public override float PropRadius(int slot) { return slot == SlotAllOut ? 5f : 3.6f; }

        /// <summary>
        /// Builds a prop's look under visual, either the all-out marker or a command pedestal; the
        /// colour index is clamped to 0 to 4.
        /// </summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            Color c = CommandColors[Mathf.Clamp(slot, 0, 4)];
            Material rock = Fx.Mat(Black, 0.6f);
            if (slot == SlotAllOut)
            {
                Fx.Cyl(visual, Vector3.zero, 3f, 2.6f, 0.6f, rock, 10, null, false, true);
                Transform icon = new GameObject("Icon").transform; icon.SetParent(visual, false); icon.localPosition = new Vector3(0f, 5f, 0f);
                // Six thin bars 30 degrees apart around one centre form a twelve-pointed burst,
                // which spins about its forward axis and turns to face the camera.
                for (int i = 0; i < 6; i++)
                    Fx.Box(icon, Vector3.zero, new Vector3(0.6f, 5f, 0.6f), Fx.Mat(Red, 0.5f, 2f), Quaternion.Euler(0, 0, i * 30f));
                icon.gameObject.AddComponent<Spin>().axis = Vector3.forward;
                icon.gameObject.AddComponent<FaceCamera>();
                Fx.Text(visual, new Vector3(0f, 9f, 0f), "ALL-OUT ATTACK!", Color.white, 1.2f, true).fontStyle = FontStyle.Bold;
                Fx.Light(visual, new Vector3(0f, 4f, 0f), Red, 20f, 5f);
                Vfx.LightPillar(visual.position, 2.5f, 1.5f);
                return;
            }
            // Command pedestal: base, column, red ring and a spinning icon chosen by slot.
            Fx.Cyl(visual, Vector3.zero, 2f, 1.7f, 0.6f, rock, 8, null, false, true);
            Fx.Cyl(visual, new Vector3(0f, 0.6f, 0f), 0.8f, 0.6f, 2.4f, rock, 8, null, false, true);
            Fx.FlatRing(visual, new Vector3(0f, 0.65f, 0f), 2.05f, 0.3f, Fx.Mat(Red, 0.4f, 1f), 24);
            // UpdateProp looks up Icon and Label under Visual by these names, so renaming either
            // stops the pulse and the weakness marking.
            Transform t = new GameObject("Icon").transform; t.SetParent(visual, false); t.localPosition = new Vector3(0f, 4.5f, 0f);
            Material m = Fx.Mat(c, 0.6f, 1.6f);
            switch (slot)
            {
                case 0: // attack: crossed swords
                    Fx.Box(t, Vector3.zero, new Vector3(0.35f, 3f, 0.2f), m, Quaternion.Euler(0, 0, 35f));
                    Fx.Box(t, Vector3.zero, new Vector3(0.35f, 3f, 0.2f), m, Quaternion.Euler(0, 0, -35f));
                    break;
                case 1: // agi: flame
                    Fx.Egg(t, Vector3.zero, new Vector3(0.9f, 1.5f, 0.9f), m, null, 8, 12, 0f, 0);
                    Fx.Egg(t, new Vector3(0f, 0.9f, 0f), new Vector3(0.45f, 1f, 0.45f), Fx.Mat(new Color(1f, 0.85f, 0.3f), 0.6f, 2f), null, 8, 12, 0f, 0);
                    break;
                case 2: // bufu: snowflake
                    Fx.Box(t, Vector3.zero, new Vector3(1.2f, 2.4f, 1.2f), m, Quaternion.Euler(0, 45, 20), false);
                    Fx.Box(t, new Vector3(0.9f, -0.4f, 0f), new Vector3(0.6f, 1.4f, 0.6f), m, Quaternion.Euler(0, 45, -30f), false);
                    break;
                default: // zio: lightning bolt
                    Fx.Box(t, new Vector3(0.2f, 0.8f, 0f), new Vector3(0.35f, 1.6f, 0.3f), m, Quaternion.Euler(0, 0, -25f), false);
                    Fx.Box(t, new Vector3(0f, 0f, 0f), new Vector3(1.2f, 0.35f, 0.3f), m, null, false);
                    Fx.Box(t, new Vector3(-0.2f, -0.8f, 0f), new Vector3(0.35f, 1.6f, 0.3f), m, Quaternion.Euler(0, 0, -25f), false);
                    break;
            }
            t.gameObject.AddComponent<Spin>().speed = 60f;
            // The label shows the command name; UpdateProp rewrites its text every frame.
            TextMesh tm = Fx.Text(visual, new Vector3(0f, 7.2f, 0f), Commands[slot], c, 1.1f, true); tm.fontStyle = FontStyle.Bold; tm.name = "Label";
            Fx.Light(visual, new Vector3(0f, 4.5f, 0f), c, 12f, 2.5f);
        }

        /// <summary>
        /// Per-frame client visuals for command pedestals only; the all-out prop and a missing net
        /// are skipped.
        /// </summary>
        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            if (!net || slot == SlotAllOut) return;
            bool playerTurn = net.step == StepPlayer;
            // icons pulse on the player turn and shrink otherwise; a found weakness is marked on its label
            Transform icon = prop.Find("Visual/Icon");
            // During the player turn the icons pulse by 8% at 6 rad/s, phase-shifted by slot;
            // otherwise they shrink to 55%.
            if (icon) icon.localScale = Vector3.one * (playerTurn ? 1f + 0.08f * Mathf.Sin(Time.time * 6f + slot) : 0.55f);
            Transform lab = prop.Find("Visual/Label");
            TextMesh tm = lab ? lab.GetComponent<TextMesh>() : null;
            // WEAK! is added only on the player turn, only for elements (slot 1 to 3), and only
            // after someone has revealed the weakness.
            if (tm) tm.text = playerTurn && slot >= 1 && net.i[I_WeakKnown] == 1 && net.i[I_Weak] == slot ? Commands[slot] + "  WEAK!" : Commands[slot];
        }

        // ------------------------------------------------------------------ server logic

        public override void ServerStart(RealmContext ctx)
        {
            // Clears leftovers from an earlier run, spawns the four pedestals with their slot as
            // state, then starts a 4-second intro with the boss held.
            actions.Clear(); oneMore.Clear(); lastEnemyKind = -1; testTurn = 0;
            for (int i = 0; i < 4; i++) ctx.SpawnProp(i, PedestalPos(i), i, 225f + i * 30f + 90f);
            turnEnds = ctx.Time + IntroTime; ctx.BossHold = true;
            GauntletNet net = ctx.Net;
            if (net) { net.step = StepIntro; net.f[F_TurnLeft] = IntroTime; net.Dirty(); }
        }

        /// <summary>
        /// Each server tick hands actions to late joiners and ends a spent player turn early. It
        /// also forces the single enemy attack, flips the step when time runs out, and replicates
        /// the countdown.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            float t = ctx.Time;

            if (net.step == StepPlayer)
            {
                // anyone new (just logged in) gets a turn too
                bool anyLeft = false;
                // A player missing from the dictionary joined mid-turn and gets one action. Once
                // nobody has an action left and no all-out is pending, the turn end is pulled to
                // at most 1.5 s away; a pending all-out keeps the full timer.
                foreach (CharacterBody b in ctx.Players())
                {
                    if (!actions.ContainsKey(b)) { actions[b] = 1; net.SetP(b, 1f, 0f, true); }
                    if (actions[b] > 0) anyLeft = true;
                }
                // everyone in the party has spent their turn but nobody knocked him down - he acts
                if (!anyLeft && net.i[I_AllOut] == 0) turnEnds = Mathf.Min(turnEnds, t + 1.5f);
            }
            // The attack starts at least 0.8 s into the enemy turn and only while more than 4.5 s
            // remain. If ForceAttack fails, enemyAttacked stays false and the next tick tries
            // again.
            if (net.step == StepEnemy && !enemyAttacked && t >= enemyAttackAt && turnEnds - t > 4.5f && ctx.BossFree)
            {
                // Rerolls until the kind differs from the last one.
                int k; do { k = ctx.Rng.Next(AttackCount); } while (k == lastEnemyKind);
                if (ctx.ForceAttack(k, ctx.RandomPlayer(), false)) { enemyAttacked = true; lastEnemyKind = k; }
            }
            if (t >= turnEnds)
            {
                // Any step other than the player turn, the intro included, leads into a new player
                // turn.
                if (net.step == StepPlayer) StartEnemyTurn(ctx);
                else StartPlayerTurn(ctx);      // also closes the intro
            }

            float left = Mathf.Max(0f, turnEnds - t);
            // The countdown is rewritten and marked dirty only when it drifts more than 0.25 s
            // from the replicated value; the HUD rounds it up to whole seconds.
            if (Mathf.Abs(left - net.f[F_TurnLeft]) > 0.25f) { net.f[F_TurnLeft] = left; net.Dirty(); }
        }

        /// <summary>
        /// Opens a player turn: draws a new weakness from 1 to 3, hides it, zeroes knock-downs and
        /// the all-out flag, bumps the turn counter, and gives every current player one action.
        /// </summary>
        void StartPlayerTurn(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            net.step = StepPlayer; turnEnds = ctx.Time + PlayerTurn; ctx.BossHold = true;
            net.i[I_Weak] = 1 + ctx.Rng.Next(3); net.i[I_WeakKnown] = 0; net.i[I_Down] = 0; net.i[I_AllOut] = 0; net.i[I_Turn]++;
            List<CharacterBody> players = ctx.Players();
            // Solo play needs one knock-down for the all-out; two or more players need two.
            net.i[I_DownNeed] = players.Count >= 2 ? 2 : 1;
            allOutUsed = false;
            actions.Clear(); oneMore.Clear();
            foreach (CharacterBody b in players) { actions[b] = 1; net.SetP(b, 1f, 0f, false); }
            // Removes any all-out prop left over from the previous turn.
            ctx.RemoveProp(SlotAllOut);
            ctx.Event(EvPlayerTurn, ctx.BossFoot);
            ctx.Say("<color=#FF2A3A><size=115%>PLAYER TURN!</size></color> <style=cIsUtility>Each of you: pick one command at the pedestals. Find his weakness!</style>");
            net.Dirty();
        }

        /// <summary>
        /// Opens the enemy turn: releases the boss, schedules the attack 0.8 s in, and clears
        /// knock-downs and any unused all-out prop.
        /// </summary>
        void StartEnemyTurn(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            net.step = StepEnemy; turnEnds = ctx.Time + EnemyTurn; ctx.BossHold = false;
            enemyAttacked = false; enemyAttackAt = ctx.Time + 0.8f;
            net.i[I_AllOut] = 0; net.i[I_Down] = 0;
            ctx.RemoveProp(SlotAllOut);
            ctx.Event(EvEnemyTurn, ctx.BossFoot);
            net.Dirty();
        }

        /// <summary>
        /// Server handler for using a prop during the player turn. The all-out prop spends no
        /// action; pedestals 0 to 3 consume one and resolve as plain attack, weakness or resist.
        /// </summary>
        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            if (!net || !prop || !who || net.step != StepPlayer) return;
            string nick = who.GetUserName();

            if (prop.slot == SlotAllOut)
            {
                if (net.i[I_AllOut] != 1) return;
                // Clearing the flag and setting allOutUsed first makes a repeat use return early,
                // and the prop cannot reappear until the next player turn.
                ctx.RemoveProp(SlotAllOut); net.i[I_AllOut] = 0; allOutUsed = true;
                // PB 5 makes the HUD show ALL-OUT for this player; their action count is left
                // unchanged.
                net.SetP(who, net.PA(who), 5f, false);
                ctx.Event(EvAllOut, ctx.BossFoot);
                ctx.Say("<color=#FF2A3A><size=125%>ALL-OUT ATTACK!</size></color> <style=cIsDamage>" + nick + " leads the Phantom Paws in. Stylish.</style>");
                ctx.Damage(AllOutDmg);
                ctx.Stun(5f, CocoaAnimator.Pose.Dazed);
                ctx.Expose(6f, 3.5f);
                net.Dirty();
                return;
            }
            if (prop.slot < 0 || prop.slot >= 4) return;
            // A player not yet in the dictionary, such as one who joined since the last
            // ServerUpdate, is treated as having one action.
            int n; if (!actions.TryGetValue(who, out n)) n = 1;
            if (n <= 0) return;
            n--;

            int cmd = prop.slot;
            bool hit = false;
            // Attack always deals the small fixed damage and never reveals or triggers the
            // weakness.
            if (cmd == 0) { ctx.Event(EvAttack, ctx.BossFoot); ctx.Damage(AttackDmg); }
            else if (cmd == net.i[I_Weak])
            {
                hit = true; net.i[I_WeakKnown] = 1;
                // Only a player's first weakness hit in a turn refunds the action and adds a
                // knock-down: n goes from 1 to 0 and back to 1. A second hit by the same player
                // still deals weakness damage but leaves n at 0.
                bool first = oneMore.Add(who);
                if (first) { n++; net.i[I_Down]++; }
                ctx.Event(EvWeak, ctx.BossFoot, first ? 1f : 0f, cmd);
                ctx.Damage(WeakDmg, first ? "<color=#FFD24D>WEAKNESS!</color> <style=cIsDamage>" + nick + "'s " + Commands[cmd] + " knocks Shadow Cocoa DOWN - 1 MORE!</style>" : null);
            }
            else { ctx.Event(EvResist, ctx.BossFoot, 0f, cmd); ctx.Damage(ResistDmg); }

            actions[who] = n;
            // The code is slot plus one, plus 10 on a weakness hit, so a Zio weakness hit gives
            // 3+1+10 = 14.
            net.SetP(who, n, cmd + 1 + (hit ? 10 : 0), false);

            // With I_DownNeed 2, two different players must each land a first weakness hit before
            // the prop spawns; one player hitting twice counts once.
            if (net.i[I_Down] >= Mathf.Max(1, net.i[I_DownNeed]) && !allOutUsed && net.i[I_AllOut] == 0)
            {
                // on the platform - the far side, toward the other pedestals
                Vector3 toPed = PedestalPos(1) - ctx.BossFoot; toPed.y = 0f;
                // Places the prop 12 units from the boss toward the slot-1 pedestal on the flat,
                // falling back to Vector3.back when that direction is under one unit; OnPlatform
                // then adjusts the spot onto the platform.
                Vector3 at = RealmContext.OnPlatform(ctx.BossFoot + (toPed.sqrMagnitude > 1f ? toPed.normalized : Vector3.back) * 12f, 8f);
                ctx.SpawnProp(SlotAllOut, at, 0, 0f);
                net.i[I_AllOut] = 1;
                ctx.Event(EvAllOutReady, at);
                ctx.Say("<color=#FF2A3A>He's down!</color> <style=cIsUtility>The ALL-OUT ATTACK is ready - hit the red prop next to him!</style>");
            }
            net.Dirty();
        }

        /// <summary>
        /// Releases the boss and drops per-player state when the realm ends.
        /// </summary>
        public override void ServerEnd(RealmContext ctx) { ctx.BossHold = false; actions.Clear(); oneMore.Clear(); }

        /// <summary>
        /// Scripted play for automated runs: once per player turn the given player hits the
        /// weakness, uses the all-out if it spawned, then attacks. It also shortens the timers so
        /// turns pass quickly.
        /// </summary>
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            // In the enemy turn, once the forced attack has started, the turn end is pulled to
            // within 3 s.
            if (net.step == StepPlayer)
            {
                if (testTurn != net.i[I_Turn])
                {
                    testTurn = net.i[I_Turn];
                    // 1 + weak % 3 is always a different element (weakness 1 gives 2, 2 gives 3, 3
                    // gives 1), so this cast is resisted.
                    int cast = 1 + net.i[I_Weak] % 3;
                    // on odd turns, cast a resisted element first, then give the action back
                    if (testTurn % 2 == 1) { RealmProp junk = ctx.Prop(cast); if (junk) OnInteract(ctx, junk, player); actions[player] = 1; }
                    // The weakness hit refunds the action, so the attack at slot 0 afterwards
                    // still has one to spend.
                    RealmProp p = ctx.Prop(net.i[I_Weak]);
                    if (p) OnInteract(ctx, p, player);               // perfect play: always hit the weakness
                    // With one player I_DownNeed is 1, so the prop exists by now; otherwise
                    // ctx.Prop may find none and this step is skipped.
                    RealmProp all = ctx.Prop(SlotAllOut);
                    if (all) OnInteract(ctx, all, player);
                    RealmProp att = ctx.Prop(0);
                    if (att) OnInteract(ctx, att, player);
                }
                // Mathf.Min keeps the earliest end set, so the turn closes about two seconds after
                // this branch first runs.
                turnEnds = Mathf.Min(turnEnds, ctx.Time + 2f);
            }
            else if (net.step == StepEnemy && enemyAttacked) turnEnds = Mathf.Min(turnEnds, ctx.Time + 3f);
        }

        /// <summary>
        /// Four attack kinds, matching the cases in MakeAttack.
        /// </summary>
        public override int AttackCount { get { return 4; } }
        public override int SignatureKind { get { return 0; } }
        public override float AttackInterval { get { return 3f; } }

        /// <summary>
        /// Returns -1 for every target and distance; enemy attacks here are started from
        /// ServerUpdate through ForceAttack.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist) { return -1; }

        /// <summary>
        /// Kind 0 is Maeigaon, 1 Megidolaon, 2 Rampage; 3 and any other value give EigaRain.
        /// </summary>
        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case 0: return new Maeigaon();
                case 1: return new Megidolaon();
                case 2: return new Rampage();
                default: return new EigaRain();
            }
        }

        /// <summary>
        /// Impact effect for the Maeigaon strikes: a glowing column that fades over 0.6 s plus a
        /// black-to-colour burst.
        /// </summary>
        static void Eruption(Vector3 p, float r, Color c)
        {
            GameObject column = Fx.Cyl(null, p, r * 0.85f, r * 0.25f, 16f, Fx.Glow(new Color(c.r, c.g, c.b, 0.65f)), 16, null, false, false);
            Fx.NoShadows(column); column.AddComponent<FadeAway>().duration = 0.6f;
            Vfx.Burst(p + Vector3.up * 2f, Black, c, 60, new Vector2(6f, 16f), new Vector2(0.8f, 2f), new Vector2(0.5f, 1.1f));
        }

        // ------------------------------------------------------------------ attacks

        class Maeigaon : AttackScript
        {
            public override float Duration { get { return 3f; } }
            /// <summary>
            /// Marks up to eight targets, each with two eruptions. The first lands at 1.5 s on the
            /// target's current spot, the second at 2.4 s where it would be after 1.6 s at its
            /// velocity: a target moving 5 units/s along x gets its second blast 8 units ahead.
            /// Without Points it targets A alone, and a missing velocity counts as zero, so both
            /// blasts land on one spot.
            /// </summary>
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.AuraFarm, 2.4f, 0.5f);
                Vector3[] at = Points.Length > 0 ? Points : new[] { A };
                for (int i = 0; i < at.Length && i < 8; i++)
                {
                    Vector3 v = i < Velocities.Length ? Velocities[i] : Vector3.zero;
                    Vector3 p = OnPlatform(Ground(at[i])), p2 = OnPlatform(Ground(at[i] + v * 1.6f));
                    Strikes.Add(new Strike { At = 1.5f, Pos = p, Radius = 7f, Coef = 4f, Color = Curse, OnImpact = q => Eruption(q, 7f, Curse) });
                    Strikes.Add(new Strike { At = 2.4f, Pos = p2, Radius = 6f, Coef = 3f, Color = Curse, Shown = 1.2f, OnImpact = q => Eruption(q, 6f, Curse) });
                    // A spinning dark six-sided ring marks each first blast.
                    Keep(Fx.FlatRing(null, p + Vector3.up * 0.2f, 6.2f, 0.5f, Fx.Glow(new Color(0.1f, 0f, 0.02f, 0.9f)), 6)).AddComponent<Spin>().speed = 90f;
                }
            }
            public override void Fixed(float t)
            {
                // Holds still, turning toward A, while the eruptions play.
                Stop(); Face(A, 200f);
                if (Passed(0.2f)) { Bark(1f, 0.7f, false); Sound("Play_imp_overlord_teleport_start"); }
                // Either eruption time plays the explosion sound.
                if (Passed(1.5f) || Passed(2.4f)) Sound("Play_vagrant_R_explode");
            }
        }

        class Megidolaon : AttackScript
        {
            public override float Duration { get { return 4f; } }
            /// <summary>
            /// The single strike centred on B has a 42-unit radius, which is why the warning tells
            /// players to leave the ring.
            /// </summary>
            GameObject orb; const float HitAt = 3.3f, Radius = 42f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.AuraFarm, HitAt, 0.5f);
                orb = Keep(Fx.Orb(Almighty, 1f, true));
                Strikes.Add(new Strike
                {
                    At = HitAt, Pos = B, Radius = Radius, Coef = 5f, Color = Almighty,
                    OnImpact = p =>
                    {
                        CosmicFx.Shockwave(p + Vector3.up * 2f, Almighty, Radius, 0.8f);
                        Vfx.Flash(p + Vector3.up * 8f, Almighty, 120f, 12f, 1f);
                        Vfx.Burst(p + Vector3.up * 6f, Almighty, Color.white, 200, new Vector2(15f, 45f), new Vector2(1f, 3f), new Vector2(0.6f, 1.4f));
                    }
                });
                // Only the server posts the chat warning, so it appears once.
                if (Server) Gauntlet.Say("<color=#D9BFFF>Shadow Cocoa is gathering almighty power...</color> <style=cIsHealth>GET OUT OF THE RING!</style>");
                Vfx.Converge(Head() + Vector3.up * 10f, Almighty, Color.white, 30f, HitAt);
            }
            public override void Frame(float t)
            {
                if (!orb) return;
                // The orb grows quadratically from scale 1 to 8 over HitAt: at half time u = 0.5
                // gives 1 + 7 * 0.25 = 2.75. It follows 10 units above the head and is destroyed
                // at impact.
                float u = Mathf.Clamp01(t / HitAt);
                orb.transform.position = Head() + Vector3.up * 10f;
                orb.transform.localScale = Vector3.one * (1f + 7f * u * u);
                if (t >= HitAt) { Object.Destroy(orb); orb = null; }
            }
            public override void Fixed(float t)
            {
                Stop();
                if (Passed(0.3f)) Sound("Play_voidRaid_superLaser_start");
                // The roar and explosion line up with the strike time HitAt.
                if (Passed(HitAt)) { Bark(1f, 0.6f, true); Sound("Play_vagrant_R_explode"); }
            }
        }

        class Rampage : AttackScript
        {
            public override float Duration { get { return 3.4f; } }
            /// <summary>
            /// way[0] is B and way[1..3] are the ends of the three dashes; dash i runs from way[i]
            /// to way[i+1].
            /// </summary>
            readonly Vector3[] way = new Vector3[4];
            /// <summary>
            /// Start times of the three dashes; each lasts DashTime.
            /// </summary>
            static readonly float[] DashAt = { 1.1f, 1.95f, 2.8f };
            const float DashTime = 0.3f;
            public override void Enter()
            {
                System.Random r = Rng(3);
                way[0] = B;
                for (int i = 0; i < 3; i++)
                {
                    // Aims cycle through Points from a random offset. With one point or none, the
                    // aims instead fan around A: 8 units past A along the line from B, rotated by
                    // minus, zero and plus 40 to 70 degrees for dashes 0, 1 and 2.
                    Vector3 aim = Points.Length > 0 ? Points[(i + r.Next(Points.Length)) % Points.Length] : A;
                    if (Points.Length <= 1) aim = A + Quaternion.Euler(0f, (i - 1) * Range(r, 40f, 70f), 0f) * (Flat(A - B).normalized * 8f);
                    Vector3 dir = Flat(aim - way[i]);
                    // A direction shorter than 2 units is replaced by a random one 90 to 270
                    // degrees from forward.
                    if (dir.sqrMagnitude < 4f) dir = Quaternion.Euler(0f, Range(r, 90f, 270f), 0f) * Vector3.forward * 20f;
                    // Each dash overshoots its aim by 16 units, clamped to 30 to 80: an aim 20
                    // away gives 36, one 5 away gives 30, one 70 away gives 80; OnPlatform then
                    // adjusts the end point.
                    way[i + 1] = OnPlatform(way[i] + dir.normalized * Mathf.Clamp(dir.magnitude + 16f, 30f, 80f), 10f);
                    // Each lane hits 0.15 s after its dash starts; the first is shown almost at
                    // once, the others 0.95 s before their dash, at 1.0 s and 1.85 s.
                    Lanes.Add(new Lane
                    {
                        From = way[i], To = way[i + 1], Width = 5.5f, Coef = 3.5f, At = DashAt[i] + 0.15f, Color = Red, Boom = false,
                        Shown = i == 0 ? 0.15f : DashAt[i] - 0.95f
                    });
                }
                Pose(CocoaAnimator.Pose.GrabCharge, DashAt[0], 0.5f);
            }
            public override void Fixed(float t)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Inside a dash window the boss is moved along the lane by u going from 0 to 1
                    // over 0.3 s, and the return skips the stop below.
                    if (t >= DashAt[i] && t < DashAt[i] + DashTime)
                    {
                        float u = (t - DashAt[i]) / DashTime;
                        Face(way[i + 1], 2000f);
                        Teleport(Vector3.Lerp(way[i], way[i + 1], u));
                        if (Passed(DashAt[i])) { Bark(0.8f, 1.2f, false); Sound("Play_merc_m2_uppercut"); }
                        return;
                    }
                }
                // Between dashes the boss stands still and turns toward the next dash end; after
                // the last dash it only stops.
                Stop();
                for (int i = 0; i < 3; i++) if (t < DashAt[i]) { Face(way[i + 1], 600f); return; }
            }
            public override void Frame(float t)
            {
                // During a dash an afterimage spawns every third frame along the dash direction,
                // using forward when the dash has no length.
                for (int i = 0; i < 3; i++)
                    if (t >= DashAt[i] && t < DashAt[i] + DashTime && Time.frameCount % 3 == 0)
                        CosmicFx.Afterimage(Pos, Quaternion.LookRotation(Flat(way[i + 1] - way[i]).sqrMagnitude > 0.01f ? Flat(way[i + 1] - way[i]) : Vector3.forward), Red, 1f, 0.4f);
            }
        }

        class EigaRain : AttackScript
        {
            public override float Duration { get { return 3.5f; } }
            /// <summary>
            /// Drops six orbs around each target, or twelve around A when there are no Points. Each
            /// lands within 9 units on x and z of its centre at a random time from 1.2 to 3.0 s,
            /// falling 40 units over 0.8 s and shown 0.9 s before impact.
            /// </summary>
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.2f, 0.5f);
                System.Random r = Rng(4);
                foreach (Vector3 c in Points.Length > 0 ? Points : new[] { A, A })
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 p = OnPlatform(Ground(c) + new Vector3(Range(r, -9f, 9f), 0f, Range(r, -9f, 9f)));
                        float when = 1.2f + Range(r, 0f, 1.8f);
                        Strikes.Add(new Strike
                        {
                            At = when, Pos = p, Radius = 3.6f, Coef = 2.2f, Color = Curse,
                            Visual = () => Fx.Orb(new Color(0.5f, 0f, 0.15f), 1.1f, true), FallHeight = 40f, Travel = 0.8f, Shown = when - 0.9f,
                            OnImpact = q => Vfx.Burst(q + Vector3.up, Black, Curse, 24, new Vector2(4f, 10f), new Vector2(0.5f, 1.2f), new Vector2(0.4f, 0.9f))
                        });
                    }
            }
            /// <summary>
            /// Stands still and roars once at 0.3 s.
            /// </summary>
            public override void Fixed(float t) { Stop(); if (Passed(0.3f)) Bark(1f, 0.8f, true); }
        }
    }
}
