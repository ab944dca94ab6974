/*
 * A MonoBehaviour that runs a StateMachineBase whose states reach it as Machine.Owner. The machine
 * is made in Awake; Update runs it, and a subclass that overrides Update calls Fsm.Update() itself
 * at the point of its frame where the states should run.
 */
using System;
using UnityEngine;

namespace NorveLin.QuavavanFramework.Structures.FSM
{
    /// <summary>
    /// The component <typeparamref name="TOwner"/>, driven by a machine over <typeparamref name="TStateId"/>.
    /// </summary>
    public abstract class StateMachineComponent<TOwner, TStateId> : MonoBehaviour
        where TOwner : StateMachineComponent<TOwner, TStateId>
        where TStateId : struct, Enum
    {
        /// <summary>The state the machine starts in.</summary>
        protected abstract TStateId DefaultState { get; }

        protected StateMachine Fsm { get; private set; }

        protected virtual void Awake() => Fsm = new StateMachine((TOwner)this, DefaultState);

        protected virtual void Update() => Fsm.Update();

        /// <summary>The machine, with the component it belongs to.</summary>
        public sealed class StateMachine : StateMachineBase<StateMachine, TStateId>
        {
            public StateMachine(TOwner owner, TStateId defaultState) : base(defaultState) => Owner = owner;

            public TOwner Owner { get; }
        }
    }
}
