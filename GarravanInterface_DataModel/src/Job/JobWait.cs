namespace GarravanInterface_DataModel.Job
{
    /// <summary> waits before the next job of a list </summary>
    public class JobWait : iJob
    {
        public JobWait(string workingInfo, int timeToWait)
        {
            WorkingInfo = workingInfo;
            // No range check is made here, so zero or negative values pass.
            TimeToWait = timeToWait;
        }

        public string WorkingInfo { get; private set; }
        public int TimeToWait { get; private set; }
    }
}
