/*
 * Converts between IBus message objects and OpenBM frames, which are an 8-byte header followed by
 * the payload. Outgoing frames carry the source, destination and payload length in bytes 0 to 2
 * and two caller-chosen priority bytes in bytes 4 and 5. Incoming headers are checked with
 * HeaderIsWellFormed and then mapped to message objects. A header with zero length and a matching
 * pair of marker bytes becomes a control message: hi, disconnect or ping.
 */
using System;
using System.Collections.Generic;
using GarravanInterface_DataModel;

namespace DortaTix
{
    internal static class IBusOpenBMConverter
    {
        /// <summary>
        /// Example: Src 0x50, Dst 0x68 and Data {0x32, 0x11} give 50 68 02 00 00 00 00 00 32 11.
        /// </summary>
        public static byte[] ToOpenBMMessage(iIBusMessage tIBusMessage, byte prioByte5 = 0, byte prioByte6 = 0)
        {
            var openBmHeader = new List<byte>();
            var openBmMessage = new List<byte>();

            byte src = tIBusMessage.Src;
            byte dst = tIBusMessage.Dst;
            var data = tIBusMessage.Data;

            // Convert.ToByte throws OverflowException when the payload has more than 255 bytes, so
            // larger messages cannot be framed.
            byte payloadLength = Convert.ToByte(data.Count);


            openBmHeader.Add(src);
            openBmHeader.Add(dst);
            openBmHeader.Add(payloadLength);
            openBmHeader.Add(0);
            openBmHeader.Add(prioByte5);
            openBmHeader.Add(prioByte6);
            openBmHeader.Add(0);
            openBmHeader.Add(0);


            foreach (var item in openBmHeader)
            {
                openBmMessage.Add(item);
            }


            foreach (var item in data)
            {
                openBmMessage.Add(item);
            }

            return openBmMessage.ToArray();
        }

        /// <summary>
        /// Reads only bytes 0 to 2, so it needs at least 3 bytes. Headers that are not control
        /// messages become an IBusMessage with an empty data list. The length byte is not carried
        /// in the result.
        /// </summary>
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

        /// <summary>
        /// Requires exactly 8 bytes, with bytes 3 to 7 all zero. A frame built with nonzero
        /// priority bytes therefore fails this check.
        /// </summary>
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
