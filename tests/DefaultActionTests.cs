/*
 * Checks the default actions in two ways. Through the shared program, lock, unlock, speed,
 * ignition, indicator and Pdc frames are sent and the answering frames awaited. The later tests
 * build one action at a time, feed it through its properties or CheckCondition, and compare the
 * frames it queues. Sent turns that queue into message strings in queue order.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BravaTia;
using GarravanInterface_DataModel.Action;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Job;
using GarravanInterface_DataModel.Message;
using Xunit;

namespace GarravanInterface.Tests
{
    [Collection("Program")]
    public class DefaultActionTests
    {
        private const string LOCKED = "00 BF 72 12", UNLOCKED = "00 BF 72 22", LIGHTS_OFF = "3F D0 9F";
        private readonly ProgramFixture _program;

        public DefaultActionTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void CarLocked_FoldsTheMirrorsAndPlaysTheLightShow_UnlockedUnfoldsThem()
        {
            // UNLOCKED goes first so the LOCKED below is a change, not a repeat.
            _program.Car(UNLOCKED);
            var tMark = _program.Gateway.Count;
            _program.Car(LOCKED);
            _program.Gateway.WaitFor(tMark, "3F 00 0C 01 31 01");
            _program.Gateway.WaitFor(tMark, "3F 00 0C 02 31 01");
            // WaitFor is asked for four blink frames, and its result must hold exactly four.
            Assert.Equal(4, _program.Gateway.WaitFor(tMark, "3F D0 0C 00 00", 4).Count);
            _program.Gateway.WaitFor(tMark, LIGHTS_OFF);

            tMark = _program.Gateway.Count;
            _program.Car(UNLOCKED);
            _program.Gateway.WaitFor(tMark, "3F 00 0C 02 30 01");
        }

        [Fact]
        public void SpeedLocksTheCar_IgnitionOffUnlocksIt()
        {
            // Unlocked, ignition 11 03 and speed 00 00 set the starting state before the mark.
            _program.Car(UNLOCKED, "80 BF 11 03", "80 BF 18 00 00");
            var tMark = _program.Gateway.Count;
            _program.Car("80 BF 18 14 1E");
            _program.Gateway.WaitFor(tMark, "3F 00 0C 00 88 01");
            // Ignition 11 00 unlocks what the speed locked.
            _program.Car("80 BF 11 00");
            _program.Gateway.WaitFor(tMark, "3F 00 0C 00 0B 01");
            _program.Gateway.WaitFor(tMark, LIGHTS_OFF);
        }

        [Fact]
        public void IndicatorTouch_BlinksThenLightsOff()
        {
            var tMark = _program.Gateway.Count;
            _program.Car("D0 BF 5B 20 00 00 00");
            _program.Gateway.WaitFor(tMark, "3F D0 0C 00 00 80 00 00 00 00 00 00 00 00 00");
            _program.Gateway.WaitFor(tMark, LIGHTS_OFF);
        }

        [Fact]
        public void LockedTwice_StartsThePreHeater_OpeningStopsIt()
        {
            _program.Car(UNLOCKED);
            var tMark = _program.Gateway.Count;
            // Two LOCKED frames in a row start the pre-heater (3B 80 41 12); a single one does
            // not, as the last test shows.
            _program.Car(LOCKED, LOCKED);
            _program.Gateway.WaitFor(tMark, "3B 80 41 12");
            _program.Car(UNLOCKED);
            _program.Gateway.WaitFor(tMark, "3B 80 41 11");
            _program.Gateway.WaitFor(tMark, LIGHTS_OFF);
        }

        [Fact]
        public void Pdc_SwitchesThePiInactiveUntilTheTimeout()
        {
            _program.Car("80 BF 11 03", "80 BF 18 05 1E", "68 3B 23 40", "F0 68 48 31");
            Assert.True(Config.PiIsActive);
            // The frame 60 80 07 turns the Pi inactive at once, and the loop then checks that it
            // becomes active again after 4 to 8 s.
            _program.Car("60 80 07");
            Assert.False(Config.PiIsActive);
            var tWatch = Stopwatch.StartNew();
            while (!Config.PiIsActive && tWatch.ElapsedMilliseconds < 8000) Thread.Sleep(50);
            Assert.InRange(tWatch.ElapsedMilliseconds, 4000, 8000);
        }

        private static string[] Sent(ConcurrentQueue<iJob> jobs)
        {
            // Cast throws if any queued job is not a JobSendMessage.
            return jobs.Cast<JobSendMessage>().Select(x => x.IBusMessage.MessageString).ToArray();
        }

        [Fact]
        public void LockUnlockCarAtSpeed_ThresholdEdges_AndUnlocksOnlyWhatItLocked()
        {
            var tJobs = new ConcurrentQueue<iJob>();
            var tAction = new ActionLockUnlockCarAtSpeed(x => { }, tJobs.Enqueue, new BMWe46(), 30, 5);
            // Trace with lock speed 30 and unlock speed 5: 28 sends nothing, 30 locks (so the
            // bound itself counts), 5 keeps the car locked, and 4 unlocks.
            tAction.Speed = 28;
            Assert.Empty(tJobs);
            tAction.Speed = 30;
            Assert.False(tAction.CarIsUnlocked);
            tAction.Speed = 5;
            tAction.Speed = 4;
            Assert.True(tAction.CarIsUnlocked);
            Assert.Equal(new[] { "3F 00 0C 4F 01", "3F 00 0C 45 01" }, Sent(tJobs));

            // Here the car was locked by key beforehand. Speed 40 sends no lock, and ignition off
            // with speed 0 sends no unlock, so the shared queue keeps its two frames.
            var tLockedByKey = new ActionLockUnlockCarAtSpeed(x => { }, tJobs.Enqueue, new BMWe46(), 30, 5) { CarIsUnlocked = false };
            tLockedByKey.Speed = 40;
            tLockedByKey.IgnitionState = eIgnition.KeyOff;
            tLockedByKey.Speed = 0;
            Assert.Equal(2, tJobs.Count);
        }

        [Fact]
        public void Mirrors_OnlyOnTheTurnThatIsSet()
        {
            var tJobs = new ConcurrentQueue<iJob>();
            // With the flags false and true, three changes of CarIsUnlocked queue only one frame.
            var tAction = new ActionCollapseMirrors(x => { }, tJobs.Enqueue, new BMWe83(), false, true);
            tAction.CarIsUnlocked = true;
            tAction.CarIsUnlocked = false;
            tAction.CarIsUnlocked = true;
            Assert.Equal(new[] { "9B 51 6D 90" }, Sent(tJobs));
        }

        [Fact]
        public void ComfortBlink_NoBlinkWhileOneRuns()
        {
            var tJobs = new ConcurrentQueue<iJob>();
            var tAction = new ActionComfortBlink(x => { }, tJobs.Enqueue, new BMWe39(), 300);
            // The second touch comes 50 ms into the 300 ms blink and is dropped; 600 ms later the
            // lights-off frame follows the single blink.
            tAction.CheckCondition(IBusMessageHelper.FromString("D0 BF 5B 40 00 00 00"));
            Thread.Sleep(50);
            tAction.CheckCondition(IBusMessageHelper.FromString("D0 BF 5B 20 00 00 00"));
            Thread.Sleep(600);
            Assert.Equal(new[] { "3F D0 0C 00 00 40 00 00 00 00 00 00 00 00 00", "3F D0 9F" }, Sent(tJobs));
        }

        [Fact]
        public void Pdc_NotAtSpeedOrWithIgnitionOff()
        {
            // With threshold 30, Pdc leaves the Pi active before ignition is KeyRun and at speed
            // 30, and turns it inactive at 29.
            var tAction = new ActionPdcHandling(x => { }, x => { }, "", "", "", 30, 100) { PiIsActive = true, Speed = 10 };
            var tPdc = IBusMessageHelper.GetTelegram(eTelegram.PdcActive);
            tAction.CheckCondition(tPdc);
            tAction.IgnitionState = eIgnition.KeyRun;
            tAction.Speed = 30;
            tAction.CheckCondition(tPdc);
            Assert.True(tAction.PiIsActive);
            tAction.Speed = 29;
            tAction.CheckCondition(tPdc);
            Assert.False(tAction.PiIsActive);
        }

        [Fact]
        public void PreHeater_OneLockIsNotEnough()
        {
            var tJobs = new ConcurrentQueue<iJob>();
            var tAction = new ActionPreHeaterHandling(x => { }, tJobs.Enqueue, new BMWe39());
            // One LOCKED frame, followed by CarIsUnlocked set to false then true, queues no
            // pre-heater frame.
            tAction.CheckCondition(IBusMessageHelper.FromString(LOCKED));
            tAction.CarIsUnlocked = false;
            tAction.CarIsUnlocked = true;
            Assert.Empty(tJobs);
        }
    }
}
