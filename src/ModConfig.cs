/*
 * Holds the mod's tunable settings as BepInEx config entries and creates them all in one pass.
 * Init takes a ConfigFile and binds each static field to a section, key, default value and
 * description. BepInEx then uses any value already stored in the file under that section and key,
 * and falls back to the default otherwise. Every field stays null until Init has run, so Init must
 * be called before any entry's Value is read.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HG;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CameraModes;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Navigation;
using RoR2.Audio;
using UnityEngine;
using RoR2.EntityLogic;
using RoR2.Skills;
using RoR2.Networking;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace CocoaBoss
{
    /// <summary>
    /// Because the class is static, one set of entries is shared by every reader in the assembly,
    /// and each field is assigned only inside Init.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// An integer stage index within a loop. No acceptable-value range is passed to Bind, so
        /// any integer in the file is stored as given.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> PortalStageNumber;
        public static BepInEx.Configuration.ConfigEntry<bool> PortalEveryLoop;
        /// <summary>
        /// Health and damage each come as a base value plus a per-level value. Read together with
        /// their descriptions, the defaults give a level 3 Cocoa 4000 + 2 × 1200 = 6400 health and
        /// a damage stat of 28 + 2 × 5.6 = 39.2.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> BaseHealth;
        public static BepInEx.Configuration.ConfigEntry<float> LevelHealth;
        public static BepInEx.Configuration.ConfigEntry<float> BaseDamage;
        public static BepInEx.Configuration.ConfigEntry<float> LevelDamage;
        public static BepInEx.Configuration.ConfigEntry<float> MoveSpeed;
        /// <summary>
        /// This is a percent, not a fraction. By its description, the default 50 adds 50% max
        /// health for each player beyond the first, so three players get +100%.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> ExtraPlayerHealthPercent;
        public static BepInEx.Configuration.ConfigEntry<float> BiteDamageCoefficient;
        public static BepInEx.Configuration.ConfigEntry<float> LickDamageCoefficient;
        public static BepInEx.Configuration.ConfigEntry<float> LickRange;
        /// <summary>
        /// Per its description this is the full width of the cone. Each side of his facing
        /// therefore covers half of it, 22.5° at the default.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> LickConeAngle;
        /// <summary>
        /// This is a percent of each character's max HP per second. At 6, a 1000 HP survivor loses
        /// 60 HP each second, and a bark phase that runs to the 45 s cap totals 270% of max HP.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> BarkDamagePercentPerSecond;
        public static BepInEx.Configuration.ConfigEntry<float> BarkMaxDuration;
        /// <summary>
        /// The value is added to the player count. Three players at the default 2 get 5 treats, and
        /// 0 gives exactly one treat per player.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> ExtraTreats;
        public static BepInEx.Configuration.ConfigEntry<float> PetStunDuration;
        /// <summary>
        /// Several entries in different sections share this percent-of-health scale: Phase 3 at 20,
        /// Phase 4 at 50, Finale at 10 and the beam struggle at 15. Each is bound under its own
        /// key, so changing one leaves the others as they are.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> Phase2Threshold;
        public static BepInEx.Configuration.ConfigEntry<float> SuperHoverHeight;
        public static BepInEx.Configuration.ConfigEntry<float> Phase2SpeedBonus;
        public static BepInEx.Configuration.ConfigEntry<float> EyeBeamWindup;
        public static BepInEx.Configuration.ConfigEntry<float> EyeBeamDuration;
        /// <summary>
        /// With the defaults, a beam that stays on a target for the full 2 s lands 2 × 5 = 10 ticks
        /// at 4× damage stat each. That is 40× damage stat in total, or 1120 at the level 1 damage
        /// stat of 28.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> EyeBeamDamagePerTick;
        public static BepInEx.Configuration.ConfigEntry<float> EyeBeamTicksPerSecond;
        /// <summary>
        /// The description calls this a minimum gap, so it sets a floor between eye-beam attacks
        /// rather than a fixed period.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> EyeBeamCooldown;
        /// <summary>
        /// This is an integer count. The binding accepts 0 or negative values, because no range is
        /// attached here.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> CoverCount;
        public static BepInEx.Configuration.ConfigEntry<float> Phase3Threshold;
        /// <summary>
        /// This value is in seconds, not a percent, even though it sits among the health
        /// thresholds. By its description, his health is held just above Phase3Threshold for this
        /// long, and the next hit that reaches the threshold afterwards starts phase 3.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> Phase3Lockout;
        public static BepInEx.Configuration.ConfigEntry<float> MechaHoverHeight;
        /// <summary>
        /// By its description this bonus replaces Phase2SpeedBonus instead of stacking with it. The
        /// Mecha form therefore runs at +60%, not 25 + 60 = 85%.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> MechaSpeedBonus;
        public static BepInEx.Configuration.ConfigEntry<bool> StormEffects;
        /// <summary>
        /// A testing switch whose meanings, 1 to 9, exist only in its description text; 1 is the
        /// normal fight. Bind is given no acceptable-value range, so the file may hold any integer.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> TestStartPhase;
        public static BepInEx.Configuration.ConfigEntry<float> Phase4Threshold;
        public static BepInEx.Configuration.ConfigEntry<float> DeityHeight;
        public static BepInEx.Configuration.ConfigEntry<float> HordeTimeout;
        public static BepInEx.Configuration.ConfigEntry<float> PupHealth;
        public static BepInEx.Configuration.ConfigEntry<float> PupDamage;
        public static BepInEx.Configuration.ConfigEntry<float> PupSpeed;
        /// <summary>
        /// Read together with HordePerExtraPlayer, the defaults give a horde of 10 + 4 × (players −
        /// 1). That is 10 for one player and 18 for three.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> HordeSize;
        public static BepInEx.Configuration.ConfigEntry<int> HordePerExtraPlayer;
        public static BepInEx.Configuration.ConfigEntry<float> PounceWindup;
        public static BepInEx.Configuration.ConfigEntry<float> PounceSpeed;
        /// <summary>
        /// By its description, landing deals the full coefficient. Anyone he flies through on the
        /// way takes half, which is 3× damage stat at the default.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> PounceDamage;
        public static BepInEx.Configuration.ConfigEntry<float> PounceCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> SwipeDamage;
        public static BepInEx.Configuration.ConfigEntry<float> MeteorInterval;
        /// <summary>
        /// This is a percent of max health. With 10000 max health, the default 10 restores 1000.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> MeteorHealPercent;
        public static BepInEx.Configuration.ConfigEntry<float> MeteorThrowSpeed;
        /// <summary>
        /// The description fixes the thrown meteors at three. With the default 5× damage stat each,
        /// a player hit by all three takes 15× damage stat.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> MeteorThrowDamage;
        public static BepInEx.Configuration.ConfigEntry<float> CrawlSpeedBonus;
        public static BepInEx.Configuration.ConfigEntry<float> FinaleThreshold;
        /// <summary>
        /// By its description, sprinting adds 60% to this, so the default 34 m/s becomes 34 × 1.6 =
        /// 54.4 m/s.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> FinaleFlySpeed;
        /// <summary>
        /// This is counted in seconds from the moment he reaches the eye, not from the start of the
        /// finale.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> FinaleAutoBanish;
        public static BepInEx.Configuration.ConfigEntry<float> FinaleHeadScale;
        public static BepInEx.Configuration.ConfigEntry<float> FinaleShotInterval;
        /// <summary>
        /// At the defaults, players fly at 34 m/s, nearly twice the 18 m/s of these meteors.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> FinaleMeteorSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> FinaleMeteorDamage;
        public static BepInEx.Configuration.ConfigEntry<bool> GoldenBoneRequired;
        /// <summary>
        /// This is a multiplier, not a percent like most health entries. The default 4 means 400%,
        /// so a 10000 max health returns as 40000.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> UIHealthMultiplier;
        public static BepInEx.Configuration.ConfigEntry<float> UISpeedBonus;
        /// <summary>
        /// The descriptions tie this faster speed to half health, while the end of pausing follows
        /// UIAuraFarmAbove. The two switch points only coincide while UIAuraFarmAbove stays at its
        /// default of 50.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> UIDesperateSpeedBonus;
        public static BepInEx.Configuration.ConfigEntry<float> UIAuraFarmAbove;
        /// <summary>
        /// This is a percent chance that is further limited by UIDodgeCooldown. Whatever the
        /// chance, there can be at most one dodge per 2.5 s at the defaults.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> UIDodgeChance;
        public static BepInEx.Configuration.ConfigEntry<float> UIDodgeCooldown;
        /// <summary>
        /// Read together with UIGrabDuration and UIGrabBitePercent, the defaults give 20 bites over
        /// 4 s, one every 0.2 s. If every bite lands, that is 20 × 15% = 300% of the player's max
        /// health.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> UIGrabBites;
        public static BepInEx.Configuration.ConfigEntry<float> UIGrabDuration;
        public static BepInEx.Configuration.ConfigEntry<float> UIGrabBitePercent;
        public static BepInEx.Configuration.ConfigEntry<float> UIGrabCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> UIStrikeDamage;
        public static BepInEx.Configuration.ConfigEntry<float> UIRushDamage;
        public static BepInEx.Configuration.ConfigEntry<float> BeamStruggleAt;
        /// <summary>
        /// This is a combined rate for all players on the pedestals. Three players at the default
        /// 15 each need to keep up about 5 presses per second.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> BeamPressRate;
        /// <summary>
        /// Both push rates are fractions of the gap per second. At 0.07 against 0.045, keeping pace
        /// gains ground about 1.56 times as fast as falling behind loses it.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> BeamPushSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> BeamPushBack;
        /// <summary>
        /// By its description, every overpower hits all players for this percent and resets the
        /// clash. At the default 35, three overpowers add up to 105% of max HP.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> BeamLoseDamagePercent;
        public static BepInEx.Configuration.ConfigEntry<float> BeamMaxTime;
        public static BepInEx.Configuration.ConfigEntry<int> TurretCount;
        public static BepInEx.Configuration.ConfigEntry<float> TurretHealth;
        /// <summary>
        /// At 18° per second, a tracking laser needs 20 s to sweep a full circle.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> TurretTurnRate;
        /// <summary>
        /// This is a percent of max HP per second of contact. At the default 15, a player at full
        /// health survives about 100 / 15 ≈ 6.7 s of continuous contact.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> TurretBeamPercent;
        public static BepInEx.Configuration.ConfigEntry<float> TurretTimeout;
        public static BepInEx.Configuration.ConfigEntry<float> SupremeSpeedBonus;
        public static BepInEx.Configuration.ConfigEntry<bool> AutoTest;
        public static BepInEx.Configuration.ConfigEntry<bool> QuickFightButton;
        /// <summary>
        /// Unlike most entries, this one is saved state as well as a setting. Its description says
        /// the game fills it with an itemName:count list of the last selection.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<string> QuickFightItems;
        /// <summary>
        /// This is the cap on the Fight Cocoa item picker, 50 by default.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> QuickFightMaxItems;
        public static BepInEx.Configuration.ConfigEntry<bool> GauntletEnabled;
        public static BepInEx.Configuration.ConfigEntry<bool> GauntletShuffle;
        /// <summary>
        /// This is free text: "all", or realm numbers 1 to 24 separated by commas and played in the
        /// written order. Any parsing and validation happen where the entry is read, not here.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<string> GauntletRealms;
        /// <summary>
        /// This is a percent of his health per second. At the defaults, the 3% burst refills in
        /// about 3 / 0.42 ≈ 7.1 s without hits. Taking a full bar through the limit alone would
        /// need 100 / 0.42 ≈ 238 s, which is under the 330 s realm time limit.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> GauntletDamagePerSecond;
        public static BepInEx.Configuration.ConfigEntry<float> GauntletDamageBurst;
        public static BepInEx.Configuration.ConfigEntry<float> GauntletRealmTimeLimit;
        /// <summary>
        /// This is a percent scale on mechanic damage. At 100 mechanic damage is unchanged, and 50
        /// halves it.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> GauntletMechanicScale;
        public static BepInEx.Configuration.ConfigEntry<float> MinionHealth;
        public static BepInEx.Configuration.ConfigEntry<float> MinionDamage;
        public static BepInEx.Configuration.ConfigEntry<float> SignatureInterval;
        /// <summary>
        /// The value 0 starts from the first realm, and 1 to 24 select a realm. No range is
        /// attached, so other integers are stored as given.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> GauntletSkipTo;
        public static BepInEx.Configuration.ConfigEntry<bool> CustomBarkSound;
        /// <summary>
        /// This is a percent. By its description it is further scaled by the game's master and SFX
        /// volume.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> BarkVolume;
        public static BepInEx.Configuration.ConfigEntry<float> CoughDamageCoefficient;
        public static BepInEx.Configuration.ConfigEntry<float> CoughCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> CoughRange;
        public static BepInEx.Configuration.ConfigEntry<float> GasRadius;
        public static BepInEx.Configuration.ConfigEntry<float> GasLifetime;
        /// <summary>
        /// Per its description, this time must be spent in the gas without leaving. The default is
        /// 3.5 s inside a 7 m cloud that lasts 14 s.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> InfectAfterSeconds;
        public static BepInEx.Configuration.ConfigEntry<float> InfectionDuration;
        /// <summary>
        /// Over the default 8 s duration, 4% per second adds up to 32% of max HP per infection.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> InfectionDamagePercentPerSecond;
        public static BepInEx.Configuration.ConfigEntry<float> InfectionSlowPercent;
        public static BepInEx.Configuration.ConfigEntry<float> GrabWindup;
        public static BepInEx.Configuration.ConfigEntry<float> GrabDashSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> GrabCooldown;
        /// <summary>
        /// This is a damage-stat coefficient per second, capped by GrabMaxHold. A full 6 s hold at
        /// the default deals 30× damage stat, which is 840 at the level 1 damage stat of 28.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> GrabDamagePerSecond;
        public static BepInEx.Configuration.ConfigEntry<float> GrabMaxHold;
        public static BepInEx.Configuration.ConfigEntry<float> DazeDuration;
        public static BepInEx.Configuration.ConfigEntry<float> DiscombobulateGasClearRadius;
        /// <summary>
        /// This is a percent per stack. With one item, the cap of 20 stacks gives +60%.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> NoFearDamagePerStack;
        public static BepInEx.Configuration.ConfigEntry<float> NoFearSecondsPerStack;
        /// <summary>
        /// Read together with the per-extra-item value, the cap is 20 + 10 × (items − 1). Three
        /// items give 40 stacks, which is +120% at 3% each and takes 40 s of combat at the default
        /// 1 s per stack.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> NoFearMaxStacks;
        public static BepInEx.Configuration.ConfigEntry<int> NoFearMaxStacksPerExtraItem;
        public static BepInEx.Configuration.ConfigEntry<bool> NoFearDropPerPlayer;

        /// <summary>
        /// Binds every entry, and must be called before any field is read. BepInEx identifies an
        /// entry by its section and key, so the order of the Bind calls does not matter. Renaming a
        /// section or key creates a new entry at its default and leaves the old stored value
        /// unused. Binding the same section and key again with the same type returns the existing
        /// entry rather than resetting it.
        /// </summary>
        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            // The default 5 is the stage slot in each loop that gets the portal. PortalEveryLoop
            // decides whether that slot repeats on later loops.
            PortalStageNumber = cfg.Bind("Access", "Portal Stage Number", 5,
                "Which stage of a loop spawns the portal to Cocoa's Island after its teleporter is charged (5 = Sky Meadow / Helminth Hatchery slot).");
            PortalEveryLoop = cfg.Bind("Access", "Portal Every Loop", true,
                "If true, the portal appears on that stage every loop; if false only on the first loop.");
            BaseHealth = cfg.Bind("Cocoa", "Base Health", 4000f, "Cocoa's health at level 1.");
            LevelHealth = cfg.Bind("Cocoa", "Health Per Level", 1200f, "Extra health per monster level.");
            BaseDamage = cfg.Bind("Cocoa", "Base Damage", 28f, "Cocoa's damage stat at level 1.");
            LevelDamage = cfg.Bind("Cocoa", "Damage Per Level", 5.6f, "Extra damage stat per monster level.");
            MoveSpeed = cfg.Bind("Cocoa", "Run Speed", 16f, "Cocoa's run speed (m/s) while chasing players.");
            ExtraPlayerHealthPercent = cfg.Bind("Cocoa", "Extra Health Per Additional Player (%)", 50f,
                "Multiplayer scaling: +X% max health for every player beyond the first.");
            BiteDamageCoefficient = cfg.Bind("Attacks", "Bite Damage (x damage stat)", 3.5f, "Bite damage coefficient.");
            LickDamageCoefficient = cfg.Bind("Attacks", "Lick Damage (x damage stat)", 2.2f, "Lick damage coefficient.");
            LickRange = cfg.Bind("Attacks", "Lick Range", 22f, "Lick reach in meters, measured from Cocoa's center.");
            LickConeAngle = cfg.Bind("Attacks", "Lick Cone Angle", 45f, "Total width of the lick cone in degrees.");
            BarkDamagePercentPerSecond = cfg.Bind("Bark Phase", "Bark Damage (% max HP per second)", 6f,
                "Damage every player-team character takes per second while Cocoa barks.");
            BarkMaxDuration = cfg.Bind("Bark Phase", "Bark Max Duration", 45f,
                "Safety cap: the bark phase ends on its own after this many seconds.");
            ExtraTreats = cfg.Bind("Bark Phase", "Extra Treats", 2, "Treats spawned = number of players + this.");
            PetStunDuration = cfg.Bind("Bark Phase", "Pet Stun Duration", 5f, "Seconds Cocoa sits happily after being pet.");
            // This Phase 2 threshold and Phase3Threshold both default to 20. Each is read against
            // the form named in its own description.
            Phase2Threshold = cfg.Bind("Phase 2", "Transform At Health (%)", 20f,
                "Cocoa becomes Super Cocoa when his health reaches this percent.");
            SuperHoverHeight = cfg.Bind("Phase 2", "Hover Height", 20f,
                "How high above the arena center he flies to transform (meters).");
            Phase2SpeedBonus = cfg.Bind("Phase 2", "Run Speed Bonus (%)", 25f, "Extra run speed as Super Cocoa.");
            EyeBeamWindup = cfg.Bind("Phase 2", "Eye Beam Wind-up", 3f, "Seconds of warning before the eye beams fire.");
            EyeBeamDuration = cfg.Bind("Phase 2", "Eye Beam Duration", 2f, "Seconds the eye beams keep firing.");
            EyeBeamDamagePerTick = cfg.Bind("Phase 2", "Eye Beam Damage (x damage stat per tick)", 4f, "Damage of each eye-beam tick.");
            EyeBeamTicksPerSecond = cfg.Bind("Phase 2", "Eye Beam Ticks Per Second", 5f, "How often the beams deal damage while touching you.");
            EyeBeamCooldown = cfg.Bind("Phase 2", "Eye Beam Cooldown", 9f, "Minimum seconds between eye-beam attacks.");
            CoverCount = cfg.Bind("Phase 2", "Cover Pillars", 8,
                "Rock pillars that rise when Super Cocoa appears. Eye beams can't pass through them.");
            Phase3Threshold = cfg.Bind("Phase 3", "Corrupt At Health (%)", 20f,
                "Super Cocoa turns into Corrupted Cocoa when his health reaches this percent.");
            Phase3Lockout = cfg.Bind("Phase 3", "Phase 3 Lockout (seconds)", 5f,
                "After Super Cocoa becomes vulnerable, he can't be pushed into phase 3 for this long (his health stops just above the threshold). After that, the next hit that takes him to the threshold starts phase 3.");
            MechaHoverHeight = cfg.Bind("Phase 3", "Mecha Hover Height (m)", 3.05f,
                "How high Mecha Cocoa's rocket feet stay above the platforms (3.05 m = 10 ft).");
            MechaSpeedBonus = cfg.Bind("Phase 3", "Mecha Speed Bonus (%)", 60f,
                "Extra run speed while Mecha Cocoa flies (replaces the Super Cocoa bonus).");
            // The testing keys are placed in the "Testing" section by their Bind calls, not by
            // where the fields are declared. AutoTest and GauntletSkipTo also land in that
            // section, even though they are bound further down.
            TestStartPhase = cfg.Bind("Testing", "Skip To Phase", 1,
                "For testing: 2 = Super Cocoa right after he spawns, 3 = Mecha Cocoa, 4 = ??? Cocoa ??? (you still have to beat the Little Cocoa horde), 5 = the flying finale right after his human form appears, 6 = Ultra Instinct Cocoa (he's banished as soon as he reaches the eye), 7 = the beam struggle right after Ultra Instinct Cocoa lands, 8 = the Multiverse gauntlet (the struggle wins itself), 9 = Grand Supreme Cocoa (skips the gauntlet). 1 = normal fight.");
            GauntletSkipTo = cfg.Bind("Testing", "Skip To Realm", 0,
                "For testing: start the Multiverse gauntlet at this realm number (1-24). 0 = from the first one.");
            QuickFightButton = cfg.Bind("Fight Cocoa", "Main Menu Button", true,
                "Adds \"Fight Cocoa\" to the title menu: pick items, pick a survivor, and go straight to Cocoa's Island on Monsoon with the timer at HAHAHAHA.");
            QuickFightMaxItems = cfg.Bind("Fight Cocoa", "Item Limit", 50, "How many items you can pick for Fight Cocoa.");
            // The default is an empty selection. Because this entry is rewritten by the game, hand
            // edits to it can be overwritten.
            QuickFightItems = cfg.Bind("Fight Cocoa", "Last Selection", "", "The items picked last time (filled in by the game; itemName:count list).");
            AutoTest = cfg.Bind("Testing", "Automatic Test Run", false,
                "Developer self-test: starts a run from the title screen, jumps to Cocoa's Island, plays through every phase on its own (players can't die) and quits the game when he's beaten. Leave off.");
            GauntletEnabled = cfg.Bind("Multiverse", "Enabled", true,
                "After the beam struggle, Cocoa drags everyone through the realms of the Multiverse before becoming Grand Supreme Cocoa. Off = straight to Grand Supreme Cocoa.");
            GauntletRealms = cfg.Bind("Multiverse", "Realms", "all",
                "Which realms to play, in order: \"all\", or numbers 1-24 separated by commas (1 Heartbeat Academy, 2 Elden Bone, 3 Bloodbark, 4 Call of Doggy, 5 Furza Horizon 6, 6 Gary's Dog Mod, 7 Overwoof, 8 Warhammer 40,000 Kibble, 9 Blockcraft, 10 Barkur's Gate 3, 11 Cyberpup 2077, 12 The Elder Bones: Skyrrim, 13 Pawsona 5, 14 Howlo 3, 15 Nachos Crash Course, 16 Pawtal, 17 Phasmofurbia, 18 Subbarktica, 19 Cocoa Impact, 20 Pawlworld, 21 The Woofcher 3, 22 Golf With Your Dog, 23 Fetchout 76, 24 ONE!).");
            GauntletShuffle = cfg.Bind("Multiverse", "Shuffle Realms", false, "Play the chosen realms in a random order.");
            GauntletDamagePerSecond = cfg.Bind("Multiverse", "Damage Limit (% per second)", 0.42f,
                "In a realm, hits can only take this much of his health per second (it builds up to the burst below when you're not hitting). Realm mechanics bypass it and stun windows raise it. Higher = shorter realms.");
            GauntletDamageBurst = cfg.Bind("Multiverse", "Damage Limit Burst (%)", 3f, "How much of that limit can build up for a burst.");
            GauntletMechanicScale = cfg.Bind("Multiverse", "Mechanic Damage (%)", 100f, "Scales how much the realm mechanics (answers, captures, lances, nukes...) hurt him. Lower = longer realms that lean on raw damage.");
            GauntletRealmTimeLimit = cfg.Bind("Multiverse", "Realm Time Limit", 330f, "Safety net: a realm that lasts this many seconds ends anyway.");
            MinionHealth = cfg.Bind("Multiverse", "Summon Health", 240f, "Health of the small Cocoas realms summon (level 1, +30% per level).");
            MinionDamage = cfg.Bind("Multiverse", "Summon Damage", 12f, "Damage stat of the small Cocoas realms summon (level 1, +20% per level).");
            SignatureInterval = cfg.Bind("Multiverse", "Grand Supreme Signature Interval", 7f, "Grand Supreme Cocoa uses one realm's signature attack (from the realms you beat) about this often.");
            UIHealthMultiplier = cfg.Bind("Phase 5", "Ultra Instinct Health (x)", 4f,
                "After the Banish he comes back with this many times his max health (4 = 400%).");
            UISpeedBonus = cfg.Bind("Phase 5", "Ultra Instinct Speed Bonus (%)", 260f, "Extra run speed as Ultra Instinct Cocoa.");
            UIDesperateSpeedBonus = cfg.Bind("Phase 5", "Ultra Instinct Speed Bonus Below Half (%)", 360f,
                "Extra run speed once he's below half health (he stops pausing too).");
            UIAuraFarmAbove = cfg.Bind("Phase 5", "Aura Farm Above Health (%)", 50f,
                "Above this health he pauses between attacks to aura farm and bark. Below it, he never pauses.");
            UIDodgeChance = cfg.Bind("Phase 5", "Dodge Chance (%)", 35f, "Chance that a hit is simply not there anymore: he side-steps it (Ultra Instinct).");
            UIDodgeCooldown = cfg.Bind("Phase 5", "Dodge Cooldown", 2.5f, "Minimum seconds between dodges.");
            UIGrabBites = cfg.Bind("Phase 5", "Grab Bites", 20, "Times he teleports around a grabbed player and bites.");
            UIGrabDuration = cfg.Bind("Phase 5", "Grab Duration", 4f, "Seconds the teleport-bite combo lasts.");
            UIGrabBitePercent = cfg.Bind("Phase 5", "Grab Bite Damage (% max HP)", 15f, "Each bite takes this percent of the player's health.");
            // The key "Grab Cooldown" also appears in the Phase 3 section. The two stay separate
            // entries because BepInEx keys them by section as well as by name.
            UIGrabCooldown = cfg.Bind("Phase 5", "Grab Cooldown", 14f,
                "Minimum seconds between teleport-bite grabs. The grab is telegraphed by a ring under its target: leave the ring before it locks.");
            UIStrikeDamage = cfg.Bind("Phase 5", "Blink Strike Damage (x damage stat)", 3.5f,
                "He vanishes, appears behind you and strikes the marked spot.");
            UIRushDamage = cfg.Bind("Phase 5", "Afterimage Rush Damage (x damage stat)", 2.5f,
                "Damage of each dash of the zig-zag rush (the path is shown first).");
            BeamStruggleAt = cfg.Bind("Phase 5", "Beam Struggle At Health (%)", 15f,
                "Ultra Instinct Cocoa flies out and starts the beam struggle at this health.");
            BeamPressRate = cfg.Bind("Phase 5", "Beam Struggle Presses Per Second", 15f,
                "Interact presses per second (all players on the red pedestals combined) needed to push his beam back.");
            BeamPushSpeed = cfg.Bind("Phase 5", "Beam Push Speed", 0.07f, "How fast the clash point moves toward him while you keep up the pace (fraction of the gap per second).");
            BeamPushBack = cfg.Bind("Phase 5", "Beam Push Back", 0.045f, "How fast his beam gains ground when you're too slow (fraction of the gap per second).");
            BeamLoseDamagePercent = cfg.Bind("Phase 5", "Beam Overpower Damage (% max HP)", 35f,
                "If his beam reaches the platform, every player takes this much and the clash resets.");
            BeamMaxTime = cfg.Bind("Phase 5", "Beam Struggle Time Limit", 120f,
                "Safety net: after this many seconds of struggling, your beam wins anyway.");
            TurretCount = cfg.Bind("Phase 6", "Mini Cocoa Turret Count", 8, "Miniature Cocoas spawned as turrets around the platform.");
            TurretHealth = cfg.Bind("Phase 6", "Mini Cocoa Health", 520f, "Turret health at level 1 (+30% per level).");
            TurretTurnRate = cfg.Bind("Phase 6", "Turret Beam Turn Rate", 18f,
                "Degrees per second the tracking lasers turn - slow, so they can be outrun.");
            TurretBeamPercent = cfg.Bind("Phase 6", "Turret Beam Damage (% max HP per second)", 15f,
                "Damage per second while a laser touches you.");
            TurretTimeout = cfg.Bind("Phase 6", "Turret Time Limit", 180f,
                "Safety net: turrets still standing after this long shut down so the fight can continue.");
            SupremeSpeedBonus = cfg.Bind("Phase 6", "Grand Supreme Speed Bonus (%)", 80f, "Extra run speed as Grand Supreme Cocoa.");
            // This is bound after the Phase 6 entries but lives in the "Phase 4" section. In the
            // file it sits with the other Phase 4 keys, whatever the order of the calls here.
            Phase4Threshold = cfg.Bind("Phase 4", "Ascend At Health (%)", 50f,
                "Mecha Cocoa becomes ??? Cocoa ??? when his health reaches this percent.");
            DeityHeight = cfg.Bind("Phase 4", "Deity Height (m)", 46f, "How high ??? Cocoa ??? floats above the arena while the horde attacks.");
            HordeSize = cfg.Bind("Phase 4", "Horde Size", 10, "Little Cocoas in the wave (one player).");
            HordePerExtraPlayer = cfg.Bind("Phase 4", "Horde Per Extra Player", 4, "Extra Little Cocoas for each additional player.");
            HordeTimeout = cfg.Bind("Phase 4", "Horde Time Limit", 150f,
                "After this many seconds any Little Cocoas left vanish so the fight can continue.");
            PupHealth = cfg.Bind("Phase 4", "Little Cocoa Health", 160f, "Little Cocoa health at level 1 (+30% per level).");
            PupDamage = cfg.Bind("Phase 4", "Little Cocoa Damage", 10f, "Little Cocoa damage stat at level 1 (+20% per level); bites deal 1.6x.");
            PupSpeed = cfg.Bind("Phase 4", "Little Cocoa Speed", 10f, "Little Cocoa run speed.");
            PounceWindup = cfg.Bind("Phase 4", "Pounce Wind-up", 2.2f, "Seconds of warning before the human-form pounce.");
            PounceSpeed = cfg.Bind("Phase 4", "Pounce Speed", 95f, "How fast he launches at players (m/s).");
            PounceDamage = cfg.Bind("Phase 4", "Pounce Damage (x damage stat)", 6f, "Landing damage of the pounce (anyone he flies through takes half).");
            PounceCooldown = cfg.Bind("Phase 4", "Pounce Cooldown", 5f, "Seconds between pounces.");
            SwipeDamage = cfg.Bind("Phase 4", "Swipe Damage (x damage stat)", 4f, "Damage of the close-range arm swipe.");
            MeteorInterval = cfg.Bind("Phase 4", "Meteor Cookie Interval", 20f,
                "Seconds after he lands from a meteor barrage before the next meteor cookie ritual.");
            FinaleThreshold = cfg.Bind("Finale", "Finale At Health (%)", 10f,
                "In his last form, at this health he tears the island apart and the flying finale begins.");
            FinaleFlySpeed = cfg.Bind("Finale", "Flight Speed", 34f, "How fast players fly during the finale (Sprint boosts it by 60%).");
            FinaleHeadScale = cfg.Bind("Finale", "Giant Head Size", 5f, "How many times bigger his head is when it rises out of the eye.");
            FinaleShotInterval = cfg.Bind("Finale", "Head Meteor Interval", 2.2f, "Seconds between the small meteors the giant head spits.");
            FinaleMeteorSpeed = cfg.Bind("Finale", "Head Meteor Speed", 18f, "How fast those meteors fly (m/s) - slow enough to dodge while flying.");
            FinaleMeteorDamage = cfg.Bind("Finale", "Head Meteor Damage (x damage stat)", 3f, "Damage of each small meteor.");
            FinaleAutoBanish = cfg.Bind("Finale", "Auto Banish After (seconds)", 180f,
                "Safety net: if nobody banishes him in this long after he reaches the eye, he's banished anyway.");
            // This belongs to the "Access" section, next to the portal settings, even though it is
            // bound late. When off, by its description, the portal opens without the bone.
            GoldenBoneRequired = cfg.Bind("Access", "Golden Bone Required", true,
                "On the portal stage a Golden Bone spawns somewhere in the open; the golden portal to Cocoa only opens (with the teleporter) if someone picked it up. Off = the portal always opens.");
            MeteorThrowSpeed = cfg.Bind("Phase 4", "Thrown Meteor Speed", 22f, "How fast the 3 thrown meteors fly (m/s). Slow enough to dodge.");
            MeteorThrowDamage = cfg.Bind("Phase 4", "Thrown Meteor Damage (x damage stat)", 5f, "Explosion damage of each thrown meteor.");
            CrawlSpeedBonus = cfg.Bind("Phase 4", "Crawl Speed Bonus (%)", 45f,
                "Extra speed when he drops onto all fours (far from every player).");
            MeteorHealPercent = cfg.Bind("Phase 4", "Meteor Cookie Heal (%)", 10f, "Health the meteor cookie restores (percent of max).");
            StormEffects = cfg.Bind("Arena", "Storm Effects", true,
                "Phase 2 world dissolve, purple storm, lightning and the storm's eye. Turn off for older PCs.");
            CustomBarkSound = cfg.Bind("Audio", "Real Bark Sound", true, "Use Cocoa's real bark recording. Off = stock game sound.");
            BarkVolume = cfg.Bind("Audio", "Bark Volume (%)", 100f,
                "Loudness of Cocoa's bark (also follows the game's master and SFX volume).");
            CoughDamageCoefficient = cfg.Bind("Phase 3", "Cough Damage (x damage stat)", 3f, "Damage of the cough blast.");
            CoughCooldown = cfg.Bind("Phase 3", "Cough Cooldown", 6f, "Minimum seconds between coughs.");
            CoughRange = cfg.Bind("Phase 3", "Cough Range", 26f, "Reach of the cough blast and how far the gas lands.");
            GasRadius = cfg.Bind("Phase 3", "Gas Radius", 7f, "Radius of each green gas cloud.");
            GasLifetime = cfg.Bind("Phase 3", "Gas Lifetime", 14f, "Seconds each gas cloud lingers.");
            InfectAfterSeconds = cfg.Bind("Phase 3", "Infect After (seconds in gas)", 3.5f,
                "Standing in gas this long (without leaving) infects you.");
            InfectionDuration = cfg.Bind("Phase 3", "Infection Duration", 8f, "How long the infection lasts.");
            InfectionDamagePercentPerSecond = cfg.Bind("Phase 3", "Infection Damage (% max HP per second)", 4f,
                "Damage the infection deals each second.");
            InfectionSlowPercent = cfg.Bind("Phase 3", "Infection Slow (%)", 35f, "Movement slow while infected.");
            GrabWindup = cfg.Bind("Phase 3", "Grab Charge-up", 1.8f, "Seconds of obvious wind-up before the grab dash.");
            GrabDashSpeed = cfg.Bind("Phase 3", "Grab Dash Speed", 75f, "Dash speed of the grab (m/s).");
            // This is the Phase 3 "Grab Cooldown". It is separate from the Phase 5 entry of the
            // same key name because the sections differ.
            GrabCooldown = cfg.Bind("Phase 3", "Grab Cooldown", 12f, "Minimum seconds between grabs.");
            GrabDamagePerSecond = cfg.Bind("Phase 3", "Grab Damage (x damage stat per second)", 5f,
                "Damage per second to a grabbed player.");
            GrabMaxHold = cfg.Bind("Phase 3", "Grab Max Hold", 6f,
                "Cocoa spits you out after this many seconds if nobody discombobulates him (keeps solo runs winnable).");
            DazeDuration = cfg.Bind("Phase 3", "Discombobulate Daze", 10f, "Seconds Cocoa stays dazed after being discombobulated.");
            // This is a radius in meters around Cocoa at the moment of the discombobulate, and it
            // is independent of GasRadius. The default 30 m is far larger than one 7 m cloud.
            DiscombobulateGasClearRadius = cfg.Bind("Phase 3", "Discombobulate Gas Clear Radius", 30f,
                "Gas within this distance of Cocoa is cleared by a discombobulate.");
            NoFearDamagePerStack = cfg.Bind("No Fear", "Damage Per Stack (%)", 3f, "Damage bonus per No Fear buff stack.");
            NoFearSecondsPerStack = cfg.Bind("No Fear", "Seconds In Combat Per Stack", 1f,
                "Seconds of continuous combat needed to gain one stack.");
            NoFearMaxStacks = cfg.Bind("No Fear", "Max Stacks", 20, "Stack cap with one No Fear.");
            NoFearMaxStacksPerExtraItem = cfg.Bind("No Fear", "Max Stacks Per Extra Item", 10,
                "Additional stack cap per extra No Fear.");
            // When true, the description makes the drop count follow the player count, for example
            // three items for three players; when false, one drop in total.
            NoFearDropPerPlayer = cfg.Bind("No Fear", "Drop One Per Player", true,
                "Cocoa drops one No Fear per player instead of one total.");
        }
    }
}
