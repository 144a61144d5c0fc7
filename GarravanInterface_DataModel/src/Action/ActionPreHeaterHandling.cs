/*
 * Starts the pre-heater when two CarIsLocked telegrams arrive less than 5 s apart, and stops it
 * when CarIsUnlocked goes from false to true while it is on. The lock state is set from outside,
 * and only a real change is acted on.
 */
using System;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> the key's lock button twice within 5 s starts the pre-heater; opening the car stops it </summary>
    public class ActionPreHeaterHandling : ActionBase
    {
        private readonly iCarModel _carModel;
        private DateTime _lastLock = DateTime.MinValue;
        private bool _preHeaterOn;
        private bool _carIsUnlocked = true;

        public ActionPreHeaterHandling(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, iCarModel carModel)
            : base(writeLogFile, addJobToQueue, typeof(ActionPreHeaterHandling).ToString())
        {
            _carModel = carModel;
        }

        public bool CarIsUnlocked
        {
            get { return _carIsUnlocked; }
            set
            {
                if (_carIsUnlocked == value)
                {
                    return;
                }
                _carIsUnlocked = value;
                if (value && _preHeaterOn)
                {
                    Send(_carModel.PreHeaterOff, "car open --> pre-heater off");
                    _preHeaterOn = false;
                }
            }
        }

        public override void CheckCondition(iIBusMessage iBusMessage)
        {
            if (iBusMessage.TelegramEnum != eTelegram.CarIsLocked)
            {
                return;
            }
            // DateTime.MinValue as the start makes the first lock only store its time; e.g. locks
            // at 0 s and 3 s start the heater, while with locks at 0 s and 6 s the second only
            // opens a new window.
            if (DateTime.Now - _lastLock < TimeSpan.FromSeconds(5))
            {
                Send(_carModel.PreHeaterOn, "locked twice --> pre-heater on");
                _preHeaterOn = true;
                // Reset so that a third lock right after does not fire again but opens a new
                // window.
                _lastLock = DateTime.MinValue;
                return;
            }
            _lastLock = DateTime.Now;
        }
    }
}
