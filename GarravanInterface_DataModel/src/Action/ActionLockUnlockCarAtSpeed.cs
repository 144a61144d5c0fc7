/*
 * Locks the car once Speed reaches the close threshold and unlocks it only when this action did
 * the locking, either when Speed drops below the open threshold or when the ignition goes to
 * KeyOff. The setters drive everything: each Speed or IgnitionState assignment re-checks the
 * rules, and CarIsUnlocked, which can also be set from outside, raises a change for bound targets.
 */
using System;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> locks the car at speed, and unlocks what it locked when slow again or the ignition is off </summary>
    public class ActionLockUnlockCarAtSpeed : ActionBase
    {
        private readonly iCarModel _carModel;
        private readonly int _thresholdClose;
        private readonly int _thresholdOpen;
        private bool _carIsUnlocked = true;
        /// <summary>
        /// Keeps a lock made by the driver from being undone here; only a lock sent by this action
        /// is ever unlocked.
        /// </summary>
        private bool _lockedByAction;
        private int _speed;
        private eIgnition _ignitionState;

        public ActionLockUnlockCarAtSpeed(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, iCarModel carModel, int thresholdClose, int thresholdOpen)
            : base(writeLogFile, addJobToQueue, typeof(ActionLockUnlockCarAtSpeed).ToString())
        {
            _carModel = carModel;
            _thresholdClose = thresholdClose;
            _thresholdOpen = thresholdOpen;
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
                RaiseOnPropertyChanged("CarIsUnlocked");
            }
        }

        public int Speed
        {
            get { return _speed; }
            set
            {
                _speed = value;
                // E.g. with close 20 and open 10: speed 20 locks, 15 keeps it locked, and 9
                // unlocks. Once locked, further high speeds do nothing because CarIsUnlocked is
                // false.
                if (_speed >= _thresholdClose && CarIsUnlocked)
                {
                    Send(_carModel.LockCar, "speed " + _speed + " --> lock car");
                    _lockedByAction = true;
                    CarIsUnlocked = false;
                }
                else if (_speed < _thresholdOpen && _lockedByAction)
                {
                    Unlock("speed " + _speed + " --> unlock car");
                }
            }
        }

        public eIgnition IgnitionState
        {
            get { return _ignitionState; }
            set
            {
                _ignitionState = value;
                if (_ignitionState == eIgnition.KeyOff && _lockedByAction)
                {
                    Unlock("ignition off --> unlock car");
                }
            }
        }

        private void Unlock(string workingInfo)
        {
            Send(_carModel.UnlockCar, workingInfo);
            _lockedByAction = false;
            CarIsUnlocked = true;
        }
    }
}
