/*
 * Queues text for the display on the bus and sends it from a BackgroundWorker, scrolling long
 * strings one character at a time. SendStringToIke appends a space, enqueues the text and starts
 * the worker if it is idle. The worker drains the queue and turns each string into one or more
 * high-priority IBusMessage jobs handed to AddJobToQueue. A completion handler restarts the
 * worker, under the same lock, if text arrived while it was finishing. SendStringJSON routes a
 * "DisplayText" call to SendStringToIke.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Threading;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Job;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Action;

namespace BravaTia
{
    public class IkeMessageFactory : ActionBase
    {
        private readonly string CLASS_NAME;
        /// <summary>
        /// Delay in milliseconds between scroll steps. The final frame of each string is held for
        /// five times this.
        /// </summary>
        private int _scrollTime;
        /// <summary>
        /// A concurrent queue is used because callers enqueue on their own threads while the worker
        /// dequeues on its thread.
        /// </summary>
        private ConcurrentQueue<string> _stringToSendQueue = new ConcurrentQueue<string>();
        private BackgroundWorker _worker;
        /// <summary>
        /// Guards the IsBusy check and RunWorkerAsync as one step. RunWorkerAsync throws if the
        /// worker is already running.
        /// </summary>
        private readonly object _workerLock = new object();
        
        /// <param name="writeLogFile">Action for Logfile</param>
        /// <param name="addJobToQueue">Action for Joblist</param>
        /// <param name="scrollTime">scroll time that results your ike can follow</param>
        public IkeMessageFactory(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, int scrollTime = 500) : base(writeLogFile, addJobToQueue, typeof(IkeMessageFactory).ToString())
        {
            CLASS_NAME = typeof(IkeMessageFactory).ToString();
            var methodeName = CLASS_NAME + ".ctor";
                
            // Zero or negative delays are rejected before any state is set.
            if (scrollTime <= 0)
            {
                throw new ArgumentOutOfRangeException("scrollTime");
            }

            _scrollTime = scrollTime;
            WriteLogFile(new LogMessage("ScrollTime: " + _scrollTime,eLogLvl.Verbose, methodeName));
            _worker                    = new BackgroundWorker();
            _worker.DoWork                  += _worker_DoWork;
            // DoWork sends its log messages through ReportProgress rather than calling
            // WriteLogFile from the worker thread.
            _worker.WorkerReportsProgress    = true;
            _worker.ProgressChanged         += Worker_ProgressChanged;
            _worker.RunWorkerCompleted      += Worker_RunWorkerCompleted;
            // This second completion handler checks for text queued during the worker's final
            // moments.
            _worker.RunWorkerCompleted      += _worker_RunWorkerCompleted;

            WriteLogFile(new LogMessage("Instance", eLogLvl.Verbose, methodeName));
        }
        
        /// <summary> Split for Message bigger then 20char </summary>
        /// <param name="sender"></param>
        /// <param name="doWorkEventArgs"></param>
        void _worker_DoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            if (sender == null)
            {
                throw new ArgumentNullException("sender");
            }
            var methodeName = CLASS_NAME + "._worker_DoWork";
            // Worked example for a 22-character string: the loop sends characters 0–18 and drops
            // the first character three times (length 22, then 21, then 20). The remaining 19
            // characters are then sent as the final frame, giving four frames in total.
            const int maxMessageLenght = 19; //20 Char, one is the Separator between
            (sender as BackgroundWorker).ReportProgress(0, new LogMessage("start",eLogLvl.Trace , methodeName));
            string item;
            while (_stringToSendQueue.TryDequeue(out item))
            {
                var sendMessageBytes = new List<byte>();
                while( item.Count() > maxMessageLenght)
                {
                    sendMessageBytes = new List<byte>();
                    
                    // Every frame starts with these four fixed bytes, followed by the ASCII text.
                    sendMessageBytes.AddRange(new List<byte> { 0x23, 0x62, 0x30, 0x07 });
                    // Remove(19) keeps only the first 19 characters as the visible window.
                    sendMessageBytes.AddRange(  Encoding.ASCII.GetBytes(item.Remove(maxMessageLenght)).ToList());
                    (sender as BackgroundWorker).ReportProgress(0, new LogMessage("send: " + item.Remove(maxMessageLenght, item.Count() - maxMessageLenght), eLogLvl.Debug, methodeName));
                    AddJobToQueue( new JobSendMessage( new IBusMessage(eIbusController.Radio, eIbusController.MultiInfoDisplay,sendMessageBytes, "send: " + item.Remove(maxMessageLenght, item.Count() - maxMessageLenght)),"","", ePrio.High));
                    // Dropping the leading character shifts the window one position to the left,
                    // which produces the scrolling.
                    item = item.Remove(0,1);
                    // Sleeps on the worker thread, so only later queued strings are delayed;
                    // callers are not.
                    Thread.Sleep(_scrollTime);
                }
                sendMessageBytes = new List<byte>();
                (sender as BackgroundWorker).ReportProgress(0, new LogMessage("send: " + item, eLogLvl.Debug, methodeName));
                sendMessageBytes.AddRange(new List<byte> { 0x23, 0x62, 0x30, 0x07 });
                sendMessageBytes.AddRange(Encoding.ASCII.GetBytes(item));
                AddJobToQueue(new JobSendMessage(new IBusMessage(eIbusController.Radio, eIbusController.MultiInfoDisplay, sendMessageBytes, "send: " + item),"","",ePrio.High));
                // Keeps the final text visible before the next queued string starts, for example
                // 2500 ms with the default 500.
                Thread.Sleep( _scrollTime * 5);
                

            }
            // This result is passed to both completion handlers.
            doWorkEventArgs.Result = "done --> Ready to start over";
           

        }

        public void SendStringToIke(string value)
        {
            var methodeName = CLASS_NAME + ".SendStringToIke";
            // Only the exact empty string and a single space are rejected; other whitespace is
            // queued.
            if(value == string.Empty || value == " ")
            {
                WriteLogFile(new LogMessage(String.Format("have to send string: '{0}' --> Nothing to Send --> break", value), eLogLvl.Warning, methodeName));
                return;
            }
            value += " ";//each Message have to end with space
            WriteLogFile(new LogMessage(String.Format("have to send string: '{0}'",value), eLogLvl.Trace, methodeName));
            lock (_workerLock)
            {
                _stringToSendQueue.Enqueue(value);
                // If the worker is busy, its loop picks up the new item through TryDequeue.
                if (!_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        /// <summary> starts over for a string that came while the worker was finishing its loop </summary>
        void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (_workerLock)
            {
                // Covers the case where text was enqueued after DoWork's last TryDequeue failed
                // but while IsBusy was still true, so SendStringToIke did not start the worker.
                if (!_stringToSendQueue.IsEmpty && !_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Only "DisplayText" does anything; every other method name is ignored. The return value
        /// is always empty.
        /// </summary>
        public string SendStringJSON(string methodeName, string paramz)
        {
            var clasName = CLASS_NAME + ".SendStringJSON";
            WriteLogFile(new LogMessage(String.Format("got Methode: '{0}' param: '{1}'", methodeName, paramz), eLogLvl.Debug, clasName));
            switch (methodeName)
            {
                case "DisplayText":
                    SendStringToIke(paramz);
                    break;
                default:
                    break;
            }

            return String.Empty;
        }
    }
}
