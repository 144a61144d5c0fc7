using System;
using System.Net;

using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Events;

namespace BravaTia.JSON_RPC
{
    internal class JSONServer
    {
        public string               CLASS_NAME;
        private Action<LogMessage>  _writeLogFile;

        public JSONServer(Action<LogMessage> writeLogFile)
        {
            if(writeLogFile == null)
            {
                throw new ArgumentNullException("writeLofFile");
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
            httpListener.Prefixes.Add  ("http://+:44000/jsonrpc/");
            httpListener.Start();
            httpListener.BeginGetContext(ListenerCallback, httpListener);

            _writeLogFile(new LogMessage("JSON Server Online", eLogLvl.Verbose, methodeName));
        }
        
        private void ListenerCallback(IAsyncResult Result)
        {
            var methodeName = CLASS_NAME + ".ListenerCallback";
            var listener    = (HttpListener)Result.AsyncState;
            var context     = listener.EndGetContext(Result);
            
            String url      = context.Request.Url.ToString();

            _writeLogFile(new LogMessage("got new Message: '" + url + "'", eLogLvl.Verbose, methodeName));
            var jsonReguest = JSONHelper.JsonRequest(url);
            if (jsonReguest != null)
            {
                FireOnNewJSONRequest(new JSONEventArgs(jsonReguest));
            }

            listener.BeginGetContext(ListenerCallback, listener);
        }

        public event JSONEventHandler OnNewJSONRequest;
        private void FireOnNewJSONRequest(JSONEventArgs tArgs)
        {
            if (OnNewJSONRequest != null)
            {
                OnNewJSONRequest(this, tArgs);
            }
        }
    }

}
