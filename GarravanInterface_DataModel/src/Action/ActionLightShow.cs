/*
 * Replaces the mirror move with a blink sequence on a background worker: each time the inherited
 * CarIsUnlocked setter calls Execute, the worker queues left, right, left, right indicator
 * messages with a pause after each, then queues lights off.
 */
using System;
using System.ComponentModel;
using System.Threading;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> blinks left, right, left, right when the car is opened or closed, as set (the turn that ActionExpandMirrors watches) </summary>
    public class ActionLightShow : ActionExpandMirrors
    {
        private readonly int _enableTimeFactor;
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        public ActionLightShow(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, iCarModel carModel, int enableTimeFactor, bool onCarOpen, bool onCarClose)
            : base(writeLogFile, addJobToQueue, carModel, onCarOpen, onCarClose, typeof(ActionLightShow).ToString())
        {
            _enableTimeFactor = enableTimeFactor;
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        protected override void Execute()
        {
            // A change that arrives while a show is running is ignored rather than queued.
            if (!_worker.IsBusy)
            {
                _worker.RunWorkerAsync();
            }
        }

        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            foreach (var tMessages in new[] { _carModel.IndicatorLeftOn, _carModel.IndicatorRightOn, _carModel.IndicatorLeftOn, _carModel.IndicatorRightOn })
            {
                Send(tMessages, "light show");
                // The factor counts half-seconds: a factor of 2 waits 1000 ms per step, so the
                // four steps take about 4 s before LightsOff.
                Thread.Sleep(_enableTimeFactor * 500);
            }
            Send(_carModel.LightsOff, "light show done --> lights off");
        }
    }
}
