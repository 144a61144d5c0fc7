/*
 * Drives the shared program with bus frames from the car side and waits for the frames it sends to
 * the gateway. The tests cover the changer's answers to the radio, its welcome text once it comes
 * back online, and the scrolling of long text. Each test takes Gateway.Count before its trigger
 * and passes it to WaitFor as the mark to start from.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using BravaTia;
using GarravanInterface_DataModel.Job;
using Xunit;

namespace GarravanInterface.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these tests need because they
    /// share one program and the static Config.
    /// </summary>
    [Collection("Program")]
    public class CdChangerTests
    {
        private readonly ProgramFixture _program;

        public CdChangerTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void RadioPoll_IsAnsweredWithAlive()
        {
            var tMark = _program.Gateway.Count;
            _program.Car("68 18 01");
            _program.Gateway.WaitFor(tMark, "18 FF 02 00");
        }

        [Fact]
        public void StatusRequestPlayAndStop_AreAnsweredWithTheState()
        {
            // These two requests are sent before the mark to put the changer into a known state,
            // so their answers fall before tMark.
            _program.Car("68 18 38 00 00", "68 18 38 01 00");
            var tMark = _program.Gateway.Count;
            _program.Car("68 18 38 00 00");
            _program.Gateway.WaitFor(tMark, "18 68 39 00 02 00 80 00 06");
            _program.Car("68 18 38 03 00");
            // A play request (03) turns the answer's first two data bytes into 02 09 and sets
            // Config.PiIsPlay.
            _program.Gateway.WaitFor(tMark, "18 68 39 02 09 00 80 00 06");
            Assert.True(Config.PiIsPlay);
            _program.Car("68 18 38 01 00");
            // The count is 2 because the stop answer to the first request already lies after
            // tMark.
            _program.Gateway.WaitFor(tMark, "18 68 39 00 02 00 80 00 06", 2);
            Assert.False(Config.PiIsPlay);
        }

        [Fact]
        public void ChangerOnlineWithIgnitionOn_WritesTheWelcomeMessage()
        {
            // ignition off and car locked: the changer goes offline (and the lock plays the light show)
            var tLockMark = _program.Gateway.Count;
            _program.Car("00 BF 72 22", "80 BF 11 00", "00 BF 72 12", "00 BF 72 22", "80 BF 11 01");
            var tMark = _program.Gateway.Count;
            _program.Car("68 18 38 00 00");
            _program.Gateway.WaitFor(tMark, "68 80 23 62 30 07 57 65 6C 63 6F 6D 65 20 74 6F 20 47 61 72 72 61 76 61 6E", 1, 15000);
            // This wait uses the earlier mark, because the lights-off frame from the lock sequence
            // can come before tMark.
            _program.Gateway.WaitFor(tLockMark, "3F D0 9F");
        }

        [Fact]
        public void IkeMessageFactory_ScrollsTextLongerThan19Characters()
        {
            var tJobs = new ConcurrentQueue<iJob>();
            var tFactory = new IkeMessageFactory(x => { }, tJobs.Enqueue, 1);
            // The empty string queues no frame, since the expected list below holds only the four
            // windows.
            tFactory.SendStringToIke("");
            tFactory.SendStringToIke("ABCDEFGHIJKLMNOPQRSTU");

            var tWatch = Stopwatch.StartNew();
            while (tJobs.Count < 4 && tWatch.ElapsedMilliseconds < 2000) Thread.Sleep(10);
            var tMessages = tJobs.Cast<JobSendMessage>().Select(x => x.IBusMessage).ToList();
            // 21 characters in a 19-character window: starts 0, 1 and 2 give three full windows,
            // then start 3 leaves 18 characters padded with one space.
            Assert.Equal(new[] { "ABCDEFGHIJKLMNOPQRS", "BCDEFGHIJKLMNOPQRST", "CDEFGHIJKLMNOPQRSTU", "DEFGHIJKLMNOPQRSTU " },
                tMessages.Select(x => Encoding.ASCII.GetString(x.Data.Skip(4).ToArray())));
            Assert.All(tMessages, x => Assert.StartsWith("68 80 23 62 30 07", x.MessageString));
        }
    }
}
