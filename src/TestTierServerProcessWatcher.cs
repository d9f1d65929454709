using System.Threading;

namespace CatChecker.TestTier
{
    /// <summary>
    /// Holds a process counter behind its own mutex, separate from the server's static locks.
    /// </summary>
    public class TestTierServerProcessWatcher
    {
        //keeps the count of running test processes - to see whether test keeps running or not
        private Mutex counterMutex = new Mutex();
        private int _runningTestProcesses = 0;
        public int runningTestProcesses {
            get {
                // The value is copied under the lock and returned after release.
                counterMutex.WaitOne();
                int t = _runningTestProcesses;
                counterMutex.ReleaseMutex();
                return t;
            }
            set {
                // Get and set each lock separately, so a read followed by a write is not one
                // atomic step.
                counterMutex.WaitOne();
                _runningTestProcesses = value;
                counterMutex.ReleaseMutex();
            }
        }

        //Constructor
        public TestTierServerProcessWatcher() 
        {
            
        }
    }
}
