using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections;
using System.Collections.Generic;

using CatChecker.Library.Log;
using CatChecker.TestLibrary;

namespace CatChecker.TestTier
{
    /// <summary>
    /// Starts test processes, accepts their TCP connections through dispatchers, and collects their
    /// results.
    /// </summary>
    public class TestTierServer
    {
        //logger for test server
        private ILogger logger = LoggerFactory.getInstance(typeof(TestTierServer));
        //a testTierBuilder object which represents the test tier object initialization
        private TestTierBuilder _testTierBuilder = null;
        //TestSetup object
        private TestSetup _testSetup = null;
        public TestSetup testSetup {
            get { return _testSetup; }
            set { _testSetup = value; }
        }

        //Available TCP post of the this server now and then
        private int _tcpPort;
        public int tcpPort {
            get { return _tcpPort; }
        }
        //TCP listener
        TcpListener _tcpL = null;
        //TCP listening thread
        Thread _tcpT = null;

        //mutual exclusion for running test process list
        public static Mutex runningTestprozessMutex = new Mutex();
        //mutual exclusion for result list
        public static Mutex resultLockMutex = new Mutex();
        //mutual exclusion for dispatcher list
        public static Mutex dispatcherListLockMutex = new Mutex();

        //Thread for test selection run
        private Thread _runnerThread = null;
        //List of running test-processes
        private List<Process> _runningTestProcesses = new List<Process>();
        //keeps the incomming test results
        private List<TestResult> _recievedTestResults = new List<TestResult>();
        //keeps the active dispatchers of incomming TCP connections
        private ArrayList _activeDispatchers = new ArrayList();
        //keeps a unique id for each dispatcher life-cycle
        private int _dispatcherIdCounter = 0;
        //signal variable - if true - test run will stop testing
        private bool _stopTrigger = false;

        //Constructor
        public TestTierServer(TestTierBuilder tb, TestSetup ts) {
            this._testTierBuilder = tb;
            this._testSetup = ts;

            //init tcp listener
            initTcpListener();
        }

        /////LISTENER for incomming communication from test-prozess by TCP/IP
        /// 
        //init a TCP/IP listener to handle incomming test results
        private void initTcpListener() 
        {
            try {

                // Search starts at 8285 and steps up by one while the port is in the snapshot of
                // active listeners. With 8285 and 8286 in use, 8287 is chosen.
                int port = 8285;

                //find tcp ports in use by OS
                IPGlobalProperties prop = IPGlobalProperties.GetIPGlobalProperties();
                IPEndPoint[] usedTcpPorts = prop.GetActiveTcpListeners();

                bool portSearch = true;
                // The whole snapshot is rescanned after each step because the list is not sorted
                // by port.
                while (portSearch) 
                {
                    bool portInUse = false;
                    foreach (IPEndPoint ep in usedTcpPorts) 
                    {
                        if (ep.Port == port) 
                        {
                            port++;
                            portInUse = true;
                            break;
                        }
                    }
                    if (!portInUse) {
                        break;
                    }
                }

                // Test processes receive this port as their first argument, so it must be set
                // before any test starts.
                this._tcpPort = port;

                //start listener - TCP/IP only IPV4
                _tcpL = new TcpListener(CatChecker.TestLibrary.TestTier.localAddress, _tcpPort);
                // A port bound after the snapshot makes Start throw. The exception is logged and
                // no listening thread is started.
                _tcpL.Start();

                //start listening thread
                _tcpT = new Thread(new ThreadStart(listen));
                // Background, so this thread does not keep the application alive.
                _tcpT.IsBackground = true;
                _tcpT.Start();
                
            } catch (Exception e) {
                this.logger.error(e.ToString());
            }
        }

        //listen Method in new thread to hande incomming test protocol requests
        private void listen() 
        {
            while (true)
            {
                try {
                    
                    //instantiate a dispatcher and let it handle incomming requests
                    TestTierServerDispatcher dp = new TestTierServerDispatcher(this, _dispatcherIdCounter);
                    this.addActiveDispatcher(dp);
                    dp.dispatchTcpConnection(this._tcpL.AcceptTcpClient());
                    _dispatcherIdCounter++;
                
                //to handle Exception for termination
                //System.Net.Sockets.Socket.Accept()
                } catch (SocketException) {
                    //occurs normally by shutdown and after active dispatcher conversation is closed
                } catch (Exception e) {
                    this.logger.error(e.ToString());
                    MessageBox.Show(e.ToString(), "#TestTierServer.listen# Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        
        //enqueue test result to result list
        public void enqueueTestResult(TestResult res) 
        {
            // The lock covers only the list change. Listeners are triggered after release, so a
            // listener can read results without waiting on this lock.
            TestTierServer.resultLockMutex.WaitOne();
            this._recievedTestResults.Add(res);
            TestTierServer.resultLockMutex.ReleaseMutex();

            //fire test result event to registered listeners
            this.triggerResultListener(res.testID, res);
        }

        ///To register an result listener
        ///
        //methode to register a reult-event-listener
        public void registerTestResultListener(ref CatChecker.TestLibrary.TestResultListener newListener) 
        {
            this._testTierBuilder.registerTestResultListener(newListener);
        }

        //Methode to trigger a test result event on a certain listener
        public void triggerResultListener(int testID, TestResult result) 
        {
            try {
                // Listener failures are logged and shown here and never reach the dispatcher that
                // delivered the result.
                this._testTierBuilder.triggerTestResultListener(testID, result);
            } catch (Exception e) {
                logger.error(e.ToString());
                MessageBox.Show(e.ToString(), "#TestTierServer# Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        //access a result entry in the result list by ID
        public TestResult getTestResultById(int testID) {
            // Returns the first result with that testID. The finally block releases the mutex on
            // the early return too.
            TestTierServer.resultLockMutex.WaitOne();
            try {
                foreach (TestResult res in _recievedTestResults) {
                    if (res.testID.Equals(testID)) {
                        return res;
                    }
                }
            } finally {
                TestTierServer.resultLockMutex.ReleaseMutex();
            }
            return null;
        }

        ///////TEST RUNNING AREA
        /// 
        //init a test runner with test run que and start testing with test-prozesses
        public void run() 
        {
            //if another test thread is running via thread object, it will be stopped, befor starting a new one
            if (_runnerThread != null) {
                // The old runner's ThreadAbortException is swallowed in runWithThread, so it ends
                // quietly.
                if (_runnerThread.IsAlive) {
                    _runnerThread.Abort();
                }
            }

            _runnerThread = new Thread(new ThreadStart(this.runWithThread));   
            _runnerThread.IsBackground = true;
            _runnerThread.Start();
        }
        //the test starter method to be run in its own thread
        private void runWithThread() 
        {
            try
            {
                //build test run queue
                Queue<TestTierConfigurationEntry> testQueue = null;

                // stopRunningTests sets _stopTrigger to true, so it must be reset afterwards. In
                // the reverse order the loop below would stop before the first test.
                this.stopRunningTests();
                this._stopTrigger = false;
                testQueue = _testTierBuilder.getTestRunQueue();
                
                //clear result list by starting a new test-run
                TestTierServer.resultLockMutex.WaitOne();
                // Cleared so that result requests in the new run are not answered with results
                // from the previous run.
                this._recievedTestResults.Clear();
                TestTierServer.resultLockMutex.ReleaseMutex();

                //start test prozesses on dedicated ports - create additional dedicated dispatchers for incomming connections

                while (testQueue.Count > 0) 
                {
                    //stop test run when user cancels testes
                    if (_stopTrigger) {
                        // Checked before each dequeue. A stop takes effect before the next test
                        // starts, and processes already started are killed by stopRunningTests.
                        _stopTrigger = false;
                        break;
                    }

                    //fetch next test from the queue
                    TestTierConfigurationEntry entry = testQueue.Dequeue();

                    //start the test only if it is active
                    if (entry.active) {
                        // An inactive entry is skipped, but its children remain in the queue and
                        // run if they are active.
                        startTestProzessor(entry.testID);
                        // Spaces process starts 100 ms apart.
                        System.Threading.Thread.Sleep(100);
                    }
                }
            } catch(ThreadAbortException) {

            } catch (Exception e) {
                logger.error(e.ToString());
                MessageBox.Show(e.ToString(), "#TestTierServer# Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        //access a test configuration entry by test id
        public TestTierConfigurationEntry getTestConfigurationById(int testID) 
        {
            return this._testTierBuilder.getItemFromConfigurationListById(testID);
        }
    
        //Methode to start a test(there only needs the testID, from wich the test process will fetch its entire configuration
        public void startTestProzessor(int testID) 
        {
            //run framework based test-executor
            ProcessStartInfo pInfo = new ProcessStartInfo();

            //Set path to test-prozessor executable
            pInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "CAT_Checker_TestProzessor.exe";
            //Set command parameter of executable - given TCP port, test ID and debug flag
            pInfo.Arguments = this._tcpPort + " " + testID + " " + debug.ToString();

            // The arguments above look like "8287 12 False": port, test ID, debug flag.
            pInfo.LoadUserProfile = true;
            pInfo.UseShellExecute = true;
            pInfo.WindowStyle = ProcessWindowStyle.Hidden;

            //Set work dir to the current working dir (bin-folder)
            pInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;

            //start process
            Process proc = Process.Start(pInfo);

            //register in runningTestProcesses list
            runningTestprozessMutex.WaitOne();
            // Tracked so processes can be counted and killed.
            _runningTestProcesses.Add(proc);
            runningTestprozessMutex.ReleaseMutex();
        }
        
        //Method returns the count of running test processes which is used by result UI to realise a counting wait for test results from test processes
        public int getRunningTestProzessCount() 
        {
            runningTestprozessMutex.WaitOne();
            
            //need to be checked befor accessing the counter, the process-objects might be dereferenced, and are in status terminated
            int res = 0;
            // Exited processes stay in the list until stopRunningTests clears it, so only live
            // ones are counted.
            foreach (Process proc in _runningTestProcesses) {
                if (!proc.HasExited) {
                    res++;
                }
            }
            runningTestprozessMutex.ReleaseMutex();

            return res;
        }

        //Methode to stop ongoing tests
        public void stopRunningTests()
        {
            //set stop trigger to stop test-runner from test tier level
            _stopTrigger = true;
            
            //stop and remove all TestDispatchers via TCP/IP
            dispatcherListLockMutex.WaitOne();
            // Dispatchers are closed but left in the list. Inactive ones are skipped.
            for (int i = 0; i <= this._activeDispatchers.Count - 1; i++) {
                TestTierServerDispatcher dp = (TestTierServerDispatcher)_activeDispatchers[i];
                if (dp.active) {
                    dp.Close();
                }
            }
            dispatcherListLockMutex.ReleaseMutex();

            //kill all running test proceses
            runningTestprozessMutex.WaitOne();
            // The array is one slot longer than the list. The extra slot stays null and the null
            // check below skips it.
            Process[] procList = new Process[this._runningTestProcesses.Count + 1];
            this._runningTestProcesses.CopyTo(procList);
            runningTestprozessMutex.ReleaseMutex();

            //we enumerate over a copy of the original list to not have changes within the list during enumeration
            foreach (Process proc in procList)
            {
                try {
                    // HasExited and Kill throw for processes that are gone or inaccessible. Those
                    // cases are ignored.
                    if (proc != null && !proc.HasExited)
                        proc.Kill();
                
                //occurs by killing not active process
                } catch (InvalidOperationException) {
                
                //occurs when you close childwindows for test prozesses very fast
                } catch (System.ComponentModel.Win32Exception) {
                
                }
            }

            //release and clear test process list
            runningTestprozessMutex.WaitOne();
            // Disposed only after the kill pass. Clearing the list makes the running count drop to
            // 0.
            foreach (Process proc in _runningTestProcesses) {
                proc.Dispose();
            }
            _runningTestProcesses.Clear();
            runningTestprozessMutex.ReleaseMutex();
        }

        ///// HANDLER for active dispatchers(TCP/IP) from test-prozesses
        /// 
        //methode for registering a dispatcher for server control
        public void addActiveDispatcher(TestTierServerDispatcher dp) 
        {
            dispatcherListLockMutex.WaitOne();
            _activeDispatchers.Add(dp);
            dispatcherListLockMutex.ReleaseMutex();
        }

        //remove a dispatcher from active dispatcher list
        public void removeDispatcher(TestTierServerDispatcher dispatcher) 
        {
            if (_activeDispatchers.Contains(dispatcher)) 
            {
                dispatcherListLockMutex.WaitOne();
                _activeDispatchers.Remove(dispatcher);
                dispatcherListLockMutex.ReleaseMutex();
            }
        }

        ///some control on this server object/ TEST TIER control
        ///
        //this test tier server is stopped
        public void shutdown() {
            // Stops tests and dispatchers. The listening thread is background and ends with the
            // application.
            stopRunningTests();
        }

        ///////TEST TIER LOGGIN
        ///
        private bool _debug = false;
        /// <summary>
        /// Read when each test process starts and passed as its third argument. Changing it does
        /// not affect processes already running.
        /// </summary>
        public bool debug {
            get {
                return this._debug;
            }
            set {
                this._debug = value;
            }
        }
    }
}
