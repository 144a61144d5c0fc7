/*
 * Identifies received bus messages by matching them against a fixed table of source, destination
 * and data patterns, and builds messages from that table by telegram. Find walks the rows in table
 * order and returns the first match, so where patterns overlap an earlier row wins. Rows without a
 * mask compare every pattern byte exactly, while a mask lets chosen bits of a data byte vary.
 */
using System.Collections.Generic;
using System.Linq;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Message;

namespace GarravanInterface_DataModel.Device
{
    /// <summary> The table of known telegrams: src dst data of each, and a mask for its data bytes where given (else FF each) </summary>
    public static class KnownTelegrams
    {
        /// <summary>
        /// One table entry: the telegram, its pattern parsed from hex bytes, and one mask byte for
        /// each data byte compared.
        /// </summary>
        private class Row
        {
            public readonly eTelegram Telegram;
            public readonly iIBusMessage IBusMessage;
            public readonly List<byte> Mask;

            public Row(eTelegram telegram, string bytes, string mask = "")
            {
                Telegram = telegram;
                IBusMessage = IBusMessageHelper.FromString(bytes);
                // A mask string holds only data bytes, so two leading 00 bytes take the src and
                // dst places and Data then holds just the mask; without a mask, every data byte of
                // the pattern gets FF.
                Mask = mask == "" ? IBusMessage.Data.Select(x => (byte)0xFF).ToList() : IBusMessageHelper.FromString("00 00 " + mask).Data;
            }

            public bool Matches(iIBusMessage iBusMessage)
            {
                // The message may carry more data than the pattern, but only the first Mask.Count
                // bytes are checked, each one after masking. E.g. CarIsLocked has data 72 10 and
                // mask FF F0: a received 72 13 gives 13 AND F0 = 10 and matches, while 72 23 gives
                // 20, fails, and matches CarIsUnlocked instead.
                return iBusMessage.Src == IBusMessage.Src && iBusMessage.Dst == IBusMessage.Dst && iBusMessage.Data.Count >= Mask.Count &&
                       Mask.Select((x, i) => (iBusMessage.Data[i] & x) == IBusMessage.Data[i]).All(x => x);
            }
        }

        /// <summary>
        /// E.g. the steering-wheel pair shares 49 and tests only the top bit of the next byte: 49
        /// 03 masks to 49 00 and is HwSteeringWheelUp, while 49 83 masks to 49 80 and is
        /// HwSteeringWheelDown.
        /// </summary>
        private static readonly List<Row> _rows = new List<Row>
        {
            new Row(eTelegram.getIgnitionStatus, "BF 80 10"),
            new Row(eTelegram.KeyOff, "80 BF 11 00"),
            new Row(eTelegram.KeyAccessory, "80 BF 11 01"),
            new Row(eTelegram.KeyRun, "80 BF 11 03"),
            new Row(eTelegram.KeyStart, "80 BF 11 07"),
            new Row(eTelegram.GMTOff, "44 BF 74 00 FF"),
            new Row(eTelegram.SpeedIsSending, "80 BF 18"),
            new Row(eTelegram.ClockIsSending, "7F 80 1F"),
            new Row(eTelegram.CarIsLocked, "00 BF 72 10", "FF F0"),
            new Row(eTelegram.CarIsUnlocked, "00 BF 72 20", "FF F0"),
            new Row(eTelegram.CdcPollReq, "68 18 01"),
            new Row(eTelegram.CdcReqId, "68 18 38 00 00"),
            new Row(eTelegram.CdcCdStop, "68 18 38 01 00"),
            new Row(eTelegram.CdcCdStandby, "68 18 38 02 00"),
            new Row(eTelegram.CdcCdPlay, "68 18 38 03 00"),
            new Row(eTelegram.CdcCdNext, "68 18 38 0A 00"),
            new Row(eTelegram.CdcCdPrevious, "68 18 38 0A 01"),
            new Row(eTelegram.DiagReq, "3F 18 00"),
            new Row(eTelegram.RadioMenu, "F0 FF 48 34"),
            new Row(eTelegram.HwSteeringWheelPress, "F0 3B 48 05"),
            new Row(eTelegram.HwSteeringWheelUp, "F0 3B 49 00", "FF 80"),
            new Row(eTelegram.HwSteeringWheelDown, "F0 3B 49 80", "FF 80"),
            new Row(eTelegram.ArrowLeft, "F0 68 48 10"),
            new Row(eTelegram.ArrowRight, "F0 68 48 00"),
            new Row(eTelegram.Sirius, "68 73 3D 15"),
            new Row(eTelegram.StepperUp, "F0 68 32 01", "FF 01"),
            new Row(eTelegram.StepperDown, "F0 68 32 00", "FF 01"),
            new Row(eTelegram.KeyRadio, "F0 68 48 31"),
            new Row(eTelegram.KeyCenter, "F0 68 48 20"),
            new Row(eTelegram.KeyCenterNext, "F0 68 48 33"),
            new Row(eTelegram.KeyCenterPrevious, "F0 68 48 23"),
            new Row(eTelegram.KeyBlaupunkt, "F0 68 48 21"),
            new Row(eTelegram.KeyFrontOrRearWindscreen, "F0 68 48 14"),
            new Row(eTelegram.PlayPauseButton, "50 C8 3B 80"),
            new Row(eTelegram.PlayPauseRelease, "50 C8 3B A0"),
            new Row(eTelegram.CdNextButton, "50 68 3B 01"),
            new Row(eTelegram.CdNextRelease, "50 68 3B 21"),
            new Row(eTelegram.CdPreviousButton, "50 68 3B 08"),
            new Row(eTelegram.CdPreviousRelease, "50 68 3B 28"),
            new Row(eTelegram.ModeRadio, "68 3B 23 40", "FF E0"),
            new Row(eTelegram.ModeChanger, "68 3B 23 C0", "FF E0"),
            new Row(eTelegram.ModePI, "68 3B 23 80", "FF E0"),
            new Row(eTelegram.ModeAux, "68 3B 23 A0", "FF E0"),
            new Row(eTelegram.ModeOff, "68 F0 4A 00"),
            new Row(eTelegram.EnableDigitalInputDsp, "68 6A 36 A0"),
            new Row(eTelegram.DisableDigitalInputDsp, "68 6A 36 A1"),
            new Row(eTelegram.AmplifierActive, "6A FF 02 01"),
            new Row(eTelegram.AmplifierInActive, "68 6A 36 AF"),
            new Row(eTelegram.HwVentUp, "3B 80 41 14"),
            new Row(eTelegram.PdcActive, "60 80 07"),
            new Row(eTelegram.ObcValue, "80 E7 24"),
            new Row(eTelegram.IndicatorLeft, "D0 BF 5B 20", "FF 20"),
            new Row(eTelegram.IndicatorRight, "D0 BF 5B 40", "FF 40")
        };

        /// <summary> the first row with the same src and dst whose data bytes, masked, equal the row's; else NOT_DEFINED </summary>
        public static eTelegram Find(iIBusMessage iBusMessage)
        {
            // Table order breaks ties: a 5B byte with both the 20 and 40 bits set matches
            // IndicatorLeft, the earlier row, so IndicatorRight is never reported for it.
            var tRow = _rows.FirstOrDefault(x => x.Matches(iBusMessage));
            return tRow == null ? eTelegram.NOT_DEFINED : tRow.Telegram;
        }

        /// <summary> the row's message, or null where the telegram has no row </summary>
        public static iIBusMessage Get(eTelegram telegram)
        {
            var tRow = _rows.FirstOrDefault(x => x.Telegram == telegram);
            // Src and Dst are reused and Data is copied into a new list, so changes to the
            // returned data do not reach the table.
            return tRow == null ? null : new IBusMessage(tRow.IBusMessage.Src, tRow.IBusMessage.Dst, new List<byte>(tRow.IBusMessage.Data));
        }
    }
}
