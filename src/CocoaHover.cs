/*
 * Keeps the body hovering at a set height above the arena centre while its model reports mecha
 * form, acting only on the instance with effective authority. Each physics tick it turns gravity
 * off and sets vertical velocity in proportion to the gap from the target height. Gravity is
 * switched back on only on the tick mecha form ends, and only if the model is then supreme.
 * Transform, death, spawn and ascend states are left alone. Other code can set lowUntil to lower
 * the hover briefly.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>
    /// Keeps Cocoa's mecha form hovering at a fixed height above the arena centre.
    /// </summary>
    public class CocoaHover : MonoBehaviour
    {
        public const float BoosterDepth = 1.3f;
        /// <summary>
        /// The configured hover height plus the 1.3 booster depth; a height of 6 gives 7.3.
        /// </summary>
        public static float Lift { get { return ModConfig.MechaHoverHeight.Value + BoosterDepth; } }
        /// <summary>
        /// A Time.time deadline: until it passes, the hover lift is 0.4 instead of Lift.
        /// </summary>
        public float lowUntil;

        private CharacterBody body;
        private CharacterMotor motor;
        private bool wasMecha;
        private EntityStateMachine machine;

        private void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); machine = EntityStateMachine.FindByCustomName(gameObject, "Body"); }
        /// <summary>
        /// Returns false when the object, its ModelLocator, the model or the CocoaSuperVisuals
        /// component is missing.
        /// </summary>
        public static bool IsMecha(GameObject cocoa)
        {
            var model = cocoa && cocoa.GetComponent<ModelLocator>() ? cocoa.GetComponent<ModelLocator>().modelTransform : null;
            var vis = model ? model.GetComponent<CocoaSuperVisuals>() : null;
            return vis && vis.IsMecha;
        }
        private static bool IsSupreme(GameObject cocoa)
        {
            var model = cocoa && cocoa.GetComponent<ModelLocator>() ? cocoa.GetComponent<ModelLocator>().modelTransform : null;
            var vis = model ? model.GetComponent<CocoaSuperVisuals>() : null;
            return vis && vis.IsSupreme;
        }

        private void FixedUpdate()
        {
            if (!body || !motor || !body.hasEffectiveAuthority) return;
            bool mecha = IsMecha(gameObject);
            if (!mecha && wasMecha && IsSupreme(gameObject)) motor.useGravity = true;
            wasMecha = mecha;
            if (!mecha) return;
            if (body.healthComponent && !body.healthComponent.alive) return;
            var st = machine ? machine.state : null;
            if (st is States.CocoaCorruptTransform || st is States.CocoaDeath || st is States.CocoaSuperTransform || st is States.CocoaSpawn || st is States.CocoaAscend) return;

            motor.useGravity = false;
            motor.airControl = 1f;
            float lift = Time.time < lowUntil ? 0.4f : Lift;
            // Adding half of CapsuleHeight (5.5) lifts the capsule's centre, so its bottom sits at
            // the lift height above the arena.
            float target = CocoaArena.Center.y + lift + CocoaBodyFactory.CapsuleHeight * 0.5f;
            float gap = target - transform.position.y;
            var v = motor.velocity;
            // This is a proportional pull: a gap of 2 below the target gives an upward speed of
            // 10. Any gap beyond 6.4 is capped at 32 in either direction.
            v.y = Mathf.Clamp(gap * 5f, -32f, 32f);
            motor.velocity = v;
            // Ungrounding keeps the motor from snapping back to the floor while it is being
            // lifted.
            if (motor.isGrounded) motor.Motor.ForceUnground(0.1f);
        }
    }
}
