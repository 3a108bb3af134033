using System;

namespace Solution.Types.InferenceEngine.KnowledgeClasses
{
    /// <summary>
    /// A feedback on a problem, to be asked for on <see cref="AskForFeedbackOn"/>.
    /// </summary>
    public abstract class FeedbackKnowledge
    {
        public string Id { get; set; }

        public string Problem { get; set; }

        public DateTime AskForFeedbackOn { get; set; }
    }

    /// <summary>
    /// A feedback that waits for the user's explicit answer.
    /// </summary>
    public class MissingFeedbackKnowledge : FeedbackKnowledge
    {
    }

    /// <summary>
    /// A feedback that the inference engine inferred in the user's stead.
    /// </summary>
    public class InferredFeedbackKnowledge : FeedbackKnowledge
    {
    }
}
