/*
 * Runs before DamageEnemies.ProcessDamageBuffer and reads its private currentDamageBuffer list.
 * When ForcedNailDamage is above zero, it sets DamageDealt on every nail hit in the list. It then
 * passes each hit, tagged "buffer", to BounceSilkPatch.HandleHit before the original method
 * processes the buffer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ShardVariants
{
    /// <summary>
    /// DamageEnemies 处理伤害缓冲前：按配置强制改写骨钉伤害，
    /// 再把缓冲里的每次命中交给 BounceSilkPatch 处理。
    /// </summary>
    [HarmonyPatch(typeof(DamageEnemies), "ProcessDamageBuffer")]
    internal static class BounceSilkBufferPatch
    {
        private const BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        private static void Prefix(DamageEnemies __instance)
        {
            try
            {
                var buffer = typeof(DamageEnemies).GetField("currentDamageBuffer", BF)
                    ?.GetValue(__instance) as List<DamageEnemies.HitResponse>;
                if (buffer == null || buffer.Count == 0) return;

                int forcedDamage = ShardVariantsPlugin.ForcedNailDamage;
                for (int i = 0; i < buffer.Count; i++)
                {
                    DamageEnemies.HitResponse response = buffer[i];
                    // Example: a setting of 40 makes every nail hit deal 40, while 0 or less
                    // leaves damage unchanged.
                    if (forcedDamage > 0 &&
                        (response.Hit.AttackType == AttackTypes.Nail || response.Hit.IsNailDamage))
                    {
                        response.Hit.DamageDealt = forcedDamage;
                        // The edited copy is written back to the list; for a value-type element,
                        // changing the local alone would leave the buffer unchanged.
                        buffer[i] = response;
                    }
                }

                foreach (DamageEnemies.HitResponse hit in buffer)
                    BounceSilkPatch.HandleHit(hit, "buffer");
            }
            catch (Exception e)
            {
                ShardVariantsPlugin.Log?.LogError(string.Format("[BOUNCE] buffer 拦截异常: {0}", e));
            }
        }
    }
}
