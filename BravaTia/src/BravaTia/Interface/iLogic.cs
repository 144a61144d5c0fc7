/*
 * The logic's contract: it writes log messages, raises surface-control events, and can be started.
 */
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Events;

namespace BravaTia.Interface
{
    public interface iLogic
    {
        void WriteLogFile(LogMessage logMessage);
        event ControlEventHandler OnSurfaceControl;
        void Start();
    }
}
