using System;
using System.Linq;
using GarravanInterface_DataModel.Device;
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel.Message
{
    public static class IBusMessageHelper
    {
        /// <summary> the known telegram's message, or null where it has no bytes </summary>
        public static iIBusMessage GetTelegram(eTelegram telegram)
        {
            return KnownTelegrams.Get(telegram);
        }

        /// <summary> a message from its bytes in hex: "src dst data..." </summary>
        public static IBusMessage FromString(string bytes)
        {
            // Tokens are split on single spaces, so a double space leaves an empty token. An empty
            // or non-hex token throws.
            var tBytes = bytes.Split(' ').Select(x => Convert.ToByte(x, 16)).ToList();
            // Fewer than two bytes throws here; exactly two bytes give empty data.
            return new IBusMessage(tBytes[0], tBytes[1], tBytes.Skip(2).ToList());
        }
    }
}
