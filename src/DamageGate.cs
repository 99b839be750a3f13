/*
 * Decides, per frame and per hit, whether the local player counts as damaged and how strong a hit
 * flash should be. Observe is polled every frame with the current player, or null when ineligible,
 * and compares health against the previous sample: a drop sets the damaged flag and returning to
 * full health clears it. ActualDamagePatch wraps Character.ApplyDamage, capturing the local
 * player's health in the prefix and handing it to OnActualDamage in the postfix. That call also
 * sets the flag and, for direct hit types, queues a flash strength in static state until
 * ConsumeDirectFlash reads and zeroes it.
 */
using HarmonyLib;
using UnityEngine;

namespace JaldeRen
{
    /// <summary>
    /// Tracks whether the local player has taken damage since health was last full,
    /// and queues a flash strength for direct hits reported by Character.ApplyDamage.
    /// </summary>
    internal static class DamageGate
    {
        /// <summary>
        /// Identity of the tracked player; a different player resets all state below so that one
        /// player's health is never compared with another's.
        /// </summary>
        private static Player _player;
        private static float _previousHealth;
        private static float _previousMaximum;
        private static bool _hasDamage;
        private static bool _initialized;
        /// <summary>
        /// Strongest flash queued since the last consume, in the range 0.7 to 1; 0 means nothing is
        /// pending.
        /// </summary>
        private static float _pendingDirectFlash;

        internal static bool HasTakenDamage => _hasDamage;

        internal static void Observe(Player player)
        {
            // Passing null resets every time, so the first eligible frame afterwards only seeds
            // the baseline.
            if (player == null || player != _player)
            {
                Reset();
                _player = player;
            }

            if (player == null)
            {
                return;
            }

            float current = player.GetHealth();
            float maximum = player.GetMaxHealth();
            // Tolerance in health points, so tiny changes from rounding are treated as no change.
            const float epsilon = 0.025f;

            // With no earlier sample nothing can be compared, so this frame only records the
            // baseline.
            if (!_initialized)
            {
                _previousHealth = current;
                _previousMaximum = maximum;
                _initialized = true;
                return;
            }

            // Healing back to full health clears the marker.
            if (maximum > 0.001f && current >= maximum - epsilon)
            {
                _hasDamage = false;
            }
            // A drop caused by a shrinking maximum is not health damage.
            else if (current < _previousHealth - epsilon && maximum >= _previousMaximum - epsilon)
            {
                // Example: previous 80/100, now 60/100 gives 60 < 79.975 and 100 >= 99.975, so the
                // flag is set. If the maximum had instead shrunk to 60, the first branch would
                // treat 60 >= 59.975 as full health and clear it.
                _hasDamage = true;
            }

            // The baseline moves every frame, so a drop of 0.025 or less per frame never sets the
            // flag in this method.
            _previousHealth = current;
            _previousMaximum = maximum;
        }

        internal static void OnActualDamage(Player player, float healthBefore, HitData hit, bool triggerEffects)
        {
            if (player == null || player != Player.m_localPlayer) return;

            // A different player resets the tracked state.
            if (player != _player)
            {
                _player = player;
                // Clearing _initialized makes the next Observe reseed its baseline from this
                // player.
                _initialized = false;
                _hasDamage = false;
                _pendingDirectFlash = 0f;
            }

            // healthBefore is the prefix's capture, so this is the health ApplyDamage actually
            // removed; hits that remove 0.025 or less are ignored.
            float actualDamage = healthBefore - player.GetHealth();
            if (actualDamage <= 0.025f) return;
            _hasDamage = true;

            // Only direct hits queue a flash.
            if (!IsDirectHit(hit, triggerEffects)) return;

            // Example: 10 damage at 100 max gives percent 0.1, times 3 is 0.3, sqrt about 0.548,
            // so strength is about 0.864. Any hit of a third of max health or more gives 1. Max(1,
            // ...) prevents division by zero.
            float percent = Mathf.Clamp01(actualDamage / Mathf.Max(1f, player.GetMaxHealth()));
            float strength = Mathf.Lerp(0.7f, 1f, Mathf.Sqrt(Mathf.Clamp01(percent * 3f)));
            // Several hits between consumes keep only the strongest one, not a sum.
            _pendingDirectFlash = Mathf.Max(_pendingDirectFlash, strength);
        }

        /// <summary>
        /// Read-and-clear, so each queued flash is delivered to one caller once.
        /// </summary>
        internal static float ConsumeDirectFlash()
        {
            float value = _pendingDirectFlash;
            _pendingDirectFlash = 0f;
            return value;
        }

        /// <summary>
        /// The first switch rejects the listed hit types, the second accepts an allowlist, and
        /// anything in neither list is rejected.
        /// </summary>
        private static bool IsDirectHit(HitData hit, bool triggerEffects)
        {
            if (hit == null) return false;

            // Explicit exclusions first.
            switch (hit.m_hitType)
            {
                case HitData.HitType.Drowning:
                case HitData.HitType.Burning:
                case HitData.HitType.Freezing:
                case HitData.HitType.Poisoned:
                case HitData.HitType.Water:
                case HitData.HitType.Smoke:
                case HitData.HitType.EdgeOfWorld:
                case HitData.HitType.CinderFire:
                case HitData.HitType.AshlandOcean:
                case (HitData.HitType)22:
                    return false;
            }

            // Allow only damage sources that represent something hitting the player.
            switch (hit.m_hitType)
            {
                case HitData.HitType.EnemyHit:
                case HitData.HitType.PlayerHit:
                case HitData.HitType.Fall:
                case HitData.HitType.Impact:
                case HitData.HitType.Cart:
                case HitData.HitType.Tree:
                case HitData.HitType.Self:
                case HitData.HitType.Structural:
                case HitData.HitType.Turret:
                case HitData.HitType.Boat:
                case HitData.HitType.Stalagmite:
                case HitData.HitType.Catapult:
                case (HitData.HitType)23:
                case (HitData.HitType)24:
                    return true;
                case HitData.HitType.Undefined:
                    // Untyped hits count only when they trigger hit effects.
                    return triggerEffects;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns every field to its starting state; the next Observe only seeds a baseline.
        /// </summary>
        internal static void Reset()
        {
            _player = null;
            _previousHealth = 0f;
            _previousMaximum = 0f;
            _hasDamage = false;
            _initialized = false;
            _pendingDirectFlash = 0f;
        }
    }

    /// <summary>
    /// Harmony patch on Character.ApplyDamage, applied by PatchAll in Plugin.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class ActualDamagePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, out float __state)
        {
            // Harmony passes this out value into the postfix's __state; other characters store 0,
            // which the postfix ignores.
            __state = __instance == Player.m_localPlayer ? __instance.GetHealth() : 0f;
        }

        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit, bool triggerEffects, float __state)
        {
            if (__instance == Player.m_localPlayer)
            {
                DamageGate.OnActualDamage((Player)__instance, __state, hit, triggerEffects);
            }
        }
    }
}
