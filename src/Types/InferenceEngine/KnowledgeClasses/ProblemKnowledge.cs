using System.Collections.Generic;

namespace Solution.Types.InferenceEngine.KnowledgeClasses
{
    /// <summary>
    /// A problem and the symptoms that show it.
    /// </summary>
    public class ProblemKnowledge
    {
        public ProblemKnowledge()
        {
            SymptomIds = new List<string>();
        }

        public string Id { get; set; }

        public List<string> SymptomIds { get; set; }
    }
}
