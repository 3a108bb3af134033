// Stand-in of the VAIO Care toolkit's cross-module bus: delivers in the caller's thread.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VAIOCareToolkit.PubSub
{
    /// <summary>
    /// The bus that the modules of the service talk over, one for each message type.
    /// </summary>
    public static class CrossModuleCommunication<T>
    {
        private static readonly List<Action<T>> Subscribers = new List<Action<T>>();
        private static readonly Dictionary<string, Func<T, object>> Responders = new Dictionary<string, Func<T, object>>();

        public static void Subscribe(Action<T> handler)
        {
            lock (Subscribers)
            {
                Subscribers.Add(handler);
            }
        }

        /// <summary>
        /// Delivers the message to every subscriber, those that subscribe meanwhile from the next message on.
        /// </summary>
        public static void Publish(T message)
        {
            Action<T>[] handlers;
            lock (Subscribers)
            {
                handlers = Subscribers.ToArray();
            }

            foreach (var handler in handlers)
            {
                handler(message);
            }
        }

        /// <summary>
        /// Lets the module named <paramref name="pluginName"/> answer what is asked: the responder
        /// returns its reply, or null where it has none.
        /// </summary>
        public static void Answer(string pluginName, Func<T, object> responder)
        {
            lock (Responders)
            {
                Responders[pluginName] = responder;
            }
        }

        /// <summary>
        /// Asks every answering module and hands the callback the replies of those that answered.
        /// </summary>
        public static void Ask(T message, Action<CrossModuleCallbackData[]> callback)
        {
            KeyValuePair<string, Func<T, object>>[] responders;
            lock (Responders)
            {
                responders = Responders.ToArray();
            }

            callback(responders
                .Select(r => new CrossModuleCallbackData { PluginName = r.Key, PluginReply = r.Value(message) })
                .Where(reply => reply.PluginReply != null)
                .ToArray());
        }

        /// <summary>
        /// Forgets every subscriber and responder, as when the service unloads its modules.
        /// </summary>
        public static void Reset()
        {
            lock (Subscribers)
            {
                Subscribers.Clear();
            }

            lock (Responders)
            {
                Responders.Clear();
            }
        }
    }
}
