/*
 * Event type that hands one received bus message to subscribers, such as
 * iHardwareController.OnNewIBusMessage, in a read-only field.
 */
using System;

namespace GarravanInterface_DataModel.Events
{
    public delegate void IBusMessageEventHandler(object tSender, IBusMessageEventArgs tArgs);

    public class IBusMessageEventArgs : EventArgs
    {
        public readonly iIBusMessage IBusMessage;

        public IBusMessageEventArgs(iIBusMessage tIBusMessage)
        {
            IBusMessage = tIBusMessage;
        }
    }
}
