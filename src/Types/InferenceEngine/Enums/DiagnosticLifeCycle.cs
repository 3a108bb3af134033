namespace Solution.Types.InferenceEngine.Enums
{
    public enum DiagnosticLifeCycle
    {
        /// <summary>Runs after its delay, then again after each interval.</summary>
        Recurring,

        /// <summary>Runs only when the user asks to solve.</summary>
        OnDemand,

        /// <summary>Recurring; a found symptom means that an earlier problem is resolved.</summary>
        ResolvedSymptom
    }
}
