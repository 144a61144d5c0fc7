/*
 * Wraps one bus message as a job with two info strings and a priority. Every argument except the
 * message is optional, so a bare message gets empty info and ePrio.Low, which is also NORMAL.
 */
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel.Job
{
    /// <summary> puts a message on the bus </summary>
    public class JobSendMessage : iJob
    {
        public JobSendMessage(iIBusMessage iBusMessage, string workingInfo = "", string generalInfo = "", ePrio prio = ePrio.Low)
        {
            IBusMessage = iBusMessage;
            WorkingInfo = workingInfo;
            GeneralInfo = generalInfo;
            Prio = prio;
        }

        public iIBusMessage IBusMessage { get; private set; }
        public string WorkingInfo { get; private set; }
        public string GeneralInfo { get; private set; }
        public ePrio Prio { get; private set; }
    }
}
