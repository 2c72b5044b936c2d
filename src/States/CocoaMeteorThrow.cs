/*
 * Runs a staged meteor attack: three meteors circle a point above Cocoa, each is launched on a
 * staggered clock along an arc to its ground point, and each landing removes its visuals and, on
 * the authority, fires a blast. Every position and timing is worked out from fixedAge on each
 * physics tick, with the per-meteor arrays tracking each meteor's progress. Once all three have
 * landed, Cocoa eases from top down to land, and the server then lifts his invulnerability and
 * schedules the next meteor time.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States;

/// <summary>
/// Three meteors orbit overhead, then get hurled one at a time at their
/// ground targets. Once all have landed, Cocoa descends and returns to his
/// main state.
/// </summary>
public class CocoaMeteorThrow : CocoaBaseState
{
    /// <summary>
    /// Launch times are FirstThrow + i * Gap, so the meteors leave at 0.5 s, 1.7 s and 2.9 s.
    /// </summary>
    private const float FirstThrow = 0.5f;
    private const float Gap = 1.2f;
    private const float DescendTime = 1.6f;
    /// <summary>
    /// The same radius sizes both the ground marker and the blast, so the marker shows the real hit
    /// area.
    /// </summary>
    private const float ImpactRadius = 7.5f;

    public Vector3 land;
    public Vector3 top;

    /// <summary>
    /// Every per-meteor array has three slots, and the loops below count to 3, so changing the
    /// meteor count means changing both.
    /// </summary>
    public Vector3[] impacts = new Vector3[3];
    private readonly MeteorVisual[] meteors = new MeteorVisual[3];
    private readonly GameObject[] markers = new GameObject[3];
    private readonly Vector3[] from = new Vector3[3];
    private readonly float[] launchAt = new float[3];
    private readonly float[] flight = new float[3];
    private readonly float[] arc = new float[3];
    private readonly bool[] launched = new bool[3];
    private readonly bool[] hit = new bool[3];
    /// <summary>
    /// A negative value means the meteors have not all landed yet; it switches the boss from
    /// hovering to descending.
    /// </summary>
    private float allLandedAt = -1f;
    private bool finished;
    private CocoaSuperVisuals visuals;

    protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Human;
    protected override float Watchdog => 18f;

    public override void OnSerialize(NetworkWriter writer)
    {
        // The write order here must match the read order in OnDeserialize exactly: land, top, then
        // impacts 0 to 2.
        base.OnSerialize(writer);
        writer.Write(land); writer.Write(top);
        for (int i = 0; i < 3; i++) writer.Write(impacts[i]);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        land = reader.ReadVector3(); top = reader.ReadVector3();
        for (int i = 0; i < 3; i++) impacts[i] = reader.ReadVector3();
    }

    public override void OnEnter()
    {
        base.OnEnter();
        Transform model = GetModelTransform();
        if (model) visuals = model.GetComponent<CocoaSuperVisuals>();

        // A zero top falls back to the current position, so the orbit centres on wherever the boss
        // is standing.
        if (top == Vector3.zero) top = transform.position;

        if (characterMotor) { characterMotor.useGravity = false; characterMotor.velocity = Vector3.zero; }
        // The 999 s duration holds the pose until it is replaced by the Idle pose set after
        // landing or on exit.
        Anim?.SetPose(CocoaAnimator.Pose.Telekinesis, 999f, 0.5f);

        for (int i = 0; i < 3; i++)
        {
            // Reuse the meteors already held by the visuals; otherwise raise one
            // on the orbit.
            if (visuals && i < visuals.HeldMeteors.Count && visuals.HeldMeteors[i])
                meteors[i] = visuals.HeldMeteors[i];
            else
            {
                int idx = i;
                Safe(() => meteors[idx] = Vfx.Meteor(CocoaMeteor.OrbitPoint(top, idx, 0f)));
            }
            int mi = i;
            Safe(() => markers[mi] = Vfx.GroundMarker(impacts[mi], ImpactRadius));
        }
        // Clearing the list leaves this state as the only holder of the meteors, which it destroys
        // on impact or on exit.
        if (visuals) visuals.HeldMeteors.Clear();

        if (NetworkServer.active)
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_METEOR_THROW" });
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        float e = fixedAge;
        StopMoving();

        // While waiting, the boss bobs 0.4 above and below top. Afterwards, SmoothStep clamps its
        // input, so he stays at top for 0.3 s and then eases to land over DescendTime.
        Vector3 pos = allLandedAt < 0f
            ? top + Vector3.up * Mathf.Sin(e * 2f) * 0.4f
            : Vector3.Lerp(top, land, Mathf.SmoothStep(0f, 1f, (e - allLandedAt - 0.3f) / DescendTime));
        if (isAuthority && characterMotor)
        {
            // Only the authority moves the body; other machines get the position through normal
            // movement sync.
            characterMotor.Motor.SetPosition(pos, true);
            characterMotor.velocity = Vector3.zero;
        }

        int landed = 0;
        for (int i = 0; i < 3; i++)
        {
            // Landed meteors are counted before any impact is processed, so the third landing is
            // only seen on the next tick.
            if (hit[i]) { landed++; continue; }
            MeteorVisual m = meteors[i];

            // Waiting phase: stick to the ring.
            if (!launched[i])
            {
                if (m) m.transform.position = CocoaMeteor.OrbitPoint(top, i, e + 10.6f);
                if (e >= FirstThrow + i * Gap)
                {
                    launched[i] = true;
                    launchAt[i] = e;
                    // If the meteor visual is missing, the throw still starts from the orbit
                    // point, so the timing and the damage go ahead without it.
                    from[i] = m ? m.transform.position : CocoaMeteor.OrbitPoint(top, i, e);
                    float dist = Vector3.Distance(from[i], impacts[i]);
                    // Flight time is distance over speed, with the speed floored at 5 and the
                    // result clamped to 1.5 to 6.5 s. For example, 30 m at speed 10 gives 3 s,
                    // while 30 m at speed 2 uses 5 and gives 6 s.
                    flight[i] = Mathf.Clamp(dist / Mathf.Max(5f, ModConfig.MeteorThrowSpeed.Value), 1.5f, 6.5f);
                    // The arc height is 15% of the distance, capped at 14. For example, 30 m gives
                    // a 4.5 high arc.
                    arc[i] = Mathf.Min(14f, dist * 0.15f);
                    FaceTowards(impacts[i], 9999f);
                    Util.PlaySound("Play_beetle_queen_attack2_shoot", gameObject);
                    Anim?.Bark();
                }
                continue;
            }

            float t = Mathf.Clamp01((e - launchAt[i]) / flight[i]);
            if (m)
            {
                // Travelling phase: a clean parabola; landing is decided by the clock.
                Vector3 p = Vector3.Lerp(from[i], impacts[i], t);
                // 4t(1 - t) is 0 at both ends and 1 at t = 0.5, so the meteor peaks arc[i] above
                // the straight line at mid-flight.
                m.transform.position = p + Vector3.up * arc[i] * 4f * t * (1f - t);
            }
            // The hit flag set in Impact makes this fire only once per meteor, even when its
            // visual is gone.
            if (t >= 1f) Impact(i);
        }

        if (landed == 3 && allLandedAt < 0f)
        {
            allLandedAt = e;
            Anim?.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
        }
        // This matches the end of the descent, which finishes 0.3 s plus DescendTime after the
        // last landing.
        if (allLandedAt >= 0f && !finished && e >= allLandedAt + 0.3f + DescendTime)
        {
            finished = true;
            if (visuals && visuals.RitualShield) visuals.RitualShield.Close();
            if (NetworkServer.active && Phase)
            {
                Phase.invulnerable = false;
                Phase.nextMeteorTime = Time.time + ModConfig.MeteorInterval.Value;
            }
            if (isAuthority) outer.SetNextStateToMain();
        }
    }

    private void Impact(int i)
    {
        hit[i] = true;
        Vector3 at = impacts[i];
        // The visuals are removed on every machine, but damage is dealt only by the authority's
        // BlastAttack.
        if (meteors[i]) Object.Destroy(meteors[i].gameObject);
        if (markers[i]) Object.Destroy(markers[i]);

        Safe(() =>
        {
            Vfx.Burst(at + Vector3.up, new Color(1f, 0.55f, 0.15f), new Color(0.6f, 0.2f, 0.9f), 120,
                new Vector2(8f, 26f), new Vector2(1.2f, 3.5f), new Vector2(0.6f, 1.5f));
            Vfx.Burst(at + Vector3.up * 0.5f, new Color(0.3f, 0.25f, 0.25f, 0.8f), new Color(0.15f, 0.12f, 0.12f, 0.6f), 40,
                new Vector2(3f, 9f), new Vector2(2f, 5f), new Vector2(1.2f, 2.4f));
            Vfx.Flash(at + Vector3.up * 2f, new Color(1f, 0.55f, 0.2f), 45f, 9f, 0.5f);
            ArenaSplit.Shake(0.7f, 0.6f);
        });
        Util.PlaySound("Play_vagrant_R_explode", gameObject);
        if (isAuthority)
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = Team,
                baseDamage = damageStat * ModConfig.MeteorThrowDamage.Value,
                baseForce = 2000f,
                bonusForce = Vector3.up * 1500f,
                position = at,
                radius = ImpactRadius,
                falloffModel = BlastAttack.FalloffModel.SweetSpot,
                crit = RollCrit(),
                procCoefficient = 1f,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
    }

    public override void OnExit()
    {
        foreach (MeteorVisual m in meteors) if (m) Object.Destroy(m.gameObject);
        foreach (GameObject mk in markers) if (mk) Object.Destroy(mk);
        if (visuals && visuals.RitualShield) visuals.RitualShield.Close();
        if (characterMotor) characterMotor.useGravity = true;
        // When the state is left early, for example by the watchdog or an interrupt, this still
        // restores vulnerability and the meteor timer. The finished check avoids doing it a second
        // time.
        if (NetworkServer.active && Phase && !finished)
        {
            Phase.invulnerable = false;
            Phase.nextMeteorTime = Time.time + ModConfig.MeteorInterval.Value;
        }
        Anim?.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
        base.OnExit();
    }

    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => (EntityStates.InterruptPriority)9;
}
