/*
 * Grants a reward after an arena battle ends. A postfix on BattleScene.DoEndBattle handles each
 * BattleScene instance once. It skips the reward when BossDropPatch granted one in the same scene
 * within 120 s, or when any wave keeps enemy drops. Otherwise it starts a coroutine on the plugin
 * that waits for a "BG OPEN" time recorded by ArenaGatePatch through MarkGateOpened. It then waits
 * 0.3 s after a gate opening or ArenaDelaySeconds without one, rechecks the boss grant, and spawns
 * a rosary item chosen by act 1.2 units above the hero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShardVariants
{
    /// <summary>
    /// 战斗竞技场（BattleScene）结束后补发碎片。
    /// <para>
    /// 门有 BG OPEN → 走"开门"分支（保留演出延迟）；无开门事件 → 按战斗结束延迟一小段后发奖。
    /// 竞技场自带掉落、或刚补发过 Boss 奖励时跳过。
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(BattleScene), "DoEndBattle")]
    internal static class ArenaDropPatch
    {
        private const BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Instance IDs of BattleScenes already processed; HashSet.Add returns false on a repeat,
        /// so a second DoEndBattle on the same scene object does nothing.
        /// </summary>
        private static readonly HashSet<int> Handled = new HashSet<int>();
        /// <summary>
        /// Most recent Time.time of a "BG OPEN" event per BattleScene instance ID; written by
        /// MarkGateOpened, read by the coroutine.
        /// </summary>
        private static readonly Dictionary<int, float> GateOpenedAt = new Dictionary<int, float>();

        [HarmonyPostfix]
        private static void Postfix(BattleScene __instance)
        {
            try
            {
                if (__instance == null) return;
                if (!Handled.Add(__instance.GetInstanceID())) return;

                string sceneName = __instance.gameObject.scene.name;
                // These reflected values are only logged; a missing field reads as false or -1
                // instead of throwing.
                bool started = ReadBool(__instance, "started");
                bool completed = ReadBool(__instance, "completed");
                int wave = ReadInt(__instance, "currentWave");
                ShardVariantsPlugin.Log?.LogInfo(string.Format(
                    "[ARENA] {0}/{1} 战斗结束 started={2} completed={3} wave={4}",
                    sceneName, __instance.name, started, completed, wave));

                // 去重：若刚刚通过 BossDropPatch 补过 Boss 碎片（120s 内同场景），跳过
                if (BossDropPatch.LastGrantScene == sceneName &&
                    UnityEngine.Time.time - BossDropPatch.LastGrantTime < 120f)
                {
                    ShardVariantsPlugin.Log?.LogInfo("[ARENA] " + sceneName + "/" + __instance.name +
                        " 本场刚补发过 Boss 奖励，跳过");
                    return;
                }

                // 原版若已带竞技场自己的掉落（某一波 clearDeathDrops=false 时保留敌人掉落），
                // 则原版本来就有奖励，补发会形成双发。
                if (HasOwnDrops(__instance))
                {
                    ShardVariantsPlugin.Log?.LogInfo("[ARENA] " + sceneName + "/" + __instance.name +
                        " 自带掉落，跳过");
                    return;
                }

                // A static class cannot run coroutines, so the plugin's MonoBehaviour instance
                // hosts it; without the plugin no reward is scheduled.
                ShardVariantsPlugin plugin = ShardVariantsPlugin.Instance;
                if (plugin == null) return;

                // 协程：先等门开（GateOpenedAt 更新），再延迟后在英雄身边发放
                plugin.StartCoroutine(GrantAfterGates(__instance));
            }
            catch (Exception e)
            {
                ShardVariantsPlugin.Log?.LogError(string.Format("[ARENA] 异常: {0}", e));
            }
        }

        /// <summary>
        /// Waits are ordered: gate polling first, then the staging delay, then the act-based pick
        /// and dedupe checks, so the item and the boss-grant window reflect the moment of granting.
        /// </summary>
        private static IEnumerator GrantAfterGates(BattleScene scene)
        {
            // 1) 等开门。允许两种情形：
            //    - 门事件（BG OPEN）到达 → 开门分支，延迟后发奖（演出）
            //    - 无门事件（破坏式出口） → 按配置延迟后发奖
            bool gateOpened = false;
            // Example: a GateWaitSeconds of 0 still polls for 0.5 s.
            float deadline = UnityEngine.Time.time + Mathf.Max(0.5f, ShardVariantsPlugin.GateWaitSeconds);
            while (UnityEngine.Time.time < deadline)
            {
                // Only a gate time less than 30 s old counts, so an older "BG OPEN" on the same
                // instance does not end the wait.
                if (GateOpenedAt.TryGetValue(scene.GetInstanceID(), out float t) &&
                    UnityEngine.Time.time - t < 30f)
                {
                    gateOpened = true;
                    break;
                }
                // Polling uses real time, unaffected by timeScale, while the two delays below use
                // scaled time and stretch under pause or slow motion.
                yield return new WaitForSecondsRealtime(0.1f);
            }

            if (gateOpened)
            {
                ShardVariantsPlugin.Log?.LogInfo("[ARENA] " + scene.gameObject.scene.name + "/" +
                    scene.name + " 检测到开门，0.3 秒后发奖");
                yield return new WaitForSeconds(0.3f);
            }
            else
            {
                ShardVariantsPlugin.Log?.LogInfo("[ARENA] " + scene.gameObject.scene.name + "/" +
                    scene.name + " 无开门事件（破坏式出口），按战斗结束发奖");
                yield return new WaitForSeconds(Mathf.Max(0f, ShardVariantsPlugin.ArenaDelaySeconds));
            }

            CollectableItem c = ShardVariantsPlugin.PickRosaryByAct();
            // The boss grant is checked again here with a 60 s window, because a boss may have
            // been rewarded while this coroutine waited.
            string sceneName = scene != null ? scene.gameObject.scene.name : "?";

            // 2) 去重
            if (BossDropPatch.LastGrantScene == sceneName &&
                UnityEngine.Time.time - BossDropPatch.LastGrantTime < 60f)
            {
                ShardVariantsPlugin.Log?.LogInfo("[ARENA] " + sceneName + "/" + scene.name +
                    " 本场已补发过 Boss 碎片，跳过念珠");
                yield break;
            }

            if (c == null)
            {
                ShardVariantsPlugin.Log?.LogWarning("[ARENA] 找不到对应幕的念珠道具");
                yield break;
            }

            // CanGetMore false means the player is at the item's cap, so nothing is spawned.
            if (!c.CanGetMore())
            {
                ShardVariantsPlugin.Log?.LogInfo("[ARENA] " + sceneName + " " +
                    c.name + " 已达上限，跳过");
                yield break;
            }

            HeroController hero = HeroController.instance;
            if (hero == null)
            {
                ShardVariantsPlugin.Log?.LogWarning("[ARENA] 英雄不存在，跳过");
                yield break;
            }

            // Falls back to the instant pickup prefab when the regular one is not set.
            CollectableItemPickup prefab = GlobalSettings.Gameplay.CollectableItemPickupPrefab
                ?? GlobalSettings.Gameplay.CollectableItemPickupInstantPrefab;
            if (prefab == null)
            {
                ShardVariantsPlugin.Log?.LogWarning("[ARENA] 找不到拾取物 prefab");
                yield break;
            }

            // Spawns above the hero rather than at the arena, so the reward appears wherever the
            // player stands when the delay ends.
            Vector3 pos = hero.transform.position + new Vector3(0f, 1.2f, 0f);
            CollectableItemPickup pickup = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            pickup.SetItem(c, false);
            pickup.name = "ArenaReward_" + c.name;
            ShardVariantsPlugin.Log?.LogInfo("[ARENA] " + sceneName + "/" + scene.name +
                " 补发 " + c.name);
        }

        /// <summary>
        /// Called by ArenaGatePatch; a later "BG OPEN" on the same scene overwrites the earlier
        /// time.
        /// </summary>
        internal static void MarkGateOpened(BattleScene scene)
        {
            if (scene == null) return;
            GateOpenedAt[scene.GetInstanceID()] = UnityEngine.Time.time;
        }

        // ------- 反射工具 -------
        private static bool ReadBool(object obj, string field)
        {
            var f = obj.GetType().GetField(field, BF);
            if (f == null) return false;
            object v = f.GetValue(obj);
            // A missing field or a non-bool value reads as false.
            return v is bool b && b;
        }

        private static int ReadInt(object obj, string field)
        {
            var f = obj.GetType().GetField(field, BF);
            if (f == null) return -1;
            object v = f.GetValue(obj);
            // A missing field or a non-int value reads as -1.
            return v is int i ? i : -1;
        }

        /// <summary>
        /// Returns true if any wave has clearDeathDrops set to false; example: three waves where
        /// only the second is false gives true, while a null or empty wave list gives false.
        /// </summary>
        private static bool HasOwnDrops(BattleScene scene)
        {
            var waves = typeof(BattleScene).GetField("waves", BF);
            var list = waves?.GetValue(scene) as System.Collections.IList;
            if (list == null || list.Count == 0) return false;

            foreach (var w in list)
            {
                if (w == null) continue;
                var clearDeath = typeof(BattleWave).GetField("clearDeathDrops", BF);
                // A wave type without the field is treated as clearing drops and does not count.
                if (clearDeath == null) continue;
                object v = clearDeath.GetValue(w);
                if (v is bool b && !b) return true;  // clearDeathDrops == false
            }
            return false;
        }
    }

    /// <summary>
    /// 事件监听：BattleScene.SendEventToChildren 发出 BG OPEN 事件时，
    /// 记录该战斗的开门时刻。
    /// </summary>
    [HarmonyPatch(typeof(BattleScene), "SendEventToChildren")]
    internal static class ArenaGatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(BattleScene __instance, string eventName)
        {
            try
            {
                if (__instance == null) return;
                if (string.IsNullOrEmpty(eventName)) return;
                // Compared case-insensitively; every other event name is ignored.
                if (!eventName.Equals("BG OPEN", StringComparison.OrdinalIgnoreCase)) return;
                ArenaDropPatch.MarkGateOpened(__instance);
            }
            catch { }
        }
    }
}
