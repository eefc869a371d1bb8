/*
 * Does the part of the game and of BepInEx that the plug-in needs, and no more: a scene with
 * PlayerData, the pickup prefab, a hero with a "Bind" FSM and its bind animation clips, and the
 * plug-in created the way BepInEx creates it, on a GameObject of its own.
 */
using System.Linq;
using HutongGames.PlayMaker;
using ShardVariants;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    public const float Frame = 0.05f;
    public static readonly string[] BindStates = { "Bind Ground", "Bind Air", "Witch Tentacles?", "Cast Chain" };

    public static HeroController Hero;
    public static PlayMakerFSM BindFsm;
    public static ShardVariantsPlugin Plugin;

    public static void Start(int act)
    {
        SceneManager.LoadScene("Act" + act);
        PlayerData.instance = new PlayerData { act2Started = act >= 2, blackThreadWorld = act >= 3 };
        GlobalSettings.Gameplay.CollectableItemPickupPrefab =
            new GameObject("CollectableItemPickup").AddComponent<CollectableItemPickup>();

        Hero = new GameObject("Hero").AddComponent<HeroController>();
        BindFsm = Hero.gameObject.AddComponent<PlayMakerFSM>();
        BindFsm.Fsm.Name = "Bind";
        BindFsm.Fsm.States = BindStates.Select(s => new FsmState
        {
            Name = s,
            Actions = new FsmStateAction[] { new TimeLimitSetV2 { TimeDelay = 1.2f } }
        }).ToArray();
        Hero.gameObject.AddComponent<tk2dSpriteAnimator>().Library = new tk2dSpriteAnimation
        {
            clips = new[] { "Bind Silk", "Bind Silk FirstWeaver", "Bind Silk Quick" }
                .Select(n => new tk2dSpriteAnimationClip { name = n, frames = new tk2dSpriteAnimationFrame[12], fps = 10f })
                .ToArray()
        };

        Plugin = new GameObject("BepInEx_Manager").AddComponent<ShardVariantsPlugin>();
        EngineLoop.Step(Frame);
    }

    public static float TimeDelay(string state)
        => ((TimeLimitSetV2)BindFsm.FsmStates.First(s => s.Name == state).Actions[0]).TimeDelay.Value;

    public static CollectableItemPickup[] Pickups()
        => Object.FindObjectsByType<CollectableItemPickup>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(p => p.Item != null).ToArray();
}
