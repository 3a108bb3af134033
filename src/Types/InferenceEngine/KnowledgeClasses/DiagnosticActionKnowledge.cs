/*
 * One diagnostic's definition: its id, the ActionUri matched by a plugin, its run and alert
 * intervals each paired with a unit, a delay, its life cycle and the symptoms it generates.
 */
using System.Collections.Generic;
using Solution.Types.InferenceEngine.Enums;

namespace Solution.Types.InferenceEngine.KnowledgeClasses
{
    /// <summary>
    /// A diagnostic: what runs it, when, and which symptoms it finds.
    /// </summary>
    public class DiagnosticActionKnowledge
    {
        public DiagnosticActionKnowledge()
        {
            GeneratesSymptomIds = new List<string>();
        }

        public string Id { get; set; }

        public string Title { get; set; }

        public string ActionUri { get; set; }

        /// <summary>
        /// A count of IntervalUnit; for example, 3 with Days means every three days.
        /// </summary>
        public int Interval { get; set; }

        public IntervalUnit IntervalUnit { get; set; }

        public int AlertInterval { get; set; }

        public IntervalUnit AlertIntervalUnit { get; set; }

        public int DelaySeconds { get; set; }

        public DiagnosticLifeCycle LifeCycle { get; set; }

        public List<string> GeneratesSymptomIds { get; set; }
    }
}
