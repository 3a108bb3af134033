using System.Collections.Generic;

namespace Solution.Types.InferenceEngine.KnowledgeClasses
{
    /// <summary>
    /// What the inference engine hands the scheduler: the diagnostics, the persisted schedule and itself.
    /// </summary>
    public class RetrievedScheduleCollection
    {
        public List<DiagnosticActionKnowledge> Diagnostics { get; set; }

        public List<ScheduleKnowledge> PersistedSchedule { get; set; }

        public ISolutionInferenceEngine InferenceEngine { get; set; }
    }
}
