/*
 * Kinds of feedback: none, explicit from the user, or inferred.
 */
namespace Solution.Types.InferenceEngine.Enums
{
    public enum FeedbackType
    {
        None,
        Explicit,
        Inferred
    }
}
