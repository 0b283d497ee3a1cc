/*
 * Streams bitmaps from the DataBridge as H.264 video. Once connected() runs, writeToProcess turns
 * each bitmap into BMP bytes on the standard input of an ffmpeg process, and httpServer copies the
 * encoder's MPEG-TS output to a local player connected over TCP. Alongside them, sendFromQueue
 * writes queued 4-byte commands, and any filled DataPool stream with a 4-byte big-endian length,
 * to the ConnectionManager. All worker loops share the active flag, so connected() sets it before
 * starting threads and end() clears it before stopping them, the encoder and the sockets.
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
using System.Net;
using System.Net.Sockets;

namespace galrovo.processing
{
    /// <summary>
    /// connected() starts streaming and end() stops it; init() and notConnected() have empty
    /// bodies.
    /// </summary>
    class ImageProcessorh264 : ConnectionConsumer
    {
        /// <summary>
        /// Receives log messages and speed reports, and supplies the bitmaps that writeToProcess
        /// encodes.
        /// </summary>
        private DataBridge dataBridge;


        /// <summary>
        /// Set by connected(). validate, sendCmd and send talk through it, and end() calls its
        /// end().
        /// </summary>
        private ConnectionManager connection;

        /// <summary>
        /// Shared stop flag that every worker loop checks on each pass, so clearing it in end() or
        /// in connected()'s catch lets the threads leave their loops.
        /// </summary>
        private bool active = false;


        /// <summary>
        /// Runs sendFromQueue; end() aborts it if it is still alive after 100 ms.
        /// </summary>
        private Thread sendWorker;

        private Thread inputPipe;

        private Thread outputPipe;

        /// <summary>
        /// Runs httpServer, which relays encoder output to the player.
        /// </summary>
        private Thread httpThread;

        /// <summary>
        /// Created by httpServer and closed by end() after the HTTP thread has been dealt with.
        /// </summary>
        private Socket serverSocket;

        /// <summary>
        /// Started by connected(); end() kills it, which closes its output so httpServer's blocking
        /// read returns.
        /// </summary>
        private Process ffmpegProcess; 

        /// <summary>
        /// Binary wrapper over the encoder's raw standard input; only writeToProcess writes to it.
        /// </summary>
        private BinaryWriter writer;
        private BinaryReader reader;
        



        private AutoResetEvent streamReady = new AutoResetEvent(false);

        private AutoResetEvent bitmapReady = new AutoResetEvent(false);


        /// <summary>
        /// FIFO of command values: queueCmd adds at the end under a lock, and sendFromQueue removes
        /// from the front ahead of any pending stream.
        /// </summary>
        private LinkedList<int> cmdQueue = new LinkedList<int>();


        /// <summary>
        /// Holds two reusable MemoryStreams that move between an empty list and a filled list.
        /// </summary>
        private DataPool streamPool;
        int count = 0;

        /// <summary>
        /// Only stores the bridge and builds the pool; no thread or process starts until
        /// connected().
        /// </summary>
        public ImageProcessorh264(DataBridge dataBridge, Settings settings)
        {
            this.dataBridge = dataBridge;
            streamPool = new DataPool();

        }

        public void init()
        {
        }

        /// <summary>
        /// Starts the send thread, the encoder, the frame writer and the HTTP relay, in that order.
        /// active goes true first because each worker checks it on entry and would otherwise return
        /// at once. The writer must exist before writeToProcess starts, since that thread writes
        /// through it. If any step throws, active is cleared so that threads already started leave
        /// their loops.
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


				ffmpegProcess = new Process();
				ffmpegProcess.StartInfo.FileName = Path.Combine(Environment.CurrentDirectory, "ext", "ffmpeg.exe");
                // ffmpeg reads a series of BMP images from standard input and writes H.264 in an
                // MPEG-TS container to standard output (the final -). -an drops audio, and the
                // remaining flags set intra-only, low-latency x264 encoding.
                ffmpegProcess.StartInfo.Arguments = "-i pipe:.bmp -vcodec libx264 -pix_fmt yuv420p -intra -preset ultrafast -tune zerolatency -me_range 1 -me_method 0 -fflags nobuffer -rc-lookahead 0 -flags low_delay -direct-pred 0 -refs 0 -bf 0 -g 0 -an -threads 0 -thread_type frame -f mpegts -y -";
                ffmpegProcess.StartInfo.WorkingDirectory = Path.Combine(Environment.CurrentDirectory, "ext");

                // Redirecting standard input or output requires UseShellExecute to be false.
                ffmpegProcess.StartInfo.UseShellExecute = false;
				ffmpegProcess.StartInfo.CreateNoWindow = false;
				ffmpegProcess.StartInfo.RedirectStandardInput = true;
				ffmpegProcess.StartInfo.RedirectStandardOutput = true;
                // Standard error is not redirected, so the encoder's log output is not read here.
                ffmpegProcess.StartInfo.RedirectStandardError = false;
                // This only affects the text reader; httpServer reads StandardOutput.BaseStream,
                // which returns the raw TS bytes without decoding.
                ffmpegProcess.StartInfo.StandardOutputEncoding = Encoding.UTF8;
              
                ffmpegProcess.Start();
				
				// Wraps the raw base stream rather than the text writer, so BMP bytes reach the
				// encoder unchanged.
				writer = new BinaryWriter(ffmpegProcess.StandardInput.BaseStream);


                inputPipe = new Thread(this.writeToProcess);
                inputPipe.Priority = ThreadPriority.Highest;
                inputPipe.Start();

                // Started once the encoder exists, because httpServer reads its standard output.
                httpThread = new Thread(this.httpServer);
                httpThread.Priority = ThreadPriority.Highest;
                httpThread.Start();
            }
            catch (Exception)
            {
                active = false;
                // Logs the same text as on success, at warning level; the exception itself is not
                // reported.
                dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 0, "Connection established (video)");
            }


        }


        /// <summary>
        /// Serves the encoded stream as one open-ended HTTP/1.0 response: after the header, every
        /// chunk read from the encoder's standard output goes on to the player as it arrives, with
        /// no framing, until the encoder ends or active is cleared.
        /// </summary>
        private void httpServer()
        {
            serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            
            
            
            // Binds to loopback only, so just local players can connect. It serves one client at
            // a time.
            serverSocket.Bind(new IPEndPoint(IPAddress.Loopback, 1234));
            Console.WriteLine("Waiting for httpconnect");
            // Allows a backlog of 10 pending connections.
            serverSocket.Listen(10);

            // Blocks until a player connects. Until then nothing reads the encoder's standard
            // output, so once the pipe buffer fills, the encoder stalls and writeToProcess's
            // writes can block.
            Socket local = serverSocket.Accept();

            Console.WriteLine("Established httpconnect");
            // Disables Nagle's algorithm so each small TS chunk is sent without waiting to be
            // coalesced.
            local.NoDelay = true;

            // The player's request is never read: the status line and header go out right after
            // the connection is accepted. With no Content-Length, the body lasts until the socket
            // closes.
            local.Send(System.Text.Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\n"));
            local.Send(System.Text.Encoding.UTF8.GetBytes("Content-Type:video/mts\r\n"));
            local.Send(System.Text.Encoding.UTF8.GetBytes("\r\n"));
            
            // Starts at -1 so the end-of-stream test after the loop only sees a value set by Read.
            int read = -1;

            // Each Read returns at most this many bytes and may return fewer; whatever it returns
            // is forwarded as is.
            byte[] buffer = new byte[150000];
            while (active)
            {
                try
                {
                    // Find an empty stream to store the data
                    MemoryStream stream = streamPool.getEmptyStream();

                    // Keeps relaying while Read returns data. Read returns 0 only once the encoder
                    // has closed its output, for example after end() kills it.
                    do
                    {
                        read = ffmpegProcess.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length);
                         
                        if (read > 0)
                        {
                            // Throws if the player has gone, which lands in the catch below.
                            local.Send(buffer, 0, read, SocketFlags.None);
                        }
                    }
                    while (read > 0 && active);


                    Console.WriteLine("Done read");
                    // The encoder has ended and closed its output
                    if (read == 0)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Any failure from Read or Send ends up here, and the relay restarts on the
                    // next pass of the outer loop.
                    Console.WriteLine("oops " + e);
                    // The player has left: the next one gets the stream
                    if (active && !local.Connected)
                    {
                        // Swaps in the next player: the old socket is closed, Accept blocks for a
                        // new one, and the header is sent again in a single Send. If the socket
                        // still reports connected, the exception is only printed and relaying
                        // resumes with the same player.
                        local.Close();
                        local = serverSocket.Accept();
                        local.NoDelay = true;
                        local.Send(System.Text.Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\nContent-Type:video/mts\r\n\r\n"));
                    }
                }


            }

            // Runs after active is cleared and the current read returns, or once the encoder has
            // ended. A player that has already left is only closed. end() closes the listening
            // socket.
            if (local.Connected)
            {
                // Shutdown before Close signals end of stream to the player in both directions.
                local.Shutdown(SocketShutdown.Both);
            }
            local.Close();
        }

        public void notConnected(String reason)
        {
        }

        /// <summary>
        /// Encodes each bitmap to BMP in one reused MemoryStream and writes only that frame's bytes
        /// to the encoder, flushing after each frame so the encoder receives it at once.
        /// </summary>
        protected void writeToProcess()
        {
            try
            {
                MemoryStream imageStream = new MemoryStream();
                while (active)
                {
                    // Returns null when no bitmap is ready, in which case the loop sleeps
                    // Consts.WAIT_DELAY.
                    Bitmap image = dataBridge.notifyRequestBitmap();
                    if (image != null)
                    {
                        // Rewinding without clearing the length means ToArray returns the largest
                        // frame so far, and the Write count of Position cuts it down to this
                        // frame. For example, after a 3,000,054-byte frame, a 1,000,054-byte frame
                        // gives a 3,000,054-byte array, of which only the first 1,000,054 bytes
                        // are written.
                        imageStream.Position = 0;
                        image.Save(imageStream, ImageFormat.Bmp);

                        writer.Write(imageStream.ToArray(), 0, (int)imageStream.Position);
                        writer.Flush();

                    }
                    else
                    {
                        // No bitmap to process
                        Thread.Sleep(Consts.WAIT_DELAY);
                    }

                }
            }
            catch (ThreadAbortException)
            {
                // Raised when end() aborts this thread.
                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Aborted image compression");
            }
            catch (Exception e)
            {

                // Only reported while active: once end() has cleared the flag and killed the
                // encoder, a failed write stays silent.
                if (active)
                {
                    dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 5, e.ToString());
                }
            }

        }




        private void errorReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine("ERR:" + e.Data);

        }

        /// <summary>
        /// Copies encoder output into pool streams in 1,500-byte reads, treating a short read as
        /// the end of one chunk and queuing that chunk as a filled stream. For example, reads of
        /// 1,500, 1,500 and 388 bytes give one 3,388-byte chunk. With no empty stream available, it
        /// sleeps Consts.WAIT_DELAY and tries again.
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




                    if (stream != null)
                    {
                        do
                        {
                            read = ffmpegProcess.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length);

                            if (read > 0)
                            {
                                stream.Write(buffer, 0, read);

                                if (read < buffer.Length)
                                {
                                    // End of data

                                    break;
                                }
                            }
                        }
                        while (read > 0 && active);




                        // A stream filled after end() cleared active is not queued, so data read
                        // during shutdown is never sent.
                        if (active)
                        {
                            // Position is left at the end of the data; sendFromQueue and send read
                            // it as the chunk length.
                            streamPool.addFilledStream(stream);

                        }


                    }
                    else
                    {
                        Thread.Sleep(Consts.WAIT_DELAY);
                    }
                }
                catch (Exception e)
                {
                    // Any failure is printed, and the loop carries on while active is set.
                    Console.WriteLine("oops " + e);
                }


            }
        }



        /// <summary>
        /// Handles one item per pass: a queued command if there is one, otherwise a filled stream
        /// from the pool, and a sleep of Consts.WAIT_DELAY when there is neither. It also times
        /// stream deliveries and reports the rate every 101 streams.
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
                    // Count is read without the lock. This method is the only one that removes
                    // entries, so a non-zero count cannot drop to zero before the locked removal.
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
                            // A filled stream's position marks the end of its data, so it serves
                            // as the length.
                            Int64 length = stream.Position;

                            // Keeps the chunk plus the 4-byte prefix that send() adds within
                            // Consts.BUFFER_LENGTH; a larger chunk is dropped and its stream
                            // returned to the pool.
                            if (length > Consts.BUFFER_LENGTH - 4)
                            {
                                dataBridge.notifyInfoMsg(DataBridge.LOG_INFO, 1, "Frame too large, skipping");
                                streamPool.addEmptyStream(stream);

                            }
                            else
                            {

                                send(stream);
                                // Returning the stream resets its position, so the next fill
                                // starts at the beginning.
                                streamPool.addEmptyStream(stream);
                            }

                            // No longer needed
                            stream = null;

                            // Adds the milliseconds since the stopwatch last restarted, which
                            // includes any time spent sending commands since the previous stream.
                            time += stopwatch.ElapsedMilliseconds;

                            // Post-increment means the test passes on the 101st stream, when
                            // images is 101 before and 102 after, so time / (images - 1) is the
                            // mean over 101 streams. For example, 3,030 ms gives 30 ms each and a
                            // report of 33. Math.Max keeps the divisor at least 1 when the mean is
                            // under 1 ms.
                            if (images++ > 100)
                            {

                                dataBridge.notifySpeed((int)(1000 / Math.Max(1, time / (images - 1))), -1);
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
                // end() aborts this thread after 100 ms, which arrives here.
                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Aborted image delivery");
            }
            catch (Exception e)
            {

                // Skip
                if (active)
                {
                    // Failures after end() has cleared active are not reported.
                    dataBridge.notifyInfoMsg(DataBridge.LOG_WARNING, 7, "Could not deliver frame to client, reason " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Sends a command as 4 bytes, but only after validate() accepts the client's signal. On a
        /// little-endian host GetBytes gives the low byte first, so the reversal sends the high
        /// byte first: 5 goes out as 00 00 00 05.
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
        /// Can be called from other threads; the lock pairs with the locked removal in
        /// sendFromQueue.
        /// </summary>
        internal void queueCmd(int cmd)
        {
            lock (cmdQueue)
            {
                cmdQueue.AddLast(cmd);
            }
        }



        /// <summary>
        /// Writes a 4-byte big-endian length and then the chunk, once validate() accepts the
        /// client's signal.
        /// </summary>
        protected void send(MemoryStream stream)
        {
            if (validate())
            {

                // Send image length (always 4 bytes, can not use int due to various arch)
                byte[] streamLength = BitConverter.GetBytes(stream.Position);
                // Position is a long, so GetBytes yields 8 bytes; only the low 4 are kept, which
                // is enough for any chunk that passed the BUFFER_LENGTH check.
                byte[] lengthPrefix = new byte[4];


                // Copies the bytes in reverse so the high byte goes first on a little-endian host:
                // a 3,388-byte chunk (0x0D3C) gives 00 00 0D 3C.
                for (int i = 0; i < 4; i++)
                {
                    lengthPrefix[3 - i] = streamLength[i];
                }

                connection.write(lengthPrefix);

                // ToArray copies the stream's whole length, which can exceed Position after a
                // reused stream held a longer chunk, so Position is passed as the count.
                connection.write(stream.ToArray(), (int)stream.Position);
            }
        }

        /// <summary>
        /// Reads one value from the client before each write and returns false when it is 42 or 0,
        /// in which case the caller writes nothing; the warning is logged only while active.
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

        /// <summary>
        /// outputPipe is never set in this class, so that block is skipped. The HTTP thread ends
        /// once the encoder is stopped and its blocking read returns; one still waiting for a
        /// player is aborted.
        /// </summary>
        public void end()
        {
            // The active check makes a second call do nothing.
            if (active)
            {
                active = false;
                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Stopping video");
                if (sendWorker != null)
                {
                    if (sendWorker.IsAlive)
                    {
                        // Gives the send thread 100 ms and then aborts it whether or not it has
                        // finished.
                        Thread.Sleep(100);
                        sendWorker.Abort();
                        sendWorker = null;
                    }
                }

                if (inputPipe != null)
                {
                    // The pipe threads are checked again after 100 ms and aborted only if still
                    // running.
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


                // Stopped before the HTTP thread is checked, so the relay's blocking read sees end
                // of stream and the thread can leave on its own. CloseMainWindow asks the
                // encoder's window to close, and Kill follows if the process has not exited.
                if (ffmpegProcess != null)
                {
                    try
                    {
                        Console.WriteLine("Stopping");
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

                if (httpThread != null)
                {
                    if (httpThread.IsAlive)
                    {
                        Thread.Sleep(100);

                        if (httpThread.IsAlive)
                        {
                            httpThread.Abort();
                            httpThread = null;
                        }
                    }
                }

                if (serverSocket != null)
                {
                    // Releases the loopback port bound by httpServer.
                    serverSocket.Close();
                }

                if (connection != null)
                {

                    // The client connection is ended last, after the send thread that writes to it
                    // has been stopped.
                    connection.end();
                }

                dataBridge.notifyInfoMsg(DataBridge.LOG_STATUS, 0, "Video stopped");
            }

        }


        /// <summary>
        /// Recycles two MemoryStreams: empty ones wait for data, filled ones wait to be sent, and
        /// each goes back to the empty list after use. The bitmap slot holds at most one clone.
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
            /// Keeps a clone of the first bitmap and ignores later ones until freeBitmapToProcess
            /// clears the slot.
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
            /// Count is read without the lock, so the answer can be stale by the time a stream is
            /// requested.
            /// </summary>
            public bool emptyStreamAvailable()
            {
                return emptyStreams.Count > 0;
            }

            /// <summary>
            /// Returns null when the list is empty. Count is checked before the lock is taken,
            /// which holds only with a single taker per list.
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
            /// Resets the position but not the length, so later data overwrites from the start and
            /// Position stays the measure of what is valid.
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
            /// Returns the oldest filled stream, or null if none is waiting.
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
