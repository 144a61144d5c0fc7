/*
 * Unfolds the mirrors on a lock-state change, and is the base for other actions that react to that
 * same change by overriding Execute. CarIsUnlocked starts true and is set from outside; only a
 * real change counts, and onCarOpen or onCarClose picks which direction runs Execute.
 */
using System;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> unfolds the mirrors when the car is opened or closed, as set </summary>
    public class ActionExpandMirrors : ActionBase
    {
        protected readonly iCarModel _carModel;
        private readonly bool _onCarOpen;
        private readonly bool _onCarClose;
        private bool _carIsUnlocked = true;

        public ActionExpandMirrors(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, iCarModel carModel, bool onCarOpen, bool onCarClose)
            : this(writeLogFile, addJobToQueue, carModel, onCarOpen, onCarClose, typeof(ActionExpandMirrors).ToString())
        {
        }

        /// <summary>
        /// Lets subclasses log and queue under their own type name.
        /// </summary>
        protected ActionExpandMirrors(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, iCarModel carModel, bool onCarOpen, bool onCarClose, string className)
            : base(writeLogFile, addJobToQueue, className)
        {
            _carModel = carModel;
            _onCarOpen = onCarOpen;
            _onCarClose = onCarClose;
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
                // E.g. with onCarOpen true and onCarClose false, going from false to true runs
                // Execute, while going from true to false only stores the state.
                if (value ? _onCarOpen : _onCarClose)
                {
                    Execute();
                }
            }
        }

        protected virtual void Execute()
        {
            Send(_carModel.UnfoldMirrors, "unfold mirrors");
        }
    }
}
