// Stand-in for the game's characters (not the real one): CharacterBody turns base and per-level stats,
// buffs, items and the R2API stat hooks into current stats; CharacterMaster spawns and owns a body;
// teams, MasterSummon and TeleportHelper.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            IgnoreFallDamage = 1u << 0,
            HasBackstabPassive = 1u << 1,
        }

        // A component an item adds to its holder's body; stack is the item count.
        public class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;

        public string baseNameToken = "";
        public string subtitleNameToken = "";
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isChampion;
        public bool rootMotionInMainState;
        public HurtBox mainHurtBox;
        public Transform coreTransform;

        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public int baseJumpCount = 1;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;

        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }

        [NonSerialized] private bool statsDirty = true;
        [NonSerialized] private float outOfCombatStopwatch = float.PositiveInfinity, outOfDangerStopwatch = float.PositiveInfinity;
        [NonSerialized] private GameObject masterObject;
        [NonSerialized] private readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        [NonSerialized] private readonly List<(BuffDef buff, float until)> timedBuffs = new List<(BuffDef, float)>();
        [NonSerialized] private HealthComponent hcRef;
        [NonSerialized] private TeamComponent teamRef;
        [NonSerialized] private CharacterMotor motorRef;
        [NonSerialized] private InputBankTest inputRef;
        [NonSerialized] private ModelLocator modelLocatorRef;

        public HealthComponent healthComponent => hcRef ? hcRef : (hcRef = GetComponent<HealthComponent>());
        public TeamComponent teamComponent => teamRef ? teamRef : (teamRef = GetComponent<TeamComponent>());
        public CharacterMotor characterMotor => motorRef ? motorRef : (motorRef = GetComponent<CharacterMotor>());
        public InputBankTest inputBank => inputRef ? inputRef : (inputRef = GetComponent<InputBankTest>());
        public ModelLocator modelLocator => modelLocatorRef ? modelLocatorRef : (modelLocatorRef = GetComponent<ModelLocator>());

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        // One host runs everything, so it has authority over every body.
        public bool hasEffectiveAuthority => true;

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition
        {
            get
            {
                var motor = GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
                return motor ? transform.position + transform.up * (motor.CapsuleYOffset - motor.CapsuleHeight * 0.5f) : transform.position;
            }
        }
        public float radius
        {
            get
            {
                var motor = GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
                return motor ? motor.CapsuleRadius : 1f;
            }
        }

        public bool outOfCombat => outOfCombatStopwatch >= 5f;
        internal bool outOfDanger => outOfDangerStopwatch >= 7f;
        internal void OnTookDamage() { outOfDangerStopwatch = 0f; outOfCombatStopwatch = 0f; }
        internal void OnDealtDamage() => outOfCombatStopwatch = 0f;

        internal void SetMaster(CharacterMaster m)
        {
            masterObject = m ? m.gameObject : null;
            OnInventoryChanged();
            RecalculateStats();
        }

        internal void OnInventoryChanged()
        {
            statsDirty = true;
            try { onBodyInventoryChangedGlobal?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private string GetDisplayName() => Language.GetString(baseNameToken);
        // A player has no user name of their own in the stand-in, so it is the body's name.
        public string GetUserName() => GetDisplayName();

        public void MarkAllStatsDirty() => statsDirty = true;

        public void RecalculateStats()
        {
            statsDirty = false;
            CharacterMaster m = master;
            // In this stub the level comes from the master's own level field, kept at least 1 and
            // left unchanged when there is no master, unlike the game, which takes the level of
            // the body's team from the team manager.
            level = m ? Mathf.Max(1f, m.level) : level;
            float lv = level - 1f;
            var args = new R2API.RecalculateStatsAPI.StatHookEventArgs();
            R2API.RecalculateStatsAPI.Apply(this, args);
            var items = new ItemStats(inventory);
            var fx = new BuffStats(this);

            float oldMaxHealth = maxHealth, oldMaxShield = maxShield;
            maxHealth = Mathf.Max(1f, (baseMaxHealth + levelMaxHealth * lv + items.healthAdd)
                * (1f + args.healthMultAdd + items.healthMultAdd) / items.healthDivisor);
            maxShield = Mathf.Max(0f, baseMaxShield + levelMaxShield * lv);
            regen = baseRegen + levelRegen * lv + items.regenAdd;
            float speedMult = 1f + args.moveSpeedMultAdd + fx.moveSpeedMultAdd + items.moveSpeedMultAdd;
            float speedDiv = 1f + args.moveSpeedReductionMultAdd + fx.moveSpeedReductionMultAdd;
            moveSpeed = fx.rooted ? 0f : Mathf.Max(0f, (baseMoveSpeed + levelMoveSpeed * lv) * speedMult / speedDiv);
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            damage = (baseDamage + levelDamage * lv) * items.damageMult * Mathf.Max(0f, 1f + args.damageMultAdd + fx.damageMultAdd);
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv) * (1f + fx.attackSpeedMultAdd + items.attackSpeedMultAdd);
            crit = baseCrit + levelCrit * lv + fx.critAdd;
            armor = baseArmor + levelArmor * lv + fx.armorAdd;

            HealthComponent hc = healthComponent;
            if (hc) hc.OnMaxChanged(oldMaxHealth, oldMaxShield);
        }

        // ---- buffs ----
        public int GetBuffCount(BuffDef buffDef) => buffDef && buffs.TryGetValue(buffDef, out int n) ? n : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public void AddBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            SetBuffCount(buffDef, buffDef.canStack ? GetBuffCount(buffDef) + 1 : 1);
        }
        public void RemoveBuff(BuffDef buffDef) => SetBuffCount(buffDef, GetBuffCount(buffDef) - 1);
        public void SetBuffCount(BuffIndex buffIndex, int count) => SetBuffCount(BuffCatalog.GetBuffDef(buffIndex), count);
        private void SetBuffCount(BuffDef buffDef, int count)
        {
            if (!buffDef) return;
            count = Mathf.Max(0, count);
            if (count == GetBuffCount(buffDef)) return;
            if (count == 0)
            {
                buffs.Remove(buffDef);
                timedBuffs.RemoveAll(t => t.buff == buffDef);
            }
            else buffs[buffDef] = count;
            statsDirty = true;
        }

        // A stacking buff gains a stack with its own timer; a non-stacking one keeps the longer timer.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || duration <= 0f) return;
            float until = Time.fixedTime + duration;
            if (!buffDef.canStack)
            {
                int i = timedBuffs.FindIndex(t => t.buff == buffDef);
                if (i >= 0) { if (timedBuffs[i].until < until) timedBuffs[i] = (buffDef, until); return; }
                if (HasBuff(buffDef)) return;
            }
            timedBuffs.Add((buffDef, until));
            AddBuff(buffDef);
        }

        internal bool HasInvincibility => HasBuff(RoR2Content.Buffs.HiddenInvincibility);

        // Item effects on stats (the stand-in's stock items that change stats).
        private struct ItemStats
        {
            public float healthAdd, healthMultAdd, healthDivisor, regenAdd, moveSpeedMultAdd, attackSpeedMultAdd, damageMult;
            public ItemStats(Inventory inv)
            {
                int Count(ItemDef item) => inv ? inv.GetItemCount(item) : 0;
                int knurl = Count(RoR2Content.Items.Knurl), glass = Count(RoR2Content.Items.LunarDagger);
                healthAdd = 40f * knurl;
                regenAdd = 1.6f * knurl;
                healthMultAdd = 0.1f * Count(RoR2Content.Items.BoostHp);
                healthDivisor = Mathf.Pow(2f, glass);
                damageMult = Mathf.Pow(2f, glass);
                moveSpeedMultAdd = 0.14f * Count(RoR2Content.Items.Hoof);
                attackSpeedMultAdd = 0.15f * Count(RoR2Content.Items.Syringe);
            }
        }

        // Buff effects on stats (the stand-in's stock buffs that change stats).
        private struct BuffStats
        {
            public float moveSpeedMultAdd, moveSpeedReductionMultAdd, attackSpeedMultAdd, damageMultAdd, critAdd, armorAdd;
            public bool rooted;
            public BuffStats(CharacterBody b)
            {
                moveSpeedMultAdd = moveSpeedReductionMultAdd = attackSpeedMultAdd = damageMultAdd = critAdd = armorAdd = 0f;
                rooted = b.HasBuff(RoR2Content.Buffs.Entangle);
                if (b.HasBuff(RoR2Content.Buffs.Slow50)) moveSpeedReductionMultAdd += 0.5f;
                if (b.HasBuff(RoR2Content.Buffs.Slow80)) moveSpeedReductionMultAdd += 0.8f;
                if (b.HasBuff(RoR2Content.Buffs.CloakSpeed)) moveSpeedMultAdd += 0.4f;
                if (b.HasBuff(RoR2Content.Buffs.WarCryBuff)) { moveSpeedMultAdd += 0.5f; attackSpeedMultAdd += 1f; }
                if (b.HasBuff(RoR2Content.Buffs.Energized)) attackSpeedMultAdd += 0.7f;
                if (b.HasBuff(RoR2Content.Buffs.FullCrit)) critAdd += 100f;
                if (b.HasBuff(RoR2Content.Buffs.ArmorBoost)) armorAdd += 200f;
                if (b.HasBuff(RoR2Content.Buffs.Weak)) { armorAdd -= 30f; damageMultAdd -= 0.4f; moveSpeedReductionMultAdd += 0.4f; }
            }
        }

        // ---- items ----
        public T AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            T behavior = GetComponent<T>();
            if (stack > 0)
            {
                if (!behavior)
                {
                    behavior = gameObject.AddComponent<T>();
                    behavior.body = this;
                    behavior.enabled = true;
                }
                behavior.stack = stack;
                return behavior;
            }
            if (behavior) Destroy(behavior);
            return null;
        }

        // ---- lifecycle ----
        private void Awake() => RecalculateStats();
        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);
        private void Start()
        {
            RecalculateStats();
            try { onBodyStartGlobal?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            outOfCombatStopwatch += dt;
            outOfDangerStopwatch += dt;
            if (timedBuffs.Count > 0)
            {
                float now = Time.fixedTime;
                foreach (var t in timedBuffs.Where(t => t.until <= now).ToList())
                {
                    timedBuffs.Remove(t);
                    RemoveBuff(t.buff);
                }
            }
            if (statsDirty) RecalculateStats();
        }
        private void OnDestroy() => instancesList.Remove(this);
    }

    public partial class CharacterMaster : NetworkBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool destroyOnBodyDeath = true;
        [NonSerialized] internal float level = 1f;
        [NonSerialized] private GameObject bodyInstanceObject;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) { Debug.LogError("CharacterMaster " + name + " has no body prefab to spawn."); return null; }
            if (bodyInstanceObject) return GetBody();
            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            bodyInstanceObject = bodyObject;
            var body = bodyObject.GetComponent<CharacterBody>();
            var team = bodyObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            var direction = bodyObject.GetComponent<CharacterDirection>();
            if (direction) direction.forward = rotation * Vector3.forward;
            if (body) body.SetMaster(this);
            if (bodyObject.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(bodyObject);
            return body;
        }

        // When the inventory's items change, the body's stats and item behaviours follow.
        private void OnInventoryChanged()
        {
            CharacterBody body = GetBody();
            if (body) body.OnInventoryChanged();
        }

        internal void OnBodyDeath(CharacterBody body)
        {
            // A player's master outlives its body (the run may revive it).
            if (destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 1f);
        }

        [NonSerialized] private Inventory watched;
        private void OnEnable()
        {
            if (!instancesList.Contains(this)) instancesList.Add(this);
            watched = inventory;
            if (watched) watched.onInventoryChanged += OnInventoryChanged;
        }
        private void OnDisable()
        {
            instancesList.Remove(this);
            if (watched) watched.onInventoryChanged -= OnInventoryChanged;
            watched = null;
        }
    }

    // Links a summoned master to the master of the body that summoned it.
    public partial class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        /// <summary>
        /// This stub never reads this field, so a summon is never refused, unlike the game, which
        /// refuses a summon when the team is at its member limit unless this is set.
        /// </summary>
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;

        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            var master = masterObject.GetComponent<CharacterMaster>();
            if (!master) { UnityEngine.Object.Destroy(masterObject); return null; }
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            else if (summonerBodyObject && summonerBodyObject.GetComponent<TeamComponent>())
                master.teamIndex = summonerBodyObject.GetComponent<TeamComponent>().teamIndex;
            CharacterBody summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            if (summoner && summoner.master)
                (master.minionOwnership ? master.minionOwnership : masterObject.AddComponent<MinionOwnership>()).ownerMaster = summoner.master;
            if (useAmbientLevel && Run.instance) master.level = Mathf.Max(1, Run.instance.ambientLevelFloor);
            if (masterObject.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(masterObject);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public static partial class TeleportHelper
    {
        // Moves a body so its feet stand at the given point, and stops it.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (!body) return;
            Vector3 position = targetFootPosition + (body.transform.position - body.footPosition);
            var motor = body.characterMotor;
            if (motor)
            {
                motor.velocity = Vector3.zero;
                if (motor.Motor) motor.Motor.SetPosition(position);
                else body.transform.position = position;
            }
            else body.transform.position = position;
        }
    }

    public partial class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members =
            Enumerable.Range(0, (int)TeamIndex.Count).Select(_ => new List<TeamComponent>()).ToArray();
        private static readonly ReadOnlyCollection<TeamComponent> noMembers = new List<TeamComponent>().AsReadOnly();
        private TeamIndex team = TeamIndex.None;

        public TeamIndex teamIndex
        {
            get => team;
            set
            {
                if (value == team) return;
                bool listed = enabledCalled;
                if (listed) Unlist();
                team = value;
                if (listed) List();
            }
        }
        public CharacterBody body => GetComponent<CharacterBody>();

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) =>
            teamIndex >= 0 && teamIndex < TeamIndex.Count ? members[(int)teamIndex].AsReadOnly() : noMembers;

        private void List() { if (team >= 0 && team < TeamIndex.Count && !members[(int)team].Contains(this)) members[(int)team].Add(this); }
        private void Unlist() { if (team >= 0 && team < TeamIndex.Count) members[(int)team].Remove(this); }
        private void OnEnable() => List();
        private void OnDisable() => Unlist();
    }

    public partial struct TeamMask
    {
        public byte a;
        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex); }
        internal static TeamMask All => new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };
        // Every team but the given one and the neutral team.
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask mask = All;
            mask.RemoveTeam(TeamIndex.Neutral);
            mask.RemoveTeam(teamIndex);
            return mask;
        }
    }
}
