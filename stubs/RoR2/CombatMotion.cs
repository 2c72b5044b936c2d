// Stand-in for the game's character movement and model parts (not the real one): CharacterMotor moves
// its body by velocity, walk input, root motion and gravity and stands it on world-layer ground;
// CharacterDirection turns the body's model to its walk direction; model and child locators; the
// character model's renderer list (stored, nothing drawn); the death behaviour that starts the body's
// death state.
using System;
using EntityStates;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterMotor : NetworkBehaviour
    {
        internal const float Gravity = -30f;
        public float mass = 100f;
        public float airControl = 0.25f;
        [NonSerialized] public bool useGravity = true;
        [NonSerialized] public Vector3 velocity;
        [NonSerialized] public Vector3 moveDirection;
        [NonSerialized] public Vector3 rootMotion;
        public bool isGrounded { get; private set; }
        [NonSerialized] private float nextGroundCheck;
        [NonSerialized] private Vector3 lastPosition;

        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
        public CapsuleCollider capsuleCollider => GetComponent<CapsuleCollider>();

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            Vector3 dv = force / mass;
            if (isGrounded && !alwaysApply && dv.y < 6f) dv.y = 0f;
            if (dv.y > 0f && Motor) Motor.ForceUnground();
            if (dv.y > 0f) isGrounded = false;
            velocity += dv;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            Vector3 dir = moveDirection;
            dir.y = 0f;
            if (dir.sqrMagnitude > 1f) dir.Normalize();
            Vector3 target = dir * (body ? body.moveSpeed : 0f);
            float accel = (body ? body.acceleration : 0f) * (isGrounded ? 1f : airControl);
            Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), target, accel * dt);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (useGravity && !isGrounded) velocity.y += Gravity * dt;

            KinematicCharacterMotor motor = Motor;
            Vector3 footOffset = body ? transform.position - body.footPosition : Vector3.zero;
            Vector3 oldFoot = transform.position - footOffset;
            // Unlike the game, where the kinematic character motor sweeps the body through the
            // world and stops it at walls, this stub adds velocity and root motion to the position
            // directly and only raycasts down for world ground to stand on.
            Vector3 position = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;

            bool mayLand = useGravity && velocity.y <= 0f && !(motor && motor.MustUnground);
            bool grounded = false;
            if (mayLand && isGrounded && position == transform.position && position == lastPosition && Time.fixedTime < nextGroundCheck)
            {
                velocity.y = 0f;
                grounded = true;
            }
            else if (mayLand)
            {
                nextGroundCheck = Time.fixedTime + 0.25f;
                Vector3 foot = position - footOffset;
                float drop = Mathf.Max(0f, oldFoot.y - foot.y);
                float reach = 0.5f + drop + (isGrounded ? 0.3f : 0.05f);
                Vector3 from = new Vector3(foot.x, foot.y + 0.5f + drop, foot.z);
                if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    position.y = hit.point.y + footOffset.y;
                    velocity.y = 0f;
                    grounded = true;
                }
            }
            isGrounded = grounded;
            if (motor) motor.SetPosition(position);
            else transform.position = position;
            lastPosition = transform.position;
        }
    }

    // Turns the model (or the body) in yaw toward the walk direction, at turnSpeed degrees a second.
    public partial class CharacterDirection : MonoBehaviour
    {
        public float turnSpeed = 360f;
        public Transform targetTransform;
        public Behaviour modelAnimator;
        public bool driveFromRootRotation;
        public RootMotionAccumulator rootMotionAccumulator;
        public Transform overrideAnimatorForwardTransform;
        [NonSerialized] public Vector3 moveVector;
        [NonSerialized] private float yaw;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-8f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        private void Apply()
        {
            Transform t = targetTransform ? targetTransform : transform;
            t.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        private void Awake() => yaw = (targetTransform ? targetTransform : transform).eulerAngles.y;

        private void FixedUpdate()
        {
            Vector3 v = moveVector;
            v.y = 0f;
            if (v.sqrMagnitude < 1e-6f) return;
            float want = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
            yaw = Mathf.MoveTowardsAngle(yaw, want, turnSpeed * Time.fixedDeltaTime);
            Apply();
        }
    }

    public partial class RootMotionAccumulator : MonoBehaviour { }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool autoUpdateModelTransform = true;
        public bool normalizeToFloor;
    }

    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName)
        {
            if (transformPairs == null) return null;
            foreach (NameTransformPair pair in transformPairs)
                if (pair.name == childName) return pair.transform;
            return null;
        }
    }

    // The model's renderers and their default looks, stored; invisibilityCount counts hide requests.
    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public bool autoPopulateLightInfos = true;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        [NonSerialized] public int invisibilityCount;
    }

    // On death: the body's "Body" state machine enters deathState, its other machines go idle. With no
    // death state or no "Body" machine the body is removed.
    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public SerializableEntityStateType deathState;

        public void OnDeath()
        {
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            foreach (EntityStateMachine other in GetComponents<EntityStateMachine>())
                if (other != machine) other.SetNextState(new Idle());
            if (machine && deathState.stateType != null) machine.SetNextState(EntityStateMachine.Make(deathState));
            else Destroy(gameObject);
        }
    }
}
