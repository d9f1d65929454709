using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace CatChecker.TestLibrary
{
    //sends and receives the service data units of the test tier protocol on a TCP stream
    public class TestTierServerProtocolService
    {
        //stream of the TCP connection
        private NetworkStream _stream = null;
        public NetworkStream stream {
            get { return _stream; }
            set { _stream = value; }
        }
        //the unit to be pushed
        private TestTierServerProtocolServiceDataUnit _sdu = null;
        public TestTierServerProtocolServiceDataUnit sdu {
            get { return _sdu; }
            set { _sdu = value; }
        }

        //method writes the unit to the stream
        public void pushData(TcpClient client)
        {
            MemoryStream packet = new MemoryStream();
            new BinaryFormatter().Serialize(packet, _sdu);
            _stream.Write(packet.GetBuffer(), 0, (int)packet.Length);
        }

        //method reads one unit - exactly nextPacketSize bytes where they are announced, else what one read brings
        public TestTierServerProtocolServiceDataUnit getData(TcpClient client, int nextPacketSize)
        {
            byte[] packet = new byte[nextPacketSize > 0 ? nextPacketSize : client.ReceiveBufferSize];
            int size = 0;
            do {
                int read = _stream.Read(packet, size, packet.Length - size);
                if (read == 0) {
                    throw new IOException("The connection was closed");
                }
                size += read;
            } while (size < nextPacketSize);

            return (TestTierServerProtocolServiceDataUnit)new BinaryFormatter().Deserialize(new MemoryStream(packet, 0, size));
        }
    }
}
