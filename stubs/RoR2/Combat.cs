// Stand-in for the game's characters, damage and combat (not the real one).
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
    public class DamageInfo { }
    public class DamageReport { }
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
    public interface IOnIncomingDamageServerReceiver { }
    public static class Util { }
    public static class GlobalEventManager { }
    public static class TeleportHelper { }
    public static class DotController { }
    public class TeamComponent : MonoBehaviour { }
    public class ChildLocator : MonoBehaviour { }
    public class BlastAttack { }
    public class BullseyeSearch { }
    public class MasterSummon { }
    public class ModelLocator : MonoBehaviour { }
    public class EntityLocator : MonoBehaviour { }
    public class ShakeEmitter : MonoBehaviour { }
    public class SfxLocator : MonoBehaviour { }
    public class SetStateOnHurt : MonoBehaviour { }
    public class DeathRewards : MonoBehaviour { }
    public class CharacterDirection : MonoBehaviour { }
    public class CharacterDeathBehavior : MonoBehaviour { }
    public struct ProcChainMask { }
    public struct DamageTypeCombo { }
    public struct LayerIndex { }
    public struct TeamMask { }
    public struct Wave { }
    [System.Flags] public enum DamageType : uint { Generic = 0 }
    public enum DamageColorIndex : byte { Default }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, NeverHit }
}
namespace RoR2.Skills
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.Projectile
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.Orbs
{
    internal static class NamespaceAnchor { }
}
