/*
 * Drives the scheduler's periodic work: a System.Timers timer repeatedly calls the imported
 * schedule's RunWorkers, while the imported schedule builder fills that schedule with diagnostic
 * actions. ModuleInit calls Initialize, ConfigureActivityTimer and Start in that order, and later
 * Stop, Reinitialize or Shutdown. The _started flag and the timer, both guarded by a lock on the
 * timer, decide whether a finished worker cycle rearms the timer. Changes to IsRunning and
 * ActivityTimerInterval are announced through the Observable base.
 */
using System;
using System.ComponentModel.Composition;
using Solution.ServiceCore.Contracts;
using Timer = System.Timers.Timer;
using System.Timers;
using Microsoft.Win32;
using Solution.ServiceCore.Synchronization;
using Solution.Types.InferenceEngine;
using Solution.Types.Logger;
using VAIOCareToolkit.PubSub;
using System.Linq;
using VAIOCareToolkit.App;
using System.Globalization;

namespace Solution.SchedulerBL.ActionManager
{
    /// <summary>
    /// Implements <cref>IActionManager</cref>.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IActionManager))]
    public class ActionManager : Observable, IActionManager
    {
        #region fields

        private readonly LoggerEx _logger = LoggerEx.Instance;
        /// <summary>
        /// Shared by RunWorkers, Start and Stop; it is also the lock object that guards _started
        /// and the rearm step.
        /// </summary>
        private readonly Timer _activityTimer;
        /// <summary>
        /// True between Start and Stop; RunWorkers reads it under the lock after each cycle, so a
        /// Stop made during a running cycle is not undone.
        /// </summary>
        private bool _started;
        
        /// <summary>
        /// Gets or sets the schdule builder instance.
        /// </summary>
        /// <value>The schedule builder instance.</value>
        [Import] 
        private IScheduleBuilder _scheduleBuilder;

        /// <summary>
        /// Gets or sets the schedule instance.
        /// </summary>
        /// <value>The schedule instance.</value>
        [Import] 
        private ISchedule _schedule;

        #endregion

        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionManager" /> class.
        /// </summary>
        public ActionManager()
        {
            _logger.Debug(">> ActionManager ctor");
            // Starts disabled with the System.Timers default interval of 100 ms until
            // ConfigureActivityTimer sets the working value; Elapsed is raised on a thread-pool
            // thread, so RunWorkers runs off the caller's thread.
            _activityTimer = new Timer();
            _activityTimer.Elapsed += RunWorkers;

            // Snippet from Stackoverflow post:
            // http://stackoverflow.com/questions/799400/net-detect-changed-time-and-clear-culture-cache
            // Clear .NET's culture store when the date/time change so that it picks 
            // up any changes from the OS (Vista or later only).
            SystemEvents.TimeChanged += (sender, args) =>
                {
                    CultureInfo.CurrentCulture.ClearCachedData();

                    _logger.Debug(">> TimeChanged event fired - culture information cache cleared!");
                    _logger.Debug("   Local Time = '{0}'", DateTime.Now);
                    _logger.Debug("   UTC   Time = '{0}'", DateTime.UtcNow);
                };
            _logger.Trace("<< ActionManager ctor");
        }

        #endregion

        #region IActionManager

        public void Initialize()
        {
            _logger.Trace(">> ActionManager.Initialize()");
            if (_schedule == null)
            {
                _logger.Debug("   Schedule import not satisfied");
            }

            if (_scheduleBuilder == null)
            {
                _logger.Debug("   ScheduleBuilder import not satisfied");
            }
            else
            {
                // Hands the schedule to the builder, which requests diagnostics from the inference
                // engine and populates this same schedule from the reply.
                _scheduleBuilder.Initialize(_schedule);
            }

            _logger.Trace("<< ActionManager.Initialize()");
        }

        public void Reinitialize()
        {
            _logger.Trace(">> ActionManager.Reinitialize()");
            _scheduleBuilder.Reinitialize();
            _logger.Trace("<< ActionManager.Reinitialize()");
        }

        public void ExecuteOnDemandSchedules()
        {
            _logger.Trace(">> ActionManager.ExecuteOnDemandSchedules()");
            _schedule.ExecuteOnDemandSchedules();
            _logger.Trace("<< ActionManager.ExecuteOnDemandSchedules()");
        }

        #endregion

        public bool IsRunning
        {
            // Reads Enabled rather than _started: RunWorkers stops the timer for the length of
            // each cycle, so this reports false while workers execute even though the manager is
            // started.
            get { return _activityTimer.Enabled; }
        }

        public double ActivityTimerInterval
        {
            get { return _activityTimer.Interval; }
            set
            {
                // The value is in milliseconds, as System.Timers.Timer expects, and a value of
                // zero or less makes the timer throw.
                _activityTimer.Interval = value;
                OnPropertyChanged("ActivityTimerInterval");
            }
        }

        public ISchedule Schedule
        {
            get
            {
                return _schedule;
            }
        }

        private void RunWorkers(object sender, ElapsedEventArgs e)
        {
            // With default elapsed interval, worker cycle execution cycles overlap and schedule turns into mess.
            _activityTimer.Stop();
            // The timer is rearmed only after RunWorkers returns, so the interval runs from the
            // end of one cycle to the next; with 5 seconds and a 2-second cycle, cycles begin
            // about 7 seconds apart.
            try
            {
                _schedule.RunWorkers();
            }
            finally
            {
                // The finally block rearms even if RunWorkers throws, and the lock keeps a
                // concurrent Stop from clearing _started between this check and the restart.
                lock (_activityTimer)
                {
                    if (_started)
                        _activityTimer.Start();
                }
            }
        }

        #region public methods

        /// <summary>
        /// Configures the activity timer.
        /// </summary>
        public void ConfigureActivityTimer()
        {
            _logger.Trace(">> ActionManager.ConfigureActivityTimer()");
            const double interval = 5;
            // convert double seconds to timer resolution
            _logger.Debug("   Timer interval {0} (seconds)", interval);
            // 5 seconds becomes 5000 milliseconds.
            _activityTimer.Interval = TimeSpan.FromSeconds(interval).TotalMilliseconds;

            OnPropertyChanged("ActivityTimerInterval");
            _logger.Trace("<< ActionManager.ConfigureActivityTimer()");
        }

        /// <summary>
        /// Stops the activity timer.
        /// </summary>
        public void Stop()
        {
            _logger.Trace(">> ActionManager.Stop()");
            // Holding the timer lock makes Stop wait for any rearm step in progress, so no cycle
            // restarts the timer after Stop returns; a cycle already running still completes.
            lock (_activityTimer)
            {
                _started = false;
                _activityTimer.Stop();
                _activityTimer.Enabled = false;
            }
            OnPropertyChanged("IsRunning");
            _logger.Trace("   ActivityTimer stopped");
            _logger.Trace("<< ActionManager.Stop()");
        }

        /// <summary>
        /// Starts the activity timer.
        /// </summary>
        public void Start()
        {
            _logger.Trace(">> ActionManager.Start()");
            _started = true;
            _activityTimer.Enabled = true;
            _activityTimer.Start();
            OnPropertyChanged("IsRunning");
            _logger.Debug("   ActivityManager started");
            _logger.Trace("<< ActionManager.Start()");
        }

        /// <summary>
        /// Shuts down Schedule Manager.
        /// </summary>
        public void Shutdown()
        {
            _logger.Trace(">> ActionManager.Shutdown()");
            // Stopping first keeps the timer from starting new worker cycles while the schedule
            // and builder shut down.
            Stop();
            Schedule.Shutdown();
            _scheduleBuilder.Shutdown();
            _logger.Trace("<< ActionManager.Shutdown()");
        }
        #endregion
    }
}
