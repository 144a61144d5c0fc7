/*
 * Caches the text of OBC values as ObcValue telegrams arrive, keyed by the value id in data byte
 * 1, and serves them by name through ExcecuteMethode. Each Get also queues a request for that id,
 * so the text returned is the one stored before the call, and the fresh one lands later through
 * CheckCondition.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> keeps the OBC values the IKE sends and answers OBC.Get with them </summary>
    public class ActionObcHandling : ActionBase
    {
        /// <summary>
        /// Maps the names accepted as the Get parameter to value ids; any other name returns an
        /// empty string and sends nothing.
        /// </summary>
        private static readonly Dictionary<string, byte> OBC_VALUE_IDS = new Dictionary<string, byte>
        {
            { "Time", 0x01 }, { "Date", 0x02 }, { "OutsideTemp", 0x03 }, { "Consumption1", 0x04 }, { "Consumption2", 0x05 },
            { "Range", 0x06 }, { "Distance", 0x07 }, { "Arrival", 0x08 }, { "Limit", 0x09 }, { "AverageSpeed", 0x0A }, { "Timer", 0x0E }
        };

        private readonly ConcurrentDictionary<byte, string> _obcValues = new ConcurrentDictionary<byte, string>();

        public ActionObcHandling(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, iCarModel carModel, string sshAddress, string user, string password)
            : base(writeLogFile, addJobToQueue, typeof(ActionObcHandling).ToString())
        {
        }

        public bool PiIsActive { get; set; }

        public override void CheckCondition(iIBusMessage iBusMessage)
        {
            if (iBusMessage.TelegramEnum != eTelegram.ObcValue || iBusMessage.Data.Count < 3)
            {
                return;
            }
            // The text starts at data byte 3; e.g. data 24 03 00 '2' '1' stores "21" under id 03,
            // while exactly 3 data bytes store an empty string.
            _obcValues[iBusMessage.Data[1]] = Encoding.ASCII.GetString(iBusMessage.Data.Skip(3).ToArray());
            WriteLogFile(new LogMessage(string.Format("OBC value {0:X2}: '{1}'", iBusMessage.Data[1], _obcValues[iBusMessage.Data[1]]), eLogLvl.DEBUG, _className));
        }

        /// <summary> "Get" returns the last text of the value and asks the IKE for a fresh one </summary>
        public string ExcecuteMethode(string methodeName, string paramz)
        {
            byte tId;
            if (methodeName != "Get" || !OBC_VALUE_IDS.TryGetValue(paramz, out tId))
            {
                return string.Empty;
            }
            Send(new List<iIBusMessage> { new IBusMessage(0x3B, 0x80, new List<byte> { 0x41, tId, 0x01 }) }, "request OBC value " + paramz);

            string tValue;
            // An id that has not arrived yet reads as an empty string, even though its request has
            // just been queued.
            return _obcValues.TryGetValue(tId, out tValue) ? tValue : string.Empty;
        }
    }
}
