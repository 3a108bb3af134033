/*
 * Wraps one diagnostic's knowledge and turns its Interval and IntervalUnit into a TimeSpan, which
 * it exposes as separate day, hour, minute and second parts. Callers set the executing plugin and
 * the current run's synchronization object after construction. DelaySeconds is read straight from
 * the knowledge.
 */
using System;
using Solution.ServiceCore.Synchronization;
using Solution.Types.InferenceEngine.Enums;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace Solution.ServiceCore.Actions
{
    /// <summary>
    /// A scheduled diagnostic: its knowledge, the plugin that executes it and its current run.
    /// </summary>
    public class DiagnosticAction
    {
        public DiagnosticAction(DiagnosticActionKnowledge knowledge)
        {
            Knowledge = knowledge;
        }

        public DiagnosticActionKnowledge Knowledge { get; private set; }

        public IKnowledgeActionExecution<DiagnosticActionKnowledge> ActionExecution { get; set; }

        public BaseSynchronizationObject SynchronizationObject { get; set; }

        /// <summary>
        /// Each Interval* property returns one part of the span, not a total. For example, 36 hours
        /// gives IntervalDays 1 and IntervalHours 12.
        /// </summary>
        public int IntervalDays { get { return Interval.Days; } }

        public int IntervalHours { get { return Interval.Hours; } }

        public int IntervalMinutes { get { return Interval.Minutes; } }

        public int IntervalSeconds { get { return Interval.Seconds; } }

        public int DelaySeconds { get { return Knowledge.DelaySeconds; } }

        private TimeSpan Interval
        {
            get
            {
                switch (Knowledge.IntervalUnit)
                {
                    case IntervalUnit.Minutes:
                        return TimeSpan.FromMinutes(Knowledge.Interval);
                    case IntervalUnit.Hours:
                        return TimeSpan.FromHours(Knowledge.Interval);
                    case IntervalUnit.Days:
                        return TimeSpan.FromDays(Knowledge.Interval);
                    case IntervalUnit.Weeks:
                        // Weeks are turned into days, so an Interval of 2 weeks reads as
                        // IntervalDays 14.
                        return TimeSpan.FromDays(7 * Knowledge.Interval);
                    default:
                        // Seconds and any unit not listed above land here. For example, 90 seconds
                        // gives IntervalMinutes 1 and IntervalSeconds 30.
                        return TimeSpan.FromSeconds(Knowledge.Interval);
                }
            }
        }
    }
}
