// Stand-in for the game's content, catalogs, runs, stages, scenes and interaction (not the real one).
using UnityEngine;
namespace RoR2
{
    public partial class Interactor : MonoBehaviour { }
    public partial class TeleporterInteraction : MonoBehaviour { }
    public partial class Stage : MonoBehaviour { }
    public partial class ItemDef : ScriptableObject { }
    public partial class BuffDef : ScriptableObject { }
    public partial class SceneDef : ScriptableObject { }
    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }
    public enum Interactability { Disabled, ConditionsNotMet, Available }
    public interface IInteractable { }
    public static partial class Chat { }
    public static partial class RoR2Content { }
    public static partial class Language { }
    public static partial class BodyCatalog { }
    public static partial class PickupCatalog { }
    public static partial class ItemCatalog { }
    public static partial class ItemTierCatalog { }
    public static partial class ColorCatalog { }
    public static partial class RoR2Application { }
    public static partial class LocalUserManager { }
    public static partial class PauseManager { }
    public static partial class SceneCatalog { }
    public partial class Console : MonoBehaviour { }
    public partial class PlayerCharacterMasterController : MonoBehaviour { }
    public partial class BossGroup : MonoBehaviour { }
    public partial class CombatSquad : MonoBehaviour { }
    public partial class SceneExitController : MonoBehaviour { }
    public partial class SceneInfo : MonoBehaviour { }
    public partial class PreGameController : MonoBehaviour { }
    public partial class GenericInteraction : MonoBehaviour { }
    public partial class Inventory : MonoBehaviour { }
    public partial class DirectorCore : MonoBehaviour { }
    public partial class CameraRigController : MonoBehaviour { }
    public partial class PickupDropletController : MonoBehaviour { }
    public partial class Run : MonoBehaviour { }
    public partial class InfiniteTowerRun : Run { }
    public partial class RampFog { }
    public enum BodyIndex { None = -1 }
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledStage }
}
namespace RoR2.ContentManagement
{
    public partial class ContentPack { }
    public interface IContentPackProvider { }
    public partial class LoadStaticContentAsyncArgs { }
    public partial class GetContentPackAsyncArgs { }
    public partial class FinalizeAsyncArgs { }
    public static partial class ContentManager { }
}
namespace RoR2.Navigation
{
    public partial class NodeGraph : ScriptableObject { }
    public partial class MapNode : MonoBehaviour { }
    public partial class MapNodeGroup : MonoBehaviour { }
    public partial class SpawnPoint : MonoBehaviour { }
    [System.Flags] public enum NodeFlags : byte { None = 0 }
    [System.Flags] public enum HullMask { None = 0 }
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
namespace RoR2.EntitlementManagement
{
    public static partial class EntitlementManager { }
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
namespace RoR2.UI
{
    public partial class LanguageTextMeshController : MonoBehaviour { }
    public partial class DifficultyBarController : MonoBehaviour { }
    public partial class HGButton : UnityEngine.UI.Button { }
}
