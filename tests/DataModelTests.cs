/*
 * Unit tests for the data model and its helpers, run without the shared program. They cover the
 * known-telegram lookup, the eight-byte header of IBusOpenBMConverter in both directions, and
 * TCPIPClient reading one frame split over three reads. They also cover the binding helper and
 * XMLHelper's conversions. The TCP test builds a loopback socket pair and sets one end into the
 * client's private fields before starting its receive loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml;
using DortaTix;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Message;
using Xunit;

namespace GarravanInterface.Tests
{
    public class DataModelTests
    {
        [Theory]
        [InlineData("80 BF 18 19 1E", eTelegram.SpeedIsSending)]
        [InlineData("00 BF 72 12", eTelegram.CarIsLocked)]
        [InlineData("D0 BF 5B 60 00", eTelegram.IndicatorLeft)]
        [InlineData("80 BF 99 01", eTelegram.NOT_DEFINED)]
        [InlineData("80 BF 11", eTelegram.NOT_DEFINED)]
        public void Telegram_IsTheFirstRowWhoseMaskedBytesMatch(string bytes, eTelegram telegram)
        {
            Assert.Equal(telegram, IBusMessageHelper.FromString(bytes).TelegramEnum);
        }

        [Fact]
        public void GetTelegram_BuildsTheRowAndNullWithoutRow()
        {
            Assert.Equal("F0 3B 49 80", IBusMessageHelper.GetTelegram(eTelegram.HwSteeringWheelDown).MessageString);
            // A telegram without bytes gives null instead of a message.
            Assert.Null(IBusMessageHelper.GetTelegram(eTelegram.GetStatusPiAnswerOn));
        }

        [Fact]
        public void OpenBMHeader_BothWays()
        {
            // With two data bytes the header is 18 FF, the length 2, a zero, the 1 passed in, then
            // three zeros; the data follows the eight header bytes.
            var tBytes = IBusOpenBMConverter.ToOpenBMMessage(new IBusMessage(eIbusController.KBM, eIbusController.MID, new List<byte> { 0x02, 0x00 }), 1, 0);
            Assert.Equal(new byte[] { 0x18, 0xFF, 2, 0, 1, 0, 0, 0, 0x02, 0x00 }, tBytes);
            Assert.Equal(new byte[] { (byte)'h', (byte)'i', 0, 0, 0, 0, 0, 0 }, IBusOpenBMConverter.ToOpenBMMessage(new HiMessage()));

            Assert.IsType<PingMessage>(IBusOpenBMConverter.GetMessageFromOpenHeader(new byte[] { 0xAA, 0xAA, 0, 0, 0, 0, 0, 0 }));
            Assert.IsType<DisconnectMessage>(IBusOpenBMConverter.GetMessageFromOpenHeader(new byte[] { (byte)'c', (byte)'t', 0, 0, 0, 0, 0, 0 }));
            // Any other pair is an ordinary message that takes src and dst from the first two
            // bytes; its header announces 3 data bytes still to come.
            var tMessage = IBusOpenBMConverter.GetMessageFromOpenHeader(new byte[] { 0x68, 0x18, 3, 0, 0, 0, 0, 0 });
            Assert.IsType<IBusMessage>(tMessage);
            Assert.Equal(new byte[] { 0x68, 0x18 }, new[] { tMessage.Src, tMessage.Dst });
            Assert.Equal(-1, new AsyncIBusMessageResult(null, tMessage, 0, "").NumberOfBytesToRead);
        }

        [Fact]
        public void OpenBMClient_ReadsAMessageSplitAcrossReads()
        {
            var tListener = new TcpListener(IPAddress.Loopback, 0);
            tListener.Start();
            var tClient = new TcpClient();
            tClient.Connect(IPAddress.Loopback, ((IPEndPoint)tListener.LocalEndpoint).Port);
            using (var tGateway = tListener.AcceptTcpClient())
            {
                var tOpenBM = new TCPIPClient();
                GC.SuppressFinalize(tOpenBM);
                var tReceived = new BlockingCollection<iIBusMessage>();
                tOpenBM.OnNewIBusMessage += (tSender, tArgs) => tReceived.Add(tArgs.IBusMessage);
                typeof(TCPIPClient).GetField("_tcpClient", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tOpenBM, tClient);
                typeof(TCPIPClient).GetField("_networkStream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tOpenBM, tClient.GetStream());
                typeof(TCPIPClient).GetMethod("StartRecieve", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tOpenBM, null);

                // Eleven bytes in three parts: the header 68 18 03 00 00 00 00 00, whose 3 gives
                // the data length, then 38 00 00. The first part stops inside the header, and the
                // second ends one byte into the data.
                foreach (var tPart in new[] { new byte[] { 0x68, 0x18, 3, 0, 0 }, new byte[] { 0, 0, 0, 0x38 }, new byte[] { 0x00, 0x00 } })
                {
                    tGateway.GetStream().Write(tPart, 0, tPart.Length);
                    Thread.Sleep(50);
                    for (var i = 0; i < 100 && tClient.Available > 0; i++) Thread.Sleep(20); // each part is read on its own
                }
                iIBusMessage tMessage;
                Assert.True(tReceived.TryTake(out tMessage, 2000));
                Assert.Equal("68 18 38 00 00", tMessage.MessageString);
            }
            tListener.Stop();
        }

        /// <summary>
        /// Test config class. Speed is static and raises its change through Instance, Value raises
        /// nothing, and Unlocked raises only on a real change.
        /// </summary>
        private class Bound : ConfigBase
        {
            public static readonly Bound Instance = new Bound { Unlocked = true };
            private static int _speed = 3;
            private bool _unlocked;

            public static int Speed
            {
                get { return _speed; }
                set { _speed = value; Instance.RaiseOnPropertyChanged("Speed"); }
            }

            public int Value { get; set; }

            public bool Unlocked
            {
                get { return _unlocked; }
                set
                {
                    // Returning on an equal value keeps a change that comes back over a two-way
                    // binding from being raised again.
                    if (_unlocked == value) return;
                    _unlocked = value;
                    RaiseOnPropertyChanged("Unlocked");
                }
            }
        }

        [Fact]
        public void Bindings_CopyWhenMadeAndAtEachChange()
        {
            var tTarget = new Bound();
            // One way from Instance.Speed to tTarget.Value, so the 3 is copied at once.
            BindingHelper.BindOneWay(Bound.Instance, "Speed", tTarget, "Value");
            Bound.Instance.Bind("Unlocked", tTarget, "Unlocked");
            Assert.Equal(3, tTarget.Value);
            Assert.True(tTarget.Unlocked);

            Bound.Speed = 5;
            // Setting the target of a one-way binding does not flow back, so Speed stays 5.
            tTarget.Value = 7;
            Assert.Equal(5, Bound.Speed);
            // Unlocked is bound both ways, so this change carries back to Instance.
            tTarget.Unlocked = false;
            Assert.False(Bound.Instance.Unlocked);

            var tSource = new Bound { Value = 9 };
            // The source's 9 reaches the static Speed through Instance as soon as the binding is
            // made.
            tSource.BindOneWay("Value", Bound.Instance, "Speed");
            Assert.Equal(9, Bound.Speed);
        }

        [Fact]
        public void XMLHelper_ConvertsTheChildsTextAndIsFalseWhereNothingIsFound()
        {
            var tDoc = new XmlDocument();
            tDoc.LoadXml("<a><b>true</b><i> 42 </i><s>text</s><x>0x3B</x><y>c8</y><e>KeyRun</e><n><m/></n><bad>no</bad></a>");
            var tNode = tDoc.DocumentElement;
            bool tBool = false; int tInt = 0; string tString = ""; byte tHex = 0; byte tByte = 0; eTelegram tEnum = eTelegram.NOT_DEFINED; XmlNode tChild = null;

            Assert.True(XMLHelper.FirstChild(tNode, "b", ref tBool) && tBool);
            Assert.True(XMLHelper.Read(tNode, "i", ref tInt) && tInt == 42);
            Assert.True(XMLHelper.Read(tNode, "s", ref tString) && tString == "text");
            // The prefix of 0x3B is removed before the hex parse, and c8 is parsed as hex as it
            // stands, giving 0xC8.
            Assert.True(XMLHelper.Read(tNode, "x", ref tHex) && tHex == 0x3B);
            Assert.True(XMLHelper.Read(tNode, "y", ref tByte) && tByte == 0xC8);
            Assert.True(XMLHelper.FirstChild(tNode, "e", ref tEnum) && tEnum == eTelegram.KeyRun);
            // For T = XmlNode, the child element itself is returned instead of its text.
            Assert.True(XMLHelper.FirstChild(tNode, "n", ref tChild) && XMLHelper.ChildExists(tChild, "m"));

            // no fails the int conversion; TryConvert catches the exception and returns false.
            Assert.False(XMLHelper.Read(tNode, "bad", ref tInt));
            Assert.False(XMLHelper.Read(tNode, "missing", ref tInt));
            Assert.False(XMLHelper.FirstChild(null, "b", ref tBool));
            Assert.False(XMLHelper.ChildExists(tNode, "missing"));
            // No failed read touches the ref value, so tInt still holds 42 from the read of i.
            Assert.Equal(42, tInt);
        }
    }
}
