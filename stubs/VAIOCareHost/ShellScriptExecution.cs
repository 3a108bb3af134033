// Part of the stand-in of the VAIO Care service: its PowerShell module (Solution.PowerShellBL), which
// here runs the rest of an "sh:" ActionUri with /bin/sh; the symptom is found when the script exits 0.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Solution.ServiceCore.Actions;
using Solution.ServiceCore.Synchronization;
using Solution.Types.CommandXME;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace VAIOCareHost
{
    public class ShellScriptExecution : IKnowledgeActionExecution<DiagnosticActionKnowledge>
    {
        private const string Scheme = "sh:";

        public bool CanHandleActionUri(string actionUri)
        {
            return actionUri != null && actionUri.StartsWith(Scheme, StringComparison.Ordinal);
        }

        public void Shutdown()
        {
            Console.WriteLine("shell: shut down");
        }

        /// <summary>
        /// Answers DiagnosticScriptExecution: runs the script in the background, then hands the run back.
        /// </summary>
        public object Answer(CrossPluginActionCommandXME command)
        {
            var action = command.Data as DiagnosticAction;
            if (command.Command != "DiagnosticScriptExecution" || action == null ||
                !CanHandleActionUri(action.Knowledge.ActionUri))
            {
                return null;
            }

            var run = new ActionSynchronizationObject<DiagnosticActionKnowledge> { Action = action };
            action.SynchronizationObject = run;
            Task.Run(() =>
            {
                try
                {
                    var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardInput = true };
                    using (var process = Process.Start(start))
                    using (run.Token.Register(() => { if (!process.HasExited) process.Kill(); }))
                    {
                        process.StandardInput.Write(action.Knowledge.ActionUri.Substring(Scheme.Length));
                        process.StandardInput.Close();
                        process.WaitForExit();
                        run.Results = new object[] { process.ExitCode == 0 };
                    }
                }
                catch (Exception e)
                {
                    run.Exceptions.Add(e);
                }

                if (run.Token.IsCancellationRequested)
                {
                    Console.WriteLine("shell: {0} aborted", action.Knowledge.Id);
                }
                else
                {
                    command.SyncObjectAction(run);
                }
            });
            return run;
        }
    }
}
