/*
 * Job priority with two levels. NORMAL is an alias for Low, not a third level.
 */
namespace GarravanInterface_DataModel.Enum
{
    public enum ePrio
    {
        Low,
        High,
        NORMAL = Low
    }
}
