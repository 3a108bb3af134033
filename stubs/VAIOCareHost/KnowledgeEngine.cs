// Part of the stand-in of the VAIO Care service: its inference engine module (Solution.InferenceEngineBL),
// reduced to the knowledge file that it reads as plain XML and the feedbacks in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Solution.Types.InferenceEngine;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using VAIOCareToolkit.PubSub;

namespace VAIOCareHost
{
    [XmlRoot("Knowledge")]
    public class KnowledgeEngine : ISolutionInferenceEngine
    {
        public List<DiagnosticActionKnowledge> Diagnostics { get; set; }

        public List<ProblemKnowledge> AllProblems { get; set; }

        public InferenceAgent Agent { get; set; }

        public List<ScheduleKnowledge> PersistedSchedule { get; set; }

        IEnumerable<DiagnosticActionKnowledge> ISolutionInferenceEngine.Diagnostics
        {
            get { return Diagnostics; }
        }

        IEnumerable<ProblemKnowledge> ISolutionInferenceEngine.AllProblems
        {
            get { return AllProblems; }
        }

        public static KnowledgeEngine Read(string path)
        {
            using (var file = File.OpenRead(path))
            {
                return (KnowledgeEngine)new XmlSerializer(typeof(KnowledgeEngine)).Deserialize(file);
            }
        }

        /// <summary>
        /// Answers GetDiagnosticsCommand with the knowledge and this engine.
        /// </summary>
        public object Answer(CrossPluginCommandXME command)
        {
            if (command.Command != "GetDiagnosticsCommand")
            {
                return null;
            }

            return new RetrievedScheduleCollection
            {
                Diagnostics = Diagnostics,
                PersistedSchedule = PersistedSchedule,
                InferenceEngine = this
            };
        }

        public void UpdateInferences(string context)
        {
            Console.WriteLine("engine: inferences updated");
        }

        public void RetractContextWithSubjectId(string subjectId)
        {
            Agent.InferredFeedbacks.RemoveAll(feedback => feedback.Id == subjectId);
            Console.WriteLine("engine: retracted {0}", subjectId);
        }
    }
}
