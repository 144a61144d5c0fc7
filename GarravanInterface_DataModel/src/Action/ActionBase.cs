/*
 * Base of the actions: it holds the log and job-queue callbacks given by its creator, and Send
 * turns a message list into one INFO log line followed by one queued JobSendMessage per message,
 * in list order. Subclasses override CheckCondition to react to bus messages and attach the two
 * Worker_ handlers to their BackgroundWorkers, so progress states and the end of background work
 * are logged through the same callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    public class ActionBase : ConfigBase, iAction
    {
        /// <summary>
        /// Used as the caller name in every log line and queued job; subclasses pass their own type
        /// name.
        /// </summary>
        protected readonly string _className;
        private readonly Action<LogMessage> _writeLogFile;
        private readonly Action<iJob> _addJobToQueue;

        public ActionBase(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, string className)
        {
            _writeLogFile = writeLogFile;
            _addJobToQueue = addJobToQueue;
            _className = className;
        }

        public virtual void CheckCondition(iIBusMessage iBusMessage)
        {
        }

        protected void WriteLogFile(LogMessage logMessage)
        {
            _writeLogFile(logMessage);
        }

        protected void AddJobToQueue(iJob job)
        {
            _addJobToQueue(job);
        }

        /// <summary> logs and sends the messages in order </summary>
        protected void Send(List<iIBusMessage> messages, string workingInfo)
        {
            WriteLogFile(new LogMessage(workingInfo, eLogLvl.INFO, _className));
            foreach (var tMessage in messages)
            {
                AddJobToQueue(new JobSendMessage(tMessage, workingInfo, _className));
            }
        }

        protected void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            WriteLogFile(e.UserState as LogMessage);
        }

        protected void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var tMethodeName = _className + ".Worker_RunWorkerCompleted";

            // Error is checked first because reading Result after a failed run throws; a run that
            // ends with a null Result and no error logs nothing.
            if (e.Error != null)
            {
                WriteLogFile(new LogMessage(sender + " ErrorMessage: " + e.Error.Message + " CallStack: " + e.Error.StackTrace, eLogLvl.ERROR, tMethodeName));
            }
            else if (e.Result != null)
            {
                WriteLogFile(new LogMessage(e.Result.ToString(), eLogLvl.DEBUG, tMethodeName));
            }
        }
    }
}
