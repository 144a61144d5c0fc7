using System;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> folds the mirrors when the car is opened or closed, as set </summary>
    public class ActionCollapseMirrors : ActionExpandMirrors
    {
        public ActionCollapseMirrors(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, iCarModel carModel, bool onCarOpen, bool onCarClose)
            : base(writeLogFile, addJobToQueue, carModel, onCarOpen, onCarClose, typeof(ActionCollapseMirrors).ToString())
        {
        }

        /// <summary>
        /// Same open or close trigger as the base; only the sent list differs.
        /// </summary>
        protected override void Execute()
        {
            Send(_carModel.FoldMirrors, "fold mirrors");
        }
    }
}
