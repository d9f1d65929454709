namespace CatChecker.TestLibrary
{
    //protocol between the test tier server and its test processes
    public static class TestTierServerProtocol
    {
        //commands of a service data unit - requests of the test process and the answers of the server
        public enum protocolCommands
        {
            HELLO, CONFIG,
            TESTDATA, TESTCONFIG, NODATA,
            REQUESTTESTRESULT, TESTRESULT,
            SENDTEST, ACK,
            NEXTPACKETSIZE, ACKNEXTPACKETSIZE,
            BYE, BYEACK,
            CLOSE, CLOSEDA
        }
    }
}
