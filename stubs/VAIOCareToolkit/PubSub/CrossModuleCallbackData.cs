// Stand-in of the VAIO Care toolkit's reply to a question asked over the bus.
namespace VAIOCareToolkit.PubSub
{
    public class CrossModuleCallbackData
    {
        public string PluginName { get; set; }

        public object PluginReply { get; set; }
    }
}
