/*
 * Replaces the lock, unlock, mirror and indicator messages for this model, and keeps BMWe39's
 * lights-off and pre-heater messages, which are not virtual there.
 */
using System.Collections.Generic;

namespace GarravanInterface_DataModel.CarModel
{
    public class BMWe46 : BMWe39
    {
        public override List<iIBusMessage> LockCar { get { return Messages("3F 00 0C 4F 01"); } }
        public override List<iIBusMessage> UnlockCar { get { return Messages("3F 00 0C 45 01"); } }
        /// <summary>
        /// Each mirror direction here is one message where BMWe39 sends two.
        /// </summary>
        public override List<iIBusMessage> FoldMirrors { get { return Messages("9B 51 6D 90"); } }
        public override List<iIBusMessage> UnfoldMirrors { get { return Messages("9B 51 6D A0"); } }
        public override List<iIBusMessage> IndicatorLeftOn { get { return Messages("3F D0 0C 00 00 00 00 20 00 24 06"); } }
        public override List<iIBusMessage> IndicatorRightOn { get { return Messages("3F D0 0C 00 00 00 00 C0 00 80 06"); } }
    }
}
