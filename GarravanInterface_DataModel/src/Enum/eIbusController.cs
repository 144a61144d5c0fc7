namespace GarravanInterface_DataModel.Enum
{
    /// <summary> I-Bus addresses of the devices the code sends as and to </summary>
    public enum eIbusController : byte
    {
        /// <summary>
        /// Radio and GM share 0x68, so either name yields the same byte.
        /// </summary>
        Radio = 0x68,
        MultiInfoDisplay = 0x80,
        KBM = 0x18,
        GM = 0x68,
        MID = 0xFF
    }
}
