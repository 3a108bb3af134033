using System;
using System.Collections.Generic;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace Solution.ServiceCore.Helpers
{
    /// <summary>
    /// The diagnostic whose result is asserted, and the exceptions its run raised.
    /// </summary>
    public class PowerShellExecutionResultPayload
    {
        public DiagnosticActionKnowledge Knowledge { get; set; }

        public List<Exception> Exceptions { get; set; }
    }
}
