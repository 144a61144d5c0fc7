/*
 * Event type carrying one LogMessage, as raised by iHardwareController.OnNewLogMessage, in a
 * read-only field.
 */
using System;

namespace GarravanInterface_DataModel.Events
{
    public delegate void LogEventHandler(object tSender, LogEventArgs tArgs);

    public class LogEventArgs : EventArgs
    {
        public readonly LogMessage LogMessage;

        public LogEventArgs(LogMessage tLogMessage)
        {
            LogMessage = tLogMessage;
        }
    }
}
