using System;
using System.Reflection;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>
    /// Cross-mod compatibility: every health write in the damage path is passed
    /// through <see cref="CocoaPhaseController.ClampHealth"/>, and bodies that
    /// spawn while the finale runs get the finale's movement components.
    /// </summary>
    internal static class Compat
    {
        private static ILHook healthHook;

        public static void Init()
        {
            // Hooked before the spawn handler so a failed patch still leaves spawn handling
            // active.
            HookHealthFloor();
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        /// <summary>
        /// IL-patch <see cref="HealthComponent"/>'s damage path: the value of each
        /// health write is clamped by the boss controller before it is stored.
        /// </summary>
        private static void HookHealthFloor()
        {
            try
            {
                // Tries TakeDamageProcess first and falls back to TakeDamage, so either method
                // name is covered.
                MethodInfo target = typeof(HealthComponent).GetMethod("TakeDamageProcess",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?? typeof(HealthComponent).GetMethod("TakeDamage",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (target == null)
                {
                    Log.Warning("Health floor hook: HealthComponent.TakeDamageProcess not found; " +
                                "using the damage cap only.");
                    return;
                }
                // The hook is kept in a static field so it stays applied for the process lifetime.
                healthHook = new ILHook(target, il =>
                {
                    var c = new ILCursor(il);
                    int n = 0;
                    while (c.TryGotoNext(MoveType.Before,
                        x => x.MatchCallOrCallvirt<HealthComponent>("set_Networkhealth")))
                    {
                        // The new health value is already on the stack; pushing this makes
                        // ClampHealth(value, component) return the value actually stored.
                        c.Emit(OpCodes.Ldarg_0);
                        c.EmitDelegate<Func<float, HealthComponent, float>>(
                            CocoaPhaseController.ClampHealth);
                        // Without stepping past the setter, TryGotoNext would match the same call
                        // again and loop forever.
                        c.Index++; // step past the setter
                        n++;
                    }
                    Log.Info($"Health floor hook: {n} health write(s) guarded in {target.Name}.");
                });
            }
            catch (Exception ex)
            {
                Log.Warning("Health floor hook failed (" + ex.GetType().Name + ": " + ex.Message +
                            "); using the damage cap only.");
            }
        }

        private static void OnBodyStart(CharacterBody b)
        {
            try
            {
                // Does nothing outside the arena.
                if (b == null || !CocoaArena.Root) return;
                // The boss's own body is left alone.
                if (b.bodyIndex == BodyCatalog.FindBodyIndex(CocoaContent.BodyPrefab)) return;

                // While the hold is active, newly spawned players join it.
                if (CocoaCosmos.HoldActive && CocoaCosmos.IsPlayer(b))
                {
                    // Players added to the hold skip the flight components below.
                    CocoaCosmos.AddHold(b);
                    return;
                }

                if (!CocoaFinale.FlightActive) return;
                bool isPlayer = b.isPlayerControlled
                                || (b.master && b.master.playerCharacterMasterController);
                if (isPlayer)
                {
                    if (!b.GetComponent<AnthemFlight>())
                        b.gameObject.AddComponent<AnthemFlight>();
                    return;
                }
                // Bodies without a motor cannot take suspended movement, so they are left alone.
                if (!b.characterMotor) return;           // immobile turret, kinematic stuff
                // Guards against adding the component twice if the start event fires again.
                if (b.GetComponent<FinaleSuspend>()) return;
                b.gameObject.AddComponent<FinaleSuspend>();
            }
            catch (Exception ex) { Log.Warning("Finale flight for a new body failed: " + ex.Message); }
        }
    }
}
