/*
 * Builds the boss's body and master prefabs by cloning the BeetleQueen prefabs and rewiring them.
 * Init registers the entity state types and builds the body. It then hooks move-speed bonuses that
 * depend on the CocoaPhaseController phase, and finally builds the master around the finished
 * body, so the body must exist before BuildMaster runs. BuildBody sets stats from ModConfig,
 * resizes the capsule, swaps in the model from CocoaModelBuilder and adds hurtboxes, a child
 * locator and a CharacterModel. It also points the "Body" state machine at CocoaSpawn and
 * CocoaMain. BuildMaster strips the cloned master's AI and state machine components.
 */
using R2API;
using RoR2;
using UnityEngine;
using EntityStates;
using RoR2.CharacterAI;
using System;
using CocoaBoss.States;

namespace CocoaBoss
{
    internal static class CocoaBodyFactory
    {
        /// <summary>
        /// Shared with CocoaHover, which adds half of CapsuleHeight to its hover target. Because
        /// the collider centre is zero, the body transform sits at the capsule's middle.
        /// </summary>
        public const float CapsuleRadius = 5.0f;
        public const float CapsuleHeight = 11.0f;

        public static void Init()
        {
            CocoaContent.EntityStates.AddRange(new[]
            {
                typeof(CocoaSpawn), typeof(CocoaMain), typeof(CocoaBite), typeof(CocoaLick),
                typeof(CocoaBark), typeof(CocoaPetted), typeof(CocoaDeath), typeof(CocoaSuperTransform),
                typeof(CocoaEyeBeam), typeof(CocoaCorruptTransform), typeof(CocoaCough), typeof(CocoaGrabCharge), typeof(CocoaGrabHold),
                typeof(CocoaDazed), typeof(CocoaAscend), typeof(CocoaAssemble), typeof(CocoaPounce), typeof(CocoaSwipe),
                typeof(CocoaMeteor), typeof(CocoaMeteorThrow), typeof(CocoaFinaleState),
                typeof(CocoaBanished), typeof(CocoaAwaken), typeof(CocoaAuraFarm), typeof(CocoaBlinkStrike),
                typeof(CocoaAfterimageRush), typeof(CocoaUIGrab), typeof(CocoaUIGrabCombo), typeof(CocoaBeamStruggle),
                typeof(CocoaSupremeAscend), typeof(CocoaSupremeWatch), typeof(CocoaSupremeDescend),
            });
            CocoaContent.BodyPrefab = BuildBody();
            // The branches are tested in order, so the first match wins. The gauntlet phase comes
            // first, then phase 6, then 5, then any other phase of 4 or more, then 3 or more, then
            // the phase2 flag. Config values are percentages, so a setting of 50 adds 0.5 to the
            // move-speed multiplier.
            RecalculateStatsAPI.GetStatCoefficients += (b, args) =>
            {
                // The hook runs for every body, so a null body or a body without a phase
                // controller gets no bonus.
                var pc = b ? b.GetComponent<CocoaPhaseController>() : null;
                if (pc && pc.phase == CocoaPhaseController.GauntletPhase)
                {
                    var host = GauntletHost.Instance;
                    // Falls back to a flat 0.6 when no GauntletHost instance exists.
                    args.moveSpeedMultAdd += host ? host.SpeedBonus : 0.6f;
                }
                else if (pc && pc.phase == 6)
                    args.moveSpeedMultAdd += ModConfig.SupremeSpeedBonus.Value / 100f;
                else if (pc && pc.phase == 5)
                    args.moveSpeedMultAdd += (pc.Desperate ? ModConfig.UIDesperateSpeedBonus.Value : ModConfig.UISpeedBonus.Value) / 100f;
                else if (pc && pc.phase >= 4)
                {
                    // In this branch the bonus applies only while crawling; a non-crawling body
                    // gets nothing and does not fall through to the mecha bonus below.
                    if (pc.crawling) args.moveSpeedMultAdd += ModConfig.CrawlSpeedBonus.Value / 100f;
                }
                else if (pc && pc.phase >= 3)
                    args.moveSpeedMultAdd += ModConfig.MechaSpeedBonus.Value / 100f;
                else if (pc && pc.phase2)
                    args.moveSpeedMultAdd += ModConfig.Phase2SpeedBonus.Value / 100f;
            };
            CocoaContent.MasterPrefab = BuildMaster(CocoaContent.BodyPrefab);
        }

        private static GameObject BuildBody()
        {
            // The third argument asks R2API to register the clone as a networked prefab.
            var body = PrefabAPI.InstantiateClone(Assets.LoadAddressable<GameObject>("RoR2/Base/BeetleQueen/BeetleQueen2Body.prefab"), "CocoaBody", true);
            var b = body.GetComponent<CharacterBody>();
            b.baseNameToken = "COCOA_BODY_NAME";
            b.subtitleNameToken = "COCOA_BODY_SUBTITLE";
            b.baseMaxHealth = ModConfig.BaseHealth.Value;
            b.levelMaxHealth = ModConfig.LevelHealth.Value;
            b.baseDamage = ModConfig.BaseDamage.Value;
            b.levelDamage = ModConfig.LevelDamage.Value;
            b.baseMoveSpeed = ModConfig.MoveSpeed.Value;
            // With no per-level gain, speed comes only from the base value and the stat hook
            // above.
            b.levelMoveSpeed = 0f;
            b.baseAcceleration = 45f;
            b.baseArmor = 20f;
            b.levelArmor = 0f;
            b.baseRegen = 0f;
            b.levelRegen = 0f;
            b.baseJumpCount = 0;
            b.isChampion = true;
            b.rootMotionInMainState = false;
            b.bodyColor = new Color(0.97f, 0.95f, 0.90f);
            b.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage | CharacterBody.BodyFlags.HasBackstabPassive;
            var portrait = Assets.LoadSprite("CocoaPortrait.png");
            if (portrait) b.portraitIcon = portrait.texture;

            // The motor capsule and the collider get the same size with no vertical offset, so
            // both stay centred on the transform.
            var km = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            if (km) km.SetCapsuleDimensions(CapsuleRadius, CapsuleHeight, 0f);
            var col = body.GetComponent<CapsuleCollider>();
            if (col) { col.radius = CapsuleRadius; col.height = CapsuleHeight; col.center = Vector3.zero; }

            var cd = body.GetComponent<CharacterDirection>();
            if (cd)
            {
                // Detaching the animator and root motion leaves turning driven by turnSpeed alone.
                // The target transform is set to the model base further down.
                cd.turnSpeed = 240f;
                cd.modelAnimator = null;
                cd.driveFromRootRotation = false;
                cd.rootMotionAccumulator = null;
                cd.overrideAnimatorForwardTransform = null;
            }

            var locator = body.GetComponent<ModelLocator>();
            var oldModel = locator.modelTransform;
            var baseT = locator.modelBaseTransform ? locator.modelBaseTransform : oldModel.parent;
            // Minus 5.5 is half of CapsuleHeight (11 times 0.5), which drops the model base from
            // the capsule's centre to its bottom.
            baseT.localPosition = new Vector3(0f, -5.5f, 0f);
            baseT.localRotation = Quaternion.identity;
            baseT.localScale = Vector3.one;
            var result = CocoaModelBuilder.Build("mdlCocoa");
            var model = result.root;
            model.transform.SetParent(baseT, false);
            // The old model is destroyed only after the new one is parented under the same base.
            // The locator is then repointed at the new model.
            UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = baseT;
            if (cd) cd.targetTransform = baseT;
            locator.autoUpdateModelTransform = true;
            locator.normalizeToFloor = false;

            var core = new GameObject("Core").transform;
            core.SetParent(result.parts[CocoaModelData.P.Torso], false);
            // The point (0, 4.3, -0.4) is expressed relative to the Root pivot. Parts are placed
            // at their pivot minus their parent's pivot, so subtracting the torso pivot and adding
            // the root pivot turns it into a torso-local offset.
            core.localPosition = new Vector3(0f, 4.3f, -0.4f) - CocoaModelData.Pivots[CocoaModelData.P.Torso].pos + CocoaModelData.Pivots[CocoaModelData.P.Root].pos;
            b.coreTransform = core;

            var hc = body.GetComponent<HealthComponent>();
            var group = model.AddComponent<HurtBoxGroup>();
            // The body hurtbox is a capsule of radius 3.3 and height 11 along the torso's local Z,
            // and it is the only bullseye. The head hurtbox is a sphere of radius 3.2.
            var body_hb = MakeHurtBox("HurtboxBody", result.parts[CocoaModelData.P.Torso], hc, group, 0, true, new Vector3(0f, 4.3f, -0.4f) - CocoaModelData.Pivots[CocoaModelData.P.Torso].pos, new Vector3(3.3f, CapsuleHeight, 0), true);
            var head_hb = MakeHurtBox("HurtboxHead", result.parts[CocoaModelData.P.Head], hc, group, 1, false, new Vector3(0f, 8.4f, 4.6f) - CocoaModelData.Pivots[CocoaModelData.P.Head].pos, new Vector3(3.2f, 0, 0), false);
            // Each array position matches the indexInGroup passed in above: 0 for the body and 1
            // for the head.
            group.hurtBoxes = new[] { body_hb, head_hb };
            group.mainHurtBox = body_hb;
            // This is 1 because only the body hurtbox was created with bullseye set.
            group.bullseyeCount = 1;
            b.mainHurtBox = body_hb;

            // Exposes the head, the jaw part (as "Mouth") and the core transform (as "Chest") so
            // they can be looked up by name.
            var loc = model.AddComponent<ChildLocator>();
            loc.transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = result.parts[CocoaModelData.P.Head] },
                new ChildLocator.NameTransformPair { name = "Mouth", transform = result.parts[CocoaModelData.P.Jaw] },
                new ChildLocator.NameTransformPair { name = "Chest", transform = core },
            };

            var cm = model.AddComponent<CharacterModel>();
            cm.body = b;
            cm.autoPopulateLightInfos = true;
            // Each renderer from the builder becomes a RendererInfo whose default material is the
            // renderer's current shared material.
            cm.baseRendererInfos = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(result.renderers, r => new CharacterModel.RendererInfo
            {
                renderer = r, defaultMaterial = r.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false,
            }));
            model.AddComponent<CocoaAnimator>().Bind(result);
            model.AddComponent<CocoaSuperVisuals>().Bind(result, cm);

            // Only the machine named "Body" runs the boss states. Every other cloned machine is
            // set to idle from the start.
            foreach (var sm in body.GetComponents<EntityStateMachine>())
            {
                if (sm.customName == "Body")
                {
                    sm.initialStateType = new SerializableEntityStateType(typeof(CocoaSpawn));
                    sm.mainStateType = new SerializableEntityStateType(typeof(CocoaMain));
                }
                else
                {
                    sm.initialStateType = new SerializableEntityStateType(typeof(Idle));
                    sm.mainStateType = new SerializableEntityStateType(typeof(Idle));
                }
            }
            body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(CocoaDeath));
            var sfx = body.GetComponent<SfxLocator>();
            // Removing SetStateOnHurt keeps that component from forcing the body into its stun or
            // hurt states.
            var hit = body.GetComponent<SetStateOnHurt>(); if (hit) UnityEngine.Object.DestroyImmediate(hit);
            // Clears the death, bark and loop sounds inherited from the cloned prefab.
            if (sfx) { sfx.deathSound = ""; sfx.barkSound = ""; sfx.aliveLoopStart = ""; sfx.aliveLoopStop = ""; }
            var dr = body.GetComponent<DeathRewards>();
            // With no unlockable and no boss drop table, the prefab grants neither a logbook entry
            // nor the cloned boss's drop.
            if (dr) { dr.logUnlockableDef = null; dr.bossDropTable = null; }
            // CocoaPhaseController is the component the stat hook in Init reads, and CocoaHover
            // reads the "Body" machine configured above.
            body.AddComponent<CocoaPhaseController>();
            body.AddComponent<CocoaHover>();
            body.AddComponent<GauntletHost>();
            return body;
        }

        /// <summary>
        /// Places the collider on the entityPrecise layer at localPos under the parent. For a
        /// capsule, colliderSize.x is the radius and y the height, aligned to local Z (direction
        /// 2). For a sphere, only x is used as the radius.
        /// </summary>
        internal static HurtBox MakeHurtBox(string name, Transform parent, HealthComponent hc, HurtBoxGroup group,
            short index, bool bullseye, Vector3 localPos, Vector3 colliderSize, bool capsule)
        {
            var go = new GameObject(name) { layer = LayerIndex.entityPrecise.intVal };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            if (capsule)
            {
                var c = go.AddComponent<CapsuleCollider>();
                c.direction = 2; c.radius = colliderSize.x; c.height = colliderSize.y;
            }
            else
            {
                var s = go.AddComponent<SphereCollider>();
                s.radius = colliderSize.x;
            }
            var hb = go.AddComponent<HurtBox>();
            hb.healthComponent = hc;
            hb.hurtBoxGroup = group;
            hb.indexInGroup = index;
            hb.isBullseye = bullseye;
            hb.damageModifier = HurtBox.DamageModifier.Normal;
            return hb;
        }

        /// <summary>
        /// Points the cloned master at the Cocoa body, then deletes every AI skill driver, the
        /// BaseAI, the NetworkStateMachine and every EntityStateMachine on it.
        /// </summary>
        private static GameObject BuildMaster(GameObject body)
        {
            var master = PrefabAPI.InstantiateClone(Assets.LoadAddressable<GameObject>("RoR2/Base/BeetleQueen/BeetleQueenMaster.prefab"), "CocoaMaster", true);
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            foreach (var d in master.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(d);
            var ai = master.GetComponent<BaseAI>();
            if (ai) UnityEngine.Object.DestroyImmediate(ai);
            var ns = master.GetComponent<NetworkStateMachine>();
            if (ns) UnityEngine.Object.DestroyImmediate(ns);
            foreach (var sm in master.GetComponents<EntityStateMachine>()) UnityEngine.Object.DestroyImmediate(sm);
            return master;
        }
    }
}
