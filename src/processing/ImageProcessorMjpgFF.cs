/*
 * Sends frames to an external ffmpeg process as a live H.264 stream over TCP. init starts the
 * encoder with stdin and stderr redirected, then starts one thread that drains stderr and a
 * high-priority thread that feeds frames. compressImage only parks a clone of each frame in the
 * shared bmp field, and the feeder thread picks it up and writes it to ffmpeg's stdin. The
 * inherited active flag drives the worker loops, and endInternal clears it, stops the threads and
 * kills the encoder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using galrovo.data;

namespace galrovo.processing {
	class ImageProcessorMjpgFF : ImageProcessor {
		private byte[] buffer = new byte[5000];
		private Thread inputPipe;
		private Thread outputPipe;
		private Thread consoleOutput;
		private Process ffmpegProcess;
		private BinaryWriter writer;
		private BinaryReader reader;
		private Bitmap bmp;

		public ImageProcessorMjpgFF( DataBridge dataBridge, Settings settings ): base( dataBridge, settings ) {}

		internal override void init() {
			ffmpegProcess = new Process();
			// The encoder runs itself, not through a shell, so Kill in endInternal ends ffmpeg.
			ffmpegProcess.StartInfo.FileName = Path.Combine(Environment.CurrentDirectory, "ext", "ffmpeg.exe");
			// ffmpeg reads BMP images from stdin, scales them to 1280x720, drops audio, and sends
			// H.264 in an MPEG-TS container over TCP to port 7778 at settings.ipAddress.
			ffmpegProcess.StartInfo.Arguments = "-i pipe:.bmp -vf scale=1280:720 -an -f mpegts -c:v libx264 tcp://" + settings.ipAddress + ":7778"; 
			ffmpegProcess.StartInfo.WorkingDirectory = Path.Combine(Environment.CurrentDirectory, "ext");
			ffmpegProcess.StartInfo.UseShellExecute = false;
			ffmpegProcess.StartInfo.CreateNoWindow = true;
			ffmpegProcess.StartInfo.RedirectStandardInput = true;
			ffmpegProcess.StartInfo.RedirectStandardError = true;
			ffmpegProcess.Start();
			this.writer = new BinaryWriter( ffmpegProcess.StandardInput.BaseStream );
			consoleOutput = new Thread( this.writeConsole );
			consoleOutput.Start();
			inputPipe = new Thread( this.writeToProcess );
			inputPipe.Priority = ThreadPriority.Highest;
			inputPipe.Start();
		}

		internal override void adjustCompression( bool increase ) {}

		protected override void resetAdjustCompression() {}

		/// <summary>
		/// Reads the redirected stderr so its pipe keeps draining; ReadLine blocks until ffmpeg
		/// writes, so this thread can outlive active until endInternal aborts it.
		/// </summary>
		private void writeConsole() {
			String line;
			while ( active ) {
				line = ffmpegProcess.StandardError.ReadLine();
				if ( line != null && !line.Trim().Equals( "" ) ) {
					if ( line.Contains( "q=0.0" ) ) {}
				}
			}
		}

		/// <summary>
		/// No encoding happens here and stream is left untouched; the clone keeps the frame
		/// independent of the caller's bitmap until the feeder thread sends it.
		/// </summary>
		protected override void compressImage( Bitmap bitmap, Stream stream ) {
			bmp = (Bitmap) bitmap.Clone();
		}

		/// <summary>
		/// Wakes about every 16 ms, so at most about 62 frames a second, and writes any waiting
		/// frame as a whole BMP file. A newer frame replaces one not yet sent, so only the latest
		/// goes out, and clearing bmp sends each frame once.
		/// </summary>
		protected void writeToProcess() {
			while ( active ) {
				if ( bmp != null ) {
					bmp.Save( writer.BaseStream, ImageFormat.Bmp );
					writer.Flush();
				}
				bmp = null;
				System.Threading.Thread.Sleep( 16 );
			}
		}

		protected void readFromProcess() {
			int bytes = 0;
			MemoryStream outStream = new MemoryStream();
			while ( active ) {
				bytes = 0;
				do {
					ffmpegProcess.StandardOutput.BaseStream.Flush();
					bytes = ffmpegProcess.StandardOutput.BaseStream.Read( buffer, 0, buffer.Length );
					if ( bytes > 0 ) {
						outStream.Write( buffer, 0, bytes );
						if ( bytes >= 2 && buffer[bytes - 2] == 255 && buffer[bytes - 1] == 217 ) { break; }
					}
				} while ( bytes != 0 && active );
			}
		}

		/// <summary>
		/// Each thread gets 100 ms to leave its loop after active is cleared and is aborted if
		/// still alive; errors while killing ffmpeg are logged, not thrown.
		/// </summary>
		internal override void endInternal() {
			this.active = false;
			if ( inputPipe != null && inputPipe.IsAlive ) {
				Thread.Sleep( 100 );
				if ( inputPipe.IsAlive ) {
					inputPipe.Abort();
					inputPipe = null;
				}
			}
			if ( outputPipe != null && outputPipe.IsAlive ) {
				Thread.Sleep( 100 );
				if ( outputPipe.IsAlive ) {
					outputPipe.Abort();
					outputPipe = null;
				}
			}
			if ( consoleOutput != null && consoleOutput.IsAlive ) {
				Thread.Sleep( 100 );
				if ( consoleOutput.IsAlive ) {
					consoleOutput.Abort();
					consoleOutput = null;
				}
			}
			if ( ffmpegProcess != null ) {
				try {
					System.Console.WriteLine( "Stopping" );
					ffmpegProcess.Kill();
					ffmpegProcess.Close();
					ffmpegProcess.Dispose();
					ffmpegProcess = null;
					System.Console.WriteLine( "Stopped" );
				}
				catch ( Exception e ) {
					dataBridge.notifyInfoMsg( DataBridge.LOG_INFO, 0, "Unable to stop video encoder " + e );
				}
			}
		}
	}
}
