/*
 * Builds the networked prefabs, buffs and portals for the Cocoa boss arena and defines the runtime
 * behaviours attached to them. Each builder stores its result on CocoaContent, and the behaviours
 * read those fields back. At runtime, most behaviours check the static CocoaPhaseController.Active
 * and, where needed, the state of its "Body" state machine to decide whether they are usable.
 * Player interactions are passed back to that controller through its request methods. It also
 * registers the No Fear boss item, whose item behaviour grows a stacking damage buff with time
 * spent in combat.
 */
using CocoaBoss.States;
using R2API;
using RoR2;
using RoR2.Navigation;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using static RoR2.CharacterBody;

namespace CocoaBoss
{
    /// <summary>
    /// Builds prefabs and content definitions once, at load time; nothing here runs per frame.
    /// </summary>
    internal static class Interactables
    {
        // ─────────────────────────────────────────────────────────────────
        // Arena interactables
        // ─────────────────────────────────────────────────────────────────

        public static void Init()
        {
            // Every builder's result lands on a CocoaContent field. The two buff builders assign
            // CocoaContent.InfectionBuff and AscendedBuff themselves.
            CocoaContent.TreatPrefab = BuildTreat();
            CocoaContent.PetZonePrefab = BuildPetZone();
            CocoaContent.DiscombobulateZonePrefab = BuildDiscombobulateZone();
            CocoaContent.BanishZonePrefab = BuildBanishZone();
            CocoaContent.GasPrefab = BuildGas();
            BuildInfectionBuff();
            BuildAscendedBuff();
            CocoaContent.PedestalPrefab = BuildPedestal();
            CocoaContent.BossGroupPrefab = BuildBossGroup();
            BuildPortals();
        }

        // ── Dog treat (interrupt item) ──────────────────────────────────
        private static GameObject NewNetworked(string name)
        {
            // The throwaway object gets a NetworkIdentity before cloning, so the PrefabAPI clone
            // (registered for networking by the true argument) can be spawned on the network. The
            // original is then released through OwnedMesh and destroyed, so only the clone
            // survives.
            var proto = new GameObject(name);
            proto.AddComponent<NetworkIdentity>();
            var prefab = PrefabAPI.InstantiateClone(proto, name, true);
            OwnedMesh.Release(proto);
            UnityEngine.Object.Destroy(proto);
            return prefab;
        }

        private static GameObject BuildTreat()
        {
            var root = NewNetworked("CocoaDogTreat");
            // The model sits on a child so DogTreat can bob and spin it without moving the root,
            // whose position is used for the pickup distance.
            var vis = new GameObject("Visual").transform;
            vis.SetParent(root.transform, false);
            var m = Assets.Mat("Treat", new Color(0.78f, 0.52f, 0.28f), 0.15f, emission: new Color(1f, 0.7f, 0.35f), emissionPower: 0.6f);
            // A bone shape: an ellipsoid shaft with four knob spheres at x = ±0.95, z = ±0.22.
            var mb = new MeshBuilder()
                .Ellipsoid(Vector3.zero, new Vector3(0.95f, 0.32f, 0.32f), Quaternion.identity, m, 8, 12);
            foreach (var sx in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
                    mb.Sphere(new Vector3(0.95f * sx, 0f, 0.22f * sz), 0.32f, m, 8, 10);
            mb.Spawn("Bone", vis);
            // Only the visual is scaled, so the 2.6 pickup radius in DogTreat is unaffected.
            vis.localScale = Vector3.one * 1.6f;

            // glow
            var light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.75f, 0.4f);
            light.range = 9f;
            light.intensity = 3f;

            // The treat has no collider; pickup is a distance check in DogTreat.FixedUpdate.
            root.AddComponent<DogTreat>().visual = vis;
            return root;
        }

        private static GameObject BuildDiscombobulateZone()
        {
            var root = NewNetworked("CocoaDiscombobulateZone");
            root.AddComponent<DiscombobulateZone>();
            // The trigger on the pickups layer, with an EntityLocator pointing at the root, lets
            // an interactor that hits this sphere resolve to the root's IInteractable component.
            var trig = new GameObject("Trigger") { layer = LayerIndex.pickups.intVal };
            trig.transform.SetParent(root.transform, false);
            var col = trig.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 9.5f;
            var loc = trig.AddComponent<EntityLocator>();
            loc.entity = root;
            return root;
        }

        private static GameObject BuildBanishZone()
        {
            var root = NewNetworked("CocoaBanishZone");
            root.AddComponent<BanishZone>();
            var trig = new GameObject("Trigger") { layer = LayerIndex.pickups.intVal };
            trig.transform.SetParent(root.transform, false);
            // The trigger is raised 4 units. Its radius scales with FinaleHeadScale, so a value of
            // 2 gives a 9-unit sphere.
            trig.transform.localPosition = new Vector3(0f, 4f, 0f);
            var col = trig.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 4.5f * ModConfig.FinaleHeadScale.Value;
            var loc = trig.AddComponent<EntityLocator>();
            loc.entity = root;
            return root;
        }

        private static GameObject BuildGas()
        {
            var root = NewNetworked("CocoaGasCloud");
            // No collider or visuals here; CocoaGasCloud builds its smoke, stain and light in
            // Start.
            root.AddComponent<CocoaGasCloud>();
            return root;
        }

        private static void BuildInfectionBuff()
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "bdCocoaInfection";
            // Non-stacking, so the stat hook only needs HasBuff.
            buff.canStack = false;
            buff.isDebuff = true;
            buff.buffColor = new Color(0.45f, 1f, 0.3f);
            buff.iconSprite = Assets.LoadSprite("InfectionBuff.png");
            CocoaContent.InfectionBuff = buff;
            // The hook compares against this captured BuffDef instance. A slow of 30 percent adds
            // 0.3 to moveSpeedReductionMultAdd.
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                if (body && body.HasBuff(buff))
                    args.moveSpeedReductionMultAdd += ModConfig.InfectionSlowPercent.Value / 100f;
            };
        }

        private static void BuildAscendedBuff()
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "bdCocoaAscended";
            buff.canStack = false;
            buff.isDebuff = false;
            // Hidden, so it shows no icon on the buff bar.
            buff.isHidden = true;
            buff.buffColor = new Color(0.62f, 0.85f, 1f);
            CocoaContent.AscendedBuff = buff;
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                // Clamped at zero: a UIHealthMultiplier of 3 adds 2 to healthMultAdd, while any
                // value at or below 1 adds nothing and never lowers health.
                if (body && body.HasBuff(buff))
                    args.healthMultAdd += Mathf.Max(0f, ModConfig.UIHealthMultiplier.Value - 1f);
            };
        }

        // ── Beam pedestal ───────────────────────────────────────────────
        private static GameObject BuildPedestal()
        {
            var root = NewNetworked("CocoaBeamPedestal");
            root.AddComponent<BeamPedestal>();
            // interactable trigger
            var trig = new GameObject("Trigger") { layer = LayerIndex.pickups.intVal };
            trig.transform.SetParent(root.transform, false);
            // The trigger is centred 1.8 up with a 3.2 radius. The pedestal mesh and light are
            // built per instance in BeamPedestal.Start.
            trig.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            var col = trig.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 3.2f;
            var loc = trig.AddComponent<EntityLocator>();
            loc.entity = root;
            return root;
        }

        private static GameObject BuildPetZone()
        {
            var root = NewNetworked("CocoaPetZone");
            root.AddComponent<PetZone>();
            var trig = new GameObject("Trigger") { layer = LayerIndex.pickups.intVal };
            trig.transform.SetParent(root.transform, false);
            // The trigger is centred 2 up with an 8.5 radius. PetZone adds FollowCocoa in Awake,
            // so the sphere tracks the boss.
            trig.transform.localPosition = new Vector3(0f, 2f, 0f);
            var col = trig.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 8.5f;
            var loc = trig.AddComponent<EntityLocator>();
            loc.entity = root;
            return root;
        }

        private static GameObject BuildBossGroup()
        {
            var root = NewNetworked("CocoaBossGroup");
            root.AddComponent<CombatSquad>();
            var squad = root.AddComponent<BossGroup>();
            // The group's health bar is shown on the HUD.
            squad.shouldDisplayHealthBarOnHud = true;
            squad.dropPosition = null;
            squad.dropTable = null;
            return root;
        }

        private static void BuildPortals()
        {
            // Both portals are clones of base-game addressable prefabs. If a load fails, the
            // matching CocoaContent portal fields are left unset.
            var msPortal = Assets.LoadAddressable<GameObject>(@"RoR2/Base/PortalMS/PortalMS.prefab");
            var shopPortal = Assets.LoadAddressable<GameObject>(@"RoR2/Base/PortalShop/PortalShop.prefab");
            if (msPortal)
            {
                CocoaContent.EntryPortalPrefab = PrefabAPI.InstantiateClone(msPortal, "CocoaEntryPortal");
                SetContext(CocoaContent.EntryPortalPrefab, Tokens.PortalContext);
                // The second clone of the same portal has its SceneExitController removed with
                // DestroyImmediate, since this is prefab setup rather than a live frame.
                // FinishRunPortal then ends the run instead of changing scene.
                CocoaContent.FinishPortalPrefab = PrefabAPI.InstantiateClone(msPortal, "CocoaFinishPortal");
                SetContext(CocoaContent.FinishPortalPrefab, Tokens.FinishContext);
                var exit = CocoaContent.FinishPortalPrefab.GetComponent<SceneExitController>();
                if (exit) UnityEngine.Object.DestroyImmediate(exit);
                CocoaContent.FinishPortalPrefab.AddComponent<FinishRunPortal>();
            }
            if (shopPortal)
            {
                CocoaContent.ContinuePortalPrefab = PrefabAPI.InstantiateClone(shopPortal, "CocoaContinuePortal");
                SetContext(CocoaContent.ContinuePortalPrefab, Tokens.ContinueContext);
                var exit = CocoaContent.ContinuePortalPrefab.GetComponent<SceneExitController>();
                // With useRunNextStageScene set and no fixed destination, this portal sends
                // players on to the run's next stage.
                if (exit) { exit.useRunNextStageScene = true; exit.destinationScene = null; }
            }
        }

        private static void SetContext(GameObject portal, string token)
        {
            // Portals without a GenericInteraction keep their existing prompt.
            var gi = portal.GetComponent<GenericInteraction>();
            if (gi) gi.contextToken = token;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Runtime behaviours
    // ─────────────────────────────────────────────────────────────────────

    public class DogTreat : MonoBehaviour
    {
        public Transform visual;
        /// <summary>
        /// It starts at a random 0–10 offset, so several treats do not bob in step.
        /// </summary>
        private float phase;
        private const float PickupRadius = 2.6f;

        private void Start() { phase = UnityEngine.Random.value * 10f; }

        private void Update()
        {
            if (!visual) return;
            phase += Time.deltaTime;
            // Bobs 0.35 up and down with a period of about 3.14 s (sin of 2t), and spins 90° per
            // second on a fixed 15° tilt.
            visual.localPosition = new Vector3(0f, Mathf.Sin(phase * 2f) * 0.35f, 0f);
            visual.localRotation = Quaternion.Euler(0f, phase * 90f, 15f);
        }

        private void FixedUpdate()
        {
            // Pickup is decided on the server only; clients just animate.
            if (!NetworkServer.active) return;
            var phase = CocoaPhaseController.Active;
            if (!phase) return;
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var body = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
                if (!body || !body.healthComponent.alive) continue;
                // Compares squared distances: 2.6 × 2.6 = 6.76.
                if ((body.corePosition - transform.position).sqrMagnitude <= PickupRadius * PickupRadius)
                {
                    Util.PlaySound("Play_UI_item_pickup", body.gameObject);
                    // The first living player found in range stops the phase with reason Treat.
                    // The return ensures only one request per tick.
                    phase.RequestStop(CocoaPhaseController.StopReason.Treat, body);
                    return;
                }
            }
        }
    }

    public class PetZone : MonoBehaviour, IInteractable
    {
        private void Awake() { gameObject.AddComponent<FollowCocoa>(); }

        public string GetContextString(Interactor activator) => Language.GetString(Tokens.PetContext);

        public Interactability GetInteractability(Interactor activator)
        {
            var phase = CocoaPhaseController.Active;
            // Petting is offered only while the boss is barking and no stop has been requested
            // yet. Once any stop reason is set, the zone is disabled.
            if (!phase || !phase.isBarking || phase.stopReason != CocoaPhaseController.StopReason.None)
                return Interactability.Disabled;
            return Interactability.Available;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            var phase = CocoaPhaseController.Active;
            // A null activator, or one without a CharacterBody, is passed on as a null body.
            if (phase) phase.RequestStop(CocoaPhaseController.StopReason.Pet, activator ? activator.GetComponent<CharacterBody>() : null);
        }
        /// <summary>
        /// The zone is not listed on the scanner and not highlighted by proximity.
        /// </summary>
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => false;
        public bool ShouldProximityHighlight() => false;
    }

    public class FinishRunPortal : MonoBehaviour
    {
        private void Start()
        {
            var gi = GetComponent<GenericInteraction>();
            // Hooks the portal's GenericInteraction activation. Without that component the portal
            // does nothing extra.
            if (gi) gi.onActivation.AddListener(OnActivated);
        }

        private void OnActivated(Interactor who)
        {
            // Only the server ends the run, using the main game ending.
            if (!NetworkServer.active || !Run.instance) return;
            Run.instance.BeginGameOver(RoR2Content.GameEndings.MainEnding);
        }
    }

    public class FollowCocoa : MonoBehaviour
    {
        /// <summary>
        /// Runs in LateUpdate so it follows the boss's position after that frame's movement. With
        /// no active phase the object stays where it is.
        /// </summary>
        private void LateUpdate()
        {
            var phase = CocoaPhaseController.Active;
            // When CocoaHover reports the mecha form, the position is offset down by
            // CocoaHover.Lift.
            if (phase) transform.position = phase.transform.position + (CocoaHover.IsMecha(phase.gameObject) ? Vector3.down * CocoaHover.Lift : Vector3.zero);
        }
    }

    public class DiscombobulateZone : MonoBehaviour, IInteractable
    {
        private void Awake() { gameObject.AddComponent<FollowCocoa>(); }

        /// <summary>
        /// Returns a victim only while the boss's "Body" state machine is in CocoaGrabHold;
        /// otherwise it returns null.
        /// </summary>
        private static CharacterBody Victim()
        {
            var phase = CocoaPhaseController.Active;
            if (!phase) return null;
            var sm = EntityStateMachine.FindByCustomName(phase.gameObject, "Body");
            return (sm && sm.state is CocoaGrabHold hold) ? hold.Victim : null;
        }

        public string GetContextString(Interactor activator) => Language.GetString(Tokens.DiscombobulateContext);

        public Interactability GetInteractability(Interactor activator)
        {
            var victim = Victim();
            if (!victim) return Interactability.Disabled;
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            // The held player cannot free themselves. An activator without a body is not blocked
            // by this check.
            if (body && body == victim) return Interactability.Disabled;
            var phase = CocoaPhaseController.Active;
            // Once a discombobulate has been requested, the zone stays disabled until the
            // controller clears discombobulateRequested.
            if (!phase || phase.discombobulateRequested) return Interactability.Disabled;
            return Interactability.Available;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            var phase = CocoaPhaseController.Active;
            if (phase) phase.RequestDiscombobulate(activator ? activator.GetComponent<CharacterBody>() : null);
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => false;
        public bool ShouldProximityHighlight() => false;
    }

    public class BeamPedestal : MonoBehaviour, IInteractable
    {
        private Light glow;
        private Transform crystal;
        private float pulse;

        private void Start()
        {
            // Visuals are built at runtime on each instance. A failure is logged as a warning, and
            // the component still works as an interactable without its crystal or light.
            try
            {
                var grey = Assets.Mat("CosmicStoneA", new Color(0.56f, 0.56f, 0.6f), 0.18f);
                var red = Assets.Mat("PedestalRed", new Color(1f, 0.2f, 0.15f), 0.8f, emission: new Color(1f, 0.15f, 0.1f), emissionPower: 5f);
                new MeshBuilder()
                    .Cylinder(Vector3.zero, Quaternion.identity, 1.7f, 1.4f, 0.6f, grey)
                    .Cylinder(new Vector3(0f, 0.6f, 0f), Quaternion.identity, 0.9f, 0.75f, 2.2f, grey)
                    .Cylinder(new Vector3(0f, 2.8f, 0f), Quaternion.identity, 1.25f, 1.1f, 0.35f, grey)
                    .Spawn("Pedestal", transform);
                // The crystal sits at 3.9, above the cap cylinder that starts at 2.8.
                var cr = new MeshBuilder()
                    .Ellipsoid(Vector3.zero, new Vector3(0.6f, 1.0f, 0.6f), Quaternion.identity, red, 6, 8)
                    .Sphere(Vector3.zero, 1.15f, Vfx.GlowMat(new Color(1f, 0.25f, 0.2f, 0.18f)), 8, 12)
                    .Spawn("Crystal", transform);
                crystal = cr.transform;
                crystal.localPosition = new Vector3(0f, 3.9f, 0f);

                glow = gameObject.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.25f, 0.18f);
                glow.range = 14f;
                glow.intensity = 3f;
                glow.shadows = LightShadows.None;

                // The light pillar effect is placed at the pedestal's world position when it
                // starts.
                Vfx.LightPillar(transform.position, 1.6f, 1.2f);
            }
            catch (Exception e) { Log.Warning("Pedestal visual failed: " + e.Message); }
        }

        private void Update()
        {
            // Each push sets pulse to 1, which then decays at 4 per second, back to 0 in 0.25 s.
            pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 4f);
            if (crystal)
            {
                crystal.localRotation = Quaternion.Euler(0f, Time.time * 90f, 0f);
                // At full pulse the crystal is 1.25× its size. The light's 3 ± 0.6 flicker gains
                // up to 5 more intensity.
                crystal.localScale = Vector3.one * (1f + 0.25f * pulse);
            }
            if (glow) glow.intensity = 3f + Mathf.Sin(Time.time * 6f) * 0.6f + 5f * pulse;
        }

        private static bool Firing()
        {
            var phase = CocoaPhaseController.Active;
            if (!phase) return false;
            var sm = EntityStateMachine.FindByCustomName(phase.gameObject, "Body");
            // Firing is true only while the "Body" state is CocoaBeamStruggle and that state
            // reports Firing.
            return sm && sm.state is CocoaBeamStruggle beam && beam.Firing;
        }

        public string GetContextString(Interactor activator) => Language.GetString(Tokens.BeamContext);

        public Interactability GetInteractability(Interactor activator)
        {
            if (!Firing()) return Interactability.Disabled;
            return Interactability.Available;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            pulse = 1f;
            var phase = CocoaPhaseController.Active;
            // Each interaction registers one push with the controller and flashes the crystal.
            if (phase) phase.RegisterPush();
        }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        /// <summary>
        /// Unlike the zones, the pedestal appears on the scanner and is proximity highlighted.
        /// </summary>
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => true;
    }

    // residual hazard left by the gas bombs
    public class CocoaGasCloud : MonoBehaviour
    {
        private static readonly Color GasColor = new Color(0.35f, 0.9f, 0.25f, 0.55f);
        public float expireAt;

        private void Start()
        {
            float radius = ModConfig.GasRadius.Value;
            // The smoke layers, stain disc and light all scale with GasRadius. A radius of 7 gives
            // the first smoke layer a value of 22 for its fourth argument, and a radius of 14
            // gives 44.
            Vfx.Smoke(transform, new Vector3(0f, 1.6f, 0f), GasColor, 22f * radius / 7f, new Vector2(radius * 0.55f, radius * 0.9f), new Vector2(2.5f, 4f), radius * 0.75f, 0.35f);
            Vfx.Smoke(transform, new Vector3(0f, 0.4f, 0f), new Color(0.2f, 0.6f, 0.15f, 0.45f), 10f, new Vector2(radius * 0.8f, radius * 1.1f), new Vector2(3f, 5f), radius * 0.6f, 0.1f);
            // faint ground stain + light
            var stain = new MeshBuilder().Disc(Vector3.up * 0.08f, Quaternion.identity, radius, Vfx.GlowMat(new Color(0.3f, 0.85f, 0.2f, 0.28f)), 32)
                .Spawn("Stain", transform).GetComponent<MeshRenderer>();
            stain.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            stain.receiveShadows = false;
            // The light's range is twice the gas radius.
            var gl = new GameObject("GasLight").AddComponent<Light>();
            gl.transform.SetParent(transform, false);
            gl.transform.localPosition = Vector3.up * 2f;
            gl.type = LightType.Point;
            gl.color = new Color(0.4f, 1f, 0.3f);
            gl.range = radius * 2f;
            gl.intensity = 1.5f;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Item: No Fear (in-combat damage ramp)
    // ─────────────────────────────────────────────────────────────────────

    internal static class NoFear
    {
        public static void Init()
        {
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = "CocoaNoFear";
            item.nameToken = Tokens.ItemName;
            item.pickupToken = Tokens.ItemPickup;
            item.descriptionToken = Tokens.ItemDesc;
            item.loreToken = Tokens.ItemLore;
            // Boss tier item. Its pickup model is built procedurally below.
            item.tier = ItemTier.Boss;
            item.pickupModelPrefab = BuildPickupModel();
            CocoaContent.NoFearItem = item;

            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "bdCocoaNoFear";
            // Stackable: the damage bonus comes from the stack count, not from item count.
            buff.canStack = true;
            buff.isDebuff = false;
            buff.buffColor = new Color(1f, 0.6f, 0.1f);
            CocoaContent.NoFearBuff = buff;

            // The item effect comes from NoFearBehavior, attached on inventory changes. The stat
            // hook converts the behaviour's buff stacks into damage.
            CharacterBody.onBodyInventoryChangedGlobal += OnInventoryChanged;
            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                // Runs for every body, and bodies without the buff add 0. For example, 10 stacks
                // at 5 per stack add 0.5 to damageMultAdd.
                if (body) args.damageMultAdd += body.GetBuffCount(buff) * ModConfig.NoFearDamagePerStack.Value / 100f;
            };
        }

        private static void OnInventoryChanged(CharacterBody body)
        {
            if (!NetworkServer.active || !body.inventory) return;
            // Server only. The item count is passed as the behaviour's stack; when the count drops
            // to zero, AddItemBehavior removes the behaviour, which runs OnDisable and clears the
            // buff.
            body.AddItemBehavior<NoFearBehavior>(body.inventory.GetItemCount(CocoaContent.NoFearItem));
        }

        private static GameObject BuildPickupModel()
        {
            var p = new GameObject("NoFearPickup");
            var rub = Assets.Mat("Collar", new Color(0.12f, 0.1f, 0.1f), 0.4f);
            var met = Assets.Mat("CollarSteel", new Color(0.8f, 0.8f, 0.82f), 0.85f);
            var tag = Assets.Mat("TagGold", new Color(1f, 0.78f, 0.25f), 0.8f, emission: new Color(1f, 0.6f, 0.1f), emissionPower: 0.4f);
            var mb = new MeshBuilder();
            // A ring of 16 limb segments at radius 0.55. A spike is added on each even segment,
            // giving 8 spikes.
            for (int i = 0; i < 16; i++)
            {
                float ang0 = i * Mathf.PI * 2f / 16f, ang1 = (i + 1) * Mathf.PI * 2f / 16f;
                var a = new Vector3(Mathf.Cos(ang0) * 0.55f, Mathf.Sin(ang0) * 0.55f, 0f);
                var b = new Vector3(Mathf.Cos(ang1) * 0.55f, Mathf.Sin(ang1) * 0.55f, 0f);
                mb.Limb(a, b, 0.09f, 0.09f, rub);
                if (i % 2 == 0)
                {
                    var outward = a.normalized;
                    mb.Cylinder(a + outward * 0.06f, Quaternion.FromToRotation(Vector3.up, outward), 0.06f, 0f, 0.18f, met, 6, false);
                }
            }
            // A short link hangs from the bottom of the ring down to the flat tag disc centred at
            // y -0.97.
            mb.Limb(new Vector3(0f, -0.55f, 0f), new Vector3(0f, -0.7f, 0f), 0.04f, 0.04f, met, 6);
            mb.Cylinder(new Vector3(0f, -0.97f, -0.02f), Quaternion.Euler(90f, 0f, 0f), 0.22f, 0.22f, 0.05f, tag, 18);
            mb.Spawn("Collar", p.transform);
            p.transform.localScale = Vector3.one * 1.3f;
            // The clone is not registered for networking, since the pickup model is display only.
            var clone = PrefabAPI.InstantiateClone(p, "NoFearPickup", false);
            OwnedMesh.Release(p);
            UnityEngine.Object.Destroy(p);
            return clone;
        }
    }

    public class NoFearBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Seconds spent continuously in combat, reset to zero whenever the body is out of combat.
        /// </summary>
        private float combatTime;

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body) return;
            var buff = CocoaContent.NoFearBuff;
            if (body.outOfCombat) combatTime = 0f; else combatTime += Time.fixedDeltaTime;
            // Stacks equal floor(combat time ÷ seconds per stack), capped at MaxStacks plus
            // PerExtraItem for each item beyond the first. With a cap of 10, 5 per extra item and
            // 3 items, the cap is 20; at 2 s per stack, 9 s of combat gives 4. Seconds per stack
            // is clamped to at least 0.05 to avoid dividing by zero.
            int target = Mathf.Min(
                ModConfig.NoFearMaxStacks.Value + Mathf.Max(0, stack - 1) * ModConfig.NoFearMaxStacksPerExtraItem.Value,
                Mathf.FloorToInt(combatTime / Mathf.Max(0.05f, ModConfig.NoFearSecondsPerStack.Value)));
            // The buff count is written only when it differs from the target, so a steady state
            // makes no changes.
            if (body.GetBuffCount(buff) != target) body.SetBuffCount(buff.buffIndex, target);
        }

        private void OnDisable()
        {
            // Clears every stack when the behaviour is removed or disabled, so no damage bonus
            // lingers after the item is lost.
            if (NetworkServer.active && body && CocoaContent.NoFearBuff)
                body.SetBuffCount(CocoaContent.NoFearBuff.buffIndex, 0);
        }
    }
}
