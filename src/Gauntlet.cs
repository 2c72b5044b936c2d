using System;
using System.Collections.Generic;
using System.Linq;
using CocoaBoss.States;
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace CocoaBoss
{
    // =====================================================================
    // Gauntlet — "Multiverse: realms fuse together"
    //
    // Cocoa tears a rift and drags the players through a (optionally
    // shuffled) sequence of realms, each one a set-piece level with its own
    // geometry, sky, look and special attacks. Realms already cleared feed
    // her signature attacks.
    //
    // OWNERSHIP
    //   Server : GauntletHost   (one per boss body; drives order + attacks)
    //   Client : GauntletLocal  (per-frame realm effects)
    //            Gauntlet       (shared state, realm build)
    //
    // The phase machine (CocoaPhaseController) runs the gauntlet in
    // phase 10 ("realm"). GauntletHost.MechanicDamage is the scripted path
    // to hurt her, which shows the boss hit flash.
    // =====================================================================
    internal static class Gauntlet
    {
        /// <summary>
        /// Registered once in Init; a realm's position here becomes its Index, its look id and its
        /// boss-name token, so reordering changes all three.
        /// </summary>
        public static readonly List<Realm> All = new List<Realm>();

        // Realm indices already cleared. Static, so it outlives the host;
        // MakeSignature draws from it.
        public static readonly List<int> Inherited = new List<int>();

        /// <summary>
        /// -1 means no realm is shown on this machine; Current then returns null and the per-frame
        /// runner does nothing.
        /// </summary>
        public static int LocalRealm { get; private set; } = -1;
        /// <summary>
        /// Paired with LocalRealm so that the same realm appearing at a different step number still
        /// rebuilds.
        /// </summary>
        private static int appliedNumber = -1;

        // ------------------------------------------------------------------
        public static float RealmStartTime { get; private set; }

        public static Realm Current => Get(LocalRealm);

        public static Realm Get(int index)
        {
            // Out-of-range indices, including -1, return null rather than throwing; callers treat
            // null as "no realm".
            if (index < 0 || index >= All.Count) return null;
            return All[index];
        }

        public static void Init()
        {
            All.AddRange(new Realm[]
            {
                new R01_Dating(),     new R02_Elden(),    new R03_Blood(),   new R04_Duty(),
                new R05_Horizon(),    new R06_Gmod(),     new R07_Overwatch(), new R08_Warhammer(),
                new R09_Mine(),       new R10_Gate(),     new R11_Cyber(),   new R12_Sky(),
                new R13_Persona(),    new R14_Halo(),     new R15_Course(),  new R16_Portal(),
                new R17_Phasmo(),     new R18_Subnautica(), new R19_Gacha(), new R20_Pal(),
                new R21_Witcher(),    new R22_Golf(),     new R23_Fallout(), new R24_One()
            });

            // Index must be assigned before anything reads it, since LookOf, BossToken and the
            // Inherited list all key on it.
            for (int i = 0; i < All.Count; i++)
            {
                All[i].Index = i;
                LanguageAPI.Add(BossToken(i), All[i].BossName);
            }

            // These entity states must be registered with content before any of them can be set on
            // a state machine.
            CocoaContent.EntityStates.AddRange(new Type[]
            {
                typeof(CocoaGauntletAttack), typeof(CocoaRealmStunned),
                typeof(CocoaRealmShift), typeof(CocoaGauntletEnd)
            });

            GauntletNet.BuildPrefab();
            RealmProp.BuildPrefab();
            Minions.Init();

            // A static handler that forwards only while the host instance has a live realm, so it
            // stays subscribed for the whole session.
            GlobalEventManager.onServerDamageDealt += GauntletHost.OnServerDamageDealt;

            Log.Info($"Multiverse gauntlet: {All.Count} realms registered.");
        }

        public static string BossToken(int index) => "COCOA_REALM_BOSS_" + index;

        // ------------------------------------------------------------------
        // Create a named networked object as a live prefab.
        // ------------------------------------------------------------------
        public static GameObject NewNetworked(string name)
        {
            // The template is only scaffolding for the clone; it is destroyed so no stray object
            // remains in the scene.
            var template = new GameObject(name);
            template.AddComponent<NetworkIdentity>();
            var prefab = PrefabAPI.InstantiateClone(template, name, true);
            GameObject.Destroy(template);
            return prefab;
        }

        /// <summary>
        /// Clears state that static fields would otherwise carry between runs, including the
        /// cleared-realm list used by signatures.
        /// </summary>
        public static void ResetStatics()
        {
            LocalRealm = -1;
            appliedNumber = -1;
            setRoot = null;
            runner = null;
            Inherited.Clear();
        }

        // ------------------------------------------------------------------
        // Run composition
        // ------------------------------------------------------------------
        public static List<int> BuildOrder()
        {
            var order = new List<int>();
            // An empty order makes Begin return false, which sends the struggle to the plain
            // ascend state instead. A test start phase of 9 or later skips the gauntlet entirely.
            if (!ModConfig.GauntletEnabled.Value || ModConfig.TestStartPhase.Value >= 9) return order;

            // A null config value is treated as empty, which means every realm in registry order.
            string list = (ModConfig.GauntletRealms.Value ?? "").Trim();
            if (list.Length == 0 || list.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 0; i < All.Count; i++) order.Add(i);
            }
            else
            {
                // 1-based list; duplicates ignored.
                foreach (var part in list.Split(new[] { ',', ';', ' ' }))
                {
                    // Tokens that are empty (from doubled separators) or not numbers are skipped
                    // silently. For example "3,,x 5" gives realms 3 and 5, which are indices 2 and
                    // 4.
                    if (!int.TryParse(part.Trim(), out var n)) continue;
                    int i = n - 1;
                    if (i >= 0 && i < All.Count && !order.Contains(i)) order.Add(i);
                }
            }

            if (ModConfig.GauntletShuffle.Value)
            {
                // Fisher-Yates shuffle. Range(0, i + 1) is max-exclusive for ints, so j can equal
                // i and every permutation stays reachable.
                for (int i = order.Count - 1; i > 0; i--)
                {
                    int j = UnityEngine.Random.Range(0, i + 1);
                    (order[i], order[j]) = (order[j], order[i]);
                }
            }

            // Skip-to point: drop everything before the realm the tester chose.
            int skip = ModConfig.GauntletSkipTo.Value;
            // Skip-to is 1-based like the realm list. If the chosen realm is missing, or is
            // already first, the order stays unchanged.
            if (skip > 1)
            {
                int at = order.IndexOf(skip - 1);
                // Only the entries in front of the chosen realm are removed. With order [4,0,7,2]
                // and skip-to 8 (index 7), the result is [7,2].
                if (at > 0) order.RemoveRange(0, at);
            }

            return order;
        }

        // ------------------------------------------------------------------
        // Cocoa look for this realm.
        // ------------------------------------------------------------------
        public static CocoaSuperVisuals.Look LookOf(int realmIndex)
        {
            if (realmIndex < 0) return CocoaSuperVisuals.Look.None;
            // Realm looks start at enum value 100. Realm 0 maps to look 100, realm 5 to look 105.
            return (CocoaSuperVisuals.Look)(100 + realmIndex);
        }

        // ------------------------------------------------------------------
        // Cocoa-ify a mesh material for the current realm.
        // ------------------------------------------------------------------
        public static Material CocoaMat(int realmIndex, Material m)
        {
            var realm = Get(realmIndex);
            // Unknown realm or destroyed material: the original is returned unchanged.
            if (realm == null || !m) return m;

            var color = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
            var info = new MatInfo
            {
                Name = m.name,
                Color = color,
                Eye = m.name.Contains("Eye") || m.name.Contains("Glint"),
                Glint = m.name.Contains("Glint"),
                Mouth = m.name.Contains("Tongue") || m.name.Contains("Mouth") || m.name.Contains("Pad"),
                Dark = color.grayscale < 0.3f
            };
            // Any failure or null result from the realm falls back to the untouched material, so
            // one bad realm cannot strip Cocoa's visuals.
            try { return realm.CocoaMaterial(m, info) ?? m; }
            catch (Exception e)
            {
                Log.Warning("Realm " + realm.Title + " material failed: " + e.Message);
                return m;
            }
        }

        // ------------------------------------------------------------------
        public static void Say(string richText)
        {
            // Broadcast chat only goes out from the server; clients calling this do nothing.
            if (!NetworkServer.active || string.IsNullOrEmpty(richText)) return;
            // Chat markup treats braces as placeholder tokens; keep any
            // user-reachable customText well-formed.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = richText.Replace("{", "(").Replace("}", ")") });
        }

        // Framework FX events.
        // kind -1 = realm-clear shockwave (tinted to the current realm).
        internal static void FrameworkEvent(int kind, Vector3 pos, float a, int b)
        {
            // Only kind -1 is handled; other kinds are ignored.
            if (kind == -1)
            {
                var theme = Current != null ? Current.Theme : Color.white;
                Vfx.Burst(pos, Color.white, theme, 90, new Vector2(10f, 30f), new Vector2(0.6f, 1.8f), new Vector2(0.5f, 1.1f));
                Vfx.Flash(pos, theme, 60f, 9f, 0.5f);
                CocoaAudio.Bark(pos, 0.7f, 2, 1.25f);
            }
        }

        // ------------------------------------------------------------------
        // CLIENT: the rift. A glowing hoop in the realm's colour opens above
        // the given point; the realm itself builds in ApplyRealmLocal.
        // ------------------------------------------------------------------
        public static void BeginShiftLocal(int index, int number, int total, Vector3 at)
        {
            // Rift visuals are cosmetic, so a failure is logged and swallowed and the shift goes
            // on.
            try
            {
                var realm = Get(index);
                var theme = realm != null ? realm.Theme : Color.white;

                // The hoop sits 12 units above the point given, and the convergence burst below
                // targets the same spot.
                var hoop = Fx.Hoop(null, at + Vector3.up * 12f, 18f, 0.9f,
                    Fx.Glow(new Color(theme.r, theme.g, theme.b, 0.85f)),
                    Quaternion.LookRotation(Vector3.back), 40);
                Fx.Disc(hoop.transform, Vector3.zero, 17.5f,
                    Fx.Glow(new Color(theme.r * 0.5f, theme.g * 0.5f, theme.b * 0.5f, 0.55f)), 48,
                    Quaternion.Euler(90f, 0f, 0f));
                Fx.NoShadows(hoop);
                hoop.AddComponent<Spin>().axis = Vector3.forward;
                hoop.AddComponent<FadeAway>().delay = 2.2f;

                Vfx.Converge(at + Vector3.up * 12f, theme, Color.white, 40f, 2f);
                GauntletHud.Ensure();
            }
            catch (Exception e) { Log.Warning("Realm rift failed: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // CLIENT: build a realm's geometry on every machine.
        // ------------------------------------------------------------------
        internal static Transform SetRoot => setRoot;
        private static Transform setRoot;
        private static GauntletLocal runner;

        public static void ApplyRealmLocal(int index, int number, int total)
        {
            // Makes repeat calls for the same realm at the same step do nothing, so a resend does
            // not rebuild the set or teleport players again.
            if (LocalRealm == index && appliedNumber == number) return;

            var realm = Get(index);
            // With no arena root there is nowhere to parent the set, so nothing changes, including
            // LocalRealm.
            if (realm == null || !CocoaArena.Root) return;

            // State is committed before the build runs, so a set that throws still counts as
            // applied and is not retried.
            LocalRealm = index;
            appliedNumber = number;
            RealmStartTime = Time.time;
            RealmZones.Clear();

            // Only one set exists at a time; the previous realm's geometry is torn down first.
            if (setRoot) UnityEngine.Object.Destroy(setRoot.gameObject);
            setRoot = new GameObject("Realm_" + realm.Title).transform;
            setRoot.SetParent(CocoaArena.Root, false);

            try
            {
                // Floor skin: a coloured disc draped over the arena floor, so
                // every realm reads as a different level under the same props.
                var floor = realm.Palette.Floor;
                // A palette floor alpha at or near zero means this realm adds no floor skin.
                if (floor.a > 0.01f)
                    Fx.Disc(setRoot, Vector3.up * 0.05f, 119.6f,
                        Fx.Mat(new Color(floor.r, floor.g, floor.b), 0.2f, 0f), 72).name = "FloorSkin";

                // The seed depends only on the realm index, so every machine builds the same
                // random layout. Realm 2 uses seed 9001 + 262 = 9263.
                realm.BuildSet(setRoot, new System.Random(9001 + index * 131));
                // Pushes the new colliders into physics before the players are teleported onto
                // them later in this method.
                Physics.SyncTransforms();
            }
            catch (Exception e) { Log.Warning($"Realm {realm.Title} set failed to build: {e}"); }

            RealmSky.Show(realm);

            // Cocoa on every machine: show this realm's look.
            var phase = CocoaPhaseController.Active;
            if (phase)
            {
                var body = phase.Body;
                var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
                var sv = model ? model.GetComponent<CocoaSuperVisuals>() : null;
                if (sv)
                {
                    try { sv.ShowLook(LookOf(index)); }
                    catch (Exception e) { Log.Warning("Realm look failed: " + e.Message); }
                }
                // This realm's boss name on the nameplate.
                CocoaSuperVisuals.SetBossName(body, BossToken(index));
            }

            // Players step onto fresh ground, deterministic ring by roster order.
            var players = RoR2.CharacterBody.readOnlyInstancesList
                .Where(b => b && CocoaCosmos.IsPlayer(b))
                .OrderBy(b => b.netId.Value)
                .ToList();
            // The ring slot comes from the netId-sorted list, so machines agree on slots. Each
            // machine only moves the bodies it has authority over.
            for (int i = 0; i < players.Count; i++)
            {
                if (!players[i].hasEffectiveAuthority) continue;
                TeleportHelper.TeleportBody(players[i], realm.PlayerSpawn(i, players.Count));
            }

            var hud = GauntletHud.Ensure();
            if (hud) hud.TitleCard(realm, number, total);

            // Per-frame caller for realm effects that want one.
            if (!runner && CocoaArena.Root)
                runner = CocoaArena.Root.gameObject.AddComponent<GauntletLocal>();

            Log.Info($"Realm {number}/{total}: {realm.Title}");
        }

        public static void LocalShutdown()
        {
            // Leaves the runner in place; with LocalRealm at -1 it finds no current realm and does
            // nothing.
            if (setRoot) UnityEngine.Object.Destroy(setRoot.gameObject);
            setRoot = null;
            LocalRealm = -1;
            appliedNumber = -1;
            RealmZones.Clear();
            RealmSky.Hide();
            GauntletHud.Remove();
        }

        // ------------------------------------------------------------------
        // The attack of a random already-cleared realm, aimed at target.
        // ------------------------------------------------------------------
        public static EntityState MakeSignature(RoR2.CharacterBody target)
        {
            var host = GauntletHost.Instance;
            // Returns null until at least one realm has been cleared, and outside a live host.
            if (!host || Inherited.Count == 0 || !target) return null;
            // Int Range is max-exclusive, so this picks uniformly among the cleared realms.
            var realm = Get(Inherited[UnityEngine.Random.Range(0, Inherited.Count)]);
            if (realm == null) return null;
            return host.MakeAttack(realm, realm.SignatureKind, target);
        }

        // ------------------------------------------------------------------
        // A struggle that escapes the trap becomes the first realm shift.
        // ------------------------------------------------------------------
        public static EntityState AfterStruggle(GameObject cocoa)
        {
            var host = cocoa ? cocoa.GetComponent<GauntletHost>() : null;
            var phase = cocoa ? cocoa.GetComponent<CocoaPhaseController>() : null;
            // Begin fails when the order is empty; Cocoa then falls through to the normal ascend.
            if (host && phase && host.Begin())
            {
                // Phase must be 10 before the shift starts, because StartRealm rejects any other
                // phase.
                phase.phase = CocoaPhaseController.GauntletPhase;
                return host.NextState();
            }
            return new CocoaSupremeAscend();
        }
    }
}
