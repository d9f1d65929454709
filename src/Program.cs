using System;
using System.Threading;
using CatChecker.Library;
using CatChecker.TestLibrary;

namespace CatChecker.TestTier
{
    //start of the test tier - runs the tests of tests.xml and prints their results as they arrive
    public static class Program
    {
        public static void Main()
        {
            TestTierConfiguration configuration = new TestTierConfiguration(new XMLConfParser(TestTierConfiguration.configFile));
            if (!configuration.initialized) {
                Console.Error.WriteLine("No test is configured in " + TestTierConfiguration.configFile + ".xml");
                Environment.Exit(1);
            }
            TestTierServer server = new TestTierServer(new TestTierBuilder(configuration), new TestSetup());

            int reportedTests = 0;
            foreach (TestTierConfigurationEntry entry in configuration.configuratedTestList) {
                TestResultListener listener = new TestResultListener(entry, result => {
                    Console.WriteLine("Result of test " + entry.testID + ": " + entry.label);
                    Interlocked.Increment(ref reportedTests);
                });
                server.registerTestResultListener(ref listener);
            }
            int activeTests = configuration.configuratedTestList.FindAll(entry => entry.active).Count;

            server.run();

            //counting wait until every active test has reported or, once they have started, no test process runs any more
            bool started = false;
            while (Volatile.Read(ref reportedTests) < activeTests) {
                Thread.Sleep(200);
                if (server.getRunningTestProzessCount() > 0) {
                    started = true;
                } else if (started) {
                    break;
                }
            }
            server.shutdown();

            Console.WriteLine(reportedTests + " of " + activeTests + " active tests reported");
            //exit ends the server's threads where a return from Main would let Mono abort them
            Environment.Exit(reportedTests == activeTests ? 0 : 1);
        }
    }
}
