using System.ServiceModel;
using Solution.ServiceCore.Wcf;

namespace Solution.ServiceCore.ServiceInterface
{
    /// <summary>
    /// What the schedule info service sends its clients.
    /// </summary>
    public interface IScheduleInfoCallback
    {
        [OperationContract(IsOneWay = true)]
        void ReceiveScheduleData(ScheduleDataPacket packet);

        [OperationContract(IsOneWay = true)]
        void ClearScheduleData();
    }
}
