/*
 * Hooks the game's methods into RouletteManager, which holds all run and wave state. The NextWave
 * prefix decides whether a wave starts a new run, resumes after a layer detour or is replaced by a
 * detour level, and the FinalRank.LevelChange prefix sends a finished detour back to the arena.
 * The NewMovement.Update postfix is the per-frame clock that refreshes the corner HUD and runs
 * every modifier's timers. The remaining patches scale damage and healing, block slides, weapon
 * switches and hook throws, or bounce shots, each only while HasModifier or PlayerInZeroG says
 * that its modifier applies.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyberGrindRoulette
{
    // --- Wave Start and Layer Detours ---
    [HarmonyPatch(typeof(EndlessGrid), "NextWave")]
    public static class EndlessGridNextWavePatch
    {
        /// <summary>
        /// PendingStartWave is checked before the fresh-start case, so coming back from a detour
        /// never resets the run. currentWave is set one below the pending wave because the original
        /// NextWave advances it: pending 6 plays wave 6.
        /// </summary>
        static bool Prefix(EndlessGrid __instance)
        {
            if (RouletteManager.PendingStartWave > 0)
            {
                // Back from a detour: the arena resumes after the replaced wave with the saved
                // progress.
                __instance.currentWave = RouletteManager.PendingStartWave - 1;
                RouletteManager.RestoreSavedRunProgressOnArenaStart();
            }
            else if (__instance.currentWave == 0)
            {
                // A fresh arena start begins a new run.
                RouletteManager.ResetAll(true);
            }

            // A detour loads a level in place of this wave.
            return !RouletteManager.TryTriggerLayerDetour(__instance);
        }

        /// <summary>
        /// __runOriginal is false when the prefix skipped NextWave for a detour, so OnWaveStarted
        /// runs only for waves the arena actually plays.
        /// </summary>
        static void Postfix(EndlessGrid __instance, bool __runOriginal)
        {
            if (__runOriginal) RouletteManager.OnWaveStarted(__instance);
        }
    }

    [HarmonyPatch(typeof(FinalRank), "LevelChange")]
    public static class FinalRankLevelChangePatch
    {
        static bool Prefix()
        {
            // The end of a detour level leads back to the arena instead of the next level.
            if (!RouletteManager.IsInLayerDetour) return true;
            RouletteManager.ReturnFromLayerDetour();
            return false;
        }
    }

    // --- Per-Frame Hook (arena and levels) ---
    [HarmonyPatch(typeof(NewMovement), "Update")]
    public static class NewMovementUpdatePatch
    {
        /// <summary>
        /// Runs after every player Update, in levels as well, and is where every modifier timer
        /// advances. The HUD steps come before the grid and death check, so the HUD is kept in step
        /// in levels and after death.
        /// </summary>
        static void Postfix(NewMovement __instance)
        {
            EndlessGrid grid = MonoSingleton<EndlessGrid>.Instance;
            float dt = Time.deltaTime;
            RouletteManager.SyncCornerHudVisibility(grid);

            // The text is refreshed four times a second, so the target countdown stays current.
            RouletteManager.HudRefreshTimer -= dt;
            if (RouletteManager.HudRefreshTimer <= 0f)
            {
                RouletteManager.HudRefreshTimer = 0.25f;
                RouletteManager.UpdateCornerHudText();
            }

            // Below this point nothing runs in a level or while the player is dead, so all the
            // timers pause.
            if (grid == null || __instance.dead) return;

            if (RouletteManager.HasModifier(WaveModifier.PriorityTarget))
            {
                if (RouletteManager.WaitingForPriorityTarget)
                {
                    RouletteManager.TryPickPriorityTarget(grid);
                }
                else if (RouletteManager.PriorityEnemy != null && !RouletteManager.PriorityEnemy.dead)
                {
                    // The countdown and the punishment need a living target; once it dies, nothing
                    // here hurts the player.
                    if (RouletteManager.PriorityTimer > 0f)
                    {
                        RouletteManager.PriorityTimer -= dt;
                    }
                    else
                    {
                        // Out of time: all of it hard damage, every second while the target lives.
                        RouletteManager.HardDamageTickTimer -= dt;
                        if (RouletteManager.HardDamageTickTimer <= 0f)
                        {
                            // The timer is set to 1 rather than added to, so ticks stay at least a
                            // second apart however long a frame is.
                            RouletteManager.HardDamageTickTimer = 1f;
                            __instance.GetHurt(5, false, 1f, false, false, 1f, false);
                        }
                    }
                }
            }

            if (RouletteManager.HasModifier(WaveModifier.ArenaDecay))
            {
                RouletteManager.UpdateArenaDecay(grid, __instance);
            }

            if (RouletteManager.HasModifier(WaveModifier.ZeroGravity))
            {
                // Small enemies float: off their feet, without gravity, drifting up.
                foreach (EnemyIdentifier eid in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
                {
                    Rigidbody rb = eid.GetComponent<Rigidbody>();
                    // Add comes last in the condition and returns false for an id already seen, so
                    // each small enemy is launched once and then left alone. Heavy, dead or
                    // bodyless enemies fail earlier and are never recorded.
                    if (eid.dead || RouletteManager.IsHeavyEnemy(eid.enemyType) || rb == null || !RouletteManager.ProcessedEnemyIds.Add(eid.GetInstanceID())) continue;
                    rb.isKinematic = false;
                    rb.useGravity = false;
                    rb.velocity = Vector3.up * 3f;
                    RouletteManager.FloatingRigidbodies.Add(rb);
                }
            }

            if (RouletteManager.HasModifier(WaveModifier.FloorIsLava))
            {
                RouletteManager.LavaHitCooldown -= dt;
                // The cooldown also falls while the player is in the air, so landing after a
                // second airborne hurts at once; held on the floor, the player is hurt once a
                // second.
                if (__instance.grounded && RouletteManager.LavaHitCooldown <= 0f)
                {
                    RouletteManager.LavaHitCooldown = 1f;
                    __instance.GetHurt(10, false, 1f, false, false, 0f, false);
                    Vector3 v = __instance.rb.velocity;
                    // Upward speed is raised to at least 30 and never lowered.
                    __instance.rb.velocity = new Vector3(v.x, Mathf.Max(v.y, 30f), v.z);
                }
            }

            if (RouletteManager.HasModifier(WaveModifier.Bloodlust))
            {
                RouletteManager.BloodDrainTimer -= dt;
                if (RouletteManager.BloodDrainTimer <= 0f)
                {
                    // Adding 1, rather than setting the timer, keeps exactly one drain per second
                    // overall: three seconds take 18.
                    RouletteManager.BloodDrainTimer += 1f;
                    __instance.GetHurt(6, false, 1f, false, false, 0f, false);
                }
            }

            // Both are set only by their own modifier and cleared with the wave's effects.
            RouletteManager.ShockwaveCooldown -= dt;
            // Values are written while iterating a copy of the keys. Expired cooldowns keep
            // falling below zero and stay in the dictionary.
            foreach (int id in new List<int>(RouletteManager.RocketBounceCooldowns.Keys))
            {
                RouletteManager.RocketBounceCooldowns[id] -= dt;
            }
        }
    }

    // --- Damage, Healing and Weapons ---
    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    public static class EnemyIdentifierDeliverDamagePatch
    {
        /// <summary>
        /// The factors of all active modifiers multiply: GlassCannon together with AirSuperiority
        /// in the air gives 2 × 1.35 = 2.7. The first three factors apply even when there is no
        /// player; the rest need one.
        /// </summary>
        static void Prefix(EnemyIdentifier __instance, ref float multiplier)
        {
            // The active modifiers' factors multiply together.
            if (RouletteManager.HasModifier(WaveModifier.GlassCannon)) multiplier *= 2f;
            if (RouletteManager.HasModifier(WaveModifier.WeaponEmbargo)) multiplier *= 1.25f;
            // The parry shockwave's own damage is not cut.
            if (RouletteManager.HasModifier(WaveModifier.ParryHunt) && !RouletteManager.IsShockwaveActive) multiplier *= 0.6f;

            NewMovement player = MonoSingleton<NewMovement>.Instance;
            if (player == null) return;
            // A hit of 4 deals 5.4 in the air and 3.2 on the ground.
            if (RouletteManager.HasModifier(WaveModifier.AirSuperiority)) multiplier *= player.grounded ? 0.8f : 1.35f;
            if (RouletteManager.HasModifier(WaveModifier.SniperDuel))
            {
                float distance = Vector3.Distance(player.transform.position, __instance.transform.position);
                // From 12 to 20 units inclusive the factor stays 1: a hit of 2 deals 4 beyond 20,
                // 2 in between and 1 under 12.
                if (distance > 20f) multiplier *= 2f;
                else if (distance < 12f) multiplier *= 0.5f;
            }
        }
    }

    [HarmonyPatch(typeof(NewMovement), "GetHurt")]
    public static class NewMovementGetHurtPatch
    {
        /// <summary>
        /// Both values are changed before the game uses them: under GlassCannon a hit of 10 takes
        /// 20. Either GlassCannon or Bloodlust sets the hard damage multiplier to zero, whatever
        /// the caller passed.
        /// </summary>
        static void Prefix(ref int damage, ref float hardDamageMultiplier)
        {
            bool glassCannon = RouletteManager.HasModifier(WaveModifier.GlassCannon);
            if (glassCannon) damage *= 2;
            if (glassCannon || RouletteManager.HasModifier(WaveModifier.Bloodlust)) hardDamageMultiplier = 0f;
        }
    }

    [HarmonyPatch(typeof(NewMovement), "GetHealth")]
    public static class NewMovementGetHealthPatch
    {
        static void Prefix(ref int health)
        {
            // Mathf.RoundToInt rounds halves to even: 10 becomes 15, 3 becomes 4 and 5 becomes 8.
            if (RouletteManager.HasModifier(WaveModifier.Bloodlust)) health = Mathf.RoundToInt(health * 1.5f);
        }
    }

    [HarmonyPatch(typeof(Punch), "Parry")]
    public static class PunchParryPatch
    {
        static void Postfix()
        {
            NewMovement player = MonoSingleton<NewMovement>.Instance;
            if (!RouletteManager.HasModifier(WaveModifier.ParryHunt) || RouletteManager.ShockwaveCooldown > 0f || player == null) return;

            // A parry sends out a shockwave, at most once a second, that hits enemies near the
            // player.
            RouletteManager.IsShockwaveActive = true;
            foreach (EnemyIdentifier eid in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
            {
                if (!eid.dead && Vector3.Distance(eid.transform.position, player.transform.position) <= 15f)
                {
                    eid.DeliverDamage(eid.gameObject, Vector3.zero, eid.transform.position, 2f, false);
                }
            }
            RouletteManager.IsShockwaveActive = false;
            RouletteManager.ShockwaveCooldown = 1f;
        }
    }

    [HarmonyPatch(typeof(GunControl), "SwitchWeapon")]
    public static class GunControlSwitchWeaponPatch
    {
        /// <summary>
        /// Harmony binds targetSlot to the original method's parameter of that name. Returning
        /// false drops the switch, and the current weapon stays.
        /// </summary>
        static bool Prefix(int targetSlot)
        {
            return !RouletteManager.HasModifier(WaveModifier.WeaponEmbargo) || targetSlot != RouletteManager.BlockedWeaponSlot;
        }
    }

    // --- Movement and Shots ---
    [HarmonyPatch(typeof(NewMovement), "StartSlide")]
    public static class NewMovementStartSlidePatch
    {
        static bool Prefix()
        {
            return !RouletteManager.PlayerInZeroG;
        }
    }

    [HarmonyPatch(typeof(HookArm), "Throw")]
    public static class HookArmThrowPatch
    {
        static bool Prefix()
        {
            NewMovement player = MonoSingleton<NewMovement>.Instance;
            EndlessGrid grid = MonoSingleton<EndlessGrid>.Instance;
            if (!RouletteManager.PlayerInZeroG || player == null || grid == null) return true;

            // In zero gravity the whiplash pulls the player toward the arena centre, the point
            // SpawnArenaBlackHole uses, and is not thrown.
            Vector3 centre = grid.transform.position + new Vector3(37.5f, 0f, 37.5f);
            // The pull is 40 units per second toward the centre: from (0, 0, 0) with the grid at
            // the origin, the direction is (0.707, 0, 0.707), about 28.28 on x and on z.
            player.rb.velocity = (centre - player.transform.position).normalized * 40f;
            return false;
        }
    }

    [HarmonyPatch]
    public static class ShotCollisionPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Harmony gives both collision methods the one Prefix below.
            yield return AccessTools.Method(typeof(Grenade), "OnCollisionEnter");
            yield return AccessTools.Method(typeof(Projectile), "OnCollisionEnter");
        }

        static bool Prefix(MonoBehaviour __instance, Collision collision)
        {
            // Hits on enemies always reach the original method, so a shot bounces only off other
            // surfaces.
            if (!RouletteManager.HasModifier(WaveModifier.RicochetArena) || collision.gameObject.GetComponent<EnemyIdentifier>() != null) return true;

            int id = __instance.GetInstanceID();
            // A shot not seen yet gets 0 from both lookups: no bounces and no cooldown.
            RouletteManager.RocketBounces.TryGetValue(id, out int bounces);
            RouletteManager.RocketBounceCooldowns.TryGetValue(id, out float cooldown);
            Rigidbody rb = __instance.GetComponent<Rigidbody>();
            // After three bounces, or within the cooldown of the last one, the shot explodes as
            // usual.
            if (bounces >= 3 || cooldown > 0f || rb == null) return true;

            // Off a floor whose normal points up, (0, -40, 20) reflects to (0, 40, 20).
            rb.velocity = Vector3.Reflect(rb.velocity, collision.contacts[0].normal);
            RouletteManager.RocketBounces[id] = bounces + 1;
            // A second contact within 0.1 s finds the cooldown above zero and lets the shot
            // explode. Returning false keeps the shot alive.
            RouletteManager.RocketBounceCooldowns[id] = 0.1f;
            return false;
        }
    }
}
