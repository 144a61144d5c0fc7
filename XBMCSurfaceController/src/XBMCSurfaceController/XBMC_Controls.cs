/*
 * Turns control values and user notifications into JSON-RPC method fragments and passes them to
 * XBMC_Communicator. Navigation and playback commands are sent asynchronously and report true no
 * matter what the outcome is. ShowUserInfo and GetCurrentAudioPlayItem wait for the reply and
 * treat a null reply or the text "error" as failure. Each log message is handed to the progress
 * delegate with progress 0, which in the surface controller is BackgroundWorker.ReportProgress, so
 * messages return to the logic's log through ProgressChanged. The player commands always address
 * player id 0.
 */
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;
using System;
using System.Linq;

namespace GarnoNia
{
    public class XBMC_Controls
    {
        #region const
        readonly XBMC_Communicator mCommunicator;
        Action<int, object> mReportProgress;
        #endregion const
        public XBMC_Controls(Action<int, object> tReportProgress)
        {
            mReportProgress = tReportProgress;
            // The communicator gets this class's WriteLogFile, so its messages go through the same
            // progress channel.
            mCommunicator = new XBMC_Communicator(WriteLogFile);
        }

        private void WriteLogFile(LogMessage logMessage)
        {
            mReportProgress(0, logMessage);
        }

        public bool TestFunction()
        {
            mCommunicator.Request("\"Player.GetActivePlayers\", \"id\": \"AudioGetItem\"}");
            return true;
        }

        /// <summary>
        /// Any value without a case here, TEST for example, sends nothing and returns false.
        /// </summary>
        public bool DoControl(eControls tControl)
        {
            switch (tControl)
            {
                case eControls.DOWN: return Down();
                case eControls.UP: return Up();
                case eControls.LEFT: return Left();
                case eControls.RIGHT: return Right();
                case eControls.SELECT: return Select();
                case eControls.HOME: return Home();
                case eControls.BACK: return Back();
                case eControls.PLAY: return Play();
                case eControls.PAUSE: return Pause();
                case eControls.NEXT: return Next();
                case eControls.PREV: return Prev();
                case eControls.CONTEXTMENU: return ContextMenu();
                default: return false;
            }
        }

        private bool Down()
        {
          mCommunicator.Request("\"Input.Down\", \"id\": 0}");
          return true;
        }

        private bool Up()
        {
            mCommunicator.Request("\"Input.Up\", \"id\": 0}");
            return true;
        }

        private bool Left()
        {
            mCommunicator.Request("\"Input.Left\", \"id\": 0}");
            return true;
        }

        private bool Right()
        {
            mCommunicator.Request("\"Input.Right\", \"id\": 0}");
            return true;
        }

        private bool Back()
        {
            mCommunicator.Request("\"Input.Back\", \"id\": 0}");
            return true;
        }

        private bool Select()
        {
            mCommunicator.Request("\"Input.Select\", \"id\": 0}");
            return true;
        }

        private bool Home()
        {
            mCommunicator.Request("\"Input.Home\", \"id\": 0}");
            return true;
        }

        private bool ContextMenu()
        {
            mCommunicator.Request("\"Input.ContextMenu\", \"id\": 0}");
            return true;
        }

        private bool Play()
        {
            // PlayPause is given an explicit play flag, so Play and Pause each set a state instead
            // of toggling.
            mCommunicator.Request("\"Player.PlayPause\", \"params\": { \"playerid\": 0 , \"play\": true}, \"id\": 0}");
            return true;
        }

        private bool Pause()
        {
            mCommunicator.Request("\"Player.PlayPause\", \"params\": { \"playerid\": 0 , \"play\": false}, \"id\": 0}");
            return true;
        }

        private bool Next()
        {
            mCommunicator.Request("\"Player.GoTo\", \"params\": { \"playerid\": 0 , \"to\": \"next\"}, \"id\": 0}");
            return true;
        }

        private bool Prev()
        {
            mCommunicator.Request("\"Player.GoTo\", \"params\": { \"playerid\": 0 , \"to\": \"previous\"}, \"id\": 0}");
            return true;
        }

        /// <summary>
        /// Success means only that the synchronous reply is non-null and contains no "error" text.
        /// </summary>
        private bool GetActivePlayerId(ref int tId)
        {
            var cRes = mCommunicator.Request("\"Player.GetActivePlayers\", \"id\": \"AudioGetItem\"}", true);
            return !ContainsError(cRes);
        }

        public bool ShowUserInfo(UserInfo tUserInfo)
        {
            var cRequest = "\"GUI.ShowNotification\",\"params\":{";
            // Free text is escaped for both the JSON string and the URL query; the icon and
            // display time are inserted as they are.
            cRequest = cRequest + "\"title\":\"" + ToRequestText(tUserInfo.Title) + "\",";
            cRequest = cRequest + "\"message\":\"" + ToRequestText(tUserInfo.Info) + "\",";
            cRequest = cRequest + "\"image\":\"" + SurfaceHelper.ToXBMCImage(tUserInfo.InfoIcon) + "\",";
            cRequest = cRequest + "\"displaytime\":" + tUserInfo.TimeOutTime;
            cRequest = cRequest + "},\"id\":0}";

            var cRes = mCommunicator.Request(cRequest, true);

            return !ContainsError(cRes);
        }

        public bool GetCurrentAudioPlayItem(ref MediaInfo tMediaInfo)
        {
            // The reply is searched as plain text rather than parsed as JSON, so the extraction
            // below depends on the order of keys in the reply.
            var cRes = mCommunicator.Request("\"Player.GetItem\", \"params\": { \"properties\": [\"title\", \"album\", \"artist\", \"duration\", \"thumbnail\", \"file\", \"fanart\", \"streamdetails\"], \"playerid\": 0 }, \"id\": \"AudioGetItem\"}", true);
            if (ContainsError(cRes)) return false;

            // For the reply text "artist":["A","B"], the extraction starts after artist":[" and
            // stops at the first "], giving A","B.
            tMediaInfo.Artist = GetSubstring(cRes, "artist\":[\"", "\"]");
            // Title is cut off at the following "type" key, and album at the following "artist"
            // key, so either one comes back empty if that key does not follow.
            tMediaInfo.Title = GetSubstring(cRes, "title\":\"", "\",\"type");
            tMediaInfo.Album = GetSubstring(cRes, "album\":\"", "\",\"artist");


            return true;
        }

        private string GetSubstring(string tFullString, string tStart, string tEnd)
        {
            int StartTag = tFullString.IndexOf(tStart) + tStart.Length;
            if (StartTag < tStart.Length) return string.Empty; // no such field, e.g. an empty artist list
            // EndTag is a length, not a position. If tStart is found at 10 with a length of 8,
            // StartTag is 18, and an end match at 25 gives a length of 7. A missing end gives a
            // negative value.
            int EndTag = tFullString.IndexOf(tEnd, StartTag) - StartTag;
            if (EndTag < 0) return string.Empty;
            string cRetString = tFullString.Substring(StartTag, EndTag);
            return cRetString;
        }

        #region private

        private bool ContainsError(string tStringToCheck)
        {
            // A null reply, which comes from an async send, a timeout or a caught failure, counts
            // as an error. So does any reply that contains lowercase "error" anywhere.
            if (tStringToCheck == null || tStringToCheck.Contains("error")) return true;
            return false;
        }

        private static string ToRequestText(object tValue)
        {
            var cText = Convert.ToString(tValue);
            if (string.IsNullOrEmpty(cText)) return string.Empty;
            // Backslashes are doubled first so that the backslashes added for quotes are not
            // doubled again. For example, a"b becomes a\"b and then a%5C%22b.
            return Uri.EscapeDataString(cText.Replace("\\", "\\\\").Replace("\"", "\\\""));
        }
        #endregion private
    }
}
