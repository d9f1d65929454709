using System;
using System.Threading;
using System.Net.Sockets;

using CatChecker.Library.Log;
using CatChecker.TestLibrary;

namespace CatChecker.TestTier
{
    /// <summary>
    /// This class is used to handle arriving TCP access events
    /// </summary>
    public class TestTierServerDispatcher
    {
        //logger for test server
        private ILogger logger = LoggerFactory.getInstance(typeof(TestTierServerDispatcher));
        //id for objekt uniqueness
        private int _id;
        /// <summary>
        /// Taken from the server's counter. Dispatchers whose accept failed share an id with the
        /// next one.
        /// </summary>
        public int id { get { return _id; } }
        //represents active state of this dispatcher
        private bool _active = false;
        public bool active {
            get { return _active; }
        }
        //client TCP socket
        private TcpClient _cSocket = null;
        //Test-Server object
        private TestTierServer _server = null;
        //flag if clients closes the TCP connection 
        private bool _clientHasSentBye = false;
        //to handle the size of two parts of user data diffrentiated SDUs
        private int _nextPaketSize = -1;

        //constructor
        public TestTierServerDispatcher(TestTierServer server, int id) {
            this._server = server;
            this._id = id;
        }

        //Method to deploy a dispatched TCP connection from listener object
        public void dispatchTcpConnection(TcpClient cSocket) {
            // One dispatcher per accepted connection. The conversation runs on its own background
            // thread.
            this._cSocket = cSocket;
            //Basic test prozess protocol is calling for a disabled fragmentation
            this._cSocket.Client.DontFragment = true;

            Thread dispatchThread = new Thread(new ThreadStart(handleConversation));
            dispatchThread.IsBackground = true;
            dispatchThread.Start();
        }

        //Method to handle the created TCP conversation
        public void handleConversation() 
        {
            try {

                TestTierServerProtocolService service = null;

                // Set only once the thread runs. Until then stopRunningTests does not close this
                // dispatcher.
                _active = true;

                while (true) {

                    try {

                        //a readable socket without data is a client that has closed the connection without bye
                        if (!this._cSocket.Connected || this._clientHasSentBye || (this._cSocket.Client.Poll(0, SelectMode.SelectRead) && this._cSocket.Client.Available == 0)) {
                            break;
                        }

                        if (this._cSocket.GetStream().DataAvailable & _cSocket.Connected) {

                            //instantiate new service and link tcp stream to it
                            service = new TestTierServerProtocolService();
                            // A fresh service per SDU on the same stream. The announced packet
                            // size is passed so a split result is read at that size.
                            service.stream = this._cSocket.GetStream();

                            //some processing
                            processSDU(service.getData(_cSocket, this._nextPaketSize), service, this._cSocket);
                        }
                    } catch (Exception e) {
                        logger.error(e.ToString());
                        // Any failure ends the conversation and closes the socket.
                        break;
                    }

                    // Polls the connection every 20 ms.
                    Thread.Sleep(20);
                }

                if (service != null) {
                    service.stream.Close();
                    service = null;
                }

                // Marks the dispatcher inactive but does not remove it from the server's list.
                this.Close();
            } catch (Exception e) {
                logger.error(e.ToString());
            }
        }

        //the main method to parse the received service data unit and to provide an appropriate service according main protocol
        //
        /// Protocol states and acknowledgements
        /// 
        //	a) HELLO = Client requests test and its configuration from Server
        //	Client: Hello	b) Configuration = Server acknowledges of sending test configuration
        //	c) Request Test Data(Test ID) = Client requests testdata from Server
        //	Client: Test Data	d) Test-Result = Server acknowledges by sending a 'Test Result'
        //	e) Send Test Result(TestResult) = Client send the finished test to Server
        //	Client: 	f) ClientACK = Server acknowledges of receiving the test
        //  g)  Set packet size for next packet to (int) = Client needed to split the result data into two packets with said size, followed by next packet containing the last bytes
        //  Client:     h)  Server acknowledges the next expecting packet size to dispatcher
        //	i) BYE = Client closes TCP connection with message bye
        //	  Client: j) Server Acknowledges bye(No own TCP close) Server: Close() - cannot be acknowledges for closed connection
        private void processSDU(TestTierServerProtocolServiceDataUnit sdu, TestTierServerProtocolService service, TcpClient clientSocket) 
        {
            // Every command except NEXTPACKETSIZE resets the packet size to -1 after handling, so
            // an announced size applies to exactly the next packet.
            if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.HELLO) {
                
                TestTierServerProtocolServiceDataUnit resultSdu = new TestTierServerProtocolServiceDataUnit();
                resultSdu.protocolCommand = TestTierServerProtocol.protocolCommands.CONFIG;
                //to die zu liferierenden Daten werden via Setter in den SDU zugewiesen
                resultSdu.data = _server.testSetup;

                service.sdu = resultSdu;
                service.pushData(clientSocket);

            } else if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.TESTDATA) {

                TestTierServerProtocolServiceDataUnit resultSdu = new TestTierServerProtocolServiceDataUnit();
                resultSdu.protocolCommand = TestTierServerProtocol.protocolCommands.TESTCONFIG;
                // Sends a clone of the entry. An unknown ID gives null, and that or a testID of 0
                // is answered with NODATA.
                resultSdu.data = _server.getTestConfigurationById(Convert.ToInt32(sdu.data.ToString()))?.Clone();

                //check if requested test data are avaible
                if (resultSdu.data == null || ((TestTierConfigurationEntry)resultSdu.data).testID == 0) {
                    resultSdu.protocolCommand = TestTierServerProtocol.protocolCommands.NODATA;
                    resultSdu.data = "Test is not configurated or does not exist!";
                }

                service.sdu = resultSdu;
                service.pushData(clientSocket);

            } else if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.REQUESTTESTRESULT) {

                TestTierServerProtocolServiceDataUnit resultSdu = new TestTierServerProtocolServiceDataUnit();
                resultSdu.protocolCommand = TestTierServerProtocol.protocolCommands.TESTRESULT;

                // Blocks this conversation, polling every 50 ms with no time limit, until another
                // connection has delivered a result for that ID.
                while (true) 
                {
                    resultSdu.data = _server.getTestResultById(Convert.ToInt32(sdu.data.ToString()));

                    if (resultSdu.data != null)
                        break;

                    Thread.Sleep(50);
                }

                service.sdu = resultSdu;
                service.pushData(clientSocket);

            } else if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.SENDTEST) {

                // The result is stored and its listeners fire before ACK is sent.
                _server.enqueueTestResult((TestResult)sdu.data);

                TestTierServerProtocolServiceDataUnit resultSdu = new TestTierServerProtocolServiceDataUnit();
                resultSdu.protocolCommand = TestTierServerProtocol.protocolCommands.ACK;

                service.sdu = resultSdu;
                service.pushData(clientSocket);

            } else if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.NEXTPACKETSIZE) {

                //hold the size of the next packet
                this.setPacketSizeForNextPacket(Convert.ToInt32(sdu.data));

                TestTierServerProtocolServiceDataUnit resultSdu = new TestTierServerProtocolServiceDataUnit();
                resultSdu.protocolCommand = TestTierServerProtocol.protocolCommands.ACKNEXTPACKETSIZE;
                // The size is echoed so the client can confirm it.
                resultSdu.data = Convert.ToInt32(sdu.data);

                service.sdu = resultSdu;
                service.pushData(clientSocket);

            } else if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.BYE) {

                //ack and wait for close
                TestTierServerProtocolServiceDataUnit resultSdu = new TestTierServerProtocolServiceDataUnit();
                resultSdu.protocolCommand = TestTierServerProtocol.protocolCommands.BYEACK;

                // Set before the acknowledgement is sent. The loop ends on its next check, after
                // BYEACK has gone out.
                _clientHasSentBye = true;

                service.sdu = resultSdu;
                service.pushData(clientSocket);

            } else if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.CLOSE) {

                TestTierServerProtocolServiceDataUnit resultSdu = new TestTierServerProtocolServiceDataUnit();
                resultSdu.protocolCommand = TestTierServerProtocol.protocolCommands.CLOSEDA;

                service.sdu = resultSdu;
                service.pushData(clientSocket);

            }

            //reset packet size if the problematic packet was realised
            if (sdu.protocolCommand != TestTierServerProtocol.protocolCommands.NEXTPACKETSIZE)
                this.setPacketSizeForNextPacket(-1);
        }

        //method to close dispatcher and its tcp socket
        public void Close() 
        {
            // Closes the underlying socket and then the client, and marks the dispatcher inactive.
            _cSocket.Client.Close();
            _cSocket.Close();
            _active = false;
        }

        //method to hold the size of the upcomming packet
        public void setPacketSizeForNextPacket(int size) 
        {
            // -1 means no size was announced.
            this._nextPaketSize = size;
        }
    }
}
