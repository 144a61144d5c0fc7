/*
 * Checks how bus messages from the car's keys and knob become Kodi JSON-RPC calls. Messages go in
 * through ProgramFixture.Car, and the calls are read from the lines the Kodi node process prints.
 * Each bus test first sends mode and key messages that set whether the Pi is active, because the
 * knob and other keys reach Kodi only while it is. To show that a message gave no call, a test
 * sleeps briefly after an expected last call and counts the lines since its mark. The
 * XBMC_Controls test talks to Kodi directly. The logging test reaches private fields of the
 * controller's Logic by reflection.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using BravaTia;
using GarnoNia;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;
using Xunit;

namespace GarravanInterface.Tests
{
    [Collection("Program")]
    public class KodiRemoteTests
    {
        /// <summary>
        /// The tests expect ARROW_LEFT to produce Input.Left whether or not the Pi is active, so it
        /// serves as the closing marker before lines are counted.
        /// </summary>
        private const string RADIO_MODE = "68 3B 23 40", KEY_RADIO = "F0 68 48 31", KNOB_PRESS = "F0 3B 48 05", ARROW_LEFT = "F0 68 48 10";
        private readonly ProgramFixture _program;

        public KodiRemoteTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void CarKeys_DriveKodi_WhileThePiIsActive()
        {
            // Radio mode followed by the radio key activates the Pi, so each message sent after
            // the mark should reach Kodi.
            _program.Car(RADIO_MODE, KEY_RADIO);
            var tMark = _program.Kodi.Count;
            _program.Car("F0 3B 49 03", KNOB_PRESS, ARROW_LEFT);

            // The tests expect a knob message ending in 03 to give three Input.Up calls, the knob
            // press Input.Select and the left arrow Input.Left.
            _program.Kodi.WaitFor(tMark, "Input.Up", 3);
            _program.Kodi.WaitFor(tMark, "Input.Select");
            _program.Kodi.WaitFor(tMark, "Input.Left");
        }

        [Fact]
        public void PiInactive_GivesNoRequest()
        {
            _program.Car(RADIO_MODE);
            var tMark = _program.Kodi.Count;
            // With only radio mode sent, the test expects none of these messages except the final
            // left arrow to give a Kodi call.
            _program.Car(KNOB_PRESS, "F0 3B 49 01", KEY_RADIO, ARROW_LEFT);

            _program.Kodi.WaitFor(tMark, "Input.Left");
            // The pause gives any stray calls time to arrive after Input.Left before the lines are
            // counted.
            Thread.Sleep(300);
            Assert.Single(_program.Kodi.LinesSince(tMark));
        }

        [Fact]
        public void KnobSteps_CountBothWays()
        {
            _program.Car(RADIO_MODE, KEY_RADIO);
            var tMark = _program.Kodi.Count;
            // According to the assertions below, a last byte of 82 gives two Input.Down calls and
            // 01 gives one Input.Up.
            _program.Car("F0 3B 49 82", "F0 3B 49 01");

            _program.Kodi.WaitFor(tMark, "Input.Up");
            Thread.Sleep(300);
            Assert.Equal(2, _program.Kodi.LinesSince(tMark).FindAll(x => x.Contains("Input.Down")).Count);
            Assert.Single(_program.Kodi.LinesSince(tMark).FindAll(x => x.Contains("Input.Up")));
        }

        [Fact]
        public void ModeActivatesThePi_OnlyWithItsSettingOn()
        {
            // shipped settings: ActivatePiInAuxMode (changer mode) off, ActivatePiInTapeMode (tape mode) on
            _program.Car(RADIO_MODE, "68 3B 23 C0");
            var tMark = _program.Kodi.Count;
            // The knob press comes before the second mode message and must give no call, so the
            // first mode message must not have activated the Pi.
            _program.Car(KNOB_PRESS, "68 3B 23 80", ARROW_LEFT);

            _program.Kodi.WaitFor(tMark, "Input.Left");
            Thread.Sleep(300);
            Assert.Single(_program.Kodi.LinesSince(tMark));
        }

        [Fact]
        public void XBMCControls_ShowUserInfoAndGetCurrentAudioPlayItem()
        {
            // The callback ignores its arguments; these controls talk to the Kodi process directly
            // rather than through the bus.
            var tControls = new XBMC_Controls((tProgress, tLog) => { });
            var tMark = _program.Kodi.Count;

            Assert.True(tControls.ShowUserInfo(new UserInfo { Title = "Garravan", Info = "Hello car", InfoIcon = eLogLvl.INFO, TimeOutTime = 3000 }));
            // ShowUserInfo should make Kodi print a notification line built from Title and Info.
            _program.Kodi.WaitFor(tMark, "notification: Garravan: Hello car");

            var tMediaInfo = new MediaInfo();
            // The MediaInfo is passed by ref and filled with the artist, album and title of the
            // current play item.
            Assert.True(tControls.GetCurrentAudioPlayItem(ref tMediaInfo));
            Assert.Equal(new[] { "Miles Davis", "Kind of Blue", "So What" }, new[] { tMediaInfo.Artist, tMediaInfo.Album, tMediaInfo.Title });

            // the playlist's last item has no tags: Kodi answers an empty artist list
            tMark = _program.Kodi.Count;
            // Waiting for Player.GoTo ensures the move to the untagged item has reached Kodi
            // before the next query.
            tControls.DoControl(eControls.PREV);
            _program.Kodi.WaitFor(tMark, "Player.GoTo");
            try
            {
                Assert.True(tControls.GetCurrentAudioPlayItem(ref tMediaInfo));
                // Missing tags come back as empty strings, not null.
                Assert.Equal(new[] { "", "", "Untagged" }, new[] { tMediaInfo.Artist, tMediaInfo.Album, tMediaInfo.Title });
            }
            finally
            {
                // NEXT in finally moves play back to the tagged item even if an assertion failed,
                // so later tests sharing the fixture still see it.
                tMark = _program.Kodi.Count;
                tControls.DoControl(eControls.NEXT);
                _program.Kodi.WaitFor(tMark, "Player.GoTo");
            }
        }

        [Fact]
        public void LogThatCannotMoveOn_GoesOnOnceItCan()
        {
            const BindingFlags PRIVATE = BindingFlags.NonPublic | BindingFlags.Instance;
            // By reflection, reads the controller's private mLogic field, that object's _logger,
            // and the logger's backup path.
            var tLogger = typeof(Logic).GetField("_logger", PRIVATE).GetValue(typeof(cXBMCSurfaceController).GetField("mLogic", PRIVATE).GetValue(_program.Controller));
            var tBackUp = (string)tLogger.GetType().GetField("_pathLogBackUp", PRIVATE).GetValue(tLogger);
            File.Delete(tBackUp);
            // A directory put in place of the backup file makes writing the backup fail, and the
            // logger's save timer is stopped so its periodic saves stay out of the test.
            Directory.CreateDirectory(tBackUp);
            ((System.Timers.Timer)tLogger.GetType().GetField("_timerSaveFile", PRIVATE).GetValue(tLogger)).Stop();
            _program.Car("80 BF 99 05");
            // Once the directory is gone the backup can be written again, so the second message
            // must show up in the main log or in the backup.
            Directory.Delete(tBackUp);
            _program.Car("80 BF 99 06");

            var tFound = false;
            // Polls for about five seconds; an IOException from a missing or busy file only means
            // trying again.
            for (var i = 0; i < 50 && !tFound; i++)
            {
                Thread.Sleep(100);
                try
                {
                    tFound = File.ReadAllText("/home/GarravanInterface/Log/GarravanInterface.log").Contains("80 BF 99 06") || File.ReadAllText(tBackUp).Contains("80 BF 99 06");
                }
                catch (IOException)
                {
                }
            }
            Assert.True(tFound);
        }
    }
}
