using System.Linq;
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> a message that a CustomAction waits for </summary>
    public class Condition
    {
        private readonly iIBusMessage _iBusMessage;

        public Condition(iIBusMessage iBusMessage)
        {
            _iBusMessage = iBusMessage;
        }

        /// <summary>
        /// Set by CustomAction. It stays set across messages until the action runs or a disable
        /// message comes.
        /// </summary>
        public bool IsMet { get; set; }

        /// <summary> the same known telegram, else the same src, dst and data </summary>
        public bool Matches(iIBusMessage iBusMessage)
        {
            // A known telegram matches on type alone. NOT_DEFINED falls back to the same src, dst
            // and byte-for-byte data.
            if (_iBusMessage.TelegramEnum != eTelegram.NOT_DEFINED)
            {
                return iBusMessage.TelegramEnum == _iBusMessage.TelegramEnum;
            }
            return iBusMessage.Src == _iBusMessage.Src && iBusMessage.Dst == _iBusMessage.Dst && iBusMessage.Data.SequenceEqual(_iBusMessage.Data);
        }
    }
}
