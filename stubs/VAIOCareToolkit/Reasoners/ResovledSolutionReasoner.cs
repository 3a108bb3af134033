// Plain stand-in of the inference engine's reasoner (Solution.InferenceEngineCore): it does not
// reason; it hands each note to whoever listens to NoteSaved (the host stand-in prints it).
using System;

namespace Solution.InferenceEngineCore.Reasoners
{
    public class ResovledSolutionReasoner
    {
        public static event Action<string> NoteSaved;

        public void SaveNoteToContext(string id)
        {
            var handler = NoteSaved;
            if (handler != null)
            {
                handler(id);
            }
        }
    }
}
