// Stand-in for the character-controller library (not the real library): declarations to be filled from the mod's callers.
namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : UnityEngine.MonoBehaviour { }
}
