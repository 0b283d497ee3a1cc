// Stand-in for the camera trackers of the tgopencvplugin assembly (OpenCV), which can't be had here, nor a camera:
// the position the camera would see is read from the environment variable TRACKER_POSITION ("x,y,z").
using System;
using System.Globalization;
using tgplugins;

namespace tgopencvplugin
{
    public class CameraTracker : PositionTrackerPlugin
    {
        private float[] position = new float[3];
        private bool tracking = true;

        public float[] getCurrentPosition(bool update)
        {
            if (tracking)
            {
                String seen = Environment.GetEnvironmentVariable("TRACKER_POSITION");
                for (int i = 0; i < 3; i++)
                {
                    position[i] = seen == null ? 0 : float.Parse(seen.Split(',')[i], CultureInfo.InvariantCulture);
                }
            }
            return position;
        }

        public void stop()
        {
            tracking = false;
        }
    }
}
