/*
 * Contract for the hardware side. It exposes SSH login values and events for incoming bus messages
 * and log entries. It also offers Start, queuing of send jobs, switching activation, and setting
 * the date and time, which reports success as a bool.
 */
using System;
using GarravanInterface_DataModel.Events;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel
{
    public interface iHardwareController
    {
        string SSHName { get; }
        string SSHPassword { get; }
        string SSHIpAdress { get; }

        event IBusMessageEventHandler OnNewIBusMessage;
        event LogEventHandler OnNewLogMessage;

        void Start();
        void AddJob(JobSendMessage tJob);
        void Activate(bool tValue);
        bool SetDateAndTime(DateTime tDateTime);
    }
}
