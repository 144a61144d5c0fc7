/*
 * Turns PiIsActive off while PdcActive telegrams keep arriving, and restores its earlier value
 * once they stop for the timeout. Speed and IgnitionState are set from outside and only gate the
 * telegram: at or above the threshold, or with the key off, it is ignored. PiIsActive raises a
 * property change, so bound targets follow it.
 */
using System;
using System.Timers;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Job;

namespace GarravanInterface_DataModel.Action
{
    /// <summary> while the car's screen shows the PDC the Pi is inactive, until no PdcActive came for the timeout </summary>
    public class ActionPdcHandling : ActionBase
    {
        private readonly string _sshAddress;
        private readonly string _user;
        private readonly string _password;
        private readonly int _threshold;
        private readonly Timer _timerTimeOut;
        private bool _piIsActive;
        private bool _piWasActive;

        public ActionPdcHandling(Action<LogMessage> writeLogFile, Action<iJob> addJobToQueue, string sshAddress, string user, string password, int threshold, int timeout)
            : base(writeLogFile, addJobToQueue, typeof(ActionPdcHandling).ToString())
        {
            _sshAddress = sshAddress;
            _user = user;
            _password = password;
            _threshold = threshold;
            // One-shot timer in milliseconds, so Enabled also marks that the Pi has been switched
            // off for PDC.
            _timerTimeOut = new Timer(timeout) { AutoReset = false };
            _timerTimeOut.Elapsed += _timerTimeOut_Elapsed;
        }

        public int Speed { get; set; }

        public eIgnition IgnitionState { get; set; }

        public bool PiIsActive
        {
            get { return _piIsActive; }
            set
            {
                if (_piIsActive == value)
                {
                    return;
                }
                _piIsActive = value;
                RaiseOnPropertyChanged("PiIsActive");
            }
        }

        public override void CheckCondition(iIBusMessage iBusMessage)
        {
            if (iBusMessage.TelegramEnum != eTelegram.PdcActive || Speed >= _threshold || IgnitionState == eIgnition.KeyOff)
            {
                return;
            }
            // Only the first telegram of a run saves the Pi state; a later one would save the
            // already cleared false.
            if (!_timerTimeOut.Enabled)
            {
                WriteLogFile(new LogMessage("PDC active --> Pi inactive", eLogLvl.INFO, _className));
                _piWasActive = PiIsActive;
                PiIsActive = false;
            }
            // Stop then Start restarts the countdown, so each telegram pushes the restore out by a
            // full timeout; e.g. a 2000 ms timeout with telegrams every 500 ms keeps the Pi off
            // until 2 s after the last one.
            _timerTimeOut.Stop();
            _timerTimeOut.Start();
        }

        private void _timerTimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            WriteLogFile(new LogMessage("PDC timeout --> Pi active: " + _piWasActive, eLogLvl.INFO, _className));
            PiIsActive = _piWasActive;
        }
    }
}
