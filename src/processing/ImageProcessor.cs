using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using galrovo.data;
using galrovo.network;

namespace galrovo.processing
{
    /// <summary>
    /// JPEG video to the phone: each request byte is answered with one length-prefixed frame of the screen.
    /// Subclasses replace the compression through the hooks.
    /// </summary>
    class ImageProcessor : ConnectionConsumer
    {
        protected DataBridge dataBridge;
        protected Settings settings;
        protected bool active = false;

        /// <summary>
        /// Looked up once for all instances; null when the system has no JPEG encoder.
        /// </summary>
        private static ImageCodecInfo jpegCodec = Array.Find(ImageCodecInfo.GetImageEncoders(), codec => codec.FormatID == ImageFormat.Jpeg.Guid);
        private ConnectionManager connection;
        private Thread worker;

        public ImageProcessor(DataBridge dataBridge, Settings settings)
        {
            this.dataBridge = dataBridge;
            this.settings = settings;
        }

        internal virtual void init()
        {
        }

        internal virtual void adjustCompression(bool increase)
        {
        }

        protected virtual void resetAdjustCompression()
        {
        }

        /// <summary>
        /// Quality is (10 - level) * 9, the level being videoQuality capped at 9, and 1 when it is -1.
        /// </summary>
        protected virtual void compressImage(Bitmap bitmap, Stream stream)
        {
            // videoQuality 0 gives quality 90, 1 and -1 give 81, and 9 and above give 9.
            int level = settings.videoQuality == -1 ? 1 : Math.Min(9, settings.videoQuality);
            EncoderParameters parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (10 - level) * 9);
            bitmap.Save(stream, jpegCodec, parameters);
        }

        internal virtual void endInternal()
        {
        }

        public void connected(ConnectionManager connection)
        {
            this.connection = connection;
            dataBridge.notifyInfoMsg(DataBridge.LOG_INFO, 0, "Connection established (video)");
            resetAdjustCompression();
            // Set before init, whose threads run while active
            active = true;
            init();
            worker = new Thread(this.sendFrames);
            worker.Priority = ThreadPriority.Highest;
            worker.Start();
        }

        public void notConnected(String reason)
        {
            dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 0, reason);
        }

        private void sendFrames()
        {
            Stopwatch stopwatch = new Stopwatch();
            long time = 0;
            int images = 1;
            MemoryStream stream = new MemoryStream();
            stopwatch.Start();
            try
            {
                while (active)
                {
                    int signal = connection.read();
                    // 42, 0 and the end of the stream (-1) end the loop; any other byte asks for
                    // one frame.
                    if (signal == 42 || signal == 0 || signal == -1)
                    {
                        dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 0, "Client stopped requesting data");
                        break;
                    }

                    // The stream is reused across frames, so the frame's length comes from
                    // Position. Length and GetBuffer may still hold bytes of an earlier, larger
                    // frame.
                    stream.Position = 0;
                    compressImage(dataBridge.notifyRequestBitmap(), stream);
                    int length = (int)stream.Position;
                    // Room is kept for the 4-byte prefix; a skipped frame sends nothing for that
                    // request.
                    if (length > Consts.BUFFER_LENGTH - 4)
                    {
                        dataBridge.notifyInfoMsg(DataBridge.LOG_INFO, 1, "Frame too large, skipping");
                    }
                    else
                    {
                        // Big-endian length: 70000 goes as 0, 1, 17, 112.
                        connection.write(new byte[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length });
                        connection.write(stream.GetBuffer(), length);
                    }

                    // Includes the wait for the phone's request, so the rate follows how fast the
                    // phone asks.
                    time += stopwatch.ElapsedMilliseconds;
                    // Fires after the 101st frame and averages over 101: 2020 ms gives 20 ms per
                    // frame, reported as 50 fps.
                    if (images++ > 100)
                    {
                        long average = time / (images - 1);
                        // Max(1, ...) avoids dividing by zero when frames take under a
                        // millisecond.
                        dataBridge.notifySpeed((int)(1000 / Math.Max(1, average)), -1);
                        adjustCompression(average > Consts.VIDEO_LAG_TIMEOUT);
                        time = 0;
                        images = 1;
                    }
                    stopwatch.Reset();
                    stopwatch.Start();
                }
            }
            catch (ThreadAbortException)
            {
                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Aborted image delivery");
            }
            catch (Exception e)
            {
                // Once end has cleared active, errors from the closing connection are expected and
                // not reported.
                if (active)
                {
                    dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 7, "Could not deliver frame to client, reason " + e);
                }
            }
        }

        public void end()
        {
            // Does nothing before connected or on a second call, and connection is only touched
            // once active was set.
            if (active)
            {
                active = false;
                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Stopping video");
                // The worker checks active only between frames. It gets 100 ms to leave its loop
                // before it is aborted.
                if (worker != null && worker.IsAlive && !worker.Join(100))
                {
                    worker.Abort();
                }
                worker = null;
                // endInternal runs before the connection closes.
                endInternal();
                connection.end();
                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Video stopped");
            }
        }
    }
}
