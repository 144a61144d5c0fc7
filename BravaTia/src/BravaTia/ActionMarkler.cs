/*
 * Builds the list of car actions from the XML configuration file by parsing it through one shared
 * instance. A fixed set of built-in actions is read from DefaultActions and a free-form set from
 * CustomActions. Each built-in action is built only when its node says it is active; its settings
 * default to the values in code, may be overridden by the file, and are then tied to live
 * properties of Config.Instance through BindingHelper. Each custom action is assembled from parsed
 * enable and disable condition lists and a job list, where every condition or job wraps an IBus
 * message or control. Parse problems are reported through HandleConfig and the inherited _logList.
 */
using System;
using System.Collections.Generic;
using GarravanInterface_DataModel;
using GarravanInterface_DataModel.Enum;
using GarravanInterface_DataModel.Action;
using System.Xml;
using GarravanInterface_DataModel.Message;
using GarravanInterface_DataModel.Device;
using GarravanInterface_DataModel.Job;
using GarravanInterface_DataModel.CommonStrings;

namespace BravaTia
{    
    /// <summary>
    /// Configurs the GarravanSpace / Actions and conditions.
    /// </summary>
    class ActionMarkler : ConfigBase 
    {
        /// <summary>
        /// The public static GetActionList always works through this one shared instance, so its
        /// CLASS_NAME and its inherited state are used by every load.
        /// </summary>
        static public ActionMarkler Instance = new ActionMarkler();

        /// <summary>
        /// Used as the prefix of each method name recorded as the origin of a log entry, for
        /// example "BravaTia.ActionMarkler.GetJobList".
        /// </summary>
        readonly string CLASS_NAME;

        public ActionMarkler()
        {
            CLASS_NAME = typeof(ActionMarkler).ToString();
        }

        /// <summary>
        /// Function to read the ActionList from external config file.
        /// </summary>
        public static List<iAction> GetActionList(Action<LogMessage> writeLogFile, Action<iJob> addJobToList)
        {
            var result = Instance.GetActionListInternal(writeLogFile, addJobToList);
            // GetActionListInternal returns null both on a load failure and when no action was
            // configured, so callers always get a list and an empty list covers both cases.
            return result ?? new List<iAction>();
        }

        /// <summary>
        /// Reads the file again on every call and builds new action objects and bindings each time;
        /// nothing is cached between calls.
        /// </summary>
        private List<iAction> GetActionListInternal(Action<LogMessage> writeLogFile, Action<iJob> addJobToList)
        {
            string classMethod = CLASS_NAME + ".GetActionListInternal";
            List<iAction> tActionList = new List<iAction>();

            XmlDocument doc = new XmlDocument();
            try
            {
                // Any load or XML parse exception ends the whole read with null (an empty list for
                // the caller); the log text calls the file a log file although it is the config
                // path.
                doc.Load(cStrings.ConfigFilePath);
            }
            catch (Exception)
            {
                _logList.Add(new LogMessage(("cant find Logfile @ " + cStrings.ConfigFilePath), eLogLvl.Fatal, classMethod));
                return null;
            }

            // Only the first element with this tag is used; if the file holds several, the rest
            // are ignored.
            XmlNode configNode = doc.GetElementsByTagName("garravan.interface.logic").Item(0);
            if (configNode == null || configNode.ChildNodes.Count < 1)
            {
                _logList.Add(new LogMessage(("cant find CustomActionNode --> No CustomAction defined" + cStrings.ConfigFilePath), eLogLvl.Fatal, classMethod));
                return null;
            }

            #region DefaultActions

            // DefaultActions
            XmlNode defaultActionNode = null;
            // DefaultActions is optional. When it is absent, the whole default section, OBC
            // included, is skipped and parsing goes on with CustomActions.
            HandleConfig(XMLHelper.FirstChild(configNode, "DefaultActions", ref defaultActionNode), "DefaultActions", defaultActionNode);
            if (defaultActionNode != null)
            {

                // PDC
                XmlNode pdcNode = null;
                if (HandleConfig(XMLHelper.FirstChild(defaultActionNode, "PDC", ref pdcNode), "PDC", pdcNode))
                {
                    // Built-in defaults that stay in force when the matching child element is
                    // missing or unreadable.
                    int threshold = 30;
                    int timeout = 20000;
                    bool active = false;

                    // The active flag is read first and, while it is false, Threshold and TimeOut
                    // are never read, so an inactive PDC node adds nothing.
                    HandleConfig(XMLHelper.FirstChild(pdcNode, "active", ref active), "active", active);

                    if (active)
                    {
                        HandleConfig(XMLHelper.Read(pdcNode, "Threshold", ref threshold), "Threshold", threshold);

                        HandleConfig(XMLHelper.Read(pdcNode, "TimeOut", ref timeout), "TimeOut", timeout);

                        // Besides the two read values, the PDC action takes the SSH address and
                        // the Pi user and password from Config.
                        ActionPdcHandling actionPDC = new ActionPdcHandling(writeLogFile, addJobToList, Config.SSHAddress, Config.PiUser, Config.PiPassword, threshold, timeout);
                        BindingHelper.BindOneWay(Config.Instance, "Speed", actionPDC, "Speed");
                        // PiIsActive is linked with Bind rather than BindOneWay, unlike Speed and
                        // IgnitionState.
                        BindingHelper.Bind(Config.Instance, "PiIsActive", actionPDC, "PiIsActive");
                        BindingHelper.BindOneWay(Config.Instance, "IgnitionState", actionPDC, "IgnitionState");

                        tActionList.Add(actionPDC);
                    }
                }


                // ComfortBlink
                XmlNode comfortBlinkNode = null;
                if (HandleConfig(XMLHelper.FirstChild(defaultActionNode, "ComfortBlink", ref comfortBlinkNode), "ComfortBlink", comfortBlinkNode))
                {
                    bool active = false;
                    int blinkingTime = 2100;

                    HandleConfig(XMLHelper.FirstChild(comfortBlinkNode, "active", ref active), "active", active);
                    // Unlike the other actions, BlinkinTime is read even when the action is
                    // inactive; the element name in the file must match this spelling exactly.
                    HandleConfig(XMLHelper.Read(comfortBlinkNode, "BlinkinTime", ref blinkingTime), "BlinkinTime", blinkingTime);
                    if (active)
                    {
                        ActionComfortBlink actionComfortBlink = new ActionComfortBlink(
                                writeLogFile, addJobToList, Config.CarModel, blinkingTime);

                        tActionList.Add(actionComfortBlink);
                    }
                }


                // OBC
                ActionObcHandling actionObc = new ActionObcHandling(writeLogFile, addJobToList, Config.CarModel, Config.SSHAddress, Config.PiUser, Config.PiPassword);
                // The OBC action has no config node and no active flag; it is created and added
                // whenever a DefaultActions node exists.
                BindingHelper.BindOneWay(Config.Instance, "PiIsActive", actionObc, "PiIsActive");
                tActionList.Add(actionObc);


                // LichtShow
                XmlNode lightShowNode = null;
                if (HandleConfig(XMLHelper.FirstChild(defaultActionNode, "LightShow", ref lightShowNode), "LightShow", lightShowNode))
                {
                    bool onCarClose = false;
                    bool onCarOpen = false;
                    bool active = false;
                    // Defaults to 1 when EnableTimeFactor is missing; OnCarOpen and OnCarClose
                    // default to false, so an active light show without them is added but gets
                    // neither trigger.
                    int enableTimeFactor = 1;
                    HandleConfig(XMLHelper.FirstChild(lightShowNode, "active", ref active), "active", active);

                    if (active)
                    {
                        HandleConfig(XMLHelper.FirstChild(lightShowNode, "OnCarClose", ref onCarClose), "OnCarClose", onCarClose);
                        HandleConfig(XMLHelper.FirstChild(lightShowNode, "OnCarOpen", ref onCarOpen), "OnCarOpen", onCarOpen);
                        HandleConfig(XMLHelper.Read(lightShowNode, "EnableTimeFactor", ref enableTimeFactor), "EnableTimeFactor", enableTimeFactor);

                        ActionLightShow actionLightShow = new ActionLightShow(
                            writeLogFile, addJobToList, Config.CarModel, enableTimeFactor, onCarOpen, onCarClose);
                        // CarIsUnlocked is the one live input bound to this action; the two flags
                        // passed to the constructor pick which state changes it reacts to.
                        BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", actionLightShow, "CarIsUnlocked");
                        tActionList.Add(actionLightShow);
                    }
                }

                // ExpandMirrors
                XmlNode expandMirrorsNode = null;
                if (HandleConfig(XMLHelper.FirstChild(defaultActionNode, "ExpandMirrors", ref expandMirrorsNode), "ExpandMirrors", expandMirrorsNode))
                {
                    bool onCarClose = false;
                    bool onCarOpen = false;
                    bool active = false;
                    HandleConfig(XMLHelper.FirstChild(expandMirrorsNode, "active", ref active), "active", active);

                    if (active)
                    {
                        HandleConfig(XMLHelper.FirstChild(expandMirrorsNode, "OnCarClose", ref onCarClose), "OnCarClose", onCarClose);
                        HandleConfig(XMLHelper.FirstChild(expandMirrorsNode, "OnCarOpen", ref onCarOpen), "OnCarOpen", onCarOpen);

                        ActionExpandMirrors actionExpandMirrors = new ActionExpandMirrors(
                            writeLogFile, addJobToList, Config.CarModel, onCarOpen, onCarClose);
                        // Same pattern as the light show: the two flags go to the constructor and
                        // CarIsUnlocked is bound one way.
                        BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", actionExpandMirrors, "CarIsUnlocked");
                        tActionList.Add(actionExpandMirrors);
                    }
                }

                // CollapseMirrors
                XmlNode collapseMirrorsNode = null;
                if (HandleConfig(XMLHelper.FirstChild(defaultActionNode, "CollapseMirrors", ref collapseMirrorsNode), "CollapseMirrors", collapseMirrorsNode))
                {
                    bool onCarClose = false;
                    bool onCarOpen = false;
                    bool active = false;
                    HandleConfig(XMLHelper.FirstChild(collapseMirrorsNode, "active", ref active), "active", active);

                    if (active)
                    {
                        HandleConfig(XMLHelper.FirstChild(collapseMirrorsNode, "OnCarClose", ref onCarClose), "OnCarClose", onCarClose);
                        HandleConfig(XMLHelper.FirstChild(collapseMirrorsNode, "OnCarOpen", ref onCarOpen), "OnCarOpen", onCarOpen);

                        ActionCollapseMirrors actionCollapseMirrors = new ActionCollapseMirrors(
                            writeLogFile, addJobToList, Config.CarModel, onCarOpen, onCarClose);
                        // Same pattern as ExpandMirrors, with the same defaults and the same
                        // binding.
                        BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", actionCollapseMirrors, "CarIsUnlocked");
                        tActionList.Add(actionCollapseMirrors);
                    }
                }

                // LockUnlockCarAtSpeed
                XmlNode lockUnlockCarAtSpeedNode = null;
                if (HandleConfig(XMLHelper.FirstChild(defaultActionNode, "LockUnlockCarAtSpeed", ref lockUnlockCarAtSpeedNode), "LockUnlockCarAtSpeed", lockUnlockCarAtSpeedNode))
                {
                    // Both speed thresholds default to 30 when ThresoldClose or ThresoldOpen is
                    // missing; the element names must keep this spelling.
                    int thresoldClose = 30;
                    int thresoldOpen = 30;
                    bool active = false;
                    HandleConfig(XMLHelper.FirstChild(lockUnlockCarAtSpeedNode, "active", ref active), "active", active);

                    if (active)
                    {
                        HandleConfig(XMLHelper.Read(lockUnlockCarAtSpeedNode, "ThresoldClose", ref thresoldClose), "ThresoldClose", thresoldClose);
                        HandleConfig(XMLHelper.Read(lockUnlockCarAtSpeedNode, "ThresoldOpen", ref thresoldOpen), "ThresoldOpen", thresoldOpen);

                        ActionLockUnlockCarAtSpeed actionLockUnlockCarAtSpeed = new ActionLockUnlockCarAtSpeed(
                            writeLogFile, addJobToList, Config.CarModel, thresoldClose, thresoldOpen);
                        BindingHelper.BindOneWay(Config.Instance, "Speed", actionLockUnlockCarAtSpeed, "Speed");
                        // CarIsUnlocked is linked with Bind rather than BindOneWay, while Speed
                        // only flows from Config to the action.
                        BindingHelper.Bind(Config.Instance, "CarIsUnlocked", actionLockUnlockCarAtSpeed, "CarIsUnlocked");

                        bool openIgnitionOFF = false;
                        // OpenIgnitionOFF is only looked at for an active action; when it is false
                        // or missing, IgnitionState is never bound to this action.
                        HandleConfig(XMLHelper.FirstChild(lockUnlockCarAtSpeedNode, "OpenIgnitionOFF", ref openIgnitionOFF), "OpenIgnitionOFF", openIgnitionOFF);
                        if (openIgnitionOFF)
                        {
                            BindingHelper.BindOneWay(Config.Instance, "IgnitionState", actionLockUnlockCarAtSpeed, "IgnitionState");
                        }

                        tActionList.Add(actionLockUnlockCarAtSpeed);
                    }
                }
                
                // PreHeater
                XmlNode preHeaterNode = null;
                if (HandleConfig(XMLHelper.FirstChild(defaultActionNode, "PreHeater", ref preHeaterNode), "PreHeater", preHeaterNode))
                {
                    bool active = false;
                    HandleConfig(XMLHelper.FirstChild(preHeaterNode, "active", ref active), "active", active);

                    if (active)
                    {
                        // The pre-heater takes no settings from the file besides the active flag.
                        ActionPreHeaterHandling actionPreHeater = new ActionPreHeaterHandling(writeLogFile, addJobToList, Config.CarModel);
                        BindingHelper.BindOneWay(Config.Instance, "CarIsUnlocked", actionPreHeater, "CarIsUnlocked");
                        tActionList.Add(actionPreHeater);
                    }
                }
            }
            #endregion

            #region CustomActions

            // CustomActions
            XmlNode customActionsNode = null;
            // CustomActions is optional as well; its absence leaves only the default actions in
            // the list.
            HandleConfig(XMLHelper.FirstChild(configNode, "CustomActions", ref customActionsNode), "CustomActions", customActionsNode);
            if (customActionsNode != null)
            {
                // Each child is tried as a custom action on its own; a child that fails a check is
                // skipped without stopping the others.
                foreach (XmlNode actionNode in customActionsNode.ChildNodes)
                {
                    // A placeholder kept only if ActionName cannot be read; in that case the first
                    // check fails and the node is skipped anyway.
                    string actionName = "NotDefined";
                    List<Condition> enableConditionList = new List<Condition>();
                    List<Condition> disableConditionList = new List<Condition>();
                    List<iJob> jobList = new List<iJob>();
                    XmlNode node = null;

                    // Check if this ist a Custom Action
                    // Check for Name and ConditionList
                    if (HandleConfig(XMLHelper.Read(actionNode, "ActionName", ref actionName), "ActionName", actionName) &&
                        HandleConfig(XMLHelper.FirstChild(actionNode, "EnableConditionList", ref node), "EnableConditionList", node) &&
                        HandleConfig((GetCoditionList(node, ref enableConditionList)), "Conditions", enableConditionList))
                    {
                        // node still holds the EnableConditionList element from the previous
                        // FirstChild call and is reset before being looked up again.
                        node = null;
                        // The disable list is optional: when the element is missing the first
                        // operand is true and the action goes on with an empty disable list, but
                        // when it is present it must parse or the action is dropped.
                        if (!HandleConfig(XMLHelper.FirstChild(actionNode, "DisableConditionList", ref node), "DisableConditionList", node) ||
                            HandleConfig(GetCoditionList(node, ref disableConditionList), "Conditions", disableConditionList))
                        {
                            // Check for JobList
                            node = null;
                            // JobList is required; GetJobList stops on the first bad job and makes
                            // the whole action fail.
                            if ((HandleConfig(XMLHelper.FirstChild(actionNode, "JobList", ref node), "JobList", node)) &&
                                (HandleConfig(GetJobList(node, ref jobList), "JobList", jobList)))
                            {
                                #region NodeChecking

                                // Reset so the shared node variable holds nothing from the earlier
                                // lookups.
                                node = null;

                                // Test if there is something wrong
                                if (enableConditionList.Count == 0 || jobList.Count == 0)
                                {
                                    // Reached, for example, when every condition was skipped
                                    // because its message did not parse: the list then parsed
                                    // successfully but holds no entries, so the action is reported
                                    // and not added.
                                    HandleConfig(false, "ConditionList or JobList", "null");
                                }
                                else
                                {
                                    // The enable list is always non-empty here, while the disable
                                    // list may be empty.
                                    tActionList.Add(new CustomAction(actionName, writeLogFile, addJobToList, jobList, enableConditionList, disableConditionList));
                                }
                                #endregion
                            }
                        }
                    }
                }
            }
            #endregion

            // Returns null instead of an empty list; only the public wrapper turns that into an
            // empty list.
            if (tActionList.Count > 0)
                return tActionList;

            return null;
        }

        /// <summary>
        /// Adds one job per child of the JobList node, in file order; any failure returns false at
        /// once, leaving the jobs added so far in the list.
        /// </summary>
        private bool GetJobList(XmlNode tJobListNode, ref List<iJob> tJobList)
        {
            string classMethod = CLASS_NAME + ".GetJobList";
            // A null target list fails the call before any node is read.
            if (tJobList == null)
                return false;

            foreach (XmlNode jobNode in tJobListNode.ChildNodes)
            {
                #region GetWorkingInfo
                XmlNode node = null;
                String workingInfo = string.Empty;
                // WorkingInfo is required for every job, although only JobWait uses it; a job
                // without it fails the whole list.
                if (XMLHelper.ChildExists(jobNode, "WorkingInfo"))
                {
                    HandleConfig(XMLHelper.Read(jobNode, "WorkingInfo", ref workingInfo), "WorkingInfo", node);
                }
                else
                {
                    return false;
                }
                #endregion

                // A job node without a Type child, or whose Type matches none of the three known
                // kinds, adds nothing and is passed over without an error.
                if (XMLHelper.ChildExists(jobNode, "Type"))
                {
                    

                    #region Type JobWait
                    // node is reused and moved one level down with each FirstChild call: first to
                    // Type, then to the job kind, then to its inner element.
                    HandleConfig(XMLHelper.FirstChild(jobNode, "Type", ref node), "Type", node);
                    if (XMLHelper.ChildExists(node, "JobWait"))
                    {
                        HandleConfig(XMLHelper.FirstChild(node, "JobWait", ref node), "JobWait", node);
                        int timeToWait = -1;

                        // The wait time is the job element's text parsed as a plain integer; text
                        // such as "500" gives a 500 wait, while "abc" cancels the list.
                        if (HandleConfig(int.TryParse(node.InnerText, out timeToWait), "timeToWait", timeToWait))
                        {
                            tJobList.Add(new JobWait(workingInfo, timeToWait));
                        }
                        else
                        {
                            _logList.Add(new LogMessage("Cant convert '" + node.InnerText + "' to Integer. --> Cancel Action", eLogLvl.Warn, classMethod));
                            return false;
                        }
                    }
                    #endregion

                    #region Type JobSendMessage
                    else if (XMLHelper.ChildExists(node, "JobSendMessage"))
                    {
                        // Left null until GetIBusMessageFromXMLNode fills it; it is only used when
                        // that call reports success.
                        iIBusMessage tIBusMessage = null;

                        // JobSendMessageNode
                        if (!HandleConfig(XMLHelper.FirstChild(node, "JobSendMessage", ref node), "JobSendMessage", node)) return false;


                        // IBusMessageNode
                        if (!HandleConfig(XMLHelper.FirstChild(node, "IBusMessage", ref node), "IBusMessage", node)) return false;


                        // The message is built from the IBusMessage element's children, using
                        // either the RawData or the ExistingIBusMessage form.
                        if (HandleConfig(GetIBusMessageFromXMLNode(node, ref tIBusMessage), node.InnerText, node))
                        {
                            tJobList.Add(new JobSendMessage(tIBusMessage));
                        }
                        else
                        {
                            _logList.Add(new LogMessage("Cant convert '" + node.InnerText + "' to IBusMessage. --> Cancel Action", eLogLvl.Warn, classMethod));
                            return false;
                        }
                    }
                    #endregion

                    #region Type JobExecuteSurfaceControl
                    else if (XMLHelper.ChildExists(node, "JobExecuteSurfaceControl"))
                    {
                        // JobExecuteSurfaceControl
                        if (!HandleConfig(XMLHelper.FirstChild(node, "JobExecuteSurfaceControl", ref node), "JobExecuteSurfaceControl", node)) return false;


                        // SurfaceControl
                        if (!HandleConfig(XMLHelper.FirstChild(node, "SurfaceControl", ref node), "SurfaceControl", node)) return false;

                        // The control is named by the first child's element name, not by its text,
                        // so SurfaceControl must contain at least one element.
                        if (!HandleConfig(node.HasChildNodes, "SurfaceControl", node.FirstChild)) return false;

                        eControls surfaceControl = eControls.NOT_DEFINED;
                        // The element name must match an eControls member exactly, with the same
                        // case, because Enum.TryParse is called without ignoring case.
                        if (HandleConfig(Enum.TryParse(node.FirstChild.Name, out surfaceControl), "surfaceControl", surfaceControl))
                        {
                            // A control that parses to NOT_DEFINED is skipped without error, and
                            // the loop goes on with the next job.
                            if (surfaceControl != eControls.NOT_DEFINED)
                            {
                                tJobList.Add(new JobExecuteControl(surfaceControl, "", ""));
                            }
                        }
                        else
                        {
                            _logList.Add(new LogMessage("Cant convert '" + node.InnerText + "' to Integer. --> Cancel Action", eLogLvl.Warn, classMethod));
                            return false;
                        }
                    }
                    #endregion
                }
            }

            // Also reached for an empty JobList node, which gives true with no jobs; the caller
            // then rejects the action through its count check.
            return true;
        }

        /// <summary>
        /// Conditions that fail to build are skipped, so true only means each child had a known
        /// form, not that any condition was added.
        /// </summary>
        private bool GetCoditionList(XmlNode tConditionListNode, ref List<Condition> tConditionList)
        {
            // A missing list node or target list fails the call, which makes an enable list
            // mandatory and a present disable list invalid.
            if (tConditionListNode == null || tConditionList == null)
                return false;

            foreach (XmlNode conditionNode in tConditionListNode.ChildNodes)
            {
                // Read IBus Message From Config File
                XmlNode node = null;
                Condition tCondition = null;

                // Each condition must contain either an IBusMessage or a Property child; any other
                // child fails the whole list.
                if (XMLHelper.ChildExists(conditionNode, "IBusMessage"))
                {
                    HandleConfig(XMLHelper.FirstChild(conditionNode, "IBusMessage", ref node), "IBusMessage", node);
                    // A message that fails to parse is logged there and left out, and the loop
                    // goes on.
                    if (GetConditionFromXMLNode(node, ref tCondition))
                    {
                        tConditionList.Add(tCondition);
                    }
                }
                else if (XMLHelper.ChildExists(conditionNode, "Property"))
                {
                    HandleConfig(XMLHelper.FirstChild(conditionNode, "Property", ref node), "Property", node);
                    // The first child of the condition node is passed here, not the Property node
                    // just looked up.
                    if (GetConditionFromPorpertyName(conditionNode.FirstChild, ref tCondition))
                    {
                        tConditionList.Add(tCondition);
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        private bool GetConditionFromPorpertyName(XmlNode tPropertyNode, ref Condition tCondition)
        {
            return false;
        }

        /// <summary>
        /// On failure tCondition is left as the caller passed it, which is null at the only call
        /// site.
        /// </summary>
        private bool GetConditionFromXMLNode(XmlNode tIBusMessageNode, ref Condition tCondition)
        {
            iIBusMessage tIBusMessage = null;

            if (!GetIBusMessageFromXMLNode(tIBusMessageNode, ref tIBusMessage)) return false;

            tCondition = new Condition(tIBusMessage);
            return true;

        }

        /// <summary>
        /// Accepts two layouts: with a RawData child the message is built from Src, Dst, CustomName
        /// and Data siblings; with ExistingIBusMessage a predefined telegram is looked up.
        /// </summary>
        private bool GetIBusMessageFromXMLNode(XmlNode tIBusMessageNode, ref iIBusMessage tIBusMessage)
        {
            // RawData
            string classMethod = CLASS_NAME + ".GetIBusMessageFromXMLNode";
            // RawData only selects this layout; its own content is never read, and the fields are
            // read from the IBusMessage node itself.
            if (XMLHelper.ChildExists(tIBusMessageNode, "RawData"))
            {
                // Zero is used as the sign that no value was read, so 0x00 is rejected later as a
                // source or target address.
                byte conditionMessageSrc = 0x00;
                byte conditionMessageDst = 0x00;

                // Data in List of bytes
                List<byte> conditionMessageData = null;

                // Custom Name
                string conditionMessageCustomName = string.Empty;

                // Reads Src, Dst and CustomName regardless of individual failures; all are checked
                // together after the Data list is built.
                HandleConfig(XMLHelper.Read(tIBusMessageNode, "Src", ref conditionMessageSrc), "Src", conditionMessageSrc);

                HandleConfig(XMLHelper.Read(tIBusMessageNode, "Dst", ref conditionMessageDst), "Dst", conditionMessageDst);

                HandleConfig(XMLHelper.Read(tIBusMessageNode, "CustomName", ref conditionMessageCustomName), "CustomName", conditionMessageCustomName);

                XmlNode iBusMessageDataNode = null;

                HandleConfig(XMLHelper.FirstChild(tIBusMessageNode, "Data", ref iBusMessageDataNode), "Data", iBusMessageDataNode);

                // A missing Data node leaves the list null and fails the check below; an empty
                // Data node gives an empty list, which passes.
                if (iBusMessageDataNode != null) // without Data the message is not well formed
                {
                    conditionMessageData = new List<byte>();
                    // Each child of Data adds exactly one byte in document order, so three
                    // children give a three-byte payload.
                    foreach (XmlNode iBusMessageData in iBusMessageDataNode)
                    {
                        byte tByte = new byte();

                        // Wie Krank ist das denn? der Parser ist so kaputt. das isn Witz.

                        tByte = 0x00;
                        // Each child is read under the name Dst; since tByte is reset to 0x00 just
                        // before, a child whose read leaves it untouched adds 0x00 instead of the
                        // previous child's byte.
                        XMLHelper.Read(iBusMessageData, "Dst", ref tByte);
                        conditionMessageData.Add(tByte);
                    }
                }

                #region CheckObjAndBuildNewObject

                // Check if the new Object is valid.
                if (conditionMessageSrc == 0x00 || conditionMessageDst == 0x00 ||
                    conditionMessageData == null || conditionMessageCustomName == string.Empty)
                {
                    // Reached when Src or Dst is 0x00, Data is missing or CustomName is empty, for
                    // example a message with Src 0x00; the check stops there without building
                    // anything.
                    _logList.Add(new LogMessage("Your IBus Message is not well formed! --> Cancel Build ", eLogLvl.Fatal, classMethod));
                    return false;
                }

                tIBusMessage = new IBusMessage(conditionMessageSrc, conditionMessageDst, conditionMessageData, conditionMessageCustomName);
                // Passes the built message's MessageString to HandleConfig under the name Data.
                HandleConfig(true, "Data", tIBusMessage.MessageString);
                return true;
                #endregion
            }
            else
            {
                // Telegram
                if (XMLHelper.ChildExists(tIBusMessageNode, "ExistingIBusMessage"))
                {
                    // Stays NOT_DEFINED if the element cannot be read as an eTelegram value; the
                    // lookup below then decides the result.
                    eTelegram tTelegram = eTelegram.NOT_DEFINED;

                    HandleConfig(XMLHelper.FirstChild(tIBusMessageNode, "ExistingIBusMessage", ref tTelegram), "ExistingIBusMessage", tTelegram);
                    // Success depends only on whether the helper returns a message for this
                    // telegram.
                    tIBusMessage = IBusMessageHelper.GetTelegram(tTelegram);
                    return (tIBusMessage == null) ? false : true;
                }
            }

            // Reached only when neither RawData nor ExistingIBusMessage exists, in which case the
            // node is reported and no message is set.
            HandleConfig(false, "RawData or ExistingIBusMessage", tIBusMessageNode);
            return false;
        }
    }
}
