/*
 * The common job type; its only member is the WorkingInfo text.
 */
namespace GarravanInterface_DataModel.Job
{
    public interface iJob
    {
        string WorkingInfo { get; }
    }
}
