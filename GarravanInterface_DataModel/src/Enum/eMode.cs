namespace GarravanInterface_DataModel.Enum
{
    /// <summary> the radio's last source </summary>
    public enum eMode
    {
        /// <summary>
        /// Members number 0 to 3, so default(eMode) is RADIO.
        /// </summary>
        RADIO,
        CHANGER,
        AUX,
        PI
    }
}
