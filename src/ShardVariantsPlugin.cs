/*
 * The plug-in class that BepInEx creates. Awake binds the settings, creates the shard, compatibility
 * and rosary items, applies every Harmony patch in this assembly, resets bounce silk on each scene
 * load and, when asked to, starts the in-game self tests. Update hands the bind durations to
 * BindSpeedTweaker every frame.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ShardVariants
{
    /// <summary>
    /// The GUID given here also names the Harmony instance in Awake, and BepInEx names this
    /// plug-in's config file after it.
    /// </summary>
    [BepInPlugin(GUID, "ShardVariants", "1.0.0")]
    public class ShardVariantsPlugin : BaseUnityPlugin
    {
        public const string GUID = "shardvariants";

        /// <summary>
        /// Both are set first in Awake, so every later step of Awake and everything it starts can
        /// log through Log; both stay null until the plug-in's Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ShardVariantsPlugin Instance;

        /// <summary>
        /// Copies of config values, each read once in Awake; a value changed in its config entry
        /// afterwards does not reach these fields.
        /// </summary>
        internal static float GateWaitSeconds;
        internal static float ArenaDelaySeconds;
        internal static int BossMinHp;
        internal static float BossRelative;
        internal static bool BossDebug;
        internal static bool BounceDebug;
        internal static string ForceBosses;
        internal static string SkipBosses;
        internal static int ForcedNailDamage;

        /// <summary>
        /// Kept as entries rather than copied values because Update hands them to
        /// BindSpeedTweaker.Tick each frame, so a changed Value is seen on the next frame.
        /// </summary>
        internal ConfigEntry<float> BindBaseSeconds;
        internal ConfigEntry<float> BindQuickSeconds;
        internal ConfigEntry<float> BindQuickCompensation;

        // 第一/二/三幕的碎片变体
        internal static CustomShardItem ItemResidual;
        internal static CustomShardItem ItemScaled;
        internal static CustomShardItem ItemGreatShard;
        /// <summary>
        /// Indexed by act, 0 to 2, in PickRosaryByAct; null until Awake has run.
        /// </summary>
        private static CustomShardItem[] _rosaries;
        // 碎片变体名 → 同款兼容物品
        private static readonly Dictionary<string, CollectableItem> CompatibilityDrops = new Dictionary<string, CollectableItem>();

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            GateWaitSeconds = Config.Bind("Arena", "GateWaitSeconds", 3f, "战斗结束后等待开门事件的秒数").Value;
            ArenaDelaySeconds = Config.Bind("Arena", "ArenaDelaySeconds", 1f, "无开门事件时，战斗结束到发奖的秒数").Value;
            BossMinHp = Config.Bind("Boss", "BossMinHp", 400, "按血量判定为 boss 的最低初始血量").Value;
            BossRelative = Config.Bind("Boss", "BossRelative", 3f, "初始血量至少为场景中位数的多少倍").Value;
            BossDebug = Config.Bind("Boss", "BossDebug", false, "输出 boss 判定的调试日志").Value;
            ForceBosses = Config.Bind("Boss", "ForceBosses", "", "按名字强制视为 boss（分号分隔）").Value;
            SkipBosses = Config.Bind("Boss", "SkipBosses", "Black_Thread_Core", "按名字跳过（分号分隔；原版已有脚本奖励）").Value;
            BounceDebug = Config.Bind("Bounce", "BounceDebug", false, "输出弹跳物命中的调试日志").Value;
            ForcedNailDamage = Config.Bind("Combat", "ForcedNailDamage", 0, "骨钉伤害强制值（0 = 不改）").Value;
            BindBaseSeconds = Config.Bind("Bind", "BaseSeconds", BindSpeedTweaker.OriginalDelay, "缚丝充能秒数（原版 1.2）");
            BindQuickSeconds = Config.Bind("Bind", "QuickSeconds", 0.6f, "装备注丝套针时的缚丝充能秒数");
            BindQuickCompensation = Config.Bind("Bind", "QuickCompensation", 0f, "注丝套针前摇补偿秒数");
            bool bossSelfTest = Config.Bind("SelfTest", "RunBossTest", false, "启动后运行 Boss 与斗兽场掉落自检").Value;
            bool arenaHookSelfTest = Config.Bind("SelfTest", "RunArenaHookTest", false, "启动后运行斗兽场真实入口自检").Value;

            ItemResidual = MakeItem("ShardVariant_Residual", "残余碎片", "第一幕 boss 与斗兽场补发的碎片。");
            ItemScaled = MakeItem("ShardVariant_Scaled", "鳞化碎片", "第二幕 boss 与斗兽场补发的碎片。");
            ItemGreatShard = MakeItem("ShardVariant_GreatShard", "巨型碎片", "第三幕 boss 与斗兽场补发的碎片。");
            // Each shard gets a partner keyed by the shard's name, so "ShardVariant_Residual" maps
            // to an item named "ShardVariant_Residual_Compat" that has the shard's display name
            // with a suffix and the same description; the indexer overwrites, so a second Awake
            // replaces entries instead of throwing.
            foreach (var shard in new[] { ItemResidual, ItemScaled, ItemGreatShard })
                CompatibilityDrops[shard.name] = MakeItem(shard.name + "_Compat", shard.DisplayNameText + "（兼容）", shard.DescriptionText);
            _rosaries = new[]
            {
                MakeItem("ShardVariant_Rosary1", "念珠串", "第一幕斗兽场奖励。"),
                MakeItem("ShardVariant_Rosary2", "念珠链", "第二幕斗兽场奖励。"),
                MakeItem("ShardVariant_Rosary3", "念珠环", "第三幕斗兽场奖励。"),
            };

            // Patches are applied only after every item above exists, so patched methods that run
            // from here on find the item fields filled.
            new Harmony(GUID).PatchAll();
            // Each scene load resets bounce silk; the handler is added per Awake and never
            // removed, so a second Awake would reset twice per load.
            SceneManager.sceneLoaded += (scene, mode) => BounceSilkPatch.ResetAll("场景加载 " + scene.name);
            Log.LogInfo("ShardVariants 已加载");

            // The tests run as coroutines on this behaviour, so they stop if its GameObject is
            // destroyed.
            if (bossSelfTest) StartCoroutine(SelfTest.RunBossTest());
            if (arenaHookSelfTest) StartCoroutine(SelfTest.RunArenaHookTest());
        }

        private void Update()
        {
            BindSpeedTweaker.Tick(BindBaseSeconds, BindQuickSeconds, BindQuickCompensation);
        }

        /// <summary>
        /// The name set here is the key that GetCompatibilityDropFor and CompatibilityDrops match
        /// on, so item names must stay distinct.
        /// </summary>
        private static CustomShardItem MakeItem(string name, string displayName, string description)
        {
            var item = ScriptableObject.CreateInstance<CustomShardItem>();
            item.name = name;
            item.DisplayNameText = displayName;
            item.DescriptionText = description;
            return item;
        }

        // 与 BossDropPatch.PickByAct 同序：第三幕标记优先
        internal static CollectableItem PickRosaryByAct()
        {
            PlayerData pd = PlayerData.instance;
            if (pd == null) return null;
            // The act-3 flag is tested first because a later save can have both flags set: a save
            // with act2Started and blackThreadWorld both true, as Host sets for act 3, gets
            // _rosaries[2].
            if (pd.blackThreadWorld) return _rosaries[2];
            if (pd.act2Started) return _rosaries[1];
            return _rosaries[0];
        }

        internal static CollectableItem GetCompatibilityDropFor(string name)
        {
            // A null name or any name other than the three shard names gives null.
            return name != null && CompatibilityDrops.TryGetValue(name, out var item) ? item : null;
        }
    }
}
