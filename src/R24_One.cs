/*
 * Runs a matching-card minigame in which the server keeps all shared state in the GauntletNet
 * arrays net.i and net.f: the top card, the cards-left count, the ONE button state, the hazard
 * cycle and hands won. ServerStart picks a random top card and calls Deal to place four card
 * props. OnInteract applies each play, lowers the count, spawns the ONE button at one card and
 * scores a win when the last card follows a press. ServerUpdate runs the play lock, the ONE
 * deadline, the redeal timer and the warn, erupt, idle hazard cycle, and sends event codes that
 * OnEvent turns into effects. UpdateSet, UpdateHud and UpdateProp read the same arrays to redraw
 * the display card, the quadrant glow and the prop rings. PickAttack and MakeAttack choose among
 * four AttackScript subclasses, and a SKIP play costs the boss one attack turn.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>
    /// R24 - ONE! The Card Game. Deck cards are dealt at four fixed slots around the stage; play
    /// one that matches the top card's COLOUR or NUMBER. Press the ONE button before the next play
    /// at one card - forget, and you draw two. Every few seconds one colour quadrant
    /// ERUPTS and damages whoever is in it.
    /// </summary>
    public class R24_One : Realm
    {
        // value 10-13 are action cards, 0-9 numbers; colour 4 is a wild
        private const int Skip = 10, Reverse = 11, DrawTwo = 12, Wild = 13;
        /// <summary>
        /// Colour index for an uncoloured wild. It sits one past the four entries of Colors, which
        /// is why every lookup into Colors first clamps the colour to 0-3.
        /// </summary>
        private const int WildColor = 4;

        // f[]
        private const int F_HazardIn = 0, F_OneLeft = 1, F_Lock = 2, F_Redeal = 3;
        // i[]
        private const int I_TopColor = 0, I_TopValue = 1, I_Cards = 2, I_OneState = 3, I_HazColor = 4;
        /// <summary>
        /// Slots in net.i. Together with the F_ slots in net.f, they carry the server's game state
        /// to UpdateSet, UpdateHud and UpdateProp.
        /// </summary>
        private const int I_HazState = 5, I_Wins = 6;
        /// <summary>
        /// ONE button progression: None until the count reaches one, Shown while the button prop
        /// waits, Said after it is pressed. Forgot or a win returns it to None.
        /// </summary>
        private const int OneNone = 0, OneShown = 1, OneSaid = 2;
        /// <summary>
        /// The hazard goes None, then Warn (HazardWarn seconds before nextHazard), then Erupt (for
        /// EruptTime seconds), then back to None.
        /// </summary>
        private const int HazNone = 0, HazWarn = 1, HazErupt = 2;

        // my events
        private const int EvPlay = 1, EvSkip = 2, EvReverse = 3, EvDrawTwo = 4, EvWild = 5;
        /// <summary>
        /// Event codes sent through ctx.Event or net.Event and handled in OnEvent. The int argument
        /// carries an encoded card for EvPlay, a colour index for most other codes, and a player
        /// netId for EvPull.
        /// </summary>
        private const int EvOneUp = 6, EvOneSaid = 7, EvWin = 8, EvForgot = 9, EvRedeal = 10;
        private const int EvHazWarn = 11, EvErupt = 12, EvPull = 13;

        /// <summary>
        /// Prop slot of the ONE button. Card props use slots 0-3, so this slot never collides with
        /// a card.
        /// </summary>
        private const int SlotOne = 4;
        /// <summary>
        /// Seconds after a play during which no card can be played. OnInteract, PropAvailable and
        /// UpdateProp all honour it.
        /// </summary>
        private const float PlayLock = 3f;
        /// <summary>
        /// Seconds the ONE button stays up before ServerUpdate calls Forgot.
        /// </summary>
        private const float OneTime = 6f;
        /// <summary>
        /// Seconds with no playable card before the dealer deals a fresh hand.
        /// </summary>
        private const float RedealAfter = 8f;
        /// <summary>
        /// The eruption period. Each warning starts HazardWarn seconds before it, and the damage
        /// lasts EruptTime seconds after it.
        /// </summary>
        private const float HazardEvery = 12f;
        private const float HazardWarn = 3f;
        private const float EruptTime = 2f;
        /// <summary>
        /// Kept as a float for the HUD bar maths. It is cast to int wherever the card counter is
        /// reset.
        /// </summary>
        private const float StartCards = 7f;

        /// <summary>
        /// Index 0-3 is both a card colour and a quadrant number, so the quadrant that erupts is
        /// named by the same code as the top card's colour.
        /// </summary>
        private static readonly Color[] Colors =
        {
            new Color(1f, 0.2f, 0.2f),
            new Color(1f, 0.85f, 0.15f),
            new Color(0.2f, 0.8f, 0.3f),
            new Color(0.2f, 0.45f, 1f)
        };

        /// <summary>
        /// Parallel to Colors: ColorNames[k] names Colors[k].
        /// </summary>
        private static readonly string[] ColorNames = { "RED", "YELLOW", "GREEN", "BLUE" };
        private static readonly Color Felt = new Color(0.08f, 0.4f, 0.2f);
        private static readonly Color CardBlack = new Color(0.06f, 0.06f, 0.07f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);

        /// <summary>
        /// Local offsets of the two card piles from the set root. EvPlay fires at Center +
        /// DiscardPos.
        /// </summary>
        private static readonly Vector3 DiscardPos = new Vector3(5f, 0f, -2f);
        private static readonly Vector3 DrawPos = new Vector3(-5f, 0f, -2f);
        /// <summary>
        /// Static renderers filled in by BuildSet and restyled every frame by UpdateSet. Being
        /// static, they are shared by every instance of this class.
        /// </summary>
        private static readonly MeshRenderer[] quadrants = new MeshRenderer[4];
        private static Transform topHolder;
        /// <summary>
        /// Encoded top card currently shown in the floating display. -1 forces a rebuild on the
        /// next UpdateSet, because Encode of any non-negative colour and value is never negative.
        /// </summary>
        private static int shownTop = -1;
        private static readonly MeshRenderer[] eyeGlows = new MeshRenderer[2];
        private static Light eyeLight;

        /// <summary>
        /// Server-side timing fields that are never networked. noPlaySince is -1 while some card is
        /// playable; otherwise it holds the time the drought began. nextTick paces the half-second
        /// eruption damage.
        /// </summary>
        private float lockUntil, oneDeadline, nextHazard, noPlaySince = -1f, nextTick;
        /// <summary>
        /// skipNext is set by a SKIP play and consumed by PickAttack. The two tested flags are used
        /// only by AutoTest.
        /// </summary>
        private bool skipNext, testedForgot, testedHazard;

        public override string Title => "ONE! The Card Game";
        public override string Inspiration => "UNO";
        public override string BossName => "Card Shark Cocoa";
        public override string Intro => "Play cards that match the top card's colour or number (Interact). At 1 card left, press the ONE! button - then your next card WINS. Stay out of the top colour's quadrant when it erupts!";
        public override Color Theme => new Color(1f, 0.2f, 0.2f);

        public override RealmPalette Palette => RealmPalette.Make(
            new Color(0.03f, 0.02f, 0.05f), new Color(0.2f, 0.06f, 0.12f), new Color(0.04f, 0.03f, 0.05f),
            new Color(1f, 0.92f, 0.92f), 0.85f,
            new Color(1f, 0.92f, 0.85f));

        /// <summary>
        /// Returns a uniform float in [lo, hi) taken from the given seeded generator, so set
        /// layouts repeat for the same seed.
        /// </summary>
        private static float Rf(System.Random r, float lo, float hi)
        {
            return lo + (float)r.NextDouble() * (hi - lo);
        }

        private static string Hex(Color c)
        {
            return ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>Card slots sit at mid-angles between the quadrants.</summary>
        private static Vector3 CardPos(int slot)
        {
            // 45 + slot*90 is the same angle BuildSet uses to place the quadrant labels, so card
            // slot k sits at radius 40 inside quadrant k. For example, slot 2 is at 225°, in the
            // GREEN band.
            return Polar(45f + slot * 90f, 40f);
        }

        private static int Quadrant(Vector3 p)
        {
            // Works on the horizontal angle from the arena centre, measured from +x toward +z,
            // matching the cos/sin layout of the quadrant panels in BuildSet.
            Vector3 d = p - CocoaArena.Center;
            // Atan2 returns (-180, 180]. For example, d = (-1, 0, 1) gives 135°, so quadrant 1
            // (YELLOW).
            float a = Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
            // Negative angles are wrapped into 0-360, so -30° becomes 330° and lands in quadrant
            // 3.
            if (a < 0f)
            {
                a += 360f;
            }
            // Each 90° band is one quadrant. The clamp catches an angle that rounds to exactly
            // 360, which would otherwise give 4. A point at the exact centre gives angle 0, so
            // quadrant 0.
            return Mathf.Clamp((int)(a / 90f), 0, 3);
        }

        private static string ValueLabel(int v)
        {
            // Action values get short words; 0-9 fall through to their digits.
            switch (v)
            {
                case Skip: return "SKIP";
                case Reverse: return "REV";
                case DrawTwo: return "+2";
                case Wild: return "WILD";
                default: return v.ToString();
            }
        }

        private static string CardName(int colour, int value)
        {
            // A wild with no chosen colour (index outside 0-3, such as WildColor) reads plain
            // WILD. A played wild has been given a real colour, and the name shows it.
            if (value == Wild)
            {
                return colour < 0 || colour >= 4 ? "WILD" : "WILD (" + ColorNames[colour] + ")";
            }
            // REVERSE is spelled out here, while the card face uses the shorter REV from
            // ValueLabel.
            string word = value == Reverse ? "REVERSE" : ValueLabel(value);
            return ColorNames[Mathf.Clamp(colour, 0, 3)] + " " + word;
        }

        private static string RichName(int colour, int value)
        {
            // Only an uncoloured wild loses the colour tag. A coloured wild is tinted with its
            // chosen colour, like any other card.
            if (value == Wild && (colour < 0 || colour >= 4))
            {
                return "<b>WILD</b>";
            }
            return "<color=#" + Hex(Colors[Mathf.Clamp(colour, 0, 3)]) + "><b>" + CardName(colour, value) + "</b></color>";
        }

        private static GameObject Card(Transform parent, Vector3 pos, float w, int colour, int value, string label = null)
        {
            GameObject card = new GameObject("Card");
            card.transform.SetParent(parent, false);
            card.transform.localPosition = pos;
            // Cards keep a 2:3 width-to-height ratio at every size the class uses.
            float h = w * 1.5f;
            // A card is drawn as wild either by value or by a colour index of 4 or more. BuildProp
            // and UpdateSet pass WildColor for wilds, so both tests agree.
            bool wild = value == Wild || colour >= 4;
            Material white = Fx.Mat(new Color(0.97f, 0.97f, 0.95f), 0.3f);
            Fx.Panel(card.transform, Vector3.zero, w, h, white, null, 0.12f);
            // The inner panel is slightly smaller than the white base, leaving a white border.
            // Wilds get a black face instead of a colour.
            Fx.Panel(card.transform, Vector3.zero, w * 0.86f, h * 0.9f, wild ? Fx.Mat(CardBlack, 0.5f) : Fx.Mat(Colors[Mathf.Clamp(colour, 0, 3)], 0.4f, 0.35f), null, 0.16f);
            Color ink;
            if (wild)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Lays four tiles in a 2x2 grid: i%2 picks left or right and i<2 picks top or
                    // bottom, so Colors[0] is top-left, [1] top-right, [2] bottom-left and [3]
                    // bottom-right.
                    Fx.Panel(card.transform, new Vector3((i % 2 == 0 ? -1f : 1f) * w * 0.17f, (i < 2 ? 1f : -1f) * h * 0.13f, 0f), w * 0.34f, h * 0.26f, Fx.Mat(Colors[i], 0.4f, 0.5f), null, 0.2f);
                }
                ink = Color.white;
            }
            else
            {
                Fx.Egg(card.transform, Vector3.zero, new Vector3(w * 0.36f, h * 0.36f, 0.11f), white, Quaternion.Euler(0f, 0f, 28f), 6, 18);
                ink = Colors[Mathf.Clamp(colour, 0, 3)];
            }
            // A caller's label replaces the value text. DrawFour uses this to print "+4" on a card
            // whose value is 0.
            string text = label ?? ValueLabel(value);
            // Longer labels shrink to fit. "SKIP" is drawn at 0.22 of the width, while "+2" or "7"
            // use 0.42.
            float size = text.Length > 2 ? w * 0.22f : w * 0.42f;
            // On wild cards the text drops to the bottom edge (-0.4 of the height) so it does not
            // cover the four colour tiles.
            TextMesh front = Fx.Text(card.transform, new Vector3(0f, wild ? -h * 0.4f : 0f, -0.15f), text, ink, wild ? w * 0.16f : size, false);
            front.fontStyle = FontStyle.Bold;
            TextMesh back = Fx.Text(card.transform, new Vector3(0f, wild ? -h * 0.4f : 0f, 0.15f), text, ink, wild ? w * 0.16f : size, false);
            back.fontStyle = FontStyle.Bold;
            // A second copy is placed behind the card and turned 180°, so the label reads
            // correctly from both sides.
            back.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            return card;
        }

        private static int Encode(int colour, int value)
        {
            // The value (0-13) fits in the low four bits. For example, BLUE SKIP is 3*16+10 = 58,
            // and an uncoloured wild is 4*16+13 = 77.
            return colour * 16 + value;
        }

        private static void Decode(int state, out int colour, out int value)
        {
            // Reverses Encode: 58/16 = 3 (BLUE) and 58%16 = 10 (SKIP).
            colour = state / 16;
            value = state % 16;
        }

        private static bool Playable(int state, GauntletNet net)
        {
            // With no net there is no top card to match, so nothing counts as playable.
            if (!net)
            {
                return false;
            }
            Decode(state, out int c, out int v);
            // Wilds always match; otherwise colour or value must equal the top card. For example,
            // with top RED 7, YELLOW 7 and RED SKIP are playable but GREEN 2 is not.
            return v == Wild || c == net.i[I_TopColor] || v == net.i[I_TopValue];
        }

        public override void BuildSet(Transform root, System.Random rng)
        {
            // Clears the cached display code so the first UpdateSet after a rebuild redraws the
            // top card under the new topHolder.
            shownTop = -1;

            // felt table with a wooden rim and a gold inner ring
            Mesh felt = Fx.Disc(root, Vector3.up * 0.05f, R - 0.4f,
                Fx.Tex("R24_Felt", Fx.Pixels(new Color(0.07f, 0.36f, 0.18f), new Color(0.1f, 0.44f, 0.22f), 32, 24, 0.6f), Color.white, 0.05f), 72).GetComponent<MeshFilter>().sharedMesh;
            // Multiplies every UV by 30 so the small felt texture repeats across the disc instead
            // of being stretched once over it.
            Vector2[] uvs = felt.uv;
            for (int i = 0; i < uvs.Length; i++)
            {
                uvs[i] *= 30f;
            }
            felt.uv = uvs;
            Fx.FlatRing(root, Vector3.up * 0.07f, R - 0.4f, 4f, Fx.Mat(new Color(0.35f, 0.18f, 0.08f), 0.5f), 72);
            Fx.FlatRing(root, Vector3.up * 0.08f, R - 4.6f, 0.5f, Fx.Mat(Gold, 0.6f, 0.6f), 72);

            // four quadrant floor panels, which light up when warning/erupting
            for (int q = 0; q < 4; q++)
            {
                // Each quadrant panel is a fan: a centre point plus 19 rim points at 5° steps from
                // q*90° to q*90+90°, matching the bands Quadrant() returns.
                var pts = new List<Vector3> { Vector3.up * 0.1f };
                for (int i = 0; i <= 18; i++)
                {
                    float a = (q * 90f + i * 5f) * Mathf.Deg2Rad;
                    pts.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (R - 5f) + Vector3.up * 0.1f);
                }
                // Starts faint (alpha 0.12). UpdateSet replaces the material every frame according
                // to the hazard state.
                GameObject pad = new MeshBuilder().Fan(pts, Vector3.up, Fx.Glow(new Color(Colors[q].r, Colors[q].g, Colors[q].b, 0.12f))).Spawn("Quadrant" + q, root);
                Fx.NoShadows(pad);
                // Kept so UpdateSet can restyle this panel; the array index equals the colour
                // code.
                quadrants[q] = pad.GetComponent<MeshRenderer>();
                float mid = q * 90f + 45f;
                Fx.Text(root, Polar(mid, 84f, 0.15f), ColorNames[q], Colors[q], 7f, false).transform.rotation = Quaternion.Euler(90f, 90f - mid, 0f);
            }

            // the colour cross between the quadrants
            Material white = Fx.Mat(new Color(0.95f, 0.95f, 0.9f), 0.3f, 0.3f);
            // Two thin white bars along the x and z axes mark the borders between the four
            // quadrants.
            Fx.Box(root, Vector3.up * 0.12f, new Vector3((R - 5f) * 2f, 0.05f, 0.7f), white);
            Fx.Box(root, Vector3.up * 0.12f, new Vector3(0.7f, 0.05f, (R - 5f) * 2f), white);

            // draw pile and discard pile - stacks of cards
            Material back = Fx.Mat(new Color(0.12f, 0.05f, 0.06f), 0.4f);
            Material backB = Fx.Mat(new Color(0.8f, 0.1f, 0.1f), 0.4f);
            Transform draw = new GameObject("DrawPile").transform;
            draw.SetParent(root, false);
            draw.localPosition = DrawPos;
            // Six boxes stacked 0.4 apart, alternating two back colours, with small seeded offsets
            // and twists so the pile looks loose but is the same for a given seed.
            for (int i = 0; i < 6; i++)
            {
                Fx.Box(draw, new Vector3(Rf(rng, -0.2f, 0.2f), 0.2f + i * 0.4f, Rf(rng, -0.2f, 0.2f)), new Vector3(6f, 0.35f, 9f), i % 2 == 0 ? back : backB, Quaternion.Euler(0f, Rf(rng, -6f, 6f), 0f), false);
            }
            Fx.Text(draw, new Vector3(0f, 2.6f, 0f), "ONE!", Gold, 2f, false).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            Transform discard = new GameObject("DiscardPile").transform;
            discard.SetParent(root, false);
            discard.localPosition = DiscardPos;
            for (int i = 0; i < 5; i++)
            {
                // The discard pile gets random colours and wider twists than the draw pile.
                Fx.Box(discard, new Vector3(Rf(rng, -0.6f, 0.6f), 0.2f + i * 0.4f, Rf(rng, -0.6f, 0.6f)), new Vector3(6f, 0.35f, 9f), Fx.Mat(Colors[rng.Next(4)], 0.4f), Quaternion.Euler(0f, Rf(rng, -30f, 30f), 0f), false);
            }

            // a big display card floats above the stage so everyone can see the play
            topHolder = new GameObject("TopCard").transform;
            topHolder.SetParent(root, false);
            // The floating display card hangs 18 units up. UpdateSet fills it and makes it bob
            // around this height.
            topHolder.localPosition = new Vector3(0f, 18f, 0f);
            Fx.Light(root, new Vector3(0f, 12f, 0f), Color.white, 30f, 2f);

            // a ring of big cards standing at the back of the set
            for (int i = 0; i < 16; i++)
            {
                // Sixteen cards, one every 22.5° at radius 111, ring the back of the set.
                Vector3 at = Polar(i * 22.5f + 11f, 111f);
                // About one in five is drawn with WildColor, and the value is any of 0-13, Wild
                // included.
                GameObject c = Card(root, at + Vector3.up * 8f, 9f, rng.Next(5) == 0 ? WildColor : rng.Next(4), rng.Next(14));
                Vector3 face = at - Center;
                face.y = 0f;
                // LookRotation points each card's forward axis away from the centre, then adds a
                // random backward lean and sideways roll.
                c.transform.rotation = Quaternion.LookRotation(face) * Quaternion.Euler(Rf(rng, 4f, 12f), 0f, Rf(rng, -12f, 12f));
            }

            // a ring of coloured lights above the rim
            for (int i = 0; i < 8; i++)
            {
                // Eight lights at 45° steps; i%4 makes the colours repeat twice around the rim.
                Fx.Light(root, Polar(i * 45f + 22.5f, 100f, 6f), Colors[i % 4], 40f, 3f);
            }
        }

        public override void UpdateSet(Transform root, float t)
        {
            GauntletNet net = GauntletNet.Instance;
            // Only draws while this realm is the active one on the net.
            if (!net || net.realm != Index)
            {
                return;
            }

            // rebuild the floating display card when the top card changes
            int code = Encode(net.i[I_TopColor], net.i[I_TopValue]);
            // Rebuilds only when the encoded top card differs from what is shown. Every new play
            // or wild colour choice changes the code.
            if (topHolder && code != shownTop)
            {
                shownTop = code;
                // Destroys the old card and light back to front by index.
                for (int i = topHolder.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.Destroy(topHolder.GetChild(i).gameObject);
                }
                int value = net.i[I_TopValue];
                // A played wild is drawn with WildColor so it shows its four tiles. The hoop
                // below, in the chosen colour, tells players which colour the wild set.
                GameObject card = Card(topHolder, Vector3.zero, 7f, value == Wild ? WildColor : net.i[I_TopColor], value);
                if (value == Wild)
                {
                    Fx.Hoop(card.transform, Vector3.zero, 6.5f, 0.35f, Fx.Mat(Colors[Mathf.Clamp(net.i[I_TopColor], 0, 3)], 0.4f, 2f), null, 40);
                }
                // A fresh light in the top colour is added under topHolder and goes with the other
                // children on the next rebuild.
                Fx.Light(topHolder, Vector3.zero, Colors[Mathf.Clamp(net.i[I_TopColor], 0, 3)], 30f, 3f);
                Vfx.Burst(topHolder.position, Colors[Mathf.Clamp(net.i[I_TopColor], 0, 3)], Color.white, 40, new Vector2(4f, 12f), new Vector2(0.4f, 1f), new Vector2(0.5f, 1f));
            }
            if (topHolder)
            {
                // Spins 25°/s with a slow sway, and bobs ±0.6 around height 18 on the next line.
                topHolder.localRotation = Quaternion.Euler(0f, t * 25f, Mathf.Sin(t * 0.8f) * 4f);
                topHolder.localPosition = new Vector3(0f, 18f + Mathf.Sin(t * 1.3f) * 0.6f, 0f);
            }

            // quadrant floors: brightest when erupting, flashing in warning, faintly lit for the top colour
            int hazState = net.i[I_HazState];
            int hazColor = net.i[I_HazColor];
            int topColor = net.i[I_TopColor];
            for (int q = 0; q < 4; q++)
            {
                if (!quadrants[q])
                {
                    continue;
                }
                // Sets the glow priority: an erupting quadrant is brightest, a warning quadrant
                // flashes, the top colour is faintly lit, and the rest stay dim.
                float strength = 0.1f;
                if (hazState == HazErupt && q == hazColor)
                {
                    strength = 0.55f;
                }
                else if (hazState == HazWarn && q == hazColor)
                {
                    // sin(14t) changes sign about 4.5 times a second, so the warned quadrant
                    // blinks between 0.5 and 0.2 roughly twice per second.
                    strength = Mathf.Sin(t * 14f) > 0f ? 0.5f : 0.2f;
                }
                else if (q == topColor)
                {
                    strength = 0.2f;
                }
                // The glow material is rebuilt from the chosen alpha every frame, so a change of
                // state shows on the next frame.
                quadrants[q].sharedMaterial = Fx.Glow(new Color(Colors[q].r, Colors[q].g, Colors[q].b, strength));
            }
        }

        public override void BuildSkyDecor(Transform decor, float R)
        {
            Transform orbit = new GameObject("CardOrbit").transform;
            orbit.SetParent(decor, false);
            orbit.gameObject.AddComponent<Spin>().speed = 4f;
            // A fixed seed of 24 makes the sky decor identical every time it is built.
            System.Random rng = new System.Random(24);

            // big coloured cards tumbling in a slow orbit out in the sky
            for (int i = 0; i < 12; i++)
            {
                float a = i * 30f;
                // Each card sits at a 30° yaw step, tilted upward by 8-30°.
                Vector3 dir = Quaternion.Euler(-Rf(rng, 8f, 30f), a, 0f) * Vector3.forward;
                Transform ca = new GameObject("SkyCard").transform;
                ca.SetParent(orbit, false);
                // Sky cards sit at 60% of the decor radius and are 5% of it wide. Each colour
                // appears three times across the twelve cards.
                ca.localPosition = dir * R * 0.6f;
                ca.localRotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0f, 0f, Rf(rng, -25f, 25f));
                float w = R * 0.05f;
                int colour = i % 4;
                Fx.Panel(ca, Vector3.zero, w, w * 1.5f, Fx.Glow(new Color(0.97f, 0.97f, 0.95f, 0.9f)), null, 0.5f);
                Fx.Panel(ca, new Vector3(0f, 0f, -0.4f), w * 0.86f, w * 1.35f, Fx.Glow(new Color(Colors[colour].r, Colors[colour].g, Colors[colour].b, 0.95f)), null, 0.3f);
                // rng.Next(13) yields 0-12, so sky cards show numbers or actions but never WILD.
                Fx.Text(ca, new Vector3(0f, 0f, -0.8f), ValueLabel(rng.Next(13)), Color.white, w * 0.35f, false).fontStyle = FontStyle.Bold;
                ca.gameObject.AddComponent<Bob>().amplitude = R * 0.01f;
            }

            Material star = Fx.Glow(new Color(1f, 0.95f, 0.9f, 0.8f));
            for (int i = 0; i < 30; i++)
            {
                // Thirty small glowing stars at 72% of the radius, 25-85° above the horizon.
                Fx.Ball(decor, Quaternion.Euler(-Rf(rng, 25f, 85f), Rf(rng, 0f, 360f), 0f) * Vector3.forward * R * 0.72f, R * Rf(rng, 0.002f, 0.004f), star, 4, 6);
            }
        }

        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Glint parts of the eyes become bright emissive white; the rest of each eye turns
            // near-black.
            if (info.Eye)
            {
                return info.Glint ? Fx.Mat(Color.white, 0.9f, Color.white, 3f) : Fx.Mat(new Color(0.08f, 0.06f, 0.06f), 0.9f);
            }
            if (info.Mouth)
            {
                // The mouth keeps its own material unchanged.
                return m;
            }
            if (info.Dark)
            {
                return Fx.Mat(new Color(0.06f, 0.05f, 0.05f), 0.6f);
            }
            // Every other part is blended 30% toward a warm cream.
            return Fx.Mat(Color.Lerp(info.Color, new Color(1f, 0.97f, 0.9f), 0.3f), 0.25f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            Vector3 hc = parts.HeadCenter;

            // a visor across the eye bar
            GameObject visor = new GameObject("Visor");
            // The dark green band is built first, and the glowing lens is set in front of it
            // before the visor is attached to the head.
            Fx.Cyl(visor.transform, Vector3.zero, 3.35f, 3.35f, 0.7f, Fx.Mat(new Color(0.1f, 0.35f, 0.15f), 0.4f), 20, null, false, false);
            Fx.Egg(visor.transform, new Vector3(0f, 0.1f, 3.1f), new Vector3(3f, 0.12f, 2.3f), Fx.Glow(new Color(0.2f, 0.85f, 0.35f, 0.6f)), null, 8, 12);
            Realm.OnPart(parts.Head, visor, hc + new Vector3(0f, 1.8f, 0f), Quaternion.Euler(-10f, 0f, 0f));

            // eyes become card-back ovals
            for (int i = 0; i < 2; i++)
            {
                // Eyes start in Colors[0] (red). UpdateCocoaExtras recolours them from then on.
                GameObject eye = Fx.Egg(null, Vector3.zero, new Vector3(0.6f, 0.6f, 0.15f), Fx.Glow(new Color(Colors[0].r, Colors[0].g, Colors[0].b, 0.85f)), null, 6, 10);
                Fx.NoShadows(eye);
                Realm.OnPart(parts.Head, eye, hc + new Vector3(i == 0 ? -1.2f : 1.2f, 0.35f, 2.35f));
                // Stored so UpdateCocoaExtras can swap the eye material without searching the
                // hierarchy.
                eyeGlows[i] = eye.GetComponent<MeshRenderer>();
            }
            // A light in front of the face that UpdateCocoaExtras recolours along with the eyes.
            eyeLight = Fx.Light(extras, new Vector3(0f, 9f, 7f), Colors[0], 18f, 3f);

            // red bow tie
            GameObject tie = new GameObject("BowTie");
            Material red = Fx.Mat(new Color(0.75f, 0.05f, 0.08f), 0.5f);
            Fx.Egg(tie.transform, new Vector3(-0.9f, 0f, 0f), new Vector3(1f, 0.65f, 0.4f), red, Quaternion.Euler(0f, 0f, 10f), 8, 12);
            Fx.Egg(tie.transform, new Vector3(0.9f, 0f, 0f), new Vector3(1f, 0.65f, 0.4f), red, Quaternion.Euler(0f, 0f, -10f), 8, 12);
            Fx.Ball(tie.transform, Vector3.zero, 0.4f, Fx.Mat(CardBlack, 0.5f), 8, 12);
            // The bow tie is attached to the torso, not the head, so it follows the body.
            Realm.OnPart(parts.Torso, tie, parts.BodyCenter + new Vector3(0f, 1.6f, 5.6f), Quaternion.Euler(-20f, 0f, 0f));

            // a fan of five cards in one hand
            GameObject fan = new GameObject("CardFan");
            for (int i = 0; i < 5; i++)
            {
                // The five cards run colours 0,1,2,3,0 with values (i*3)%10 = 0,3,6,9,2.
                GameObject c = Card(fan.transform, Vector3.zero, 0.9f, i % 4, (i * 3) % 10);
                c.transform.localRotation = Quaternion.Euler(0f, 0f, (i - 2) * 14f);
                // Cards fan from -28° to +28° in 14° steps, each pushed 0.6 along its own rotated
                // up axis. They are also staggered 0.03 in z so overlapping cards stack in a fixed
                // order.
                c.transform.localPosition = Quaternion.Euler(0f, 0f, (i - 2) * 14f) * new Vector3(0f, 0.6f, 0f) + new Vector3(0f, 0f, i * 0.03f);
            }
            Realm.OnPart(parts.Head, fan, hc + new Vector3(1.7f, -1.4f, 2.4f), Quaternion.Euler(0f, -60f, -15f));
        }

        public override void UpdateCocoaExtras(Transform extras, float t)
        {
            // the eyes and eye light cycle through the four card colours
            float phase = t * 1.2f;
            int idx = Mathf.FloorToInt(phase) % 4;
            int next = (idx + 1) % 4;
            // The light holds each colour for the first 70% of a step, then smoothsteps to the
            // next over the last 30%. For example, phase 2.85 has fraction 0.85, giving
            // (0.85-0.7)/0.3 = 0.5, halfway from GREEN to BLUE.
            Color now = Color.Lerp(Colors[idx], Colors[next], Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((phase - Mathf.Floor(phase) - 0.7f) / 0.3f)));
            if (eyeLight)
            {
                eyeLight.color = now;
            }
            // The eyes snap to the current colour without the blend the light uses, and are only
            // reassigned when the material differs.
            Material m = Fx.Glow(new Color(Colors[idx].r, Colors[idx].g, Colors[idx].b, 0.85f));
            foreach (MeshRenderer eye in eyeGlows)
            {
                if (eye && eye.sharedMaterial != m)
                {
                    eye.sharedMaterial = m;
                }
            }
        }

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            int cards = net.i[I_Cards];
            // Clamped because the top colour indexes ColorNames and Colors below.
            int top = Mathf.Clamp(net.i[I_TopColor], 0, 3);

            // A positive F_Lock means a play just happened, and the line tells players to wait.
            hud.Line("Top card: " + RichName(net.i[I_TopColor], net.i[I_TopValue]) + "  ·  Cards left: <b>" + cards + "</b>  ·  " +
                (net.f[F_Lock] > 0f ? "<color=#AAAAAA>dealer's turn...</color>" : "play a matching card!") + "  ·  Hands won: " + net.i[I_Wins]);
            // The bar fills as cards run out: 7 cards gives 0, 4 gives 1-(3/6) = 0.5, and 1 gives
            // a full bar.
            hud.Bar(0, "Cards left  " + cards, 1f - Mathf.Clamp01((cards - 1f) / (StartCards - 1f)), Theme);

            // With no hazard under way, the HUD names the top colour, because the next warning
            // copies I_TopColor into I_HazColor at that moment.
            int hazardQuad = net.i[I_HazState] == HazNone ? top : Mathf.Clamp(net.i[I_HazColor], 0, 3);
            string hazLabel = net.i[I_HazState] == HazErupt
                ? ColorNames[hazardQuad] + " quadrant ERUPTING!"
                : ColorNames[hazardQuad] + " quadrant erupts in " + Mathf.CeilToInt(net.f[F_HazardIn]) + "s";
            // Fills toward the next eruption. For example, 3 s left of 12 gives 1-(3/12) = 0.75.
            hud.Bar(1, hazLabel, 1f - Mathf.Clamp01(net.f[F_HazardIn] / HazardEvery), Colors[hazardQuad]);

            // Only one box is shown, in priority order: the ONE prompt, then ONE declared, then
            // the hazard warning, then the redeal countdown.
            if (net.i[I_OneState] == OneShown)
            {
                hud.Box("<color=#FFD24D><size=30><b>PRESS THE ONE! BUTTON!</b></size></color>  " + Mathf.CeilToInt(net.f[F_OneLeft]) + "s\n<size=18>Forget, and everyone draws two (and gets hurt).</size>");
            }
            else if (net.i[I_OneState] == OneSaid)
            {
                hud.Box("<color=#FFD24D><b>ONE!</b></color> declared - the next card you play <b>WINS THE HAND</b>.");
            }
            else if (net.i[I_HazState] == HazWarn)
            {
                hud.Box("<color=#" + Hex(Colors[hazardQuad]) + "><b>The " + ColorNames[hazardQuad] + " quadrant is about to ERUPT</b></color> - get out of it!");
            }
            else if (net.f[F_Redeal] > 0f)
            {
                hud.Box("No playable card... the dealer redeals in " + Mathf.CeilToInt(net.f[F_Redeal]) + "s");
            }
        }

        /// <summary>
        /// Turns event codes into effects. pos is where ServerUpdate or OnInteract fired the event,
        /// a is a duration only for EvPull, and b's meaning depends on the code.
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                case EvPlay:
                {
                    // For EvPlay, b is Encode(colour, value) of the card just played, with a wild
                    // already carrying its chosen colour.
                    Decode(b, out int col, out int val);
                    // Wild plays burst white, matching the white ring and light BuildProp gives
                    // wilds.
                    Vfx.Burst(pos + Vector3.up * 3f, val == Wild ? Color.white : Colors[Mathf.Clamp(col, 0, 3)], Color.white, 40, new Vector2(4f, 12f), new Vector2(0.4f, 1f), new Vector2(0.5f, 1f));
                    // The sound plays at the boss object when one is active, otherwise with no
                    // source object.
                    Util.PlaySound("Play_UI_item_pickup", CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
                    break;
                }
                case EvSkip:
                    // For these action events b is the card's colour index, clamped before
                    // indexing Colors.
                    GauntletHud.Say("SKIP! Cocoa loses his turn", Colors[Mathf.Clamp(b, 0, 3)], 2f);
                    Fx.Boom(pos + Vector3.up * 5f, 6f, Colors[Mathf.Clamp(b, 0, 3)]);
                    break;
                case EvReverse:
                    GauntletHud.Say("REVERSE!", Colors[Mathf.Clamp(b, 0, 3)], 2f);
                    CosmicFx.Shockwave(pos + Vector3.up * 3f, Colors[Mathf.Clamp(b, 0, 3)], 18f, 0.6f);
                    break;
                case EvDrawTwo:
                    GauntletHud.Say("Cocoa draws two!", Colors[Mathf.Clamp(b, 0, 3)], 2f);
                    Fx.Boom(pos + Vector3.up * 5f, 8f, Colors[Mathf.Clamp(b, 0, 3)]);
                    break;
                case EvWild:
                    GauntletHud.Say("WILD!  The colour is now " + ColorNames[Mathf.Clamp(b, 0, 3)], Colors[Mathf.Clamp(b, 0, 3)], 2.5f);
                    for (int i = 0; i < 4; i++)
                    {
                        Vfx.Burst(pos + Vector3.up * 6f, Colors[i], Color.white, 30, new Vector2(6f, 18f), new Vector2(0.5f, 1.2f), new Vector2(0.6f, 1.2f));
                    }
                    break;
                case EvOneUp:
                    GauntletHud.Say("ONE CARD LEFT - PRESS ONE!", Gold, 2.5f);
                    Vfx.LightPillar(pos, 2f, 2f);
                    break;
                case EvOneSaid:
                    GauntletHud.Say("ONE!", Gold, 2f);
                    Fx.Boom(pos + Vector3.up * 2f, 5f, Gold);
                    break;
                case EvWin:
                    GauntletHud.Say("ONE! - WIN", Gold, 3.5f);
                    CosmicFx.Shockwave(pos + Vector3.up * 3f, Gold, 70f, 1.3f);
                    for (int i = 0; i < 4; i++)
                    {
                        Vfx.Burst(pos + Vector3.up * (4f + i * 2f), Colors[i], Gold, 90, new Vector2(10f, 30f), new Vector2(0.6f, 1.6f), new Vector2(0.8f, 1.8f));
                    }
                    Vfx.Flash(pos + Vector3.up * 6f, Gold, 90f, 10f, 1f);
                    break;
                case EvForgot:
                    GauntletHud.Say("Forgot to say ONE!  +2 cards", new Color(1f, 0.35f, 0.35f), 3f);
                    // Bursts on every current player body, since a forgotten ONE hits every
                    // player.
                    foreach (CharacterBody me in CharacterBody.readOnlyInstancesList)
                    {
                        if (me && CocoaCosmos.IsPlayer(me))
                        {
                            Vfx.Burst(me.corePosition, Colors[0], Color.white, 30, new Vector2(3f, 8f), new Vector2(0.4f, 0.9f), new Vector2(0.5f, 1f));
                        }
                    }
                    break;
                case EvRedeal:
                    GauntletHud.Say("Redeal!", Color.white, 1.5f);
                    break;
                case EvHazWarn:
                    GauntletHud.Say("The " + ColorNames[Mathf.Clamp(b, 0, 3)] + " quadrant is about to erupt!", Colors[Mathf.Clamp(b, 0, 3)], 2f);
                    break;
                case EvErupt:
                {
                    int q = Mathf.Clamp(b, 0, 3);
                    Color c = Colors[q];
                    // zones across the quadrant's rows: one in the nearest row, two in each farther row
                    float[] rows = { 24f, 52f, 80f, 102f };
                    for (int r = 0; r < rows.Length; r++)
                    {
                        int n = r == 0 ? 1 : 2;
                        for (int i = 0; i < n; i++)
                        {
                            Vector3 at = Polar(q * 90f + (r == 0 ? 45f : 22.5f + i * 45f), rows[r]);
                            RealmZones.Add(at, r == 0 ? 16f : 20f, 2f, c);
                            Vfx.Burst(at + Vector3.up * 2f, c, Color.white, 40, new Vector2(8f, 22f), new Vector2(0.8f, 2f), new Vector2(0.5f, 1.2f));
                        }
                    }
                    break;
                }
                case EvPull:
                {
                    // The player netId travels as an int in b and is cast back to uint here. a is
                    // the pull duration in seconds.
                    uint pid = (uint)b;
                    pullTo[pid] = pos;
                    // A later pull for the same player overwrites both the target and the expiry.
                    pullUntil[pid] = Time.time + a;
                    break;
                }
            }
        }

        /// <summary>
        /// Keyed by netId, so each body looks up only its own pull. Both dictionaries are cleared
        /// in ServerStart and ServerEnd.
        /// </summary>
        private static readonly Dictionary<uint, Vector3> pullTo = new Dictionary<uint, Vector3>();
        private static readonly Dictionary<uint, float> pullUntil = new Dictionary<uint, float>();

        public override void LocalPlayerFixed(CharacterBody body, GauntletNet net, float dt)
        {
            uint nid = body.netId.Value;
            // Without a pull entry this body is left alone.
            if (!pullUntil.TryGetValue(nid, out float until))
            {
                return;
            }
            // When the pull expires, or the body has no motor, both entries are dropped together
            // so the two dictionaries stay in step.
            if (Time.time >= until || !body.characterMotor)
            {
                pullUntil.Remove(nid);
                pullTo.Remove(nid);
                return;
            }
            Vector3 d = pullTo[nid] - body.footPosition;
            d.y = 0f;
            // Pulling stops inside 8 units of the target, which keeps players from being stacked
            // on one point.
            if (d.magnitude < 8f)
            {
                return;
            }
            // Moves the body horizontally toward the target at 9 units per second. A 1.4 s pull
            // drags a player at most about 12.6 units.
            body.characterMotor.rootMotion += d.normalized * 9f * dt;
        }

        public override string PropContext(int slot, int state)
        {
            // The ONE button ignores state and always shows the same prompt.
            if (slot == SlotOne)
            {
                return "Shout ONE!";
            }
            Decode(state, out int c, out int v);
            return "Play " + CardName(c, v);
        }

        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            if (!net)
            {
                return false;
            }
            if (slot == SlotOne)
            {
                // The button can only be pressed while the prompt is up.
                return net.i[I_OneState] == OneShown;
            }
            // Card props need both an expired lock and a match with the top card. UpdateProp uses
            // the same test for its ring.
            return net.f[F_Lock] <= 0f && Playable(state, net);
        }

        public override float PropRadius(int slot)
        {
            // The button's interaction radius is slightly smaller than a card's.
            return slot == SlotOne ? 4f : 4.6f;
        }

        public override void BuildProp(Transform visual, int slot, int state)
        {
            if (slot == SlotOne)
            {
                Fx.Cyl(visual, Vector3.zero, 2.4f, 2.2f, 0.8f, Fx.Mat(CardBlack, 0.5f), 20, null, false, true);
                GameObject button = Fx.Cyl(visual, new Vector3(0f, 0.8f, 0f), 1.8f, 1.7f, 0.7f, Fx.Mat(new Color(1f, 0.15f, 0.12f), 0.6f, 1.5f), 20, null, false, true);
                // Named so UpdateProp can find it at Visual/Button and pulse its height.
                button.name = "Button";
                Fx.Text(visual, new Vector3(0f, 4f, 0f), "ONE!", Gold, 2f, true).fontStyle = FontStyle.Bold;
                Fx.Light(visual, new Vector3(0f, 2f, 0f), Gold, 14f, 4f);
                return;
            }

            Decode(state, out int colour, out int value);
            Color c = value == Wild ? Color.white : Colors[Mathf.Clamp(colour, 0, 3)];
            // Wilds are drawn with WildColor so the prop shows the four-tile face, whatever colour
            // the state holds.
            GameObject card = Card(visual, new Vector3(0f, 4.3f, 0f), 4.4f, value == Wild ? WildColor : colour, value);
            // Card and Ring are found by name in UpdateProp to raise the card and toggle the ring.
            card.name = "Card";
            // playable cards show a ring and bob
            GameObject ring = Fx.FlatRing(visual, new Vector3(0f, 0.12f, 0f), 4.2f, 0.6f, Fx.Glow(new Color(1f, 1f, 1f, 0.75f)), 40);
            ring.name = "Ring";
            Fx.Light(visual, new Vector3(0f, 4f, -2f), value == Wild ? Color.white : Colors[Mathf.Clamp(colour, 0, 3)], 14f, 2.5f);
            Fx.Text(visual, new Vector3(0f, 9.4f, 0f), CardName(colour, value), c, 0.8f, true);
        }

        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            if (!net)
            {
                return;
            }
            if (slot == SlotOne)
            {
                // Pulses the button's height between 0.7 and 1.0. With |sin(6t)|, one pulse takes
                // about 0.52 s.
                Transform btn = prop.Find("Visual/Button");
                if (btn)
                {
                    btn.localScale = new Vector3(1f, 0.7f + 0.3f * Mathf.Abs(Mathf.Sin(Time.time * 6f)), 1f);
                }
                return;
            }

            // The same rule as PropAvailable, so the ring and bob appear exactly when the prop can
            // be used.
            bool playable = net.f[F_Lock] <= 0f && Playable(state, net);
            Transform ring = prop.Find("Visual/Ring");
            if (ring)
            {
                ring.gameObject.SetActive(playable);
            }
            Transform card = prop.Find("Visual/Card");
            if (card)
            {
                // Playable cards rise 0.8 and bob ±0.4. Adding the slot to the phase keeps the
                // four cards out of step.
                card.localPosition = new Vector3(0f, 4.3f + (playable ? 0.8f + Mathf.Sin(Time.time * 3f + slot) * 0.4f : 0f), 0f);
            }
        }

        private int RandomCard(RealmContext ctx)
        {
            // A colour is drawn on every call, even when the roll makes a wild, so each call uses
            // the same number of rolls before the value is picked.
            int roll = ctx.Rng.Next(100);
            int colour = ctx.Rng.Next(4);
            // Odds per 100: rolls 0-7 wild (8%), 8-14 SKIP (7%), 15-21 REVERSE (7%), 22-29 +2
            // (8%), and 30-99 a number card (70%, each digit 0-9 equally likely).
            if (roll < 8)
            {
                return Encode(WildColor, Wild);
            }
            if (roll < 15)
            {
                return Encode(colour, Skip);
            }
            if (roll < 22)
            {
                return Encode(colour, Reverse);
            }
            if (roll < 30)
            {
                return Encode(colour, DrawTwo);
            }
            return Encode(colour, ctx.Rng.Next(10));
        }

        private void Deal(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            int[] hand = new int[4];
            bool playable = false;
            for (int i = 0; i < 4; i++)
            {
                hand[i] = RandomCard(ctx);
                // Records whether any of the four new cards matches the current top card.
                playable |= Playable(hand[i], net);
            }
            if (!playable)
            {
                // nobody deals a hand you cannot play from
                int slot = ctx.Rng.Next(4);
                // Replaces one random slot with a number in the top colour, which always matches.
                // This keeps every fresh deal playable.
                hand[slot] = Encode(net.i[I_TopColor], ctx.Rng.Next(10));
            }
            for (int i = 0; i < 4; i++)
            {
                Vector3 at = CardPos(i);
                // Every slot 0-3 is re-spawned with its new card, at the positions CardPos gives.
                ctx.SpawnProp(i, at, hand[i], 90f - (45f + i * 90f));
            }
            // The new hand is playable, so the redeal clock is cleared.
            noPlaySince = -1f;
        }

        public override void ServerStart(RealmContext ctx)
        {
            // Pulls left over from an earlier run are dropped.
            pullTo.Clear();
            pullUntil.Clear();
            lockUntil = 0f;
            oneDeadline = 0f;
            noPlaySince = -1f;
            skipNext = false;
            testedForgot = false;
            testedHazard = false;
            // The first eruption comes 16 s in (12 + 4), so its warning starts at 13 s.
            nextHazard = ctx.Time + HazardEvery + 4f;

            GauntletNet net = ctx.Net;
            if (!net)
            {
                return;
            }
            // The opening top card is always a number card 0-9 in a random colour.
            net.i[I_TopColor] = ctx.Rng.Next(4);
            net.i[I_TopValue] = ctx.Rng.Next(10);
            net.i[I_Cards] = (int)StartCards;
            net.i[I_OneState] = OneNone;
            net.i[I_HazState] = HazNone;
            // Deal must come after the top card is set, because its playability guarantee checks
            // against it.
            Deal(ctx);
            net.Dirty();
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net)
            {
                return;
            }
            float now = ctx.Time;
            bool dirty = false;

            // Only server-side timers are exact. net.f is rewritten when it drifts by more than
            // 0.25 s, or once when the lock reaches zero, which limits network updates while
            // keeping the HUD close.
            float remaining = Mathf.Max(0f, lockUntil - now);
            if (Mathf.Abs(remaining - net.f[F_Lock]) > 0.25f || (remaining <= 0f && net.f[F_Lock] > 0f))
            {
                net.f[F_Lock] = remaining;
                dirty = true;
            }

            if (net.i[I_OneState] == OneShown)
            {
                // The remaining button time is synced the same way as the lock.
                float left = Mathf.Max(0f, oneDeadline - now);
                if (Mathf.Abs(left - net.f[F_OneLeft]) > 0.25f)
                {
                    net.f[F_OneLeft] = left;
                    dirty = true;
                }
                // When time runs out, Forgot removes the button and adds two cards.
                if (left <= 0f)
                {
                    Forgot(ctx);
                }
            }

            // dealer redeal when nothing can be played
            bool anyPlayable = false;
            for (int i = 0; i < 4; i++)
            {
                RealmProp p = ctx.Prop(i);
                if (p && Playable(p.state, net))
                {
                    anyPlayable = true;
                    break;
                }
            }
            if (anyPlayable)
            {
                noPlaySince = -1f;
            }
            else if (noPlaySince < 0f)
            {
                noPlaySince = now;
            }
            // While counting, the value never drops below 0.01, so the HUD's redeal box stays up
            // until Deal clears it. For example, 3 s into a drought shows 5 s.
            float redeal = noPlaySince < 0f ? 0f : Mathf.Max(0.01f, RedealAfter - (now - noPlaySince));
            if (Mathf.Abs(redeal - net.f[F_Redeal]) > 0.25f || (redeal <= 0f && net.f[F_Redeal] > 0f))
            {
                net.f[F_Redeal] = redeal;
                dirty = true;
            }
            // After 8 s with nothing playable, a fresh hand is dealt; Deal resets noPlaySince.
            if (noPlaySince >= 0f && now - noPlaySince >= RedealAfter)
            {
                Deal(ctx);
                net.f[F_Redeal] = 0f;
                ctx.Event(EvRedeal, Center, 0f, 0);
                dirty = true;
            }

            // the eruption quadrant cycle
            if (net.i[I_HazState] == HazNone && now >= nextHazard - HazardWarn)
            {
                net.i[I_HazState] = HazWarn;
                net.i[I_HazColor] = net.i[I_TopColor];
                ctx.Event(EvHazWarn, Center, 0f, net.i[I_HazColor]);
                dirty = true;
            }
            if (net.i[I_HazState] == HazWarn && now >= nextHazard)
            {
                net.i[I_HazState] = HazErupt;
                // Setting nextTick to now makes the first damage tick land on this same update.
                nextTick = now;
                ctx.Event(EvErupt, Center, 0f, net.i[I_HazColor]);
                dirty = true;
            }
            if (net.i[I_HazState] == HazErupt)
            {
                if (now >= nextTick)
                {
                    // Players are hit every 0.5 s. Within the 2 s window that gives four or five
                    // hits, depending on how the frames fall against the end time.
                    nextTick = now + 0.5f;
                    foreach (CharacterBody me in ctx.Players())
                    {
                        Vector3 d = me.footPosition - Center;
                        d.y = 0f;
                        // Players within 9 units of the centre are spared, as are players in other
                        // quadrants.
                        if (d.magnitude > 9f && Quadrant(me.footPosition) == net.i[I_HazColor])
                        {
                            ctx.HitPlayer(me, 5f, Vector3.up * 1200f);
                        }
                    }
                }
                if (now >= nextHazard + EruptTime)
                {
                    net.i[I_HazState] = HazNone;
                    // Steps from the scheduled time, not the current time, so eruptions keep a
                    // steady 12 s cadence.
                    nextHazard += HazardEvery;
                    dirty = true;
                }
            }
            // This feeds the HUD countdown and bar, using the same 0.25 s sync rule as the other
            // timers.
            float hazRemaining = Mathf.Max(0f, nextHazard - now);
            if (Mathf.Abs(hazRemaining - net.f[F_HazardIn]) > 0.25f)
            {
                net.f[F_HazardIn] = hazRemaining;
                dirty = true;
            }

            if (dirty)
            {
                net.Dirty();
            }
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            if (!net || !prop)
            {
                return;
            }
            // The fallback name is used in chat when no body is given.
            string who_ = who ? who.GetUserName() : "Someone";

            if (prop.slot == SlotOne)
            {
                // A press is ignored unless the prompt is showing, so repeated interactions cannot
                // change the state twice.
                if (net.i[I_OneState] != OneShown)
                {
                    return;
                }
                net.i[I_OneState] = OneSaid;
                // The button is removed once pressed. The count stays at one until the next play,
                // which then wins.
                ctx.RemoveProp(SlotOne);
                ctx.Event(EvOneSaid, prop.transform.position);
                ctx.Say("<color=#FFD24D><size=115%>ONE!</size></color> <style=cIsUtility>" + who_ + " calls it. The next card wins the hand!</style>");
                net.Dirty();
                return;
            }

            // Repeats the PropAvailable checks on the server and rejects any slot other than 0-3.
            if (prop.slot < 0 || prop.slot > 3 || ctx.Time < lockUntil || !Playable(prop.state, net))
            {
                return;
            }

            Decode(prop.state, out int colour, out int value);
            if (value == Wild)
            {
                // A wild takes the colour of the quadrant with the fewest players. Because the
                // next warning copies the top colour, this steers the eruption toward empty floor.
                colour = EmptiestQuadrant(ctx);
            }

            net.i[I_TopColor] = colour;
            net.i[I_TopValue] = value;
            // The played slot is refilled with a fresh random card in place; the other three stay.
            ctx.SetPropState(prop.slot, RandomCard(ctx));
            lockUntil = ctx.Time + PlayLock;
            // F_Lock is written at once so clients show the lock without waiting for
            // ServerUpdate's sync.
            net.f[F_Lock] = PlayLock;
            net.i[I_Cards]--;

            Vector3 foot = ctx.BossFoot;
            // Fired at the discard pile with the card after any wild colour choice.
            ctx.Event(EvPlay, Center + DiscardPos, 0f, Encode(colour, value));

            switch (value)
            {
                case Skip:
                    // The boss loses its next attack: PickAttack returns -1 once and clears the
                    // flag.
                    skipNext = true;
                    ctx.Event(EvSkip, foot, 0f, colour);
                    ctx.Say("<color=#" + Hex(Colors[colour]) + ">" + who_ + " plays SKIP.</color> <style=cIsUtility>Card Shark Cocoa loses his turn.</style>");
                    ctx.Stun(3f, CocoaAnimator.Pose.Sit);
                    break;
                case Reverse:
                    ctx.Event(EvReverse, foot, 0f, colour);
                    ctx.Stun(1.5f, CocoaAnimator.Pose.Dazed);
                    break;
                case DrawTwo:
                    ctx.Event(EvDrawTwo, foot, 0f, colour);
                    ctx.Damage(0.07f, "<color=#" + Hex(Colors[colour]) + ">" + who_ + " plays +2.</color> <style=cIsDamage>Cocoa draws two!</style>");
                    break;
                case Wild:
                    ctx.Event(EvWild, foot, 0f, colour);
                    ctx.Damage(0.04f, "<color=#FFFFFF>" + who_ + " plays a WILD</color> - the colour is now <color=#" + Hex(Colors[colour]) + ">" + ColorNames[colour] + "</color>.");
                    break;
                // Number cards deal the smallest Damage amount and post no chat line.
                default:
                    ctx.Damage(0.025f, null);
                    break;
            }

            // Checked first: playing a card while the button is up counts as forgetting. For
            // example, 1 card goes to 0, then Forgot makes it max(0, 0) + 2 = 2.
            if (net.i[I_OneState] == OneShown)
            {
                // playing instead of pressing the button counts as forgetting
                Forgot(ctx);
            }
            else if (net.i[I_Cards] <= 0 && net.i[I_OneState] == OneSaid)
            {
                // ONE declared and they played it - hand won
                net.i[I_Cards] = (int)StartCards;
                net.i[I_OneState] = OneNone;
                net.i[I_Wins]++;
                ctx.Event(EvWin, foot);
                ctx.Say("<color=#FFD24D><size=125%>ONE! - WIN!</size></color> <style=cIsDamage>" + who_ + " plays the last card. Card Shark Cocoa is cleaned out!</style>");
                ctx.Damage(0.16f, null);
                ctx.Stun(5f, CocoaAnimator.Pose.Dazed);
                ctx.Expose(7f, 3.5f);
            }
            else if (net.i[I_Cards] <= 1 && net.i[I_OneState] == OneNone)
            {
                // Snaps the count to exactly 1 so the HUD and the later win test start from one.
                net.i[I_Cards] = 1;
                // The button appears 7 units from the player toward the centre, or 16 units behind
                // the centre if no player is given. OnPlatform with 8 keeps it on the stage.
                Vector3 to = who ? who.footPosition + Flat(Center - who.footPosition).normalized * 7f : Center + Vector3.back * 16f;
                to = RealmContext.OnPlatform(to, 8f);
                ctx.SpawnProp(SlotOne, to, 0);
                net.i[I_OneState] = OneShown;
                oneDeadline = ctx.Time + OneTime;
                net.f[F_OneLeft] = OneTime;
                ctx.Event(EvOneUp, to);
                ctx.Say("<color=#FFD24D>One card left!</color> <style=cIsUtility>Press the ONE! button before the next play - quick!</style>");
            }
            net.Dirty();
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A near-zero vector (length under 0.1) falls back to Vector3.back, so callers can
            // normalise the result safely.
            return v.sqrMagnitude > 0.01f ? v : Vector3.back;
        }

        /// <summary>The quadrant with the fewest players in it - wild cards steer the colour towards it.</summary>
        private int EmptiestQuadrant(RealmContext ctx)
        {
            int[] counts = new int[4];
            foreach (CharacterBody me in ctx.Players())
            {
                // Counts players per quadrant by foot position.
                counts[Quadrant(me.footPosition)]++;
            }
            int best = -1;
            // Scans from a random starting quadrant with a strict less-than, so ties go to
            // whichever comes first in the rotated order. For example, counts {0,2,0,1} with
            // offset 2 pick quadrant 2, and no players at all picks the offset itself.
            int offset = ctx.Rng.Next(4);
            for (int j = 0; j < 4; j++)
            {
                int q = (offset + j) % 4;
                if (best < 0 || counts[q] < counts[best])
                {
                    best = q;
                }
            }
            return best;
        }

        private void Forgot(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            ctx.RemoveProp(SlotOne);
            // Clears the state so the next drop to one card raises the button again.
            net.i[I_OneState] = OneNone;
            // Max(0, ...) means a count already at 0 becomes 2, never less.
            net.i[I_Cards] = Mathf.Max(0, net.i[I_Cards]) + 2;
            ctx.Event(EvForgot, ctx.BossFoot);
            ctx.Say("<color=#FF5A5A><size=115%>Forgot to say ONE!</size></color> <style=cIsHealth>Draw two - and everybody pays for it.</style>");
            // Every player is hit, not only the one who played.
            foreach (CharacterBody me in ctx.Players())
            {
                ctx.HitPlayer(me, 10f, Vector3.up * 800f);
            }
            net.Dirty();
        }

        public override void ServerEnd(RealmContext ctx)
        {
            // Clears the pending skip and all pulls so nothing carries into the next realm.
            skipNext = false;
            pullTo.Clear();
            pullUntil.Clear();
        }

        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            GauntletNet net = ctx.Net;
            if (!net)
            {
                return;
            }

            // Clears the lock on every call so the test can play cards back to back.
            lockUntil = 0f;

            // deterministic first beats for a short verification window
            if (net.i[I_Cards] == (int)StartCards && net.i[I_Wins] == 0 && t < 5f)
            {
                net.i[I_Cards] = 3;
                net.Dirty();
            }
            if (!testedHazard)
            {
                // Once per run, the next eruption is pulled to at most 4 s away so the hazard
                // cycle is exercised.
                testedHazard = true;
                nextHazard = Mathf.Min(nextHazard, ctx.Time + 4f);
            }

            if (net.i[I_OneState] == OneShown)
            {
                // The first time the button shows, the deadline is set to now and the method
                // returns, so ServerUpdate's next pass runs Forgot.
                if (!testedForgot)
                {
                    testedForgot = true;
                    oneDeadline = ctx.Time;
                    return;
                }
                RealmProp one = ctx.Prop(SlotOne);
                if (one)
                {
                    // Later times, the button is pressed. Execution then falls through and plays a
                    // card in the same call, which wins the hand.
                    OnInteract(ctx, one, player);
                }
            }

            // play the first playable card; if there is none, sprint the redeal clock
            for (int i = 0; i < 4; i++)
            {
                RealmProp p = ctx.Prop(i);
                // Plays at most one card per call, taking the lowest playable slot.
                if (p && Playable(p.state, net))
                {
                    OnInteract(ctx, p, player);
                    return;
                }
            }
            // Back-dates the drought start so the next ServerUpdate redeals at once.
            noPlaySince = ctx.Time - RedealAfter;
        }

        // --- combat -----------------------------------------------------

        private const int SigStormOfThree = 1;

        public override int AttackCount => 4;
        public override int SignatureKind => SigStormOfThree;
        public override float AttackInterval => 3.2f;
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            // A SKIP play consumes exactly one attack turn, returning -1 instead of an attack
            // index.
            if (skipNext)
            {
                skipNext = false;
                return -1;
            }
            // Close targets (under 18) favour Shuffle 35%, ReverseVortex 25%, DrawFour 20%,
            // CardThrow 20%. Far targets get CardThrow 40%, DrawFour 35%, ReverseVortex 15%,
            // Shuffle 10%. This uses UnityEngine.Random, not the realm's seeded generator.
            float r = UnityEngine.Random.value;
            return dist < 18f
                ? r < 0.35f ? 3 : r < 0.6f ? 2 : r < 0.8f ? 1 : 0
                : r < 0.4f ? 0 : r < 0.75f ? 1 : r < 0.9f ? 2 : 3;
        }

        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                // Indices 0-2 map to fixed attacks; 3 and any other index build a Shuffle.
                case 0: return new CardThrow();      // line volley in 4 colours
                case 1: return new DrawFour();       // +4 cards rain from the sky
                case 2: return new ReverseVortex();  // pull + ring waves
                default: return new Shuffle();       // cards whip around Cocoa
            }
        }

        /// <summary>A small flat card that removes itself after a few seconds.</summary>
        private static GameObject FlyingCard(int colour)
        {
            GameObject go = new GameObject("FlyingCard");
            // The face value is colour*7%10, so colours 0-3 show 0, 7, 4 and 1.
            GameObject card = Card(go.transform, Vector3.zero, 1.6f, colour, colour * 7 % 10);
            card.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Fx.NoShadows(go);
            // Destroys the card after 6 s whether or not a Flyer finishes first.
            UnityEngine.Object.Destroy(go, 6f);
            return go;
        }

        private class Flyer : MonoBehaviour
        {
            public Vector3 from, to;
            public float duration = 0.5f;
            private float t0;

            /// <summary>
            /// from and to must be assigned right after AddComponent. Start runs later and snaps
            /// the object to from.
            /// </summary>
            private void Start()
            {
                t0 = Time.time;
                transform.position = from;
            }

            private void Update()
            {
                // Max guards a zero duration against division by zero.
                float f = (Time.time - t0) / Mathf.Max(0.01f, duration);
                transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(f));
                // Spins 1080°/s, three turns per second while flying.
                transform.Rotate(Vector3.up, 1080f * Time.deltaTime, Space.Self);
                // The object destroys itself on arrival, ahead of the 6 s timer.
                if (f >= 1f)
                {
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>Cards hurtle at the target in four colours, in a flurry of two.</summary>
        private class CardThrow : AttackScript
        {
            public override float Duration => 2.8f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 2f);
                // Flat(A - B) is the ground-plane direction from B to A.
                Vector3 to = Flat(A - B);
                if (to.sqrMagnitude < 1f)
                {
                    // When B and A are under a unit apart, the direction comes from Seed as a yaw
                    // angle.
                    to = Quaternion.Euler(0f, Seed % 360, 0f) * Vector3.forward;
                }
                to.Normalize();
                for (int volley = 0; volley < 2; volley++)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        // Two volleys of five lanes spread from -28° to +28° in 14° steps. The
                        // second volley is offset 7° to cover the gaps.
                        Vector3 dir = Quaternion.Euler(0f, (i - 2) * 14f + (volley == 0 ? 0f : 7f), 0f) * to;
                        Vector3 start = Ground(B) + dir * 5f;
                        float len = 80f;
                        Vector3 d = start - Center;
                        d.y = 0f;
                        float b = Vector3.Dot(d, dir);
                        // Solves |d + s·dir| = PlatformR - 3 for s: s = -b + sqrt(b² - (|d|² -
                        // r²)). The lane then ends at that inner edge, clamped to 10-80. If there
                        // is no intersection, it keeps 80. A start at the exact centre gives len =
                        // r.
                        float c = b * b - (d.sqrMagnitude - (PlatformR - 3f) * (PlatformR - 3f));
                        if (c > 0f)
                        {
                            len = Mathf.Clamp(-b + Mathf.Sqrt(c), 10f, 80f);
                        }
                        // Colours cycle by lane and shift one step in the second volley.
                        int colour = (i + volley) % 4;
                        Lanes.Add(new Lane
                        {
                            From = start,
                            To = start + dir * len,
                            Width = 2.2f,
                            Coef = 2.3f,
                            At = 1f + volley * 0.7f + i * 0.04f,
                            Shown = 0.25f + volley * 0.7f,
                            Color = Colors[colour],
                            Boom = false,
                            OnFire = (src, dst) =>
                            {
                                // Each firing lane sends two cards stacked 1 unit apart. The upper
                                // one is 0.08 s slower.
                                for (int j = 0; j < 2; j++)
                                {
                                    Flyer f = FlyingCard(colour).AddComponent<Flyer>();
                                    f.from = src + Vector3.up * (1.5f + j);
                                    f.to = dst + Vector3.up * (1.5f + j);
                                    f.duration = 0.4f + j * 0.08f;
                                }
                            }
                        });
                    }
                }
            }

            public override void Fixed(float t)
            {
                Stop();
                Face(A, 240f);
                // Barks and plays the sound on each volley's fire time.
                if (Passed(1f) || Passed(1.7f))
                {
                    Anim?.Bark();
                    Sound("Play_merc_sword_impact");
                }
            }
        }

        /// <summary>Four colours of +4 cards rain from the sky around the target - read and step.</summary>
        private class DrawFour : AttackScript
        {
            public override float Duration => 3.4f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.AuraFarm, 1.2f, 0.5f);
                System.Random rng = Rng(5);
                // land where the target IS, and a little to where they are going
                int flock = Mathf.Max(1, Points.Length);
                // a storm of +4s in four colours around the targets
                int count = Mathf.Clamp(flock, 4, 8);
                for (int i = 0; i < count; i++)
                {
                    int who = i % flock;
                    // With no Points, every strike centres on A.
                    Vector3 at = Points.Length == 0 ? A : Points[who];
                    Vector3 v = who < Velocities.Length ? Velocities[who] : Vector3.zero;
                    // Strikes land 0.32 s apart from 1.4 s, so the fourth lands at 2.36 s.
                    float at_ = 1.4f + i * 0.32f;
                    // Leads the target by 60% of its velocity over the fall time, plus ±2 of
                    // jitter. For example, 10 units/s at 1.4 s gives 6 units ahead.
                    Vector3 lead = at + v * (at_ - 0.4f) * 0.6f + new Vector3(Range(rng, -2f, 2f), 0f, Range(rng, -2f, 2f));
                    int colour = i % 4;
                    float yaw = Range(rng, 0f, 360f);
                    Strikes.Add(new Strike
                    {
                        At = at_,
                        Pos = OnPlatform(Ground(lead), 5f),
                        Radius = 6f,
                        Coef = 4.0f,
                        Color = Colors[colour],
                        Shown = at_ - 1f,
                        Visual = () =>
                        {
                            GameObject card = new GameObject("DrawFourCard");
                            // A value-0 card labelled "+4", laid flat with a random yaw.
                            Card(card.transform, Vector3.zero, 8f, colour, 0, "+4").transform.localRotation = Quaternion.Euler(90f, yaw, 0f);
                            Fx.NoShadows(card);
                            UnityEngine.Object.Destroy(card, 6f);
                            return card;
                        },
                        FallHeight = 34f,
                        Travel = 0.6f,
                        KeepVisual = true,
                        OnImpact = p =>
                        {
                            Vfx.Burst(p + Vector3.up, Colors[colour], Color.white, 60, new Vector2(8f, 20f), new Vector2(0.6f, 1.4f), new Vector2(0.5f, 1.1f));
                        }
                    });
                }
                // The announcement is only sent from the server.
                if (Server)
                {
                    Gauntlet.Say("<color=#FFFFFF><size=120%>DRAW FOUR!</size></color>");
                }
            }

            public override void Fixed(float t)
            {
                Stop();
                Face(A, 220f);
                if (Passed(0.3f))
                {
                    Bark(1f, 0.9f);
                }
            }
        }

        /// <summary>A REVERSE card spins over Cocoa's head, everyone is dragged in, then two ring waves roll out.</summary>
        private class ReverseVortex : AttackScript
        {
            private GameObject sign;

            public override float Duration => 3.6f;

            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Spin, 2f);
                // Seed & 3 picks a colour 0-3.
                sign = Keep(Card(null, Head() + Vector3.up * 8f, 5f, Seed & 3, Reverse));
                // Marks B, the point everyone is dragged toward and where both waves start.
                Keep(Fx.Marker(B, 8f, Colors[Seed & 3]));
                Vfx.Converge(Pos, Colors[Seed & 3], Color.white, 30f, 1.6f);
                // pull everyone now, blast on the reverse
                if (Server && GauntletNet.Instance)
                {
                    foreach (CharacterBody me in CharacterBody.readOnlyInstancesList)
                    {
                        if (me && CocoaCosmos.IsPlayer(me) && me.healthComponent && me.healthComponent.alive)
                        {
                            GauntletNet.Instance.Event(EvPull, B, 1.4f, (int)me.netId.Value);
                        }
                    }
                }
                // two ring waves follow the pull
                Waves.Add(new RingWave { At = 2.0f, Center = B, Speed = 34f, MaxRadius = 80f, Height = 2.2f, Coef = 2.6f, Color = Colors[Seed & 3] });
                // The second wave follows 0.6 s later in the next colour of the cycle.
                Waves.Add(new RingWave { At = 2.6f, Center = B, Speed = 34f, MaxRadius = 80f, Height = 2.2f, Coef = 2.6f, Color = Colors[(Seed + 1) & 3] });
            }

            public override void Frame(float t)
            {
                if (Anim)
                {
                    // The spin reverses at -540 until 1.9 s, then stops just before the first wave
                    // at 2.0 s.
                    Anim.spinSpeed = t < 1.9f ? -540f : 0f;
                }
                // the sign hovers over Cocoa's head and spins
                if (sign)
                {
                    sign.transform.position = Head() + Vector3.up * 8f;
                    // Keeps the sign above the head, turning once per second.
                    sign.transform.rotation = Quaternion.Euler(0f, -t * 360f, 0f);
                }
            }

            public override void Fixed(float t)
            {
                Stop();
                if (Passed(0.1f))
                {
                    Sound("Play_imp_overlord_teleport_start");
                }
                // The bark and blast sound match the first ring wave at 2.0 s.
                if (Passed(2f))
                {
                    Bark(1f, 0.8f, false);
                    Sound("Play_vagrant_R_explode");
                }
            }

            public override void Exit()
            {
                // Clears the spin so later poses do not inherit it.
                if (Anim)
                {
                    Anim.spinSpeed = 0f;
                }
            }
        }

        /// <summary>Cards whip around Cocoa in a ring while three ring waves roll outward.</summary>
        private class Shuffle : AttackScript
        {
            private readonly System.Collections.Generic.List<GameObject> whirl = new System.Collections.Generic.List<GameObject>();

            public override float Duration => 3.2f;

            public override void Enter()
            {
                // Holds the spin pose for the whole attack.
                Pose(CocoaAnimator.Pose.Spin, Duration);
                for (int i = 0; i < 12; i++)
                {
                    // Twelve flying cards cycling the four colours. Their 6 s self-destruct
                    // outlasts the 3.2 s attack.
                    whirl.Add(Keep(FlyingCard(i % 4)));
                }
                for (int i = 0; i < 3; i++)
                {
                    // Three waves at 0.9, 1.5 and 2.1 s in RED, YELLOW and GREEN.
                    Waves.Add(new RingWave
                    {
                        At = 0.9f + i * 0.6f,
                        Center = B,
                        Speed = 30f,
                        MaxRadius = 65f,
                        Height = 2f,
                        Coef = 2.4f,
                        Color = Colors[i % 4]
                    });
                }
            }

            public override void Frame(float t)
            {
                if (Anim)
                {
                    Anim.spinSpeed = 720f;
                }
                for (int i = 0; i < whirl.Count; i++)
                {
                    if (!whirl[i])
                    {
                        continue;
                    }
                    // The cards orbit at 400°/s, 30° apart, so the twelve fill the circle. Their
                    // radius swings 7±3, and i%4 stacks them at heights -3, -1.4, 0.2 and 1.8
                    // relative to Pos.
                    float a = t * 400f + i * 30f;
                    float d = 7f + 3f * Mathf.Sin(t * 3f + i);
                    whirl[i].transform.position = Pos + Quaternion.Euler(0f, a, 0f) * Vector3.forward * d + Vector3.up * (-3f + (i % 4) * 1.6f);
                }
            }

            public override void Fixed(float t)
            {
                Stop();
                // A hit sound plays on each wave's start time.
                if (Passed(0.9f) || Passed(1.5f) || Passed(2.1f))
                {
                    Sound("Play_merc_sword_impact");
                }
            }

            public override void Exit()
            {
                // Resets the spin that Frame keeps at 720.
                if (Anim)
                {
                    Anim.spinSpeed = 0f;
                }
            }
        }
    }
}
