/*
 * Connects to the phone as a TCP client and serves as the byte channel of one processor. setup
 * must come before begin, which connects and then passes this object to the consumer's connected,
 * or reports the failure and calls notConnected instead; reads and writes need the stream that
 * begin opened. Reads block on the socket, and each write is flushed at once.
 */
using System;
using System.Net;
using System.Net.Sockets;
using galrovo.data;

namespace galrovo.network
{
    /// <summary>
    /// The PC side of a connection to the phone, which listens: connects over TCP to the phone's address.
    /// </summary>
    class TcpConnectionManager : ConnectionManager
    {
        private String ip;
        private int port;
        private TcpClient client;
        private NetworkStream stream;

        public override void setup(DataBridge dataBridge, ConnectionConsumer consumer, String ip, int port, String name)
        {
            setup(dataBridge, consumer, name);
            this.ip = ip;
            this.port = port;
        }

        public override void begin()
        {
            try
            {
                // Over USB tethering the local end is bound to this side of the phone's gateway
                String bindAddress = Utils.getBindAddress(ip);
                // Port 0 lets the system choose the local port.
                client = bindAddress == null ? new TcpClient() : new TcpClient(new IPEndPoint(IPAddress.Parse(bindAddress), 0));
                // Without Nagle's delay, small writes such as a one-byte request go out at once.
                client.NoDelay = true;
                client.Connect(ip, port);
                stream = client.GetStream();
            }
            catch (Exception e)
            {
                dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 0, "Could not connect (" + name + ") to " + ip + ":" + port + ": " + e.Message);
                consumer.notConnected(e.Message);
                return;
            }
            consumer.connected(this);
        }

        public override int read()
        {
            return stream.ReadByte();
        }

        /// <summary>
        /// Fills the whole array, as TCP may deliver a packet in pieces.
        /// </summary>
        public override int read(byte[] bytes)
        {
            int count = 0;
            // Example: a 10-byte array filled by reads of 4 and 6 returns 10; if the phone closes
            // first it returns -1, with the bytes so far left in the array, and an empty array
            // returns 0 without reading.
            while (count < bytes.Length)
            {
                int read = stream.Read(bytes, count, bytes.Length - count);
                if (read <= 0)
                {
                    return -1;
                }
                count += read;
            }
            return count;
        }

        public override byte[] readBytes()
        {
            // Sized by what has already arrived, so it does not wait for more and gives an empty
            // array when nothing is there.
            byte[] bytes = new byte[client.Available];
            read(bytes);
            return bytes;
        }

        public override bool available()
        {
            return client.Available > 0;
        }

        public override void write(byte[] bytes)
        {
            write(bytes, bytes.Length);
        }

        internal override void write(byte[] bytes, int length)
        {
            stream.Write(bytes, 0, length);
            stream.Flush();
        }

        public override void end()
        {
            if (client != null)
            {
                client.Close();
            }
        }

        public override IPEndPoint getIpe()
        {
            return (IPEndPoint)client.Client.RemoteEndPoint;
        }
    }
}
