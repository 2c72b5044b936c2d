// Stand-in for the character-controller library's motor (not the real one): moves its transform, stores
// its capsule size and how long it must stay off the ground.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        internal float CapsuleRadius = 0.5f, CapsuleHeight = 2f, CapsuleYOffset = 1f;
        private float ungroundUntil = float.NegativeInfinity;

        public Vector3 TransientPosition => transform.position;

        // True while a ForceUnground is in effect: the character controller must not snap back to the ground.
        internal bool MustUnground => Time.time < ungroundUntil;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        public void ForceUnground(float time = 0.1f) => ungroundUntil = Time.time + time;

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleRadius = radius;
            CapsuleHeight = height;
            CapsuleYOffset = yOffset;
        }
    }
}
