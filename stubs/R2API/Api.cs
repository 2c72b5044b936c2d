// Stand-in for the mod API library (not the real one): language tokens the game's Language resolves, prefab
// clones kept out of the scene under an inactive holder, and the stat hook CharacterBody raises when it
// recalculates its stats.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        private static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public static void Add(string key, string value)
        {
            lock (tokens) tokens[key] = value;
        }

        // Called by the game's Language.GetString; null when the token was never added.
        internal static string Lookup(string token)
        {
            lock (tokens) return token != null && tokens.TryGetValue(token, out var text) ? text : null;
        }
    }

    public static class PrefabAPI
    {
        private static GameObject holder;
        // Clones made with registerNetwork, for the networking stand-in to treat as spawnable prefabs.
        internal static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();

        // A deep copy made under an inactive, persistent holder, so no Awake/OnEnable runs and it stays out of the scene.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (holder == null)
            {
                holder = new GameObject("PrefabAPI_Prefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            var clone = UnityEngine.Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            if (registerNetwork) NetworkPrefabs.Add(clone);
            return clone;
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float healthMultAdd;
            public float moveSpeedMultAdd;
            public float damageMultAdd;
            public float moveSpeedReductionMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        private static readonly ManualLogSource log = new ManualLogSource("R2API.RecalculateStats");

        // Called by CharacterBody.RecalculateStats: every handler adds its part to args; one failing handler is logged and skipped.
        internal static void Apply(CharacterBody body, StatHookEventArgs args)
        {
            var handlers = GetStatCoefficients;
            if (handlers == null) return;
            foreach (StatHookEventHandler handler in handlers.GetInvocationList())
            {
                try { handler(body, args); }
                catch (Exception e) { log.LogError(e); }
            }
        }
    }
}
