// Stand-in of the VAIO Care toolkit's bus message.
namespace VAIOCareToolkit.PubSub
{
    /// <summary>
    /// A command that one module sends to the others over the bus.
    /// </summary>
    public class CrossPluginCommandXME
    {
        public string Command { get; set; }

        public string Parameter { get; set; }

        public object Data { get; set; }

        public string EventTarget { get; set; }
    }
}
