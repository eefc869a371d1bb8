/*
 * Plays one short session through the stand-in game's own methods, with the plug-in loaded:
 * a boss dies, two arenas end, the hero down-strikes a bounce mushroom, a shard variant is added
 * and the bind state is entered. The first argument picks the act (1, 2 or 3).
 */
using System;
using ShardVariants;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class Program
{
    private static void Main(string[] args)
    {
        int act = args.Length > 0 ? int.Parse(args[0]) : 1;
        Host.Start(act);

        // A boss reported to the scene's BossSceneController dies.
        var boss = new GameObject("Example_Boss").AddComponent<HealthManager>();
        boss.initHp = boss.hp = 900;
        new GameObject("BossSceneController").AddComponent<BossSceneController>().ReportHealth(boss);
        boss.Die(null, AttackTypes.Nail, NailElements.None, Host.Hero.gameObject, false, 1f, false, false);

        // Two arenas in the next scene: one whose gate opens, one left by breaking out.
        SceneManager.LoadScene("Arena");
        var gated = new GameObject("Arena_Gated").AddComponent<BattleScene>();
        gated.SendEventToChildren("BG OPEN");
        gated.DoEndBattle();
        new GameObject("Arena_Open").AddComponent<BattleScene>().DoEndBattle();
        EngineLoop.Run(ShardVariantsPlugin.GateWaitSeconds + ShardVariantsPlugin.ArenaDelaySeconds + 1f, Host.Frame);

        // The hero down-strikes a bounce mushroom twice, then again after the scene is reloaded.
        var shroom = new GameObject("Bounce Shroom").AddComponent<BounceShroom>();
        var strike = new DamageEnemies.HitResponse
        {
            Hit = new HitInstance { AttackType = AttackTypes.Nail, IsNailDamage = true, DamageDealt = 5, Direction = 270f },
            Responder = shroom,
            Target = shroom.gameObject
        };
        var slash = Host.Hero.gameObject.AddComponent<DamageEnemies>();
        var recoil = Host.Hero.gameObject.AddComponent<NailSlashRecoil>();
        Host.Hero.cState.downAttacking = true;
        slash.currentDamageBuffer.Add(strike);
        slash.ProcessDamageBuffer();
        recoil.HitResponse(strike);
        SceneManager.LoadScene("Arena");
        recoil.HitResponse(strike);

        // A shard variant is added the game's way; the bind charge state is entered.
        PlayerData.instance.AddCollectableItem(ShardVariantsPlugin.ItemScaled.name, 1);
        EngineLoop.Step(Host.Frame);
        Host.BindFsm.Fsm.SetState("Bind Ground");

        Console.WriteLine();
        Console.WriteLine("== act " + act + " ==");
        foreach (var p in Host.Pickups())
            Console.WriteLine("pickup " + p.name + " at " + p.transform.position + ": " + p.Item.GetDisplayName(CollectableItem.ReadSource.Inventory));
        Console.WriteLine("silk " + PlayerData.instance.silk);
        foreach (var kv in PlayerData.instance.Collectables) Console.WriteLine("item " + kv.Key + " x" + kv.Value);
        foreach (string s in Host.BindStates) Console.WriteLine("TimeDelay [" + s + "] " + Host.TimeDelay(s).ToString("F2"));
    }
}
