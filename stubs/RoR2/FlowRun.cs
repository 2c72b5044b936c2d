// Stand-in for the game's application, console, lobby, runs and stages (not the real game): the boot
// entry points the launcher calls, console commands, the run (stopwatch, difficulty, stage order,
// AdvanceStage), the stage begun when a stage scene loads, scenes and their catalog, and the local players.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace RoR2
{
    internal static class FlowEvents
    {
        // Raises an event handler by handler, so one failing subscriber doesn't stop the rest.
        internal static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate d in handlers.GetInvocationList())
            {
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
    }

    public partial class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static event Action onLoad;
        public static bool loadFinished { get; private set; }

        // Boot, first half (before plugins load): the application object with its console, the stock
        // content, stock addressable prefabs and the scene builders.
        public static void Create()
        {
            if (instance) return;
            var go = new GameObject("RoR2Application");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RoR2Application>();
            go.AddComponent<Console>();
            SceneManager.sceneLoaded += (scene, mode) => SceneCatalog.OnSceneLoaded(scene);
            StockContent.Register();
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape) && Run.instance) PauseManager.SetPaused(!PauseManager.isPaused);
            else if (PauseManager.isPaused && !Run.instance) PauseManager.SetPaused(false);
        }

        // Boot, second half (after plugins load): content packs collected, catalogs built, onLoad
        // raised, then the title scene loads.
        public static void StartGame()
        {
            Create();
            ContentManager.LoadContentPacks(new StockContent.Provider());
            loadFinished = true;
            FlowEvents.Raise(onLoad);
            SceneManager.LoadScene("title");
        }
    }

    // Escape pauses a run (the clock stops) and resumes it.
    public static partial class PauseManager
    {
        public static bool isPaused { get; private set; }
        internal static void SetPaused(bool paused)
        {
            if (paused == isPaused) return;
            isPaused = paused;
            Time.timeScale = paused ? 0f : 1f;
            Debug.Log(paused ? "Game paused." : "Game resumed.");
        }
    }

    // The developer console: command lines with ';'-separated commands and quoted arguments.
    public partial class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }

        public class ConVar
        {
            public readonly string name;
            private string value;
            public ConVar(string name, string value) { this.name = name; this.value = value; }
            public string GetString() => value;
            public void SetString(string v) => value = v;
        }

        private readonly Dictionary<string, ConVar> conVars = new Dictionary<string, ConVar>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Action<List<string>>> commands = new Dictionary<string, Action<List<string>>>(StringComparer.OrdinalIgnoreCase);

        private void Awake()
        {
            instance = this;
            // Only these three convars and the four commands below exist in this stub, so any
            // other console name is logged as unknown, unlike the game's console, which has many
            // more.
            foreach (string v in new[] { "volume_master", "volume_sfx", "volume_music" }) conVars[v] = new ConVar(v, "100");
            commands["transition_command"] = args => { if (args.Count > 0) SubmitCmd(null, args[0]); };
            commands["gamemode"] = args => { if (args.Count > 0) PreGameController.gameModeName = args[0]; };
            commands["host"] = args => SceneManager.LoadScene("lobby");
            commands["pregame_start_run"] = args =>
            {
                if (PreGameController.instance) PreGameController.instance.StartRun();
                else Debug.LogWarning("pregame_start_run: not in the lobby.");
            };
        }
        private void OnDestroy() { if (instance == this) instance = null; }

        public ConVar FindConVar(string name) => name != null && conVars.TryGetValue(name, out ConVar v) ? v : null;

        public void SubmitCmd(LocalUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (List<string> parts in Parse(cmd ?? ""))
            {
                string name = parts[0];
                parts.RemoveAt(0);
                if (commands.TryGetValue(name, out var run)) run(parts);
                else if (conVars.TryGetValue(name, out ConVar v))
                {
                    if (parts.Count > 0) v.SetString(parts[0]);
                    else Debug.Log(v.name + " = " + v.GetString());
                }
                else Debug.LogWarning("Unknown console command: " + name);
            }
        }

        // Launcher entry point: submits one typed console line as the local user.
        public static void Submit(string line)
        {
            if (!instance) RoR2Application.Create();
            instance.SubmitCmd(LocalUserManager.GetFirstLocalUser(), line, true);
        }

        private static List<List<string>> Parse(string line)
        {
            var result = new List<List<string>>();
            var current = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, inWord = false;
            void EndWord() { if (inWord) current.Add(word.ToString()); word.Clear(); inWord = false; }
            void EndCommand() { EndWord(); if (current.Count > 0) result.Add(current); current = new List<string>(); }
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; inWord = true; }
                else if (quoted) word.Append(c);
                else if (c == ';') EndCommand();
                else if (char.IsWhiteSpace(c)) EndWord();
                else { word.Append(c); inWord = true; }
            }
            EndCommand();
            return result;
        }
    }

    // The lobby: starts the run of the game mode chosen with "gamemode".
    public partial class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        internal static string gameModeName = "ClassicRun";
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;

        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }

        public void StartRun()
        {
            if (Run.instance) return;
            var go = new GameObject(gameModeName);
            DontDestroyOnLoad(go);
            Run run = gameModeName == "InfiniteTowerRun" ? go.AddComponent<InfiniteTowerRun>() : go.AddComponent<Run>();
            run.selectedDifficulty = selectedDifficulty;
            Debug.Log($"Starting a run ({gameModeName}, {selectedDifficulty}).");
        }
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledStage }

    public partial class SceneDef : ScriptableObject
    {
        public string cachedName, nameToken, subtitleToken;
        public SceneType sceneType = SceneType.Stage;
        public bool isOfflineScene, validForRandomSelection = true, shouldIncludeInLogbook = true, blockOrbitalSkills;
        public int stageOrder;
        public SceneCollection destinationsGroup;
        public MusicTrackDef mainTrack, bossTrack;
    }

    public partial class SceneCollection : ScriptableObject
    {
        public SceneDef[] sceneDefs = new SceneDef[0];
    }

    public partial class MusicTrackDef : ScriptableObject { }

    public static partial class SceneCatalog
    {
        private static SceneDef[] defs = new SceneDef[0];
        public static IEnumerable<SceneDef> allSceneDefs => defs;
        public static SceneDef mostRecentSceneDef { get; private set; }
        public static SceneDef FindSceneDef(string name) => defs.FirstOrDefault(d => string.Equals(d.cachedName, name, StringComparison.OrdinalIgnoreCase));
        internal static void SetSceneDefs(IEnumerable<SceneDef> scenes) => defs = scenes.Where(d => d).Distinct().ToArray();
        internal static void OnSceneLoaded(Scene scene)
        {
            SceneDef def = FindSceneDef(scene.name);
            if (def) mostRecentSceneDef = def;
        }
    }

    // A run: started in the lobby, it makes the players' masters, loads its first stage, keeps the
    // stopwatch and the difficulty, and begins a Stage whenever one of its stage scenes loads.
    public partial class Run : MonoBehaviour
    {
        public const int StagesPerLoop = 5;
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;

        public ulong seed;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount;
        public SceneDef nextStageScene;
        [NonSerialized] public readonly List<ExpansionDef> enabledExpansions = new List<ExpansionDef>();
        [NonSerialized] private float runStopwatch;
        [NonSerialized] private System.Random stageRng = new System.Random(0);
        [NonSerialized] internal bool isGameOver;

        public int loopClearCount => stageClearCount / StagesPerLoop;
        public float difficultyScaling => selectedDifficulty == DifficultyIndex.Easy ? 1f : selectedDifficulty == DifficultyIndex.Hard ? 3f : 2f;
        /// <summary>
        /// The number of players plays no part in this stub. The game's difficulty coefficient also
        /// scales with the count of participating players.
        /// </summary>
        public float difficultyCoefficient => (1f + 0.0506f * difficultyScaling * runStopwatch / 60f) * Mathf.Pow(1.15f, stageClearCount);
        public float ambientLevel => Mathf.Min(1f + (difficultyCoefficient - 1f) / 0.33f, 99f);
        public int ambientLevelFloor => Mathf.FloorToInt(ambientLevel);
        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count(p => p);

        public float GetRunStopwatch() => runStopwatch;
        public void SetRunStopwatch(float t) => runStopwatch = Mathf.Max(0f, t);

        public bool IsExpansionEnabled(ExpansionDef expansion) => !expansion || enabledExpansions.Contains(expansion);
        public bool IsItemExpansionLocked(ItemIndex item)
        {
            ItemDef def = ItemCatalog.GetItemDef(item);
            return def && def.requiredExpansion && !IsExpansionEnabled(def.requiredExpansion);
        }

        private void Awake()
        {
            instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void Start()
        {
            if (seed == 0) seed = (ulong)(UnityEngine.Random.Range(1, int.MaxValue)) * 7919UL;
            stageRng = new System.Random((int)(seed % int.MaxValue));
            var tracker = EntitlementManagement.EntitlementManager.localUserEntitlementTracker;
            enabledExpansions.AddRange(StockContent.expansions.Where(e => !e.requiredEntitlement || tracker.AnyUserHasEntitlement(e.requiredEntitlement)));
            SetUpPlayers();
            FlowEvents.Raise(onRunStartGlobal, this);
            SceneDef first = PickStage(SceneCatalog.allSceneDefs.Where(d => d.sceneType == SceneType.Stage && d.stageOrder == 1 && d.validForRandomSelection));
            if (first) SceneManager.LoadScene(first.cachedName);
            else Debug.LogError("No first stage to start the run on.");
        }

        private void FixedUpdate()
        {
            if (Stage.instance && !PauseManager.isPaused && !isGameOver) runStopwatch += Time.deltaTime;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (instance == this) instance = null;
            CleanUpPlayers();
            FlowEvents.Raise(onRunDestroyGlobal, this);
        }

        public void AdvanceStage(SceneDef nextScene)
        {
            if (!nextScene)
            {
                Debug.LogError("AdvanceStage: no scene to advance to.");
                return;
            }
            if (Stage.instance && Stage.instance.sceneDef && Stage.instance.sceneDef.sceneType == SceneType.Stage) stageClearCount++;
            Debug.Log($"Advancing to {nextScene.cachedName} (stages cleared: {stageClearCount}).");
            SceneManager.LoadScene(nextScene.cachedName);
        }

        public void BeginGameOver(GameEndingDef ending)
        {
            if (isGameOver) return;
            isGameOver = true;
            Debug.Log($"Run over: {(ending ? ending.name : "no ending")} after {stageClearCount} stage(s), {runStopwatch / 60f:0.0} min.");
            Destroy(gameObject);
            SceneManager.LoadScene("title");
        }

        private SceneDef PickStage(IEnumerable<SceneDef> choices)
        {
            SceneDef[] options = choices.Where(d => d).ToArray();
            return options.Length == 0 ? null : options[stageRng.Next(options.Length)];
        }

        // The next stage: one of the current scene's destinations, else a stage of the next order; an
        // intermission keeps the next stage picked before it.
        internal void PickNextStageScene(SceneDef current)
        {
            if (current && current.sceneType == SceneType.Intermission && nextStageScene) return;
            SceneDef[] group = current && current.destinationsGroup ? current.destinationsGroup.sceneDefs : new SceneDef[0];
            int order = current ? current.stageOrder % StagesPerLoop + 1 : 1;
            nextStageScene = PickStage(group) ?? PickStage(SceneCatalog.allSceneDefs.Where(d => d.sceneType == SceneType.Stage && d.stageOrder == order && d.validForRandomSelection));
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            SceneDef def = SceneCatalog.FindSceneDef(scene.name);
            if (!def) return;
            if (def.sceneType == SceneType.Menu)
            {
                Destroy(gameObject);
                return;
            }
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = def;
        }

        partial void SetUpPlayers();
        partial void CleanUpPlayers();
    }

    public partial class InfiniteTowerRun : Run { }

    // The stage of a run in the loaded scene: on Start the players' bodies spawn, the run picks the
    // next stage, and the stage-begin events are raised.
    public partial class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal, onServerStageBegin;
        public SceneDef sceneDef;
        public float entryTime { get; private set; }

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        private void Start()
        {
            entryTime = Time.time;
            Run run = Run.instance;
            if (run) run.PickNextStageScene(sceneDef);
            SpawnPlayers();
            Debug.Log($"Stage begins: {(sceneDef ? sceneDef.cachedName : "?")} (run stopwatch {(run ? run.GetRunStopwatch() : 0f):0.0} s).");
            FlowEvents.Raise(onStageStartGlobal, this);
            FlowEvents.Raise(onServerStageBegin, this);
        }

        partial void SpawnPlayers();
    }

    public partial class LocalUser
    {
        public CharacterMaster cachedMaster { get; internal set; }
        public CameraRigController cameraRigController { get; internal set; }
    }

    // The local users at this one machine: one, unless the launcher asks for more (split screen).
    public static partial class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser> { new LocalUser() };
        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList { get; } = users.AsReadOnly();
        public static LocalUser GetFirstLocalUser() => users[0];
        public static void SetLocalUserCount(int count) { while (users.Count < count) users.Add(new LocalUser()); }
    }

    public partial class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = list.AsReadOnly();
        public CharacterMaster master => GetComponent<CharacterMaster>();
        private void OnEnable() => list.Add(this);
        private void OnDisable() => list.Remove(this);
    }

    // The local player's view: a scene camera that follows its target from behind and above.
    public partial class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> list = new List<CameraRigController>();
        public static ReadOnlyCollection<CameraRigController> readOnlyInstancesList { get; } = list.AsReadOnly();
        public Camera sceneCam;
        public GameObject target;
        public Vector3 followOffset = new Vector3(0f, 4f, -10f);

        private void OnEnable() => list.Add(this);
        private void OnDisable() => list.Remove(this);
        private void LateUpdate()
        {
            if (!target || !sceneCam) return;
            Transform t = target.transform;
            sceneCam.transform.position = t.position + t.rotation * followOffset;
            sceneCam.transform.LookAt(t.position + Vector3.up * 1.5f);
        }
    }
}
