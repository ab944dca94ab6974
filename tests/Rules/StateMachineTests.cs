/*
 * Builds a two-state machine component with A as default and timed states that log each entry and
 * exit, then steps the engine to check when the default is entered, when a requested change takes
 * effect, the order of exit and entry, and how the timers count.
 */
using System.Collections.Generic;
using NorveLin.QuavavanFramework.Structures.FSM;
using UnityEngine;
using Xunit;

namespace Tests.Rules;

public enum TestState { A, B }

public class TestMachine : StateMachineComponent<TestMachine, TestState>
{
    protected override TestState DefaultState => TestState.A;
    /// <summary>
    /// Exposes the protected Fsm so the test can add states and request changes.
    /// </summary>
    public StateMachine Machine => Fsm;
}

public class TestTimedState : TestMachine.StateMachine.StateBaseTimed
{
    public readonly List<string> Log;
    readonly string _name;
    public TestTimedState(string name, List<string> log) { _name = name; Log = log; }
    /// <summary>
    /// Calling the base first keeps the timed base's own entry handling; the re-entry into A below
    /// expects its TimeElapsed to start over.
    /// </summary>
    public override void OnStateEnter(TestState previous) { base.OnStateEnter(previous); Log.Add($"{_name} enter from {previous}"); }
    public override void OnStateExit(TestState next) => Log.Add($"{_name} exit to {next}");
}

public class StateMachineTests
{
    [Fact]
    public void EntersTheDefaultOnFirstUpdateAndChangesOnTheNextUpdate()
    {
        // Engine.Reset before and after keeps this test's engine state apart from other tests.
        Engine.Reset();
        var log = new List<string>();
        var a = new TestTimedState("A", log);
        var b = new TestTimedState("B", log);
        var machine = new GameObject("fsm").AddComponent<TestMachine>().Machine;
        // A step before any state is added leaves the log empty.
        Engine.Step(0.25f);
        Assert.Empty(log);
        machine.AddState(TestState.A, a);
        machine.AddState(TestState.B, b);
        Engine.Step(0.25f);
        Engine.Step(0.25f);
        // The first step after adding enters A with A itself as the previous state; that step and
        // the next make 0.5 s, so the entry step counts.
        Assert.Equal(new[] { "A enter from A" }, log);
        Assert.Equal(0.5f, a.TimeElapsed);
        Assert.Same(machine, a.Machine);
        // Asking for B changes nothing until the next step.
        machine.NextStateStateId = TestState.B;
        Assert.Equal(TestState.A, machine.CurrentStateStateId);
        Engine.Step(0.25f);
        // In that step A's exit runs before B's entry, and B counts the step, 0.25 s.
        Assert.Equal(new[] { "A enter from A", "A exit to B", "B enter from A" }, log);
        Assert.Equal((TestState.B, 0.25f), (machine.CurrentStateStateId, b.TimeElapsed));
        machine.NextStateStateId = TestState.A;
        Engine.Step(0.25f);
        // Re-entering A restarts its timer at 0.25 s, not 0.75 s.
        Assert.Equal(0.25f, a.TimeElapsed);
        Engine.Reset();
    }
}
