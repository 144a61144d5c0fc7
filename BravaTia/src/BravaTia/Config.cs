/*
 * Loads settings from an XML file once and then serves as the shared store for live car and
 * Raspberry Pi state. A single instance is created by a static field initializer, and its private
 * constructor runs ReadConfig, so every static property reads from or writes to that one object.
 * The live values are velocity, engine speed, lock state, ignition, Pi play and Pi active. Their
 * setters ignore a value equal to the current one and otherwise raise a property-changed
 * notification. The two Pi setters also fire OnPiStatusChanged first. Values loaded from the file
 * have getters only.
 */
using System;
using System.Reflection;
using System.Xml;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.CarModel;
using GarravanInterface_DataModel.Enum;
using DortaTix;
using GarravanInterface_DataModel.Events;
using GarravanInterface_DataModel.Interface;
using CommonStrings = GarravanInterface_DataModel.CommonStrings;

namespace BravaTia
{

    /// <summary> Helps to read the Configfile </summary>
    internal class Config : ConfigBase
    {
        /// <summary>
        /// ReadConfig picks this from the CarModel element. It falls back to BMWe39 when the file
        /// can't be loaded or the text doesn't parse as an eCarModel.
        /// </summary>
        private iCarModel    _carModel;
        private bool _piIsPlay;
        private int _velocity;
        private int _speed;
        private bool _carIsUnlocked;
        private eIgnition _ignitionState;
        private bool _piIsActive;
        private bool _activatePiInTapeMode;
        private bool _activatePiInAuxMode;
        private bool _cdChangerEmulatorActive;
        private bool _setDspDigitalInputByPiAsSource;
        /// <summary>
        /// The two clock offsets are read only from children of the Clock element, and otherwise
        /// stay 0.
        /// </summary>
        private int _clockMinOffset;
        private int _clockHourOffset;

        /// <summary>
        /// Returns the instance built during type initialization, so the config file has already
        /// been read by the time any static member of Config is used.
        /// </summary>
        public static Config    Instance 
        {
            get
            {
                return _instance;
            }
        }

        /// <summary> gets the BMW typ </summary>
        public static iCarModel CarModel
        {
            get { return Instance._carModel; }
        }

        /// <summary> gets the Raspberry User </summary>
        public static string    PiUser
        {
            // ReadConfig does not read this from the file, so it holds its field default until
            // something assigns it.
            get { return Instance._piUser; }
            set { Instance._piUser = value; }
        }

        /// <summary> gets the Raspberry Password </summary>
        public static string PiPassword
        {
            get { return Instance._piPassword; }
            set { Instance._piPassword = value; }
        }

        /// <summary> gets the Raspberry SSH Address </summary>
        public static string SSHAddress
        {
            get { return Instance._SSHAddress; }
            set { Instance._SSHAddress = value; }
        }

        /// <summary> gets the TestState </summary>
        public bool             Test { get; set; }
        /// <summary> gets or sets the Pi play state </summary>
        public static bool      PiIsPlay
        {
            // Delegates to SetPiPlay so that assigning through the property also fires the status
            // event and the property notification.
            set{SetPiPlay(value);}
            get { return Instance._piIsPlay; }
        }

        /// <summary> gets or sets the carSpeed in km/h automticaly informs all subscribers about a change </summary>
        public static int       Velocity
        {
            get
            {
                return Instance._velocity;
            }
            set
            {
                // Setting the same value twice, for example Velocity = 50 and then 50 again,
                // raises only one notification.
                if(Instance._velocity == value)
                {
                    return;
                }
                Instance._velocity = value;
                // Subscribers identify the change by this literal name, so it must stay equal to
                // the property name.
                Instance.RaiseOnPropertyChanged("Velocity");
            }
        }

        /// <summary> gets or sets the engine speed automticaly informs all subscribers about a change </summary>
        public static int       Speed
        {
            get
            {
                return Instance._speed; 
            }
            set
            {
                if (Instance._speed == value)
                {
                    return;
                }
                Instance._speed = value;
                Instance.RaiseOnPropertyChanged("Speed");
            }
        }

        /// <summary> is true if car is unlocked </summary>
        public static bool      CarIsUnlocked
        {
            get
            {
                return Instance._carIsUnlocked;
            }
            set
            {
                if (Instance._carIsUnlocked == value)
                {
                    return;
                }
                Instance._carIsUnlocked = value;
                Instance.RaiseOnPropertyChanged("CarIsUnlocked");
            }
        }

        /// <summary> gets the current ignition state for the car </summary>
        public static eIgnition IgnitionState
        {
            get
            {
                return Instance._ignitionState;
            }
            set
            {
                if(Instance._ignitionState == value)
                {
                    return;
                }
                Instance._ignitionState = value;
                Instance.RaiseOnPropertyChanged("IgnitionState");

                }
        }
        public static bool PiIsActive
        {
            // Works like PiIsPlay, but through SetPiActive, which reports eStatusChanged.PiActive.
            set { SetPiActive(value); }
            get { return Instance._piIsActive; }
        }
        /// <summary>
        /// This and the following three flags are set only by ReadConfig from the matching child
        /// elements.
        /// </summary>
        public static bool ActivatePiInTapeMode
        {
            get { return Instance._activatePiInTapeMode; }
        }

        public static bool ActivatePiInAuxMode
        {
            get { return Instance._activatePiInAuxMode; }
        }

        public static bool CdChangerEmulatorActive
        {
            get { return Instance._cdChangerEmulatorActive; }
        }

        public static bool SetDspDigitalInputByPiAsSource
        {
            get { return Instance._setDspDigitalInputByPiAsSource; }
        }

        /// <summary>
        /// Stays Verbose unless ReadConfig reads a LogLvl element.
        /// </summary>
        public static eLogLvl LogLvl { get { return Instance._logLvl; } }

        /// <summary> Sets the PI Play State </summary>
        /// <param name="tValue"></param>
        public static void SetPiPlay(bool tValue = true)
        {
            // The field is updated before either notification, so handlers already see the new
            // value when they read PiIsPlay.
            if(Instance._piIsPlay == tValue)
            {
                return;
            }
            Instance._piIsPlay = tValue;
            // OnPiStatusChanged is raised before the generic property notification.
            Instance.FireOnStatusChanged(new PiStatusEventArgs(eStatusChanged.PiPlay, tValue));
            Instance.RaiseOnPropertyChanged("PiIsPlay");
        }

        /// <summary> Sets the PI Active State </summary>
        /// <param name="tValue"></param>
        public static void SetPiActive(bool tValue = true)
        {
            if (Instance._piIsActive == tValue)
            {
                return;
            }
            Instance._piIsActive = tValue;
            Instance.FireOnStatusChanged(new PiStatusEventArgs(eStatusChanged.PiActive, tValue));
            Instance.RaiseOnPropertyChanged("PiIsActive");
        }
        public static int ClockMinOffset
        {
            get { return Instance._clockMinOffset; }
        }
        public static int ClockHourOffset
        {
            get { return Instance._clockHourOffset; }
        }
        public static string WelcomeMessage
        {
            get { return Instance._welcomeMessage; }
        }
        /// <summary>
        /// Raised only by SetPiPlay and SetPiActive, with the singleton as sender.
        /// </summary>
        public event PiStatusEvenHandler OnPiStatusChanged;
        private void FireOnStatusChanged(PiStatusEventArgs tArgs)
        {
            // With no subscribers the event is null and firing does nothing.
            if(OnPiStatusChanged != null)
            {
                OnPiStatusChanged(this, tArgs);
            }
        }
        public static readonly string Version = "V" + Assembly.GetExecutingAssembly().GetName().Version;
        private eLogLvl _logLvl = eLogLvl.Verbose;
        private string _piUser = "osmc";
        private string _piPassword = "password";
        private string _SSHAddress = "127.0.0.1";
        private string _welcomeMessage = "";
        /// <summary>
        /// Instance field initializers such as _logLvl run before the constructor body, so
        /// ReadConfig overwrites those defaults and doesn't race them.
        /// </summary>
        private static readonly Config _instance = new Config();
        /// <summary>
        /// _carIsUnlocked is set after ReadConfig and does not depend on the file.
        /// </summary>
        private Config()
        {
            _piIsPlay = false;
            ReadConfig();
            _carIsUnlocked = true;
        }
        

        /// <summary>
        /// Log entries go to the inherited _logList. Each value read from the file is passed, with
        /// its element name and resulting value, to HandleConfig.
        /// </summary>
        private void ReadConfig()
        {
            var clasName            = GetType() + "." + MethodBase.GetCurrentMethod().Name;
            _logList.Add(new LogMessage("Start loading Config", eLogLvl.Verbose, clasName));
            var xmlDoc              = new XmlDocument();
            try
            {
                // If loading fails, every setting except the car model keeps its field default,
                // because the method returns straight after picking BMWe39.
                xmlDoc.Load(CommonStrings.cStrings.ConfigFilePath);
            }
            catch (Exception )
            {
                _logList.Add(new LogMessage("cant find Logfile @ " + CommonStrings.cStrings.ConfigFilePath, eLogLvl.Error, clasName));
                _carModel = new BMWe39();
                return;
            }
            // Every later lookup is relative to the first garravan.interface.logic element.
            var xmlnodeListBravaTia  = xmlDoc.GetElementsByTagName("garravan.interface.logic").Item(0);

            XmlNode xmlConfig = null;
            HandleConfig(XMLHelper.FirstChild(xmlnodeListBravaTia, "Clock", ref xmlConfig), "Clock", xmlConfig);
            // The offsets are read only when the Clock child was found. xmlConfig is reset
            // afterwards so later code can't reuse the node.
            if (xmlConfig != null)
            {
                HandleConfig(XMLHelper.Read(xmlConfig, "HourOffset", ref _clockHourOffset), "HourOffset", _clockHourOffset);
                HandleConfig(XMLHelper.Read(xmlConfig, "MinuteOffset", ref _clockMinOffset), "MinuteOffset", _clockMinOffset);
                xmlConfig = null;
            }
                
            HandleConfig(XMLHelper.FirstChild(xmlnodeListBravaTia, "CdChangerEmulatorActive", ref _cdChangerEmulatorActive), "CdChangerEmulatorActive", _cdChangerEmulatorActive);
            HandleConfig(XMLHelper.FirstChild(xmlnodeListBravaTia, "ActivatePiInTapeMode", ref _activatePiInTapeMode), "ActivatePiInTapeMode", _activatePiInTapeMode);
            HandleConfig(XMLHelper.FirstChild(xmlnodeListBravaTia, "ActivatePiInAuxMode", ref _activatePiInAuxMode), "ActivatePiInAuxMode", _activatePiInAuxMode);
            HandleConfig(XMLHelper.FirstChild(xmlnodeListBravaTia, "SetDspDigitalInputByPiAsSource", ref _setDspDigitalInputByPiAsSource), "SetDspDigitalInputByPiAsSource", _setDspDigitalInputByPiAsSource);
            HandleConfig(XMLHelper.FirstChild(xmlnodeListBravaTia, "LogLvl", ref _logLvl), "LogLvl", _logLvl);
            HandleConfig(XMLHelper.Read(xmlnodeListBravaTia, "WelcomeMessage", ref _welcomeMessage), "WelcomeMessage", _welcomeMessage);
            eCarModel  carModel;

            string xmlString = string.Empty;
            // The model is read as text and parsed case-insensitively, so "bmwe46" selects BMWe46.
            HandleConfig(XMLHelper.FirstChild(xmlnodeListBravaTia, "CarModel", ref xmlString),"CarModel", xmlString);

            if(Enum.TryParse(xmlString,true , out carModel))
            {
                switch (carModel)
                {
                    // The e39, e36 and e34 values all share the BMWe39 model class.
                    case eCarModel.BMWe39:
                    case eCarModel.BMWe36:
                    case eCarModel.BMWe34:
                        _carModel   = new BMWe39();
                        break;
                    case eCarModel.BMWe83:
                        _carModel   = new BMWe83();
                        break;
                    case eCarModel.BMWe46:
                        _carModel   = new BMWe46();
                        break;
                }
                _logList.Add(new LogMessage("Created Instance of " + _carModel, eLogLvl.Debug, clasName));
                // Returning here skips the fallback below, which is reached only when the text
                // fails to parse, for example when it is empty.
                return;
            }
          
            _carModel       = new BMWe39();
            _logList.Add(new LogMessage("Cant convert CarModel --> Created Default Instance: " + _carModel, eLogLvl.Error, clasName));

        }

      
    }
}
