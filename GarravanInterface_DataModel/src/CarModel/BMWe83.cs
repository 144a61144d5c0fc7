namespace GarravanInterface_DataModel.CarModel
{
    /// <summary> the messages of the E46 </summary>
    public class BMWe83 : BMWe46
    {
    }
}
