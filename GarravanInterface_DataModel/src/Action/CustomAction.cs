/*
 * Runs a configured job list on a background worker once every enable condition has matched some
 * received message, in any order and across several messages. A match of any disable condition
 * clears all enable conditions and skips the rest of that message. Jobs are queued in list order;
 * JobWait entries are not queued but sleep the worker, so they space the queued jobs out in time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> runs its job list once all enable conditions are met; a disable condition sets them back </summary>
    public class CustomAction : ActionBase
    {
        private readonly string _actionName;
        private readonly List<iJob> _jobList;
        private readonly List<Condition> _enableConditionList;
        private readonly List<Condition> _disableConditionList;
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        public CustomAction(string actionName, Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, List<iJob> jobList,
            List<Condition> enableConditionList, List<Condition> disableConditionList)
            : base(writeLogFile, addJobToQueue, typeof(CustomAction) + "." + actionName)
        {
            _actionName = actionName;
            _jobList = jobList;
            _enableConditionList = enableConditionList;
            _disableConditionList = disableConditionList;
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        public override void CheckCondition(iIBusMessage iBusMessage)
        {
            if (_disableConditionList.Any(x => x.Matches(iBusMessage)))
            {
                WriteLogFile(new LogMessage("disabled by " + iBusMessage.MessageString, eLogLvl.DEBUG, _className));
                // Disable is checked first, so a message that matches both lists only resets.
                _enableConditionList.ForEach(x => x.IsMet = false);
                return;
            }

            foreach (var tCondition in _enableConditionList.Where(x => x.Matches(iBusMessage)))
            {
                tCondition.IsMet = true;
            }

            // Conditions are cleared before the worker starts, so the next run needs every
            // condition met anew; while the worker is busy, met conditions stay set and can fire
            // with the first message after it finishes. An empty enable list makes All true, so
            // any message that does not disable starts a run when the worker is idle.
            if (_enableConditionList.All(x => x.IsMet) && !_worker.IsBusy)
            {
                _enableConditionList.ForEach(x => x.IsMet = false);
                WriteLogFile(new LogMessage("all conditions met --> run " + _actionName, eLogLvl.INFO, _className));
                _worker.RunWorkerAsync();
            }
        }

        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            foreach (var tJob in _jobList)
            {
                WriteLogFile(new LogMessage(tJob.WorkingInfo, eLogLvl.DEBUG, _className));
                if (tJob is JobWait)
                {
                    Thread.Sleep((tJob as JobWait).TimeToWait);
                }
                else
                {
                    AddJobToQueue(tJob);
                }
            }
            e.Result = _actionName + " done";
        }
    }
}
