// Stand-in for the character-controller library (not the real one).
using UnityEngine;
namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : UnityEngine.MonoBehaviour { }
}
