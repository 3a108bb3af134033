// Stand-in of the VAIO Care service that loads the scheduler module, with its inference engine
// (KnowledgeEngine) and PowerShell (ShellScriptExecution) modules and a schedule info WCF client.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ServiceModel;
using Solution.InferenceEngineCore.Reasoners;
using Solution.SchedulerBL;
using Solution.ServiceCore.Actions;
using Solution.ServiceCore.Helpers;
using Solution.ServiceCore.ServiceInterface;
using Solution.ServiceCore.Wcf;
using Solution.Types.CommandXME;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using VAIOCareToolkit.App;
using VAIOCareToolkit.Plugins;
using VAIOCareToolkit.PubSub;

namespace VAIOCareHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: VAIOCareHost KNOWLEDGE.xml");
                return 2;
            }

            var engine = KnowledgeEngine.Read(args[0]);
            CrossModuleCommunication<CrossPluginCommandXME>.Answer("Solution.InferenceEngineBL", command => engine.Answer(command));
            CrossModuleCommunication<CrossPluginCommandXME>.Subscribe(Print);
            ResovledSolutionReasoner.NoteSaved += id => Console.WriteLine("engine: note saved for {0}", id);

            var shell = new ShellScriptExecution();
            CrossModuleCommunication<CrossPluginActionCommandXME>.Answer("Solution.PowerShellBL", shell.Answer);

            var container = new CompositionContainer(new AssemblyCatalog(typeof(ModuleInit).Assembly));
            container.ComposeExportedValue<IKnowledgeActionExecution<DiagnosticActionKnowledge>>(shell);
            foreach (var module in container.GetExportedValues<IModuleInit>())
            {
                module.Initialize();
            }

            new DuplexChannelFactory<IScheduleInfoContract>(
                new InstanceContext(new ScheduleClient()),
                new NetTcpBinding(SecurityMode.None),
                new EndpointAddress(AppCore.WcfHosts.AddressOf("Solution.Scheduler"))).CreateChannel().StartSynchronization();

            Publish("InferenceEngineInitialized", null);
            Console.WriteLine("commands: solve, update, quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                switch (line.Trim())
                {
                    case "solve":
                        Publish("VAIOCareNavigation", "Solve");
                        break;
                    case "update":
                        engine = KnowledgeEngine.Read(args[0]);
                        Publish("KnowledgeStoreUpdated", null);
                        break;
                    default:
                        Console.WriteLine("commands: solve, update, quit");
                        break;
                }
            }

            Publish("shutdownapp", null);
            return 0;
        }

        private static void Publish(string command, string parameter)
        {
            Console.WriteLine("host: {0} {1}", command, parameter);
            CrossModuleCommunication<CrossPluginCommandXME>.Publish(new CrossPluginCommandXME { Command = command, Parameter = parameter });
        }

        private static void Print(CrossPluginCommandXME command)
        {
            switch (command.Command)
            {
                case "AssertDiagnosticResult":
                    Console.WriteLine("engine: {0} symptom found: {1}",
                        ((PowerShellExecutionResultPayload)command.Data).Knowledge.Id, command.Parameter);
                    break;
                case "AssertSchedule":
                    foreach (var entry in (List<ScheduleKnowledge>)command.Data)
                    {
                        Console.WriteLine("engine: persist {0} to run on {1:u}", entry.Id, entry.RunOn);
                    }
                    break;
                case "DeleteEntriesFromPersistedList":
                    Console.WriteLine("engine: delete persisted {0}", string.Join(", ", (List<string>)command.Data));
                    break;
            }
        }

        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
        private class ScheduleClient : IScheduleInfoCallback
        {
            public void ReceiveScheduleData(ScheduleDataPacket packet)
            {
                foreach (var entry in packet)
                {
                    Console.WriteLine("wcf: {0} at {1:u}", entry.Id, entry.NextRunOn ?? entry.AskForFeedbackOn);
                }
            }

            public void ClearScheduleData()
            {
                Console.WriteLine("wcf: schedule cleared");
            }
        }
    }
}
