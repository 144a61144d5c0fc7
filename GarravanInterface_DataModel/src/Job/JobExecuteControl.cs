/*
 * A job that carries one eControls value together with two info strings, all set once at
 * construction. Unlike JobSendMessage, it has no priority.
 */
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel.Job
{
    /// <summary> hands a control to the surface controller </summary>
    public class JobExecuteControl : iJob
    {
        public JobExecuteControl(eControls surfaceControl, string workingInfo, string generalInfo)
        {
            SurfaceControl = surfaceControl;
            WorkingInfo = workingInfo;
            GeneralInfo = generalInfo;
        }

        public eControls SurfaceControl { get; private set; }
        public string WorkingInfo { get; private set; }
        public string GeneralInfo { get; private set; }
    }
}
