using System.Net.Sockets;

namespace GarravanInterface_DataModel
{
    /// <summary> State of one asynchronous read from the OpenBM gateway: the header or the data of a message </summary>
    public class AsyncIBusMessageResult
    {
        public readonly NetworkStream NetorkStream;
        public readonly iIBusMessage IBusMessage;
        /// <summary> -1 where there is nothing to read </summary>
        public readonly int NumberOfBytesToRead;
        public readonly byte[] Buffer;

        /// <summary>
        /// Without a message, as when nothing has been read yet.
        /// </summary>
        public AsyncIBusMessageResult(NetworkStream networkStream, int numberOfBytesToRead, string info = "")
            : this(networkStream, null, numberOfBytesToRead, info)
        {
        }

        public AsyncIBusMessageResult(NetworkStream networkStream, iIBusMessage iBusMessage, int numberOfBytesToRead, string info = "")
        {
            NetorkStream = networkStream;
            IBusMessage = iBusMessage;
            // Zero becomes -1 so a message without data reads nothing. Buffer uses the raw count,
            // so zero gives an empty array.
            NumberOfBytesToRead = numberOfBytesToRead == 0 ? -1 : numberOfBytesToRead;
            Buffer = new byte[numberOfBytesToRead];
        }
    }
}
