/*
 * Spawn state: Cocoa stands still in a bark pose with timed invincibility granted by the server,
 * barks once after one second, and the authority moves him to his main state after three seconds.
 * The six-second watchdog is a fallback.
 */
using UnityEngine.Networking;

namespace CocoaBoss.States;

/// <summary>
/// Spawning: brief invuln, one bark, then straight into the fight.
/// </summary>
public class CocoaSpawn : CocoaBaseState
{
    /// <summary>
    /// One duration drives the pose, the invincibility buff and the exit time, so all three end
    /// together.
    /// </summary>
    private const float Duration = 3f;
    private bool barked;

    protected override float Watchdog => 6f;

    public override void OnEnter()
    {
        base.OnEnter();
        Anim?.SetPose(CocoaAnimator.Pose.Bark, Duration, 0.5f);
        if (NetworkServer.active) characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, Duration);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        StopMoving();
        // The flag makes the bark play only once, on the first tick after one second has passed.
        if (!barked && fixedAge > 1f)
        {
            barked = true;
            Anim?.Bark();
            CocoaAudio.Bark(transform.position);
        }
        if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
    }

    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => (EntityStates.InterruptPriority)9;
}
