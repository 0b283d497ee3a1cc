/*
 * Declares an abstract connection contract whose subclasses implement setup, writes, reads,
 * availability, begin, end and endpoint lookup. A protected setup overload stores the bridge,
 * consumer and name shared by all subclasses.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace galrovo.network
{
    abstract class ConnectionManager
    {
		public String name;
		public ConnectionConsumer consumer;
        internal data.DataBridge dataBridge;

		/// <summary>
		/// Subclasses can call this from their public setup to fill the shared fields; it takes no
		/// address or port.
		/// </summary>
		protected void setup(data.DataBridge dataBridge, ConnectionConsumer consumer, String name) {
			this.consumer = consumer;
			this.name = name;
            this.dataBridge = dataBridge;
		}

		public abstract void setup(data.DataBridge dataBridge, ConnectionConsumer consumer, String ip, int port, String name);

		public abstract void write(byte[] bytes);

        internal abstract void write(byte[] bytes, int length);

		public abstract int read();

		public abstract int read(byte[] bytes);

		public abstract byte[] readBytes();

		public abstract bool available();

        public abstract void end();

		public abstract void begin();

        public abstract IPEndPoint getIpe();

	}
}
