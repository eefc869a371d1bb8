/*
 * Grants a shard for a boss that dies without drops of its own. A postfix on the eight-parameter
 * HealthManager.Die handles each HealthManager once. The dying object counts as a boss if any of
 * these hold: ReportHealth registered it, BossSceneController lists it, its name is in the force
 * list, or its initial HP reaches max(BossMinHp, scene median × BossRelative). It must also pass
 * IsRealEnemy, and the skip list overrides all of these. A shard chosen by act then spawns at its
 * effect origin. LastGrantScene and LastGrantTime record the grant, and ArenaDropPatch reads them
 * to avoid a second reward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace ShardVariants
{
    /// <summary>
    /// 竞技场/祝祭 Boss 补发奖励（防御式 fallback）。
    /// </summary>
    [HarmonyPatch(typeof(HealthManager), "Die", new Type[]
    {
        typeof(float?),
        typeof(AttackTypes),
        typeof(NailElements),
        typeof(GameObject),
        typeof(bool),
        typeof(float),
        typeof(bool),
        typeof(bool)
    })]
    internal static class BossDropPatch
    {
        private const System.Reflection.BindingFlags BF =
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Public;

        // 同一个 HealthManager 只补一次 → 用实例 ID 去重
        private static readonly HashSet<int> Handled = new HashSet<int>();

        // Start empty and far in the past, so the arena time-window checks never match before the
        // first boss grant.
        internal static string LastGrantScene = null;
        internal static float LastGrantTime = -9999f;

        // Filled by BossRegistrationPatch whenever BossSceneController.ReportHealth receives a
        // HealthManager.
        internal static readonly HashSet<int> KnownBosses = new HashSet<int>();

        // Substrings matched case-insensitively against the object name; a match excludes the
        // object as an enemy.
        private static readonly string[] NotEnemy =
        {
            "Receiver", "Black_Thread_Core", "Trap", "Coil", "NPC",
            "Mapper", "Ambient", "Cocoon", "Statue"
        };

        [HarmonyPostfix]
        private static void Postfix(HealthManager __instance)
        {
            try
            {
                TryAddDrop(__instance);
            }
            catch (Exception e)
            {
                ShardVariantsPlugin.Log?.LogError(string.Format("[BOSSDROP] 异常: {0}", e));
            }
        }

        /// <summary>尝试补发 Boss 掉落。</summary>
        private static void TryAddDrop(HealthManager hm)
        {
            if (hm == null) return;

            // 同一个 HealthManager 只处理一次
            if (!Handled.Add(hm.GetInstanceID())) return;

            BossSceneController bsc = BossSceneController.Instance;
            // Linq Contains on the controller's boss collection; a missing controller makes both
            // membership flags false.
            bool inBosses = bsc != null && bsc.bosses != null && System.Linq.Enumerable.Contains(bsc.bosses, hm);
            bool inLookup = bsc != null && bsc.BossHealthLookup != null && bsc.BossHealthLookup.ContainsKey(hm);
            bool known = KnownBosses.Contains(hm.GetInstanceID());

            int initHp = ReadInt(hm, "initHp");
            int median = SceneMedianHp(hm);
            // Example: median 200 and BossRelative 3 give 600, and with BossMinHp 400 the need is
            // 600, so initHp 650 counts as big; with no other HP in the scene the median is 0 and
            // need equals BossMinHp.
            int need = Mathf.Max(ShardVariantsPlugin.BossMinHp,
                                 Mathf.RoundToInt(median * ShardVariantsPlugin.BossRelative));
            bool bigHp = initHp >= need;
            bool hasDrops = HasOwnDrops(hm);

            if (ShardVariantsPlugin.BossDebug)
            {
                ShardVariantsPlugin.Log?.LogInfo(string.Format(
                    "[BOSSDROP-DBG] {0} scene={1} bsc={2} inBosses={3} inLookup={4} known={5} hp={6} median={7} need={8} bigHp={9} hasDrops={10} act={11}",
                    hm.name, hm.gameObject.scene.name,
                    bsc != null, inBosses, inLookup, known,
                    initHp, median, need, bigHp, hasDrops, ActLabel()));
            }

            // The force list only adds a reason to count as a boss; the skip list below and
            // IsRealEnemy can still reject the object.
            bool forced = NameMatch(hm, ShardVariantsPlugin.ForceBosses);

            // 黑名单优先：原版已有脚本奖励的目标（如 Black_Thread_Core），补发会双发
            if (NameMatch(hm, ShardVariantsPlugin.SkipBosses))
            {
                if (ShardVariantsPlugin.BossDebug)
                    ShardVariantsPlugin.Log?.LogInfo("[BOSSDROP] " + hm.name + " 在黑名单中（原版已有脚本奖励），跳过");
                return;
            }

            // Example: a forced name with initHp 5000 still fails, because IsRealEnemy caps HP at
            // 3000.
            bool isBoss = (known || inBosses || inLookup || bigHp || forced) && IsRealEnemy(hm);
            if (!isBoss) return;

            if (hasDrops)
            {
                ShardVariantsPlugin.Log?.LogInfo("[BOSSDROP] " + hm.name + " 自带掉落，跳过");
                return;
            }

            // Null when PlayerData is missing or the plugin has no item for the current act.
            CollectableItem item = PickByAct();
            if (item == null) return;

            if (!item.CanGetMore())
            {
                ShardVariantsPlugin.Log?.LogInfo("[BOSSDROP] " + hm.name + " 无掉落，但 " +
                    item.name + " 已达上限，跳过");
                return;
            }

            Spawn(hm, item);
            // Recorded only after Spawn, which the arena patch reads as "this scene already got a
            // boss reward".
            LastGrantScene = hm.gameObject.scene.name;
            LastGrantTime = Time.time;
            ShardVariantsPlugin.Log?.LogInfo(
                "[BOSSDROP] " + hm.name + " 无掉落 → 补发 " + item.name + "（" + ActLabel() + "）");
        }

        // ------- 共用基础工具 -------

        /// <summary>清空补发去重记录。</summary>
        public static void ResetHandled()
        {
            // Clears only the per-instance dedupe; KnownBosses and the last-grant scene and time
            // are kept.
            Handled.Clear();
        }

        /// <summary>过滤柱子/陷阱/NPC 等非真实敌人。</summary>
        private static bool IsRealEnemy(HealthManager hm)
        {
            // Example: a name containing "Coil" or "NPC" anywhere, in any case, is rejected.
            string n = hm.name ?? "";
            foreach (string bad in NotEnemy)
                if (n.IndexOf(bad, StringComparison.OrdinalIgnoreCase) >= 0) return false;

            int hp = ReadInt(hm, "initHp");
            // HP must be in 1..3000; an object with no readable initHp reads as 0 and is rejected.
            return hp > 0 && hp <= 3000;  // 兜底：排除血量异常高的对象
        }

        /// <summary>名字是否匹配分号分隔的列表中任意一项（忽略大小写）。</summary>
        private static bool NameMatch(HealthManager hm, string list)
        {
            if (string.IsNullOrEmpty(list)) return false;
            string name = hm.name ?? "";
            // Example: "Boss A; ;B" yields the needles "Boss A" and "B"; blank entries are
            // skipped.
            foreach (string t in list.Split(';'))
            {
                string needle = t.Trim();
                if (needle.Length == 0) continue;
                if (name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        internal static string ActLabel()
        {
            PlayerData pd = PlayerData.instance;
            if (pd == null) return "未知";
            // The third-act flag is tested first, so it wins even when act2Started is also set;
            // PickByAct uses the same order.
            if (pd.blackThreadWorld) return "第三幕";
            if (pd.act2Started) return "第二幕";
            return "第一幕";
        }

        private static CollectableItem PickByAct()
        {
            PlayerData pd = PlayerData.instance;
            if (pd == null) return null;
            if (pd.blackThreadWorld) return ShardVariantsPlugin.ItemGreatShard;
            if (pd.act2Started) return ShardVariantsPlugin.ItemScaled;
            return ShardVariantsPlugin.ItemResidual;
        }

        /// <summary>原版 boss 已自带掉落时不重复补发。</summary>
        private static bool HasOwnDrops(HealthManager hm)
        {
            // Missing fields read as 0, so any positive sum of geo and shell-shard drops counts as
            // own drops.
            int geo = ReadInt(hm, "smallGeoDrops") + ReadInt(hm, "mediumGeoDrops")
                    + ReadInt(hm, "largeGeoDrops") + ReadInt(hm, "largeSmoothGeoDrops");
            int shells = ReadInt(hm, "shellShardDrops");
            if (geo + shells > 0) return true;

            var groups = Read(hm, "itemDropGroups") as System.Collections.IList;
            if (groups != null)
            {
                foreach (object g in groups)
                {
                    if (g == null) continue;
                    var drops = Read(g, "Drops") as System.Collections.IList;
                    if (drops == null) continue;
                    foreach (object d in drops)
                    {
                        if (d == null) continue;
                        var item = Read(d, "item") as ScriptableObject;
                        // Uses Unity's overloaded equality, so a destroyed asset does not count as a drop.
                        if (item != null) return true;
                    }
                }
            }
            return false;
        }

        // Takes the middle value of other HealthManagers in the same scene, including inactive
        // ones, excluding itself and any HP at or below 0.
        private static int SceneMedianHp(HealthManager self)
        {
            try
            {
                var all = UnityEngine.Object.FindObjectsByType<HealthManager>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None);
                var hps = new List<int>();
                foreach (var h in all)
                {
                    if (h == null || h == self) continue;
                    if (h.gameObject.scene != self.gameObject.scene) continue;
                    int hp = ReadInt(h, "initHp");
                    if (hp > 0) hps.Add(hp);
                }
                if (hps.Count == 0) return 0;
                hps.Sort();
                // Example: [50, 100, 300, 800] gives index 2, which is 300; with an even count
                // this picks the upper middle value.
                return hps[hps.Count / 2];
            }
            catch { return 0; }
        }

        private static void Spawn(HealthManager hm, CollectableItem item)
        {
            CollectableItemPickup prefab = GlobalSettings.Gameplay.CollectableItemPickupPrefab
                ?? GlobalSettings.Gameplay.CollectableItemPickupInstantPrefab;
            if (prefab == null)
            {
                ShardVariantsPlugin.Log?.LogWarning("[BOSSDROP] 找不到拾取物 prefab");
                return;
            }

            // EffectOrigin is a local offset converted to world space, so the pickup appears at
            // the enemy's effect point.
            Vector3 pos = hm.transform.TransformPoint(hm.EffectOrigin);
            CollectableItemPickup pickup =
                UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            pickup.SetItem(item, false);
            pickup.name = "ShardVariantDrop_" + item.name;
        }

        // ------- 反射工具 -------

        private static object Read(object obj, string fieldName)
        {
            if (obj == null) return null;
            // Walks up the base types, so a field declared on a parent class is still found.
            for (Type t = obj.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(fieldName, BF);
                if (f != null) return f.GetValue(obj);
            }
            return null;
        }

        private static int ReadInt(object obj, string fieldName)
        {
            object v = Read(obj, fieldName);
            return v is int i ? i : 0;
        }
    }

    /// <summary>
    /// 登记 BossSceneController 上报血量的 boss。
    /// </summary>
    [HarmonyPatch(typeof(BossSceneController), "ReportHealth")]
    internal static class BossRegistrationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HealthManager healthManager)
        {
            if (healthManager == null) return;
            // HashSet.Add is true only the first time, so each boss instance is logged once.
            if (BossDropPatch.KnownBosses.Add(healthManager.GetInstanceID()))
            {
                ShardVariantsPlugin.Log?.LogInfo(
                    "[BOSSDROP] 登记 boss: " + healthManager.name +
                    " (scene=" + healthManager.gameObject.scene.name + ")");
            }
        }
    }
}
