namespace GarravanInterface_DataModel.Interface
{
    /// <summary> a surface (XBMC) that the car's controls drive </summary>
    public interface iSurfaceController
    {
    }
}
