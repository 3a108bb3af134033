using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Solution.ServiceCore.ServiceInterface;

namespace Solution.ServiceCore.Wcf
{
    /// <summary>
    /// The schedule info service. Its clients are shared by all instances, so that the schedule's
    /// own instance sends to every client that the host's instances have connected.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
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
                if (!Clients.Any(known => ReferenceEquals(known, client)))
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
                Clients.RemoveAll(client => !TrySend(client, send));
            }
        }

        /// <summary>
        /// Sends to the client; false where its channel is gone.
        /// </summary>
        private static bool TrySend(IScheduleInfoCallback client, Action<IScheduleInfoCallback> send)
        {
            try
            {
                send(client);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
