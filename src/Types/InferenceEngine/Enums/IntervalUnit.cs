/*
 * Units for an interval; DiagnosticAction treats Seconds and any unlisted value alike.
 */
namespace Solution.Types.InferenceEngine.Enums
{
    public enum IntervalUnit
    {
        Seconds,
        Minutes,
        Hours,
        Days,
        Weeks
    }
}
