using System.Collections.Generic;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace Solution.Types.InferenceEngine
{
    /// <summary>
    /// The feedbacks that the inference engine's agent waits for or has inferred.
    /// </summary>
    public class InferenceAgent
    {
        public InferenceAgent()
        {
            MissingFeedbacks = new List<MissingFeedbackKnowledge>();
            InferredFeedbacks = new List<InferredFeedbackKnowledge>();
        }

        public List<MissingFeedbackKnowledge> MissingFeedbacks { get; set; }

        public List<InferredFeedbackKnowledge> InferredFeedbacks { get; set; }
    }
}
