/*
 * An immutable log entry: text, level and sender. The field initializer stamps it with the local
 * time before the constructor body runs.
 */
using System;
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel
{
    public class LogMessage
    {
        public readonly string LogText;
        public readonly eLogLvl LogLvl;
        public readonly string SenderInfo;
        public readonly DateTime DateTime = DateTime.Now;

        public LogMessage(string logText, eLogLvl logLvl, string senderInfo)
        {
            LogText = logText;
            LogLvl = logLvl;
            SenderInfo = senderInfo;
        }
    }
}
