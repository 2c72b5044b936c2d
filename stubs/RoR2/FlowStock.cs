// Stand-in for the game's stock content (not the real game): a few items in their tiers (some with
// their pickup sprite set, some reached through an addressable reference, two from an expansion),
// the buffs the mod uses, item tiers, the expansion, game endings, the scenes with their order and
// destinations, and the English strings of their tokens.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace RoR2
{
    internal static partial class StockContent
    {
        internal static readonly List<ItemDef> items = new List<ItemDef>();
        internal static readonly List<BuffDef> buffs = new List<BuffDef>();
        internal static readonly List<ItemTierDef> tiers = new List<ItemTierDef>();
        internal static readonly List<SceneDef> scenes = new List<SceneDef>();
        internal static readonly List<ExpansionDef> expansions = new List<ExpansionDef>();
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        internal static readonly List<GameObject> masters = new List<GameObject>();
        private static bool registered;

        internal static void Register()
        {
            if (registered) return;
            registered = true;
            MakeDefinitions();
            RegisterPrefabs();
            RegisterScenes();
        }

        // The stock content pack: everything above plus the stock body and master prefabs.
        internal class Provider : IContentPackProvider
        {
            private readonly ContentPack pack = new ContentPack();
            public string identifier => "RoR2.BaseContent";
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                pack.identifier = identifier;
                pack.itemTierDefs.Add(tiers.ToArray());
                pack.itemDefs.Add(items.ToArray());
                pack.buffDefs.Add(buffs.ToArray());
                pack.sceneDefs.Add(scenes.ToArray());
                pack.bodyPrefabs.Add(StockBodyKeys.Select(k => Addressables.LoadAssetAsync<GameObject>(k).WaitForCompletion()).ToArray());
                pack.masterPrefabs.Add(StockMasterKeys.Select(k => Addressables.LoadAssetAsync<GameObject>(k).WaitForCompletion()).ToArray());
                args.ReportProgress(1f);
                yield break;
            }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack.Copy(pack, args.output);
                yield break;
            }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                yield break;
            }
        }

        private static void Strings(params string[] pairs)
        {
            for (int i = 0; i + 1 < pairs.Length; i += 2) Language.stockStrings[pairs[i]] = pairs[i + 1];
        }

        private static T Def<T>(string name) where T : ScriptableObject
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }

        private static Sprite Icon(string name, Color color)
        {
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name };
            tex.SetPixel(0, 0, color);
            tex.Apply();
            // Each icon is a single pixel in its tier colour, not the game's icon artwork.
            return Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
        }

        private static ItemDef Item(string name, ItemTier tier, string displayName, string pickup, bool spriteByReference = false, ExpansionDef expansion = null, bool hidden = false)
        {
            var def = Def<ItemDef>(name);
            def.tier = tier;
            def.hidden = hidden;
            def.requiredExpansion = expansion;
            string token = "ITEM_" + name.ToUpperInvariant();
            def.nameToken = token + "_NAME";
            def.pickupToken = token + "_PICKUP";
            Strings(def.nameToken, displayName, def.pickupToken, pickup);
            if (!hidden)
            {
                Color color = ColorCatalog.GetColor(tiers.FirstOrDefault(t => t.tier == tier)?.colorIndex ?? ColorCatalog.ColorIndex.None);
                if (spriteByReference)
                {
                    // The sprite lives behind an addressable key, as the game's newer items keep it.
                    string key = $"RoR2/{(expansion ? expansion.name : "Base")}/{name}/tex{name}Icon.png";
                    Sprite icon = Icon("tex" + name + "Icon", color);
                    // Unity's Addressables package has no public Register method and resolves keys
                    // only from its built content catalogs, whereas this stub pairs the key with a
                    // function that returns the generated sprite.
                    Addressables.Register(key, () => icon);
                    def.pickupIconSpriteReference = new AssetReference(key);
                }
                else def.pickupIconSprite = Icon("tex" + name + "Icon", color);
            }
            items.Add(def);
            return def;
        }

        private static BuffDef Buff(string name, Color color, bool debuff = false, bool stacks = false, bool hidden = false)
        {
            var def = Def<BuffDef>("bd" + name);
            def.buffColor = color;
            def.isDebuff = debuff;
            def.canStack = stacks;
            def.isHidden = hidden;
            buffs.Add(def);
            return def;
        }

        private static void MakeDefinitions()
        {
            foreach (var (tier, color) in new[]
            {
                (ItemTier.Tier1, ColorCatalog.ColorIndex.Tier1Item), (ItemTier.Tier2, ColorCatalog.ColorIndex.Tier2Item),
                (ItemTier.Tier3, ColorCatalog.ColorIndex.Tier3Item), (ItemTier.Lunar, ColorCatalog.ColorIndex.LunarItem),
                (ItemTier.Boss, ColorCatalog.ColorIndex.BossItem), (ItemTier.VoidTier1, ColorCatalog.ColorIndex.VoidItem),
                (ItemTier.VoidTier2, ColorCatalog.ColorIndex.VoidItem), (ItemTier.VoidTier3, ColorCatalog.ColorIndex.VoidItem),
            })
            {
                var t = Def<ItemTierDef>(tier + "Def");
                t.tier = tier;
                t.colorIndex = color;
                tiers.Add(t);
            }

            var dlc1 = Def<ExpansionDef>("DLC1");
            dlc1.nameToken = "DLC1_NAME";
            dlc1.requiredEntitlement = Def<EntitlementDef>("entitlementDLC1");
            expansions.Add(dlc1);
            Strings("DLC1_NAME", "Survivors of the Void");

            // Only a handful of the game's items are defined here; the game's stock content holds
            // many more.
            RoR2Content.Items.Syringe = Item("Syringe", ItemTier.Tier1, "Soldier's Syringe", "Increase attack speed.");
            RoR2Content.Items.Hoof = Item("Hoof", ItemTier.Tier1, "Paul's Goat Hoof", "Move faster.", spriteByReference: true);
            RoR2Content.Items.Crowbar = Item("Crowbar", ItemTier.Tier1, "Crowbar", "Deal bonus damage to healthy monsters.");
            RoR2Content.Items.Feather = Item("Feather", ItemTier.Tier2, "Hopoo Feather", "Gain an extra jump.", spriteByReference: true);
            RoR2Content.Items.Missile = Item("Missile", ItemTier.Tier2, "AtG Missile Mk. 1", "Chance to fire a missile.");
            RoR2Content.Items.Behemoth = Item("Behemoth", ItemTier.Tier3, "Brilliant Behemoth", "All your attacks explode!");
            RoR2Content.Items.Clover = Item("Clover", ItemTier.Tier3, "57 Leaf Clover", "Luck is on your side.", spriteByReference: true);
            RoR2Content.Items.LunarDagger = Item("LunarDagger", ItemTier.Lunar, "Shaped Glass", "Double your damage... BUT halve your health.");
            RoR2Content.Items.Knurl = Item("Knurl", ItemTier.Boss, "Titanic Knurl", "Boosts health and regeneration.");
            RoR2Content.Items.BoostHp = Item("BoostHp", ItemTier.NoTier, "BoostHp", "", hidden: true);
            Item("BearVoid", ItemTier.VoidTier1, "Safer Spaces", "Block the next source of damage.", spriteByReference: true, expansion: dlc1);
            Item("MissileVoid", ItemTier.VoidTier2, "Plasma Shrimp", "Shield; fire missiles on hit.", expansion: dlc1);

            RoR2Content.Buffs.ArmorBoost = Buff("ArmorBoost", new Color(0.8f, 0.7f, 0.3f));
            RoR2Content.Buffs.CloakSpeed = Buff("CloakSpeed", new Color(0.4f, 0.5f, 1f));
            RoR2Content.Buffs.Energized = Buff("Energized", new Color(1f, 0.8f, 0.2f));
            RoR2Content.Buffs.Entangle = Buff("Entangle", new Color(0.3f, 0.7f, 0.2f), debuff: true);
            RoR2Content.Buffs.FullCrit = Buff("FullCrit", new Color(0.9f, 0.2f, 0.2f));
            RoR2Content.Buffs.HiddenInvincibility = Buff("HiddenInvincibility", Color.white, hidden: true);
            RoR2Content.Buffs.OnFire = Buff("OnFire", new Color(1f, 0.5f, 0.1f), debuff: true, stacks: true);
            RoR2Content.Buffs.Overheat = Buff("Overheat", new Color(1f, 0.3f, 0.1f), stacks: true);
            RoR2Content.Buffs.Poisoned = Buff("Poisoned", new Color(0.4f, 0.9f, 0.2f), debuff: true);
            RoR2Content.Buffs.Slow50 = Buff("Slow50", new Color(0.6f, 0.6f, 0.8f), debuff: true);
            RoR2Content.Buffs.Slow80 = Buff("Slow80", new Color(0.5f, 0.5f, 0.8f), debuff: true);
            RoR2Content.Buffs.WarCryBuff = Buff("WarCryBuff", new Color(0.9f, 0.3f, 0.2f));
            RoR2Content.Buffs.Weak = Buff("Weak", new Color(0.5f, 0.4f, 0.6f), debuff: true);

            RoR2Content.GameEndings.MainEnding = Def<GameEndingDef>("MainEnding");
            Strings("TITLE_SINGLEPLAYER", "Singleplayer", "TITLE_SINGLEPLAYER_DESC", "Play alone.", "TITLE_QUIT", "Quit");
            Strings("DIFFICULTY_BAR_0", "Easy", "DIFFICULTY_BAR_1", "Medium", "DIFFICULTY_BAR_2", "Hard", "DIFFICULTY_BAR_3", "Very Hard",
                "DIFFICULTY_BAR_4", "Insane", "DIFFICULTY_BAR_5", "Impossible", "DIFFICULTY_BAR_6", "I SEE YOU",
                "DIFFICULTY_BAR_7", "I'M COMING FOR YOU", "DIFFICULTY_BAR_8", "HAHAHAHA");

            MakeScenes();
        }

        private static SceneDef Scene(string name, SceneType type, int order, string displayName, string subtitle)
        {
            var def = Def<SceneDef>(name);
            def.cachedName = name;
            def.sceneType = type;
            def.stageOrder = order;
            def.isOfflineScene = type == SceneType.Menu;
            def.validForRandomSelection = type == SceneType.Stage;
            def.shouldIncludeInLogbook = type == SceneType.Stage;
            def.nameToken = "MAP_" + name.ToUpperInvariant() + "_TITLE";
            def.subtitleToken = "MAP_" + name.ToUpperInvariant() + "_SUBTITLE";
            Strings(def.nameToken, displayName, def.subtitleToken, subtitle);
            def.mainTrack = Def<MusicTrackDef>("mu" + name);
            scenes.Add(def);
            return def;
        }

        // Stages of orders 1 to 5, each leading to the stages of the next order; skymeadow (5) leads
        // back to the first stages. The Bazaar and the gold portal's realm are short intermissions.
        private static void MakeScenes()
        {
            Scene("title", SceneType.Menu, 0, "Title", "");
            Scene("lobby", SceneType.Menu, 0, "Lobby", "");
            // Only six of the game's stages are made; in the game, several orders have more stages
            // than these, so each destination group here is smaller.
            var stages = new[]
            {
                Scene("golemplains", SceneType.Stage, 1, "Titanic Plains", "Ancient Pastures"),
                Scene("blackbeach", SceneType.Stage, 1, "Distant Roost", "Sleeping Nest"),
                Scene("goolake", SceneType.Stage, 2, "Abandoned Aqueduct", "Ancient Canals"),
                Scene("frozenwall", SceneType.Stage, 3, "Rallypoint Delta", "Frozen Front"),
                Scene("shipgraveyard", SceneType.Stage, 4, "Siren's Call", "Wreckage Beach"),
                Scene("skymeadow", SceneType.Stage, 5, "Sky Meadow", "Highlands"),
            };
            stages.Last().bossTrack = Def<MusicTrackDef>("muSkymeadowBoss");
            for (int order = 1; order <= Run.StagesPerLoop; order++)
            {
                int next = order % Run.StagesPerLoop + 1;
                var group = Def<SceneCollection>($"sgStage{next}");
                group.sceneDefs = stages.Where(s => s.stageOrder == next).ToArray();
                foreach (SceneDef s in stages.Where(s => s.stageOrder == order)) s.destinationsGroup = group;
            }
            Scene("bazaar", SceneType.Intermission, 0, "Hidden Realm: Bazaar Between Time", "");
            Scene("mysteryspace", SceneType.Intermission, 0, "Hidden Realm: A Moment, Fractured", "");
        }
    }
}
