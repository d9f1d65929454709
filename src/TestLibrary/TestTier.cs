using System.Net;

namespace CatChecker.TestLibrary
{
    public static class TestTier
    {
        //address the test tier server listens on and the test processes connect to - TCP/IP only IPV4
        public static readonly IPAddress localAddress = IPAddress.Loopback;
    }
}
