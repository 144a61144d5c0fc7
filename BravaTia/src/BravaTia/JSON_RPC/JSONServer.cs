/*
 * Listens for HTTP requests on port 44000 under /jsonrpc/, URL-decodes the raw URL, parses it with
 * JSONHelper and raises OnNewJSONRequest for each request that parses. Requests are handled one at
 * a time, because the callback re-arms BeginGetContext only after handling and closing the current
 * response. The context is kept in a field so that SendResponse, called from an event handler,
 * writes to the request currently being handled.
 */
using System;
using System.Net;
using System.Text;

using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Events;

namespace BravaTia.JSON_RPC
{
    internal class JSONServer
    {
        public string               CLASS_NAME;
        private Action<LogMessage>  _writeLogFile;
        /// <summary>
        /// Overwritten by each incoming request.
        /// </summary>
        private HttpListenerContext _context;

        public JSONServer(Action<LogMessage> writeLogFile)
        {
            if(writeLogFile == null)
            {
                throw new ArgumentNullException("writeLogFile");
            }
           
            CLASS_NAME = typeof(JSONServer).ToString();
                
            _writeLogFile = writeLogFile; 
            _writeLogFile(new LogMessage(CLASS_NAME + " Instance", eLogLvl.Verbose, CLASS_NAME + ".ctor"));
        }

        public void Start()
        {
            var methodeName = CLASS_NAME + ".Start";

            _writeLogFile(new LogMessage("Start JSON Server", eLogLvl.Verbose, methodeName));
            var httpListener                   = new HttpListener();
            // The "+" wildcard accepts requests addressed to any host name on this port.
            httpListener.Prefixes.Add  ("http://+:44000/jsonrpc/");
            httpListener.Start();
            // Accepting is asynchronous, so ListenerCallback runs on a thread-pool thread.
            httpListener.BeginGetContext(ListenerCallback, httpListener);

            _writeLogFile(new LogMessage("JSON Server Online", eLogLvl.Verbose, methodeName));
        }
        
        private void ListenerCallback(IAsyncResult Result)
        {
            var methodeName = CLASS_NAME + ".ListenerCallback";
            var listener    = (HttpListener)Result.AsyncState;
            var context     = listener.EndGetContext(Result);
            _context        = context;
            
            // The request is taken from the URL rather than the body. Decoding turns %22 into
            // quotes, which the JSONHelper patterns need.
            String url      = WebUtility.UrlDecode(context.Request.RawUrl);

            _writeLogFile(new LogMessage("got new Message: '" + url + "'", eLogLvl.Verbose, methodeName));
            var jsonReguest = JSONHelper.JsonRequest(url);
            if (jsonReguest != null)
            {
                // Handler exceptions are logged so the response is still closed and listening
                // continues.
                try
                {
                    FireOnNewJSONRequest(new JSONEventArgs(jsonReguest));
                }
                catch (Exception ex)
                {
                    _writeLogFile(new LogMessage("Error handling '" + url + "': " + ex.Message, eLogLvl.ERROR, methodeName));
                }
            }
            // Closed even when the URL didn't parse; the client then gets an empty response.
            context.Response.Close();

            // Re-arming only here is what limits the server to one request at a time.
            listener.BeginGetContext(ListenerCallback, listener);
        }

        /// <summary> writes the reply to the request being handled </summary>
        public void SendResponse(string response)
        {
            // Only output written while OnNewJSONRequest handlers run reaches the client, because
            // the response is closed right after they return.
            var tBuffer = Encoding.UTF8.GetBytes(response);
            _context.Response.OutputStream.Write(tBuffer, 0, tBuffer.Length);
        }

        public event JSONEventHandler OnNewJSONRequest;
        private void FireOnNewJSONRequest(JSONEventArgs tArgs)
        {
            // With no subscribers the event is null and nothing is raised.
            if (OnNewJSONRequest != null)
            {
                OnNewJSONRequest(this, tArgs);
            }
        }
    }

}
