/*
 * Declares a status event callback shape and an enum naming two status kinds.
 */
namespace DortaTix
{
    public delegate void PiStatusEvenHandler(object tSender, PiStatusEventArgs tArgs);

    public enum eStatusChanged
    {
        PiPlay,
        PiActive
    }
}
