// Stand-in of the VAIO Care toolkit's AbstractWcfHost: a net.tcp ServiceHost at the registered address.
using System;
using System.ServiceModel;

namespace VAIOCareToolkit.WcfHelper
{
    /// <summary>
    /// Hosts <typeparamref name="TService"/> with a <typeparamref name="TContract"/> endpoint.
    /// </summary>
    public abstract class AbstractWcfHost<TService, TContract>
    {
        private ServiceHost _host;

        /// <summary>
        /// The address that AppCore.WcfHosts gave the host.
        /// </summary>
        public Uri Address { get; set; }

        public void Open()
        {
            _host = new ServiceHost(typeof(TService));
            _host.AddServiceEndpoint(typeof(TContract), new NetTcpBinding(SecurityMode.None), Address);
            _host.Open();
        }

        public void Close()
        {
            if (_host != null)
            {
                // Aborted rather than closed: under Mono, ServiceHost.Close() at times waits out its
                // one-minute timeout; either way the host stops listening and its sessions end.
                _host.Abort();
                _host = null;
            }
        }
    }
}
