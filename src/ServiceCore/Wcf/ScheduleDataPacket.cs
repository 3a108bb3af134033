using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Solution.ServiceCore.Wcf
{
    /// <summary>
    /// The schedule entries sent to the clients at once.
    /// </summary>
    [CollectionDataContract]
    public class ScheduleDataPacket : List<ScheduleData>
    {
    }
}
