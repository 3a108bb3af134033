using System;
using System.Collections.Generic;

namespace Solution.ServiceCore.Synchronization
{
    /// <summary>
    /// The run of an action on knowledge of type <typeparamref name="T"/>, and what it gave.
    /// </summary>
    public class ActionSynchronizationObject<T> : BaseSynchronizationObject
    {
        public ActionSynchronizationObject()
        {
            Exceptions = new List<Exception>();
        }

        public object Action { get; set; }

        /// <summary>
        /// The results of the run, an object[] whose first item says whether the symptom was found.
        /// </summary>
        public object Results { get; set; }

        public List<Exception> Exceptions { get; private set; }
    }
}
