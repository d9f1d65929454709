// Stand-in for CAT_Checker_TestProzessor.exe, the test process that TestTierServer starts for each active test.
// It runs no test of its own: it only speaks the test tier protocol for its test and reports a TestResult.
using System;
using System.Net.Sockets;
using CatChecker.TestLibrary;

namespace CatChecker.TestProzessor
{
    public static class Program
    {
        //arguments as TestTierServer.startTestProzessor gives them: <tcpPort> <testID> <debug>
        public static int Main(string[] args)
        {
            try {
                TcpClient client = new TcpClient();
                client.Connect(CatChecker.TestLibrary.TestTier.localAddress, Int32.Parse(args[0]));
                TestTierServerProtocolService service = new TestTierServerProtocolService();
                service.stream = client.GetStream();

                request(service, client, TestTierServerProtocol.protocolCommands.HELLO, null);
                TestTierConfigurationEntry entry = (TestTierConfigurationEntry)request(service, client, TestTierServerProtocol.protocolCommands.TESTDATA, Int32.Parse(args[1])).data;
                //wait until the test this test is constrained on has reported
                if (entry.constraintID != 0) {
                    request(service, client, TestTierServerProtocol.protocolCommands.REQUESTTESTRESULT, entry.constraintID);
                }
                TestResult result = new TestResult();
                result.testID = entry.testID;
                request(service, client, TestTierServerProtocol.protocolCommands.SENDTEST, result);
                request(service, client, TestTierServerProtocol.protocolCommands.BYE, null);

                client.Close();
                return 0;
            } catch (Exception e) {
                Console.Error.WriteLine("Test process " + String.Join(" ", args) + ": " + e.Message);
                return 1;
            }
        }

        //sends one unit and gives the server's answer
        private static TestTierServerProtocolServiceDataUnit request(TestTierServerProtocolService service, TcpClient client, TestTierServerProtocol.protocolCommands command, object data)
        {
            TestTierServerProtocolServiceDataUnit sdu = new TestTierServerProtocolServiceDataUnit();
            sdu.protocolCommand = command;
            sdu.data = data;
            service.sdu = sdu;
            service.pushData(client);
            return service.getData(client, -1);
        }
    }
}
