/*
 * Loads SSH credentials and the SSH and OpenBM addresses for the Pi controller from one section of
 * the shared XML config file, once, when Config is first touched. The private constructor runs
 * ReadConfig from the static Instance initializer, so the static properties only ever return the
 * parsed values or the field defaults. Log entries go into the base class list, not to a sink,
 * because no logger exists yet at that point. RaspBerryController.Start later replays them through
 * Config.Instance.LogList.
 */
using System;
using System.Reflection;
using System.Xml;
using GarravanInterface_DataModel;
using CommonStrings = GarravanInterface_DataModel.CommonStrings.cStrings;
using Enum = GarravanInterface_DataModel.Enum;
using LogMessage = GarravanInterface_DataModel.LogMessage;

namespace DortaTix
{
    internal class Config : ConfigBase
    {
        /// <summary>
        /// Created during static initialization, so the first access to any static member of Config
        /// reads the file exactly once.
        /// </summary>
        public static readonly Config Instance = new Config();
        public static readonly string Version = "V" + Assembly.GetExecutingAssembly().GetName().Version;

        #region DefaulConfigs

        /// <summary>
        /// Field initializers run before the constructor body, so these defaults are in place
        /// before ReadConfig overwrites any of them.
        /// </summary>
        private string mPiUser = "osmc";
        private string mPiUserPassword = "password";

        private string mPiRootUser = "root";
        private string mPiRootUserPassword = "password";

        private string mSSHAddress = "127.0.0.1";
        private string mOpenBMAddress = "127.0.0.1";
        #endregion

        private Config()
        {
            // Read the config file
            ReadConfig();
        }

        #region Configs

        public static string PiUser
        {
            get { return Instance.mPiUser; }
        }

        public static string PiUserPassword
        {
            get { return Instance.mPiUserPassword; }
        }

        public static string PiRootUser
        {
            get { return Instance.mPiRootUser; }
        }

        public static string PiRootUserPassword
        {
            get { return Instance.mPiRootUserPassword; }
        }

        public static string SSHAddress
        {
            get { return Instance.mSSHAddress; }
        }

        public static string OpenBMAddress
        {
            get { return Instance.mOpenBMAddress; }
        }

        #endregion

        #region Private

       
        /// <summary>
        /// Reads four child sections in a fixed order. Each section is optional: a section that is
        /// not found leaves its fields at their defaults, and the remaining sections are still
        /// read.
        /// </summary>
        private void ReadConfig()
        {
            var className = GetType() + "." + MethodBase.GetCurrentMethod().Name;
            // Collected in _logList instead of being written out; nothing can consume log output
            // during static construction.
            _logList.Add(new LogMessage("Start loading Config", Enum.eLogLvl.INFO, className));

            var doc = new XmlDocument();
            try
            {
                // Any load failure, such as a missing file or malformed XML, is caught below and
                // every setting keeps its default.
                doc.Load(CommonStrings.ConfigFilePath);
            }
            catch (Exception)
            {
                _logList.Add(new LogMessage(
                    "cant find Logfile @ " + CommonStrings.ConfigFilePath,
                    Enum.eLogLvl.FATAL, className));
                return;
            }

            var configSection =
                doc.GetElementsByTagName("garravan.interface.Repository.RaspBerryController").Item(0);

            if (null == configSection)
            {
                _logList.Add(new LogMessage(
                    "cant find garravan.interface.Repository.RaspBerryController @ " + CommonStrings.ConfigFilePath + " --> Continue with defauls values",
                    Enum.eLogLvl.FATAL, className));
                return;
            }

            // Shared across all four lookups; each block resets it to null after use, so a later
            // null check depends only on its own lookup.
            XmlNode confignode = null;
            // The success flag and name go to HandleConfig from ConfigBase; the child node comes
            // back through the ref argument.
            HandleConfig(XMLHelper.FirstChild(configSection, "PiUser", ref confignode),
                "PiUser",
                confignode);

            if (null != confignode)
            {
                // On a successful read the value replaces the default in place through the ref
                // argument.
                HandleConfig(XMLHelper.Read(confignode, "user", ref mPiUser),
                    "user",
                    mPiUser);

                HandleConfig(XMLHelper.Read(confignode, "password", ref mPiUserPassword),
                    "password",
                    mPiUserPassword);
                confignode = null;
            }

            HandleConfig(XMLHelper.FirstChild(configSection, "PiRoot", ref confignode),
                "PiRoot",
                confignode);
            if (null != confignode)
            {
                HandleConfig(XMLHelper.Read(confignode, "user", ref mPiRootUser),
                    "user",
                    mPiRootUser);

                HandleConfig(XMLHelper.Read(confignode, "password", ref mPiRootUserPassword),
                    "password",
                    mPiRootUserPassword);
                confignode = null;
            }

            HandleConfig(XMLHelper.FirstChild(configSection, "SSHAddress", ref confignode),
                "SSHAddress",
                confignode);
            if (null != confignode)
            {
                // The SSH section stores the address in an "IP" child; OpenBMAddress below uses
                // the same child name.
                HandleConfig(XMLHelper.Read(confignode, "IP", ref mSSHAddress),
                    "IP",
                    mSSHAddress);
                confignode = null;
            }

            HandleConfig(XMLHelper.FirstChild(configSection, "OpenBMAddress", ref confignode),
                "OpenBMAddress",
                confignode);
            if (null != confignode)
            {
                HandleConfig(XMLHelper.Read(confignode, "IP", ref mOpenBMAddress),
                    "IP",
                    mOpenBMAddress);
                confignode = null;
            }
        }
        
        #endregion
    }
}
