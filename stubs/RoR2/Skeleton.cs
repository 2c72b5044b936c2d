// Stand-in for the game's own types (not the real game): declarations to be filled from the mod's callers.
using UnityEngine;
namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public class ItemBehavior : MonoBehaviour { }
    }
    public class CharacterMaster : MonoBehaviour { }
    public class CharacterMotor : MonoBehaviour { }
    public class CharacterModel : MonoBehaviour { }
    public class HealthComponent : MonoBehaviour { }
    public class HurtBox : MonoBehaviour { }
    public class HurtBoxGroup : MonoBehaviour { }
    public class InputBankTest : MonoBehaviour { }
    public class Interactor : MonoBehaviour { }
    public class EntityStateMachine : MonoBehaviour { }
    public class TeleporterInteraction : MonoBehaviour { }
    public class Stage : MonoBehaviour { }
    public class DamageInfo { }
    public class DamageReport { }
    public class ItemDef : ScriptableObject { }
    public class BuffDef : ScriptableObject { }
    public class SceneDef : ScriptableObject { }
    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
    public enum Interactability { Disabled, ConditionsNotMet, Available }
    public interface IInteractable { }
    public interface IOnIncomingDamageServerReceiver { }
}
namespace RoR2.ContentManagement
{
    public class ContentPack { }
    public interface IContentPackProvider { }
    public class LoadStaticContentAsyncArgs { }
    public class GetContentPackAsyncArgs { }
    public class FinalizeAsyncArgs { }
    public static class ContentManager { }
}
namespace RoR2.Navigation
{
    public class NodeGraph : ScriptableObject { }
    public class MapNode : MonoBehaviour { }
    public class MapNodeGroup : MonoBehaviour { }
    public class SpawnPoint : MonoBehaviour { }
    [System.Flags] public enum NodeFlags : byte { None = 0 }
    [System.Flags] public enum HullMask { None = 0 }
}
namespace RoR2.Skills { internal static class NamespaceAnchor { } }
namespace RoR2.Projectile { internal static class NamespaceAnchor { } }
namespace RoR2.Networking { internal static class NamespaceAnchor { } }
namespace RoR2.Stats { internal static class NamespaceAnchor { } }
namespace RoR2.Orbs { internal static class NamespaceAnchor { } }
namespace RoR2.Items { internal static class NamespaceAnchor { } }
namespace RoR2.EntityLogic { internal static class NamespaceAnchor { } }
namespace RoR2.EntitlementManagement { public static class EntitlementManager { } }
namespace RoR2.CharacterSpeech { internal static class NamespaceAnchor { } }
namespace RoR2.CameraModes { internal static class NamespaceAnchor { } }
namespace RoR2.Audio { internal static class NamespaceAnchor { } }
namespace RoR2.Artifacts { internal static class NamespaceAnchor { } }
