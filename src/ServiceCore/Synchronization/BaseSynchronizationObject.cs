using System.Threading;

namespace Solution.ServiceCore.Synchronization
{
    /// <summary>
    /// Tracks one run of an action: the run watches <see cref="Token"/>, which Abort() cancels.
    /// </summary>
    public class BaseSynchronizationObject
    {
        private readonly CancellationTokenSource _abort = new CancellationTokenSource();

        public CancellationToken Token
        {
            get { return _abort.Token; }
        }

        public void Abort()
        {
            _abort.Cancel();
        }
    }
}
