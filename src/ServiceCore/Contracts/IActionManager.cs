namespace Solution.ServiceCore.Contracts
{
    /// <summary>
    /// Drives the schedule with its activity timer.
    /// </summary>
    public interface IActionManager
    {
        void Initialize();

        void Reinitialize();

        void ExecuteOnDemandSchedules();

        void ConfigureActivityTimer();

        void Start();

        void Stop();

        /// <summary>
        /// Shut down during a worker cycle, the timer stays stopped after that cycle ends.
        /// </summary>
        void Shutdown();
    }
}
