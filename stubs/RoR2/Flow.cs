// Stand-in for the game's content (not the real game): item, buff, expansion and pickup definitions,
// content packs collected from their providers, the catalogs built from them, entitlements,
// language tokens and chat lines (printed to standard output as "[Chat] text").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }

    public partial class ItemDef : ScriptableObject
    {
        public ItemTier tier = ItemTier.NoTier;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public bool hidden;
        public GameObject pickupModelPrefab;
        public Sprite pickupIconSprite;
        public AssetReference pickupIconSpriteReference;
        public ExpansionDef requiredExpansion;
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
    }

    public partial class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack = true, isDebuff, isHidden;
        public Sprite iconSprite;
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    public partial class EntitlementDef : ScriptableObject { }

    public partial class ExpansionDef : ScriptableObject
    {
        public string nameToken;
        public EntitlementDef requiredEntitlement;
    }

    public partial class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
        public ColorCatalog.ColorIndex colorIndex;
    }

    public partial class GameEndingDef : ScriptableObject { }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object o) => o is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    public partial class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
        public Sprite iconSprite;
    }

    public static partial class ColorCatalog
    {
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, BossItem, VoidItem }
        private static readonly Color[] colors =
        {
            Color.white, new Color(1f, 1f, 1f), new Color(0.47f, 0.8f, 0.31f), new Color(0.89f, 0.27f, 0.22f),
            new Color(0.19f, 0.55f, 1f), new Color(1f, 0.89f, 0.17f), new Color(0.93f, 0.5f, 0.76f),
        };
        public static Color GetColor(ColorIndex i) => (int)i >= 0 && (int)i < colors.Length ? colors[(int)i] : Color.white;
    }

    public static partial class ItemTierCatalog
    {
        internal static readonly List<ItemTierDef> tierDefs = new List<ItemTierDef>();
        public static ItemTierDef GetItemTierDef(ItemTier tier) => tierDefs.FirstOrDefault(d => d && d.tier == tier);
    }

    public static partial class ItemCatalog
    {
        private static ItemDef[] defs = new ItemDef[0];
        public static ItemDef[] allItemDefs => defs;
        internal static int itemCount => defs.Length;
        public static ItemDef GetItemDef(ItemIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
        public static ItemIndex FindItemIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
        internal static void SetItemDefs(IEnumerable<ItemDef> items)
        {
            defs = items.Where(d => d).Distinct().ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].itemIndex = (ItemIndex)i;
        }
    }

    public static partial class BuffCatalog
    {
        private static BuffDef[] defs = new BuffDef[0];
        internal static int buffCount => defs.Length;
        public static BuffDef GetBuffDef(BuffIndex i) => (int)i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
        internal static void SetBuffDefs(IEnumerable<BuffDef> buffs)
        {
            defs = buffs.Where(d => d).Distinct().ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }
    }

    public static partial class PickupCatalog
    {
        private static PickupDef[] defs = new PickupDef[0];
        public static PickupDef GetPickupDef(PickupIndex i) => i.value >= 0 && i.value < defs.Length ? defs[i.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex item) => defs.FirstOrDefault(d => d.itemIndex == item && item != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
        internal static void Build()
        {
            // Only item pickups are built here, one per item in catalog order, so a pickup's index
            // equals its item's index. The game's pickup catalog also holds other kinds of pickup,
            // such as equipment.
            defs = ItemCatalog.allItemDefs.Select((d, i) => new PickupDef
            {
                pickupIndex = new PickupIndex(i),
                itemIndex = d.itemIndex,
                nameToken = d.nameToken,
                iconSprite = d.pickupIconSprite,
            }).ToArray();
        }
    }

    // Body prefabs by index; a body instance is found through the prefab it was cloned from (by name).
    public static partial class BodyCatalog
    {
        private static GameObject[] prefabs = new GameObject[0];
        internal static int bodyCount => prefabs.Length;
        private static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(prefabs, p => p && p.name == bodyName);
        public static BodyIndex FindBodyIndex(GameObject body)
        {
            if (!body) return BodyIndex.None;
            int i = Array.IndexOf(prefabs, body);
            if (i >= 0) return (BodyIndex)i;
            string n = body.name;
            while (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7);
            return FindBodyIndex(n);
        }
        internal static void SetBodyPrefabs(IEnumerable<GameObject> bodies)
        {
            prefabs = bodies.Where(b => b).Distinct().ToArray();
            for (int i = 0; i < prefabs.Length; i++)
            {
                CharacterBody body = prefabs[i].GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)i;
            }
        }
    }

    // Stock content of the stand-in game, filled by RoR2Application.Create (see FlowStock.cs).
    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static ItemDef BoostHp, Syringe, Hoof, Crowbar, Feather, Missile, Behemoth, Clover, LunarDagger, Knurl;
        }
        public static partial class Buffs
        {
            public static BuffDef ArmorBoost, CloakSpeed, Energized, Entangle, FullCrit, HiddenInvincibility, OnFire, Overheat,
                Poisoned, Slow50, Slow80, WarCryBuff, Weak;
        }
        public static partial class GameEndings
        {
            public static GameEndingDef MainEnding;
        }
    }

    public static partial class Language
    {
        internal static readonly Dictionary<string, string> stockStrings = new Dictionary<string, string>();
        public static string GetString(string token)
        {
            if (string.IsNullOrEmpty(token)) return token ?? "";
            string s = R2API.LanguageAPI.Lookup(token);
            if (s != null) return s;
            return stockStrings.TryGetValue(token, out s) ? s : token;
        }
        public static string GetStringFormatted(string token, params object[] args)
        {
            string format = GetString(token);
            if (args == null || args.Length == 0) return format;
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }
    }

    public static partial class Chat
    {

        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;
            public override string ConstructChatString() =>
                Language.GetStringFormatted(baseToken, (paramTokens ?? new string[0]).Select(p => (object)Language.GetString(p)).ToArray());
        }

        /// <summary>
        /// Nothing goes over the network in this stub: the message is only printed on this machine,
        /// where the game sends a broadcast message to every client.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            if (message != null) AddMessage(message.ConstructChatString());
        }
        public static void AddMessage(string message)
        {
            System.Console.WriteLine("[Chat] " + message);
        }
    }
}
namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets ?? new T[0]);
        internal void CopyFrom(NamedAssetCollection<T> other) { items.Clear(); items.AddRange(other.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>();
        public readonly NamedAssetCollection<ItemTierDef> itemTierDefs = new NamedAssetCollection<ItemTierDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
            dest.itemDefs.CopyFrom(src.itemDefs);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.sceneDefs.CopyFrom(src.sceneDefs);
            dest.itemTierDefs.CopyFrom(src.itemTierDefs);
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public abstract class ContentLoadArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float fraction) => progress = Mathf.Clamp01(fraction);
    }
    public partial class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public partial class GetContentPackAsyncArgs : ContentLoadArgs
    {
        public readonly ContentPack output = new ContentPack();
    }
    public partial class FinalizeAsyncArgs : ContentLoadArgs { }

    // Collects the providers (stock first, then those added through collectContentPackProviders),
    // runs each step of each provider to its end, then builds the catalogs from the packs.
    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        private static readonly List<ContentPack> packs = new List<ContentPack>();

        internal static void LoadContentPacks(IContentPackProvider stock)
        {
            var providers = new List<IContentPackProvider> { stock };
            collectContentPackProviders?.Invoke(p => { if (p != null) providers.Add(p); });
            foreach (var p in providers) Step(p, "LoadStaticContentAsync", () => p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            packs.Clear();
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                if (Step(p, "GenerateContentPackAsync", () => p.GenerateContentPackAsync(args)))
                {
                    if (string.IsNullOrEmpty(args.output.identifier)) args.output.identifier = p.identifier;
                    packs.Add(args.output);
                }
            }
            foreach (var p in providers) Step(p, "FinalizeAsync", () => p.FinalizeAsync(new FinalizeAsyncArgs()));

            ItemTierCatalog.tierDefs.Clear();
            ItemTierCatalog.tierDefs.AddRange(packs.SelectMany(x => x.itemTierDefs).Where(d => d));
            ItemCatalog.SetItemDefs(packs.SelectMany(x => x.itemDefs));
            BuffCatalog.SetBuffDefs(packs.SelectMany(x => x.buffDefs));
            PickupCatalog.Build();
            BodyCatalog.SetBodyPrefabs(packs.SelectMany(x => x.bodyPrefabs));
            SceneCatalog.SetSceneDefs(packs.SelectMany(x => x.sceneDefs));
            Debug.Log("Content loaded: " + string.Join(", ", packs.Select(x => x.identifier)) + $" ({ItemCatalog.itemCount} items, "
                + $"{BuffCatalog.buffCount} buffs, {BodyCatalog.bodyCount} bodies, {SceneCatalog.allSceneDefs.Count()} scenes)");
            string Names(IEnumerable<UnityEngine.Object> all) => string.Join(" ", all.Where(o => o).Select(o => o.name));
            foreach (ContentPack pk in packs.Where(x => x.identifier != stock.identifier))
                Debug.Log($"Pack {pk.identifier}: bodies {Names(pk.bodyPrefabs)}; masters {Names(pk.masterPrefabs)}; "
                    + $"entity states {string.Join(" ", pk.entityStateTypes.Select(t => t.Name))}; items {Names(pk.itemDefs)}; "
                    + $"buffs {Names(pk.buffDefs)}; scenes {Names(pk.sceneDefs)}");
        }

        /// <summary>
        /// Each provider step runs to its end inside this one call, and any IEnumerator yielded by
        /// another is run out first. The game instead spreads these loads across frames.
        /// </summary>
        private static bool Step(IContentPackProvider p, string what, Func<IEnumerator> start)
        {
            try
            {
                var stack = new Stack<IEnumerator>();
                stack.Push(start());
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (top == null || !top.MoveNext()) { stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) stack.Push(nested);
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"Content pack provider {p.identifier} failed in {what}: {e}");
                return false;
            }
        }
    }
}
namespace RoR2.EntitlementManagement
{
    // The local user's entitlements: the stand-in owns no expansion.
    public class LocalUserEntitlementTracker
    {
        public bool AnyUserHasEntitlement(EntitlementDef entitlement) => false;
    }

    public static partial class EntitlementManager
    {
        public static LocalUserEntitlementTracker localUserEntitlementTracker { get; } = new LocalUserEntitlementTracker();
    }
}
namespace RoR2.Networking
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.Stats
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.Items
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.EntityLogic
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.CharacterSpeech
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.CameraModes
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.Audio
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.Artifacts
{
    internal static class NamespaceAnchor { }
}
