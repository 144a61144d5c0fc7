/*
 * Controls the Raspberry Pi over SSH, with one session as the normal user and one as root, or
 * falls back to local shell scripts while SSH is not up. The constructor starts a background
 * worker that keeps retrying both connections and sets _online once both are connected. Every
 * public action checks _online to choose between a remote command and a local script. Callers get
 * a result immediately, and SSH commands return false until the sessions are up.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using GarravanInterface_DataModel;
using Renci.SshNet;
using Enum = GarravanInterface_DataModel.Enum;
using LogMessage = GarravanInterface_DataModel.LogMessage;

namespace DortaTix
{
    public class LinuxController
    {
        /// <summary>
        /// Set in the constructor to the type name; used as a prefix for log message sources.
        /// </summary>
        public string CLASS_NAME;

        /// <summary>
        /// Makes a restart requested while another is running return at once. It is a plain bool
        /// with no locking.
        /// </summary>
        private bool _restartOpenBmServerSemaphore;
        /// <summary>
        /// Written only by the background worker once both sessions are connected; it is never
        /// cleared afterward.
        /// </summary>
        private bool _online;
        private readonly Action<LogMessage> _writeLogFile;
        /// <summary>
        /// Field initializers read Config, so Config is loaded before any SSH client exists.
        /// </summary>
        private SshClient _sshRoot = new SshClient(Config.SSHAddress, Config.PiRootUser, Config.PiRootUserPassword);

        private SshClient _sshUser =
            new SshClient(Config.SSHAddress, Config.PiUser, Config.PiUserPassword);

        public LinuxController(Action<LogMessage> writeLogFile)
        {
            CLASS_NAME = typeof (LinuxController).ToString();
            var methodeName = CLASS_NAME + ".ctor";
            _writeLogFile = writeLogFile;
            _writeLogFile(new LogMessage("Start LinuxController", Enum.eLogLvl.INFO, methodeName));
            // Connecting happens off the caller's thread, so the constructor returns before any
            // SSH session is up.
            var bw = new BackgroundWorker();
            bw.DoWork += ConnectUser;
            bw.RunWorkerAsync();
            _writeLogFile(new LogMessage("LinuxController Instance", Enum.eLogLvl.INFO, methodeName));
        }


        /// <summary>
        /// Blocks its worker thread, retrying about once a second until each session connects.
        /// There is no attempt limit. If either session has dropped by the final check, the method
        /// calls itself and starts again.
        /// </summary>
        private void ConnectUser(object sender, DoWorkEventArgs e)
        {
            var methodeName = CLASS_NAME + ".ConnectUser";

            _writeLogFile(new LogMessage("Connect SSH Sessions", Enum.eLogLvl.DEBUG, methodeName));
            if (!_sshUser.IsConnected)
            {
                _writeLogFile(new LogMessage(string.Format("Init SSH Session to {0} as {1}",
                    Config.SSHAddress,Config.PiUser),Enum.eLogLvl.DEBUG, methodeName));
                // The old client is disposed and replaced with a fresh one before retrying.
                _sshUser.Dispose();
                _sshUser =
                    new SshClient(Config.SSHAddress, Config.PiUser, Config.PiUserPassword);
                TryConnect(_sshUser);
                while (!_sshUser.IsConnected)
                {
                    TryConnect(_sshUser);
                    Thread.Sleep(1000);
                    _writeLogFile(new LogMessage(
                        String.Format("Connect UserSession to {0} as {1} faild --try again", Config.SSHAddress,
                            Config.PiUser),
                        Enum.eLogLvl.DEBUG, methodeName));
                }
                _writeLogFile(new LogMessage("Connected Linux UserSession", Enum.eLogLvl.DEBUG, methodeName));
            }

            if (!_sshRoot.IsConnected)
            {
                _writeLogFile(new LogMessage(string.Format("Init SSH Session to {0} as {1}",
                    Config.SSHAddress, Config.PiRootUser), Enum.eLogLvl.DEBUG, methodeName));
                _sshRoot.Dispose();
                _sshRoot = new SshClient(Config.SSHAddress, Config.PiRootUser, Config.PiRootUserPassword);
                TryConnect(_sshRoot);
                while (!_sshRoot.IsConnected)
                {
                    TryConnect(_sshRoot);
                    Thread.Sleep(1000);
                    _writeLogFile(new LogMessage(
                        String.Format("Connect RootSession to {0} as {1} faild --try again",
                            Config.SSHAddress, Config.PiRootUser),
                        Enum.eLogLvl.DEBUG, methodeName));
                }
                _writeLogFile(new LogMessage("Connected Linux RootSession", Enum.eLogLvl.DEBUG, methodeName));
            }

            if (_sshUser.IsConnected && _sshRoot.IsConnected)
            {
                _online = true;
            }
            else
            {
                ConnectUser(null, null);
            }
        }

        /// <summary> a Pi not yet reachable throws: the caller's loop tries again </summary>
        private static void TryConnect(SshClient tClient)
        {
            try
            {
                tClient.Connect();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only when the session is online, the chosen session is connected and the
        /// command exits with status 0. Otherwise it returns false.
        /// </summary>
        private bool ExecuteCommand(string tCommand, bool tAsRoot = false)
        {
            var methodeName = CLASS_NAME + ".ExecuteCommand";
            _writeLogFile(new LogMessage(string.Format("'{0}' as root:'{1}'",
                tCommand, tAsRoot),Enum.eLogLvl.DEBUG,methodeName));
            if (!_online)
            {
                _writeLogFile(new LogMessage("SSH Session not yet online --> Have to wait", Enum.eLogLvl.DEBUG, methodeName));
                return false;
            }

            if (tAsRoot)
            {
                if (_sshRoot.IsConnected)
                {
                    if (_sshRoot.RunCommand(tCommand).ExitStatus != 0) return false;
                }
                else
                {
                    return false;
                }
            }
            else if (_sshUser.IsConnected)
            {
                if (_sshUser.RunCommand(tCommand).ExitStatus != 0) return false;
            }
            else
            {
                return false;
            }
            return true;
        }

        public void Close()
        {
            _sshUser.Disconnect();
            _sshRoot.Disconnect();
        }

        /// <summary>
        /// When SSH is up, it writes 0 to the GPIO 7 value file. Without SSH, it runs a local
        /// script and reports true without waiting for its result.
        /// </summary>
        public bool ActivatePi()
        {
            if (_online)
            {
                return ExecuteCommand("echo '0' > /sys/class/gpio/gpio7/value");
            }
            Process.Start("sh", "/home/GarravanInterface/Script/ActivatePi").Dispose();
            return true;

        }

        /// <summary>
        /// Mirrors ActivatePi: it writes 1 to GPIO 7, or runs the local deactivation script and
        /// returns true.
        /// </summary>
        public bool DeActivatePi()
        {
            if (_online)
            {
                return ExecuteCommand("echo '1' > /sys/class/gpio/gpio7/value");
            }
            Process.Start("sh", "/home/GarravanInterface/Script/DeActivatePi").Dispose();
            return true;
        }

        /// <summary>
        /// Stops the gateway, waits 100 ms, starts it detached with nohup, then waits 200 ms more,
        /// all on the caller's thread. The exit statuses of the remote commands are ignored.
        /// </summary>
        public void RestartOpenBmServer()
        {
            var methodeName = CLASS_NAME + ".RestartOpenBmServer";
            if (_restartOpenBmServerSemaphore)
            {
                return;
            }
            _restartOpenBmServerSemaphore = true;
            try
            {
                if (_online)
                {
                    ExecuteCommand("pkill openbm-gateway");  
                    Thread.Sleep(100);
                    ExecuteCommand("nohup /home/GarravanInterface/OpenBmServer/openbm-gateway-run > /dev/null 2>&1 &");
                }
                else
                {
                    _writeLogFile(new LogMessage("SSH Session not yet Online --> DoShellCommand",
                        Enum.eLogLvl.DEBUG, methodeName));
                    Process.Start("sh", "/home/GarravanInterface/Script/KillOpenBmServer").Dispose();
                    Thread.Sleep(100);
                    Process.Start("sh", "/home/GarravanInterface/Script/StartOpenBmServer").Dispose();
                }
                Thread.Sleep(200);
            }
            finally
            {
                // Cleared in finally, so an exception during a restart does not block later
                // restarts.
                _restartOpenBmServerSemaphore = false;
            }
        }


        public bool SetDateAndTime(DateTime tDateTime)
        {
            // Produces date MMDDhhmmYYYY. For example, month 3, day 5, hour 14 and minute 7 give
            // "date 03051407" followed by the year. The d2 format only sets a minimum width, so a
            // four-digit year is printed in full.
            var arg = string.Format("date {0:d2}{1:d2}{2:d2}{3:d2}{4:d2}", tDateTime.Month, tDateTime.Day, tDateTime.Hour, tDateTime.Minute, tDateTime.Year);
            return ExecuteCommand(arg, true);
        }
    }
}
