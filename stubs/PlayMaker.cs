// Stand-in for PlayMaker, the game's state-machine add-on: an FSM is a list of states, and entering
// a state runs OnEnter of each of its actions. A plain replacement with only the members that
// ShardVariants and its example use; transitions and events are not modelled.
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    public Fsm Fsm { get; } = new Fsm();
    public string FsmName => Fsm.Name;
    public FsmState[] FsmStates => Fsm.States;
}

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        public string Name;
        public FsmState[] States = new FsmState[0];
        public string ActiveStateName { get; private set; }

        public void SetState(string stateName)
        {
            ActiveStateName = stateName;
            foreach (var action in States.First(s => s.Name == stateName).Actions)
            {
                action.Fsm = this;
                action.OnEnter();
            }
        }
    }

    public class FsmState
    {
        public string Name;
        public FsmStateAction[] Actions = new FsmStateAction[0];
    }

    public abstract class FsmStateAction
    {
        public Fsm Fsm { get; internal set; }
        public virtual void OnEnter() { }
    }

    public class FsmFloat
    {
        public float Value;
        public static implicit operator FsmFloat(float value) => new FsmFloat { Value = value };
    }
}
