// Stand-in for the game's own types (not the real game): declarations to be filled from the mod's callers.
using UnityEngine;
namespace RoR2
{
    public static class Chat { }
    public static class Util { }
    public static class RoR2Content { }
    public static class Language { }
    public static class GlobalEventManager { }
    public static class BodyCatalog { }
    public static class TeleportHelper { }
    public static class PickupCatalog { }
    public static class ItemCatalog { }
    public static class ItemTierCatalog { }
    public static class ColorCatalog { }
    public static class RoR2Application { }
    public static class LocalUserManager { }
    public static class PauseManager { }
    public static class SceneCatalog { }
    public static class DotController { }
    public class Console : MonoBehaviour { }
    public class TeamComponent : MonoBehaviour { }
    public class ChildLocator : MonoBehaviour { }
    public class BlastAttack { }
    public class BullseyeSearch { }
    public class MasterSummon { }
    public class ModelLocator : MonoBehaviour { }
    public class EntityLocator : MonoBehaviour { }
    public class PlayerCharacterMasterController : MonoBehaviour { }
    public class BossGroup : MonoBehaviour { }
    public class CombatSquad : MonoBehaviour { }
    public class SceneExitController : MonoBehaviour { }
    public class ShakeEmitter : MonoBehaviour { }
    public class SfxLocator : MonoBehaviour { }
    public class SetStateOnHurt : MonoBehaviour { }
    public class SceneInfo : MonoBehaviour { }
    public class PreGameController : MonoBehaviour { }
    public class NetworkStateMachine : MonoBehaviour { }
    public class GenericInteraction : MonoBehaviour { }
    public class DeathRewards : MonoBehaviour { }
    public class CharacterDirection : MonoBehaviour { }
    public class CharacterDeathBehavior : MonoBehaviour { }
    public class Inventory : MonoBehaviour { }
    public class DirectorCore : MonoBehaviour { }
    public class CameraRigController : MonoBehaviour { }
    public class PickupDropletController : MonoBehaviour { }
    public class Run : MonoBehaviour { }
    public class InfiniteTowerRun : Run { }
    public class RampFog { }
    public struct ProcChainMask { }
    public struct DamageTypeCombo { }
    public struct LayerIndex { }
    public struct TeamMask { }
    public struct Wave { }
    public enum BodyIndex { None = -1 }
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledStage }
    [System.Flags] public enum DamageType : uint { Generic = 0 }
    public enum DamageColorIndex : byte { Default }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, NeverHit }
}
namespace RoR2.UI
{
    public class LanguageTextMeshController : MonoBehaviour { }
    public class DifficultyBarController : MonoBehaviour { }
    public class HGButton : UnityEngine.UI.Button { }
}
namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour { }
    public class AISkillDriver : MonoBehaviour { }
}
