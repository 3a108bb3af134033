namespace Solution.ServiceCore.Contracts
{
    /// <summary>
    /// Fills the schedule from the diagnostics that the inference engine knows.
    /// </summary>
    public interface IScheduleBuilder
    {
        /// <summary>
        /// Diagnostics that no plugin handles are held back until a plugin that handles them is
        /// composed.
        /// </summary>
        void Initialize(ISchedule schedule);

        void Reinitialize();

        void Shutdown();
    }
}
