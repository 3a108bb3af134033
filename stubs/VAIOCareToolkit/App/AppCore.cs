// Stand-in of the VAIO Care toolkit's AppCore: the registry that gives each WCF host its address.
using System;
using VAIOCareToolkit.WcfHelper;

namespace VAIOCareToolkit.App
{
    /// <summary>
    /// Services of the hosting application.
    /// </summary>
    public static class AppCore
    {
        public static readonly WcfHostRegistry WcfHosts = new WcfHostRegistry();
    }

    /// <summary>
    /// Gives each registered WCF host its address below <see cref="BaseAddress"/>.
    /// </summary>
    public class WcfHostRegistry
    {
        /// <summary>
        /// The setting that every host address is made from; on this machine by default.
        /// </summary>
        public string BaseAddress { get; set; } = "net.tcp://localhost:8735/";

        public Uri AddressOf(string name)
        {
            return new Uri(new Uri(BaseAddress), name);
        }

        public void RegisterHost<TService, TContract>(string name, AbstractWcfHost<TService, TContract> host)
        {
            host.Address = AddressOf(name);
        }
    }
}
