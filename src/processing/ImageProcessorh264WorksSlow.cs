/*
 * Encodes bitmaps from the DataBridge to H.264 with an ffmpeg process and sends the result to the
 * client in chunks. writeToProcess writes each bitmap as BMP to the encoder's standard input,
 * readFromProcess cuts its MPEG-TS output into DataPool streams, and sendFromQueue sends queued
 * commands and then those streams, each with a 4-byte big-endian length, through the
 * ConnectionManager. The pool holds two streams, and writeToProcess feeds a new bitmap only while
 * one of them is empty, so a backlog of unsent chunks holds back new frames. end() clears active
 * and stops the threads, the encoder and the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using galrovo.data;
using galrovo.network;

namespace galrovo.processing
{
    /// <summary>
    /// connected() starts the work and end() stops it; init() and notConnected() have empty bodies.
    /// </summary>
    class ImageProcessorh264WorksSlow : ConnectionConsumer
    {
        private DataBridge dataBridge;


        /// <summary>
        /// Set by connected(); the send path reads signals from it and writes commands and chunks
        /// to it.
        /// </summary>
        private ConnectionManager connection;

        /// <summary>
        /// Checked by every worker loop; connected() sets it before any thread starts, and end()
        /// clears it first.
        /// </summary>
        private bool active = false;


        /// <summary>
        /// Threads for sendFromQueue, writeToProcess and readFromProcess; end() aborts any that are
        /// still running after 100 ms.
        /// </summary>
        private Thread sendWorker;

        private Thread inputPipe;

        private Thread outputPipe;

        private Process ffmpegProcess;

        /// <summary>
        /// Shared between readFromProcess, which fills the streams, and sendFromQueue, which sends
        /// and returns them; writeToProcess only checks whether one is empty.
        /// </summary>
        private DataPool streamPool;


        private AutoResetEvent streamReady = new AutoResetEvent(false);

        private AutoResetEvent bitmapReady = new AutoResetEvent(false);


        /// <summary>
        /// Commands from queueCmd, sent ahead of any pending chunk.
        /// </summary>
        private LinkedList<int> cmdQueue = new LinkedList<int>();


        /// <summary>
        /// Wraps the encoder's raw standard input; writeToProcess is its only user.
        /// </summary>
        private BinaryWriter writer;

        private BinaryReader reader;

        /// <summary>
        /// Opened on first use by outputReceived.
        /// </summary>
        private StreamWriter writetext;


        /// <summary>
        /// Nothing opens or writes this file.
        /// </summary>
        BinaryWriter writerFile;



        /// <summary>
        /// Stores the bridge and creates the pool; nothing runs until connected().
        /// </summary>
        public ImageProcessorh264WorksSlow(DataBridge dataBridge, Settings settings)
        {
            this.dataBridge = dataBridge;
            streamPool = new DataPool();

        }

        public void init()
        {
        }

        /// <summary>
        /// active is set before the threads start, since each loop exits at once when it is false.
        /// The writer is created before writeToProcess starts, because that thread writes through
        /// it. Any exception clears active, so threads already running stop.
        /// </summary>
        public void connected(ConnectionManager connection)
        {
            this.connection = connection;
            try
            {
                dataBridge.notifyInfoMsg(DataBridge.LOG_INFO, 0, "Connection established (video)");
                active = true;

                // Start thread that send data to client
                sendWorker = new Thread(sendFromQueue);
                sendWorker.Priority = ThreadPriority.Highest;
                sendWorker.Start();


                // Setup and start process
                ffmpegProcess = new Process();
				// Runs the encoder itself, not through a shell, so the process handle is ffmpeg's.
				ffmpegProcess.StartInfo.FileName = Path.Combine(Environment.CurrentDirectory, "ext", "ffmpeg.exe");
                // Reads BMP images from standard input and writes H.264 in MPEG-TS to standard
                // output. -probesize 32 and -analyzeduration 0 cut input probing, -r 30 sets a 30
                // fps output rate, and -an drops audio.
                ffmpegProcess.StartInfo.Arguments = "-i pipe:.bmp -vcodec libx264 -pix_fmt yuv420p -probesize 32 -analyzeduration 0 -intra -preset ultrafast -tune zerolatency -fflags nobuffer -bt 10 -r 30 -an -threads 0 -f mpegts -y -";
                ffmpegProcess.StartInfo.WorkingDirectory = Path.Combine(Environment.CurrentDirectory, "ext");

                // Redirecting the standard streams requires UseShellExecute to be false.
                ffmpegProcess.StartInfo.UseShellExecute = false;
				ffmpegProcess.StartInfo.CreateNoWindow = false;
				ffmpegProcess.StartInfo.RedirectStandardInput = true;
				ffmpegProcess.StartInfo.RedirectStandardOutput = true;
                ffmpegProcess.StartInfo.RedirectStandardError = false;
                // Has no effect on the bytes readFromProcess receives, since it reads
                // StandardOutput.BaseStream directly.
                ffmpegProcess.StartInfo.StandardOutputEncoding = Encoding.UTF8;
              
                ffmpegProcess.Start();
				
				// Binary writer on the raw stream, so BMP bytes pass through unchanged.
				writer = new BinaryWriter(ffmpegProcess.StandardInput.BaseStream);
				



                inputPipe = new Thread(this.writeToProcess);
                inputPipe.Start();
                // Runs alongside the writer: if nothing drains the encoder's output, the pipe
                // fills and the encoder stops taking input.
                outputPipe = new Thread(readFromProcess);
                outputPipe.Start();
            }
            catch (Exception)
            {
                active = false;
                // The warning repeats the success text; the exception itself is not logged.
                dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 0, "Connection established (video)");
            }


        }

        public void notConnected(String reason)
        {
        }




        private void errorReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine("ERR:" + e.Data);

        }

        /// <summary>
        /// Skips events with no data, such as the final one raised at end of output; each other
        /// event appends its text to a file opened on first use.
        /// </summary>
        private void outputReceived(object sender, DataReceivedEventArgs e)
        {
            if (e == null || e.Data == null)
            {
                return;
            }

            if (writetext == null)
            {
                writetext = new StreamWriter("C:\\tmp\\test2.mts", false, Encoding.UTF8, 1500);
            }

            writetext.Write(e.Data);

        }

        /// <summary>
        /// Feeds one BMP per pass to the encoder while the pool has an empty stream, so no new
        /// frame goes in while both streams are held elsewhere.
        /// </summary>
        protected void writeToProcess()
        {
            try
            {

                while (active)
                {
                    if (streamPool.emptyStreamAvailable())
                    {
                        Bitmap image = dataBridge.notifyRequestBitmap();
                        if (image != null)
                        {
                            Console.WriteLine("Send bitmap " + image.Width + " " + image.Height);

                            // A fresh stream per frame, so its position equals its length and the
                            // Write count covers the whole array.
                            MemoryStream imageStream = new MemoryStream();
                            image.Save(imageStream, ImageFormat.Bmp);

                            writer.Write(imageStream.ToArray(), 0, (int)imageStream.Position);

                        }
                        else
                        {
                            // No bitmap to process
                            Thread.Sleep(Consts.WAIT_DELAY);
                        }
                    }
                    else
                    {
                        // No free stream
                        Thread.Sleep(Consts.WAIT_DELAY);
                    }

                }
            }
            catch (ThreadAbortException e)
            {
                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Aborted image compression");
            }
            catch (Exception e)
            {

                // Silent once end() has cleared active, when a failed write to the killed encoder
                // is expected.
                if (active)
                {
                    dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 5, e.ToString());
                }
            }





        }



        /// <summary>
        /// Fills one pool stream per pass from the encoder's output, 1,500 bytes per read, and a
        /// read shorter than the buffer ends the chunk. For example, reads of 1,500, 1,500 and 200
        /// bytes give a 3,200-byte chunk.
        /// </summary>
        protected void readFromProcess()
        {
            int read = -1;
            byte[] buffer = new byte[1500];

            while (active)
            {
                try
                {
                    // Find an empty stream to store the data
                    MemoryStream stream = streamPool.getEmptyStream();

                    


                    // With both streams in use, it prints a note and sleeps Consts.WAIT_DELAY.
                    if (stream != null)
                    {
                        do
                        {
                            read = ffmpegProcess.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length);

                            if (read > 0)
                            {                                
                                stream.Write(buffer, 0, read);

                                // A full 1,500-byte read keeps appending to the same chunk, so
                                // chunk boundaries depend only on the sizes the pipe reads return.
                                if (read < buffer.Length)
                                {
                                    // End of data

                                    break;
                                }
                            }
                        }
                        while (read > 0 && active);


                        

                        // After a stop, or an empty read at the end of the encoder's output, the
                        // chunk is neither queued nor returned, so it leaves the pool.
                        if (active && stream.Position > 0)
                        {
                            Console.WriteLine("Sending chunk " + stream.Position);
                            // Position is left at the chunk's end; sendFromQueue uses it as the
                            // length.
                            streamPool.addFilledStream(stream);

                        }

                        // The encoder has ended and closed its output
                        if (read == 0)
                        {
                            // Read returned 0, so the encoder's output is closed and the thread
                            // ends.
                            break;
                        }


                    }
                    else
                    {
                        Console.WriteLine("No stream");
                        Thread.Sleep(Consts.WAIT_DELAY);
                    }
                }
                catch (Exception e)
                {
                    // Errors are printed, and the loop tries again while active.
                    Console.WriteLine("oops " + e);
                }
              
                
            }
        }



        /// <summary>
        /// Handles one item per pass: a waiting command first, otherwise a filled chunk, otherwise
        /// a sleep. Chunk deliveries are timed and the rate is reported every 101 chunks.
        /// </summary>
        protected void sendFromQueue()
        {

            Stopwatch stopwatch = new Stopwatch();
            long time = 0;
            int images = 1;
            MemoryStream stream = null;


            stopwatch.Start();
            try
            {
                while (active)
                {
                    // Only this method removes from cmdQueue, so a non-zero Count read outside the
                    // lock is still non-zero at the locked removal.
                    if (cmdQueue.Count > 0)
                    {
                        int cmd = 0;

                        lock (cmdQueue)
                        {
                            cmd = cmdQueue.First.Value;
                            cmdQueue.RemoveFirst();
                        }

                        // Wait until the client is ready
                        while (active && !connection.available())
                        {
                            Thread.Sleep(Consts.WAIT_DELAY);
                        }

                        // Only send if the thread is still alive
                        if (active)
                        {
                            sendCmd(cmd);
                        }

                    }
                    else
                    {
                        stream = streamPool.getFilledStream();
                        if (stream != null)
                        {
                            Int64 length = stream.Position;

                            // The chunk plus its 4-byte prefix must fit within
                            // Consts.BUFFER_LENGTH; larger chunks go straight back to the pool
                            // unsent.
                            if (length > Consts.BUFFER_LENGTH - 4)
                            {
                                dataBridge.notifyInfoMsg(DataBridge.LOG_INFO, 1, "Frame too large, skipping");
                                streamPool.addEmptyStream(stream);

                            }
                            else
                            {
                                Console.WriteLine("Send stream " + stream.Position);

                                send(stream);
                                // Returned after sending; addEmptyStream resets its position,
                                // which lets writeToProcess take the next bitmap.
                                streamPool.addEmptyStream(stream);
                            }

                            // No longer needed
                            stream = null;





                            // Milliseconds since the last restart, including any command handling
                            // in between.
                            time += stopwatch.ElapsedMilliseconds;

                            // images runs from 1 to 102 across 101 chunks, so the test passes on
                            // the 101st and time / (images - 1) averages over 101. For example,
                            // 2,020 ms gives 20 ms per chunk and a reported 50; Math.Max guards
                            // against a zero divisor.
                            if (images++ > 100)
                            {

                                dataBridge.notifySpeed((int)(1000 / Math.Max(1, time / (images - 1))),-1);
                                time = 0;
                                images = 1;
                            }

                            stopwatch.Reset();
                            stopwatch.Start();
                        }
                        else
                        {
                            // no stream available
                            Thread.Sleep(Consts.WAIT_DELAY);
                        }

                    }

                }
            }
            catch (ThreadAbortException e)
            {
                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Aborted image delivery");
            }
            catch (Exception e)
            {

                // Skip
                if (active)
                {
                    dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 7, "Could not deliver frame to client, reason " + e.ToString());
                }
            }
        }

        /// <summary>
        /// validate() must accept the client's signal before the command goes out. The 4 bytes are
        /// reversed, so on a little-endian host 7 is sent as 00 00 00 07.
        /// </summary>
        protected void sendCmd(int cmd)
        {
            if (validate())
            {
               
                // Send image length (always 4 bytes, can not use int due to various arch)
                byte[] cmdByte = BitConverter.GetBytes(cmd);
                Array.Reverse(cmdByte);

                connection.write(cmdByte);

            }
        }


        /// <summary>
        /// Called from other threads; the lock matches the one sendFromQueue takes to remove
        /// entries.
        /// </summary>
        internal void queueCmd(int cmd)
        {
            lock (cmdQueue)
            {
                cmdQueue.AddLast(cmd);
            }
        }



        /// <summary>
        /// Sends the chunk length as 4 bytes, high byte first, and then the chunk, once validate()
        /// passes.
        /// </summary>
        protected void send(MemoryStream stream)
        {
            if (validate())
            {

                // Send image length (always 4 bytes, can not use int due to various arch)
                byte[] streamLength = BitConverter.GetBytes(stream.Position);
                // Of the 8 bytes GetBytes gives for the long position, the low 4 are kept in
                // reversed order: on a little-endian host, 3,200 (0x0C80) becomes 00 00 0C 80.
                byte[] lengthPrefix = new byte[4];


                for (int i = 0; i < 4; i++)
                {
                    lengthPrefix[3 - i] = streamLength[i];
                }

                connection.write(lengthPrefix);

                // ToArray copies the whole length, which after reuse can run past Position, so the
                // count limits the write to this chunk.
                connection.write(stream.ToArray(), (int)stream.Position);
            }
        }

        /// <summary>
        /// Makes one read from the client per write; 42 or 0 makes it return false, so nothing is
        /// written for that item, with a warning only while active.
        /// </summary>
        protected bool validate()
        {
            bool success = true;
            int signal = connection.read();

            // Check if the client still wants images
            if (signal == 42 || signal == 0)
            {
                if (active)
                {
                    dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 0, "Client stopped requesting data");
                }
                success = false;
            }

            return success;
        }

        public void end()
        {
            // A second call finds active cleared and does nothing.
            if (active)
            {
                active = false;
                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Stopping video");
                if (sendWorker != null)
                {
                    if (sendWorker.IsAlive)
                    {
                        // The send thread is aborted after 100 ms whether or not it has finished;
                        // the pipe threads are aborted only if still alive after their 100 ms.
                        Thread.Sleep(100);
                        sendWorker.Abort();
                        sendWorker = null;
                    }
                }

                if (inputPipe != null)
                {
                    if (inputPipe.IsAlive)
                    {
                        Thread.Sleep(100);

                        if (inputPipe.IsAlive)
                        {
                            inputPipe.Abort();
                            inputPipe = null;
                        }
                    }
                }

                if (outputPipe != null)
                {
                    if (outputPipe.IsAlive)
                    {
                        Thread.Sleep(100);

                        if (outputPipe.IsAlive)
                        {
                            outputPipe.Abort();
                            outputPipe = null;
                        }
                    }
                }


                // Killing the encoder closes its output, so a readFromProcess thread still blocked
                // in Read returns.
                if (ffmpegProcess != null)
                {
                    try
                    {
                        Console.WriteLine("Stopping");
                        // Killing the process ends the encoder.
                        ffmpegProcess.CloseMainWindow();
                        if (!ffmpegProcess.HasExited)
                            ffmpegProcess.Kill();
                        ffmpegProcess.Close();
                        ffmpegProcess.Dispose();
                        ffmpegProcess = null;
                        Console.WriteLine("Stopped");
                    }
                    catch (Exception e)
                    {
                        dataBridge.notifyInfoMsg(DataBridge.LOG_INFO, 0, "Unable to stop video encoder " + e);
                    }
                }


                if (connection != null)
                {

                    // Ended after the threads that write to it have been stopped.
                    connection.end();
                }

                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Video stopped");
            }

        }


        /// <summary>
        /// Two streams cycle between the empty and filled lists; the bitmap slot keeps at most one
        /// clone.
        /// </summary>
        class DataPool
        {
            private Bitmap bitmapToProcess;
            private LinkedList<MemoryStream> emptyStreams = new LinkedList<MemoryStream>();
            private LinkedList<MemoryStream> filledStreams = new LinkedList<MemoryStream>();


            public DataPool()
            {
                emptyStreams.AddLast(new MemoryStream());
                emptyStreams.AddLast(new MemoryStream());

            }

            /// <summary>
            /// Only the first bitmap is cloned; later calls are ignored until freeBitmapToProcess
            /// empties the slot.
            /// </summary>
            public void addBitmapToProcess(Bitmap image)
            {
                if (bitmapToProcess == null)
                {
                    bitmapToProcess = (Bitmap)image.Clone();
                }
            }

            public Bitmap getBitmapToProcess()
            {
                return bitmapToProcess;
            }

            public void freeBitmapToProcess()
            {
                bitmapToProcess = null;
            }

            /// <summary>
            /// An unlocked Count read that writeToProcess uses as the gate for new frames.
            /// </summary>
            public bool emptyStreamAvailable()
            {
                return emptyStreams.Count > 0;
            }

            /// <summary>
            /// Returns null when empty. Count is checked outside the lock, which holds with a
            /// single taker, readFromProcess.
            /// </summary>
            public MemoryStream getEmptyStream()
            {
                MemoryStream ret = null;

                if (emptyStreams.Count > 0)
                {
                    lock (emptyStreams)
                    {
                        ret = emptyStreams.First.Value;
                        emptyStreams.RemoveFirst();
                    }
                }

                return ret;
            }

            /// <summary>
            /// Position goes back to 0 but the length stays, so the next chunk overwrites from the
            /// start and Position alone marks its end.
            /// </summary>
            public void addEmptyStream(MemoryStream s)
            {
                s.Position = 0;
                lock (emptyStreams)
                {
                    emptyStreams.AddLast(s);
                }
            }

            public void addFilledStream(MemoryStream s)
            {
                lock (filledStreams)
                {
                    filledStreams.AddLast(s);
                }
            }

            /// <summary>
            /// Returns the oldest filled chunk first, or null when none is waiting.
            /// </summary>
            public MemoryStream getFilledStream()
            {
                MemoryStream ret = null;

                if (filledStreams.Count > 0)
                {
                    lock (filledStreams)
                    {
                        ret = filledStreams.First.Value;
                        filledStreams.RemoveFirst();
                    }
                }

                return ret;
            }

        }
    }
}
