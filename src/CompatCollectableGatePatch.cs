/*
 * After PlayerData.AddCollectableItem(string, int) runs, a postfix asks the plugin for a
 * compatibility item that matches the added name and adds the same positive amount to it.
 */
using System.Reflection;
using HarmonyLib;

namespace ShardVariants
{
    // 属性/语言变异通过 PlayerData.AddCollectableItem 结算时，额外补发一个同款兼容物品。
    // 兼容物品的 Add 为 IntOwnershipVariable.Add，不再次进入这条 patch。
    [HarmonyPatch]
    internal static class CompatCollectableGatePatch
    {
        private static MethodBase TargetMethod()
        {
            // Explicit parameter types select the (string, int) overload of AddCollectableItem.
            return typeof(PlayerData).GetMethod(
                "AddCollectableItem",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(string), typeof(int) },
                null);
        }

        private static void Postfix(string name, int amount)
        {
            // Zero or negative amounts, and names without a compatibility item, add nothing.
            if (amount <= 0) return;

            CollectableItem compatibility = ShardVariantsPlugin.GetCompatibilityDropFor(name);
            if (compatibility != null) compatibility.Add(amount);
        }
    }
}
