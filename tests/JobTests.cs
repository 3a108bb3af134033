using System.Linq;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using VAIOCareToolkit.Plugins;
using Xunit;

namespace SchedulerTests
{
    /// <summary>
    /// One test a job of the module, through the module as MEF composes it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Load_InitializeOpensTheWcfHostAndSubscribesToTheBus()
        {
            using (var harness = new ModuleHarness())
            {
                Assert.True(harness.Module.IsInitialized);
                var client = ScheduleClient.Synchronize();

                harness.Publish("InferenceEngineInitialized");

                Assert.Equal(1, harness.DiagnosticsAsked);
                Assert.True(client.Receives(c => c.Packets > 0));
            }
        }
    }
}
