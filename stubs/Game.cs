// Stand-in for the game's own types that ShardVariants patches or reads: plain replacements with
// the signatures the patches target and only the members that ShardVariants, its example and its
// tests use. Methods that Harmony patches are kept from inlining. Fields that the game keeps private
// are internal here, for the host to fill.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using UnityEngine;

public enum AttackTypes { Nail, Generic, Spell }
public enum NailElements { None, Fire, Poison }

public class HealthManager : MonoBehaviour
{
    internal int hp = 100;
    internal int initHp, smallGeoDrops, mediumGeoDrops, largeGeoDrops, largeSmoothGeoDrops, shellShardDrops;
    internal List<ItemDropGroup> itemDropGroups = new List<ItemDropGroup>();
    internal bool isDead;
    public Vector3 EffectOrigin;

    private void Start() { initHp = hp; }

    internal class ItemDropGroup { public List<ItemDrop> Drops = new List<ItemDrop>(); }
    internal class ItemDrop { public CollectableItem item; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(float? attackDirection, AttackTypes attackType, NailElements nailElement, GameObject damageSource,
        bool ignoreEvasion, float corpseFlingMultiplier, bool overrideSpecialDeath, bool disallowDropFling)
    {
        // Only marks the manager dead; unlike the game's HealthManager, no corpse, drops or death
        // effects come from this call.
        isDead = true;
    }
}

public class BossSceneController : MonoBehaviour
{
    public static BossSceneController Instance;
    public HealthManager[] bosses = new HealthManager[0];
    public Dictionary<HealthManager, int> BossHealthLookup = new Dictionary<HealthManager, int>();

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReportHealth(HealthManager healthManager)
    {
        BossHealthLookup[healthManager] = healthManager.hp;
    }
}

public class BattleScene : MonoBehaviour
{
    public List<BattleWave> waves = new List<BattleWave>();
    internal bool started, completed;
    internal int currentWave;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoEndBattle() { completed = true; }

    // The gates' own state machines are not modelled; the event goes nowhere.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendEventToChildren(string eventName) { }
}

public class BattleWave : MonoBehaviour
{
    internal bool clearDeathDrops = true;
}

public struct HitInstance
{
    public AttackTypes AttackType;
    public bool IsNailDamage;
    public int DamageDealt;
    public float Direction;
}

public class DamageEnemies : MonoBehaviour
{
    public struct HitResponse
    {
        public HitInstance Hit;
        public object Responder;
        public GameObject Target;
        public int LayerOnHit;
    }

    internal List<HitResponse> currentDamageBuffer = new List<HitResponse>();

    // Deals each buffered hit to its target's HealthManager, then empties the buffer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessDamageBuffer()
    {
        foreach (var response in currentDamageBuffer)
        {
            var hm = response.Target != null ? response.Target.GetComponent<HealthManager>() : null;
            if (hm != null) hm.hp -= response.Hit.DamageDealt;
        }
        currentDamageBuffer.Clear();
    }
}

// The recoil itself is not modelled.
public class NailSlashRecoil : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitResponse(DamageEnemies.HitResponse response) { }
}

public static class DirectionUtils
{
    // Numbered clockwise from the right, so 1 is down, as the callers read it.
    public static int GetCardinalDirection(float degrees)
    {
        float a = ((-degrees % 360f) + 360f) % 360f;
        return (int)System.Math.Round(a / 90f) % 4;
    }
}

public class BounceShroom : MonoBehaviour { }
public class BouncePod : MonoBehaviour { }
public class BounceBalloon : MonoBehaviour { }

public class HeroControllerStates
{
    public bool downAttacking;
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance;
    public HeroControllerStates cState = new HeroControllerStates();

    private void Awake() { instance = this; }

    public void AddSilk(int amount, bool heroEffect)
    {
        // Ignores heroEffect and adds the amount with no upper bound, whereas the game keeps silk
        // within the player's silk maximum.
        PlayerData.instance.silk += amount;
    }
}

public class PlayerData
{
    public static PlayerData instance;
    public bool act2Started, blackThreadWorld;
    public string CurrentCrestID = "Hunter";
    public int silk;
    public readonly Dictionary<string, int> Collectables = new Dictionary<string, int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCollectableItem(string name, int amount)
    {
        Collectables.TryGetValue(name, out int n);
        Collectables[name] = n + amount;
    }
}

// The amount held is kept in PlayerData under the item's name.
public abstract class CollectableItem : ScriptableObject
{
    public enum ReadSource { Inventory, Shop }

    public int MaxAmount = int.MaxValue;
    public int CollectedAmount => PlayerData.instance.Collectables.TryGetValue(name, out int n) ? n : 0;

    public abstract string GetDisplayName(ReadSource readSource);
    public abstract string GetDescription(ReadSource readSource);

    public void Add(int amount) { PlayerData.instance.Collectables[name] = CollectedAmount + amount; }
    public bool CanGetMore() => CollectedAmount < MaxAmount;
}

public class CollectableItemBasic : CollectableItem
{
    public override string GetDisplayName(ReadSource readSource) => name;
    public override string GetDescription(ReadSource readSource) => "";
}

public class CollectableItemPickup : MonoBehaviour
{
    public CollectableItem Item { get; private set; }
    public void SetItem(CollectableItem item, bool keepPersistence) { Item = item; }
}

public static class GlobalSettings
{
    public static class Gameplay
    {
        public static CollectableItemPickup CollectableItemPickupPrefab;
        public static CollectableItemPickup CollectableItemPickupInstantPrefab;
    }
}

public class ToolItem : ScriptableObject { }

public static class ToolItemManager
{
    internal static readonly Dictionary<string, List<ToolItem>> EquippedTools = new Dictionary<string, List<ToolItem>>();

    public static List<ToolItem> GetEquippedToolsForCrest(string crestId)
        => crestId != null && EquippedTools.TryGetValue(crestId, out var tools) ? tools : null;
}

public class tk2dSpriteAnimationFrame { }

public class tk2dSpriteAnimationClip
{
    public string name;
    public tk2dSpriteAnimationFrame[] frames;
    public float fps;
}

public class tk2dSpriteAnimation
{
    public tk2dSpriteAnimationClip[] clips;
}

public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dSpriteAnimation Library;
}

public class TimeLimitSetV2 : FsmStateAction
{
    public FsmFloat TimeDelay;

    // The time limit itself is not modelled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnter() { }
}
