// Stand-in for the game's characters, damage and combat (not the real one).
using UnityEngine;
namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        public class ItemBehavior : MonoBehaviour { }
    }
    public partial class CharacterMaster : MonoBehaviour { }
    public partial class CharacterMotor : MonoBehaviour { }
    public partial class CharacterModel : MonoBehaviour { }
    public partial class HealthComponent : MonoBehaviour { }
    public partial class HurtBox : MonoBehaviour { }
    public partial class HurtBoxGroup : MonoBehaviour { }
    public partial class DamageInfo { }
    public partial class DamageReport { }
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
    public interface IOnIncomingDamageServerReceiver { }
    public static partial class Util { }
    public static partial class GlobalEventManager { }
    public static partial class TeleportHelper { }
    public static partial class DotController { }
    public partial class TeamComponent : MonoBehaviour { }
    public partial class ChildLocator : MonoBehaviour { }
    public partial class BlastAttack { }
    public partial class BullseyeSearch { }
    public partial class MasterSummon { }
    public partial class ModelLocator : MonoBehaviour { }
    public partial class EntityLocator : MonoBehaviour { }
    public partial class ShakeEmitter : MonoBehaviour { }
    public partial class SfxLocator : MonoBehaviour { }
    public partial class SetStateOnHurt : MonoBehaviour { }
    public partial class DeathRewards : MonoBehaviour { }
    public partial class CharacterDirection : MonoBehaviour { }
    public partial class CharacterDeathBehavior : MonoBehaviour { }
    public partial struct ProcChainMask { }
    public partial struct DamageTypeCombo { }
    public partial struct LayerIndex { }
    public partial struct TeamMask { }
    public partial struct Wave { }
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
