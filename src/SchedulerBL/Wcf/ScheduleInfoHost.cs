using Solution.ServiceCore.ServiceInterface;
using Solution.ServiceCore.Wcf;
using VAIOCareToolkit.WcfHelper;

namespace Solution.SchedulerBL.Wcf
{
    /// <summary>
    ///  Scheduler WCF Host to update/retrieve the schedules.
    /// </summary>
    public class ScheduleInfoHost : AbstractWcfHost<ScheduleInfoWcf, IScheduleInfoContract>
    {
    }
}
