/*
 * Checks that an FSM runs one state per DoState call, with each state returning the next. A state
 * that returns null makes the machine idle and raises NullStateAchieved once.
 */
namespace Veldelor.Tests.StateMachine
{
    using System.Collections.Generic;
    using Veldelor.StateMachine;
    using Xunit;

    public class FsmTests
    {
        [Fact]
        public void EachStateReturnsTheNextAndTheNullStateEndsTheMachine()
        {
            var seen = new List<string>();
            FSM<char>.StateFn second = c => { seen.Add("second " + c); return null; };
            FSM<char>.StateFn first = c => { seen.Add("first " + c); return second; };
            var fsm = new FSM<char>(first);
            var ended = 0;
            fsm.NullStateAchieved += (s, e) => ended++;

            fsm.DoState('a');
            // After 'a' the machine holds the second state, so it is not yet idle and the event
            // has not fired.
            Assert.False(fsm.Idle);
            Assert.Equal(0, ended);
            fsm.DoState('b');

            Assert.Equal(new[] { "first a", "second b" }, seen);
            Assert.True(fsm.Idle);
            Assert.Equal(1, ended);
        }
    }
}
