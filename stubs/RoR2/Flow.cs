// Stand-in for the game's content, catalogs, runs, stages, scenes and interaction (not the real one).
using UnityEngine;
namespace RoR2
{
    public class Interactor : MonoBehaviour { }
    public class TeleporterInteraction : MonoBehaviour { }
    public class Stage : MonoBehaviour { }
    public class ItemDef : ScriptableObject { }
    public class BuffDef : ScriptableObject { }
    public class SceneDef : ScriptableObject { }
    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }
    public enum Interactability { Disabled, ConditionsNotMet, Available }
    public interface IInteractable { }
    public static class Chat { }
    public static class RoR2Content { }
    public static class Language { }
    public static class BodyCatalog { }
    public static class PickupCatalog { }
    public static class ItemCatalog { }
    public static class ItemTierCatalog { }
    public static class ColorCatalog { }
    public static class RoR2Application { }
    public static class LocalUserManager { }
    public static class PauseManager { }
    public static class SceneCatalog { }
    public class Console : MonoBehaviour { }
    public class PlayerCharacterMasterController : MonoBehaviour { }
    public class BossGroup : MonoBehaviour { }
    public class CombatSquad : MonoBehaviour { }
    public class SceneExitController : MonoBehaviour { }
    public class SceneInfo : MonoBehaviour { }
    public class PreGameController : MonoBehaviour { }
    public class GenericInteraction : MonoBehaviour { }
    public class Inventory : MonoBehaviour { }
    public class DirectorCore : MonoBehaviour { }
    public class CameraRigController : MonoBehaviour { }
    public class PickupDropletController : MonoBehaviour { }
    public class Run : MonoBehaviour { }
    public class InfiniteTowerRun : Run { }
    public class RampFog { }
    public enum BodyIndex { None = -1 }
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledStage }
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
    public static class EntitlementManager { }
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
    public class LanguageTextMeshController : MonoBehaviour { }
    public class DifficultyBarController : MonoBehaviour { }
    public class HGButton : UnityEngine.UI.Button { }
}
