/*
 * Exercises the alarm blocks from both sides: a state is registered under an ID and then raised
 * and cleared, while acknowledgement and confirmation arrive by ID from host runs of ALM_ACK and
 * ALM_CONF or from ALM_CUSTOM_ALARM's methods. The helpers drive a block as __Init, then inputs,
 * then __Process, and return it so a test can cycle it further. Each test uses its own alarm IDs.
 */
using System.Iec61131Lib;
using System.Threading;
using Evlarel.Iec.Alarms;
using Evlarel.Iec.Alarms.Internal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The blocks with an ALM_STATE in/out are driven through their own __Init/__Process (the example
    /// host binds no pointer in/outs); ALM_ACK / ALM_CONF run through the host on the same alarm manager.
    /// </summary>
    public unsafe class AlarmTests
    {
        /// <summary>
        /// Leaves EXECUTE TRUE after its one cycle; a later __Process with EXECUTE FALSE clears
        /// DONE, as the first test shows.
        /// </summary>
        private static ALM_REGISTER Register(ALM_STATE* state, string id)
        {
            var reg = new ALM_REGISTER();
            reg.__Init();
            reg.ALARM = state;
            reg.ALARM_ID = new IecString80(id);
            reg.EXECUTE = true;
            reg.__Process();
            return reg;
        }

        /// <summary>
        /// DONE comes in this single cycle only if the ID is already registered; otherwise the
        /// returned block has to be cycled again, as in the last test.
        /// </summary>
        private static ALM_ALARM Raise(ALM_STATE* state, string message)
        {
            var alarm = new ALM_ALARM();
            alarm.__Init();
            alarm.ALARM = state;
            alarm.MESSAGE = new IecString80(message);
            alarm.ACTIVE = true;
            alarm.__Process();
            return alarm;
        }

        /// <summary>
        /// Gives the last DONE of the three host cycles as text, "TRUE" once the ID was found.
        /// </summary>
        private static string Ack(string block, string id)
        {
            return Run.Last(Run.Host("--cycles", "3", block, "ALARM_ID=" + id, "EXECUTE=TRUE"), "DONE");
        }

        [Fact]
        public void Register_AndRegisterParam_RegisterTheAlarm()
        {
            ALM_STATE a = default, b = default;
            var reg = new ALM_REGISTER();
            reg.__Init();
            reg.ALARM = &a;
            reg.ALARM_ID = new IecString80("R1");
            reg.ALARM_TYPE = new IecString80("Temperature");
            reg.SEVERITY = 700;
            reg.EXECUTE = true;
            reg.__Process();
            Assert.True(reg.DONE);
            Assert.Equal("R1 Temperature 700", a.ALARM_ID + " " + a.ALARM_TYPE + " " + a.SEVERITY);
            // A fresh registration counts as acknowledged, confirmed and not active, so nothing is
            // outstanding yet.
            Assert.True(a.ACKED_STATE && a.CONFIRMED_STATE && !a.ACTIVE_STATE);
            reg.EXECUTE = false;
            reg.__Process();
            Assert.False(reg.DONE);

            var regParam = new ALM_REGISTER_PARAM();
            regParam.__Init();
            regParam.ALARM = &b;
            regParam.ALARM_ID = new IecString80("R2");
            regParam.EXECUTE = true;
            regParam.__Process();
            Assert.True(regParam.DONE);
            // R2 was registered only through ALM_REGISTER_PARAM, so this host run finding it shows
            // that block registers where ALM_ACK looks.
            Assert.Equal("TRUE", Ack("ALM_ACK", "R2"));
        }

        [Fact]
        public void Alarm_RaisesAndClears_AlarmParamWithAutoAckIsAcknowledgedAtOnce()
        {
            ALM_STATE a = default, b = default;
            Register(&a, "B1");
            ALM_ALARM alarm = Raise(&a, "Overheat");
            Assert.True(alarm.DONE && alarm.RETAIN_STATE && a.ACTIVE_STATE);
            Assert.False(a.ACKED_STATE || a.CONFIRMED_STATE);
            Assert.Equal("Overheat", a.MESSAGE.ToString());
            long raised = a.ACTIVE_CHANGED;
            Assert.True(raised > 0 && a.ACKED_CHANGED == raised && a.ALARM_CHANGED == raised);
            // Keeps the clearing stamp apart from the raise's; without the pause both could fall
            // on the same tick and the strict comparison below would fail.
            Thread.Sleep(2);
            alarm.ACTIVE = false;
            alarm.__Process();
            Assert.False(a.ACTIVE_STATE);
            // Clearing restamps only ACTIVE_CHANGED; RETAIN_STATE stays TRUE while the alarm is
            // unacknowledged, unlike the end of the next test.
            Assert.True(a.ACTIVE_CHANGED > raised && a.ACKED_CHANGED == raised);
            Assert.True(alarm.RETAIN_STATE);

            Register(&b, "B2");
            var param = new ALM_ALARM_PARAM();
            param.__Init();
            param.ALARM = &b;
            // With AUTO_ACK the raise arrives already acknowledged but still unconfirmed.
            param.AUTO_ACK = true;
            param.ACTIVE = true;
            param.__Process();
            Assert.True(param.DONE && b.ACTIVE_STATE && b.ACKED_STATE);
            Assert.False(b.CONFIRMED_STATE);
        }

        [Fact]
        public void AckAndConf_ReachTheRaisedAlarm_AnUnknownIdNeverDone()
        {
            ALM_STATE a = default;
            Register(&a, "C1");
            ALM_ALARM alarm = Raise(&a, "Overheat");
            Assert.Equal("TRUE", Ack("ALM_ACK", "C1"));
            alarm.__Process();
            Assert.True(a.ACKED_STATE);
            Assert.False(a.CONFIRMED_STATE);
            Assert.Equal("TRUE", Ack("ALM_CONF", "C1"));
            alarm.ACTIVE = false;
            alarm.__Process();
            Assert.True(a.CONFIRMED_STATE);
            // Once acknowledged, confirmed and cleared, the alarm is no longer retained.
            Assert.False(alarm.RETAIN_STATE);

            // An ID nobody registered never brings DONE to TRUE in five cycles, for either block.
            Assert.Equal(new[] { "FALSE" }, Run.Values(Run.Host("--cycles", "5", "ALM_ACK", "ALARM_ID=NOPE", "EXECUTE=TRUE"), "DONE"));
            Assert.Equal(new[] { "FALSE" }, Run.Values(Run.Host("--cycles", "5", "ALM_CONF", "ALARM_ID=NOPE", "EXECUTE=TRUE"), "DONE"));
        }

        [Fact]
        public void CustomAlarm_UserMethodsReachTheSameManager_ARequestIsHandedOverOnce()
        {
            var custom = new ALM_CUSTOM_ALARM();
            ALM_STATE s = default;
            // SendAddAlarm with this state takes the place of ALM_REGISTER; the methods answer 0
            // on success.
            s.Init();
            s.ALARM_ID = new IecString80("D1");
            Any none = default;
            Assert.Equal(0, custom.SendAddAlarm(ref s, ref none));
            s.ACTIVE_STATE = true;
            Assert.Equal(0, custom.SendStateChange(ref s, ref none));
            Assert.True(s.RETAIN_STATE && s.ACTIVE_CHANGED > 0);

            // The host's ALM_ACK finds D1, added only by SendAddAlarm, so the custom block and the
            // host blocks share one registration.
            Assert.Equal("TRUE", Ack("ALM_ACK", "D1"));
            ALM_ACK_CONF_REQUEST r = default;
            r.Init();
            Assert.Equal(0, custom.GetAckConfRequest(ref s.ALARM_ID.s, ref r));
            Assert.True(r.ACK_REQUESTED && !r.CONF_REQUESTED);
            // The request is handed over once: the second call still answers 0, but with
            // ACK_REQUESTED cleared.
            Assert.Equal(0, custom.GetAckConfRequest(ref s.ALARM_ID.s, ref r));
            Assert.False(r.ACK_REQUESTED);

            var unknown = new IecString80("NOPE");
            Assert.NotEqual(0, custom.SendConfirm(ref unknown.s, ref AlarmServer.EmptyString.s, ref AlarmServer.EmptyString.s, ref AlarmServer.EmptyString.s));
            Assert.NotEqual(0, custom.GetAckConfRequest(ref unknown.s, ref r));
        }

        [Fact]
        public void Alarm_ResendsUntilRegistered_ResetAnswersWhatIsOutstanding()
        {
            ALM_STATE a = default, b = default;
            a.Init();
            a.ALARM_ID = new IecString80("E1");
            ALM_ALARM alarm = Raise(&a, "Early");
            // E1 is not registered yet, so the raise is not DONE; once another state is registered
            // under E1, the block's next cycle gets through.
            Assert.False(alarm.DONE);
            Register(&b, "E1");
            alarm.__Process();
            Assert.True(alarm.DONE && a.ACTIVE_CHANGED > 0);

            // RESET answers the outstanding acknowledgement and confirmation at once, but
            // RETAIN_STATE holds until the alarm is cleared.
            alarm.RESET = true;
            alarm.__Process();
            Assert.True(a.ACKED_STATE && a.CONFIRMED_STATE && alarm.RETAIN_STATE);
            alarm.ACTIVE = false;
            alarm.__Process();
            Assert.False(alarm.RETAIN_STATE);
        }
    }
}
