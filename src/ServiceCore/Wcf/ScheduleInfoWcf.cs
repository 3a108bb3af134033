using System;
using System.Collections.Generic;
using System.ServiceModel;
using Solution.ServiceCore.ServiceInterface;

namespace Solution.ServiceCore.Wcf
{
    /// <summary>
    /// The schedule info service. Its clients are shared by all instances, so that the schedule's
    /// own instance sends to every client that the host's instances have connected.
    /// </summary>
    public class ScheduleInfoWcf : IScheduleInfoContract
    {
        private static readonly List<IScheduleInfoCallback> Clients = new List<IScheduleInfoCallback>();

        /// <summary>
        /// Raised when a client asks to synchronize.
        /// </summary>
        public static event EventHandler OnStartSynchronization;

        public void StartSynchronization()
        {
            var client = OperationContext.Current.GetCallbackChannel<IScheduleInfoCallback>();
            lock (Clients)
            {
                if (!Clients.Contains(client))
                {
                    Clients.Add(client);
                }
            }

            var handler = OnStartSynchronization;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void SendScheduleData(ScheduleDataPacket packet)
        {
            Send(client => client.ReceiveScheduleData(packet));
        }

        public void SendClearScheduleData()
        {
            Send(client => client.ClearScheduleData());
        }

        private static void Send(Action<IScheduleInfoCallback> send)
        {
            lock (Clients)
            {
                foreach (var client in Clients.ToArray())
                {
                    try
                    {
                        send(client);
                    }
                    catch (CommunicationException)
                    {
                        Clients.Remove(client);
                    }
                    catch (ObjectDisposedException)
                    {
                        Clients.Remove(client);
                    }
                }
            }
        }
    }
}
