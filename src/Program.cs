/*
 * Loads the settings file into a Settings object, resolves an optional position tracker plug-in by
 * name and, for USB use, forwards both ports through adb before pointing the address at the local
 * end. It then picks one video processor from videoStream, builds the sensor processor, and opens
 * two TCP connections to the phone, video first, each handing its stream to its processor, with
 * one DataBridge shared by all of them. The main thread then waits on standard input and ends the
 * video and sensor processors before exiting the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using galrovo.data;
using galrovo.network;
using galrovo.position;
using galrovo.processing;

namespace galrovo
{
    class Program
    {
        /// <summary>
        /// Connects the video and sensor processors to the phone named in the settings file (first argument,
        /// settings.json by default) and streams until Enter or the end of standard input.
        /// </summary>
        internal static int Main(String[] args)
        {
            JObject json = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : "settings.json"));
            String trackerName = Utils.getJValueString(json, "positionTracker");
            // The tracker name is taken out before ToObject so that the string is not mapped onto
            // settings.positionTracker, which is set below to a plug-in instance looked up by that
            // name.
            json.Remove("positionTracker");
            Settings settings = json.ToObject<Settings>();
            settings.ipAddress = Utils.getJValueString(json, "ipAddress");
            // If getJValueString gives null here, Convert.ToInt32 turns it into 0, which falls to
            // the JPEG branch below; text that is not a number throws.
            settings.videoStream = Convert.ToInt32(Utils.getJValueString(json, "videoStream"));
            settings.validate();

            if (!Utils.isIPValid(settings.ipAddress))
            {
                Console.WriteLine("The phone's address is invalid: " + settings.ipAddress);
                return 1;
            }

            if (trackerName != null)
            {
                PositionTrackers positionTrackers = new PositionTrackers();
                settings.positionTracker = positionTrackers.getPositionTrackerPluginInstance(trackerName);
                if (settings.positionTracker == null)
                {
                    Console.WriteLine("Unknown position tracker " + trackerName + ", known: " + String.Join(", ", positionTrackers.listPositionTrackerPluginNames()));
                    return 1;
                }
            }

            // Each port is forwarded to the same port on the device; the output is read to its end
            // before WaitForExit so adb cannot stall on a full output pipe.
            if (settings.usbAdb)
            {
                foreach (int port in new int[] { settings.videoPort, settings.sensorPort })
                {
                    Process adb = Utils.runProcess("adb", "forward tcp:" + port + " tcp:" + port);
                    Console.Write(adb.StandardOutput.ReadToEnd());
                    adb.WaitForExit();
                }
                settings.ipAddress = "127.0.0.1";
            }

            DataBridge dataBridge = new DataBridge(settings);
            ConnectionConsumer video;
            Action endVideo;
            // 1 picks ImageProcessorh264, 2 ImageProcessorh264WorksSlow and 3
            // ImageProcessorMjpgFF; any other value gives ImageProcessorFast when fastCompression
            // is set and checkCompatible returns one, and plain ImageProcessor otherwise, e.g. 0
            // with fastCompression on a machine where checkCompatible gives null.
            if (settings.videoStream == 1)
            {
                ImageProcessorh264 h264 = new ImageProcessorh264(dataBridge, settings);
                video = h264;
                endVideo = h264.end;
            }
            else if (settings.videoStream == 2)
            {
                ImageProcessorh264WorksSlow h264Chunks = new ImageProcessorh264WorksSlow(dataBridge, settings);
                video = h264Chunks;
                endVideo = h264Chunks.end;
            }
            else
            {
                ImageProcessor imageProcessor = null;
                if (settings.videoStream == 3)
                    imageProcessor = new ImageProcessorMjpgFF(dataBridge, settings);
                else if (settings.fastCompression)
                    imageProcessor = ImageProcessorFast.checkCompatible(dataBridge, settings);
                if (imageProcessor == null)
                    imageProcessor = new ImageProcessor(dataBridge, settings);
                video = imageProcessor;
                endVideo = imageProcessor.end;
            }

            SensorProcessor sensor = new SensorProcessor(dataBridge, settings.positionTracker, settings.rotatedPosition, settings.deviceSettings.getSensorVersion());
            sensor.setSensorParams(settings.sensorScale, settings.sensorOrder, settings.predictiveRotation, settings.deadZone);

            TcpConnectionManager videoConnection = new TcpConnectionManager();
            videoConnection.setup(dataBridge, video, settings.ipAddress, settings.videoPort, "video");
            // begin connects before it returns and, on failure, only reports it and tells the
            // consumer, so the program goes on to the sensor connection either way.
            videoConnection.begin();
            TcpConnectionManager sensorConnection = new TcpConnectionManager();
            sensorConnection.setup(dataBridge, sensor, settings.ipAddress, settings.sensorPort, "sensor");
            sensorConnection.begin();

            Console.ReadLine();
            endVideo();
            sensor.end();
            // Threads that are still blocked end with the process
            Environment.Exit(0);
            return 0;
        }
    }
}
