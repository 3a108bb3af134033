/*
 * Starts the scheduler module and maps cross-module commands onto the imported action manager.
 * Initialize runs once, subscribing to commands and opening a WCF host that is created and
 * registered on first use. The inference engine's ready signal then initializes, configures and
 * starts the action manager, a knowledge-store update stops, refreshes and restarts it, and the
 * shutdown command closes the host and shuts the manager down.
 */
using System.ComponentModel.Composition;
using VAIOCareToolkit.App;
using VAIOCareToolkit.PubSub;
using Solution.SchedulerBL.Wcf;
using VAIOCareToolkit.Plugins;
using Solution.ServiceCore.Contracts;
using System;

namespace Solution.SchedulerBL
{
    /// <summary>
    /// Class to register Scheduler BL Plugin or initialize Scheduler WCF Host.
    /// </summary>
    [Export(typeof(ModuleInit))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IModuleInit))]
    public class ModuleInit : IModuleInit
    {
        /// <summary>
        /// Gets or sets the action manager.
        /// </summary>
        /// <value>The action manager.</value>
        [Import]
        private IActionManager _actionManager;

        #region WCF Host

        private ScheduleInfoHost _scheduleInfoHost;

        /// <summary>
        /// The schedule info host.
        /// </summary>
        private ScheduleInfoHost ScheduleInfoHost
        {
            get
            {
                // Because creation is lazy, the host is registered under "Solution.Scheduler" the
                // first time anything reads this property, whether Initialize or the shutdown
                // command.
                if (_scheduleInfoHost == null)
                {
                    _scheduleInfoHost = new ScheduleInfoHost();
                    AppCore.WcfHosts.RegisterHost("Solution.Scheduler", _scheduleInfoHost);
                }

                return _scheduleInfoHost;
            }
        }
        #endregion
        #region IModuleInit

        public void Initialize()
        {
            if (!IsInitialized)
            {
                // Set before subscribing, so a second call does nothing and no duplicate
                // subscription is made.
                IsInitialized = true;
                CrossModuleCommunication<CrossPluginCommandXME>.Subscribe(OnCrossPluginCommand);
                ScheduleInfoHost.Open();
            }
        }

        private void OnCrossPluginCommand(CrossPluginCommandXME obj)
        {
            // Command names are matched case-sensitively here, unlike the lowercased match in
            // ScheduleBuilder.
            switch (obj.Command)
            {
                case "shutdownapp":
                    ScheduleInfoHost.Close();
                    _actionManager.Shutdown();
                    break;

                case "InferenceEngineInitialized":
                    _actionManager.Initialize();
                    _actionManager.ConfigureActivityTimer();
                    _actionManager.Start();
                    break;

                case "KnowledgeStoreUpdated":
                    // Stopping first keeps worker cycles from running while the schedule is
                    // refreshed.
                    _actionManager.Stop();
                    _actionManager.Reinitialize();
                    _actionManager.Start();
                    break;

                case "VAIOCareNavigation":
                    // Only a navigation whose Parameter is "Solve" runs the on-demand schedules;
                    // other parameters are ignored.
                    if (obj.Parameter == "Solve")
                    {
                        _actionManager.ExecuteOnDemandSchedules();
                    }
                    break;
            }
        }
       
        public void ConfigureLocalization()
        {
        }

        public bool IsInitialized
        {
            get;
            set;
        }

        #endregion
    }
}
