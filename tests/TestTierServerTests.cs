/*
 * drives a TestTierServer over raw TCP as a test process does and checks each answer command
 * together with what the listeners and the kept results see. One connection goes through HELLO,
 * TESTDATA for a known and an unknown id, SENDTEST while a second connection waits on
 * REQUESTTESTRESULT, a unit announced by its size and written in two parts, then CLOSE and BYE. A
 * second test checks that two servers take different ports.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using CatChecker.TestLibrary;
using Xunit;
using Commands = CatChecker.TestLibrary.TestTierServerProtocol.protocolCommands;

namespace CatChecker.TestTier.Tests
{
    public class TestTierServerTests
    {
        [Fact]
        public void answersTheProtocolOfATestProcess()
        {
            TestTierConfiguration configuration = TestTierHelper.configure("servertests",
                "<test id='1' label='Login' active='true' /><test id='2' label='Report' constraintID='1' active='true' />");
            TestTierServer server = TestTierHelper.startServer(configuration);
            List<int> loginResults = new List<int>();
            List<int> reportResults = new List<int>();
            // each listener is bound to one entry, so a result of test 1 should reach only
            // loginListener.
            TestResultListener loginListener = new TestResultListener(configuration.configuratedTestList[0], result => loginResults.Add(result.testID));
            TestResultListener reportListener = new TestResultListener(configuration.configuratedTestList[1], result => reportResults.Add(result.testID));
            server.registerTestResultListener(ref loginListener);
            server.registerTestResultListener(ref reportListener);

            //a second test process waits for the result of test 1
            TcpClient waitingClient;
            TestTierServerProtocolService waiting = TestTierHelper.connect(server, out waitingClient);
            // this connection skips HELLO and only waits; its answer is read after test 1 reports.
            TestTierHelper.send(waiting, waitingClient, Commands.REQUESTTESTRESULT, 1);

            TcpClient client;
            TestTierServerProtocolService service = TestTierHelper.connect(server, out client);
            Assert.IsType<TestSetup>(TestTierHelper.request(service, client, Commands.HELLO, null, Commands.CONFIG));
            TestTierConfigurationEntry entry = (TestTierConfigurationEntry)TestTierHelper.request(service, client, Commands.TESTDATA, 1, Commands.TESTCONFIG);
            Assert.Equal("Login", entry.label);
            // an id with no configured test gets NODATA.
            TestTierHelper.request(service, client, Commands.TESTDATA, 7, Commands.NODATA);

            Thread.Sleep(200);
            // test 1 has not reported yet, so nothing may have arrived on the waiting connection.
            Assert.False(waiting.stream.DataAvailable);
            TestResult sent = new TestResult();
            sent.testID = 1;
            // the result is expected to be acknowledged, kept under its id, given to test 1's
            // listener alone and passed on to the waiting connection.
            TestTierHelper.request(service, client, Commands.SENDTEST, sent, Commands.ACK);
            Assert.Equal(1, server.getTestResultById(1).testID);
            Assert.Equal(new[] { 1 }, loginResults);
            Assert.Empty(reportResults);
            TestResult waitedFor = (TestResult)waiting.getData(waitingClient, -1).data;
            Assert.Equal(1, waitedFor.testID);
            //a test process may end without BYE
            waitingClient.Close();

            //a unit announced by its size is read whole, though it comes in two parts
            TestTierServerProtocolServiceDataUnit sdu = new TestTierServerProtocolServiceDataUnit();
            sdu.protocolCommand = Commands.TESTDATA;
            sdu.data = 2;
            MemoryStream packet = new MemoryStream();
            new BinaryFormatter().Serialize(packet, sdu);
            // ToArray copies exactly the written bytes, so bytes.Length is the size to announce.
            byte[] bytes = packet.ToArray();
            // the server echoes the announced size with ACKNEXTPACKETSIZE.
            Assert.Equal(bytes.Length, TestTierHelper.request(service, client, Commands.NEXTPACKETSIZE, bytes.Length, Commands.ACKNEXTPACKETSIZE));
            service.stream.Write(bytes, 0, 10);
            // the pause lets the first 10 bytes arrive alone, so a correct answer shows the server
            // read on to the announced size.
            Thread.Sleep(200);
            service.stream.Write(bytes, 10, bytes.Length - 10);
            TestTierServerProtocolServiceDataUnit answer = service.getData(client, -1);
            Assert.Equal(Commands.TESTCONFIG, answer.protocolCommand);
            // id 2 is the Report entry.
            Assert.Equal("Report", ((TestTierConfigurationEntry)answer.data).label);

            TestTierHelper.request(service, client, Commands.CLOSE, null, Commands.CLOSEDA);
            TestTierHelper.request(service, client, Commands.BYE, null, Commands.BYEACK);
            // after BYEACK the server is expected to close its side, so the next read gets 0 bytes
            // and getData throws.
            Assert.Throws<IOException>(() => service.getData(client, -1));
            // a connection on the server's port in CloseWait would be one whose peer closed while
            // the server kept it open, as waitingClient did without BYE.
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(),
                connection => connection.LocalEndPoint.Port == server.tcpPort && connection.State == TcpState.CloseWait);
        }

        [Fact]
        public void aSecondServerTakesTheNextFreePort()
        {
            TestTierConfiguration configuration = TestTierHelper.configure("porttests", "<test id='1' active='true' />");
            TestTierServer first = TestTierHelper.startServer(configuration);
            TestTierServer second = TestTierHelper.startServer(configuration);

            // the second server is expected to take a higher port while the first holds its own.
            Assert.True(first.tcpPort >= 8285);
            Assert.True(second.tcpPort > first.tcpPort);
            TcpClient client;
            TestTierServerProtocolService service = TestTierHelper.connect(second, out client);
            // a HELLO answered with CONFIG shows the second server listens on the port it reports.
            TestTierHelper.request(service, client, Commands.HELLO, null, Commands.CONFIG);
        }
    }
}
