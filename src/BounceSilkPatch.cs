/*
 * Hooks NailSlashRecoil.HitResponse with a Harmony postfix that forwards each hit to HandleHit.
 * HandleHit grants one silk when a downward strike lands on a bounce mushroom, pod or balloon. A
 * static set of instance IDs remembers which objects have already paid out, so each object grants
 * silk once until ResetAll empties the set. HandleHit is public so other hit sources can reuse it
 * with their own label, and exceptions on the postfix path are logged rather than passed on.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShardVariants;

// 下砸弹跳物表面 → 回 1 灵丝；同一物体只算 1 次，直到 ResetAll 清空。
//   判别：击中物体上有 BounceShroom，或其父物体上有 BouncePod / BounceBalloon。
[HarmonyPatch(typeof(NailSlashRecoil), nameof(NailSlashRecoil.HitResponse))]
internal static class BounceSilkPatch
{
    // 已计数过的物体实例（ResetAll 时全清）
    private static readonly HashSet<int> Handled = new();

    /// <summary>
    /// The postfix runs after the original HitResponse; the catch keeps a failure in the silk logic
    /// from escaping into the game's hit handling.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(DamageEnemies.HitResponse response)
    {
        // 兜住异常并写入日志
        try
        {
            HandleHit(response, "recoil");
        }
        catch (System.Exception ex)
        {
            ShardVariantsPlugin.Log?.LogError($"[BOUNCE] 异常: {ex}");
        }
    }

    // 可复用入口：from 标明调用来源，写进调试日志
    public static void HandleHit(DamageEnemies.HitResponse response, string from)
    {
        var hero = HeroController.instance;
        var responder = response.Responder as MonoBehaviour;
        // Uses the responding component's GameObject, falling back to response.Target when the
        // responder is null or is not a MonoBehaviour.
        var target = responder != null ? responder.gameObject : response.Target;

        // 调试输出：看日志里的 comps 就能知道目标实际挂了什么脚本
        if (ShardVariantsPlugin.BounceDebug && target != null)
        {
            // Lists at most eight component type names, skipping null entries.
            var compList = string.Join(",", target.GetComponents<MonoBehaviour>()
                .Where(x => x != null).Select(x => x.GetType().Name).Take(8));
            var parentName = target.transform.parent != null ? target.transform.parent.name : "-";
            var downNow = hero != null && hero.cState != null && hero.cState.downAttacking;
            ShardVariantsPlugin.Log?.LogInfo(
                $"[BOUNCE-DBG:{from}] target={target.name} parent={parentName} down={downNow} " +
                $"atk={response.Hit.AttackType} dir={response.Hit.Direction:F0} layer={response.LayerOnHit} comps={compList}");
        }

        // These guards come after the debug block, so a hit is still logged even when the hero or
        // target is missing.
        if (hero == null || hero.cState == null) return;
        // After this, the direction test requires a downward hit: either cardinal direction 1, or
        // an angle within 45 degrees of 270; e.g. 250 gives DeltaAngle -20 and passes, while 200
        // gives -70 and only passes if its cardinal direction is 1.
        if (target == null) return;

        // 仅下劈方向的命中算数
        if (!(DirectionUtils.GetCardinalDirection(response.Hit.Direction) == 1 ||
              Mathf.Abs(Mathf.DeltaAngle(response.Hit.Direction, 270f)) < 45f)) return;

        // 弹跳蘑菇 / 弹跳荚 / 气球
        string name = null;
        // A mushroom must sit on the hit object itself, while a pod or balloon may be on the
        // object or any ancestor.
        if (target.GetComponent<BounceShroom>() != null) name = "弹跳蘑菇";
        else if (target.GetComponentInParent<BouncePod>() != null) name = "弹跳荚";
        else if (target.GetComponentInParent<BounceBalloon>() != null) name = "气球";
        if (name == null) return;

        // HashSet.Add returns false for an ID already present, so a repeat hit on the same object
        // stops here without granting silk.
        if (!Handled.Add(target.GetInstanceID())) return;

        hero.AddSilk(1, false);
        ShardVariantsPlugin.Log?.LogInfo($"[BOUNCE] {name} {target.name} 下劈命中 → 灵丝 +1（本周期内不再触发）");
    }

    // 清空计数表，之后可重新触发
    public static void ResetAll(string reason)
    {
        // Returns early when there is nothing to clear, so empty resets leave no log line.
        if (Handled.Count == 0) return;
        ShardVariantsPlugin.Log?.LogInfo($"[BOUNCE] {reason} → 重置 {Handled.Count} 个弹跳物件的计数");
        Handled.Clear();
    }
}
