/*
 * A finite state machine keyed by an enum. States are registered once with AddState; setting
 * NextStateStateId asks for a change, which the next Update carries out: the old state exits, the
 * new one enters, and the state then current is updated. Until the default state is registered,
 * Update does nothing, so a machine can be created before its states are known.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorveLin.QuavavanFramework.Structures.FSM
{
    /// <summary>
    /// The machine itself; <typeparamref name="TMachine"/> is the concrete machine, so that states see it
    /// with its own members (such as its owner).
    /// </summary>
    public abstract class StateMachineBase<TMachine, TStateId>
        where TMachine : StateMachineBase<TMachine, TStateId>
        where TStateId : struct, Enum
    {
        private readonly Dictionary<TStateId, StateBase> _states = new();

        /// <summary>Null until the first state is entered.</summary>
        private StateBase _current;

        /// <summary>Both ids start at the default state, which the first Update that has it enters.</summary>
        protected StateMachineBase(TStateId defaultState)
        {
            CurrentStateStateId = defaultState;
            NextStateStateId = defaultState;
        }

        public TStateId CurrentStateStateId { get; private set; }

        /// <summary>The state to be in from the next Update on; setting the current one changes nothing.</summary>
        public TStateId NextStateStateId { get; set; }

        public void AddState(TStateId id, StateBase state)
        {
            state.Machine = (TMachine)this;
            _states[id] = state;
        }

        /// <summary>
        /// Carries out an asked-for change, then updates the current state. A state that asks for another
        /// while entering or updating is left on the next Update, so every state gets at least one update.
        /// </summary>
        public void Update()
        {
            TStateId next = NextStateStateId;
            if ((_current == null || !EqualityComparer<TStateId>.Default.Equals(next, CurrentStateStateId))
                && _states.TryGetValue(next, out var state))
            {
                TStateId previous = CurrentStateStateId;
                _current?.OnStateExit(next);
                CurrentStateStateId = next;
                _current = state;
                state.OnStateEnter(previous);
            }

            _current?.OnStateUpdate();
        }

        /// <summary>One state; the machine calls it on entering, on every update while in it, and on leaving.</summary>
        public abstract class StateBase
        {
            public TMachine Machine { get; internal set; }

            /// <summary>The first state entered sees the default state as its previous one.</summary>
            public virtual void OnStateEnter(TStateId previous) { }

            public virtual void OnStateUpdate() { }

            public virtual void OnStateExit(TStateId next) { }
        }

        /// <summary>A state that knows how long it has been in, for states that end or act after a while.</summary>
        public abstract class StateBaseTimed : StateBase
        {
            /// <summary>Seconds of game time since the state was entered, counted in each update.</summary>
            public float TimeElapsed { get; private set; }

            public override void OnStateEnter(TStateId previous) => TimeElapsed = 0f;

            public override void OnStateUpdate() => TimeElapsed += Time.deltaTime;
        }
    }
}
