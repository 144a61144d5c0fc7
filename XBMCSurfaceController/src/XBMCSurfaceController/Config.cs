/*
 * Holds the media-center address and port as a singleton that is built once, when the static
 * Instance field is initialized on first use of Config. The private constructor reads these values
 * from the XML config file. If the file cannot be loaded, or if it lacks the expected section, the
 * defaults in the private fields stay in effect. Log lines are added to the inherited list instead
 * of being written out, because no logger is available during this static setup.
 */
using System;
using System.Linq;
using System.Xml;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.CommonStrings;
using GarravanInterface_DataModel.Enum;

namespace GarnoNia
{
    internal class Config : ConfigBase
    {
        #region public VAR

        /// <summary>
        /// Static fields are initialized in textual order, so Instance is built before Version. The
        /// constructor must therefore not read Version, which would still be null at that point.
        /// </summary>
        public static readonly Config Instance = new Config();
        public static readonly string Version = "V" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Both accessors go through Instance, so the first read of either one triggers loading of
        /// the config file.
        /// </summary>
        public static string XBMCAddress         { get { return Instance.mXBMCAddress; } }
        public static string XBMCPort     { get { return Instance.mXBMCPort; } }

        #endregion public VAR

        #region private VAR

        private readonly String CLASS_NAME;

        /// <summary>
        /// These defaults are kept whenever the config file, its section or the XBMCAddress node is
        /// missing.
        /// </summary>
        private string mXBMCAddress = "192.168.2.8";
        private string mXBMCPort = "80";

        #endregion private VAR
        #region constructor

        private Config()
            : base()
        {
            CLASS_NAME = (typeof(Config)).ToString();
            // CLASS_NAME must be set before ReadConfig, because every log entry takes its source
            // name from it.
            ReadConfig();
        }

        #endregion constructor

        #region private FUNC

        private void ReadConfig()
        {
            var cFName = CLASS_NAME + ".ReadConfig";
            _logList.Add(new LogMessage("-------------------------------------------------", eLogLvl.INFO, cFName));
            _logList.Add(new LogMessage("------------------StartUp------------------------", eLogLvl.INFO, cFName));
            _logList.Add(new LogMessage("-------------------------------------------------", eLogLvl.INFO, cFName));
            _logList.Add(new LogMessage("Start loading Config", eLogLvl.INFO, cFName));
            var cXmlDoc = new XmlDocument();
            try
            {
                // Any load failure, whether a missing file or malformed XML, ends reading at this
                // point with the defaults unchanged.
                cXmlDoc.Load(cStrings.ConfigFilePath);
            }
            catch (Exception)
            {
                _logList.Add(new LogMessage(string.Concat("cant find Logfile @ ", cStrings.ConfigFilePath), eLogLvl.ERROR, cFName));
                return;
            }

            // Only the first element with this tag is used, wherever it sits in the document.
            var mySection = cXmlDoc.GetElementsByTagName("garravan.interface.Surface.XBMCSurfaceController").Item(0);
            if (mySection == null)
            {
                _logList.Add(new LogMessage(string.Concat("cant find garravan.interface.Repository.RaspBerryController @ ", cStrings.ConfigFilePath, " --> Continue with defauls values"),
                                            eLogLvl.ERROR, cFName));
                return;
            }

            XmlNode cXBMCAdressNode = null;
            HandleConfig(XMLHelper.FirstChild(mySection, "XBMCAddress", ref cXBMCAdressNode), "XBMCAddress", cXBMCAdressNode);
            if (cXBMCAdressNode != null)
            {
                // The fields are passed by ref so that Read can replace the defaults in place. IP
                // and Port are looked for only under the XBMCAddress node.
                HandleConfig(XMLHelper.Read(cXBMCAdressNode, "IP", ref mXBMCAddress), "IP", mXBMCAddress);
                HandleConfig(XMLHelper.Read(cXBMCAdressNode, "Port", ref mXBMCPort), "Port", mXBMCPort);
                cXBMCAdressNode = null;
            }
        }

        #endregion private FUNC
    }
}
