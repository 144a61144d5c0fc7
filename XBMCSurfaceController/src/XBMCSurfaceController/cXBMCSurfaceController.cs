/*
 * Connects the logic component's surface-control events to the media center. Each event, apart
 * from connection-state notices, is queued, and one BackgroundWorker drains the queue through
 * XBMC_Controls, polling every 10 ms until a stop flag is set. The constructor creates the logic,
 * replays the config's startup log and wires the worker's events. It then starts the worker before
 * the logic, so controls raised during startup are already consumed. Log messages from the worker
 * thread come back through ReportProgress and ProgressChanged into mLogic.WriteLogFile. The
 * finalizer sets the stop flag and waits for the loop to end.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Events;
using GarravanInterface_DataModel.Interface;
using BravaTia.Interface;
using BravaTia;
using System.Threading;



namespace GarnoNia
{
    public class cXBMCSurfaceController : iSurfaceController
    {
        #region private CONST

        private readonly iLogic mLogic;
        private readonly BackgroundWorker mSurfaceWorker = new BackgroundWorker();
        /// <summary>
        /// The queue is filled from the logic's event thread and drained on the worker thread, so a
        /// concurrent queue is used.
        /// </summary>
        private readonly ConcurrentQueue<eControls> mSurfaceControlQueue = new ConcurrentQueue<eControls>();
        /// <summary>
        /// This flag is set only by the finalizer and is polled by DoWork to end its loop.
        /// </summary>
        private bool mSurfaceWorkerStopWorking;
        private bool mSurfaceWorkerFinished;
        #region public VAR

        public string CLASS_NAME;
       
        #endregion public VAR
        #endregion private CONST

        #region cst / dst

        public cXBMCSurfaceController()
        {
            #region init VAR
            CLASS_NAME = (typeof(cXBMCSurfaceController)).ToString();
            var cFName = CLASS_NAME + ".ctor";
            #endregion init VAR

            mLogic = new Logic();
            mLogic.WriteLogFile(new LogMessage("Start XBMC Controller " + Config.Version, eLogLvl.INFO, cFName));

            // Config's static setup, which includes reading the file, has already run by the
            // Config.Version access above, so its log list is complete at this point.
            foreach (var cLogEntry in Config.Instance.LogList)
                WriteLogFile(cLogEntry);

            // This must be true before DoWork runs, because ReportProgress throws when progress
            // reporting is disabled.
            mSurfaceWorker.WorkerReportsProgress = true;
            mSurfaceWorker.ProgressChanged += mSurfaceWorker_ProgressChanged;
            mSurfaceWorker.DoWork += mSurfaceWorker_DoWork;
            mSurfaceWorker.RunWorkerCompleted += mSurfaceWorker_RunWorkerCompleted;
            mLogic.OnSurfaceControl += mLogic_OnSurfaceControl;

            mLogic.WriteLogFile(new LogMessage("Create Delegate Controls", eLogLvl.DEBUG, cFName));

            if (!mSurfaceWorker.IsBusy)
            {
                mSurfaceWorker.RunWorkerAsync();
            }

            mLogic.WriteLogFile(new LogMessage("Start Logic", eLogLvl.DEBUG, cFName));
            mLogic.Start();
        }

        ~cXBMCSurfaceController()
        {
            mSurfaceWorkerStopWorking = true;
            // The wait, polling every 10 ms, ends once the worker has completed or is no longer
            // busy.
            while (!mSurfaceWorkerFinished && mSurfaceWorker.IsBusy)
                Thread.Sleep(10);
        }

        #endregion cst / dst

        #region public DEV
        public void AddSurfaceControlToQueue(eControls tSurfaceControl)
        {
            mSurfaceControlQueue.Enqueue(tSurfaceControl);
            // This restarts the worker only if its loop has ended; while the worker is running,
            // the loop picks up the new item on its own.
            if (!mSurfaceWorker.IsBusy)
            {
                mSurfaceWorker.RunWorkerAsync();
            }
        }
        #endregion public DEV

        #region private DEV

        private void mSurfaceWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            mSurfaceWorkerFinished = true;
        }

        private void mSurfaceWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var cFName = CLASS_NAME + ".mSurfaceWorker_DoWork";
            // A new XBMC_Controls is created on the worker thread for each run of DoWork.
            var cControls = new XBMC_Controls(mSurfaceWorker.ReportProgress);

            while (!mSurfaceWorkerStopWorking)
            {
                eControls cToDo;
                while (mSurfaceControlQueue.TryDequeue(out cToDo))
                {
                    try
                    {
                        if (cToDo == eControls.TEST)
                        {
                            cControls.TestFunction();
                            // The continue skips DoControl and moves on to the next queued item.
                            continue;
                        }
                        cControls.DoControl(cToDo);
                    }
                    catch (Exception cEx)
                    {
                        // A failure on one item is logged, and the loop carries on with the
                        // remaining items.
                        mSurfaceWorker.ReportProgress(0, new LogMessage(cEx.Message, eLogLvl.ERROR, cFName));
                    }
                }
                // When the queue is empty the worker sleeps, so a new control waits up to about 10
                // ms before it is handled.
                Thread.Sleep(10);
            }
        }

        private void mSurfaceWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The progress percentage is ignored, and only LogMessage states are forwarded.
            if (e.UserState is LogMessage)
            {
                var cLogMessage = e.UserState as LogMessage;
                WriteLogFile(cLogMessage);
            }
        }

        public void WriteLogFile(LogMessage logMessage)
        {
            mLogic.WriteLogFile(logMessage);
        }

        #region event
        private void mLogic_OnSurfaceControl(object tsender, ControlEventArgs targs)
        {
            // Connection-state notices are not commands and are never queued.
            if (targs.Control == eControls.CONNECTED) return;
            if (targs.Control == eControls.DISCONNECTED) return;

            AddSurfaceControlToQueue(targs.Control);
        }
        #endregion event

        #endregion private DEV
    }
}
