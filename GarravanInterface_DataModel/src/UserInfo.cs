/*
 * Mutable notice for the user: title, text, an eLogLvl icon and a timeout.
 */
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel
{
    public class UserInfo
    {
        public string Title;
        public string Info;
        public eLogLvl InfoIcon;
        public int TimeOutTime;
    }
}
