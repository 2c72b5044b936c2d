/*
 * Static fields hold the mod's prefabs, buff, item and scene definitions, plus a list of entity
 * state types, so other classes can reach them. Each field stays null until something assigns it.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>Holds references to everything the mod creates at startup.</summary>
    internal static class CocoaContent
    {
        public static GameObject BodyPrefab;
        public static GameObject MasterPrefab;
        public static GameObject PupBodyPrefab;
        public static GameObject PupMasterPrefab;
        public static GameObject TurretBodyPrefab;
        public static GameObject TurretMasterPrefab;
        public static GameObject TreatPrefab;
        public static GameObject PetZonePrefab;
        public static GameObject BossGroupPrefab;
        public static GameObject GasPrefab;
        public static GameObject DiscombobulateZonePrefab;
        public static GameObject BanishZonePrefab;
        public static GameObject GoldenBonePrefab;
        public static GameObject PedestalPrefab;
        public static BuffDef InfectionBuff;
        public static BuffDef AscendedBuff;
        public static GameObject EntryPortalPrefab;
        public static GameObject ContinuePortalPrefab;
        public static GameObject FinishPortalPrefab;
        public static SceneDef ArenaScene;
        public static ItemDef NoFearItem;
        public static BuffDef NoFearBuff;

        /// <summary>
        /// Starts empty; readonly fixes only the list reference, so entries can still be added.
        /// </summary>
        public static readonly List<Type> EntityStates = new List<Type>();
    }
}
