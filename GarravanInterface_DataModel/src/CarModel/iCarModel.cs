using System.Collections.Generic;

namespace GarravanInterface_DataModel.CarModel
{
    /// <summary> the messages that differ from car to car, each a list sent in order </summary>
    public interface iCarModel
    {
        /// <summary>
        /// Each list is sent by ActionBase.Send as one job per message, in order. An empty list
        /// sends nothing but is still logged.
        /// </summary>
        List<iIBusMessage> LockCar { get; }
        List<iIBusMessage> UnlockCar { get; }
        List<iIBusMessage> FoldMirrors { get; }
        List<iIBusMessage> UnfoldMirrors { get; }
        List<iIBusMessage> IndicatorLeftOn { get; }
        List<iIBusMessage> IndicatorRightOn { get; }
        List<iIBusMessage> LightsOff { get; }
        List<iIBusMessage> PreHeaterOn { get; }
        List<iIBusMessage> PreHeaterOff { get; }
    }
}
