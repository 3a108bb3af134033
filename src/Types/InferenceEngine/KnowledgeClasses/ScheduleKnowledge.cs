using System;

namespace Solution.Types.InferenceEngine.KnowledgeClasses
{
    /// <summary>
    /// A persisted entry of the schedule: the diagnostic and when it runs.
    /// </summary>
    public class ScheduleKnowledge
    {
        public string Id { get; set; }

        public DateTime RunOn { get; set; }
    }
}
