/*
 * Runs a dating-sim boss realm: it builds a school courtyard with cherry trees and a sky of
 * hearts, restyles the boss in pink, and runs a timed quiz alongside four attack scripts. All quiz
 * state that players see lives in GauntletNet: the i, s and f arrays at the slot indices declared
 * below, plus net.step. ServerStart schedules the first question, ServerUpdate calls Ask once the
 * boss is free, and Ask fills the net slots and spawns three answer pedestals. The round ends in
 * Resolve, reached from OnInteract or from the countdown running out, which clears the pedestals
 * and applies affection, damage or the enraged state. UpdateHud, PropContext and UpdateProp only
 * read those net slots to draw the question, options and meters.
 */
using System;
using UnityEngine;
using RoR2;

namespace CocoaBoss
{
    /// <summary>
    /// Realm 1 - DATING SIM.
    ///
    /// COCOA asks the group a question. Each player walks to one of three answer
    /// pedestals and presses Interact; the first pick locks the answer in. A correct
    /// answer fills Cocoa's AFFECTION meter; at 100% Cocoa CONFESSES - a big blow and
    /// a long stun. A wrong answer (or nobody answering in time) breaks his heart:
    /// he sulks, and his attacks come faster.
    /// </summary>
    public class R01_Dating : Realm
    {
        /// <summary>
        /// Fixed realm metadata. Theme uses the same colour as the Pink field below.
        /// </summary>
        public override string Title { get { return "Heartbeat Academy"; } }
        public override string Inspiration { get { return "dating sims"; } }
        public override string BossName { get { return "Senpai Cocoa"; } }
        public override string Intro { get { return "When Senpai asks you something, walk to an answer and press Interact. Right answers fill his Affection - at 100% he confesses (and takes a huge hit)."; } }
        public override Color Theme { get { return new Color(1f, 0.45f, 0.72f); } }
        public override RealmPalette Palette
        {
            get
            {
                return RealmPalette.Make(
                    new Color(1f, 0.66f, 0.84f),
                    new Color(1f, 0.93f, 0.96f),
                    new Color(0.93f, 0.72f, 0.88f),
                    new Color(1.05f, 0.92f, 1f), 0.95f,
                    new Color(1f, 0.9f, 0.95f),
                    null,
                    null);
            }
        }

        /// <summary>
        /// Shared palette used by the set, the boss restyle, the pedestals and the attack visuals.
        /// </summary>
        private static readonly Color Pink = new Color(1f, 0.45f, 0.72f);
        private static readonly Color Rose = new Color(0.95f, 0.2f, 0.45f);
        private static readonly Color Cream = new Color(1f, 0.96f, 0.9f);
        private static readonly Color Blossom = new Color(1f, 0.74f, 0.86f);

        // ---------------- the quiz ------------------------------------------
        // {question, right answer, wrong, wrong}
        private static readonly string[][] Questions = new string[][]
        {
            new string[] { "S-so... what should we do this weekend?", "A long walk on the beach", "A trip to the vet", "Bath time!" },
            new string[] { "What's the best sound in the whole world?", "The treat bag crinkling", "The vacuum cleaner", "Thunder" },
            new string[] { "If you could give me anything... what would it be?", "Belly rubs. Forever.", "A tiny raincoat", "A new collar with a bell" },
            new string[] { "Where should we sit together?", "On the couch (I'm not allowed)", "In my crate", "On the cold tile floor" },
            new string[] { "What do you think of the mail carrier?", "A sworn enemy. I'll protect you.", "Our best friend", "I've never noticed them" },
            new string[] { "When I bring you my ball, you...", "Throw it. Again. And again.", "Put it on a high shelf", "Pretend you didn't see" },
            new string[] { "Senpai is having dinner. You...", "Sit nicely and stare (for scraps)", "Eat my food instead", "Make me eat salad" },
            new string[] { "What's my favourite thing about mornings?", "Zoomies!", "The alarm clock", "Getting my nails trimmed" },
            new string[] { "Do you think I'm a good boy?", "The goodest boy in the universe", "You're... okay", "Who's asking?" },
            new string[] { "It's raining outside. Let's...", "Cuddle under a blanket", "Go to the groomer", "Watch a scary movie alone" },
        };

        /// <summary>
        /// Index of the previous question, so Ask never repeats the same one twice in a row. -1
        /// means no question has been asked yet, so any index is allowed.
        /// </summary>
        private int lastQuestion = -1;

        // slots in GauntletNet.i / .s / .f
        private const int I_Question = 0;
        /// <summary>
        /// Which pedestal slot (0..2) shows the right answer for the current question. Resolve
        /// compares the picked slot against it.
        /// </summary>
        private const int I_Correct = 1;
        /// <summary>
        /// Counts every resolved question, whether right, wrong or timed out. AutoTest uses it
        /// modulo 3 to choose when to answer wrongly.
        /// </summary>
        private const int I_Dates = 2;
        private const int I_Order = 3;   // 3..5: which answer each slot shows (0 = the right one)
        /// <summary>
        /// The option text for slot s is stored at s[S_Option + s], so the three pedestals read
        /// s[1], s[2] and s[3].
        /// </summary>
        private const int S_Question = 0;
        private const int S_Option = 1;  // 1..3
        /// <summary>
        /// Affection stays within 0..100. Countdown is the seconds left to answer, and it is resent
        /// only when it drifts by more than 0.25s.
        /// </summary>
        private const int F_Affection = 0;
        private const int F_Countdown = 1;

        /// <summary>
        /// Values written to net.step: StepFight between questions, StepAsk while the pedestals are
        /// up and answers are accepted.
        /// </summary>
        private const int StepFight = 0;
        private const int StepAsk = 1;

        // events
        private const int EvCorrect = 1;
        /// <summary>
        /// Event ids sent through ctx.Event and turned into text and particles in OnEvent.
        /// </summary>
        private const int EvConfess = 2;
        private const int EvWrong = 3;
        private const int EvTimeout = 4;
        private const int EvAsk = 5;

        // attacks
        private const int Kind_LoveLetters = 0;
        /// <summary>
        /// Attack kinds, matched one-to-one by PickAttack and MakeAttack. AttackCount reports four
        /// of them.
        /// </summary>
        private const int Kind_HeartRings = 1;
        private const int Kind_TsundereDash = 2;
        private const int Kind_Heartbreak = 3;

        /// <summary>
        /// AskEvery is the gap from one resolution to the next question; the first question comes
        /// 9s after ServerStart instead. AnswerTime is the window to answer, and the boss is
        /// stunned for that time plus 0.5s.
        /// </summary>
        private const float AskEvery = 24f;
        private const float AnswerTime = 13f;

        /// <summary>
        /// Host-side times measured in ctx.Time. An enragedUntil of 0 means the heartbreak speed-up
        /// is not active.
        /// </summary>
        private float nextAsk;
        private float askEnds;
        private float enragedUntil;

        // ================= WORLD ==============================================

        public override void BuildSet(Transform root, System.Random rng)
        {
            // A pink and white checker material for the floor disc.
            Material tile = Fx.Tex("DateTiles", Fx.Checker(new Color(1f, 0.88f, 0.93f), new Color(1f, 0.97f, 0.98f), 2, 8), Color.white, 0.25f, 0f);
            GameObject disc = Fx.Disc(root, Vector3.up * 0.05f, R - 0.4f, tile, 72);
            // Mesh.uv returns a copy, so the scaled array has to be assigned back. Multiplying
            // every UV by 26 repeats the checker many times across the disc.
            disc.GetComponent<MeshFilter>().sharedMesh.uv = ScaleUVs(disc.GetComponent<MeshFilter>().sharedMesh.uv, 26f);
            Fx.FlatRing(root, Vector3.up * 0.07f, 60f, 3f, Fx.Mat(Blossom, 0.3f, 0f), 48);
            Fx.FlatRing(root, Vector3.up * 0.07f, 24f, 2f, Fx.Mat(Pink, 0.3f, 0.6f), 48);

            Material cream = Fx.Mat(Cream, 0.2f, 0f);
            Material roof = Fx.Mat(new Color(0.75f, 0.32f, 0.36f), 0.2f, 0f);
            Material glass = Fx.Mat(new Color(0.55f, 0.75f, 0.95f), 0.85f, 0.4f);
            // The school is a child placed 104 units along +z, so every box below uses coordinates
            // local to it.
            Transform school = new GameObject("School").transform;
            school.SetParent(root, false);
            school.localPosition = new Vector3(0f, 0f, 104f);
            // The facade is 9 deep, so its front face sits at z -4.5. The windows at -4.6 and the
            // door at -4.7 are placed just in front of it, so they are not buried in the wall.
            Fx.Box(school, new Vector3(0f, 11f, 0f), new Vector3(64f, 22f, 9f), cream, null, true);            // front facade
            Fx.Box(school, new Vector3(0f, 23f, 0f), new Vector3(68f, 2f, 11f), roof, null, false);             // roof
            Fx.Box(school, new Vector3(0f, 27f, 0f), new Vector3(16f, 8f, 7f), cream, null, false);             // little tower
            Fx.Disc(school, new Vector3(0f, 27f, -3.6f), 2.8f, Fx.Mat(Color.white, 0.6f), 24, Quaternion.Euler(-90f, 0f, 0f));  // clock
            // Three rows of thirteen columns, minus the middle three panes in the bottom row where
            // the door goes, gives 36 panes.
            for (int row = 0; row < 3; row++)
            {
                for (int i = -6; i <= 6; i++)
                {
                    if (row == 0 && Mathf.Abs(i) <= 1) continue; // door
                    Fx.Box(school, new Vector3(i * 4.6f, 4.5f + row * 6.2f, -4.6f), new Vector3(2.8f, 3.4f, 0.3f), glass, null, false);
                }
            }
            Fx.Box(school, new Vector3(0f, 3.5f, -4.7f), new Vector3(9f, 7f, 0.4f), Fx.Mat(new Color(0.5f, 0.3f, 0.25f), 0.2f), null, false);
            Fx.Text(school, new Vector3(0f, 20f, -4.8f), "HEARTBEAT ACADEMY", Rose, 2.4f, false);

            // cherry blossoms
            Material trunk = Fx.Mat(new Color(0.42f, 0.27f, 0.22f), 0.1f);
            Material petal = Fx.Mat(Blossom, 0.2f, 0.25f);
            // Sixteen angles at 22.5° steps offset by 11°. The two that fall strictly between 60°
            // and 120° (78.5° and 101°) are skipped, so 14 trees are built.
            for (int i = 0; i < 16; i++)
            {
                float ang = i * 22.5f + 11f;
                if (ang > 60f && ang < 120f) continue;
                // The radius (104 to 113) and later the height and petal clumps all come from the
                // passed rng, so the same seed rebuilds the same grove.
                Vector3 p = Polar(ang, 104f + (float)rng.NextDouble() * 9f, 0f);
                Transform tree = new GameObject("Blossom").transform;
                tree.SetParent(root, false);
                tree.position = p;
                float h = 9f + (float)rng.NextDouble() * 4f;
                Fx.Cyl(tree, Vector3.zero, 0.9f, 0.55f, h, trunk, 8, null, true, true);
                for (int k = 0; k < 4; k++)
                    Fx.Egg(tree, new Vector3(((float)rng.NextDouble() - 0.5f) * 5f, h + (float)rng.NextDouble() * 3f, ((float)rng.NextDouble() - 0.5f) * 5f),
                        new Vector3(4.2f, 3f, 4.2f) * (0.8f + (float)rng.NextDouble() * 0.5f), petal, null, 7, 10, 0.25f, i * 7 + k);
                ParticleSystem.MainModule fall = Vfx.Smoke(tree, new Vector3(0f, h + 1f, 0f), new Color(1f, 0.8f, 0.9f, 0.9f), 6f, new Vector2(0.25f, 0.45f), new Vector2(5f, 8f), 5f, 0.3f, true).main;
                // A small positive gravity makes the pink particles drift slowly downward like
                // falling petals.
                fall.gravityModifier = 0.05f;
            }
            Material bench = Fx.Mat(new Color(0.75f, 0.55f, 0.4f), 0.15f);
            // Six benches at 200°, 228° and so on up to 340°, on radius 78, each rotated so it
            // faces Center.
            for (int i = 0; i < 6; i++)
            {
                Vector3 p = Polar(200f + i * 28f, 78f, 0f);
                Transform b = new GameObject("Bench").transform;
                b.SetParent(root, false);
                b.position = p;
                b.rotation = Quaternion.LookRotation(Center - p);
                Fx.Box(b, new Vector3(0f, 0.9f, 0f), new Vector3(5f, 0.3f, 1.4f), bench, null, true);
                Fx.Box(b, new Vector3(0f, 1.8f, -0.6f), new Vector3(5f, 1.5f, 0.25f), bench, null, false);
            }

            // a heart floating in a hoop
            GameObject heart = Fx.Hoop(root, new Vector3(0f, 9f, -96f), 10f, 0.7f, Fx.Mat(Pink, 0.4f, 1.2f));
            Heart(heart.transform, new Vector3(0f, 10.5f, 0f), 3f, Fx.Mat(Rose, 0.5f, 2f));
        }

        /// <summary>
        /// Scales the array in place and returns that same array, so the caller can assign it
        /// straight back to mesh.uv.
        /// </summary>
        private static Vector2[] ScaleUVs(Vector2[] uv, float k)
        {
            for (int i = 0; i < uv.Length; i++) uv[i] = uv[i] * k;
            return uv;
        }

        /// <summary>
        /// Builds a heart from two balls as the lobes and a box turned 45° about z as the point,
        /// with every offset scaled by size. Callers pass a null parent for free-standing hearts in
        /// the attacks.
        /// </summary>
        private static GameObject Heart(Transform parent, Vector3 pos, float size, Material m)
        {
            GameObject h = new GameObject("Heart");
            h.transform.SetParent(parent, false);
            h.transform.localPosition = pos;
            Fx.Ball(h.transform, new Vector3(-0.42f, 0.25f, 0f) * size, 0.52f * size, m, 8, 12);
            Fx.Ball(h.transform, new Vector3(0.42f, 0.25f, 0f) * size, 0.52f * size, m, 8, 12);
            Fx.Box(h.transform, new Vector3(0f, -0.2f, 0f) * size, new Vector3(0.95f, 0.95f, 0.6f) * size, m, Quaternion.Euler(0, 0, 45), false);
            return h;
        }

        /// <summary>
        /// The courtyard has no per-frame animation.
        /// </summary>
        public override void UpdateSet(Transform root, float t) { }

        public override void BuildSkyDecor(Transform decor, float R)
        {
            // The moon sits at 0.7R toward the upper back of the sky and is rotated to face the
            // origin.
            GameObject moon = Fx.Disc(decor, new Vector3(-0.3f, 0.45f, 0.84f) * R * 0.7f, R * 0.07f, Fx.Glow(new Color(1f, 0.85f, 0.9f, 0.9f)), 40);
            moon.transform.rotation = Quaternion.LookRotation(-moon.transform.localPosition.normalized) * Quaternion.Euler(90f, 0f, 0f);
            // A fixed seed of 7 keeps the 14 sky hearts in the same places every time the sky is
            // built.
            var rng = new System.Random(7);
            for (int i = 0; i < 14; i++)
            {
                // A negative x angle tilts forward upward, so each heart sits 8° to 43° above the
                // horizon at a random bearing. Each one gets a size from 0.015R to 0.035R.
                Vector3 dir = Quaternion.Euler(-(float)rng.NextDouble() * 35f - 8f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
                GameObject h = Heart(decor, dir * R * 0.66f, R * (0.015f + (float)rng.NextDouble() * 0.02f), Fx.Glow(new Color(1f, 0.6f, 0.8f, 0.55f)));
                h.AddComponent<FaceCamera>();
                h.AddComponent<Bob>().amplitude = R * 0.01f;
            }
        }

        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Eye glints become bright white emission, and the irises glow pink.
            if (info.Eye)
            {
                return info.Glint
                    ? Fx.Mat(Color.white, 0.95f, Color.white, 6f)
                    : Fx.Mat(new Color(1f, 0.4f, 0.7f), 0.95f, Pink, 2.5f);
            }
            if (info.Mouth) return Fx.Mat(new Color(1f, 0.5f, 0.6f), 0.5f);
            if (info.Dark) return Fx.Mat(new Color(0.25f, 0.1f, 0.15f), 0.6f);
            // All other parts keep 40% of their own colour and blend 60% toward a pale pink.
            return Fx.Mat(Color.Lerp(info.Color, new Color(1f, 0.93f, 0.96f), 0.6f), 0.35f, new Color(1f, 0.75f, 0.85f), 0.25f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // Two translucent ovals placed low on either side of the head, turned 40° outward.
            Material heart = Fx.Glow(new Color(1f, 0.35f, 0.5f, 0.55f));
            OnPart(parts.Head, Fx.Egg(null, Vector3.zero, new Vector3(0.9f, 0.45f, 0.2f), heart), parts.HeadCenter + new Vector3(-2.1f, -0.6f, 2f), Quaternion.Euler(0f, -40f, 0f));
            OnPart(parts.Head, Fx.Egg(null, Vector3.zero, new Vector3(0.9f, 0.45f, 0.2f), heart), parts.HeadCenter + new Vector3(2.1f, -0.6f, 2f), Quaternion.Euler(0f, 40f, 0f));
            // a crimson tie
            GameObject tie = new GameObject("Tie");
            Fx.Box(tie.transform, Vector3.zero, new Vector3(1.4f, 1f, 0.6f), Fx.Mat(Rose, 0.5f), null, false);
            Fx.Box(tie.transform, new Vector3(0f, -1.6f, 0f), new Vector3(0.9f, 2.4f, 0.4f), Fx.Mat(Rose, 0.5f), Quaternion.Euler(0f, 0f, 0f), false);
            // The tie is fixed to the torso at the front of the body, tilted forward by 25°.
            OnPart(parts.Torso, tie, parts.BodyCenter + new Vector3(0f, 1.5f, 5.6f), Quaternion.Euler(-25f, 0f, 0f));
            // a halo of rising pink sparkles
            ParticleSystem.MainModule halo = Vfx.Smoke(extras, new Vector3(0f, 9f, 3f), new Color(1f, 0.5f, 0.75f, 0.85f), 6f, new Vector2(0.5f, 0.9f), new Vector2(1.5f, 2.5f), 3f, 1.5f, true).main;
            // A negative gravity makes the sparkles float up instead of falling.
            halo.gravityModifier = -0.15f;
            Fx.Light(extras, new Vector3(0f, 6f, 0f), Pink, 30f, 2.5f);
        }

        // ================= HUD & EVENTS =======================================

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // The bar fill is affection / 100. For example, 68 affection shows a 0.68 bar labelled
            // 68/100.
            float affection = net.f[F_Affection];
            hud.Bar(0, string.Format("Affection  {0:0}/100", affection), affection / 100f, Pink);
            hud.Line(string.Format("Dates: {0}", net.i[I_Dates]));
            // The question box only shows while the quiz is open. The countdown is rounded up, so
            // 0.2s left still reads 1s.
            if (net.step == StepAsk)
            {
                string question = net.s[S_Question];
                hud.Box(string.Format("<color=#FF8CC0><b>Senpai Cocoa:</b></color> \"{0}\"\n<size=18>Walk to an answer and press <b>Interact</b>  ·  {1}s</size>",
                    question, Mathf.CeilToInt(net.f[F_Countdown])));
            }
        }

        public override void OnEvent(int kind, Vector3 pos, float arg, int extra)
        {
            // Purely visual. arg and extra are not used by any of these events.
            switch (kind)
            {
                case EvAsk:
                    GauntletHud.Say("Senpai wants to ask you something...", Pink, 2f);
                    Vfx.Burst(pos + Vector3.up * 10f, Pink, Color.white, 40, new Vector2(4f, 10f), new Vector2(0.5f, 1.2f), new Vector2(0.6f, 1.2f));
                    break;
                case EvCorrect:
                    GauntletHud.Say("DOKI DOKI!", Pink, 2f);
                    for (int i = 0; i < 6; i++)
                        Vfx.Burst(pos + Vector3.up * (6f + i), Pink, Color.white, 30, new Vector2(4f, 14f), new Vector2(0.6f, 1.6f), new Vector2(0.8f, 1.6f));
                    Vfx.Flash(pos + Vector3.up * 6f, Pink, 60f, 8f, 1f);
                    break;
                case EvConfess:
                    GauntletHud.Say("I... I LIKE YOU, SENPAI!", Rose, 3f);
                    CosmicFx.Shockwave(pos + Vector3.up * 3f, Pink, 120f, 1.6f);
                    Vfx.Burst(pos + Vector3.up * 8f, Pink, Rose, 300, new Vector2(10f, 40f), new Vector2(0.8f, 2.4f), new Vector2(1f, 2.5f));
                    break;
                case EvWrong:
                    GauntletHud.Say("REJECTED.", new Color(0.6f, 0.6f, 0.75f), 2.5f);
                    Vfx.Burst(pos + Vector3.up * 8f, new Color(0.5f, 0.5f, 0.65f), Rose, 80, new Vector2(6f, 20f), new Vector2(0.5f, 1.4f), new Vector2(0.8f, 1.5f));
                    break;
                case EvTimeout:
                    GauntletHud.Say("...you didn't answer.", new Color(0.7f, 0.7f, 0.8f), 2.5f);
                    break;
            }
        }

        // ================= QUESTIONS ==========================================

        /// <summary>Where each pedestal stands - placed by the answer's slot, not where anyone is.</summary>
        private static Vector3 PedestalPos(int slot, Vector3 boss)
        {
            // Pedestals ring the midpoint between the boss's feet and the arena centre. That
            // midpoint is pulled onto the platform with a 30 margin and set to arena height, and
            // the slots are placed 20 units out at 30°, 150° and 270°, so neighbouring pedestals
            // are about 34.6 apart.
            Vector3 mid = Vector3.Lerp(boss, CocoaArena.Center, 0.5f);
            return OnPlatformFlat(mid, 30f) + Quaternion.Euler(0f, slot * 120f + 30f, 0f) * Vector3.forward * 20f;
        }

        private static Vector3 OnPlatformFlat(Vector3 p, float margin)
        {
            // Only the horizontal position from OnPlatform is kept. y is reset to the arena centre
            // height so all three pedestals stand level.
            Vector3 q = CocoaCosmos.OnPlatform(p, margin);
            q.y = CocoaArena.Center.y;
            return q;
        }

        // ================= PROPS ==============================================

        public override string PropContext(int slot, int state)
        {
            GauntletNet net = GauntletNet.Instance;
            // The slot is clamped to 0..2 before indexing. With no GauntletNet instance, the
            // prompt shows an empty answer.
            string opt = net ? net.s[S_Option + Mathf.Clamp(slot, 0, 2)] : "";
            return "Answer: \"" + opt + "\"";
        }

        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            // Pedestals can be used only while a question is open. After Resolve sets StepFight,
            // any further interact is refused.
            return net && net.step == StepAsk;
        }

        /// <summary>A pedestal with a spinning heart, coloured by slot, and a label for the answer.</summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            // Stone base and column. The heart colour marks the slot: 0 pink, 1 violet, 2 orange.
            Material stone = Fx.Mat(Cream, 0.3f);
            Fx.Cyl(visual, Vector3.zero, 1.5f, 1.2f, 0.5f, stone, 10, null, false, true);
            Fx.Cyl(visual, new Vector3(0f, 0.5f, 0f), 0.6f, 0.5f, 2.2f, stone, 10, null, false, true);
            Transform top = visual;
            Vector3 at = new Vector3(0f, 4f, 0f);
            float big = 1.6f;
            Color c = slot == 0 ? Pink : (slot == 1 ? new Color(0.65f, 0.55f, 1f) : new Color(1f, 0.7f, 0.35f));
            GameObject h = Heart(top, at, big, Fx.Mat(c, 0.5f, 1.5f));
            h.AddComponent<Spin>().speed = 70f;
            h.AddComponent<Bob>().amplitude = 0.3f;

            // The label starts empty. UpdateProp fills it with the option text from the net.
            TextMesh sign = Fx.Text(visual, new Vector3(0f, 6.8f, 0f), "", Color.white, 0.9f, true);
            // UpdateProp finds this object by the path Visual/Label, so the name has to stay.
            sign.name = "Label";
            Fx.Light(visual, at, Pink, 12f, 3f);
            Vfx.LightPillar(visual.position, 1.4f, 1f);
        }

        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            if (!net) return;
            // If the label is missing, nothing is written.
            Transform t = prop.Find("Visual/Label");
            TextMesh h = t ? t.GetComponent<TextMesh>() : null;
            if (h) h.text = net.s[S_Option + Mathf.Clamp(slot, 0, 2)];
        }

        // ================= HOST LOOP ==========================================

        public override void ServerStart(RealmContext ctx)
        {
            // Resets quiz state for a fresh run: first question in 9s, no enrage, any question
            // allowed.
            nextAsk = ctx.Time + 9f;
            enragedUntil = 0f;
            lastQuestion = -1;
            ctx.Net.step = StepFight;
            ctx.Net.Dirty();
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;

            // When the 12s heartbreak window runs out, attack rate and speed go back to normal.
            if (enragedUntil > 0f && ctx.Time >= enragedUntil)
            {
                enragedUntil = 0f;
                ctx.AttackRateMul = 1f;
                ctx.SpeedMul = 1f;
            }

            // A question is asked only when the boss is free, so an overdue ask waits until the
            // boss can sit down.
            if (net.step == StepFight && ctx.Time >= nextAsk && ctx.BossFree)
                Ask(ctx);

            if (net.step == StepAsk)
            {
                float left = Mathf.Max(0f, askEnds - ctx.Time);
                // The countdown is resent only when it differs from the synced value by more than
                // 0.25s. For example, at 12.7s left against a stored 13, it writes and marks the
                // net dirty.
                if (Mathf.Abs(left - net.f[F_Countdown]) > 0.25f) { net.f[F_Countdown] = left; net.Dirty(); }
                // Time is up: slot -1 tells Resolve nobody answered.
                if (left <= 0f) Resolve(ctx, -1, null);
            }
        }

        private void Ask(RealmContext ctx)
        {
            GauntletNet net = ctx.Net;
            int q;
            // Rerolls while the pick equals the last question. The length check stops an endless
            // loop if only one question exists.
            do { q = ctx.Rng.Next(Questions.Length); } while (q == lastQuestion && Questions.Length > 1);
            lastQuestion = q;

            // shuffle which slot holds the right answer
            int[] order = new int[] { 0, 1, 2 };
            // A Fisher–Yates shuffle of three entries. b is drawn from 0..2 and then from 0..1, so
            // all six orders are equally likely.
            for (int a = 2; a > 0; a--)
            {
                int b = ctx.Rng.Next(a + 1);
                int tmp = order[a]; order[a] = order[b]; order[b] = tmp;
            }

            net.step = StepAsk;
            net.i[I_Question] = q;
            int correctSlot = 0;
            // For example, order {2,0,1} puts Questions[q][3] on slot 0, the right answer on slot
            // 1 and Questions[q][2] on slot 2, so correctSlot is 1.
            for (int s = 0; s < 3; s++)
            {
                net.i[I_Order + s] = order[s];
                net.s[S_Option + s] = Questions[q][S_Option + order[s]];
                if (order[s] == 0) correctSlot = s;   // the right answer is Questions[q][S_Option]
            }
            net.i[I_Correct] = correctSlot;
            net.s[S_Question] = Questions[q][0];
            askEnds = ctx.Time + AnswerTime;
            net.f[F_Countdown] = AnswerTime;
            net.Dirty();

            // The boss is held and seated slightly longer than the answer window, so he stays put
            // until Resolve releases him.
            ctx.BossHold = true;
            ctx.Stun(AnswerTime + 0.5f, CocoaAnimator.Pose.Sit);
            for (int s = 0; s < 3; s++)
                ctx.SpawnProp(s, PedestalPos(s, ctx.BossFoot), s, s * 120f);
            ctx.Event(EvAsk, ctx.BossFoot);
            ctx.Say("<color=#FF8CC0>Senpai Cocoa:</color> \"" + Questions[q][0] + "\"");
        }

        private void Resolve(RealmContext ctx, int slot, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            // A slot of -1 means timeout, which counts as not right.
            bool timedOut = slot < 0;
            bool right = !timedOut && slot == net.i[I_Correct];
            // The pedestals come down and the step returns to fight before any outcome is applied,
            // so a second pick for the same question is refused by OnInteract.
            for (int s = 0; s < 3; s++) ctx.RemoveProp(s);
            net.step = StepFight;
            // Every resolution counts as a date, and the next question is scheduled AskEvery
            // seconds from now.
            net.i[I_Dates]++;
            nextAsk = ctx.Time + AskEvery;
            ctx.BossHold = false;

            // The name shown when nobody picked is used only in the right-answer path; a timeout
            // uses its own message.
            string who2 = who ? who.GetUserName() : "Nobody";
            if (right)
            {
                // +34, capped at 100: three right answers give 34, 68 and then 100. With a wrong
                // one in between, the sequence is 34, 19, 53, 87, 100.
                net.f[F_Affection] = Mathf.Min(100f, net.f[F_Affection] + 34f);
                ctx.Event(EvCorrect, ctx.BossFoot);
                ctx.Say("<color=#FF8CC0>" + who2 + " picked \"" + net.s[S_Option + slot] + "\". Senpai Cocoa blushes furiously!</color>");
                ctx.Damage(0.05f);
                ctx.Stun(4.5f, CocoaAnimator.Pose.Sit);
                ctx.Expose(6f, 3f);
                // The 99.5 threshold catches the capped 100. The meter is emptied so the next
                // confession needs another full fill.
                if (net.f[F_Affection] >= 99.5f)
                {
                    net.f[F_Affection] = 0f;
                    ctx.Event(EvConfess, ctx.BossFoot);
                    ctx.Say("<color=#FF4D88><size=120%>CONFESSION!</size></color> <style=cIsHealing>Senpai Cocoa's heart can't take it!</style>");
                    ctx.Damage(0.18f);
                    ctx.Stun(6f, CocoaAnimator.Pose.Dazed);
                    ctx.Expose(8f, 4f);
                }
            }
            else
            {
                // -15, floored at 0. Timeouts and wrong picks are treated the same here; only the
                // event and message differ.
                net.f[F_Affection] = Mathf.Max(0f, net.f[F_Affection] - 15f);
                ctx.Event(timedOut ? EvTimeout : EvWrong, ctx.BossFoot);
                ctx.Say(timedOut
                    ? "<color=#B0B0D0>Senpai Cocoa waited... and nobody answered. His heart breaks.</color>"
                    : "<color=#B0B0D0>" + who2 + " picked \"" + net.s[S_Option + slot] + "\". That was NOT the answer. His heart breaks.</color>");
                // A new wrong answer restarts the 12s window. ServerUpdate restores the
                // multipliers once it passes.
                enragedUntil = ctx.Time + 12f;
                ctx.AttackRateMul = 0.6f;
                ctx.SpeedMul = 1.3f;
                // Heartbreak is forced at the player nearest the boss's feet.
                ctx.ForceAttack(Kind_Heartbreak, ctx.NearestPlayer(ctx.BossFoot), true);
            }
            net.Dirty();
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            // Ignores interacts outside the quiz and slot numbers outside 0..2.
            if (ctx.Net.step != StepAsk || prop.slot < 0 || prop.slot > 2) return;
            Resolve(ctx, prop.slot, who);
        }

        /// <summary>
        /// Restores the hold and multipliers so the enraged state does not carry into whatever runs
        /// next. enragedUntil itself is cleared in ServerStart.
        /// </summary>
        public override void ServerEnd(RealmContext ctx)
        {
            ctx.BossHold = false;
            ctx.AttackRateMul = 1f;
            ctx.SpeedMul = 1f;
        }

        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            if (ctx.Net.step == StepAsk)
            {
                // every third question is answered wrongly so the sulk shows; the rest are
                // answered correctly so the CONFESSION shows too
                int chosen = (ctx.Net.i[I_Dates] % 3 == 2) ? (ctx.Net.i[I_Correct] + 1) % 3 : ctx.Net.i[I_Correct];
                RealmProp p = ctx.Prop(chosen);
                if (p) OnInteract(ctx, p, player);
            }
            else if (ctx.BossFree && ctx.Time > 4f)
            {
                // Between questions, the next ask is pulled forward to now, so it fires as soon as
                // the boss is free.
                nextAsk = Mathf.Min(nextAsk, ctx.Time);
            }
        }

        // ================= ATTACKS ============================================

        public override int AttackCount { get { return 4; } }
        public override int SignatureKind { get { return Kind_LoveLetters; } }
        public override float AttackInterval { get { return 3f; } }

        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            // Beyond 30 units: 55% love letters, 45% dash. Closer in: 35% letters, 35% rings, 22%
            // dash, 8% heartbreak.
            float r = UnityEngine.Random.value;
            if (dist > 30f)
            {
                if (r < 0.55f) return Kind_LoveLetters;
                return Kind_TsundereDash;
            }
            if (r < 0.35f) return Kind_LoveLetters;
            if (r < 0.7f) return Kind_HeartRings;
            if (r < 0.92f) return Kind_TsundereDash;
            return Kind_Heartbreak;
        }

        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case Kind_LoveLetters: return new LoveLetters();
                case Kind_HeartRings: return new HeartRings();
                case Kind_TsundereDash: return new TsundereDash();
                // Any unknown kind also builds Heartbreak.
                default: return new Heartbreak();
            }
        }

        /// <summary>
        /// The projectile model for love letters: a paper box, two crossed flap strips, a small
        /// heart and a light. It destroys itself after 10s.
        /// </summary>
        private static GameObject Envelope()
        {
            GameObject go = new GameObject("LoveLetter");
            Fx.Box(go.transform, Vector3.zero, new Vector3(1.8f, 1.15f, 0.12f), Fx.Mat(new Color(1f, 0.98f, 0.95f), 0.3f), null, false);
            Fx.Box(go.transform, new Vector3(0f, 0.2f, 0.08f), new Vector3(1.25f, 0.12f, 0.05f), Fx.Mat(new Color(1f, 0.8f, 0.85f), 0.3f), Quaternion.Euler(0, 0, 30), false);
            Fx.Box(go.transform, new Vector3(0f, 0.2f, 0.08f), new Vector3(1.25f, 0.12f, 0.05f), Fx.Mat(new Color(1f, 0.8f, 0.85f), 0.3f), Quaternion.Euler(0, 0, -30), false);
            Heart(go.transform, new Vector3(0f, 0f, 0.12f), 0.35f, Fx.Mat(Rose, 0.5f, 2f));
            Fx.Light(go.transform, Vector3.zero, Pink, 6f, 2f);
            Fx.NoShadows(go);
            UnityEngine.Object.Destroy(go, 10f);
            return go;
        }

        // ---- a salvo of envelopes blown at the target ------------------------
        private class LoveLetters : AttackScript
        {
            public override float Duration { get { return 3.6f; } }
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, Duration, 0.5f);
                System.Random rng = Rng();
                // For each entry in Points, three envelopes land further along that point's
                // Velocity (0.4, 0.75 and 1.1 of it) with ±4 jitter. Their impacts fall at 1.1,
                // 1.8 and 2.5s, plus 0.08s for each step of i % 3.
                for (int i = 0; i < Points.Length; i++)
                {
                    Vector3 at = Points[i], v = Velocities[i];
                    for (int k = 0; k < 3; k++)
                    {
                        Vector3 p = at + v * (0.4f + k * 0.35f) + new Vector3(Range(rng, -4f, 4f), 0f, Range(rng, -4f, 4f));
                        float impact = 1.1f + k * 0.7f + (i % 3) * 0.08f;
                        Strikes.Add(new Strike
                        {
                            At = impact,
                            Pos = OnPlatform(Ground(p), 3f),
                            Radius = 4.2f,
                            Coef = 2.2f,
                            Color = Pink,
                            Shown = impact - 0.9f,   // appears before its impact
                            Visual = new Func<GameObject>(Envelope),
                            From = Mouth(),
                            Travel = 0.85f,
                            Arc = 9f,
                            Spin = 540f,
                            OnImpact = delegate(Vector3 pos)
                            {
                                Vfx.Burst(pos + Vector3.up, Pink, Color.white, 24, new Vector2(4f, 10f), new Vector2(0.4f, 0.9f), new Vector2(0.5f, 1f));
                            }
                        });
                    }
                }
            }
            public override void Fixed(float t)
            {
                // The boss stays in place and keeps turning toward the target. The three barks
                // match the base impact times of the envelopes.
                Stop();
                CharacterBody tg = Target;
                if (tg) Face(tg.corePosition, 240f);
                if (Passed(1.1f) || Passed(1.8f) || Passed(2.5f)) Anim?.Bark();
            }
        }

        // ---- heart-shaped rings that swallow the ground ----------------------
        private class HeartRings : AttackScript
        {
            public override float Duration { get { return 3.6f; } }
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, Duration, 0.5f);
                // Three expanding rings from the boss at 0.9, 1.65 and 2.4s. Each bark below is
                // timed to one of them.
                for (int r = 0; r < 3; r++)
                    Waves.Add(new RingWave { At = 0.9f + r * 0.75f, Center = B, Speed = 34f, MaxRadius = 115f, Height = 2.4f, Coef = 2f, Color = Pink });
                Vfx.Converge(Head(), Pink, Color.white, 12f, 0.9f);
            }
            public override void Fixed(float t)
            {
                Stop();
                if (Passed(0.9f) || Passed(1.65f) || Passed(2.4f)) Bark(0.8f, 1.2f);
            }
        }

        // ---- Tsundere: "no, but also yes" - a fast charge along a telegraphed
        //      lane. Duration stays clear of AttackInterval (3s). -----------------
        private class TsundereDash : AttackScript
        {
            /// <summary>
            /// The windup runs until 1.15s, then the dash takes 0.35s and ends at 1.5s. That is
            /// well inside the 2.1s duration, which stays below the 3s attack interval.
            /// </summary>
            private const float DashAt = 1.15f;
            private const float DashTime = 0.35f;
            private Vector3 from, to;
            public override float Duration { get { return 2.1f; } }
            public override void Enter()
            {
                from = B;
                Vector3 d = Flat(A - from);
                // With the target almost on top of the boss, the dash uses the facing direction
                // instead.
                if (d.sqrMagnitude < 1f) d = Fwd;
                // The dash overshoots the target by 28, clamped to 40..95. A target 20 away gives
                // a 48-unit dash; one 80 away would give 108, clamped to 95. The end point is
                // pulled onto the platform.
                to = OnPlatform(from + d.normalized * Mathf.Clamp(d.magnitude + 28f, 40f, 95f), 8f);
                // The lane damages at the dash's midpoint time, 1.325s.
                Lanes.Add(new Lane { From = from, To = to, Width = 6f, Coef = 3.5f, At = DashAt + DashTime * 0.5f, Color = Rose, Boom = false });
                Pose(CocoaAnimator.Pose.GrabCharge, DashAt, 0.5f);
                if (Server) Gauntlet.Say("<color=#FF8CC0>Senpai Cocoa:</color> \"I-it's not like I LIKE you or anything!!\"");
            }
            public override void Fixed(float t)
            {
                // The boss turns toward the end point during the windup, and the turn rate drops
                // to 0 once the charge starts.
                Face(to, t < DashAt ? 360f : 0f);
                if (t < DashAt) { Stop(); return; }
                float f = Mathf.Clamp01((t - DashAt) / DashTime);
                // Moves the boss directly along the line: f goes from 0 to 1 over DashTime and
                // then stays at the end point.
                Teleport(Vector3.Lerp(from, to, f));
                // The trail bursts only while the boss is still moving.
                if (f < 1f) Vfx.Burst(Vector3.Lerp(from, to, f) + Vector3.up * 3f, Pink, Color.white, 6, new Vector2(2f, 6f), new Vector2(0.5f, 1f), new Vector2(0.4f, 0.8f));
            }
        }

        // ---- Heartbreak: the telegraphed killer ------------------------------
        private class Heartbreak : AttackScript
        {
            private GameObject heartL, heartR;
            public override float Duration { get { return 3.6f; } }
            public override void Enter()
            {
                // Two big hearts hover 8 above the head. A dim ring leaves at 1.5s, and hearts
                // fall on every point twice, starting at 2.2s.
                Pose(CocoaAnimator.Pose.AuraFarm, Duration, 0.5f);
                Vector3 head = Head();
                heartL = Keep(Heart(null, head + Vector3.up * 8f + Vector3.left * 0.6f, 4f, Fx.Mat(Rose, 0.5f, 2.5f)));
                heartR = Keep(Heart(null, head + Vector3.up * 8f + Vector3.right * 0.6f, 4f, Fx.Mat(Rose, 0.5f, 2.5f)));
                Waves.Add(new RingWave { At = 1.5f, Center = B, Speed = 45f, MaxRadius = 115f, Height = 3.2f, Coef = 3f, Color = new Color(0.55f, 0.5f, 0.7f) });
                System.Random rng = Rng();
                // k is a running count across all strikes, so each heart lands 0.12s after the one
                // before it.
                int k = 0;
                foreach (Vector3 p in Points)
                    for (int i = 0; i < 2; i++)
                    {
                        Strikes.Add(new Strike
                        {
                            At = 2.2f + k * 0.12f,
                            Pos = OnPlatform(Ground(p) + new Vector3(Range(rng, -5f, 5f), 0f, Range(rng, -5f, 5f)), 3f),
                            Radius = 4.5f,
                            Coef = 2.5f,
                            Color = Rose,
                            Shown = 1.5f,
                            Visual = delegate { return Heart(null, Vector3.zero, 1.2f, Fx.Mat(Rose, 0.6f, 2f)); },
                            FallHeight = 30f,
                            Travel = 0.6f,
                            Spin = 300f
                        });
                        k++;
                    }
            }
            public override void Frame(float t)
            {
                // Stops once the hearts are destroyed after 1.6s.
                if (!heartL) return;
                Vector3 head = Head() + Vector3.up * 8f;
                // The split runs from 1.2s to 1.5s. At t=1.35, pull is 0.5, so each half sits 3.6
                // to the side and 2 lower; at 1.5 it is 6.6 out, 8 down and tilted 25°.
                float pull = Mathf.Clamp01((t - 1.2f) / 0.3f);
                heartL.transform.position = head + Vector3.left * (0.6f + pull * 6f) + Vector3.down * (pull * pull * 8f);
                heartR.transform.position = head + Vector3.right * (0.6f + pull * 6f) + Vector3.down * (pull * pull * 8f);
                heartL.transform.rotation = Quaternion.Euler(0, 0, 25f * pull);
                heartR.transform.rotation = Quaternion.Euler(0, 0, -25f * pull);
                if (t > 1.6f) { UnityEngine.Object.Destroy(heartL); UnityEngine.Object.Destroy(heartR); }
            }
            public override void Fixed(float t)
            {
                Stop();
                // The bark and boom above the head land with the ring at 1.5s, as the heart breaks
                // apart.
                if (Passed(1.5f))
                {
                    Bark(1f, 0.8f, true);
                    Fx.Boom(Head() + Vector3.up * 8f, 8f, Rose);
                }
            }
        }
    }
}
