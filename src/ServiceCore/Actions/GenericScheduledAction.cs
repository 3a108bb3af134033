using System;

namespace Solution.ServiceCore.Actions
{
    /// <summary>
    /// An action that a caller hands to the schedule to be run at its next event.
    /// </summary>
    public abstract class GenericScheduledAction
    {
        /// <summary>
        /// The schedule starts an action once at its event and not again until the action calls
        /// back completed.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Calculates the UTC time of the next event.
        /// </summary>
        public abstract DateTime CalculateNextEvent();

        /// <summary>
        /// Runs the action, which calls <paramref name="completed"/> with itself when it is done.
        /// </summary>
        public abstract void Execute(Action<GenericScheduledAction> completed);
    }
}
