/*
 * Checks three runtime pieces: GET_MICROSECONDS run through the example host, Eclr.Helper.Move on
 * overlapping memory, and EvlarelDomain's non-public entry points, which raise its events and
 * report through their bool result whether the handlers ran without throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using Evlarel;
using Xunit;

namespace Tests
{
    public class CoreTests
    {
        [Fact]
        public void GetMicroseconds_RisesWhileExecuting_AndIsZeroOtherwise()
        {
            // With EXECUTE TRUE each of the three cycles reports a RESULT and they must rise
            // strictly; with FALSE the one value reported is 0.
            ulong[] values = Run.Values(Run.Host("--cycles", "3", "GET_MICROSECONDS", "EXECUTE=TRUE"), "RESULT").Select(ulong.Parse).ToArray();
            Assert.Equal(3, values.Length);
            Assert.True(values[0] < values[1] && values[1] < values[2]);
            Assert.Equal(new[] { "0" }, Run.Values(Run.Host("--cycles", "3", "GET_MICROSECONDS", "EXECUTE=FALSE"), "RESULT"));
        }

        [Fact]
        public unsafe void HelperMove_KeepsTheSourceWhereTheRangesOverlap()
        {
            byte[] b = { 1, 2, 3, 4, 5 };
            // The destination comes first, so bytes 0..3 go to 1..4; a front-to-back byte copy
            // would give 1,1,1,1,1, and 1,1,2,3,4 needs each source byte read before it is
            // overwritten.
            fixed (byte* p = b) Eclr.Helper.Move(p + 1, p, 4);
            Assert.Equal(new byte[] { 1, 1, 2, 3, 4 }, b);
        }

        private static bool Entry(string name, params object[] args)
        {
            // GetMethod gives null for a wrong name, so a misspelt entry point fails as a
            // NullReferenceException rather than an assertion.
            return (bool)typeof(EvlarelDomain).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void EvlarelDomain_RaisesEntryPointsToSubscribers_AndFailsWhenAHandlerThrows()
        {
            object startArgs = null, setupArgs = null, resetArgs = null;
            EventHandler start = (s, e) => startArgs = e, setup = (s, e) => setupArgs = e, reset = (s, e) => resetArgs = e;
            EventHandler fails = (s, e) => throw new InvalidOperationException("handler");
            // Handlers go on the shared EvlarelDomain.Instance, so the finally block removes each
            // one, the throwing StopPlc handler included.
            EvlarelDomain.Instance.StartPlc += start;
            EvlarelDomain.Instance.SetupPlc += setup;
            EvlarelDomain.Instance.ResetPlc += reset;
            try
            {
                Assert.True(Entry("OnStartPlc", 2));
                Assert.True(Entry("OnSetupPlc", true));
                Assert.True(Entry("OnResetPlc", true)); // changing: the service connections stay
                Assert.Equal(2, ((PlcStartArgs)startArgs).StartKind);
                Assert.True(((PlcChangeArgs)setupArgs).IsChanging);
                Assert.True(((PlcChangeArgs)resetArgs).IsChanging);

                EvlarelDomain.Instance.StopPlc += fails;
                // The throwing handler makes OnStopPlc return false instead of letting the
                // exception out through Invoke.
                Assert.False(Entry("OnStopPlc"));
            }
            finally
            {
                EvlarelDomain.Instance.StartPlc -= start;
                EvlarelDomain.Instance.SetupPlc -= setup;
                EvlarelDomain.Instance.ResetPlc -= reset;
                EvlarelDomain.Instance.StopPlc -= fails;
            }
        }
    }
}
