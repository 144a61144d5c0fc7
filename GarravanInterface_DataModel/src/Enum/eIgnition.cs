/*
 * Ignition key positions. Off is an alias sharing KeyOff's value, zero.
 */
namespace GarravanInterface_DataModel.Enum
{
    public enum eIgnition
    {
        KeyOff, Off = KeyOff,
        KeyAccessory,
        KeyRun,
        KeyStart,
        GMTOff
    }
}
