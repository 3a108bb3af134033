/*
 * Contract for the schedule that holds diagnostic actions and generic tasks, runs their workers
 * and stops them. It also keeps persisted run times, carries the inference engine, and lists the
 * ids of persisted diagnostics.
 */
using System;
using System.Collections.Generic;
using Solution.ServiceCore.Actions;
using Solution.Types.InferenceEngine;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace Solution.ServiceCore.Contracts
{
    /// <summary>
    /// The schedule of diagnostics and generic actions.
    /// </summary>
    public interface ISchedule
    {
        ISolutionInferenceEngine InferenceEngine { get; set; }

        List<String> PersistedDiagnosticsList { get; }

        void AddDiagnosticsToSchedule(DiagnosticAction action, Boolean isInitialCreation = false);

        void AddPersistedDiagnosticSchedule(DiagnosticAction action, DateTime runOn);

        void AddGenericTaskToSchedule(GenericScheduledAction action);

        void RunWorkers();

        void Shutdown();

        void ClearDiagnostics();

        void UpdatePersistedSchedules(List<ScheduleKnowledge> persistedSchedule);

        void BeginUpdateSchedule(List<DiagnosticAction> newDiagnostics);

        /// <summary>
        /// Ids are plain strings, of the same kind as the entries of PersistedDiagnosticsList.
        /// </summary>
        void ClearPersistedDiagnostics(IEnumerable<String> ids);

        void ExecuteOnDemandSchedules();

        void PersistInfrequentDiagnosticSchedules();
    }
}
