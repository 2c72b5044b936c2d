/*
 * Runs per-frame realm effects on every machine. FixedUpdate passes each live player body this
 * machine has authority over to the current realm, and Update animates the realm set under
 * Gauntlet.SetRoot. Both do nothing until a realm has been applied locally.
 */
using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    // ---------------------------------------------------------------------
    // Per-frame client runner: per-player realm effects and set animation.
    // ---------------------------------------------------------------------
    public class GauntletLocal : MonoBehaviour
    {
        /// <summary>
        /// A single throttle shared by both loops and every instance, allowing at most one warning
        /// per 5 s.
        /// </summary>
        private static float nextErr;

        private void FixedUpdate()
        {
            var realm = Gauntlet.Current;
            if (realm == null) return;

            var net = GauntletNet.Instance;
            float dt = Time.fixedDeltaTime;
            foreach (var body in RoR2.CharacterBody.readOnlyInstancesList)
            {
                // Only authority-held player bodies are passed, so each player's effect runs once,
                // on the machine that owns that body.
                if (!body || !body.hasEffectiveAuthority || !CocoaCosmos.IsPlayer(body)) continue;
                if (!body.healthComponent || !body.healthComponent.alive) continue;
                try { realm.LocalPlayerFixed(body, net, dt); }
                catch (Exception e)
                {
                    if (Time.time >= nextErr) { nextErr = Time.time + 5f; Log.Warning("Realm " + realm.Title + " player effect failed: " + e.Message); }
                }
            }
        }

        private void Update()
        {
            var realm = Gauntlet.Current;
            var root = Gauntlet.SetRoot;
            if (realm == null || !root) return;
            // Elapsed time restarts with each realm, because ApplyRealmLocal resets
            // RealmStartTime.
            try { realm.UpdateSet(root, Time.time - Gauntlet.RealmStartTime); }
            catch (Exception e)
            {
                if (Time.time >= nextErr) { nextErr = Time.time + 5f; Log.Warning("Realm " + realm.Title + " set animation failed: " + e.Message); }
            }
        }
    }
}
