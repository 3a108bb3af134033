using System;
using System.Runtime.Serialization;

namespace Solution.ServiceCore.Wcf
{
    /// <summary>
    /// One entry of the schedule: a diagnostic's next run or a generic action's next event.
    /// </summary>
    [DataContract]
    public class ScheduleData
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public DateTime? NextRunOn { get; set; }

        [DataMember]
        public DateTime? AskForFeedbackOn { get; set; }
    }
}
