/*
 * Turns bus messages from the car into control events, mode and power changes, clock updates and
 * custom-action checks, and sends replies back through the hardware controller. The hardware
 * controller raises each incoming message once, and the handler puts it into two queues, one for
 * the control worker and one for the custom-action worker. Each queue is drained by its own
 * BackgroundWorker, restarted under a shared lock whenever a message arrives or a worker finishes.
 * The constructor builds the logger, workers, hardware controller and optional CD changer
 * emulator. Start must be called before the message factory, custom actions and property bindings
 * exist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Action;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Events;
using GarravanInterface_DataModel.Job;
using GarravanInterface_DataModel.JSON;
using GarravanInterface_DataModel.Message;
using BravaTia.Interface;
using BravaTia.JSON_RPC;
using DortaTix;

namespace BravaTia
{
    public class Logic : ConfigBase, iLogic
    {
        /// <summary>
        /// Full type name, used as the prefix of every method name written to the log.
        /// </summary>
        public string CLASS_NAME;

        private readonly iHardwareController _hardwareController;
        /// <summary>
        /// Stays null when the emulator is switched off in Config at construction time, so later
        /// code checks Config or null before using it.
        /// </summary>
        private readonly CdChangerEmulator _cdChangerEmulator;
        private LogicTest _logicTest;
        private IkeMessageFactory _messageFactory;
        /// <summary>
        /// Filled by the message handler and drained only by the control worker; every message is
        /// also put into the custom-action queue.
        /// </summary>
        private readonly ConcurrentQueue<iIBusMessage> _iBusMessageFromCarForControlQueue;
        private readonly ConcurrentQueue<iIBusMessage> _iBusMessageFromCarForCustomActionsQueue;
        /// <summary>
        /// Guards both enqueue-and-start in the message handler and the restart check in the
        /// completion handler, so a worker cannot be skipped between its last dequeue and its
        /// IsBusy flag clearing.
        /// </summary>
        private readonly object _workerLock = new object();
        private readonly Log _logger;
        private readonly BackgroundWorker _workerRecievedMessage;
        private readonly BackgroundWorker _workerCustomAction;
        /// <summary>
        /// Null until Start runs; the custom-action worker drops messages while it is null.
        /// </summary>
        private List<iAction> _customActionList;
        /// <summary>
        /// Set by a CD next message and cleared by play/pause, so a CD previous message toggles
        /// playback only after a next has been seen since the last play/pause.
        /// </summary>
        private bool _playFlag;
        /// <summary>
        /// Updated only by the mode telegrams and read by the KeyCenter and KeyRadio cases.
        /// </summary>
        private eMode _lastMode;
        private bool _cdChangerOnline;

        public bool CdChangerOnline
        {
            get { return _cdChangerOnline; }
            // Only a change of value does anything; going offline just stores false, while coming
            // online logs and greets the driver unless the ignition is KeyOff. The setter is
            // reached through the binding made in Start, after the message factory exists.
            set
            {
                if (_cdChangerOnline == value) return;
                _cdChangerOnline = value;
                if (!value) return;

                WriteLogFile(new LogMessage("CdChanger says 'Im ready' -->", eLogLvl.TRACE, CLASS_NAME + ".PROPCdChangerOnline"));

                if (Config.IgnitionState != eIgnition.KeyOff)
                    _messageFactory.SendStringToIke(Config.WelcomeMessage);
            }
        }

        /// <summary>
        /// Default ctor for Logic
        /// </summary>
        public Logic()
        {
            _logger = new Log();

            CLASS_NAME = typeof(Logic).ToString();

            var tMethodeName = CLASS_NAME + ".ctor";

            // Set before the first write so the version line and the buffered config messages are
            // filtered at the configured level.
            _logger.LogLvl = Config.LogLvl;

            WriteLogFile(new LogMessage(@"Create Logic " + Config.Version, eLogLvl.INFO, tMethodeName));

            // Replays messages Config gathered before this logger existed.
            foreach (var logMessage in Config.Instance.LogList)
            {
                WriteLogFile(logMessage);
            }

            #region worker IBus incomming message

            ThreadPool.SetMinThreads(32, 32); // the workers (log, surface controls, scrolling, waits) hold pool threads: else a finished worker stays busy and new messages wait
            _iBusMessageFromCarForControlQueue = new ConcurrentQueue<iIBusMessage>();
            // Only this worker supports cancellation; the custom-action worker is created without
            // it.
            _workerRecievedMessage = new BackgroundWorker {WorkerSupportsCancellation = true};
            _workerRecievedMessage.DoWork += _workerRecievedMessage_DoWork;
            // Both workers share one completion handler, which restarts whichever queue still
            // holds messages.
            _workerRecievedMessage.RunWorkerCompleted += _worker_RunWorkerCompleted;

            _iBusMessageFromCarForCustomActionsQueue = new ConcurrentQueue<iIBusMessage>();
            _workerCustomAction = new BackgroundWorker();
            _workerCustomAction.DoWork += WorkerCustomAction_DoWork;
            _workerCustomAction.RunWorkerCompleted += _worker_RunWorkerCompleted;

            #endregion

            _hardwareController = new RaspBerryController();
            // The SSH credentials and address come from the hardware controller and are stored in
            // Config for other code to read.
            Config.PiUser = _hardwareController.SSHName;
            Config.PiPassword = _hardwareController.SSHPassword;
            Config.SSHAddress = _hardwareController.SSHIpAdress;
            _hardwareController.OnNewIBusMessage += _hardwareController_OnNewIBusMessage;
            _hardwareController.OnNewLogMessage += OnNewLogMessage;

            if (Config.CdChangerEmulatorActive)
            {
                _cdChangerEmulator = new CdChangerEmulator();
                _cdChangerEmulator.OnNewLogMessage += OnNewLogMessage;

            }
            
            WriteLogFile(new LogMessage("Logic Instance", eLogLvl.INFO, tMethodeName));
        }

        /// <summary>
        /// Start Logic after new Logic
        /// </summary>
        public void Start()
        {
            var tMethodeName = CLASS_NAME + ".start";

            WriteLogFile(new LogMessage(@"Start Logic", eLogLvl.INFO, tMethodeName));
            WriteLogFile(new LogMessage(@"Try to Start HardwareController", eLogLvl.DEBUG, tMethodeName));
            WriteLogFile(new LogMessage(@"Register OnPiStatusChangedEvent", eLogLvl.DEBUG, tMethodeName));
            // Subscribed before the hardware controller starts, so Pi status changes made while
            // handling the first messages already reach the control event and the player.
            Config.Instance.OnPiStatusChanged += Config_OnPiStatusChanged;
            _hardwareController.Start();
            WriteLogFile(new LogMessage(@"HardwareController Online", eLogLvl.DEBUG, tMethodeName));

            if (Config.CdChangerEmulatorActive)
            {
                _cdChangerEmulator.Start();

            }
            // Building the action list hands each action the log writer and the job queue, so
            // actions can send messages or raise controls.
            _customActionList = ActionMarkler.GetActionList(WriteLogFile, AddJobToJobQueue);

            foreach (var logMessage in ActionMarkler.Instance.LogList)
            {
                WriteLogFile(logMessage);
            }

            // The car is treated as unlocked at startup until a lock telegram says otherwise; set
            // before the bindings below, which pass the value on to the emulator.
            Config.CarIsUnlocked = true;

            // The test helper receives the same handler the hardware controller raises, so
            // anything it passes to that handler goes through both queues like a real bus message.
            _logicTest = new LogicTest(WriteLogFile, AddJobToJobQueue, _hardwareController_OnNewIBusMessage);
            // The factory has to exist before the JSON actions below take its method and before
            // the emulator binding can trigger a welcome message.
            _messageFactory = new IkeMessageFactory(WriteLogFile, AddJobToJobQueue, 500);
            var tJsonHandler = new JSONHandler(WriteLogFile);
            // Picks the first action whose exact type is ActionObcHandling; a subclass would not
            // match, and without one no OBC JSON action is registered.
            var tObcHandler = _customActionList.FirstOrDefault(x => x.GetType() == typeof (ActionObcHandling));

            if (tObcHandler != null && tObcHandler is ActionObcHandling)
            {
                var tAction = tObcHandler as ActionObcHandling;
                tJsonHandler.AddJSONAction(new JSONAction(tAction.ExcecuteMethode, WriteLogFile, "OBC", tJsonHandler.SendResponse));
            }
	    // The IKE JSON action is registered in every case, routing JSON text to the display
	    // through the message factory.
	    tJsonHandler.AddJSONAction(new JSONAction(_messageFactory.SendStringJSON, WriteLogFile, "IKE", tJsonHandler.SendResponse));
          

            if (_cdChangerEmulator != null)                
            {
                // One-way binding from the emulator into this object's CdChangerOnline property,
                // which triggers the welcome message.
                _cdChangerEmulator.BindOneWay("CdChangerOnline", this, "CdChangerOnline");

                Config.Instance.BindOneWay("CarIsUnlocked", _cdChangerEmulator, "CarIsUnlocked");
                Config.Instance.BindOneWay("IgnitionState", _cdChangerEmulator, "IgnitionState");
                // PiIsPlay is bound with Bind rather than BindOneWay, unlike the other three
                // properties.
                Config.Instance.Bind("PiIsPlay", _cdChangerEmulator, "PiIsPlay");
            }
            WriteLogFile(new LogMessage(@"Ask for IgnitionState", eLogLvl.INFO, tMethodeName));
            // Queries the ignition state at startup; the answer arrives as a Key telegram and sets
            // Config.IgnitionState through the control worker.
            AddJobToJobQueue(new JobSendMessage(IBusMessageHelper.GetTelegram(eTelegram.getIgnitionStatus), "", "", ePrio.NORMAL));
	
            WriteLogFile(new LogMessage(@"Logic Online --> start working", eLogLvl.INFO, tMethodeName));

        }

        /// <summary>
        /// Writes the message to the log
        /// </summary>
        public void WriteLogFile(LogMessage logMessage)
        {
            _logger.WriteLogFile(logMessage);
        }

        #region background Worker

        private void _workerRecievedMessage_DoWork(object sender, DoWorkEventArgs e)
        {
            // Fixed prefix, unlike the other methods which build theirs from CLASS_NAME.
            const string tMethodeName = "HI_Logic.Recieve:";

            iIBusMessage tTempMes;
            // Runs until the queue is empty; a message added afterwards is picked up by the
            // completion handler or the next arrival.
            while (_iBusMessageFromCarForControlQueue.TryDequeue(out tTempMes))
            {
                if (tTempMes == null) continue;

                var tLogMessage = @"HI new Message: " + tTempMes.TelegramEnum + " " + tTempMes.MessageString;

                // Pi status answers are logged at TRACE, every other telegram at INFO.
                WriteLogFile(new LogMessage(tLogMessage, tTempMes.TelegramEnum == eTelegram.GetStatusPiAnswerOn ? eLogLvl.TRACE : eLogLvl.INFO, tMethodeName));

                switch (tTempMes.TelegramEnum)
                {
                    case eTelegram.RadioMenu:
                    case eTelegram.StepperUp:
                    case eTelegram.StepperDown:
                    case eTelegram.ArrowLeft:
                    case eTelegram.ArrowRight:
                    case eTelegram.Sirius:
                    case eTelegram.HwSteeringWheelPress:
                        // These steering wheel and radio keys only reach the surface while the Pi
                        // is active, otherwise they are dropped.
                        if (Config.PiIsActive)
                            FireOnNewControl(new ControlEventArgs(Converter.ToSurfaceControl(tTempMes.TelegramEnum)));
                        break;

                    case eTelegram.HwSteeringWheelUp:
                        if (Config.PiIsActive)
                            for (int i = 1; i <= tTempMes.Data[1]; i++)
                            {
                                FireOnNewControl(new ControlEventArgs(Converter.ToSurfaceControl(tTempMes.TelegramEnum)));
                            }
                        break;

                    case eTelegram.HwSteeringWheelDown:
                        if (Config.PiIsActive)
                            for (int i = 129; i <= tTempMes.Data[1]; i++)
                            {
                                FireOnNewControl(new ControlEventArgs(Converter.ToSurfaceControl(tTempMes.TelegramEnum)));
                            }
                        break;

                    case eTelegram.PlayPauseButton:
                    case eTelegram.PlayPauseRelease:
                        // Play/pause toggles Pi activity and clears the next flag, so a following
                        // previous press does not toggle playback.
                        _playFlag = false;
                        Config.SetPiActive(!Config.PiIsActive);
                        break;

                    case eTelegram.CdNextButton:
                    case eTelegram.CdNextRelease:
                        _playFlag = true;
                        break;
                    case eTelegram.CdPreviousButton:
                    case eTelegram.CdPreviousRelease:
                        if (_playFlag)
                            Config.SetPiPlay(!Config.PiIsPlay);
                        break;
                    
                    case eTelegram.KeyBlaupunkt:
                    case eTelegram.KeyCenterNext:
                    case eTelegram.KeyCenterPrevious:
                    case eTelegram.KeyFrontOrRearWindscreen:
                        // These keys always deactivate the Pi, whatever its current state.
                        Config.SetPiActive(false);
                        break;
                    
                    case eTelegram.KeyCenter:
                        WriteLogFile(new LogMessage(@"LastMode = " + _lastMode + " PiActive: " + Config.PiIsActive, eLogLvl.DEBUG, tMethodeName));
                        // With the emulator active, KeyCenter reactivates an inactive Pi when the
                        // last mode was PI, or else deactivates an active Pi; other combinations
                        // do nothing.
                        if (Config.CdChangerEmulatorActive && _lastMode == eMode.PI && !Config.PiIsActive)
                        {
                            Config.SetPiActive(true);
                            break;
                        }
                        if (Config.CdChangerEmulatorActive && Config.PiIsActive)
                        {
                            Config.SetPiActive(false);
                            break;
                        }
                        break;

                    case eTelegram.KeyRadio:
                        WriteLogFile(new LogMessage(@"LastMode = " + _lastMode, eLogLvl.DEBUG, tMethodeName));
                        // With the emulator active, KeyRadio switches between last mode RADIO,
                        // which activates and plays the Pi, and last mode PI, which deactivates
                        // and pauses it; other modes are ignored.
                        if (_lastMode == eMode.RADIO && Config.CdChangerEmulatorActive)
                        {
                            WriteLogFile(new LogMessage(@"Last Mode Radio --> PiActive + PiPlay", eLogLvl.DEBUG, tMethodeName));
                            Config.SetPiActive(true);
                            Config.SetPiPlay(true);
                            break;
                        }
                        if (_lastMode == eMode.PI && Config.CdChangerEmulatorActive)
                        {
                            WriteLogFile(new LogMessage(@"Last Mode Pi --> deactivate Pi + Pause", eLogLvl.DEBUG, tMethodeName));
                            Config.SetPiActive(false);
                            Config.SetPiPlay(false);
                            break;
                        }
                        break;

                    // Radio mode always deactivates the Pi and, when configured, sends the
                    // telegram that disables the DSP digital input.
                    case eTelegram.ModeRadio:
                        _lastMode = eMode.RADIO;
                        Config.SetPiActive(false);
                        if (Config.SetDspDigitalInputByPiAsSource)
                            AddJobToJobQueue(new JobSendMessage(IBusMessageHelper.GetTelegram(eTelegram.DisableDigitalInputDsp), "deactivate Digital Input DSP", "", ePrio.NORMAL));
                        break;

                    case eTelegram.ModeChanger:
                        _lastMode = eMode.CHANGER;

                        // In changer mode the Pi is activated only when ActivatePiInAuxMode is
                        // set.
                        if (Config.ActivatePiInAuxMode)
                        {
                            Config.SetPiActive(true);
                            if (Config.SetDspDigitalInputByPiAsSource)
                                AddJobToJobQueue(new JobSendMessage(IBusMessageHelper.GetTelegram(eTelegram.EnableDigitalInputDsp), "activate Digital Input DSP", "", ePrio.NORMAL));
                        }
                        break;
                    
                    case eTelegram.ModePI:
                        // This telegram records AUX as the last mode and uses ActivatePiInTapeMode
                        // to decide whether to activate the Pi.
                        _lastMode = eMode.AUX;

                        if (Config.ActivatePiInTapeMode)
                        {
                            Config.SetPiActive(true);
                            
                            if (Config.SetDspDigitalInputByPiAsSource)
                                AddJobToJobQueue(new JobSendMessage(IBusMessageHelper.GetTelegram(eTelegram.EnableDigitalInputDsp), "activate Digital Input DSP", "", ePrio.NORMAL));
                        }
                        break;
                    
                    case eTelegram.ModeOff:
                        Config.SetPiActive(false);
                        break;
                    
                    case eTelegram.ModeAux:
                        // This telegram records PI as the last mode; without the emulator nothing
                        // else happens.
                        _lastMode = eMode.PI;

                        if (!Config.CdChangerEmulatorActive)
                            break;
                        Config.SetPiActive(true);
                        Config.SetPiPlay(true);

                        if (Config.SetDspDigitalInputByPiAsSource)
                            AddJobToJobQueue(new JobSendMessage(IBusMessageHelper.GetTelegram(eTelegram.EnableDigitalInputDsp), "activate Digital Input DSP", "", ePrio.NORMAL));
                        break;

                    case eTelegram.AmplifierActive:
                        FireOnNewControl(new ControlEventArgs(eControls.AmplifierActive));
                        break;
                    
                    case eTelegram.AmplifierInActive:
                        FireOnNewControl(new ControlEventArgs(eControls.AmplifierInActive));
                        break;
                    
                    case eTelegram.CarIsLocked:
                        Config.CarIsUnlocked = false;
                        break;
                    
                    case eTelegram.CarIsUnlocked:
                        Config.CarIsUnlocked = true;
                        break;

                    case eTelegram.ClockIsSending:
                        HandleDateTime(tTempMes);
                        break;

                    case eTelegram.SpeedIsSending:
                        // Both values are scaled from single bytes: Data[1] = 50 gives Speed 100,
                        // and Data[2] = 3 gives Velocity 300.
                        Config.Speed = tTempMes.Data[1] * 2;
                        Config.Velocity = tTempMes.Data[2] * 100;
                        break;

                    case eTelegram.KeyOff:
                        Config.IgnitionState = eIgnition.KeyOff;
                        break;
                    
                    case eTelegram.KeyAccessory:
                        // The check reads the ignition state before it is updated, so the welcome
                        // message is sent only on a change from KeyOff to accessory while the
                        // changer is online.
                        if (CdChangerOnline && Config.IgnitionState == eIgnition.KeyOff)
                            _messageFactory.SendStringToIke(Config.WelcomeMessage);
                        Config.IgnitionState = eIgnition.KeyAccessory;
                        break;
                    
                    case eTelegram.KeyRun:
                        Config.IgnitionState = eIgnition.KeyRun;
                        break;
                    
                    case eTelegram.KeyStart:
                        Config.IgnitionState = eIgnition.KeyStart;
                        break;
                    
                    case eTelegram.GMTOff:
                        Config.IgnitionState = eIgnition.GMTOff;
                        break;
                    
                    case eTelegram.HwVentUp:
                        // The vent key is used as a surface control only on the BMWe83 model and
                        // only while the Pi is active.
                        if (Config.CarModel is BMWe83 && Config.PiIsActive)
                            FireOnNewControl(new ControlEventArgs(eControls.Esd));
                        break;
                }
            }
        }

        /// <summary>
        /// Each dequeued message is shown to every custom action, which decides through
        /// CheckCondition whether it fires; before Start the list is null and messages are dropped.
        /// </summary>
        private void WorkerCustomAction_DoWork(object sender, DoWorkEventArgs e)
        {
            iIBusMessage tTempMes;
            while (_iBusMessageFromCarForCustomActionsQueue.TryDequeue(out tTempMes))
            {

                if (_customActionList != null)
                    foreach (var tAction in _customActionList)
                    {
                        tAction.CheckCondition(tTempMes);
                    }
            }
        }

        /// <summary>
        /// Each byte holds two decimal digits, so it is written in hex and parsed as decimal: hour
        /// byte 0x23 becomes "23" and then 23, and a byte with a hex letter makes Convert.ToInt32
        /// throw, which ends the control worker and reaches its completion handler as an error.
        /// </summary>
        private void HandleDateTime(iIBusMessage iBusMessage)
        {
            var tClassName = CLASS_NAME + ".HandleDateTime";

            // The year is two bytes whose digits are joined, high part in Data[7] and low part in
            // Data[8].
            var tYear = Convert.ToInt32(string.Format("{0:x2}{1:x2}", iBusMessage.Data[7], iBusMessage.Data[8]));
            var tMonth = Convert.ToInt32(string.Format("{0:x2}", iBusMessage.Data[6]));
            var tDay = Convert.ToInt32(string.Format("{0:x2}", iBusMessage.Data[4]));
            var tHour = Convert.ToInt32(string.Format("{0:x2}", iBusMessage.Data[2]));
            var tMinute = Convert.ToInt32(string.Format("{0:x2}", iBusMessage.Data[3]));
            // Seconds are set to zero, and the configured hour and minute offsets are added after
            // the car time is parsed.
            var tDateTime = new DateTime(tYear, tMonth, tDay, tHour, tMinute, 0).AddHours(Config.ClockHourOffset).AddMinutes(Config.ClockMinOffset);
            WriteLogFile(new LogMessage(string.Format(@"Try to Set Date to {0}.{1}.{2} {3}.{4}Uhr", tDateTime.Day, tDateTime.Month, tDateTime.Year,
                tDateTime.Hour, tDateTime.Minute), eLogLvl.INFO, tClassName));

            // A false result is only logged; the clock is tried again when the next clock telegram
            // arrives.
            var tStatus = _hardwareController.SetDateAndTime(tDateTime);

            if (tStatus)
                WriteLogFile(new LogMessage(@"DONE - Set Date", eLogLvl.DEBUG, tClassName));
            else
                WriteLogFile(new LogMessage("Error Set Date. --> Try next Time", eLogLvl.ERROR, tClassName));
        }

     

        #endregion
        /// <summary>
        /// Routes jobs by type: send jobs go to the hardware controller, control jobs are raised as
        /// surface controls, and any other job type is ignored.
        /// </summary>
        private void AddJobToJobQueue(iJob tJob)
        {
            if(tJob is JobSendMessage)
                _hardwareController.AddJob(tJob as JobSendMessage);
            else if(tJob is JobExecuteControl)
                FireOnNewControl(new ControlEventArgs((tJob as JobExecuteControl).SurfaceControl));
        }

        /// <summary>
        /// BackgroundWorker clears IsBusy before raising this event, so a message enqueued after
        /// the worker's last dequeue is started here instead of being left in the queue.
        /// </summary>
        public void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            var tMethodeName = CLASS_NAME + ".Worker_RunWorkerCompleted";

            lock (_workerLock) // a message that came while the worker was finishing its loop
            {
                if (!_iBusMessageFromCarForControlQueue.IsEmpty && !_workerRecievedMessage.IsBusy)
                    _workerRecievedMessage.RunWorkerAsync();
                if (!_iBusMessageFromCarForCustomActionsQueue.IsEmpty && !_workerCustomAction.IsBusy)
                    _workerCustomAction.RunWorkerAsync();
            }

            // Cancellation is checked first, then an exception from DoWork, then a non-null
            // result, so only one of them is logged.
            if (e.Cancelled)
            {
                WriteLogFile(new LogMessage(@"canceled Worker", eLogLvl.WARNING, tMethodeName));
            }
            else if (e.Error != null)
            {

                WriteLogFile(new LogMessage(sender + " ErrorMessage: " + e.Error.Message + " CallStack: " + e.Error.StackTrace + " Source: " + e.Error.Source + " Methode: " + e.Error.TargetSite + e.Error, eLogLvl.ERROR, tMethodeName));
            }
            else if (e.Result != null)
            {

                WriteLogFile(new LogMessage(e.Result.ToString(), eLogLvl.DEBUG, tMethodeName));
            }
        }

        private void Config_OnPiStatusChanged(object tsender, PiStatusEventArgs targs)
        {
            // PiActive changes become activated or deactivated surface controls, while PiPlay
            // changes are passed to the hardware controller; other statuses are ignored.
            switch (targs.StatusChanged)
            {
                case eStatusChanged.PiActive:
                    FireOnNewControl(targs.Value ? new ControlEventArgs(eControls.PiActivated) : new ControlEventArgs(eControls.PiDeactivated));
                    break;
                case eStatusChanged.PiPlay:
                    _hardwareController.Activate(targs.Value);
                    break;
            }

        }

        /// <summary>
        /// Forwards log events from the hardware controller and emulator into this logger.
        /// </summary>
        private void OnNewLogMessage(object tsender, LogEventArgs targs)
        {
            WriteLogFile(targs.LogMessage);
        }

        /// <summary>
        /// Runs on the hardware controller's thread; both queues receive the same message object,
        /// and each worker is started only if it is not already running.
        /// </summary>
        private void _hardwareController_OnNewIBusMessage(object sender, IBusMessageEventArgs targs)
        {
            lock (_workerLock)
            {
                _iBusMessageFromCarForControlQueue.Enqueue(targs.IBusMessage);

                if (!_workerRecievedMessage.IsBusy)
                    _workerRecievedMessage.RunWorkerAsync();

                _iBusMessageFromCarForCustomActionsQueue.Enqueue(targs.IBusMessage);

                if(!_workerCustomAction.IsBusy)
                    _workerCustomAction.RunWorkerAsync();
            }
        }

        #region SurfaceControl

        public event ControlEventHandler OnSurfaceControl;

        /// <summary>
        /// Subscribers are called first; an Informations control is also sent as text to the IKE,
        /// but only once Start has created the message factory.
        /// </summary>
        private void FireOnNewControl(ControlEventArgs tArgs)
        {
            if (OnSurfaceControl != null)
                OnSurfaceControl(this, tArgs);

            if (tArgs.Control == eControls.Informations && _messageFactory != null)
                _messageFactory.SendStringToIke(tArgs.UserInfo.Info);
        }

        /// <summary>
        /// Only writes the new artist, album and title to the log.
        /// </summary>
        public void TitleChanged(MediaInfo tMediaInfo)
        {
            var tClassName = CLASS_NAME + ".TitleChanged";

            WriteLogFile(new LogMessage(string.Format("got new Title available: Artist: \"{0}\" Album: \"{1}\" Title: \"{2}\"", tMediaInfo.Artist, tMediaInfo.Album, tMediaInfo.Title), eLogLvl.DEBUG, tClassName));
        }

        #endregion
    }
}
