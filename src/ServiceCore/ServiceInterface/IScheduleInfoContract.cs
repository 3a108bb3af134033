using System.ServiceModel;

namespace Solution.ServiceCore.ServiceInterface
{
    /// <summary>
    /// The schedule info service: a client asks to synchronize and is then sent the schedule.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IScheduleInfoCallback))]
    public interface IScheduleInfoContract
    {
        [OperationContract(IsOneWay = true)]
        void StartSynchronization();
    }
}
