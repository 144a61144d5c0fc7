/*
 * Connects the host to the Raspberry Pi: LinuxController handles power and system commands over
 * SSH, and TCPIPClient exchanges IBus messages. Start must run before any other member, because it
 * creates both objects; AddJob, Activate and SetDateAndTime fail with a NullReferenceException
 * before then. Log output from Config, LinuxController and the TCP client is all forwarded through
 * the single OnNewLogMessage event, and IBus messages from the client are raised again through
 * OnNewIBusMessage.
 */
using System;
using System.Reflection;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Events;
using GarravanInterface_DataModel.Job;
using Enum = GarravanInterface_DataModel.Enum;
using LogMessage = GarravanInterface_DataModel.LogMessage;

namespace DortaTix
{
    public class RaspBerryController : iHardwareController
    {
        private TCPIPClient mClient;
        private LinuxController mLinuxController;

        /// <summary>
        /// Holds the result of the last activation or deactivation attempt, not the Pi's measured
        /// state.
        /// </summary>
        public bool PiIsActive
        {
            get; 
            private set;
        }

        public void Start()
        {
            var methodeName = GetType() + "." + MethodBase.GetCurrentMethod().Name;
            WriteLogFile(new LogMessage("Start RaspBerryController " + Config.Version, Enum.eLogLvl.DEBUG, methodeName));
            // Replays the entries Config collected while loading, because it had no sink for them.
            foreach (var item in Config.Instance.LogList)
            {
                WriteLogFile(item);
            }

            WriteLogFile(new LogMessage("Create LinuxController", Enum.eLogLvl.DEBUG, methodeName));
            // The constructor returns at once. SSH connects in the background, so early Activate
            // calls take the local script path.
            mLinuxController = new LinuxController(WriteLogFile);
            WriteLogFile(new LogMessage("LinuxController Instance", Enum.eLogLvl.DEBUG, methodeName));

            PiIsActive = false;
            WriteLogFile(new LogMessage("Create TCPIPClient", Enum.eLogLvl.DEBUG, methodeName));
            mClient = new TCPIPClient();
            WriteLogFile(new LogMessage("TCPIPClient Instance", Enum.eLogLvl.DEBUG, methodeName));
            // Handlers are attached before Start, so messages the client raises during start-up
            // are forwarded.
            mClient.OnNewIBusMessage += mClient_OnNewIBusMessage;
            mClient.OnNewLogMessage += mClient_OnNewLogMessage;

            // Passes the restart method as a delegate, letting the client restart the gateway.
            mClient.Start(mLinuxController.RestartOpenBmServer);
            WriteLogFile(new LogMessage("RaspBerryController Online", Enum.eLogLvl.DEBUG, methodeName));
        }

        public void AddJob(JobSendMessage tJob)
        {
            mClient.AddJob(tJob);
        }


        /// <summary>
        /// Does nothing if the state already matches the request. Otherwise it records the
        /// controller's reported outcome.
        /// </summary>
        public void Activate(bool tValue)
        {
            var methodeName = GetType() + "." + MethodBase.GetCurrentMethod().Name;
            if (tValue)
            {
                if (!PiIsActive)
                {
                    WriteLogFile(new LogMessage("ActivatePi", Enum.eLogLvl.DEBUG, methodeName));
                    PiIsActive = mLinuxController.ActivatePi();
                }
                else
                {
                    WriteLogFile(new LogMessage("Pi active --> nothing to do", Enum.eLogLvl.DEBUG, methodeName));
                }
            }
            else
            {
                if (PiIsActive)
                {
                    WriteLogFile(new LogMessage("DeActivatePi", Enum.eLogLvl.DEBUG, methodeName));
                    // Negated because DeActivatePi returns true on success, which means the Pi is
                    // now inactive.
                    PiIsActive = !(mLinuxController.DeActivatePi());
                }
                else
                {
                    WriteLogFile(new LogMessage("Pi not active --> nothing to do", Enum.eLogLvl.DEBUG, methodeName));
                }
            }
        }

        /// <summary>
        /// Example: when PiIsActive is false this calls Activate(true).
        /// </summary>
        public void ChangeActiveState()
        {
            Activate(!PiIsActive);
        }

        private void mClient_OnNewIBusMessage(object sender, IBusMessageEventArgs tArgs)
        {
            FireOnNewIBusMessage(tArgs);
        }

        private void mClient_OnNewLogMessage(object sender, LogEventArgs tArgs)
        {
            FireOnNewLogMessage(tArgs.LogMessage);
        }

        /// <summary>
        /// Used as the log callback for LinuxController, so its messages reach OnNewLogMessage;
        /// messages are dropped while no handler is attached.
        /// </summary>
        private void WriteLogFile(LogMessage logMessage)
        {
            FireOnNewLogMessage(logMessage);
        }

        #region Events

        public event IBusMessageEventHandler OnNewIBusMessage;

        private void FireOnNewIBusMessage(IBusMessageEventArgs tArgs)
        {
            if (OnNewIBusMessage != null)
            {
                OnNewIBusMessage(this, tArgs);
            }
        }


        public event LogEventHandler OnNewLogMessage;

        private void FireOnNewLogMessage(LogMessage logMessage)
        {
            if (OnNewLogMessage != null)
            {
                OnNewLogMessage(this, new LogEventArgs(logMessage));
            }
        }

        #endregion

        /// <summary>
        /// These three properties expose the normal user's address and credentials from Config, not
        /// the root account's.
        /// </summary>
        public string SSHIpAdress
        {
            get
            {
                return Config.SSHAddress;
            }
        }

        public string SSHName { 
            get
            {
                return Config.PiUser;
            }
        }

        public string SSHPassword { 
            get
            {
                return Config.PiUserPassword;
            }
        }

        public bool SetDateAndTime(DateTime tDateTime)
        {
            return mLinuxController.SetDateAndTime(tDateTime);
        }
    }
}
