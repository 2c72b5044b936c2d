// Stand-in for the game's entity-state machines, character input and AI (not the real one): a state
// machine runs one state at a time (OnEnter, FixedUpdate, Update, OnExit), switches to a queued next
// state at the start of its FixedUpdate, honours interrupt priorities, and a plain AI steers a body
// toward the nearest living enemy. One host: every state has authority.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace EntityStates
{
    public partial class EntityState
    {
        public EntityStateMachine outer { get; internal set; }
        protected float fixedAge { get; set; }
        protected float age { get; set; }
        /// <summary>
        /// Always true in this stub; in the game only the side that controls the object over the
        /// network has authority.
        /// </summary>
        protected bool isAuthority => true;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        protected CharacterBody characterBody => Common<CharacterBody>();
        protected CharacterMotor characterMotor => Common<CharacterMotor>();
        protected CharacterDirection characterDirection => Common<CharacterDirection>();
        protected HealthComponent healthComponent => Common<HealthComponent>();
        protected InputBankTest inputBank => Common<InputBankTest>();
        protected TeamComponent teamComponent => Common<TeamComponent>();
        protected ModelLocator modelLocator => Common<ModelLocator>();
        private T Common<T>() where T : Component => outer ? outer.Common<T>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { }
        public virtual void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { }

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected ChildLocator GetModelChildLocator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
        protected static void Destroy(UnityEngine.Object obj, float delay) => UnityEngine.Object.Destroy(obj, delay);
    }

    public partial class BaseState : EntityState
    {
        /// <summary>
        /// The game's BaseState also reads a moveSpeedStat, which this stub does not have.
        /// </summary>
        protected float damageStat, attackSpeedStat, critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
        }

        protected bool RollCrit() => critStat > 0f && UnityEngine.Random.value * 100f < critStat;
    }

    // The plain walking state: the body goes where its input bank points and turns to face that way.
    public partial class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest bank = inputBank;
            Vector3 move = bank ? bank.moveVector : Vector3.zero;
            if (characterMotor) characterMotor.moveDirection = move;
            if (characterDirection) characterDirection.moveVector = move;
        }
    }

    public partial class Idle : EntityState { }

    public partial struct SerializableEntityStateType
    {
        private Type type;
        public SerializableEntityStateType(Type stateType) { type = stateType; }
        public Type stateType { get => type; set => type = value; }
    }

    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }
}
namespace EntityStates.Captain.Weapon
{
    internal static class NamespaceAnchor { }
}
namespace RoR2
{
    using EntityStates;

    public partial class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
        }
        [NonSerialized] public Vector3 moveVector;
        [NonSerialized] public ButtonState jump, sprint;
        [NonSerialized] private Vector3 aim = Vector3.forward;
        public Vector3 aimDirection
        {
            get => aim;
            set { if (value.sqrMagnitude > 1e-8f) aim = value.normalized; }
        }
        public Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body ? body.corePosition : transform.position;
            }
        }

        private void Awake() => aim = transform.forward;
    }

    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType, mainStateType;
        [NonSerialized] private EntityState current, next;
        [NonSerialized] private readonly Dictionary<Type, Component> common = new Dictionary<Type, Component>();

        public EntityState state => current;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine m in gameObject.GetComponents<EntityStateMachine>())
                if (m.customName == customName) return m;
            return null;
        }

        internal T Common<T>() where T : Component
        {
            if (common.TryGetValue(typeof(T), out Component c) && c) return (T)c;
            T found = GetComponent<T>();
            if (found) common[typeof(T)] = found;
            return found;
        }

        internal static EntityState Make(SerializableEntityStateType t) =>
            t.stateType != null ? (EntityState)Activator.CreateInstance(t.stateType) : new Idle();

        public void SetNextState(EntityState newState) => next = newState;
        public void SetNextStateToMain() => SetNextState(Make(mainStateType));

        // Switches at once: the old state's OnExit, then the new state's OnEnter. A failing state is
        // logged so the machine still ends up in the new state.
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            next = null;
            newState.outer = this;
            EntityState old = current;
            if (old != null)
            {
                try { old.OnExit(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            current = newState;
            try { newState.OnEnter(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private void Start()
        {
            if (current == null) SetState(next ?? Make(initialStateType));
        }

        private void FixedUpdate()
        {
            if (next != null) SetState(next);
            current?.FixedUpdate();
        }

        private void Update() => current?.Update();

        private void OnDestroy()
        {
            EntityState old = current;
            current = next = null;
            old?.OnExit();
        }
    }

    public partial class NetworkStateMachine : MonoBehaviour
    {
        /// <summary>
        /// The stub only holds the array; the game's NetworkStateMachine also sends these machines'
        /// state changes over the network.
        /// </summary>
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}
namespace RoR2.CharacterAI
{
    // Plain AI on a master: picks the nearest living body of another team, aims the body's input
    // bank at it and walks toward it until close.
    public partial class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody;
            public HurtBox hurtBox;
        }
        private static readonly TeamIndex[] Teams = { TeamIndex.Player, TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void };
        [NonSerialized] public CharacterMaster master;
        [NonSerialized] public Target currentEnemy = new Target();
        [NonSerialized] public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        [NonSerialized] private float retarget;
        public CharacterBody body => master ? master.GetBody() : null;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            skillDrivers = GetComponents<AISkillDriver>();
        }

        private static bool Alive(CharacterBody b) => b && b.healthComponent && b.healthComponent.alive;

        private void Acquire(CharacterBody self)
        {
            TeamComponent mine = self.GetComponent<TeamComponent>();
            TeamIndex myTeam = mine ? mine.teamIndex : TeamIndex.None;
            CharacterBody best = null;
            float bestD = float.MaxValue;
            foreach (TeamIndex team in Teams)
            {
                if (team == myTeam) continue;
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(team))
                {
                    CharacterBody b = tc ? tc.body : null;
                    if (!Alive(b) || b == self) continue;
                    float d = (b.corePosition - self.corePosition).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = b; }
                }
            }
            currentEnemy.characterBody = best;
            currentEnemy.gameObject = best ? best.gameObject : null;
            currentEnemy.hurtBox = best ? best.mainHurtBox : null;
        }

        /// <summary>
        /// This AI never reads skillDrivers and only aims and walks, whereas the game's BaseAI
        /// chooses its movement and skills through its AISkillDriver components.
        /// </summary>
        private void FixedUpdate()
        {
            CharacterBody self = body;
            if (!Alive(self)) return;
            retarget -= Time.fixedDeltaTime;
            if (retarget <= 0f || !Alive(currentEnemy.characterBody))
            {
                retarget = 0.5f;
                Acquire(self);
            }
            InputBankTest bank = self.GetComponent<InputBankTest>();
            if (!bank) return;
            CharacterBody enemy = currentEnemy.characterBody;
            if (!Alive(enemy)) { bank.moveVector = Vector3.zero; return; }
            Vector3 to = enemy.corePosition - self.corePosition;
            bank.aimDirection = to;
            to.y = 0f;
            bank.moveVector = to.magnitude > enemy.radius + self.radius + 2f ? to.normalized : Vector3.zero;
        }
    }

    public partial class AISkillDriver : MonoBehaviour { }
}
