using System;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Events;
using GarravanInterface_DataModel.Job;

namespace BravaTia
{
    /// <summary> Logic's test hook: gets the log, the job queue and the message input; it starts nothing </summary>
    internal class LogicTest
    {
        /// <summary>
        /// None of the three arguments is kept, so constructing this has no side effects.
        /// </summary>
        public LogicTest(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, IBusMessageEventHandler onNewIBusMessage)
        {
        }
    }
}
