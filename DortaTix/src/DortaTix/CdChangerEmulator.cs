/*
 * Emulates a CD changer on a vehicle message bus that is reached through a TCP gateway, and
 * answers the radio's requests with state, alive and diagnostic messages. Connect first talks to a
 * fixed gateway port to learn a session port, then reconnects to it and starts a chain of
 * asynchronous header and body reads. Each parsed message is queued and handled by a
 * BackgroundWorker, which updates the play flag, the track counter and the online flag. Property
 * setters, handlers and timers then send replies through DoJob and Send. Timers keep the gateway
 * pinged, retry Init, re-send state and detect a silent radio; Connect, Send and Reconnect share
 * the client, the stream and the retry counter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Events;
using GarravanInterface_DataModel.Job;
using Timer = System.Timers.Timer;

namespace DortaTix
{
    /// <summary>
    /// Created idle: the constructor only wires handlers, and Start opens the connection and sends
    /// the first messages.
    /// </summary>
    public class CdChangerEmulator : ConfigBase
    {
        public event LogEventHandler OnNewLogMessage;
        /// <summary>
        /// Milliseconds used twice: as the gateway ping interval and as the pause at the start of
        /// each reconnect attempt.
        /// </summary>
        private const int _clientPingTime = 3000;
        /// <summary>
        /// Reconnect and the ping timer both give up once _clientRetryCounter is greater than this
        /// value.
        /// </summary>
        private const int _clientRetryPing = 3;
        /// <summary>
        /// Filled by the socket read callbacks and by mTestTimer_Elapsed, and drained by
        /// _workerRecieveMessage_DoWork on a worker thread.
        /// </summary>
        private readonly ConcurrentQueue<iIBusMessage> _recievedIBusMessages = new ConcurrentQueue<iIBusMessage>();
        /// <summary>
        /// Makes "enqueue, then start the worker if it is idle" one step against the worker's
        /// completion check, so a message cannot be left in the queue with no worker running.
        /// </summary>
        private readonly object _workerLock = new object();
        private NetworkStream _networkStream;
        private Timer _openBmAliveTimer;
        /// <summary>
        /// Read once at construction; every connect attempt uses this value.
        /// </summary>
        private readonly string _openBmAdress = Config.OpenBMAddress;
        /// <summary>
        /// The fixed gateway port; Connect sets it back to 4287 on each attempt and then overwrites
        /// it with the session port the gateway returns.
        /// </summary>
        private int _openBmPort = 4287;

        public bool PiIsPlay
        {
            get { return _piIsPlay; }
            set
            {
                // An unchanged value returns here, so repeated play or stop commands send no
                // duplicate state message.
                if (_piIsPlay == value)
                {
                    return;
                }
                FireOnNewLogMessage(new LogMessage(
                    "old Value: '" + _piIsPlay + "' new value: '" + value + "'",
                    eLogLvl.Debug, CLASS_NAME + ".PropPiIsPlay"));

                _piIsPlay = value;
                RaiseOnPropertyChanged("PiIsPlay");

                // Not forced, so the play bytes in the message follow the value that was just
                // stored.
                DoJob(State());
            }
        }

        public bool CarIsUnlocked
        {
            get { return _carIsUnlocked; }
            set
            {
                if (_carIsUnlocked == value)
                {
                    return;
                }
                FireOnNewLogMessage(new LogMessage(
                    "old Value: " + _carIsUnlocked + " new value: " + value,
                    eLogLvl.Debug, CLASS_NAME + ".CarIsUnlocked"));

                _carIsUnlocked = value;

                // Each real change runs the lock handling, which may restart the Init sequence or
                // end the session.
                _handleCarLockState();
            }
        }

        /// <summary>
        /// Stored and logged only; the setter triggers nothing, and _handleCarLockState reads it on
        /// the next lock change.
        /// </summary>
        public eIgnition IgnitionState
        {
            get { return _ignitionState; }
            set
            {
                if (_ignitionState == value)
                {
                    return;
                }
                FireOnNewLogMessage(new LogMessage(
                    "old Value: " + _ignitionState + " new value: " + value,
                    eLogLvl.Debug, CLASS_NAME + ".IgnitionState"));
                _ignitionState = value;
            }
        }

        /// <summary>
        /// Set true by the radio's ID request, and false by the request timeout or by a lock with
        /// the ignition off. The retry timer stops sending Init while it is true.
        /// </summary>
        public bool CdChangerOnline
        {
            get { return _cdChangerOnline; }
            set
            {
                if (_cdChangerOnline == value)
                {
                    return;
                }
                _cdChangerOnline = value;
                RaiseOnPropertyChanged("CdChangerOnline");
            }
        }


        private TcpClient _tcpClient;
        private BackgroundWorker _workerRecieveMessage;
        /// <summary>
        /// Drives the injected message sequence in mTestTimer_Elapsed once TestFunction starts it.
        /// </summary>
        private Timer mTestTimer = new Timer(5000);
        private bool _piIsPlay;
        private bool _carIsUnlocked;
        /// <summary>
        /// Counts reconnect attempts: 1 before the first connect, 0 after any successful Connect,
        /// and one higher for each Reconnect that goes on to Connect.
        /// </summary>
        private int _clientRetryCounter = 1;
        private eIgnition _ignitionState;
        private bool _cdChangerOnline;
        private readonly Timer _timerStartCommunication;
        private readonly Timer _timerSendResponseToRadio;
        private readonly Timer _timerRadioRequestTimeOut;
        private readonly Timer _timerSendPlayDelayed;

        /// <summary>
        /// Prefix for the source tag on every log message.
        /// </summary>
        private readonly string CLASS_NAME;

        public CdChangerEmulator()
        {
            CLASS_NAME = typeof (CdChangerEmulator).ToString();
            _openBmAliveTimer = new Timer(_clientPingTime);
            _openBmAliveTimer.Elapsed += _openBMAliveTimer_Elapsed;

            _workerRecieveMessage = new BackgroundWorker();
            _workerRecieveMessage.DoWork += _workerRecieveMessage_DoWork;
            _workerRecieveMessage.WorkerReportsProgress = true;
            _workerRecieveMessage.ProgressChanged += _worker_ProgressChanged;
            _workerRecieveMessage.RunWorkerCompleted += _worker_RunWorkerCompleted;
            // Intervals in ms. 300: delay after a skip before play is forced. 1000: gap between
            // Init retries. 20050: re-send of state after an ID request. 21500: no new ID request
            // means the changer is offline. Each handler stops its own timer first, so each timer
            // acts as a one-shot until it is started again.
            _timerSendPlayDelayed = new Timer(300);
            _timerStartCommunication = new Timer(1000);
            _timerSendResponseToRadio = new Timer(20050);
            _timerRadioRequestTimeOut = new Timer(21500);
            _timerSendResponseToRadio.Elapsed += _timerSendResponseToRadio_Elapsed;
            _timerStartCommunication.Elapsed += _timerStartCommunication_Elapsed;
            _timerRadioRequestTimeOut.Elapsed += _timerRadioRequestTimeOut_Elapsed;
            _timerSendPlayDelayed.Elapsed += _timerSendPlayDelayed_Elapsed;
        }

        /// <summary>
        /// Runs 300 ms after a next or previous command, so State carries the already changed track
        /// counter.
        /// </summary>
        private void _timerSendPlayDelayed_Elapsed(object sender, ElapsedEventArgs e)
        {
            var GENERAL_INFO = CLASS_NAME + "._timerSendPlayDelayed_Elapsed";
            if (sender is Timer)
            {
                ((Timer) sender).Stop();
            }
            else
            {
                _timerSendPlayDelayed.Stop();
            }
            if (PiIsPlay == false)
            {
                // If play was off, this setter itself sends one unforced state message, so two
                // state messages go out on that path.
                PiIsPlay = true;
            }
            FireOnNewLogMessage(new LogMessage("delaytimer elapsed --> Send Play", eLogLvl.Info, GENERAL_INFO));
            // Forced play, so the message reports playing whatever the flag held before.
            DoJob(State(0, true));
        }

        /// <summary>
        /// Connect blocks until it succeeds or its retries run out. Alive and Init are then sent,
        /// and the 1 s timer retries Init until an ID request marks the changer online.
        /// </summary>
        public void Start()
        {
            Connect();
            DoJob(Alive());
            DoJob(Init());
            _timerStartCommunication.Start();
        }

        /// <summary>
        /// Fires 21.5 s after the last ID request if no new request restarted it, so the session is
        /// treated as lost.
        /// </summary>
        private void _timerRadioRequestTimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            var GENERAL_INFO = CLASS_NAME + "._timerRadioRequestTimeOut_Elapsed";
            _timerRadioRequestTimeOut.Stop();
            CdChangerOnline = false;
            if (!CarIsUnlocked)
            {
                FireOnNewLogMessage(new LogMessage("Car Locked --> Stop sending Requests", eLogLvl.Warn, GENERAL_INFO));
                return;
            }
            FireOnNewLogMessage(new LogMessage("CdChanger Offline --> Start Init Routine", eLogLvl.Log,
                GENERAL_INFO));
            // _counterInit is left as is; only an unlock or an ID request resets it. If five
            // retries were already used, the retry timer started below gives up on its first tick.
            DoJob(Init());
            _timerStartCommunication.Start();
        }

        /// <summary>
        /// Number of Init retries sent by the 1 s timer since the last reset.
        /// </summary>
        private int _counterInit = 0;

        /// <summary>
        /// With the counter at 0, ticks 1 to 5 each send Init one second apart and the sixth tick
        /// gives up. Together with the Init from Start or an unlock, that makes at most six Inits.
        /// </summary>
        private void _timerStartCommunication_Elapsed(object sender, ElapsedEventArgs e)
        {
            var GENERAL_INFO = CLASS_NAME + "._timerStartCommunication_Elapsed";
            _timerStartCommunication.Stop();

            if (!CarIsUnlocked)
            {
                FireOnNewLogMessage(new LogMessage("Car Locked --> Stop sending Init", eLogLvl.Warn, GENERAL_INFO));
                return;
            }
            if (CdChangerOnline)
            {
                FireOnNewLogMessage(new LogMessage("CdChanger in Session --> Stop sending Init", eLogLvl.Warn,
                    GENERAL_INFO));
                return;
            }
            if (_counterInit < 5)
            {
                _counterInit++;
                FireOnNewLogMessage(new LogMessage("CdChanger not yet in Session --> Send Init " + _counterInit + "th time",
                    eLogLvl.Warn, GENERAL_INFO));
                DoJob(Init());
                //restart Timer
            }
            else
            {
                FireOnNewLogMessage(new LogMessage("No Response --> giving Up", eLogLvl.Warn, GENERAL_INFO));
                return;
            }
            // Reached only after an Init was sent; every early return leaves the timer stopped.
            _timerStartCommunication.Start();
        }

        /// <summary>
        /// Sends the unforced state at wire priority 1, 20.05 s after the last ID request. The
        /// timer stays stopped until the next request, and the timeout timer is still running, so
        /// it fires 1.45 s (21500 - 20050 ms) later unless a request arrives.
        /// </summary>
        private void _timerSendResponseToRadio_Elapsed(object sender, ElapsedEventArgs e)
        {
            var GENERAL_INFO = CLASS_NAME + "._timerSendResponseToRadio_Elapsed";

            _timerSendResponseToRadio.Stop();
            FireOnNewLogMessage(new LogMessage("Time to send new Response --> Restart Timer", eLogLvl.Warn,
                GENERAL_INFO));
            DoJob(State(0, false), true);
        }

        /// <summary>
        /// Unlocked and offline: reset the retry count and start the Init sequence. Locked with the
        /// ignition off: stop the session timers and go offline. Locked with the ignition on only
        /// logs. Unlocked and already online with the ignition off does nothing.
        /// </summary>
        private void _handleCarLockState()
        {
            var GENERAL_INFO = CLASS_NAME + "._handleCarLockState";
            if (CarIsUnlocked && !CdChangerOnline)
            {
                FireOnNewLogMessage(new LogMessage("Car Unlocked --> restart Communication", eLogLvl.Warn,
                    GENERAL_INFO));
                _counterInit = 0;
                DoJob(Init());
                _timerStartCommunication.Start();
            }
            else if (!CarIsUnlocked && IgnitionState == eIgnition.Off)
            {
                FireOnNewLogMessage(new LogMessage("Car Locked and Ignition OFF--> stop Communication",
                    eLogLvl.Warn, GENERAL_INFO));
                _timerSendResponseToRadio.Stop();
                _timerRadioRequestTimeOut.Stop();
                CdChangerOnline = false;
            }
            else if (IgnitionState != eIgnition.Off)
            {
                FireOnNewLogMessage(new LogMessage("Ignition on --> nothing to do", eLogLvl.Warn, GENERAL_INFO));
            }
        }

        /// <summary>
        /// Runs on the finalizer thread. The reconnect flag makes any Reconnect that Send calls
        /// return at once, so the disconnect message is attempted once only.
        /// </summary>
        ~CdChangerEmulator()
        {
            var GENERAL_INFO = CLASS_NAME + ".dtor";
            FireOnNewLogMessage(new LogMessage("Quit CdChangerEmulator --> Cancel Thread", eLogLvl.Info, GENERAL_INFO));
            if (_workerRecieveMessage.IsBusy)
            {
                _workerRecieveMessage.CancelAsync();
            }
            FireOnNewLogMessage(new LogMessage("Send DisconnectMessage ", eLogLvl.Warn, GENERAL_INFO));
            mSemaphoreReconnect = true; // no reconnect from the finalizer
            Send(new DisconnectMessage());
        }

        private void TestFunction()
        {
            mTestTimer.Elapsed += mTestTimer_Elapsed;
            mTestTimer.Start();
        }

        /// <summary>
        /// Injects built messages into the same queue the socket fills, then sleeps between them on
        /// the timer thread for 95 s in total.
        /// </summary>
        void mTestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            mTestTimer.Stop();
            byte[] p = new byte[3];
            p[0] = 128;
            p[1] = 191;
            var l = new List<byte>();
            l.Add(0x11);
            l.Add(0x01);
            var message = new IBusMessage(p[0], p[1], l);
            AddNewRecievedMessage(message);
            Thread.Sleep(5000);
            p[0] = 0x68;
            p[1] = 0x18;
            var lIKEmptyPollResponse = new List<byte>();
            lIKEmptyPollResponse.Add(0x38);
            lIKEmptyPollResponse.Add(0x00);
            lIKEmptyPollResponse.Add(0x00);
            var messageIkEmptyPollResponse = new IBusMessage(p[0], p[1], lIKEmptyPollResponse);
            AddNewRecievedMessage(messageIkEmptyPollResponse);
            Thread.Sleep(19000);
            AddNewRecievedMessage(messageIkEmptyPollResponse);
            Thread.Sleep(20500);
            AddNewRecievedMessage(messageIkEmptyPollResponse);
            Thread.Sleep(25500);
            AddNewRecievedMessage(messageIkEmptyPollResponse);
            Thread.Sleep(25000);
            p[0] = 0x80;
            p[1] = 0xbf;
            var lD = new List<byte>();
            lD.Add(0x11);
            lD.Add(0x00);
            var messageKbmDoorOpen = new IBusMessage(p[0], p[1], lD);
            AddNewRecievedMessage(messageKbmDoorOpen);
        }

        /// <summary>
        /// Called from the read callbacks and the test timer. RunWorkerAsync throws when the worker
        /// is busy, hence the IsBusy check inside the lock.
        /// </summary>
        private void AddNewRecievedMessage(iIBusMessage tMessage)
        {
            lock (_workerLock)
            {
                _recievedIBusMessages.Enqueue(tMessage);
                if (!_workerRecieveMessage.IsBusy)
                {
                    _workerRecieveMessage.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Drains the queue until TryDequeue fails. Property setters, DoJob and timer starts run on
        /// this worker thread, so their sends and log events do too.
        /// </summary>
        private void _workerRecieveMessage_DoWork(object sender, DoWorkEventArgs e)
        {
            var GENERAL_INFO = CLASS_NAME + "._workerRecieveMessage_DoWork";
            iIBusMessage msg;
            while (_recievedIBusMessages.TryDequeue(out msg))
            {
                // Only the telegrams handled below are logged; all others are dequeued and dropped
                // silently.
                if (msg.TelegramEnum == eTelegram.CdcCdStandby ||
                    msg.TelegramEnum == eTelegram.CdcCdPlay ||
                    msg.TelegramEnum == eTelegram.CdcCdStop ||
                    msg.TelegramEnum == eTelegram.CdcCdNext ||
                    msg.TelegramEnum == eTelegram.CdcCdPrevious ||
                    msg.TelegramEnum == eTelegram.CdcPollReq ||
                    msg.TelegramEnum == eTelegram.DiagReq ||
                    msg.TelegramEnum == eTelegram.CdcReqId)
                {
                    FireOnNewLogMessage(new LogMessage(
                        "CDC new Message: " + msg.TelegramEnum + " " + msg.MessageString,
                        msg.TelegramEnum == eTelegram.IkPollReq ? eLogLvl.Finer : eLogLvl.Info,
                        GENERAL_INFO));
                }
                switch (msg.TelegramEnum)
                {
                    default:
                        break;
                    case eTelegram.CdcCdStop:
                    case eTelegram.CdcCdStandby:
                        PiIsPlay = false;
                        break;
                    case eTelegram.CdcCdPlay:
                        PiIsPlay = true;
                        break;
                    case eTelegram.CdcCdNext:
                        // The byte counter goes up with no bound here; State sets it back to 1
                        // once it has sent 0x98 or more.
                        _trackCounter++;
                        _timerSendPlayDelayed.Start();
                        break;
                    case eTelegram.CdcCdPrevious:
                        // Keeps the counter at 1 or above.
                        if (_trackCounter > 1) _trackCounter--;
                        _timerSendPlayDelayed.Start();
                        break;
                    case eTelegram.DiagReq:
                        {
                            DoJob(M7F1Answer());
                        }
                        break;
                    case eTelegram.CdcPollReq:
                        DoJob(Alive());
                        break;
                    // First request of a session (both timers stopped): no state is sent, and the
                    // timers start. A request within 20.05 s finds the response timer running and
                    // gets an immediate reply. A request between 20.05 and 21.5 s finds only the
                    // timeout running and also gets a reply.
                    case eTelegram.CdcReqId:
                        _counterInit = 0;
                        if (_timerSendResponseToRadio.Enabled)
                        {
                            FireOnNewLogMessage(new LogMessage("Send Response, Restart Timer", eLogLvl.Warn,
                                GENERAL_INFO));
                            DoJob(State(0, false), false);
                        }
                        else if (_timerRadioRequestTimeOut.Enabled)
                        {
                            FireOnNewLogMessage(new LogMessage(
                                "_timerRadioRequestTimeOut enabled, _timerSendResponseToRadio disabled --> Send Response, Restart Timer",
                                eLogLvl.Warn, GENERAL_INFO));
                            DoJob(State(0, false), false);
                        }
                        else
                        {
                            FireOnNewLogMessage(new LogMessage("Response already sent, Restart Timer",
                                eLogLvl.Warn, GENERAL_INFO));
                        }
                        // Stopping and then starting both timers restarts their full 20.05 s and
                        // 21.5 s intervals from this request.
                        if (_timerSendResponseToRadio.Enabled)
                        {
                            _timerSendResponseToRadio.Stop();
                        }
                        if (_timerRadioRequestTimeOut.Enabled)
                        {
                            _timerRadioRequestTimeOut.Stop();
                        }

                        if (CdChangerOnline == false)
                        {
                            FireOnNewLogMessage(new LogMessage("CdChanger in Session", eLogLvl.Info, GENERAL_INFO));
                            // Going online makes the Init retry timer stop at its next tick.
                            CdChangerOnline = true;
                        }

                        _timerSendResponseToRadio.Start();
                        _timerRadioRequestTimeOut.Start();
                        break;
                }
            }
        }

        /// <summary>
        /// Forwards the LogMessage passed as UserState of a progress report; any other UserState
        /// reaches the log event as null.
        /// </summary>
        private void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            LogMessage logMessage = e.UserState as LogMessage;
            FireOnNewLogMessage(logMessage);
        }

        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var GENERAL_INFO = CLASS_NAME + ".Worker_RunWorkerCompleted";
            // BackgroundWorker is no longer busy when this event runs, so a message queued after
            // the loop emptied the queue starts a new run here.
            lock (_workerLock) // a message that came while the worker was finishing its loop
            {
                if (!_recievedIBusMessages.IsEmpty && !_workerRecieveMessage.IsBusy)
                {
                    _workerRecieveMessage.RunWorkerAsync();
                }
            }
            if (e.Cancelled)
            {
                FireOnNewLogMessage(new LogMessage("canceled Worker", eLogLvl.Log, GENERAL_INFO));
            }
            else if (e.Error != null)
            {
                FireOnNewLogMessage(new LogMessage(
                    sender + " ErrorMessage: " + e.Error.Message +
                    " CallStack: " + e.Error.StackTrace +
                    " Source: " + e.Error.Source +
                    " Methode: " + e.Error.TargetSite + e.Error,
                    eLogLvl.Error, GENERAL_INFO));
            }
            else if (e.Result != null)
            {
                FireOnNewLogMessage(new LogMessage(e.Result.ToString(), eLogLvl.Warn, GENERAL_INFO));
            }
        }

        /// <summary>
        /// Closes the stream and client only; the timers keep running, so the next ping's Send
        /// finds the client closed and calls Reconnect.
        /// </summary>
        public void Stop()
        {
            if (_networkStream != null)
            {
                _networkStream.Close();
                _networkStream.Flush();
            }

            if (_tcpClient != null)
            {
                _tcpClient.Close();
            }
        }


        /// <summary>
        /// A plain flag, not a lock, that turns away nested or concurrent Reconnect calls. When
        /// retries are exhausted it stays set, so later calls return at once.
        /// </summary>
        private bool mSemaphoreReconnect = false;

        /// <summary>
        /// After a drop, with the counter at 0: attempts raise it to 1, 2, 3 and 4, each after a 3
        /// s sleep, and the call that sees 4 gives up. A failing Connect clears the flag and calls
        /// back into here, so the retries run as nested calls.
        /// </summary>
        private void Reconnect()
        {
            var GENERAL_INFO = CLASS_NAME + ".Reconnect";
            if (mSemaphoreReconnect)
            {
                FireOnNewLogMessage(new LogMessage("Reconnect in Action --> return", eLogLvl.Info, GENERAL_INFO));
                return;
            }
            mSemaphoreReconnect = true;
            // The 3 s sleep blocks whichever thread called: a timer, the worker, a read callback
            // or Start.
            Thread.Sleep(_clientPingTime);
            if (_networkStream != null)
            {
                _networkStream.Close();
                _networkStream.Dispose();
            }
            _tcpClient.Close();
            if (_clientRetryCounter > _clientRetryPing)
            {
                FireOnNewLogMessage(
                    new LogMessage(
                        String.Format("Tried to Reconnect {0} times, giving up", _clientRetryCounter),
                        eLogLvl.Info, GENERAL_INFO));
                return;
            }
            _clientRetryCounter++;
            Connect();
            mSemaphoreReconnect = false;
        }

        /// <summary>
        /// The gateway handshake: connect to the fixed port, send the hello, and read the session
        /// port from the 8-byte reply. Then drop that socket, connect to the session port, reset
        /// the retry counter, and start the read chain and the ping timer. Any failure in between
        /// goes through Reconnect.
        /// </summary>
        private void Connect()
        {
            var GENERAL_INFO = CLASS_NAME + ".Connect";
            FireOnNewLogMessage(new LogMessage("Start CdChangerEmulator", eLogLvl.Info, GENERAL_INFO));
            _tcpClient = new TcpClient();
            _openBmPort = 4287;
            FireOnNewLogMessage(
                new LogMessage(
                    "Try to connect OpenBmServer @ " + _openBmAdress + ":" + _openBmPort,
                    eLogLvl.Info, GENERAL_INFO));
            try
            {
                // IPAddress.Parse accepts only a numeric address; a host name throws
                // FormatException, and the catch turns that into a reconnect.
                _tcpClient.Connect(IPAddress.Parse(_openBmAdress), _openBmPort);
                _networkStream = _tcpClient.GetStream();
                int port = SendHiOpenBM();
                FireOnNewLogMessage(
                    new LogMessage(
                        "Connected to " + _openBmAdress + ":" + _openBmPort + " --> got new Port! Have to Reconnect to Port: " + port,
                        eLogLvl.Info, GENERAL_INFO));
                _openBmPort = port;

                // The first socket served only to learn the port, so it is shut down and closed
                // before the session connection is opened.
                _tcpClient.Client.Shutdown(SocketShutdown.Both);
                _tcpClient.Client.Disconnect(false);
                _networkStream.Close();
                _networkStream.Dispose();
                FireOnNewLogMessage(
                    new LogMessage(
                        "Try to connect @ " + _openBmAdress + ":" + _openBmPort,
                        eLogLvl.Info, GENERAL_INFO));
                // This constructor connects at once and, unlike the first connect, also accepts a
                // host name.
                _tcpClient = new TcpClient(_openBmAdress, _openBmPort);
                _networkStream = _tcpClient.GetStream();
                FireOnNewLogMessage(
                    new LogMessage(
                        "CdChangerEmulator Online",
                        eLogLvl.Warn, GENERAL_INFO));

                _clientRetryCounter = 0;
                StartRecieve();
                // The ping timer is started only here, so after giving up it stays stopped until a
                // later Connect succeeds.
                _openBmAliveTimer.Start();
            }
            catch (Exception)
            {
                FireOnNewLogMessage(
                    new LogMessage(
                        String.Format("No Server available @ {0}:{1} {2} time", _openBmAdress, _openBmPort,
                            _clientRetryCounter), eLogLvl.Error, GENERAL_INFO));
                mSemaphoreReconnect = false; // the Reconnect that called this tries again
                Reconnect();
            }
        }

        /// <summary>
        /// Starts an asynchronous read of one 8-byte header. Each callback calls this again on
        /// every path that does not end in an error or a zero-byte read, so one read is pending at
        /// a time. A disconnected client ends the chain until Connect starts a new one.
        /// </summary>
        private void StartRecieve()
        {
            var GENERAL_INFO = CLASS_NAME + ".StartRecive";
            if (!_tcpClient.Connected)
            {
                return;
            }
            try
            {
                // The state object carries the stream and the buffer to the callback, so the
                // callback reads from the stream it began on, even after a reconnect replaces
                // _networkStream.
                var AsynHeaderResult = new AsyncIBusMessageResult(_networkStream, 8);
                _networkStream.BeginRead(AsynHeaderResult.Buffer, 0, AsynHeaderResult.NumberOfBytesToRead,
                    HandleRecieveHeader,
                    AsynHeaderResult);
            }
            catch (Exception e)
            {
                FireOnNewLogMessage(new LogMessage("Error BeginRead Exception: " + e.Message, eLogLvl.Error,
                    GENERAL_INFO));
            }
        }

        /// <summary>
        /// Finishes a header read, fills the rest of the 8 bytes synchronously, and converts the
        /// header. Control messages and unhandled types restart the header read. A bus message
        /// starts a body read whose callback queues the message.
        /// </summary>
        private void HandleRecieveHeader(IAsyncResult asyncResult)
        {
            if (!_tcpClient.Connected)
            {
                return;
            }

            var GENERAL_INFO = CLASS_NAME + ".HandleRecieveHeader";
            var p = (AsyncIBusMessageResult) asyncResult.AsyncState;
            var networkStream = p.NetorkStream;
            //get Length
            int BytesRead;
            try
            {
                BytesRead = p.NetorkStream.EndRead(asyncResult);
                if (BytesRead == 0) return; // the gateway closed the stream: the next ping fails and reconnects
                networkStream.ReadExactly(p.Buffer, BytesRead, p.NumberOfBytesToRead - BytesRead); // the rest of a header split across reads
                BytesRead = p.NumberOfBytesToRead;
            }
            catch (Exception e)
            {
                FireOnNewLogMessage(new LogMessage("Error EndRead Exception: " + e.Message, eLogLvl.Error, GENERAL_INFO)); // the next ping fails and reconnects
                return;
            }
            if (BytesRead == p.NumberOfBytesToRead)
            {
                iIBusMessage msgFromOpenHeader = IBusOpenBMConverter.GetMessageFromOpenHeader(p.Buffer);
                if (msgFromOpenHeader is ControlMessage)
                {
                    StartRecieve();
                    return;
                }
                if (msgFromOpenHeader is IBusMessage)
                {
                    var asynMessageResult = new AsyncIBusMessageResult(networkStream, msgFromOpenHeader, p.Buffer[2]);
                    // A result whose NumberOfBytesToRead is -1 gets no body read; the header read
                    // simply restarts.
                    if (asynMessageResult.NumberOfBytesToRead == -1)
                    {
                        StartRecieve();
                        return;
                    }
               
                    networkStream.BeginRead(asynMessageResult.Buffer, 0, asynMessageResult.NumberOfBytesToRead, HandleRecievedData,
                        asynMessageResult);
                }
                else
                {
                    StartRecieve();
                    FireOnNewLogMessage(new LogMessage(
                        "MessageType Unhandled: " + msgFromOpenHeader.GetType().Name,
                        eLogLvl.Finer, GENERAL_INFO));
                }
            }
            else
            {
                StartRecieve();
            }
        }

        /// <summary>
        /// Finishes the body read the same way as the header, then builds a message from the
        /// header's source and destination with the body bytes as its data, and queues it for the
        /// worker.
        /// </summary>
        private void HandleRecievedData(IAsyncResult asyncResult)
        {
            if (!_tcpClient.Connected)
            {
                return;
            }
            var GENERAL_INFO = CLASS_NAME + ".HandleRecievedData";
            var p = (AsyncIBusMessageResult) asyncResult.AsyncState;
            int BytesRead;
            try
            {
                BytesRead = p.NetorkStream.EndRead(asyncResult);
                if (BytesRead == 0) return; // the gateway closed the stream: the next ping fails and reconnects
                p.NetorkStream.ReadExactly(p.Buffer, BytesRead, p.NumberOfBytesToRead - BytesRead); // the rest of data split across reads
                BytesRead = p.NumberOfBytesToRead;
            }
            catch (Exception e)
            {
                FireOnNewLogMessage(new LogMessage("Error EndRead Exception: " + e.Message, eLogLvl.Error, GENERAL_INFO)); // the next ping fails and reconnects
                return;
            }
            if (BytesRead == p.NumberOfBytesToRead)
            {
                // enqueue
                iIBusMessage msg = new IBusMessage(p.IBusMessage.Src, p.IBusMessage.Dst, p.Buffer.ToList());
                AddNewRecievedMessage(msg);
            }
            StartRecieve();
        }

        /// <summary>
        /// Converts the message to the gateway's wire format with the given priority byte and
        /// writes it synchronously. When the client is down or the write throws, the message is not
        /// resent; Reconnect is called instead.
        /// </summary>
        private void Send(iIBusMessage tMsg, byte prio = 0)
        {
            var GENERAL_INFO = CLASS_NAME + ".Send";
            try
            {
                FireOnNewLogMessage(
                    new LogMessage("Try to Send Message: " + tMsg.MessageString,
                        tMsg is PingMessage ? eLogLvl.Finest : eLogLvl.Finer, GENERAL_INFO));
                byte[] msg = IBusOpenBMConverter.ToOpenBMMessage(tMsg, prio, 0);
                if (_tcpClient.Connected && _networkStream != null)
                {
                    _networkStream.Write(msg, 0, msg.Length);
                }
                else
                {
                    FireOnNewLogMessage(
                        new LogMessage("Stream closed! Error sending Message: " + tMsg.MessageString,
                            eLogLvl.Error, GENERAL_INFO));
                    Reconnect();
                }
                FireOnNewLogMessage(new LogMessage(
                    String.Format("Sent Prio: {0} Message: {1}", prio, tMsg.MessageString),
                    tMsg is PingMessage ? eLogLvl.Finest : eLogLvl.Finer, GENERAL_INFO));
            }
            catch (Exception e)
            {
                FireOnNewLogMessage(
                    new LogMessage(
                        "Error sending Message: " + tMsg.MessageString +
                        "Exception: " + e.Message +
                        "Callstack: " + e.InnerException,
                        eLogLvl.Error, GENERAL_INFO));

                Reconnect();
            }
        }

        /// <summary>
        /// Returns the session port read little-endian from bytes 4 and 5 of the 8-byte reply; for
        /// example, 0x10 at index 4 and 0x27 at index 5 give 0x2710 = 10000. The 100 ms read
        /// timeout makes a silent gateway throw IOException into Connect's catch.
        /// </summary>
        private int SendHiOpenBM()
        {
            var GENERAL_INFO = CLASS_NAME + ".SendHiOpenBM";
            var data = new byte[8];
            FireOnNewLogMessage(new LogMessage("Send HiOpenBM", eLogLvl.Warn, GENERAL_INFO));
            Send(new HiMessage());
            _networkStream.ReadTimeout = 100;
            _networkStream.ReadExactly(data, 0, data.Length);
            int port = (data[5] << 8) + data[4];
            return port;
        }


        /// <summary>
        /// Stopped before sending and started again afterwards, so pings never overlap and are 3 s
        /// plus the send time apart. A failed ping reaches Reconnect through Send, which is how a
        /// dropped read chain is noticed.
        /// </summary>
        private void _openBMAliveTimer_Elapsed(object tSender, ElapsedEventArgs e)
        {
            _openBmAliveTimer.Stop();
            var GENERAL_INFO = CLASS_NAME + "._openBMAliveTimer_Elapsed";
            if (_clientRetryCounter > _clientRetryPing)
            {
                FireOnNewLogMessage(new LogMessage("openBm Server is dead --> giving up ", eLogLvl.Error, GENERAL_INFO));
                return;
            }
            FireOnNewLogMessage(new LogMessage("Send PingMessage ", eLogLvl.Finest, GENERAL_INFO));
            Send(new PingMessage());
            _openBmAliveTimer.Start();
        }

        #region NachrichtenListe

        /// <summary>
        /// Each builder returns a list with one job. ePrio.Low is only stored in the job; DoJob's
        /// highPrio argument sets the wire priority.
        /// </summary>
        private List<JobSendMessage> Alive()
        {
            var GENERAL_INFO = CLASS_NAME + ".Alive";

            var messages = new List<JobSendMessage>();
            var l = new List<byte>();
            l.Add(0x02);
            l.Add(0x00);
            iIBusMessage message = new IBusMessage(eIbusController.KBM, eIbusController.MID, l);
            messages.Add(new JobSendMessage(message, "Alive", GENERAL_INFO, ePrio.Low));
            return messages;
        }

        /// <summary>
        /// Fixed reply sent for each diagnostic request.
        /// </summary>
        private List<JobSendMessage> M7F1Answer()
        {
            var GENERAL_INFO = CLASS_NAME + ".M7F1Answer";
            var messages = new List<JobSendMessage>();
            var l = new List<byte>();
            l.Add(0x39);
            l.Add(0x07);
            l.Add(0x98);
            l.Add(0x00);
            l.Add(0x40);
            l.Add(0x00);
            l.Add(0x07);
            l.Add(0x99);
            iIBusMessage message = new IBusMessage(eIbusController.KBM, eIbusController.GM, l);
            messages.Add(new JobSendMessage(message, "M7F1 answer", GENERAL_INFO, ePrio.Low));
            return messages;
        }

        /// <summary>
        /// Track number sent as the last byte of every state message; starts at 1.
        /// </summary>
        private byte _trackCounter = 1;

        /// <summary>
        /// The first three payload bytes depend on play (the flag or forcePlay), and the last byte
        /// is the track counter. The counter is sent before the wrap check, so at 0x98 the message
        /// carries 0x98 and the next one carries 1.
        /// </summary>
        private List<JobSendMessage> State(int tTimeToWait = 0, bool forcePlay = false)
        {
            var GENERAL_INFO = CLASS_NAME + ".State";

            var messages = new List<JobSendMessage>();
            var l = new List<byte>();
            string plStr = "";
            l.Add(0x39);
            if (_piIsPlay || forcePlay)
            {
                l.Add(0x02);
                l.Add(0x09);
                plStr = "play";
            }
            else
            {
                l.Add(0x00);
                l.Add(0x02);
                plStr = "not playing";
            }
            l.Add(0x00);
            // Dun wie is des möglich, von 0x00 auf 0x80
            l.Add(0x80);
            l.Add(0x00);
            l.Add(0x06);
            l.Add(_trackCounter);
            if (_trackCounter >= 0x98)
            {
                _trackCounter = 1;
            }
            iIBusMessage message = new IBusMessage(eIbusController.KBM, eIbusController.GM, l);
            messages.Add(new JobSendMessage(message, plStr, GENERAL_INFO, ePrio.Low));
            return messages;
        }

        /// <summary>
        /// Sent by Start, by the request timeout, on unlock and by each Init retry.
        /// </summary>
        private List<JobSendMessage> Init()
        {
            var GENERAL_INFO = CLASS_NAME + ".Init";

            var messages = new List<JobSendMessage>();
            var l = new List<byte>();
            l.Add(0x02);
            l.Add(0x01);
            iIBusMessage message = new IBusMessage(eIbusController.KBM, eIbusController.GM, l);
            messages.Add(new JobSendMessage(message, "Init CdChanger", GENERAL_INFO, ePrio.Low));
            return messages;
        }

        #endregion

        /// <summary>
        /// Logs each job's WorkingInfo and then sends it. highPrio becomes wire priority 1, and
        /// only the response timer passes true.
        /// </summary>
        private void DoJob(List<JobSendMessage> tJobList, bool highPrio = false)
        {
            foreach (JobSendMessage job in tJobList)
            {
                FireOnNewLogMessage(new LogMessage(job.WorkingInfo, eLogLvl.Info, job.GeneralInfo));
                Send(job.IBusMessage, Convert.ToByte(highPrio ? 1 : 0));
            }
        }

        /// <summary>
        /// Copying the delegate first means a handler that unsubscribes between the null check and
        /// the call cannot cause a null invocation. Handlers run on the calling thread, which may
        /// be a timer, the worker or a socket callback.
        /// </summary>
        private void FireOnNewLogMessage(LogMessage logMessage)
        {
            var tmp = OnNewLogMessage;
            if (tmp != null)
            {
                tmp(this, new LogEventArgs(logMessage));
            }
        }
    }
}
