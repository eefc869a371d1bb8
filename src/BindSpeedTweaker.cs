/*
 * Adjusts how long the hero's bind charge takes. Each Tick finds the hero's "Bind" PlayMaker FSM
 * and picks the quick or base duration, depending on whether a tool named "Quickbind" is equipped
 * for the current crest. It clamps that value to 0.2–5 s and writes it into every
 * TimeLimitSetV2.TimeDelay found in the three charge states. The first Tick that sees a hero also
 * rescales three bind animation clips to the configured seconds, clamped the same way; once the
 * FSM is found, it logs every TimeDelay in it one time. The target Tick caches is read through
 * CurrentTarget by a Harmony prefix on TimeLimitSetV2.OnEnter, which rewrites the delay on state
 * entry, so the prefix does nothing until Tick has stored a target.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;

namespace ShardVariants
{
    // ================================================================
    // 缚丝充能时长调节：改 Bind FSM 充能状态里的 TimeLimitSetV2.TimeDelay，
    // 并把缚丝充能动画片段重定时到同样的秒数。
    // ================================================================
    internal static class BindSpeedTweaker
    {
        /// <summary>
        /// Stays -1 until Tick stores a clamped target; the prefix reads any value at or below zero
        /// as "not ready yet" and leaves the delay alone.
        /// </summary>
        private static float _currentTarget = -1f;
        internal static float CurrentTarget { get { return _currentTarget; } }

        /// <summary>
        /// Found once and reused; Unity's overloaded null check makes it test null again after the
        /// hero object is destroyed, which triggers a fresh search.
        /// </summary>
        private static PlayMakerFSM _bindFsm;

        // 原版缚丝充能状态里的 TimeLimitSetV2.TimeDelay 值
        internal const float OriginalDelay = 1.2f;

        // 缚丝相关状态 —— 原版充能只在这三个分支发生，其他状态（如 loop, Cast Chain 等）绝不能降速
        // Tick and the prefix both filter on this list of exact, case-sensitive state names.
        internal static readonly string[] ChargeStates = new[] { "Bind Ground", "Bind Air", "Witch Tentacles?" };

        /// <summary>
        /// One-shot flags: clips are retimed with the config values of the first Tick that finds a
        /// hero, so later config changes do not rescale clips again.
        /// </summary>
        private static bool _clipsDone = false;
        private static bool _tableDumped = false;

        /// <summary>
        /// 只改 Bind FSM 里充能状态的 TimeLimitSetV2.TimeDelay，不动别的任何 FSM/动画。
        /// 主菜单态（HeroController.instance 为空）直接跳过。</summary>
        public static void Tick(ConfigEntry<float> baseSec, ConfigEntry<float> quickSec, ConfigEntry<float> quickComp)
        {
            HeroController hero = HeroController.instance;
            if (hero == null) return;                       // 主菜单态没有英雄 → 完全跳过访问

            if (!_clipsDone)
            {
                // The flag is set before the work, so an exception inside RetimeClips does not
                // cause a retry on every Tick.
                _clipsDone = true;
                RetimeClips(hero, Mathf.Clamp(baseSec.Value, 0.2f, 5.0f), Mathf.Clamp(quickSec.Value, 0.2f, 5.0f));
            }

            if (_bindFsm == null)
            {
                // Passing true includes inactive child objects in the search, so the FSM is found
                // even while its object is disabled.
                _bindFsm = hero.GetComponentsInChildren<PlayMakerFSM>(true)
                    .FirstOrDefault(f => f.FsmName == "Bind");
            }
            if (_bindFsm == null) return;

            if (!_tableDumped)
            {
                _tableDumped = true;
                DumpTable(_bindFsm);
            }

            bool equippedQuickbind = IsQuickBindEquipped();
            // Example: quick 0.1 is clamped up to 0.2, and base 6 is clamped down to 5.
            float desired = equippedQuickbind ? quickSec.Value : baseSec.Value;
            desired = Mathf.Clamp(desired, 0.2f, 5.0f);
            _currentTarget = desired;               // 无条件缓存，供 BindTimeLimitPatch 门控 prefix 使用

            // Skips the FSM scan while the target matches the last value actually written; because
            // _appliedDelay only changes when hits > 0, an FSM that already holds the target is
            // rescanned on each Tick.
            if (Mathf.Abs(desired - _appliedDelay) < 0.001f) return;

            int hits = SetBindDelay(_bindFsm, desired);
            if (hits > 0)
            {
                _appliedDelay = desired;
                ShardVariantsPlugin.Log?.LogInfo(string.Format(
                    "[BIND] 目标 {0:F2}s（注丝套针={1}，改了 {2} 处）",
                    desired, equippedQuickbind ? "已装备" : "未装备", hits));
            }
        }

        /// <summary>
        /// Starts at -1 so the first real target always differs by more than the 0.001 tolerance
        /// and gets written.
        /// </summary>
        private static float _appliedDelay = -1f;

        /// <summary>一次性转储整张缚丝 FSM TimeLimitSetV2.TimeDelay 表，供反编译对账用。</summary>
        private static void DumpTable(PlayMakerFSM fsm)
        {
            var log = ShardVariantsPlugin.Log;
            var states = fsm.FsmStates;
            if (states == null) return;
            foreach (var st in states)
            {
                var acts = st.Actions;
                if (acts == null) continue;
                foreach (var a in acts)
                {
                    if (a == null) continue;
                    string typeName = a.GetType().Name;
                    // Matches on the simple type name string, so any action class with this name
                    // qualifies, regardless of namespace.
                    if (typeName != "TimeLimitSetV2") continue;
                    // Looks the field up by reflection as either public or non-public; a missing
                    // field or a non-FsmFloat value is skipped silently.
                    var fld = a.GetType().GetField("TimeDelay", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    var td = fld?.GetValue(a) as HutongGames.PlayMaker.FsmFloat;
                    if (td != null) log?.LogInfo("[BIND-TABLE] 状态[" + st.Name + "] TimeDelay=" + td.Value.ToString("F2"));
                }
            }
        }

        /// <summary>检查当前是否装备了注丝套针 Quickbind。</summary>
        private static bool IsQuickBindEquipped()
        {
            try
            {
                PlayerData pd = PlayerData.instance;
                if (pd == null) return false;
                string crestId = pd.CurrentCrestID;
                var equipped = ToolItemManager.GetEquippedToolsForCrest(crestId);
                // Compares the tool's object name exactly; any exception while reading player data
                // counts as not equipped, so the base duration is used.
                return equipped != null && equipped.Any(t => t != null && t.name == "Quickbind");
            }
            catch { return false; }
        }

        private static int SetBindDelay(PlayMakerFSM fsm, float target)
        {
            int hits = 0;
            var states = fsm.FsmStates;
            if (states == null) return 0;
            foreach (var st in states)
            {
                if (st == null) continue;
                // Only actions inside the three charge states are touched; all other states keep
                // their own delays.
                if (Array.IndexOf(ChargeStates, st.Name) < 0) continue;
                var acts = st.Actions;
                if (acts == null) continue;
                foreach (var a in acts)
                {
                    if (a == null) continue;
                    string typeName = a.GetType().Name;
                    if (typeName != "TimeLimitSetV2") continue;
                    var fld = a.GetType().GetField("TimeDelay", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    var td = fld?.GetValue(a) as HutongGames.PlayMaker.FsmFloat;
                    if (td == null) continue;
                    // Values already within 0.001 of the target are neither rewritten nor counted,
                    // so a hit count of 0 can mean "already correct".
                    if (Mathf.Abs(td.Value - target) < 0.001f) continue;
                    ShardVariantsPlugin.Log?.LogInfo(string.Format(
                        "[BIND] 状态[{0}] {1:F2}s -> {2:F2}s", st.Name, td.Value, target));
                    td.Value = target;
                    hits++;
                }
            }
            return hits;
        }

        /// <summary>
        /// 把"缚丝充能"动画片段（Bind Silk / Bind Silk FirstWeaver / Bind Silk Quick）整体重定时到
        /// 指定秒数。tk2dSpriteAnimationClip.fps = frames.Length / targetSec（SpriteAnimator.Play 要求 >0）。
        /// 只动这 3 个特定片段，不碰任何其他动画片段。
        /// </summary>
        private static void RetimeClips(HeroController hero, float baseSec, float quickSec)
        {
            int retimed = 0;
            foreach (var anim in hero.GetComponentsInChildren<tk2dSpriteAnimator>(true))
            {
                var lib = anim.Library;
                if (lib == null || lib.clips == null) continue;
                foreach (var c in lib.clips)
                {
                    if (c == null || c.frames == null || c.frames.Length == 0) continue;
                    float sec;
                    switch (c.name)
                    {
                        case "Bind Silk":
                        case "Bind Silk FirstWeaver": sec = baseSec; break;
                        case "Bind Silk Quick":       sec = quickSec; break;
                        default: continue;
                    }
                    // Example: a 12-frame clip with sec 0.6 gets fps 20; the 0.05 floor keeps the
                    // divisor positive, so fps is at most frames × 20.
                    c.fps = c.frames.Length / Mathf.Max(0.05f, sec);
                    retimed++;
                }
            }
            if (retimed > 0)
                ShardVariantsPlugin.Log?.LogInfo(string.Format(
                    "[BIND] 同步 {0} 个缚丝动画片段到 {1:F2}s / {2:F2}s（含前摇补偿）", retimed, baseSec, quickSec));
        }
    }

    // ================================================================
    // 拦截 Bind FSM 的 TimeLimitSetV2.OnEnter，作为 Prefix 门控：
    // 只有缚丝充能状态的 TimeDelay 才被改写；
    // 其他状态实例（如 loop、Cast Chain 等）直接放行不改。
    // ================================================================
    [HarmonyPatch(typeof(TimeLimitSetV2), "OnEnter")]
    internal static class BindTimeLimitPatch
    {
        private static void Prefix(TimeLimitSetV2 __instance)
        {
            try
            {
                // The prefix runs for every TimeLimitSetV2 in every FSM, so it first limits itself
                // to the FSM named "Bind".
                if (__instance.Fsm == null || __instance.Fsm.Name != "Bind") return;

                var tdField = __instance.TimeDelay;
                if (tdField == null) return;

                // 核心门控：只有原版"缚丝充能"分支对应的状态才需要改值
                // 其他状态（Cast Chain/loop 等）一律不碰，防止被降速后遗症冲击其他能力
                string activeState = __instance.Fsm.ActiveStateName ?? "";
                // Uses the FSM's currently active state name; entering any other state of the Bind
                // FSM leaves its delay untouched.
                if (System.Array.IndexOf(BindSpeedTweaker.ChargeStates, activeState) < 0) return;

                float current = tdField.Value;
                if (current < 0.2f) return;                    // 已极短则放行

                float target = BindSpeedTweaker.CurrentTarget;
                if (target <= 0f) return;                      // Tick 还没跑到过，等下一轮
                // Equal values are left as they are, which also keeps the log quiet on repeated
                // entries.
                if (Mathf.Abs(current - target) < 0.001f) return;

                ShardVariantsPlugin.Log?.LogInfo(string.Format(
                    "[BIND] 状态[{0}] TimeDelay {1:F2}s -> {2:F2}s",
                    __instance.Fsm.ActiveStateName, current, target));

                // Writes into the action's FsmFloat, so the new delay persists for later entries
                // and agrees with what Tick writes.
                tdField.Value = target;
            }
            catch (Exception e)
            {
                // The exception is caught and logged, so the original OnEnter still runs after a
                // failure here.
                ShardVariantsPlugin.Log?.LogError("[BIND] prefix 异常: " + e.Message);
            }
        }
    }
}
