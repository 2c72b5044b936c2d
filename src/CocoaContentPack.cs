/*
 * Registers a content pack provider with the game's ContentManager and gathers the mod's prefabs
 * and definitions into one private ContentPack. Registered bodies and masters come from
 * CocoaContent and Minions, along with entity states, an item, buffs and, when present, an arena
 * scene. The manager drives the async steps: static loading fills the pack, generation copies it
 * into the output, and finalizing only reports completion.
 */
using RoR2;
using RoR2.ContentManagement;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CocoaBoss
{
    internal class CocoaContentPack : IContentPackProvider
    {
        private readonly ContentPack pack = new ContentPack();
        public string identifier => "com.selrora.cocoamultiverse";

        public static void Register()
        {
            // A fresh provider is added only when the manager raises its collection event, so this
            // has to be subscribed before content loading starts.
            ContentManager.collectContentPackProviders += add => add(new CocoaContentPack());
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            pack.identifier = identifier;

            var bodies = new List<GameObject> { CocoaContent.BodyPrefab, CocoaContent.PupBodyPrefab, CocoaContent.TurretBodyPrefab };
            var masters = new List<GameObject> { CocoaContent.MasterPrefab, CocoaContent.PupMasterPrefab, CocoaContent.TurretMasterPrefab };
            bodies.AddRange(Minions.Bodies);
            masters.AddRange(Minions.Masters);
            // Here and for masters and buffs, FindAll relies on Unity's object truth test, so null
            // or destroyed entries are dropped instead of being registered.
            pack.bodyPrefabs.Add(bodies.FindAll(b => b).ToArray());
            pack.masterPrefabs.Add(masters.FindAll(m => m).ToArray());
            pack.entityStateTypes.Add(CocoaContent.EntityStates.ToArray());
            pack.itemDefs.Add(new[] { CocoaContent.NoFearItem });
            var buffs = new List<BuffDef> { CocoaContent.NoFearBuff, CocoaContent.InfectionBuff, CocoaContent.AscendedBuff };
            pack.buffDefs.Add(buffs.FindAll(b => b).ToArray());

            if (CocoaContent.ArenaScene)
                pack.sceneDefs.Add(new[] { CocoaContent.ArenaScene });

            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
