/*
 * Checks the shell commands the program runs on the Pi over SSH, read from the lines the sshd node
 * process prints as user, colon and command. Bus messages come in through ProgramFixture.Car. One
 * test sets private clock offsets on the Config singleton by reflection and resets them to zero in
 * finally. Another test uses its own LinuxController.
 */
using System;
using System.Reflection;
using System.Threading;
using DortaTix;
using Xunit;

namespace GarravanInterface.Tests
{
    [Collection("Program")]
    public class PiSshTests
    {
        /// <summary>
        /// The redirect target of the audio GPIO command; tests append it to the expected echo.
        /// </summary>
        private const string GPIO = " > /sys/class/gpio/gpio7/value";
        private readonly ProgramFixture _program;

        public PiSshTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void ClockTelegram_SetsThePiDate()
        {
            var tMark = _program.Sshd.Count;
            _program.Car("7F 80 1F 40 14 35 11 00 12 20 26");
            // With zero offsets the clock telegram should become a date command run as root.
            _program.Sshd.WaitFor(tMark, "root: date 121114352026");
        }

        [Fact]
        public void ClockOffsets_AreAddedToTheCarsClock()
        {
            var tConfig = BravaTia.Config.Instance;
            // One hour and thirty minutes are added to the telegram's time, and the expected
            // command shows them carried past the end of the day into the next month and year.
            typeof(BravaTia.Config).GetField("_clockHourOffset", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tConfig, 1);
            typeof(BravaTia.Config).GetField("_clockMinOffset", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tConfig, 30);
            try
            {
                var tMark = _program.Sshd.Count;
                _program.Car("7F 80 1F 40 23 45 31 00 12 20 26");
                _program.Sshd.WaitFor(tMark, "root: date 010101152027");
            }
            finally
            {
                // Resetting to zero matches what ClockTelegram_SetsThePiDate expects, since it
                // shares the same Config instance.
                typeof(BravaTia.Config).GetField("_clockHourOffset", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tConfig, 0);
                typeof(BravaTia.Config).GetField("_clockMinOffset", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tConfig, 0);
            }
        }

        [Fact]
        public void PiPlay_SwitchesTheAudioGpio()
        {
            // The expected GPIO values depend on the play state read before sending; the same
            // message pair sent twice should write both values, in opposite order.
            var tPlaying = BravaTia.Config.PiIsPlay;
            var tMark = _program.Sshd.Count;
            _program.Car("50 68 3B 01", "50 68 3B 08");
            _program.Sshd.WaitFor(tMark, (tPlaying ? "osmc: echo '1'" : "osmc: echo '0'") + GPIO);

            tMark = _program.Sshd.Count;
            _program.Car("50 68 3B 01", "50 68 3B 08");
            _program.Sshd.WaitFor(tMark, (tPlaying ? "osmc: echo '0'" : "osmc: echo '1'") + GPIO);
        }

        [Fact]
        public void SshNotOnline_RunsTheFallbackScriptInstead()
        {
            var tMark = _program.Sshd.Count;
            var tLinuxController = new LinuxController(x => { });

            // This LinuxController's SetDateAndTime is expected to report false, while ActivatePi
            // still reports success.
            Assert.False(tLinuxController.SetDateAndTime(DateTime.Now));
            Assert.True(tLinuxController.ActivatePi());
            _program.Sshd.WaitFor(tMark, "logged in", 2);
            // Two logins after the mark but no command lines, which contain ": ", show that sshd
            // was connected to without any command run through it.
            Assert.DoesNotContain(_program.Sshd.LinesSince(tMark), x => x.Contains(": "));
        }
    }
}
