/*
 * Keeps a TCP link to a gateway at a configured address, sends queued messages over it and raises
 * an event for each message it receives. Start builds two queues, a ping timer and a background
 * worker, then Connect sends a hello on port 4287, reads a second port from the reply and
 * reconnects on that port. AddJob queues jobs by priority and wakes the worker, which drains high
 * before low through Send. Receiving is a chain of async reads, an 8-byte header and then a body
 * sized from it, with one read pending at a time. Send failures lead to Reconnect, which calls the
 * restart callback and retries a bounded number of times.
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

namespace DortaTix
{
    internal class TCPIPClient
    {
        /// <summary>
        /// Ping interval in milliseconds; the timer stops on each tick and starts again after
        /// queuing the ping, so ticks never overlap.
        /// </summary>
        private const int _clientPingTime = 3000;
        private const int _clientRetryPing = 3;
        /// <summary>
        /// Set to 0 after a successful connect and raised by one for each retry in Reconnect; once
        /// it exceeds _clientRetryPing, Reconnect and the ping timer both give up. It starts at 1,
        /// so a first failure from Start counts as one attempt already made.
        /// </summary>
        private int _clientRetryCounter = 1;
        /// <summary>
        /// The first connect passes this to IPAddress.Parse, so it must be a literal IP address,
        /// not a host name.
        /// </summary>
        private readonly string _openBMAdress = Config.OpenBMAddress;
        /// <summary>
        /// Holds 4287 only for the handshake; Connect overwrites it with the port the gateway
        /// returns.
        /// </summary>
        private int _openBMPort = 4287;
        private ConcurrentQueue<JobSendMessage> _jobQueueHighPrio;
        private ConcurrentQueue<JobSendMessage> _jobQueueLowPrio;
        /// <summary>
        /// Makes AddJob's enqueue-then-start and the completion handler's recheck atomic with
        /// respect to each other, so a job cannot sit in a queue while the worker is idle.
        /// </summary>
        private readonly object _workerLock = new object();
        private NetworkStream _networkStream;
        private System.Timers.Timer _openBMAliveTimer;
        /// <summary>
        /// Called by Reconnect before each retry; it runs synchronously on whichever thread hit the
        /// failure.
        /// </summary>
        private Action _restartOpenBMServer;
        private TcpClient _tcpClient;
        private BackgroundWorker _worker;
        private string CLASS_NAME;
        /// <summary>
        /// True while a Reconnect is running; a nested Reconnect, reached through Connect's catch,
        /// returns at once. It stays true after giving up, so later failures no longer reconnect.
        /// </summary>
        private bool mSemaphoreReconnect;
        public TCPIPClient()
        {
            CLASS_NAME = typeof (TCPIPClient).ToString();
        }

        /// <summary>
        /// Runs on the finalizer thread and uses _worker and the stream directly, so it depends on
        /// Start having run.
        /// </summary>
        ~TCPIPClient()
        {
            var _mn = CLASS_NAME + ".dtor";
            FireOnNewLogMessage(new LogMessage("Quit TCPIPClient --> Cancel Thread", eLogLvl.INFO, _mn));
            if (_worker.IsBusy)
            {
                _worker.CancelAsync();
            }
            FireOnNewLogMessage(new LogMessage("Send DisconnectMessage ", eLogLvl.DEBUG, _mn));
            mSemaphoreReconnect = true; // no reconnect from the finalizer
            Send(new DisconnectMessage());
        }

        /// <summary>
        /// A job whose Prio is neither Low nor High is not queued, though the worker may still be
        /// started. RunWorkerAsync throws while the worker is busy, hence the IsBusy check inside
        /// the lock.
        /// </summary>
        public void AddJob(JobSendMessage tJob)
        {
            lock (_workerLock)
            {
                if (tJob.Prio == ePrio.Low)
                {
                    _jobQueueLowPrio.Enqueue(tJob);
                }
                else if (tJob.Prio == ePrio.High)
                {
                    _jobQueueHighPrio.Enqueue(tJob);
                }

                if (!_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        #region Worker

        /// <summary>
        /// Runs on a thread-pool thread and is the only consumer of both queues, so a positive
        /// Count guarantees TryDequeue succeeds. Each pass checks the high queue first, so a ping
        /// queued mid-drain goes before any remaining low jobs. The loop ends when both queues are
        /// empty.
        /// </summary>
        private void mWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var _mn = CLASS_NAME + ".mWorker_DoWork";
            while ((0 < _jobQueueLowPrio.Count)
                || (0 < _jobQueueHighPrio.Count))
            {
                JobSendMessage _tm;
                if (0 < _jobQueueHighPrio.Count)
                {
                    _jobQueueHighPrio.TryDequeue(out _tm);
                }
                else
                {
                    _jobQueueLowPrio.TryDequeue(out _tm);
                }
                try
                {
                    Send(_tm.IBusMessage);
                }
                catch (Exception _ex)
                {
                    FireOnNewLogMessage(new LogMessage("Error doing Job: " + _tm.GeneralInfo + "Exception: " +
                                            _ex.Message, eLogLvl.ERROR, _mn));
                }
            }
        }

        #endregion

        #region Start+Stop

        /// <summary>
        /// Must run before AddJob, since the queues and worker are created here. Connect is
        /// synchronous, so Start blocks through the handshake and, on failure, one restart and
        /// retry.
        /// </summary>
        public void Start(Action tmRestartOpenBMServer)
        {
            _jobQueueLowPrio = new ConcurrentQueue<JobSendMessage>();
            _jobQueueHighPrio = new ConcurrentQueue<JobSendMessage>();
            _openBMAliveTimer = new System.Timers.Timer(_clientPingTime);
            _openBMAliveTimer.Elapsed += mOpenBMAliveTimer_Elapsed;
            _worker = new BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += mWorker_DoWork;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
            _restartOpenBMServer = tmRestartOpenBMServer;
            Connect();
        }

        /// <summary>
        /// Closes the stream and then the client.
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

        #endregion

        #region Connect

        /// <summary>
        /// One call makes at most one new attempt: it closes the old link, calls the restart
        /// callback and then Connect. If that Connect fails, its own Reconnect call finds the flag
        /// set and returns. Example: counter 0 after a good link, a send fails, counter becomes 1
        /// and Connect runs once.
        /// </summary>
        private void Reconnect()
        {
            var _mn = CLASS_NAME + ".Reconnect";
            if (mSemaphoreReconnect)
            {
                FireOnNewLogMessage(new LogMessage("Reconnect in Action --> return", eLogLvl.INFO, _mn));
                return;
            }
            mSemaphoreReconnect = true;
            if (_networkStream != null)
            {
                _networkStream.Close();
                _networkStream.Dispose();
            }
            _tcpClient.Close();
            FireOnNewLogMessage(new LogMessage("Start OpenBMServer", eLogLvl.INFO, _mn));
            _restartOpenBMServer();
            FireOnNewLogMessage(new LogMessage("done OpenBMServerstart", eLogLvl.INFO, _mn));
            // Checked after the restart callback, so the callback still runs on the attempt that
            // gives up.
            if (_clientRetryCounter > _clientRetryPing)
            {
                FireOnNewLogMessage(
                    new LogMessage(
                        String.Format("Tried to Reconnect {0} times, giving up", _clientRetryCounter),
                        eLogLvl.INFO, _mn));
                return;
            }
            // Waits 300 ms after the restart callback before the next connect attempt.
            Thread.Sleep(300);
            _clientRetryCounter++;
            Connect();
            // Cleared only after Connect returns, which is what stops Connect's failure path from
            // reentering.
            mSemaphoreReconnect = false;
            
        }

        /// <summary>
        /// Two stages: the first connection to port 4287 only carries the hello and its reply, then
        /// that connection is shut down and a second one is opened on the returned port. Any
        /// exception in either stage goes to Reconnect.
        /// </summary>
        private void Connect()
        {
            var _mn = CLASS_NAME + ".Connect";
            FireOnNewLogMessage(new LogMessage("Start TcpIPClient", eLogLvl.INFO, _mn));
            _tcpClient = new TcpClient();
            // Resets the port, because a previous successful connect left the negotiated port in
            // the field.
            _openBMPort = 4287;
            FireOnNewLogMessage(new LogMessage("Try to connect OpenBmServer @ " + _openBMAdress + ":" + _openBMPort,
                                               eLogLvl.INFO, _mn));
            try
            {
                _tcpClient.Connect(IPAddress.Parse(_openBMAdress), _openBMPort);
                _networkStream = _tcpClient.GetStream();
                var _nPort = SendHiOpenBM();
                FireOnNewLogMessage(
                    new LogMessage("Connected to " + _openBMAdress + ":" + _openBMPort + " --> got new Port! Have to Reconnect to Port: " +
                                   _nPort, eLogLvl.INFO, _mn));
                _openBMPort = _nPort;
                // Shutting down the first socket before closing its stream ends that connection
                // before the second one is opened.
                _tcpClient.Client.Shutdown(SocketShutdown.Both);
                _tcpClient.Client.Disconnect(false);


                _networkStream.Close();
                _networkStream.Dispose();

                FireOnNewLogMessage(new LogMessage("Try to connect @ " + _openBMAdress + ":" + _openBMPort,
                                                   eLogLvl.INFO, _mn));
                // This constructor connects at once and resolves the address itself.
                _tcpClient = new TcpClient(_openBMAdress, _openBMPort);
                _networkStream = _tcpClient.GetStream();


                FireOnNewLogMessage(new LogMessage("TcpIPClient Online", eLogLvl.DEBUG, _mn));
                // Resets the counter so that later failures get the full set of retries.
                _clientRetryCounter = 0;
                // Reading starts before the timer, so the first ping is sent only once a read is
                // pending.
                StartRecieve();
                _openBMAliveTimer.Start();
            }
            catch (Exception _ex)
            {
                FireOnNewLogMessage(
                    new LogMessage(
                        String.Format("No Server available @ {0}:{1} {2} time Ex: {3}", 
                        _openBMAdress, _openBMPort,_clientRetryCounter,_ex), 
                        eLogLvl.ERROR, _mn));
                Reconnect();
            }
        }

        #endregion

        #region Recieve

        /// <summary>
        /// Each handler ends by calling this again, which keeps exactly one read outstanding. It
        /// does nothing when the client is no longer connected, which ends the chain.
        /// </summary>
        private void StartRecieve()
        {
            var _mn = CLASS_NAME + ".StartRecive";
            if (!_tcpClient.Connected)
            {
                return;
            }
            try
            {
                // Eight bytes is the header size the handshake reply and every incoming message
                // start with.
                var _msg = new AsyncIBusMessageResult(_networkStream, 8, "");
                _networkStream.BeginRead(_msg.Buffer, 0, _msg.Buffer.Length, HandleRecieveHeader, _msg);
            }
            catch (Exception _ex)
            {
                FireOnNewLogMessage(new LogMessage("Error BeginRead Exception: " + _ex.Message, eLogLvl.ERROR,
                                                   _mn));
            }
        }

        /// <summary>
        /// Completes the header read on an I/O thread, then picks the next read from the message
        /// type that IBusOpenBMConverter decodes.
        /// </summary>
        private void HandleRecieveHeader(IAsyncResult asyncResult)
        {
            if (!_tcpClient.Connected)
            {
                return;
            }
            var _mn = CLASS_NAME + ".HandleRecievedHeader";
            var _rMsg = (AsyncIBusMessageResult) asyncResult.AsyncState;
            var _netorkStream = _rMsg.NetorkStream;
            int _nBytesRead;
            try
            {
                _nBytesRead = _rMsg.NetorkStream.EndRead(asyncResult);
                if (_nBytesRead == 0) return; // the gateway closed the stream: the next ping fails and reconnects
                // BeginRead may return fewer than 8 bytes; this blocking read fills the rest, so
                // the length check below passes after any read that does not throw.
                _netorkStream.ReadExactly(_rMsg.Buffer, _nBytesRead, _rMsg.NumberOfBytesToRead - _nBytesRead); // the rest of a header split across reads
                _nBytesRead = _rMsg.NumberOfBytesToRead;
            }
            catch (Exception _ex)
            {
                FireOnNewLogMessage(new LogMessage("Error EndRead Exception: " + _ex.Message, eLogLvl.ERROR, _mn)); // the next ping fails and reconnects
                return;
            }
            if (_nBytesRead == _rMsg.NumberOfBytesToRead)
            {
                var _iBusMessage = IBusOpenBMConverter.GetMessageFromOpenHeader(_rMsg.Buffer);
                // Control messages carry no body, so the next header read starts at once.
                if (_iBusMessage is ControlMessage)
                {
                   
                    StartRecieve();
                    return;
                }
                if (_iBusMessage is IBusMessage)
                {
                    // Header byte 2 is passed to the result constructor, which derives the body
                    // length and buffer from it.
                    var _nMsg = new AsyncIBusMessageResult(_netorkStream, _iBusMessage, _rMsg.Buffer[2], "");
                    
                    // A length of -1 from that constructor skips the body read and goes back to
                    // reading headers.
                    if (_nMsg.NumberOfBytesToRead == -1)
                    {
                        StartRecieve();
                        return;
                    }
                    _netorkStream.BeginRead(_nMsg.Buffer, 0, _nMsg.NumberOfBytesToRead, HandleRecievedData, _nMsg);
                    return;
                }
                // Other message types are skipped; the next read starts before the log call.
                StartRecieve();
                FireOnNewLogMessage(new LogMessage("MessageType Unhandled: " + _iBusMessage.GetType().Name,
                                                   eLogLvl.INTENSIVE, _mn));
                return;
            }
            StartRecieve();
        }

        /// <summary>
        /// Subscribers run on this I/O thread before the next header read starts, so a slow handler
        /// delays all further receiving.
        /// </summary>
        private void HandleRecievedData(IAsyncResult asyncResult)
        {
            if (!_tcpClient.Connected)
            {
                return;
            }
            var _mn = CLASS_NAME + ".HandleRecievedData";
            var _rMsg = (AsyncIBusMessageResult) asyncResult.AsyncState;
            int _nBytesRead;
            try
            {
                _nBytesRead = _rMsg.NetorkStream.EndRead(asyncResult);
                if (_nBytesRead == 0) return; // the gateway closed the stream: the next ping fails and reconnects
                _rMsg.NetorkStream.ReadExactly(_rMsg.Buffer, _nBytesRead, _rMsg.NumberOfBytesToRead - _nBytesRead); // the rest of data split across reads
                _nBytesRead = _rMsg.NumberOfBytesToRead;
            }
            catch (Exception _ex)
            {
                FireOnNewLogMessage(new LogMessage("Error EndRead Exception: " + _ex.Message, eLogLvl.ERROR, _mn)); // the next ping fails and reconnects
                return;
            }
            var _iBusMessage = _rMsg.IBusMessage;
            if (_nBytesRead == _rMsg.NumberOfBytesToRead)
            {
                FireOnNewIbusMessage(
                    new IBusMessageEventArgs(new IBusMessage(_iBusMessage.Src, _iBusMessage.Dst, _rMsg.Buffer.ToList(), "")));
            }
            StartRecieve();
        }

        #endregion

        #region Send

        /// <summary>
        /// After connecting, sends go through the worker, the handshake or the finalizer. Timer
        /// pings go through AddJob, so only one worker thread writes during normal use. A write
        /// failure leads to Reconnect, which means a ping sent to a dead gateway triggers the
        /// reconnect.
        /// </summary>
        private void Send(iIBusMessage tMsg)
        {
            var _mn = CLASS_NAME + ".Send";
            try
            {
                FireOnNewLogMessage(new LogMessage("Try to Send Message: " + tMsg.MessageString,
                                                   (tMsg is PingMessage)
                                                       ? eLogLvl.FULL
                                                       : eLogLvl.INTENSIVE, _mn));
                // IBusOpenBMConverter builds the wire bytes; the two zeros are passed unchanged.
                var _msg = IBusOpenBMConverter.ToOpenBMMessage(tMsg, 0, 0);
                // Connected reflects the last socket operation, so a dropped link is often found
                // only when the write throws.
                if (_tcpClient.Connected)
                {
                    _networkStream.Write(_msg, 0, _msg.Length);
                }
                else
                {
                    FireOnNewLogMessage(new LogMessage("Stream closed! Error sending Message: " + tMsg.MessageString,
                                                       eLogLvl.ERROR, _mn));
                    Reconnect();
                }
                FireOnNewLogMessage(new LogMessage("Sent Message: " + tMsg.MessageString,
                                                   (tMsg is PingMessage)
                                                       ? eLogLvl.FULL
                                                       : eLogLvl.INTENSIVE, _mn));
            }
            catch (Exception _ex)
            {
                FireOnNewLogMessage(new LogMessage("Error sending Message: " + tMsg.MessageString + "Exception: " +
                                                   _ex.Message, eLogLvl.ERROR, _mn));
                Reconnect();
            }
        }

        #endregion

        #region Handshake

        /// <summary>
        /// Sends the hello, then blocks for the 8-byte reply for up to 100 ms; a timeout throws
        /// into Connect's catch. The new port is little-endian in bytes 4 and 5, e.g. byte 4 = 57
        /// and byte 5 = 16 give 16*256+57 = 4153.
        /// </summary>
        private int SendHiOpenBM()
        {
            var _mn = CLASS_NAME + ".SendHiOpenBM";
            var _readBuffer = new byte[8];
            FireOnNewLogMessage(new LogMessage("Send HiOpenBM ", eLogLvl.DEBUG, _mn));
            Send(new HiMessage());
            // The timeout applies only to the first stream, which Connect closes right after the
            // handshake.
            _networkStream.ReadTimeout = 100;
            _networkStream.ReadExactly(_readBuffer, 0, _readBuffer.Length);
            var _nPort = _readBuffer[5]*256 + _readBuffer[4];
            
            return _nPort;
        }

        #endregion

        #region Worker_RunWorkerCompleted

        /// <summary>
        /// If AddJob ran while the worker was finishing, it saw IsBusy true and did not start it,
        /// so this handler restarts the worker for any jobs left in the queues.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var _mn = CLASS_NAME + ".Worker_RunWorkerCompleted";
            lock (_workerLock) // a job added while the worker was finishing its loop
            {
                if ((!_jobQueueLowPrio.IsEmpty || !_jobQueueHighPrio.IsEmpty) && !_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
            // Logging comes after the restart, so a new run can already be in progress when a
            // cancel or error is reported.
            if (e.Cancelled)
            {
                FireOnNewLogMessage(new LogMessage("canceled Worker", eLogLvl.WARNING, _mn));
            }
            else if (e.Error != null)
            {
                FireOnNewLogMessage(new LogMessage(sender + " ErrorMessage: " + e.Error.Message +
                                                   " CallStack: " + e.Error.StackTrace +
                                                   " Source: " + e.Error.Source +
                                                   " Methode: " + e.Error.TargetSite + e.Error, eLogLvl.ERROR, _mn));
            }
            else if (e.Result != null)
            {
                FireOnNewLogMessage(new LogMessage(e.Result.ToString(), eLogLvl.DEBUG, _mn));
            }
        }

        #endregion

        #region Event

        /// <summary>
        /// Raised on the socket I/O thread, one event per received body.
        /// </summary>
        public event IBusMessageEventHandler OnNewIBusMessage;

        private void FireOnNewIbusMessage(IBusMessageEventArgs tArgs)
        {
            if (OnNewIBusMessage != null)
            {
                OnNewIBusMessage(this, tArgs);
            }
        }


        /// <summary>
        /// Raised from the caller's, worker, timer, I/O and finalizer threads alike, so handlers
        /// must cope with concurrent calls.
        /// </summary>
        public event LogEventHandler OnNewLogMessage;

        private void FireOnNewLogMessage(LogMessage logMessage)
        {
            if (OnNewLogMessage != null)
            {
                OnNewLogMessage(this, new LogEventArgs(logMessage));
            }
        }


        /// <summary>
        /// Runs on a thread-pool thread. After giving up it returns without restarting the timer,
        /// so pinging stops for good. Pings are queued as High, so they overtake queued
        /// low-priority jobs.
        /// </summary>
        private void mOpenBMAliveTimer_Elapsed(object tSender, ElapsedEventArgs e)
        {
            _openBMAliveTimer.Stop();
            var _mn = CLASS_NAME + "._openBMAliveTimer_Elapsed";
            if (_clientRetryCounter > _clientRetryPing)
            {
                FireOnNewLogMessage(new LogMessage("openBm Server is dead --> giving up ", eLogLvl.ERROR, _mn));
                return;
            }
            FireOnNewLogMessage(new LogMessage("Send PingMessage ", eLogLvl.FULL, _mn));
            AddJob(new JobSendMessage(new PingMessage(), "", "", ePrio.High));
            _openBMAliveTimer.Start();
        }

        #endregion
    }
}
