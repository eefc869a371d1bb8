// One test a job, through the plug-in as the example host loads it and the stand-in game's own
// methods, so every reward, silk and bind change comes through the plug-in's Harmony patches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ShardVariants;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test shares the one started host and the plugin's static settings, so the assembly turns
/// off parallel runs. Each test that changes a static setting puts it back in a finally block, so
/// later tests start from the defaults.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Counts the scenes loaded so far. Spawned only counts pickups in the active scene, so pickups
    /// from earlier tests never show up in a later test's asserts.
    /// </summary>
    private static int _scenes;

    /// <summary>
    /// A static constructor runs once for the type, so the host starts a single time even though
    /// xUnit builds a new instance for each test.
    /// </summary>
    static JobTests() { Host.Start(1); }

    // 每个测试在自己的场景里，互不影响
    public JobTests()
    {
        // The counter is incremented before use, so the first test runs in "Test1", the next in
        // "Test2", and so on.
        SceneManager.LoadScene("Test" + ++_scenes);
        // Every test starts in act 1. Tests that need a later act call SetAct after this.
        SetAct(1);
    }

    /// <summary>
    /// Act 1 clears both flags, act 2 sets only act2Started, and act 3 sets both, for example
    /// SetAct(3) gives act2Started = true and blackThreadWorld = true.
    /// </summary>
    private static void SetAct(int act)
    {
        PlayerData.instance.act2Started = act >= 2;
        PlayerData.instance.blackThreadWorld = act >= 3;
    }

    private static HealthManager Enemy(string name, int hp)
    {
        var hm = new GameObject(name).AddComponent<HealthManager>();
        // The enemy starts at full health. The median test relies on these hp values.
        hm.initHp = hm.hp = hp;
        return hm;
    }

    /// <summary>
    /// Reporting the enemy to BossSceneController is what makes it a reported boss. A controller
    /// named "BSC" is created if none exists yet. The default hp is 900.
    /// </summary>
    private static HealthManager Boss(string name, int hp = 900)
    {
        var hm = Enemy(name, hp);
        (BossSceneController.Instance ?? new GameObject("BSC").AddComponent<BossSceneController>()).ReportHealth(hm);
        return hm;
    }

    private static void Kill(HealthManager hm)
        => hm.Die(null, AttackTypes.Nail, NailElements.None, null, false, 1f, false, false);

    // Items of the pickups spawned in this test's scene whose name starts with the prefix.
    private static string[] Spawned(string prefix)
        => Host.Pickups().Where(p => p.name.StartsWith(prefix) && p.gameObject.scene == SceneManager.GetActiveScene())
            .Select(p => p.Item.name).ToArray();

    /// <summary>
    /// Builds an arena with a single wave. Pass clearDeathDrops false for an arena whose enemies
    /// keep their own drops.
    /// </summary>
    private static BattleScene Arena(string name, bool clearDeathDrops = true)
    {
        var arena = new GameObject(name).AddComponent<BattleScene>();
        var wave = new GameObject(name + "_Wave").AddComponent<BattleWave>();
        wave.clearDeathDrops = clearDeathDrops;
        arena.waves.Add(wave);
        return arena;
    }

    /// <summary>
    /// Builds a 5-damage hit. IsNailDamage is true only for Nail attacks. The bounce test counts
    /// 260, 270 and 300 as downward hits and 0 and 90 as not.
    /// </summary>
    private static DamageEnemies.HitResponse Strike(Component target, float direction, AttackTypes type = AttackTypes.Nail)
        => new DamageEnemies.HitResponse
        {
            Hit = new HitInstance { AttackType = type, IsNailDamage = type == AttackTypes.Nail, DamageDealt = 5, Direction = direction },
            Responder = target,
            Target = target.gameObject
        };

    /// <summary>
    /// Reuses the hero's first DamageEnemies, inactive children included, or adds one. The hits
    /// then run through ProcessDamageBuffer and any patches on it.
    /// </summary>
    private static void ThroughBuffer(params DamageEnemies.HitResponse[] hits)
    {
        var slash = Host.Hero.GetComponentsInChildren<DamageEnemies>(true).FirstOrDefault()
            ?? Host.Hero.gameObject.AddComponent<DamageEnemies>();
        slash.currentDamageBuffer.AddRange(hits);
        slash.ProcessDamageBuffer();
    }

    [Theory]
    [InlineData(1, "ShardVariant_Residual")]
    [InlineData(2, "ShardVariant_Scaled")]
    [InlineData(3, "ShardVariant_GreatShard")]
    public void Boss_without_drops_gets_the_shard_of_its_act_once(int act, string shard)
    {
        // The expected shard name depends only on the act set here.
        SetAct(act);
        var boss = Boss("Test_Boss");
        boss.EffectOrigin = new Vector3(0f, 2f, 0f);
        Kill(boss);
        // The second Kill of the same boss must not spawn a second shard.
        Kill(boss);

        Assert.Equal(new[] { shard }, Spawned("ShardVariantDrop_"));
        // The pickup's height must match the y of 2 set on EffectOrigin.
        Assert.Equal(2f, Host.Pickups().Last().transform.position.y);
    }

    [Fact]
    public void Unreported_enemies_count_as_bosses_by_hp_against_the_scene_median_or_by_name()
    {
        Enemy("Minion_A", 100);
        Enemy("Minion_B", 200);
        // 中位数 200 × 3 = 600 > BossMinHp 400
        Kill(Enemy("Big", 650));
        Assert.Single(Spawned("ShardVariantDrop_"));
        // Middling, at 500 hp, must not add a second drop.
        Kill(Enemy("Middling", 500));
        Assert.Single(Spawned("ShardVariantDrop_"));

        // Entries are separated by semicolons. Forced_Small starts with the listed "Forced_", so
        // it gets a drop despite having only 100 hp.
        ShardVariantsPlugin.ForceBosses = "Nothing; Forced_";
        try { Kill(Enemy("Forced_Small", 100)); }
        finally { ShardVariantsPlugin.ForceBosses = ""; }
        Assert.Equal(2, Spawned("ShardVariantDrop_").Length);
    }

    [Fact]
    public void Boss_is_skipped_with_own_drops_on_the_skip_list_when_not_a_real_enemy_or_at_cap()
    {
        // The five kills below cover own geo drops, own item drops, and the name-based and 5000-hp
        // cases. None of them may spawn a shard.
        var geo = Boss("Geo_Boss");
        geo.smallGeoDrops = 3;
        var itemDrop = Boss("Item_Boss");
        itemDrop.itemDropGroups.Add(new HealthManager.ItemDropGroup
        {
            Drops = { new HealthManager.ItemDrop { item = ShardVariantsPlugin.ItemScaled } }
        });
        foreach (var hm in new[] { geo, itemDrop, Boss("Black_Thread_Core"), Boss("Training NPC"), Boss("Huge_Boss", 5000) })
            Kill(hm);
        Assert.Empty(Spawned("ShardVariantDrop_"));

        // Act 1 awards Residual, so a MaxAmount of 0 puts it at its cap and no drop may appear.
        ShardVariantsPlugin.ItemResidual.MaxAmount = 0;
        try { Kill(Boss("Capped_Boss")); }
        finally { ShardVariantsPlugin.ItemResidual.MaxAmount = int.MaxValue; }
        Assert.Empty(Spawned("ShardVariantDrop_"));
    }

    [Fact]
    public void Arena_reward_comes_soon_after_the_gate_opens_and_later_without_a_gate()
    {
        SetAct(2);
        var gated = Arena("Gated");
        // "bg open" marks the gate as opened before the battle ends. That lets the reward come
        // within the 0.5 s run below.
        gated.SendEventToChildren("bg open");
        gated.DoEndBattle();
        EngineLoop.Run(0.5f, Host.Frame);
        Assert.Equal(new[] { "ShardVariant_Rosary2" }, Spawned("ArenaReward_"));
        // Checks the height to 3 decimal places.
        Assert.Equal(1.2f, Host.Pickups().Last().transform.position.y, 3);

        SetAct(3);
        Arena("Open").DoEndBattle();
        // With no gate, waiting GateWaitSeconds alone must still leave only the Gated reward.
        EngineLoop.Run(ShardVariantsPlugin.GateWaitSeconds, Host.Frame);
        Assert.Single(Spawned("ArenaReward_"));
        // After a further ArenaDelaySeconds plus a 0.5 s margin, the act-3 reward appears.
        EngineLoop.Run(ShardVariantsPlugin.ArenaDelaySeconds + 0.5f, Host.Frame);
        Assert.Equal(new[] { "ShardVariant_Rosary2", "ShardVariant_Rosary3" }, Spawned("ArenaReward_"));
    }

    [Fact]
    public void Arena_reward_is_skipped_with_own_drops_or_after_a_boss_reward_in_the_scene()
    {
        Arena("Keeps_Drops", clearDeathDrops: false).DoEndBattle();
        Kill(Boss("Arena_Boss"));
        Arena("After_Boss").DoEndBattle();
        // Runs past both waits plus 1 s, so any pending arena reward would have spawned by now.
        EngineLoop.Run(ShardVariantsPlugin.GateWaitSeconds + ShardVariantsPlugin.ArenaDelaySeconds + 1f, Host.Frame);

        Assert.Empty(Spawned("ArenaReward_"));
        // The one ShardVariantDrop_ pickup is the boss's own reward, and it blocks the After_Boss
        // arena.
        Assert.Single(Spawned("ShardVariantDrop_"));
    }

    [Fact]
    public void Bounce_silk_comes_once_per_object_for_downward_hits_and_again_after_a_scene_load()
    {
        // Baseline silk. Each assert below is a delta from it.
        int silk = PlayerData.instance.silk;
        var shroom = new GameObject("Shroom").AddComponent<BounceShroom>();
        var podRoot = new GameObject("Pod").AddComponent<BouncePod>();
        var podPart = new GameObject("Pod_Part");
        podPart.transform.SetParent(podRoot.transform);
        var rock = new GameObject("Rock").AddComponent<HealthManager>();
        var recoil = Host.Hero.gameObject.GetComponent<NailSlashRecoil>() ?? Host.Hero.gameObject.AddComponent<NailSlashRecoil>();

        // Two downward hits in one buffer and a 260-degree recoil hit, all on the same shroom,
        // together add only one silk.
        ThroughBuffer(Strike(shroom, 270f), Strike(shroom, 270f));
        recoil.HitResponse(Strike(shroom, 260f));
        Assert.Equal(silk + 1, PlayerData.instance.silk);

        // Hits on a child of the pod count toward the pod root. At 90 and 0 degrees they add
        // nothing, and the rock has no bounce component.
        recoil.HitResponse(Strike(podPart.transform, 90f));
        recoil.HitResponse(Strike(podPart.transform, 0f));
        recoil.HitResponse(Strike(rock, 270f));
        Assert.Equal(silk + 1, PlayerData.instance.silk);
        recoil.HitResponse(Strike(podPart.transform, 300f));
        Assert.Equal(silk + 2, PlayerData.instance.silk);

        // Loading a scene resets the per-object record, so the same shroom gives silk again.
        SceneManager.LoadScene("Reloaded");
        recoil.HitResponse(Strike(shroom, 270f));
        Assert.Equal(silk + 3, PlayerData.instance.silk);
    }

    [Fact]
    public void Forced_nail_damage_replaces_nail_hits_only_while_set()
    {
        var enemy = Enemy("Dummy", 100);
        ShardVariantsPlugin.ForcedNailDamage = 40;
        try { ThroughBuffer(Strike(enemy, 0f), Strike(enemy, 0f, AttackTypes.Spell)); }
        finally { ShardVariantsPlugin.ForcedNailDamage = 0; }
        // 100 − 40 (forced nail) − 5 (the spell keeps its own damage) = 55.
        Assert.Equal(55, enemy.hp);

        ThroughBuffer(Strike(enemy, 0f));
        // With the setting cleared, the nail hit deals its own 5: 55 − 5 = 50.
        Assert.Equal(50, enemy.hp);
    }

    [Fact]
    public void Adding_a_shard_variant_adds_its_compatibility_item()
    {
        // Collects the great shard's compatibility item and records its count, so the assert works
        // as a delta.
        string name = ShardVariantsPlugin.ItemGreatShard.name;
        var compat = ShardVariantsPlugin.GetCompatibilityDropFor(name);
        int before = compat.CollectedAmount;

        PlayerData.instance.AddCollectableItem(name, 2);
        // Adding 0 must not change the compatibility count. Adding an unrelated item must not
        // touch it either.
        PlayerData.instance.AddCollectableItem(name, 0);
        PlayerData.instance.AddCollectableItem("Other_Item", 1);

        Assert.Equal(before + 2, compat.CollectedAmount);
        Assert.Equal(1, PlayerData.instance.Collectables["Other_Item"]);
    }

    [Fact]
    public void Bind_delay_follows_base_or_quickbind_clamped_in_the_charge_states_only()
    {
        var plugin = Host.Plugin;
        var clips = Host.Hero.GetComponentsInChildren<tk2dSpriteAnimator>(true)[0].Library.clips;
        // The clip rates at their defaults, before any tweak.
        Assert.Equal(new[] { 10f, 10f, 20f }, clips.Select(c => c.fps));
        try
        {
            plugin.BindBaseSeconds.Value = 6f;
            EngineLoop.Step(Host.Frame);
            // A 6 s base is clamped to 5 in the three charge states. The fourth state keeps 1.2.
            Assert.Equal(new[] { 5f, 5f, 5f, 1.2f }, Host.BindStates.Select(Host.TimeDelay));
            // 动画片段与充能时长用同样夹紧后的秒数
            typeof(BindSpeedTweaker).GetField("_clipsDone", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
            // The line above clears the private static _clipsDone, so this step rewrites the clips
            // again.
            EngineLoop.Step(Host.Frame);
            // 2.4 matches 10 fps × 1.2 / 5. The third clip stays at 20.
            Assert.Equal(new[] { 2.4f, 2.4f, 20f }, clips.Select(c => c.fps));

            var quickbind = ScriptableObject.CreateInstance<ToolItem>();
            quickbind.name = "Quickbind";
            ToolItemManager.EquippedTools[PlayerData.instance.CurrentCrestID] = new List<ToolItem> { quickbind };
            plugin.BindQuickSeconds.Value = 0.1f;
            EngineLoop.Step(Host.Frame);
            // With Quickbind equipped, 0.1 s is clamped up to 0.2 in the charge states only.
            Assert.Equal(new[] { 0.2f, 0.2f, 0.2f, 1.2f }, Host.BindStates.Select(Host.TimeDelay));

            // OnEnter 前缀：只改 Bind FSM 的充能状态
            var other = new GameObject("Other").AddComponent<PlayMakerFSM>();
            other.Fsm.Name = "Other";
            other.Fsm.States = new[] { new HutongGames.PlayMaker.FsmState { Name = "Bind Air", Actions = new HutongGames.PlayMaker.FsmStateAction[] { new TimeLimitSetV2 { TimeDelay = 1f } } } };
            // All Bind states are set back to 1, so only OnEnter can change them. Then every state
            // except the first is entered.
            foreach (var s in Host.BindFsm.FsmStates) ((TimeLimitSetV2)s.Actions[0]).TimeDelay.Value = 1f;
            foreach (var s in Host.BindStates.Skip(1)) Host.BindFsm.Fsm.SetState(s);
            other.Fsm.SetState("Bind Air");
            // The first state was not entered, so it stays at 1. The last is not a charge state
            // and also stays at 1. The other FSM's "Bind Air" is left alone because its FSM is not
            // Bind.
            Assert.Equal(new[] { 1f, 0.2f, 0.2f, 1f }, Host.BindStates.Select(Host.TimeDelay));
            Assert.Equal(1f, ((TimeLimitSetV2)other.FsmStates[0].Actions[0]).TimeDelay.Value);
        }
        finally
        {
            // Restores the defaults and steps once, so later tests see 1.2 and 0.6 s.
            ToolItemManager.EquippedTools.Clear();
            plugin.BindBaseSeconds.Value = 1.2f;
            plugin.BindQuickSeconds.Value = 0.6f;
            EngineLoop.Step(Host.Frame);
        }
    }

    [Fact]
    public void Self_tests_run_to_their_end_logs()
    {
        // Captures console output so the self-test logs can be searched. The finally block
        // restores the real console.
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            Host.Plugin.StartCoroutine(SelfTest.RunBossTest());
            // Runs 25 simulated seconds in 0.1 s frames so the coroutine reaches its end log.
            EngineLoop.Run(25f, 0.1f);
            // 入口测试换个场景，免得被上面的 Boss 补发去重
            SceneManager.LoadScene("HookTest");
            Host.Plugin.StartCoroutine(SelfTest.RunArenaHookTest());
            EngineLoop.Run(20f, 0.1f);
        }
        finally { Console.SetOut(console); }

        // The asserts check the boss test's per-act lines, the arena hook's lines, and each test's
        // end marker.
        string text = log.ToString();
        Assert.Contains("假 boss 是否自带掉落: False", text);
        Assert.Contains("SyntheticBoss_NoDrops 无掉落 → 补发 ShardVariant_Residual（第一幕）", text);
        Assert.Contains("SyntheticBoss_NoDrops 无掉落 → 补发 ShardVariant_Scaled（第二幕）", text);
        Assert.Contains("SyntheticBoss_NoDrops 无掉落 → 补发 ShardVariant_GreatShard（第三幕）", text);
        Assert.Contains("[SELFTEST] 假 Boss 测试结束", text);
        Assert.Contains("[SELFTEST] 假斗兽场测试结束", text);
        Assert.Contains("HookTest/SyntheticArenaHook_Clear 补发 ShardVariant_Rosary1", text);
        Assert.Contains("SyntheticArenaHook_Keep 自带掉落，跳过", text);
        Assert.Contains("[SELFTEST] 斗兽场真实入口测试结束", text);
    }
}
