/*
 * Fills and refreshes the schedule with diagnostic actions obtained from the inference engine
 * module over cross-module messaging. Initialize stores the schedule, hooks ScheduleChanged to the
 * schedule's persistence method, asks for diagnostics and subscribes to knowledge-update commands;
 * Reinitialize asks again. The first reply goes through PopulateDiagnosticsCallback, which clears
 * the schedule, restores persisted entries and adds new ones, while later replies and pushed
 * updates go through RepopulateSchedule, which hands the whole list to the schedule. During
 * population a diagnostic is added only when exactly one imported plugin claims its ActionUri;
 * those with none wait in UnhandledDiagnostics for MEF to recompose the plugin list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using Solution.ServiceCore.Actions;
using Solution.ServiceCore.Contracts;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using Solution.Types.Logger;
using VAIOCareToolkit.App;
using VAIOCareToolkit.PubSub;
using Solution.Types.CommandXME;
using ExportAttribute = System.ComponentModel.Composition.ExportAttribute;

namespace Solution.SchedulerBL.ActionManager
{
    [Export(typeof(IScheduleBuilder))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ScheduleBuilder : IPartImportsSatisfiedNotification, IScheduleBuilder
    {
        #region private properties
        /// <summary>
        /// Serves both as the target of the diagnostics request and as the PluginName a reply must
        /// carry, compared ignoring case, to be accepted.
        /// </summary>
        private const string InferenceEngineTarget = "Solution.InferenceEngineBL";

        /// <summary>
        /// The last diagnostic list received; PopulatePersistedSchedule looks persisted IDs up in
        /// it, and PopulateSchedule schedules from it.
        /// </summary>
        private List<DiagnosticActionKnowledge> _diagnostics;
        private readonly LoggerEx _logger = LoggerEx.Instance;

        /// <summary>
        /// With AllowRecomposition, MEF can replace this collection as plugin parts come and go,
        /// after which OnImportsSatisfied retries the unhandled diagnostics.
        /// </summary>
        [ImportMany(AllowRecomposition = true)]
        private IEnumerable<IKnowledgeActionExecution<DiagnosticActionKnowledge>> _plugins;

        private ISchedule _schedule;
        /// <summary>
        /// The latest full reply or pushed update; RepopulateSchedule reads it, so it must be set
        /// before that method is called.
        /// </summary>
        private RetrievedScheduleCollection _newDiagnostics;
        #endregion

        public ScheduleBuilder()
        {
            // Created in the constructor so the list exists before any plugin lookup adds to it.
            UnhandledDiagnostics = new List<DiagnosticAction>();
        }

        public List<DiagnosticAction> UnhandledDiagnostics
        {
            get; set;
        }

        /// <summary>
        /// Schedule property.
        /// </summary>
        public ISchedule Schedule
        {
            get
            {
                return _schedule;
            }
        }

        public virtual void Initialize(ISchedule schedule)
        {
            _logger.Trace(">> ScheduleBuilder.Initialize()");
            _schedule = schedule;
            // Each later PopulateSchedule, each RepopulateSchedule that has data, and each
            // OnImportsSatisfied that adds an action raises ScheduleChanged, so the schedule
            // persists its infrequent diagnostics after every such change.
            ScheduleChanged += _schedule.PersistInfrequentDiagnosticSchedules;

            var command = new CrossPluginCommandXME
                {
                    Command = "GetDiagnosticsCommand",
                    EventTarget = InferenceEngineTarget,
                };
            // The reply is routed to PopulateDiagnosticsCallback, which does the first full
            // population of the schedule.
            CrossModuleCommunication<CrossPluginCommandXME>.Ask(
                command, PopulateDiagnosticsCallback);

            // subscribe to diagnostic knowledge update notifications from Knowledge Store module
            // (Solutin.ActionPlanner for example) and receive the update
            CrossModuleCommunication<CrossPluginCommandXME>.Subscribe(DiagnosticKnowledgeCommand);
            _logger.Trace("<< ScheduleBuilder.Initialize()");
        }

        /// <summary>
        /// Gets scheduling data from provider object and repopulates the schedule.
        /// </summary>
        public void Reinitialize()
        {
            var command = new CrossPluginCommandXME()
            {
                Command = "GetDiagnosticsCommand",
                EventTarget = InferenceEngineTarget,
            };

            // Unlike Initialize, the reply goes to RepopulateDiagnosticsCallback, which does not
            // call ClearDiagnostics on the schedule.
            CrossModuleCommunication<CrossPluginCommandXME>.Ask(
                command, RepopulateDiagnosticsCallback);
        }

        private void PopulateDiagnosticsCallback(
            CrossModuleCallbackData[] data)
        {
            _logger.Trace(">> SchedulerBuilder.PopulateDiagnosticsCallback()");
            // An empty reply array is only logged, and the schedule is left untouched.
            if (data.Length > 0)
            {
                foreach (var reply in data)
                {
                    // Only the first reply whose PluginName matches the inference engine target is
                    // used; the break below ends the loop after it whether or not its payload was
                    // valid.
                    if (reply.PluginName.Equals(InferenceEngineTarget,
                                                StringComparison.InvariantCultureIgnoreCase))
                    {
                        var scheduleCollection =
                            reply.PluginReply as RetrievedScheduleCollection;

                        if (scheduleCollection != null)
                        {
                            _diagnostics = scheduleCollection.Diagnostics;
                            if (_diagnostics != null)
                            {
                                // Order matters: the schedule is cleared, persisted entries are
                                // restored from _diagnostics, and only then does PopulateSchedule
                                // add the rest, filtered against the schedule's
                                // PersistedDiagnosticsList.
                                _schedule.InferenceEngine =
                                    scheduleCollection.InferenceEngine;

                                _schedule.ClearDiagnostics();
                                PopulatePersistedSchedule(scheduleCollection.PersistedSchedule);
                                PopulateSchedule();
                            }
                            else
                            {
                                _logger.Error("   Response diagnostics list is null");
                            }
                        }
                        else
                        {
                            _logger.Error(
                                "   Reponse object is of incorrect type!");
                        }

                        break;
                    }
                }
            }
            else
            {
                _logger.Debug("   Response from Inference Engine is empty!");
            }
            _logger.Trace("<< SchedulerBuilder.PopulateDiagnosticsCallback()");
        }

        private void RepopulateDiagnosticsCallback(
            CrossModuleCallbackData[] data)
        {
            _logger.Trace(">> ScheduleBuilder.RepopulateDiagnosticsCallback");
            // With an empty reply nothing beyond the trace lines is logged, and the schedule stays
            // as it is.
            if (data.Any())
            {
                // SingleOrDefault throws if more than one reply carries the inference engine name,
                // rather than picking one.
                var response =
                    data.SingleOrDefault(
                        reply =>
                        reply.PluginName.Equals(InferenceEngineTarget,
                                                StringComparison.
                                                    InvariantCultureIgnoreCase));
                if (response == null)
                {
                    // This method is invoked when app-specific Knowledge Store was updated, and this 
                    // component is shielded from actually knowing what those components are. However,
                    // this component has dependency that Solutin.InferenceEngineBL sould manage to handle
                    // all of these notifications correctly, so this call is always expected to
                    // have a successful response.
                    _logger.Error("   No response object from the InferenceEngine was found.");
                    return;
                }

                _newDiagnostics = response.PluginReply as RetrievedScheduleCollection;
                if (_newDiagnostics != null)
                {
                    // Unlike DiagnosticKnowledgeCommand, this path also refreshes the schedule's
                    // InferenceEngine before repopulating.
                    _schedule.InferenceEngine = _newDiagnostics.InferenceEngine;
                    RepopulateSchedule();
                }
                else
                {
                    _logger.Error("   Reponse object is of incorrect type!");
                }
            }
            _logger.Trace("<< ScheduleBuilder.RepopulateDiagnosticsCallback");
        }

        private void DiagnosticKnowledgeCommand(CrossPluginCommandXME command)
        {
            _logger.Debug(">> ScheduleBuilder.DiagnosticKnowledgeCommand");
            // Lowercasing makes the match case-insensitive; other commands fall through the switch
            // and are ignored.
            switch (command.Command.ToLowerInvariant())
            {
                case "solution.scheduler.diagnosticknowledge":
                    var dataReceived = command.Data as RetrievedScheduleCollection;
                    if (dataReceived == null)
                    {
                        _logger.Error(
                            "   Command data is not of correct type!");
                    }
                    else if (dataReceived.Diagnostics.Count == 0 && dataReceived.PersistedSchedule.Count == 0)
                    {
                        // An update carrying neither diagnostics nor persisted entries is only
                        // logged, and the schedule is left unchanged.
                        _logger.Debug(
                            "Diagnostics action knowledge list is NULL");
                    }
                    else
                    {
                        // Storing both fields keeps PopulateSchedule and RepopulateSchedule
                        // working from the same pushed data; the schedule's InferenceEngine is not
                        // changed on this path.
                        _diagnostics = dataReceived.Diagnostics;
                        _newDiagnostics = dataReceived;
                        RepopulateSchedule();
                    }
                    break;
            }
            _logger.Debug("<< ScheduleBuilder.DiagnosticKnowledgeCommand");
        }

        private void PopulatePersistedSchedule(IEnumerable<ScheduleKnowledge> persistedSchedule)
        {
            _logger.Trace(">> ScheduleBuilder.PopulatePersistedSchedule");

            // Get the scheduled knowledge from saved list that could not
            // be retrieved for execution so we can remove it from future
            // scheduled executions and the UserContext.
            var unretrievedKnowledge = new List<string>();

            // Each persisted entry is matched by Id against the new diagnostics, and
            // SingleOrDefault throws if two diagnostics share that Id; matches are re-added with
            // their saved RunOn time, and misses are collected.
            foreach (var scheduleKnowledge in persistedSchedule)
            {
                var diagnostic = _diagnostics.SingleOrDefault(
                    d => d.Id == scheduleKnowledge.Id);

                if (diagnostic == null)
                {
                    _logger.Error(
                        "   Unable to fetch knowledge with ID \"{0}\" - retracting from UserContext",
                        scheduleKnowledge.Id);

                    unretrievedKnowledge.Add(scheduleKnowledge.Id);

                    continue;
                }

                _logger.Trace("   Adding persisted diagnostic:");
                _logger.Trace("      Diagnostic: {0}", diagnostic.Title);
                _logger.Trace("        Interval: {0} {1}", diagnostic.Interval,
                              diagnostic.IntervalUnit);
                _logger.Trace("          Action: {0}", diagnostic.ActionUri);
                _logger.Trace("       LifeCycle: {0}", diagnostic.LifeCycle);

                _schedule.AddPersistedDiagnosticSchedule(new DiagnosticAction(diagnostic), scheduleKnowledge.RunOn);
            }

            if (unretrievedKnowledge.Count > 0)
            {
                // Removal happens once, after the loop, in a single call with every missing ID;
                // for example, persisted IDs A, B and C with only B still known re-add B and clear
                // A and C.
                _schedule.ClearPersistedDiagnostics(unretrievedKnowledge);
            }
            _logger.Trace("<< ScheduleBuilder.PopulatePersistedSchedule");
        }

        public void PopulateSchedule()
        {
            _logger.Trace(">> ScheduleBuilder.PopulateSchedule");
            if (_diagnostics != null)
            {
                // Skips each diagnostic whose Id, minus its first three characters, equals an
                // entry in the schedule's PersistedDiagnosticsList; for example, Id "abcX1" is
                // skipped when the list holds "X1".
                var newDiagnostics =
                    _diagnostics.Where(
                        d => _schedule.PersistedDiagnosticsList.All(p => p != d.Id.Substring(3))).
                        ToList();

                foreach (var diagnostic in newDiagnostics)
                {
                    _logger.Trace("   Adding diagnostic:");
                    _logger.Trace("      Diagnostic: {0}", diagnostic.Title);
                    _logger.Trace("           Delay: {0}", diagnostic.DelaySeconds);
                    _logger.Trace("        Interval: {0} {1}", diagnostic.Interval,
                                  diagnostic.IntervalUnit);
                    _logger.Trace("        AlertInterval: {0} {1}", diagnostic.AlertInterval,
                                  diagnostic.AlertIntervalUnit);
                    _logger.Trace("          Action: {0}", diagnostic.ActionUri);
                    _logger.Trace("       LifeCycle: {0}", diagnostic.LifeCycle);

                    var action = new DiagnosticAction(diagnostic);
                    // Diagnostics with no ActionUri or no handling plugin are left out; more than
                    // one handling plugin throws out of this loop and stops the population.
                    if (FindPluginToExecuteAction(action))
                    {
                        _schedule.AddDiagnosticsToSchedule(action, true);
                    }
                }
            }

            // Raised even when _diagnostics is null or nothing was added.
            if (ScheduleChanged != null)
            {
                ScheduleChanged();
            }
            _logger.Trace("<< ScheduleBuilder.PopulateScheduler");
        }

        private void RepopulateSchedule()
        {
            _logger.Trace(">> ScheduleBuilder.RepopulateScheduler");
            if (_newDiagnostics != null)
            {
                // The whole new list, wrapped as actions, goes to the schedule; no plugin lookup
                // happens on this path, so ActionExecution is not set here.
                _schedule.BeginUpdateSchedule(
                    _newDiagnostics.Diagnostics.Select(d => new DiagnosticAction(d)).ToList());
                _schedule.UpdatePersistedSchedules(_newDiagnostics.PersistedSchedule);

                if (ScheduleChanged != null)
                {
                    ScheduleChanged();
                }
            }
            else
            {
                _logger.Debug(
                    "   List of diagnostics from Inference Engine is empty!");
            }
            _logger.Trace("<< ScheduleBuilder.RepopulateScheduler");
        }

        /// <summary>
        /// Finds suitable plugin for specified action object.
        /// </summary>
        /// <param name="action">Action object.</param>
        /// <returns>True if a plugin can be applied to <code>action</code>, otherwise false.</returns>
        protected virtual bool FindPluginToExecuteAction(DiagnosticAction action)
        {
            // WorkerActions without an ActionUri are unactionable.
            if (string.IsNullOrWhiteSpace(action.Knowledge.ActionUri))
            {
                _logger.Error("   Diagnostic {0} does not have an ActionUri!",
                              action.Knowledge.Id);
                return false;
            }

            IKnowledgeActionExecution<DiagnosticActionKnowledge>[] plugins =
                GetDiagnosticsForUri(action.Knowledge.ActionUri);

            // If there are no solve plugins that can handle an ActionUri
            // alert the action manger that there are diagnostics that
            // are currently unhandled.
            if (plugins.Length == 0)
            {
                // The Contains check keeps the same action from being listed twice when it is
                // looked up again; OnImportsSatisfied retries this list later.
                if (!UnhandledDiagnostics.Contains(action))
                {
                    UnhandledDiagnostics.Add(action);
                }
                return false;
            }

            if (plugins.Length > 1)
            {
                // Two or more matching plugins are treated as an error; the message lists each
                // plugin's ToString, and the first one follows the format text on the same line
                // because AppendFormat adds no line break.
                var sb = new StringBuilder();
                sb.AppendFormat("The following plugins can handle {0}", action.Knowledge.ActionUri);
                foreach (IKnowledgeActionExecution<DiagnosticActionKnowledge> plugin in plugins)
                {
                    sb.AppendLine(plugin.ToString());
                }
                throw new ApplicationException(sb.ToString());
            }

            // With exactly one match, that plugin is set as the action's ActionExecution.
            action.ActionExecution = plugins[0];

            return true;
        }

        private IKnowledgeActionExecution<DiagnosticActionKnowledge>[] GetDiagnosticsForUri(
            string actionUri)
        {
            // Asks every imported plugin whether it handles the URI; the number of matches decides
            // the outcome in FindPluginToExecuteAction.
            return
                _plugins.Where(
                    (IKnowledgeActionExecution<DiagnosticActionKnowledge> plugin) =>
                        plugin.CanHandleActionUri(actionUri)).ToArray();
        }

        /// <summary>
        /// Occurs when the schedule has been populated or updated.
        /// </summary>
        public event Action ScheduleChanged;

        /// <summary>
        /// Retries each unhandled diagnostic against the current plugin set and schedules those
        /// that now find exactly one plugin; ScheduleChanged fires only if at least one was added.
        /// </summary>
        public void OnImportsSatisfied()
        {
            bool updated = false;
            if (UnhandledDiagnostics.Count > 0)
            {
                foreach (var action in UnhandledDiagnostics)
                {
                    if (FindPluginToExecuteAction(action))
                    {
                        _schedule.AddDiagnosticsToSchedule(action, true);
                        updated = true;
                    }
                }
            }

            if (ScheduleChanged != null)
            {
                if (updated)
                {
                    ScheduleChanged();
                }
            }
        }

        public void Shutdown()
        {
        }
    }
}
