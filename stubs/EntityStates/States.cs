// Stand-in for the game's entity-state machines and AI (not the real one).
using UnityEngine;
namespace EntityStates
{
    public class EntityState
    {
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { }
        public virtual void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { }
    }
    public class BaseState : EntityState { }
    public class GenericCharacterMain : BaseState { }
    public class Idle : EntityState { }
    public struct SerializableEntityStateType { }
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }
}
namespace EntityStates.Captain.Weapon
{
    internal static class NamespaceAnchor { }
}
namespace RoR2
{
    public class InputBankTest : MonoBehaviour { }
    public class EntityStateMachine : MonoBehaviour { }
    public class NetworkStateMachine : MonoBehaviour { }
}
namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour { }
    public class AISkillDriver : MonoBehaviour { }
}
