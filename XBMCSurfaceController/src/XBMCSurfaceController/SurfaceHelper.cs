/*
 * Maps log severity levels to the icon names used in the media center's GUI.ShowNotification
 * request, as built by XBMC_Controls.ShowUserInfo.
 */
using GarravanInterface_DataModel.Enum;

namespace GarnoNia
{
    public static class SurfaceHelper
    {
        #region public FUNC
        public static string ToXBMCImage(eLogLvl tInfoIcon)
        {
            switch (tInfoIcon)
            {
                case eLogLvl.INFO:
                case eLogLvl.DEBUG:
                case eLogLvl.GOOD:
                    return "info";
                case eLogLvl.ERROR:
                    return "error";
                case eLogLvl.WARN:
                case eLogLvl.EXCEPTION:
                    return "warning";
                // Any level not listed above falls back to the plain info icon.
                default:
                    return "info";
            }
        }


        #endregion pub FUNC
    }
}
