// Stand-in for the game's stock prefabs and scenes (not the real game), built in code: character
// bodies and masters (Beetle, Beetle Queen, Commando and the player's master) with the components the
// game looks up on them, the two portals, and the scenes: title (Singleplayer button), lobby, stages
// (ground, ground nodes, spawn points, teleporter, difficulty bar) and two intermissions. Also the
// run's players: their masters, their bodies spawned when a stage begins, and the camera that follows them.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace RoR2
{
    internal static partial class StockContent
    {
        internal const string BeetleBodyKey = "RoR2/Base/Beetle/BeetleBody.prefab", BeetleMasterKey = "RoR2/Base/Beetle/BeetleMaster.prefab",
            QueenBodyKey = "RoR2/Base/BeetleQueen/BeetleQueen2Body.prefab", QueenMasterKey = "RoR2/Base/BeetleQueen/BeetleQueenMaster.prefab",
            CommandoBodyKey = "RoR2/Base/Commando/CommandoBody.prefab", PlayerMasterKey = "RoR2/Base/Core/PlayerMaster.prefab",
            PortalMSKey = "RoR2/Base/PortalMS/PortalMS.prefab", PortalShopKey = "RoR2/Base/PortalShop/PortalShop.prefab";
        internal static readonly string[] StockBodyKeys = { BeetleBodyKey, QueenBodyKey, CommandoBodyKey };
        internal static readonly string[] StockMasterKeys = { BeetleMasterKey, QueenMasterKey, PlayerMasterKey };

        internal static T Load<T>(string key) where T : UnityEngine.Object => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        private static void RegisterPrefabs()
        {
            Strings("BEETLE_BODY_NAME", "Beetle", "BEETLEQUEEN_BODY_NAME", "Beetle Queen", "BEETLEQUEEN_BODY_SUBTITLE", "Queen of the Hive",
                "COMMANDO_BODY_NAME", "Commando", "PORTAL_MS_CONTEXT", "Enter Celestial Portal", "PORTAL_SHOP_CONTEXT", "Enter Blue Portal",
                "TELEPORTER_BEGIN_CONTEXT", "Activate Teleporter...?", "TELEPORTER_END_CONTEXT", "Enter Teleporter",
                "PLAYER_ACTIVATED_TELEPORTER", "{0} activated the Teleporter.", "TELEPORTER_CHARGED", "The Teleporter is charged.",
                "PLAYER_PICKUP", "{0} picked up {1} ({2}).");
            // As with the item sprites, these keys resolve to the builder functions only in this
            // stub; the real Addressables loads each prefab from its catalogs.
            Addressables.Register(BeetleBodyKey, () => Body("BeetleBody", "BEETLE_BODY_NAME", "", 80f, 12f, 6f, 0.8f, 2f, false));
            Addressables.Register(QueenBodyKey, () => Body("BeetleQueen2Body", "BEETLEQUEEN_BODY_NAME", "BEETLEQUEEN_BODY_SUBTITLE", 2100f, 25f, 6f, 4f, 9f, true));
            Addressables.Register(CommandoBodyKey, () => Body("CommandoBody", "COMMANDO_BODY_NAME", "", 110f, 12f, 7f, 0.5f, 1.8f, false));
            Addressables.Register(BeetleMasterKey, () => Master("BeetleMaster", BeetleBodyKey, TeamIndex.Monster, true));
            Addressables.Register(QueenMasterKey, () => Master("BeetleQueenMaster", QueenBodyKey, TeamIndex.Monster, true));
            Addressables.Register(PlayerMasterKey, () => Master("PlayerMaster", CommandoBodyKey, TeamIndex.Player, false));
            Addressables.Register(PortalMSKey, () => Portal("PortalMS", "PORTAL_MS_CONTEXT", "mysteryspace", new Color(0.4f, 0.9f, 1f)));
            Addressables.Register(PortalShopKey, () => Portal("PortalShop", "PORTAL_SHOP_CONTEXT", "bazaar", new Color(0.3f, 0.5f, 1f)));
        }

        // ---- building blocks

        private static GameObject NewPrefab(string name)
        {
            var go = new GameObject(name);
            // Unity's GameObject has no prefabFlag property, and a Unity prefab is an asset saved
            // in the project rather than an object built at run time; this stub marks the objects
            // it builds by hand.
            go.prefabFlag = true;
            return go;
        }

        private static GameObject Child(Transform parent, string name, Vector3 localPosition = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static Material Mat(string name, Color color)
        {
            var m = new Material(Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")) { name = name };
            m.SetColor("_Color", color);
            m.SetColor("_TintColor", color);
            return m;
        }

        // An axis-aligned box mesh of the given size, centred on the origin.
        private static Mesh BoxMesh(string name, Vector3 size)
        {
            var v = new List<Vector3>();
            var tris = new List<int>();
            Vector3 h = size * 0.5f;
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 a = n.y != 0f ? Vector3.right : Vector3.up, b = Vector3.Cross(n, a);
                int i = v.Count;
                foreach (var (sa, sb) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                    v.Add(Vector3.Scale(n + a * sa + b * sb, h));
                tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            var mesh = new Mesh { name = name, vertices = v.ToArray(), triangles = tris.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static MeshRenderer Visual(Transform parent, string name, Vector3 localPosition, Vector3 size, Color color)
        {
            GameObject go = Child(parent, name, localPosition);
            go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name + "Mesh", size);
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat("mat" + name, color);
            return r;
        }

        // ---- characters

        private static GameObject Body(string name, string nameToken, string subtitleToken, float health, float damage, float speed,
            float radius, float height, bool champion)
        {
            // Bodies built here lack parts that the game's survivor and monster prefabs carry,
            // such as a SkillLocator with its GenericSkill slots, so no skill can be looked up on
            // them.
            GameObject root = NewPrefab(name);
            root.AddComponent<NetworkIdentity>();
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = nameToken;
            body.subtitleNameToken = subtitleToken;
            body.baseMaxHealth = health;
            body.levelMaxHealth = health * 0.3f;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed;
            body.isChampion = champion;
            root.AddComponent<TeamComponent>();
            var health_ = root.AddComponent<HealthComponent>();
            root.AddComponent<CharacterMotor>();
            root.AddComponent<KinematicCharacterMotor>().SetCapsuleDimensions(radius, height, 0f);
            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            root.AddComponent<InputBankTest>();
            var direction = root.AddComponent<CharacterDirection>();
            direction.turnSpeed = 720f;

            Transform modelBase = Child(root.transform, "ModelBase", Vector3.down * (height * 0.5f)).transform;
            Transform model = Child(modelBase, "mdl" + name.Replace("Body", "")).transform;
            MeshRenderer look = Visual(model, "Mesh", Vector3.up * (height * 0.5f), new Vector3(radius * 2f, height, radius * 2f), new Color(0.45f, 0.35f, 0.5f));
            Transform chest = Child(model, "Chest", Vector3.up * (height * 0.55f)).transform;
            Transform head = Child(model, "Head", Vector3.up * (height * 0.9f)).transform;
            var characterModel = model.gameObject.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = look, defaultMaterial = look.sharedMaterial } };
            var group = model.gameObject.AddComponent<HurtBoxGroup>();
            GameObject hurtBoxObject = Child(model, "HurtBox", Vector3.up * (height * 0.5f));
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var hurtCapsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = radius;
            hurtCapsule.height = height;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health_;
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            body.mainHurtBox = hurtBox;
            body.coreTransform = chest;
            var locator = model.gameObject.AddComponent<ChildLocator>();
            locator.transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = head },
                new ChildLocator.NameTransformPair { name = "Chest", transform = chest },
            };
            var modelLocator = root.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model;
            modelLocator.modelBaseTransform = modelBase;
            direction.targetTransform = modelBase;

            var bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            root.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            root.AddComponent<CharacterDeathBehavior>();
            root.AddComponent<SetStateOnHurt>();
            var sfx = root.AddComponent<SfxLocator>();
            sfx.deathSound = "Play_" + name.Replace("Body", "").ToLowerInvariant() + "_death";
            root.AddComponent<DeathRewards>();
            if (name == "CommandoBody") root.AddComponent<Interactor>();
            return root;
        }

        private static GameObject Master(string name, string bodyKey, TeamIndex team, bool ai)
        {
            GameObject root = NewPrefab(name);
            root.AddComponent<NetworkIdentity>();
            var master = root.AddComponent<CharacterMaster>();
            master.bodyPrefab = Load<GameObject>(bodyKey);
            master.teamIndex = team;
            root.AddComponent<Inventory>();
            if (ai)
            {
                var machine = root.AddComponent<EntityStateMachine>();
                machine.customName = "AI";
                machine.initialStateType = new SerializableEntityStateType(typeof(Idle));
                machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
                root.AddComponent<NetworkStateMachine>().stateMachines = new[] { machine };
                root.AddComponent<BaseAI>();
                // Both skill drivers keep their default settings, unlike the game's AI masters,
                // whose drivers each name a skill slot and the ranges in which to use it.
                root.AddComponent<AISkillDriver>();
                root.AddComponent<AISkillDriver>();
            }
            else root.AddComponent<PlayerCharacterMasterController>();
            return root;
        }

        // ---- interactables

        private static GameObject Portal(string name, string contextToken, string destination, Color color)
        {
            GameObject root = NewPrefab(name);
            root.AddComponent<NetworkIdentity>();
            var interaction = root.AddComponent<GenericInteraction>();
            interaction.contextToken = contextToken;
            var exit = root.AddComponent<SceneExitController>();
            exit.destinationScene = scenes.FirstOrDefault(s => s.cachedName == destination);
            interaction.onActivation.persistentCalls.Add(new GenericInteraction.PersistentCall { target = exit, methodName = nameof(SceneExitController.Begin) });
            var trigger = root.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 3f;
            Visual(root.transform, "PortalRing", Vector3.up * 3f, new Vector3(5f, 5f, 0.4f), color);
            GameObject glow = Child(root.transform, "Glow", Vector3.up * 3f);
            Light light = glow.AddComponent<Light>();
            light.color = color;
            light.range = 20f;
            light.intensity = 3f;
            Child(root.transform, "Motes", Vector3.up * 3f).AddComponent<ParticleSystem>();
            return root;
        }

        private static GameObject Teleporter(Vector3 position)
        {
            var go = new GameObject("Teleporter1");
            go.transform.position = position;
            go.AddComponent<NetworkIdentity>();
            // The teleporter here has none of the game's charging zone or boss group parts; it is
            // only an interaction, a scene exit and a base mesh.
            go.AddComponent<TeleporterInteraction>();
            go.AddComponent<SceneExitController>().useRunNextStageScene = true;
            var col = go.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 4f;
            Visual(go.transform, "TeleporterBase", Vector3.up * 0.5f, new Vector3(8f, 1f, 8f), new Color(0.5f, 0.3f, 0.25f));
            return go;
        }

        // ---- scenes

        internal static readonly Vector3 TeleporterPosition = new Vector3(0f, 0f, 60f);

        private static void RegisterScenes()
        {
            // Unity's SceneManager has no Builders table and loads scenes from built scene assets,
            // whereas this stub maps each scene name to code that creates its objects.
            SceneManager.Builders["title"] = BuildTitle;
            SceneManager.Builders["lobby"] = () => new GameObject("PreGameController").AddComponent<PreGameController>();
            var grounds = new Dictionary<string, Color>
            {
                ["golemplains"] = new Color(0.4f, 0.6f, 0.3f), ["blackbeach"] = new Color(0.2f, 0.2f, 0.25f),
                ["goolake"] = new Color(0.6f, 0.5f, 0.3f), ["frozenwall"] = new Color(0.85f, 0.9f, 0.95f),
                ["shipgraveyard"] = new Color(0.7f, 0.65f, 0.5f), ["skymeadow"] = new Color(0.5f, 0.75f, 0.4f),
            };
            foreach (var pair in grounds) SceneManager.Builders[pair.Key] = () => BuildStage(pair.Value, TeleporterPosition, true);
            SceneManager.Builders["bazaar"] = () => BuildStage(new Color(0.3f, 0.3f, 0.5f), Vector3.zero, false);
            SceneManager.Builders["mysteryspace"] = () => BuildStage(new Color(0.1f, 0.1f, 0.2f), Vector3.zero, false);
        }

        private static Canvas NewCanvas(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            go.AddComponent<UnityEngine.UI.CanvasScaler>();
            go.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            return canvas;
        }

        private static UnityEngine.UI.Text Label(Transform parent, string name, string text)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<UnityEngine.UI.Text>();
            label.text = text;
            return label;
        }

        // The local user's HUD: the difficulty bar with the run time and its level.
        internal static void BuildHud(Transform parent)
        {
            Canvas hud = NewCanvas("HUD");
            hud.transform.SetParent(parent, false);
            var bar = new GameObject("DifficultyBar", typeof(RectTransform));
            bar.transform.SetParent(hud.transform, false);
            bar.AddComponent<DifficultyBarController>().label = Label(bar.transform, "Label", "");
            var bars = new GameObject("HealthBars", typeof(RectTransform));
            bars.transform.SetParent(hud.transform, false);
            var health = bars.AddComponent<HudHealthBars>();
            health.player = Label(bars.transform, "PlayerHealth", "");
            health.boss = Label(bars.transform, "BossHealth", "");
            health.buffs = Label(bars.transform, "PlayerBuffs", "");
        }

        // The title menu: a Singleplayer button (its label a token) that takes the game to the lobby.
        private static void BuildTitle()
        {
            Canvas canvas = NewCanvas("MainMenu");
            var menu = new GameObject("TitleMenu", typeof(RectTransform));
            menu.transform.SetParent(canvas.transform, false);

            var single = new GameObject("SingleplayerButton", typeof(RectTransform));
            single.transform.SetParent(menu.transform, false);
            single.AddComponent<UnityEngine.UI.Image>();
            var button = single.AddComponent<HGButton>();
            button.hoverToken = "TITLE_SINGLEPLAYER_DESC";
            button.onClick.AddListener(() => Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\""));
            Label(single.transform, "Text", "").gameObject.AddComponent<LanguageTextMeshController>().token = "TITLE_SINGLEPLAYER";

            var quit = new GameObject("QuitButton", typeof(RectTransform));
            quit.transform.SetParent(menu.transform, false);
            quit.AddComponent<UnityEngine.UI.Image>();
            quit.AddComponent<HGButton>().onClick.AddListener(Application.Quit);
            Label(quit.transform, "Text", "").gameObject.AddComponent<LanguageTextMeshController>().token = "TITLE_QUIT";
        }

        // A stage: wide ground with a covered corner, a grid of ground nodes, spawn points, the
        // scene's info and director, a light, the difficulty bar, and (on a normal stage) a teleporter.
        private static void BuildStage(Color groundColor, Vector3 teleporterPosition, bool hasTeleporter)
        {
            var world = new GameObject("World");
            GameObject ground = Child(world.transform, "Ground", Vector3.down);
            ground.layer = LayerIndex.world.intVal;
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 2f, 400f);
            Visual(ground.transform, "GroundMesh", Vector3.zero, new Vector3(400f, 2f, 400f), groundColor);
            GameObject overhang = Child(world.transform, "Overhang", new Vector3(-60f, 12f, -60f));
            overhang.layer = LayerIndex.world.intVal;
            overhang.AddComponent<BoxCollider>().size = new Vector3(40f, 2f, 40f);
            Visual(overhang.transform, "OverhangMesh", Vector3.zero, new Vector3(40f, 2f, 40f), groundColor * 0.7f);
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            var nodes = new GameObject("GroundNodes");
            var group = nodes.AddComponent<MapNodeGroup>();
            group.graphType = MapNodeGroup.GraphType.Ground;
            for (float x = -80f; x <= 80f; x += 10f)
                for (float z = -80f; z <= 80f; z += 10f)
                    Child(nodes.transform, "Node", new Vector3(x, 0f, z)).AddComponent<MapNode>();
            NodeGraph groundGraph = ScriptableObject.CreateInstance<NodeGraph>();
            groundGraph.name = "GroundNodeGraph";
            group.Bake(groundGraph);

            var info = new GameObject("SceneInfo");
            info.SetActive(false);
            var sceneInfo = info.AddComponent<SceneInfo>();
            sceneInfo.groundNodesAsset = groundGraph;
            sceneInfo.airNodesAsset = ScriptableObject.CreateInstance<NodeGraph>();
            info.SetActive(true);
            new GameObject("Director").AddComponent<DirectorCore>();

            var spawns = new GameObject("SpawnPoints");
            for (int i = 0; i < 4; i++)
            {
                GameObject p = Child(spawns.transform, "SpawnPoint" + i, new Vector3(-6f + 4f * i, 0f, -30f));
                p.transform.rotation = Quaternion.LookRotation(teleporterPosition - p.transform.position);
                p.AddComponent<SpawnPoint>();
            }
            if (hasTeleporter) Teleporter(teleporterPosition);
            else
            {
                GameObject exit = Child(world.transform, "PortalExit", new Vector3(0f, 0f, 20f));
                exit.AddComponent<GenericInteraction>().contextToken = "PORTAL_SHOP_CONTEXT";
                exit.AddComponent<SceneExitController>().useRunNextStageScene = true;
                exit.GetComponent<GenericInteraction>().onActivation.AddListener(_ => exit.GetComponent<SceneExitController>().Begin());
            }

        }
    }

    public partial class LocalUser
    {
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public partial class Run
    {
        [NonSerialized] private readonly List<GameObject> playerMasters = new List<GameObject>();

        // Each local user's master, made from the player master prefab; it lasts the whole run.
        partial void SetUpPlayers()
        {
            GameObject prefab = StockContent.Load<GameObject>(StockContent.PlayerMasterKey);
            if (!prefab) return;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                GameObject go = Instantiate(prefab);
                DontDestroyOnLoad(go);
                playerMasters.Add(go);
                user.cachedMaster = go.GetComponent<CharacterMaster>();
            }
        }

        partial void CleanUpPlayers()
        {
            foreach (GameObject go in playerMasters) if (go) Destroy(go);
            playerMasters.Clear();
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) user.cachedMaster = null;
        }
    }

    public partial class Stage
    {
        // Each player's body spawns standing on a free spawn point (else on a ground node, else at the
        // origin); the camera follows the first local user's.
        partial void SpawnPlayers()
        {
            var points = SpawnPoint.readOnlyInstancesList.Where(p => p && !p.consumed).ToList();
            int i = 0;
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances.ToArray())
            {
                CharacterMaster master = pcmc ? pcmc.master : null;
                if (!master || !master.bodyPrefab) continue;
                Vector3 foot = Vector3.zero;
                Quaternion rotation = Quaternion.identity;
                if (points.Count > 0)
                {
                    SpawnPoint p = points[i++ % points.Count];
                    p.consumed = true;
                    foot = p.transform.position;
                    rotation = p.transform.rotation;
                }
                else if (SceneInfo.instance && SceneInfo.instance.groundNodes)
                {
                    NodeGraph graph = SceneInfo.instance.groundNodes;
                    var nodes = graph.GetActiveNodesForHullMask(HullMask.Human);
                    if (nodes.Count > 0) graph.GetNodePosition(nodes[0], out foot);
                }
                var capsule = master.bodyPrefab.GetComponent<CapsuleCollider>();
                CharacterBody body = master.SpawnBody(foot + Vector3.up * (capsule ? capsule.height * 0.5f : 1f), rotation);
                if (body) Debug.Log($"{body.GetUserName()} spawned at {foot}.");
            }
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            var cam = new GameObject("SceneCamera") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.transform.SetParent(rig.transform, false);
            rig.sceneCam = cam;
            rig.localUserViewer = user;
            user.cameraRigController = rig;
            // The game's HUD is a full prefab; this one holds only the difficulty bar and three
            // text labels.
            StockContent.BuildHud(rig.transform);
        }
    }

    public partial class CameraRigController
    {
        [NonSerialized] public LocalUser localUserViewer;
        private void Update()
        {
            if (localUserViewer == null) return;
            CharacterBody body = localUserViewer.cachedBody;
            target = body ? body.gameObject : null;
        }
    }
}
