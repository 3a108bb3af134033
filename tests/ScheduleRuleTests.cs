/*
 * Checks single scheduling rules of the composed module through ModuleHarness: when a new or an
 * already known diagnostic is queued, how persisted entries are restored or deleted, which far-off
 * schedules are sent to the inference engine, how a result that is not a bool is read, and that an
 * ActionUri claimed by two plugins is refused. Each test builds its own harness, fills Knowledge,
 * publishes the bus command that makes the module read it, and checks pending times or published
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solution.Types.InferenceEngine.Enums;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using Xunit;
using static SchedulerTests.ModuleHarness;

namespace SchedulerTests
{
    /// <summary>
    /// The rules that the jobs rest on: entry times, the persisted schedule, results and plugins.
    /// </summary>
    public class ScheduleRuleTests
    {
        [Fact]
        public void EntryTime_IsTheDelayForANewDiagnosticAndTheIntervalForAKnownOne()
        {
            using (var harness = new ModuleHarness())
            {
                // Known from initialization, so the later update treats it as an existing
                // diagnostic.
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:known", delaySeconds: 10));
                harness.Publish("InferenceEngineInitialized");
                var update = new RetrievedScheduleCollection
                {
                    Diagnostics = new List<DiagnosticActionKnowledge>
                    {
                        Diagnostic("sc:known", delaySeconds: 10), Diagnostic("sc:new", delaySeconds: 20, interval: 1, unit: IntervalUnit.Days)
                    },
                    PersistedSchedule = new List<ScheduleKnowledge>()
                };
                // Taken before the publish so the lower bounds hold whenever the module reads the
                // clock; the upper bounds use the time after it.
                var before = DateTime.UtcNow;

                harness.Publish("Solution.Scheduler.DiagnosticKnowledge", data: update);

                // Known diagnostic: queued one hour (its interval) ahead, not at its 10-second
                // delay; 3599 s leaves one second of slack.
                Assert.InRange(Assert.Single(harness.PendingTimes("sc:known")), before.AddSeconds(3599), DateTime.UtcNow.AddHours(1));
                // New diagnostic: queued at its 20-second delay, not its one-day interval.
                Assert.InRange(Assert.Single(harness.PendingTimes("sc:new")), before.AddSeconds(19), DateTime.UtcNow.AddSeconds(20));
            }
        }

        [Fact]
        public void PersistedEntry_IsRestoredAtItsRunOnAndNotScheduledASecondTime()
        {
            using (var harness = new ModuleHarness())
            {
                // A fixed far-future time, so it cannot coincide with one computed from the delay
                // or interval.
                var runOn = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:persisted"));
                harness.Knowledge.PersistedSchedule.Add(new ScheduleKnowledge { Id = "sc:persisted", RunOn = runOn });

                harness.Publish("InferenceEngineInitialized");

                // Exactly one pending time, equal to RunOn: the restored entry is not also queued
                // from the delay.
                Assert.Equal(new[] { runOn }, harness.PendingTimes("sc:persisted"));
            }
        }

        [Fact]
        public void PersistedIds_ThatNoDiagnosticMatches_AreDeleted()
        {
            using (var harness = new ModuleHarness())
            {
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:gone"));
                harness.Knowledge.PersistedSchedule.Add(new ScheduleKnowledge { Id = "sc:gone", RunOn = DateTime.UtcNow.AddDays(1) });
                harness.Knowledge.PersistedSchedule.Add(new ScheduleKnowledge { Id = "sc:stale", RunOn = DateTime.UtcNow.AddDays(1) });
                harness.Publish("InferenceEngineInitialized");

                // Replacing the only diagnostic leaves the persisted sc:gone without a match once
                // the store update is read.
                harness.Knowledge.Diagnostics[0] = Diagnostic("sc:other");
                harness.Publish("KnowledgeStoreUpdated");

                // Order is checked: sc:stale, which never matched, comes before sc:gone, which
                // lost its match only at the update.
                Assert.Equal(new[] { "sc:stale", "sc:gone" },
                    harness.PublishedAs("DeleteEntriesFromPersistedList").SelectMany(c => (List<string>)c.Data));
            }
        }

        [Fact]
        public void AssertSchedule_TakesDiagnosticsDueMoreThanTwoHoursAheadOnce()
        {
            using (var harness = new ModuleHarness())
            {
                // Two hours is 7200 s: 7100 falls under it and 7300 over it, so only sc:far should
                // be asserted.
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:near", delaySeconds: 7100));
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:far", delaySeconds: 7300));
                harness.Publish("InferenceEngineInitialized");

                harness.Schedule.PersistInfrequentDiagnosticSchedules();

                var asserted = harness.PublishedAs("AssertSchedule");
                // A single AssertSchedule, addressed to the inference engine.
                Assert.Equal("Solution.InferenceEngineBL", Assert.Single(asserted).EventTarget);
                Assert.Equal(new[] { "sc:far" }, ((List<ScheduleKnowledge>)asserted[0].Data).Select(s => s.Id));
            }
        }

        [Fact]
        public void FirstResult_ThatIsNotABool_CountsAsNotFound()
        {
            using (var harness = new ModuleHarness())
            {
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:resolved", lifeCycle: DiagnosticLifeCycle.ResolvedSymptom));
                harness.Publish("InferenceEngineInitialized");
                harness.Schedule.RunWorkers();

                // A string rather than a bool as the first result.
                harness.Complete("sc:resolved", "yes");

                // The result travels as text in Parameter; "False" means not found, and no note is
                // saved.
                Assert.Equal("False", Assert.Single(harness.PublishedAs("AssertDiagnosticResult")).Parameter);
                Assert.Empty(harness.Notes);
            }
        }

        [Fact]
        public void ActionUri_ThatTwoPluginsHandle_Throws()
        {
            // Both prefixes match the default ActionUri "sh:true".
            using (var harness = new ModuleHarness(new Plugin("sh:"), new Plugin("sh")))
            {
                harness.Knowledge.Diagnostics.Add(Diagnostic("sc:ambiguous"));

                // The exception reaches the test through Publish itself.
                Assert.Throws<ApplicationException>(() => harness.Publish("InferenceEngineInitialized"));
            }
        }
    }
}
