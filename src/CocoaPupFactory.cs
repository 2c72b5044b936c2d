/*
 * Builds the prefabs for two small creatures, a mobile pup and a stationary turret, by cloning the
 * game's Beetle body and master prefabs and rewriting them. Init registers the state types in
 * CocoaContent, then builds each body and passes it to BuildMaster, so each body has to exist
 * before its master. BuildBody replaces the Beetle model with a rig from CocoaModelBuilder, fits
 * the capsule, adds hurtboxes, a child locator, a character model and an animator, then points the
 * state machines at the given states. BuildMaster links the master to its body and removes its
 * skill drivers, AI, network state machine and entity state machines.
 */
using System;
using System.Linq;
using UnityEngine;
using RoR2;
using RoR2.CharacterAI;
using EntityStates;
using R2API;
using CocoaBoss.States;

namespace CocoaBoss
{
    internal static class CocoaPupFactory
    {
        /// <summary>
        /// Scale multiplies the rig's local scale, while radius and height size both the motor
        /// capsule and the collider; the Turret constants do the same for the turret.
        /// </summary>
        public const float Scale = 0.27f;
        public const float CapsuleRadius = 1.35f;
        public const float CapsuleHeight = 3f;
        public const float TurretScale = 0.42f;
        public const float TurretRadius = 2.1f;
        public const float TurretHeight = 4.6f;

        public static void Init()
        {
            // These state types are added to the content list before the prefabs below refer to
            // them through serializable state types.
            CocoaContent.EntityStates.AddRange(new[] { typeof(PupSpawn), typeof(PupMain), typeof(PupBite), typeof(PupDeath) });
            CocoaContent.PupBodyPrefab   = BuildBody("CocoaPupBody", "COCOA_PUP_NAME", Scale, CapsuleRadius, CapsuleHeight,
                                                      ModConfig.PupHealth.Value, ModConfig.PupDamage.Value, ModConfig.PupSpeed.Value,
                                                      typeof(PupSpawn), typeof(PupMain));
            CocoaContent.PupMasterPrefab = BuildMaster("CocoaPupMaster", CocoaContent.PupBodyPrefab);

            CocoaContent.EntityStates.Add(typeof(TurretMain));
            // The turret is given a speed of 0, reuses the pup's damage setting and starts in
            // PupSpawn, but its main state is TurretMain.
            CocoaContent.TurretBodyPrefab   = BuildBody("CocoaTurretBody", "COCOA_TURRET_NAME", TurretScale, TurretRadius, TurretHeight,
                                                         ModConfig.TurretHealth.Value, ModConfig.PupDamage.Value, 0f,
                                                         typeof(PupSpawn), typeof(TurretMain));
            CocoaContent.TurretMasterPrefab = BuildMaster("CocoaTurretMaster", CocoaContent.TurretBodyPrefab);
        }

        internal static GameObject BuildBody(string name, string token, float scale, float capsuleRadius, float capsuleHeight,
                                              float health, float damage, float speed, Type initialState, Type mainState)
        {
            GameObject prefab = PrefabAPI.InstantiateClone(Assets.LoadAddressable<GameObject>("RoR2/Base/Beetle/BeetleBody.prefab"), name);
            var body = prefab.GetComponent<CharacterBody>();
            body.baseNameToken = token;
            body.subtitleNameToken = "";
            body.baseMaxHealth = health;
            // Health grows by 30% of its base value per level, so a base of 100 adds 30 per level.
            body.levelMaxHealth = health * 0.3f;
            body.baseDamage = damage;
            // Damage grows by 20% of its base value per level, so a base of 12 adds 2.4 per level.
            body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed;
            body.levelMoveSpeed = 0f;
            body.baseAcceleration = 60f;
            body.baseArmor = 0f;
            body.baseJumpCount = 0;
            body.isChampion = false;
            body.rootMotionInMainState = false;
            body.bodyColor = new Color(0.97f, 0.95f, 0.9f);
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            var portrait = Assets.LoadSprite("CocoaPortrait.png");
            // The portrait is replaced only if the sprite loads; otherwise the cloned value stays.
            if (portrait) body.portraitIcon = portrait.texture;

            // capsule
            var motor = prefab.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            // Motor and collider get the same dimensions, and the collider is centred on the body
            // origin so the two shapes line up.
            if (motor) motor.SetCapsuleDimensions(capsuleRadius, capsuleHeight, 0f);
            var collider = prefab.GetComponent<CapsuleCollider>();
            if (collider) { collider.radius = capsuleRadius; collider.height = capsuleHeight; collider.center = Vector3.zero; }

            var dir = prefab.GetComponent<CharacterDirection>();
            if (dir)
            {
                dir.turnSpeed = 540f;
                // References to the Beetle's animator and root motion are cleared because the
                // Beetle model is destroyed further down.
                dir.modelAnimator = null;
                dir.driveFromRootRotation = false;
                dir.rootMotionAccumulator = null;
                dir.overrideAnimatorForwardTransform = null;
            }

            // model: our rig, scaled; model base sits at the bottom of the capsule
            var locator = prefab.GetComponent<ModelLocator>();
            var oldModel = locator.modelTransform;
            // If the locator has no model base, the old model's parent is used as the base
            // instead.
            var baseT = locator.modelBaseTransform
                ? locator.modelBaseTransform
                : oldModel.parent;
            // Lowering the base by half the capsule height puts the model origin at the capsule
            // bottom; for the pup's height of 3 that is -1.5.
            baseT.localPosition = new Vector3(0f, -capsuleHeight * 0.5f, 0f);
            baseT.localRotation = Quaternion.identity;
            baseT.localScale = Vector3.one;
            // The pup and the turret get fixed rig names, and any other name becomes "mdl" plus
            // the name with "Body" removed.
            var rig = CocoaModelBuilder.Build(name == "CocoaPupBody" ? "mdlCocoaPup" : (name == "CocoaTurretBody" ? "mdlCocoaTurret" : "mdl" + name.Replace("Body", "")));
            var model = rig.root;
            model.transform.SetParent(baseT, false);
            model.transform.localScale = Vector3.one * scale;
            // The old model is destroyed only after the new rig is parented under the base, and
            // the locator is then pointed at the new model.
            UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = baseT;
            if (dir) dir.targetTransform = baseT;
            locator.autoUpdateModelTransform = true;
            locator.normalizeToFloor = false;

            // core lives on the torso so it follows the torso's motion
            var coreT = new GameObject("Core").transform;
            coreT.SetParent(rig.parts[CocoaModelData.P.Torso], false);
            // Subtracting the torso pivot and adding the root pivot moves the point into the torso
            // part's space; the torso hurtbox below uses the same point without the root term.
            coreT.localPosition = new Vector3(0f, 4.3f, -0.4f)
                                   - CocoaModelData.Pivots[CocoaModelData.P.Torso].pos
                                   + CocoaModelData.Pivots[CocoaModelData.P.Root].pos;
            body.coreTransform = coreT;

            // hurtboxes: torso + head
            var healthComponent = prefab.GetComponent<HealthComponent>();
            var hbGroup = model.AddComponent<HurtBoxGroup>();
            // The torso is index 0 and becomes the main hurtbox, and with bullseyeCount 1 it is
            // the only bullseye; the head is index 1.
            var torsoHB = CocoaBodyFactory.MakeHurtBox("HurtboxBody", rig.parts[CocoaModelData.P.Torso], healthComponent, hbGroup, 0, true,
                new Vector3(0f, 4.3f, -0.4f) - CocoaModelData.Pivots[CocoaModelData.P.Torso].pos,
                new Vector3(3.3f, 11f, 0f), true);
            var headHB = CocoaBodyFactory.MakeHurtBox("HurtboxHead", rig.parts[CocoaModelData.P.Head], healthComponent, hbGroup, 1, false,
                new Vector3(0f, 8.4f, 4.6f) - CocoaModelData.Pivots[CocoaModelData.P.Head].pos,
                new Vector3(3.2f, 0f, 0f), false);
            hbGroup.hurtBoxes = new[] { torsoHB, headHB };
            hbGroup.mainHurtBox = torsoHB;
            hbGroup.bullseyeCount = 1;
            body.mainHurtBox = torsoHB;

            var locs = model.AddComponent<ChildLocator>();
            // These names let code look up the head, the jaw as "Mouth", and the core as "Chest".
            locs.transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = rig.parts[CocoaModelData.P.Head] },
                new ChildLocator.NameTransformPair { name = "Mouth", transform = rig.parts[CocoaModelData.P.Jaw] },
                new ChildLocator.NameTransformPair { name = "Chest", transform = coreT },
            };

            var charModel = model.AddComponent<CharacterModel>();
            charModel.body = body;
            charModel.autoPopulateLightInfos = true;
            // Each rig renderer gets one RendererInfo whose default material is the material it
            // already has.
            charModel.baseRendererInfos = rig.renderers.Select(r => new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = r.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = false,
            }).ToArray();

            model.AddComponent<CocoaAnimator>().Bind(rig);

            // state machines
            foreach (var sm in prefab.GetComponents<EntityStateMachine>())
            {
                // Only the machine named "Body" runs the caller's states, and every other machine
                // is set to idle so none of them runs inherited Beetle states.
                if (sm.customName == "Body")
                {
                    sm.initialStateType = new SerializableEntityStateType(initialState);
                    sm.mainStateType = new SerializableEntityStateType(mainState);
                }
                else
                {
                    sm.initialStateType = new SerializableEntityStateType(typeof(Idle));
                    sm.mainStateType = new SerializableEntityStateType(typeof(Idle));
                }
            }

            var death = prefab.GetComponent<CharacterDeathBehavior>();
            // The death state is set only when a CharacterDeathBehavior is present.
            if (death) death.deathState = new SerializableEntityStateType(typeof(PupDeath));

            // anything that could kick the creature out of its main state on hit should be gone
            var ssoh = prefab.GetComponent<SetStateOnHurt>();
            if (ssoh) UnityEngine.Object.DestroyImmediate(ssoh);

            var sfx = prefab.GetComponent<SfxLocator>();
            // Empty strings clear the inherited Beetle sounds.
            if (sfx) { sfx.deathSound = ""; sfx.barkSound = ""; sfx.aliveLoopStart = ""; sfx.aliveLoopStop = ""; }

            var rewards = prefab.GetComponent<DeathRewards>();
            // Clearing these fields means a kill unlocks no log entry and uses no boss drop table.
            if (rewards) { rewards.logUnlockableDef = null; rewards.bossDropTable = null; }

            return prefab;
        }

        internal static GameObject BuildMaster(string name, GameObject body)
        {
            GameObject prefab = PrefabAPI.InstantiateClone(Assets.LoadAddressable<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab"), name);
            // The body link is set first, before the rest of the cloned behaviour is stripped
            // away.
            prefab.GetComponent<CharacterMaster>().bodyPrefab = body;
            foreach (var d in prefab.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(d);
            var ai = prefab.GetComponent<BaseAI>();
            if (ai) UnityEngine.Object.DestroyImmediate(ai);
            var net = prefab.GetComponent<NetworkStateMachine>();
            if (net) UnityEngine.Object.DestroyImmediate(net);
            // Every entity state machine on the master is removed.
            foreach (var sm in prefab.GetComponents<EntityStateMachine>()) UnityEngine.Object.DestroyImmediate(sm);
            return prefab;
        }
    }
}
