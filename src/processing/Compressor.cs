/*
 * compress reports whether a bitmap was compressed; because its stream stays null, it returns
 * false and leaves the bitmap untouched.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Drawing.Drawing2D;

namespace galrovo.processing
{
    class Compressor
    {
        public bool compress(Bitmap image)
        {
            bool done = false;
            MemoryStream stream = null;
            if (stream != null)
            {

                done = true;
            }
            return done;
        }
    }
}
