/*
 * Tests the scheduler module through a ModuleHarness that each test creates and disposes. A test
 * fills harness.Knowledge, which is what the module is handed when it asks for diagnostics, and
 * then publishes a bus command such as InferenceEngineInitialized, KnowledgeStoreUpdated, Solve or
 * shutdownapp. Worker cycles run either by hand, with Schedule.RunWorkers on the test thread, or
 * on the activity timer once its interval is shortened. harness.Complete finishes a run. The
 * asserts then read the pending times, the running queue, the started runs, the bus and a WCF
 * ScheduleClient.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Solution.ServiceCore.Actions;
using Solution.ServiceCore.Helpers;
using Solution.Types.InferenceEngine.Enums;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using Xunit;
using static SchedulerTests.ModuleHarness;

namespace SchedulerTests
{
    /// <summary>
    /// One test a job of the module, through the module as MEF composes it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Creating the harness alone must initialize the module and open its WCF host, because a
        /// client synchronizes before any command. InferenceEngineInitialized must then ask for
        /// diagnostics exactly once and push a packet to that client, even when the knowledge is
        /// empty.
        /// </summary>
        [Fact]
        public void Load_InitializeOpensTheWcfHostAndSubscribesToTheBus()
        {
            using (var harness = new ModuleHarness())
            {
                Assert.True(harness.Module.IsInitialized);
                using (var client = ScheduleClient.Synchronize())
                {
                    harness.Publish("InferenceEngineInitialized");

                    Assert.Equal(1, harness.DiagnosticsAsked);
                    Assert.True(client.Receives(c => c.Packets > 0));
                }
            }
        }

        [Fact]
        public void InferenceEngineInitialized_BuildsTheScheduleAndStartsTheTimer()
        {
            var before = DateTime.UtcNow;
            using (var harness = new ModuleHarness())
            {
                harness.Knowledge.Diagnostics.AddRange(new[]
                {
                    Diagnostic("sc:recurring", delaySeconds: 60),
                    Diagnostic("sc:ondemand", lifeCycle: DiagnosticLifeCycle.OnDemand),
                    Diagnostic("sc:nouri", actionUri: " "),
                    Diagnostic("sc:unhandled", actionUri: "ps:Get-Thing")
                });

                harness.Publish("InferenceEngineInitialized");

                // With a 60 s delay, the time must fall between before + 59 s and now + 60 s,
                // which leaves one second of slack. For example, with before at t and this line at
                // t + 2 s, any time from t + 59 s to t + 62 s passes.
                Assert.InRange(Assert.Single(harness.PendingTimes("sc:recurring")), before.AddSeconds(59), DateTime.UtcNow.AddSeconds(60));
                // The on-demand diagnostic waits for Solve, and the one with a blank ActionUri is
                // dropped. sc:unhandled has a ps: ActionUri that no composed plugin handles, so it
                // goes to UnhandledDiagnostics instead.
                Assert.Single(harness.Schedule.PendingDiagnostics);
                Assert.Equal(new[] { "sc:unhandled" }, harness.Builder.UnhandledDiagnostics.Select(d => d.Knowledge.Id));
                // Building the schedule is expected to start the activity timer at its default
                // interval of 5000.
                Assert.True(harness.ActionManager.IsRunning);
                Assert.Equal(5000, harness.ActionManager.ActivityTimerInterval);

                // A worker cycle that throws leaves the timer running: the due diagnostic is asked for again.
                harness.Started = run => { if (harness.Runs.Count == 1) throw new InvalidOperationException(); };
                harness.Schedule.AddDiagnosticsToSchedule(new DiagnosticAction(Diagnostic("sc:due")), true);
                // An interval of 10 makes the cycles follow each other quickly. SpinUntil returns
                // false after 10 s, which fails the assert.
                harness.ActionManager.ActivityTimerInterval = 10;
                Assert.True(SpinWait.SpinUntil(() => harness.Runs.Count > 1, 10000));
            }
        }

        [Fact]
        public void DueDiagnostic_RunsReportsItsResultAndIsRescheduledAfterItsInterval()
        {
            using (var harness = new ModuleHarness())
            {
                // ResolvedSymptom recurs like Recurring, and a found symptom on it is expected to
                // save a note for its id.
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:resolved", lifeCycle: DiagnosticLifeCycle.ResolvedSymptom));
                harness.Publish("InferenceEngineInitialized");

                // One cycle starts the due diagnostic. While it runs, it is neither pending nor
                // rescheduled.
                harness.Schedule.RunWorkers();
                Assert.Equal(new[] { "sc:resolved" }, harness.RunIds);
                Assert.Empty(harness.PendingTimes("sc:resolved"));

                var completed = DateTime.UtcNow;
                // true means the symptom was found; it reaches the bus as the Parameter "True" of
                // AssertDiagnosticResult.
                harness.Complete("sc:resolved", true);

                var result = Assert.Single(harness.PublishedAs("AssertDiagnosticResult"));
                Assert.Equal("True", result.Parameter);
                Assert.Equal("sc:resolved", ((PowerShellExecutionResultPayload)result.Data).Knowledge.Id);
                Assert.Equal(new[] { "sc:resolved" }, harness.Notes);
                // The next run comes one interval after completion, here one hour: from completed
                // + 3599 s, which is one second of slack, to now + 1 h.
                Assert.InRange(Assert.Single(harness.PendingTimes("sc:resolved")), completed.AddSeconds(3599), DateTime.UtcNow.AddHours(1));
                Assert.Empty(harness.Schedule.RunningDiagnosticsQueue);

                // A run that completes on the PowerShell module's thread while the worker cycle still holds the schedule.
                Thread completing = null;
                // Join(500) caps the cycle's wait, so the cycle can go on and release the schedule
                // even if Complete must wait for it. The completing.Join() below then waits
                // without a limit before the asserts.
                harness.Started = run => { completing = new Thread(() => harness.Complete("sc:fast", false)); completing.Start(); completing.Join(500); };
                harness.Schedule.AddDiagnosticsToSchedule(new DiagnosticAction(Diagnostic("sc:fast")), true);
                harness.Schedule.RunWorkers();
                completing.Join();
                // The run that completed mid-cycle must leave the running queue and be pending
                // exactly once, neither dropped nor doubled.
                Assert.Empty(harness.Schedule.RunningDiagnosticsQueue);
                Assert.Single(harness.PendingTimes("sc:fast"));
            }
        }

        [Fact]
        public void FeedbackGating_HoldsBackRetractsExpiredInferredAndSkipsUnlisted()
        {
            using (var harness = new ModuleHarness())
            {
                var waiting = Diagnostic("sc:waiting", interval: 1, unit: IntervalUnit.Seconds);
                var inferred = Diagnostic("sc:inferred");
                var bare = Diagnostic("sc:bare");
                bare.GeneratesSymptomIds.Clear();
                // The engine lists sc:orphan with another symptom: no problem shows the one it is scheduled with.
                var orphan = Diagnostic("sc:orphan");
                orphan.GeneratesSymptomIds[0] = "sy:other";
                // The schedule gets a fresh sc:orphan that keeps its own symptom, while the engine
                // holds the changed copy. sc:unlisted goes to the schedule but not to the engine.
                harness.Knowledge.Diagnostics.AddRange(new[] { waiting, inferred, Diagnostic("sc:unlisted"), bare, Diagnostic("sc:orphan") });
                var engine = new InferenceEngine(waiting, inferred, bare, orphan);
                // This feedback is due a day from now, so sc:waiting is expected to be held back.
                // The inferred feedback below was due a day ago, so it is expected to be retracted
                // and sc:inferred to run.
                engine.Agent.MissingFeedbacks.Add(new MissingFeedbackKnowledge { Id = "fb:waiting", Problem = "pr:waiting", AskForFeedbackOn = DateTime.UtcNow.AddDays(1) });
                engine.Agent.InferredFeedbacks.Add(new InferredFeedbackKnowledge { Id = "fb:inferred", Problem = "pr:inferred", AskForFeedbackOn = DateTime.UtcNow.AddDays(-1) });
                harness.Knowledge.InferenceEngine = engine;
                harness.Publish("InferenceEngineInitialized");

                harness.Schedule.RunWorkers();

                // The runs keep the knowledge's order, with sc:waiting held back and sc:unlisted
                // skipped.
                Assert.Equal(new[] { "sc:inferred", "sc:bare", "sc:orphan" }, harness.RunIds);
                Assert.Equal(new[] { "fb:inferred" }, engine.Retracted);
                Assert.Equal(new[] { "sc:waiting" }, harness.Schedule.RestrainDiagnostics.Keys.Select(d => d.Knowledge.Id));

                // With its feedback gone and 1.1 s slept, past its one-second interval, sc:waiting
                // is due again. The next cycle runs it and empties RestrainDiagnostics.
                engine.Agent.MissingFeedbacks.Clear();
                Thread.Sleep(1100);
                harness.Schedule.RunWorkers();

                Assert.Equal(new[] { "sc:inferred", "sc:bare", "sc:orphan", "sc:waiting" }, harness.RunIds);
                Assert.Empty(harness.Schedule.RestrainDiagnostics);
            }
        }

        [Fact]
        public void KnowledgeStoreUpdated_RebuildsTheScheduleAndRestoresPersistedEntries()
        {
            using (var harness = new ModuleHarness())
            {
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:old"));
                harness.Publish("InferenceEngineInitialized");
                var runOn = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The knowledge changes after the first build, so only the rebuild on
                // KnowledgeStoreUpdated can see sc:new and its persisted entry.
                harness.Knowledge.Diagnostics[0] = Diagnostic("sc:new", delaySeconds: 30);
                harness.Knowledge.PersistedSchedule.Add(new ScheduleKnowledge { Id = "sc:new", RunOn = runOn });

                harness.Publish("KnowledgeStoreUpdated");

                // Contains rather than Single lets sc:new hold another time, from its 30 s delay,
                // besides the restored persisted one.
                Assert.Equal(2, harness.DiagnosticsAsked);
                Assert.Empty(harness.PendingTimes("sc:old"));
                Assert.Contains(runOn, harness.PendingTimes("sc:new"));
                Assert.True(harness.ActionManager.IsRunning);
            }
        }

        [Fact]
        public void Solve_RunsTheOnDemandDiagnosticsOnce()
        {
            using (var harness = new ModuleHarness())
            {
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:ondemand", lifeCycle: DiagnosticLifeCycle.OnDemand));
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:recurring", delaySeconds: 60));
                harness.Publish("InferenceEngineInitialized");

                // Solve is expected to start the on-demand diagnostic at once, without a worker
                // cycle, while sc:recurring waits out its 60 s delay.
                harness.Publish("VAIOCareNavigation", "Solve");
                Assert.Equal(new[] { "sc:ondemand" }, harness.RunIds);

                // An on-demand diagnostic runs once per Solve: after it completes, it is not
                // rescheduled.
                harness.Complete("sc:ondemand", false);
                Assert.Empty(harness.PendingTimes("sc:ondemand"));
            }
        }

        [Fact]
        public void Shutdownapp_ClosesTheHostStopsTheTimerAbortsRunsAndShutsPluginsDown()
        {
            var plugin = new Plugin("sh:");
            using (var harness = new ModuleHarness(plugin))
            {
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:running"));
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:pending", delaySeconds: 60));
                harness.Publish("InferenceEngineInitialized");
                // sc:running is due and starts, while sc:pending waits out its delay, so shutdown
                // meets one run and one pending entry.
                harness.Schedule.RunWorkers();

                // Shutdown must abort the run, which cancels its Token, empty both queues, stop
                // the timer and close the WCF host, so a new client can no longer synchronize.
                harness.Publish("shutdownapp");

                Assert.True(harness.Runs.Single().Token.IsCancellationRequested);
                Assert.Equal(2, plugin.Shutdowns);
                Assert.Empty(harness.Schedule.RunningDiagnosticsQueue);
                Assert.Empty(harness.Schedule.PendingDiagnostics);
                Assert.False(harness.ActionManager.IsRunning);
                Assert.ThrowsAny<Exception>(() => ScheduleClient.Synchronize());
            }

            using (var harness = new ModuleHarness())
            {
                // Shut down during a worker cycle: the timer stays stopped after the cycle.
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:due"));
                harness.Publish("InferenceEngineInitialized");
                // Publishing shutdownapp from inside Started shuts the module down in the middle
                // of a timer-driven cycle.
                harness.Started = run => harness.Publish("shutdownapp");
                harness.ActionManager.ActivityTimerInterval = 10;

                Assert.True(SpinWait.SpinUntil(() => harness.Runs.Any(), 10000));
                // SpinUntil returns false only if IsRunning stays false for the whole 500 ms,
                // which shows that the end of the cycle did not restart the timer.
                Assert.False(SpinWait.SpinUntil(() => harness.ActionManager.IsRunning, 500));
            }
        }

        [Fact]
        public void ScheduleInfoClient_ReceivesThePendingScheduleThenEachChangeAndClear()
        {
            using (var harness = new ModuleHarness())
            {
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:pending", delaySeconds: 60));
                harness.Publish("InferenceEngineInitialized");
                harness.Schedule.AddGenericTaskToSchedule(new GenericAction("ga:first", DateTime.UtcNow.AddHours(1)));

                // A client that synchronizes late must get the whole pending schedule. The
                // diagnostic carries NextRunOn, and the generic action's next event arrives as
                // AskForFeedbackOn.
                using (var client = ScheduleClient.Synchronize())
                {
                    Assert.True(client.Receives(c => c.Entries.Any(e => e.Id == "sc:pending" && e.NextRunOn != null) &&
                                                     c.Entries.Any(e => e.Id == "ga:first" && e.AskForFeedbackOn != null)));

                    // Later changes reach the connected client without a new StartSynchronization,
                    // and the rebuild on KnowledgeStoreUpdated sends a clear.
                    harness.Schedule.AddGenericTaskToSchedule(new GenericAction("ga:second", DateTime.UtcNow.AddHours(2)));
                    Assert.True(client.Receives(c => c.Entries.Any(e => e.Id == "ga:second")));

                    harness.Publish("KnowledgeStoreUpdated");
                    Assert.True(client.Receives(c => c.Clears > 0));
                }
            }
        }

        [Fact]
        public void GenericAction_RunsOnceAtItsEventAndAgainAfterItCompletes()
        {
            using (var harness = new ModuleHarness())
            {
                var action = new GenericAction("ga:action", DateTime.UtcNow.AddSeconds(-1));
                harness.Schedule.AddGenericTaskToSchedule(action);

                harness.Schedule.RunWorkers();
                // The second cycle must not start the action again while its first run has not
                // completed.
                harness.Schedule.RunWorkers();
                Assert.Equal(1, action.Runs);

                // Moving the event into the past before Complete makes the action due as soon as
                // it is handed back, so the next cycle runs it again.
                action.NextEvent = DateTime.UtcNow.AddSeconds(-1);
                action.Complete();
                harness.Schedule.RunWorkers();
                Assert.Equal(2, action.Runs);
            }
        }

        [Fact]
        public void LatePlugin_SchedulesTheDiagnosticThatItHandles()
        {
            using (var harness = new ModuleHarness())
            {
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:late", delaySeconds: 60, actionUri: "ps:Get-Thing"));
                harness.Publish("InferenceEngineInitialized");
                Assert.Empty(harness.PendingTimes("sc:late"));

                // Composing a ps: plugin into the live container is expected to schedule sc:late
                // with no bus command in between.
                harness.Container.ComposeExportedValue<IKnowledgeActionExecution<DiagnosticActionKnowledge>>(new Plugin("ps:"));

                Assert.Single(harness.PendingTimes("sc:late"));
            }
        }
    }
}
