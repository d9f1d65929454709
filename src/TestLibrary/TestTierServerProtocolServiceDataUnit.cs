using System;

namespace CatChecker.TestLibrary
{
    //one unit of the test tier protocol: a command and its data
    [Serializable]
    public class TestTierServerProtocolServiceDataUnit
    {
        private TestTierServerProtocol.protocolCommands _protocolCommand;
        public TestTierServerProtocol.protocolCommands protocolCommand {
            get { return _protocolCommand; }
            set { _protocolCommand = value; }
        }
        //a TestSetup, a configuration entry, a TestResult, a test id, a packet size or a text
        private object _data = null;
        public object data {
            get { return _data; }
            set { _data = value; }
        }
    }
}
