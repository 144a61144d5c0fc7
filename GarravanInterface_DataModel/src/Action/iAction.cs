namespace GarravanInterface_DataModel.Action
{
    /// <summary>
    /// CheckCondition is the only member every action must provide.
    /// </summary>
    public interface iAction
    {
        /// <summary> Logic hands every received message to every action </summary>
        void CheckCondition(iIBusMessage iBusMessage);
    }
}
