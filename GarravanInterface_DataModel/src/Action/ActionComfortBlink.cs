/*
 * Turns an indicator telegram into a timed blink on a background worker: the matching side's
 * messages are queued, the worker sleeps for the blinking time, then the lights-off messages are
 * queued. While a run is busy, further indicator telegrams are dropped, so a second touch neither
 * extends nor restarts the blink.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> a touch of the indicator blinks that side for the blinking time </summary>
    public class ActionComfortBlink : ActionBase
    {
        private readonly iCarModel _carModel;
        /// <summary>
        /// Milliseconds, as passed to Thread.Sleep; e.g. 3000 keeps the side blinking about 3 s
        /// before LightsOff is queued.
        /// </summary>
        private readonly int _blinkingTime;
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        public ActionComfortBlink(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, iCarModel carModel, int blinkingTime)
            : base(writeLogFile, addJobToQueue, typeof(ActionComfortBlink).ToString())
        {
            _carModel = carModel;
            _blinkingTime = blinkingTime;
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        public override void CheckCondition(iIBusMessage iBusMessage)
        {
            if (_worker.IsBusy)
            {
                return;
            }
            if (iBusMessage.TelegramEnum == eTelegram.IndicatorLeft)
            {
                // The side's message list rides in as the worker argument and is cast back in
                // DoWork.
                _worker.RunWorkerAsync(_carModel.IndicatorLeftOn);
            }
            else if (iBusMessage.TelegramEnum == eTelegram.IndicatorRight)
            {
                _worker.RunWorkerAsync(_carModel.IndicatorRightOn);
            }
        }

        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Send((List<iIBusMessage>)e.Argument, "comfort blink");
            Thread.Sleep(_blinkingTime);
            Send(_carModel.LightsOff, "comfort blink done --> lights off");
        }
    }
}
