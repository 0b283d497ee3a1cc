/*
 * ImageProcessorOLD holds a compressor, a shared bitmap and a fill callback for a loop that fills
 * the bitmap and then compresses it. Every other public method has an empty body, and setBitmap
 * returns null.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Drawing.Drawing2D;
using galrovo.data;

namespace galrovo.processing
{
    class ImageProcessorOLD
    {
        private Compressor compressor;
        private bool active = false;
        private Bitmap sharedMemoryBitmap;
        private fillContent fillContentDelegate;


        public void init()
        {
        }

        public void requestImage()
        {
        }

        public void receiveImage(byte[] image)
        {

        }

        public void receiveImage(Bitmap image)
        {
        }

        public void receiveImage(MemoryStream image)
        {

        }

        public void scaleImage()
        {
        }

        public void compressImage()
        {
        }

        public void receiveCompressedImage()
        {
        }

        public void sendImage()
        {
        }



        public Graphics setBitmap(int width, int height, PixelFormat format)
        {
            return null;
        }



        /// <summary>
        /// Loops only while active is set, but active starts false and nothing in this class sets
        /// it, so a call returns at once. Inside the loop, the fill-and-compress step runs only
        /// when the local stream is non-null.
        /// </summary>
        public void runner()
        {
            while (active)
            {
                MemoryStream stream = null;
                if (stream != null)
                {
                    fillContentDelegate();
                    bool done = compressor.compress(sharedMemoryBitmap);
                    // On a false result it sleeps Consts.WAIT_DELAY before the next pass;
                    // Compressor.compress returns false for every bitmap.
                    if (!done)
                    {
                        Thread.Sleep(Consts.WAIT_DELAY);
                    }
                }
            }
        }


        /// <summary>
        /// A parameterless callback that runner invokes just before compressing sharedMemoryBitmap.
        /// </summary>
        public delegate void fillContent();
    }
}
