/*
 * Runs the ffmpeg-based video processors with Phone writing requests and reading replies on the
 * video connection: the H.264 processor's HTTP stream to a local player on port 1234 and its
 * queued commands, the chunked variant's length-prefixed replies, and the MJPEG processor's push
 * to port 7778. One test starts the whole program in another process. endEncoder kills the
 * processor's private encoder process through reflection, to see how each processor behaves when
 * the encoder ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using galrovo.data;
using galrovo.processing;
using Xunit;

namespace galrovo.Tests
{
    public class FfmpegProcessorTests
    {
        public FfmpegProcessorTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test.
            Phone.inProgramFolder();
        }

        /// <summary>
        /// Depends on a private instance field named ffmpegProcess that holds a Process; if no such
        /// field exists, GetField gives null and the call throws NullReferenceException.
        /// </summary>
        private static void endEncoder(object processor)
        {
            ((Process)processor.GetType().GetField("ffmpegProcess", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(processor)).Kill();
        }

        [Fact]
        public void h264GoesToTheLocalPlayerAndQueuedCommandsToThePhone()
        {
            Settings settings = Phone.settings(320, 240);
            DataBridge dataBridge = new DataBridge(settings);
            ImageProcessorh264 h264 = new ImageProcessorh264(dataBridge, settings);
            // Stopped before any player came, it closes its port and starts again on the next connection
            using (new Phone(dataBridge, h264))
            {
                h264.end();
            }
            // After end with no player connected, nothing listens on 1234 any more.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 1234));
            using (Phone phone = new Phone(dataBridge, h264))
            {
                // The command is sent in answer to the phone's request byte, most significant byte
                // first: 0x01020304 arrives as 1, 2, 3, 4.
                h264.queueCmd(0x01020304);
                phone.write(1);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, phone.read(4));

                TcpClient player = new TcpClient();
                Assert.True(Phone.waitFor(() => { try { player.Connect("127.0.0.1", 1234); return true; } catch (SocketException) { return false; } }));
                NetworkStream stream = player.GetStream();
                stream.ReadTimeout = 30000;
                String header = "";
                // The header is read one byte at a time so that none of the stream after the blank
                // line is consumed here.
                while (!header.EndsWith("\r\n\r\n"))
                    header += (char)Phone.read(stream, 1)[0];
                Assert.StartsWith("HTTP/1.0 200 OK", header);
                // 188 bytes is the size of an MPEG transport stream packet, so four packets are
                // read.
                Phone.assertTransportStream(Phone.read(stream, 188 * 4));
                // When the encoder ends, so does the player's stream
                endEncoder(h264);
                // Read returns 0 once the processor closes the player's connection; otherwise a
                // read fails after the 30 s timeout.
                while (stream.Read(new byte[4096], 0, 4096) > 0)
                {
                }
                h264.end();
                player.Close();
            }
        }

        [Fact]
        public void h264StopEndsCleanlyAfterThePlayerHasLeft()
        {
            TcpListener video = ProgramTests.listen();
            TcpListener sensor = ProgramTests.listen();
            String file = ProgramTests.settingsFile(settings =>
            {
                settings["videoStream"] = 1;
                settings["videoPort"] = ((IPEndPoint)video.LocalEndpoint).Port;
                settings["sensorPort"] = ((IPEndPoint)sensor.LocalEndpoint).Port;
            });
            // The program runs in its own process: the test host ignores exceptions on other threads
            List<String> lines = new List<String>();
            Process program = ProgramTests.start(file, lines);
            TcpClient player = null;
            Assert.True(Phone.waitFor(() => { try { player = new TcpClient("127.0.0.1", 1234); return true; } catch (SocketException) { return false; } }));
            player.GetStream().ReadTimeout = 30000;
            Phone.read(player.GetStream(), 188 * 4);
            player.Close();
            // Waits for the program to print a line starting with oops after the first player has
            // gone.
            Assert.True(Phone.waitFor(() => { lock (lines) { return lines.Exists(line => line != null && line.StartsWith("oops")); } }));
            // The next player gets the stream
            player = new TcpClient("127.0.0.1", 1234);
            player.GetStream().ReadTimeout = 30000;
            Assert.StartsWith("HTTP/1.0 200 OK", Encoding.ASCII.GetString(Phone.read(player.GetStream(), 188 * 4)));
            player.Close();
            ProgramTests.stopsWith0(program);
            video.Stop();
            sensor.Stop();
        }

        [Fact]
        public void h264ChunksGoToThePhoneLengthPrefixed()
        {
            // The file is removed first so the assertion shows that constructing the processor
            // alone writes no file there.
            File.Delete("C:\\tmp\\test.mts");
            Settings settings = Phone.settings(320, 240);
            DataBridge dataBridge = new DataBridge(settings);
            ImageProcessorh264WorksSlow h264 = new ImageProcessorh264WorksSlow(dataBridge, settings);
            Assert.False(File.Exists("C:\\tmp\\test.mts"));
            using (Phone phone = new Phone(dataBridge, h264))
            {
                MemoryStream received = new MemoryStream();
                while (received.Length < 188 * 4)
                {
                    phone.write(1);
                    byte[] chunk = phone.readFrame();
                    received.Write(chunk, 0, chunk.Length);
                }
                Phone.assertTransportStream(received.ToArray());
                // When the encoder ends, what it wrote still comes, and no empty chunks after it
                endEncoder(h264);
                phone.stream.ReadTimeout = 2000;
                // Each request must still get a non-empty chunk; once chunks stop, the read times
                // out after 2 s with IOException, which ends the loop as the test expects, while
                // an empty chunk fails Assert.NotEmpty instead.
                Assert.Throws<IOException>(new Action(() => { while (true) { phone.write(1); Assert.NotEmpty(phone.readFrame()); } }));
                h264.end();
            }
        }

        [Fact]
        public void ffmpegPushesTheFramesToThePhonesPort7778()
        {
            TcpListener push = new TcpListener(IPAddress.Loopback, 7778);
            push.Start();
            Settings settings = Phone.settings(320, 240);
            DataBridge dataBridge = new DataBridge(settings);
            ImageProcessorMjpgFF processor = new ImageProcessorMjpgFF(dataBridge, settings);
            using (Phone phone = new Phone(dataBridge, processor))
            {
                bool requesting = true;
                // Requests keep going on another thread so the processor keeps working while this
                // thread waits for the push connection.
                Thread requests = new Thread(() =>
                {
                    while (requesting)
                    {
                        phone.write(1);
                        phone.readFrame();
                    }
                });
                requests.Start();
                Assert.True(Phone.waitFor(push.Pending));
                NetworkStream stream = push.AcceptTcpClient().GetStream();
                stream.ReadTimeout = 60000;
                Phone.assertTransportStream(Phone.read(stream, 188 * 4));
                requesting = false;
                requests.Join();
                processor.end();
            }
            push.Stop();
        }

        [Fact]
        public void runProcessStartsTheBridgeFromExt()
        {
            // adb must be runnable here; its forward output must name the port and it must exit
            // with 0.
            Process adb = Utils.runProcess("adb", "forward tcp:7777 tcp:7777");
            Assert.Contains("tcp:7777", adb.StandardOutput.ReadToEnd());
            adb.WaitForExit();
            Assert.Equal(0, adb.ExitCode);
        }
    }
}
