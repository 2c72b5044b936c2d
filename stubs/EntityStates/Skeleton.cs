// Stand-in for the game's entity-state framework (not the real game): declarations to be filled from the mod's callers.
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
namespace EntityStates.Captain.Weapon { internal static class NamespaceAnchor { } }
