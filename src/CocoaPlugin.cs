/*
 * Plugin entry point. Awake publishes the singleton, sends logging to the BepInEx logger and
 * starts every part in a fixed order. Instance is set first because parts such as AutoTestRunner
 * run their coroutines on it. Config loads before the parts that read settings.
 */
using BepInEx;
using BepInEx.Configuration;

namespace CocoaBoss
{
    // The old Cocoa mod is marked incompatible, so the two are never loaded together.
    [BepInIncompatibility("com.selrora.cocoaboss")]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(GUID, Name, Version)]
    public class CocoaPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.selrora.cocoamultiverse";
        public const string Name = "CocoaMultiverse";
        public const string Version = "1.0.0";

        /// <summary>
        /// Null until Awake runs; static parts use it to host coroutines.
        /// </summary>
        public static CocoaPlugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log.Source = Logger;

            ModConfig.Init(Config);
            Tokens.Register();
            // Info.Location is the plugin DLL's path, so assets are loaded from the folder beside
            // it.
            Assets.Init(System.IO.Path.GetDirectoryName(Info.Location));
            CocoaAudio.Init();
            NoFear.Init();
            Interactables.Init();
            CocoaBodyFactory.Init();
            CocoaPupFactory.Init();
            CocoaStage.Init();
            GoldenBoneRoute.Init();
            Gauntlet.Init();
            Compat.Init();
            QuickFight.Init();
            AutoTestRunner.Init();

            // Last, so it registers everything the other parts have set up.
            CocoaContentPack.Register();

            Log.Info(Name + " " + Version + " loaded. Cocoa is ready for pets - in 24 universes.");
        }
    }
}
