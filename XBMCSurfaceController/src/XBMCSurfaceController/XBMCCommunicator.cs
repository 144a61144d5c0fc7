/*
 * Sends JSON-RPC commands to the media center as HTTP GET requests, with the JSON placed unescaped
 * in the query string of /jsonrpc. Request writes the opening jsonrpc and method keys, and the
 * caller supplies the quoted method name and the rest of the object, including the closing brace.
 * In synchronous mode it blocks and returns the reply body. Otherwise it fires the request and
 * returns null, and the callback closes the response.
 */
using System;
using System.Net;
using System.Text;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;
using System.IO;

namespace GarnoNia
{
    public class XBMC_Communicator
    {
        #region private VAR

        /// <summary>
        /// All logging goes through this delegate; XBMC_Controls routes it into BackgroundWorker
        /// progress reports.
        /// </summary>
        private readonly Action<LogMessage> WriteLogFile;

        #endregion private VAR

        #region cst

        public XBMC_Communicator(Action<LogMessage> tWriteLogFile)
        {
            WriteLogFile = tWriteLogFile;
        }

        #endregion cst

        #region public FUNC

        public string Request(string tControl, bool tRequestRequired = false)
        {
            HttpWebRequest cHttpRequest = null;
            string cAnswer = default(string);

            var cRequest = String.Format("http://{0}:{1}/jsonrpc?request=", Config.XBMCAddress, Config.XBMCPort);
            cRequest = cRequest + "{\"jsonrpc\": \"2.0\", \"method\": ";
            // For example, a tControl of "Input.Up", "id": 0} produces request={"jsonrpc": "2.0",
            // "method": "Input.Up", "id": 0}.
            cRequest = cRequest + tControl;

            try
            {
                cHttpRequest = (HttpWebRequest)WebRequest.Create(cRequest);
                if (tRequestRequired)
                {
                    WriteLogFile(new LogMessage("Try Request sync: " + cRequest, eLogLvl.DEBUG, "GarnoNia.cXBMC_Communicator.Request"));
                    // The 1000 ms timeout limits how long GetResponse can block the worker thread.
                    cHttpRequest.Timeout = 1000;
                    using (var cHttpResponse = (HttpWebResponse)cHttpRequest.GetResponse())
                    using (var cSr = new StreamReader(cHttpResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        cAnswer = cSr.ReadToEnd();
                    }
                    WriteLogFile(new LogMessage("Done Request sync, got: " + cAnswer, eLogLvl.GOOD, "GarnoNia.cXBMC_Communicator.Request"));
                }
                else
                {
                    cHttpRequest.Method = "GET";
                    WriteLogFile(new LogMessage("Try Request async: " + cRequest, eLogLvl.DEBUG, "GarnoNia.cXBMC_Communicator.Request"));
                    // The call returns at once and cAnswer stays null, so asynchronous callers get
                    // no reply text.
                    cHttpRequest.BeginGetResponse(HandleRecievedData, cHttpRequest);
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                // Only web and IO failures are handled here, and they return null. Other
                // exceptions reach the caller, where the worker loop logs them.
                WriteLogFile(new LogMessage("Error sending Request " + ex.Message, eLogLvl.ERROR, "GarnoNia.cXBMC_Communicator.Request"));
            }

            return cAnswer;
        }

        private void HandleRecievedData(IAsyncResult result)
        {
            try
            {
                var cHttpRequest = (HttpWebRequest)result.AsyncState;
                // Closing the response releases the connection. A failed reply is dropped because
                // nothing waits for it.
                cHttpRequest.EndGetResponse(result).Close();
            }
            catch (WebException)
            {
            }
        }

        #endregion public FUNC
    }
}
