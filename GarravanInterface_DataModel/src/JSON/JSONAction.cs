/*
 * Answers one JSON-RPC request. The injected method gets the request's Methode and its params
 * joined by commas, with every double quote removed. Its string result is logged at DEBUG level
 * and returned as a JSON-RPC 2.0 response carrying the request's id.
 */
using System;
using System.Web;
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel.JSON
{
    /// <summary> answers the requests of one ClassName with its methode </summary>
    public class JSONAction
    {
        private readonly Func<string, string, string> _methode;
        private readonly Action<LogMessage> _writeLogFile;
        private readonly Action<string> _sendResponse;

        public JSONAction(Func<string, string, string> methode, Action<LogMessage> writeLogFile, string className, Action<string> sendResponse)
        {
            _methode = methode;
            _writeLogFile = writeLogFile;
            ClassName = className;
            _sendResponse = sendResponse;
        }

        public string ClassName { get; private set; }

        public void CheckRequest(JSONRequest jsonRequest)
        {
            // For example, params "a" and b reach the method as a,b.
            var tResult = _methode(jsonRequest.Methode, string.Join(",", jsonRequest.Params).Replace("\"", ""));
            _writeLogFile(new LogMessage(string.Format("{0}.{1} --> '{2}'", ClassName, jsonRequest.Methode, tResult), eLogLvl.DEBUG, typeof(JSONAction) + ".CheckRequest"));
            // JavaScriptStringEncode escapes quotes and backslashes in the result so the response
            // stays valid JSON. The id is written unquoted, as a number.
            _sendResponse(string.Format("{{\"jsonrpc\": \"2.0\", \"result\": \"{0}\", \"id\": {1}}}", HttpUtility.JavaScriptStringEncode(tResult), jsonRequest.Id));
        }
    }
}
