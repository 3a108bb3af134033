using System.Collections.Generic;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace Solution.Types.InferenceEngine
{
    /// <summary>
    /// The inference engine, which the inference engine module hands in with the schedule.
    /// </summary>
    public interface ISolutionInferenceEngine
    {
        IEnumerable<DiagnosticActionKnowledge> Diagnostics { get; }

        IEnumerable<ProblemKnowledge> AllProblems { get; }

        InferenceAgent Agent { get; }

        void UpdateInferences(string context);

        /// <summary>
        /// The scheduler passes the id of an inferred feedback whose ask-for-feedback time has
        /// already passed.
        /// </summary>
        void RetractContextWithSubjectId(string subjectId);
    }
}
