/*
 * Selectable car models, numbered in declaration order from zero.
 */
namespace GarravanInterface_DataModel.Enum
{
    public enum eCarModel
    {
        BMWe34,
        BMWe36,
        BMWe39,
        BMWe46,
        BMWe83
    }
}
