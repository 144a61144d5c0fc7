/*
 * Buffers log messages in a concurrent queue and writes them from a background worker to one fixed
 * log file, filtering by level both when queuing and when writing. The constructor picks a backup
 * file among the *_old.log files, deletes the previous log, starts the worker and empties an
 * oversized gateway log. A timer gates rollover: once it has elapsed and stopped, the next write
 * appends the current log to the backup file, empties the log and restarts the timer. A boolean
 * flag set around each write makes other calls to WriteToFile wait in 50 ms steps until it clears.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;

namespace BravaTia
{
    internal class Log
    {
        private readonly ConcurrentQueue<LogMessage> mLogMessageQueue;
        private readonly System.ComponentModel.BackgroundWorker mWorker;
        /// <summary>
        /// Busy flag for WriteToFile; the constructor holds it true while it prepares files.
        /// </summary>
        private bool _semaphoreWriteLogText;
        private string _logFilePath;
        private string _logFileName;
        /// <summary>
        /// Levels compare by enum order: a message whose level is greater than this value is
        /// dropped.
        /// </summary>
        private eLogLvl mLogLvl = eLogLvl.detailiert;
        /// <summary>
        /// Marks when a rollover is due rather than saving anything itself; 3 s for the first
        /// cycle, 10 s after that.
        /// </summary>
        private System.Timers.Timer _timerSaveFile = new System.Timers.Timer(3000);
        /// <summary>
        /// Backup file that collects log content at each rollover; chosen once per instance.
        /// </summary>
        private readonly string _pathLogBackUp = string.Empty;

        public Log()
        {
            _logFilePath = "/home/GarravanInterface/Log/";
            _logFileName = $"{_logFilePath}GarravanInterface.log";

            _timerSaveFile.Elapsed += _timerSaveFile_Elapsed;
            _timerSaveFile.Start();

            _semaphoreWriteLogText = true;

            // With more than 10 backups, the least recently accessed one is deleted and its path
            // reused, so that backup starts over at the next rollover.
            var testList = Directory.GetFiles(_logFilePath, "*_old.log");
            if (testList.Count() > 10)
            {
                _pathLogBackUp =
                    (from fi in new DirectoryInfo(_logFilePath).GetFiles("*_old.log")
                     orderby fi.LastAccessTime
                     select fi).First().FullName;

                File.Delete(_pathLogBackUp);
            }
            else
            {
                // Takes the first free name among Hi0_old.log, Hi1_old.log, and so on; e.g. with
                // Hi0 and Hi2 present, Hi1 is chosen.
                for (var i = 0; i <= testList.Count(); i++)
                {
                    if (!File.Exists($"{_logFilePath}Hi{i}_old.log"))
                    {
                        _pathLogBackUp = $"{_logFilePath}Hi{i}_old.log";
                        break;
                    }
                }
                if (_pathLogBackUp == string.Empty)
                {
                    _pathLogBackUp =
                        (from fi in new DirectoryInfo(_logFilePath).GetFiles("*_old.log")
                         orderby fi.LastAccessTime
                         select fi).First().FullName;
                }
            }

            // The last session's log is dropped; only what earlier rollovers moved into a backup
            // survives.
            if (File.Exists(_logFileName))
            {
                File.Delete(_logFileName);
            }
            // Cleared before the worker starts, otherwise every write would wait forever.
            _semaphoreWriteLogText = false;
            mLogMessageQueue = new ConcurrentQueue<LogMessage>();

            mWorker = new System.ComponentModel.BackgroundWorker
                      {
                          WorkerSupportsCancellation = true
                      };
            mWorker.DoWork += mWorker_DoWork;
            mWorker.RunWorkerCompleted += mWorker_RunWorkerCompleted;
            mWorker.RunWorkerAsync();

            WriteLogFile(new LogMessage("Start Logger --> new Thread", eLogLvl.detailiert, "BravaTia.cLog.const"));

            //Check Logfile von openbmv vorhanden
            var openBmLogFilePath = $"{_logFilePath}openbm-gateway.log";
            if (File.Exists(openBmLogFilePath))
            {
                var openBmLogFile = new FileInfo(openBmLogFilePath);
                if (openBmLogFile.Length > 2097152) //2Mb
                {
                    // 2097152 bytes is 2 × 1024 × 1024; the file is recreated empty instead of
                    // being trimmed.
                    openBmLogFile.Delete();
                    File.Create(openBmLogFilePath).Dispose();
                }
            }

            WriteLogFile(new LogMessage("Logger Online", eLogLvl.detailiert, "BravaTia.cLog.const"));
        }

        /// <summary>
        /// Logs why the worker ended, then restarts it unless it was cancelled, so the queue keeps
        /// draining after an error.
        /// </summary>
        private void mWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                WriteLogFile(new LogMessage("canceled Worker", eLogLvl.intern, "LOG.mWorker_RunWorkerCompleted"));
            }
            else if (e.Error != null)
            {
                WriteLogFile(new LogMessage($"{sender} ErrorMessage: {e.Error.Message} CallStack: {e.Error.StackTrace} Source: {e.Error.Source} Methode: {e.Error.TargetSite}{e.Error}", eLogLvl.fatal, "LOG.mWorker_RunWorkerCompleted"));
            }
            else if (e.Result != null)
            {
                WriteLogFile(new LogMessage(e.Result.ToString(), eLogLvl.debug, "LOG.mWorker_RunWorkerCompleted"));
            }

            if (!mWorker.IsBusy && !e.Cancelled)
            {
                mWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Stopping the timer is the rollover signal checked in WriteToFile; the longer interval
        /// then spaces later rollovers 10 s apart.
        /// </summary>
        private void _timerSaveFile_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _timerSaveFile.Stop();
            if (_timerSaveFile.Interval != 10000)
                _timerSaveFile.Interval = 10000;
        }

        public eLogLvl LogLvl
        {
            set { mLogLvl = value; }
        }

        /// <summary>
        /// Queues a last message and asks the worker to stop; the worker may not write it before it
        /// ends.
        /// </summary>
        ~Log()
        {
            WriteLogFile(new LogMessage("Quit Logger --> Cancel Thread", eLogLvl.detailiert, "BravaTia.cLog.const"));
            if (mWorker.IsBusy)
            {
                mWorker.CancelAsync();
            }
        }

        public void WriteLogFile(LogMessage logMessage)
        {
            AddLogMessage(logMessage);
        }

        /// <summary>
        /// Filtering here keeps dropped messages out of the queue.
        /// </summary>
        private void AddLogMessage(LogMessage tLogMessage)
        {
            if (mLogLvl < tLogMessage.LogLvl)
            {
                return;
            }
            mLogMessageQueue.Enqueue(tLogMessage);
        }

        /// <summary>
        /// Polls the queue, sleeping 5 ms when it is empty, until cancellation is requested.
        /// </summary>
        private void mWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            while (!mWorker.CancellationPending)
            {
                LogMessage tLogMessage;
                if (!mLogMessageQueue.TryDequeue(out tLogMessage))
                {
                    Thread.Sleep(5);
                    continue;
                }

                try
                {
                    WriteToFile(tLogMessage);
                }
                catch (Exception ex)
                {
                    // Write failures go to a separate file rather than back into this logger.
                    var filePath = $"{_logFilePath}Kata.log";
			        File.AppendAllText(filePath, $"from mWorker_DoWork Log Message {ex.Message} Inner: {ex.InnerException}Callstack: {ex.StackTrace}{Environment.NewLine}");
                }
            }
        }

        private void WriteToFile(LogMessage logMessage)
        {
            if (logMessage == null)
            {
                return;
            }

            // Checked again because LogLvl may have been lowered after the message was queued.
            if (mLogLvl < logMessage.LogLvl)
            {
                return;
            }

            // Waits 50 ms and retries by recursion while another write holds the flag.
            if (_semaphoreWriteLogText)
            {
                Thread.Sleep(50);
                WriteToFile(logMessage);
                return;
            }

            _semaphoreWriteLogText = true;
            try
            {
                // Empty text writes nothing; the finally block still clears the flag.
                if (logMessage.LogText.Length == 0)
                {
                    return;
                }

                // Rollover: moves the log's content to the backup, empties the log and restarts
                // the timer.
                if (!_timerSaveFile.Enabled && File.Exists(_logFileName))
                {
                    File.AppendAllText(_pathLogBackUp, File.ReadAllText(_logFileName));
                    File.WriteAllText(_logFileName, string.Empty);
                    _timerSaveFile.Start();
                }

                // Line format example: level debug, 7 ms past the second gives
                // "l:\debug\Sender(0): <date G>.007 (7) Thread-ID=5 text".
                File.AppendAllText(_logFileName, $"l:\\{logMessage.LogLvl}\\{logMessage.SenderInfo}(0): {logMessage.DateTime:G}.{logMessage.DateTime.Millisecond:D3} ({logMessage.DateTime.Millisecond}) Thread-ID={Thread.CurrentThread.ManagedThreadId} {logMessage.LogText}{Environment.NewLine}");

                var info = new FileInfo(_logFileName);

                // 5242880 bytes is 5 × 1024 × 1024; above that the log is emptied without copying
                // to the backup.
                if (info.Length > 5242880)//5Mb
                {
                    File.WriteAllText(_logFileName, string.Empty);
                }
            }
            finally
            {
                _semaphoreWriteLogText = false;
            }
        }
    }
}
