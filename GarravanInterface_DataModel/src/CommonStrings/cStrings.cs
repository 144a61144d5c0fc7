/*
 * Holds the absolute path of the XML config file.
 */
namespace GarravanInterface_DataModel.CommonStrings
{
    public static class cStrings
    {
        public const string ConfigFilePath = "/home/GarravanInterface/Config/GarravanInterface.xml";
    }
}
