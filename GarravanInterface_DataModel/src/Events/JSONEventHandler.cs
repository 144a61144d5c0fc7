/*
 * Event type that carries one JSONRequest to its subscribers in a read-only field set by the
 * constructor.
 */
using System;
using GarravanInterface_DataModel.JSON;

namespace GarravanInterface_DataModel.Events
{
    public delegate void JSONEventHandler(object tSender, JSONEventArgs tArgs);

    public class JSONEventArgs : EventArgs
    {
        public readonly JSONRequest JsonRequest;

        public JSONEventArgs(JSONRequest tJsonRequest)
        {
            JsonRequest = tJsonRequest;
        }
    }
}
