/*
 * Stands in for the service host and the modules around the scheduler, so that tests can drive the
 * composed module over the in-process bus. The harness constructor claims a free loopback port for
 * the WCF hosts, hooks the bus's publish and answer channels, exports the given plugins into the
 * MEF container and then initializes the module. Tests then publish commands, read what was
 * published or left pending, and finish runs with Complete, which calls back through the command
 * that started each run. The bus and the note event are static, so tests run one at a time and
 * each harness must be disposed to reset them. ScheduleClient watches schedule packets over
 * net.tcp, while the other classes fake a plugin, the inference engine and a generic action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Solution.InferenceEngineCore.Reasoners;
using Solution.SchedulerBL;
using Solution.SchedulerBL.ActionManager;
using Solution.ServiceCore.Actions;
using Solution.ServiceCore.Contracts;
using Solution.ServiceCore.ServiceInterface;
using Solution.ServiceCore.Synchronization;
using Solution.ServiceCore.Wcf;
using Solution.Types.CommandXME;
using Solution.Types.InferenceEngine;
using Solution.Types.InferenceEngine.Enums;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using VAIOCareToolkit.App;
using VAIOCareToolkit.Plugins;
using VAIOCareToolkit.PubSub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SchedulerTests
{
    /// <summary>
    /// Composes the module as the service does, and answers the bus as the inference engine and
    /// PowerShell modules do: the knowledge that it hands out is <see cref="Knowledge"/>, and each
    /// diagnostic that the module asks to run waits in <see cref="Runs"/> until the test completes it.
    /// </summary>
    public sealed class ModuleHarness : IDisposable
    {
        /// <summary>
        /// Handed back as the same object to every GetDiagnosticsCommand, so a test may add to or
        /// replace its lists after construction and the next request sees the change.
        /// </summary>
        public readonly RetrievedScheduleCollection Knowledge = new RetrievedScheduleCollection
        {
            Diagnostics = new List<DiagnosticActionKnowledge>(),
            PersistedSchedule = new List<ScheduleKnowledge>()
        };

        /// <summary>
        /// Filled by the reasoner's static NoteSaved event; empty means no note was saved while the
        /// harness lived.
        /// </summary>
        public readonly List<string> Notes = new List<string>();
        /// <summary>
        /// Every command the bus subscriber sees; written from bus callbacks under a lock on this
        /// list, so read it through PublishedAs.
        /// </summary>
        public readonly List<CrossPluginCommandXME> Published = new List<CrossPluginCommandXME>();
        /// <summary>
        /// Kept in the order the module asked for runs; Complete picks the last one with a given
        /// id.
        /// </summary>
        public readonly List<ActionSynchronizationObject<DiagnosticActionKnowledge>> Runs = new List<ActionSynchronizationObject<DiagnosticActionKnowledge>>();
        /// <summary>
        /// Catalog of the assembly that holds ModuleInit, so the module's own parts are what gets
        /// composed.
        /// </summary>
        public readonly CompositionContainer Container = new CompositionContainer(new AssemblyCatalog(typeof(ModuleInit).Assembly));
        /// <summary>
        /// Counts only GetDiagnosticsCommand requests, not other commands addressed to the
        /// inference engine target.
        /// </summary>
        public int DiagnosticsAsked;

        /// <summary>
        /// What the PowerShell module does with a run once it has it.
        /// </summary>
        public Action<ActionSynchronizationObject<DiagnosticActionKnowledge>> Started = run => { };

        /// <summary>
        /// Keeps the command behind each run so Complete can call its SyncObjectAction, the
        /// callback the module gave for the end of the run.
        /// </summary>
        private readonly Dictionary<BaseSynchronizationObject, CrossPluginActionCommandXME> _commands = new Dictionary<BaseSynchronizationObject, CrossPluginActionCommandXME>();

        public ModuleHarness(params Plugin[] plugins)
        {
            // Mono's WCF channels each hold a pool thread; its pool grows too slowly for a test run.
            ThreadPool.SetMinThreads(32, 32);
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
            // WCF hosts can bind that port through the base address.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            AppCore.WcfHosts.BaseAddress = "net.tcp://localhost:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();

            // Subscribed here and removed in Dispose, since the event is static and would
            // otherwise keep feeding the lists of earlier harnesses.
            ResovledSolutionReasoner.NoteSaved += Notes.Add;
            CrossModuleCommunication<CrossPluginCommandXME>.Subscribe(command => { lock (Published) Published.Add(command); });
            // Answers requests addressed to the inference engine: any command other than
            // GetDiagnosticsCommand gets null, and GetDiagnosticsCommand gets the shared Knowledge
            // object.
            CrossModuleCommunication<CrossPluginCommandXME>.Answer("Solution.InferenceEngineBL", command =>
            {
                if (command.Command != "GetDiagnosticsCommand") return null;
                DiagnosticsAsked++;
                return Knowledge;
            });
            // Plays the PowerShell module: wraps the requested action in a synchronization object,
            // links the action back to it, remembers the command, hands the run to Started and
            // returns it to the module.
            CrossModuleCommunication<CrossPluginActionCommandXME>.Answer("Solution.PowerShellBL", command =>
            {
                var run = new ActionSynchronizationObject<DiagnosticActionKnowledge> { Action = command.Data };
                ((DiagnosticAction)command.Data).SynchronizationObject = run;
                _commands[run] = command;
                Runs.Add(run);
                Started(run);
                return run;
            });

            // With no plugins given, one plugin for the "sh:" scheme is exported, which matches
            // the default ActionUri of Diagnostic.
            foreach (var plugin in plugins.DefaultIfEmpty(new Plugin("sh:")))
            {
                // Exported under the interface type so the module's plugin imports find them; this
                // has to happen before the module is composed below.
                Container.ComposeExportedValue<IKnowledgeActionExecution<DiagnosticActionKnowledge>>(plugin);
            }

            // The module is composed and initialized only after the bus answers are in place, so
            // requests it makes while starting are already answered.
            Module = Container.GetExportedValue<IModuleInit>();
            Module.Initialize();
        }

        public IModuleInit Module { get; private set; }

        public Schedule Schedule
        {
            // The cast throws if the part exported for the interface is of another type; the same
            // holds for the two getters below.
            get { return (Schedule)Container.GetExportedValue<ISchedule>(); }
        }

        public ActionManager ActionManager
        {
            get { return (ActionManager)Container.GetExportedValue<IActionManager>(); }
        }

        public ScheduleBuilder Builder
        {
            get { return (ScheduleBuilder)Container.GetExportedValue<IScheduleBuilder>(); }
        }

        /// <summary>
        /// Builds a test diagnostic whose title is its id and whose one generated symptom is "sy"
        /// plus the id after its first two characters: for "sc:known" that is "sy:known".
        /// </summary>
        public static DiagnosticActionKnowledge Diagnostic(string id, int delaySeconds = 0, int interval = 1,
            IntervalUnit unit = IntervalUnit.Hours, DiagnosticLifeCycle lifeCycle = DiagnosticLifeCycle.Recurring,
            string actionUri = "sh:true")
        {
            return new DiagnosticActionKnowledge
            {
                Id = id, Title = id, ActionUri = actionUri, DelaySeconds = delaySeconds, Interval = interval,
                IntervalUnit = unit, LifeCycle = lifeCycle, GeneratesSymptomIds = { "sy" + id.Substring(2) }
            };
        }

        /// <summary>
        /// Wraps the arguments in a plain command and publishes it on the bus as another module
        /// would.
        /// </summary>
        public void Publish(string command, string parameter = null, object data = null)
        {
            CrossModuleCommunication<CrossPluginCommandXME>.Publish(
                new CrossPluginCommandXME { Command = command, Parameter = parameter, Data = data });
        }

        public List<CrossPluginCommandXME> PublishedAs(string command)
        {
            // Takes a snapshot under the same lock the subscriber uses, so callers can enumerate
            // it while the bus keeps adding.
            lock (Published) return Published.Where(c => c.Command == command).ToList();
        }

        /// <summary>
        /// The times at which the diagnostic is pending.
        /// </summary>
        public List<DateTime> PendingTimes(string id)
        {
            // PendingDiagnostics is keyed by time; every key whose list holds the id is returned,
            // so one diagnostic queued at two times yields two entries.
            return Schedule.PendingDiagnostics.Where(p => p.Value.Any(d => d.Knowledge.Id == id)).Select(p => p.Key).ToList();
        }

        public List<string> RunIds
        {
            // Ids of all runs so far in the order they were asked for, repeats included.
            get { return Runs.Select(r => ((DiagnosticAction)r.Action).Knowledge.Id).ToList(); }
        }

        /// <summary>
        /// Completes the last run of the diagnostic as the PowerShell module does.
        /// </summary>
        public void Complete(string id, params object[] results)
        {
            // Last throws if the diagnostic never ran; the results are set before the callback so
            // the module finds them when it handles the completion.
            var run = Runs.Last(r => ((DiagnosticAction)r.Action).Knowledge.Id == id);
            run.Results = results;
            _commands[run].SyncObjectAction(run);
        }

        public void Dispose()
        {
            // Tells the module to shut down before the bus is reset, while its subscriptions still
            // receive commands.
            Publish("shutdownapp");
            ResovledSolutionReasoner.NoteSaved -= Notes.Add;
            // Resetting both static channels keeps the next harness from inheriting this one's
            // handlers and answers.
            CrossModuleCommunication<CrossPluginCommandXME>.Reset();
            CrossModuleCommunication<CrossPluginActionCommandXME>.Reset();
            Container.Dispose();
        }
    }

    /// <summary>
    /// A plugin that handles the ActionUris of one scheme.
    /// </summary>
    public class Plugin : IKnowledgeActionExecution<DiagnosticActionKnowledge>
    {
        private readonly string _scheme;

        public Plugin(string scheme)
        {
            _scheme = scheme;
        }

        public int Shutdowns { get; private set; }

        public bool CanHandleActionUri(string actionUri)
        {
            // Ordinal prefix match, so a plugin for "sh" matches every ActionUri that one for
            // "sh:" does; both claim "sh:true".
            return actionUri.StartsWith(_scheme, StringComparison.Ordinal);
        }

        public void Shutdown()
        {
            // Counts calls so a test can check how often the module shut the plugin down.
            Shutdowns++;
        }
    }

    /// <summary>
    /// A schedule info client that keeps what it is sent.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ScheduleClient : IScheduleInfoCallback, IDisposable
    {
        /// <summary>
        /// Holds the factory of the latest connect attempt, which Dispose aborts.
        /// </summary>
        private DuplexChannelFactory<IScheduleInfoContract> _factory;

        public readonly List<ScheduleData> Entries = new List<ScheduleData>();
        public int Packets;
        public int Clears;

        /// <summary>
        /// Connects and asks to synchronize until the first packet comes: under Mono, the first
        /// channel of a process at times never dispatches what it is sent.
        /// </summary>
        public static ScheduleClient Synchronize()
        {
            var client = new ScheduleClient();
            // Up to three attempts; if none receives a packet the client is still returned, and a
            // test's own Receives check then fails.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                client._factory = new DuplexChannelFactory<IScheduleInfoContract>(new InstanceContext(client), new NetTcpBinding(SecurityMode.None),
                    new EndpointAddress(AppCore.WcfHosts.AddressOf("Solution.Scheduler")));
                var channel = client._factory.CreateChannel();
                ((IClientChannel)channel).Open();
                channel.StartSynchronization();
                // Waits up to 10 seconds for the first packet before trying a new channel.
                if (client.Receives(c => c.Packets > 0))
                {
                    break;
                }
            }

            return client;
        }

        public void Dispose()
        {
            _factory.Abort();
        }

        public void ReceiveScheduleData(ScheduleDataPacket packet)
        {
            lock (Entries)
            {
                // Each packet appends its entries and counts once, under the lock that Receives
                // also takes, so a condition sees both change together.
                Entries.AddRange(packet);
                Packets++;
            }
        }

        public void ClearScheduleData()
        {
            // Interlocked because callbacks may arrive concurrently under ConcurrencyMode.Multiple
            // and this counter is not under the Entries lock.
            Interlocked.Increment(ref Clears);
        }

        /// <summary>
        /// Waits up to 10 seconds for the condition that the client's messages should meet.
        /// </summary>
        public bool Receives(Func<ScheduleClient, bool> condition)
        {
            // The condition is evaluated under the Entries lock; SpinUntil returns false once
            // 10000 ms pass without it holding.
            return SpinWait.SpinUntil(() => { lock (Entries) return condition(this); }, 10000);
        }
    }

    /// <summary>
    /// An inference engine that lists the given diagnostics, each showing a problem "pr:NAME" of its own.
    /// </summary>
    public class InferenceEngine : ISolutionInferenceEngine
    {
        private readonly List<DiagnosticActionKnowledge> _diagnostics;

        public InferenceEngine(params DiagnosticActionKnowledge[] diagnostics)
        {
            // ToList copies the arguments, so later changes to the passed array do not reach the
            // engine.
            _diagnostics = diagnostics.ToList();
            Agent = new InferenceAgent();
            Retracted = new List<string>();
        }

        public IEnumerable<DiagnosticActionKnowledge> Diagnostics
        {
            get { return _diagnostics; }
        }

        public IEnumerable<ProblemKnowledge> AllProblems
        {
            // The problem id is "pr" plus the diagnostic id after its first two characters,
            // sharing the diagnostic's symptom list: "sc:x" gives "pr:x".
            get { return _diagnostics.Select(d => new ProblemKnowledge { Id = "pr" + d.Id.Substring(2), SymptomIds = d.GeneratesSymptomIds }); }
        }

        public InferenceAgent Agent { get; private set; }

        public List<string> Retracted { get; private set; }

        /// <summary>
        /// Does nothing; inferences stay as the test sets them on Agent.
        /// </summary>
        public void UpdateInferences(string context)
        {
        }

        public void RetractContextWithSubjectId(string subjectId)
        {
            Retracted.Add(subjectId);
            // Records the subject and drops every inferred feedback with that id from the agent.
            Agent.InferredFeedbacks.RemoveAll(feedback => feedback.Id == subjectId);
        }
    }

    /// <summary>
    /// A generic action that counts its runs and completes when the test says so.
    /// </summary>
    public class GenericAction : GenericScheduledAction
    {
        private readonly string _name;
        private Action<GenericScheduledAction> _completed;

        public GenericAction(string name, DateTime nextEvent)
        {
            _name = name;
            // What CalculateNextEvent reports; a test can change it to move the action.
            NextEvent = nextEvent;
        }

        public DateTime NextEvent { get; set; }

        public int Runs { get; private set; }

        public override string Name
        {
            get { return _name; }
        }

        public override DateTime CalculateNextEvent()
        {
            return NextEvent;
        }

        /// <summary>
        /// Counts the run and keeps the callback; the action stays running until the test calls
        /// Complete.
        /// </summary>
        public override void Execute(Action<GenericScheduledAction> completed)
        {
            Runs++;
            _completed = completed;
        }

        public void Complete()
        {
            // Hands the action back through the callback kept by the latest Execute.
            _completed(this);
        }
    }
}
