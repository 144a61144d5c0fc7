using System;
using System.Collections.Generic;
using GarravanInterface_DataModel;

namespace DortaTix
{
    internal static class IBusOpenBMConverter
    {
        public static byte[] ToOpenBMMessage(iIBusMessage tIBusMessage, byte prioByte5 = 0, byte prioByte6 = 0)
        {
            var intPayload = new List<byte>();
            var OpenBmHeader = new List<byte>();

            byte src = tIBusMessage.Src;
            byte dst = tIBusMessage.Dst;
            var data = tIBusMessage.Data;

            byte payloadLength = Convert.ToByte(data.Count);


            intPayload.Add(src);
            intPayload.Add(dst);
            intPayload.Add(payloadLength);
            intPayload.Add(0);
            intPayload.Add(prioByte5);
            intPayload.Add(prioByte6);
            intPayload.Add(0);
            intPayload.Add(0);


            foreach (var item in intPayload)
            {
                OpenBmHeader.Add(item);
            }


            foreach (var item in data)
            {
                OpenBmHeader.Add(item);
            }

            return OpenBmHeader.ToArray();
        }

        public static iIBusMessage GetMessageFromOpenHeader(byte[] tOpenBMHeader)
        {
            byte src = tOpenBMHeader[0];
            byte dst = tOpenBMHeader[1];
            byte payloadLength = tOpenBMHeader[2];

            if (payloadLength == 0)
            {
                if (src == Convert.ToByte('h') &&
                    dst == Convert.ToByte('i'))
                {
                    return new HiMessage();
                }
                if (src == Convert.ToByte('c') &&
                    dst == Convert.ToByte('t'))
                {
                    return new DisconnectMessage();
                }
                if (src == 0xAA && dst == 0xAA)
                {
                    return new PingMessage();
                }
            }
            return new IBusMessage(tOpenBMHeader[0], tOpenBMHeader[1],
                                   new List<byte>(), "");
        }

        public static bool HeaderIsWellFormed(byte[] buffer)
        {
            if (buffer.Length != 8)
            {
                return false;
            }
            if ((buffer[3] != 0) ||
                (buffer[4] != 0) ||
                (buffer[5] != 0) ||
                (buffer[6] != 0) ||
                (buffer[7] != 0))
            {
                return false;
            }
            return true;
        }
    }
}
