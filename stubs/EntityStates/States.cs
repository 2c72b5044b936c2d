// Stand-in for the game's entity-state machines and AI (not the real one).
using UnityEngine;
namespace EntityStates
{
    public partial class EntityState
    {
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { }
        public virtual void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { }
    }
    public partial class BaseState : EntityState { }
    public partial class GenericCharacterMain : BaseState { }
    public partial class Idle : EntityState { }
    public partial struct SerializableEntityStateType { }
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }
}
namespace EntityStates.Captain.Weapon
{
    internal static class NamespaceAnchor { }
}
namespace RoR2
{
    public partial class InputBankTest : MonoBehaviour { }
    public partial class EntityStateMachine : MonoBehaviour { }
    public partial class NetworkStateMachine : MonoBehaviour { }
}
namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour { }
    public partial class AISkillDriver : MonoBehaviour { }
}
