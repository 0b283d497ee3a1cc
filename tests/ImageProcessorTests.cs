/*
 * Tests the JPEG processors: frames per request at the phone's size, request 42 ending the stream,
 * a refused connection being reported, and how videoQuality, the compression hint and motion
 * choose the encoder's level. compress reaches the private compressImage through Phone.invoke and
 * returns the encoded bytes, so two results can be compared byte for byte.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using galrovo.data;
using galrovo.network;
using galrovo.processing;
using Xunit;

namespace galrovo.Tests
{
    public class ImageProcessorTests
    {
        private static byte[] compress(ImageProcessor processor, Bitmap bitmap)
        {
            MemoryStream stream = new MemoryStream();
            Phone.invoke(processor, "compressImage", bitmap, stream);
            return stream.ToArray();
        }

        private static Bitmap noise()
        {
            // Seed 7 makes every call give the same picture, and random red over x and y gradients
            // gives detail whose compressed size depends on the quality.
            Bitmap bitmap = new Bitmap(640, 480);
            Random random = new Random(7);
            for (int y = 0; y < 480; y++)
                for (int x = 0; x < 640; x++)
                    bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), x % 256, y % 256));
            return bitmap;
        }

        [Fact]
        public void eachRequestGetsAJpegOfTheScreenUntil42()
        {
            Phone.captureLog();
            Settings settings = Phone.settings(320, 240);
            DataBridge dataBridge = new DataBridge(settings);
            ImageProcessor processor = new ImageProcessor(dataBridge, settings);
            using (Phone phone = new Phone(dataBridge, processor))
            {
                // Each request byte 1 gets one JPEG, at the 320 by 240 set in settings rather than
                // at the screen's size.
                for (int i = 0; i < 2; i++)
                {
                    phone.write(1);
                    using (Bitmap frame = new Bitmap(new MemoryStream(phone.readFrame())))
                    {
                        Assert.Equal(new Size(320, 240), frame.Size);
                    }
                }
                phone.write(42);
                Assert.True(Phone.logged("Client stopped requesting data"));
                processor.end();
            }
        }

        [Fact]
        public void failedConnectionIsReported()
        {
            Phone.captureLog();
            // Starting and stopping a listener gives a port that has just closed, so the connect
            // is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            Settings settings = Phone.settings(8, 8);
            DataBridge dataBridge = new DataBridge(settings);
            TcpConnectionManager connection = new TcpConnectionManager();
            connection.setup(dataBridge, new ImageProcessor(dataBridge, settings), "127.0.0.1", ((IPEndPoint)closed.LocalEndpoint).Port, "video");
            connection.begin();
            Assert.True(Phone.logged("Could not connect (video)"));
        }

        [Fact]
        public void qualityFollowsVideoQualityCappedAt9AndMinusOneIs1()
        {
            Settings settings = Phone.settings(8, 8);
            ImageProcessor processor = new ImageProcessor(new DataBridge(settings), settings);
            Bitmap bitmap = noise();
            // The same bitmap and processor are used each time, so equal bytes mean equal
            // settings: -1 gives the same as 1, 15 the same as 9, and 0 a larger file than 9.
            Func<int, byte[]> frame = quality => { settings.videoQuality = quality; return compress(processor, bitmap); };
            Assert.Equal(frame(1), frame(-1));
            Assert.Equal(frame(9), frame(15));
            Assert.True(frame(0).Length > frame(9).Length);
        }

        [Fact]
        public void gpuEncoderFrameDecodesWithTheBitmapsColours()
        {
            Settings settings = Phone.settings(8, 8);
            ImageProcessorFast fast = ImageProcessorFast.checkCompatible(new DataBridge(settings), settings);
            Assert.NotNull(fast);
            fast.init();
            Bitmap bitmap = new Bitmap(640, 480);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Red);
                // Red on the left and blue on the right would come out swapped if the encoder read
                // the pixels in the wrong channel order; the checks leave room for JPEG error.
                graphics.FillRectangle(Brushes.Blue, 320, 0, 320, 480);
            }
            using (Bitmap frame = new Bitmap(new MemoryStream(compress(fast, bitmap))))
            {
                Assert.Equal(new Size(640, 480), frame.Size);
                Color left = frame.GetPixel(100, 240);
                Color right = frame.GetPixel(540, 240);
                Assert.True(left.R > 220 && left.B < 40, left.ToString());
                Assert.True(right.B > 220 && right.R < 40, right.ToString());
            }
        }

        [Fact]
        public void gpuEncoderQualityFollowsLevelHintAndMotion()
        {
            Settings settings = Phone.settings(8, 8);
            DataBridge dataBridge = new DataBridge(settings);
            ImageProcessorFast fast = ImageProcessorFast.checkCompatible(dataBridge, settings);
            fast.init();
            Bitmap bitmap = noise();
            Func<int, byte[]> frame = quality => { settings.videoQuality = quality; return compress(fast, bitmap); };
            byte[] level1 = frame(1);
            byte[] level2 = frame(2);
            byte[] level4 = frame(4);
            byte[] level5 = frame(5);
            Assert.True(level1.Length > level4.Length);

            // -1: level 1 plus the hint, which stays within 0..4 and counts truncated
            Assert.Equal(level1, frame(-1));
            // Six steps up leave the hint at 4, so -1 encodes as level 1 plus 4, the same as level
            // 5; one step down gives level 4.
            for (int i = 0; i < 6; i++)
                fast.adjustCompression(true);
            Assert.Equal(level5, frame(-1));
            fast.adjustCompression(false);
            Assert.Equal(level4, frame(-1));

            // Motion boost: a turn of 1 degree adds (int)(1 / 5 * 9) + 1 levels
            settings.motionBoost = true;
            // The first rotation axis goes from 0 to 1, so the sensor speed is 1, and quality 0
            // rises by two levels to match level 2.
            dataBridge.notifySensorData(new float[] { 0, 0, 0, 1, 0, 0 }, new int[6], new bool[3]);
            Assert.Equal(level2, frame(0));
        }
    }
}
