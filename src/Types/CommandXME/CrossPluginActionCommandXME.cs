using System;
using Solution.ServiceCore.Synchronization;
using VAIOCareToolkit.PubSub;

namespace Solution.Types.CommandXME
{
    /// <summary>
    /// A command whose executing module calls <see cref="SyncObjectAction"/> when the action completes.
    /// </summary>
    public class CrossPluginActionCommandXME : CrossPluginCommandXME
    {
        public Action<BaseSynchronizationObject> SyncObjectAction { get; set; }
    }
}
