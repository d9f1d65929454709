using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using CatChecker.Library;
using CatChecker.TestLibrary;
using CatChecker.TestTier;
using Xunit;

//the servers of the tests take ports one after another, so the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CatChecker.TestTier.Tests
{
    //reads test lists and speaks the protocol as a test process does
    public static class TestTierHelper
    {
        //under Mono, xunit's domain names the program's folder without the closing separator that a program's own domain has
        static TestTierHelper()
        {
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = setup.ApplicationBase.TrimEnd('/') + "/";
        }

        //writes the test elements as <name>.xml beside the program and reads it as the program does
        public static TestTierConfiguration configure(string name, string tests)
        {
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + name + ".xml", "<tests>" + tests + "</tests>");
            return new TestTierConfiguration(new XMLConfParser(name));
        }

        public static TestTierServer startServer(TestTierConfiguration configuration)
        {
            return new TestTierServer(new TestTierBuilder(configuration), new TestSetup());
        }

        public static TestTierServerProtocolService connect(TestTierServer server, out TcpClient client)
        {
            client = new TcpClient();
            client.Connect(CatChecker.TestLibrary.TestTier.localAddress, server.tcpPort);
            TestTierServerProtocolService service = new TestTierServerProtocolService();
            service.stream = client.GetStream();
            return service;
        }

        public static void send(TestTierServerProtocolService service, TcpClient client, TestTierServerProtocol.protocolCommands command, object data)
        {
            TestTierServerProtocolServiceDataUnit sdu = new TestTierServerProtocolServiceDataUnit();
            sdu.protocolCommand = command;
            sdu.data = data;
            service.sdu = sdu;
            service.pushData(client);
        }

        //sends one unit, checks the command of the answer and gives its data
        public static object request(TestTierServerProtocolService service, TcpClient client, TestTierServerProtocol.protocolCommands command, object data, TestTierServerProtocol.protocolCommands answer)
        {
            send(service, client, command, data);
            TestTierServerProtocolServiceDataUnit sdu = service.getData(client, -1);
            Assert.Equal(answer, sdu.protocolCommand);
            return sdu.data;
        }
    }
}
