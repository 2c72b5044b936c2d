using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States;

/// <summary>
/// Shared behaviour for Cocoa's states.
/// </summary>
public abstract class CocoaBaseState : EntityStates.BaseState
{
    /// <summary>
    /// This is static, so the 5s log throttle is shared across every Cocoa state and instance.
    /// </summary>
    private static float nextVisualErrorLog;

    protected CocoaAnimator Anim { get; private set; }
    protected CocoaPhaseController Phase { get; private set; }
    protected CocoaSuperVisuals Visuals { get; private set; }

    protected virtual CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.None;

    public override void OnEnter()
    {
        base.OnEnter();
        Transform model = GetModelTransform();
        if (model)
        {
            Anim = model.GetComponent<CocoaAnimator>();
            Visuals = model.GetComponent<CocoaSuperVisuals>();
        }
        Phase = GetComponent<CocoaPhaseController>();
        // The attack look is shown only for the supreme form and only when the state declares one.
        // OnExit reverts under the same condition.
        if (Visuals && Visuals.IsSupreme && AttackLook != CocoaSuperVisuals.Look.None)
            Safe(() => Visuals.ShowLook(AttackLook));
        if (ModConfig.AutoTest.Value && NetworkServer.active)
            Log.Info("[autotest] " + GetType().Name + (Visuals ? " look=" + Visuals.CurrentLook : ""));
    }

    public override void OnExit()
    {
        if (Visuals && Visuals.IsSupreme && AttackLook != CocoaSuperVisuals.Look.None)
            Safe(Visuals.RequestRevert);
        base.OnExit();
    }

    /// <summary>Seconds before the attack force-returns Cocoa to his main state.</summary>
    protected virtual float Watchdog => 0f;

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // The outer.state check stops a state that is already being replaced from requesting main
        // again. A watchdog of 0 disables the check.
        if (isAuthority && Watchdog > 0f && fixedAge > Watchdog
            && outer.state == this)
        {
            Log.Warning(GetType().Name + $" ran past its {Watchdog:0.#}s limit; returning Cocoa to his main state.");
            outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// Runs a cosmetic block inside its own try/catch and logs (rate-limited)
    /// rather than throwing.
    ///
    /// Visual blocks only — never something that moves the boss.
    /// </summary>
    protected static void Safe(System.Action visual)
    {
        // A failed effect is logged and swallowed so the state's timing and damage logic keep
        // running.
        try { visual(); }
        catch (System.Exception ex)
        {
            // Log at most once per 5s so a failing effect repeated every tick cannot flood the
            // log.
            if (Time.time >= nextVisualErrorLog)
            {
                nextVisualErrorLog = Time.time + 5f;
                Log.Warning("Cocoa visual effect failed: " + ex);
            }
        }
    }

    protected void StopMoving()
    {
        if (inputBank) inputBank.moveVector = Vector3.zero;
        if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        if (characterDirection) characterDirection.moveVector = Vector3.zero;
    }

    protected void FaceTowards(Vector3 point, float degPerSec = 360f)
    {
        if (!characterDirection) return;
        Vector3 to = point - transform.position;
        to.y = 0f;
        // Below 0.1 units of horizontal distance the direction is unreliable, so facing is left
        // unchanged.
        if (to.sqrMagnitude < 0.01f) return;
        // The last argument of 0 keeps the vector's length at 1.
        characterDirection.forward = Vector3.RotateTowards(
            characterDirection.forward, to.normalized, degPerSec * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
    }

    /// <summary>Nearest living body on the player team; none if this boss is on that team.</summary>
    protected static CharacterBody NearestEnemy(Vector3 from, TeamIndex myTeam)
    {
        CharacterBody best = null;
        float bestD = float.MaxValue;
        foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
        {
            // A boss on the player team has no enemies among players, so it returns null.
            if (myTeam == TeamIndex.Player) break;
            CharacterBody b = tc ? tc.body : null;
            if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
            float d = (b.corePosition - from).sqrMagnitude;
            if (d < bestD) { bestD = d; best = b; }
        }
        return best;
    }

    protected Vector3 FlatForward
    {
        get
        {
            Vector3 f = characterDirection ? characterDirection.forward : transform.forward;
            f.y = 0f;
            // A straight-up facing normalizes to zero.
            return f.normalized;
        }
    }

    /// <summary>
    /// Without a team component the boss is treated as a monster.
    /// </summary>
    protected TeamIndex Team => teamComponent ? teamComponent.teamIndex : TeamIndex.Monster;

    /// <summary>
    /// How far to drop the boss so its feet meet the ground: the hover lift
    /// for a mecha body, zero otherwise.
    /// </summary>
    protected float GroundDrop => CocoaHover.IsMecha(gameObject) ? CocoaHover.Lift : 0f;
}
