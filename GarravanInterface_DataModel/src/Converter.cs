/*
 * Maps button telegrams to surface controls: the stepper and the steering wheel both give UP or
 * DOWN, and every telegram not listed gives NOT_DEFINED.
 */
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel
{
    public static class Converter
    {
        public static eControls ToSurfaceControl(eTelegram telegram)
        {
            switch (telegram)
            {
                case eTelegram.RadioMenu: return eControls.HOME;
                // Two inputs share each direction, so either one gives the same control.
                case eTelegram.StepperUp:
                case eTelegram.HwSteeringWheelUp: return eControls.UP;
                case eTelegram.StepperDown:
                case eTelegram.HwSteeringWheelDown: return eControls.DOWN;
                case eTelegram.ArrowLeft: return eControls.LEFT;
                case eTelegram.ArrowRight: return eControls.RIGHT;
                case eTelegram.Sirius: return eControls.BACK;
                case eTelegram.HwSteeringWheelPress: return eControls.SELECT;
                default: return eControls.NOT_DEFINED;
            }
        }
    }
}
