/*
 * starts servers on small written test lists, lets them run their test processes and checks what
 * reaches the listeners, what the server keeps and that no test process is left once the tests end
 * or are stopped. Each test writes its own XML list beside the program, then builds the server on
 * it. The asserts that follow each waitFor make the real check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using CatChecker.TestLibrary;
using Xunit;
using Commands = CatChecker.TestLibrary.TestTierServerProtocol.protocolCommands;

namespace CatChecker.TestTier.Tests
{
    //runs the tests through the stand-in test processes that the build puts beside the program
    public class TestRunTests
    {
        /// <summary>
        /// polls the condition every 100 ms for at most sixty seconds and returns without failing
        /// on timeout, so a condition still false is caught by the assert after it.
        /// </summary>
        private static void waitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(60)) {
                Thread.Sleep(100);
            }
        }

        //the test processes run under mono, so they are told by their command line
        private static int testProcessCount()
        {
            return Process.GetProcesses().Count(process => {
                try {
                    // the cmdline file holds the process's arguments split by zero bytes, so
                    // Contains still finds the executable's name; a process that ends between the
                    // listing and the read throws an IOException and is not counted.
                    return File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains("CAT_Checker_TestProzessor.exe");
                } catch (IOException) {
                    return false;
                }
            });
        }

        [Fact]
        public void runStartsEachActiveTestAndKeepsItsResult()
        {
            // test 3 is inactive, so only 1 and 2 are expected to report; test 2 waits for test 1,
            // so the expected order is 1 then 2.
            TestTierConfiguration configuration = TestTierHelper.configure("runtests",
                "<test id='1' label='Login' active='true' /><test id='2' label='Report' constraintID='1' active='true' />" +
                "<test id='3' label='Export' active='false' />");
            TestTierServer server = TestTierHelper.startServer(configuration);
            List<int> results = new List<int>();
            foreach (TestTierConfigurationEntry entry in configuration.configuratedTestList) {
                // the listeners are called from the server's side while the test thread reads the
                // list, so adding is locked.
                TestResultListener listener = new TestResultListener(entry, result => { lock (results) results.Add(result.testID); });
                server.registerTestResultListener(ref listener);
            }

            server.run();
            waitFor(() => results.Count == 2 && server.getRunningTestProzessCount() == 0);

            Assert.Equal(new[] { 1, 2 }, results);
            Assert.Equal(2, server.getTestResultById(2).testID);
            // the inactive test 3 never ran, so no result is expected to be kept for it.
            Assert.Null(server.getTestResultById(3));
            Assert.Equal(0, server.getRunningTestProzessCount());
        }

        [Fact]
        public void stopRunningTestsClosesTheConnectionsAndKillsTheWaitingProcesses()
        {
            // test 2 waits for the inactive test 1, so its process blocks on REQUESTTESTRESULT and
            // keeps running.
            TestTierConfiguration configuration = TestTierHelper.configure("stoptests",
                "<test id='1' label='Never run' active='false' /><test id='2' label='Waiting' constraintID='1' active='true' />");
            TestTierServer server = TestTierHelper.startServer(configuration);

            server.run();
            // an established connection on the server's port shows the process of test 2 has
            // connected.
            waitFor(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Any(connection => connection.LocalEndPoint.Port == server.tcpPort && connection.State == TcpState.Established));
            Assert.Equal(1, testProcessCount());
            //a second test process that waits for test 1 too
            TcpClient client;
            TestTierServerProtocolService service = TestTierHelper.connect(server, out client);
            TestTierHelper.request(service, client, Commands.HELLO, null, Commands.CONFIG);
            TestTierHelper.send(service, client, Commands.REQUESTTESTRESULT, 1);
            // both connections are expected to close, so the pending read gets 0 bytes and getData
            // throws, and the blocked process is expected to be killed.
            server.stopRunningTests();

            Assert.Throws<IOException>(() => service.getData(client, -1));
            waitFor(() => testProcessCount() == 0);
            Assert.Equal(0, testProcessCount());
            Assert.Equal(0, server.getRunningTestProzessCount());
        }
    }
}
