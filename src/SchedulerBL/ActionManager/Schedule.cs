using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Solution.InferenceEngineCore.Reasoners;
using Solution.ServiceCore.Actions;
using Solution.ServiceCore.Contracts;
using Solution.ServiceCore.Helpers;
using Solution.ServiceCore.Synchronization;
using Solution.ServiceCore.Wcf;
using Solution.Types.CommandXME;
using Solution.Types.InferenceEngine.Enums;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using Solution.Types.InferenceEngine;
using Solution.Types.Logger;
using Solution.Types.Time;
using VAIOCareToolkit.App;
using VAIOCareToolkit.PubSub;

namespace Solution.SchedulerBL.ActionManager
{
    /// <summary>
    /// Schedule class will create Diagnostic tasks and run them on a regular basis.
    /// </summary>
    [Export(typeof(ISchedule))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class Schedule : Observable, ISchedule
    {
        #region private variables

        /// <summary>
        /// A single static lock guards every collection here. Monitor locks are re-entrant, so the
        /// nested locked calls on the same thread do not deadlock.
        /// </summary>
        private static readonly object ExecutionLock = new object();

        private readonly LoggerEx _logger = LoggerEx.Instance;
        /// <summary>
        /// This is the lead time beyond which pending diagnostics are persisted; see
        /// PersistInfrequentDiagnosticSchedules.
        /// </summary>
        private readonly TimeSpan _longScheduleDuration = new TimeSpan(2, 0, 0); 

        //List of all the diagnostics in order of original scheduling
        private readonly List<DiagnosticAction> _masterDiagnosticsList;

        /// <summary>
        /// SortedList keys must be unique, so diagnostics due at the same time share one list under
        /// that key.
        /// </summary>
        private readonly SortedList<DateTime, List<DiagnosticAction>> _pendingDiagnostics;
        /// <summary>
        /// One action per time. SortedList.Add throws ArgumentException if two generic actions
        /// compute the same next event time.
        /// </summary>
        private readonly SortedList<DateTime, GenericScheduledAction> _pendingGenericActions;
        private readonly List<DiagnosticAction> _runningDiagnosticsQueue;
        private readonly List<GenericScheduledAction> _runningGenericQueue;
        private readonly ScheduleInfoWcf _scheduleInfoWcf;

        #endregion

        /// <summary>
        /// Start date to be used for dependent actions (i.e. some time
        /// after the user was considered idle)
        /// </summary>
        private DateTime _startDateTime;

        //Restrained diagnostics filpped by IAskForFeedback==true status and list of DiagnosticAction's recalled by running 
        private readonly Dictionary<DiagnosticAction, DateTime> _restrainDiagnostics;

        /// <summary>
        /// Default constructor
        /// </summary>
        public Schedule()
        {
            // Reference time for entry times computed in AddDiagnosticsToSchedule.
            // BeginUpdateSchedule resets it.
            _startDateTime = DateTime.UtcNow;
            _masterDiagnosticsList = new List<DiagnosticAction>();
            PersistedDiagnosticsList = new List<string>();
            _pendingDiagnostics = new SortedList<DateTime, List<DiagnosticAction>>();
            _runningDiagnosticsQueue = new List<DiagnosticAction>();
            _pendingGenericActions = new SortedList<DateTime, GenericScheduledAction>();
            _runningGenericQueue = new List<GenericScheduledAction>();
            // The handler is attached to a static event, so that event keeps this instance
            // reachable.
            ScheduleInfoWcf.OnStartSynchronization += StartSynchronization;
            _scheduleInfoWcf = new ScheduleInfoWcf();
            _restrainDiagnostics = new Dictionary<DiagnosticAction, DateTime>();
        }

        /// <summary>
        /// Holds Knowledge Ids with their first three characters removed. Ids shorter than three
        /// characters make Substring throw.
        /// </summary>
        public List<String> PersistedDiagnosticsList { private set; get; }

        /// <summary>
        /// Returns the list of generic schedules.
        /// </summary>
        public SortedList<DateTime, GenericScheduledAction> PendingGenericActions
        {
            get { return _pendingGenericActions; }
        }

        /// <summary>
        /// Returns the list of diagnostic schedules.
        /// </summary>
        public SortedList<DateTime, List<DiagnosticAction>> PendingDiagnostics
        {
            // Returns the live internal collection, not a copy.
            get { return _pendingDiagnostics; }
        }

        /// <summary>
        /// Returns the list of restrained diagnostics.
        /// </summary>
        public Dictionary<DiagnosticAction, DateTime> RestrainDiagnostics
        {
            get { return _restrainDiagnostics; }
        }

        /// <summary>
        /// Returns a list of running diagnostics
        /// </summary>
        public List<DiagnosticAction> RunningDiagnosticsQueue
        {
            get { return _runningDiagnosticsQueue; }
        }
        
        /// <summary>
        /// When null, HasPendingFeedback returns false, so every diagnostic runs without any
        /// feedback check.
        /// </summary>
        public ISolutionInferenceEngine InferenceEngine { get; set; }

        /// <summary>
        /// Add diagnostic to the scheduled tasked list.
        /// If a task already exist under entry time, the new task is added like a child collection.
        /// </summary>
        /// <param name="action">Diagnostic task to be scheduled.</param>
        /// <param name="isInitialCreation">If the diagnostic is being requested to be scheduled for the first time</param>
        public void AddDiagnosticsToSchedule(DiagnosticAction action, Boolean isInitialCreation = false)
        {
            lock (ExecutionLock)
            {
                //test if the diagnostic is on demand
                if (action.Knowledge.LifeCycle == DiagnosticLifeCycle.OnDemand)
                {
                    // Only the first OnDemand diagnostic with a given Id bypasses timing and
                    // returns here. A later one with the same Id falls through and is scheduled by
                    // time.
                    if (_masterDiagnosticsList.All(d => d.Knowledge.Id != action.Knowledge.Id))
                    {
                        _masterDiagnosticsList.Add(action);
                        return;
                    }
                }

                //only the diagnostics of daily, weekly or monthly schedule type can be added to the schedule
                DateTime entryTime = CalculateDiagnosticEntryTime(_startDateTime, action, isInitialCreation);
                AddDiagnosticsToTaskList(action, entryTime);

                ScheduleDataPacket sdp = new ScheduleDataPacket();
                sdp.AddRange ( new[] { new ScheduleData() { AskForFeedbackOn = null, Id = action.Knowledge.Id, NextRunOn = entryTime } });
                _scheduleInfoWcf.SendScheduleData(sdp);
            }   
        }

        /// <summary>
        /// Add diagnostic from persisted database
        /// </summary>
        /// <param name="action">Diagnostic task to be scheduled.</param>
        /// <param name="runOn">Time to be schedule.</param>
        public void AddPersistedDiagnosticSchedule(DiagnosticAction action, DateTime runOn)
        {
            lock (ExecutionLock)
            {
                AddDiagnosticsToTaskList(action , runOn);
                PersistedDiagnosticsList.Add(action.Knowledge.Id.Substring(3));
            }
        }

        #region worker methods

        /// <summary>
        /// This method is called by the timer thread and it passes new tasks
        /// to the appropriate executers
        /// </summary>
        public void RunWorkers()
        {
            // One timestamp serves as the cutoff for both diagnostics and generic actions in this
            // tick.
            DateTime now = DateTime.UtcNow;

            // executed scheduled diagnostics first
            ExecuteScheduledDiagnostics(now);

            // executed scheduled generic actions second
            ExecuteScheduledGenericActions(now);

            // notify DataSources to refresh
            OnPropertyChanged("PendingDiagnostics");
            OnPropertyChanged("RunningDiagnosticsQueue");
            OnPropertyChanged("PendingGenericActions");
            OnPropertyChanged("RunningGenericQueue");
        }

        /// <summary>
        /// Shutdown all currently running diagnostics.
        /// </summary>
        public void Shutdown()
        {
            // gracefully shutdown all currently running diagnostics
            lock (ExecutionLock)
            {
                _logger.Trace(">> Schedule.Shutdown()");
                _logger.Trace("   Shutdown signalled - sending termination to all running objects!");
                // Only diagnostics are terminated here. Generic queues and the master list are
                // left as they are.
                foreach (DiagnosticAction d in RunningDiagnosticsQueue)
                {
                    _logger.Trace("      Terminating {0}", d.Knowledge.Title);
                    
                    if (d.SynchronizationObject != null)
                        d.SynchronizationObject.Abort();

                    if (d.ActionExecution != null)
                        d.ActionExecution.Shutdown();
                }
                RunningDiagnosticsQueue.Clear();
                _logger.Trace("   Running queue is cleared.");

                _logger.Trace("   Sending termination to all queued objects!");
                // Pending diagnostics have not started yet, so they get Shutdown but no Abort.
                foreach (KeyValuePair<DateTime, List<DiagnosticAction>> coll in PendingDiagnostics)
                {
                    foreach (DiagnosticAction d in coll.Value)
                    {
                        _logger.Trace("      Shutting down {0}", d.Knowledge.Title);
                        if (d.ActionExecution != null)
                            d.ActionExecution.Shutdown();
                    }
                }
                PendingDiagnostics.Clear();
                RestrainDiagnostics.Clear();
                _logger.Trace("   Pending queue is cleared.");
                _logger.Trace("<< Schedule.Shutdown()");
            }
        }

        /// <summary>
        /// Generic action to be scheduled to run at the time calculated when it was
        /// supplied to the scheduler, once scheduled it can not be rescheduled.
        /// Once a time has passed, if it is a re-occuring event, then it will be
        /// scheduled to run at the next automatically when the next event is calculated 
        /// (based on states and actions taken).
        /// </summary>
        /// <param name="action">Action that was scheduled to run at given time.</param>
        public void AddGenericTaskToSchedule(GenericScheduledAction action)
        {
            lock (ExecutionLock)
            {
                DateTime entryTime = action.CalculateNextEvent();
                // Throws if another generic action is already pending at exactly this time.
                PendingGenericActions.Add(entryTime, action);

                ScheduleDataPacket sdp = new ScheduleDataPacket();
                // Generic actions report their time in AskForFeedbackOn rather than NextRunOn, the
                // same as in StartSynchronization.
                sdp.AddRange ( new[] { new ScheduleData() { AskForFeedbackOn = entryTime, Id = action.Name } });
                _scheduleInfoWcf.SendScheduleData(sdp);
            }
        }

        /// <summary>
        /// Clear all pending and restrained diagnostics.
        /// </summary>
        public void ClearDiagnostics()
        {
            lock (ExecutionLock)
            {
                PendingDiagnostics.Clear();
                RestrainDiagnostics.Clear();
            }
        }

        public void UpdatePersistedSchedules(List<ScheduleKnowledge> persistedSchedule)
        {
            lock (ExecutionLock)
            {

                // A cross join of the master list and the persisted entries matched on Id.
                // Persisted entries with no diagnostic in the master list are ignored.
                var currentSchedulesDates = _masterDiagnosticsList.SelectMany(m => persistedSchedule, (m, p) => new { m, p })
                                                   .Where(d => d.m.Knowledge.Id == d.p.Id)
                                                   .Select(d => new { Diagnostic = d.m, RunOn = d.p.RunOn }).ToList();
                foreach (var scheduleDiagnostic in currentSchedulesDates)
                {
                    AddDiagnosticsToTaskList(scheduleDiagnostic.Diagnostic, scheduleDiagnostic.RunOn);
                }
            }
        }

        public void BeginUpdateSchedule(List<DiagnosticAction> newDiagnostics)
        {
            lock (ExecutionLock)
            {
                _startDateTime = DateTime.UtcNow;

                // Determine which diagnostics are not in the original schedule,
                // so that they are started for the first time.
                IEnumerable<DiagnosticAction> oldSchedule = newDiagnostics.Where(n => _masterDiagnosticsList.All(d => d.Knowledge.Id != n.Knowledge.Id)).ToList();

                //Clear the masterdiagnostics list.
                _masterDiagnosticsList.Clear();
                _pendingDiagnostics.Clear();
                _restrainDiagnostics.Clear();

                // Persisted entries whose Ids are not in the new set are deleted.
                CleanPersistedDiagnostics(newDiagnostics.Select(d => d.Knowledge.Id).ToList());

                // The remote schedule view is cleared before the new set is re-sent item by item
                // below.
                _scheduleInfoWcf.SendClearScheduleData();

                // Now add diagnostics to schedule
                foreach (DiagnosticAction diag in newDiagnostics)
                {
                    // Contains compares DiagnosticAction instances, which match here because the
                    // list above was drawn from newDiagnostics itself.
                    AddDiagnosticsToSchedule(diag,oldSchedule.Contains(diag));
                }
            }
        }

        public void CleanPersistedDiagnostics(IEnumerable<String> newDiagnostics)
        {
            lock (ExecutionLock)
            {
                // Except uses set semantics, so duplicates collapse. For example, persisted
                // {"123","456"} with new Ids {"sc:123"} gives {"sc:456"}.
                List<String> toDelete = PersistedDiagnosticsList.Except(newDiagnostics.Select(d => d.Substring(3))).Select(d => String.Format("sc:{0}", d)).ToList();
                ClearPersistedDiagnostics(toDelete);
            }
        }


        public void ClearPersistedDiagnostics(IEnumerable<String> ids)
        {
            lock (ExecutionLock)
            {
                // Adds the "sc:" prefix only where it is absent, so passing already-prefixed ids
                // is harmless.
                var idList = ids.Select(i => i.StartsWith("sc:") ? i : String.Format("sc:{0}",i)).ToList();
                // An empty list publishes nothing.
                if (idList.Count == 0) return;

                _logger.Debug(">> ClearPersistedDiagnostics()");
                idList.ForEach(d => _logger.Debug("   Removing: {0}", d));

                var pubsub = new CrossPluginCommandXME()
                    {
                        Command = "DeleteEntriesFromPersistedList",
                        Data =  idList
                    };
                CrossModuleCommunication<CrossPluginCommandXME>.Publish(pubsub);
                _logger.Debug("<< ClearPersistedDiagnostics()");
            }
        }

        public void ExecuteOnDemandSchedules()
        {
            lock (ExecutionLock)
            {
                // OnDemand diagnostics run regardless of time but still pass the feedback check.
                List<DiagnosticAction> onDemandActions = _masterDiagnosticsList.Where(d => d.Knowledge.LifeCycle == DiagnosticLifeCycle.OnDemand).ToList();
                ExecuteDiagnosticsInList(onDemandActions);
            }
        }

        /// <summary>
        /// Persist any infrequently occuring diagnostics scheduled more than 2 hours ahead
        /// </summary>
        public void PersistInfrequentDiagnosticSchedules()
        {
            lock (ExecutionLock)
            {
                if (_pendingDiagnostics.Count == 0) return;  

                // Only entries due more than 2 hours from now that are not already persisted
                // qualify. With now at 10:00, a key of 12:30 qualifies, while 11:59 and exactly
                // 12:00 do not.
                var infrequentSchedules = _pendingDiagnostics.SelectMany(coll => coll.Value, (coll, diag) => new { coll, diag })
                                                             .Where(d => d.coll.Key - DateTime.UtcNow > _longScheduleDuration && !PersistedDiagnosticsList.Contains(d.diag.Knowledge.Id.Substring(3)))
                                                             .Select(d => new ScheduleKnowledge() { RunOn = d.coll.Key, Id = d.diag.Knowledge.Id }).ToList();
                // Nothing fit the criteria.
                if (!infrequentSchedules.Any()) return;

                var pubsub = new CrossPluginCommandXME()
                             {
                                 Command = "AssertSchedule",
                                 Data = infrequentSchedules,
                                 EventTarget = "Solution.InferenceEngineBL"
                             };
                CrossModuleCommunication<CrossPluginCommandXME>.Publish(pubsub);
                // Recording the ids locally keeps the next call from publishing the same schedules
                // again.
                infrequentSchedules.ForEach(d => PersistedDiagnosticsList.Add(d.Id.Substring(3)));
            }
        }

        #endregion

        #region helper methods
        
        /// <summary>
        /// Process diagnostic schedule event and send all required work to execution level.
        /// </summary>
        /// <param name="utcNow">Current date/time to use.</param>
        private void ExecuteScheduledDiagnostics(DateTime utcNow)
        {
            lock (ExecutionLock)
            {
                // Restrained diagnostics whose time has passed go back into pending before runList
                // is built, so they can run in this same pass.
                IsTimeToExecuteDiagnosticAfterUserFeedbackNo();

                // ToList takes a snapshot, so later changes to _pendingDiagnostics during
                // execution do not affect this run.
                List<DiagnosticAction> runList = _pendingDiagnostics.Where(k => k.Key <= utcNow).SelectMany(kvp => kvp.Value).ToList();

                if (runList.Count > 0)
                    _logger.Trace(">> Schedule.ExecuteScheduledDiagnostics()");
                else
                    return;

                // Diagnostics that run are no longer far-future entries, so their persisted ids
                // are dropped locally.
                foreach (string id in runList.Select(action => action.Knowledge.Id.Substring(3)).Where(id => PersistedDiagnosticsList.Contains(id)))
                    PersistedDiagnosticsList.Remove(id);

                if (runList.Count > 0)
                    _logger.Debug("   Executing {0} diagnostics", runList.Count);
                ExecuteDiagnosticsInList(runList);

                // Every due key is dropped, including diagnostics held back by pending feedback.
                // Those kept for explicit feedback survive only through the restrain list.
                var timesToRemove = _pendingDiagnostics.Where(k => k.Key <= utcNow).Select(kvp => kvp.Key).ToList();

                if (runList.Count > 0)
                    _logger.Debug("   Listed diagnostics removed from pending queue");
                foreach (DateTime key in timesToRemove)
                {
                    if (_pendingDiagnostics.ContainsKey(key))
                        _pendingDiagnostics.Remove(key);
                }

                if (runList.Count > 0)
                    _logger.Trace("<< Schedule.ExecuteScheduledDiagnostics()");
            }
        }

        /// <summary>
        /// Execute the specified diagnostics in the provided list
        /// </summary>
        /// <param name="runList">Diagnostics to run</param>
        protected virtual void ExecuteDiagnosticsInList(IEnumerable<DiagnosticAction> runList)
        {
            FeedbackType feedbackType = FeedbackType.None;

            //execute all diagnostics found
            foreach (DiagnosticAction action in runList)
            {
                // Reset for each action so the previous action's feedback type cannot carry over.
                feedbackType = FeedbackType.None;

                // True means the diagnostic is held back and not executed in this pass.
                if (!HasPendingFeedback(action, ref feedbackType))
                {
                    AskPowerShellAction("DiagnosticScriptExecution", action);
                    _runningDiagnosticsQueue.Add(action);
                    _logger.Debug("   Diagnostic {0} added to running queue.", action.Knowledge.Title);
                }
                else
                {
                    try
                    {
                        if (feedbackType == FeedbackType.Explicit) 
                        {
                            // Restraint applies only if a diagnostic with the same Id is still
                            // pending. OnDemand actions are never in pending, so they are never
                            // restrained.
                            var combinedList = _pendingDiagnostics.SelectMany(coll => coll.Value, (coll, diag) => new { coll, diag });
                            var matchingDiagnostic = combinedList.Where(d => action.Knowledge.Id.Equals(d.diag.Knowledge.Id)).ToList();
                            var restrainDiags = matchingDiagnostic.Select(d => d.diag).ToList();
                            if (restrainDiags.Any())
                            {

                                _logger.Trace("   Diagnostic {0} added to restrain list", action.Knowledge.Title);
                                DateTime nextEventTime = CalculateDiagnosticEntryTime(DateTime.UtcNow, action, false);

                                // Matching by Id keeps one restrain entry per diagnostic. An
                                // existing key is kept and only its time is updated.
                                var preDiagnostic = _restrainDiagnostics.Keys.Where(item => item.Knowledge.Id.Equals(action.Knowledge.Id)).FirstOrDefault();
                                if (preDiagnostic != null)
                                {
                                    _restrainDiagnostics[preDiagnostic] = nextEventTime;
                                }
                                else
                                {
                                    _restrainDiagnostics.Add(action, nextEventTime);
                                }
                            }

                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and swallowed so the remaining actions in the
                        // list are still processed.
                        _logger.Debug("   IExecuteDiagnosticsInList add restrain list has exception" + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// to check if the diagnostic is being displayed to user everyday when user click NO
        /// 
        /// </summary>
        private void IsTimeToExecuteDiagnosticAfterUserFeedbackNo()
        {
            FeedbackType feedbackType = FeedbackType.None;
            
            try
            {
                var utcNow = DateTime.UtcNow;

                // Snapshot with ToList, because the loop removes entries from
                // _restrainDiagnostics, and changing a Dictionary while enumerating it throws.
                List<DiagnosticAction> restrainExpireDiagnostics = _restrainDiagnostics.Where(k => k.Value <= utcNow ).Select(kvp => kvp.Key).ToList();

                foreach (DiagnosticAction action in restrainExpireDiagnostics)
                {
                    _logger.Debug("   IsTimeToExecuteDiagnosticAfterUserFeedbackNo :" + action.Knowledge.Id);
                    feedbackType = FeedbackType.None;
                    if (!HasPendingFeedback(action, ref feedbackType))
                    {
                        List<DiagnosticAction> pendingList = _pendingDiagnostics.SelectMany(kvp => kvp.Value).ToList();
                        // If the same Id is already pending, the restrain entry stays and is
                        // checked again on the next pass.
                        if (!pendingList.Where(d => d.Knowledge.Id.Equals(action.Knowledge.Id)).Any())
                        {
                            // The key is the expired restrain time, which is not later than now,
                            // so the diagnostic counts as due at once.
                            if (!_pendingDiagnostics.ContainsKey(_restrainDiagnostics[action]))
                            {
                                _pendingDiagnostics.Add(_restrainDiagnostics[action], new List<DiagnosticAction>());
                            }

                            _pendingDiagnostics[_restrainDiagnostics[action]].Add(action);
                            _logger.Debug("   IsTimeToExecuteDiagnosticAfterUserFeedbackNo add restrain diagnostic to pending diagnostics list :" + action.Knowledge.Id);
                            
                            if (_restrainDiagnostics.ContainsKey(action))
                            {
                                _restrainDiagnostics.Remove(action);
                                _logger.Debug("   IsTimeToExecuteDiagnosticAfterUserFeedbackNo remove diagnostic from restrain list : " + action.Knowledge.Id);
                            }
                        }

                    }
                    else 
                    {
                        // Feedback is still outstanding, so the restraint is pushed forward by one
                        // interval from now.
                        DateTime nextEventTime = CalculateDiagnosticEntryTime(DateTime.UtcNow, action, false);

                        var theDiagnostic = _restrainDiagnostics.Keys.Where(item => item.Knowledge.Id.Equals(action.Knowledge.Id)).FirstOrDefault();
                        if (theDiagnostic != null)
                        {
                            _restrainDiagnostics[theDiagnostic] = nextEventTime;
                        }
                        
                        _logger.Debug("   IsTimeToExecuteDiagnosticAfterUserFeedbackNo update next run time : " + nextEventTime.ToString());
                        
                    }

                }
            }
            catch (Exception e)
            {
                // The first exception ends the whole pass. Entries not yet handled are retried on
                // the next timer tick.
                _logger.Debug("   IsTimeToExecuteDiagnosticAfterUserFeedbackNo has exception : " + e.Message);
            }
        }

        /// <summary>
        /// to check if an cloud-driven diagnostic exist in  Inference Engine Diagnostics list
        /// </summary>
        /// <param name="inferenceEngine"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        private bool IsTheDiagnosticMissingFromTheInferencesDiagnosticList(ISolutionInferenceEngine inferenceEngine, DiagnosticAction action)
        {
             // A diagnostic the inference engine does not list makes HasPendingFeedback return
             // true, so it is not run.
             var matched = inferenceEngine.Diagnostics.FirstOrDefault(p => p.Id.Equals(action.Knowledge.Id));
             if (matched == null)
                 return true;
             else
                 return false;
        }

        /// <summary>
        /// 1 - Is that diagnostic inferenced with an Explict Feedback, and has pending user input
        /// 2 - Is that diagnostic inferenced with an Inferred Feedback, and time has expired to ask user for input
        /// 3 - Do we have pending diagnostics
        /// </summary>
        /// <param name="action">The diagnostic to check</param>
        /// <returns>If the diagnostic needs further processing</returns>
        private bool HasPendingFeedback(DiagnosticAction action, ref FeedbackType feedbackType)
        {

            // Logged on every call, once per diagnostic checked.
            _logger.Info("   Initializing inference engine  & knowledge.", LoggerEx.LoggingFilter.Content);

            //This is a new Diagnostic execuation condition (#3), must check
            if (InferenceEngine == null)
                return false;

            //Set default type to none...
            feedbackType = FeedbackType.None;

            //This is a new Diagnostic execuation condition (#4), must check
            if (IsTheDiagnosticMissingFromTheInferencesDiagnosticList(InferenceEngine, action))
                return true;

            // Only the first symptom Id and the first problem that contains it are considered.
            string symptom = action.Knowledge.GeneratesSymptomIds.FirstOrDefault();
            if (symptom == null)
                return false;

            ProblemKnowledge problem = InferenceEngine.AllProblems.FirstOrDefault(p => p.SymptomIds.Contains(symptom));
            if (problem == null)
                return false;

            // Missing feedbacks are in the asserted..., so no need to check if currsor passed
            // Only check if the feedback is ours...
            List<MissingFeedbackKnowledge> missingFb = InferenceEngine.Agent.MissingFeedbacks.Where(fb => fb.Problem.Equals(problem.Id)).ToList();
            // Any missing explicit feedback for the problem always yields true, so the diagnostic
            // is held, whether or not the ask time has passed.
            if (missingFb.Any())
            {
                feedbackType = FeedbackType.Explicit;
                
                //Once it's missing (awaiting user interaction, after delay has passed, then set the rule to trigger)
                if (DateTime.Now > TerraDateTime.ToLocalTime(missingFb[0].AskForFeedbackOn)) // Diagnostic time for feedback
                {
                    // DateTime.Now is compared with a value converted to local time, so both sides
                    // of the check are local.
                    InferenceEngine.UpdateInferences(""); // resend diag scheduling...
                    //Diagnostic is already updated its asking time for feedback... just return true.... thus the diag
                    //gets executed and makes the cursor move forward to the next knowledge execution...
                }

                return true;
            }

            //If same cycle/problem remains in inferred false, then skip...
            var inferred = InferenceEngine.Agent.InferredFeedbacks.FirstOrDefault(fb => fb.Problem.Equals(problem.Id));
            if (inferred == null)
                return false;
            
            var inferredFB = InferenceEngine.Agent.InferredFeedbacks.Where(fb => fb.Problem.Equals(problem.Id)).ToList();
            //Inferred time is yes
            if (inferredFB.Any() && DateTime.Now > TerraDateTime.ToLocalTime(inferredFB[0].AskForFeedbackOn))// Diagnostic is ready to be run...
            {
                // The inferred feedback will be considered cleared if we just skip this diagnositc, 
                // thus the infereed feedback will always no longer impact this preference...
                InferenceEngine.RetractContextWithSubjectId(inferredFB[0].Id);
                InferenceEngine.UpdateInferences(""); // resend diag scheduling...
                                                      //Diagnostic is already updated its asking time for feedback... just return false.... thus the diag
                                                      //gets never executed bacause the inferfed pref is no more effective after the retract...
                return false;
            }

            // The inferred feedback has not expired yet, so the diagnostic stays held.
            feedbackType = FeedbackType.Inferred;
            return true;
        }

        /// <summary>
        /// Process Generic Action schedule event.
        /// </summary>
        /// <param name="utcNow">Current date/time to use.</param>
        private void ExecuteScheduledGenericActions(DateTime utcNow)
        {
            lock (ExecutionLock)
            {
                // Snapshot with ToList, because entries are removed inside the loop.
                List<KeyValuePair<DateTime, GenericScheduledAction>> similar = _pendingGenericActions.Where(kvp => kvp.Key <= utcNow).ToList();

                foreach (var kvp in similar)
                {
                    _logger.Debug("   Found {0} generic actions", similar.Count);
                    // The action is removed from pending before Execute;
                    // ReinstateScheduledGenericAction re-adds it at its next event time.
                    _pendingGenericActions.Remove(kvp.Key);
                    _runningGenericQueue.Add(kvp.Value);
                    kvp.Value.Execute(ReinstateScheduledGenericAction);
                    _logger.Debug("   Generic action {0} added to running queue.", kvp.Value);
                }
            }
        }

        /// <summary>
        /// Send a request to a generic plugin, describing the Diagnostic or action to be executed.
        /// </summary>
        /// <param name="type">Request type (diagnostic or action)</param>
        /// <param name="action">The diagnostic to be run</param>
        private void AskPowerShellAction(string type, object action)
        {
            _logger.Debug(">> Schedule.AskPowerShellAction");

            Action<BaseSynchronizationObject> cb = ReinstateScheduledDiagnostic;

            var plugin = new CrossPluginActionCommandXME()
                         {
                             Command = type,
                             Data = action,
                             EventTarget = "Solution.PowerShellBL",
                             SyncObjectAction = cb
                         };
            // Ask requires a callback even though SyncObjectCallback does nothing. Completion is
            // handled through SyncObjectAction.
            CrossModuleCommunication<CrossPluginActionCommandXME>.Ask(plugin, SyncObjectCallback);
            _logger.Debug("<< Schedule.AskPowerShellAction");
        }

        /// <summary>
        /// Command Callback - Unused but required to call plugin action
        /// </summary>
        /// <param name="data"></param>
        private void SyncObjectCallback(CrossModuleCallbackData[] data)
        {
        }

        /// <summary>
        /// Synchronization callback method for generic actions.
        /// </summary>
        /// <param name="action">GenericScheduledAction implementation class.</param>
        public void ReinstateScheduledGenericAction(GenericScheduledAction action)
        {
            lock (ExecutionLock)
            {
                // Removed from the running queue before being rescheduled, so the action is never
                // in both queues.
                _runningGenericQueue.Remove(action);
                AddGenericTaskToSchedule(action);
            }
        }

        /// <summary> 
        /// Common code
        /// Add diagnostics to SortedList of diagnostics to be scheduled.
        /// If entry time already exist, new diagnostic will be add to the existing time.
        /// </summary>
        /// <param name="action">Diagnostic to be scheduled.</param>
        private void AddDiagnosticsToTaskList(DiagnosticAction action, DateTime entryTime)
        {
            lock (ExecutionLock)
            {
                // Membership is checked by instance, so a different instance with the same Id is
                // added again.
                if (!_masterDiagnosticsList.Contains(action))
                {
                    _masterDiagnosticsList.Add(action);
                }

                _logger.Trace(">> Schedule.AddDiagnosticsToTaskList()");

                if (_pendingDiagnostics.ContainsKey(entryTime) == false)
                {
                    _pendingDiagnostics.Add(entryTime, new List<DiagnosticAction>());
                    // This runs only when a new time bucket is created, and before the action is
                    // added at 689. The action itself is therefore persisted by a later call, such
                    // as the one at 762.
                    PersistInfrequentDiagnosticSchedules();
                }

                _pendingDiagnostics[entryTime].Add(action);

                ScheduleDataPacket sdp = new ScheduleDataPacket();
                sdp.AddRange ( new[] { new ScheduleData() { AskForFeedbackOn = null, Id = action.Knowledge.Id, NextRunOn = entryTime } });
                _scheduleInfoWcf.SendScheduleData(sdp);

                OnPropertyChanged("PendingDiagnostics");

                _logger.Debug("   Action added to scheduled task list: {0} (next run in {1})", action.Knowledge.Title, entryTime - DateTime.UtcNow);
                _logger.Trace("<< Schedule.AddDiagnosticsToTaskList()");
            }
        }


        /// <summary>
        /// Calculates the next date/time for a diagnostic to run based on the schedule type.
        /// </summary>
        /// <param name="reference">The time reference at which we begin to calculate the next diagnostic occurance</param>
        /// <param name="action">The diagnostic executing / to be scheduled.</param>
        /// <param name="isInitialCreation">If the diagnostic is being requested to be scheduled for the first time</param>
        /// <returns>DateTime value of next diagnostic run.</returns>
        private static DateTime CalculateDiagnosticEntryTime(DateTime reference, DiagnosticAction action, Boolean isInitialCreation)
        {
            TimeSpan durationToAdd = new TimeSpan(action.IntervalDays, action.IntervalHours, action.IntervalMinutes, action.IntervalSeconds);
            
            // On first creation only DelaySeconds counts and the interval is ignored. A delay of
            // 90 normalizes to 1 min 30 s.
            if( isInitialCreation )
                durationToAdd = new TimeSpan(0, 0, action.DelaySeconds);

            DateTime entryTime = reference + durationToAdd;

            // Dropping the sub-second part makes actions computed within the same second share one
            // SortedList key, so they land in one bucket instead of throwing on a duplicate key.
            // It also forces the kind to Utc whatever the reference's kind. For example,
            // 10:15:42.873 becomes 10:15:42 UTC.
            return new DateTime(entryTime.Year, entryTime.Month, entryTime.Day, entryTime.Hour, entryTime.Minute, entryTime.Second, DateTimeKind.Utc);
        }

        /// <summary>
        /// Reinstate a completed DiagnosticAction so that it may be rerun at the next schedule event.
        /// </summary>
        /// <param name="sync">The result object of executing a DiagnosticAction.</param>
        private void ReinstateScheduledDiagnostic(BaseSynchronizationObject sync)
        {
            _logger.Trace(">> Schedule.ReinstateScheduledDiagnostic()");
        
            lock(ExecutionLock)
            {
                // Synchronization objects of any other type are ignored.
                var actionSync = sync as ActionSynchronizationObject<DiagnosticActionKnowledge>;

                if (actionSync != null)
                {
                    var action = actionSync.Action as DiagnosticAction;
                    if (action == null)
                        return;

                    _logger.Debug("   Action {0} signalled complete.", action.Knowledge.Title);

                    // Results are published before the action is rescheduled.
                    InferSymptomFound(actionSync, action);

                    _logger.Debug("   Removing Action {0} from Running Queue.", action.Knowledge.Title);
                    RunningDiagnosticsQueue.Remove(action);

                    //OnDemand diagnostics are not rescheduled upon completion
                    if (_masterDiagnosticsList.Contains(action) && action.Knowledge.LifeCycle != DiagnosticLifeCycle.OnDemand)
                    {
                        _logger.Trace("   Diagnostic {0} added to pending list", action.Knowledge.Title);
                        DateTime entryTime = CalculateDiagnosticEntryTime(DateTime.UtcNow, 
                                                                          action, 
                                                                          false);

                        AddDiagnosticsToTaskList(action, entryTime);
                    }
                    else
                    {
                        _logger.Debug("   Diagnostic {0} removed from system", action.Knowledge.Title);
                    }

                    PersistInfrequentDiagnosticSchedules();
                }
            }
            
            _logger.Trace("<< Schedule.ReinstateScheduledDiagnostic()");
        }

        private void InferSymptomFound(ActionSynchronizationObject<DiagnosticActionKnowledge> sync, DiagnosticAction action)
        {
            bool symptomFound = false;

            // Results are treated as object[], and only the first element's text is parsed.
            // bool.TryParse accepts "True" or "false" case-insensitively, and anything else
            // defaults to false.
            if (sync.Results != null && ((object[])sync.Results).Any())
            {
                if (!bool.TryParse(((object[])sync.Results).First().ToString(), out symptomFound))
                {
                    symptomFound = false;
                    _logger.Error("Diagnostic {0} did not provide a bool as the first result! Defaulting to false.", action.Knowledge.ActionUri);
                }
            }
            else
            {
                _logger.Error("Diagnostic {0} did not provide any results! Defaulting to false.", action.Knowledge.ActionUri);
            }

            // if a resolved sympton is triggered, save anote to context, to trigger cloud notification for previously 
            // unresolved event...
            if (action.Knowledge.LifeCycle == DiagnosticLifeCycle.ResolvedSymptom)
            {
                // For ResolvedSymptom diagnostics, a note is saved only when the symptom was
                // found.
                if (symptomFound == true)
                {
                    var resolved = new ResovledSolutionReasoner();
                    resolved.SaveNoteToContext(action.Knowledge.Id);
                }
            }

            var payload = new PowerShellExecutionResultPayload
                              {
                                  Knowledge = action.Knowledge,
                                  Exceptions = sync.Exceptions
                              };
            var pubsub = new CrossPluginCommandXME()
                         {
                             Command = "AssertDiagnosticResult",
                             Data = payload,
                             Parameter = symptomFound.ToString()
                         };
            CrossModuleCommunication<CrossPluginCommandXME>.Publish(pubsub);
        }

        private void StartSynchronization(object sender, EventArgs e)
        {
            ScheduleDataPacket sdp = new ScheduleDataPacket();

            // The packet is built under the lock but sent after it is released, so the WCF call
            // does not hold ExecutionLock.
            lock (ExecutionLock)
            {
                sdp.AddRange(PendingDiagnostics.SelectMany(diagnosticGroup => diagnosticGroup.Value,
                    (diagnosticGroup, action) => new ScheduleData()
                    {
                        Id = action.Knowledge.Id, NextRunOn = diagnosticGroup.Key
                    }));

                sdp.AddRange(PendingGenericActions.Select(genericScheduledAction => new ScheduleData()
                {
                    Id = genericScheduledAction.Value.Name, AskForFeedbackOn = genericScheduledAction.Key
                }));

            }

            _scheduleInfoWcf.SendScheduleData(sdp);
        }
        #endregion
    }
}
