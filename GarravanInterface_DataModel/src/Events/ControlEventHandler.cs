/*
 * Event type for one control. The args hold the control and an optional UserInfo, which stays null
 * when none is given. Both fields are read-only.
 */
using System;
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel.Events
{
    public delegate void ControlEventHandler(object tSender, ControlEventArgs tArgs);

    public class ControlEventArgs : EventArgs
    {
        public readonly eControls Control;
        public readonly UserInfo UserInfo;

        public ControlEventArgs(eControls tControl, UserInfo tUserInfo = null)
        {
            Control = tControl;
            UserInfo = tUserInfo;
        }
    }
}
