/*
 * Coroutines that test the boss and arena reward code in the running game, using synthetic objects
 * that carry no drops of their own. Each test waits up to 120 real seconds for the hero, then
 * forces the PlayerData act flags through acts 1 to 3. On each act it calls private methods of
 * BossDropPatch or ArenaDropPatch by reflection and logs the outcome. Saved act flags and the
 * BossSceneController instance are restored afterwards, and RunBossTest ends by starting
 * RunArenaTest. RunArenaHookTest instead drives DoEndBattle twice, once with clearDeathDrops set
 * and once without.
 */
using System.Collections;
using UnityEngine;
using System.Reflection;


namespace ShardVariants;

// 游戏内自检（看 BepInEx 日志）：
//   造一个没有任何掉落脚本的假 HealthManager / 假斗兽场，
//   分别把 PlayerData 设成第 1/2/3 幕，逐幕调用掉落补发逻辑。
internal static class SelfTest
{
    // 反射读写实例字段（clearDeathDrops）用
    private const BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Yields each act's GrantAfterGates enumerator, so that act's grant finishes before the next
    /// act's flags are set.
    /// </summary>
    public static IEnumerator RunArenaTest()
    {
        var log = ShardVariantsPlugin.Log;
        // Adds each frame's unscaled delta, so the wait ends after 120 real seconds even when the
        // time scale is zero.
        for (float t = 0; HeroController.instance == null && t < 120f; t += Time.unscaledDeltaTime)
            yield return null;
        var hero = HeroController.instance;
        if (hero == null) { log?.LogWarning("[SELFTEST] 英雄不存在"); yield break; }
        yield return new WaitForSeconds(4f);

        log?.LogInfo("[SELFTEST] === 假斗兽场结算测试 ===");
        log?.LogInfo("[SELFTEST] 当前幕: " + BossDropPatch.ActLabel());

        // 假斗兽场：一个 wave + arena
        var arenaGo = new GameObject("SyntheticArena");
        // Places the arena on the hero so any granted reward appears near them.
        arenaGo.transform.position = hero.transform.position;
        var arena = arenaGo.AddComponent<BattleScene>();
        var waveGo = new GameObject("SyntheticWave");
        waveGo.transform.SetParent(arenaGo.transform);
        var wave = waveGo.AddComponent<BattleWave>();
        // clearDeathDrops is set through reflection with flags covering public and non-public
        // fields; the null-conditional call silently does nothing if the field is not found.
        typeof(BattleWave).GetField("clearDeathDrops", BF)?.SetValue(wave, true);
        arena.waves = new System.Collections.Generic.List<BattleWave> { wave };

        log?.LogInfo($"[SELFTEST] 假斗兽场自带掉落: {InvokeArenaHasDrops(arena)}（期望 False）");

        var pd = PlayerData.instance;
        // Keeps the real act flags so they can be put back after the loop.
        var oldAct2Started = pd.act2Started; var oldBlackThreadWorld = pd.blackThreadWorld;
        var run = typeof(ArenaDropPatch).GetMethod("GrantAfterGates",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        for (int act = 1; act <= 3; act++)
        {
            // Act 1 leaves both flags false, act 2 sets only act2Started, and act 3 sets both.
            pd.act2Started = act >= 2;
            pd.blackThreadWorld = act >= 3;
            log?.LogInfo($"[SELFTEST] --- 斗兽场强制第{act}幕 ---");
            // If GrantAfterGates is not found, one frame is yielded instead, so the loop still
            // runs all three acts.
            if (run != null)
            {
                // Invoke returns object; only an IEnumerator result is yielded, and Unity runs it
                // as a nested coroutine to completion.
                if (run.Invoke(null, new object[] { arena }) is IEnumerator e)
                    yield return e;
            }
            else yield return null;
        }
        pd.act2Started = oldAct2Started; pd.blackThreadWorld = oldBlackThreadWorld;
        UnityEngine.Object.Destroy(arenaGo);
        log?.LogInfo("[SELFTEST] 假斗兽场测试结束（念珠应出现在英雄身上方）");
    }

    private static bool InvokeHasOwnDrops(HealthManager hm)
    {
        var mi = typeof(BossDropPatch).GetMethod("HasOwnDrops",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // Reports false when HasOwnDrops cannot be found by name.
        return mi != null && (bool)mi.Invoke(null, new object[] { hm });
    }
    private static void InvokeTryAddDrop(HealthManager hm)
    {
        var mi = typeof(BossDropPatch).GetMethod("TryAddDrop",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        mi?.Invoke(null, new object[] { hm });
    }
    private static bool InvokeArenaHasDrops(BattleScene arena)
    {
        var mi = typeof(ArenaDropPatch).GetMethod("HasOwnDrops",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        return mi != null && (bool)mi.Invoke(null, new object[] { arena });
    }

    // 真实入口自检：分别以 clearDeathDrops=true/false 建假斗兽场并调用 DoEndBattle
    public static IEnumerator RunArenaHookTest()
    {
        var log = ShardVariantsPlugin.Log;
        for (float t = 0; HeroController.instance == null && t < 120f; t += Time.unscaledDeltaTime)
            yield return null;
        if (HeroController.instance == null) { log?.LogWarning("[SELFTEST] 英雄不存在"); yield break; }
        yield return new WaitForSeconds(2f);

        // Pass 0 sets clearDeathDrops true and expects a reward; pass 1 sets it false and expects
        // a skip.
        for (int pass = 0; pass < 2; pass++)
        {
            bool clearDeathDrops = pass == 0;
            var go = new GameObject("SyntheticArenaHook_" + (clearDeathDrops ? "Clear" : "Keep"));
            go.transform.position = HeroController.instance.transform.position;
            var arena = go.AddComponent<BattleScene>();
            var waveGo = new GameObject("Wave");
            waveGo.transform.SetParent(go.transform);
            var wave = waveGo.AddComponent<BattleWave>();
            typeof(BattleWave).GetField("clearDeathDrops", BF)?.SetValue(wave, clearDeathDrops);
            arena.waves = new System.Collections.Generic.List<BattleWave> { wave };

            log?.LogInfo($"[SELFTEST] === 真实入口测试：clearDeathDrops={clearDeathDrops}（期望{(clearDeathDrops ? "补发念珠" : "跳过")}）===");
            // A failing DoEndBattle is only logged, so the wait, the cleanup and the second pass
            // still run; the yields stay outside the try because C# forbids yield return inside a
            // try that has a catch.
            try { arena.DoEndBattle(); }
            catch (System.Exception ex) { log?.LogWarning("[SELFTEST] DoEndBattle 抛异常（不影响钩子）：" + ex.Message); }
            // Gives the hook six seconds to act and log before the arena is destroyed.
            yield return new WaitForSeconds(6f);
            UnityEngine.Object.Destroy(go);
            yield return new WaitForSeconds(1f);
        }
        log?.LogInfo("[SELFTEST] 斗兽场真实入口测试结束");
    }

    public static IEnumerator RunBossTest()
    {
        var log = ShardVariantsPlugin.Log;
        for (float t = 0; HeroController.instance == null && t < 120f; t += Time.unscaledDeltaTime)
            yield return null;
        var hero = HeroController.instance;
        if (hero == null) { log?.LogWarning("[SELFTEST] 英雄不存在"); yield break; }
        yield return new WaitForSeconds(2f);

        log?.LogInfo("[SELFTEST] === 假 Boss 掉落测试 ===");
        log?.LogInfo("[SELFTEST] 当前幕: " + BossDropPatch.ActLabel());

        var host = new GameObject("SyntheticBoss_NoDrops");
        // Two units to the right of the hero, which is where the final log tells the tester to
        // look.
        host.transform.position = hero.transform.position + new Vector3(2f, 0f, 0f);
        var hm = host.AddComponent<HealthManager>();

        // 把假 HealthManager 当作 boss 登记进场景 boss 表，结束后还原 Instance
        var scGo = new GameObject("SyntheticBossSceneController");
        var sc = scGo.AddComponent<BossSceneController>();
        sc.bosses = new HealthManager[] { hm };
        // Instance is a public static field; swapping it makes code that reads
        // BossSceneController.Instance see the synthetic controller whose boss list holds hm.
        var scInstField = typeof(BossSceneController).GetField("Instance",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        var oldSc = scInstField?.GetValue(null);
        scInstField?.SetValue(null, sc);

        // Waits one frame so Unity can run Start on the new components before the checks.
        yield return null;
        bool has = InvokeHasOwnDrops(hm);
        log?.LogInfo($"[SELFTEST] 假 boss 是否自带掉落: {has}（期望 False）");

        var pd = PlayerData.instance;
        var oldAct2Started = pd.act2Started; var oldBlackThreadWorld = pd.blackThreadWorld;
        for (int act = 1; act <= 3; act++)
        {
            pd.act2Started = act >= 2; pd.blackThreadWorld = act >= 3;
            log?.LogInfo($"[SELFTEST] --- 强制第{act}幕 ---");
            // Resets BossDropPatch's state before every act, so each act's TryAddDrop call starts
            // fresh.
            BossDropPatch.ResetHandled();
            InvokeTryAddDrop(hm);
            yield return new WaitForSeconds(1f);
        }
        pd.act2Started = oldAct2Started; pd.blackThreadWorld = oldBlackThreadWorld;
        // Restores the previous controller before the synthetic objects are destroyed.
        scInstField?.SetValue(null, oldSc);
        UnityEngine.Object.Destroy(host);
        UnityEngine.Object.Destroy(scGo);
        log?.LogInfo("[SELFTEST] 假 Boss 测试结束（掉落物应出现在英雄右侧）");

        // 追加：假斗兽场自检
        var plugin = ShardVariantsPlugin.Instance;
        // Chains the arena test, but only when a plugin instance exists to host the coroutine.
        if (plugin != null) plugin.StartCoroutine(RunArenaTest());
    }
}
