/*
 * Stands in for the phone side of the program's TCP link in tests: each Phone opens a loopback
 * listener, has a TcpConnectionManager connect to it, and exposes the accepted stream for raw
 * writes and exact-length reads. Static helpers serve all test classes: they read length-prefixed
 * frames, check transport-stream packets, build validated settings, capture console output and
 * poll a condition for up to 30 seconds. captureLog must run before logged is used, since logged
 * searches the writer that captureLog installs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using galrovo.data;
using galrovo.network;
using Xunit;

// The tests share the console, the current folder and the fixed ports of the program
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace galrovo.Tests
{
    /// <summary>
    /// Plays the phone: a loopback listener that the program's TcpConnectionManager connects to.
    /// </summary>
    class Phone : IDisposable
    {
        /// <summary>
        /// Shared by all tests; each captureLog call replaces both writers, so only text written
        /// after the latest call is searched.
        /// </summary>
        private static TextWriter log;
        private static StringWriter logText;
        private TcpListener listener;
        private TcpClient client;
        internal NetworkStream stream;

        internal Phone(DataBridge dataBridge, ConnectionConsumer consumer)
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint
            // and handed to the connection.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpConnectionManager connection = new TcpConnectionManager();
            connection.setup(dataBridge, consumer, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "test");
            connection.begin();
            // Blocks until the manager started by begin has connected; the 30-second read timeout
            // makes a silent peer fail the read instead of hanging the test.
            client = listener.AcceptTcpClient();
            stream = client.GetStream();
            stream.ReadTimeout = 30000;
        }

        internal void write(params byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        internal byte[] read(int count)
        {
            return read(stream, count);
        }

        internal static byte[] read(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            // Read may return fewer bytes than asked, so it loops until count bytes are in; a
            // return of 0 means the peer closed and fails the assertion.
            for (int done = 0; done < count; )
            {
                int read = stream.Read(bytes, done, count - done);
                Assert.True(read > 0, "the connection ended");
                done += read;
            }
            return bytes;
        }

        internal byte[] readFrame()
        {
            return readFrame(stream);
        }

        internal static byte[] readFrame(Stream stream)
        {
            byte[] length = read(stream, 4);
            // The 4-byte length prefix is big-endian: bytes 00 00 01 00 give a 256-byte body.
            return read(stream, length[0] << 24 | length[1] << 16 | length[2] << 8 | length[3]);
        }

        internal static void assertTransportStream(byte[] bytes)
        {
            // Checks the 0x47 sync byte at the start of each 188-byte transport-stream packet; a
            // trailing partial packet is checked only at its first byte.
            for (int i = 0; i < bytes.Length; i += 188)
            {
                Assert.Equal(0x47, bytes[i]);
            }
        }

        internal static Settings settings(int width, int height)
        {
            Settings settings = new Settings();
            settings.deviceSettings = new DeviceSettings(width, height, 1, 1, 1, 1, 0.5f, 0.5f, 0.5f, 0.5f, 1, 0, 0, 0, "", "", "android", "", "");
            settings.ipAddress = "127.0.0.1";
            settings.validate();
            return settings;
        }

        /// <summary>
        /// The program's own folder, with ext/ and settings.json, as the current folder.
        /// </summary>
        internal static void inProgramFolder()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        internal static void captureLog()
        {
            logText = new StringWriter();
            log = TextWriter.Synchronized(logText);
            Console.SetOut(log);
        }

        internal static bool logged(String text)
        {
            // The captured text is read under a lock on the synchronized writer, and the search is
            // retried until the text appears or 30 seconds pass.
            return waitFor(() => { lock (log) { return logText.ToString().Contains(text); } });
        }

        internal static bool waitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 10 ms and returns false on timeout instead of throwing, so callers
                // can assert with their own message.
                if (watch.ElapsedMilliseconds > 30000)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        internal static void invoke(object target, String method, params object[] arguments)
        {
            // Looks up a non-public instance method by name; if none matches, GetMethod gives null
            // and the call throws.
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments);
        }

        public void Dispose()
        {
            client.Close();
            listener.Stop();
        }
    }
}
