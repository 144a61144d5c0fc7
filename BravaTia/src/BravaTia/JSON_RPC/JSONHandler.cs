/*
 * Owns a JSONServer that it starts during construction. Each parsed request is forwarded to every
 * registered JSONAction whose ClassName equals the request's class name. Replies are written back
 * through SendResponse on the same server.
 */
using System;
using System.Collections.Generic;

using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Events;
using GarravanInterface_DataModel.JSON;

namespace BravaTia.JSON_RPC
{
    public class JSONHandler
    {
        private JSONServer                  _jsonServer;

        public string                   CLASS_NAME;
        private Action<LogMessage>      _writeLogFile;

        /// <summary>
        /// Duplicates are allowed, and every matching entry receives the request.
        /// </summary>
        private List<JSONAction>        _jsonActionList = new List<JSONAction>();

        public JSONHandler(Action<LogMessage>  writeLogFile)
        {
            if (writeLogFile == null)
            {
                throw new ArgumentNullException("writeLogFile");
            }

            CLASS_NAME          =  typeof(JSONHandler).ToString();
           
            _writeLogFile       = writeLogFile;
            
            _jsonServer = new JSONServer(_writeLogFile);
            // The handler is subscribed before Start, so the first request is delivered too.
            _jsonServer.OnNewJSONRequest += _jsonServer_OnNewJSONRequest;
            _jsonServer.Start();
            
            _writeLogFile(new LogMessage(CLASS_NAME + " Instance", eLogLvl.Verbose, CLASS_NAME + ".ctor"));
        }

        public void AddJSONAction(JSONAction jsonAction)
        {
            _jsonActionList.Add(jsonAction);
        }

        public void SendResponse(string response)
        {
            _jsonServer.SendResponse(response);
        }

        #region [--EventHandler--]
        /// <summary>
        /// Runs on the listener's callback thread. The class names are compared with ordinal string
        /// equality; if nothing matches, the request is dropped.
        /// </summary>
        private void _jsonServer_OnNewJSONRequest(object tSender, JSONEventArgs tArgs)
        {
            var jsonRequest   = tArgs.JsonRequest;

            var actions = _jsonActionList.FindAll(x => x.ClassName == tArgs.JsonRequest.ClassName);

            foreach(var item in actions)
            {
                item.CheckRequest(jsonRequest);
            }

        }
        #endregion
        
    }
}
