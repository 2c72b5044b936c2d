/*
 * Runs a multi-phase boss fight on the server. Each FixedUpdate ticks gas and infection, checks
 * health against the current phase's threshold and runs the horde, turret and crawl bookkeeping.
 * When a transition or bark is pending, it swaps the Body state machine into the matching state
 * once the current state is interruptible. Health is held above a per-phase floor in three places:
 * OnIncomingDamageServer caps hits, the static ClampHealth clamps health writes, and LateUpdate
 * heals back up; reaching the floor sets pendingTransform, and transforming stays set until
 * EnterPhase runs. Bark treats, grab and banish zones, pedestals, turrets, pups and gas are
 * networked objects that their End/Remove helpers and OnDisable destroy.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss;

/// <summary>
/// Implements IOnIncomingDamageServerReceiver so OnIncomingDamageServer can reject or shrink hits
/// on this body before they are applied.
/// </summary>
public class CocoaPhaseController : MonoBehaviour, IOnIncomingDamageServerReceiver
{
	/// <summary>
	/// Why a bark phase ended; None means it is still open, and RequestStop records only the first
	/// reason.
	/// </summary>
	public enum StopReason
	{
		None,
		Treat,
		Pet,
		Timeout
	}

	/// <summary>
	/// Static handle to the last enabled controller, which ClampHealth reads. OnDisable clears it
	/// only if it still points at this instance, so a newer controller is not unset.
	/// </summary>
	public static CocoaPhaseController Active { get; private set; }

	/// <summary>
	/// Takes the values 1 to 6 and GauntletPhase; HasFloor, Threshold, StageIndex and the phase
	/// switches all key off it.
	/// </summary>
	public int phase = 1;

	/// <summary>
	/// Kept apart from the 1 to 6 sequence; Threshold returns GauntletFloor for it and damage is
	/// handed to GauntletHost.
	/// </summary>
	public const int GauntletPhase = 10;

	public const float GauntletFloor = 0.004f;

	/// <summary>
	/// Descending health fractions at which phase 1 queues a bark, walked in order by nextBark.
	/// </summary>
	private static readonly float[] BarksP1 = new float[3] { 0.8f, 0.6f, 0.4f };

	/// <summary>
	/// Shared empty table so every phase after 1 skips the bark loop without allocating.
	/// </summary>
	private static readonly float[] NoBarks = Array.Empty<float>();

	/// <summary>
	/// While set, OnIncomingDamageServer rejects every hit; EnterPhase clears it.
	/// </summary>
	public bool invulnerable;

	public bool isBarking;

	public StopReason stopReason;

	/// <summary>
	/// This and the next-time fields below are absolute Time.time values before which an attack may
	/// not start; EnterPhase seeds them all from the current time.
	/// </summary>
	public float nextEyeBeamTime;

	public float nextCoughTime;

	public float nextGrabTime;

	/// <summary>
	/// Latch so only the first discombobulate per grab is announced and clears gas; BeginGrab
	/// resets it.
	/// </summary>
	public bool discombobulateRequested;

	public CharacterBody discombobulatedBy;

	public bool needAuraFarm;

	public float nextUIGrabTime;

	public float nextDodgeTime;

	public float nextFlashStepTime;

	public float nextSupremeBarkTime;

	public float nextSupremeUITime;

	public float nextSignatureTime;

	/// <summary>
	/// During the beam struggle HasFloor is false but all damage is rejected; progress comes from
	/// pushes instead.
	/// </summary>
	public bool struggle;

	public float nextPounceTime;

	public float nextSwipeTime;

	public float nextMeteorTime;

	public float meteorStartedAt;

	/// <summary>
	/// Set when the phase 4 transform starts; it removes the phase 4 floor and moves StageIndex
	/// from 4 to 5.
	/// </summary>
	public bool finale;

	public bool finaleResting;

	/// <summary>
	/// Latch so the banish message and zone removal happen once.
	/// </summary>
	public bool banishRequested;

	/// <summary>
	/// Once set, OnIncomingDamageServer lets every hit through unchanged and HasFloor is false.
	/// </summary>
	public bool banished;

	public CharacterBody banishedBy;

	private GameObject banishZone;

	private float testStageSince;

	private List<GameObject> barkObjects = new List<GameObject>();

	private List<CocoaGasCloud> gas = new List<CocoaGasCloud>();

	/// <summary>
	/// Per-player seconds spent in gas; reset after more than 0.4 s outside or when an infection
	/// triggers.
	/// </summary>
	private Dictionary<CharacterBody, float> exposure = new Dictionary<CharacterBody, float>();

	/// <summary>
	/// Per-player seconds continuously outside gas, giving a short grace before exposure resets.
	/// </summary>
	private Dictionary<CharacterBody, float> outOfGas = new Dictionary<CharacterBody, float>();

	/// <summary>
	/// Time.time at which each player's infection stops dealing damage.
	/// </summary>
	private Dictionary<CharacterBody, float> infectedUntil = new Dictionary<CharacterBody, float>();

	public bool phase2 => phase >= 2;

	public CharacterBody Body => body;

	public HealthComponent Health => health;

	/// <summary>
	/// Floor applies in phases 1 to 3, in phase 4 before the finale, in phase 5 and in the
	/// gauntlet, never while banished or struggling; phase 6 has no floor, so the boss can die
	/// there.
	/// </summary>
	public bool HasFloor
	{
		get
		{
			if (!banished && !struggle)
			{
				if (phase <= 3)
				{
					return true;
				}
				if (phase == 4)
				{
					return !finale;
				}
				return phase == 5 || phase == GauntletPhase;
			}
			return false;
		}
	}

	/// <summary>
	/// True from the moment a transition is requested until EnterPhase clears transforming.
	/// </summary>
	public bool TransformPending
	{
		get
		{
			if (!pendingTransform)
			{
				return transforming;
			}
			return true;
		}
	}

	/// <summary>
	/// Only queues a transition in the gauntlet and not mid-transform; FixedUpdate then takes the
	/// next state from NextRealmState.
	/// </summary>
	public void RequestRealmEnd()
	{
		if (phase == GauntletPhase && !transforming)
		{
			pendingTransform = true;
		}
	}

	/// <summary>
	/// Splits phase 5 on a configured percentage. Example: with the setting at 50, combined health
	/// 0.6 gives 60 &gt; 50, so the boss is aura-farming; at 0.5 or below Desperate is true
	/// instead.
	/// </summary>
	public bool AuraFarming
	{
		get
		{
			if (phase == 5 && health)
			{
				return health.combinedHealthFraction * 100f > ModConfig.UIAuraFarmAbove.Value;
			}
			return false;
		}
	}

	public bool Desperate
	{
		get
		{
			if (phase == 5)
			{
				return !AuraFarming;
			}
			return false;
		}
	}

	/// <summary>
	/// Struggle position from 0 to 1, reset to 0.5 by BeginStruggle; FracFromS and SFromFrac
	/// convert it to and from a health fraction.
	/// </summary>
	public float struggleS = 0.5f;

	/// <summary>
	/// Timestamps of struggle pushes; PushRate trims it to the last second.
	/// </summary>
	private readonly Queue<float> pushes = new Queue<float>();

	private List<GameObject> pedestals = new List<GameObject>();

	private List<CharacterMaster> turrets = new List<CharacterMaster>();

	private List<CharacterMaster> pups = new List<CharacterMaster>();

	/// <summary>
	/// Starts at -1 so the first auto-test tick always logs a stage.
	/// </summary>
	private int testStage = -1;

	/// <summary>
	/// Linear stage number used by the test start stage and auto-test: phases 1 to 3 map to
	/// themselves, 4 to 4 or 5 after the finale, 5 to 6 or 7 in the struggle, the gauntlet to 8 and
	/// phase 6 to 9.
	/// </summary>
	private int StageIndex
	{
		get
		{
			if (phase <= 3)
			{
				return phase;
			}
			switch (phase)
			{
			case 4:
				if (!finale)
				{
					return 4;
				}
				return 5;
			case 5:
				if (!struggle)
				{
					return 6;
				}
				return 7;
			case GauntletPhase:
				return 8;
			default:
				return 9;
			}
		}
	}

	private HealthComponent health;

	private CharacterBody body;

	/// <summary>
	/// State machine named "Body"; every transition goes through it, and FixedUpdate stops before
	/// transitions when it is missing.
	/// </summary>
	private EntityStateMachine bodyMachine;

	private float[] Barks
	{
		get
		{
			if (phase == 1)
			{
				return BarksP1;
			}
			return NoBarks;
		}
	}

	/// <summary>
	/// Index into Barks of the next threshold not yet passed; EnterPhase resets it to 0.
	/// </summary>
	private int nextBark;

	private bool pendingBark;

	/// <summary>
	/// Requested transition, set by thresholds, damage handling and ClampHealth; FixedUpdate
	/// consumes it only when the current state is interruptible.
	/// </summary>
	private bool pendingTransform;

	/// <summary>
	/// Set when a transform state is issued and cleared only by EnterPhase; it blocks new threshold
	/// requests and the auto-test skip.
	/// </summary>
	private bool transforming;

	private GameObject discombobulateZone;

	private float infectionTick;

	/// <summary>
	/// Time before which phase 2 may not advance; FixedUpdate zeroes it when jumping ahead to a
	/// test start stage.
	/// </summary>
	private float phase3UnlockTime;

	private bool Phase3Locked
	{
		get
		{
			if (phase == 2)
			{
				return Time.time < phase3UnlockTime;
			}
			return false;
		}
	}

	/// <summary>
	/// During the phase 2 lockout the floor sits one point above the threshold, so health stops
	/// short of it. Example: a threshold of 0.5 gives a floor of 0.51 until the lockout ends.
	/// </summary>
	private float Floor => Threshold + (Phase3Locked ? 0.01f : 0f);

	/// <summary>
	/// Fraction of combined health that triggers the next transition: config percentages over 100
	/// for phases 1 to 4, GauntletFloor for the gauntlet, and the beam-struggle setting for phase 5
	/// and any other phase.
	/// </summary>
	private float Threshold
	{
		get
		{
			if (phase == 1)
			{
				return ModConfig.Phase2Threshold.Value / 100f;
			}
			if (phase == 2)
			{
				return ModConfig.Phase3Threshold.Value / 100f;
			}
			if (phase == 3)
			{
				return ModConfig.Phase4Threshold.Value / 100f;
			}
			if (phase != 4)
			{
				if (phase == GauntletPhase)
				{
					return GauntletFloor;
				}
				return ModConfig.BeamStruggleAt.Value / 100f;
			}
			return ModConfig.FinaleThreshold.Value / 100f;
		}
	}

	/// <summary>
	/// Caches sibling components; a missing health component makes FixedUpdate return right after
	/// the gas update.
	/// </summary>
	private void Awake()
	{
		health = GetComponent<HealthComponent>();
		body = GetComponent<CharacterBody>();
		bodyMachine = EntityStateMachine.FindByCustomName(base.gameObject, "Body");
	}

	private void OnEnable()
	{
		Active = this;
	}

	/// <summary>
	/// Server-side teardown of everything this controller spawned.
	/// </summary>
	private void OnDisable()
	{
		if (Active == this)
		{
			Active = null;
		}
		if (NetworkServer.active)
		{
			EndBarkPhase();
			EndGrab();
			// float.MaxValue squared overflows to infinity, so every cloud is within range and
			// destroyed.
			ClearGas(Vector3.zero, float.MaxValue);
			if (banishZone)
			{
				NetworkServer.Destroy(banishZone);
			}
			RemovePedestals();
		}
	}

	private void FixedUpdate()
	{
		if (!NetworkServer.active)
		{
			return;
		}
		// Runs before the alive check, so clouds keep expiring and infected players keep taking
		// damage after the boss dies.
		UpdateGasAndInfection();
		if (!health || !health.alive)
		{
			return;
		}
		// Read once so the threshold and bark checks below see the same value.
		float combinedHealthFraction = health.combinedHealthFraction;
		int startStage = ModConfig.TestStartPhase.Value;
		// Test start stage: while behind the configured stage and idle, force a transition and
		// drop the phase 2 lockout, stepping forward one stage per transition.
		if (StageIndex < startStage && !transforming && bodyMachine && bodyMachine.state is States.CocoaMain)
		{
			pendingTransform = true;
			phase3UnlockTime = 0f;
		}
		// From test stage 6 on, the resting finale is banished without a player.
		if (startStage >= 6 && finaleResting && !banishRequested)
		{
			RequestBanish(null);
		}
		// From test stage 8 on, one push per tick wins the struggle without players.
		if (startStage >= 8 && struggle)
		{
			pushes.Enqueue(Time.time);
		}
		if (ModConfig.AutoTest.Value)
		{
			AutoTestDrive();
		}
		// The 0.0001 margin counts health left on or just above the threshold by clamping as
		// having reached it.
		if (HasFloor && !transforming && !Phase3Locked && combinedHealthFraction <= Threshold + 0.0001f)
		{
			pendingTransform = true;
		}
		UpdateHorde();
		UpdateTurrets();
		UpdateCrawl();
		float[] barks = Barks;
		// Example: health falling from 0.9 to 0.5 in one tick passes 0.8 and 0.6, advancing
		// nextBark by two but still queuing a single bark.
		while (nextBark < barks.Length && combinedHealthFraction <= barks[nextBark])
		{
			nextBark++;
			if (!pendingTransform)
			{
				pendingBark = true;
			}
		}
		if (!bodyMachine)
		{
			return;
		}
		EntityState state = bodyMachine.state;
		// Transitions outrank barks, and both wait for an interruptible state so a running
		// transform or bark is never replaced.
		if (pendingTransform && IsInterruptible(state))
		{
			pendingTransform = false;
			pendingBark = false;
			transforming = true;
			// Set before the new state is chosen, so HasFloor is already false when the finale or
			// struggle begins.
			if (phase == 4)
			{
				finale = true;
			}
			if (phase == 5)
			{
				BeginStruggle();
			}
			// Phase 5 takes the default beam struggle; the gauntlet asks NextRealmState for its
			// next step.
			EntityState entityState = phase switch
			{
				1 => new States.CocoaSuperTransform(), 
				2 => new States.CocoaCorruptTransform(), 
				3 => new States.CocoaAscend(), 
				4 => new States.CocoaFinaleState(), 
				GauntletPhase => NextRealmState(), 
				_ => new States.CocoaBeamStruggle(), 
			};
			bodyMachine.SetNextState(entityState);
		}
		else if (pendingBark && IsInterruptible(state))
		{
			pendingBark = false;
			bodyMachine.SetNextState(new States.CocoaBark());
		}
	}

	/// <summary>
	/// Lists the states that may be replaced: idle, the regular attacks and the realm stun; any
	/// other state runs until it hands off itself.
	/// </summary>
	private static bool IsInterruptible(EntityState s)
	{
		if (!(s is States.CocoaMain) && !(s is States.CocoaBite) && !(s is States.CocoaLick) && !(s is States.CocoaEyeBeam) && !(s is States.CocoaCough) && !(s is States.CocoaSwipe) && !(s is States.CocoaAuraFarm) && !(s is States.CocoaBlinkStrike) && !(s is States.CocoaAfterimageRush) && !(s is States.CocoaGauntletAttack))
		{
			return s is States.CocoaRealmStunned;
		}
		return true;
	}

	/// <summary>
	/// While GauntletHost is running it supplies the next realm state; otherwise the gauntlet ends
	/// by moving to phase 6, which has no floor.
	/// </summary>
	private EntityState NextRealmState()
	{
		GauntletHost component = GetComponent<GauntletHost>();
		if (component && component.Running)
		{
			return component.NextState();
		}
		phase = 6;
		return new States.CocoaGauntletEnd();
	}

	/// <summary>
	/// The banish zone is spawned only if none exists yet.
	/// </summary>
	public void BeginFinaleResting()
	{
		finaleResting = true;
		if (!banishZone && CocoaContent.BanishZonePrefab)
		{
			banishZone = UnityEngine.Object.Instantiate(CocoaContent.BanishZonePrefab, base.transform.position, Quaternion.identity);
			NetworkServer.Spawn(banishZone);
		}
	}

	/// <summary>
	/// Server only, only while resting and only once; a null caller, as from the test start path,
	/// is announced as "Someone".
	/// </summary>
	public void RequestBanish(CharacterBody by)
	{
		if (NetworkServer.active && finaleResting && !banishRequested)
		{
			banishRequested = true;
			banishedBy = by;
			if (banishZone)
			{
				NetworkServer.Destroy(banishZone);
			}
			banishZone = null;
			Chat.SendBroadcastChat(new Chat.SimpleChatMessage
			{
				baseToken = "COCOA_BANISHED",
				paramTokens = new string[1] { by ? by.GetUserName() : "Someone" }
			});
		}
	}

	public bool crawling;

	/// <summary>
	/// Horizontal distance beyond which, in phase 4, the nearest living player makes the boss
	/// crawl.
	/// </summary>
	public const float CrawlDistance = 26f;

	/// <summary>
	/// Completes a transition: sets the phase, clears transforming and invulnerability, restarts
	/// barks and reseeds every attack timer from now. Only entering phase 2 starts the phase 3
	/// lockout, and phase 6 overrides four timers with its own delays. Stats are marked dirty so
	/// phase-dependent stats refresh.
	/// </summary>
	public void EnterPhase(int phaseIndex)
	{
		phase = phaseIndex;
		transforming = false;
		invulnerable = false;
		nextBark = 0;
		float time = Time.time;
		nextEyeBeamTime = time + 4f;
		nextCoughTime = time + 2f;
		nextGrabTime = time + 6f;
		if (phaseIndex == 2)
		{
			phase3UnlockTime = time + ModConfig.Phase3Lockout.Value;
		}
		nextPounceTime = time + 2.5f;
		nextSwipeTime = time + 1f;
		nextMeteorTime = time + ModConfig.MeteorInterval.Value;
		crawling = false;
		needAuraFarm = false;
		nextUIGrabTime = time + 5f;
		nextDodgeTime = time + 1f;
		// Flash step is ready at once, unlike the other attacks.
		nextFlashStepTime = time;
		nextSupremeBarkTime = time + 25f;
		nextSupremeUITime = time + 4f;
		nextSignatureTime = time + 6f;
		if (phaseIndex == 6)
		{
			nextMeteorTime = time + 14f;
			nextEyeBeamTime = time + 3f;
			nextGrabTime = time + 9f;
			nextCoughTime = time + 5f;
		}
		if (body)
		{
			body.MarkAllStatsDirty();
		}
	}

	public void EnterPhase2()
	{
		EnterPhase(2);
	}

	public void OnIncomingDamageServer(DamageInfo di)
	{
		if (!health || banished)
		{
			return;
		}
		// Invulnerability and the struggle reject hits outright, before any floor logic.
		if (invulnerable || struggle)
		{
			di.rejected = true;
			return;
		}
		// In the gauntlet the whole hit is handed to GauntletHost; the floor logic below is
		// skipped.
		if (phase == GauntletPhase)
		{
			GauntletHost instance = GauntletHost.Instance;
			if (instance)
			{
				instance.OnIncomingDamage(di);
			}
			return;
		}
		// A successful phase 5 dodge has already rejected the hit.
		if (phase == 5 && TryDodge(di))
		{
			return;
		}
		if (!HasFloor)
		{
			return;
		}
		// Headroom is how much combined health lies above the floor.
		float floorHealth = health.fullCombinedHealth * Floor;
		float headroom = health.combinedHealth - floorHealth;
		// At 1 or less the hit is rejected outright and, outside the lockout, a transition is
		// requested.
		if (headroom <= 1f)
		{
			di.rejected = true;
			if (!Phase3Locked)
			{
				pendingTransform = true;
			}
		}
		else
		{
			// Checked before capping. Example: full 1000, Floor 0.5, combined 600 gives headroom
			// 100; a 300 hit requests the transition and is cut to 25.
			if (di.damage >= headroom && !Phase3Locked)
			{
				pendingTransform = true;
			}
			// Capping each hit at a quarter of the headroom makes health approach the floor in
			// shrinking steps rather than skipping past it.
			if (di.damage > headroom * 0.25f)
			{
				di.damage = headroom * 0.25f;
			}
		}
	}

	/// <summary>
	/// Hook for health writes: returns the value unchanged unless it targets the Active boss on the
	/// server while floored and alive.
	/// </summary>
	public static float ClampHealth(float value, HealthComponent hc)
	{
		CocoaPhaseController active = Active;
		if (!active || !hc || active.health != hc || !NetworkServer.active)
		{
			return value;
		}
		if (!active.HasFloor || !hc.alive)
		{
			return value;
		}
		// Only losses are charged against GauntletHost's budget, and only what the budget allows
		// is removed.
		if (active.phase == GauntletPhase && value < hc.health)
		{
			GauntletHost instance = GauntletHost.Instance;
			if (instance && instance.RealmLive)
			{
				value = hc.health - instance.ConsumeBudget(hc.health - value);
			}
		}
		// The floor is converted to plain health by subtracting shield and barrier, never below 1.
		// Example: full 1000, Floor 0.2, shield 50 gives 150, so a write of 100 returns 150 and
		// requests a transition.
		float floorHealth = Mathf.Max(1f, hc.fullCombinedHealth * active.Floor - hc.shield - hc.barrier);
		if (value >= floorHealth)
		{
			return value;
		}
		if (!active.Phase3Locked)
		{
			active.pendingTransform = true;
		}
		return floorHealth;
	}

	/// <summary>
	/// Per-frame backstop on the server: if combined health slipped more than 1 below the floor, it
	/// heals exactly the gap.
	/// </summary>
	private void LateUpdate()
	{
		if (NetworkServer.active && HasFloor && health && health.alive)
		{
			float floorHealth = health.fullCombinedHealth * Floor;
			if (health.combinedHealth < floorHealth - 1f)
			{
				health.Heal(floorHealth - health.combinedHealth, default(ProcChainMask), nonRegen: false);
			}
		}
	}

	/// <summary>
	/// In phase 4 while idle, the boss crawls when every living player is beyond CrawlDistance
	/// horizontally; with no living players nearest stays at MaxValue and crawl is true. Stats are
	/// dirtied only when the flag changes.
	/// </summary>
	private void UpdateCrawl()
	{
		bool crawl = false;
		if (phase == 4 && bodyMachine && bodyMachine.state is States.CocoaMain)
		{
			float nearest = float.MaxValue;
			foreach (TeamComponent teamMember in TeamComponent.GetTeamMembers(TeamIndex.Player))
			{
				CharacterBody characterBody = (teamMember ? teamMember.body : null);
				if (characterBody && characterBody.healthComponent && characterBody.healthComponent.alive)
				{
					Vector3 toPlayer = characterBody.corePosition - base.transform.position;
					toPlayer.y = 0f;
					nearest = Mathf.Min(nearest, toPlayer.magnitude);
				}
			}
			crawl = nearest > CrawlDistance;
		}
		if (crawl != crawling)
		{
			crawling = crawl;
			if (body)
			{
				body.MarkAllStatsDirty();
			}
		}
	}

	/// <summary>
	/// Phase 5 evasion, only when the cooldown has passed, the boss is idle, the hit has an
	/// attacker and a roll falls under the configured chance. The boss teleports 8 to 13 units to a
	/// random side of the attacker line plus 3 units away, placed by CocoaCosmos.OnPlatform.
	/// </summary>
	private bool TryDodge(DamageInfo di)
	{
		if (Time.time < nextDodgeTime || !bodyMachine || !(bodyMachine.state is States.CocoaMain))
		{
			return false;
		}
		if (!di.attacker || UnityEngine.Random.value * 100f >= ModConfig.UIDodgeChance.Value)
		{
			return false;
		}
		nextDodgeTime = Time.time + ModConfig.UIDodgeCooldown.Value;
		di.rejected = true;
		Vector3 away = base.transform.position - di.attacker.transform.position;
		away.y = 0f;
		// Falls back to forward when the attacker stands on the boss, so normalizing a zero vector
		// is avoided.
		if (away.sqrMagnitude < 0.01f)
		{
			away = Vector3.forward;
		}
		away.Normalize();
		Vector3 side = Vector3.Cross(Vector3.up, away) * ((UnityEngine.Random.value < 0.5f) ? (-1f) : 1f);
		Vector3 spot = CocoaCosmos.OnPlatform(base.transform.position + side * UnityEngine.Random.Range(8f, 13f) + away * 3f, 8f);
		CharacterMotor characterMotor = (body ? body.characterMotor : null);
		if (characterMotor)
		{
			characterMotor.Motor.SetPosition(spot);
			characterMotor.velocity = Vector3.zero;
		}
		return true;
	}

	/// <summary>
	/// Makes the boss invulnerable, clears bark, grab and old pedestals, then spawns four pedestals
	/// at CocoaCosmos positions facing back along its forward.
	/// </summary>
	private void BeginStruggle()
	{
		struggle = true;
		struggleS = 0.5f;
		pushes.Clear();
		invulnerable = true;
		EndBarkPhase();
		EndGrab();
		RemovePedestals();
		if (CocoaContent.PedestalPrefab)
		{
			for (int i = 0; i < 4; i++)
			{
				GameObject gameObject = UnityEngine.Object.Instantiate(CocoaContent.PedestalPrefab, CocoaCosmos.PedestalPos(i), Quaternion.LookRotation(-CocoaCosmos.Forward));
				NetworkServer.Spawn(gameObject);
				pedestals.Add(gameObject);
			}
		}
		Chat.SendBroadcastChat(new Chat.SimpleChatMessage
		{
			baseToken = "COCOA_BEAM_BEGIN"
		});
	}

	public void RegisterPush()
	{
		if (NetworkServer.active && struggle)
		{
			pushes.Enqueue(Time.time);
		}
	}

	/// <summary>
	/// Counts pushes in the last second. Example: pushes at 10.0, 10.5 and 11.2 with the time at
	/// 11.3 drop the first and return 2.
	/// </summary>
	public int PushRate()
	{
		while (pushes.Count > 0 && Time.time - pushes.Peek() > 1f)
		{
			pushes.Dequeue();
		}
		return pushes.Count;
	}

	/// <summary>
	/// Maps s from 0 to 1 linearly onto a health fraction from 0.15 down to 0.05; s = 0.5 gives
	/// 0.10.
	/// </summary>
	public static float FracFromS(float s)
	{
		return 0.05f + 0.1f * (1f - Mathf.Clamp01(s));
	}

	/// <summary>
	/// Clamped inverse of FracFromS: 0.10 gives 0.5 and anything at or below 0.05 gives 1.
	/// </summary>
	public static float SFromFrac(float f)
	{
		return Mathf.Clamp01(1f - (f - 0.05f) / 0.1f);
	}

	/// <summary>
	/// Ends the struggle in phase 6 with health at 5% of full health, at least 1; invulnerable
	/// remains set, so hits are rejected until EnterPhase clears it.
	/// </summary>
	public void WinStruggle()
	{
		if (struggle)
		{
			struggle = false;
			RemovePedestals();
			phase = 6;
			invulnerable = true;
			if (health)
			{
				health.Networkhealth = Mathf.Max(1f, health.fullHealth * 0.05f);
			}
			Chat.SendBroadcastChat(new Chat.SimpleChatMessage
			{
				baseToken = "COCOA_BEAM_WON"
			});
			if (body)
			{
				body.MarkAllStatsDirty();
			}
		}
	}

	private void RemovePedestals()
	{
		foreach (GameObject pedestal in pedestals)
		{
			if (pedestal)
			{
				NetworkServer.Destroy(pedestal);
			}
		}
		pedestals.Clear();
	}

	private bool turretsActive;

	private float turretsStartedAt;

	public bool turretsCleared;

	/// <summary>
	/// Spawns up to 40 turrets evenly on a 106-unit ring around CocoaArena.Center, starting at 90
	/// degrees and facing the center; 4 turrets sit at 90, 180, 270 and 360 degrees. If none spawn
	/// the wave is cleared at once.
	/// </summary>
	public void SpawnTurrets()
	{
		if (turretsActive || !CocoaContent.TurretMasterPrefab)
		{
			return;
		}
		turretsActive = true;
		turretsCleared = false;
		turretsStartedAt = Time.time;
		turrets.Clear();
		int turretCount = Mathf.Clamp(ModConfig.TurretCount.Value, 0, 40);
		for (int i = 0; i < turretCount; i++)
		{
			float f = (i * 360f / Mathf.Max(1, turretCount) + 90f) * (MathF.PI / 180f);
			Vector3 pos = CocoaArena.Center + new Vector3(Mathf.Cos(f), 0f, Mathf.Sin(f)) * 106f;
			pos.y = CocoaArena.Center.y + 2.3f + 0.3f;
			CharacterMaster characterMaster = new MasterSummon
			{
				masterPrefab = CocoaContent.TurretMasterPrefab,
				position = pos,
				rotation = Quaternion.LookRotation(new Vector3(CocoaArena.Center.x - pos.x, 0f, CocoaArena.Center.z - pos.z)),
				ignoreTeamMemberLimit = true,
				teamIndexOverride = TeamIndex.Monster,
				useAmbientLevel = true
			}.Perform();
			if (characterMaster)
			{
				turrets.Add(characterMaster);
			}
		}
		if (turrets.Count == 0)
		{
			turretsActive = false;
			turretsCleared = true;
		}
		Log.Info($"Grand Supreme Cocoa: {turrets.Count} Mini Cocoa turrets spawned.");
	}

	/// <summary>
	/// Drops dead or missing turrets, kills the rest after the configured timeout and marks the
	/// wave cleared once none remain.
	/// </summary>
	private void UpdateTurrets()
	{
		if (!turretsActive)
		{
			return;
		}
		turrets.RemoveAll((CharacterMaster m) => !m || !m.GetBody() || !m.GetBody().healthComponent || !m.GetBody().healthComponent.alive);
		if (Time.time - turretsStartedAt > ModConfig.TurretTimeout.Value)
		{
			foreach (CharacterMaster turret in turrets)
			{
				CharacterBody characterBody = (turret ? turret.GetBody() : null);
				if (characterBody && characterBody.healthComponent)
				{
					characterBody.healthComponent.Suicide();
				}
			}
			turrets.Clear();
		}
		if (turrets.Count == 0)
		{
			turretsActive = false;
			turretsCleared = true;
		}
	}

	/// <summary>
	/// Kills all summoned turrets and pups and shuts down GauntletHost; unlike the timeouts it
	/// leaves the cleared flags unchanged.
	/// </summary>
	public void EndCosmic()
	{
		RemovePedestals();
		foreach (CharacterMaster turret in turrets)
		{
			CharacterBody characterBody = (turret ? turret.GetBody() : null);
			if (characterBody && characterBody.healthComponent && characterBody.healthComponent.alive)
			{
				characterBody.healthComponent.Suicide();
			}
		}
		turrets.Clear();
		turretsActive = false;
		foreach (CharacterMaster pup in pups)
		{
			CharacterBody pupBody = (pup ? pup.GetBody() : null);
			if (pupBody && pupBody.healthComponent && pupBody.healthComponent.alive)
			{
				pupBody.healthComponent.Suicide();
			}
		}
		pups.Clear();
		hordeActive = false;
		GauntletHost component = GetComponent<GauntletHost>();
		if (component)
		{
			component.Shutdown();
		}
	}

	/// <summary>
	/// Auto-test driver: logs each stage change, gives players god mode, kills pups after 6 s and
	/// turrets after 12 s, and pushes the struggle at random.
	/// </summary>
	private void AutoTestDrive()
	{
		GauntletHost component = GetComponent<GauntletHost>();
		// Stage times 100 plus the gauntlet step, so gauntlet step 3 logs as 803.
		int stage = StageIndex * 100 + ((phase == GauntletPhase && component) ? component.Step : 0);
		if (stage != testStage)
		{
			testStage = stage;
			testStageSince = Time.time;
			Log.Info($"[autotest] stage {stage} (phase {phase}, state {((bodyMachine && bodyMachine.state != null) ? bodyMachine.state.GetType().Name : "none")}, health {health.combinedHealthFraction:P0})");
		}
		float sinceStage = Time.time - testStageSince;
		foreach (PlayerCharacterMasterController instance in PlayerCharacterMasterController.instances)
		{
			CharacterBody characterBody = (instance && instance.master) ? instance.master.GetBody() : null;
			if (characterBody && characterBody.healthComponent && !characterBody.healthComponent.godMode)
			{
				characterBody.healthComponent.godMode = true;
			}
		}
		if (hordeActive && Time.time - hordeStartedAt > 6f)
		{
			foreach (CharacterMaster pup in pups)
			{
				CharacterBody pupBody = (pup ? pup.GetBody() : null);
				if (pupBody && pupBody.healthComponent && pupBody.healthComponent.alive)
				{
					pupBody.healthComponent.Suicide();
				}
			}
		}
		if (turretsActive && Time.time - turretsStartedAt > 12f)
		{
			foreach (CharacterMaster turret in turrets)
			{
				CharacterBody turretBody = (turret ? turret.GetBody() : null);
				if (turretBody && turretBody.healthComponent && turretBody.healthComponent.alive)
				{
					turretBody.healthComponent.Suicide();
				}
			}
		}
		// Roughly 40% of ticks add a push.
		if (struggle && UnityEngine.Random.value < 0.4f)
		{
			pushes.Enqueue(Time.time);
		}
		if (phase == GauntletPhase)
		{
			return;
		}
		if (!invulnerable && !transforming && bodyMachine && !(bodyMachine.state is States.CocoaSpawn) && health.alive)
		{
			// A stage idle past 12 s (35 s in phase 5, 40 s in phase 6) is skipped: phase 6 kills
			// the boss, floored stages drop health just under the threshold.
			if (sinceStage > ((phase == 5) ? 35f : ((phase == 6) ? 40f : 12f)))
			{
				testStageSince = Time.time;
				if (phase == 6)
				{
					Log.Info("[autotest] finishing Grand Supreme Cocoa");
					health.Suicide();
				}
				else if (HasFloor)
				{
					health.Networkhealth = Mathf.Max(1f, health.fullCombinedHealth * Threshold - 0.5f);
				}
			}
		}
	}

	private bool hordeActive;

	private int hordeBurstsLeft;

	private int hordePerBurst;

	private float hordeNextBurst;

	private float hordeStartedAt;

	public bool hordeCleared;

	/// <summary>
	/// Size grows with each participating player after the first and is split into three bursts,
	/// rounded up. Example: size 10 plus 2 per extra player with 3 players gives 14, so bursts of
	/// 5.
	/// </summary>
	public void BeginHorde()
	{
		if (!hordeActive)
		{
			int players = Mathf.Max(1, Run.instance ? Run.instance.participatingPlayerCount : 1);
			int hordeSize = Mathf.Max(1, ModConfig.HordeSize.Value + ModConfig.HordePerExtraPlayer.Value * (players - 1));
			hordeBurstsLeft = 3;
			hordePerBurst = Mathf.CeilToInt(hordeSize / 3f);
			hordeNextBurst = Time.time;
			hordeStartedAt = Time.time;
			hordeActive = true;
			hordeCleared = false;
			pups.Clear();
		}
	}

	/// <summary>
	/// Bursts fire 5 s apart starting immediately; after the timeout survivors die and remaining
	/// bursts are cancelled. The horde is cleared once all bursts are out and no pup is alive.
	/// </summary>
	private void UpdateHorde()
	{
		if (!hordeActive)
		{
			return;
		}
		if (hordeBurstsLeft > 0 && Time.time >= hordeNextBurst)
		{
			hordeBurstsLeft--;
			hordeNextBurst = Time.time + 5f;
			for (int i = 0; i < hordePerBurst; i++)
			{
				SpawnPup();
			}
		}
		pups.RemoveAll((CharacterMaster m) => !m || !m.GetBody() || !m.GetBody().healthComponent || !m.GetBody().healthComponent.alive);
		if (Time.time - hordeStartedAt > ModConfig.HordeTimeout.Value)
		{
			foreach (CharacterMaster pup in pups)
			{
				CharacterBody characterBody = (pup ? pup.GetBody() : null);
				if (characterBody && characterBody.healthComponent)
				{
					characterBody.healthComponent.Suicide();
				}
			}
			pups.Clear();
			hordeBurstsLeft = 0;
		}
		if (hordeBurstsLeft == 0 && pups.Count == 0)
		{
			hordeActive = false;
			hordeCleared = true;
		}
	}

	/// <summary>
	/// Picks a random point 20 to 43 units from the arena center, moved off the chasm and set to a
	/// fixed height.
	/// </summary>
	private void SpawnPup()
	{
		if (!CocoaContent.PupMasterPrefab)
		{
			return;
		}
		float f = UnityEngine.Random.Range(0f, MathF.PI * 2f);
		float distance = UnityEngine.Random.Range(20f, 43f);
		Vector3 pos = CocoaArena.Center + new Vector3(Mathf.Cos(f) * distance, 0f, Mathf.Sin(f) * distance);
		pos = ArenaSplit.OffChasm(pos, 5f);
		pos.y = CocoaArena.Center.y + 1.5f + 0.3f;
		CharacterMaster characterMaster = new MasterSummon
		{
			masterPrefab = CocoaContent.PupMasterPrefab,
			position = pos,
			rotation = Quaternion.LookRotation(-new Vector3(pos.x, 0f, pos.z).normalized + Vector3.forward * 0.001f),
			ignoreTeamMemberLimit = true,
			teamIndexOverride = TeamIndex.Monster,
			useAmbientLevel = true
		}.Perform();
		if (characterMaster)
		{
			pups.Add(characterMaster);
		}
	}

	/// <summary>
	/// Places one treat per player (at least 1) plus extras, evenly around the center from a random
	/// start with 15 degrees of jitter at 22 to 45 units, and a pet zone at the center. Example: 2
	/// players and 1 extra give 3 treats about 120 degrees apart.
	/// </summary>
	public void BeginBarkPhase(Vector3 center)
	{
		EndBarkPhase();
		stopReason = StopReason.None;
		Chat.SendBroadcastChat(new Chat.SimpleChatMessage
		{
			baseToken = "COCOA_BARK_WARNING"
		});
		int treats = Mathf.Max(1, PlayerCharacterMasterController.instances.Count) + ModConfig.ExtraTreats.Value;
		float startAngle = UnityEngine.Random.Range(0f, 360f);
		for (int i = 0; i < treats; i++)
		{
			float f = (startAngle + i * 360f / treats + UnityEngine.Random.Range(-15f, 15f)) * (MathF.PI / 180f);
			float radius = UnityEngine.Random.Range(22f, 45f);
			Vector3 pos = center + new Vector3(Mathf.Cos(f) * radius, 1.8f, Mathf.Sin(f) * radius);
			pos = ArenaSplit.OffChasm(pos, 4f);
			barkObjects.Add(SpawnNet(CocoaContent.TreatPrefab, pos));
		}
		barkObjects.Add(SpawnNet(CocoaContent.PetZonePrefab, center));
	}

	/// <summary>
	/// Returns null for a missing prefab; the null entries this adds to barkObjects are skipped by
	/// EndBarkPhase.
	/// </summary>
	private static GameObject SpawnNet(GameObject prefab, Vector3 pos)
	{
		if (!prefab)
		{
			return null;
		}
		GameObject gameObject = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
		NetworkServer.Spawn(gameObject);
		return gameObject;
	}

	public void EndBarkPhase()
	{
		foreach (GameObject barkObject in barkObjects)
		{
			if (barkObject)
			{
				NetworkServer.Destroy(barkObject);
			}
		}
		barkObjects.Clear();
	}

	/// <summary>
	/// Only the first stop of an open bark counts; pet and treat stops send different messages.
	/// </summary>
	public void RequestStop(StopReason reason, CharacterBody by)
	{
		if (NetworkServer.active && isBarking && stopReason == StopReason.None)
		{
			stopReason = reason;
			string byName = (by ? by.GetUserName() : "Someone");
			Chat.SimpleChatMessage simpleChatMessage = new Chat.SimpleChatMessage();
			simpleChatMessage.baseToken = ((reason == StopReason.Pet) ? "COCOA_PET_MESSAGE" : "COCOA_TREAT_MESSAGE");
			simpleChatMessage.paramTokens = new string[1] { byName };
			Chat.SendBroadcastChat(simpleChatMessage);
		}
	}

	/// <summary>
	/// Resets the discombobulate latch and spawns the zone only if none exists.
	/// </summary>
	public void BeginGrab(CharacterBody victim)
	{
		discombobulateRequested = false;
		discombobulatedBy = null;
		if (!discombobulateZone)
		{
			discombobulateZone = SpawnNet(CocoaContent.DiscombobulateZonePrefab, base.transform.position);
		}
		Chat.SimpleChatMessage simpleChatMessage = new Chat.SimpleChatMessage();
		simpleChatMessage.baseToken = "COCOA_GRABBED";
		simpleChatMessage.paramTokens = new string[1] { victim ? victim.GetUserName() : "someone" };
		Chat.SendBroadcastChat(simpleChatMessage);
	}

	public void EndGrab()
	{
		if (discombobulateZone)
		{
			NetworkServer.Destroy(discombobulateZone);
		}
		discombobulateZone = null;
	}

	public void RequestDiscombobulate(CharacterBody by)
	{
		if (NetworkServer.active && !discombobulateRequested)
		{
			discombobulateRequested = true;
			discombobulatedBy = by;
			Chat.SimpleChatMessage simpleChatMessage = new Chat.SimpleChatMessage();
			simpleChatMessage.baseToken = "COCOA_DISCOMBOBULATED";
			simpleChatMessage.paramTokens = new string[1] { (by ? by.GetUserName() : "Someone") };
			Chat.SendBroadcastChat(simpleChatMessage);
			ClearGas(base.transform.position, ModConfig.DiscombobulateGasClearRadius.Value);
		}
	}

	/// <summary>
	/// Drops the cloud onto ground found by casting 40 units down from 10 above; with no hit it
	/// spawns in place unless the arena is split. Each cloud gets an expiry and is tracked for
	/// cleanup.
	/// </summary>
	public void SpawnGas(Vector3 pos)
	{
		if (!CocoaContent.GasPrefab)
		{
			return;
		}
		if (Physics.Raycast(pos + Vector3.up * 10f, Vector3.down, out var hitInfo, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
		{
			pos = hitInfo.point;
		}
		else if (ArenaSplit.IsSplit)
		{
			return;
		}
		GameObject gameObject = SpawnNet(CocoaContent.GasPrefab, pos);
		CocoaGasCloud component = gameObject ? gameObject.GetComponent<CocoaGasCloud>() : null;
		if (component)
		{
			component.expireAt = Time.time + ModConfig.GasLifetime.Value;
			gas.Add(component);
		}
	}

	public void ClearGas(Vector3 around, float radius)
	{
		// Iterates backwards so RemoveAt does not skip the next element.
		for (int i = gas.Count - 1; i >= 0; i--)
		{
			CocoaGasCloud cocoaGasCloud = gas[i];
			if (!cocoaGasCloud)
			{
				gas.RemoveAt(i);
			}
			else if ((cocoaGasCloud.transform.position - around).sqrMagnitude <= radius * radius)
			{
				NetworkServer.Destroy(cocoaGasCloud.gameObject);
				gas.RemoveAt(i);
			}
		}
	}

	private void UpdateGasAndInfection()
	{
		float time = Time.time;
		float fixedDeltaTime = Time.fixedDeltaTime;
		for (int i = gas.Count - 1; i >= 0; i--)
		{
			if (!gas[i])
			{
				gas.RemoveAt(i);
			}
			else if (time >= gas[i].expireAt)
			{
				NetworkServer.Destroy(gas[i].gameObject);
				gas.RemoveAt(i);
			}
		}
		float gasRadius = ModConfig.GasRadius.Value;
		float infectAfter = ModConfig.InfectAfterSeconds.Value;
		foreach (TeamComponent teamMember in TeamComponent.GetTeamMembers(TeamIndex.Player))
		{
			CharacterBody characterBody = (teamMember ? teamMember.body : null);
			if (!characterBody || !characterBody.healthComponent || !characterBody.healthComponent.alive)
			{
				continue;
			}
			bool inGas = false;
			foreach (CocoaGasCloud cloud in gas)
			{
				if (cloud)
				{
					Vector3 offset = characterBody.footPosition - cloud.transform.position;
					// A player is inside when within 6 units vertically and within gas radius plus
					// body radius horizontally of a cloud.
					if (!(Mathf.Abs(offset.y) >= 6f) && !(new Vector2(offset.x, offset.z).sqrMagnitude > (gasRadius + characterBody.radius) * (gasRadius + characterBody.radius)))
					{
						inGas = true;
						break;
					}
				}
			}
			// Missing entries read as 0.
			exposure.TryGetValue(characterBody, out var exposed);
			outOfGas.TryGetValue(characterBody, out var outside);
			if (inGas)
			{
				exposed += fixedDeltaTime;
				outside = 0f;
			}
			else
			{
				outside += fixedDeltaTime;
				if (outside > 0.4f)
				{
					exposed = 0f;
				}
			}
			// Example: with infectAfter at 2, 2 s of exposure infects, and exposure restarts so
			// each further 2 s refreshes the infection.
			if (exposed >= infectAfter)
			{
				Infect(characterBody);
				exposed = 0f;
			}
			exposure[characterBody] = exposed;
			outOfGas[characterBody] = outside;
		}
		// Infection damage ticks every 0.5 s, so the per-second percentage is halved per tick.
		infectionTick -= fixedDeltaTime;
		if (!(infectionTick <= 0f))
		{
			return;
		}
		infectionTick = 0.5f;
		List<CharacterBody> ended = new List<CharacterBody>();
		foreach (KeyValuePair<CharacterBody, float> entry in infectedUntil)
		{
			CharacterBody infected = entry.Key;
			if (!infected || !infected.healthComponent || !infected.healthComponent.alive || time >= entry.Value)
			{
				ended.Add(infected);
				continue;
			}
			// Example: 800 combined health at 4% per second takes 16 per tick, bypassing armor and
			// block, with no proc.
			infected.healthComponent.TakeDamage(new DamageInfo
			{
				attacker = base.gameObject,
				inflictor = base.gameObject,
				position = infected.corePosition,
				crit = false,
				procCoefficient = 0f,
				damage = infected.healthComponent.fullCombinedHealth * ModConfig.InfectionDamagePercentPerSecond.Value / 100f * 0.5f,
				damageColorIndex = DamageColorIndex.WeakPoint,
				damageType = DamageType.BypassArmor | DamageType.BypassBlock
			});
		}
		// Removal is deferred because the dictionary cannot change while being enumerated.
		foreach (CharacterBody infected in ended)
		{
			infectedUntil.Remove(infected);
		}
	}

	/// <summary>
	/// Each call refreshes the end time and buffs; the chat announcement happens only when the
	/// player had no entry.
	/// </summary>
	private void Infect(CharacterBody b)
	{
		float value = ModConfig.InfectionDuration.Value;
		bool isNewInfection = !infectedUntil.ContainsKey(b);
		infectedUntil[b] = Time.time + value;
		if (CocoaContent.InfectionBuff)
		{
			b.AddTimedBuff(CocoaContent.InfectionBuff, value);
		}
		b.AddTimedBuff(RoR2Content.Buffs.Poisoned, value);
		if (isNewInfection)
		{
			Chat.SimpleChatMessage simpleChatMessage = new Chat.SimpleChatMessage();
			simpleChatMessage.baseToken = "COCOA_INFECTED";
			simpleChatMessage.paramTokens = new string[1] { b.GetUserName() };
			Chat.SendBroadcastChat(simpleChatMessage);
		}
	}
}
