/*
 * Runs the built program end to end under mono with a changed copy of settings.json, and plays
 * both phone endpoints with loopback listeners whose ports are written into that copy. The full
 * test reads one length-prefixed frame from the video link and checks that it decodes as a
 * 1280x720 image, sends one sensor packet and waits for its console line, then closes standard
 * input and expects exit code 0. The constructor makes the program folder current, so
 * settings.json and the relative executable name resolve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace galrovo.Tests
{
    public class ProgramTests
    {
        public ProgramTests()
        {
            Phone.inProgramFolder();
        }

        internal static String settingsFile(Action<JObject> change)
        {
            JObject settings = JObject.Parse(File.ReadAllText("settings.json"));
            change(settings);
            // The changed settings go to a new temporary file, so the settings.json in the program
            // folder stays untouched.
            String file = Path.GetTempFileName();
            File.WriteAllText(file, settings.ToString());
            return file;
        }

        internal static TcpListener listen()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        internal static Process start(String file, List<String> lines)
        {
            Process program = new Process();
            program.StartInfo = new ProcessStartInfo("mono", "galrovo.exe " + file);
            program.StartInfo.UseShellExecute = false;
            program.StartInfo.RedirectStandardInput = true;
            program.StartInfo.RedirectStandardOutput = true;
            // Output lines arrive on another thread, so the list is locked here and wherever the
            // test reads it.
            program.OutputDataReceived += (sender, line) => { lock (lines) { lines.Add(line.Data); } };
            program.Start();
            program.BeginOutputReadLine();
            return program;
        }

        /// <summary>
        /// Enter (the end of its input) ends the program with 0.
        /// </summary>
        internal static void stopsWith0(Process program)
        {
            program.StandardInput.Close();
            Assert.True(program.WaitForExit(30000));
            Assert.Equal(0, program.ExitCode);
        }

        [Fact]
        public void startStreamsTheScreenAndReadsHeadTracking()
        {
            TcpListener video = listen();
            TcpListener sensor = listen();
            String file = settingsFile(settings =>
            {
                settings["videoPort"] = ((IPEndPoint)video.LocalEndpoint).Port;
                settings["sensorPort"] = ((IPEndPoint)sensor.LocalEndpoint).Port;
            });
            List<String> lines = new List<String>();
            Process program = start(file, lines);

            NetworkStream videoStream = video.AcceptTcpClient().GetStream();
            videoStream.ReadTimeout = 30000;
            // One byte is sent to the program before the frame is read back.
            videoStream.WriteByte(1);
            using (Bitmap frame = new Bitmap(new MemoryStream(Phone.readFrame(videoStream))))
            {
                Assert.Equal(new Size(1280, 720), frame.Size);
            }

            byte[] packet = new byte[53];
            packet[0] = 0x21;
            // Byte 0x21 starts the packet, and the float at offset 13 becomes the fourth number of
            // the logged Sensor line, 33 here.
            BitConverter.GetBytes(33f).CopyTo(packet, 13);
            sensor.AcceptTcpClient().GetStream().Write(packet, 0, 53);
            Assert.True(Phone.waitFor(() => { lock (lines) { return lines.Contains("Sensor 0 0 0 33 0 0 axis 0 0 0 0 0 0 triggers False False False"); } }));

            stopsWith0(program);
            video.Stop();
            sensor.Stop();
        }

        [Fact]
        public void invalidAddressOrUnknownTrackerEndsTheStartWith1()
        {
            // Main runs inside the test process: an address with only three parts and an unknown
            // tracker name each make it return 1.
            Assert.Equal(1, Program.Main(new String[] { settingsFile(settings => settings["ipAddress"] = "192.168.1") }));
            Assert.Equal(1, Program.Main(new String[] { settingsFile(settings => settings["positionTracker"] = "CamNone") }));
        }
    }
}
