using System.Collections.Generic;
using System.Linq;
using GarravanInterface_DataModel.Device;
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel
{
    public interface iIBusMessage
    {
        byte Src { get; }
        byte Dst { get; }
        List<byte> Data { get; }
        string MessageString { get; }
        eTelegram TelegramEnum { get; }
    }

    /// <summary> An I-Bus message: source, destination and data (the command byte first, no length, no checksum) </summary>
    public class IBusMessage : iIBusMessage
    {
        private readonly string _customName;

        /// <summary>
        /// Data is kept as given, not copied, so later changes to the caller's list show in this
        /// message.
        /// </summary>
        public IBusMessage(byte src, byte dst, List<byte> data, string customName = "")
        {
            Src = src;
            Dst = dst;
            Data = data;
            _customName = customName;
        }

        public IBusMessage(eIbusController src, eIbusController dst, List<byte> data, string customName = "")
            : this((byte)src, (byte)dst, data, customName)
        {
        }

        public byte Src { get; private set; }
        public byte Dst { get; private set; }
        public List<byte> Data { get; private set; }

        /// <summary> the bytes in hex, then the custom name </summary>
        public string MessageString
        {
            get
            {
                // Example: Src 0x68, Dst 0x18, Data {0x01} gives "68 18 01", and a custom name is
                // appended after one space.
                var tBytes = string.Join(" ", new[] { Src, Dst }.Concat(Data).Select(x => x.ToString("X2")));
                return string.IsNullOrEmpty(_customName) ? tBytes : tBytes + " " + _customName;
            }
        }

        public eTelegram TelegramEnum
        {
            // The table is searched anew on each read, so the result follows any change to Data.
            get { return KnownTelegrams.Find(this); }
        }
    }

    /// <summary> OpenBM control messages: no data, the two bytes stand in src and dst </summary>
    public class ControlMessage : IBusMessage
    {
        /// <summary>
        /// Data is always empty, so MessageString is just two bytes and TelegramEnum is always
        /// NOT_DEFINED.
        /// </summary>
        public ControlMessage(byte src, byte dst) : base(src, dst, new List<byte>())
        {
        }
    }

    public class HiMessage : ControlMessage
    {
        /// <summary>
        /// 'h' and 'i' are 0x68 and 0x69, so MessageString is "68 69".
        /// </summary>
        public HiMessage() : base((byte)'h', (byte)'i')
        {
        }
    }

    public class DisconnectMessage : ControlMessage
    {
        public DisconnectMessage() : base((byte)'c', (byte)'t')
        {
        }
    }

    public class PingMessage : ControlMessage
    {
        public PingMessage() : base(0xAA, 0xAA)
        {
        }
    }
}
