/*
 * Controls carried by ControlEventArgs and JobExecuteControl. NOT_DEFINED is zero, so a default
 * eControls value means no control.
 */
namespace GarravanInterface_DataModel.Enum
{
    public enum eControls
    {
        NOT_DEFINED,
        TEST,
        CONNECTED,
        DISCONNECTED,
        PiActivated,
        PiDeactivated,
        Informations,
        AmplifierActive,
        AmplifierInActive,
        Esd,
        DOWN,
        UP,
        LEFT,
        RIGHT,
        SELECT,
        HOME,
        BACK,
        PLAY,
        PAUSE,
        NEXT,
        PREV,
        CONTEXTMENU
    }
}
