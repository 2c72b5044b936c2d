// Stand-in for the game's stage world (not the real game): ground nodes and their graph, the scene's
// info and director, interaction (Interactor, IInteractable, GenericInteraction), the teleporter and
// scene exits, boss groups and combat squads, pickups handed to the nearest player, inventories,
// and the bits of game UI the mod reads (token labels, the Singleplayer button, the difficulty bar).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.PostProcessing;
namespace RoR2
{
    /// <summary>
    /// Imitates the game's stage flow. Interactors use IInteractable components. The teleporter
    /// charges while a living player is near and then leaves the stage through a
    /// SceneExitController that advances or ends the run. Combat squads and boss groups track fight
    /// members, and pickups go straight into the nearest player's inventory. Node graphs, scene
    /// info and a few UI pieces hold what the mod reads.
    /// </summary>
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    // A player's hands: uses the interactable on an object (or on the entity its EntityLocator names).
    public partial class Interactor : MonoBehaviour
    {
        public bool AttemptInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return false;
            GameObject target = interactableObject;
            EntityLocator locator = target.GetComponent<EntityLocator>();
            if (target.GetComponent<IInteractable>() == null && locator && locator.entity) target = locator.entity;
            IInteractable interactable = target.GetComponent<IInteractable>();
            if (interactable == null)
            {
                Debug.Log($"{target.name} can't be interacted with.");
                return false;
            }
            Interactability state = interactable.GetInteractability(this);
            if (state != Interactability.Available)
            {
                Debug.Log($"{target.name} is not available for interaction ({state}).");
                return false;
            }
            interactable.OnInteractionBegin(this);
            return true;
        }
    }

    // A plain interactable whose activation event others listen to. Its persistent calls (a target
    // component and a method name) are part of the object, so copies call their own copies.
    public partial class GenericInteraction : MonoBehaviour, IInteractable
    {
        [Serializable]
        public class PersistentCall
        {
            public UnityEngine.Object target;
            public string methodName;
        }

        [Serializable]
        public class InteractorUnityEvent
        {
            public List<PersistentCall> persistentCalls = new List<PersistentCall>();
            [NonSerialized] private List<UnityAction<Interactor>> listeners = new List<UnityAction<Interactor>>();
            public void AddListener(UnityAction<Interactor> call) { if (call != null) listeners.Add(call); }
            public void Invoke(Interactor activator)
            {
                foreach (PersistentCall call in persistentCalls.ToArray())
                {
                    if (!call.target) continue;
                    MethodInfo m = call.target.GetType().GetMethod(call.methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (m != null) m.Invoke(call.target, m.GetParameters().Length == 1 ? new object[] { activator } : null);
                }
                foreach (UnityAction<Interactor> call in listeners.ToArray()) call(activator);
            }
        }

        public Interactability interactability = Interactability.Available;
        public string contextToken;
        public InteractorUnityEvent onActivation = new InteractorUnityEvent();

        public string GetContextString(Interactor activator) => Language.GetString(contextToken);
        public Interactability GetInteractability(Interactor activator) => enabled ? interactability : Interactability.Disabled;
        public void OnInteractionBegin(Interactor activator) => onActivation.Invoke(activator);
    }

    // Leaves the stage: to its destination, to the run's next stage, or, with neither, ends the run.
    public partial class SceneExitController : MonoBehaviour
    {
        public enum ExitState { Idle, ExtractExp, TeleportOut, Finished }
        public SceneDef destinationScene;
        public bool useRunNextStageScene;
        public ExitState exitState { get; private set; }

        public void Begin()
        {
            // Begin goes straight from Idle to Finished, so the stage is left at once. The game's
            // exit controller first passes through ExtractExp and TeleportOut and waits in each.
            if (exitState == ExitState.Idle) SetState(ExitState.Finished);
        }

        public void SetState(ExitState newState)
        {
            if (newState == exitState) return;
            exitState = newState;
            if (newState != ExitState.Finished) return;
            Run run = Run.instance;
            SceneDef destination = useRunNextStageScene && run ? run.nextStageScene : destinationScene;
            if (run && destination) run.AdvanceStage(destination);
            else if (destination) UnityEngine.SceneManagement.SceneManager.LoadScene(destination.cachedName);
            else if (run) run.BeginGameOver(RoR2Content.GameEndings.MainEnding);
        }
    }

    // The teleporter: activated by interacting with it or by a player coming close, it charges while
    // a living player stands within its radius; once charged, interacting with it leaves the stage.
    public partial class TeleporterInteraction : MonoBehaviour, IInteractable
    {
        public enum ActivationState { Idle, Charging, Charged, Finished }
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public float chargeDuration = 90f, holdoutRadius = 60f, activationRadius = 8f;
        [NonSerialized] private float charge;
        public ActivationState activationState { get; private set; }
        public bool isCharged => activationState >= ActivationState.Charged;

        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }

        public string GetContextString(Interactor activator) => Language.GetString(isCharged ? "TELEPORTER_END_CONTEXT" : "TELEPORTER_BEGIN_CONTEXT");
        public Interactability GetInteractability(Interactor activator) =>
            activationState == ActivationState.Idle || activationState == ActivationState.Charged ? Interactability.Available : Interactability.Disabled;

        public void OnInteractionBegin(Interactor activator)
        {
            if (activationState == ActivationState.Idle) BeginCharging(activator ? activator.GetComponent<CharacterBody>() : null);
            else if (activationState == ActivationState.Charged)
            {
                activationState = ActivationState.Finished;
                SceneExitController exit = GetComponent<SceneExitController>();
                if (exit) exit.Begin();
            }
        }

        private void BeginCharging(CharacterBody by)
        {
            // Starting the charge here only sets the state and broadcasts the chat message. No
            // boss is spawned, unlike the game's teleporter, whose activation starts a boss fight.
            activationState = ActivationState.Charging;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PLAYER_ACTIVATED_TELEPORTER", paramTokens = new[] { by ? by.GetUserName() : "Someone" } });
        }

        private void FixedUpdate()
        {
            if (activationState == ActivationState.Idle)
            {
                // A player who comes within activationRadius starts the charge without
                // interacting. In the game, the teleporter starts only when a player interacts
                // with it.
                CharacterBody near = PlayerBodies().FirstOrDefault(b => (b.transform.position - transform.position).magnitude <= activationRadius);
                if (near) BeginCharging(near);
            }
            if (activationState != ActivationState.Charging) return;
            if (!PlayerBodies().Any(b => (b.transform.position - transform.position).magnitude <= holdoutRadius)) return;
            charge = Mathf.Min(1f, charge + Time.deltaTime / Mathf.Max(0.01f, chargeDuration));
            if (charge < 1f) return;
            activationState = ActivationState.Charged;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "TELEPORTER_CHARGED" });
            FlowEvents.Raise(onTeleporterChargedGlobal, this);
        }

        internal static IEnumerable<CharacterBody> PlayerBodies() =>
            PlayerCharacterMasterController.instances.Where(p => p && p.master).Select(p => p.master.GetBody())
                .Where(b => b && b.healthComponent && b.healthComponent.alive);
    }

    // Members of a fight; defeated once every member that had a body has lost it or died.
    public partial class CombatSquad : MonoBehaviour
    {
        [NonSerialized] private readonly List<CharacterMaster> members = new List<CharacterMaster>();
        [NonSerialized] private readonly HashSet<CharacterMaster> hadBody = new HashSet<CharacterMaster>();
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => members.AsReadOnly();
        public bool defeatedServer { get; private set; }
        public event Action onDefeatedServer;

        public void AddMember(CharacterMaster master)
        {
            if (master && !members.Contains(master)) members.Add(master);
        }

        private void FixedUpdate()
        {
            if (defeatedServer || members.Count == 0) return;
            foreach (CharacterMaster m in members.ToArray())
            {
                CharacterBody body = m ? m.GetBody() : null;
                bool alive = body && body.healthComponent && body.healthComponent.alive;
                if (alive) { hadBody.Add(m); continue; }
                if (!m || hadBody.Contains(m)) members.Remove(m);
            }
            if (members.Count > 0) return;
            defeatedServer = true;
            FlowEvents.Raise(onDefeatedServer);
        }
    }

    public partial class PickupDropTable : ScriptableObject { }

    // The boss bar's group: the name shown is the first living member's body name.
    public partial class BossGroup : MonoBehaviour
    {
        public bool shouldDisplayHealthBarOnHud = true;
        public Transform dropPosition;
        public PickupDropTable dropTable;
        public string bestObservedName { get; private set; } = "";
        public CombatSquad combatSquad => GetComponent<CombatSquad>();

        private void FixedUpdate()
        {
            CombatSquad squad = combatSquad;
            CharacterBody body = squad ? squad.readOnlyMembersList.Where(m => m).Select(m => m.GetBody()).FirstOrDefault(b => b) : null;
            if (body) bestObservedName = Language.GetString(body.baseNameToken);
        }
    }

    // The HUD's health bars: the local player's with the player's damage and buffs, and the boss's
    // while a boss group shows its bar.
    public class HudHealthBars : MonoBehaviour
    {
        public UnityEngine.UI.Text player, boss, buffs;

        private static string Bar(CharacterBody b) =>
            $"{Language.GetString(b.baseNameToken)}: {Mathf.CeilToInt(b.healthComponent.health)} / {Mathf.CeilToInt(b.healthComponent.fullHealth)}";

        private void Update()
        {
            CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            player.text = me && me.healthComponent ? $"{Bar(me)}  Damage {me.damage:0.##}" : "";
            // The local player's buffs with their stack counts, as the buff row under the health bar.
            string shown = me ? string.Join("  ", Enumerable.Range(0, BuffCatalog.buffCount)
                .Select(i => BuffCatalog.GetBuffDef((BuffIndex)i)).Where(d => me.GetBuffCount(d) > 0)
                .Select(d => $"{d.name} x{me.GetBuffCount(d)}")) : "";
            if (buffs) buffs.text = shown.Length > 0 ? "Buffs: " + shown : "";
            CharacterBody top = FindObjectsOfType<BossGroup>().Where(g => g.shouldDisplayHealthBarOnHud && g.combatSquad)
                .SelectMany(g => g.combatSquad.readOnlyMembersList).Where(m => m).Select(m => m.GetBody())
                .FirstOrDefault(b => b && b.healthComponent && b.healthComponent.alive);
            boss.text = top ? "Boss " + Bar(top) : "";
        }
    }

    // A pickup flung from a point: it lands at once in the inventory of the nearest living player.
    public partial class PickupDropletController : MonoBehaviour
    {
        /// <summary>
        /// No droplet object is created and velocity is ignored: the item goes at once into the
        /// inventory of the nearest living player. In the game, a droplet flies out and lands as a
        /// pickup that a player must walk over to collect.
        /// </summary>
        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            PickupDef pickup = PickupCatalog.GetPickupDef(pickupIndex);
            if (pickup == null || pickup.itemIndex == ItemIndex.None)
            {
                Debug.LogWarning("CreatePickupDroplet: no such pickup.");
                return;
            }
            CharacterBody body = TeleporterInteraction.PlayerBodies()
                .OrderBy(b => (b.transform.position - position).sqrMagnitude).FirstOrDefault();
            if (!body || !body.inventory)
            {
                Debug.Log($"A {Language.GetString(pickup.nameToken)} dropped with no player to take it.");
                return;
            }
            body.inventory.GiveItem(pickup.itemIndex);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "PLAYER_PICKUP",
                paramTokens = new[] { body.GetUserName(), pickup.nameToken, body.inventory.GetItemCount(pickup.itemIndex).ToString() },
            });
        }
    }

    // Item stacks; onInventoryChanged is raised on every change (the master passes it on to its body).
    public partial class Inventory : MonoBehaviour
    {
        [NonSerialized] private readonly Dictionary<ItemIndex, int> stacks = new Dictionary<ItemIndex, int>();
        public event Action onInventoryChanged;

        public int GetItemCount(ItemIndex item) => stacks.TryGetValue(item, out int n) ? n : 0;
        public int GetItemCount(ItemDef item) => item ? GetItemCount(item.itemIndex) : 0;
        public void GiveItem(ItemDef item, int count = 1) { if (item) GiveItem(item.itemIndex, count); }
        public void GiveItem(ItemIndex item, int count = 1)
        {
            if (count <= 0 || !ItemCatalog.GetItemDef(item)) return;
            stacks[item] = GetItemCount(item) + count;
            Changed();
        }
        public void RemoveItem(ItemDef item, int count = 1) { if (item) RemoveItem(item.itemIndex, count); }
        public void RemoveItem(ItemIndex item, int count = 1)
        {
            int have = GetItemCount(item);
            if (have <= 0 || count <= 0) return;
            if (have <= count) stacks.Remove(item);
            else stacks[item] = have - count;
            Changed();
        }
        private void Changed() => FlowEvents.Raise(onInventoryChanged);
    }
}
namespace RoR2.Navigation
{
    [Flags] public enum NodeFlags : byte { None = 0, NoCeiling = 1, TeleporterOK = 2, NoCharacterSpawn = 4, NoChestSpawn = 8, NoShrineSpawn = 16 }
    [Flags] public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

    public partial class NodeGraph : ScriptableObject
    {
        [Serializable]
        public struct Node
        {
            public Vector3 position;
            public NodeFlags flags;
            public HullMask forbiddenHulls;
        }

        public struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int i) { nodeIndex = i; }
        }

        public Node[] nodes = new Node[0];

        public List<NodeIndex> GetActiveNodesForHullMask(HullMask hullMask) =>
            GetActiveNodesForHullMaskWithFlagConditions(hullMask, NodeFlags.None, NodeFlags.None);

        public List<NodeIndex> GetActiveNodesForHullMaskWithFlagConditions(HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags)
        {
            var result = new List<NodeIndex>();
            for (int i = 0; i < nodes.Length; i++)
            {
                Node n = nodes[i];
                if ((n.forbiddenHulls & hullMask) == 0 && (n.flags & requiredFlags) == requiredFlags && (n.flags & forbiddenFlags) == 0)
                    result.Add(new NodeIndex(i));
            }
            return result;
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool ok = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length;
            position = ok ? nodes[nodeIndex.nodeIndex].position : Vector3.zero;
            return ok;
        }
    }

    public partial class MapNode : MonoBehaviour
    {
        public NodeFlags flags;
        public HullMask forbiddenHulls;
    }

    // Bakes the MapNodes under it into a graph; a node with nothing of the world above it gets NoCeiling.
    public partial class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType { Ground, Air, Rail }
        public GraphType graphType;
        public NodeGraph nodeGraph;

        public void Bake(NodeGraph nodeGraph)
        {
            this.nodeGraph = nodeGraph;
            nodeGraph.nodes = GetComponentsInChildren<MapNode>(true).Select(n =>
            {
                Vector3 p = n.transform.position;
                bool covered = Physics.Raycast(p + Vector3.up * 0.5f, Vector3.up, out RaycastHit _, 200f, LayerIndex.world.mask);
                return new NodeGraph.Node { position = p, flags = n.flags | (covered ? NodeFlags.None : NodeFlags.NoCeiling), forbiddenHulls = n.forbiddenHulls };
            }).ToArray();
        }
    }

    public partial class SpawnPoint : MonoBehaviour
    {
        private static readonly List<SpawnPoint> list = new List<SpawnPoint>();
        public static ReadOnlyCollection<SpawnPoint> readOnlyInstancesList { get; } = list.AsReadOnly();
        public bool consumed;
        private void OnEnable() => list.Add(this);
        private void OnDisable() => list.Remove(this);
    }
}
namespace RoR2
{
    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodesAsset, airNodesAsset;
        public NodeGraph groundNodes => groundNodesAsset;
        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }
    }

    public partial class DirectorCore : MonoBehaviour { }

    // Fog settings for the game's post-processing: stored, nothing drawn.
    public partial class RampFog : PostProcessEffectSettings
    {
        public FloatParameter fogIntensity = new FloatParameter(), fogPower = new FloatParameter(), fogZero = new FloatParameter(),
            fogOne = new FloatParameter(), fogHeightStart = new FloatParameter(), fogHeightEnd = new FloatParameter(),
            fogHeightIntensity = new FloatParameter(), skyboxStrength = new FloatParameter();
        public ColorParameter fogColorStart = new ColorParameter(), fogColorMid = new ColorParameter(), fogColorEnd = new ColorParameter();
    }
}
namespace RoR2.UI
{
    // Shows the language string of its token on the Text of its object.
    public partial class LanguageTextMeshController : MonoBehaviour
    {
        [SerializeField] private string _token;
        public string token
        {
            get => _token;
            set { _token = value; Refresh(); }
        }
        private void Awake() => Refresh();
        private void Start() => Refresh();
        private void Refresh()
        {
            UnityEngine.UI.Text text = GetComponent<UnityEngine.UI.Text>();
            if (text) text.text = Language.GetString(_token);
        }
    }

    public partial class HGButton : UnityEngine.UI.Button
    {
        public string hoverToken;
    }

    // The run's difficulty bar: the segment reached by the run's stopwatch scaled by its difficulty
    // (three minutes a segment on the hardest difficulty), shown with the run time on its label.
    public partial class DifficultyBarController : MonoBehaviour
    {
        [Serializable]
        public struct SegmentDef
        {
            public string token;
            public Color color;
        }

        public SegmentDef[] segmentDefs =
        {
            new SegmentDef { token = "DIFFICULTY_BAR_0", color = new Color(0.3f, 0.8f, 0.4f) },
            new SegmentDef { token = "DIFFICULTY_BAR_1", color = new Color(0.6f, 0.8f, 0.3f) },
            new SegmentDef { token = "DIFFICULTY_BAR_2", color = new Color(0.9f, 0.8f, 0.3f) },
            new SegmentDef { token = "DIFFICULTY_BAR_3", color = new Color(0.9f, 0.6f, 0.2f) },
            new SegmentDef { token = "DIFFICULTY_BAR_4", color = new Color(0.9f, 0.4f, 0.2f) },
            new SegmentDef { token = "DIFFICULTY_BAR_5", color = new Color(0.9f, 0.2f, 0.2f) },
            new SegmentDef { token = "DIFFICULTY_BAR_6", color = new Color(0.7f, 0.1f, 0.3f) },
            new SegmentDef { token = "DIFFICULTY_BAR_7", color = new Color(0.5f, 0.1f, 0.4f) },
            new SegmentDef { token = "DIFFICULTY_BAR_8", color = new Color(0.3f, 0.05f, 0.3f) },
        };
        public float scaledMinutesPerSegment = 9f;
        public UnityEngine.UI.Text label;
        private int currentSegmentIndex;

        private void Update()
        {
            Run run = Run.instance;
            if (!run) return;
            float scaledMinutes = run.GetRunStopwatch() / 60f * run.difficultyScaling;
            currentSegmentIndex = Mathf.Clamp(Mathf.FloorToInt(scaledMinutes / scaledMinutesPerSegment), 0, segmentDefs.Length - 1);
            if (label)
            {
                int seconds = Mathf.FloorToInt(run.GetRunStopwatch());
                label.text = $"{seconds / 60:00}:{seconds % 60:00}  {Language.GetString(segmentDefs[currentSegmentIndex].token)}";
            }
        }
    }
}
