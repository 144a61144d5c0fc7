/*
 * Checks the program's custom action from its shipped example by sending bus frames. The action
 * waits until all its conditions hold, then runs its jobs in order. Its disable message resets it,
 * and a raw condition needs every data byte. The last test calls the private XML reader by
 * reflection.
 */
using System.Reflection;
using System.Threading;
using System.Xml;
using BravaTia;
using Xunit;

namespace GarravanInterface.Tests
{
    /// <summary> the shipped example: KeyRun and the raw MFL RT (50 C8 3B 40), disabled by KeyOff; wait 1 s, send 3B 80 41 01 01, Kodi home </summary>
    [Collection("Program")]
    public class CustomActionTests
    {
        private const string KEY_RUN = "80 BF 11 03", KEY_OFF = "80 BF 11 00", RT = "50 C8 3B 40", SENT = "3B 80 41 01 01";
        private readonly ProgramFixture _program;

        public CustomActionTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void ExampleAction_RunsItsJobsInOrder()
        {
            // KEY_OFF first resets any state left by other tests, then KEY_RUN meets the first
            // condition.
            _program.Car(KEY_OFF, KEY_RUN);
            var tMark = _program.Gateway.Count;
            var tKodiMark = _program.Kodi.Count;
            _program.Car(RT);
            // 700 ms is shorter than the action's 1 s wait, so SENT must not have gone out yet.
            Thread.Sleep(700);
            Assert.DoesNotContain(_program.Gateway.LinesSince(tMark), x => x.Contains(SENT));
            _program.Gateway.WaitFor(tMark, SENT);
            _program.Kodi.WaitFor(tKodiMark, "Input.Home");
        }

        [Fact]
        public void DisableMessage_SetsTheConditionsBack()
        {
            _program.Car(KEY_OFF, KEY_RUN, KEY_OFF);
            var tMark = _program.Gateway.Count;
            _program.Car(RT);
            Thread.Sleep(1500);
            Assert.DoesNotContain(_program.Gateway.LinesSince(tMark), x => x.Contains(SENT));
            // KEY_RUN alone now sends SENT, because the RT given after the reset still counts. The
            // conditions can therefore be met in either order.
            _program.Car(KEY_RUN);
            _program.Gateway.WaitFor(tMark, SENT);
        }

        [Fact]
        public void RawDataCondition_NeedsEveryDataByte()
        {
            _program.Car(KEY_OFF, KEY_RUN);
            var tMark = _program.Gateway.Count;
            // This frame lacks the 3B data byte of RT, so the condition stays unmet.
            _program.Car("50 C8 40");
            Thread.Sleep(1500);
            Assert.DoesNotContain(_program.Gateway.LinesSince(tMark), x => x.Contains(SENT));
            _program.Car(RT);
            _program.Gateway.WaitFor(tMark, SENT);
        }

        [Fact]
        public void RawDataWithoutData_IsNotWellFormed()
        {
            var tDoc = new XmlDocument();
            tDoc.LoadXml("<IBusMessage><RawData /><Src>0x50</Src><Dst>0xC8</Dst><CustomName>MFL RT</CustomName></IBusMessage>");
            // The second slot receives the method's out argument.
            var tArgs = new object[] { tDoc.DocumentElement, null };
            Assert.False((bool)typeof(ActionMarkler).GetMethod("GetIBusMessageFromXMLNode", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new ActionMarkler(), tArgs));
        }
    }
}
