// Stand-in for tgopencvplugin's glyph (shape) tracker (see CameraTracker); the cameras it lists are the video devices present.
using System;
using System.IO;

namespace tgopencvplugin
{
    public class GlyphTracker : CameraTracker
    {
        public String[] listDevices()
        {
            return Directory.GetFiles("/dev", "video*");
        }
    }
}
