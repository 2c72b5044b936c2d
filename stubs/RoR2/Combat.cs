// Stand-in for the game's damage, health and death (not the real one): DamageInfo/DamageReport, a
// HealthComponent whose damage path (TakeDamage -> TakeDamageProcess) applies rejection, crit, armor,
// barrier, shield and health and raises the global damage and death events, and the small data
// components bodies carry (sound locator, death rewards, shake emitter, entity locator).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1u << 0,
        BypassArmor = 1u << 1,
        BypassOneShotProtection = 1u << 2,
        BypassBlock = 1u << 3,
        ClayGoo = 1u << 4,
    }
    public enum DamageColorIndex : byte { Default, Poison, WeakPoint, Item }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, NeverHit }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeCombo(DamageType damageType) => this.damageType = damageType;
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t);
        public static DamageType operator &(DamageTypeCombo c, DamageType t) => c.damageType & t;
        public static DamageTypeCombo operator |(DamageTypeCombo c, DamageType t) => new DamageTypeCombo(c.damageType | t);
        internal bool Has(DamageType t) => (damageType & t) != 0;
    }

    // Which procs have already fired along a chain of hits; stored and handed on.
    public partial struct ProcChainMask
    {
        internal const int Missile = 0;
        public uint mask;
        internal bool HasProc(int proc) => (mask & (1u << proc)) != 0;
        internal void AddProc(int proc) => mask |= 1u << proc;
    }

    public interface IOnIncomingDamageServerReceiver
    {
        void OnIncomingDamageServer(DamageInfo damageInfo);
    }

    public static partial class DotController
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed }
    }

    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public float procCoefficient = 1f;
        public Vector3 position;
        public Vector3 force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public bool rejected;
    }

    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex = TeamIndex.None;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex = TeamIndex.None;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            if (victimBody && victimBody.teamComponent) victimTeamIndex = victimBody.teamComponent.teamIndex;
            attacker = damageInfo?.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            if (attackerBody && attackerBody.teamComponent) attackerTeamIndex = attackerBody.teamComponent.teamIndex;
        }
    }

    public partial class HealthComponent : NetworkBehaviour
    {
        public bool godMode;
        [NonSerialized] private float healthValue, shieldValue, barrierValue;
        [NonSerialized] internal bool filled;
        [NonSerialized] private CharacterBody bodyRef;

        public CharacterBody body => bodyRef ? bodyRef : (bodyRef = GetComponent<CharacterBody>());
        public float health => healthValue;
        // Every write of health goes through this setter (the damage path included), so a hook on it sees them all.
        public float Networkhealth { get => healthValue; set => healthValue = value; }
        public float shield => shieldValue;
        public float barrier => barrierValue;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => fullCombinedHealth;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;

        // Fills health and shield the first time the body's stats are known.
        internal void Fill()
        {
            filled = true;
            Networkhealth = fullHealth;
            shieldValue = fullShield;
        }

        // Keeps health within a changed maximum: a raised maximum adds its gain, a lowered one caps.
        internal void OnMaxChanged(float oldMaxHealth, float oldMaxShield)
        {
            if (!filled) { Fill(); return; }
            if (!alive) return;
            if (fullHealth > oldMaxHealth) Networkhealth = health + (fullHealth - oldMaxHealth);
            else if (health > fullHealth) Networkhealth = Mathf.Max(1f, fullHealth);
            if (fullShield > oldMaxShield) shieldValue += fullShield - oldMaxShield;
            shieldValue = Mathf.Min(shieldValue, fullShield);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            TakeDamageProcess(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || godMode) return;
            CharacterBody victim = body;
            if (victim && victim.HasInvincibility) damageInfo.rejected = true;
            foreach (IOnIncomingDamageServerReceiver receiver in GetComponents<IOnIncomingDamageServerReceiver>())
                receiver.OnIncomingDamageServer(damageInfo);
            if (damageInfo.rejected) return;

            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= 2f;
            Inventory attackerItems = attackerBody ? attackerBody.inventory : null;
            int crowbars = attackerItems ? attackerItems.GetItemCount(RoR2Content.Items.Crowbar) : 0;
            if (crowbars > 0 && combinedHealth >= fullCombinedHealth * 0.9f) damage *= 1f + 0.75f * crowbars;
            if (!damageInfo.damageType.Has(DamageType.BypassArmor) && victim)
            {
                float armor = victim.armor;
                damage *= armor >= 0f ? 1f - armor / (armor + 100f) : 2f - 100f / (100f - armor);
            }
            damage = Mathf.Max(0f, damage);
            float before = combinedHealth;

            // Only the NonLethal and BypassArmor flags change the outcome in this stub. Nothing
            // blocks a hit and nothing guards against one-shots, unlike the game, where a block
            // can cancel the hit and one-shot protection keeps a player alive from high health
            // unless BypassBlock or BypassOneShotProtection is set.
            float rest = damage;
            if (barrierValue > 0f && rest > 0f)
            {
                float taken = Mathf.Min(rest, barrierValue);
                barrierValue -= taken;
                rest -= taken;
            }
            if (shieldValue > 0f && rest > 0f)
            {
                float taken = Mathf.Min(rest, shieldValue);
                shieldValue -= taken;
                rest -= taken;
            }
            if (rest > 0f)
            {
                float newHealth = health - rest;
                if (damageInfo.damageType.Has(DamageType.NonLethal)) newHealth = Mathf.Max(1f, newHealth);
                Networkhealth = Mathf.Max(0f, newHealth);
            }

            if (victim) victim.OnTookDamage();
            if (attackerBody) attackerBody.OnDealtDamage();
            if (victim && victim.characterMotor && damageInfo.force != Vector3.zero) victim.characterMotor.ApplyForce(damageInfo.force);

            var report = new DamageReport(damageInfo, this, damage, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) Die(report);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            Networkhealth = Mathf.Min(health + amount, fullHealth);
            return health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrierValue = Mathf.Clamp(barrierValue + value, 0f, fullBarrier);
        }

        // Kills outright: no rejection, armor or health hooks apply.
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var info = new DamageInfo
            {
                attacker = killerOverride, inflictor = inflictorOverride, damage = combinedHealth,
                position = transform.position, damageType = damageType, procCoefficient = 0f,
            };
            float before = combinedHealth;
            barrierValue = 0f;
            shieldValue = 0f;
            Networkhealth = 0f;
            Die(new DamageReport(info, this, before, before));
        }

        private void Die(DamageReport report)
        {
            CharacterBody victim = body;
            GlobalEventManager.OnCharacterDeath(report);
            if (!victim) return;
            var sfx = victim.GetComponent<SfxLocator>();
            if (sfx && !string.IsNullOrEmpty(sfx.deathSound)) Util.PlaySound(sfx.deathSound, gameObject);
            var deathBehavior = victim.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior) deathBehavior.OnDeath();
            else Destroy(victim.gameObject);
            if (victim.master) victim.master.OnBodyDeath(victim);
        }

        private void FixedUpdate()
        {
            if (!alive) return;
            float dt = Time.fixedDeltaTime;
            CharacterBody b = body;
            if (b && b.regen != 0f && (b.regen < 0f || health < fullHealth))
                Networkhealth = Mathf.Clamp(health + b.regen * dt, 1f, Mathf.Max(1f, fullHealth));
            if (barrierValue > 0f) barrierValue = Mathf.Max(0f, barrierValue - fullBarrier / 30f * dt);
            if (b && b.outOfDanger && shieldValue < fullShield) shieldValue = Mathf.Min(fullShield, shieldValue + fullShield * 0.5f * dt);
        }
    }

    // Raises the game-wide damage and death events; its on-hit calls proc the attacker's on-hit items:
    // AtG Missile (10% chance: a hit for 300% of the damage per stack) and Brilliant Behemoth (a blast of
    // 60% of the damage, radius 1.5 + 2.5 per stack).
    public partial class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        private void OnEnable() { if (!instance) instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }

        private static Inventory ProcItems(DamageInfo damageInfo, out CharacterBody attackerBody)
        {
            attackerBody = damageInfo != null && damageInfo.procCoefficient > 0f && !damageInfo.rejected && damageInfo.attacker
                ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            return attackerBody ? attackerBody.inventory : null;
        }

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            Inventory items = ProcItems(damageInfo, out CharacterBody attackerBody);
            HealthComponent hc = victim ? victim.GetComponent<HealthComponent>() : null;
            if (!items || !hc || !hc.alive) return;
            int missiles = items.GetItemCount(RoR2Content.Items.Missile);
            if (missiles <= 0 || damageInfo.procChainMask.HasProc(ProcChainMask.Missile)) return;
            if (!Util.CheckRoll(10f * damageInfo.procCoefficient, attackerBody.master)) return;
            ProcChainMask chain = damageInfo.procChainMask;
            chain.AddProc(ProcChainMask.Missile);
            var missile = new DamageInfo
            {
                attacker = damageInfo.attacker, inflictor = damageInfo.attacker, damage = damageInfo.damage * 3f * missiles,
                crit = damageInfo.crit, procCoefficient = 1f, position = hc.body ? hc.body.corePosition : victim.transform.position,
                procChainMask = chain,
            };
            // The missile's damage lands on the victim at once in this stub, unlike the game,
            // which launches a homing missile projectile that deals the damage when it strikes.
            hc.TakeDamage(missile);
            if (missile.rejected) return;
            OnHitEnemy(missile, victim);
            OnHitAll(missile, victim);
        }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
            Inventory items = ProcItems(damageInfo, out CharacterBody attackerBody);
            int behemoths = items ? items.GetItemCount(RoR2Content.Items.Behemoth) : 0;
            if (behemoths <= 0) return;
            new BlastAttack
            {
                attacker = damageInfo.attacker, inflictor = damageInfo.attacker,
                teamIndex = attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None,
                position = damageInfo.position, radius = 1.5f + 2.5f * behemoths, baseDamage = damageInfo.damage * 0.6f,
                crit = damageInfo.crit, procCoefficient = 0f, falloffModel = BlastAttack.FalloffModel.None,
                procChainMask = damageInfo.procChainMask, damageColorIndex = DamageColorIndex.Item,
            }.Fire();
        }

        internal static void ServerDamageDealt(DamageReport report) => Raise(onServerDamageDealt, report);
        internal static void OnCharacterDeath(DamageReport report) => Raise(onCharacterDeathGlobal, report);
        private static void Raise(Action<DamageReport> handlers, DamageReport report)
        {
            if (handlers == null) return;
            foreach (Action<DamageReport> h in handlers.GetInvocationList())
            {
                try { h(report); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    // Sounds play through Util.PlaySound: each play gets an id and is remembered (the last 256).
    public static partial class Util
    {
        private static uint lastSoundId;
        internal static readonly List<(uint id, string sound, GameObject source)> SoundsPlayed = new List<(uint, string, GameObject)>();

        /// <summary>
        /// In this stub no sound reaches an audio engine, unlike the game, which posts the event to
        /// Wwise and returns its playing id. Here the id is only a counter that starts at 1, and 0
        /// means nothing was recorded.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0u;
            uint id = ++lastSoundId;
            SoundsPlayed.Add((id, soundString, gameObject));
            if (SoundsPlayed.Count > 256) SoundsPlayed.RemoveAt(0);
            return id;
        }

        // A percent roll; each 57 Leaf Clover the master holds gives one more try.
        public static bool CheckRoll(float percentChance, CharacterMaster effectiveMaster = null)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            Inventory items = effectiveMaster ? effectiveMaster.inventory : null;
            int tries = 1 + (items ? items.GetItemCount(RoR2Content.Items.Clover) : 0);
            for (int i = 0; i < tries; i++) if (UnityEngine.Random.value * 100f < percentChance) return true;
            return false;
        }
    }

    public partial class SfxLocator : MonoBehaviour
    {
        public string deathSound = "";
        public string barkSound = "";
        public string aliveLoopStart = "";
        public string aliveLoopStop = "";
        private void Start() { if (!string.IsNullOrEmpty(aliveLoopStart)) Util.PlaySound(aliveLoopStart, gameObject); }
        private void OnDestroy() { if (!string.IsNullOrEmpty(aliveLoopStop)) Util.PlaySound(aliveLoopStop, gameObject); }
    }

    public partial class UnlockableDef : ScriptableObject { }
    public partial class PickupDropTable : ScriptableObject { }

    public partial class DeathRewards : MonoBehaviour
    {
        public UnlockableDef logUnlockableDef;
        public PickupDropTable bossDropTable;
    }

    public partial struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    // Camera shake source: stores its wave, radius and duration (nothing is drawn).
    public partial class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;
        public bool amplitudeTimeDecay = true;
        public bool shakeOnStart = true;
        public bool scaleShakeRadiusWithLocalScale;
    }

    // Points an interaction trigger at the object it stands for.
    public partial class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    // Stock bodies carry it; stuns on heavy hits are not stood in.
    public partial class SetStateOnHurt : MonoBehaviour { }
}
namespace RoR2.Skills
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.Projectile
{
    internal static class NamespaceAnchor { }
}
namespace RoR2.Orbs
{
    internal static class NamespaceAnchor { }
}
