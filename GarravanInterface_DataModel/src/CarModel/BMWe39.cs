/*
 * Gives the bus messages for each car action as lists parsed from hex-byte strings. The lock,
 * mirror and indicator lists are virtual so later models can replace them, while lights off and
 * the pre-heater stay shared. Each getter parses its strings on every call.
 */
using System.Collections.Generic;
using System.Linq;
using GarravanInterface_DataModel.Message;

namespace GarravanInterface_DataModel.CarModel
{
    /// <summary> BMW E39, also E34 and E36 </summary>
    public class BMWe39 : iCarModel
    {
        public virtual List<iIBusMessage> LockCar { get { return Messages("3F 00 0C 00 88 01"); } }
        public virtual List<iIBusMessage> UnlockCar { get { return Messages("3F 00 0C 00 0B 01"); } }
        public virtual List<iIBusMessage> FoldMirrors { get { return Messages("3F 00 0C 01 31 01", "3F 00 0C 02 31 01"); } }
        public virtual List<iIBusMessage> UnfoldMirrors { get { return Messages("3F 00 0C 01 30 01", "3F 00 0C 02 30 01"); } }
        public virtual List<iIBusMessage> IndicatorLeftOn { get { return Messages("3F D0 0C 00 00 80 00 00 00 00 00 00 00 00 00"); } }
        public virtual List<iIBusMessage> IndicatorRightOn { get { return Messages("3F D0 0C 00 00 40 00 00 00 00 00 00 00 00 00"); } }
        public List<iIBusMessage> LightsOff { get { return Messages("3F D0 9F"); } }
        public List<iIBusMessage> PreHeaterOn { get { return Messages("3B 80 41 12"); } }
        public List<iIBusMessage> PreHeaterOff { get { return Messages("3B 80 41 11"); } }

        /// <summary>
        /// Strings map one to one, in order, to messages through IBusMessageHelper.FromString.
        /// </summary>
        protected static List<iIBusMessage> Messages(params string[] messages)
        {
            return messages.Select(IBusMessageHelper.FromString).ToList<iIBusMessage>();
        }
    }
}
